/*
 * Immutable design result for one calculated beam: section, moments, steel areas, deflection and
 * crack checks with a pass flag and warnings, plus endpoints and torsion set through initializers.
 */
using System.Collections.Generic;
using NordaVex.Core.Geometry;

namespace NordaVex.Structural.Building;

/// <summary>
/// Record equality compares Avisos by list reference, not by its contents.
/// </summary>
public sealed record VigaCalculada(
    string Nome, string Pavimento, int Vaos, double ComprimentoTotalM,
    double Bw, double H, bool AlturaMudou,
    double MomentoPositivoMaxKnM, double MomentoNegativoMaxKnM,
    double AsPositivaCm2, double AsNegativaCm2, double AswCm2PorM,
    double FlechaMm, double FlechaLimiteMm, double AberturaDeFissuraMm,
    bool Passa, IReadOnlyList<string> Avisos)
{
    /// <summary>Extremos da viga.</summary>
    public Point2 A { get; init; }
    /// <summary>
    /// A, B and Torcao sit outside the constructor, so they stay at their defaults unless an object
    /// initializer sets them.
    /// </summary>
    public Point2 B { get; init; }

    /// <summary>Resultado da verificação à torção da viga.</summary>
    public NordaVex.Structural.Design.Concrete.TorcaoEmViga.Resultado Torcao { get; init; }
}
