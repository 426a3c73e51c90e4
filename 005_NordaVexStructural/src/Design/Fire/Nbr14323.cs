/*
 * Checks a steel profile in fire at one uniform steel temperature. Verificar calls Compressao and
 * Flexao, which compute room-temperature buckling and moment capacities from the profile geometry.
 * They scale those capacities by the ky,θ or kσ,θ reduction factors that AquecimentoDoAco
 * interpolates at that temperature, and Verificar combines both in an interaction ratio.
 * Massividade and Ksh supply the section factors that the heating calculation needs. Every method
 * is static and keeps no state; the only thing built up is the result object in Verificar.
 */
using System;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design.Fire;

/// <summary>
/// Verificação de perfis de aço em situação de incêndio — ABNT NBR 14323:2013, métodos simples
/// a temperatura uniforme (fatores de redução sobre as resistências à temperatura ambiente).
/// As resistências do perfil frio vêm da ABNT NBR 8800 pelos mesmos caminhos da seção principal.
/// </summary>
public static class Nbr14323
{
    /// <summary>Massividade Am/V e a massividade do envoltório em caixa da seção, em 1/m.</summary>
    public static (double AmV, double AgV) Massividade(SteelProfile p)
    {
        // The gross area divides every section factor below, so a zero area yields infinite or NaN
        // values.
        double a = p.P.A;
        if (p.I is { } i)
            return ((2 * i.D + 4 * i.Bf - 2 * i.Tw) / a, 2 * (i.D + i.Bf) / a);
        if (p.Tubo is { } tb)
        {
            // For tubes the contour is already the envelope, so both values are equal.
            double perimetro = tb.Circular ? Math.PI * tb.D : 2 * (tb.B + tb.D);
            return (perimetro / a, perimetro / a);
        }
        // The outer rectangle is the envelope for every remaining shape, and for box composites it
        // is also the exposed perimeter.
        double aggExterno = 2 * (p.P.Altura + p.P.Largura) / a;
        if (p.Composto is { Tipo: TipoDeComposto.Caixa }) return (aggExterno, aggExterno);
        double espessura = p switch
        {
            { PecaDobrada: { } cf } => cf.T,
            { Angulo: { } an } => an.T,
            _ => p.Composto?.Cantoneira?.T ?? p.P.Espessura
        };
        // Thin open shapes are treated as plates heated on both faces, so Am/V = 2/t; for example,
        // t = 0.005 m gives 400 1/m. A zero thickness falls back to the envelope value.
        return (espessura > 1e-9 ? 2 / espessura : aggExterno, aggExterno);
    }

    /// <summary>Fator k_sh da massividade da seção, ≤ 1 (NBR 14323, Anexo B.1.1).</summary>
    public static double Ksh(SteelProfile p)
    {
        if (p.I is null) return 1;
        var (amV, agV) = Massividade(p);
        // For example, AgV = 100 and AmV = 150 give 0.9·100/150 = 0.6; the cap applies when the
        // envelope approaches the contour.
        return Math.Min(1, 0.9 * agV / amV);
    }

    /// <summary>Fator de redução χθ da NBR 14323, Anexo D (mesma estrutura da ABNT NBR 8800).</summary>
    public static double Chi(double lambda0Fi, double fy)
    {
        double rhoTeta = 0.022 * Math.Sqrt(Materials.SteelGrade.E / fy);
        double phi = 0.5 * (1 + rhoTeta * lambda0Fi + lambda0Fi * lambda0Fi);
        // At λ = 0, φ = 0.5 and χ = 1/(0.5 + 0.5) = 1, and χ falls as λ grows.
        return 1 / (phi + Math.Sqrt(phi * phi - lambda0Fi * lambda0Fi));
    }

