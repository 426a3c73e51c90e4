namespace NordaVex.Core.Building;

/// <summary>
/// A fundação do galpão: o bloco de cada pilar, de concreto armado, sobre as estacas.
/// </summary>
public sealed record FundacaoDoGalpaoParametros(
    double BlocoComprimentoM,
    double BlocoLarguraM,
    double BlocoAlturaM,
    IReadOnlyList<(double ComprimentoM, double MaterialM3)> EstacasM,
    double DiametroM,
    double ComprimentoDaEstacaM);

/// <summary>
/// O puxado do galpão: uma água a mais de um lado, apoiada numa linha de pilares de fora.
/// </summary>
/// <param name="Lado">De que lado do galpão sai o puxado: 0 de um lado, 1 do outro.</param>
/// <param name="LarguraM">Até quanto o puxado se estende dali.</param>
/// <param name="CotaNoPilarM">Altura da água de cima do lado do puxado, a cota de face do pilar de dentro, em metros.</param>
/// <param name="InclinacaoPercentual">Desce desse tanto a cada 100 cm, em percentual.</param>
public sealed record PuxadoDoGalpaoParametros(int Lado, double LarguraM, double CotaNoPilarM, double InclinacaoPercentual)
{
    /// <summary>Altura do pilar de fora do puxado: a do pilar de dentro, baixada pela queda do puxado.</summary>
    public double AlturaDoPilarDeForaM => CotaNoPilarM - LarguraM * InclinacaoPercentual / 100;
}
