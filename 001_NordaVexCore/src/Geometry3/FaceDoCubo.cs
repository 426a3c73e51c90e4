namespace NordaVex.Core.Geometry3;

/// <summary>
/// Uma face do cubo-vista: a vista, o rótulo, os pontos no quadrado, se está
/// de frente e um peso.
/// </summary>
public sealed record FaceDoCubo(Camera3.Vista Vista, string Rotulo,
                                IReadOnlyList<(double X, double Y)> Pontos,
                                bool Visivel, double Peso);
