namespace NordaVex.App.Atualizacao;

/// <summary>
/// Versão disponível: número, notas da versão e o pacote correspondente.
/// </summary>
internal sealed record VersaoDisponivel(string Versao, string Notas, object? Pacote = null);
