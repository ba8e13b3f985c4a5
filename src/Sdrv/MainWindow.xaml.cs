/*
 * Runs a hidden, full-screen overlay that lets the user drag out a region of a frozen capture of
 * all screens, then saves, copies and optionally uploads that region. The constructor wires
 * everything: it builds themes before the tray menu, because the menu's theme items read them. It
 * also registers a global keyboard hook whose screenshot key calls StartTakingScreenshot; that
 * method fills the overlay and shows it. Mouse handlers then track the selection, and on release
 * the crop is taken before the window hides. The crop then goes to SaveScreenshot. The tray icon's
 * context menu exposes the same actions plus settings, update checks and Shift-revealed debug
 * items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Dordatia.Moon;
using Dordatia.Utils;
using Microsoft.Win32;
using Yandex.Metrica;

namespace Sdrv
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    partial class MainWindow
    {
        /// <summary>
        /// Disabled tray item whose text is rewritten with the build age each time the menu opens;
        /// hidden once an update has been installed.
        /// </summary>
        private System.Windows.Forms.MenuItem checkForUpdateMenuItem;

        /// <summary>
        /// Hint animation, built once from the Hint element and restarted every time the overlay is
        /// shown.
        /// </summary>
        private Storyboard hintStoryboard;

        /// <summary>
        /// Static so that the static Uploads setter can refresh its tooltip through
        /// UpdateNotifyIconHint.
        /// </summary>
        private static System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// Point where the current drag started, in Screenshot coordinates; the selection is always
        /// spanned between it and the pointer.
        /// </summary>
        private Point origin;

        /// <summary>
        /// Restart item, hidden until CheckForUpdate has extracted a new build.
        /// </summary>
        private System.Windows.Forms.MenuItem restartMenuItem;

        private List<Theme> themes;

        /// <summary>
        /// Number of uploads in progress; read and written only through Uploads so the tray tooltip
        /// stays in sync.
        /// </summary>
        private static int _uploads;
        /// <summary>
        /// Set when Alt goes down while the overlay is visible; Screenshot_MouseUp reads it to
        /// decide whether to upload. Cleared on any key up and whenever the overlay becomes
        /// visible.
        /// </summary>
        private bool altPressed;

        /// <summary>
        /// The screenshot key is added to its hooked keys once, in the constructor, so a key change
        /// takes effect only after a restart.
        /// </summary>
        private globalKeyboardHook hook = new globalKeyboardHook();

        /// <summary>
        /// Active theme; replaced by the tray Themes menu and applied at the next
        /// StartTakingScreenshot.
        /// </summary>
        private Theme theme;

        /// <summary>
        /// Setting the count refreshes the tray tooltip, e.g. 0 shows the idle text, 1 shows
        /// "Uploading..." and 3 shows "Uploading 3 screenshots...".
        /// </summary>
        public static int Uploads
        {
            get { return _uploads; }
            set
            {
                _uploads = value;
                UpdateNotifyIconHint();
            }
        }

        public MainWindow()
        {
            // Assigned before InitializeComponent so code that reaches the main window through
            // Application.Current sees this instance from the start.
            Application.Current.MainWindow = this;

            InitializeComponent();

            // firing and forgetting a task is exactly what we want.
            // ReSharper disable once CSharpWarnings::CS4014
            Task.Run(() => App.KillOther());

            // Reports an analytics start event tagged with the stored theme id and the
            // month-grouping setting.
            YandexMetrica.ReportEvent("Started", new Dictionary<string, object> {{"theme", Api.Instance.GetThemeId()}, {"groupByMonth", Api.Instance.CreateDirectoryPerMonth}});

            // Hooked to SourceInitialized because the native window handle only exists from that
            // point.
            SourceInitialized += (s, e) => Utils.MakeWindowCanNotBeActivated(this);

            // The window starts hidden; it only appears while a screenshot is being taken.
            Hide();

            // Must run before InitializeTray, which reads themes and theme to build and pre-check
            // the Themes submenu.
            InitializeThemes();
            InitializeTray();

            IsVisibleChanged += MainWindow_IsVisibleChanged;
            // Closing only hides the window unless the app has asked to quit, so the overlay
            // survives being closed.
            Closing += (s, e) => e.Cancel = !App.QuitRequested;

            hook.HookedKeys.Add(Api.Instance.GetScreenshotKey());
            hook.KeyDown += HookKeyDown;
            hook.KeyUp += HookKeyUp;

            OverlayCommands.ItemsSource = Api.Instance.OverlayCommands;

            // A "-installed" argument shows a one-time toast telling the user which key takes
            // screenshots.
            if (App.Args.Contains("-installed"))
            {
                new ToastWindow(10, "MOON is installed", "Use [" + Api.Instance.GetScreenshotKey() + "] key to take screenshots.", null, true).Show();
            }

            // Runs on every start, so the autorun entry is rewritten even if it was removed.
            EnsureAutorunConfigured();

            // ReSharper disable once CSharpWarnings::CS4014
            Task.Run(() => CheckForUpdate());
        }

        /// <summary>
        /// Any key release clears the Alt flag, so upload mode lasts only while Alt is held.
        /// </summary>
        private void HookKeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            altPressed = false;
        }

        /// <summary>
        /// Visibility switches the hook's FilterKeys mode. Being shown also clears the Alt flag so
        /// an earlier Alt press cannot force an upload.
        /// </summary>
        private void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool) e.NewValue)
            {
                hook.FilterKeys = false;
                altPressed = false;
            }
            else
            {
                hook.FilterKeys = true;
                // Because this runs on hiding, callers that need the capture (Screenshot_MouseUp)
                // must crop it before calling Hide.
                Screenshot.Source = null; // releases the captured screen
            }
        }

        /// <summary>
        /// Writes a startup registry value named after the app whose data is App.AppDataFilename.
        /// </summary>
        private static void EnsureAutorunConfigured()
        {
            using (var key = Utils.OpenStartupRegistryKey())
                key.SetValue(App.AppName, App.AppDataFilename);
        }

        private void BrowseToScreenshots()
        {
            // A null path means no screenshot folder is configured, so nothing is opened.
            var path = Api.Instance.GetScreenshotsPath();

            if (path == null)
                return;

            // Created first so the folder can be opened even before any screenshot has been saved.
            Directory.CreateDirectory(path);
            Process.Start(path);
        }

        /// <summary>
        /// Downloads an update archive for the running version and installs it over the current
        /// program file. On a background thread it touches UI only through the dispatcher. With
        /// notify set, it reports every outcome as a toast; otherwise failures are only logged.
        /// </summary>
        private void CheckForUpdate(bool notify = false)
        {
            using (var client = new WebClient())
            {
                try
                {
                    // The running assembly version is sent so the server can decide whether
                    // anything newer exists.
                    var version = GetType().Assembly.GetName().Version;
                    var url = "https://updates.example/Home/Download?z=true&v=" + version;

                    using (var archive = new ZipArchive(client.OpenRead(url), ZipArchiveMode.Read))
                    {
                        // The running executable is renamed to ".old" rather than overwritten,
                        // freeing its name for the extracted file; any leftover .old from an
                        // earlier update is deleted first so the move can succeed.
                        var oldName = Path.ChangeExtension(App.CurrentFilename, "old");
                        File.Delete(oldName);
                        File.Move(App.CurrentFilename, oldName);

                        try
                        {
                            archive.ExtractToDirectory(App.CurrentDirectory);
                        }
                        catch
                        {
                            // puts the program file back, so a failed update leaves the old version runnable
                            File.Delete(App.CurrentFilename);
                            File.Move(oldName, App.CurrentFilename);
                            throw;
                        }
                    }

                    // Reached only after a successful extraction; the new build takes effect only
                    // after a restart.
                    Api.Instance.Log("Updated.");

                    // Menu items belong to the UI thread, so they are switched through the
                    // dispatcher rather than from this worker task.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        restartMenuItem.Visible = true;
                        checkForUpdateMenuItem.Visible = false;
                    });

                    if (notify)
                        Application.Current.Dispatcher.Invoke(() => ToastWindow.ShowRestartToast("New version available", "Please restart MOON to apply changes."));
                }
                catch (Exception ex)
                {
                    // An up-to-date response surfaces as an exception whose message contains
                    // "(304)"; it is treated as success and logs nothing.
                    if (ex.Message.Contains("(304)"))
                    {
                        // this is our 304 fix for http://stackoverflow.com/questions/27347383/ziparchive-throws-invalidoperationexception-when-passed-response-stream-from-h
                        if (notify)
                            Application.Current.Dispatcher.Invoke(() => new ToastWindow(10, "Everything is up to date", "You are running the latest version.", null, true).Show());
                    }
                    else
                    {
                        // Any other failure is logged with its full details; with notify set, the
                        // user also sees the message.
                        Api.Instance.Log(ex.ToString());
                        Api.Instance.Log("Failed to check for update.");

                        if (notify)
                            Application.Current.Dispatcher.Invoke(() => new ToastWindow(10, "Failed to check for update.", ex.Message, null, true).Show());
                    }
                }
            }
        }

        /// <summary>
        /// While the overlay is visible, every key goes to ProcessKeyDown and its result decides
        /// whether the key is swallowed. While hidden, only the screenshot key is swallowed, and it
        /// starts a capture.
        /// </summary>
        private void HookKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (IsVisible)
                e.Handled = ProcessKeyDown(e.KeyCode);
            else if (e.KeyCode == Api.Instance.GetScreenshotKey())
            {
                e.Handled = true;
                StartTakingScreenshot();
            }
        }

        /// <summary>
        /// Fades the hint from opacity 1 to 0.5 over 2 seconds while sliding it in from 30 units
        /// left over 0.5 seconds, both with cubic easing.
        /// </summary>
        private Storyboard InitializeHintStoryboard()
        {
            var storyboard = new Storyboard();

            var opacityAnimation = new DoubleAnimation(1, 0.5, new Duration(TimeSpan.FromSeconds(2))) {EasingFunction = new CubicEase()};
            Storyboard.SetTarget(opacityAnimation, Hint);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(OpacityProperty));
            storyboard.Children.Add(opacityAnimation);

            var translateAnimation = new DoubleAnimation(-30, 0, new Duration(TimeSpan.FromSeconds(0.5))) {EasingFunction = new CubicEase()};
            Storyboard.SetTarget(translateAnimation, Hint);
            // The path assumes Hint's RenderTransform is a TranslateTransform.
            Storyboard.SetTargetProperty(translateAnimation, new PropertyPath("RenderTransform.(TranslateTransform.X)"));
            storyboard.Children.Add(translateAnimation);

            return storyboard;
        }

        /// <summary>
        /// Defines the three themes. Each one animates the Overlay fill from a start colour to a
        /// translucent one over 0.3 seconds; Light fades from opaque white, while Dark and Magenta
        /// fade in from fully transparent.
        /// </summary>
        private void InitializeThemes()
        {
            PropertyPath colorProperty = new PropertyPath("(Shape.Fill).(SolidColorBrush.Color)");
            var duration = new Duration(TimeSpan.FromSeconds(0.3));

            themes = new List<Theme>
            {
                new Theme
                {
                    Id = 0,
                    Name = "Light",
                    BorderColor = Colors.Black,
                    HintColor = Colors.Black,
                    Storyboard = Utils.CreateSimpleStoryboard(Overlay, colorProperty, new ColorAnimation(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x64, 0xFF, 0xFF, 0xFF), duration))
                },
                new Theme
                {
                    Id = 1,
                    Name = "Dark",
                    BorderColor = Colors.Black,
                    HintColor = Colors.White,
                    Storyboard = Utils.CreateSimpleStoryboard(Overlay, colorProperty, new ColorAnimation(Color.FromArgb(0x00, 0x00, 0x00, 0x00), Color.FromArgb(0x64, 0x00, 0x00, 0x00), duration))
                },
                new Theme
                {
                    Id = 2,
                    Name = "Magenta",
                    BorderColor = (Color) ColorConverter.ConvertFromString("#7e1770"),
                    HintColor = Colors.White,
                    Storyboard = Utils.CreateSimpleStoryboard(Overlay, colorProperty, new ColorAnimation(Color.FromArgb(0x00, 0x00, 0x00, 0x00), Color.FromArgb(0x64, 0x7e, 0x17, 0x70), duration))
                }
            };

            // Built here because it targets Hint, which InitializeComponent has already created.
            hintStoryboard = InitializeHintStoryboard();

            // Loaded here, before InitializeTray, which reads it to pre-check the Themes submenu.
            theme = GetCurrentTheme();
        }

        /// <summary>
        /// Builds the tray icon and its context menu in display order: capture actions, overlay
        /// commands, settings, update items, hidden debug items and Quit.
        /// </summary>
        private void InitializeTray()
        {
            var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Dordatia.Moon;component/Moon16.ico")).Stream;
            notifyIcon = new System.Windows.Forms.NotifyIcon {Icon = new System.Drawing.Icon(iconStream), Visible = true};

            UpdateNotifyIconHint();

            notifyIcon.MouseUp += (s, e) =>
            {
                // A left click re-shows the most recent toast, which is how an uploaded
                // screenshot's toast is reached.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    ToastWindow.ShowLastToast();
            };

            checkForUpdateMenuItem = new System.Windows.Forms.MenuItem("-") {Enabled = false};
            // Starts a fresh copy of the updated program file, then quits this instance.
            restartMenuItem = new System.Windows.Forms.MenuItem("Update availabe — Restart", (s, e) =>
            {
                Process.Start(App.CurrentFilename);
                App.Quit();
            })
            {Visible = false};

            notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new[]
            {
                new System.Windows.Forms.MenuItem("Take screenshot [" + Api.Instance.GetScreenshotKey() + "]", (s, e) => Task.Run(async () =>
                {
                    // allows the ContextMenu to hide 
                    await Task.Delay(300);
                    // The delay runs on a pool thread, so the capture is marshalled back to the UI
                    // thread.
                    Dispatcher.Invoke(StartTakingScreenshot);
                })),
                new System.Windows.Forms.MenuItem("-"),
                new System.Windows.Forms.MenuItem("Browse to screenshots", (s, e) => BrowseToScreenshots()),
                new System.Windows.Forms.MenuItem("Start time-lapse recording", (s, e) => TimeLapseWindow.Open())
            });

            // Each overlay command also gets a tray item, and the item is stored on the command.
            foreach (var overlayCommand in Api.Instance.OverlayCommands)
            {
                var item = new System.Windows.Forms.MenuItem(overlayCommand.Caption, (s, e) => overlayCommand.Action());
                notifyIcon.ContextMenu.MenuItems.Add(item);
                overlayCommand.MenuItem = item;
            }

            var themesItem = new System.Windows.Forms.MenuItem("Themes");
            // Choosing a theme persists its id and leaves exactly the clicked item checked; the
            // initial check marks the theme loaded by GetCurrentTheme.
            themes.ForEach(x => themesItem.MenuItems.Add(new System.Windows.Forms.MenuItem(x.Name, (s, e) =>
            {
                theme = x;

                Api.Instance.SetTheme(x.Id);

                var item = s as System.Windows.Forms.MenuItem;

                foreach (System.Windows.Forms.MenuItem menuItem in themesItem.MenuItems)
                    menuItem.Checked = ReferenceEquals(menuItem, item);
                item.Checked = true;
            })
            {Checked = ReferenceEquals(theme, x)}));

            notifyIcon.ContextMenu.MenuItems.AddRange(new[]
            {
                new System.Windows.Forms.MenuItem("-"),
                new System.Windows.Forms.MenuItem("Group screenshots by month", (s, e) => ToggleGroupScreenshotsByMonth((System.Windows.Forms.MenuItem) s)) {Checked = Api.Instance.CreateDirectoryPerMonth},
                themesItem,
                new System.Windows.Forms.MenuItem("-"),
                new System.Windows.Forms.MenuItem("Check for updates", (s, e) =>
                {
                    YandexMetrica.ReportEvent("CheckForUpdateClicked");
                    // Runs on a pool thread with notify set, so this manual check always ends with
                    // a toast.
                    Task.Run(() => CheckForUpdate(true));
                }),
                checkForUpdateMenuItem,
                restartMenuItem
            });


            // debug commands
            var debugCommands = new[]
            {
                new System.Windows.Forms.MenuItem("-"),
                new System.Windows.Forms.MenuItem("Open app location", (s, e) => Process.Start(App.CurrentDirectory)),
                new System.Windows.Forms.MenuItem("Open log file", (s, e) => OpenLogFile()),
                new System.Windows.Forms.MenuItem("Enable debug logging", ToggleEnableDebugLog) {Checked = Api.Instance.EnableDebugLog},
                new System.Windows.Forms.MenuItem("-")
            };

            // These items stay in the menu but are hidden unless Shift is held when it opens (see
            // Popup below).
            notifyIcon.ContextMenu.MenuItems.AddRange(debugCommands);

            notifyIcon.ContextMenu.MenuItems.Add(new System.Windows.Forms.MenuItem("Quit", (s, e) => App.Quit()));

            notifyIcon.ContextMenu.Popup += (s, e) =>
            {
                // Recomputed on every opening so the age stays current for a long-running tray
                // process.
                checkForUpdateMenuItem.Text = "This build " + GetLastUpdated() + " old";
                debugCommands.ToList().ForEach(x => x.Visible = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
            };
        }

        /// <summary>
        /// Flips the stored debug-log flag and mirrors the new value on the clicked item.
        /// </summary>
        private void ToggleEnableDebugLog(object sender, EventArgs e)
        {
            Api.Instance.EnableDebugLog = !Api.Instance.EnableDebugLog;
            ((System.Windows.Forms.MenuItem) sender).Checked = Api.Instance.EnableDebugLog;
        }

        /// <summary>
        /// Flips the month-folder setting used by SaveScreenshot and mirrors it on the menu item.
        /// </summary>
        private void ToggleGroupScreenshotsByMonth(System.Windows.Forms.MenuItem menuItem)
        {
            Api.Instance.CreateDirectoryPerMonth = !Api.Instance.CreateDirectoryPerMonth;
            menuItem.Checked = Api.Instance.CreateDirectoryPerMonth;
        }

        /// <summary>
        /// Derives the build time from the assembly version and returns its age as one rounded-down
        /// unit. For example, 17 days gives 17 / 7 = 2, so "2 weeks"; 5 hours 40 minutes gives "5
        /// hours".
        /// </summary>
        private string GetLastUpdated()
        {
            var version = GetType().Assembly.GetName().Version;
            // Build counts whole days from the base date and Revision counts two-second steps
            // since midnight, so Revision 100 adds 200 seconds.
            var builtAt = new DateTime(2000, 1, 1).Add(new TimeSpan(TimeSpan.TicksPerDay * version.Build + // days since 2000-01-01
                                                                    TimeSpan.TicksPerSecond * 2 * version.Revision)); // seconds since midnight, (multiply by 2), see csproj

            var age = DateTime.Now - builtAt;

            int count;
            string unit;

            // Units are tried from largest to smallest, so only the biggest non-zero unit is
            // reported.
            if (age.Days >= 7)
            {
                count = age.Days / 7;
                unit = "week";
            }
            else if (age.Days >= 1)
            {
                count = age.Days;
                unit = "day";
            }
            else if (age.Hours >= 1)
            {
                count = age.Hours;
                unit = "hour";
            }
            else if (age.Minutes >= 1)
            {
                count = age.Minutes;
                unit = "minute";
            }
            else
            {
                count = age.Seconds;
                unit = "second";
            }

            // Only counts above one get a plural, so 1 yields "1 day".
            if (count > 1)
                unit += "s";

            return count + " " + unit;
        }

        private void OpenLogFile()
        {
            // The log is expected next to the app data file with a .log extension; if it doesn't
            // exist yet, the user gets a toast instead.
            var filename = Path.ChangeExtension(App.AppDataFilename, "log");

            if (File.Exists(filename))
                Process.Start(filename);
            else
                new ToastWindow(10, "Nothing to remember", "No information was logged yet.", null, true).Show();
        }

        /// <summary>
        /// Handles a key pressed while the overlay is visible and returns whether to swallow it.
        /// The screenshot key closes the overlay without swallowing; F12 switches to time-lapse;
        /// Alt arms upload mode; overlay commands match by key name; any other key cancels the
        /// capture.
        /// </summary>
        private bool ProcessKeyDown(System.Windows.Forms.Keys key)
        {
            if (key == Api.Instance.GetScreenshotKey())
            {
                Hide();
                return false;
            }

            if (key == System.Windows.Forms.Keys.F12)
            {
                Hide();
                TimeLapseWindow.Open();
                return true;
            }

            if (key == System.Windows.Forms.Keys.LMenu || key == System.Windows.Forms.Keys.RMenu)
            {
                altPressed = true;
                return true;
            }

            // Keys are compared by their string names, because the command key type may differ
            // from the Forms key type.
            var overlayCommand = Api.Instance.OverlayCommands.FirstOrDefault(x => x.Key.ToString() == key.ToString());
            if (overlayCommand != null)
            {
                overlayCommand.Action();
                return true;
            }

            Hide();
            return true;
        }

        /// <summary>
        /// Returns the selected region of the frozen capture, or null when nothing usable is
        /// selected. A plain click leaves a zero-size rectangle, which yields null.
        /// </summary>
        private BitmapSource GetScreenshotBitmap()
        {
            var rect = SelectionRect.Rect;

            if (double.IsNaN(rect.Width) || double.IsNaN(rect.Height) || rect.Width == 0 || rect.Height == 0)
                return null;

            if (Screenshot.Source == null)
                return null;

            // Converted to Pbgra32 first so Crop works on a known pixel format; the selection is
            // in Screenshot coordinates.
            return BitmapFactory.ConvertToPbgra32Format((BitmapSource) Screenshot.Source)
                                .Crop(rect);
        }

        /// <summary>
        /// Chooses JPEG at the configured quality or PNG, matching the extension SaveScreenshot
        /// picks.
        /// </summary>
        private static byte[] EncodeBitmap(BitmapSource bmp)
        {
            return Api.Instance.ShouldUseJpeg() ? bmp.ToJpegBytes(Api.Instance.GetDefaultJpegQuality()) : bmp.ToPngBytes();
        }

        /// <summary>
        /// Starts a new selection at the pointer. Capturing the mouse keeps move and up events
        /// coming to Screenshot even if the pointer leaves it.
        /// </summary>
        private void Screenshot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Hint.Visibility = Visibility.Hidden;

            Screenshot.CaptureMouse();

            origin = e.GetPosition(Screenshot);

            SelectionRect.Rect = new Rect(origin.X, origin.Y, 0, 0);
        }

        /// <summary>
        /// Normalises the drag so the rectangle always has positive size. For example, from origin
        /// (100, 50) to pointer (40, 80): dx = -60 and dy = 30, giving a rectangle at (40, 50)
        /// sized 60 by 30.
        /// </summary>
        private void Screenshot_MouseMove(object sender, MouseEventArgs e)
        {
            var pos = e.GetPosition(Screenshot);

            // Only active between MouseDown and MouseUp, while the mouse is captured.
            if (Screenshot.IsMouseCaptured)
            {
                var dx = pos.X - origin.X;
                var dy = pos.Y - origin.Y;

                var ptx = origin.X;
                var pty = origin.Y;

                if (dx < 0)
                    ptx = origin.X + dx;

                if (dy < 0)
                    pty = origin.Y + dy;

                SelectionRect.Rect = new Rect(ptx, pty, Math.Abs(dx), Math.Abs(dy));
                Border.Rect = new Rect(ptx, pty, Math.Abs(dx), Math.Abs(dy));


                Measures.Visibility = Visibility.Visible;
                MeasuresX.Text = Math.Abs(dx).ToString();
                MeasuresY.Text = Math.Abs(dy).ToString();
                // The size readout sits 10 units right of and below the selection's bottom-right
                // corner.
                MeasuresTranslate.X = SelectionRect.Rect.Right + 10;
                MeasuresTranslate.Y = SelectionRect.Rect.Bottom + 10;
            }
        }

        private async void Screenshot_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Read before hiding, since showing the overlay again resets the flag.
            var upload = altPressed;
            Measures.Visibility = Visibility.Hidden;

            Screenshot.ReleaseMouseCapture();

            // Cropped before Hide, whose visibility handler clears Screenshot.Source.
            var bmp = GetScreenshotBitmap();

            Hide();

            // A click with no drag, or no capture, closes the overlay without saving anything.
            if (bmp == null)
                return;

            await SaveScreenshot(bmp, upload);
        }

        /// <summary>
        /// Saves the region under a timestamped name, puts it on the clipboard, and then either
        /// shows a toast or records one and uploads. With no screenshots folder configured, nothing
        /// is saved or copied.
        /// </summary>
        private async Task SaveScreenshot(BitmapSource bmp, bool upload)
        {
            YandexMetrica.ReportEvent("ScreenshotTaken", new Dictionary<string, bool> {{"forcedUpload", upload}});

            var path = Api.Instance.GetScreenshotsPath();

            if (path == null)
                return;

            var time = DateTime.Now;

            // With month grouping on, files go into a "yyyy-MM" subfolder of the screenshots path.
            if (Api.Instance.CreateDirectoryPerMonth)
                path = Path.Combine(path, time.ToString("yyyy-MM"));

            // The name has second precision, so a capture at 09:05:03 ends in "-090503".
            path = Path.Combine(path, time.ToString("yyyyMMdd-HHmmss") + (Api.Instance.ShouldUseJpeg() ? ".jpg" : ".png"));

            // Creates the month folder, or the base folder, on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            var data = EncodeBitmap(bmp);

            File.WriteAllBytes(path, data);

            PlaceToClipboard(bmp);

            var caption = "Screenshot taken";
            var text = "Paste or drag it wherever you want.";

            if (upload)
            {
                // In upload mode no toast appears now; it is stored so a left click on the tray
                // icon can show it, and the upload is awaited.
                ToastWindow.LastToast = new LastToast {Caption = caption, Text = text, Path = path, Timeout = 10};
                await Uploader.UploadScreenshot(path);
            }
            else
                new ToastWindow(10, caption, text, path, true).Show();
        }

        /// <summary>
        /// Freezes every screen into Screenshot before the window is shown, so the overlay itself
        /// is not captured. It then stretches the window over all screens, clears the previous
        /// selection, applies the theme colours and starts both animations.
        /// </summary>
        private void StartTakingScreenshot()
        {
            Hint.Visibility = Visibility.Visible;

            var rect = Utils.GetAllScreensRect();
            Screenshot.Source = Utils.CopyScreen(rect);

            Top = rect.Top;
            Left = rect.Left;
            Width = rect.Width;
            Height = rect.Height;

            // ScreenRect covers the whole window, while the selection and border start empty until
            // the next drag.
            ScreenRect.Rect = new Rect(0, 0, Width, Height);
            SelectionRect.Rect = new Rect();
            Border.Rect = new Rect();

            Measures.Visibility = Visibility.Hidden;
            ((SolidColorBrush) Resources["HintColor"]).Color = theme.HintColor;
            ((SolidColorBrush) Resources["BorderColor"]).Color = theme.BorderColor;
            Show();

            // Animations start after Show so they play on the visible overlay.
            theme.Storyboard.Begin();
            hintStoryboard.Begin();
        }

        /// <summary>
        /// Falls back to the first theme (Light) when the stored id matches none of the list.
        /// </summary>
        private Theme GetCurrentTheme()
        {
            return themes.FirstOrDefault(x => x.Id == Api.Instance.GetThemeId()) ?? themes.First();
        }

        private void PlaceToClipboard(BitmapSource bmp)
        {
            var dataObject = new DataObject();
            dataObject.SetData(DataFormats.Bitmap, bmp, true);
            // Passing false means the clipboard copy is not kept after the process exits.
            Clipboard.SetDataObject(dataObject, false);
        }

        /// <summary>
        /// Tray tooltip: idle text when no uploads are in progress, otherwise a singular or counted
        /// upload message.
        /// </summary>
        private static void UpdateNotifyIconHint()
        {
            if (Uploads == 0)
                notifyIcon.Text = "MOON — screenshot tool you'll love... or not.";
            else
                notifyIcon.Text = Uploads == 1 ? "Uploading..." : "Uploading " + Uploads + " screenshots...";
        }
    }
}
