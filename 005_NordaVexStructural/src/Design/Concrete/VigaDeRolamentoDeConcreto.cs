using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Viga de rolamento de concreto armado, biapoiada entre pilares (NBR 6118:2014): flexão vertical com o impacto,
/// flexão horizontal pela força transversal das rodas, cortante pelo modelo I, torção da força transversal no topo
/// do trilho (17.7), flecha por Branson e fadiga da armadura, dos estribos e do concreto (23.5, ψ₁ = 1,0, γf = 1,0,
/// estádio II com αe = 10). Metros, kN e kPa.
/// </summary>
public static class VigaDeRolamentoDeConcreto
{
    /// <summary>As ações das rodas num vão: momento e reação verticais sem impacto, o impacto, os horizontais, a flecha
    /// das rodas vezes EI, o divisor da flecha, os ciclos da ponte e γ das ações da ponte.</summary>
    public sealed record Cargas(double VaoM, double PesoDoTrilhoKnM, double MomentoDasRodas, double Impacto, double ReacaoDasRodas,
        double MomentoHorizontal, double ReacaoHorizontal, double FlechaVezesEI, double DivisorDaFlecha, double CiclosDeFadiga, double GamaDaPonte);

    /// <summary>Altura do trilho sobre a viga, a de <c>VigaDeRolamento.AlturaAteOTrilhoM</c>: braço da força transversal.</summary>
    private const double AlturaDoTrilhoM = 0.10;

    /// <summary>Linha neutra e inércia da seção retangular fissurada (estádio II), com α_e = 15 (17.3.3.2) ou o dado.</summary>
    public static (double X, double I) EstadioII(double b, double d, double As, double alfaE = 15)
    {
        if (As <= 1e-12) return (0, b * d * d * d / 12);
        double a = alfaE * As / b, x = a * (-1 + Math.Sqrt(1 + 2 * d / a));
        return (x, b * x * x * x / 3 + alfaE * As * (d - x) * (d - x));
    }

    /// <summary>Tabela 23.2: a faixa de tensão de fadiga da barra reta nervurada, MPa, pela bitola.</summary>
    private static double FadigaDaBarra(double mm) => mm <= 16 ? 190 : mm <= 20 ? 185 : mm <= 22 ? 180 : mm <= 25 ? 175 : mm <= 32 ? 165 : 150;

    /// <summary>Tabela 23.2: a faixa de tensão de fadiga dos estribos, MPa.</summary>
    private const double FadigaDoEstribo = 85;

    /// <summary>A menor seção (largura de 25 a 40 cm, altura de L/12 em diante, de 5 em 5 cm) em que todas as
    /// verificações passam; sem nenhuma, a maior tentada com o que falta.</summary>
    public static (VigaDeConcretoDimensionada Viga, ResultadoDaVerificacao Verificacao) Dimensionar(
        Cargas c, ConcreteGrade concreto, RebarGrade aco, double cobrimento)
    {
        (VigaDeConcretoDimensionada, ResultadoDaVerificacao)? ultima = null;
        double h0 = Math.Max(0.40, Math.Ceiling(c.VaoM / 12 / 0.05 - 1e-9) * 0.05);
        for (double h = h0; h <= 1.50 + 1e-9; h += 0.05)
            foreach (double b in new[] { 0.25, 0.30, 0.35, 0.40 })
            {
                if (b > h) continue;
                ultima = Verificar(c, concreto, aco, cobrimento, b, h);
                if (ultima.Value.Item2.Passa) return ultima.Value;
            }
        return ultima!.Value;
    }

