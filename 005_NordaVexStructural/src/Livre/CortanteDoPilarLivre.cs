using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Livre;

/// <summary>Resultado do cortante de um pilar: estribo, espaçamento, verificação da biela (pior caso) e da armadura transversal.</summary>
public sealed record CortanteDoPilar(
    double EstriboM, double EspacamentoM, bool BielaPassa, bool Passa,
    double VSdBiela, double VRd2, string DirecaoDaBiela,
    double AswNecessariaCm2PorM, double AswProvidaCm2PorM,
    double VSdArmadura, double VRd3, string Conta);

/// <summary>Cortante do pilar: percorre os diâmetros comerciais de estribo, do mínimo exigido pelas barras longitudinais até 12,5 mm,
/// e verifica cada combinação nos dois planos (forte e fraco).
///
/// São duas verificações de cortante (NBR 6118):
///
///  • Biela de concreto comprimida: VRd2 = 0,27·αv2·fcd·bw·d, αv2 = 1 − fck/250 (fck em MPa).
///
///  • Armadura transversal: Asw/s = (Vsd − Vc)/(0,9·d·fywd), com fywd = fyd limitado a 435 MPa. Vc0 = 0,6·fctd·bw·d;
///    com compressão axial, Vc = Vc0·(1 + M0/MSd) ⩽ 2·Vc0, com M0 = N/1,4·h/6. Para TRAÇÃO, Vc = 0.
///    Sempre se dá a armadura mínima: Asw,mín/s = 0,2·(fct,m/fywk)·bw.
///
///  A altura útil é d = h − (cobrimento + ø estribo + ø longitudinal/2). Devolve o primeiro diâmetro que passa; se a biela não passa, para.</summary>
public static class CortanteDoPilarLivre
{
    /// <summary>Coeficiente 1,4 usado para fctd e para o M0 a partir de N.</summary>
    public const double GamaFParaM0 = 1.4;
    const double EspacamentoMinimoM = 0.05;

