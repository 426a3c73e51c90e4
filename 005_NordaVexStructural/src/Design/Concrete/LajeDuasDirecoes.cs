using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Resultado do dimensionamento de uma laje ARMADA EM DUAS DIREÇÕES.
/// </summary>
/// <param name="H">Espessura H, em metros.</param>
/// <param name="D">Altura útil D, em metros, na direção X (a mais carregada).</param>
/// <param name="PesoProprioKnM2">Peso próprio γ·H, em kN/m².</param>
/// <param name="MxPositivo">Momento de vão na direção X, em kN·m/m.</param>
/// <param name="MyPositivo">Momento de vão na direção Y, em kN·m/m.</param>
/// <param name="MxNegativo">Momento na borda engastada em X, em kN·m/m.</param>
/// <param name="MyNegativo">Momento na borda engastada em Y, em kN·m/m.</param>
/// <param name="PositivaX">Barras POSITIVAS da direção X (por baixo).</param>
/// <param name="PositivaY">Barras POSITIVAS da direção Y — por cima das de X.</param>
/// <param name="NegativaX">Barras NEGATIVAS da direção X na borda (<c>null</c> se a borda é simples).</param>
/// <param name="NegativaY">Barras NEGATIVAS da direção Y na borda.</param>
/// <param name="VSdKnM">Cortante de projeto, em kN/m, no apoio mais carregado (na direção X).</param>
/// <param name="VRd1KnM">Cortante resistente VRd1, em kN/m (19.4.1).</param>
/// <param name="CortantePassa"><c>true</c> se VSd ≤ VRd1.</param>
/// <param name="FlechaTotalM">Flecha total máxima, em metros.</param>
/// <param name="FlechaLimiteM">Flecha limite ℓx/250, em metros.</param>
/// <param name="FlechaPassa"><c>true</c> se a flecha cabe no limite.</param>
/// <param name="FissuraX">Abertura de fissuras da armadura positiva da direção X.</param>
/// <param name="Avisos">Alertas de norma ou de método (vazia = sem ressalva).</param>
public sealed record ResultadoDaLajeDuasDirecoes(
    double H,
    double D,
    double PesoProprioKnM2,
    double MxPositivo,
    double MyPositivo,
    double MxNegativo,
    double MyNegativo,
    BarrasDaLaje PositivaX,
    BarrasDaLaje PositivaY,
    BarrasDaLaje? NegativaX,
    BarrasDaLaje? NegativaY,
    double VSdKnM,
    double VRd1KnM,
    bool CortantePassa,
    double FlechaTotalM,
    double FlechaLimiteM,
    bool FlechaPassa,
    AberturaDeFissura FissuraX,
    IReadOnlyList<string> Avisos)
{
    /// <summary><c>true</c> se o primeiro estado-limite e o de fissuração passam, sem ressalva.</summary>
    public bool Passa =>
        Avisos.Count == 0 && CortantePassa && FlechaPassa && FissuraX.Passa
        && PositivaX is not null && PositivaY is not null;
}

/// <summary>
/// Laje ARMADA EM DUAS DIREÇÕES.
///
/// <para>
/// A resposta vem de <see cref="PlacaRetangular"/> (série dupla de Levy, com ν = 0,2).
/// </para>
///
/// <para>
/// A armadura é escolhida barra a barra, com espaçamento de 7 a 20 cm.
/// </para>
/// </summary>
public static class LajeDuasDirecoes
{
    /// <summary>ν = 0,2.</summary>
    private const double Poisson = 0.2;

