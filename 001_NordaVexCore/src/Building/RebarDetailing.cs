namespace NordaVex.Core.Building;

using System;
using System.Collections.Generic;

/// <summary>
/// All lengths are in millimetres and stresses in MPa. Unless stated, results are not rounded.
/// </summary>
public static class RebarDetailing
{
    /// <summary>Bitolas comerciais do vergalhão brasileiro, em mm.</summary>
    public static IReadOnlyList<double> BitolasComerciaisMm { get; } =
    [ 5.0, 6.3, 8.0, 10.0, 12.5, 16.0, 20.0, 25.0, 32.0, 40.0 ];

    // ------------------------------------------------------------------
    //  Massa linear e tabela
    // ------------------------------------------------------------------

    /// <summary>kg/m de um vergalhão de seção circular, π·d²/4 · 7850.</summary>
    public static double MassaPorMetro(double diametroMm)
        => Math.PI * diametroMm * diametroMm / 4.0 * 1e-6 * 7850.0;

    // ------------------------------------------------------------------
    //  NBR 6118:2014 — aderência e ancoragem retas
    // ------------------------------------------------------------------

    /// <summary>fyk em MPa: CA25, CA50, CA60.</summary>
    public static double FykMPa(CategoriaDoVergalhao aco) => aco switch
    {
        CategoriaDoVergalhao.CA25 => 250,
        CategoriaDoVergalhao.CA60 => 600,
        _ => 500
    };

    /// <summary>
    /// η1: 1,0 para barra lisa (CA-25), 1,4 para entalhada (CA-60) e
    /// 2,25 para nervurada (CA-50).
    /// </summary>
    public static double Eta1(CategoriaDoVergalhao aco) => aco switch
    {
        CategoriaDoVergalhao.CA25 => 1.0,
        CategoriaDoVergalhao.CA60 => 1.4,
        _ => 2.25
    };

    /// <summary>
    /// fbd = η1·η2·η3·fctd, com fctd = 0,7·fctm/γc e fctm = 0,3·fck^(2/3)
    /// até C50 ou 2,12·ln(1 + 0,11·fck) acima disso. η2 vale 1,0 em boa
    /// aderência e 0,7 em má; η3 vale 1,0 para Φ abaixo de 32 mm e
    /// (132 − Φ)/100 a partir daí.
    /// </summary>
    public static double Fbd(double fckMPa, CategoriaDoVergalhao aco, double diametroMm,
                             bool boaAderencia = true, double gamaC = 1.4)
    {
        // Example: fck 25 gives fctm = 0.3 × 25^(2/3) ≈ 2.56 MPa and fctd ≈ 0.7 × 2.56 / 1.4 ≈
        // 1.28 MPa.
        double fctm = fckMPa <= 50.0
            ? 0.3 * Math.Pow(fckMPa, 2.0 / 3.0)
            : 2.12 * Math.Log(1.0 + 0.11 * fckMPa);

        // fctd = fctk,inf / γc = 0,7·fctm / γc.
        double fctd = 0.7 * fctm / gamaC;

        double eta2 = boaAderencia
            ? 1.0
            : 0.7;

        // For a 40 mm bar, η3 = 0.92.
        double eta3 = diametroMm < 32.0
           ? 1.0 : (132.0 - diametroMm) / 100.0;

        return Eta1(aco) * eta2 * eta3 * fctd;
    }

    /// <summary>
    /// Ancoragem reta básica lb: max(0,25·Φ·fyd/fbd, 25·Φ), com fyd = fyk/1,15.
    /// </summary>
    public static double AncoragemBasica(double diametroMm, double fckMPa, CategoriaDoVergalhao aco,
                                         bool boaAderencia = true, double gamaC = 1.4)
    {
        double fyd = FykMPa(aco) / 1.15;
        double lb = 0.25 * diametroMm * fyd / Fbd(fckMPa, aco, diametroMm, boaAderencia, gamaC);
        // Example, CA-50 with 10 mm bars and fck 25: fyd ≈ 434.8, fbd ≈ 2.88, so lb ≈ 377 mm,
        // above the 250 mm floor.
        return Math.Max(lb, 25.0 * diametroMm);
    }

