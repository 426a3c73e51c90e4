namespace NordaVex.Structural.Livre;

/// <summary>
/// Resultado do IFC da estrutura: o texto, o número de barras, as peças de catálogo e a massa (kg).
/// </summary>
public sealed record IfcDaEstruturaFeito(string Texto, int Barras, int PecasDeCatalogo, double MassaKg);
