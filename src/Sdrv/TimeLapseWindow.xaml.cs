/*
 * Runs a single-instance time-lapse recorder window. Start creates a timestamped subfolder. A
 * timer then saves a JPEG of the screen under the mouse pointer at the chosen interval, numbering
 * the files in order. The window shows the running count and size. Closing while the timer runs
 * only minimizes the window, so recording continues.
 */
using Dordatia.Moon;
using Dordatia.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Yandex.Metrica;

namespace Sdrv
{
    partial class TimeLapseWindow
    {
        /// <summary>
        /// Holds the one open instance. It is cleared only when a close is not cancelled, so Open
        /// then creates a fresh window.
        /// </summary>
        static TimeLapseWindow window;
        /// <summary>
        /// The number of minutes between snapshots.
        /// </summary>
        double interval;
        DispatcherTimer timer;
        int totalBytes, totalPhotosCount;

        public TimeLapseWindow()
        {
            InitializeComponent();

            // Stop halts the timer before calling Close, so only that path, or closing before any
            // recording, actually closes the window.
            Closing += (s, e) =>
            {
                if (timer != null && timer.IsEnabled)
                {
                    e.Cancel = true;
                    WindowState = WindowState.Minimized;
                }
                else
                {
                    window = null;
                }
            };
            // The default is Pictures\Screenshots\Timelapses\. StartButton_Click later replaces it
            // with the session subfolder.
            PathChooser.Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots", "Timelapses\\");
        }

        public static void Open()
        {
            YandexMetrica.ReportEvent("TimeLapseOpened");
            if (window == null) window = new TimeLapseWindow();
            window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();
        }

        void ApproxSize_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateApproxSize();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(PathChooser.Path);
        }

        /// <summary>
        /// The item's Tag string is parsed in the current culture. ApproxSize may still be null
        /// during early events, and ApproxSize_Loaded computes the estimate later.
        /// </summary>
        private void IntervalCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            interval = double.Parse((string)((ComboBoxItem)IntervalCombobox.SelectedItem).Tag);
            if (ApproxSize != null) UpdateApproxSize();
        }

        void StartButton_Click(object sender, RoutedEventArgs e)
        {
            var now = DateTime.Now;
            // The folder name is year-month-day-hour-minute with no zero padding. If it already
            // exists, a random file name is appended directly, with no separator.
            var path = Path.Combine(PathChooser.Path, $"{now.Year}-{now.Month}-{now.Day}-{now.Hour}-{now.Minute}");
            if (Directory.Exists(path)) path += Path.GetRandomFileName();

            StartRecordingBlock.Visibility = Visibility.Collapsed;
            RecordingBlock.Visibility = Visibility.Visible;
            PathChooser.Path = path;
            Directory.CreateDirectory(path);
            StartRecording();
        }

        void StartRecording()
        {
            // i is captured by the Tick lambda and passed by ref to every call. The first shot and
            // each timer tick therefore share one counter, giving 1.jpg, 2.jpg and so on.
            int i = 0;
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(interval)
            };
            timer.Tick += (s, e) => TakeSnapshot(ref i);
            timer.Start();

            // The first snapshot is taken right away, after the window is minimized, without
            // waiting one full interval.
            WindowState = WindowState.Minimized;
            TakeSnapshot(ref i);
        }

        void StopButton_Click(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            Process.Start(PathChooser.Path);
            Close();
        }

        /// <summary>
        /// Uses the screen that contains the mouse pointer at each tick. If CopyScreen returns
        /// null, i has already been incremented, so that number is skipped in the file names.
        /// </summary>
        void TakeSnapshot(ref int i)
        {
            i++;
            var snapshot = Utils.CopyScreen(System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Control.MousePosition));
            if (snapshot != null)
            {
                var filename = Path.Combine(PathChooser.Path, i + ".jpg");
                var snapshotBytes = snapshot.ToJpegBytes(87);
                File.WriteAllBytes(filename, snapshotBytes);
                totalBytes += snapshotBytes.Length;
                totalPhotosCount++;

                var s = totalPhotosCount == 1 ? "shot" : "shots";
                PhotosTaken.Text = $"{totalPhotosCount} {s} taken";
                // For example, 3,670,016 bytes gives 3670016 / 1024 / 1024 = 3.5 MB.
                PhotosSize.Text = Math.Round(totalBytes / 1024d / 1024d, 2) + " MB";
                Title = $"{totalPhotosCount} {s} / {PhotosSize.Text}";
            }
        }

        /// <summary>
        /// This is an hourly estimate: 60 / interval shots at 0.6 MB each, rounded up. An interval
        /// of 5 gives 12 × 0.6 = 7.2, shown as 8 MB. An interval of 0.5 gives 72 MB.
        /// </summary>
        void UpdateApproxSize()
        {
            ApproxSize.Text = Math.Ceiling(60 / interval * 0.6) + " MB";
        }

        void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // While recording, this only minimizes, because the Closing handler cancels the close.
            if (e.Key == Key.Escape) Close();
        }

        void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
