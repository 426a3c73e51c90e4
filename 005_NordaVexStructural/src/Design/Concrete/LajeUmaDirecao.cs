/*
 * Sizes a one-way slab as a beam strip 1 m wide. Dimensionar adds self-weight to each span and
 * takes the moment and shear envelope from VigaContinua. It turns the peak moments into steel
 * areas and picks bar sizes and spacings with Escolher. It then checks shear without stirrups,
 * deflection and crack width, adding a warning for each failed check to the result.
 * EspessuraEconomica calls Dimensionar at rising thicknesses until a result passes.
 */
namespace NordaVex.Structural.Design.Concrete;

using NordaVex.Structural.Materials;

public static class LajeUmaDirecao
{
    public static readonly double[] Bitolas = { 5.0, 6.3, 8.0, 10.0, 12.5 };
    public static double EspessuraMinimaM(UsoDaLaje uso) => uso == UsoDaLaje.Cobertura ? 0.07 : 0.08;
    public static double PesoProprioKnM2(double h) => 25.0 * h;

    /// <summary>
    /// Bitola e espaçamento (de 0,5 em 0,5 cm, entre 7 e 20 cm; bitola que ultrapassa
    /// h/8 fica de fora) da barra.
    /// </summary>
    public static BarrasDaLaje Escolher(double asCm2PorM, double hM)
    {
        // The spacing cap is in cm, so 200·h is twice the thickness; h = 0.10 m gives 20 cm.
        var espMax = Math.Min(20.0, 200.0 * hM);
        foreach (var d in Bitolas)
        {
            // Bar diameters are in mm and h is in m, so h·1000/8 is the diameter limit in mm.
            if (d > hM * 1000.0 / 8.0 + 1e-9) continue;
            // Bar area in cm²: π·d²/4 in mm², divided by 100.
            var aBarra = Math.PI * d * d / 400.0;
            // The spacing is rounded down to 0.5 cm, and the floor on the required area avoids
            // dividing by zero. For As = 3.0 cm²/m and h = 0.10 m, 5 mm gives 6.5 cm and is
            // rejected; 6.3 mm gives 10 cm, which is returned as 3.12 cm²/m.
            var esp = Math.Floor(aBarra / Math.Max(asCm2PorM, 1e-9) * 100.0 / 0.5) * 0.5;
            esp = Math.Min(esp, espMax);
            if (esp >= 7.0) return new BarrasDaLaje(d, esp, aBarra * 100.0 / esp);
        }
        // Returns null when no bar size fits; Dimensionar checks for this and adds a warning.
        return null!;
    }

