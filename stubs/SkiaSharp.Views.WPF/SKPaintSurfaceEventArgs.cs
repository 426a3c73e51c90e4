// Stand-in for SkiaSharp.Views.Desktop's SKPaintSurfaceEventArgs (SkiaSharp.Views.WPF is not served
// by the registry here): the surface to paint and its size.
namespace SkiaSharp.Views.Desktop;

public class SKPaintSurfaceEventArgs : EventArgs
{
    public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
    {
        Surface = surface;
        Info = info;
    }

    public SKSurface Surface { get; }
    public SKImageInfo Info { get; }
}
