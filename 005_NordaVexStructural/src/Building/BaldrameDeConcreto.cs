/*
 * Sizes the reinforced-concrete ground beams under foundation walls on one level. Calcular takes
 * the level's walls and columns, has Montar merge touching collinear walls into chains, and
 * projects each column onto each chain to find its supports. For a chain with at least two
 * supports, Calcular calls Dimensionar with the height raised in 0.05 steps until the design
 * passes. Chains with fewer than two supports get minimum reinforcement at 0.30 height.
 * Coordinates are multiplied by m throughout, so the geometry helpers work in the chain's scaled
 * units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Building;

/// <summary>
/// One result per chain. The Cm2 fields are the m² values from VigaContinua multiplied by 10000,
/// and Apoios counts the supports found.
/// </summary>
public sealed record BaldrameCalculado(
    string Nome,
    double ComprimentoM,
    double Bw,
    double H,
    int Apoios,
    double CargaDaParedeKnM,
    double MomentoPositivoKnM,
    double MomentoNegativoKnM,
    double AsPositivaCm2,
    double AsNegativaCm2,
    double AswCm2PorM,
    bool Passa,
    IReadOnlyList<string> Avisos);

/// <summary>
/// Dimensiona o baldrame: viga de fundação contínua apoiada nos pilares. Cada
/// cadeia colinear de paredes de fundação é calculada como viga contínua entre
/// os pilares que encontra; o peso próprio da viga entra somado à carga da parede.
/// </summary>
public static class BaldrameDeConcreto
{
    /// <summary>
    /// Multiplies the span load G only in the minimum positive-moment check. The envelope moments
    /// are taken as VigaContinua returns them.
    /// </summary>
    private const double Gama = 1.4;

    /// <summary>
    /// Walls of length 1e-9 or less are dropped before chaining. Every chain yields exactly one
    /// result, in the order Montar builds the chains.
    /// </summary>
    public static List<BaldrameCalculado> Calcular(
        BuildingModel modelo,
        double m,
        ConcreteGrade concreto,
        Level nivel,
        Func<WallElement, double> cargaDaParede)
    {
        List<WallElement> paredes = modelo.Do(nivel).OfType<WallElement>()
            .Where(p => p.Comprimento > 1e-9).ToList();
        List<ColumnElement> pilares = modelo.Do(nivel).OfType<ColumnElement>().ToList();
        var baldrames = new List<BaldrameCalculado>();

        foreach (Cadeia c in Montar(paredes, m, cargaDaParede))
        {
            var avisos = new List<string>();
            double L = c.Comprimento;
            string nome = $"({c.A.X:0.0};{c.A.Y:0.0})→({c.B.X:0.0};{c.B.Y:0.0})";

            // os apoios: onde a cadeia encontra pilar (na borda ou no corpo)
            var apoios = new List<double>();
            foreach (ColumnElement pilar in pilares)
            {
                (double proj, double afast) = Projetar(c, new Point2(pilar.Centro.X * m, pilar.Centro.Y * m));
                // A column counts as a support if its scaled center lies within half its larger
                // side plus 0.05 of the chain line. For a 0.20×0.40 column the reach is 0.25.
                // Positions past an end within that reach are clamped onto the end.
                double dPilar = Math.Max(pilar.Tipo.EspessuraM, pilar.Tipo.LarguraM) / 2.0 + 0.05;
                if (afast <= dPilar && proj >= -dPilar && proj <= L + dPilar)
                    apoios.Add(Math.Clamp(proj, 0.0, L));
            }
            apoios.Sort();

            // The chain's average wall thickness is held to the range 0.12–0.20, so a 0.25 wall
            // gives bw 0.20.
            double bw = Math.Clamp(c.Espessura, 0.12, 0.20);

            if (apoios.Count < 2)
            {
                avisos.Add(apoios.Count == 0
                    ? "sem pilar na cadeia: o baldrame repousa no solo; armadura mínima (confira a fundação corrida)"
                    : "um só pilar na cadeia: o resto repousa no solo; armadura mínima (confira o balanço)");
                double hMin = 0.30;
                // The effective depth is h minus fixed deductions. For h = 0.30, d = 0.26375.
                double d = hMin - 0.025 - 0.005 - 0.00625;
                double asMin = VigaContinua.ArmaduraMinima(bw, hMin, d, concreto, RebarGrade.Ca50) * 10000.0;
                baldrames.Add(new BaldrameCalculado(nome, L, bw, hMin, apoios.Count,
                    c.CargaKnM, 0, 0, asMin, asMin, 0, true, avisos));
                continue;
            }

            // The ends count as supported only if the outer supports lie within 0.05 of them. Any
            // overhang gets a warning and is not designed.
            if (apoios[0] > 0.05 || apoios[^1] < L - 0.05)
                avisos.Add("trecho de baldrame além dos pilares das pontas (balanço): não calculado, vale a armadura mínima — confira");

            double h = 0.30;
            BaldrameCalculado resultado;
            // Tries h = 0.30, 0.35 … 0.60 and keeps the first passing result. If none passes, the
            // 0.60 result is kept with its warnings.
            while (true)
            {
                resultado = Dimensionar(c, apoios, bw, h, concreto, nome, avisos);
                if (resultado.Passa || h >= 0.60 - 1e-9) break;
                h += 0.05;
            }
            baldrames.Add(resultado);
        }

        return baldrames;
    }

    private static BaldrameCalculado Dimensionar(Cadeia c, List<double> apoios, double bw, double h,
        ConcreteGrade concreto, string nome, List<string> avisosBase)
    {
        // Copies the base warnings so that each trial height starts from the caller's list.
        // Otherwise a failed trial's warnings would pile into the next one.
        var avisos = avisosBase.ToList();
        // Self-weight is bw·h·25 per metre. For bw 0.15 and h 0.30 that is 1.125, which is added
        // to the wall load in every span.
        double gw = bw * h * 25.0;

        var vaos = new List<VaoDaViga>();
        for (int i = 0; i + 1 < apoios.Count; i++)
        {
            double vao = apoios[i + 1] - apoios[i];
            // Gaps under 0.20 between sorted supports are skipped rather than modelled as spans.
            // If every gap is skipped, the beam is reported with zero steel and Passa true.
            if (vao < 0.20) continue;                 // pilares encostados na mesma linha
            vaos.Add(new VaoDaViga(vao, c.CargaKnM + gw, 0));
        }
        if (vaos.Count == 0)
            return new BaldrameCalculado(nome, c.Comprimento, bw, h, apoios.Count,
                c.CargaKnM, 0, 0, 0, 0, 0, true, avisos);

        double d = h - 0.025 - 0.005 - 0.00625;
        IReadOnlyList<IReadOnlyList<EsforcosNaSecao>> envoltoria = VigaContinua.Envoltoria(vaos);

        double MPos = envoltoria.Max(v => v.Max(s => s.MomentoMax));
        // The envelope's most negative moment is negated, so MNeg is a positive magnitude.
        double MNeg = -envoltoria.Min(v => v.Min(s => s.MomentoMin));

        // momento positivo mínimo por vão: 9qL²/128 nos vãos de ponta, qL²/24 nos internos
        for (int i = 0; i < vaos.Count; i++)
        {
            double q = Gama * vaos[i].G;
            double vao = vaos[i].Comprimento;
            bool primeiro = i == 0;
            bool ultimo = i == vaos.Count - 1;
            // A single span gets no floor. With q = 1.4·10 = 14 and L = 4, an end span is floored
            // at 9·14·16/128 = 15.75 and an inner span at 14·16/24 ≈ 9.33.
            MPos = Math.Max(MPos, primeiro && ultimo ? 0.0
                : primeiro || ultimo ? 9.0 * q * vao * vao / 128.0
                : q * vao * vao / 24.0);
        }

        VigaContinua.ArmaduraDeFlexao flexPos = VigaContinua.Flexao(MPos, bw, d, 0.04, concreto, RebarGrade.Ca50);
        // The negative moment is held at 1e-9 or more before it is passed to Flexao.
        VigaContinua.ArmaduraDeFlexao flexNeg = VigaContinua.Flexao(System.Math.Max(MNeg, 1e-9), bw, d, 0.04, concreto, RebarGrade.Ca50);
        double asMin = VigaContinua.ArmaduraMinima(bw, h, d, concreto, RebarGrade.Ca50);

        // The design shear is the largest absolute shear in any section of any span.
        double Vsd = envoltoria.Max(v => v.Max(s => System.Math.Max(System.Math.Abs(s.CortanteMax), System.Math.Abs(s.CortanteMin))));
        VigaContinua.ArmaduraDeCortante corte = VigaContinua.Cortante(Vsd, bw, d, concreto, RebarGrade.Ca50);

        if (flexPos.ComDupla || flexNeg.ComDupla) avisos.Add("pede armadura dupla (aumente a altura)");
        if (!corte.BielaPassa) avisos.Add($"biela comprimida esmagada (Vsd {Vsd:0} kN > VRd2 {corte.VRd2:0})");

        return new BaldrameCalculado(nome, c.Comprimento, bw, h, apoios.Count,
            c.CargaKnM, MPos, MNeg,
            System.Math.Max(flexPos.AsTracao, asMin) * 10000.0,
            System.Math.Max(flexNeg.AsTracao, asMin) * 10000.0,
            corte.AswPorMetro * 10000.0,
            !flexPos.ComDupla && !flexNeg.ComDupla && corte.BielaPassa, avisos);
    }

    // ---- montagem das cadeias (trechos colineares de paredes de fundação) --

    private sealed class Cadeia
    {
        public Point2 A;
        public Point2 B;
        /// <summary>
        /// Comprimento is computed from A and B, so it follows the chain ends as Montar moves them.
        /// </summary>
        public double Comprimento => A.DistanceTo(B);
        public double Espessura;
        public double CargaKnM;
        public List<WallElement> Paredes = new();
    }

    /// <summary>
    /// Greedy growth: each chain starts from the first remaining wall. The scan restarts after
    /// every attachment, until a full pass adds nothing.
    /// </summary>
    private static List<Cadeia> Montar(List<WallElement> paredes, double m, Func<WallElement, double> carga)
    {
        var restantes = paredes.ToList();
        var cadeias = new List<Cadeia>();
        while (restantes.Count > 0)
        {
            WallElement inicial = restantes[0];
            restantes.RemoveAt(0);
            var c = new Cadeia()
            {
                A = new Point2(inicial.Inicio.X * m, inicial.Inicio.Y * m),
                B = new Point2(inicial.Fim.X * m, inicial.Fim.Y * m),
            };
            c.Paredes.Add(inicial);

            bool acresceu = true;
            while (acresceu)
            {
                acresceu = false;
                foreach (WallElement p in restantes.ToList())
                {
                    var p0 = new Point2(p.Inicio.X * m, p.Inicio.Y * m);
                    var p1 = new Point2(p.Fim.X * m, p.Fim.Y * m);
                    // Both orientations of the wall are tried. The end that touches the chain must
                    // lie within 0.02 of it, and the far end must be collinear.
                    foreach ((Point2 novo, Point2 daPonta) in new[] { (p0, p1), (p1, p0) })
                    {
                        if (novo.DistanceTo(c.B) < 0.02 && Colinear(c.A, c.B, daPonta))
                        { c.B = daPonta; c.Paredes.Add(p); restantes.Remove(p); acresceu = true; break; }
                        if (novo.DistanceTo(c.A) < 0.02 && Colinear(c.B, c.A, daPonta))
                        { c.A = daPonta; c.Paredes.Add(p); restantes.Remove(p); acresceu = true; break; }
                    }
                    if (acresceu) break;
                }
            }

            double areaTotal = c.Paredes.Sum(p => p.Comprimento * m);
            // The load is the length-weighted mean of carga over the chain's walls. Walls of 2 and
            // 3 with loads 10 and 20 give (20+60)/5 = 16. Thickness, by contrast, is a plain
            // average.
            c.CargaKnM = areaTotal > 1e-9
                ? c.Paredes.Sum(p => carga(p) * p.Comprimento * m) / areaTotal : 0;
            c.Espessura = c.Paredes.Average(p => p.Tipo.EspessuraM);
            cadeias.Add(c);
        }
        return cadeias;
    }

    private static bool Colinear(Point2 a, Point2 b, Point2 c)
    {
        double comp = a.DistanceTo(b);
        if (comp < 1e-9) return true;
        // The cross product divided by |ab| is c's perpendicular distance from line ab, so points
        // within 0.02 of the line count as collinear. If a and b coincide, the test always passes.
        return Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) / comp < 0.02;
    }

    /// <summary>Projeta um ponto na cadeia: (posição ao longo dela, afastamento).</summary>
    private static (double proj, double afast) Projetar(Cadeia c, Point2 p)
    {
        double dx = c.B.X - c.A.X;
        double dy = c.B.Y - c.A.Y;
        double comp = Math.Sqrt(dx * dx + dy * dy);
        // proj is the signed distance along A→B measured from A, and afast is the unsigned
        // distance from the line.
        double proj = ((p.X - c.A.X) * dx + (p.Y - c.A.Y) * dy) / comp;
        double afast = Math.Abs((p.X - c.A.X) * dy - (p.Y - c.A.Y) * dx) / comp;
        return (proj, afast);
    }
}
