using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>A placa escolhida (geometria da seção e ferro por face).</summary>
public sealed record PlacaDimensionada(
    double Vao,
    double Altura,
    double Espessura,
    RebarSize Bitola,
    double EspacamentoDasBarras,
    double PressaoDoVento,
    double ReacaoNoPilarPorMetro)
{
    /// <summary>O nome como a construtora chama: "placa 12 cm".</summary>
    public string Nome => $"placa {this.Espessura * 100.0:0} cm";

    /// <summary>Volume de uma placa, em m³.</summary>
    public double Volume => this.Vao * this.Altura * this.Espessura;

    /// <summary>Peso de uma placa, em kN (25 kN/m³).</summary>
    public double Peso => 25.0 * this.Volume;

    /// <summary>A área de aço por face, em m²/m.</summary>
    public double AreaPorFace => this.Bitola.Area / this.EspacamentoDasBarras;
}

/// <summary>
/// A <b>placa de fechamento</b> (vedação): placa armada nas duas faces que vence o vão entre
/// os pilares (NBR 9062:2017, 7.6).
/// </summary>
public static class PlacaDeFechamento
{
    /// <summary>Cobrimento à face da placa (NBR 6118, tabela 7.2).</summary>
    public const double Cobrimento = 0.025;

    // Espessuras de catálogo, até 20 cm, e bitolas de 6,3 a 12,5 mm.
    private static readonly double[] Espessuras = [0.10, 0.12, 0.15, 0.20];
    private static readonly RebarSize[] Bitolas = [new RebarSize(6.3), new RebarSize(8.0), new RebarSize(10.0), new RebarSize(12.5)];

    /// <summary>
    /// Menor placa que passa, percorrendo espessura e bitola (o menor espaçamento, 10 cm de
    /// obra, por último).
    /// </summary>
    /// <param name="vao">O vão entre os pilares, em metros.</param>
    /// <param name="altura">A altura da placa, em metros.</param>
    /// <param name="pressaoDoVento">
    /// A pressão líquida nas paredes do fechamento, em kN/m² (NBR 6123:2023); o pior dos lados.
    /// </param>
    /// <param name="concreto">O concreto da placa (NBR 6118, 8.2.8).</param>
    /// <param name="noIcamento">O concreto no dia do saque da fôrma.</param>
    /// <param name="aco">O aço da placa (NBR 6118, tabela 8.1).</param>
    /// <param name="espessuraPedida">Força uma espessura (a do catálogo da obra), em metros; 0 deixa o cálculo escolher a menor que passa.</param>
    /// <param name="cobrimento">O cobrimento à face da placa (NBR 6118, tabela 7.2).</param>
    /// <remarks>
    /// A reação no encaixe do pilar sai daqui (NBR 9062, 7.6), <b>carga característica, por
    /// metro de altura de pilar</b>.
    /// </remarks>
    public static (PlacaDimensionada Placa, ResultadoDaVerificacao Resultado) Dimensionar(
        double vao, double altura, double pressaoDoVento,
        ConcreteGrade concreto, ConcreteGrade noIcamento, RebarGrade aco,
        double espessuraPedida = 0.0, double cobrimento = Cobrimento)
    {
        (PlacaDimensionada Placa, ResultadoDaVerificacao Resultado)? ultimo = null;
        // A forced thickness replaces the whole catalogue, so only that thickness is tried, with
        // every bar size and spacing.
        foreach (double t in espessuraPedida > 0.0 ? [espessuraPedida] : Espessuras)
            foreach (RebarSize phi in Bitolas)
                foreach (double s in new[] { 0.20, 0.15, 0.125, 0.10 })
                {
                    var verificacao = Verificar(vao, altura, t, phi, s, pressaoDoVento, concreto, noIcamento, aco, cobrimento);
                    ultimo = verificacao;
                    // Loops run thickness, then bar size, then spacing from 20 cm down to 10 cm,
                    // so the first panel that passes is the thinnest one and, within it, the
                    // lightest steel.
                    if (verificacao.Resultado.Passa) return verificacao;
                }

        // The loops always run at least once, since the thickness list and the bar list are never
        // empty, so the last attempt is never null here. The warning goes first in the list so it
        // heads the result of the last failing try.
        ultimo!.Value.Resultado.Avisos.Insert(0,
            "Nenhuma espessura até 20 cm passa: reduza o vão entre pilares.");
        return ultimo.Value;
    }

