/*
 * An axis-aligned box that grows through Incluir from points, other boxes or circles. TemConteudo
 * records whether anything was ever included, and both Contem checks return false without it.
 */
namespace NordaVex.Core.Geometry;

/// <summary>Caixa envolvente alinhada aos eixos.</summary>
public struct BoundingBox
{
    public double MinX, MinY, MaxX, MaxY;
    private bool _temConteudo;

    /// <summary>
    /// Extremes start inverted so the first Incluir sets all four bounds to that point. For
    /// example, including (2, 3) gives Min = Max = (2, 3) and Largura 0.
    /// </summary>
    public static BoundingBox Vazia => new()
    {
        MinX = double.MaxValue,
        MinY = double.MaxValue,
        MaxX = double.MinValue,
        MaxY = double.MinValue,
        _temConteudo = false
    };

    public readonly bool TemConteudo => _temConteudo;
    public readonly double Largura => MaxX - MinX;
    public readonly double Altura => MaxY - MinY;
    public readonly Point2 Centro => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);

    public void Incluir(Point2 p)
    {
        if (p.X < MinX) MinX = p.X;
        if (p.Y < MinY) MinY = p.Y;
        if (p.X > MaxX) MaxX = p.X;
        if (p.Y > MaxY) MaxY = p.Y;
        _temConteudo = true;
    }

    /// <summary>
    /// Including the other box's two corners covers its whole extent. An empty box is skipped so
    /// its inverted extremes never leak in.
    /// </summary>
    public void Incluir(BoundingBox outra)
    {
        if (!outra.TemConteudo) return;
        Incluir(new Point2(outra.MinX, outra.MinY));
        Incluir(new Point2(outra.MaxX, outra.MaxY));
    }

    public readonly bool Contem(Point2 p) =>
        _temConteudo && p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

    public readonly bool Contem(BoundingBox outra) =>
        _temConteudo && outra.TemConteudo &&
        outra.MinX >= MinX && outra.MaxX <= MaxX && outra.MinY >= MinY && outra.MaxY <= MaxY;

    /// <summary>Expande a caixa para cobrir um círculo: centro = centro, raio = raio.</summary>
    public void IncluirCirculo(Point2 centro, double raio)
    {
        Incluir(new Point2(centro.X - raio, centro.Y - raio));
        Incluir(new Point2(centro.X + raio, centro.Y + raio));
    }
}
