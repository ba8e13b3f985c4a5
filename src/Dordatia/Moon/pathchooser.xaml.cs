/*
 * User control for picking the screenshots folder. It shows the chosen path, flags it with a
 * OneDrive icon when the path lies inside the user's OneDrive folder, and lets the user browse for
 * another folder. Path is a dependency property whose change callback updates the shown text and
 * icon. The constructor fills in a default under OneDrive or My Pictures when nothing is set.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Shapes;

namespace Dordatia.Moon
{
    public partial class PathChooser : System.Windows.Controls.UserControl
    {
        public PathChooser()
        {
            InitializeComponent();
            // OneDriveLocation must be set before Path, because setting Path runs the change
            // callback, which reads it.
            OneDriveLocation = GetOneDriveLocation();
            if (string.IsNullOrEmpty(Path))
            {
                string location = string.IsNullOrEmpty(OneDriveLocation)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                    : OneDriveLocation;
                Path = location + "\\Screenshots\\";
            }
        }

        /// <summary>
        /// Checks three registry locations in order and returns the first UserFolder found, or null
        /// when none exists.
        /// </summary>
        public static string GetOneDriveLocation()
        {
            return (string)(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\SkyDrive", "UserFolder", null)
                ?? Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\OneDrive", "UserFolder", null)
                ?? Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\SkyDrive", "UserFolder", null));
        }

        public static readonly DependencyProperty DialogDescriptionProperty = DependencyProperty.Register(nameof(DialogDescription), typeof(string), typeof(PathChooser), new PropertyMetadata(""));
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register(nameof(Path), typeof(string), typeof(PathChooser), new PropertyMetadata(PathChangedCallback));

        public string DialogDescription
        {
            get { return (string)this.GetValue(DialogDescriptionProperty); }
            set { this.SetValue(DialogDescriptionProperty, value); }
        }
        public string OneDriveLocation { get; private set; }

        public string Path
        {
            get { return (string)this.GetValue(PathProperty); }
            set { this.SetValue(PathProperty, value); }
        }

        private static void PathChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PathChooser control = (PathChooser)d;
            string newPath = (string)e.NewValue;
            control.PathBlock.Text = newPath;
            // This is a plain case-sensitive substring test, so the icon shows for any path that
            // contains the OneDrive folder text.
            control.OneDriveIcon.Visibility = control.OneDriveLocation != null && newPath.Contains(control.OneDriveLocation) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        private void PathButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = DialogDescription
            };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // A trailing backslash is appended so that chosen paths end the same way as the
                // default path; Cancel leaves Path unchanged.
                Path = dialog.SelectedPath + "\\";
            }
        }
    }
}