    /// <summary>
    /// Comprimento de ancoragem necessário (ABNT 9.4.2.5), já com o piso mínimo
    /// que a norma cobra depois de aplicar α e a área de aço.
    /// </summary>
    public static double AncoragemNecessaria(double diametroMm, double fckMPa, CategoriaDoVergalhao aco,
                                             bool comGancho = false, double razaoDeAreas = 1.0,
                                             bool boaAderencia = true, double gamaC = 1.4)
    {
        double basica = AncoragemBasica(diametroMm, fckMPa, aco, boaAderencia, gamaC);
        double alfa = comGancho ? 0.7 : 1.0;
        // The area ratio (required over provided) is clamped to [0, 1], so extra steel can shorten
        // the anchorage but never lengthen it.
        double necessaria = alfa * basica * Math.Clamp(razaoDeAreas, 0.0, 1.0);
        // The floor is the largest of 0.3·lb, 10·Φ and 100 mm, so a hook or extra steel never
        // takes the length below it.
        double piso = Math.Max(0.3 * basica, Math.Max(10.0 * diametroMm, 100.0));
        return Math.Max(necessaria, piso);
    }

    // ------------------------------------------------------------------
    //  Comprimentos de trespasse
    // ------------------------------------------------------------------

    /// <summary>Tabela de alfa_o,t da ABNT 9.4.2.8 pela fração de barras emendadas.</summary>
    public static double Alfa0t(double fracaoEmendada)
        => fracaoEmendada switch
        {
            <= 0.20 + 1e-9 => 1.2,
            <= 0.25 + 1e-9 => 1.4,
            <= 1.0/3.0 + 1e-9 => 1.6,
            <= 0.50 + 1e-9 => 1.8,
            _ => 2.0
        };

    /// <summary>
    /// Comprimento de trespasse de uma emenda por trespasse em barra tracionada
    /// (9.4.2.4): α_o,t · lb,nec, com o piso de 15·Φ / 200 mm junto.
    /// </summary>
    public static double TraspasseTracionada(double diametroMm, double fckMPa, CategoriaDoVergalhao aco,
                                             double fracaoEmendada = 1.0, double razaoDeAreas = 1.0,
                                             bool boaAderencia = true)
    {
        // Both lengths are taken with the default γc of 1.4, since this method has no γc
        // parameter.
        double basica = AncoragemBasica(diametroMm, fckMPa, aco, boaAderencia);
        // No hook is passed, so α stays 1.0 on the necessary length.
        double nec = AncoragemNecessaria(diametroMm, fckMPa, aco, razaoDeAreas: razaoDeAreas, boaAderencia: boaAderencia);
        double a0t = Alfa0t(fracaoEmendada);
        return Math.Max(a0t * nec, Math.Max(0.3 * a0t * basica, Math.Max(15.0 * diametroMm, 200.0)));
    }

    /// <summary>
    /// Comprimento de trespasse em barra comprimida (9.5.2.2): o maior de lb,nec,
    /// 0,6·lb e 15·Φ, e nunca menos de 200 mm.
    /// </summary>
    public static double TraspasseComprimida(double diametroMm, double fckMPa, CategoriaDoVergalhao aco,
                                              double razaoDeAreas = 1.0, bool boaAderencia = true)
    {
        double basica = AncoragemBasica(diametroMm, fckMPa, aco, boaAderencia);
        return Math.Max(AncoragemNecessaria(diametroMm, fckMPa, aco, false, razaoDeAreas, boaAderencia),
                        Math.Max(0.6 * basica, Math.Max(15.0 * diametroMm, 200.0)));
    }

    // ------------------------------------------------------------------
    //  Dobras e ganchos
    // ------------------------------------------------------------------

    /// <summary>
    /// Diâmetro interno mínimo de dobra. Em estribo: 3·Φ até 10 mm; acima
    /// disso, 4·Φ (CA-25) ou 5·Φ abaixo de 20 mm e 5·Φ (CA-25) ou 8·Φ de
    /// 20 mm para cima. Em barra: 4·Φ (CA-25), 5·Φ (CA-50) ou 6·Φ (CA-60)
    /// abaixo de 20 mm e 5·Φ (CA-25) ou 8·Φ de 20 mm para cima.
    /// </summary>
    public static double DiametroDeDobra(double diametroMm, CategoriaDoVergalhao aco, bool estribo)
    {
        if (estribo)
        {
            if (diametroMm <= 10.0 + 1e-9) return 3.0 * diametroMm;
            return diametroMm < 20.0 ? (aco == CategoriaDoVergalhao.CA25 ? 4 : 5) * diametroMm
                                    : (aco == CategoriaDoVergalhao.CA25 ? 5 : 8) * diametroMm;
        }
        return diametroMm < 20.0
            ? (aco == CategoriaDoVergalhao.CA25 ? 4 : aco == CategoriaDoVergalhao.CA60 ? 6 : 5) * diametroMm
            : (aco == CategoriaDoVergalhao.CA25 ? 5 : 8) * diametroMm;
    }

