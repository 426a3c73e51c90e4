namespace NordaVex.Structural.Building;

/// <summary>
/// Total de aço de uma bitola da planilha: comprimento de barra, massa em kg e composição para o ERP.
/// </summary>
public sealed record AcoPorBitola(string Rotulo, double DiametroMm, string Aco, double ComprimentoM, double MassaKg, string ComposicaoErp);
