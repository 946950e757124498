/*
 * Builds the window's content from saved settings and passes the Windows device-change message on
 * to whichever view is shown. BuildIconLoader runs at construction and after each menu view
 * switch. It clears MainPanel, then reads the minimal-build flag and the last saved view choice.
 * It adds either a Minimal control loaded with an embedded icon file, or a Standard view fed by an
 * IconFilePicker. Views subscribe to DeviceChanged, which WndProc raises once OnSourceInitialized
 * has hooked the window handle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace IconLoader
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Value of the Win32 WM_DEVICECHANGE message, compared with every message WndProc sees.
		/// </summary>
		static int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// The two values LastViewChoice is matched against; any other saved value leaves MainPanel
        /// empty after a rebuild.
        /// </summary>
        private const string STANDARD_VIEW_TYPE = "STANDARD";
        private const string ADVANCED_VIEW_TYPE = "ADVANCED";

        public event EventHandler<EventArgs> DeviceChanged;

		public MainWindow()
		{
			this.InitializeComponent();
            // Registering on DependencyObject makes tooltips on all elements stay open for
            // Int32.MaxValue milliseconds.
            ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(DependencyObject), new FrameworkPropertyMetadata(Int32.MaxValue));
            BuildIconLoader();
		}

        private void BuildIconLoader()
        {
            // Clearing first makes each rebuild replace the previous view rather than add a second
            // one beside it.
            MainPanel.Children.Clear();
            // The minimal build ignores the saved view choice, unchecks both view items and hides
            // the View menu, so the user cannot switch views.
            if (Properties.Settings.Default.MinimalBuild)
            {
                Minimal minimalView = new Minimal();
                DeviceChanged += minimalView.DeviceChanged;
                MainPanel.Children.Add(minimalView);
                this.standardMenuItem.IsChecked = false;
                this.advancedMenuItem.IsChecked = false;
                // When ProcessIconFile returns null, the view keeps no icon data.
                IconFileData iconFileData = IconFilePicker.ProcessIconFile("pack://application:,,,/IconLoader;component/Resources/embedded", "NAL SHOUT GSM.xml");
                if (iconFileData != null)
                {
                    minimalView.IconFileData = iconFileData;
                }
                viewMenuItem.Visibility = Visibility.Hidden;
            }
            else
            {
                switch (Properties.Settings.Default.LastViewChoice)
                {
                    case STANDARD_VIEW_TYPE:
                        Standard standardView = new Standard();
                        DockPanel.SetDock(standardView, Dock.Left);
                        DeviceChanged += standardView.DeviceChanged;
                        IconFilePicker iconFilePicker = new IconFilePicker();
                        // A file chosen in the picker is forwarded straight to the standard view.
                        iconFilePicker.IconFileSelected += standardView.IconFileSelected;
                        DockPanel.SetDock(iconFilePicker, Dock.Top);
                        MainPanel.Children.Add(iconFilePicker);
                        MainPanel.Children.Add(standardView);
                        this.standardMenuItem.IsChecked = true;
                        this.advancedMenuItem.IsChecked = false;
                        break;
                    case ADVANCED_VIEW_TYPE:
                        // The advanced choice reuses the Minimal control with the same embedded
                        // icon file but keeps the View menu visible.
                        Minimal advancedView = new Minimal();
                        DeviceChanged += advancedView.DeviceChanged;
                        DockPanel.SetDock(advancedView, Dock.Top);
                        advancedView.IconFileData = IconFilePicker.ProcessIconFile("pack://application:,,,/IconLoader;component/Resources/embedded", "NAL SHOUT GSM.xml");
                        MainPanel.Children.Add(advancedView);
                        this.standardMenuItem.IsChecked = false;
                        this.advancedMenuItem.IsChecked = true;
                        break;
                    default:
                        break;
                }
            }
        }

        private void StandardMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // A checked item here means the user switched to this view: the other item is cleared,
            // the choice saved and the window rebuilt. Clicking the already active item unchecks
            // it, so the else branch re-checks it without a rebuild.
            if (this.standardMenuItem.IsChecked)
            {
                this.advancedMenuItem.IsChecked = false;
                Properties.Settings.Default.LastViewChoice = STANDARD_VIEW_TYPE;
                Properties.Settings.Default.Save();
                BuildIconLoader();
            }
            else
            {
                this.standardMenuItem.IsChecked = true;
            }
        }

        /// <summary>
        /// Same pattern as StandardMenuItem_Click, for the advanced view.
        /// </summary>
        private void AdvancedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.advancedMenuItem.IsChecked)
            {
                this.standardMenuItem.IsChecked = false;
                Properties.Settings.Default.LastViewChoice = ADVANCED_VIEW_TYPE;
                Properties.Settings.Default.Save();
                BuildIconLoader();
            }
            else
            {
                this.advancedMenuItem.IsChecked = true;
            }
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			// The HwndSource exists only from OnSourceInitialized on, so the hook is added here
			// rather than in the constructor.
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			source.AddHook(WndProc);
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// Every device-change message raises DeviceChanged once, whatever its wParam, so
			// subscribers get no detail about the change.
			if (msg == WM_DEVICECHANGE)
			{
				if (DeviceChanged != null)
					DeviceChanged(this, EventArgs.Empty);
			}
			// Returning zero without setting handled lets WPF still process every message.
			return IntPtr.Zero;
		}
	}
}