    /// <summary>A seção está esbelta na compressão uniforme (NBR 14323, eq. D.7 e D.10) — a partir do perfil frio.</summary>
    private static bool EsbeltaNaCompressao(SteelProfile p)
    {
        double esbeltez = Math.Sqrt(Materials.SteelGrade.E / p.Aco.Fy);
        // The flange half-width ratio and the web ratio are each compared against limits
        // proportional to √(E/fy).
        if (p.I is { } i)
            return i.Bf / 2 / i.Tf > 0.85 * 0.56 * esbeltez || i.H / i.Tw > 1.2665 * esbeltez;
        if (p.Tubo is { } tb)
            return tb.Circular
                ? tb.D / tb.T > 1.87e7 / p.Aco.Fy
                : (Math.Max(tb.B, tb.D) - 2 * tb.T) / tb.T > 1.19 * esbeltez;
        return true;   // demais seções: tratadas como esbeltas
    }

    /// <summary>Área efetiva Aef da seção de força portante (NBR 14323, 6.7.2.4).</summary>
    private static double AreaEfetiva(SteelProfile p)
    {
        switch (p.PecaDobrada)
        {
            case { } cf:
                // Cold-formed members use the effective area of one piece multiplied by the number
                // of pieces.
                return SecaoEfetiva.Compressao(cf, p.Aco.Fy).Area * p.Pecas;
            default:
                // FatorQ needs a result object to write into, and this one is discarded; the area
                // returned is Q·Ag.
                var verificacao = new ResultadoDaVerificacao { Peca = "", Perfil = "" };
                return Nbr8800Check.FatorQ(p, verificacao) * p.P.A;
        }
    }

    /// <summary>Fator de redução χθ da força axial de compressão, χθ·Ag·fy ou χθ·Aef·fy.</summary>
    public static (double RdTeta, string Memoria) Compressao(SteelProfile p, double lex, double ley, double temperatura)
    {
        var geo = p.P;
        // E and G are in kN/m², so with areas in m² the forces come out in kN.
        double e = 2e8, fyAco = p.Aco.Fy, gg = 77e6;   // temperatura ambiente
        double ne = Math.PI * Math.PI * e * geo.Ix / (lex * lex);
        double nez = Math.PI * Math.PI * e * geo.Iy / (ley * ley);
        // A zero polar radius excludes torsional buckling by making its force infinite.
        double nezt = geo.R0 > 1e-9
            ? (Math.PI * Math.PI * e * geo.Cw / (ley * ley) + gg * geo.J) / (geo.R0 * geo.R0)
            : double.PositiveInfinity;
        var (N, arruelas) = Nbr8800Check.ForcaDeFlambagem(geo, ne, nez, nezt);
        bool esbelta = EsbeltaNaCompressao(p);
        double aef = esbelta ? AreaEfetiva(p) : geo.A;
        double f = esbelta ? AquecimentoDoAco.Ksigma(temperatura) : AquecimentoDoAco.Ky(temperatura);
        // λ₀ uses the room-temperature fy, and the temperature enters only through the factor f in
        // rd.
        double lambda0Fi = Math.Sqrt(aef * fyAco / N);
        double lambdaFi = lambda0Fi / 0.85;
        double chi = Chi(lambdaFi, fyAco);
        double rd = chi * f * aef * fyAco;
        string fator = esbelta ? $"kσ,θ = {f:0.###} e Aef = {aef * 1e4:0.##} cm² (flambagem local)"
                               : $"ky,θ = {f:0.###} e Ag = {aef * 1e4:0.##} cm²";
        return (rd, $"Ne = {N:0.#} kN ({arruelas}); λ₀ = {lambda0Fi:0.###} → λ₀,fi = λ₀/0,85 = {lambdaFi:0.###}; "
                  + $"χfi = {chi:0.###}; {fator} → Nc,Rd,fi = {rd:0.#} kN");
    }

