using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>Seção retangular de concreto armado submetida à flexão normal composta.</summary>
public static class DiagramaDeInteracao
{
    /// <summary>
    /// Number of strips used to integrate the compression block; more strips give a finer N and M
    /// at proportional cost.
    /// </summary>
    private const int Fatias = 60;

    /// <summary>Esforços resistentes (N, M) para uma profundidade da linha neutra <paramref name="x"/>.</summary>
    public static PontoDeInteracao Ponto(SecaoRetangular s, double x, bool descontarConcretoDasBarras = true)
    {
        var (a, ec2, ecu) = s.Concreto.DiagramaParabolaRetangulo;
        double n = a, e2 = ec2, eu = ecu;

        // Estado de deformação para esta linha neutra (εsu = 10 ‰).
        double ec, et;
        if (x <= 0)
        {
            et = 0.01 / (s.D - x);   // domínio 1: giro em torno do ferro mais tracionado a 10 ‰
            ec = et * x;             // descompressão: o concreto não resiste à tração.
        }
        else if (x < s.D * eu / (eu + 0.01))
        {
            // Strain is taken per unit depth here: et is the curvature, and the strain at depth y
            // is ec − et·y, so ec = et·x puts zero strain at the neutral axis.
            et = 0.01 / (s.D - x);   // domínio 2: ferro mais tracionado no alongamento limite
            ec = et * x;
        }
        else if (x <= s.H)
        {
            ec = eu;                     // domínios 3 e 4: flexão normal e composta
            et = eu / x;
        }
        else
        {
            // Domain 5 pivots about the point at depth (1 − εc2/εcu)·h, which keeps the strain at
            // εc2 while the neutral axis moves below the section.
            double y0 = (1 - e2 / eu) * s.H;    // ponto C do diagrama, a partir da face comprimida
            et = e2 / (x - y0);                 // domínio 5: seção inteira comprimida
            ec = et * x;
        }

        // Bloco de compressão do concreto (parábola-retângulo, integrado em fatias).
        double nc = 0, mc = 0;
        // The block is clipped to the section, so a neutral axis above the top face gives no
        // concrete force and one below the bottom face uses the full height h.
        double xc = Math.Min(Math.Max(x, 0), s.H);
        if (xc > 1e-9)
        {
            double h = xc / Fatias;
            for (int k = 0; k < Fatias; k++)
            {
                double y = (k + 0.5) * h;
                double eps = ec - et * y;
                // Strips at or below the neutral axis carry no tension.
                if (eps <= 0) continue;
                double forca = TensaoDoConcreto(eps, s.Concreto, n, e2, eu) * s.B * h;
                nc += forca;
                // Moments are taken about mid-height, with compression above the centroid counted
                // positive.
                mc += forca * (s.H / 2 - y);
            }
        }

        // Armaduras: o concreto que as recobre é subtraído enquanto ele comprimir; em tração a barra colabora.
        double na = 0, ma = 0;
        foreach (var camada in s.Camadas)
        {
            double eps = ec - et * camada.Y;
            double tensao = TensaoDoAco(eps, s.Aco);
            // The concrete stress is subtracted only where the bar sits in compressed concrete, so
            // that area is not counted twice.
            double aConcreto = eps > 0 && descontarConcretoDasBarras ? TensaoDoConcreto(eps, s.Concreto, n, e2, eu) : 0;
            double f = camada.Area * (tensao - aConcreto);
            na += f;
            ma += f * (s.H / 2 - camada.Y);
        }
        return new PontoDeInteracao(nc + na, mc + ma, x);
    }

    /// <summary>σcd de compressão ao longo do bloco parábola-retângulo; 0 na descompressão e além de εcu.</summary>
    private static double TensaoDoConcreto(double eps, ConcreteGrade c, double n, double ec2, double ecu)
    {
        if (eps <= 0) return 0;
        if (eps > ecu) return 0;     // além de εcu o concreto está esmagado
        double fcd = c.AlfaC * c.EtaC * c.Fcd;
        return eps >= ec2 ? fcd : fcd * (1 - Math.Pow(1 - eps / ec2, n));
    }

    /// <summary>Aço elastoplástico perfeito (NBR 6118): 210 GPa até εyd, escoado além disso.</summary>
    private static double TensaoDoAco(double eps, RebarGrade aco)
    {
        double sinal = Math.Sign(eps);
        double m = Math.Abs(eps);
        // The 2.1e8 factor gives the 210 GPa modulus in kN/m², matching Fyd in kN/m².
        double sigma = m < aco.Eyd ? m * 2.1e8 : aco.Fyd;
        return sinal * Math.Min(sigma, aco.Fyd);
    }

    /// <summary>|M| resistente no equilíbrio N = <paramref name="nSd"/>, por bisseção na linha neutra.</summary>
    public static double MomentoResistente(SecaoRetangular s, double nSd, bool descontarConcretoDasBarras = true)
    {
        // N(x) cresce com a linha neutra, então basta cercar nSd entre dois valores de x.
        PontoDeInteracao Em(double x) => Ponto(s, x, descontarConcretoDasBarras);

        // A tiny positive depth stands in for x = 0, so the search starts at the edge of domain 2.
        double negativo = 1e-6;
        double positivo = 5 * s.H;
        double nNeg = Em(negativo).N;
        double nPos = Em(positivo).N;
        // The result is zero when nSd lies beyond pure compression or pure tension of this model.
        if (nSd > nPos || nSd < TracaoPura(s)) return 0;     // fora do envelope: sem seção possível
        if (nSd < nNeg)
        {
            // Loads between pure tension and N at x ≈ 0 need negative depths, so the lower bracket
            // is widened to −5h.
            negativo = -5 * s.H;
            nNeg = Em(negativo).N;
            if (nSd < nNeg) return 0;
        }

        // Eighty halvings shrink a bracket of about 10h by 2⁻⁸⁰, far below any useful precision.
        for (int i = 0; i < 80; i++)        // N(x) cresce com x nos dois domínios de interesse
        {
            double meio = (negativo + positivo) / 2;
            if (Em(meio).N < nSd) negativo = meio; else positivo = meio;
        }
        return Math.Abs(Em((negativo + positivo) / 2).M);
    }

    /// <summary>Tração pura: as armaduras escoam e o concreto não contribui.</summary>
    public static double TracaoPura(SecaoRetangular s) => -s.As * s.Aco.Fyd;

    /// <summary>Compressão centrada: concreto em fcd e o aço em fyd — o ponto de compressão do diagrama.</summary>
    public static double CompressaoCentrada(SecaoRetangular s)
        => s.Concreto.AlfaC * s.Concreto.EtaC * s.Concreto.Fcd * s.Ac + s.As * s.Aco.Fyd;

    /// <summary>O diagrama inteiro, amostrado pela profundidade da linha neutra.</summary>
    public static IReadOnlyList<PontoDeInteracao> Curva(SecaoRetangular s, int pontos = 60)
    {
        var curva = new List<PontoDeInteracao>(pontos);
        for (int i = 0; i <= pontos; i++)
        {
            // With t from 0 to 1 and exponent 1.6, x runs from −0.5h up to 3.5h; the closer
            // spacing near the start keeps the tension and domain 2 part smooth.
            double t = (double)i / pontos;
            // x de −0,5·h a 3,5·h, com mais pontos perto do início.
            double x = -0.5 * s.H + Math.Pow(t, 1.6) * 4 * s.H;
            curva.Add(Ponto(s, x));
        }
        return curva;
    }
}
