using SkiaSharp;
using NordaVex.Core.Geometry;

namespace NordaVex.App;

/// <summary>A câmera do desenho: converte entre as coordenadas do mundo e os pixels da tela, com o eixo Y do mundo para cima.</summary>
public class Viewport
{
    /// <summary>Escala em pixels por unidade do desenho.</summary>
    public double Scale { get; private set; } = 1.0;

    public double OffsetX { get; private set; }
    public double OffsetY { get; private set; }

    /// <summary>
    /// Screen x = Scale·x + OffsetX and y = −Scale·y + OffsetY, so the offsets are the pixel of the
    /// world origin.
    /// </summary>
    public SKMatrix Matrix => new(
        (float)Scale, 0,            (float)OffsetX,
        0,            (float)-Scale, (float)OffsetY,
        0,            0,            1);

    public Point2 ScreenToWorld(double px, double py) => new((px - OffsetX) / Scale, (OffsetY - py) / Scale);

    /// <summary>Põe a câmera de volta no lugar: usado para reabrir o desenho como a pessoa o deixou. A escala não pode ser zero (o zoom de rodinha a multiplica), então uma escala zero ou negativa volta a 1.</summary>
    public void Restaurar(double escala, double offsetX, double offsetY)
    {
        Scale = escala > 1e-12 ? escala : 1.0;
        OffsetX = offsetX;
        OffsetY = offsetY;
    }

    public void Pan(double dxPixels, double dyPixels)
    {
        OffsetX += dxPixels;
        OffsetY += dyPixels;
    }

    public void ZoomAt(double px, double py, double fator)
    {
        Scale *= fator;
        // This keeps the world point under (px, py) fixed. With Scale 1, OffsetX 0, px 100 and
        // fator 2, OffsetX becomes −100, and world x 100 still lands at 100 px.
        OffsetX = px - (px - OffsetX) * fator;
        OffsetY = py - (py - OffsetY) * fator;
    }

    /// <summary>ZoomExtents: enquadra o desenho inteiro com 5% de folga e o põe no centro da janela.</summary>
    public void ZoomExtents(BoundingBox bounds, double viewWidthPx, double viewHeightPx)
    {
        if (!bounds.TemConteudo || viewWidthPx <= 0 || viewHeightPx <= 0) return;

        // A point or a flat line has zero size. The floor avoids dividing by zero, and for a line
        // the other axis decides the scale.
        var largura = System.Math.Max(bounds.Largura, 1e-6);
        var altura = System.Math.Max(bounds.Altura, 1e-6);
        Scale = 0.95 * System.Math.Min(viewWidthPx / largura, viewHeightPx / altura);

        var centro = bounds.Centro;
        OffsetX = viewWidthPx / 2 - centro.X * Scale;
        OffsetY = viewHeightPx / 2 + centro.Y * Scale;
    }
}
