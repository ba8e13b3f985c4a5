// Stand-in for the WriteableBitmapEx library, which the package registry does not serve.
// It holds only the members the app calls, done with WPF's own imaging classes.
namespace System.Windows.Media.Imaging
{
    public static class BitmapFactory
    {
        public static WriteableBitmap ConvertToPbgra32Format(BitmapSource source)
        {
            return new WriteableBitmap(new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0));
        }
    }
}
