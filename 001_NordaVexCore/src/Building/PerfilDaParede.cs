namespace NordaVex.Core.Building;

/// <summary>O perfil de altura de uma parede: a base e o topo ao longo do comprimento.</summary>
/// <param name="BaseM">A cota da base da parede.</param>
/// <param name="Topo">
/// O perfil do topo ao longo da parede, em pares <c>(t, altura)</c>, com t crescente. Uma
/// parede plana tem todos os pontos na mesma altura. O topo é linear por partes entre os
/// pontos; veja <see cref="TopoEm"/>.
/// </param>
public sealed record PerfilDaParede(double BaseM, IReadOnlyList<(double T, double AlturaM)> Topo)
{
    /// <summary>
    /// TODAS as alturas do perfil são iguais (compara o primeiro ponto com todos).
    /// </summary>
    public bool Plano => Topo.All(p => Math.Abs(p.AlturaM - Topo[0].AlturaM) < 1e-9);

    /// <summary>
    /// A altura declarada — assim o orçamento diz a mesma coisa que o relatório — em vez da
    /// derivada do topo, que em parede plana dá o mesmo número a menos de ponto flutuante.
    /// </summary>
    public double? AlturaDeclaradaM { get; init; }

    /// <summary>
    /// A altura em metros: a DECLARADA quando existe, a derivada do topo quando não.
    /// </summary>
    public double AlturaPlanaM => AlturaDeclaradaM ?? Topo[0].AlturaM - BaseM;

    /// <summary>
    /// A altura do topo no ponto t: t fora do intervalo cai nas bordas (sem tolerância — o chamador é responsável).
    /// A interpolação é linear entre os pontos; entre pontos no MESMO t (degrau) a interpolação
    /// não é feita (seria 0/0), vale a altura do ponto seguinte.
    /// </summary>
    public double TopoEm(double t)
    {
        if (t <= Topo[0].T)
        {
            return Topo[0].AlturaM;
        }
        for (int i = 1; i < Topo.Count; i++)
        {
            var (t1, h1) = Topo[i];
            if (t <= t1)
            {
                var (t0, h0) = Topo[i - 1];
                // Equal t marks a vertical step; the next point's height is taken instead of
                // dividing by zero.
                if ((t1 - t0) < 1e-12)
                {
                    return h1; // degrau: vale o topo do ponto seguinte
                }
                // Example: points (0, 3) and (4, 5) give 4 at t = 2.
                return h0 + ((h1 - h0) * (t - t0) / (t1 - t0));
            }
        }
        return Topo[^1].AlturaM;
    }

    /// <summary>
    /// A área bruta do pano em metros quadrados: o comprimento do perfil em metros vezes a
    /// altura declarada, ou a soma dos trapezoides do topo quando não é declarada.
    /// </summary>
    public double AreaBrutaM2(double metrosPorUnidade)
    {
        // Length is taken from the profile's first and last t, not from the wall's endpoints.
        double GuiaM() => (Topo[^1].T - Topo[0].T) * metrosPorUnidade;
        if (AlturaDeclaradaM is { } h)
        {
            return GuiaM() * h;
        }
        double area = 0;
        for (int i = 1; i < Topo.Count; i++)
        {
            // Heights below the base count as zero, so a top dipping under the base adds no
            // negative area.
            double hEsq = Math.Max(Topo[i - 1].AlturaM - BaseM, 0);
            double hDir = Math.Max(Topo[i].AlturaM - BaseM, 0);
            // Trapezoid per segment; steps contribute zero width.
            area += (Topo[i].T - Topo[i - 1].T) * metrosPorUnidade * (hEsq + hDir) / 2;
        }
        return area;
    }

    /// <summary>
    /// A altura média para o relatório: a declarada, ou a área bruta dividida pelo comprimento
    /// (a do primeiro ponto quando o comprimento é nulo).
    /// </summary>
    public double AlturaMediaM(double comprimento, double metrosPorUnidade) =>
        AlturaDeclaradaM is { } h
            ? h
            : comprimento * metrosPorUnidade < 1e-12
                ? Math.Max(Topo[0].AlturaM - BaseM, 0)
                : AreaBrutaM2(metrosPorUnidade) / (comprimento * metrosPorUnidade);
}
