namespace NordaVex.Structural.Model;

/// <summary>
/// Combinação com fatores nomeados. Não aplica segurança nenhuma: é a soma algébrica dos casos.
///
/// O engenheiro adiciona as combinações que julga aplicáveis, porque os coeficientes e a pertinência dependem
/// do tipo de estrutura, das cargas atuantes e da avaliação dos responsáveis.
/// </summary>
public sealed class Combinacao
{
    public required string Nome { get; init; }
    public required EstadoLimite Estado { get; init; }
    /// <summary>Caso principal, o que governa a escolha de φ1 e φ2 do aço formado a frio.</summary>
    public CasoDeCarga? Principal { get; set; }
    /// <summary>
    /// A case missing from the dictionary has factor 0, so it simply does not enter the sum.
    /// </summary>
    public Dictionary<CasoDeCarga, double> Fatores { get; } = new();

    public double Fator(CasoDeCarga caso) => Fatores.GetValueOrDefault(caso, 0);
    /// <summary>
    /// Near-zero factors are left out and the rest are listed from the largest factor down; with
    /// 1.4 on dead and 1.5 on live the text reads "1.50·live + 1.40·dead".
    /// </summary>
    public string Expressao => string.Join(" + ",
        Fatores.Where(p => Math.Abs(p.Value) > 1e-9).OrderByDescending(p => p.Value).Select(p => $"{p.Value:0.00}·{p.Key.Nome}"));
    public override string ToString() => $"{Nome}: {Expressao}";
}
