/*
 * Immutable result record pairing displacements with their limits, directional coefficients and
 * per-member lists, and deriving a governing coefficient and a displacement check.
 */
using System;
using System.Collections.Generic;

namespace NordaVex.Structural.Building;

public sealed record ResultadoDoPortico
(
    int Andares,
    double AlturaTotalM,
    IReadOnlyList<DirecaoDoPortico> Direcoes,
    double AlfaX,
    double AlfaY,
    double Alfa1,
    double GamaZX,
    double GamaZY,
    bool NosFixos,
    double DeslocamentoNoTopoMm,
    double LimiteNoTopoMm,
    double DeslocamentoEntrePavimentosMm,
    double LimiteEntrePavimentosMm,
    IReadOnlyList<PilarNoPortico> Pilares,
    IReadOnlyList<ReacaoDeBase> ReacoesDeBase,
    IReadOnlyList<VigaNoPortico> Vigas,
    IReadOnlyList<string> Avisos
)
{
    /// <summary>
    /// Takes the larger directional value, e.g. GamaZX 1.08 and GamaZY 1.12 give 1.12.
    /// </summary>
    public double GamaZ => Math.Max(GamaZX, GamaZY);

    /// <summary>
    /// Both checks must pass; the 1e-9 tolerance keeps a displacement that equals its limit, apart
    /// from rounding, from failing.
    /// </summary>
    public bool DeslocamentosOk =>
        DeslocamentoNoTopoMm <= LimiteNoTopoMm + 1e-9 &&
        DeslocamentoEntrePavimentosMm <= LimiteEntrePavimentosMm + 1e-9;
}