    private static (VigaDeConcretoDimensionada, ResultadoDaVerificacao) Verificar(
        Cargas c, ConcreteGrade concreto, RebarGrade aco, double cobrimento, double b, double h)
    {
        var r = new ResultadoDaVerificacao { Peca = "Viga de rolamento", Perfil = $"VR {b * 100:0}×{h * 100:0} cm" };
        var estribo = new RebarSize(8);
        double L = c.VaoM, g = 25 * b * h + c.PesoDoTrilhoKnM, fcd = concreto.Fcd, fyd = aco.Fyd;
        double dinamico = 1 + c.Impacto;
        double md = 1.4 * g * L * L / 8 + c.GamaDaPonte * dinamico * c.MomentoDasRodas;
        double vd = 1.4 * g * L / 2 + c.GamaDaPonte * dinamico * c.ReacaoDasRodas;
        double d = h - cobrimento - estribo.Diametro - 0.0125;

        // Torção (17.7): a força transversal das rodas no topo do trilho, com braço até o meio da altura, junto do
        // cortante; o Asℓ vai às faces pela largura de cada uma.
        double tsd = c.GamaDaPonte * c.ReacaoHorizontal * (h / 2 + AlturaDoTrilhoM);
        var torcao = TorcaoEmViga.Verificar(tsd, vd, b, h, d, h - d, concreto, aco);
        r.Acrescentar("Torção", "NBR 6118:2014, 17.7.2.2", torcao.Interacao, 1, "—", torcao.Conta);
        double aslFaceX = torcao.AslM2 * b / (2 * (b + h)), aslFaceY = torcao.AslM2 * h / (2 * (b + h));

        // Flexão vertical: bloco retangular 0,8x com 0,85·fcd; x/d ≤ 0,45 (14.6.4.3).
        double disc = Math.Pow(0.68 * d, 2) - 4 * 0.272 * md / (fcd * b);
        double x = disc >= 0 ? (0.68 * d - Math.Sqrt(disc)) / (2 * 0.272) : double.PositiveInfinity;
        r.Acrescentar("Linha neutra (ductilidade)", "NBR 6118:2014, 14.6.4.3", double.IsFinite(x) ? x / d : 9.99, 0.45, "—",
            $"Md = {md:0.#} kN·m (com impacto de {c.Impacto:P0})");
        double asNec = Math.Max(double.IsFinite(x) ? md / (fyd * (d - 0.4 * x)) : 0, 0.0015 * b * h) + aslFaceX;
        var (bitola, barras) = RebarSize.Escolher(asNec, 2) ?? (new RebarSize(25), (int)Math.Ceiling(asNec / new RebarSize(25).Area));
        double folga = Math.Max(0.02, bitola.Diametro);
        int porCamada = Math.Max(2, (int)Math.Floor((b - 2 * cobrimento - 2 * estribo.Diametro + folga) / (bitola.Diametro + folga)));
        int camadas = (int)Math.Ceiling(barras / (double)porCamada);
        r.Acrescentar("Armadura de flexão", "NBR 6118:2014, 17.2", asNec * 1e4, barras * bitola.Area * 1e4, "cm²",
            $"{barras} {bitola} em {camadas} camada(s), com {aslFaceX * 1e4:0.##} cm² do Asℓ da torção");
        r.Acrescentar("Camadas da armadura", "NBR 6118:2014, 18.3.2.2", camadas, 2, "—", $"{porCamada} barras por camada");

        // Flexão horizontal: a força transversal das rodas nas barras dos cantos, braço 0,9·(b − 2c).
        double mhd = c.GamaDaPonte * c.MomentoHorizontal;
        double asH = mhd / (fyd * 0.9 * Math.Max(b - 2 * cobrimento - 0.02, 0.05));
        var deCima = new RebarSize(12.5);
        int barrasDeCima = Math.Max(2, (int)Math.Ceiling((2 * asH + aslFaceX) / deCima.Area));
        int barrasDeTorcao = (int)Math.Ceiling(aslFaceY / deCima.Area);

        // Cortante, modelo I (17.4.2.2): biela e estribos, com a taxa mínima e os estribos da torção. Na fadiga
        // (23.5.5), as rodas com γf = 1,0 e 0,5·Vc: a faixa dos estribos fica em 85 MPa.
        var cortante = VigaContinua.Cortante(vd, b, d, concreto, aco);
        double vg = g * L / 2, vc = 0.5 * cortante.Vc;
        double dVsw = Math.Max(0, vg + c.ReacaoDasRodas - vc) - Math.Max(0, vg - vc);
        double vrd2 = cortante.VRd2;
        double aswPorS = Math.Max(cortante.AswPorMetro + torcao.AswDaTorcaoPorMetroM2, dVsw / (0.9 * d * FadigaDoEstribo * Unidades.MPa));
        r.Acrescentar("Cortante — biela", "NBR 6118:2014, 17.4.2.2", vd, vrd2, "kN", $"Vd = {vd:0.#} kN");
        double sMax = vd <= 0.67 * vrd2 ? Math.Min(0.6 * d, 0.30) : Math.Min(0.3 * d, 0.20);
        double s = Math.Max(0.05, Math.Min(sMax, Math.Floor(2 * estribo.Area / aswPorS / 0.025) * 0.025));
        r.Acrescentar("Estribos", "NBR 6118:2014, 17.4.2.2", aswPorS * 1e4, 2 * estribo.Area / s * 1e4, "cm²/m",
            $"{estribo} a cada {s * 100:0} cm, dois ramos");

        // Flecha das rodas (sem impacto) com a inércia de Branson no momento do peso e das rodas, como a peça
        // fletida: Ieq = (Mr/Ma)³·Ic + (1 − (Mr/Ma)³)·III ≤ Ic (17.3.2.1.1).
        double As = barras * bitola.Area, ma = g * L * L / 8 + c.MomentoDasRodas, ic = b * h * h * h / 12;
        double mr = VigaContinuaServico.MomentoDeFissuracao(new SecaoDeServico(b, h, d, h - d, As), concreto);
        double k = Math.Min(1, Math.Pow(mr / ma, 3)), ieq = Math.Min(ic, k * ic + (1 - k) * EstadioII(b, d, As).I);
        double flecha = c.FlechaVezesEI / (concreto.Ecs * ieq), limite = L / c.DivisorDaFlecha;
        r.Acrescentar("Flecha das rodas", "NBR 6118:2014, 17.3.2.1.1", flecha, limite, "m",
            $"L/{c.DivisorDaFlecha:0}; Branson: Mr = {mr:0.#} kN·m, Ma = {ma:0.#} kN·m, Ieq = {ieq * 1e8:0} cm⁴");

        // Fadiga (23.5): rodas frequentes com ψ₁ = 1,0 e γf = 1,0, estádio II com αe = 10.
        var (xII, iII) = EstadioII(b, d, As, 10);
        double dsigma = Unidades.ParaMPa(10 * c.MomentoDasRodas * (d - xII) / iII);
        r.Acrescentar("Fadiga da armadura", "NBR 6118:2014, 23.5.5 e tabela 23.2", dsigma, FadigaDaBarra(bitola.DiametroMm), "MPa",
            $"Δσs = αe·ΔM·(d − x)/III das rodas, {bitola}, {c.CiclosDeFadiga:0} ciclos");
        double dsigmaW = Unidades.ParaMPa(dVsw / (0.9 * d * 2 * estribo.Area / s));
        r.Acrescentar("Fadiga dos estribos", "NBR 6118:2014, 23.5.5 e tabela 23.2", dsigmaW, FadigaDoEstribo, "MPa",
            $"Δσsw das rodas com 0,5·Vc = {vc:0.#} kN");
        // ηc = 1/(1,5 − 0,5·|σc1|/|σc2|), σc1 a 30 cm da borda comprimida (23.5.4.1).
        double sigmaC = Unidades.ParaMPa(ma * xII / iII), etaC = 1 / (1.5 - 0.5 * Math.Max(0, xII - 0.30) / xII);
        r.Acrescentar("Fadiga do concreto", "NBR 6118:2014, 23.5.4.1", etaC * sigmaC, Unidades.ParaMPa(0.45 * fcd), "MPa",
            $"ηc·σc,máx ≤ 0,45·fcd, ηc = {etaC:0.##}");

        var viga = new VigaDeConcretoDimensionada(b, h, d, bitola, barras, camadas, deCima, barrasDeCima,
            deCima, barrasDeTorcao, estribo, s) { CobrimentoM = cobrimento };
        return (viga, r);
    }
}
