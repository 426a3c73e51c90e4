using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Hidro;
// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES

/// <summary>Tipo de peça com a quantidade a comprar de cada uma.</summary>
/// <param name="PecasDeBarra">Barras a comprar (em <see cref="PecasDaRede.BarraM"/>), contadas trecho a trecho.</param>
/// <param name="ComprarCurva90">Curvas de 90° (giro de 67,5° ou mais).</param>
/// <param name="ComprarCurva45">Curvas de 45° (giro de 22,5° a 67,5°).</param>
/// <param name="ComprarSelim">Pontas de trecho que encostam no meio de outro trecho do mesmo tipo.</param>
public sealed record PecasDoTipo(
    string Tipo,
    double ComprimentoTotal,
    int PecasDeBarra,
    int ComprarCurva90,
    int ComprarCurva45,
    int ComprarSelim);
#endif

/// <summary>
/// Levanta as peças do que o projetista desenhou, a partir da rede: pelos giros de cada caminho sabe
/// quantas curvas de 90° e de 45° o desenho pede, e pelas pontas que caem no meio de outro trecho do
/// mesmo tipo, quantas derivações. Compra-se em barras de 6 m, arredondando para cima em cada trecho.
/// </summary>
public static class PecasDaRede
{
    /// <summary>Barra de compra do tubo do predial, em metros.</summary>
    public const double BarraM = 6.0;

    /// <summary>Quanto a ponta do trecho pode ficar do caminho para contar como ligada ao meio dele.</summary>
    public const double ToleranciaDeEncostoM = 0.02;

    /// <summary>Peças a comprar, uma por tipo de rede que tenha peso na camada.</summary>
    /// <param name="pavimento">O pavimento de que sair o levantamento; <c>null</c> é o modelo inteiro.</param>
    public static IReadOnlyList<PecasDoTipo> Levantar(BuildingModel modelo, DrawingUnit unidade,
        Level? pavimento = null, string camada = "FLEX-HIDRAULICA")
    {
        // A null level takes every element of the model; otherwise only the elements that the
        // model returns for that level are counted.
        var elementos = pavimento is null ? modelo.Elementos : modelo.Do(pavimento);
        double metrosPorUnidade = MeasurementUnits.MetrosPorUnidade(unidade);
        var trechos = elementos.OfType<NetworkElement>().Where(r => r.Tipo.Camada == camada).ToList();
        var resultado = new List<PecasDoTipo>();
        // The tolerance is given in metres and converted into drawing units, so 0.02 m in a
        // drawing in millimetres becomes 20 units.
        var tolerancia = ToleranciaDeEncostoM / metrosPorUnidade;
        // Types are grouped by name and sorted case-insensitively in the current culture, so the
        // output order is stable for the user's locale.
        foreach (var grupo in trechos.GroupBy(r => r.Tipo.Nome).OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            double total = 0;
            int barras = 0, curvas90 = 0, curvas45 = 0, selins = 0;
            foreach (var trecho in grupo)
            {
                double comprimentoM = trecho.Comprimento * metrosPorUnidade;
                total += comprimentoM;
                // Bars are rounded up per run, never across runs. The 1e-9 keeps an exact 12.0 m
                // run at 2 bars instead of 3 after floating-point error; a 6.01 m run still needs
                // 2.
                if (comprimentoM > 0) barras += (int)Math.Ceiling(comprimentoM / BarraM - 1e-9);
                // Only interior vertices can turn, so a path of two points adds no bends.
                for (int i = 1; i < trecho.Caminho.Count - 1; i++)
                {
                    var giro = Giro(trecho.Caminho[i - 1], trecho.Caminho[i], trecho.Caminho[i + 1]);
                    // The turn is the deflection from straight, not the inner angle. A right-angle
                    // corner gives 90 and counts as a 90° bend; 30 counts as a 45° bend; below
                    // 22.5 no fitting is counted.
                    if (giro >= 67.5) curvas90++; else if (giro >= 22.5) curvas45++;
                }
                // Each end is tested separately, so a run whose two ends land on other runs adds
                // two saddles.
                foreach (var ponta in new[] { trecho.Caminho[0], trecho.Caminho[^1] })
                    if (grupo.Any(o => !ReferenceEquals(o, trecho) && EncostaNoMeio(ponta, o.Caminho, tolerancia))) selins++;
            }
            resultado.Add(new PecasDoTipo(grupo.Key, total, barras, curvas90, curvas45, selins));
        }
        return resultado;
    }

    private static double Giro(Point2 a, Point2 b, Point2 c)
    {
        double ux = b.X - a.X, uy = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
        double u = Math.Sqrt(ux * ux + uy * uy), v = Math.Sqrt(vx * vx + vy * vy);
        // A repeated point gives a zero-length vector, and the angle is then treated as no turn
        // instead of dividing by zero.
        if (u < 1e-12 || v < 1e-12) return 0;
        // The cosine is clamped because rounding can push it just outside [-1, 1], where Acos
        // returns NaN.
        return Math.Acos(Math.Clamp((ux * vx + uy * vy) / (u * v), -1, 1)) * 180 / Math.PI;
    }

    private static bool EncostaNoMeio(Point2 p, IReadOnlyList<Point2> caminho, double tol)
    {
        // An end meeting another run's end is a plain joint, not a saddle, so it is rejected
        // before the segments are tested.
        if (Dist(p, caminho[0]) <= tol || Dist(p, caminho[^1]) <= tol) return false;
        for (int i = 0; i < caminho.Count - 1; i++)
            if (DistAoSegmento(p, caminho[i], caminho[i + 1]) <= tol) return true;
        return false;
    }

    private static double Dist(Point2 a, Point2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double DistAoSegmento(Point2 p, Point2 a, Point2 b)
    {
        double ex = b.X - a.X, ey = b.Y - a.Y;
        double t2 = ex * ex + ey * ey;
        // The projection is clamped to the segment so that points beyond an end measure to that
        // end; a zero-length segment measures to its start point.
        double t = t2 < 1e-24 ? 0 : Math.Clamp(((p.X - a.X) * ex + (p.Y - a.Y) * ey) / t2, 0, 1);
        return Dist(p, new Point2(a.X + t * ex, a.Y + t * ey));
    }
}