    /// <summary>Fator de redução χθ do momento fletor, χθ·ky,θ·Wx·fy ou χθ·kσ,θ·Wef·fy.</summary>
    public static (double RdTeta, string Memoria) Flexao(SteelProfile p, double lb, double temperatura, double kappa = 1)
    {
        var geo = p.P;
        double e = 2e8, fyAco = p.Aco.Fy, gg = 77e6;   // temperatura ambiente
        // This √(E/fy) is the base of every width-thickness limit below.
        double esbeltez = Math.Sqrt(e / fyAco);
        double ky = AquecimentoDoAco.Ky(temperatura);
        double kss = AquecimentoDoAco.Ksigma(temperatura);
        double mrplTeta = geo.Wx * fyAco;
        // The plastic moment falls back to 1.12·Wx·fy when Zx is zero.
        double mrpl = (geo.Zx > 1e-12 ? geo.Zx : 1.12 * geo.Wx) * fyAco;
        // This is Mcr with Cb = 1; a zero unbraced length makes it infinite, which skips
        // lateral-torsional buckling.
        double mcr = lb > 1e-9
            ? Math.PI / lb * Math.Sqrt(e * geo.Iy * gg * geo.J + Math.Pow(Math.PI * e / lb, 2) * geo.Iy * geo.Cw)
            : double.PositiveInfinity;
        string? Flt = null;
        double rd;
        switch (p.PecaDobrada)
        {
            case { } cf:
            {
                double wef = SecaoEfetiva.Flexao(cf, fyAco, EixoDeFlexao.X, true).WEf * p.Pecas;       // 6.7.3.2.3
                double mRdTeta = wef * fyAco;
                double mpl = kappa * kss * mRdTeta;
                // The slenderness for lateral-torsional buckling is divided by 0.85, as in
                // compression.
                double lambda0Fi = Math.Sqrt(mRdTeta / mcr) / 0.85;
                double chiTeta = Math.Min(1, Chi(lambda0Fi, fyAco));
                // Box composites skip lateral-torsional buckling and keep the cross-section value.
                double mnTeta = p.Composto is { Tipo: TipoDeComposto.Caixa } ? mpl : kappa * chiTeta * kss * mRdTeta;
                rd = Math.Min(mpl, mnTeta);
                Flt = $"formado a frio: Wef = {wef * 1e6:0.#} cm³, kσ,θ = {kss:0.###}; "
                    + $"FLT λ₀,fi = {lambda0Fi:0.###}, χfi = {chiTeta:0.###} → MRd,fi = {rd:0.##} kN·m";
                break;
            }
            default:
            {
                bool flt = true;
                (double Esbeltez, double Limite, double MRdTeta)[] limitesDaAlma;
                if (p.I is { } i)
                {
                    // For welded sections, kc = 4/√(h/tw) is clamped to the range 0.35–0.76 before
                    // entering λp.
                    double lambdaP = i.Soldado
                        ? 0.95 * Math.Sqrt(e * Math.Clamp(4 / Math.Sqrt(i.H / i.Tw), 0.35, 0.76) / (0.7 * fyAco))
                        : 0.83 * Math.Sqrt(e / (0.7 * fyAco));
                    // Each tuple holds a slenderness, its compact limit and its slender limit; the
                    // third field holds a limit, not a moment.
                    limitesDaAlma = [(i.Bf / 2 / i.Tf, 0.38 * esbeltez, lambdaP),
                                     (i.H / i.Tw, 3.76 * esbeltez, 5.7 * esbeltez)];
                }
                else if (p.Tubo is { } tb)
                {
                    flt = false;
                    limitesDaAlma = tb.Circular
                        ? [(tb.D / tb.T, 0.07 * e / fyAco, 0.31 * e / fyAco)]
                        : [((tb.B - 2 * tb.T) / tb.T, 1.12 * esbeltez, 1.4 * esbeltez),
                           ((tb.D - 2 * tb.T) / tb.T, 2.42 * esbeltez, 5.7 * esbeltez)];
                }
                else
                {
                    // A zero slenderness always lies under its limit, so these shapes stay compact
                    // at κ·ky·Mpl.
                    limitesDaAlma = [(0, 1, 1)];
                }
                // flambagem local da mesa e da alma sob incêndio (NBR 14323, eq. D.17, D.20 e D.23)
                double msd = kappa * ky * mrpl;
                string classe = "compacta";
                foreach (var (esbeltezAtual, limiteP, limiteR) in limitesDaAlma)
                {
                    // Both limits are scaled by 0.85. For example, a slenderness of 10 against a
                    // compact limit of 10.8 exceeds 9.18, so the elastic moment applies unless the
                    // slenderness also exceeds 0.85 of the slender limit.
                    double mRdTetaCara = esbeltezAtual <= 0.85 * limiteP ? kappa * ky * mrpl
                                       : esbeltezAtual <= 0.85 * limiteR ? kappa * ky * mrplTeta
                                       : kappa * kss * mrplTeta;
                    // The tolerance stops equal values from relabelling the class.
                    if (mRdTetaCara < msd - 1e-12)
                    {
                        msd = mRdTetaCara;
                        classe = esbeltezAtual <= 0.85 * limiteR ? "semicompacta (κ·ky·My)" : "esbelta (κ·kσ·My)";
                    }
                }
                rd = msd;
                var memoria = $"ky,θ = {ky:0.###}, kσ,θ = {kss:0.###}; seção {classe} em incêndio: {msd:0.##} kN·m";
                if (flt && double.IsFinite(mcr))
                {
                    // Lateral-torsional slenderness uses the plastic moment and is divided by
                    // 0.85, as in compression.
                    double lambda0Fi = Math.Sqrt(mrpl / mcr) / 0.85;
                    double chiTeta = Math.Min(1, Chi(lambda0Fi, fyAco));
                    double mn = kappa * chiTeta * ky * mrpl;
                    memoria += $"; FLT: Mcr = {mcr:0.#} kN·m (Cb = 1, Lb = {lb:0.##} m), "
                             + $"λ₀,fi = {lambda0Fi:0.###}, χfi = {chiTeta:0.###} → {mn:0.##} kN·m";
                    rd = Math.Min(rd, mn);
                }
                Flt = memoria + $" → MRd,fi = {rd:0.##} kN·m";
                break;
            }
        }
        return (rd, Flt);
    }

