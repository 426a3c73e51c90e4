namespace NordaVex.Structural.Livre;

/// <summary>Comprimentos efetivos para flambagem (NBR 8800:2024, 8.4.1.6.1 - coeficientes K).</summary>
/// <remarks>Os comprimentos de cada eixo ficam desmembrados, um só serve a um eixo da seção.</remarks>
public readonly record struct FlambagemDaBarra(double LForte, double LFraco, double Lb, double KForte, double KFraco, bool Automatico, bool CadeiaDeBarras);
