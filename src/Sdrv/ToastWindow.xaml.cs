/*
 * Shows a toast at the bottom right of the primary screen. It fades and slides in, then closes
 * when a countdown that shrinks the progress bar's width to zero completes. Hovering slows the
 * countdown and leaving speeds it up. Most toasts store their content in the static LastToast so
 * ShowLastToast can recreate them, while error and restart toasts do not. Dragging from the toast
 * gives a file drop of its screenshot, and dropping onto it opens the link or selects the file in
 * Explorer.
 */
using Dordatia.Moon;

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

using Yandex.Metrica;

namespace Sdrv
{
    partial class ToastWindow
    {
        /// <summary>
        /// Created in the Loaded handler. The mouse enter and leave handlers use it.
        /// </summary>
        Storyboard _closeSb;
        string _link;
        /// <summary>
        /// Fixed at construction. It decides whether setting Link also updates LastToast.
        /// </summary>
        readonly bool _rememberedAsLast;

        public static LastToast LastToast { get; set; }
        public string Path { get; private set; }
        public ImageSource Preview { get; set; }

        /// <summary>
        /// Callers set it in an object initializer, after the constructor has remembered this
        /// toast, so the remembered toast takes the link here.
        /// </summary>
        public string Link
        {
            get { return _link; }
            set
            {
                _link = value;
                if (_rememberedAsLast)
                {
                    // LastToast is a struct returned by value from a property, so its Link cannot
                    // be assigned in place. It is copied, changed and stored back.
                    var lastToast = LastToast;
                    lastToast.Link = value;
                    LastToast = lastToast;
                }
            }
        }

        public static void ShowUploadErrorToast(string message)
        {
            ToastWindow toast = new ToastWindow(10, "Can't upload screnshot 😩", message, rememberAsLast: false);
            toast.Show();
        }

        public ToastWindow(int timeout, string caption, string text, string path = null, bool rememberAsLast = true)
        {
            // Whitespace-only text becomes empty, not null, so the text block stays visible but
            // empty.
            text = text?.Trim();
            _rememberedAsLast = rememberAsLast;
            if (rememberAsLast)
            {
                // The toast is remembered before InitializeComponent, using the raw path argument
                // even if that file no longer exists.
                LastToast = new LastToast
                {
                    Timeout = timeout,
                    Caption = caption,
                    Text = text,
                    Path = path
                };
            }

            InitializeComponent();
            SourceInitialized += (s, e) => Utils.MakeWindowCanNotBeActivated(this);

            Caption.Text = caption;
            if (text == null)
            {
                Text.Visibility = Visibility.Collapsed;
            }
            else
            {
                Text.Text = text;
            }
            if (path != null)
            {
                this.Path = path;
                if (System.IO.File.Exists(path))
                {
                    // OnLoad caching reads the image completely at creation, so the file is not
                    // kept open afterwards. A missing file leaves Preview null while Path is still
                    // set.
                    Preview = BitmapFrame.Create(new Uri(Path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
            }

            // Positioning waits for Loaded because ActualHeight is known only after layout. With
            // 1920×1080 bounds, Width 360 and ActualHeight 120, Left is 1540, and Top animates
            // from 960 to 910.
            Loaded += (s, e) =>
            {
                var screenBounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                Left = screenBounds.X + screenBounds.Width - Width - 20;
                double top = screenBounds.Y + screenBounds.Height - ActualHeight - 50;

                Storyboard sb = new Storyboard();

                DoubleAnimation fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(0.3)));
                Storyboard.SetTarget(fadeIn, this);
                Storyboard.SetTargetProperty(fadeIn, new PropertyPath(OpacityProperty));
                sb.Children.Add(fadeIn);

                DoubleAnimation slideUp = new DoubleAnimation(top + 50, top, new Duration(TimeSpan.FromSeconds(0.3)))
                {
                    EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(slideUp, this);
                Storyboard.SetTargetProperty(slideUp, new PropertyPath(Window.TopProperty));
                sb.Children.Add(slideUp);

                _closeSb = new Storyboard();

                // With no From value, the animation starts at the bar's current width and reaches
                // 0 after timeout seconds. Its completion closes the toast.
                DoubleAnimation countdown = new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(timeout)));

                Storyboard.SetTarget(countdown, progress);
                Storyboard.SetTargetProperty(countdown, new PropertyPath(WidthProperty));
                _closeSb.Children.Add(countdown);
                countdown.Completed += (s1, e1) => CloseToast();

                _closeSb.Begin();
                sb.Begin();
            };

            DataContext = this;
        }

