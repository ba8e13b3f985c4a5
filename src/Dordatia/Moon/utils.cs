/*
 * Wraps Win32, WinForms and COM calls used by the app: adding a no-activate style to a window,
 * building one-animation storyboards, reading the bounds of all monitors, capturing a screen area
 * into a WPF bitmap, opening the per-user autorun key and writing shell shortcuts. The methods
 * share no state and can be called in any order. MakeWindowCanNotBeActivated reads the window's
 * native handle through WindowInteropHelper, so that handle must already exist.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Rectangle = System.Drawing.Rectangle;
using FormsScreen = System.Windows.Forms.Screen;

namespace Dordatia.Moon
{
    /// <summary>
    /// Windows helpers for the app's windows, screen capture, autorun and shortcuts.
    /// </summary>
    public static class Utils
    {
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// A window with this extended style does not become the foreground window when clicked.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// The current user's autorun key, opened writable; the caller disposes it.
        /// </summary>
        public static RegistryKey OpenStartupRegistryKey()
        {
            // Passing true opens the key for writing. OpenSubKey returns null if the key does not
            // exist.
            return Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        }

        public static void CreateShortcut(string fileName, string targetPath, string arguments = null)
        {
            // The WScript.Shell COM object is bound at run time through dynamic, so each call
            // below is resolved only when it runs.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = shell.CreateShortcut(fileName);
            shortcut.TargetPath = targetPath;
            // A null arguments value becomes an empty string, which gives a shortcut with no
            // arguments.
            shortcut.Arguments = arguments ?? "";
            shortcut.Save();
        }

        /// <summary>
        /// Call once the window has a handle, as on SourceInitialized.
        /// </summary>
        public static void MakeWindowCanNotBeActivated(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            // OR-ing into the current style adds the flag and keeps every style the window already
            // has.
            SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }

        public static Storyboard CreateSimpleStoryboard(DependencyObject target, PropertyPath property, Timeline animation)
        {
            var storyboard = new Storyboard();
            // The target and property are attached to the animation rather than the storyboard, so
            // the storyboard drives that property when it is begun.
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            storyboard.Children.Add(animation);
            return storyboard;
        }

        public static Rectangle GetAllScreensRect()
        {
            // Spans every monitor. Its X or Y is negative when a monitor sits left of or above the
            // primary one.
            return System.Windows.Forms.SystemInformation.VirtualScreen;
        }

        public static BitmapSource CopyScreen(FormsScreen screen)
        {
            return CopyScreen(screen.Bounds);
        }

        /// <summary>
        /// Returns null when the screen cannot be copied, as while the desktop is locked.
        /// </summary>
        public static BitmapSource CopyScreen(Rectangle bounds)
        {
            try
            {
                // The 32bpp RGB layout stores bytes as B, G, R and an unused byte, which matches
                // WPF's Bgr32, so the buffer is handed over without conversion.
                using (var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
                    }
                    // For a 1920x1080 area the stride is 1920*4 = 7680 bytes, so 7680*1080 bytes
                    // are passed. BitmapSource.Create copies them, which lets the finally block
                    // unlock the bitmap after the result is built.
                    var data = bitmap.LockBits(new Rectangle(0, 0, bounds.Width, bounds.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                    try
                    {
                        return BitmapSource.Create(bounds.Width, bounds.Height, 96, 96, PixelFormats.Bgr32, null, data.Scan0, data.Stride * data.Height, data.Stride);
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }
                }
            }
            catch (ExternalException)
            {
                return null;
            }
        }
    }
}
