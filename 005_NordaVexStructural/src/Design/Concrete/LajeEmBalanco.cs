using System;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>Resultado do dimensionamento de uma laje em balanço.</summary>
/// <param name="BalancoM">Balanço l (m).</param>
/// <param name="H">h (m).</param>
/// <param name="D">d (m).</param>
/// <param name="GamaN">γn (≥ 1,0).</param>
/// <param name="MdKnMPorM">Md do balanço majorado por γn e γf (kN.m/m).</param>
/// <param name="VdKnPorM">Vd majorado por γn e γf (kN/m).</param>
/// <param name="Negativa">Armadura negativa sobre o balanço.</param>
/// <param name="SecundariaCm2PorM">≥ 0,2 × principal negativa, mínimo 0,9 cm²/m.</param>
/// <param name="InferiorDeSegurancaCm2PorM">γf × reação permanente na borda / fyd (cm²/m).</param>
/// <param name="VRd1KnPorM">Cortante sem armadura de cisalhamento (kN/m).</param>
/// <param name="CortantePassa">Vd ≤ VRd1.</param>
/// <param name="ReacaoGKnPorM">(G + PP)·l + guarda-corpo na borda, sem majorar (kN/m).</param>
/// <param name="ReacaoQKnPorM">Q·l + sobrecarga na borda, sem majorar (kN/m).</param>
/// <param name="TorqueGKnMPorM">(G + PP)·l²/2 + guarda-corpo·l, sem majorar (kN·m/m).</param>
/// <param name="TorqueQKnMPorM">Q·l²/2 + sobrecarga na borda·l + F·hF, sem majorar (kN·m/m).</param>
public sealed record ResultadoDaLajeEmBalanco(double BalancoM, double H, double D, double GamaN,
    double MdKnMPorM, double VdKnPorM, BarrasDaLaje Negativa, double SecundariaCm2PorM,
    double InferiorDeSegurancaCm2PorM, double VRd1KnPorM, bool CortantePassa,
    double ReacaoGKnPorM, double ReacaoQKnPorM, double TorqueGKnMPorM, double TorqueQKnMPorM,
    System.Collections.Generic.IReadOnlyList<string> Avisos)
{
    /// <summary>Sem avisos, cortante OK e armadura negativa escolhida.</summary>
    public bool Passa => Avisos.Count == 0 && CortantePassa && Negativa != null;
}

/// <summary>Laje em balanço: carga permanente + sobrecarga, M_d = γn·γf·(G·l²/2 + PP·l + guarda-corpo·l + Q·l²/2 + Qborda·l + F·hF).</summary>
public static class LajeEmBalanco
{
    /// <summary>Espessura mínima (10 cm) para o balanço.</summary>
    public const double EspessuraMinimaM = 0.10;

    /// <summary>
    /// The same 1.4 serves as γf on loads and as γc when fctk,inf is reduced to fctd.
    /// </summary>
    private const double Gama = 1.4;

    /// <summary>γn (5.1.2.1): max(1; 1,95 − 0,05·h[cm]).</summary>
    public static double GamaN(double hM) => System.Math.Max(1.0, 1.95 - 0.05 * hM * 100.0);

    /// <summary>Menor espessura (10 a 30 cm, passo 1 cm) que atende o balanço.</summary>
    public static ResultadoDaLajeEmBalanco Dimensionar(double balancoM, CargasDoBalanco cargas, NordaVex.Structural.Materials.ConcreteGrade c,
        NordaVex.Structural.Materials.RebarGrade aco, double cobrimentoM = 0.025)
    {
        ResultadoDaLajeEmBalanco ultimo = null;
        // The tolerance on 0.30 keeps the 30 cm step in spite of floating-point drift from
        // repeated 0.01 additions.
        for (double h = EspessuraMinimaM; h <= 0.300000001; h += 0.01)
        {
            ultimo = Para(balancoM, h, cargas, c, aco, cobrimentoM);
            // Returns the first passing thickness, so it is the thinnest one in the range.
            if (ultimo.Passa) return ultimo;
        }
        // The loop always runs at least once, so ultimo is not null here. The last (30 cm) result
        // is kept and a closing warning is appended.
        var l = ultimo.Avisos;
        var todos = new string[l.Count + 1];
        int i = 0;
        foreach (var a in l) todos[i++] = a;
        todos[i] = "Nenhuma espessura até 30 cm atende o balanço: reduza o vão ou apoie a borda.";
        return ultimo with { Avisos = todos };
    }

