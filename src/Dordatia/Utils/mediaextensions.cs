/*
 * Extension methods that encode a WPF bitmap as a single-frame JPEG or PNG, either in memory or
 * into a file.
 */
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Dordatia.Utils
{
    public static class MediaExtensions
    {
        /// <summary>
        /// quality is the encoder's quality level, which accepts 1 to 100, and the encoded bytes
        /// are returned as a new array.
        /// </summary>
        public static byte[] ToJpegBytes(this BitmapSource image, int quality = 87)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                var encoder = new JpegBitmapEncoder
                {
                    Frames = { BitmapFrame.Create(image) },
                    QualityLevel = quality
                };
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        public static void ToJpegFile(this BitmapSource image, string fileName, int quality = 87)
        {
            // Overwrites any existing file at fileName.
            File.WriteAllBytes(fileName, image.ToJpegBytes(quality));
        }

        public static byte[] ToPngBytes(this BitmapSource image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder
                {
                    Frames = { BitmapFrame.Create(image) }
                };
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
