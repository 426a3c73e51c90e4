using NordaVex.Core.Building;

namespace NordaVex.Core.Eletrica;

/// <summary>Um ponto do circuito com a potência atribuída a ele.</summary>
public sealed record PontoDaDivisao(DeviceElement Ponto, double PotenciaVA);
