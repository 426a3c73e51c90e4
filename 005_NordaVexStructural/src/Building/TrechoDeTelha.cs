/*
 * Holds an immutable record of two integer node indices, several geometry values and a wind face,
 * compared by value across all ten fields.
 */
namespace NordaVex.Structural.Building;

public readonly record struct TrechoDeTelha(
    int NoA,
    int NoB,
    double ParaA,
    double ParaB,
    double Comprimento,
    double Projecao,
    NordaVex.Core.Geometry.Point2 NormalParaFora,
    double InclinacaoGraus,
    double XMedio,
    FaceDoVento Face);
