using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design.Fire;

/// <summary>Dados para a determinação do TRRF do galpão</summary>
/// <param name="Divisao">Divisão de ocupação (Tabela A da NBR 14432)</param>
/// <param name="CargaDeIncendioMJm2">Carga de incêndio específica, em MJ/m² de área de piso (opcional)</param>
/// <param name="Chuveiros">Provido de chuveiros automáticos (A.2.3.9 a)</param>
/// <param name="FachadasDeAcesso">Mais de uma fachada para acesso de viaturas (redução de 30 min, A.2.5)</param>
/// <param name="LateralmenteAberto">Aberto em mais de três faces (A.2.5)</param>
/// <param name="CoberturaIsenta">Estrutura da cobertura e da estrutura suportante da cobertura com TRRF = 0 ("podem estar desprotegidas"),
/// quando a natureza e a ocupação o permitirem e forem observados os itens A.2.3.9.12 a A.2.3.9.14</param>
/// <param name="TrrfDigitadoMin">TRRF informado pelo projetista, por regulamento local ou por exigência contratual, em min
/// (quando informado, prevalece sobre a Tabela A)</param>
/// <param name="Protecao">Material de proteção escolhido</param>
/// <param name="EspessuraDaProtecaoMm">Espessura da proteção, em mm</param>
public sealed record DadosDeIncendio(
    DivisaoDeOcupacao Divisao = DivisaoDeOcupacao.J3,
    double? CargaDeIncendioMJm2 = null,
    bool Chuveiros = false,
    bool FachadasDeAcesso = false,
    bool LateralmenteAberto = false,
    bool CoberturaIsenta = true,
    int? TrrfDigitadoMin = null,
    MaterialDeProtecao Protecao = MaterialDeProtecao.Nenhum,
    double? EspessuraDaProtecaoMm = null);

/// <summary>Resultado da determinação do TRRF do galpão, em IT 08/2018</summary>
/// <param name="Minutos">Tempo requerido de resistência ao fogo, em minutos (0 quando é isento por A.2.3)</param>
/// <param name="Base">Fundamentação, para o memorial</param>
/// <param name="Passos">Os passos do cálculo, em ordem, para o memorial</param>
/// <param name="CoberturaIsenta">A cobertura pode ficar desprotegida e, portanto, fora do modelo estrutural em incêndio (A.2.3.9.13)</param>
public sealed record TrrfDoGalpao(int Minutos, string Base, IReadOnlyList<string> Passos, bool CoberturaIsenta)
{
    /// <summary>
    /// Zero or negative minutes both count as exempt, so a designer-entered negative value also
    /// reads as exempt.
    /// </summary>
    public bool Isento => Minutos <= 0;
}

/// <summary>TRRF de edificação térrea de indústria/depósito pelo anexo A da NBR 14432 (IT 08/2018)</summary>
public static class Trrf
{
    /// <summary>Tabela A da NBR 14432 – 08/2018: TRRF por divisão e classe, em min (classes P1 a P5)
    /// <para>h ≤ 6 m P1; 6 &lt; h ≤ 12 m P2; 12 &lt; h ≤ 23 m P3; 23 &lt; h ≤ 30 m P4; acima de 30 m P5</para></summary>
    private static int[] Linha(DivisaoDeOcupacao d) => d switch
    {
        //       P1  P2  P3  P4  P5
        DivisaoDeOcupacao.I1 => [030, 030, 030, 060, 120],
        DivisaoDeOcupacao.I2 => [030, 030, 060, 090, 120],
        DivisaoDeOcupacao.I3 => [060, 060, 090, 120, 120],
        DivisaoDeOcupacao.J1 => [000, 000, 030, 030, 060], // J-1: materiais incombustíveis
        DivisaoDeOcupacao.J2 => [060, 060, 060, 060, 060],
        DivisaoDeOcupacao.J3 => [060, 060, 060, 120, 120],
        _ => [060, 060, 090, 120, 120], // J-4 e demais
    };

    /// <summary>Classes de alturas-padrão, em m — h ≤ 6 (P1), ≤ 12 (P2), ≤ 23 (P3), ≤ 30 (P4); acima de 30 m, P5</summary>
    public static int Classe(double alturaM) => alturaM <= 6.0 + 1e-9 ? 1 : alturaM <= 12.0 + 1e-9 ? 2 : alturaM <= 23.0 + 1e-9 ? 3 : alturaM <= 30.0 + 1e-9 ? 4 : 5;

    /// <summary>Divisão de ocupação I-1, I-2 ou I-3 — alguns itens de redução do anexo A são aplicáveis nesses usos e não em depósitos (J)</summary>
    public static bool Industria(DivisaoDeOcupacao d) => d <= DivisaoDeOcupacao.I3;

