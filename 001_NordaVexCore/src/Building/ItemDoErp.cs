namespace NordaVex.Core.Building;

/// <summary>
/// Uma linha do levantamento do ERP — do jeito que ele lança, na unidade em
/// que o lançamento entrou.
/// </summary>
public sealed record ItemDoErp(string Id, string Descricao, string Unidade, double Quantidade);