    /// <summary>
    /// Dimensiona uma laje retangular armada em duas direções.
    ///
    /// <para>
    /// Vínculos: <b>ℓx é a direção PRINCIPAL</b> e sempre a MENOR. Se os vãos forem informados
    /// ao contrário, os vãos e os vínculos são trocados entre as direções.
    /// </para>
    /// </summary>
    /// <param name="lx">Vão menor, em metros — principal.</param>
    /// <param name="ly">Vão maior, em metros.</param>
    /// <param name="x0">Vínculo em X na origem.</param>
    /// <param name="xL">Vínculo em X em ℓx.</param>
    /// <param name="y0">Vínculo em Y na origem.</param>
    /// <param name="yL">Vínculo em Y em ℓy.</param>
    /// <param name="cargaPermanenteKnM2">Permanente além do peso próprio, em kN/m².</param>
    /// <param name="sobrecargaKnM2">Acidental, em kN/m² — pelo uso do cômodo.</param>
    /// <param name="h">Espessura da laje, em metros.</param>
    /// <param name="uso">Uso da laje (NBR 6118 13.2.4.1).</param>
    /// <param name="c">Concreto.</param>
    /// <param name="aco">Aço.</param>
    /// <param name="classeDeAgressividade">Classe de agressividade ambiental (NBR 6118 6.4.2).</param>
    /// <param name="cobrimentoM">Cobrimento nominal, em metros.</param>
    /// <param name="psi2">ψ₂ da combinação quase permanente.</param>
    /// <param name="psi1">ψ₁ da combinação frequente.</param>
    /// <returns>Resultado com armadura barra a barra e verificações.</returns>
    public static ResultadoDaLajeDuasDirecoes Dimensionar(
        double lx, double ly,
        BordaDaPlaca x0, BordaDaPlaca xL, BordaDaPlaca y0, BordaDaPlaca yL,
        double cargaPermanenteKnM2, double sobrecargaKnM2,
        double h, UsoDaLaje uso,
        ConcreteGrade c, RebarGrade aco, int classeDeAgressividade,
        double cobrimentoM = 0.025,
        double psi2 = 0.3, double psi1 = 0.4)
    {
        // The recursive call swaps the spans and also moves the supports: the old Y supports
        // become X and the old X supports become Y. After the swap lx ≤ ly always, so the
        // recursion runs only once.
        if (lx > ly)
        {
            // ℓx sempre é a direção PRINCIPAL: os extremos trocam entre as direções.
            return Dimensionar(ly, lx, y0, yL, x0, xL, cargaPermanenteKnM2, sobrecargaKnM2, h,
                uso, c, aco, classeDeAgressividade, cobrimentoM, psi2, psi1);
        }

        var avisos = new List<string>();
        // The 1e-9 tolerance keeps a thickness that equals the minimum, but carries floating-point
        // error from the 5 mm steps in EspessuraEconomica, from raising a warning.
        if (h + 1e-9 < LajeUmaDirecao.EspessuraMinimaM(uso))
        {
            avisos.Add($"Espessura {h * 100:0.#} cm abaixo do mínimo de " +
                       $"{LajeUmaDirecao.EspessuraMinimaM(uso) * 100:0.#} cm (13.2.4.1).");
        }
        // Above ly/lx = 2 the result is still calculated, but a warning is added, so Passa is
        // false.
        if (ly / lx > 2.0)
        {
            avisos.Add($"ly/lx = {ly / lx:0.0} > 2: a laje trabalha praticamente numa " +
                       "direção — considere a laje armada em uma direção.");
        }

        double gamaH = LajeUmaDirecao.PesoProprioKnM2(h);
        double g = cargaPermanenteKnM2 + gamaH;
        // An 8 mm bar is assumed only to estimate the effective depths. The bars chosen later do
        // not change dx or dy.
        double phi = 0.008;                        // bitola estimada para a altura útil
        double dx = h - cobrimentoM - phi / 2;     // útil na direção X — a MAIS carregada, a MAIS funda
        // The Y bars sit on top of the X bars, so they lose one bar diameter of depth. Example: h
        // = 0.10 m and a cover of 0.025 m give dx = 0.071 m and dy = 0.063 m.
        double dy = dx - phi;                      // útil na direção Y — por cima de X
        double pd = 1.4 * (g + sobrecargaKnM2);

        // --- Esforços: a placa retangular --- //
        ResultadoDaPlaca placa = PlacaRetangular.Resolver(
            lx, ly, x0, xL, y0, yL, pd, Poisson);

        // Mínima por direção; nas positivas vale 0,67 da mínima.
        double rhoX = VigaContinua.ArmaduraMinima(1.0, h, dx, c, aco);
        double rhoY = VigaContinua.ArmaduraMinima(1.0, h, dy, c, aco);

        // Dimensionamento: o momento positivo da direção X contra o X mais fundo; idem direção Y.
        var flexX = VigaContinua.Flexao(Math.Max(placa.MxPositivo, 1e-9), 1.0, dx, 0.030, c, aco);
        var flexY = VigaContinua.Flexao(Math.Max(placa.MyPositivo, 1e-9), 1.0, dy, 0.030, c, aco);
        // A negative moment appears only at fixed edges. A null here means no negative bars, and
        // that null flows through to NegativaX.
        var negX = placa.MxNegativoNaBorda > 0
            ? VigaContinua.Flexao(placa.MxNegativoNaBorda, 1.0, dx, 0.030, c, aco)
            : null;
        var negY = placa.MyNegativoNaBorda > 0
            ? VigaContinua.Flexao(placa.MyNegativoNaBorda, 1.0, dy, 0.030, c, aco)
            : null;

        // Any demand for compression steel is reported as a warning, and the result keeps only the
        // tension steel area.
        if (flexX.ComDupla || flexY.ComDupla || negX?.ComDupla == true || negY?.ComDupla == true)
        {
            avisos.Add("A laje pede armadura dupla: aumente a espessura.");
        }

        // Armadura da malha em seção retangular: cruzamento de positivas.
        double asmX = Math.Max(flexX.AsTracao * 10_000, 0.67 * rhoX * 10_000);
        double asmY = Math.Max(flexY.AsTracao * 10_000, 0.67 * rhoY * 10_000);

        BarrasDaLaje? posX = LajeUmaDirecao.Escolher(asmX, h);
        BarrasDaLaje? posY = LajeUmaDirecao.Escolher(asmY, h);
        BarrasDaLaje? negXB = negX is null ? null : LajeUmaDirecao.Escolher(Math.Max(negX.AsTracao * 10_000, rhoX * 10_000), h);
        BarrasDaLaje? negYB = negY is null ? null : LajeUmaDirecao.Escolher(Math.Max(negY.AsTracao * 10_000, rhoY * 10_000), h);

        // A null from Escolher means no bar fits the 7–20 cm spacing. Because of this warning
        // Passa is false, even though the record then holds null despite the non-nullable types.
        if (posX is null || posY is null || (negX is not null && negXB is null) || (negY is not null && negYB is null))
        {
            avisos.Add("Nenhuma bitola da lista dá a armadura com espaçamento de 7 a 20 cm: aumente a espessura.");
        }

        // --- Cortante: no apoio mais carregado, na direção X --- //
        double qSd = 1.4 * (g + sobrecargaKnM2);
        // Only the X-direction edges are checked: an engastada edge at x0 or xL raises the
        // X-direction support reaction by 25%, and the Y edges do not matter here.
        bool engasteY = x0 == BordaDaPlaca.Engastada || xL == BordaDaPlaca.Engastada;
        // Shear is taken at distance d from the support face. Example: lx = 4 m, qSd = 10 kN/m²,
        // both X edges simples and dx = 0.091 m give 0.5·10·4 − 10·0.091 = 19.09 kN/m.
        double vSd = 0.5 * qSd * lx * (engasteY ? 1.25 : 1.0) - qSd * dx;

        double fctInf = c.FctkInf / 1.4;
        // The reinforcement ratio uses the chosen positive X bars, or the required area when no
        // bar fits, and is capped at 0.02 so the (1.2 + 40ρ) factor never exceeds 2.0.
        double rho = Math.Min((posX?.AsCm2PorM ?? asmX) * 1e-4 / dx, 0.02);
        // The factor (1.6 − d) is taken as at least 1, so when d is in metres it only raises VRd1
        // while d < 0.6 m. FctkInf / 1.4 gives the design tensile strength.
        double vRd1 = 0.25 * fctInf * Math.Max(1.0, 1.6 - dx) * (1.2 + 40 * rho) * dx;
        bool cortante = vSd <= vRd1 + 1e-9;
        if (!cortante)
        {
            avisos.Add($"Cortante {vSd:0.0} kN/m acima de VRd1 = {vRd1:0.0} kN/m (19.4.1): " +
                       "aumente a espessura.");
        }

        // --- Flecha --- //
        ResultadoDaPlaca permanente = PlacaRetangular.Resolver(
            lx, ly, x0, xL, y0, yL, g + psi2 * sobrecargaKnM2, Poisson);

        double iBruta = c.Ecs * Math.Pow(h, 3) / (12 * (1 - Poisson * Poisson));
        // With the bending stiffness E·h³/(12(1−ν²)), this ratio is the elastic central deflection
        // of the uncracked plate under the quasi-permanent load g + ψ₂·q.
        double alfa0 = permanente.DeflexaoCentralVezesD / iBruta;

        var secaoCentro = new NordaVex.Structural.Design.Concrete.SecaoDeServico(
            1.0, h, dx, 0.030, (posX?.AsCm2PorM ?? asmX) * 1e-4, 0.0);
        // The moment is clamped the same way so a zero centre moment does not reach the stiffness
        // calculation.
        double iPos = VigaContinuaServico.RigidezEquivalente(Math.Max(permanente.MxNoCentro, 1e-9), secaoCentro, c);
        // This scales the elastic deflection by the ratio of gross to equivalent stiffness, so
        // that cracking at the centre under the permanent X-direction moment is included.
        double i1 = c.Ecs * VigaContinuaServico.InerciaBruta(secaoCentro) / iPos;

        double alphaF = VigaContinuaServico.AlfaF(0.0, 1.0);
        // Creep uses αf with no compressive steel (ρ' = 0), loading at 1 month and time taken as
        // infinite. The total deflection is the immediate value times (1 + αf).
        double flecha = alfa0 * i1 * (1 + alphaF);
        double limite = lx / 250.0;
        bool flechaOk = flecha <= limite + 1e-12;
        if (!flechaOk)
        {
            avisos.Add($"Flecha {flecha * 1000:0.0} mm acima de ℓ/250 = {limite * 1000:0.0} mm: " +
                       "aumente a espessura.");
        }

        // --- Abertura de fissuras --- //
        var combFreq = PlacaRetangular.Resolver(
            lx, ly, x0, xL, y0, yL, g + psi1 * sobrecargaKnM2, Poisson);

        // Crack width is checked only for the positive X reinforcement, under the frequent
        // combination g + ψ₁·q. When no bar was chosen, an 8 mm bar is assumed.
        AberturaDeFissura fissura = VigaContinuaServico.Fissura(
            Math.Max(combFreq.MxPositivo, 1e-9), secaoCentro, c, aco,
            diametroM: (posX?.DiametroMm ?? 8) / 1000.0, cobrimentoM: cobrimentoM,
            classeDeAgressividade: classeDeAgressividade);
        if (!fissura.Passa)
        {
            avisos.Add($"Abertura de fissuras {fissura.WkMm:0.00} mm acima de {fissura.LimiteMm:0.0} mm: " +
                       "reduza o espaçamento ou a bitola.");
        }

        return new ResultadoDaLajeDuasDirecoes(
            H: h, D: dx,
            PesoProprioKnM2: gamaH,
            MxPositivo: placa.MxPositivo, MyPositivo: placa.MyPositivo,
            MxNegativo: placa.MxNegativoNaBorda, MyNegativo: placa.MyNegativoNaBorda,
            PositivaX: posX!, PositivaY: posY!,
            NegativaX: negXB, NegativaY: negYB,
            VSdKnM: vSd, VRd1KnM: vRd1, CortantePassa: cortante,
            FlechaTotalM: flecha, FlechaLimiteM: limite, FlechaPassa: flechaOk,
            FissuraX: fissura,
            Avisos: avisos);
    }

