using NordaVex.Core.Geometry;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Vista 2D de um detalhe, com coordenadas em mm no plano (u para a direita, v para cima,
/// z ignorado).
/// </summary>
public sealed class VistaDoDetalhe
{
    public required string Titulo { get; init; }

    public List<LinhaDoDetalhe> Linhas { get; } = new();

    public List<CirculoDoDetalhe> Circulos { get; } = new();

    public List<PoligonoDoDetalhe> Poligonos { get; } = new();

    public List<TextoDoDetalhe> Textos { get; } = new();

    /// <summary>Cotas da vista.</summary>
    public List<CotaDaVista> Cotas { get; } = new();

    /// <summary>Pontos representativos da vista, incluindo as extremidades das linhas de cota;
    /// usados no cálculo da <c>Caixa</c>. Os textos não entram.</summary>
    public IEnumerable<Point2> Pontos =>
        Linhas.SelectMany(l => new[] { l.A, l.B })
        .Concat(Circulos.SelectMany(c => new[] { new Point2(c.Centro.X - c.Raio, c.Centro.Y - c.Raio), new Point2(c.Centro.X + c.Raio, c.Centro.Y + c.Raio) }))
        .Concat(Poligonos.SelectMany(p => p.Pontos))
        .Concat(Cotas.SelectMany(LinhaDaCota));

    // Extremidades da linha de cota, deslocada do afastamento mais 12 mm no mesmo sentido.
    private static IEnumerable<Point2> LinhaDaCota(CotaDaVista c)
    {
        double dx = c.B.X - c.A.X, dy = c.B.Y - c.A.Y;
        double len = Math.Sqrt((dx * dx) + (dy * dy));
        // A degenerate dimension has no direction, so it contributes no points instead of dividing
        // by zero.
        if (len < 1e-9) yield break;
        // The extra 12 mm follows the sign of Afastamento, so the box reaches past the dimension
        // line on the side it is drawn; a zero offset adds nothing. Example: Afastamento -8 gives
        // -20.
        double a = c.Afastamento + Math.Sign(c.Afastamento) * 12.0;
        // Unit left normal (-dy, dx) scaled by a: from A(0,0) to B(100,0) with a = 20 the
        // dimension line runs from (0,20) to (100,20).
        double nx = -dy / len * a, ny = dx / len * a;
        yield return new Point2(c.A.X + nx, c.A.Y + ny);
        yield return new Point2(c.B.X + nx, c.B.Y + ny);
    }

    // Caixa envolvente (xMin, yMin, xMax, yMax) dos pontos da vista, em mm. Vista vazia → (0, 0, 1, 1).
    public (double XMin, double YMin, double XMax, double YMax) Caixa
    {
        get
        {
            // Materialized once so the four passes do not rebuild the lazy point sequence.
            var p = Pontos.ToList();
            // An empty view still gets a 1 mm box, so sheet layout never sees zero width or
            // height.
            if (p.Count == 0) return (0, 0, 1, 1);
            return (p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y));
        }
    }

    // Ajudantes internos de composição.
    internal void Linha(double x0, double y0, double x1, double y1, TracoDoDetalhe t) => Linhas.Add(new LinhaDoDetalhe(new Point2(x0, y0), new Point2(x1, y1), t));
    internal void Retangulo(double x0, double y0, double x1, double y1, TracoDoDetalhe t) => Poligonos.Add(new PoligonoDoDetalhe([new Point2(x0, y0), new Point2(x1, y0), new Point2(x1, y1), new Point2(x0, y1)], t, Fechado: true));
}
