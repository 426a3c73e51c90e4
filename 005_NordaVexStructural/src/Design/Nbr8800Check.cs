/*
 * Checks one steel bar against the ABNT NBR 8800:2008 limit states and collects every result in a
 * single ResultadoDaVerificacao. Each entry records the design effort, the design resistance and a
 * deferred calculation memory. Verificar is the only public method: it runs the tension,
 * compression, strong-axis bending, weak-axis bending and shear checks only for efforts whose
 * magnitude exceeds 1e-9, and then the combined-effort check. That last check reads the earlier
 * entries back from the result by their exact names, so it must run after them. FatorQ, FlexaoX,
 * ChapasEspacadoras and LocaisDoTubo can also add warnings to r.Avisos.
 */
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design;

/// <summary>
/// Dimensionamento segundo a <b>ABNT NBR 8800:2008</b> em LRFD (método dos estados
/// limites): tração, esbeltez L/r, compressão centrada (flambagem), flexão em torno do
/// eixo de maior in&#233;rcia (escoamento, flambagem local e flambagem lateral), flexão em
/// torno do eixo de menor in&#233;rcia, cortante e intera&#231;&#245;es.
/// </summary>
public static class Nbr8800Check
{
    /// <summary>
    /// Aplica todas as verificações ao esforço com que a barra sai do cálculo.
    /// </summary>
    public static ResultadoDaVerificacao Verificar(
        Barra barra, EsforcosDeCalculo esforcos, string nomeDaPeca = "")
    {
        SteelProfile p = barra.Perfil;
        // The piece label falls back to barra.ToString() when nomeDaPeca is null, empty or
        // whitespace.
        var r = new ResultadoDaVerificacao
        {
            Peca = string.IsNullOrWhiteSpace(nomeDaPeca) ? barra.ToString() : nomeDaPeca,
            Perfil = p.Nome,
        };

        // An effort not above 1e-9 counts as absent and adds no entry at all. NtSd and NcSd are
        // tested as positive values, so a bar carrying only compression gets no Tração line.
        if (esforcos.NtSd > 1e-9) Tracao(r, p, esforcos.NtSd);
        if (esforcos.NcSd > 1e-9) Compressao(r, barra, esforcos.NcSd);
        // Moments and shear enter as absolute values, so the sign of MxSd, MySd or VSd never
        // changes the resistance found. CbSemTeto is passed to FlexaoX as the Cb used for
        // lateral-torsional buckling.
        if (Math.Abs(esforcos.MxSd) > 1e-9)
            FlexaoX(r, barra, Math.Abs(esforcos.MxSd), esforcos.CbSemTeto);
        if (Math.Abs(esforcos.MySd) > 1e-9)
            FlexaoY(r, p, Math.Abs(esforcos.MySd));
        if (Math.Abs(esforcos.VSd) > 1e-9) Cortante(r, p, Math.Abs(esforcos.VSd));
        // This runs unconditionally and last, because it looks up Compressão, Tração and both
        // bending entries in r by name. It returns at once when both moments are negligible.
        FlexaoComposta(r, esforcos);
        return r;
    }

    // --- 5.2 - Tração ---------------------------------------------------