    /// <param name="cobrimentoM">Cobrimento nominal (m).</param>
    public static ResultadoDaLaje Dimensionar(
        IReadOnlyList<VaoDaLaje> vaos,
        double h,
        UsoDaLaje uso,
        ConcreteGrade c,
        RebarGrade aco,
        int classeDeAgressividade,
        double cobrimentoM = 0.025,
        double psi2 = 0.30,
        double psi1 = 0.40)
    {
        var avisos = new List<string>();
        if (h + 1e-9 < EspessuraMinimaM(uso))
            avisos.Add($"Espessura {h * 100:0.#} cm abaixo do mínimo de {EspessuraMinimaM(uso) * 100:0.#} cm (13.2.4.1).");

        var pp = PesoProprioKnM2(h);
        var vaosPp = vaos.Select(v => new VaoDaViga(v.Vao, v.CargaPermanenteKnM2 + pp, v.SobrecargaKnM2)).ToList();
        var phi = 8.0;                                           // bitola de referência para o cálculo
        // The effective depth assumes an 8 mm bar, with half its diameter converted to metres.
        var d = h - cobrimentoM - phi / 2000.0;                  // altura útil da laje
        var secoes = VigaContinua.Envoltoria(vaosPp);
        // The envelope holds one list of sections per span, so the peaks are taken across all
        // spans.
        var mPositivo = secoes.Max(v => v.Max(s => s.MomentoMax));   // M+ máximo
        var mNegativo = -secoes.Min(v => v.Min(s => s.MomentoMin));  // M− máximo (módulo)
        var asMin = VigaContinua.ArmaduraMinima(1.0, h, d, c, aco);
        var fp = VigaContinua.Flexao(mPositivo, 1.0, d, 0.030, c, aco);
        var fn = VigaContinua.Flexao(Math.Max(mNegativo, 1e-9), 1.0, d, 0.030, c, aco);
        if (fp.ComDupla || fn.ComDupla)
            avisos.Add("A laje pede armadura dupla: aumente a espessura.");
        // Steel areas come back in m² per metre and are multiplied by 1e4 to give cm²/m.
        var aspCm2 = Math.Max(fp.AsTracao, asMin) * 1e4;
        // A single span has no negative moment, so its top steel falls back to 0.67 of the minimum
        // area.
        var continua = vaosPp.Count > 1;
        var asnCm2 = continua
            ? Math.Max(fn.AsTracao, asMin) * 1e4
            : 0.67 * asMin * 1e4;                                 // pontas apoiadas sem momento
        if (!continua) asnCm2 = Math.Max(asnCm2, 0.67 * asMin * 1e4);   // 17.6.3.4.1
        var positivas = Escolher(aspCm2, h);
        var negativas = Escolher(asnCm2, h);
        if (positivas is null) avisos.Add("Nenhuma bitola da lista dá a armadura positiva com espaçamento de 7 a 20 cm: aumente a espessura.");
        if (negativas is null) avisos.Add("Nenhuma bitola da lista dá a armadura negativa com espaçamento de 7 a 20 cm: aumente a espessura.");
        // The distribution steel is the largest of 20% of the main bars, 0.9 cm²/m and half the
        // minimum area.
        var asDistribCm2 = Math.Max(0.2 * (positivas?.AsCm2PorM ?? aspCm2), Math.Max(0.9, 0.5 * asMin * 1e4));  // 17.3.5.2.2

        // Cortante sem armadura transversal (19.4.1), a uma distância d de cada apoio:
        // VRd1 = 0,25 fctd k (1,2 + 40 rho1) b_w d, com k = 1,6 − d ≥ 1.
        var maxCortante = 0.0;
        foreach (var secao in secoes)
        {
            // The last section's X is the span length, used to place the check at d from the right
            // support.
            var bn = secao[^1].X;
            maxCortante = Math.Max(maxCortante, Math.Abs(Interpolar(secao, d, s => s.CortanteMax)));
            maxCortante = Math.Max(maxCortante, Math.Abs(Interpolar(secao, bn - d, s => s.CortanteMin)));
        }
        var fctd = c.FctkInf / 1.4;
        // The reinforcement ratio is capped at 0.02 and the strip width b_w is 1 m.
        var vRd1 = 0.25 * fctd * Math.Max(1.0, 1.6 - d)
                 * (1.2 + 40.0 * Math.Min((positivas?.AsCm2PorM ?? aspCm2) * 1e-4 / (1.0 * d), 0.02)) * 1.0 /* b_w */ * d;
        var cortanteOk = maxCortante <= vRd1 + 1e-9;
        if (!cortanteOk)
            avisos.Add($"Cortante {maxCortante:0.0} kN/m acima de VRd1 = {vRd1:0.0} kN/m (19.4.1): aumente a espessura (laje sem estribo).");

        var asp = positivas?.AsCm2PorM ?? aspCm2;
        var asn = negativas?.AsCm2PorM ?? asnCm2;
        var ei = new SecaoDeServico(1.0, h, d, 0.030, asp * 1e-4, 0.0);
        // Over supports the top bars are in tension, and a quarter of the positive steel is taken
        // as compression steel.
        var eii = new SecaoDeServico(1.0, h, d, 0.030, asn * 1e-4, asp * 2.5e-5);
        var arm = new ArmaduraDoVao(eii, ei, eii);
        FlechaDoVao pior = null!;
        for (var i = 0; i < vaosPp.Count; i++)
        {
            var f = VigaContinuaServico.Flecha(vaosPp, i, arm, c, psi2);
            // Keeps the span with the highest ratio of deflection to its limit.
            if (pior is null || f.Total / f.Limite > pior.Total / pior.Limite) pior = f;   // combinação quase permanente
        }
        if (!pior.Passa) avisos.Add("Flecha acima de ℓ/250: aumente a espessura.");

        var combQp = vaosPp.Select(v => v.G + psi1 * v.Q).ToArray();   // combinação frequente (ψ1)
        var (meParaBalanco, mdParaBalanco) = VigaContinua.MomentosNasPontas(vaosPp, combQp);
        var m0 = 0.0;                                                // maior momento no meio do vão
        for (var i = 0; i < vaosPp.Count; i++)
            m0 = Math.Max(m0, combQp[i] * vaosPp[i].Comprimento * vaosPp[i].Comprimento / 8.0 + (meParaBalanco[i] + mdParaBalanco[i]) / 2.0);
        var phiPos = (positivas?.DiametroMm ?? 8.0) / 1000.0;         // barra da armadura positiva
        var fissura = VigaContinuaServico.Fissura(m0, ei, c, aco, phiPos, cobrimentoM, classeDeAgressividade);
        if (!fissura.Passa)
            avisos.Add($"Abertura de fissuras {fissura.WkMm:0.00} mm acima de {fissura.LimiteMm:0.0} mm: reduza o espaçamento ou a bitola.");

        return new ResultadoDaLaje(h, d, pp, positivas, negativas, asDistribCm2, maxCortante, vRd1, cortanteOk, pior, fissura, avisos);
    }

    /// <summary>Menor espessura (de 0,5 em 0,5 cm, de <see cref="EspessuraMinimaM"/> em diante) que satisfaz tudo.</summary>
    public static ResultadoDaLaje EspessuraEconomica(
        IReadOnlyList<VaoDaLaje> vaos, UsoDaLaje uso, ConcreteGrade c, RebarGrade aco, int classeDeAgressividade, double cobrimentoM = 0.025)
    {
        // The loop stops at 30 cm.
        for (var h = EspessuraMinimaM(uso); h <= 0.30 + 1e-9; h += 0.005)   // 0,5 cm
        {
            var r = Dimensionar(vaos, h, uso, c, aco, classeDeAgressividade, cobrimentoM);
            if (r.Passa) return r;
        }
        return null!;   // estoura os 30 cm (laje muito carregada)
    }

    /// <summary>Interpola linearmente entre as duas seções mais próximas de x.</summary>
    private static double Interpolar(IReadOnlyList<EsforcosNaSecao> secoes, double x, Func<EsforcosNaSecao, double> f)
    {
        for (var i = 1; i < secoes.Count; i++)
        {
            // Sections must be in ascending order of X. An x before the first section is
            // extrapolated from the first pair, and an x past the last section takes the last
            // value.
            if (x > secoes[i].X + 1e-12) continue;
            var t = (x - secoes[i - 1].X) / (secoes[i].X - secoes[i - 1].X);
            return f(secoes[i - 1]) + t * (f(secoes[i]) - f(secoes[i - 1]));
        }
        return f(secoes[^1]);
    }
}
