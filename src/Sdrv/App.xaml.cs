/*
 * Sets up the WPF application and its per-user install. The constructor logs unhandled exceptions
 * through the API and loads missing assemblies from resources embedded under "Sdrv.Libs.". At
 * startup, "-uninstall" removes the install. Any other start opens the main window if the API
 * reports an install, or the install window if not, and loads plugins only in the installed case.
 * KillOther is shared with the install window and ends other running copies before the installed
 * executable is overwritten or deleted. Quit records that exit was requested before it shuts down.
 */
using Dordatia.Moon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Yandex.Metrica;

namespace Sdrv
{
    partial class App
    {
        /// <summary>
        /// The same name is used for the registry key, the app data folder, the installed
        /// executable name, the Start Menu group and the startup value. Because the installed copy
        /// is named AppName + ".exe", its process name is AppName, which is what KillOther searches
        /// for.
        /// </summary>
        public static readonly string AppName = "Dordatia.Moon";

        /// <summary>
        /// Uninstall deletes this same key, but it builds the path relative to Registry.CurrentUser
        /// instead.
        /// </summary>
        public static readonly string RegistryKey = @"HKEY_CURRENT_USER\Software\" + AppName;
        public static bool QuitRequested { get; private set; }

        public App()
        {
            // Marking the exception handled keeps the UI thread running instead of ending the
            // application.
            Current.DispatcherUnhandledException += (s, e) =>
            {
                Api.Instance.Log(e.Exception.ToString());
                e.Handled = true;
            };

            // These exceptions come from non-UI threads and cannot be marked handled, so they are
            // only logged.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Api.Instance.Log(e.ExceptionObject.ToString());
            };

            // The resource name is built from the simple assembly name. For example, a request for
            // "Foo, Version=…, Culture=neutral" looks up "Sdrv.Libs.Foo.dll". Satellite
            // ".resources" requests and names with no matching resource return null, so the
            // runtime continues its normal resolution or failure.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Serializes resolve callbacks that arrive from several threads at once.
                lock (this)
                {
                    var resource = "Sdrv.Libs." + new AssemblyName(e.Name).Name + ".dll";
                    if (resource.EndsWith(".resources.dll")) return null;

                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                    {
                        if (stream == null) return null;
                        // The buffer is sized from the stream length, and the whole resource is
                        // loaded as a raw assembly image.
                        byte[] bytes = new byte[(int)stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        return Assembly.Load(bytes);
                    }
                }
            };
        }

        /// <summary>
        /// This is the per-user roaming application data folder plus AppName, and the installed
        /// executable lives inside it.
        /// </summary>
        public static string AppDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
        public static string AppDataFilename => Path.Combine(AppDataDirectory, AppName + ".exe");

        public static string[] Args { get; private set; }
        /// <summary>
        /// This is the folder of the running assembly. CurrentFilename joins it with the default
        /// domain's friendly name, which is the executable's file name. That is the file the
        /// installer copies.
        /// </summary>
        public static string CurrentDirectory => Path.GetDirectoryName(Current.GetType().Assembly.Location);
        public static string CurrentFilename => Path.Combine(CurrentDirectory, AppDomain.CurrentDomain.FriendlyName);

        /// <summary>
        /// Kills every process named AppName except this one. Any exception, such as access denied,
        /// is logged and swallowed, so callers always carry on to their file operations.
        /// </summary>
        internal static async Task KillOther()
        {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            try
            {
                var others = System.Diagnostics.Process.GetProcessesByName(AppName).Where(x => x.Id != currentProcess.Id).ToList();
                if (others.Any())
                {
                    others.ForEach(x => x.Kill());
                    await Task.Delay(300);
                    // Otherwise we can't delete file, for some reason
                }
            }
            catch
            {
                Api.Instance.Log("Failed to kill other processes.");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            YandexMetrica.ReportExit();
            base.OnExit(e);
        }

        /// <summary>
        /// With "-uninstall", base.OnStartup is skipped and no StartupUri is set, so no window
        /// opens. Otherwise the URI resolves to "/Dordatia.Moon;component/MainWindow.xaml" or
        /// ".../InstallWindow.xaml" and is set before base.OnStartup runs.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            YandexMetrica.Activate("YOUR_YANDEX_METRICA_API_KEY");
            if (e.Args.Contains("-uninstall"))
            {
                YandexMetrica.ReportEvent("Uninstall");
                Uninstall();
            }
            else
            {
                Args = e.Args;
                string name = Api.Instance.IsInstalled ? "Main" : "Install";
                StartupUri = new Uri("/" + AppName + ";component/" + name + "Window.xaml", UriKind.Relative);

                if (Api.Instance.IsInstalled)
                {
                    InitializePlugins();
                }

                base.OnStartup(e);
            }
        }

        /// <summary>
        /// Scans every .dll next to the executable. Non-.NET files throw BadImageFormatException
        /// and are skipped. Each loaded assembly is logged and reported even if it turns out not to
        /// be a plugin. Only the first type that implements IPlugin and has a public parameterless
        /// constructor is created. A failure in Initialize is logged, and the scan continues with
        /// the next file.
        /// </summary>
        void InitializePlugins()
        {
            var plugins = Directory.GetFiles(CurrentDirectory, "*.dll");
            foreach (var plugin in plugins)
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(plugin);
                }
                catch (BadImageFormatException) //NOTE just skip it
                {
                    continue;
                }

                Api.Instance.Log("Plugin detected: " + Path.GetFileName(plugin));
                YandexMetrica.ReportEvent("PluginDetected", new Dictionary<string, string>
                {
                    ["name"] = Path.GetFileName(plugin)
                });
                var type = assembly.GetTypes().FirstOrDefault(x => x.GetInterfaces().Contains(typeof(IPlugin)) && x.GetConstructor(Type.EmptyTypes) != null);
                if (type == null)
                {
                    Api.Instance.Log("Not a plugin since class implementing IPlugin and having parameterless constructor not found in assembly.");
                    continue;
                }

                var instance = (IPlugin)Activator.CreateInstance(type);
                try
                {
                    instance.Initialize(Api.Instance);
                }
                catch (Exception exception)
                {
                    Api.Instance.Log("Failed to initialize plugin: " + exception);
                }
            }
        }

        /// <summary>
        /// Other instances are killed first. Then the startup value, the settings key and the Start
        /// Menu group are removed. Passing false makes a missing value or key a no-op.
        /// </summary>
        async void Uninstall()
        {
            await KillOther();
            using (var key = Utils.OpenStartupRegistryKey())
            {
                key.DeleteValue(AppName, false);
            }

            Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(@"Software\" + AppName, false);
            var groupDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), AppName);
            if (Directory.Exists(groupDirectory)) Directory.Delete(groupDirectory, recursive: true);

            MessageBox.Show("Dordatia.Moon should be uninstalled now.");

            // "choice /D Y /T 3" works as a three-second delay, and "&" then runs rmdir. This
            // gives the process time to quit before the app data folder, which may hold the
            // running executable, is removed quietly and recursively.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                Arguments = "/C choice /C Y /N /D Y /T 3 & rmdir \"" + AppDataDirectory + "\" /S /Q",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = "cmd.exe"
            });
            Quit();
        }

        /// <summary>
        /// The flag is set before Shutdown, so it is already true while shutdown runs.
        /// </summary>
        public static void Quit()
        {
            QuitRequested = true;
            Current.Shutdown();
        }
    }
}
