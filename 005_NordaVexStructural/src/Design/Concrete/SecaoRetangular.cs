using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>Uma camada de armadura — a área em uma posição do eixo da seção [m²]; <c>Y</c> desde a face comprimida [m].</summary>
public readonly record struct CamadaDeArmadura(double Area, double Y);

/// <summary>
/// Seção retangular de pilar ou bloco: dimensões, concreto e aço, com a armadura em camadas.
/// </summary>
public sealed record SecaoRetangular
{
    public required double B { get; init; }
    public required double H { get; init; }
    public required ConcreteGrade Concreto { get; init; }
    public required RebarGrade Aco { get; init; }
    /// <summary>Cobrimento nominal, da face do concreto ao estribo [m].</summary>
    public double Cobrimento { get; init; } = 0.030;
    /// <summary>Diâmetro dos estribos usual — 5,0 ou 6,3 mm (NBR 7480) [m].</summary>
    public double DiametroDoEstribo { get; init; } = 0.0063;
    public List<CamadaDeArmadura> Camadas { get; init; } = [];
    /// <summary>Barras em cada face, usadas por <see cref="EixoFraco"/>; abaixo de 2 vale 2.</summary>
    public int BarrasPorFace { get; init; }

    public double Ac => B * H;
    public double As => Camadas.Sum(c => c.Area);
    public double Taxa => Ac > 1e-12 ? As / Ac : 0;
    /// <summary>
    /// This assumes a 10 mm allowance past the stirrup, so with the defaults d′ = 0.030 + 0.0063 +
    /// 0.010 = 0.0463 m.
    /// </summary>
    public double DLinha => Cobrimento + DiametroDoEstribo + 0.010;
    /// <summary>
    /// With no layers, d comes from the cover rule; otherwise it is the deepest layer's Y.
    /// </summary>
    public double D => Camadas.Count > 0 ? Camadas.Max(c => c.Y) : H - DLinha;

    /// <summary>Armadura puramente simétrica: metade em cada face, a <c>DLinha</c> da face.</summary>
    public SecaoRetangular ComArmaduraSimetrica(double areaTotal)
    {
        var dl = DLinha;
        // The two layers are each d′ from opposite faces, and the bar counts per face stay as they
        // were.
        return this with { Camadas = [new(areaTotal / 2, dl), new(areaTotal / 2, H - dl)] };
    }

    /// <summary>Armadura simétrica com esta bitola e esta quantidade total de barras (metade em cada face).</summary>
    public SecaoRetangular ComBarras(RebarSize bitola, int quantidade)
        => ComArmaduraSimetrica(bitola.Area * quantidade) with { BarrasPorFace = Math.Max(2, quantidade / 2) };

    /// <summary>
    /// Eixo de menor rigidez: a seção girada em 90°, com a armadura total repartida em
    /// <c>BarrasPorFace</c> camadas iguais (no mínimo 2), igualmente espaçadas de face a face.
    /// </summary>
    public SecaoRetangular EixoFraco()
    {
        var barras = BarrasPorFace >= 2 ? BarrasPorFace : 2;
        var areaBarra = As / barras;
        var dl = DLinha;
        var camadas = new List<CamadaDeArmadura>();
        for (var i = 0; i < barras; i++)
            camadas.Add(new(areaBarra, dl + i * (B - 2 * dl) / (barras - 1))); // de face a face
        // BarrasPorFace is reset to 0, so rotating again always falls back to two layers.
        return this with { B = H, H = B, Camadas = camadas, BarrasPorFace = 0 };
    }

    public string? Problema()
        => B <= 0 || H <= 0 ? "As dimensões da seção têm de ser positivas."
        : 2 * DLinha >= H ? "O cobrimento consome a altura inteira da seção."
        : null;

    public override string ToString()
        => $"{B*100:0}×{H*100:0} cm, {Concreto.Nome}, As = {Unidades.ParaCm2(As):0.##} cm²";
}
