namespace NordaVex.Structural.Building;

/// <summary>A cobertura lida do modelo, só como os coeficientes de pressão externos da NBR 6123 precisam dela: a cumeeira paralela a <see cref="EixoDaCumeeira"/>,
/// o vão e o comprimento em planta, a cota do beiral e a inclinação de uma água em percentual.</summary>
public sealed record TelhadoDeDuasAguas(
    char EixoDaCumeeira,
    double VaoM,
    double ComprimentoM,
    double CotaDoBeiralM,
    double InclinacaoPercentual);
