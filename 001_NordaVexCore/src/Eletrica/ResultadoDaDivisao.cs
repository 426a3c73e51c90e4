namespace NordaVex.Core.Eletrica;

/// <summary>Saída de <see cref="DividirCircuitos"/>: os circuitos sugeridos + o que ficou de fora.</summary>
public sealed record ResultadoDaDivisao(
    IReadOnlyList<PropostaDeCircuito> Circuitos,
    IReadOnlyList<string> Avisos,
    int PontosJaEmCircuito,
    int TensaoV = 127);