    /// <summary>
    /// Verifica a placa na espessura, na bitola e no espaçamento dados, sob a pressão de vento informada.
    /// </summary>
    public static (PlacaDimensionada Placa, ResultadoDaVerificacao Resultado) Verificar(
        double vao, double altura, double t, RebarSize phi, double s, double p,
        ConcreteGrade concreto, ConcreteGrade noIcamento, RebarGrade aco, double cobrimento = Cobrimento)
    {
        const double faixa = 1.0;   // faixa de 1 m
        // Effective depth runs to the centre of the outer bar, measured from the face cover.
        double d = t - cobrimento - phi.Diametro / 2.0;
        double asPorMetro = phi.Area / s;
        double fyd = aco.Fyd;
        var resultado = new ResultadoDaVerificacao
        {
            Peca = "Placa de fechamento",
            Perfil = $"{t * 100.0:0} cm, {phi} c/ {s * 100.0:0} nas duas faces",
        };

        // Flexão: a faixa de 1 m da placa, em flexão simples.
        double md = 1.4 * p * vao * vao / 8.0;
        // The concrete design strength is reduced by αc and ηc here. The lifting check repeats
        // this with the concrete at lifting age.
        double fcd = concreto.AlfaC * concreto.EtaC * concreto.Fcd;
        // Neutral-axis depth comes from force balance on the 1 m strip: As·fyd = fcd·b·x, using
        // the reduced concrete stress.
        double x = asPorMetro * fyd / (fcd * faixa);
        double mrd = asPorMetro * fyd * (d - x / 2.0);
        resultado.Acrescentar("Flexão (vento)", "NBR 6118:2014, 17.2", md, mrd, "kN·m",
            $"p = {p:0.###} kN/m² (o pior líquido das paredes); " +
            $"vão {vao:0.##} m: Md = 1,4·p·L²/8 = {md:0.##} kN·m/m; " +
            $"MRd = As·fyd·(d − λx/2) = {mrd:0.##} kN·m/m");

        // Armadura mínima de flexão: 0,8·W₀·fctk,sup / (0,9·d·fyd), e nunca menos que 0,15% da
        // seção (NBR 6118:2014, 17.3.5.2.1 e tabela 19.1).
        double fctSup = 1.3 * concreto.Fctm;
        // For t = 0.12 m, W₀ = 1·0.0144/6 = 0.0024 m³/m.
        double w0 = faixa * t * t / 6.0;
        double mdMinimo = 0.8 * w0 * fctSup;
        // The minimum steel is the larger of 0.15% of the section (t in m gives m²/m) and the
        // steel needed for the cracking moment.
        double asMinimo = Math.Max(0.0015 * t, mdMinimo / (fyd * 0.9 * d));
        resultado.Acrescentar("Armadura mínima", "NBR 6118:2014, 17.3.5.2.1 e tabela 19.1",
            asMinimo, phi.Area / s, "m²/m",
            $"Md,mín = 0,8·W₀·fctk,sup = {mdMinimo:0.##} kN·m/m; " +
            $"As,mín = {Unidades.ParaCm2(asMinimo):0.##} cm²/m (≥ 0,15%)");

        // Cortante sem estribo: VRd1 = τRd·k·(1,2 + 40ρ₁)·b·d (19.4.1), na faixa de 1 m.
        double vsd = 1.4 * p * vao / 2.0;
        double tauRd = concreto.FctkInf / 1.4;
        // d is in metres, so d = 0.08 gives k = 1.52, and k never drops below 1.
        double kCortante = Math.Max(1.0, 1.6 - d);
        // ρ₁ is capped at 2% before it enters the shear formula.
        double rho = Math.Min(phi.Area / s / d, 0.02);
        // This uses τRd = 0.25·fctk,inf/1.4, per metre of strip.
        double vrd = 0.25 * tauRd * kCortante * (1.2 + 40.0 * rho) * faixa * d;
        resultado.Acrescentar("Cortante sem estribo", "NBR 6118:2014, 19.4.1", vsd, vrd, "kN",
            $"VRd1 = τRd·k·(1,2 + 40ρ₁)·b·d, τRd = 0,25·fctd, k = {kCortante:0.##}, ρ₁ = {rho:0.####}: {vrd:0.#} kN/m");

        // Deslocamento: vento frequente, carga distribuída: 5·ψ₁·p·L⁴/384.
        double ecs = concreto.Ecs;
        double iBruta = faixa * t * t * t / 12.0;
        // Only the cracked inertia (Item2) is used from the stage II analysis.
        double iFissurada = VigaDeRolamentoDeConcreto.EstadioII(faixa, d, asPorMetro).Item2;
        double mServico = 0.30 * p * vao * vao / 8.0;
        double mr = 1.5 * concreto.Fctm * iBruta / (t / 2.0);
        // With zero pressure the service moment is zero and the gross inertia is used, which
        // avoids dividing by zero. The cube is capped at 1 so an uncracked strip never goes above
        // Ig.
        double aGrau = mServico > 1e-12 ? Math.Min(1.0, Math.Pow(mr / mServico, 3.0)) : 1.0;
        // The result is also capped at the gross inertia, so Ieq never exceeds Ig.
        double ieq = Math.Min(iBruta, aGrau * iBruta + (1.0 - aGrau) * iFissurada);
        // Here 1.5 is 5·ψ₁ = 5·0.30, the frequent-wind deflection for a simply supported strip.
        double flecha = 1.5 * p * Math.Pow(vao, 4.0) / (384.0 * ecs * ieq);
        resultado.Acrescentar("Flecha (vento frequente)", "NBR 6118:2014, tabela 13.3",
            flecha, vao / 250.0, "m",
            $"ψ₁ = 0,30; Branson: Ieq = {ieq * 1e8:0} cm⁴/m; " +
            $"δ = 5·ψ₁·p·L⁴/(384·Ecs·Ieq) = {flecha * 1000.0:0.#} mm ≤ ℓ/250 = {vao / 250.0 * 1000.0:0.#} mm");

        // Saque da fôrma: a placa deitada, içada na posição ótima, com o concreto do dia do
        // içamento (NBR 9062, 5.3.2).
        double pesoPlaca = 25.0 * t * faixa;
        // The lifting moment uses the self-weight of a 1 m strip with the panel lying flat, across
        // the span between the supports.
        var (m1, m2) = Nbr9062Precast.MomentoDeIcamento(vao, Nbr9062Precast.PosicaoOtimaDeIcamento(vao), pesoPlaca, 1.0);
        const double fatorDaManobra = 1.30 * 1.30;   // γf · βa
        double mdSaque = fatorDaManobra * Math.Max(m1, m2);
        double fcdIcamento = noIcamento.AlfaC * noIcamento.EtaC * noIcamento.Fcd;
        double xSaque = asPorMetro * fyd / (fcdIcamento * faixa);
        double mrdSaque = asPorMetro * fyd * (d - xSaque / 2.0);
        resultado.Acrescentar("Saque da fôrma (içamento)", "NBR 9062:2017, 5.3.2",
            mdSaque, mrdSaque, "kN·m",
            $"deitada, içada a 0,207·L: Md = γf·βa·Mk = 1,30·1,30·{mdSaque / 1.69:0.###} = {mdSaque:0.###} kN·m/m " +
            $"({noIcamento.Nome} no içamento)");

        // A tração na face com 1,30·Mk, contra o fctk,inf do concreto no dia do içamento.
        double tensaoNoEnsaio = mdSaque / 1.69 * 1.3 / w0;
        if (tensaoNoEnsaio > noIcamento.FctkInf)
            resultado.Avisos.Add(
                $"No saque da fôrma a tração no concreto ({Unidades.ParaMPa(tensaoNoEnsaio):0.##} MPa) passa de fctk,inf " +
                $"({Unidades.ParaMPa(noIcamento.FctkInf):0.##} MPa): a placa fissura no pátio — use mais linhas de içamento " +
                "ou espere o concreto ganhar resistência.");

        // A reação no pilar, característica, por metro de altura (NBR 9062, 7.6).
        double reacaoNoPilarPorMetro = p * vao / 2.0;
        resultado.Avisos.Add(
            $"Placa de {t * 100.0:0} cm com {phi} c/ {s * 100.0:0} cm nas duas faces; peso de {25.0 * vao * altura * t:0.#} kN por placa " +
            $"({altura:0.##} m de altura). Reação no encaixe do pilar: {reacaoNoPilarPorMetro:0.##} kN por metro de altura " +
            $"(característica) — a ligação é do detalhe (NBR 9062, 7.6).");

        // The panel record keeps the wind pressure and the reaction, so callers can size the
        // connection.
        PlacaDimensionada placa = new(vao, altura, t, phi, s, p, reacaoNoPilarPorMetro);
        return (placa, resultado);
    }
}
