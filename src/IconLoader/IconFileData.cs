using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Linq;

namespace IconLoader
{
    /// <summary>
    /// The icons that an icon file lists, such as &lt;Icons&gt;&lt;Icon File="signal.png" /&gt;&lt;/Icons&gt;, in its order
    /// </summary>
    public class IconFileData
    {
        private List<byte[]> images = new List<byte[]>();
        private int totalBlockCount;

        /// <summary>
        /// New streams on each read: every load reads its bitmaps from the start of its own streams
        /// </summary>
        public Dictionary<short, Stream> Icons
        {
            get
            {
                Dictionary<short, Stream> icons = new Dictionary<short, Stream>();
                // Keys are the icons' positions in the file, starting at 0.
                for (short index = 0; index < images.Count; index++)
                    icons.Add(index, new MemoryStream(images[index]));
                return icons;
            }
        }

        /// <summary>
        /// The data blocks that loading all the icons sends, at 2 bytes a pixel
        /// </summary>
        public int TotalBlockCount
        {
            get { return totalBlockCount; }
        }

        public static IconFileData Read(string folder, string fileName)
        {
            // Image names in the icon file are relative to folder.
            return Read(name => File.OpenRead(Path.Combine(folder, name)), fileName);
        }

        /// <summary>
        /// Reads the icon file and the images it names through open; null when they can't be read
        /// </summary>
        public static IconFileData Read(Func<string, Stream> open, string fileName)
        {
            try
            {
                IconFileData iconFileData = new IconFileData();
                XDocument iconFile;
                using (Stream stream = open(fileName))
                    iconFile = XDocument.Load(stream);

                foreach (XElement icon in iconFile.Root.Elements("Icon"))
                {
                    MemoryStream image = new MemoryStream();
                    // An Icon with no File attribute passes a null name to open. In the folder
                    // overload, Path.Combine throws on that, so the read gives null.
                    using (Stream stream = open((string)icon.Attribute("File")))
                        stream.CopyTo(image);
                    iconFileData.images.Add(image.ToArray());

                    // CopyTo left the copy's position at its end, so it is rewound before the
                    // bitmap is decoded.
                    image.Position = 0;
                    using (Bitmap bitmap = new Bitmap(image))
                        iconFileData.totalBlockCount += (bitmap.Width * bitmap.Height * 2 + StateMachine.BlockSize - 1) / StateMachine.BlockSize;
                }
                return iconFileData;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
