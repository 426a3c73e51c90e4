// Stand-in for SkiaSharp.Views.WPF's SKElement (the package is not served by the registry here):
// a FrameworkElement that, on each render, lends an SKSurface over a WriteableBitmap to its
// PaintSurface handlers and then draws the bitmap. Only the members the App calls.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.WPF;

public class SKElement : FrameworkElement
{
    private WriteableBitmap? _bitmap;

    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var (escala, escalaY) = (dpi.DpiScaleX, dpi.DpiScaleY);
        int largura = (int)Math.Ceiling(ActualWidth * escala), altura = (int)Math.Ceiling(ActualHeight * escalaY);
        if (largura <= 0 || altura <= 0) return;
        if (_bitmap is null || _bitmap.PixelWidth != largura || _bitmap.PixelHeight != altura)
            _bitmap = new WriteableBitmap(largura, altura, 96 * escala, 96 * escalaY, PixelFormats.Pbgra32, null);
        var info = new SKImageInfo(largura, altura, SKColorType.Bgra8888, SKAlphaType.Premul);
        _bitmap.Lock();
        try
        {
            using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
            {
                surface.Canvas.Clear(SKColors.Transparent);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
            }
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, largura, altura));
        }
        finally { _bitmap.Unlock(); }
        drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}
