namespace NordaVex.Core.Building;

using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Output;

/// <summary>
/// Como desenhar as vistas do projecto.
/// </summary>
public sealed class ViewOptions
{
    /// <summary>
    /// A profundidade de cada corte, em metros.
    /// </summary>
    public double ProfundidadeM { get; init; }

    /// <summary>
    /// A unidade em que saem as medidas do desenho.
    /// </summary>
    public DrawingUnit Unidade { get; init; } = DrawingUnit.Centimetro;

    /// <summary>
    /// Quantos metros cobre uma unidade do desenho.
    /// </summary>
    public double MetrosPorUnidade => Core.Quantities.MeasurementUnits.MetrosPorUnidade(Unidade);

    /// <summary>Se as esquadrias saem nos cortes e nos alçados.</summary>
    public bool ComEsquadrias { get; init; } = true;

    /// <summary>Se as peças cortadas se hachuram.</summary>
    public bool Hachurar { get; init; } = true;

    /// <summary>A altura das chamadas, em metros.</summary>
    public double AlturaDoTextoM { get; init; } = 0.25;
}

/// <summary>Uma marca de nível num alçado.</summary>
public readonly record struct MarcaDeNivel(double Altura, string Texto);

/// <summary>
/// Uma peça cortada por um plano de corte.
/// </summary>
public readonly record struct PecaCortada(
    List<Point2> Contorno,
    Guid Elemento,
    FaceKind Especie);

/// <summary>
/// Uma das vistas do projecto: planta, alçado ou corte.
/// </summary>
public sealed class ModelView
{
    /// <summary>De que vista se trata.</summary>
    public required ViewKind Especie { get; init; }

    /// <summary>O nome da vista no quadrado do desenho.</summary>
    public required string Titulo { get; init; }

    /// <summary>
    /// A base da vista no espaço do desenho.
    /// </summary>
    public required ViewBasis Base { get; init; }

    /// <summary>
    /// Se é desenhada em arame.
    /// </summary>
    public bool EmArame { get; set; }

    /// <summary>As arestas que saem, já no espaço do desenho.</summary>
    public List<SegmentoVisivel> Visiveis { get; } = [];

    /// <summary>As peças cortadas, já no espaço do desenho.</summary>
    public List<PecaCortada> Cortes { get; } = [];

    /// <summary>
    /// As marcas de nível de um alçado.
    /// </summary>
    public List<MarcaDeNivel> Niveis { get; } = [];

    /// <summary>A caixa que ocupa, no espaço do desenho.</summary>
    public BoundingBox Caixa
    {
        get
        {
            // The box is rebuilt on every read. Level marks are not part of it, and an empty view
            // gives an empty box.
            var caixa = BoundingBox.Vazia;
            foreach (SegmentoVisivel s in Visiveis)
            {
                // Both ends of each visible segment are included, because the segments may run in
                // any direction.
                caixa.Incluir(s.A);
                caixa.Incluir(s.B);
            }

            foreach (PecaCortada c in Cortes)
            {
                // Every vertex of each cut outline widens the box, so hatched sections are never
                // clipped.
                foreach (Point2 p in c.Contorno)
                {
                    caixa.Incluir(p);
                }
            }

            return caixa;
        }
    }

    /// <summary>Se não tem nada para desenhar.</summary>
    public bool Vazia => Visiveis.Count == 0 && Cortes.Count == 0;
}
