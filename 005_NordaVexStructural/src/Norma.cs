namespace NordaVex.Structural;

/// <summary>
/// Uma norma específica, com a edição em vigor, as edições citadas
/// e a situação da catalogação.
/// </summary>
public sealed record Norma(
    string Codigo,
    string Titulo,
    string EmVigor,
    IReadOnlyList<string> EdicoesCitadas,
    SituacaoDaNorma Situacao,
    IReadOnlyList<string> JaAtualizado,
    IReadOnlyList<string> Pendente)
{
    /// <summary>
    /// Rótulo completo para exibição, ex.: "ABNT NBR 8681:08-2025".
    /// </summary>
    public string Rotulo => Codigo + ":" + EmVigor;

    /// <summary>
    /// Descrição em texto corrido da abrangência citada; ex.: "edição de
    /// 2003", "edição de 2014", "em dia" ou "parcial (base 2024)".
    /// </summary>
    public string SituacaoPorExtenso => Situacao switch
    {
        SituacaoDaNorma.EmDia => "em dia",
        SituacaoDaNorma.Parcial =>
            "parcial (base " + string.Join(" e ", EdicoesCitadas.Where(e => e != EmVigor)) + ")",
        _ => "edição de " + string.Join(", ", EdicoesCitadas),
    };
}
