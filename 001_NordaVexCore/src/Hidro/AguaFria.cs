namespace NordaVex.Core.Hidro;

/// <summary>
/// Água fria da ABNT NBR 5626: pressão e velocidade na tubulação e o
/// reservatório do domicílio.
/// </summary>
public static class AguaFria
{
    /// <summary>Pressão dinâmica mínima em cada ponto: 10 kPa (6.9.2).</summary>
    public const double PressaoDinamicaMinimaNoPontoKpa = 10;

    /// <summary>
    /// Mínimo da rede, não do ponto: 5 kPa (6.9.3).
    /// </summary>
    public const double PressaoMinimaNaRedeKpa = 5;

    /// <summary>
    /// Estática máxima aceita no ponto, 400 kPa (6.9.5). Acima disso, usa-se
    /// válvula redutora de pressão.
    /// </summary>
    public const double PressaoEstaticaMaximaKpa = 400;

    /// <summary>
    /// Sobrepressão do aríete no fechamento brusco: 200 kPa (6.8.3). Manter a
    /// velocidade abaixo de 3 m/s é o que a limita.
    /// </summary>
    public const double SobrepressaoMaximaKpa = 200;

    /// <summary>Velocidade máxima de referência no trecho: 3 m/s.</summary>
    public const double VelocidadeDeReferenciaMs = 3;

    /// <summary>
    /// Redução máxima aceita da pressão na ducha: 10%.
    /// </summary>
    public const double ReducaoMaximaDaPressaoNaDuchaFracao = 0.10;

    /// <summary>
    /// Volume máximo recomendado do reservatório do domicílio: 3 dias de
    /// consumo. Volume maior deixa a água parada tempo demais.
    /// </summary>
    public const double VolumeMaximoRecomendadoDias = 3;

    // Física ----------------------------------------------------------------

    private const double G = 9.80665;
    private const double PesoEspecificoKnM3 = 9.80665;

    /// <summary>
    /// Vazão de cada ponto pela fórmula de orifício: <c>Q = K·√P</c>.
    /// </summary>
    public static double VazaoDoPonto(double fatorK, double pressaoKpa)
    {
        // The exception rejects zero or negative values before the square root. Example: K = 0.1
        // at 16 kPa gives 0.4.
        if (fatorK <= 0 || pressaoKpa <= 0)
            throw new ArgumentException("K e a pressão têm de ser positivos.");
        return fatorK * Math.Sqrt(pressaoKpa);
    }

    /// <summary>Velocidade em m/s, com a vazão em L/s e o interno em mm.</summary>
    public static double Velocidade(double vazaoLs, double diametroInternoMm)
    {
        var d = diametroInternoMm / 1000.0;
        // Area in m² with d in metres. Example: 0.5 L/s in 20 mm gives 0.0005 / 3.1416e-4 ≈ 1.59
        // m/s.
        var a = Math.PI * d * d / 4.0;
        return vazaoLs / 1000.0 / a;
    }

    /// <summary>
    /// Fator de atrito de Darcy: de Hagen-Poiseuille no laminar e a fórmula
    /// de Swamee-Jain no turbulento. A transição de 2000 a 4000 fica do lado
    /// do turbulento, que é onde as redes de água fria operam.
    /// </summary>
    public static double FatorDeAtrito(double reynolds, double rugosidadeRelativa)
    {
        // Below 2000 it is laminar, 64/Re; the floor of 1e-9 avoids dividing by zero when Re is
        // zero.
        if (reynolds < 2000) return 64.0 / Math.Max(reynolds, 1e-9);
        // Swamee-Jain: f = 0.25 / log10(ε/3.7D + 5.74/Re^0.9)². The first argument already comes
        // divided by D.
        var termo = Math.Log10(rugosidadeRelativa / 3.7 + 5.74 / Math.Pow(reynolds, 0.9));
        return 0.25 / (termo * termo);
    }

    /// <summary>
    /// Perda por metro da Fórmula Universal, em kPa/m.
    ///
    /// A viscosidade cinemática padrão é a da água a 20 °C, 1·10⁻⁶ m²/s.
    /// </summary>
    public static double PerdaDeCargaKpaPorM(double vazaoLs, double diametroInternoMm,
        double rugosidadeMm, double viscosidadeM2s = 1e-6)
    {
        var d = diametroInternoMm / 1000.0;
        var v = Velocidade(vazaoLs, diametroInternoMm);
        // Zero flow means no loss; this return also keeps Re at zero from reaching the logarithm.
        // A negative flow also comes out as zero loss.
        if (v <= 0) return 0;

        var re = v * d / viscosidadeM2s;
        // Roughness and diameter are both in mm, so the ratio has no unit.
        var f = FatorDeAtrito(re, rugosidadeMm / diametroInternoMm);
        // Darcy-Weisbach in metres of water per metre, then turned into kPa with γ = 9.80665
        // kN/m³.
        var jPorMetroDeH2o = (f / d) * (v * v / (2.0 * G));
        return jPorMetroDeH2o * PesoEspecificoKnM3;
    }

    /// <summary>
    /// 1 m de coluna d'água vale 9,80665 kPa. Quem desce ganha o desnivelamento,
    /// quem sobe perde o mesmo valor em kPa.
    /// </summary>
    public static double PressaoDaColunaKpa(double alturaM) => alturaM * PesoEspecificoKnM3;

