using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>Cálculo PONTO A PONTO da NBR 9062.</summary>
public static class Nbr9062Precast
{
    // ========================================================================
    // 7.8.1.1 — Fases transitórias: desmoldagem, içamento e transporte.
    // ========================================================================
    public static double AmplificacaoDinamica(FaseTransitoria fase) => fase switch
    {
        FaseTransitoria.Desmoldagem => 1.8,
        FaseTransitoria.Transporte => 1.8,
        _ => 1.3
    };

    /// <summary>Posição ótima de içamento (dois pontos): 0,2071·L de cada ponta.</summary>
    public static double PosicaoOtimaDeIcamento(double comprimento) => 0.2071 * comprimento;

    /// <summary>
    /// Momentos máximos de içamento (vão e apoio), em kN·m.
    /// <paramref name="pesoPorMetro"/> = q_k (kN/m), amplificado por <paramref name="beta"/>.
    /// </summary>
    public static (double MomentoNoVao, double MomentoNoApoio) MomentoDeIcamento(
        double comprimento, double a, double pesoPorMetro, double beta)
    {
        var q = pesoPorMetro * beta;
        var vao = comprimento - 2 * a;              // vão entre os pontos
        var momentoNoApoio = q * a * a / 2;         // em balanço
        // The span moment is the simply supported moment minus the cantilever moment, floored at
        // zero. Example: L = 10, a = 2.071, q = 1 gives a span of 5.858, so 4.289 − 2.145 = 2.145
        // ≈ the support moment, the balanced optimum.
        var momentoNoVao = Math.Max(q * vao * vao / 8 - momentoNoApoio, 0);
        return (momentoNoVao, momentoNoApoio);
    }

    public static ResultadoDaVerificacao VerificarFasesTransitorias(
        SecaoRetangular s, double comprimento, ConcreteGrade fckNaIdade,
        double? posicaoDeIcamento = null)
    {
        var r = new ResultadoDaVerificacao
        {
            Peca = "Fases transitórias",
            Perfil = s.ToString()
        };
        // Self weight uses 25 kN/m³ with Ac in m².
        var pesoPorMetro = s.Ac * 25.0;
        var a = posicaoDeIcamento ?? PosicaoOtimaDeIcamento(comprimento);
        // Seção deitada de LADO: largura e altura trocadas, com o concreto na idade j.
        var ladoDeProducao = s with { B = s.H, H = s.B, Concreto = fckNaIdade };

        // Runs one check for every enum value, so adding a phase adds a row; any phase not named
        // in AmplificacaoDinamica gets β = 1.3.
        foreach (var fase in Enum.GetValues<FaseTransitoria>())
        {
            var beta = AmplificacaoDinamica(fase);
            var (momentoNoVao, momentoNoApoio) = MomentoDeIcamento(comprimento, a, pesoPorMetro, beta);
            // Design moment is the larger of span and support moment, times γf = 1.2.
            var md = Math.Max(momentoNoVao, momentoNoApoio) * 1.2;   // γf = 1,2 na idade j

            var msd = DiagramaDeInteracao.MomentoResistente(
                ladoDeProducao.ComArmaduraSimetrica(s.As), 0, true);

            r.Acrescentar(
                Nome(fase), "NBR 9062:2017, 8",
                md, msd, "kN·m",
                $"βa = {beta:0.0}; γf = {1.2:0.00}; içamento a {a:0.##} m das pontas; " +
                $"fckj = {Unidades.ParaMPa(fckNaIdade.Fck):0} MPa; " +
                $"M vão = {momentoNoVao:0.##}, M apoio = {momentoNoApoio:0.##} kN·m");
        }
        r.Avisos.Add(
            $"Peso da peça: {pesoPorMetro * comprimento:0.#} kN " +
            $"({pesoPorMetro * comprimento / 9.80665 * 1000 / 1000:0.##} t) — " +
            "confira a capacidade do equipamento de içamento.");
        return r;
    }

    private static string Nome(FaseTransitoria f) => f switch
    {
        FaseTransitoria.Desmoldagem => "Desmoldagem",
        FaseTransitoria.Icamento => "Içamento",
        FaseTransitoria.Transporte => "Transporte",
        _ => f.ToString()
    };

