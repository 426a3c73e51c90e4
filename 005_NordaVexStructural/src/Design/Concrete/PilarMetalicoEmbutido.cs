namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Pilar metálico embutido no bloco de concreto: comprimento de embutimento para momento e
/// cortante, contato do pé do pilar com o concreto e avisos de detalhamento.
/// </summary>
public static class PilarMetalicoEmbutido
{
    /// <summary>Cobrimento de concreto abaixo da ponta e nos lados do perfil embutido (m).</summary>
    public const double CobrimentoMinimoM = 0.15;

    /// <summary>Embutimento mínimo, em múltiplos da maior dimensão da seção.</summary>
    public const double MinimoPorAltura = 1.5;

    /// <summary>
    /// Embutimento exigido por um momento e uma cortante, com o concreto reagindo a
    /// <paramref name="sigma"/> sobre a <paramref name="largura"/>: devolve o comprimento,
    /// a reação junto à face do bloco e a reação junto à ponta.
    /// </summary>
    public static (double L, double F1, double T) ParaMomentoECortante(double momento, double cortante, double largura, double sigma)
    {
        // A floor on the bearing capacity per metre prevents division by zero when the width or
        // strength is zero.
        double m = Math.Abs(momento), v = Math.Abs(cortante), vMax = Math.Max(sigma * largura, 1e-9);
        // With no moment and no shear no embedment is required and both reactions are zero.
        if (m < 1e-9 && v < 1e-9) return (0, 0, 0);
        double f2 = m + v * v / (2 * vMax);
        double t = Math.Sqrt(vMax * f2);
        // For M = 100 kN·m, V = 0 and vMax = 1000 kN/m: f2 = 100, T = 316.2 kN, L = 2·√0.1 ≈ 0.632
        // m and F1 = 316.2 kN.
        return (v / vMax + 2 * Math.Sqrt(f2 / vMax), v + t, t);
    }