    /// <summary>Nome legível da divisão, como o memorial deve escrever</summary>
    public static string Nome(DivisaoDeOcupacao d) => d switch
    {
        DivisaoDeOcupacao.I1 => "I-1 (indústria)",
        DivisaoDeOcupacao.I2 => "I-2 (indústria)",
        DivisaoDeOcupacao.I3 => "I-3 (indústria)",
        DivisaoDeOcupacao.J1 => "J-1 (depósito de material incombustível)",
        DivisaoDeOcupacao.J2 => "J-2 (depósito)",
        DivisaoDeOcupacao.J3 => "J-3 (depósito)",
        _ => "J-4 (depósito)",
    };

    /// <summary>TRRF de uma edificação de um só piso (galpão) de indústria/depósito.
    /// <para>Implementa o Anexo A da NBR 14432 – 08/2018, incluindo as ISENÇÕES de A.2.3 (que dispensam o cálculo do TRRF e,
    /// por consequência, da proteção) e as REDUÇÕES de A.2.5</para></summary>
    /// <param name="d">Dados do incêndio (divisão J-3 sem chuveiros por padrão)</param>
    /// <param name="areaM2">Área construída de um piso, em m²</param>
    /// <param name="alturaM">Altura do telhado até o piso, em m (determina a classe P1–P5)</param>
    /// <param name="terreo">Edificação em um único pavimento (térrea)</param>
    public static TrrfDoGalpao Determinar(DadosDeIncendio d, double areaM2, double alturaM, bool terreo)
    {
        var passos = new List<string>();
        // Each class bound takes a 1e-9 tolerance, so a height computed as 6.0000000001 m still
        // lands in P1 rather than P2.
        var classe = Classe(alturaM);
        passos.Add($"Ocupação {Nome(d.Divisao)}; área construída {areaM2:0} m²; h = {alturaM:0.##} m → classe P{classe}" + (terreo ? " (edificação térrea)" : ""));

        // O TRRF informado pelo projetista (regulamento local ou exigência contratual) prevalece sobre a Tabela A
        if (d.TrrfDigitadoMin is int digitado)
        {
            // The designer's value skips every exemption and reduction below; the cover flag is
            // passed through unchanged.
            passos.Add($"TRRF informado pelo projetista (regulamento local): {digitado} min.");
            // Negative input is clamped to 0, but the step text above records the raw value as
            // typed.
            return new TrrfDoGalpao(Math.Max(0, digitado), "informado pelo projetista", passos, d.CoberturaIsenta);
        }

        var qfi = d.CargaDeIncendioMJm2;
        if (qfi is null)
        {
            // The exemptions that test qfi use "qfi is <= 500" patterns, which are false for null,
            // so a missing load never grants them.
            passos.Add("Carga de incêndio não informada: as isenções que dependem dela (A.2.3.2 e A.2.3.9 b, c e d) não são aplicadas.");
        }

        // --- ISENÇÕES de TRRF (A.2.3) ---
        var terreoMaisChuveiros = terreo && d.Chuveiros; // térrea com chuveiros — exceção escrita no A.2.3.9 a)
        // P1 and P2 mean h ≤ 6 m and h ≤ 12 m. Only those classes may use the area-based
        // exemptions A.2.3.1, A.2.3.2 and A.2.3.4.
        var classeP1P2 = classe <= 2;

        // A.2.3.4 — divisão J-1 nas classes P1 e P2
        string? excecao = null;
        // The order of this chain decides which item is cited when several apply. For example, a
        // 600 m² J-1 building in P1 is reported under A.2.3.4, not A.2.3.1.
        if (classeP1P2 && d.Divisao == DivisaoDeOcupacao.J1)
        {
            excecao = "A.2.3.4 (divisão J-1 nas classes P1 e P2)";
        }
        else if (classeP1P2 && areaM2 < 750)
        {
            // Strictly less than: 750 m² exactly is not exempt here, though it may still qualify
            // under a later item.
            excecao = "A.2.3.1 (classes P1 e P2 com área inferior a 750 m²)";
        }
        else if (classeP1P2 && areaM2 < 1500 && qfi is <= 500)
        {
            // The limits are area < 1,500 m² and qfi ≤ 500 MJ/m²; the qfi bound is inclusive.
            excecao = "A.2.3.2 (classes P1 e P2, área inferior a 1.500 m² e qfi ≤ 500 MJ/m²)";
        }
        else if (terreoMaisChuveiros)
        {
            // Sprinklers with a single storey exempt the building regardless of height class, area
            // or fire load.
            excecao = "A.2.3.9 a (térrea com chuveiros automáticos)";
        }
        else if (terreo && qfi is <= 500)
        {
            // The A.2.3.9 b, c and d items apply at any height class as long as the building is
            // single-storey.
            excecao = "A.2.3.9 b (térrea com qfi ≤ 500 MJ/m²)";
        }
        else if (terreo && Industria(d.Divisao) && qfi is <= 1200)
        {
            excecao = "A.2.3.9 c (térrea, grupo I, qfi ≤ 1.200 MJ/m²)";
        }
        else if (terreo && !Industria(d.Divisao) && qfi is <= 1200)
        {
            excecao = "A.2.3.9 d (térrea, grupo J, qfi ≤ 1.200 MJ/m²)";
        }

        if (excecao is not null)
        {
            passos.Add("ISENTA de TRRF pelo item " + excecao + ".");
            // "Esta isenção não se aplica para as paredes corta-fogo e nem para os elementos que sejam essenciais à sua estabilidade,
            // isolem risco, ou nos quais haja carga de responsabilidade da estrutura da parede corta-fogo." (A.2.3.9.1)
            if (excecao.StartsWith("A.2.3.9", StringComparison.Ordinal))
            {
                // The cutoff is detected by prefix, so any future excecao text starting with
                // "A.2.3.9" also triggers this step.
                passos.Add("A.2.3.9.1: a isenção não vale para os elementos essenciais à estabilidade de uma parede corta-fogo ou de isolamento de risco.");
            }

            // Exempt results always return 0 minutes; the A.2.5 reduction is never reached.
            return new TrrfDoGalpao(0, "isento — " + excecao, passos, d.CoberturaIsenta);
        }

        // --- Tabela A: divisão na linha, classe na coluna, depois o A.2.5 ---
        var linha = Linha(d.Divisao);
        // The classe value runs from 1 to 5, and the array index is classe − 1.
        var tabelaMin = linha[classe - 1];
        passos.Add($"Tabela A, {Nome(d.Divisao)}, P{classe}: {tabelaMin} min.");

        var minutos = tabelaMin;
        // && binds tighter than ||, so this is sprinklers OR (area ≤ 5,000 AND two access facades)
        // OR laterally open. Laterally open needs no area limit.
        if (terreo && (d.Chuveiros || (areaM2 <= 5000 && d.FachadasDeAcesso || d.LateralmenteAberto)))
        {
            // When several conditions hold, the reason reported follows this priority: sprinklers,
            // then open sides, then facades.
            var motivo = d.Chuveiros ? "chuveiros automáticos" : d.LateralmenteAberto ? "lateralmente aberta" : "área ≤ 5.000 m² com duas fachadas de acesso de viaturas";
            // Only one 30 min reduction is applied even if several conditions hold. For example,
            // 30 − 30 gives 0, and the result is clamped at 0.
            minutos = Math.Max(0, minutos - 30);
            passos.Add($"A.2.5 (térrea, {motivo}): reduzido em 30 min → {minutos} min.");
        }

        // A reduction down to 0 is reported as exempt under A.2.5, as opposed to the A.2.3
        // exemptions above.
        return new TrrfDoGalpao(minutos, minutos > 0 ? "Tabela A da NBR 14432 (IT 08/2018)" : "isento — redução de A.2.5", passos, d.CoberturaIsenta);
    }

