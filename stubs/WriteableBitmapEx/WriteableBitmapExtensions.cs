// Stand-in for the WriteableBitmapEx library, which the package registry does not serve.
// It holds only the members the app calls, done with WPF's own imaging classes.
namespace System.Windows.Media.Imaging
{
    public static class WriteableBitmapExtensions
    {
        /// <summary>
        /// Copies the region, in pixels and clamped to the bitmap, into a new bitmap.
        /// </summary>
        public static WriteableBitmap Crop(this WriteableBitmap bmp, Rect region)
        {
            int x = Math.Max(0, (int)region.X);
            int y = Math.Max(0, (int)region.Y);
            int width = Math.Min((int)region.Right, bmp.PixelWidth) - x;
            int height = Math.Min((int)region.Bottom, bmp.PixelHeight) - y;
            return new WriteableBitmap(new CroppedBitmap(bmp, new Int32Rect(x, y, width, height)));
        }
    }
}