    /// <summary>
    /// Ponta reta depois do ângulo de dobra: 2·Φ, 4·Φ ou 8·Φ (9.4.2.3/9.5.2.1)
    /// para semicircular, agudo e reto respectivamente.
    /// </summary>
    public static double PontaRetaDoGancho(double diametroMm, GanchoDaBarra gancho) => gancho switch
    {
        GanchoDaBarra.Semicircular => 2.0 * diametroMm,
        GanchoDaBarra.Agudo45      => 4.0 * diametroMm,
        GanchoDaBarra.Reto90       => 8.0 * diametroMm,
        _ => 0.0
    };

    /// <summary>
    /// Ponta reta de um ramo de estribo: 5·Φ ou 50 mm, o que for maior; com
    /// ângulo reto, 10·Φ ou 70 mm. <see cref="PontaRetaDoGancho"/> serve à
    /// barra livre.
    /// </summary>
    public static double PontaRetaDoGanchoDoEstribo(double diametroMm, bool anguloReto = false)
        => anguloReto ? Math.Max(10.0 * diametroMm, 70.0) : Math.Max(5.0 * diametroMm, 50.0);

    /// <summary>Acréscimo de comprimento por ponta em relação à barra reta.</summary>
    public static double AcrescimoDoGancho(double diametroMm, CategoriaDoVergalhao aco, GanchoDaBarra gancho)
    {
        if (gancho == GanchoDaBarra.Nenhum) return 0.0;
        // The radius is measured to the bar axis: half the bend diameter plus half the bar.
        double r = DiametroDeDobra(diametroMm, aco, false) / 2.0 + diametroMm / 2.0;
        // The arc is taken as 180°, 135° or 90°; the acute 45° hook uses a 135° bend.
        double arco = gancho == GanchoDaBarra.Semicircular ? Math.PI
                    : gancho == GanchoDaBarra.Agudo45     ? Math.PI / 4.0 * 3.0
                    : Math.PI / 2.0;
        // This returns the arc plus the straight tail, without taking off any length already
        // counted in the straight bar.
        return arco * r + PontaRetaDoGancho(diametroMm, gancho);
    }

    // ------------------------------------------------------------------
    //  Estribos e grampos
    // ------------------------------------------------------------------

    /// <summary>
    /// Comprimento desenvolvido de um estribo retangular: contorno no eixo
    /// da barra com os quatro cantos arredondados e dois ganchos de 135°
    /// com a ponta de 5·Φ ou 50 mm.
    /// </summary>
    public static double ComprimentoDoEstribo(double larguraMm, double alturaMm, double cobrimentoMm,
                                              double diametroMm, CategoriaDoVergalhao aco)
    {
        // medidas no eixo da barra, descontado o cobrimento de cada lado
        double largura = larguraMm - 2 * cobrimentoMm - diametroMm;
        // Width and height are measured to the bar axes, so one full Φ comes off as well as the
        // two covers.
        double altura  = alturaMm  - 2 * cobrimentoMm - diametroMm;

        // A section too small for the cover and the bar gives zero and not a negative length.
        if (largura <= 0 || altura <= 0) return 0.0;
        double ri = DiametroDeDobra(diametroMm, aco, true) / 2.0 + diametroMm / 2.0;
        // The four straight corners (8·r) are replaced by one full circle of arcs (2πr).
        double contorno = 2 * (largura + altura) - 8 * ri + 2 * Math.PI * ri;
        // One 90° corner arc is taken off and replaced by two 135° hook bends, each with a tail of
        // 5·Φ or at least 50 mm.
        double ganchos = -Math.PI / 2.0 * ri + 2 * (3 * Math.PI / 4.0 * ri) + 2 * PontaRetaDoGanchoDoEstribo(diametroMm);
        return ArredondarCm(contorno + ganchos);
    }

    /// <summary>Grampo em U: lado livre + duas dobras de 135° + ponta de cada lado.</summary>
    public static double ComprimentoDoGrampo(double vaoMm, double diametroMm, CategoriaDoVergalhao aco)
    {
        double ri = DiametroDeDobra(diametroMm, aco, true) / 2.0 + diametroMm / 2.0;
        // The clear span is measured between the bar faces; adding Φ and taking off the two bend
        // radii gives the straight back on the axis.
        double lado = vaoMm + diametroMm - 2 * ri;
        return ArredondarCm(Math.Max(0.0, lado) + 2 * (3.0 * Math.PI / 4.0 * ri + PontaRetaDoGanchoDoEstribo(diametroMm)));
    }

    /// <summary>
    /// Rounds up to the next 10 mm; the tolerance keeps values like 850.0000001 from becoming 860.
    /// </summary>
    public static double ArredondarCm(double mm) => Math.Ceiling(mm / 10.0 - 1e-9) * 10.0;
}
