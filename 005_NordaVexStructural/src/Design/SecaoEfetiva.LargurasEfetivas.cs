using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design;

/// <summary>
/// Larguras e propriedades efetivas de seções de parede fina (NBR 14762:2010, 7.2 e
/// Anexo A), pelos métodos de elemento: o enrijecido (curva de Winter), o não
/// enrijecido e o elemento com enrijecedor de borda, em compressão uniforme e em flexão.
/// </summary>
public static class SecaoEfetiva
{
    /// <summary>Borda que termina num canto curvo (outro elemento) ou é livre.</summary>
    private enum Borda { Canto, Livre }

    /// <summary>Trecho reto medido da linha média, com as bordas de cada extremo.</summary>
    private sealed record Trecho(
        PontoDaSecao A, PontoDaSecao B, double Plana,
        Borda BordaA, Borda BordaB, PapelDoElemento Papel)
    {
        /// <summary>Índice do trecho que enrijece este (mesa do U Ue/Ze); -1 se não há.</summary>
        public int Enrijecedor { get; init; } = -1;

        /// <summary>Índice da mesa à qual este enrijecedor está ligado; -1 se não há.</summary>
        public int MesaApoiada { get; init; } = -1;

        public double Comprimento => Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));

        /// <summary>Início da parte <em>plana</em>, contado a partir de A: centrada entre dois cantos, ou afastada do canto.</summary>
        public double InicioDaParteReta
        {
            get
            {
                // Distance from A to where the flat part begins. For example, with Comprimento 100
                // and Plana 90, a flat part between two corners starts at 5. With a corner only at
                // A it starts at 10, because the whole curved length lies at A. With A free it
                // starts at 0.
                double centrado = Math.Max(0d, Comprimento - Plana) / 2d;
                if (BordaA == Borda.Canto && BordaB == Borda.Canto) return centrado;
                if (BordaA != Borda.Canto) return 0d;
                return centrado * 2d;
            }
        }

        /// <summary>
        /// This point is a linear interpolation along A→B. s is measured from A on the mid line and
        /// is not clamped to the segment length.
        /// </summary>
        public PontoDaSecao Em(double s)
        {
            double L = Comprimento;
            // A segment of zero length maps every s to A, which avoids a division by zero.
            double f = L > 1e-15 ? s / L : 0d;
            return new PontoDaSecao(
                A.X + (B.X - A.X) * f,
                A.Y + (B.Y - A.Y) * f);
        }
    }

    /// <summary>Trecho perdido de um elemento (em s, sobre a linha média).</summary>
    private readonly record struct Perda(double Inicio, double Fim)
    {
        public double Comprimento => Math.Max(0d, Fim - Inicio);
        public static Perda Nenhuma => new(0d, 0d);
    }

    /// <summary>
    /// Linha média como trechos retos, com a parte plana e as bordas de cada
    /// elemento conforme a família da seção.
    /// </summary>
    private static List<Trecho> Trechos(ColdFormedShape f)
    {
        IReadOnlyList<PontoDaSecao> l = f.LinhaMedia();
        double t = f.T;
        switch (f.Familia)
        {
            case FamiliaFormadaAFrio.U:
            case FamiliaFormadaAFrio.Z:
                List<Trecho> enrolados = new(3);
                // SetCount exposes the slots without constructing anything. Every index is
                // assigned below before the list is returned.
                CollectionsMarshal.SetCount(enrolados, 3);
                Span<Trecho> ss = CollectionsMarshal.AsSpan(enrolados);
                ss[0] = new Trecho(l[0], l[1], f.Bf - t, Borda.Livre, Borda.Canto, PapelDoElemento.Mesa);
                ss[1] = new Trecho(l[1], l[2], f.Bw - 2d * t, Borda.Canto, Borda.Canto, PapelDoElemento.Alma);
                ss[2] = new Trecho(l[2], l[3], f.Bf - t, Borda.Canto, Borda.Livre, PapelDoElemento.Mesa);
                return enrolados;

            case FamiliaFormadaAFrio.Ue:
            case FamiliaFormadaAFrio.Ze:
                List<Trecho> enrijecidos = new(5);
                CollectionsMarshal.SetCount(enrijecidos, 5);
                Span<Trecho> si = CollectionsMarshal.AsSpan(enrijecidos);
                si[0] = new Trecho(l[0], l[1], f.D - t, Borda.Livre, Borda.Canto, PapelDoElemento.Enrijecedor) { MesaApoiada = 1 };
                si[1] = new Trecho(l[1], l[2], f.Bf - 2d * t, Borda.Canto, Borda.Canto, PapelDoElemento.Mesa) { Enrijecedor = 0 };
                si[2] = new Trecho(l[2], l[3], f.Bw - 2d * t, Borda.Canto, Borda.Canto, PapelDoElemento.Alma);
                si[3] = new Trecho(l[3], l[4], f.Bf - 2d * t, Borda.Canto, Borda.Canto, PapelDoElemento.Mesa) { Enrijecedor = 4 };
                si[4] = new Trecho(l[4], l[5], f.D - t, Borda.Canto, Borda.Livre, PapelDoElemento.Enrijecedor) { MesaApoiada = 3 };
                return enrijecidos;

            case FamiliaFormadaAFrio.Cantoneira:
                List<Trecho> cantos = new(2);
                CollectionsMarshal.SetCount(cantos, 2);
                Span<Trecho> sc = CollectionsMarshal.AsSpan(cantos);
                sc[0] = new Trecho(l[0], l[1], f.Bf - t, Borda.Livre, Borda.Canto, PapelDoElemento.Mesa);
                sc[1] = new Trecho(l[1], l[2], f.Bw - t, Borda.Canto, Borda.Livre, PapelDoElemento.Alma);
                return cantos;

            case FamiliaFormadaAFrio.Cartola:
                List<Trecho> cartolas = new(5);
                CollectionsMarshal.SetCount(cartolas, 5);
                Span<Trecho> sb = CollectionsMarshal.AsSpan(cartolas);
                sb[0] = new Trecho(l[0], l[1], f.Bw - t, Borda.Livre, Borda.Canto, PapelDoElemento.Mesa);
                sb[1] = new Trecho(l[1], l[2], f.Bw - 2d * t, Borda.Canto, Borda.Canto, PapelDoElemento.Alma);
                // The hat's central flange spans 2(Bf − t) between its two corners.
                sb[2] = new Trecho(l[2], l[3], 2d * (f.Bf - t), Borda.Canto, Borda.Canto, PapelDoElemento.Mesa);
                sb[3] = new Trecho(l[3], l[4], f.Bw - 2d * t, Borda.Canto, Borda.Canto, PapelDoElemento.Alma);
                sb[4] = new Trecho(l[4], l[5], f.Bw - t, Borda.Canto, Borda.Livre, PapelDoElemento.Mesa);
                return cartolas;

            default:
                throw new NotSupportedException($"Família {f.Familia} sem decomposição em elementos.");
        }
    }

    /// <summary>
    /// Largura efetiva pela curva de Winter: reduzida quando a esbeltez de placa
    /// <c>λp</c> excede 0,673, ou a largura bruta caso contrário.
    /// </summary>
    public static double Winter(double b, double t, double k, double sigma)
    {
        // Degenerate or non-compressive input returns the gross width unchanged, including a
        // non-positive b.
        if (b <= 0 || t <= 0 || sigma <= 0 || k <= 0) return b;
        double w = b / t / (0.95 * Math.Sqrt(k * Materials.SteelGrade.E / sigma));
        if (w <= 0.673) return b;
        // The clamp keeps the result between 0 and b.
        return Math.Clamp(b * (1d - 0.22 / w) / w, 0d, b);
    }

    /// <summary>
    /// <c>k</c> do elemento enrijecido: <c>4+2(1-ψ)³+2(1-ψ)</c>, que vale 4 em
    /// compressão uniforme (<c>ψ = 1</c>).
    /// </summary>
    public static double KDeElementoEnrijecido(double psi)
    {
        // For example, psi = 1 gives k = 4, and psi = −1 gives a = 2 and k = 4 + 16 + 4 = 24.
        double a = 1d - psi;
        return 4d + 2d * a * a * a + 2d * a;
    }

    /// <summary>
    /// Enrijecedor de borda simples: <c>k</c> de placa do elemento enrijecido
    /// (limitado a 4), a fração efetiva <c>Is/Ia</c> do enrijecedor e a esbeltez <c>λp</c>.
    /// </summary>
    public static (double KPlaca, double FrDs, double ZetaP) EnrijecedorDeBorda(
        double bMesa, double dEnrijecedor, double dExterno, double t, double sigma)
    {
        // With no compressive stress the plate k stays at 4 and the stiffener counts as fully
        // effective.
        if (sigma <= 0) return (4d, 1d, 0d);
        double zp = bMesa / t / (0.623 * Math.Sqrt(Materials.SteelGrade.E / sigma));
        if (zp <= 0.673) return (4d, 1d, zp);
        double d4 = t * t * t * t;
        // The required stiffener value Ia is the smaller of the two expressions. The inner Max
        // stops the cubic term from going negative when zp is small.
        double ds1 = Math.Min(399d * d4 * Math.Pow(Math.Max(0d, 0.487 * zp - 0.328), 3d), d4 * (56d * zp + 5d));
        double ds = dEnrijecedor * dEnrijecedor * dEnrijecedor * t / 12d;
        // The fraction Is/Ia is capped at 1, and it is 1 when Ia is negligible.
        double frDs = ds1 > 1e-30 ? Math.Min(1d, ds / ds1) : 1d;
        // The exponent never drops below 1/3.
        double alpha = Math.Max(1d / 3d, 0.582 - 0.122 * zp);
        // razão D/b do enrijecedor, limitada a 0,8
        double exc = bMesa > 1e-12 ? Math.Min(dExterno / bMesa, 0.8) : 0.8;
        // The k expression changes at a D/b ratio of 0.25. The result is capped at 4 on return.
        double kd1 = exc <= 0.25
            ? 3.57 * Math.Pow(frDs, alpha) + 0.43
            : (4.82 - 5d * exc) * Math.Pow(frDs, alpha) + 0.43;
        return (Math.Min(4d, kd1), frDs, zp);
    }

    /// <summary>
    /// Trechos perdidos de cada elemento para uma distribuição de tensões sobre a
    /// linha média, com as larguras efetivas correspondentes.
    /// </summary>
    private static (Perda[] Perdas, LarguraEfetiva[] Elementos) Perdas(
        ColdFormedShape forma, List<Trecho> trechos, Func<PontoDaSecao, double> tensao)
    {
        double t = forma.T;
        Perda[] perdas = new Perda[trechos.Count];
        LarguraEfetiva[] elementos = new LarguraEfetiva[trechos.Count];
        // Fração efetiva Is/Ia de cada enrijecedor de borda, pelo índice do enrijecedor.
        var classeEnrij = new Dictionary<int, double>();

        // 1º) Elementos com enrijecedor de borda: calculados antes dos demais, para
        //     que o enrijecedor use a fração efetiva registrada aqui.
        for (int i = 0; i < trechos.Count; i++)
        {
            // This first pass must run before the second, because it fills classeEnrij, which the
            // second pass reads by the stiffener's own index.
            Trecho mesa = trechos[i];
            if (mesa.Enrijecedor < 0) continue;
            double s0 = mesa.InicioDaParteReta,
                   s1 = s0 + mesa.Plana;
            double c0 = tensao(mesa.Em(s0)),
                   c1 = tensao(mesa.Em(s1));
            double sigma = Math.Max(c0, c1);
            // A flange with no compression stays fully effective and records a fraction of 1 for
            // its stiffener, so the second pass does not reduce that stiffener.
            if (sigma <= 0d) { perdas[i] = Perda.Nenhuma; elementos[i] = new LarguraEfetiva(mesa.Papel, mesa.Plana, mesa.Plana, 4d, 0d, ""); classeEnrij[mesa.Enrijecedor] = 1d; continue; }
            Trecho enrijecedor = trechos[mesa.Enrijecedor];
            var (kMesa, frDs, zp) = EnrijecedorDeBorda(mesa.Plana, enrijecedor.Plana, forma.D, t, sigma);
            classeEnrij[mesa.Enrijecedor] = frDs;
            double mesaEf = zp <= 0.673 ? mesa.Plana : Winter(mesa.Plana, t, kMesa, sigma);
            double recuo = mesaEf / 2d * frDs;
            double dp = mesaEf - recuo;
            bool noInicio = mesa.Enrijecedor < i;
            // The stiffened flange loses material away from the side where its edge stiffener
            // sits. The part next to the stiffener is mesaEf/2·frDs and the rest is mesaEf −
            // recuo, so with frDs = 1 the split is half and half. noInicio is true when the
            // stiffener index is lower, which means it is attached at end A.
            perdas[i] = mesaEf >= mesa.Plana - 1e-12 ? Perda.Nenhuma : noInicio ? new Perda(s0 + recuo, s1 - dp) : new Perda(s0 + dp, s1 - recuo);
            elementos[i] = new LarguraEfetiva(
                mesa.Papel, mesa.Plana, Math.Min(mesaEf, mesa.Plana), kMesa, sigma,
                zp <= 0.673 ? "enrijecedor dispensável" : $"Is/Ia = {frDs:0.##}");
        }

        // 2º) Demais elementos (mesas, almas e enrijecedores).
        for (int i = 0; i < trechos.Count; i++)
        {
            Trecho tr = trechos[i];
            if (tr.Enrijecedor >= 0) continue;
            double s0 = tr.InicioDaParteReta,
                   s1 = s0 + tr.Plana;
            double c0 = tensao(tr.Em(s0)),
                   c1 = tensao(tr.Em(s1));
            if (c0 <= 0d && c1 <= 0d)
            {
                perdas[i] = Perda.Nenhuma;
                elementos[i] = new LarguraEfetiva(tr.Papel, tr.Plana, tr.Plana, 0d, 0d, "tracionado");
                continue;
            }
            if (tr.BordaA == Borda.Canto && tr.BordaB == Borda.Canto)
            {
                // Elementos entre dois cantos: gradiente de tensões com ψ =
                // σ_menor/σ_maior, k = 4+2(1-ψ)³+2(1-ψ) e partes b/(3-ψ) e o restante.
                bool aPosComprime = c0 >= c1;
                double sigmaMaior = aPosComprime ? c0 : c1;
                // sigmaMaior is positive here, because the elements with both ends at or below
                // zero were skipped above. So psi ≤ 1, and psi is negative when one end is in
                // tension.
                double psi = (aPosComprime ? c1 : c0) / sigmaMaior;
                double kg = KDeElementoEnrijecido(psi);
                double bef = Winter(tr.Plana, t, kg, sigmaMaior);
                // With psi = 1 the two parts are bef/2 each. With psi = 0 the first part is bef/3.
                double parte = bef / (3d - psi);
                Perda p;
                if (psi >= 0d)
                {
                    double bnPerd = bef - parte;
                    p = bef >= tr.Plana - 1e-12 ? Perda.Nenhuma : aPosComprime ? new Perda(s0 + parte, s1 - bnPerd) : new Perda(s0 + bnPerd, s1 - parte);
                }
                else
                {
                    // ψ ≤ -0,236: a segunda parte é metade da largura efetiva.
                    double bc = tr.Plana / (1d - psi);
                    double bn = psi <= -0.236 ? bef / 2d : bef - parte;
                    // If both effective parts cover the compressed zone, nothing is lost.
                    if (parte + bn >= bc - 1e-12) { p = Perda.Nenhuma; }
                    else p = aPosComprime ? new Perda(s0 + parte, s0 + bc - bn) : new Perda(s1 - bc + bn, s1 - parte);
                }
                perdas[i] = p;
                elementos[i] = new LarguraEfetiva(
                    tr.Papel, tr.Plana, tr.Plana - p.Comprimento, kg, sigmaMaior, $"ψ = {psi:0.##}");
                continue;
            }
            // An element with a free edge has at most one corner. sigMaior is the stress at the
            // corner end, or at B when A is free.
            bool umCanto = tr.BordaA == Borda.Canto;
            double sigMaior = umCanto ? c0 : c1,
                   sigMenor = umCanto ? c1 : c0,
                   sigMax = Math.Max(sigMaior, sigMenor);
            double bEf = Winter(tr.Plana, t, k: 0.43, sigMax);         // elemento não enrijecido (k = 0,43)
            string modo = "";
            // Only stiffeners whose index was recorded in the first pass are reduced. A fraction
            // of 1 leaves bEf unchanged.
            if (tr.MesaApoiada >= 0 && classeEnrij.TryGetValue(i, out double frPerna) && frPerna < 1d - 1e-9)
            {
                // largura efetiva reduzida pela fração efetiva do enrijecedor
                bEf *= frPerna;
                modo = $"ds = def·{frPerna:0.##}";
            }
            double comprimento;
            bool efetivaNoCanto;
            // Both ends compressed: the whole flat width is the compressed length.
            if (sigMaior >= 0d && sigMenor >= 0d)
            {
                comprimento = tr.Plana;
                efetivaNoCanto = true;
            }
            else if (sigMaior > 0d)
            {
                // For example, Plana 100, corner stress 30 and free-edge stress −10 give a
                // compressed length of 75 from the corner.
                comprimento = tr.Plana * sigMaior / (sigMaior - sigMenor);   // até a fibra nula
                efetivaNoCanto = true;
            }
            else
            {
                // Here the free edge is the compressed end, and the length is measured from that
                // end.
                comprimento = tr.Plana * sigMenor / (sigMenor - sigMaior);
                efetivaNoCanto = false;
            }
            Perda perda;
            if (bEf >= comprimento - 1e-12)
            {
                perda = Perda.Nenhuma;
            }
            else if (efetivaNoCanto && comprimento >= tr.Plana - 1e-12)
            {
                // Elemento todo comprimido: a perda fica junto à borda livre
                double perdido = tr.Plana - bEf;
                // The lost strip ends at the free edge, so the effective part stays attached to
                // the corner.
                perda = umCanto ? new Perda(s1 - perdido, s1) : new Perda(s0, s0 + perdido);
            }
            else if (efetivaNoCanto)
            {
                // Effective width starts at the corner, and loss runs from bEf up to the neutral
                // fibre.
                perda = umCanto ? new Perda(s0 + bEf, s0 + comprimento) : new Perda(s1 - comprimento, s1 - bEf);
            }
            else
            {
                double partePerdida = comprimento - bEf;
                // The compressed zone sits at the free edge, so the loss is taken from that end.
                perda = umCanto ? new Perda(s1 - partePerdida, s1) : new Perda(s0, s0 + partePerdida);
            }
            perdas[i] = perda;
            elementos[i] = new LarguraEfetiva(tr.Papel, tr.Plana, tr.Plana - perda.Comprimento, 0.43, sigMax, modo);
        }

        return (perdas, elementos);
    }

    /// <summary>Área, 1º momento e 2º momento da linha média com os trechos parcialmente perdidos.</summary>
    private static (double Area, double Momento, double Inercia) Integrar(
        List<Trecho> trechos, Perda[] perdas, double t, EixoDeFlexao eixo)
    {
        double area = 0, momento = 0, inercia = 0;

        void Somar(Trecho tr, double de, double ate)
        {
            double len = ate - de;
            if (len <= 1e-15) return;
            PontoDaSecao pa = tr.Em(de), pb = tr.Em(ate);
            double ca = eixo == EixoDeFlexao.X ? pa.Y : pa.X,
                   cb = eixo == EixoDeFlexao.X ? pb.Y : pb.X;
            double mC = (ca + cb) / 2d,
                   mR = cb - ca,
                   dpar = eixo == EixoDeFlexao.X ? pb.X - pa.X : pb.Y - pa.Y;
            double a = t * len;
            area += a;
            momento += a * mC;
            // Each strip adds its own inertia along the mid line plus the parallel-axis term. The
            // t³ term gives the strip's thickness contribution across its run in the other
            // direction.
            inercia += a * (mC * mC + mR * mR / 12d) + t * t * t * dpar * dpar / (12d * len);
        }

        for (int i = 0; i < trechos.Count; i++)
        {
            Trecho tr = trechos[i];
            Perda p = perdas[i];
            double l = tr.Comprimento;
            // Without a loss the whole mid-line length is added. This includes the curved parts
            // beyond the flat width.
            if (p.Comprimento <= 1e-15) { Somar(tr, 0, l); continue; }
            Somar(tr, 0, p.Inicio);
            Somar(tr, p.Fim, l);
        }

        return (area, momento, inercia);
    }

    /// <summary>
    /// Seção efetiva uniformemente comprimida sob a tensão <paramref name="sigma"/>
    /// (NBR 14762:2010, 7.2 e Anexo A): área efetiva, larguras dos elementos e área bruta.
    /// </summary>
    public static SecaoEfetivaCalculada Compressao(ColdFormedShape forma, double sigma)
    {
        List<Trecho> trechos = Trechos(forma);
        var (perdas, elementos) = Perdas(forma, trechos, _ => sigma);
        double area = Integrar(trechos, perdas, forma.T, EixoDeFlexao.X).Area;
        // A new Perda array holds zero-length losses only, so this gives the gross area.
        double areaBruta = Integrar(trechos, new Perda[trechos.Count], forma.T, EixoDeFlexao.X).Area;
        return new SecaoEfetivaCalculada(area, 0, 0, 0, 0, elementos, areaBruta);
    }

    /// <summary>
    /// Módulo efetivo <c>Wef = Iefe/d</c> sob flexão, com as larguras efetivas
    /// definidas por <paramref name="sigmaMax"/> e o eixo da seção reposicionado na iteração.
    /// </summary>
    public static SecaoEfetivaCalculada Flexao(
        ColdFormedShape forma, double sigmaMax, EixoDeFlexao eixo = EixoDeFlexao.X,
        bool ladoPositivoComprimido = true)
    {
        List<Trecho> trechos = Trechos(forma);
        double t = forma.T;
        IEnumerable<double> ordenadas = forma.LinhaMedia().Select(
            p => eixo == EixoDeFlexao.X ? p.Y : p.X);
        // The extreme fibres lie half a thickness beyond the outermost mid-line coordinates.
        double cota1 = ordenadas.Max() + t / 2d, cota2 = ordenadas.Min() - t / 2d;

        // Seção íntegra em um passe: fornece a área bruta e o eixo inicial.
        Perda[] nenhum = new Perda[trechos.Count];
        var calculo = Integrar(trechos, nenhum, t, eixo);
        double areaBruta = calculo.Area;
        // The starting neutral axis is the gross centroid.
        double linha = calculo.Momento / areaBruta;

        Perda[] perdas = nenhum;
        LarguraEfetiva[] elementos = [];
        double area = areaBruta, iP = 0d;
        // At most 60 passes are made. The loop stops once the centroid moves less than 1e-10. If
        // that never happens, the last pass is used.
        for (int i = 0; i < 60; i++)
        {
            double distComp = ladoPositivoComprimido ? cota1 - linha : linha - cota2;
            double distTrac = ladoPositivoComprimido ? linha - cota2 : cota1 - linha;
            distComp = Math.Max(distComp, 1e-9);
            // The farther fibre carries sigmaMax. For example, with sigmaMax 300, distComp 40 and
            // distTrac 60, the compressed edge gets 200.
            double sigmaC = distComp >= distTrac
                ? sigmaMax
                : sigmaMax * distComp / Math.Max(distTrac, 1e-9);
            // The axis is copied so the stress lambda uses this pass's axis, not the value updated
            // below.
            double linhaAtual = linha;
            var (p, e) = Perdas(forma, trechos, pt =>
            {
                double c = eixo == EixoDeFlexao.X ? pt.Y : pt.X;
                double largura = ladoPositivoComprimido ? c - linhaAtual : linhaAtual - c;
                // Stress is linear in the distance from the axis, positive on the compressed side.
                return sigmaC * largura / distComp;
            });
            perdas = p;
            elementos = e;
            var calc = Integrar(trechos, perdas, t, eixo);
            double areaNova = calc.Area,
                   linhaNova = calc.Momento / areaNova;
            area = areaNova;
            // The inertia is moved to the effective centroid of this pass.
            iP = calc.Inercia - areaNova * linhaNova * linhaNova;
            bool estavel = Math.Abs(linhaNova - linha) < 1e-10;
            linha = linhaNova;
            if (estavel) break;
        }

        double dComp = Math.Max(ladoPositivoComprimido ? cota1 - linha : linha - cota2, 1e-12);
        double dTrac = Math.Max(ladoPositivoComprimido ? linha - cota2 : cota1 - linha, 1e-12);
        return new SecaoEfetivaCalculada(
            area, iP, iP / dComp, iP / Math.Max(dComp, dTrac), linha, elementos, areaBruta);
    }

    /// <summary>
    /// Pior caso de <see cref="Flexao"/> entre os dois sentidos de compressão;
    /// devolve o de menor WEf.
    /// </summary>
    public static SecaoEfetivaCalculada FlexaoNoPiorSentido(
        ColdFormedShape forma, double sigmaMax, EixoDeFlexao eixo = EixoDeFlexao.X)
    {
        SecaoEfetivaCalculada a = Flexao(forma, sigmaMax, eixo, true);
        SecaoEfetivaCalculada b = Flexao(forma, sigmaMax, eixo, false);
        // On a tie, or a difference within 1e-15, the result with the positive side compressed is
        // returned.
        return b.WEf < a.WEf - 1e-15 ? b : a;
    }
}