    /// <summary>Uma espessura.</summary>
    public static ResultadoDaLajeEmBalanco Para(double l, double h, CargasDoBalanco cg, NordaVex.Structural.Materials.ConcreteGrade c,
        NordaVex.Structural.Materials.RebarGrade aco, double cobrimentoM = 0.025)
    {
        var avisos = new System.Collections.Generic.List<string>();
        // The result is 1.45 at 10 cm and falls to 1.0 from 19 cm on.
        double gn = GamaN(h);
        double pp = LajeUmaDirecao.PesoProprioKnM2(h);
        double gk = cg.PermanenteKnM2 + pp;
        double qk = cg.SobrecargaKnM2;
        // Cargas na borda do balanço, sem majorar.
        double reacaoGKnPorM = gk * l + cg.PesoDoGuardaCorpoKnM;
        double reacaoQKnPorM = qk * l + cg.SobrecargaNaBordaKnM;
        double torqueGKnMPorM = (gk * l * l / 2.0) + (cg.PesoDoGuardaCorpoKnM * l);
        // The horizontal force F applied at height hF adds a moment but no vertical reaction.
        double torqueQKnMPorM = (qk * l * l / 2.0) + (cg.SobrecargaNaBordaKnM * l) + (cg.ForcaHorizontalKnM * cg.AlturaDaForcaM);
        // Both load groups take the same γn·γf. For example, with 1.45 × 1.4 = 2.03, a 10 kN·m/m
        // characteristic moment becomes 20.3.
        double md = gn * Gama * (torqueGKnMPorM + torqueQKnMPorM);
        double vd = gn * Gama * (reacaoGKnPorM + reacaoQKnPorM);
        // The effective depth subtracts cover plus 5 mm, taken as half of a bar.
        double d = h - cobrimentoM - 0.005;
        var flex = VigaContinua.Flexao(md, 1.0, d, 0.030, c, aco);
        double asMin = VigaContinua.ArmaduraMinima(1.0, h, d, c, aco);
        if (flex.ComDupla) avisos.Add("A laje em balanço pede armadura dupla: aumente a espessura.");
        // Converts m²/m to cm²/m, which is the unit LajeUmaDirecao.Escolher works in.
        double asm2PorM = System.Math.Max(flex.AsTracao, asMin) * 1e4;
        BarrasDaLaje negativa = LajeUmaDirecao.Escolher(asm2PorM, h);
        if (negativa == null)
            avisos.Add("Nenhuma bitola da lista dá a armadura do balanço com espaçamento de 7 a 20 cm: aumente a espessura.");
        // V_Rd1 ≥ V_d (19.4.1) na faixa de 1 m.
        double fctd = c.FctkInf / Gama;
        double df = System.Math.Max(1.0, 1.6 - d);
        // Uses the steel actually chosen when there is one; otherwise it falls back to the
        // required area. The ratio is capped at 2%.
        double ro = System.Math.Min((negativa?.AsCm2PorM ?? asm2PorM) * 1e-4 / d, 0.02);
        double vRd1 = 0.25 * fctd * df * (1.2 + 40.0 * ro) * d;
        // The tolerance of 1e-9 lets a shear exactly at capacity count as a pass.
        bool cortPassa = vd <= vRd1 + 1e-9;
        if (!cortPassa) avisos.Add($"Cortante {vd:0.0} kN/m acima de VRd1 = {vRd1:0.0} kN/m (19.4.1): aumente a espessura (laje sem estribo).");
        double sec = System.Math.Max(0.2 * (negativa?.AsCm2PorM ?? asm2PorM), System.Math.Max(0.9, 0.5 * asMin * 1e4));
        // The yield stress is capped at 435 MPa (in kN/m²) for the bottom safety steel.
        double fydS = System.Math.Min(aco.Fyd, 435e3);
        // Only the factored permanent edge reaction is counted; live load is excluded.
        double inferiorDeSeg = Gama * reacaoGKnPorM / fydS * 1e4;
        return new ResultadoDaLajeEmBalanco(l, h, d, gn, md, vd, negativa, sec, inferiorDeSeg, vRd1, cortPassa,
            reacaoGKnPorM, reacaoQKnPorM, torqueGKnMPorM, torqueQKnMPorM, avisos);
    }
}