    /// <summary>
    /// Dimensiona o embutimento do perfil no bloco para as cargas últimas dadas: em cada carga,
    /// o maior comprimento entre as duas direções (ou a resultante na menor largura, quando há
    /// momento nas duas); adotado o maior entre o calculado e o mínimo, de 5 em 5 cm.
    /// </summary>
    public static (EmbutimentoDoPilar embutimento, ResultadoDaVerificacao relatorio) Dimensionar(string nome, string perfil,
        double alturaM, double larguraM,
        IReadOnlyList<CargaNaSapata> ultimo,
        NordaVex.Structural.Materials.ConcreteGrade concreto, NordaVex.Structural.Materials.RebarGrade aco)
    {
        // The concrete bearing stress is 0.85·fcd in kN/m², divided by 1000 only when written in
        // MPa.
        double sigma = 0.85 * concreto.Fcd;
        double lExigido = 0, csSap = 0, csPnt = 0, nMin = 0, nMax = 0;
        foreach (CargaNaSapata c in ultimo)
        {
            nMax = Math.Max(nMax, c.N);
            // nMin holds the largest tension as a positive value and stays 0 when every normal is
            // compressive.
            nMin = Math.Max(nMin, -c.N);
            (double lLarga, double csLarga, double tLarga) = ParaMomentoECortante(c.My, c.Hx, larguraM, sigma);
            (double lCurta, double csCurta, double tCurta) = ParaMomentoECortante(c.Mx, c.Hy, alturaM, sigma);
            double mx = Math.Abs(c.Mx), my = Math.Abs(c.My);
            // With moment in both directions the resultant is checked on the smaller width and
            // replaces both directions only when it governs.
            if (mx > 1e-6 && my > 1e-6)
            {
                (double l3, double cs3, double t3) = ParaMomentoECortante(Math.Sqrt(mx * mx + my * my),
                    Math.Sqrt(c.Hx * c.Hx + c.Hy * c.Hy), Math.Min(alturaM, larguraM), sigma);
                // When the resultant governs, the short-direction result is zeroed so it cannot be
                // picked over it below.
                if (l3 > Math.Max(lLarga, lCurta)) { (lLarga, csLarga, tLarga) = (l3, cs3, t3); csCurta = 0; tCurta = 0; lCurta = 0; }
            }
            // The reactions reported belong to whichever direction governs the longest required
            // embedment over all loads.
            foreach ((double lDir, double cs, double t) in new[] { (lLarga, csLarga, tLarga), (lCurta, csCurta, tCurta) })
                if (lDir > lExigido) { lExigido = lDir; csSap = cs; csPnt = t; }
        }
        double lMinimo = MinimoPorAltura * Math.Max(alturaM, larguraM);
        // The adopted length is the larger of the calculated and minimum lengths, rounded up to
        // the next 5 cm.
        double l = Acima(Math.Max(lExigido, lMinimo));
        var emb = new EmbutimentoDoPilar(lExigido, lMinimo, l, csSap, csPnt);
        var rel = new ResultadoDaVerificacao { Peca = nome, Perfil = perfil };
        rel.Acrescentar("Embutimento do pilar no bloco (momento e cortante)",
            "Marcakis e Mitchell (1980); AISC Design Guide 1",
            lExigido, l, "m",
            $"binário de reações do concreto a 0,85·fcd = {sigma / 1000:0.#} MPa; reação junto à face = {csSap:0.#} kN, " +
            $"junto à ponta = {csPnt:0.#} kN; adotado o maior entre o calculado e {MinimoPorAltura:0.0}·h = {lMinimo * 100:0} cm, de 5 em 5 cm");
        double area = alturaM * larguraM;
        // Bearing uses only the maximum compression over the gross section, with no increase for a
        // larger loaded area.
        double tensaoDeContato = nMax / Math.Max(area, 1e-9), tensaoMaxima = 0.85 * concreto.Fcd;
        rel.Acrescentar("Contato do pé do pilar com o concreto", "NBR 6118:2014, 22.6.2.1 (sem o ganho da área maior)",
            tensaoDeContato, tensaoMaxima, "kN/m²",
            $"N = {nMax:0.#} kN sobre {alturaM * 100:0} × {larguraM * 100:0} cm (chapa de fundo soldada no pé do perfil)");
        double fyd = aco.Fyk / 1.15;
        // F1 in kN over two legs at fyd in kN/m² gives m², and the factor 10000 turns it into cm².
        double asHoriz = csSap / (2 * fyd) * 10000;
        rel.Avisos.Add($"Armadura horizontal logo sob a face do bloco (hipótese do programa): As ≥ F1/(2·fyd) = {asHoriz:0.0} cm² em estribos fechados " +
                       $"nos 2 terços superiores do embutimento ({aco.Nome}), para a reação do concreto não rasgar o cobrimento do pilar.");
        rel.Avisos.Add($"O pilar desce {l * 100:0} cm dentro do bloco: some esse trecho ao comprimento de corte do perfil (a massa do cálculo termina na face do bloco), " +
                       $"e deixe {CobrimentoMinimoM * 100:0} cm de concreto abaixo da ponta e nos lados.");
        if (nMin > 1e-6)
            rel.Avisos.Add($"Há arrancamento de {nMin:0.#} kN: o perfil liso no concreto não o segura — solde pinos com cabeça ou conectores na alma " +
                           $"(e confira a aderência), ou volte à chapa de base com chumbadores. O programa não dimensiona os pinos.");
        rel.Avisos.Add("Momento nas duas direções: verificado pela resultante na menor largura da seção (lado seguro). A pintura do trecho embutido deve ser " +
                       "removida da zona de contato — o concreto trabalha direto sobre o aço limpo.");
        return (emb, rel);
    }

    /// <summary>Arredonda para cima em intervalos de 5 cm.</summary>
    private static double Acima(double v) => Math.Ceiling(v / 0.05 - 1e-9) * 0.05;
}
