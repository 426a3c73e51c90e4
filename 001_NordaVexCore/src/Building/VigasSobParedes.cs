using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Lança vigas sob as paredes: para cada parede de um pavimento, as vigas do pavimento logo
/// abaixo que correm alinhadas com ela cobrem trechos do pano; cada trecho descoberto, maior
/// que <see cref="TrechoMinimoM"/>, ganha uma viga nova no pavimento de baixo.
/// </summary>
public static class VigasSobParedes
{
    /// <summary>
    /// O menor trecho, em metros, que vira viga; pano ou trecho mais curto que isso é ignorado.
    /// </summary>
    public const double TrechoMinimoM = 0.3;

    /// <summary>
    /// O desvio lateral máximo, em metros, para que uma viga conte como alinhada ao pano.
    /// </summary>
    public const double ToleranciaM = 0.08;

    /// <summary>
    /// As vigas novas, uma por trecho de parede sem viga alinhada por baixo.
    /// </summary>
    /// <param name="modelo">O edifício. Cada pavimento recebe as vigas sob as paredes do que está logo acima.</param>
    /// <param name="metrosPorUnidade">Para converter as tolerâncias em metros à unidade do desenho.</param>
    /// <param name="tipoDaViga">O tipo das vigas lançadas.</param>
    public static List<BeamElement> Lancar(
        BuildingModel modelo, double metrosPorUnidade, ElementType tipoDaViga)
    {
        var produzidos = new List<BeamElement>();
        // Levels sorted by elevation so index i − 1 is always the one directly below index i; with
        // fewer than two levels nothing is produced.
        var pavimentos = modelo.Pavimentos.OrderBy(p => p.CotaM).ToList();
        // Tolerances converted to drawing units; with 0.01 m per unit the lateral tolerance is 8
        // units and the minimum is 30.
        double tolerancia = ToleranciaM / metrosPorUnidade;
        double minimo = TrechoMinimoM / metrosPorUnidade;

        // Cada pavimento é exposto às paredes do pavimento logo acima; contam as vigas que ele
        // já tem e as lançadas nesta mesma passada.
        for (int i = 1; i < pavimentos.Count; i++)
        {
            Level abaixo = pavimentos[i - 1];
            Level dono = pavimentos[i];
            List<BeamElement> vigasAbaixo = modelo.Do(abaixo).OfType<BeamElement>().ToList();
            foreach (WallElement pano in modelo.Do(dono).OfType<WallElement>())
            {
                Point2 A = pano.Inicio;
                Point2 B = pano.Fim;
                double comprimento = A.DistanceTo(B);
                if (comprimento < minimo)
                {
                    continue; // pano curto demais para uma viga
                }
                // Unit vector along the wall; comprimento is nonzero here because shorter walls
                // were skipped.
                double ux = (B.X - A.X) / comprimento;
                double uy = (B.Y - A.Y) / comprimento;

                // O apoio de cada viga alinhada sobre o pano: de onde começa até onde acaba,
                // medido ao longo do pano a partir de A.
                var bocas = new List<(double De, double Ate)>();
                foreach (BeamElement viga in
                    vigasAbaixo.Concat(produzidos.Where(q => q.Pavimento == abaixo.Nome)))
                {
                    // Cross product with the unit vector gives the perpendicular distance of each
                    // beam end from the wall's line; both ends must be within tolerance.
                    double desvioA = Math.Abs((viga.Inicio.X - A.X) * uy - (viga.Inicio.Y - A.Y) * ux);
                    double desvioB = Math.Abs((viga.Fim.X - A.X) * uy - (viga.Fim.Y - A.Y) * ux);
                    if (desvioA > tolerancia || desvioB > tolerancia)
                    {
                        continue; // viga fora do alinhamento do pano: essa não conta
                    }
                    // Dot products give positions along the wall from A; they may fall below 0 or
                    // beyond the length and are clipped later.
                    double a = (viga.Inicio.X - A.X) * ux + (viga.Inicio.Y - A.Y) * uy;
                    double b = (viga.Fim.X - A.X) * ux + (viga.Fim.Y - A.Y) * uy;
                    bocas.Add((Math.Min(a, b), Math.Max(a, b)));
                }
                // Para varrer o pano de A a B.
                bocas.Sort((p, q) => p.De.CompareTo(q.De));
                double cursor = 0;
                var brechas = new List<(double De, double Ate)>();
                foreach ((double De, double Ate) in bocas)
                {
                    // Gaps are left uncovered between the cursor and the next start; overlapping
                    // beams simply advance the cursor to the furthest end.
                    if (De > cursor + 1e-9)
                    {
                        brechas.Add((cursor, Math.Min(De, comprimento)));
                    }
                    cursor = Math.Max(cursor, Ate);
                    if (cursor >= comprimento)
                    {
                        break;
                    }
                }
                // Tail after the last covered position up to B; with no aligned beams the whole
                // wall becomes one gap.
                if (cursor < comprimento - 1e-9)
                {
                    brechas.Add((cursor, comprimento));
                }

                foreach ((double De, double Ate) in brechas)
                {
                    // Gaps shorter than the minimum are dropped, so small slivers stay uncovered.
                    if (Ate - De < minimo)
                    {
                        continue; // brecha curta demais para uma viga
                    }
                    produzidos.Add(new BeamElement
                    {
                        Tipo = tipoDaViga,
                        Pavimento = abaixo.Nome,
                        Inicio = new Point2(A.X + ux * Math.Max(De, 0), A.Y + uy * Math.Max(De, 0)),
                        Fim = new Point2(A.X + ux * Math.Min(Ate, comprimento),
                            A.Y + uy * Math.Min(Ate, comprimento)),
                    });
                }
            }
        }
        return produzidos;
    }
}
