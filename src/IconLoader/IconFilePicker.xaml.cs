/*
 * Lets the user pick an XML icon file and reads it, with every image it names, into an
 * IconFileData. Only a successful read is stored, shown in the text box and announced through
 * IconFileSelected, so handlers can then fetch IconFileData. ProcessIconFile is static, so it
 * works without a picker. It routes pack URIs through application resources and other paths
 * through the file system.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IconLoader
{
    /// <summary>
    /// Interaction logic for IconFilePicker.xaml
    /// </summary>
    public partial class IconFilePicker : UserControl
    {
        /// <summary>
        /// Holds the last file that read successfully; a failed read leaves this and the text box
        /// unchanged.
        /// </summary>
        private IconFileData iconFileData;

        public IconFileData IconFileData
        {
            get { return iconFileData; }
        }

        public event EventHandler IconFileSelected;

        public IconFilePicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the icon file fileName in the folder path, a pack URI or a folder on disk; null when it can't be read
        /// </summary>
        public static IconFileData ProcessIconFile(string path, string fileName)
        {
            // Pack URIs can't be opened as files, so each image name is appended after a slash and
            // opened as an application resource: name a.png is opened at path + "/a.png".
            if (path.StartsWith("pack:"))
                return IconFileData.Read(name => Application.GetResourceStream(new Uri(path + "/" + name)).Stream, fileName);
            return IconFileData.Read(path, fileName);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Icon files (*.xml)|*.xml";
            if (dialog.ShowDialog() != true)
                return;

            // The folder of the chosen file becomes the base that each Icon's File attribute is
            // resolved against.
            IconFileData data = ProcessIconFile(Path.GetDirectoryName(dialog.FileName), Path.GetFileName(dialog.FileName));
            if (data == null)
            {
                MessageBox.Show("The icon file or its images can't be read.");
                return;
            }

            iconFileData = data;
            FileNameBox.Text = dialog.FileName;
            // Raised only after a successful read, so a handler reading IconFileData here never
            // gets null.
            if (IconFileSelected != null)
                IconFileSelected(this, EventArgs.Empty);
        }
    }
}
