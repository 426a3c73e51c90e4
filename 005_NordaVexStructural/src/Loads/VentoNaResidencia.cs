namespace NordaVex.Structural.Loads;

/// <summary>
/// Um nível da casa para o carregamento do vento: o nome, a cota do topo (em metros) e a altura de influência do nível (em metros), que
/// multiplica a largura da fachada na força.
/// </summary>
public sealed record NivelParaVento(string Nome, double CotaDoTopoM, double AlturaInfluenciaM);

/// <summary>A força de vento num nível, na direção lida: a pressão dinâmica na cota do nível, o valor já com o coeficiente de arrasto, e a sua força.</summary>
public sealed record ForcaDeVentoNoNivel(string Nivel, double CotaDoTopoM, double QKnM2, double ForcaKn);

/// <summary>A força de vento na residência numa direção, com os avisos do cálculo (o do <c>C_a</c> lido fora da faixa da tabela); o aviso do método
/// está em <see cref="VentoNaResidencia.Aviso"/>.</summary>
/// <param name="Eixo"><c>X</c> se o vento corre em X (a fachada larga é a do Y) ou <c>Y</c> se corre em Y.</param>
/// <param name="Sentido"><c>+1</c> ou <c>−1</c>: sobre qual face o vento entra (+X, −X, +Y ou −Y).</param>
/// <param name="Ca">O coeficiente de arrasto lido da tabela (NBR 6123:2023, Figura 4).</param>
/// <param name="ExcentricidadeM">O <em>e</em> (6.1.4.2 b): 0,075·ℓ₁ sem vizinhança, 0,15·ℓ₁ com ela.</param>
public sealed record VentoNaDirecao(char Eixo, int Sentido, double L1M, double L2M, double HM, double Ca, double ExcentricidadeM,
    System.Collections.Generic.IReadOnlyList<ForcaDeVentoNoNivel> Forcas, System.Collections.Generic.IReadOnlyList<string> Avisos)
{
    /// <summary>
    /// Sums the level forces. An empty list gives zero.
    /// </summary>
    public double ForcaTotalKn => Forcas.Sum(f => f.ForcaKn);

    /// <summary>O momento na base — a soma da força de cada nível vezes a cota do nível.</summary>
    public double MomentoNaBaseKnM => Forcas.Sum(f => f.ForcaKn * f.CotaDoTopoM);
}

/// <summary>
/// O vento numa residência (NBR 6123:2023, Seção 6): a força por direção, nível a nível, com a pressão dinâmica na cota do topo de cada nível,
/// o coeficiente de arrasto da Figura 4 e a excentricidade da força.
/// </summary>
public static class VentoNaResidencia
{
    public const string Edicao = "NBR 6123:2023, 6.1.2 (Figura 4) e 6.1.4";

    public const string Aviso =
        "Coeficiente de arrasto lido do gráfico da Figura 4 da NBR 6123:2023 (±0,05), com vento de baixa turbulência; o vento sobre a platibanda e a vizinhança não entram (o do telhado entra só nos de duas águas, em outro aviso). O projetista confere na norma.";

    /// <summary>
    /// O C_a da Figura 4 da NBR 6123:2023 (vento de baixa turbulência), por h/ℓ₁ (linhas) e ℓ₁/ℓ₂ (colunas).
    /// </summary>
    /// <remarks><c>RazoesDeLados</c> dá as colunas, de 4 a 0,25; <c>RazoesDeAltura</c>, as linhas, de 0,5 a 2.</remarks>
    private static readonly double[] RazoesDeLados = { 4, 3, 2, 1.5, 1, 0.7, 0.6, 0.5, 0.4, 0.3, 0.25 };
    private static readonly double[] RazoesDeAltura = { 0.5, 1, 1.5, 2 };
    private static readonly double[,] TabelaCa =
    {
        //          4;  3;  2; 1,5;  1; 0,7; 0,6; 0,5; 0,4; 0,3; 0,25
        { 1.25, 1.23, 1.16, 1.12, 1.00, 0.89, 0.82, 0.74, 0.69, 0.64, 0.56 },   // h/ℓ₁ = 0,5
        { 1.33, 1.32, 1.27, 1.23, 1.13, 1.00, 0.93, 0.85, 0.77, 0.71, 0.64 },   // 1
        { 1.38, 1.37, 1.33, 1.29, 1.21, 1.06, 0.97, 0.91, 0.81, 0.76, 0.68 },   // 1,5
        { 1.42, 1.41, 1.37, 1.34, 1.25, 1.10, 1.01, 0.95, 0.85, 0.79, 0.72 },   // 2
    };