    /// <param name="s">Seção do pilar (descreve concreto, aço e dimensões).</param>
    /// <param name="longitudinal">Barras longitudinais da seção — para o cobrimento e o diâmetro mínimo de estribo.</param>
    public static CortanteDoPilar Dimensionar(SecaoRetangular s, RebarSize longitudinal, IReadOnlyList<EsforcosDeCortanteDoPilar> combos)
    {
        var c = s.Concreto;
        var αv2 = 1 - Unidades.ParaMPa(c.Fck) / 250.0;
        var fctkInf = c.FctkInf / GamaFParaM0;   // fctd = fctk,inf/γc
        // The steel design strength is capped at 435 MPa, in kPa like the other stresses here.
        var fyd = Math.Min(s.Aco.Fyd, 435_000);
        var (phiMinimo, espacamentoMaximo, _) = Nbr6118Column.Estribos(s, longitudinal);   // o estribo mínimo e o espaçamento máximo do pilar
        // The ±1e-9 tolerance keeps the end diameters in the list despite floating-point error.
        RebarSize[] estribosComerciais = RebarSize.Comerciais.Where(b => b.Diametro >= phiMinimo - 1e-9 && b.Diametro <= 0.0125 + 1e-9).ToArray();
        double Altura(double phiEstribo) => s.Cobrimento + phiEstribo + longitudinal.Diametro / 2;
        CortanteDoPilar? ruim = null;
        foreach (var ramo in estribosComerciais)
        {
            var dLinha = Altura(ramo.Diametro);
            var dForte = s.H - dLinha;
            var dFraco = s.B - dLinha;
            var vrd2Forte = 0.27 * αv2 * c.Fcd * s.B * dForte;
            var vrd2Fraco = 0.27 * αv2 * c.Fcd * s.H * dFraco;
            var rhoSwMin = 0.2 * c.Fctm / s.Aco.Fyk;

            var maiorAsw = 0.0;
            var maiorRazaoBiela = 0.0;
            var vsdBiela = 0.0;
            // MaxValue marks "no strut case found"; the result maps it back to 0.
            var vrd2Biela = double.MaxValue;
            var ContaBiela = "";
            var vsdArmadura = 0.0;
            var vcArmadura = 0.0;
            var ContaAsw = "";

            foreach (var e in combos)
            {
                // A biela é verificada no plano de maior razão VSd/VRd2, a armadura no de maior Asw/s.
                var planos = new[]
                {
                    // VForte: bw = b, d = h − d'; VFraco: bw = h, d = b − d'.
                    (Vsd: e.VForte, Msd: e.MForte, Bw: s.B, d: dForte,   H: s.H, Vrd2: vrd2Forte, Descrição: "plano forte (altura h)"),
                    (Vsd: e.VFraco, Msd: e.MFraco, Bw: s.H, d: dFraco, H: s.B, Vrd2: vrd2Fraco, Descrição: "plano fraco (largura b)"),
                };
                foreach (var (Vsd, Msd, Bw, d, H, Vrd2, Descrição) in planos)
                {
                    // Planes without shear are skipped, so a combination set with no shear leaves
                    // both worst cases at their initial values.
                    if (Vsd <= 1e-9) continue;

                    var Vc0 = 0.6 * fctkInf * Bw * d;
                    double vc = 0;
                    // Only compression adds to Vc; with zero or tensile Nd, vc stays 0 and the
                    // steel carries all of Vsd.
                    if (e.Nd > 0)
                    {
                        // Vc = Vc0·(1 + M0/MSd) ⩽ 2·Vc0
                        var M0 = e.Nd / GamaFParaM0 * H / 6;
                        // With compression but no moment, M0/MSd has no bound, so Vc takes its
                        // 2·Vc0 ceiling directly.
                        vc = Msd > 1e-9 ? Math.Min(Vc0 * (1 + M0 / Msd), 2 * Vc0) : 2 * Vc0;
                    }

                    var asw = Math.Max(0, Vsd - vc) / (0.9 * d * fyd);
                    // The tolerance lets a later plane or combination with equal Asw/s take over
                    // the reported worst case, so ties go to the last one checked.
                    if (asw > maiorAsw - 1e-15)
                    {
                        maiorAsw = Math.Max(maiorAsw, asw); vsdArmadura = Vsd; vcArmadura = vc;
                        ContaAsw = $"{e.Combinacao}, {Descrição}: Vsd = {Vsd:0.#} kN; Vc = {vc:0.#} kN"
                                 + (e.Nd > 0 ? $" (Vc0 = {Vc0:0.#} kN, M0 = {e.Nd / GamaFParaM0 * H / 6:0.##} kN·m, MSd = {Msd:0.##} kN·m)" : " (tração: Vc = 0)");
                    }
                    if (Vsd / Vrd2 > maiorRazaoBiela)
                    {
                        maiorRazaoBiela = Vsd / Vrd2;
                        vsdBiela = Vsd;
                        vrd2Biela = Vrd2;
                        ContaBiela = e.Combinacao + ", " + Descrição;
                    }
                }
            }

            // Armadura transversal mínima: Asw,mín/s = ρsw·bw = 0,2·(fct,m/fywk)·bw.
            var minimo = rhoSwMin * Math.Max(s.B, s.H);
            var aswNecessaria = Math.Max(maiorAsw, minimo);
            var areaDeDoisRamos = 2 * ramo.Area;
            // Spacing is the two-leg area over the required Asw/s, floored to whole centimetres so
            // the provided steel is never below the demand. Example: 2·0.503 cm² over 6 cm²/m
            // gives 0.1676 m, rounded down to 0.16 m.
            var espacamento = aswNecessaria > 1e-12 ? Math.Floor(areaDeDoisRamos / aswNecessaria * 100 + 1e-9) / 100 : espacamentoMaximo;
            espacamento = Math.Min(espacamento, espacamentoMaximo);
            var atendeEspacamento = espacamento >= EspacamentoMinimoM - 1e-9;
            // The spacing is clamped to the construction minimum for reporting, but the diameter
            // is still flagged as failing.
            if (!atendeEspacamento) espacamento = EspacamentoMinimoM;   // abaixo do mínimo construtivo: adota-se o mínimo e o estribo não passa

            // The small margin above 1 keeps a ratio that is exactly 1 from failing because of
            // rounding.
            var passaBiela = maiorRazaoBiela <= 1.000000001;
            var AswProvida = areaDeDoisRamos / espacamento;   // dois ramos por espaçamento

            var detalhamento = $"biela: VRd2 = 0,27·αv2·fcd·bw·d, αv2 = {αv2:0.###}; pior {ContaBiela}: VSd = {vsdBiela:0.#} kN de {vrd2Biela:0.#} kN. "
                             + $"Armadura: pior {ContaAsw}; Asw/s = (VSd − Vc)/(0,9·d·fywd) = {maiorAsw * 1e4:0.##} cm²/m, mínima ρsw,mín·bw = {minimo * 1e4:0.##} cm²/m; "
                             + $"estribo fechado ø{ramo.DiametroMm:0.#} c/ {espacamento * 100:0} cm = {AswProvida * 1e4:0.##} cm²/m";

            var resultado = new CortanteDoPilar(
                ramo.Diametro, espacamento, passaBiela, passaBiela && atendeEspacamento,
                vsdBiela, vrd2Biela == double.MaxValue ? 0 : vrd2Biela,
                ContaBiela, aswNecessaria * 1e4, AswProvida * 1e4, vsdArmadura, vcArmadura,
                detalhamento);
            ruim = resultado;
            // The loop runs from the thinnest tie upward, so the first passing diameter is also
            // the smallest one that passes.
            if (resultado.Passa) return resultado;
            // A thicker tie increases d' and so lowers d and VRd2; once the strut fails, every
            // later diameter fails too.
            if (!passaBiela) return resultado;   // a biela não passa: estribos maiores reduzem d e também não passariam
        }
        // Reached only when no commercial diameter lies between the minimum and 12.5 mm; the
        // default result then reports a pass with zero loads.
        return ruim ?? new CortanteDoPilar(phiMinimo, espacamentoMaximo, true, true, 0, 0, "", 0, 0, 0, 0, "sem cortante nas combinações");
    }
}
