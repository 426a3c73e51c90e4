using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Perdas e ancoragem da armadura de protensão pré-tracionada (NBR 6118): perdas imediatas — acomodação da
/// ancoragem, relaxação inicial e encurtamento elástico —, perdas progressivas — fluência e retração no
/// percentual único progressivo — e comprimentos de transferência/ancoragem por aderência. Tensões em kN/m²;
/// as validações de tensão-limite são responsabilidade do chamador.
/// </summary>
public static class Protensao
{
    /// <summary>
    /// NBR 6118 — σ_p0 ≤ min(0,77·fptk, 0,85·fpyk) = min(146,3; 145,35) = 145,35 kN/cm².
    /// Valor de partida quando não há informação melhor sobre σ_p0.
    /// </summary>
    public static double TensaoInicialMaxima => System.Math.Min(0.77 * Cordoalha.Fptk, 0.85 * Cordoalha.Fpyk);

    /// <summary>ψ(1000) da relaxação interpolando a tabela: ψ(1000) = 0 para σ/fptk ≤ 0,5;
    /// 1,3 em 0,6; 2,5 em 0,7; 3,5 em 0,8 — e, acima de 0,8, extrapolação linear de 1,0 a cada 0,1.</summary>
    public static double Psi1000(double razao)
    {
        double[] pontos = [0.5, 0.6, 0.7, 0.8];
        double[] valores = [0, 1.3, 2.5, 3.5];
        if (razao <= 0.5) return 0.0;
        // Above 0,8 the value is extrapolated without limit. For example, 0,85 gives 4,0.
        if (razao >= 0.8) return 3.5 + (razao - 0.8) / 0.1 * 1.0;

        // Selects the segment of the table. For example, 0,65 gives i = 1 and ψ = 1,3 + 1,2·0,5 =
        // 1,9.
        int i = razao < 0.6 ? 0 : (razao < 0.7 ? 1 : 2);
        return valores[i] + (valores[i + 1] - valores[i]) * (razao - pontos[i]) / (pontos[i + 1] - pontos[i]);
    }

    /// <summary>Relaxação Δσ_pr/σ_pi (em %) após <paramref name="dias"/> dias.</summary>
    public static double Relaxacao(double razao, double dias)
    {
        // Zero or negative ages give no relaxation; this also keeps Pow off a negative base.
        if (dias <= 0) return 0.0;
        // Δσ_pr(t)/σ_pi = ψ(1000)·(t/41,67)^0,15, com t em dias.
        return Psi1000(razao) * System.Math.Pow(dias / 41.67, 0.15);
    }

    /// <summary>Percentual único que concentra as perdas progressivas (fluência do concreto + retração).
    /// <paramref name="alfaP"/> = E_p/E_c; <paramref name="sigmaCp0gMpa"/> — tensão no concreto adjacente à armadura de protensão, em MPa.</summary>
    public static double PercentualProgressivo(double alfaP, double phi, double sigmaCp0gMpa)
    {
        // The result is a percentage. For example, αp = 7, φ = 2 and σ = 5 MPa give about 7,4 +
        // 0,374·2,10·8 ≈ 13,7 %.
        return 7.4 + alfaP / 18.7 * System.Math.Pow(phi, 1.07) * (3.0 + sigmaCp0gMpa);
    }

