/*
 * Runs the install screen. The path chooser is prefilled from any screenshots path the API already
 * has. Install copies the running executable into the app data folder and registers autorun and
 * Start Menu shortcuts. It then starts the installed copy with "-installed" and exits this one.
 */
using Dordatia.Moon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Sdrv
{
    partial class InstallWindow
    {
        public InstallWindow()
        {
            InitializeComponent();

            // A null or empty result keeps the chooser's own default path.
            var existingPath = Api.Instance.GetScreenshotsPath(true);
            if (!string.IsNullOrEmpty(existingPath))
            {
                PathChooser.Path = existingPath;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            App.Quit();
        }

        /// <summary>
        /// The order matters. The folder must exist before the copy. Other copies are killed so
        /// none holds the target file, and overwrite=true lets a reinstall replace it. The metric
        /// records whether the chosen path contains the OneDrive location as a substring.
        /// </summary>
        async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(App.AppDataDirectory);
            Api.Instance.SetScreenshotsPath(PathChooser.Path);
            await App.KillOther();
            File.Copy(App.CurrentFilename, App.AppDataFilename, true);
            RegisterAutoRun();
            RegisterStartMenu();
            System.Diagnostics.Process.Start(App.AppDataFilename, "-installed");
            Yandex.Metrica.YandexMetrica.ReportEvent("Install", new Dictionary<string, object>
            {
                {"oneDrive", PathChooser.OneDriveLocation != null && PathChooser.Path.Contains(PathChooser.OneDriveLocation)},
            });
            App.Quit();
        }

        /// <summary>
        /// The value name is AppName, which is the same value Uninstall deletes.
        /// </summary>
        void RegisterAutoRun()
        {
            using (var key = Utils.OpenStartupRegistryKey())
            {
                key.SetValue(App.AppName, App.AppDataFilename);
            }
        }

        /// <summary>
        /// Creates a Start Menu group with two shortcuts to the installed executable. The second
        /// passes "-uninstall", which OnStartup handles. Uninstall deletes the whole group folder.
        /// </summary>
        void RegisterStartMenu()
        {
            var groupDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), App.AppName);
            Directory.CreateDirectory(groupDirectory);

            var filename = Path.Combine(groupDirectory, App.AppName + ".lnk");
            var uninstallFilename = Path.Combine(groupDirectory, "Uninstall " + App.AppName + ".lnk");
            Utils.CreateShortcut(filename, App.AppDataFilename);
            Utils.CreateShortcut(uninstallFilename, App.AppDataFilename, "-uninstall");
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