        /// <summary>
        /// A default LastToast has a null Caption, so nothing appears until some toast has been
        /// remembered. The recreated toast is remembered again, and its Link is restored through
        /// the setter.
        /// </summary>
        public static void ShowLastToast()
        {
            if (LastToast.Caption != null)
            {
                new ToastWindow(LastToast.Timeout, LastToast.Caption, LastToast.Text, LastToast.Path)
                {
                    Link = LastToast.Link
                }.Show();
            }
        }

        public static void ShowRestartToast(string caption, string text)
        {
            // The toast is not remembered. Its extra link restarts the application.
            var toastWindow = new ToastWindow(10, caption, text, rememberAsLast: false);
            toastWindow.RestartLink.Visibility = Visibility.Visible;
            toastWindow.Show();
        }

        void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseToast();
        }

        /// <summary>
        /// Can be reached from the close button and from the countdown. Disabling the button stops
        /// repeated clicks from starting more fades before Close runs.
        /// </summary>
        void CloseToast()
        {
            CloseButton.IsEnabled = false;
            Storyboard sb = new Storyboard();
            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(0.35)));
            Storyboard.SetTarget(fadeOut, this);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(OpacityProperty));
            sb.Children.Add(fadeOut);
            sb.Completed += (s1, e1) => Close();
            sb.Begin();
        }

        void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press on a toast that has a path starts a copy drag of that file.
            if (e.LeftButton == MouseButtonState.Pressed && Path != null)
            {
                var data = new DataObject(DataFormats.FileDrop, new string[] { Path });
                DragDrop.DoDragDrop(this, data, DragDropEffects.Copy);
            }
        }

        void RestartLink_Click(object sender, RoutedEventArgs e)
        {
            // A new instance is started from the current executable before this one quits.
            Process.Start(App.CurrentFilename);
            App.Quit();
        }

        /// <summary>
        /// Any drop onto the toast opens Link if it is set. Otherwise Explorer opens with the
        /// screenshot file selected.
        /// </summary>
        void Grid_Drop(object sender, DragEventArgs e)
        {
            if (Link != null)
            {
                Process.Start(Link);
            }
            else
            {
                Process.Start("explorer.exe", $"/select,\"{this.Path}\"");
            }
        }

        void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            // A ratio of 0.5 halves the countdown speed, so with timeout 10, hovering the whole
            // time takes 20 seconds. Leaving sets it to double speed rather than back to normal.
            _closeSb.SetSpeedRatio(0.5);
        }

        void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            _closeSb.SetSpeedRatio(2);
        }

        /// <summary>
        /// The toast is hidden, not closed, while the upload runs. Nothing happens if the file is
        /// gone.
        /// </summary>
        async void Upload_Click(object sender, RoutedEventArgs e)
        {
            YandexMetrica.ReportEvent("UploadFromContextMenu");
            if (System.IO.File.Exists(Path))
            {
                Hide();
                await Uploader.UploadScreenshot(Path);
            }
        }
    }

    /// <summary>
    /// A value type, so readers get copies. A default value with a null Caption means that no toast
    /// has been remembered.
    /// </summary>
    public struct LastToast
    {
        public int Timeout { get; set; }
        public string Caption { get; set; }
        public string Path { get; set; }
        public string Text { get; set; }
        public string Link { get; set; }
    }
}
