using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Flecha imediata em um vão da viga contínua, conforme NBR 6118:2023 - §17.3.2.1 (Branson
/// modificado) e da <b>flecha diferida</b> pelo §17.3.2.1.3.
/// </summary>
/// <remarks>
/// <para><b>Flecha imediata:</b> a rigidez equivalente de cada posição — momento de fissuração
/// 1.5·fct,m·Ic / yt (§17.3.1) — é
/// <c>EIeq,x = min{Ecs·Ic ; Ecs·(M_r/M_a)³·Ic + (1 − (M_r/M_a)³)·Ecs·II_x}</c>
/// (Eq. 17.15). A viga tem a rigidez ponderada <c>0.15·EIeq(esq) + 0.15·EIeq(dir) + 0.7·EIeq(centro)</c>,
/// e o vão é submetido ao par de momentos de extremidade da análise com a carga do vão — a
/// combinação quase permanente G + ψ2·Q. O estádio II usa a relação α = Es/Ecs com Es = 210 GPa;
/// em barras lisas multiplica-se o momento de fissuração por 0.5.</para>
/// <para><b>Flecha diferida:</b> o fator de fluência do concreto
/// <c>ξ(t) = 0.68·0.996^t·t^0.32</c> (t em meses, valendo 2 acima de 70 meses) e
/// <c>αf = [ξ(t) − ξ(t0)] / (1 + 50·ρ')</c>, com ρ' a taxa de armadura de compressão da seção do
/// meio do vão. A flecha total, <c>δt = δi·(1 + αf)</c>, é conferida contra o limite do ELS-DEF
/// de aceitabilidade sensorial <b>L/250</b> (Tabela 13.3).</para>
/// </remarks>
public sealed record FlechaDoVao(
    double Imediata, double AlfaF, double Total, double Limite, double RigidezEquivalente,
    bool Passa, string Conta);

/// <summary>
/// Abertura de fissura em um vão da viga contínua, conforme NBR 6118:2023 - §17.3.3.2 (combinação
/// frequente) e Tabela 13.4.
/// </summary>
/// <remarks>
/// <para>A tensão na armadura <c>σs = α·M·(d − x)/I_II</c> sai do estádio II fissurado com
/// α = Es/Ecs. ρri = Ap/Acri, com Acri a área do entorno da barra limitada a
/// c + 5 mm + ϕl/2 + 7.5·ϕl na altura (e a h − x) e ao menor entre o espaçamento das barras e
/// 15·ϕl na largura; wk,calc = min{ϕ/(12.5·η1)·σs/Es·3·σs/fctm ; ϕ/(12.5·η1)·σs/Es·(4/ρri + 45)}
/// da Eq. 17.30.</para>
/// </remarks>
public sealed record AberturaDeFissura(
    double TensaoNaArmaduraMpa, double WkMm, double LimiteMm, bool Passa, string Conta);

/// <summary>
/// Flecha imediata — Branson modificado, §17.3.2.1 — e flecha diferida — fator de fluência,
/// §17.3.2.1.3 — em cada vão de uma viga contínua de concreto armado, e abertura de fissura
/// (NBR 6118:2023).
/// </summary>
public static class VigaContinuaServico
{
    /// <summary>Fator α da seção retangular no momento de fissuração α·fct·Ic / yt.</summary>
    const double Alfa = 1.5;

    /// <summary>Momento de fissuração 1.5·fct·Ic / yt, com fct,m para deformação e fctk,inf caso contrário (§17.3.1).</summary>
    public static double MomentoDeFissuracao(SecaoDeServico s, ConcreteGrade c, bool paraDeformacao = true)
    {
        double ic = s.Bw * Math.Pow(s.H, 3) / 12.0;
        double f = paraDeformacao ? c.Fctm : c.FctkInf;
        // For a rectangle yt = H/2, the distance from the centroid to the tension face.
        return Alfa * f * ic / (s.H / 2.0);
    }

    /// <summary>Inércia bruta Ic = bw·H³/12 da seção (NBR 6118:2023 §17.3.1).</summary>
    public static double InerciaBruta(SecaoDeServico s) => s.Bw * Math.Pow(s.H, 3) / 12.0;

    /// <summary>Inércia II e linha neutra do estádio II fissurado, com α = 210 GPa / Ecs.</summary>
    public static (double X, double I) EstadioII(SecaoDeServico s, ConcreteGrade c)
    {
        double alfa = RebarGrade.Es / c.Ecs;
        double half = s.Bw / 2.0;
        // Compression steel enters with α − 1 because the concrete it displaces is already counted
        // in the compressed block.
        double a = (alfa - 1) * s.AsCompressao + alfa * s.AsTracao;
        double b = -(alfa - 1) * s.AsCompressao * s.DLinha - alfa * s.AsTracao * s.D;
        // Positive root of the neutral-axis equation Bw/2·x² + a·x + b = 0, where the cracked
        // transformed section has zero first moment about x. Because b is negative, the
        // discriminant exceeds a² and this root is always positive.
        double x = (-a + Math.Sqrt(a * a - 4.0 * half * b)) / (2.0 * half), i = s.Bw * x * x * x / 3.0
            + (alfa - 1) * s.AsCompressao * Math.Pow(x - s.DLinha, 2) + alfa * s.AsTracao * Math.Pow(s.D - x, 2);
        return (x, i);
    }

    /// <summary>
    /// Rigidez equivalente Ecs·(M_r/M_a)³·Ic + (1 − (M_r/M_a)³)·Ecs·II_x, limitada a Ecs·Ic
    /// (Eq. 17.15); abaixo do momento de fissuração vale a bruta Ecs·Ic.
    /// </summary>
    public static double RigidezEquivalente(double ma, SecaoDeServico s, ConcreteGrade c, bool barrasLisas = false)
    {
        // The magnitude is used so hogging support moments and sagging midspan moments go through
        // the same cracking check.
        double mr = MomentoDeFissuracao(s, c) * (barrasLisas ? 0.5 : 1.0), ic = InerciaBruta(s), ecIc = c.Ecs * ic, m = Math.Abs(ma);
        // At or below the cracking moment the section is uncracked and keeps the gross stiffness.
        // The 1e-12 absorbs rounding at equality.
        if (m <= mr + 1e-12)
            return ecIc;
        double k = Math.Pow(mr / m, 3), ii = EstadioII(s, c).I;
        // The cap keeps the equivalent stiffness from ever exceeding the gross Ecs·Ic.
        return Math.Min(c.Ecs * (k * ic + (1 - k) * ii), ecIc);
    }

    /// <summary>Fator de fluência ξ(t) = 0.68·0.996^t·t^0.32, t em meses, valendo 2 acima de 70 meses.</summary>
    public static double Xi(double tMeses) => tMeses <= 0 ? 0 : tMeses > 70
        ? 2.0
        : 0.68 * Math.Pow(0.996, tMeses) * Math.Pow(tMeses, 0.32);

    /// <summary>αf = [ξ(t) − ξ(t0)] / (1 + 50·ρ'), t0 = 1 mês e t = 70 meses por default.</summary>
    public static double AlfaF(double rhoLinha, double t0Meses = 1, double tMeses = 70) =>
        (Xi(tMeses) - Xi(t0Meses)) / (1 + 50 * rhoLinha);

    /// <summary>
    /// Flecha imediata e a diferida no vão <paramref name="indice"/> — a
    /// <b>combinação quase permanente</b> G + ψ2·Q (ψ2 = 0.3 por default) — sob a rigidez
    /// ponderada 0.15·EIeq,esq + 0.15·EIeq,dir + 0.7·EIeq,centro, contra o limite L/250 do
    /// ELS-DEF, Tabela 13.3.
    /// </summary>
    public static FlechaDoVao Flecha(
        IReadOnlyList<VaoDaViga> vaos, int indice, ArmaduraDoVao armadura, ConcreteGrade c,
        double psi2 = 0.3, double t0Meses = 1, double tMeses = 70, bool barrasLisas = false)
    {
        double[] w = vaos.Select(v => v.G + psi2 * v.Q).ToArray();
        var (ea, ed) = VigaContinua.MomentosNasPontas(vaos, w);
        double l = vaos[indice].Comprimento, gm = w[indice];
        // Midspan moment is the simply supported wl²/8 plus the mean of the end moments. For
        // example, w = 20 kN/m and l = 6 m give 90. End moments of −60 and −40 then give mc = 40.
        double mc = gm * l * l / 8 + (ea[indice] + ed[indice]) / 2;
        double eiEsq = RigidezEquivalente(ea[indice], armadura.ApoioEsquerdo, c, barrasLisas),
               eiMeio = RigidezEquivalente(mc, armadura.Meio, c, barrasLisas),
               eiDir = RigidezEquivalente(ed[indice], armadura.ApoioDireito, c, barrasLisas);
        double eiEq = 0.15 * eiEsq + 0.15 * eiDir + 0.7 * eiMeio;
        // The wl⁴ term is the simply supported deflection. The second term adds the end-moment
        // effect, so negative (hogging) end moments reduce the deflection.
        double imediata = 5 * gm * Math.Pow(l, 4) / (384 * eiEq) + (ea[indice] + ed[indice]) * l * l / (16 * eiEq);
        // ρ' is taken only from the midspan section, using bw·d as the reference area.
        double rhoLinha = armadura.Meio.AsCompressao / (armadura.Meio.Bw * armadura.Meio.D);
        // With the defaults, ξ(70) = 2 and ξ(1) = 0.68·0.996 ≈ 0.677. With no compression steel
        // this gives αf ≈ 1.32, so the total deflection is about 2.32 times the immediate one.
        double af = AlfaF(rhoLinha, t0Meses, tMeses), total = imediata * (1 + af), limite = l / 250;
        string conta = $"EIeq = {eiEq:0} kN·m² (apoios {eiEsq:0}/{eiDir:0}, meio {eiMeio:0}); δ imediata = {imediata * 1e3:0.0} mm; αf = {af:0.00} (ρ' = {rhoLinha:0.0000}); " +
                       $"δ total = {total * 1e3:0.0} mm contra ℓ/250 = {limite * 1e3:0.0} mm (Tabela 13.3)";
        return new FlechaDoVao(imediata, af, total, limite, eiEq, total <= limite + 1e-12, conta);
    }

    /// <summary>Limite wlim da Tabela 13.4 em função da classe de agressividade ambiental (CAA).</summary>
    public static double LimiteDeAberturaMm(int classeDeAgressividade) => classeDeAgressividade switch
    {
        1 => 0.4,
        2 or 3 => 0.3,
        _ => 0.2
    };

    /// <summary>
    /// Abertura de fissura na <b>combinação frequente</b> (NBR 6118:2023 §17.3.3.2) na seção de
    /// momento <paramref name="momentoFrequente"/> do vão: σs do estádio II fissurado, ρri da
    /// área de uma barra sobre Acri, wk,calc pela Eq. 17.30, contra o wlim da Tabela 13.4.
    /// </summary>
    public static AberturaDeFissura Fissura(
        double momentoFrequente, SecaoDeServico s, ConcreteGrade c, RebarGrade aco,
        double diametroM, double cobrimentoM, int classeDeAgressividade)
    {
        var (x, ii) = EstadioII(s, c);
        double sigmaS = 2.1e8 / c.Ecs * Math.Abs(momentoFrequente) * (s.D - x) / ii, sigmaSmpa = Unidades.ParaMPa(sigmaS);
        double aP = Math.PI * diametroM * diametroM / 4.0, area = s.AsTracao, bw = s.Bw;
        // Bar count is As divided by one bar's area, rounded up, with at least one bar. The 1e-9
        // stops an exact multiple from rounding up to an extra bar.
        int barras = Math.Max(1, (int)Math.Ceiling(area / aP - 1e-9));
        // The width of Acri per bar is the share of bw, capped at 15·ϕ.
        double spacing = Math.Min(bw / barras, 15 * diametroM);
        // The height of Acri is capped at h − x so it never extends into the compressed zone.
        double acri = Math.Min(cobrimentoM + 0.005 + diametroM / 2 + 7.5 * diametroM, s.H - x) * spacing;
        // ρri relates a single bar's area to its own Acri, not the total steel to the total area.
        double rho = aP / acri, w1 = diametroM / (12.5 * aco.Eta1) * sigmaS / 2.1e8;
        double w2 = w1 * 3 * sigmaS / c.Fctm, w3 = w1 * (4 / rho + 45);
        // Multiplying by 1e3 converts the crack width from metres to millimetres. The smaller of
        // the two Eq. 17.30 expressions governs.
        double wk = Math.Min(w2, w3) * 1e3;
        double limite = LimiteDeAberturaMm(classeDeAgressividade);
        string conta = $"σs = {sigmaSmpa:0} MPa (estádio II, x = {x * 100:0.0} cm); ρri = {rho:0.0000}; wk = min({w2 * 1e3:0.000}; {w3 * 1e3:0.000}) = {wk:0.000} mm contra {limite:0.0} mm (Tabela 13.4, CAA {classeDeAgressividade})";
        return new AberturaDeFissura(sigmaSmpa, wk, limite, wk <= limite + 1e-9, conta);
    }
}
