namespace NordaVex.Structural.Sections;

/// <param name="X">Coordenada</param>
/// <param name="Y">Ordenada</param>
public readonly record struct PontoDaSecao(double X, double Y);
