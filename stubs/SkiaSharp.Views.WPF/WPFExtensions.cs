// Stand-in for SkiaSharp.Views.WPF's conversion extensions (the package is not served by the
// registry here): only SKBitmap.ToWriteableBitmap, which the App calls.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SkiaSharp.Views.WPF;

public static class WPFExtensions
{
    /// <summary>Copies the bitmap's pixels, as premultiplied BGRA, into a new WriteableBitmap.</summary>
    public static WriteableBitmap ToWriteableBitmap(this SKBitmap skiaBitmap)
    {
        var info = new SKImageInfo(skiaBitmap.Width, skiaBitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new WriteableBitmap(info.Width, info.Height, 96, 96, PixelFormats.Pbgra32, null);
        bitmap.Lock();
        try
        {
            using var pixmap = skiaBitmap.PeekPixels();
            pixmap.ReadPixels(info, bitmap.BackBuffer, bitmap.BackBufferStride, 0, 0);
            bitmap.AddDirtyRect(new Int32Rect(0, 0, info.Width, info.Height));
        }
        finally { bitmap.Unlock(); }
        return bitmap;
    }
}
