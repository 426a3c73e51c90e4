using NordaVex.Core.Output;

namespace NordaVex.Core.Building;

/// <summary>Carga de um circuito, apurada do modelo.</summary>
/// <param name="Circuito">O circuito.</param>
/// <param name="Pontos">Quantidade de pontos de consumo no circuito.</param>
/// <param name="PotenciaVA">Potência total em VA — cada ponto conta pela potência nominal do próprio tipo.</param>
/// <param name="CorrenteA">Corrente em ampères, pela tensão do circuito.</param>
/// <param name="EletrodutoM">Eletroduto do circuito em metros — o caminho da fiação da instalação na planta.</param>
public sealed record CircuitLoad(Circuit Circuito, int Pontos, double PotenciaVA, double CorrenteA,
    double EletrodutoM, string Ambientes);
