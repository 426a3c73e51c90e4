namespace NordaVex.Structural.Reporting;

/// <summary>
/// Base of the report blocks. Each subtype carries text already formatted for display.
/// </summary>
public abstract record BlocoDoMemorial;

/// <summary>Parágrafo de prosa.</summary>
/// <param name="Destaque">Texto em negrito, para títulos de seção.</param>
public sealed record Paragrafo(string Texto, bool Destaque = false) : BlocoDoMemorial;

/// <summary>Um dado isolado — "Qy = 68,2 kN".</summary>
public sealed record Dado(string Rotulo, string Valor, string Observacao = "") : BlocoDoMemorial;

/// <summary>Tabela simples — cabeçalho + linhas, tudo já formatado como texto.</summary>
public sealed record Tabela(
    IReadOnlyList<string> Cabecalho,
    IReadOnlyList<IReadOnlyList<string>> Linhas) : BlocoDoMemorial;
