namespace NordaVex.Core.Geometry3;

/// <summary>
/// Onde um ponto do mundo cai na tela: pixel e profundidade.
///
/// A profundidade (<c>Z</c> em coordenada de câmera) é o que permite ordenar
/// o que fica na frente, sendo a distância ao olho ao longo da visada.
/// </summary>
public readonly record struct PontoNaTela(double X, double Y, double Profundidade);