    // ========================================================================
    // 7.7 — Cálice de fundação.
    // ========================================================================
    /// <summary>
    /// Comprimento de embutimento do pilar, segundo a excentricidade do esforço:
    /// <c>Md/(Nd·h) ≤ 0,15</c> → <c>1,5·h</c> (<c>1,2·h</c> com chaves de cisalhamento);
    /// <c>≥ 2,00</c> → <c>2,0·h</c> (<c>1,6·h</c> com chaves); entre os dois, interpola-se.
    /// Mínimo de 40 cm.
    /// </summary>
    /// <param name="excentricidadeRelativa"><c>e/h = Md/(Nd·h)</c>.</param>
    public static double Embutimento(double h, double excentricidadeRelativa, InterfaceDoCalice tipo)
    {
        var k1 = tipo == InterfaceDoCalice.ComChaves ? 1.2 : 1.5;
        var k2 = tipo == InterfaceDoCalice.ComChaves ? 1.6 : 2.0;
        double coeficiente;
        if (excentricidadeRelativa <= 0.15) coeficiente = k1;
        else if (excentricidadeRelativa >= 2.0) coeficiente = k2;
        else coeficiente = k1 + (k2 - k1) * (excentricidadeRelativa - 0.15) / 1.85;
        // Whatever the coefficient, the embedment is never below 0.40 m.
        return Math.Max(coeficiente * h, 0.4);
    }

    // ------------------------------------------------------------------------
    // Interfaces lisa e rugosa:
    //     Hsfd = [Md − Nd(enb + μ·x) + Vd(Lemb − x)] / (Lemb − 2a + μ·h)
    //     com   x = (a − μ·(h/2 + enb)) / (1 + μ²)
    // ------------------------------------------------------------------------
    public static double ForcaSuperiorLisaOuRugosa(
        double md, double nd, double vd, double lemb, double h, double enb, double a, double mu)
    {
        // x is the lever position. When μ = 0 it reduces to a, and the denominator becomes Lemb −
        // 2a.
        var posicao = (a - mu * (h / 2 + enb)) / (1 + mu * mu);
        return (md - nd * (enb + mu * posicao) + vd * (lemb - posicao))
            / (lemb - 2 * a + mu * h);
    }

    /// <summary>
    /// Dimensionamento do cálice de fundação para um único esforço na base do pilar.
    /// O embutimento é SEMPRE arredondado aos 5 cm acima.
    /// </summary>
    public static (Calice Calice, ResultadoDaVerificacao Resultado) DimensionarCalice(
        SecaoRetangular pilar, double ndBase, double mdBase, double vdBase,
        ConcreteGrade concretoDoBloco, RebarGrade acoDaArmadura,
        InterfaceDoCalice tipo = InterfaceDoCalice.ComChaves)
        => DimensionarCalice(
            pilar, new[] { new EsforcosDoPilar(ndBase, 0, Math.Abs(mdBase)) }, vdBase,
            concretoDoBloco, acoDaArmadura, tipo);

