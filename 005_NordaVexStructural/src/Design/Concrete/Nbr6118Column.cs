using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Dimensionamento de pilares de concreto armado — NBR 6118:2023, 17.2 (flexão
/// composta).
/// </summary>
/// <remarks>
/// Aqui Nd e Md são de CÁLCULO (γf·F). O pilar é verificado no ponto de projeto
/// (Nd ; Md,tot) contra o diagrama de interação da seção. Até λ₁ a segunda ordem é
/// dispensada; até 90 usa o pilar-padrão com curvatura aproximada; de 90 a 140 o
/// pilar-padrão acoplado a M-N-1/r, com a fluência; acima de 140 exige o método
/// geral, que este módulo não faz — e avisa.
/// </remarks>
public static class Nbr6118Column
{
    /// <summary>Maior diâmetro do agregado graúdo da obra (brita 1: 19 mm).</summary>
    public const double DiametroMaximoDoAgregado = 0.019;

    /// <summary>Esbeltez λ = Le/i, com i = h/√12.</summary>
    public static double Esbeltez(double comprimentoEfetivo, double h) => comprimentoEfetivo / (h / Math.Sqrt(12));

    /// <summary>
    /// Coeficiente de equivalência de momentos αb (15.8.2): 1,0 com carga
    /// transversal no vão; senão, 0,60 + 0,40·MB/MA (entre 0,40 e 1,0).
    /// </summary>
    public static double AlfaB(EsforcosDoPilar e, bool cargaTransversalNoVao)
    {
        if (cargaTransversalNoVao) return 1.0;
        var ma = e.M1dMaior;
        // With no significant first-order moment there is no ratio MB/MA, so αb is 1.0, the most
        // conservative value.
        if (ma < 1e-9) return 1.0;
        var razao = e.M1dMenor / ma;
        // The clamp holds αb between 0.40 and 1.0. For example, MB/MA = −0.5 gives 0.60 − 0.20 =
        // 0.40.
        return Math.Clamp(0.60 + 0.40 * razao, 0.40, 1.0);
    }

    /// <summary>Índice de esbeltez-limite λ₁ (15.8.2), entre 35 e 90.</summary>
    public static double Lambda1(EsforcosDoPilar e, double h, double alfaB)
    {
        // e1 = M1d/Nd; with Nd near zero it is taken as 0 to avoid dividing by zero.
        var modulacao = Math.Abs(e.Nd) > 1e-9 ? e.M1dMaior / e.Nd : 0;
        // Example: e1/h = 0.2 and αb = 0.6 give (25 + 2.5)/0.6 ≈ 45.8, which lies inside 35 to 90.
        return Math.Clamp((25.0 + 12.5 * modulacao / h) / alfaB, 35, 90);
    }

    /// <summary>Momento mínimo (15.3): M1d,mín = Nd·(0,015 + 0,03·h) (≈ e1,mín = 1,5 + 3h, em cm).</summary>
    public static double MomentoMinimo(double nd, double h) => nd * (0.015 + 0.03 * h);
    #region Momento total (pilar-padrão amplificado)

    /// <summary>
    /// Momento total 2ᵒ ordem (15.8.3.3.3): M1d,tot = αb·M1d,A + Nd·ℓe²/10 · (1/r),
    /// 1/r = 0,005/(h·(ν + 0,5)) ≤ 0,005/h, ν = Nd/(Ac·fcd).
    /// Aproximação — o método geral (15.8.3.3.4, M-N-1/r) é o refinamento.
    /// </summary>
    /// <returns>(M1dTot em kN·m, 1/r em m⁻¹, memória).</returns>
    public static (double M1dTot, double CurvaturaMax, string Memoria) MomentoTotal(
        SecaoRetangular s, EsforcosDoPilar e, double comprimentoEfetivo, double alfaB)
    {
        var h = s.H;
        var nd = e.Nd;
        // With zero Ac·fcd, ν is 0 and 1/r falls back to its cap of 0.005/h.
        var nu = s.Ac * s.Concreto.Fcd > 1e-12 ? nd / (s.Ac * s.Concreto.Fcd) : 0;
        // The Min caps 1/r at 0.005/h, which applies whenever ν > 0.5. Example: h = 0.4 m and ν =
        // 0.7 give 0.005/(0.4·1.2) ≈ 0.0104 1/m, under the cap of 0.0125.
        var curvatura = Math.Min(0.005 / (h * (nu + 0.5)), 0.005 / h);

        var m1a = Math.Max(alfaB * e.M1dMaior, MomentoMinimo(nd, h));
        var m2 = nd * comprimentoEfetivo * comprimentoEfetivo / 10 * curvatura;
        // The total is floored by M1d,A and by the minimum moment, since m2 may be zero, for
        // instance when Nd = 0.
        var total = Math.Max(m1a + m2, Math.Max(e.M1dMaior, MomentoMinimo(nd, h)));

        return (total, curvatura,
            $"ν = {nu:0.###}; 1/r = {curvatura:0.#####} 1/m; M1d = {m1a:0.##} kN·m; " +
            $"ΔM2 = {m2:0.##} kN·m");
    }
    #endregion

    private sealed record PilarEsbeltoUsado(DadosDeFluencia Fluencia, double Ecc, double M1d, double? Curvatura);

    #region Verificação (ponto de projeto × diagrama de interação)

    /// <summary>
    /// Verificação do pilar (NBR 6118:2023, 17.2): ponto de projeto (Nd ; Md,tot)
    /// contra o diagrama de interação da seção, mais esbeltez e armadura.
    /// </summary>
    /// <remarks>
    /// Pré-condição: <c>e</c> com Nd e Md de CÁLCULO (γf·F).
    /// </remarks>
    /// <param name="s">Seção + armadura (capa e φt entram na geometria do diagrama).</param>
    /// <param name="e">Nd,MdA, MdB em cálculo.</param>
    /// <param name="comprimentoEfetivo">Le = K·L, m.</param>
    /// <param name="cargaTransversalNoVao">true → αb = 1.</param>
    /// <param name="nome">Identificação na memória.</param>
    /// <param name="fluencia">Carga quase permanente para a fluência (15.8.4). null → estimada (Nsg = Nd/1,4; φ = 2,8).</param>
    /// <param name="fraca">Demanda na direção de menor inércia (flexão oblíqua, 15.8.3.3.5).</param>
    public static ResultadoDaVerificacao Verificar(
        SecaoRetangular s, EsforcosDoPilar e,
        double comprimentoEfetivo,
        bool cargaTransversalNoVao = false,
        string nome = "Pilar",
        DadosDeFluencia? fluencia = null,
        DirecaoFraca? fraca = null)
    {
        var r = new ResultadoDaVerificacao { Peca = nome, Perfil = s.ToString() };

        // An invalid section returns at once with only the warning and no checks, so Passa depends
        // on how ResultadoDaVerificacao treats an empty list.
        var problema = s.Problema();
        if (problema is not null)
        {
            r.Avisos.Add(problema);
            return r;
        }

        var lambda = Esbeltez(comprimentoEfetivo, s.H);
        var alfaB = AlfaB(e, cargaTransversalNoVao);
        var lambda1 = Lambda1(e, s.H, alfaB);

        r.Acrescentar(
            "Esbeltez", "NBR 6118:2014, 15.8.3.2", lambda, 140, "—",
            $"λ = {lambda:0.#}; λ₁ = {lambda1:0.#}; αb = {alfaB:0.##}; " +
            $"Le = {comprimentoEfetivo:0.##} m" +
            (lambda > 90 ? " — acima de 90: M-N-1/r e fluência (15.8.3.3.4 e 15.8.4)" : ""));

        if (lambda > 140)
            r.Avisos.Add(
                $"λ = {lambda:0.#} passa de 140: o método geral é obrigatório (15.8.3.2) e este módulo " +
                "não o faz. Aumente a seção ou reduza o comprimento de flambagem.");

        string memoria;
        double mdTotal;
        PilarEsbeltoUsado? esbelto = null;
        // For λ ≤ λ₁ the full M1d,A is used, with no αb reduction, floored by the minimum moment.
        if (lambda <= lambda1)
        {
            mdTotal = Math.Max(e.M1dMaior, MomentoMinimo(e.Nd, s.H));
            memoria = $"λ ≤ λ₁: segunda ordem dispensada. M1d,mín = {MomentoMinimo(e.Nd, s.H):0.##} kN·m";
        }
        else if (lambda <= 90)
        {
            var (md, curvatura, memoriaDoMomento) = MomentoTotal(s, e, comprimentoEfetivo, alfaB);
            mdTotal = md;
            memoria = memoriaDoMomento;
        }
        else
        {
            // λ > 90: pilar-padrão ACOPLADO à curvatura de cálculo M-N-1/r (15.8.3.3.4),
            // acumulada com a fluência (15.8.4).
            var fl = fluencia ?? new DadosDeFluencia(e.Nd / 1.4, e.M1dMaior / 1.4, 2.8);
            var ecc = PilarEsbelto.ExcentricidadeDeFluencia(s, comprimentoEfetivo, fl);
            // The creep eccentricity adds Nd·ecc to the first-order moment before the M-N-1/r
            // equilibrium, so creep raises the moment the coupled method starts from.
            var m1d = Math.Max(alfaB * e.M1dMaior, MomentoMinimo(e.Nd, s.H)) + e.Nd * ecc;
            // An infinite ecc means the quasi-permanent load exceeds Ne. The equilibrium is
            // skipped and Md becomes +∞, so the check fails with any finite MRd.
            var equilibrio = double.IsInfinity(ecc) ? null
                : PilarEsbelto.MomentoTotal(s, e.Nd, m1d, comprimentoEfetivo);
            // With no equilibrium before rupture, Md is +∞, so the section fails whatever MRd is;
            // the memo text below says which of the causes applied.
            mdTotal = equilibrio?.momentoTotal ?? double.PositiveInfinity;
            esbelto = new PilarEsbeltoUsado(fl, ecc, m1d, equilibrio?.curvatura);
            memoria = equilibrio is { } eq
                ? $"M-N-1/r (15.8.3.3.4): ecc = {ecc * 100:0.##} cm (fluência, φ = {fl.Phi:0.##}), " +
                  $"M1d = {m1d:0.##} kN·m, 1/r = {eq.curvatura:0.#####} 1/m"
                : double.IsInfinity(ecc) ? "a carga quase permanente passa da carga crítica Ne: o pilar flamba por fluência"
                : m1d > DiagramaDeInteracao.MomentoResistente(s, e.Nd, true)
                    ? $"o momento de 1ª ordem (com a fluência), {m1d:0.#} kN·m, já passa da resistência da seção"
                    : "o momento interno não alcança o externo antes da ruptura: o pilar perde a estabilidade";
        }

        var mrd = DiagramaDeInteracao.MomentoResistente(s, e.Nd, true);
        r.Acrescentar(
            "Flexão composta", "NBR 6118:2023, 17.2.2 e 8.2.10.1",
            mdTotal, mrd, "kN·m",
            $"{memoria}; Nd = {e.Nd:0.#} kN; diagrama com σcd = 0,85·ηc·fcd, ηc = {s.Concreto.EtaC:0.###}",
            () => MemoriaDoPilar(s, e, comprimentoEfetivo, lambda, lambda1, alfaB, mdTotal, mrd, esbelto));

        if (fraca is { } dir)
            VerificarDirecaoFraca(r, s, e, dir, cargaTransversalNoVao, fluencia, lambda, mdTotal, mrd);

        // Minimum steel is the larger of 0.15·Nd/fyd and 0.4% of Ac.
        var minima = Math.Max(0.15 * e.Nd / s.Aco.Fyd, 0.004 * s.Ac);
        r.Acrescentar("Armadura mínima", "NBR 6118:2014, 17.3.5.3.1",
            minima, s.As, "m²", $"As,mín = {Unidades.ParaCm2(minima):0.##} cm²; As = {Unidades.ParaCm2(s.As):0.##} cm² " +
                       $"(taxa = {s.Taxa:P2})");

        var taxaMaxima = 0.04 * s.Ac;
        if (s.As > taxaMaxima)
            r.Avisos.Add($"A taxa de armadura ({s.Taxa:P1}) passa de 4%: fora do que a norma permite " +
                         "sem tratamento especial de emendas. Aumente a seção.");

        var menorLado = Math.Min(s.B, s.H);
        r.Acrescentar("Dimensão mínima", "NBR 6118:2014, 13.2.3",
            0.19, menorLado, "m", $"menor lado = {menorLado * 100:0} cm");
        if (menorLado < 0.19)
            r.Avisos.Add($"O menor lado ({menorLado * 100:0} cm) é inferior a 19 cm. Entre 19 e 14 cm " +
                         "a norma exige majorar os esforços pelo coeficiente γn (tabela 13.1); abaixo de 14 cm não é permitido.");

        return r;
    }
    #region Flexão oblíqua com esbeltez — 15.8.3.3.5

    /// <summary>
    /// Verificação na direção de menor inércia e em flexão oblíqua
    /// (NBR 6118:2023, 15.8.3.3.5 — processo aproximado, válido com λ ≤ 90 nas duas
    /// direções). Para seção retangular (α = 1,2):
    /// (Md,x/MRd,xx)^1,2 + (Md,y/MRd,yy)^1,2 ≤ 1.
    /// Acima de λ = 90, a verificação registra que o método geral é obrigatório.
    /// </summary>
    private static void VerificarDirecaoFraca(
        ResultadoDaVerificacao r, SecaoRetangular s, EsforcosDoPilar e, DirecaoFraca fraca,
        bool cargaTransversalNoVao, DadosDeFluencia? fluencia, double lambdaX, double mdTotalX, double mrdX)
    {
        /*
         * A direção fraca trabalha com a seção girada: o mesmo cálculo resolvido como no eixo forte,
         * com o Le e o momento de 1ª ordem dela.
         */
        var sFrac = s.EixoFraco();
        // The weak axis is checked as a strong axis on the rotated section: MyBase becomes the
        // only first-order moment, with no top moment, so αb falls back to its single-moment
        // value.
        var eFrac = new EsforcosDoPilar(e.Nd, 0, Math.Abs(e.MyBase));
        // The quasi-permanent moment belongs to the strong axis; zeroing Msg keeps it from adding
        // creep eccentricity on the weak axis, while Nsg and φ are kept.
        var ffrac = fluencia is { } fl ? fl with { Msg = 0 } : null;
        // fraca is not passed on, so this nested Verificar cannot recurse into another weak-axis
        // check.
        var resFrac = Verificar(sFrac, eFrac, fraca.ComprimentoEfetivo, cargaTransversalNoVao, r.Peca, ffrac);

        // Single depends on the exact names "Esbeltez" and "Flexão composta" used in Verificar;
        // renaming either entry there makes this throw.
        var esbFrac = resFrac.Verificacoes.Single(v => v.Nome == "Esbeltez");
        var fcFrac = resFrac.Verificacoes.Single(v => v.Nome == "Flexão composta");

        r.Acrescentar(esbFrac with { Nome = "Esbeltez (eixo fraco)" });
        r.Acrescentar(fcFrac with { Nome = "Flexão composta (eixo fraco)" });

        // Only the warnings about λ above 140 are copied from the weak axis; its minimum-steel and
        // dimension warnings would repeat those of the main check.
        foreach (var a in resFrac.Avisos.Where(a => a.Contains("140")))
            r.Avisos.Add(a);

        // Sem momento acima do mínimo nas duas direções, bastam as verificações de cada eixo.
        if (e.M1dMaior <= MomentoMinimo(e.Nd, s.H) + 1e-9 || Math.Abs(e.MyBase) <= MomentoMinimo(e.Nd, s.B) + 1e-9) return;

        // Solicitante of the slenderness entry is λ for the weak axis, since Verificar records λ
        // as the demand of "Esbeltez".
        var lambdaY = esbFrac.Solicitante;
        if (Math.Max(lambdaX, lambdaY) > 90)
        {
            r.Acrescentar("Flexão oblíqua com λ > 90", "NBR 6118:2014, 15.8.3.3.5",
                Math.Max(lambdaX, lambdaY), 90, "—",
                $"momentos de 1ª ordem nas duas direções (Mx = {e.M1dMaior:0.#}, My = {Math.Abs(e.MyBase):0.#} kN·m) com " +
                $"λx = {lambdaX:0.#} e λy = {lambdaY:0.#}: os processos aproximados só valem com λ ≤ 90 nas duas — " +
                "é preciso o método geral, que este módulo não faz");
            return;
        }

        // Demanda de cada eixo: momento total sobre o momento resistente.
        var demandaX = mdTotalX / Math.Max(mrdX, 1e-9);
        // Clamping the resistance to 1e-9 avoids division by zero when MRd vanishes; the ratio
        // then becomes very large and the check fails. For example, ratios 0.6 and 0.7 give
        // 0.6^1.2 + 0.7^1.2 ≈ 0.541 + 0.652 = 1.19 > 1.
        var demandaY = fcFrac.Solicitante / Math.Max(fcFrac.Resistente, 1e-9);
        var expoente = Math.Pow(demandaX, 1.2) + Math.Pow(demandaY, 1.2);

        r.Acrescentar("Flexão oblíqua", "NBR 6118:2014, 17.2.5", expoente, 1, "—",
            $"(Md,x/MRd,xx)^1,2 + (Md,y/MRd,yy)^1,2 = {demandaX:0.###}^1,2 + {demandaY:0.###}^1,2 = {expoente:0.###} " +
            $"(α = 1,2, seção retangular)");
    }
    #endregion

    /// <summary>Memória do pilar: geometria, índices de esbeltez, coeficiente de equivalência, excentricidades e momentos.</summary>
    private static IReadOnlyList<PassoDeCalculo> MemoriaDoPilar(
        SecaoRetangular s, EsforcosDoPilar e, double le, double lambda, double lambda1,
        double alfaB, double mdTotal, double mrd, PilarEsbeltoUsado? esbelto = null)
    {
        var h = s.H;
        var i = h / Math.Sqrt(12);
        var modulacao = Math.Abs(e.Nd) > 1e-9 ? e.M1dMaior / e.Nd : 0;
        var m1dMin = MomentoMinimo(e.Nd, h);

        var memoria = new MemoriaDeCalculo()
            .Passo("i", "h/√12",
                $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(h))}/√12",
                $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(i))} cm")
            .Passo("λ", "Le/i",
                $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(le))}/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(i))}",
                MemoriaDeCalculo.G(lambda))
            .Passo("αb", "0,60 + 0,40·MB/MA ≥ 0,40; 1,0 com carga transversal no vão (15.8.2)", "",
                MemoriaDeCalculo.N(alfaB, 2))
            .Passo("e1", "M1d/Nd",
                $"{MemoriaDeCalculo.G(e.M1dMaior)}/{MemoriaDeCalculo.G(e.Nd)}",
                $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(modulacao))} cm")
            .Passo("λ₁", "(25 + 12,5·e1/h)/αb, entre 35 e 90",
                $"(25 + 12,5·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(modulacao))}/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(h))})/{MemoriaDeCalculo.N(alfaB, 2)}",
                MemoriaDeCalculo.G(lambda1))
            .Passo("M1d,mín", "Nd·(0,015 + 0,03·h)",
                $"{MemoriaDeCalculo.G(e.Nd)}·(0,015 + 0,03·{MemoriaDeCalculo.G(h)})",
                $"{MemoriaDeCalculo.G(m1dMin)} kN·m");

        if (lambda <= lambda1)
            memoria.Nota("λ ≤ λ₁: os efeitos de segunda ordem são dispensados.");

        else if (esbelto is { } eb)
        {
            var pc = eb.Fluencia;
            var ne = PilarEsbelto.CargaDeEuler(s, le);
            var ea = PilarEsbelto.ExcentricidadeAcidental(le);
            memoria
                .Nota("90 < λ ≤ 140: pilar-padrão acoplado a diagramas M, N, 1/r (15.8.3.3.4), com a fluência (15.8.4).")
                .Passo("Ne", "10·Eci·Ic/ℓe²", "", $"{MemoriaDeCalculo.G(ne)} kN")
                .Passo("ea", "θ₁·ℓe/2, θ₁ = 1/200 (pilar em balanço)",
                    $"{MemoriaDeCalculo.G(le)}/400",
                    $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(ea))} cm")
                .Passo("ecc", "(Msg/Nsg + ea)·(2,718^(φ·Nsg/(Ne − Nsg)) − 1)",
                    $"({MemoriaDeCalculo.G(pc.Msg)}/{MemoriaDeCalculo.G(pc.Nsg)} + {MemoriaDeCalculo.G(ea)})·(2,718^({MemoriaDeCalculo.N(pc.Phi, 2)}·{MemoriaDeCalculo.G(pc.Nsg)}/({MemoriaDeCalculo.G(ne)} − {MemoriaDeCalculo.G(pc.Nsg)})) − 1)",
                    $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(eb.Ecc))} cm")
                .Passo("M1d", "máx(αb·M1d,A; M1d,mín) + Nd·ecc",
                    "", $"{MemoriaDeCalculo.G(eb.M1d)} kN·m");
            if (eb.Curvatura is { } ce)
                memoria
                    .Passo("1/r", "γf3·M(1/r; Nd/γf3) = M1d + Nd·ℓe²/10·(1/r) — curva com 1,10·fcd (15.3.1), γf3 = 1,1",
                        "", $"{MemoriaDeCalculo.G(ce)} 1/m")
                    .Passo("Md,tot", "M1d + Nd·ℓe²/10·(1/r)",
                        $"{MemoriaDeCalculo.G(eb.M1d)} + {MemoriaDeCalculo.G(e.Nd)}·{MemoriaDeCalculo.G(le)}²/10·{MemoriaDeCalculo.G(ce)}",
                        $"{MemoriaDeCalculo.G(mdTotal)} kN·m");
            else
                memoria.Nota("Sem equilíbrio antes da ruptura: o pilar é instável.");
        }
        else
        {
            // These lines repeat the arithmetic of MomentoTotal so the memo can show intermediate
            // values; both must change together.
            var fcd = s.Concreto.Fcd;
            var nu = s.Ac * fcd > 1e-12 ? e.Nd / (s.Ac * fcd) : 0;
            var curvatura = Math.Min(0.005 / (h * (nu + 0.5)), 0.005 / h);
            var alfaBM1a = Math.Max(alfaB * e.M1dMaior, m1dMin);
            var m2 = e.Nd * le * le / 10 * curvatura;
            memoria
                .Passo("ν", "Nd/(Ac·fcd)",
                    $"{MemoriaDeCalculo.G(e.Nd)}/({MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(s.Ac))}·{MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(fcd))})",
                    MemoriaDeCalculo.G(nu))
                .Passo("1/r", "0,005/(h·(ν + 0,5)) ≤ 0,005/h",
                    $"0,005/({MemoriaDeCalculo.G(h)}·({MemoriaDeCalculo.G(nu)} + 0,5))",
                    $"{MemoriaDeCalculo.G(curvatura)} 1/m")
                .Passo("M2d", "Nd·Le²/10·(1/r)",
                    $"{MemoriaDeCalculo.G(e.Nd)}·{MemoriaDeCalculo.G(le)}²/10·{MemoriaDeCalculo.G(curvatura)}",
                    $"{MemoriaDeCalculo.G(m2)} kN·m")
                .Passo("Md,tot", "αb·M1d + M2d ≥ máx(M1d,A; M1d,mín)",
                    $"{MemoriaDeCalculo.G(alfaBM1a)} + {MemoriaDeCalculo.G(m2)}",
                    $"{MemoriaDeCalculo.G(mdTotal)} kN·m");
        }

        return memoria.Passo("MRd", "diagrama de interação integrado para Nd (σcd = 0,85·ηc·fcd)",
            $"Nd = {MemoriaDeCalculo.G(e.Nd)} kN; ηc = {MemoriaDeCalculo.N(s.Concreto.EtaC, 3)}; As = {MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(s.As))} cm²",
            $"{MemoriaDeCalculo.G(mrd)} kN·m")
            .Passos;
    }
    #endregion

    #region Dimensionamento iterativo da armadura

    /// <summary>
    /// Primeira armadura que atende a combinação: varre bitola a bitola e, em cada
    /// uma, a quantidade de barras (par, de 4 até o que cabe), limitada a 4% de Ac.
    /// </summary>
    public static (SecaoRetangular Secao, RebarSize Bitola, int N)? Armar(
        SecaoRetangular s, EsforcosDoPilar e,
        double comprimentoEfetivo,
        bool cargaTransversalNoVao = false,
        DadosDeFluencia? fluencia = null,
        DirecaoFraca? fraca = null)
    {
        var areaMaxima = 0.04 * s.Ac;
        foreach (var bitola in BitolasLongitudinais(s))
        {
            // Bars go in pairs on two opposite faces, so n is even and at most twice the count per
            // face.
            for (var n = 4; n <= 2 * MaximoDeBarrasPorFace(s, bitola); n += 2)
            {
                // n only grows inside a bitola, so once the 4% area cap is passed no larger n is
                // valid.
                if (bitola.Area * n > areaMaxima) break;
                var candidata = s.ComBarras(bitola, n);
                if (Verificar(candidata, e, comprimentoEfetivo, cargaTransversalNoVao,
                        "Pilar", fluencia, fraca).Passa)
                    return (candidata, bitola, n);
            }
        }

        return null;
    }

    /// <summary>
    /// Verificação da seção contra TODAS as combinações (Nd, MdA, MdB): devolve o
    /// resultado de maior aproveitamento.
    /// </summary>
    public static ResultadoDaVerificacao VerificarTodas(
        SecaoRetangular s, IReadOnlyList<EsforcosDoPilar> combinacoes,
        double comprimentoEfetivo,
        bool cargaTransversalNoVao = false,
        string nome = "Pilar",
        DadosDeFluencia? fluencia = null,
        DirecaoFraca? fraca = null)
    {
        ResultadoDaVerificacao? pior = null;
        foreach (var e in combinacoes)
        {
            /*
             * Combinações tracionadas (Nd < 0): o pilar é verificado à flexo-tração,
             * sem segunda ordem.
             */
            var r = e.Nd >= 0
                ? Verificar(s, e, comprimentoEfetivo, cargaTransversalNoVao, nome, fluencia, fraca)
                : VerificarTracionado(s, e, nome, fraca);
            if (pior is null || r.Aproveitamento > pior.Aproveitamento) pior = r;
        }

        // With an empty list, a zero-force combination is checked so that a result is still
        // returned.
        return pior ?? Verificar(s, new EsforcosDoPilar(0, 0, 0), comprimentoEfetivo, cargaTransversalNoVao, nome,
            fluencia, fraca);
    }

    /// <summary>
    /// Pilar TRACIONADO — o vento arranca o pórtico (Nd &lt; 0). Verifica a flexo-tração
    /// direta contra MRd e a armadura mínima adaptada à tração (17.3.5.3.1), e avisa do
    /// cálice e da fundação.
    /// </summary>
    private static ResultadoDaVerificacao VerificarTracionado(SecaoRetangular s, EsforcosDoPilar e, string nome,
        DirecaoFraca? fraca = null)
    {
        var r = new ResultadoDaVerificacao { Peca = nome, Perfil = s.ToString() };
        var mrd = DiagramaDeInteracao.MomentoResistente(s, e.Nd, true);
        r.Acrescentar("Flexo-tração", "NBR 6118:2023, 17.2.2 e 8.2.10.1",
            e.M1dMaior, mrd, "kN·m",
            $"Nd = {e.Nd:0.#} kN (tração — o vento arrancando o pórtico); sem 2ª ordem",
            () => new MemoriaDeCalculo()
                .Nota("Pilar tracionado (o vento arranca o pórtico): sem efeitos de segunda ordem.")
                .Passo("Md", "M1d", "", $"{MemoriaDeCalculo.G(e.M1dMaior)} kN·m")
                .Passo("MRd", "diagrama de interação integrado para Nd (tração)",
                    $"Nd = {MemoriaDeCalculo.G(e.Nd)} kN; As = {MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(s.As))} cm²",
                    $"{MemoriaDeCalculo.G(mrd)} kN·m")
                .Passos);

        // Armadura mínima do pilar tracionado: o maior entre 0,15·|Nd|/fyd e 0,4% de Ac (17.3.5.3.1).
        var area = Math.Max(0.15 * Math.Abs(e.Nd) / s.Aco.Fyd, 0.004 * s.Ac);
        r.Acrescentar("Armadura mínima", "NBR 6118:2014, 17.3.5.3.1", area, s.As, "m²",
            $"As,mín = {Unidades.ParaCm2(area):0.##} cm²; As = {Unidades.ParaCm2(s.As):0.##} cm²");
        if (fraca is { } dir && Math.Abs(e.MyBase) > 1e-9)
        {
            /*
             * Tração com momento de 1ª ordem na direção fraca: flexo-tração na seção
             * girada, e o aproveitamento oblíquo sai da soma ≤ 1 das duas flexões
             * (17.2.5, α = 1,2).
             */
            var mrdFraca = DiagramaDeInteracao.MomentoResistente(s.EixoFraco(), e.Nd, true);
            r.Acrescentar("Flexo-tração (eixo fraco)", "NBR 6118:2023, 17.2.2",
                Math.Abs(e.MyBase), mrdFraca, "kN·m",
                $"Nd = {e.Nd:0.#} kN (tração); My = {Math.Abs(e.MyBase):0.#} kN·m");
            r.Acrescentar("Flexão oblíqua", "NBR 6118:2014, 17.2.5",
                Math.Pow(e.M1dMaior / Math.Max(mrd, 1e-9), 1.2)
                + Math.Pow(Math.Abs(e.MyBase) / Math.Max(mrdFraca, 1e-9), 1.2),
                1, "—", "(Md,x/MRd,xx)^1,2 + (Md,y/MRd,yy)^1,2 com a tração (α = 1,2)");
        }

        r.Avisos.Add($"Há tração de {Math.Abs(e.Nd):0.#} kN no pilar: o cálice e a fundação têm de " +
                     "segurar o arrancamento — confira a ancoragem e o peso do bloco.");
        return r;
    }

    /// <summary>
    /// Armadura que atende TODAS as combinações (limitada a 4% de Ac). Se nem a maior
    /// área possível passa, não há solução; senão, para a primeira bitola cuja maior
    /// quantidade passa, busca a menor quantidade de barras que resolve.
    /// </summary>
    public static (SecaoRetangular Secao, RebarSize Bitola, int N)? ArmarParaTodas(
        SecaoRetangular s, IReadOnlyList<EsforcosDoPilar> combinacoes,
        double comprimentoEfetivo,
        bool cargaTransversalNoVao = false,
        DadosDeFluencia? fluencia = null,
        DirecaoFraca? fraca = null)
    {
        var areaMaxima = 0.04 * s.Ac;
        // Combinations equal to six decimals are checked once. Sorting by the largest first-order
        // moment, then by |Nd|, puts the likeliest failures first so PassaEmTodas stops early.
        var ordenadas = combinacoes
            .DistinctBy(e => (Math.Round(e.Nd, 6), Math.Round(e.MdTopo, 6), Math.Round(e.MdBase, 6), Math.Round(e.MyBase, 6)))
            .OrderByDescending(e => e.M1dMaior)
            .ThenByDescending(e => Math.Abs(e.Nd))
            .ToList();
        bool Passa(RebarSize bitola, int n) =>
            PassaEmTodas(s.ComBarras(bitola, n), ordenadas, comprimentoEfetivo,
                cargaTransversalNoVao, fluencia, fraca);

        /*
         * Para cada bitola aceitável, as quantidades possíveis (par, de 4 até o que cabe na
         * face, sem passar de 4% de Ac); guarda-se também a maior área entre todas. Se ela
         * não passa, nenhuma passa. Em cada bitola, a área só sobe com n, e a menor
         * quantidade que resolve sai por busca binária.
         */
        var faixas = new List<(RebarSize Bitola, List<int> Ns)>();
        var melhorArea = 0.0;
        var melhor = default((RebarSize, int));
        foreach (var bitola in BitolasLongitudinais(s))
        {
            var ns = new List<int>();
            for (var n = 4; n <= 2 * MaximoDeBarrasPorFace(s, bitola); n += 2)
            {
                if (bitola.Area * n > areaMaxima) break;
                ns.Add(n);
                if (bitola.Area * n > melhorArea)
                {
                    melhorArea = bitola.Area * n;
                    melhor = (bitola, n);
                }
            }
            if (ns.Count > 0) faixas.Add((bitola, ns));
        }
        // melhor holds the largest steel area over every bitola; if even that layout fails some
        // combination, no smaller area is tried and the method returns null. With no bitola
        // fitting, melhor stays default and must not be used, hence the Count check first.
        if (faixas.Count == 0 || !Passa(melhor.Item1, melhor.Item2)) return null;

        // Bitolas are taken in the order BitolasLongitudinais yields them, and the first one whose
        // largest layout passes wins, even if a later bitola would need less area.
        foreach (var (bitola, ns) in faixas)
        {
            // Each bitola's ns list is ascending by area, so if the largest n in it fails, no
            // smaller n of the same bitola can pass; skipping it avoids the binary search
            // entirely.
            if (!Passa(bitola, ns[^1])) continue; // área só sobe com n: essa bitola não resolve
            // Loop invariant: ns[j] always passes and every index below i fails, so the search
            // converges on the smallest passing n with about log2(ns.Count) calls to PassaEmTodas.
            int i = 0, j = ns.Count - 1;          // passa em ns[j] — binária da menor que resolve
            while (i < j)
            {
                var m = (i + j) / 2;
                if (Passa(bitola, ns[m])) j = m; else i = m + 1;
            }
            return (s.ComBarras(bitola, ns[i]), bitola, ns[i]);
        }
        return null;
    }

    /// <summary>A seção passa em todas as combinações, com comprimento efetivo, carga no vão e fluência fixados.</summary>
    private static bool PassaEmTodas(SecaoRetangular s, IReadOnlyList<EsforcosDoPilar> combinacoes,
        double comprimentoEfetivo, bool cargaTransversalNoVao, DadosDeFluencia? fluencia,
        DirecaoFraca? fraca)
    {
        foreach (var e in combinacoes)
        {
            var passa = e.Nd >= 0
                ? Verificar(s, e, comprimentoEfetivo, cargaTransversalNoVao, "Pilar", fluencia, fraca).Passa
                : VerificarTracionado(s, e, "Pilar", fraca).Passa; // pilar tracionado: flexo-tração contra MRd
            if (!passa) return false;
        }

        return true;
    }

    /// <summary>Bitolas longitudinais aceitáveis: φ ≥ 10 mm e φ ≤ menor lado/8.</summary>
    public static IEnumerable<RebarSize> BitolasLongitudinais(SecaoRetangular s) =>
        RebarSize.Comerciais.Where(b => b.DiametroMm >= 10 - 1e-9 &&
                                        b.Diametro <= Math.Min(s.B, s.H) / 8 + 1e-9);

    /// <summary>Espaçamento livre mínimo entre barras: máx(2 cm; φₗ; 1,2·dmáx), dmáx = diâmetro máximo do agregado.</summary>
    public static double EspacamentoLivreMinimo(RebarSize bitola) =>
        Math.Max(0.020, Math.Max(bitola.Diametro, 1.2 * DiametroMaximoDoAgregado));

    /// <summary>Número máximo de barras por face que cabem na seção (estribo dela incluso).</summary>
    public static int MaximoDeBarrasPorFace(SecaoRetangular s, RebarSize bitola)
    {
        var util = s.B - 2 * (s.Cobrimento + s.DiametroDoEstribo);
        var livre = EspacamentoLivreMinimo(bitola);
        // Bars fit when n·φ + (n−1)·gap ≤ util, so n = floor((util + gap)/(φ + gap)). Example:
        // util = 0.30, φ = 0.016, gap = 0.0228 gives floor(0.3228/0.0388) = 8.
        return Math.Max(0, (int)Math.Floor((util + livre) / (bitola.Diametro + livre) + 1e-9));
    }

    /// <summary>
    /// Estribo e espaçamento: φₜ ≥ máx(5 mm; φₗ/4); s ≤ mín(20 cm;
    /// menor dimensão; 24φ se CA-25 / 12φ se CA-50 e CA-60).
    /// </summary>
    public static (double diametroDoEstribo, double espacamento, string Memoria) Estribos(
        SecaoRetangular s, RebarSize longitudinal)
    {
        var minimo = Math.Max(0.005, longitudinal.Diametro / 4);
        // First picks the first commercial diameter at or above the minimum and throws if none
        // qualifies; this assumes Comerciais is in ascending order.
        var estribo = RebarSize.Comerciais.Select(b => b.Diametro).First(d => d >= minimo - 1e-9);
        // Fyk up to about 250 MPa is treated as CA-25, giving 24φ; any steel above that limit
        // gives 12φ.
        var fatorAco = s.Aco.Fyk <= 250_001 ? 24 : 12;
        var espacamento = Math.Min(Math.Min(0.20, Math.Min(s.B, s.H)),
            fatorAco * longitudinal.Diametro);
        // The spacing is rounded down to whole centimetres, so it never exceeds the computed
        // limit. Example: 0.192 m becomes 0.19 m.
        espacamento = Math.Floor(espacamento * 100 + 1e-9) / 100; // centímetro
        return (estribo, espacamento,
            $"φt ≥ máx(5 mm; φ/4) = {estribo * 1000:0.#} mm; " +
            $"s ≤ mín(20 cm; menor lado; {fatorAco}φ) = {espacamento * 100:0.#} cm");
    }
    #endregion
}
