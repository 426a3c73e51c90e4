/*
 * Record holding the result of sizing a pile-supported block: the pile count and spacing, overall
 * dimensions, tie values and the chosen bars.
 */
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;


public sealed record BlocoDimensionado(
int Estacas,
double Espacamento,
double Comprimento,
double Largura,
double Altura,
double AlturaUtil,
double AnguloDaBielaGraus,
double Tirante,
double AreaDoTirante,
RebarSize Bitola,
int Barras)
{
/// <summary>
/// Volume multiplies the three overall dimensions; Posicoes is recomputed on each access from
/// Estacas and Espacamento rather than stored.
/// </summary>
public double Volume => Comprimento*Largura*Altura; public IReadOnlyList<(double X,double Y)> Posicoes =>BlocoSobreEstacas.Posicoes(Estacas,Espacamento);}