    /// <summary>
    /// Cálice de fundação para o JOGO INTEIRO de combinações da base. O embutimento sai da
    /// combinação que pede o maior; as forças da interface e as armaduras, do maior valor
    /// entre todas as combinações.
    /// </summary>
    /// <param name="tesouraArticulada">
    /// Fator 1,2 sobre as forças da interface e sobre Fvd quando a tesoura é ARTICULADA
    /// (pilar com engaste e tesoura articulada, 7.7.1.2). Padrão <c>true</c>.
    /// </param>
    public static (Calice Calice, ResultadoDaVerificacao Resultado) DimensionarCalice(
        SecaoRetangular pilar, IReadOnlyList<EsforcosDoPilar> combinacoes,
        double vdBase, ConcreteGrade concretoDoBloco, RebarGrade acoDaArmadura,
        InterfaceDoCalice tipo = InterfaceDoCalice.ComChaves,
        bool tesouraArticulada = true)
    {
        var r = new ResultadoDaVerificacao { Peca = "Cálice de fundação", Perfil = pilar.ToString() };
        var h = pilar.H;
        var b = pilar.B;
        var fator = tesouraArticulada ? 1.2 : 1.0;
        var vd = Math.Abs(vdBase);

        // --- Embutimento mínimo: a PIOR excentricidade, pedida pela pior combinação ---
        var embutimento = Embutimento(h, 0, tipo);
        var razaoCritica = 0.0;
        var nCritico = 0.0;
        var pilarTracionado = false;
        foreach (var c in combinacoes)
        {
            var mCombinacao = c.M1dMaior;
            // With Nd at or near zero, or in tension, the ratio is taken as infinite, so
            // Embutimento returns the upper coefficient k2.
            var razao = c.Nd > 1e-9 ? mCombinacao / (c.Nd * h) : double.PositiveInfinity;
            // A tensioned column skips the interpolation and takes 2.0·h, still with the 40 cm
            // minimum, whatever the interface type.
            var l = c.Nd < -1e-9 ? Math.Max(2.0 * h, 0.4) : Embutimento(h, razao, tipo);
            pilarTracionado |= c.Nd < -1e-9;
            // Only a strictly longer embedment replaces the critical combination, so on ties the
            // first combination in the list wins.
            if (l > embutimento + 1e-12)
            {
                embutimento = l;
                // Stores e = Md/Nd (not e/h); with no compression it stores 10·h, so the report
                // shows e/h = 10, and the report clamps the ratio at 99.
                razaoCritica = c.Nd > 1e-9 ? mCombinacao / c.Nd : 10 * h;
                nCritico = c.Nd;
            }
        }
        // Rounds up to the next 5 cm; the −1e-9 keeps an exact multiple from going one step higher
        // (0.45 m → 9 → 0.45 m, not 0.50 m).
        var embutimentoAdotado = Math.Ceiling(embutimento * 20 - 1e-9) / 20;   // nos 5 cm acima

        // --- Paredes e dimensões do cálice ---
        var espessuraDaParede = Math.Max(0.15, h / 3);
        // These are wall-based dimensions: h plus 10 cm clearance plus one or two wall
        // thicknesses, and the wall is at least 15 cm or h/3.
        var lembAdotado = h + 0.10 + espessuraDaParede;
        var ladoFixo = h + 0.10 + 2 * espessuraDaParede;

        var hsfd = 0.0;   // superior — entre os esforços de todas as combinações
        var hspd = 0.0;   // inferior
        var fvd = 0.0;    // vertical
        foreach (var c in combinacoes)
        {
            var md = c.M1dMaior;
            var nd = c.Nd;
            double hsup, hinf, fvdComb;
            if (tipo == InterfaceDoCalice.ComChaves)
            {
                // Interface com chaves (7.7.4.3).
                hsup = (md + vd * embutimentoAdotado + nd * 0.5 * lembAdotado) / (2.6 * lembAdotado);
                hinf = Math.Max(0, (md + vd * embutimentoAdotado - nd * 0.4 * lembAdotado) / (0.63 * lembAdotado));
                fvdComb = Math.Max(0, (md + vd * embutimentoAdotado) / lembAdotado - nd / 2.0);
            }
            else
            {
                // μ = 0,30 (lisa) ou 0,60 (rugosa) na primeira força; 0 ou 0,30 na segunda.
                var muLisa = tipo == InterfaceDoCalice.Lisa ? 0.30 : 0.60;
                var enbLisa = tipo == InterfaceDoCalice.Lisa ? 0.0 : 0.30;
                // Large-eccentricity case: enb = h/4, a = Lemb/10, with μ of 0.30 (smooth) or 0.60
                // (rough).
                var forcaGrandeExcentricidade = ForcaSuperiorLisaOuRugosa(md, nd, vd, embutimentoAdotado, h, h / 4, embutimentoAdotado / 10, muLisa);
                // Small-eccentricity case: enb = 0, a = Lemb/6, with the second μ (0 smooth, 0.30
                // rough). The variable named enbLisa is passed as μ.
                var forcaPequenaExcentricidade = ForcaSuperiorLisaOuRugosa(md, nd, vd, embutimentoAdotado, h, 0, embutimentoAdotado / 6, enbLisa);
                var razao = nd > 1e-9 ? md / (nd * h) : double.PositiveInfinity;
                // Uses the same linear interpolation between 0.15 and 2.0 as Embutimento.
                hsup = razao >= 2.0 ? forcaGrandeExcentricidade
                     : razao <= 0.15 ? forcaPequenaExcentricidade
                     : forcaPequenaExcentricidade + (forcaGrandeExcentricidade - forcaPequenaExcentricidade) * (razao - 0.15) / 1.85;
                hinf = hsup + vd;
                // Vertical force uses an internal lever of 0.9·ladoFixo over an arm of 0.9·Lemb.
                fvdComb = hsup / 2 * (embutimentoAdotado - 0.10 * embutimentoAdotado) / (0.9 * ladoFixo);
            }
            // A negative top force is clipped to zero before the factor is applied; hinf and
            // fvdComb are not clipped here.
            hsfd = Math.Max(hsfd, fator * Math.Max(hsup, 0.0));
            hspd = Math.Max(hspd, fator * hinf);
            fvd = Math.Max(fvd, fator * fvdComb);
        }

        var fyd = acoDaArmadura.Fyd;
        // With keys, the horizontal steel is sized from the larger of the top and bottom forces;
        // for smooth or rough interfaces only Hsfd counts. The force is split between the two
        // walls.
        var asHorizontal = Math.Max(hsfd, tipo == InterfaceDoCalice.ComChaves ? hspd : 0.0) / 2 / fyd;
        var av = fvd / fyd;
        // Takes the largest Nd across the combinations, and 0 when the list is empty; only a
        // positive value produces suspension steel.
        var nTracao = combinacoes.Select(c => c.Nd).DefaultIfEmpty(0).Max();
        var aSuspensao = 0.5 * Math.Max(nTracao, 0) / fyd;

        r.Acrescentar("Embutimento", "NBR 9062:2017, 7.7.2",
            embutimento, embutimentoAdotado, "m",
            $"Md/(Nd·h) = {Math.Min(razaoCritica / h, 99):0.###} na combinação que mais pede (Nd = {nCritico:0.#} kN); " +
            $"interface {Nome(tipo)}" +
            (pilarTracionado ? "; pilar tracionado: 2,0·h (7.7.2.2)" : "") +
            $"; Lemb,nec = {embutimento * 100:0} cm → adotado {embutimentoAdotado * 100:0} cm");

        // The limit is set to 0 against a demand of 1, so this row always fails and flags the
        // combination.
        if (pilarTracionado && tipo == InterfaceDoCalice.Lisa)
            r.Acrescentar("Tração com interface lisa", "NBR 9062:2017, 7.7.2.2",
                1, 0, "—", "o pilar é tracionado (vento arrancando) e a norma não admite interface lisa nesse caso: use rugosa ou com chaves");
        if (tipo != InterfaceDoCalice.ComChaves)
        {
            // Bearing stress at the collar uses the weaker of the block and column concrete.
            var fcdBloco = Math.Min(concretoDoBloco.Fcd, pilar.Concreto.Fcd);
            var area = 0.2 * embutimentoAdotado * b;
            r.Acrescentar("Compressão no colarinho", "NBR 9062:2017, 7.7.3.6",
                hsfd / area, 0.4 * fcdBloco, "kN/m²",
                $"Hsfd = {hsfd:0.#} kN (γn = {fator:0.0}) em 0,2·Lemb × b = {area * 10000:0} cm²: " +
                $"σ = {Unidades.ParaMPa(hsfd / area):0.##} MPa ≤ 0,4·fcd = {Unidades.ParaMPa(0.4 * fcdBloco):0.##} MPa");
        }
        r.Acrescentar("Espessura da parede", "NBR 9062:2017, 7.7.5.1", 0.15, espessuraDaParede, "m",
            $"parede de {espessuraDaParede * 100:0} cm (mínimo 15 cm); fundo de 20 cm");
        r.Avisos.Add($"Cálice {Nome(tipo)}, γn = {fator:0.0}" +
            (tesouraArticulada ? " (pilar engastado e tesoura articulada, 7.7.1.2)" : "") +
            $": " +
            (tipo == InterfaceDoCalice.ComChaves
                ? $"Hsfd = {hsfd:0.#} kN e Hspd = {hspd:0.#} kN no terço de cima (7.7.4.3); "
                : $"Hsfd = {hsfd:0.#} kN (7.7.3); ") +
            $"armadura horizontal de {Unidades.ParaCm2(asHorizontal):0.##} cm² em cada parede longitudinal, no terço de cima; " +
            $"vertical de {Unidades.ParaCm2(av):0.##} cm² por parede (Fvd = {fvd:0.#} kN); " +
            $"suspensão de {Unidades.ParaCm2(aSuspensao):0.##} cm² (α = 0,5, 7.7.3.7 — a punção do fundo não é verificada).");

        return (new Calice
        {
            Embutimento = embutimentoAdotado,
            ForcaSuperior = hsfd,
            ForcaInferior = hspd,
            ArmaduraHorizontalSuperior = asHorizontal,
            ArmaduraVertical = av,
            ArmaduraDeSuspensao = aSuspensao,
            EspessuraDaParede = espessuraDaParede,
            Interface = tipo,
            Excentricidade = razaoCritica
        }, r);
    }