    /// <summary>
    /// Verifica um trecho: velocidade e pressão dinâmica no fim, com a perda
    /// distribuída, a localizada e o desnivelamento.
    /// </summary>
    public static Trecho VerificarTrecho(double pressaoInicialKpa, double vazaoLs,
        double diametroInternoMm, double comprimentoM, double rugosidadeMm,
        double desnivelDescendoM = 0, double perdaLocalizadaKpa = 0)
    {
        var v = Velocidade(vazaoLs, diametroInternoMm);
        var distribuida = PerdaDeCargaKpaPorM(vazaoLs, diametroInternoMm, rugosidadeMm) * comprimentoM;
        var perda = distribuida + perdaLocalizadaKpa;
        // A positive drop adds pressure and a negative one subtracts it: going down 2 m adds about
        // 19.6 kPa.
        var pressaoFinal = pressaoInicialKpa - perda + PressaoDaColunaKpa(desnivelDescendoM);

        var avisos = new List<string>();
        if (v > VelocidadeDeReferenciaMs)
            avisos.Add($"Velocidade {v:0.00} m/s acima de {VelocidadeDeReferenciaMs} m/s " +
                       "(nota da 6.8.3: limita o golpe de aríete).");
        // This checks the network minimum of 5 kPa, not the 10 kPa of the point; that check
        // belongs to VerificarPonto.
        if (pressaoFinal < PressaoMinimaNaRedeKpa)
            avisos.Add($"Pressão dinâmica {pressaoFinal:0.0} kPa abaixo do mínimo de " +
                       $"{PressaoMinimaNaRedeKpa} kPa da rede (6.9.3).");

        return new Trecho(v, perda, pressaoFinal, avisos);
    }

    /// <summary>
    /// Confere o ponto contra as duas pressões que 6.9.2 e 6.9.5 cobram de
    /// cada um.
    /// </summary>
    public static IReadOnlyList<string> VerificarPonto(double pressaoDinamicaKpa, double pressaoEstaticaKpa)
    {
        var avisos = new List<string>();
        if (pressaoDinamicaKpa < PressaoDinamicaMinimaNoPontoKpa)
            avisos.Add($"Pressão dinâmica {pressaoDinamicaKpa:0.0} kPa abaixo de {PressaoDinamicaMinimaNoPontoKpa} kPa no ponto (6.9.2).");
        if (pressaoEstaticaKpa > PressaoEstaticaMaximaKpa)
            avisos.Add($"Pressão estática {pressaoEstaticaKpa:0} kPa acima de {PressaoEstaticaMaximaKpa} kPa (6.9.5): use válvula redutora.");
        return avisos;
    }

    // Ducha ------------------------------------------------------------------

    /// <summary>
    /// A ducha atende se a pressão cair no máximo 10% entre antes e depois.
    /// </summary>
    public static bool DuchaAtende(double pressaoAntesKpa, double pressaoDepoisKpa)
    {
        // With zero or negative pressure before, the ratio has no meaning, so the shower fails.
        if (pressaoAntesKpa <= 0) return false;
        return (pressaoAntesKpa - pressaoDepoisKpa) / pressaoAntesKpa
            <= ReducaoMaximaDaPressaoNaDuchaFracao + 1e-12;
    }

    // Reservatório do domicílio (NBR 5626) ---------------------------------

    /// <summary>
    /// Vazão de abastecimento do reservatório: enchimento em 3 h numa casa
    /// unifamiliar, 6 h no restante.
    /// </summary>
    public static double VazaoDeAbastecimentoLh(double consumoDiarioL,
        bool residenciaUnifamiliar) =>
        consumoDiarioL / (residenciaUnifamiliar ? 3.0 : 6.0);

    /// <summary>
    /// Teto de volume: 3 dias de consumo.
    /// </summary>
    public static double VolumeMaximoRecomendadoL(double consumoDiarioL) =>
        consumoDiarioL * VolumeMaximoRecomendadoDias;

    // Método dos pesos relativos ------------------------------------------

    /// <summary>
    /// Peso relativo de cada aparelho. O chuveiro elétrico pesa 0,1; o
    /// comum, 0,4. Aparelho fora da lista pesa 0,3.
    /// </summary>
    public static double PesoRelativoDeReferencia(Aparelho a, bool chuveiroEletrico = false)
    {
        // The electric flag only changes the shower; any value not in the enum also gets 0.3.
        return a switch
        {
            Aparelho.BaciaSanitaria => 0.3,
            Aparelho.BanheiraResidencial => 1.0,
            Aparelho.Bide => 0.1,
            Aparelho.ChuveiroResidencial => chuveiroEletrico ? 0.1 : 0.4,
            Aparelho.LavatorioResidencial or Aparelho.LavatorioUsoGeral => 0.3,
            Aparelho.PiaDeCozinhaResidencial => 0.7,
            Aparelho.TanqueDeLavarRoupas => 0.7,
            Aparelho.MaquinaDeLavarRoupas => 1.0,
            Aparelho.MaquinaDeLavarLoucas => 1.0,
            _ => 0.3,
        };
    }

    /// <summary>
    /// Vazão provável pelo método dos pesos: <c>0,3·√ΣP</c>, em L/s.
    /// </summary>
    public static double VazaoProvavelClassicaLs(double somaDosPesos) =>
        0.3 * Math.Sqrt(somaDosPesos);

    public sealed record Trecho(double VelocidadeMs, double PerdaKpa,
        double PressaoFinalKpa, IReadOnlyList<string> Avisos);
}