    /// <summary>
    /// Perdas totais conforme NBR 6118. A tensão inicial, quando passada, assume o valor do chamador
    /// (caso contrário é usada <see cref="TensaoInicialMaxima"/>).
    /// </summary>
    /// <param name="ap">Área da armadura de protensão (m²).</param>
    /// <param name="area">Área da seção transversal do elemento (m²).</param>
    /// <param name="inercia">Momento de inércia da seção transversal do elemento de concreto (m⁴).</param>
    /// <param name="excentricidade">Excentricidade da armadura de protensão em relação ao centro geométrico (m).</param>
    /// <param name="momentoDoPesoProprio">Momento do peso próprio.</param>
    /// <param name="naLiberacao">Concreto na data de liberação da protensão.</param>
    /// <param name="concreto">Concreto na idade considerada.</param>
    /// <param name="phi">Coeficiente de fluência do concreto.</param>
    /// <param name="comprimentoDaPista">Comprimento da pista de protensão (m).</param>
    /// <param name="acomodacaoMm">Recuo da ancoragem usado para <see cref="PerdasDeProtensao.Acomodacao"/> (mm).</param>
    /// <param name="diasAteALiberacao">Dias até a liberação, para <see cref="PerdasDeProtensao.RelaxacaoInicial"/>.</param>
    /// <param name="tensaoInicial">Tensão no cabo antes das perdas (kN/m²).</param>
    /// <returns><see cref="PerdasDeProtensao"/></returns>
    public static PerdasDeProtensao Calcular(
        double ap,
        double area,
        double inercia,
        double excentricidade,
        double momentoDoPesoProprio,
        ConcreteGrade naLiberacao,
        ConcreteGrade concreto,
        double phi,
        double comprimentoDaPista,
        double acomodacaoMm,
        double diasAteALiberacao,
        double? tensaoInicial = null)
    {
        // Without a value from the caller, the code-limit stress σ_p0 = 1,4535e6 kN/m² is used.
        double sigmaPi = tensaoInicial ?? TensaoInicialMaxima;

        // Acomodação da ancoragem: Ep · recuo / comprimento da pista.
        double perdaAcomodacao = comprimentoDaPista > 1e-9 ? Cordoalha.Ep * acomodacaoMm * 0.001 / comprimentoDaPista : 0.0;
        // Relaxation is computed on the stress that remains after anchorage seating, not on σpi.
        double sigmaPi_ = sigmaPi - perdaAcomodacao;
        double relaxacao = Relaxacao(sigmaPi_ / Cordoalha.Fptk, diasAteALiberacao) / 100.0 * sigmaPi_;
        double tensaoAposLiberacao = sigmaPi_ - relaxacao;

        // Encurtamento elástico na liberação
        double alfaP_ = Cordoalha.Ep / naLiberacao.Eci;
        // Per unit force, the concrete stress at the tendon level is 1/A + e²/I.
        double efeitoM_ = 1.0 / area + excentricidade * excentricidade / inercia;
        // Elastic shortening with compatibility: the divisor accounts for the loss itself reducing
        // the force that causes it.
        double encurtamento = alfaP_ * (ap * tensaoAposLiberacao * efeitoM_ - momentoDoPesoProprio * excentricidade / inercia) / (1 + alfaP_ * ap * efeitoM_);
        // When the self-weight moment exceeds the prestress effect, a negative value would mean a
        // gain, so it is clamped to zero.
        encurtamento = System.Math.Max(0.0, encurtamento); // Protensão promove apenas compressão.
        double tensaoAposEncurtamento = tensaoAposLiberacao - encurtamento;

        // Fluência e retração do concreto (percentual único progressivo):
        double sigmaCpg = ap * tensaoAposEncurtamento * efeitoM_ - momentoDoPesoProprio * excentricidade / inercia;
        // The progressive percentage uses the modular ratio of the concrete at the considered age,
        // not at release.
        double alfaP = Cordoalha.Ep / concreto.Eci;
        // Tension at the tendon level is treated as zero compression for the percentage. The
        // stored TensaoNoConcreto keeps the unclamped value.
        double percentual = PercentualProgressivo(alfaP, phi, Unidades.ParaMPa(System.Math.Max(0, sigmaCpg)));
        // The progressive percentage applies to the stress after elastic shortening. For example,
        // 13,7 % of 1,3e6 leaves about 1,122e6 kN/m².
        double tensaoFinal = tensaoAposEncurtamento * (1 - percentual / 100);

        return new PerdasDeProtensao(
            sigmaPi,
            perdaAcomodacao,
            relaxacao,
            encurtamento,
            tensaoAposEncurtamento,
            percentual,
            tensaoFinal,
            phi,
            Unidades.ParaMPa(sigmaCpg));
    }

    // --- Aderência, transferência e ancoragem ---

    /// <summary>Resistência de aderência de cálculo da armadura ativa, kN/m²: η1·η2·fctk,inf/γc, com η1 = 1,2, η2 = 1 e γc = 1,4.</summary>
    public static double AderenciaDeCalculo(ConcreteGrade concreto) =>
        1.2 * concreto.FctkInf / 1.4;

    /// <summary>Comprimento de ancoragem básico (m) — cordoalhas de 7 fios: l_bp = 7·ϕ/36 · fpyd/fbpd.</summary>
    public static double AncoragemBasica(Cordoalha c, ConcreteGrade concreto) =>
        7.0 * c.Diametro / 36.0 * Cordoalha.Fpyd / AderenciaDeCalculo(concreto);

    /// <summary>
    /// Comprimento de transferência, m (l_pt = 0,5·l_bp·σpi/fpyd; liberação gradual × 1,0, brusca × 1,25).
    /// <paramref name="sigmaPi"/> — tensão imediatamente antes da liberação (kN/m²); <paramref name="naLiberacao"/> — concreto na data da transferência.
    /// </summary>
    public static double ComprimentoDeTransferencia(Cordoalha c, ConcreteGrade naLiberacao, double sigmaPi, bool gradual = true) =>
        0.5 * AncoragemBasica(c, naLiberacao) * sigmaPi / Cordoalha.Fpyd * (gradual ? 1.0 : 1.25);

    /// <summary>
    /// Comprimento de ancoragem na extremidade do cabo (l_bpd = l_pt + l_bp·(fpyd − σp∞)/fpyd).
    /// <paramref name="sigmaPi"/> — tensão na liberação (kN/m²); <paramref name="sigmaPInf"/> — tensão final efetiva (kN/m²).
    /// </summary>
    public static double ComprimentoDeAncoragem(Cordoalha c, ConcreteGrade naLiberacao, ConcreteGrade concreto, double sigmaPi, double sigmaPInf, bool gradual = true) =>
        ComprimentoDeTransferencia(c, naLiberacao, sigmaPi, gradual) + AncoragemBasica(c, concreto) * System.Math.Max(0.0, Cordoalha.Fpyd - sigmaPInf) / Cordoalha.Fpyd;
}
