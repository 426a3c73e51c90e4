using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// O perímetro de uma parede: as faces esquerda e direita, cada uma com o
/// trecho ao longo da parede que ela ocupa.
/// </summary>
public sealed class WallOutline
{
    public WallOutline(WallElement parede, double espessura)
    {
        Parede = parede;
        Espessura = espessura;
        // Both faces start covering the full length from 0. Joins later trim them through the
        // internal setters.
        EsquerdaAte = DireitaAte = parede.Comprimento;
    }

    /// <summary>A parede de que a geometria é tirada.</summary>
    public WallElement Parede { get; }

    public double Espessura { get; }

    /// <summary>
    /// Onde começa a face esquerda, como distância do início da parede ao
    /// longo dela.
    /// </summary>
    public double EsquerdaDe { get; internal set; }

    /// <summary>Onde termina a face esquerda.</summary>
    public double EsquerdaAte { get; internal set; }

    /// <summary>Onde começa a face direita.</summary>
    public double DireitaDe { get; internal set; }

    /// <summary>Onde termina a face direita.</summary>
    public double DireitaAte { get; internal set; }

    /// <summary>Quantas faces fecham o início da parede.</summary>
    internal int FacesNoInicio { get; set; }

    /// <summary>A mesma conta para o fim.</summary>
    internal int FacesNoFim { get; set; }

    /// <summary>Se o início da parede é fechado pelas duas faces.</summary>
    public bool InicioFechado => FacesNoInicio >= 2;

    /// <summary>Mesma coisa, no fim.</summary>
    public bool FimFechado => FacesNoFim >= 2;

    /// <summary>Um ponto da face esquerda reta, por coordenada ao longo dela.</summary>
    public Point2 NaEsquerda(double t) => No(t, 1);

    public Point2 NaDireita(double t) => No(t, -1);

    private Point2 No(double t, int lado)
    {
        Point2 dir = Parede.Direcao;
        Point2 normal = Parede.NormalEsquerda;
        // A side of +1 gives the left face and -1 the right, each half the thickness from the
        // axis.
        double desloc = (Espessura / 2) * lado;
        return new Point2(
            Parede.Inicio.X + (dir.X * t) + (normal.X * desloc),
            Parede.Inicio.Y + (dir.Y * t) + (normal.Y * desloc));
    }

    /// <summary>
    /// The order runs left start, left end, right end, right start, so the four points form a loop
    /// that does not cross itself.
    /// </summary>
    public List<Point2> Contorno() =>
    [
        NaEsquerda(EsquerdaDe),
        NaEsquerda(EsquerdaAte),
        NaDireita(DireitaAte),
        NaDireita(DireitaDe),
    ];
}