    /// <summary>Propriedades aproximadas de um material de proteção, para escolha na interface</summary>
    public static PropriedadesDaProtecao Propriedades(MaterialDeProtecao m) => m switch
    {
        MaterialDeProtecao.FibraMineralProjetada => new PropriedadesDaProtecao("fibra mineral projetada", 300, 0.12, 1200, false),
        MaterialDeProtecao.ArgamassaDeVermiculita => new PropriedadesDaProtecao("argamassa de vermiculita projetada", 350, 0.12, 1200, false),
        MaterialDeProtecao.VermiculitaECimento => new PropriedadesDaProtecao("vermiculita e cimento projetados (alta densidade)", 550, 0.12, 1100, false),
        MaterialDeProtecao.PlacaDeGesso => new PropriedadesDaProtecao("placas de gesso (em caixa)", 600, 0.20, 1700, true),
        MaterialDeProtecao.PlacaDeSilicatoFibroso => new PropriedadesDaProtecao("placas de silicato fibroso (em caixa)", 600, 0.15, 1200, true),
        MaterialDeProtecao.PlacaDeLaDeRocha => new PropriedadesDaProtecao("placas de lã de rocha (em caixa)", 150, 0.20, 1200, true),
        _ => new PropriedadesDaProtecao("sem proteção", 0, 0, 0, false),
    };
}
