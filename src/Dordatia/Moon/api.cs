/*
 * Central service object shared through one lazily created instance. It reads and writes settings
 * under the application's registry key, caching some of them in fields after the first read. It
 * also writes a newest-first log file beside the executable, captures the screen under the mouse
 * to PNG files, and registers overlay commands bound to keys. Toasts and canvas-image changes are
 * sent to the WPF dispatcher, so callers on other threads can use them. A missing screenshots path
 * is treated as a broken installation and can relaunch a temporary copy of the executable and
 * quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Dordatia.Utils;
using Sdrv;
using FormsScreen = System.Windows.Forms.Screen;

namespace Dordatia.Moon
{
    public class Api
    {
        private static Api _instance;
        private bool _logSessionStarted;
        /// <summary>
        /// These fields are filled lazily, and null or Keys.None means the registry has not been
        /// read yet. Once filled, later registry changes are not seen by this instance.
        /// </summary>
        private string _screenshotsPath;
        private bool? _useJpeg;
        private int? _jpegQuality;
        private System.Windows.Forms.Keys _screenshotKey;

        /// <summary>
        /// Commands are kept in registration order, and RegisterOverlayCommand keeps their keys
        /// unique.
        /// </summary>
        internal List<OverlayCommand> OverlayCommands { get; private set; }

        internal Api()
        {
            OverlayCommands = new List<OverlayCommand>();
        }
        /// <summary>
        /// True when the running executable is the copy at the application-data location, compared
        /// case-insensitively.
        /// </summary>
        public bool IsInstalled => 
            string.Equals(App.CurrentFilename, App.AppDataFilename, StringComparison.InvariantCultureIgnoreCase);

        internal static Api Instance => _instance ?? (_instance = new Api());

        /// <summary>
        /// Stored as a 0/1 DWORD; any nonzero value reads as true.
        /// </summary>
        public bool CreateDirectoryPerMonth
        {
            get { return Convert.ToBoolean(Registry.GetValue(App.RegistryKey, "CreateDirectoryPerMonth", 0)); }
            set { Registry.SetValue(App.RegistryKey, "CreateDirectoryPerMonth", Convert.ToInt32(value)); }
        }

        public bool EnableDebugLog
        {
            get { return Convert.ToBoolean(Registry.GetValue(App.RegistryKey, "EnableDebugLog", 0)); }
            set { Registry.SetValue(App.RegistryKey, "EnableDebugLog", Convert.ToInt32(value)); }
        }

        /// <summary>
        /// Returns the cached path and reads the registry only while the cache is still null. A
        /// missing entry is not cached, so each call retries the read. With silent set, a missing
        /// entry just returns null without prompting.
        /// </summary>
        public string GetScreenshotsPath(bool silent = false)
        {
            if (_screenshotsPath == null)
            {
                _screenshotsPath = (string) Registry.GetValue(App.RegistryKey, "ScreenshotsPath", null);
                if (_screenshotsPath == null && !silent)
                {
                    Log("Missing screenshots path registry entry. Ask for reinstall and shutdown.");
                    // On Yes the executable is copied to a temporary .exe name, that copy is
                    // started and this instance quits; on No the method returns null.
                    if (MessageBox.Show("It seems MOON was corrupted by some evil powers and should be reinstalled to work as expected. Do it rignt now?", "Something wrong with MOON", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        string tempFileName = Path.ChangeExtension(Path.GetTempFileName(), ".exe");
                        File.Copy(App.CurrentFilename, tempFileName, true);
                        Process.Start(tempFileName);
                        App.Quit();
                    }
                }
            }
            return _screenshotsPath;
        }

        internal void SetScreenshotsPath(string path)
        {
            // The registry is written first and then the cache, so GetScreenshotsPath returns the
            // new value without another read.
            Registry.SetValue(App.RegistryKey, "ScreenshotsPath", path);
            _screenshotsPath = path;
        }

        public System.Windows.Forms.Keys GetScreenshotKey()
        {
            // Keys.None marks the key as not yet loaded. Without a stored value, Snapshot is
            // used.
            if (_screenshotKey == System.Windows.Forms.Keys.None)
            {
                _screenshotKey = (System.Windows.Forms.Keys)Registry.GetValue(App.RegistryKey, "Key", System.Windows.Forms.Keys.Snapshot);
            }
            return _screenshotKey;
        }

        public int GetThemeId()
        {
            // The stored value must be a DWORD, since the result is unboxed straight to int.
            return (int)Registry.GetValue(App.RegistryKey, "Theme", 0);
        }
        internal void SetTheme(int themeId)
        {
            Registry.SetValue(App.RegistryKey, "Theme", themeId);
        }
        public T GetConfigValue<T>(string key, T defaultValue = default(T))
        {
            // The registry value is cast directly to T, so T must match the stored kind, for
            // example int for a DWORD and string for a string value.
            return (T)Registry.GetValue(App.RegistryKey, key, defaultValue);
        }

        public void SetConfigValue<T>(string key, T value)
        {
            Registry.SetValue(App.RegistryKey, key, value);
        }

        public void HideOverlay()
        {
            Application.Current.MainWindow.Hide();
        }

        public void LogDebug(string message, string tag)
        {
            // EnableDebugLog is read from the registry on every call.
            if (EnableDebugLog)
            {
                Log(message, tag);
            }
        }

        /// <summary>
        /// Each entry is inserted at the top of the file, so the log reads newest first. On the
        /// first call the flag is set before the recursive call, so the session marker is written
        /// only once, and the caller's message then lands above it.
        /// </summary>
        public void Log(string message, string tag = null)
        {
            if (!_logSessionStarted)
            {
                _logSessionStarted = true;
                Log("== Log Session Started ==");
            }

            // 1 MiB cap for the log file, also used as the starting buffer size.
            const int size = 1024 * 1024;
            using (MemoryStream ms = new MemoryStream(size))
            {
                using (FileStream file = new FileStream(Path.ChangeExtension(App.CurrentFilename, ".log"), FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    // Entries are UTF-16 text with the local timestamp and the tag, which is MOON
                    // when none is given.
                    var bytes = Encoding.Unicode.GetBytes(DateTime.Now + ": " + $"[{tag ?? "MOON"}] {message}" + Environment.NewLine);
                    // The existing content is copied aside, the new entry is written at offset 0,
                    // and the old content is written back after it. For example, a 1,048,500-byte
                    // file plus a 100-byte entry gives 1,048,600 bytes, which is cut to 1,048,576
                    // by dropping the oldest 24 bytes at the end.
                    file.CopyTo(ms);
                    file.Position = 0;
                    file.Write(bytes, 0, bytes.Length);
                    file.Position = bytes.Length;
                    ms.Position = 0;
                    ms.CopyTo(file);
                    if (file.Length > size)
                    {
                        file.SetLength(size);
                    }
                }
            }
        }

        public void MakeScreenshot(string fileName)
        {
            var screen = FormsScreen.FromPoint(System.Windows.Forms.Control.MousePosition);
            // The rectangle starts at 0,0 because cropping works in the coordinates of the screen
            // under the mouse, so this captures that whole screen.
            MakeScreenshot(new Rect(0, 0, screen.Bounds.Width, screen.Bounds.Height), fileName);
        }

        /// <summary>
        /// rect is relative to the top-left of the screen that contains the mouse pointer. The
        /// output is always PNG, and missing folders on the target path are created first.
        /// </summary>
        public void MakeScreenshot(Rect rect, string fileName)
        {
            var bitmap = BitmapFactory.ConvertToPbgra32Format(Utils.CopyScreen(FormsScreen.FromPoint(System.Windows.Forms.Control.MousePosition)))
                .Crop(rect);
            byte[] bytes = bitmap.ToPngBytes();
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllBytes(fileName, bytes);
        }

        public List<Tuple<int, int>> GetScreenResolutions()
        {
            // Returns one width/height pair per attached screen, in the order the system reports
            // them.
            return FormsScreen.AllScreens.Select(x => Tuple.Create(x.Bounds.Width, x.Bounds.Height)).ToList();
        }

        /// <summary>
        /// Returns null without registering when the key is already taken, so the first
        /// registration for a key wins and callers must check the result. The calling assembly's
        /// name is used in the log and toast messages, and registrations from this assembly itself
        /// are not logged.
        /// </summary>
        public OverlayCommand RegisterOverlayCommand(Key key, string caption, Action action)
        {
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            string assemblyName = callingAssembly.GetName().Name;
            string currentAssemblyName = Assembly.GetExecutingAssembly().FullName;
            if (OverlayCommands.Any(x => x.Key == key))
            {
                string msg = $"{assemblyName} trying to bind to already reserved key [{key.ToString()}].";
                Log(msg);
                ShowToast(10, "Plugins conflict detected", msg);
                return null;
            }
            else
            {
                if (callingAssembly.FullName != currentAssemblyName)
                {
                    Log($"{assemblyName} bound overlay command '{caption}' to key [{key.ToString()}].");
                }
            }
            OverlayCommand command = new OverlayCommand
            {
                Key = key,
                Caption = caption,
                Action = action
            };
            this.OverlayCommands.Add(command);
            return command;
        }

        public void SetCanvasImage(string fileName)
        {
            // Runs synchronously on the UI thread, so any thread can call it. fileName must be an
            // absolute path, since the Uri constructor rejects relative ones.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWindow = (MainWindow)Application.Current.MainWindow;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CreateOptions = BitmapCreateOptions.None;
                bitmap.UriSource = new Uri(fileName);
                bitmap.EndInit();
                mainWindow.Screenshot.Source = bitmap;
            });
        }

        public void ShowToast(int timeout, string caption, string text, string path = null)
        {
            // Invoke blocks the caller until the toast has been created and shown on the UI
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var toast = new ToastWindow(timeout, caption, text, path, true);
                toast.Show();
            });
        }

        internal bool ShouldUseJpeg()
        {
            if (!_useJpeg.HasValue)
            {
                // The stored value must be a DWORD, and any nonzero value selects JPEG.
                _useJpeg = Convert.ToBoolean((int) Registry.GetValue(App.RegistryKey, "UseJpeg", 0));
            }
            return _useJpeg.Value;
        }
        internal int GetDefaultJpegQuality()
        {
            if (!_jpegQuality.HasValue)
            {
                // The quality is clamped to 1..100, so a stored 0 becomes 1 and 150 becomes 100;
                // the default is 85.
                _jpegQuality = Math.Min(100, Math.Max(1, (int) Registry.GetValue(App.RegistryKey, "JpegQuality", 85)));
            }
            return _jpegQuality.Value;
        }
    }
}