    /// <summary>
    /// Acha a menor espessura com que a laje passa em todas as verificações.
    /// </summary>
    /// <param name="lx">Vão menor, em metros.</param>
    /// <param name="ly">Vão maior, em metros.</param>
    /// <param name="x0">Vínculo em X na origem.</param>
    /// <param name="xL">Vínculo em X em ℓx.</param>
    /// <param name="y0">Vínculo em Y na origem.</param>
    /// <param name="yL">Vínculo em Y em ℓy.</param>
    /// <param name="cargaPermanenteKnM2">Permanente além do peso próprio, em kN/m².</param>
    /// <param name="sobrecargaKnM2">Acidental, em kN/m².</param>
    /// <param name="uso">Uso da laje.</param>
    /// <param name="c">Concreto.</param>
    /// <param name="aco">Aço.</param>
    /// <param name="classeDeAgressividade">Classe de agressividade ambiental.</param>
    /// <param name="cobrimentoM">Cobrimento nominal, em metros.</param>
    /// <returns>Primeiro resultado que passa; <c>null</c> se nem 30 cm dão conta.</returns>
    public static ResultadoDaLajeDuasDirecoes? EspessuraEconomica(
        double lx, double ly,
        BordaDaPlaca x0, BordaDaPlaca xL, BordaDaPlaca y0, BordaDaPlaca yL,
        double cargaPermanenteKnM2, double sobrecargaKnM2, UsoDaLaje uso,
        ConcreteGrade c, RebarGrade aco, int classeDeAgressividade,
        double cobrimentoM = 0.025)
    {
        // De 5 em 5 mm, do mínimo normativo até 30 cm.
        for (double h = LajeUmaDirecao.EspessuraMinimaM(uso); h <= 0.300 + 1e-9; h += 0.005)
        {
            // The psi1 and psi2 defaults are used because this method does not pass them on.
            ResultadoDaLajeDuasDirecoes r = Dimensionar(
                lx, ly, x0, xL, y0, yL,
                cargaPermanenteKnM2, sobrecargaKnM2,
                h, uso, c, aco, classeDeAgressividade, cobrimentoM);
            // The thickness rises in 5 mm steps, so the first result that passes is the thinnest
            // one on this grid. The loop stops at 0.30 m, and null means no thickness up to that
            // limit passes.
            if (r.Passa)
            {
                return r;
            }
        }

        return null;
    }
}