    /// <summary>Lê o C_a da tabela, interpolando nas duas relações (com a fração medida no logaritmo da razão).</summary>
    /// <remarks>
    /// Acima de h/ℓ₁ = 2 e fora de ℓ₁/ℓ₂ de 0,25 a 4 usa o valor da borda e devolve o aviso; abaixo de h/ℓ₁ = 0,5 usa a borda sem aviso.
    /// </remarks>
    public static double Ca(double alturaSobreL1, double l1SobreL2, out string? aviso)
    {
        aviso = null;
        double r1 = alturaSobreL1, r2 = l1SobreL2;

        // Above h/ℓ₁ = 2 the top row is used, which understates C_a, so a warning is raised. Below
        // 0,5 the value is only clamped to the first row, with no warning.
        if (r1 > RazoesDeAltura[^1])
        {
            aviso = $"h/ℓ₁ = {r1:0.0#} passa de 2, o limite da faixa lida do gráfico: usado o C_a de h/ℓ₁ = 2, que fica MENOR que o real — confira na Figura 4.";
            r1 = RazoesDeAltura[^1];
        }
        else if (r1 < RazoesDeAltura[0])
        {
            r1 = RazoesDeAltura[0];
        }

        // ℓ₁/ℓ₂ is clamped to the table's column range. Clamping also keeps the value positive, so
        // the logarithm in Posicao is always defined.
        if (r2 > RazoesDeLados[0] || r2 < RazoesDeLados[^1])
        {
            // Appends to any h/ℓ₁ warning, so both warnings reach the caller in one string.
            aviso = (aviso is null ? "" : aviso + " ") + $"ℓ₁/ℓ₂ = {r2:0.00} fora de 0,25 a 4 (a faixa lida do gráfico): usado o valor da borda.";
            r2 = Math.Clamp(r2, RazoesDeLados[^1], RazoesDeLados[0]);
        }

        var (iA, fA) = Posicao(RazoesDeAltura, r1, decrescente: false);
        // The side-ratio axis runs from 4 down to 0,25, so the interval test is reversed.
        var (iB, fB) = Posicao(RazoesDeLados, r2, decrescente: true);
        // Bilinear interpolation. Posicao returns an index of at most Length − 2, so iA + 1 and iB
        // + 1 are always inside the table.
        double c00 = TabelaCa[iA, iB], c01 = TabelaCa[iA, iB + 1], c10 = TabelaCa[iA + 1, iB], c11 = TabelaCa[iA + 1, iB + 1];
        double arrasto0 = c00 + (c01 - c00) * fB;
        double arrasto1 = c10 + (c11 - c10) * fB;
        return arrasto0 + (arrasto1 - arrasto0) * fA;
    }

    /// <summary>Em que intervalo do eixo está o valor, e a fração nele, medida no logaritmo da razão.</summary>
    private static (int Intervalo, double Fracao) Posicao(double[] eixo, double v, bool decrescente)
    {
        for (int i = 0; i < eixo.Length - 1; i++)
        {
            double a = eixo[i], b = eixo[i + 1];
            bool dentro = decrescente ? v <= a && v >= b : v >= a && v <= b;
            if (dentro)
                return (i, (Math.Log(v) - Math.Log(a)) / (Math.Log(b) - Math.Log(a)));
        }
        // Reached only when no interval contains v, for example when v is NaN. It returns the last
        // interval with fraction 1, which is the last tabulated value.
        return (eixo.Length - 2, 1);
    }

    /// <summary>A excentricidade da força de vento (NBR 6123:2023, 6.1.4.2 b), pela dimensão normal ao vento: 15% com efeito de vizinhança, 7,5% sem.</summary>
    public static double Excentricidade(double dimensaoM, bool comVizinhanca) => (comVizinhanca ? 0.15 : 0.075) * dimensaoM;

    /// <summary>
    /// A força de vento em cada nível numa direção: a pressão dinâmica na cota do topo vezes o C_a, a largura normal ao vento e a altura de influência do nível.
    /// </summary>
    public static VentoNaDirecao Direcao(DadosDoVentoDaResidencia dados, bool ventoEmX, int sentido, double larguraX, double larguraY, System.Collections.Generic.IReadOnlyList<NivelParaVento> niveis)
    {
        // The width normal to the wind is ℓ₁. It sets both h/ℓ₁ and the loaded face, and the
        // eccentricity is taken on it.
        double largura = ventoEmX ? larguraY : larguraX;   // a direção normal ao vento
        double profundidade = ventoEmX ? larguraX : larguraY;   // o comprimento, na direção do vento
        // The total height is the top of the last level, so niveis must be ordered from bottom to
        // top. With no levels the height is 0, and h/ℓ₁ is then clamped to 0,5.
        double alturaTotal = niveis.Count == 0 ? 0 : niveis[^1].CotaDoTopoM;

        var avisos = new System.Collections.Generic.List<string>();
        // Math.Max avoids division by zero when a width is zero.
        double ca = Ca(alturaTotal / Math.Max(largura, 1e-6), largura / Math.Max(profundidade, 1e-6), out string? avisoDoCa);
        if (avisoDoCa is not null) avisos.Add(avisoDoCa);

        var forcas = new System.Collections.Generic.List<ForcaDeVentoNoNivel>();
        foreach (var nivel in niveis)
        {
            double qGk = Nbr6123.PressaoDinamica(dados.Vento, nivel.CotaDoTopoM);
            // Force = C_a · q · width · influence height. For example, 1,2 · 0,5 kN/m² · 10 m · 3
            // m = 18 kN. The pressure is taken at the top of the level, not at its middle.
            forcas.Add(new ForcaDeVentoNoNivel(nivel.Nome, nivel.CotaDoTopoM, qGk, ca * qGk * largura * nivel.AlturaInfluenciaM));
        }

        return new VentoNaDirecao(ventoEmX ? 'X' : 'Y', sentido, largura, profundidade, alturaTotal, ca,
            Excentricidade(largura, dados.ComEfeitoDeVizinhanca), forcas, avisos);
    }
}