    /// <summary>Nt,Rd = menor entre escoamento (5.2.3.1) e ruptura (5.2.3.2).</summary>
    private static void Tracao(ResultadoDaVerificacao r, SteelProfile p, double ntSd)
    {
        // This is the gross-area yield limit. The design resistance is the smaller of this and the
        // rupture value: for example, escoamento = 500 kN with ruptura = 480 kN gives ntRd = 480
        // kN and raises the rupture warning.
        double escoamento = p.P.A * p.Aco.Fy / SteelGrade.GamaA1;
        // Ct·An/Ag = 0,90·0,85
        double ruptura = 0.765 * p.P.A * p.Aco.Fu / SteelGrade.GamaA2;

        double ntRd = Math.Min(escoamento, ruptura);
        // The summary text and the memory both print the assumed Ct = 0.90 and An = 0.85·Ag, whose
        // product is the single 0.765 factor used in ruptura. The memory is handed over as a
        // delegate.
        r.Acrescentar(
            "Tração", "NBR 8800:2008, 5.2", ntSd, ntRd, "kN",
            $"escoamento = {escoamento:0.#} kN; ruptura (Ct = {0.9:0.00}, " +
            $"An = {0.85:0.00}·Ag) = {ruptura:0.#} kN",
            () => new MemoriaDeCalculo()
                .Passo(
                    "Nt,Rd (escoamento)", "Ag·fy/γa1",
                    $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(p.P.A))}·{MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(p.Aco.Fy))}/{MemoriaDeCalculo.N(1.1, 2)}",
                    MemoriaDeCalculo.G(escoamento) + " kN")
                .Passo(
                    "Nt,Rd (ruptura)", "Ct·An·fu/γa2",
                    $"{MemoriaDeCalculo.N(0.9, 2)}·{MemoriaDeCalculo.N(0.85, 2)}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(p.P.A))}·{MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(p.Aco.Fu))}/{MemoriaDeCalculo.N(1.35, 2)}",
                    MemoriaDeCalculo.G(ruptura) + " kN")
                .Nota($"An = {MemoriaDeCalculo.N(0.85, 2)}·Ag e Ct = {MemoriaDeCalculo.N(0.9, 2)}: hipótese de anteprojeto, sem o detalhe da ligação.")
                .Passo(
                    "Nt,Rd", "o menor dos dois", "",
                    MemoriaDeCalculo.G(ntRd) + " kN")
                .Passos);

        // The comparison is strictly smaller, so when the two limits tie no warning is issued.
        if (ruptura < escoamento)
            r.Avisos.Add("A tração é governada pela ruptura da seção líquida, estimada " +
                         "com Ct = 0,90 e An = 0,85·Ag. Confira com o detalhe real da ligação.");
    }

    // --- 5.3.4.1 - Esbeltez ---------------------------------------------

    /// <summary>
    /// Cantoneira de diagonal de treliça, ligada por uma aba. A esbeltez efetiva sai da
    /// geom&#233;trica: <b>geom&#233;trica &#8804; 80 &#8658; efetiva = 72 + 0,75·geom&#233;trica;
    /// maior &#8658; efetiva = 32 + 1,25·geom&#233;trica</b>, com limite de 200.
    /// </summary>
    internal static bool CantoneiraDeTrelica(Barra barra) =>
        barra.Perfil.Tipo == TiposDePerfil.Cantoneira &&
        barra.Papel is PapelDaBarra.Diagonal;

    /// <summary>
    /// This takes the smaller of Rx and Ry and the longer of Lex and Ley, which gives the largest
    /// possible L/r whatever the axis; a zero radius makes the ratio infinite. Both branches meet
    /// at L/r = 80 (72 + 60 = 132 and 32 + 100 = 132). For example, L/r = 60 gives 117 and L/r =
    /// 100 gives 157.
    /// </summary>
    internal static (double Efetiva, double Geometrica) EsbeltezDeCantoneiraLigadaPorUmaAba(Barra barra)
    {
        SectionProperties s = barra.Perfil.P;
        double rMenor = Math.Min(s.Rx, s.Ry);
        double lComp = Math.Max(barra.Lex, barra.Ley);
        double geom = rMenor > 1e-12 ? lComp / rMenor : double.PositiveInfinity;
        double efetiva = geom <= 80 ? 72 + 0.75 * geom : 32 + 1.25 * geom;
        return (efetiva, geom);
    }

    // --- 5.3.2 - Compressão ---------------------------------------------

    private static void Compressao(ResultadoDaVerificacao r, Barra barra, double ncSd)
    {
        SteelProfile p = barra.Perfil;
        SectionProperties s = p.P;
        // E is in kN/m², consistent with forces in kN and lengths in m.
        double e = SteelGrade.E;

        // Cantoneira de treliça ligada por uma aba: esbeltez geométrica -> efetiva
        if (CantoneiraDeTrelica(barra))
        {
            // For a truss diagonal angle, the effective slenderness replaces the usual λx and λy
            // check. The method returns after this branch, so such a bar gets neither the ordinary
            // slenderness entry nor the spacer-plate warning.
            var (efetiva, geometrica) = EsbeltezDeCantoneiraLigadaPorUmaAba(barra);
            // Math.Max(efetiva, 0) keeps the reported slenderness non-negative, and it is compared
            // against the same limit of 200 as the ordinary case.
            r.Acrescentar("Esbeltez", "NBR 8800:2008, E.1.4 (cantoneira ligada por uma aba)",
                Math.Max(efetiva, 0), 200, "—",
                $"L/r = {geometrica:0.#}; esbeltez efetiva = {efetiva:0.#}");

            // Ne = π²·E·A/λ²
            double neCant = Math.PI * Math.PI * e * s.A / (efetiva * efetiva);
            // Ne here comes straight from the effective slenderness, so no torsional or
            // flexural-torsional mode is evaluated for these angles. The two memory steps are
            // rebuilt inside a lambda.
            ResistenciaDeCompressao(r, p, s, ncSd, neCant, "flexão (esbeltez efetiva)", () =>
                new[]
                {
                    new PassoDeCalculo(
                        "λ (cantoneira ligada por uma aba)",
                        geometrica <= 80 ? "72 + 0,75·L/r" : "32 + 1,25·L/r",
                        geometrica <= 80
                            ? "72 + 0,75·" + MemoriaDeCalculo.G(geometrica)
                            : "32 + 1,25·" + MemoriaDeCalculo.G(geometrica),
                        MemoriaDeCalculo.G(efetiva)),
                    new PassoDeCalculo(
                        "Ne", "π²·E·A/λ²",
                        $"π²·{MemoriaDeCalculo.E}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(s.A))}/{MemoriaDeCalculo.G(efetiva)}²",
                        MemoriaDeCalculo.G(neCant) + " kN"),
                });
            return;
        }

        // Each slenderness becomes infinity when its radius of gyration is not above 1e-12. A
        // section with missing properties therefore shows an infinite λ and exceeds the 200 limit
        // instead of dividing by zero.
        double rx = s.Rx > 1e-12 ? barra.Lex / s.Rx : double.PositiveInfinity;
        double ry = s.Ry > 1e-12 ? barra.Ley / s.Ry : double.PositiveInfinity;
        // rMin pairs the longer buckling length with the minimum radius. This combination enters
        // fleMax only for the Cantoneira family.
        double rMin = s.RMin > 1e-12 ? Math.Max(barra.Lex, barra.Ley) / s.RMin : double.PositiveInfinity;

        // Cantoneira singela: o eixo de menor inércia é o eixo principal
        double fleMax = p.Familia == FamiliaDePerfil.Cantoneira
            ? Math.Max(Math.Max(rx, ry), rMin)
            : Math.Max(rx, ry);

        // The λmín part of the detail text is appended only for single angles, matching the way
        // fleMax is chosen.
        r.Acrescentar(
            "Esbeltez", "NBR 8800:2008, 5.3.4.1", fleMax, 200, "—",
            $"λx = {rx:0.#}, λy = {ry:0.#}" +
            (p.Familia == FamiliaDePerfil.Cantoneira
                ? $", λmín (eixo principal) = {rMin:0.#}" : ""));

        // These are the Euler loads for each axis. A zero length with a positive inertia gives an
        // infinite value, which never wins the minimum in ForcaDeFlambagem.
        double nex = Math.PI * Math.PI * e * s.Ix / (barra.Lex * barra.Lex);
        double ney = Math.PI * Math.PI * e * s.Iy / (barra.Ley * barra.Ley);
        double lz = barra.Ley;        // torção/empenamento: travamento lateral de y
        // Nez = (π²·E·Cw/Lz² + G·J)/r0². When r0 is not above 1e-12, Nez is set to infinity, so
        // torsion cannot govern and MemoriaDaFlambagemGlobal leaves out its step.
        double nez = s.R0 > 1e-12
            ? (Math.PI * Math.PI * e * s.Cw / (lz * lz) + SteelGrade.G * s.J) / (s.R0 * s.R0)
            : double.PositiveInfinity;

        // This returns both the governing Ne and a mode label. MemoriaDaFlambagemGlobal later
        // compares that label as a string, so both methods depend on the literal "flexo-torção".
        var (ne, modo) = ForcaDeFlambagem(s, nex, ney, nez);

        // The global-buckling steps are enumerated inside the memory delegate of
        // ResistenciaDeCompressao, not while the check itself runs.
        ResistenciaDeCompressao(r, p, s, ncSd, ne, modo, () =>
            MemoriaDaFlambagemGlobal(s, barra.Lex, barra.Ley, lz, nex, ney, nez, ne, modo));

        // Dupla cantoneira: chapas espaçadoras a no máximo metade da esbeltez do
        // conjunto multiplicada pelo raio de giração da cantoneira.
        if (p.Familia == FamiliaDePerfil.Composto && p.Composto != null)
            ChapasEspacadoras(r, barra, fleMax);
    }

    /// <summary>
    /// Flambagem elástica global. Seção duplamente simétrica (x0 = y0 = 0):
    /// <c>Ne</c> é o menor entre os eixos de inércia e o torcional. Nas demais, a flexão
    /// no eixo dominante (o do maior centro de torção) acopla-se à torção: a carga de
    /// flexo-torção <c>Nflexo</c> é a menor raiz de (Ne − Ne,d)(Ne − Nez) − Ne²·(x0/r0)² = 0,
    /// e governa o menor entre ela e o Ne do outro eixo.
    /// </summary>
    internal static (double Ne, string Modo) ForcaDeFlambagem(
        SectionProperties s, double nex, double ney, double nez)
    {
        // When both shear-centre offsets are under 1e-9, the section is treated as doubly
        // symmetric. Flexure and torsion are then uncoupled, and the plain minimum of the three
        // loads governs.
        if (Math.Abs(s.X0) < 1e-9 && Math.Abs(s.Y0) < 1e-9)
        {
            double ne = Math.Min(Math.Min(nex, ney), nez);
            // Ties are labelled in the order x, y, torsion, because equality with nex is tested
            // first.
            string modo = ne == nex ? "flexão em x"
                        : ne == ney ? "flexão em y"
                        : "torção";
            return (ne, modo);
        }

        // The axis with the larger shear-centre offset is the one that couples with torsion. When
        // |X0| equals |Y0|, the y axis is chosen.
        bool dominaX = Math.Abs(s.X0) > Math.Abs(s.Y0);
        double nDominado = dominaX ? nex : ney;
        double nNaoDominado = dominaX ? ney : nex;
        double x0 = dominaX ? s.X0 : s.Y0;
        double r0 = s.R0;

        // f = 1 − (x0/r0)² is the leading coefficient of f·N² − (Nd + Nez)·N + Nd·Nez = 0.
        // Clamping it at 1e-6 avoids dividing by zero or by a negative value when r0 is zero or
        // not larger than |x0|.
        double f = 1 - (x0 * x0) / (r0 * r0);
        if (f < 1e-6) f = 1e-6;
        double soma = nDominado + nez;
        double disc = soma * soma - 4 * f * nDominado * nez;
        // The smaller root is taken. For example, Nd = 100 kN, Nez = 100 kN and f = 0.5 give soma
        // = 200, disc = 40000 − 20000 = 20000 and nFlexo = (200 − 141.4)/1 ≈ 58.6 kN, below both
        // uncoupled loads. A non-positive discriminant falls back to the smaller of Nd and Nez.
        double nFlexo = disc > 0 ? (soma - Math.Sqrt(disc)) / (2 * f) : Math.Min(nDominado, nez);

        // The uncoupled load of the other axis wins a tie, so "flexo-torção" is reported only when
        // the coupled load is strictly lower.
        return nNaoDominado <= nFlexo
            ? (nNaoDominado, dominaX ? "flexão em y" : "flexão em x")
            : (nFlexo, "flexo-torção");
    }

    /// <summary>Passos da flambagem global: Ne de cada eixo, do torcional e o governante.</summary>
    internal static IEnumerable<PassoDeCalculo> MemoriaDaFlambagemGlobal(
        SectionProperties s, double lex, double ley, double lz,
        double nex, double ney, double nez, double ne, string modo)
    {
        // The method yields its steps lazily, so they are produced each time a caller enumerates
        // it. The loads are only formatted here; they are passed in already computed.
        yield return new PassoDeCalculo(
            "Ne,x", "π²·E·Ix/(Kx·Lx)²",
            $"π²·{MemoriaDeCalculo.E}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm4(s.Ix))}/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(lex))}²",
            MemoriaDeCalculo.G(nex) + " kN");
        yield return new PassoDeCalculo(
            "Ne,y", "π²·E·Iy/(Ky·Ly)²",
            $"π²·{MemoriaDeCalculo.E}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm4(s.Iy))}/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(ley))}²",
            MemoriaDeCalculo.G(ney) + " kN");
        // An infinite Nez, which is set when r0 is missing, is left out of the memory.
        if (double.IsFinite(nez))
            yield return new PassoDeCalculo(
                "Ne,z", "[π²·E·Cw/(Kz·Lz)² + G·J]/r₀²",
                $"[π²·{MemoriaDeCalculo.E}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm6(s.Cw))}/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(lz))}² + {MemoriaDeCalculo.Gc}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm4(s.J))}]/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(s.R0))}²",
                MemoriaDeCalculo.G(nez) + " kN");
        // The flexural-torsional step appears only when modo holds the exact literal returned by
        // ForcaDeFlambagem. The axis choice repeats that method's comparison, so the label names
        // the axis whose load was actually coupled.
        if (modo == "flexo-torção")
        {
            bool dominaX = Math.Abs(s.X0) > Math.Abs(s.Y0);
            string eixo = dominaX ? "x" : "y";
            double x0 = dominaX ? s.X0 : s.Y0;
            yield return new PassoDeCalculo(
                $"Ne,{eixo}z", $"(Ne,{eixo} + Ne,z)/(2·[1 − ({eixo}₀/r₀)²])·{{1 − √(1 − 4·Ne,{eixo}·Ne,z·[1 − ({eixo}₀/r₀)²]/(Ne,{eixo} + Ne,z)²)}}",
                $"{eixo}₀ = {MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(x0))} cm; r₀ = {MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(s.R0))} cm",
                MemoriaDeCalculo.G(ne) + " kN");
        }
        yield return new PassoDeCalculo(
            "Ne", "o menor — governa a " + modo, "",
            MemoriaDeCalculo.G(ne) + " kN");
    }

    /// <summary>Q·A·fy/γa1 por λ₀ = √(Q·A·fy/Ne); χ = 0,658^(λ₀²) (λ₀≤1,5) ou 0,877/λ₀².</summary>
    private static void ResistenciaDeCompressao(
        ResultadoDaVerificacao r, SteelProfile p, SectionProperties s,
        double ncSd, double ne, string modo, Func<IEnumerable<PassoDeCalculo>> passosDoNe)
    {
        // FatorQ can add a warning to r, for a circular tube beyond its D/t limit, so this call
        // can also change the result's warnings.
        double q = FatorQ(p, r);
        double area = q * s.A;
        double escoamento = area * p.Aco.Fy;
        // When Ne is not above 1e-12, λ0 becomes infinite. That sends χ to its second branch,
        // which evaluates to zero.
        double lambda0 = ne > 1e-12 ? Math.Sqrt(escoamento / ne) : double.PositiveInfinity;

        // χ = 0,658^(λ₀²) até λ₀ = 1,5; acima, 0,877/λ₀².
        double chi = lambda0 <= 1.5
            ? Math.Pow(0.658, lambda0 * lambda0)
            : 0.877 / (lambda0 * lambda0);

        // For example, λ0 = 1 gives χ = 0.658 and λ0 = 2 gives 0.877/4 ≈ 0.219. Both curves give
        // about 0.390 at λ0 = 1.5, so switching between them causes no jump.
        double ncRd = chi * q * s.A * p.Aco.Fy / SteelGrade.GamaA1;

        r.Acrescentar(
            "Compressão", "NBR 8800:2008, 5.3.2", ncSd, ncRd, "kN",
            $"Ne = {ne:0.#} kN ({modo}); λ₀ = {lambda0:0.###}; χ = {chi:0.###}; Q = {q:0.###}",
            () =>
            {
                // The caller's Ne steps come first, followed by Q, λ0, χ and Nc,Rd, so the memory
                // reads in calculation order.
                var m = new MemoriaDeCalculo();
                foreach (PassoDeCalculo passo in passosDoNe())
                    m.Passo(passo.Grandeza, passo.Formula, passo.Numeros, passo.Resultado);
                return m
                    .Passo("Q", "Qs·Qa (flambagem local, Anexo F)", "", MemoriaDeCalculo.G(q))
                    .Passo("λ₀", "√(Q·A·fy/Ne)",
                        $"√({MemoriaDeCalculo.G(q)}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(s.A))}·{MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(p.Aco.Fy))}/{MemoriaDeCalculo.G(ne)})",
                        MemoriaDeCalculo.G(lambda0))
                    .Passo("χ", lambda0 <= 1.5 ? "0,658^(λ₀²)" : "0,877/λ₀²",
                        lambda0 <= 1.5 ? "0,658^(" + MemoriaDeCalculo.G(lambda0) + "²)" : "0,877/" + MemoriaDeCalculo.G(lambda0) + "²",
                        MemoriaDeCalculo.G(chi))
                    .Passo("Nc,Rd", "χ·Q·A·fy/γa1",
                        $"{MemoriaDeCalculo.G(chi)}·{MemoriaDeCalculo.G(q)}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(s.A))}·{MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(p.Aco.Fy))}/{MemoriaDeCalculo.N(1.1, 2)}",
                        MemoriaDeCalculo.G(ncRd) + " kN")
                    .Passos;
            });
    }

    /// <summary>
    /// Dupla cantoneira: as chapas espaçadoras ficam a intervalos não maiores que
    /// <c>a = ½·λ·r</c>, com <c>λ</c> a esbeltez do conjunto (o maior entre λx e λy, com
    /// que a barra já foi verificada) e <c>r</c> o raio de giração mínimo de uma das
    /// cantoneiras componentes. O aviso traz o intervalo e o número de chapas por barra.
    /// </summary>
    internal static void ChapasEspacadoras(
        ResultadoDaVerificacao r, Barra barra, double lambdaDoConjunto)
    {
        // This returns without a warning for any composite that is not a double angle.
        CompositeShape? conc = barra.Perfil.Composto;
        if (conc == null || conc.Tipo != TipoDeComposto.DuplaCantoneira) return;

        double rCantoneira = conc.RaioMinimoDaPeca;   // a cantoneira componente
        // For example, λ = 120 and a component radius of 0.01 m give an interval of 0.6 m, printed
        // as 60 cm.
        double intervaloMaximo = 0.5 * lambdaDoConjunto * rCantoneira;   // [m]
        // rCantoneira ≈ 0: dupla cantoneira sem propriedades — sem aviso a dar.
        if (intervaloMaximo < 1e-6) return;

        double comprimento = barra.Comprimento;
        // The bar is split into ceil(L/a) segments, with plates between them. L = 3 m with a = 0.6
        // m gives 5 − 1 = 4 plates, and L = 3.1 m gives 6 − 1 = 5. Subtracting 1e-9 keeps an exact
        // multiple from adding an extra segment; a bar no longer than a needs none.
        int n = comprimento > intervaloMaximo
            ? (int)Math.Ceiling(comprimento / intervaloMaximo - 1e-9) - 1
            : 0;

        r.Avisos.Add(
            $"Dupla cantoneira: chapas espaçadoras a no máximo {intervaloMaximo * 100:0} cm " +
            $"(metade da esbeltez do conjunto × r da cantoneira) — {n} por barra " +
            $"de {comprimento:0.##} m.");
    }

    // --- Fator Q (flambagem local, Anexo F) -----------------------------

    /// <summary>
    /// Fator de redução Q da flambagem local (NBR 8800:2008, Anexo F).
    /// </summary>
    internal static double FatorQ(SteelProfile p, ResultadoDaVerificacao r)
    {
        double fy = p.Aco.Fy;
        double e = SteelGrade.E;
        // root = √(E/fy) is the factor that scales every width-to-thickness limit below.
        double root = Math.Sqrt(e / fy);

        // A single angle uses its own shape, and a composite falls back to its component angle.
        // When neither exists, the angle and composite cases break out and Q = 1.
        AngleShape? ang = p.Angulo ?? p.Composto?.Cantoneira;

        switch (p.Familia)
        {
            // Perfil I: Qs da mesa e Qa da alma
            case FamiliaDePerfil.PerfilI when p.I != null:
                ISectionShape p_en = p.I;
                {
                    // Flange slenderness uses half the flange width, bf/(2·tf).
                    double lambdaMesa = p_en.Bf / 2.0 / p_en.Tf;
                    double qs;
                    if (p_en.Soldado)
                    {
                        // kc = 4/√(h/tw) is clamped to [0.35, 0.76]. For example, h/tw = 50 gives
                        // 4/7.07 ≈ 0.566, while h/tw = 16 would give 1.0 and is cut to 0.76.
                        double kc = Math.Clamp(4.0 / Math.Sqrt(p_en.H / p_en.Tw), 0.35, 0.76);
                        double r2 = Math.Sqrt(e * kc / fy);
                        // The welded and rolled branches differ only in their limits and
                        // coefficients. Math.Min(1.0, qs) at the return caps any value slightly
                        // above one that a linear branch gives near its first limit.
                        qs = lambdaMesa <= 0.64 * r2 ? 1.0
                           : lambdaMesa <= 1.17 * r2 ? 1.415 - 0.65 * lambdaMesa / r2
                           : 0.90 * e * kc / (fy * lambdaMesa * lambdaMesa);
                    }
                    else
                    {
                        qs = lambdaMesa <= 0.56 * root ? 1.0
                           : lambdaMesa <= 1.03 * root ? 1.415 - 0.74 * lambdaMesa / root
                           : 0.69 / (lambdaMesa * lambdaMesa) * e / fy;
                    }

                    double lambdaAlma = p_en.H / p_en.Tw;
                    double lim = 1.49 * root;
                    double qa = 1.0;
                    // Above 1.49·√(E/fy), the web is replaced by an effective height hef, capped
                    // at H. The removed strip (H − hef)·tw lowers the area, and Qa = Aef/A is
                    // floored at 0.1.
                    if (lambdaAlma > lim)
                    {
                        double hef = 1.92 * p_en.Tw * root * (1.0 - 0.34 / lambdaAlma * root);
                        hef = Math.Min(hef, p_en.H);
                        double ae = p.P.A - (p_en.H - hef) * p_en.Tw;
                        qa = Math.Max(0.1, ae / p.P.A);
                    }

                    // Q is Qs·Qa, with Qs capped at 1.
                    return Math.Min(1.0, qs) * qa;
                }

            // Cantoneira simples ou dupla: Qs da aba mais larga
            case FamiliaDePerfil.Cantoneira:
            // Both families use the wider leg. Up to 0.45·√(E/fy) the angle is fully effective;
            // beyond that, the result is clamped to [0.1, 1].
            case FamiliaDePerfil.Composto:
                AngleShape? angQ = ang;
                if (angQ != null)
                {
                    double lambdaQ = Math.Max(angQ.A1, angQ.A2) / angQ.T;
                    double lim = 0.45 * root;
                    if (lambdaQ <= lim) return 1.0;
                    return Math.Clamp(
                        lambdaQ <= 0.91 * root
                            ? 1.34 - 0.76 * lambdaQ / root
                            : 0.53 / (lambdaQ * lambdaQ) * e / fy,
                        0.1, 1.0);
                }
                // This is reached when no angle shape exists, and control goes to the final return
                // of 1.
                break;

            case FamiliaDePerfil.Tubular when p.Tubo != null:
                TubularShape t = p.Tubo;
                if (t.Circular)
                {
                    double lambdaC = t.D / t.T;
                    // At D/t = 0.11·E/fy, the formula below would give 0.038/0.11 + 2/3 ≈ 1.01, so
                    // returning 1 here avoids a jump. At 0.45·E/fy the formula gives about 0.751.
                    double limInferior = 0.11 * e / fy;        // até aqui: Q = 1,0
                    if (lambdaC <= limInferior) return 1.0;
                    // Beyond 0.45·E/fy the method adds a warning and returns the fixed value 0.5
                    // instead of using the formula.
                    if (lambdaC > 0.45 * e / fy)               // acima: fora do que se verifica
                    {
                        r.Avisos.Add($"O tubo tem D/t = {lambdaC:0.#}, acima do limite de 0,45·E/fy " +
                                     "da NBR 16239:2013. Fora do que esta verificação cobre.");
                        return 0.5;
                    }
                    return Math.Clamp(0.038 * e / (fy * lambdaC) + 2.0 / 3.0, 0.1, 1.0);
                }
                else
                {
                    // Tubo quadrado/retangular: largura efetiva da parede mais larga
                    double dDim = Math.Max(t.B, t.D);
                    // The slenderness is the flat width of the larger wall, the outer dimension
                    // minus two thicknesses, divided by the thickness.
                    double lambdaR = (dDim - 2 * t.T) / t.T;
                    double limInf = 1.4 * root;
                    if (lambdaR <= limInf) return 1.0;
                    // The effective width is capped at the flat width. Q is its ratio to the flat
                    // width, clamped to [0.1, 1].
                    double be = Math.Min(1.92 * t.T * root * (1 - 0.38 / lambdaR * root), dDim - 2 * t.T);
                    return Math.Clamp(be / (dDim - 2 * t.T), 0.1, 1.0);
                }
        }
        // This is the default for families with no shape to check, including a Tubular profile
        // whose Tubo is null.
        return 1.0;
    }

    // --- 5.4.2 - Flexão em torno do eixo de maior inércia ---------------

    private static void FlexaoX(ResultadoDaVerificacao r, Barra barra, double mxSd, double cb)
    {
        SteelProfile p = barra.Perfil;
        SectionProperties s = p.P;
        double fy = p.Aco.Fy;
        double e = SteelGrade.E;
        double root = Math.Sqrt(e / fy);

        // When Zx is not above 1e-12, the plastic modulus is taken as 1.12·Wx.
        double zx = s.Zx > 1e-12 ? s.Zx : s.Wx * 1.12;
        // For example, Zx = 1.2·Wx keeps Zx·fy, while Zx = 1.6·Wx is cut down to 1.5·Wx·fy.
        double mpl = Math.Min(zx * fy, 1.5 * s.Wx * fy);    // Mpl = Zx·fy ≤ 1,5·Wx·fy
        double mrd = mpl / SteelGrade.GamaA1;

        // listaMrk collects each limit state's characteristic moment, pecasMrk holds short texts
        // for the summary, and receitas holds the memory steps to run later. The Mpl step is
        // always the first recipe.
        var listaMrk = new List<(string tipo, double md)>();
        var pecasMrk = new List<string>();
        var receitas = new List<Action<MemoriaDeCalculo>>
        {
            m => m.Passo("Mpl", "Zx·fy ≤ 1,5·W·fy",
                $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm3(zx))}·{MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(fy))} ≤ 1,5·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm3(s.Wx))}·{MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(fy))}",
                MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mpl)) + " kN·cm"),
        };

        if (p.Familia == FamiliaDePerfil.PerfilI && p.I != null)
        {
            ISectionShape i = p.I;

            // FLM: flambagem local da mesa comprimida
            {
                double lambdaMesa = i.Bf / 2.0 / i.Tf;
                // λp is the same for welded and rolled sections; only λr and Mr differ between
                // them.
                double lpMesa = 0.38 * root;
                double lrMesa;
                double mr;
                if (i.Soldado)
                {
                    double kc = Math.Clamp(4.0 / Math.Sqrt(i.H / i.Tw), 0.35, 0.76);
                    // λr = 0,95·√(E·kc/(0,7·fy))
                    lrMesa = 0.95 * Math.Sqrt(e * kc / (0.70 * fy));
                    // Mr is the elastic buckling moment when λ exceeds λr, and 0.7·fy·W otherwise.
                    // The interpolation below therefore always ends at 0.7·fy·W when λ reaches λr.
                    mr = lambdaMesa > lrMesa
                        ? 0.90 * e * kc * s.Wx / (lambdaMesa * lambdaMesa)
                        : 0.7 * s.Wx * fy;
                    pecasMrk.Add($"FLM soldado: kc = {kc:0.###}, λ = {lambdaMesa:0.#}, λp = {lpMesa:0.#}, λr = {lrMesa:0.#}");
                }
                else
                {
                    lrMesa = 0.83 * Math.Sqrt(e / (0.70 * fy));
                    mr = lambdaMesa > lrMesa
                        ? 0.69 * e * s.Wx / (lambdaMesa * lambdaMesa)
                        : 0.7 * fy * s.Wx;
                }
                // For example, λ halfway between λp and λr gives the mean of Mpl and 0.7·fy·W.
                double mFlm = lambdaMesa <= lpMesa ? mpl
                            : lambdaMesa <= lrMesa ? mpl - (mpl - mr) * (lambdaMesa - lpMesa) / (lrMesa - lpMesa)
                            : mr;
                // The value is capped at Mpl again, so the elastic expression can never exceed the
                // plastic moment.
                listaMrk.Add(("FLM", Math.Min(mFlm, mpl)));
                receitas.Add(m => m.Passo("FLM: λ", "bf/(2·tf)",
                    MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(i.Bf)) + "/(2·" + MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(i.Tf)) + ")",
                    MemoriaDeCalculo.G(lambdaMesa))
                    .Passo("FLM: λp", "0,38·√(E/fy)", "", MemoriaDeCalculo.G(lpMesa))
                    .Passo("FLM: λr", i.Soldado ? "0,95·√(E·kc/(0,7·fy))" : "0,83·√(E/(0,7·fy))", "", MemoriaDeCalculo.G(lrMesa))
                    .Passo("FLM: Mrk", lambdaMesa <= lpMesa ? "Mpl (λ ≤ λp)" :
                        lambdaMesa <= lrMesa ? "Mpl − (Mpl − Mr)·(λ − λp)/(λr − λp)" : (i.Soldado ? "0,90·E·kc·W/λ²" : "0,69·E·W/λ²"),
                        "", MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(Math.Min(mFlm, mpl))) + " kN·cm"));
            }

            // FLA: flambagem local da alma sob momento em x
            {
                double lambdaAlma = i.H / i.Tw;
                double lpAlma = 3.76 * root;
                double lrAlma = 5.70 * root;
                // λ ≤ λp: Mrk = Mpl; até λr: interpolação linear até fy·Wx
                double mFla = Interpolar(lambdaAlma, lpAlma, lrAlma, mpl, s.Wx * fy);
                // Beyond λr the web moment keeps falling as Mr·(λr/λ)², computed inside
                // Interpolar.
                listaMrk.Add(("FLA", mFla));
                receitas.Add(m => m.Passo("FLA: λ", "h/tw",
                    MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(i.H)) + "/" + MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(i.Tw)),
                    MemoriaDeCalculo.G(lambdaAlma))
                    .Passo("FLA: λp e λr", "3,76·√(E/fy) e 5,70·√(E/fy)", "", MemoriaDeCalculo.G(lpAlma) + " e " + MemoriaDeCalculo.G(lrAlma))
                    .Passo("FLA: Mrk", lambdaAlma <= lpAlma ? "Mpl (λ ≤ λp)" : "Mpl − (Mpl − Mr)·(λ − λp)/(λr − λp)",
                        "", MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mFla)) + " kN·cm"));

                // The warning is text only; the reduced FLA value still enters the minimum.
                if (lambdaAlma > lrAlma)
                    r.Avisos.Add($"A alma tem h/tw = {lambdaAlma:0.#}, acima de {lrAlma:0.#}: " +
                                 "seção de alma esbelta, fora do que esta verificação cobre.");
            }
        }

        // Tubo: flambagem local das paredes.
        if (p.Familia == FamiliaDePerfil.Tubular && p.Tubo != null)
            foreach (var (tipo, mrk, receita, peca) in LocaisDoTubo(r, p.Tubo, s, fy, true, mpl))
            {
                // Each wall limit state arrives as one tuple holding its moment, memory recipe and
                // summary text, which keeps the three lists aligned.
                listaMrk.Add((tipo, mrk));
                receitas.Add(receita);
                pecasMrk.Add(peca);
            }

        // FLT: flambagem lateral com torção pelo comprimento destravado Lb.
        else if (p.Familia != FamiliaDePerfil.Tubular && s.Cw > 1e-18)
        {
            // Lateral-torsional buckling runs for any non-tubular section whose warping constant
            // exceeds 1e-18. A double angle with such a Cw is handled here, not in the T-section
            // branch below.
            double lb = barra.Lb;
            double ry = s.Ry;
            // A missing ry makes λ infinite, which leads to the elastic formula.
            double lambda = ry > 1e-12 ? lb / ry : double.PositiveInfinity;
            double lambdaP = 1.76 * root;
            double mr = 0.7 * fy * s.Wx;
            // β1 divides by Cb, so Cb also shifts λr, while in the elastic branch it multiplies
            // the critical moment directly. Cb = 1 leaves both unchanged.
            double beta1c = mr / (e * s.J) / cb;    // β₁ = 0,7·fy·Wx/(E·J·Cb)
            double lambdaR = 1.38 * Math.Sqrt(s.Iy * s.J) / (ry * s.J * beta1c)
                           * Math.Sqrt(1 + Math.Sqrt(1 + 27 * s.Cw * beta1c * beta1c / s.Iy));

            double mFlt;
            string regime;
            if (lambda <= lambdaP)
            { mFlt = mpl; regime = "plástico"; }
            else if (lambda <= lambdaR)
            { mFlt = mpl - (mpl - mr) * (lambda - lambdaP) / (lambdaR - lambdaP); regime = "inelástico"; }
            else
            {
                mFlt = cb * Math.PI * Math.PI * e * s.Iy / (lb * lb)
                     * Math.Sqrt(s.Cw / s.Iy * (1 + 0.039 * s.J * lb * lb / s.Cw));
                regime = "elástico";
            }
            // Capping at Mpl matters when a Cb above 1 lifts the elastic moment.
            mFlt = Math.Min(mFlt, mpl);
            listaMrk.Add(("FLT", mFlt));
            receitas.Add(m => m.Passo("Cb", "12,5·Mmáx/(2,5·Mmáx + 3·MA + 4·MB + 3·MC)",
                    "diagrama do trecho destravado; só na faixa elástica (2024)",
                    MemoriaDeCalculo.N(cb, 2))
                .Passo("FLT: λ", "Lb/ry", MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(lb)) + "/" + MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(ry)), MemoriaDeCalculo.G(lambda))
                .Passo("FLT: λp", "1,76·√(E/fy)", $"1,76·√({MemoriaDeCalculo.E}/{MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(fy))})", MemoriaDeCalculo.G(lambdaP))
                .Passo("FLT: λr", "1,38·√(Iy·J)/(ry·J·β₁)·√(1 + √(1 + 27·Cw·β₁²/Iy)), β₁ = 0,7·fy·W/(E·J·Cb)",
                    "β₁ = " + MemoriaDeCalculo.G(beta1c / 100.0) + " 1/cm", MemoriaDeCalculo.G(lambdaR))
                .Passo("FLT: Mrk", regime == "plástico" ? "Mpl (λ ≤ λp)" :
                    regime == "inelástico" ? "Mpl − (Mpl − Mr)·(λ − λp)/(λr − λp)" :
                    "Cb·π²·E·Iy/Lb²·√(Cw/Iy·(1 + 0,039·J·Lb²/Cw))",
                    regime == "elástico"
                        ? $"{MemoriaDeCalculo.N(cb, 2)}·π²·{MemoriaDeCalculo.E}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm4(s.Iy))}/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(lb))}²·√({MemoriaDeCalculo.G(MemoriaDeCalculo.Cm6(s.Cw))}/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm4(s.Iy))}·(1 + 0,039·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm4(s.J))}·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(lb))}²/{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm6(s.Cw))}))"
                        : "Mr = 0,7·fy·W = " + MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mr)) + " kN·cm",
                    MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mFlt)) + " kN·cm"));
            pecasMrk.Add($"FLT: λ = Lb/ry = {lambda:0.#}, λp = {lambdaP:0.#}, λr = {lambdaR:0.#} " +
                         $"(Cb = {cb:0.##}), {regime}");
        }

        // Dupla cantoneira: FLT como perfil T
        else if (p.Familia == FamiliaDePerfil.Composto && p.Composto?.Tipo == TipoDeComposto.DuplaCantoneira)
        {
            // This branch is reached only by a double angle whose Cw is not above 1e-18. My =
            // Wx·fy caps the T-section moment.
            listaMrk.Add(("FLT", MomentoCriticoDeT(s, barra.Lb, s.Wx * fy)));
        }

        // The smallest collected moment governs. If none was collected, for example for a non-I,
        // non-tubular section with negligible Cw, Mpl governs.
        double menor = listaMrk.Count > 0 ? listaMrk.Min(x => x.md) : mpl;
        mrd = menor / SteelGrade.GamaA1;
        // Each term in the summary is shown already divided by γa1, in kN·m.
        var partesDoMrd = listaMrk.Count > 0 ? string.Join("; ", listaMrk.Select(x => $"{x.tipo} = {x.md / SteelGrade.GamaA1:0.##} kN·m")) : $"Mpl/γ = {mrd:0.##} kN·m";
        if (pecasMrk.Count > 0) partesDoMrd += " [" + string.Join("; ", pecasMrk) + "]";

        r.Acrescentar(
            "Flexão em x", "NBR 8800:2008, 5.4.2 e Anexo G (Cb: 2024)", mxSd, mrd, "kN·m",
            $"{partesDoMrd}; Lb = {barra.Lb:0.##} m",
            () =>
            {
                var m = new MemoriaDeCalculo();
                foreach (var rcp in receitas) rcp(m);
                return m.Passo("MRd", "o menor Mrk / γa1",
                    MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(menor)) + "/" + MemoriaDeCalculo.N(1.1, 2),
                    MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mrd)) + " kN·cm = " + MemoriaDeCalculo.G(mrd) + " kN·m")
                    .Passos;
            });
    }

    /// <summary>
    /// Momento elástico de flambagem lateral com torção do perfil T:
    /// π·√(E·Iy·G·J)/Lb·(B + √(1 + B²)), com B = −2,3·(d/Lb)·√(Iy/J), limitado a My.
    /// </summary>
    internal static double MomentoCriticoDeT(SectionProperties s, double lb, double my)
    {
        // Sem comprimento ou sem propriedades: devolve My.
        if (lb < 1e-9 || s.J < 1e-18 || s.Iy < 1e-18) return my;
        const double E = SteelGrade.E, G = SteelGrade.G;
        // B is negative here, so B + √(1 + B²) lies between 0 and 1 and a deeper section relative
        // to Lb lowers the moment. B = 0 gives π·√(E·Iy·G·J)/Lb.
        double cb = -2.3 * (s.Altura / lb) * Math.Sqrt(s.Iy / s.J); // B do perfil T
        double mel = Math.PI * Math.Sqrt(E * s.Iy * G * s.J) / lb * (cb + Math.Sqrt(1 + cb * cb));
        return Math.Clamp(mel, 0, my);
    }

    /// <summary>Mpl até λp; interpolação linear até Mr em λr; acima de λr, Mr·(λr/λ)².</summary>
    private static double Interpolar(double lambda, double lp, double lr, double mpl, double mr)
    {
        // For example, with λp = 10, λr = 20, Mpl = 100 and Mr = 70, λ = 15 gives 85 and λ = 40
        // gives 70·(20/40)² = 17.5. The curve is continuous at λr, where both branches give Mr.
        if (lambda <= lp) return mpl;
        if (lambda >= lr) return mr * (lr / lambda) * (lr / lambda);
        return mpl - (mpl - mr) * (lambda - lp) / (lr - lp);
    }

    // --- 5.4.2 - Flexão em torno do eixo de menor inércia ---------------

    private static void FlexaoY(ResultadoDaVerificacao r, SteelProfile p, double mySd)
    {
        double fy = p.Aco.Fy;
        SectionProperties s = p.P;

        // When Zy is missing, the fallback 1.5·Wy·fy equals the cap, so without Zy the weak-axis
        // Mpl is always 1.5·Wy·fy.
        double mpl = Math.Min(s.Zy > 1e-12 ? s.Zy * fy : s.Wy * 1.5 * fy, 1.5 * s.Wy * fy);
        double mrd = mpl / SteelGrade.GamaA1;

        // Tubo: flambagem local das paredes também em y
        if (p.Familia == FamiliaDePerfil.Tubular && p.Tubo != null && mySd > 1e-9)
        {
            var locais = LocaisDoTubo(r, p.Tubo, s, fy, false, mpl);
            // The smallest wall limit state governs, and never more than Mpl. Passing emX = false
            // swaps the roles of the walls.
            double menorLocal = locais.Count > 0 ? Math.Min(mpl, locais.Min(x => x.Mrk)) : mpl;
            mrd = menorLocal / SteelGrade.GamaA1;
            r.Acrescentar(
                "Flexão em y", "NBR 8800:2008, 5.4.2 e Anexo G", mySd, mrd, "kN·m",
                $"Wy = {Unidades.ParaCm3(s.Wy):0.#} cm³; " +
                string.Join("; ", locais.Select(x => x.Peca)),
                () =>
                {
                    var m = new MemoriaDeCalculo();
                    foreach (var (_, _, receita, _) in locais) receita(m);
                    return m.Passo("MRd", "o menor Mrk / γa1",
                        MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(menorLocal)) + "/" + MemoriaDeCalculo.N(1.1, 2),
                        MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mrd)) + " kN·cm = " + MemoriaDeCalculo.G(mrd) + " kN·m").Passos;
                });
        }
        else
        {
            // Other families get only the plastic moment about y, with no local-buckling reduction
            // and a null memory delegate.
            r.Acrescentar(
                "Flexão em y", "NBR 8800:2008, 5.4.2", mySd, mrd, "kN·m",
                $"Wy = {Unidades.ParaCm3(s.Wy):0.#} cm³", null);
        }
    }

    /// <summary>
    /// Estados-limites de parede do tubo. Circular: a parede, por D/t. Retangular ou
    /// quadrado: FLM da parede comprimida, com a largura efetiva <i>bef</i> e o módulo
    /// resistente <b>Wef</b> da seção efetiva, e FLA das paredes laterais.
    /// </summary>
    private static List<(string tipo, double Mrk, Action<MemoriaDeCalculo> receita, string Peca)>
        LocaisDoTubo(ResultadoDaVerificacao r, TubularShape t, SectionProperties s, double fy, bool emX, double mpl)
    {
        double e = SteelGrade.E;
        double root = Math.Sqrt(e / fy);
        var locais = new List<(string tipo, double Mrk, Action<MemoriaDeCalculo> receita, string Peca)>();
        // Eixo em torno do qual o momento gera a tensão de borda: x quando Mx
        double wDoEixo = emX ? s.Wx : s.Wy;

        if (t.Circular)
        {
            // Tubo circular: flambagem local da parede
            double dt = t.D / t.T;
            // The wall is compact up to 0.07·E/fy, semicompact up to 0.31·E/fy and slender beyond.
            // Above 0.45·E/fy only a warning is added, and the slender formula is still used.
            double lp = 0.07 * e / fy;
            double lr = 0.31 * e / fy;
            if (dt > 0.45 * e / fy)
                r.Avisos.Add($"O tubo tem D/t = {dt:0.#}, acima de 0,45·E/fy (G.2.7): fora do que a norma cobre na flexão.");
            double mrk = dt <= lp ? mpl
                           : dt <= lr ? Math.Min(mpl, (0.021 * e / dt + fy) * wDoEixo)
                           : 0.33 * e / dt * wDoEixo;
            string desc = dt <= lp ? "compacta" : dt <= lr ? "semicompacta" : "esbelta";
            locais.Add(("Parede", mrk, m => m
                .Passo("Parede: λ", "D/t", MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(t.D)) + "/" + MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(t.T)), MemoriaDeCalculo.G(dt))
                .Passo("Parede: λp e λr", "0,07·E/fy e 0,31·E/fy", "", MemoriaDeCalculo.G(lp) + " e " + MemoriaDeCalculo.G(lr))
                .Passo("Parede: Mrk", dt <= lp ? "Mpl" : (dt <= lr ? "(0,021·E/(D/t) + fy)·W" : "0,33·E/(D/t)·W"),
                    "", MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mrk)) + " kN·cm"), $"parede D/t = {dt:0.#} ({desc})"));
            return locais;
        }

        // Tubo retangular/quadrado: FLM na parede comprimida e FLA nas paredes laterais
        double H = emX ? t.B : t.D;     // largura da parede comprimida
        // For bending about x the compressed wall is B wide and the side walls are D deep; for
        // bending about y these swap.
        double Ht = emX ? t.D : t.B;

        // FLM: parede comprimida
        double bo = H - 2 * t.T;
        double ho = Ht - 2 * t.T;
        double lambdaM = bo / t.T;
        double lpM = 1.12 * root;
        double lrM = 1.40 * root;
        // bef is capped at the flat width and floored at zero, so a very slender wall cannot give
        // a negative width.
        double bef = Math.Min(bo, 1.92 * t.T * root * (1 - 0.38 / lambdaM * root));
        bef = Math.Max(bef, 0);
        // Seção efetiva: retira-se da parede comprimida a faixa (b − bef) e recalculam-se
        // o centroide, a inércia e Wef.
        double inerciaDoEixo = emX ? s.Ix : s.Iy;
        // ad is the area of the ineffective strip and dd is its distance from the centroid at the
        // wall's mid-thickness. Removing the strip shifts the centroid by ys away from the
        // compressed wall.
        double ad = (bo - bef) * t.T;
        double dd = Ht / 2 - t.T / 2;
        double aRestante = s.A - ad;
        double ys = ad * dd / aRestante;
        // This is a parallel-axis update: subtract the strip's own inertia and its transfer term,
        // then the transfer term of the remaining area to the new centroid.
        double izef = inerciaDoEixo - ((bo - bef) * Math.Pow(t.T, 3) / 12 + ad * dd * dd) - aRestante * ys * ys;
        // Wef uses the distance from the new centroid to the compressed face, Ht/2 + ys, which is
        // the larger of the two fibre distances.
        double wef = izef / (Ht / 2 + ys);
        double mr = fy * wef;
        // Above λr the moment is Wef²/W·fy, so it falls with the square of Wef.
        double mFlm = lambdaM <= lpM ? mpl
                    : lambdaM <= lrM ? mpl - (mpl - mr) * (lambdaM - lpM) / (lrM - lpM)
                    : wef * wef / wDoEixo * fy;
        mFlm = Math.Min(mFlm, mpl);
        locais.Add(("FLM", mFlm, m => m
            .Passo("FLM: λ", "b/t (parte plana)", MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(bo)) + "/" + MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(t.T)), MemoriaDeCalculo.G(lambdaM))
            .Passo("FLM: λp e λr", "1,12·√(E/fy) e 1,40·√(E/fy)", "", MemoriaDeCalculo.G(lpM) + " e " + MemoriaDeCalculo.G(lrM))
            .Passo("FLM: bef", "1,92·t·√(E/fy)·(1 − 0,38/(b/t)·√(E/fy)) ≤ b", "", MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(bef)) + " cm")
            .Passo("FLM: Wef", "seção com a mesa comprimida efetiva", "", MemoriaDeCalculo.G(MemoriaDeCalculo.Cm3(wef)) + " cm³")
            .Passo("FLM: Mrk", lambdaM <= lpM ? "Mpl" : (lambdaM <= lrM ? "Mpl − (Mpl − fy·Wef)·(λ − λp)/(λr − λp)" : "Wef²/W·fy"),
                "", MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mFlm)) + " kN·cm"), $"FLM b/t = {lambdaM:0.#}"));

        // FLA: paredes laterais
        double lambdaA = ho / t.T;
        double lpA = 2.42 * root;
        double lrA = 5.7 * root;
        double sAltura = fy * wDoEixo;
        if (lambdaA > lrA)
            r.Avisos.Add($"A parede lateral do tubo tem h/t = {lambdaA:0.#}, acima de {lrA:0.#} " +
                         "(Tabela G.1): fora do que a norma cobre.");
        // λ is capped at λr inside the interpolation, so beyond λr the moment stays at fy·W and
        // only the warning marks that range.
        double mFla = lambdaA <= lpA ? mpl
                    : Math.Min(mpl, mpl - (mpl - sAltura) * (Math.Min(lambdaA, lrA) - lpA) / (lrA - lpA));
        locais.Add(("FLA", mFla, m => m
            .Passo("FLA: λ", "h/t (parte plana)", MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(ho)) + "/" + MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(t.T)), MemoriaDeCalculo.G(lambdaA))
            .Passo("FLA: λp e λr", "2,42·√(E/fy) e 5,70·√(E/fy)", "", MemoriaDeCalculo.G(lpA) + " e " + MemoriaDeCalculo.G(lrA))
            .Passo("FLA: Mrk", lambdaA <= lpA ? "Mpl" : "Mpl − (Mpl − fy·W)·(λ − λp)/(λr − λp)", "",
                MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm(mFla)) + " kN·cm"), $"FLA h/t = {lambdaA:0.#}"));
        return locais;
    }

    // --- 5.4.3 - Cortante -----------------------------------------------

    internal static void Cortante(ResultadoDaVerificacao r, SteelProfile p, double vSd)
    {
        double fy = p.Aco.Fy;
        SectionProperties s = p.P;
        double e = SteelGrade.E;

        // When Aw is not above 1e-12, the shear area falls back to 0.4·A.
        double aw = s.Aw > 1e-12 ? s.Aw : s.A * 0.4;
        double vpl = 0.6 * aw * fy;        // Vpl = 0,6·fy·Aw

        // λ da alma: h/tw do perfil I; nos demais, altura/espessura da seção.
        double h = p.I != null ? p.I.H : s.Altura;
        double tw = p.I != null ? p.I.Tw : Math.Max(s.Espessura, 1e-6);
        double lambda = h / tw;

        // kv is fixed at 5 for every section, so no stiffener spacing enters the check.
        double kv = 5.0;
        double lp = 1.10 * Math.Sqrt(kv * e / fy);
        double lr = 1.37 * Math.Sqrt(kv * e / fy);

        double vrd;
        string regime;
        // For example, λ = 1.2·λp gives VRd = Vpl/(1.2·γa1). At λr the last two forms give λp/λr ≈
        // 0.803 and 1.24·0.645 ≈ 0.800, nearly the same.
        if (lambda <= lp) { vrd = vpl / SteelGrade.GamaA1; regime = "escoamento"; }
        else if (lambda <= lr) { vrd = (lp / lambda) * vpl / SteelGrade.GamaA1; regime = "inelástico"; }
        else { vrd = 1.24 * (lp / lambda) * (lp / lambda) * vpl / SteelGrade.GamaA1; regime = "elástico"; }

        r.Acrescentar(
            "Cortante", "NBR 8800:2008, 5.4.3", vSd, vrd, "kN",
            $"Aw = {Unidades.ParaCm2(aw):0.#} cm²; h/tw = {lambda:0.#} ({regime})",
            () => new MemoriaDeCalculo()
                .Passo("Vpl", "0,6·Aw·fy", "0,6·" + MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(aw)) + "·" + MemoriaDeCalculo.G(MemoriaDeCalculo.KnCm2(fy)), MemoriaDeCalculo.G(vpl) + " kN")
                .Passo("λ", "h/tw", MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(h)) + "/" + MemoriaDeCalculo.G(MemoriaDeCalculo.Cm(tw)), MemoriaDeCalculo.G(lambda))
                .Passo("λp e λr", "1,10·√(kv·E/fy) e 1,37·√(kv·E/fy)", "kv = " + MemoriaDeCalculo.N(kv, 2), MemoriaDeCalculo.G(lp) + " e " + MemoriaDeCalculo.G(lr))
                .Passo(
                    "VRd", regime == "escoamento" ? "Vpl/γa1" : regime == "inelástico" ? "(λp/λ)·Vpl/γa1" : "1,24·(λp/λ)²·Vpl/γa1",
                    "", MemoriaDeCalculo.G(vrd) + " kN")
                .Passos);
    }

    // --- 5.5.1.2 - Flexão composta --------------------------------------

    /// <summary>
    /// Combinação de esforços (5.5.1.2.1). Requer que Compressão, Flexão em x e Flexão em y
    /// já estejam no resultado — chamar ao final de Verificar.
    /// </summary>
    private static void FlexaoComposta(ResultadoDaVerificacao r, EsforcosDeCalculo esf)
    {
        bool temMomento = Math.Abs(esf.MxSd) > 1e-9 || Math.Abs(esf.MySd) > 1e-9;
        if (!temMomento) return;

        // These lookups use the fixed names from FlexaoX and FlexaoY. A missing entry, or a
        // resistance not above 1e-12, makes that moment ratio zero.
        var flexaoX = r.Verificacoes.FirstOrDefault(v => v.Nome == "Flexão em x");
        var flexaoY = r.Verificacoes.FirstOrDefault(v => v.Nome == "Flexão em y");
        double termoMx = flexaoX != null && flexaoX.Resistente > 1e-12 ? Math.Abs(esf.MxSd) / flexaoX.Resistente : 0;
        double termoMy = flexaoY != null && flexaoY.Resistente > 1e-12 ? Math.Abs(esf.MySd) / flexaoY.Resistente : 0;

        Verificacao? principal = null;
        // Compression and tension are both evaluated, and only the larger interaction is recorded.
        // The entry with an empty name covers biaxial bending without axial force, and it is used
        // only when both moment ratios are nonzero.
        foreach (var (nome, n) in new[] { ("Compressão", esf.NcSd), ("Tração", esf.NtSd), ("", 0d) })
        {
            // rn stays 0 for the candidate without axial force, so that candidate always takes the
            // second formula.
            double rn = 0;
            if (nome.Length > 0)
            {
                if (n < 1e-9) continue;
                var res = r.Verificacoes.FirstOrDefault(v => v.Nome == nome);
                if (res == null) continue;

                // A zero resistance gives an infinite ratio, and so an infinite interaction.
                rn = res.Resistente > 1e-12 ? n / res.Resistente : double.PositiveInfinity;
            }
            else if (termoMx < 1e-12 || termoMy < 1e-12) continue;
            double interacao;
            string formula;
            // For example, rn = 0.3 with moment ratios 0.4 and 0.1 gives 0.3 + 8/9·0.5 ≈ 0.744. rn
            // = 0.1 with the same moments gives 0.05 + 0.5 = 0.55.
            if (rn >= 0.2)
            {
                interacao = rn + (8.0 / 9.0) * (termoMx + termoMy);
                formula = "N/Nrd + 8/9·(Mx/Mxrd + My/Myrd)";
            }
            else
            {
                interacao = rn / 2.0 + (termoMx + termoMy);
                formula = "N/(2·Nrd) + (Mx/Mxrd + My/Myrd)";
            }

            // These copies hold this candidate's values for the memory delegate, which builds its
            // step text from them later.
            double rnFinal = rn;
            string formulaFinal = formula;
            var flexao = new Verificacao(
                "Flexão composta", "NBR 8800:2008, 5.5.1.2",
                interacao, 1.0, "—",
                (nome.Length > 0 ? $"{formula} ({nome.ToLowerInvariant()}): N/Nrd = {rn:0.###}, " : $"{formula}: ") +
                $"Mx/Mxrd = {termoMx:0.###}, My/Myrd = {termoMy:0.###}")
            {
                Memoria = () => new MemoriaDeCalculo()
                    .Passo("Interação", formulaFinal,
                        rnFinal >= 0.2 ? $"{MemoriaDeCalculo.G(rnFinal)} + 8/9·({MemoriaDeCalculo.G(termoMx)} + {MemoriaDeCalculo.G(termoMy)})"
                                       : $"{MemoriaDeCalculo.G(rnFinal)}/2 + ({MemoriaDeCalculo.G(termoMx)} + {MemoriaDeCalculo.G(termoMy)})",
                        MemoriaDeCalculo.G(interacao) + " ≤ 1,0")
                    .Passos,
            };
            // The candidate with the highest Aproveitamento is kept. On a tie the earlier one
            // stays, in the order compression, tension, biaxial.
            if (principal == null || flexao.Aproveitamento > principal.Aproveitamento)
                principal = flexao;
        }

        // Nothing is added when every candidate was skipped, as with a single moment and no axial
        // force.
        if (principal != null) r.Acrescentar(principal);
    }
}