    /// <summary>
    /// Resolve a interface "lisa ou com chaves": com chaves se alguma combinação tracionar o
    /// pilar (lisa com tração é VEDADA, 7.7.2.2); senão, lisa.
    /// </summary>
    public static InterfaceDoCalice Resolver(
        InterfaceDoCalice t, IEnumerable<EsforcosDoPilar> combinacoes)
    {
        // Only LisaOuComChaves is resolved; any other interface type is returned unchanged.
        if (t != InterfaceDoCalice.LisaOuComChaves) return t;
        // Uses the same −1e-9 tension threshold as DimensionarCalice, so both agree on which
        // combinations count as tension.
        var temTracao = combinacoes.Any(c => c.Nd < -1e-9);
        return temTracao ? InterfaceDoCalice.ComChaves : InterfaceDoCalice.Lisa;
    }

    public static string Nome(InterfaceDoCalice t) => t switch
    {
        InterfaceDoCalice.LisaOuComChaves => "lisa (com chaves se o pilar for tracionado)",
        InterfaceDoCalice.Lisa => "lisa",
        InterfaceDoCalice.Rugosa => "rugosa",
        _ => "com chaves de cisalhamento"
    };

    // ========================================================================
    // Estaca escavada (ou broca) — resistência estrutural. A tensão admissível da NBR 6122 é
    // a GEOTÉCNICA; aqui confere-se o concreto e o aço.
    // ========================================================================
    /// <param name="cargaAdmissivelGeotecnica">
    /// Carga admissível do SOLO (kN), informada pelo projetista de fundações; o programa não a
    /// calcula. Se positiva, é verificada contra o esforço de serviço; senão, só se emite um aviso.
    /// </param>
    public static ResultadoDaVerificacao VerificarEstaca(
        double diametro, double profundidade, ConcreteGrade concreto, double ndSd,
        double cargaAdmissivelGeotecnica, double areaDeAco = 0)
    {
        var r = new ResultadoDaVerificacao
        {
            Peca = $"Estaca ø{diametro * 100:0} cm",
            Perfil = $"{concreto.Nome}, {profundidade:0.##} m"
        };
        var ac = Math.PI * diametro * diametro / 4;

        // Tensão limite do concreto do fuste: 0,85·fcd/1,8, com teto de 5 MPa.
        var csd = Math.Min(0.85 * concreto.Fcd / 1.8, 5000.0);
        // The steel is always taken as CA-50, whatever bars are used.
        var resistencia = csd * ac + areaDeAco * RebarGrade.Ca50.Fyd;
        r.Acrescentar("Resistência estrutural", "NBR 6122:2019, 7.5",
            ndSd, resistencia, "kN",
            $"Ac = {ac * 10000:0} cm²; σ limite = {Unidades.ParaMPa(csd):0.##} MPa");

        // Capacidade geotécnica informada: comparada ao esforço de serviço Nd/1,4.
        if (cargaAdmissivelGeotecnica > 0)
            r.Acrescentar("Capacidade geotécnica", "informada",
                ndSd / 1.4, cargaAdmissivelGeotecnica,
                "kN", "valor INFORMADO pelo projetista de fundações — o programa não o calcula");
        else
            r.Avisos.Add("A carga admissível geotécnica não foi informada: " +
                         "só a resistência ESTRUTURAL da estaca foi verificada. " +
                         "A capacidade do solo depende de sondagem e é responsabilidade do projeto de fundações.");

        var volume = ac * profundidade;
        r.Avisos.Add($"Volume de concreto por estaca: {volume:0.###} m³.");
        return r;
    }

    /// <summary>Resultado do dimensionamento do cálice de fundação.</summary>
    public sealed record Calice
    {
        public required double Embutimento { get; init; }
        public required double ForcaSuperior { get; init; }
        public required double ForcaInferior { get; init; }
        public required double ArmaduraHorizontalSuperior { get; init; }
        public double ArmaduraVertical { get; init; }
        public double ArmaduraDeSuspensao { get; init; }
        public required double EspessuraDaParede { get; init; }
        /// <summary>
        /// Bottom slab thickness in metres, matching the fixed 20 cm quoted in the report.
        /// </summary>
        public double Fundo { get; init; } = 0.2;
        public required InterfaceDoCalice Interface { get; init; }
        public required double Excentricidade { get; init; }
    }
}
