namespace NordaVex.Structural.Design.Concrete;

/// <summary>Um ponto do diagrama de interação: esforço normal [kN] (+ de compressão), momento [kN·m] e profundidade da linha neutra [m].</summary>
public readonly record struct PontoDeInteracao(double N, double M, double X);