    /// <summary>Verificação em situação de incêndio segundo NBR 14323:2013, 6.7 (método simples, Tab. 28).</summary>
    public static ResultadoDaVerificacao Verificar(string peca, SteelProfile p, double nSd, double mSd,
        double lex, double ley, double lb, double temperatura)
    {
        var fi = new ResultadoDaVerificacao { Peca = peca, Perfil = p.Nome };
        var (nRdTeta, memoriaDaCompressao) = Compressao(p, lex, ley, temperatura);
        var (mRdTeta, memoriaDaFlexao) = Flexao(p, lb, temperatura);
        fi.Acrescentar("Compressão em incêndio", "NBR 14323:2013, 6.7.2", nSd, nRdTeta, "kN",
            $"θa = {temperatura:0} °C; {memoriaDaCompressao}");
        fi.Acrescentar("Flexão em incêndio", "NBR 14323:2013, 6.7.3", mSd, mRdTeta, "kN·m", memoriaDaFlexao);
        // 6.7.5.2.1: interação flexo-compressão com os esforços de cálculo do incêndio
        double nr = nRdTeta > 1e-9 ? nSd / nRdTeta : double.PositiveInfinity;
        // For example, nr = 0.3 with M/MRd = 0.45 gives 0.3 + 0.4 = 0.7; nr = 0.1 with 0.5 gives
        // 0.05 + 0.5 = 0.55.
        double ur = nr >= 0.2 ? nr + 8.0 / 9.0 * (mRdTeta > 1e-9 ? mSd / mRdTeta : 0)
                              : nr / 2 + (mRdTeta > 1e-9 ? mSd / mRdTeta : 0);
        // The demand is the interaction ratio and the resistance is 1, so the reported utilisation
        // equals ur.
        fi.Acrescentar("Flexo-compressão em incêndio", "NBR 14323:2013, 6.7.5", ur, 1, "—",
            $"NSd,fi/NRd,fi = {nSd:0.#}/{nRdTeta:0.#} = {nr:0.###} {(nr >= 0.2 ? "≥ 0,2: N/NRd + 8/9·M/MRd" : "< 0,2: N/(2NRd) + M/MRd")} "
          + $"com MSd,fi = {mSd:0.##} kN·m = {ur:0.###}");
        return fi;
    }
}
