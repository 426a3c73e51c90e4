using System.Collections.Generic;
using NordaVex.Core.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Fire;

namespace NordaVex.Structural.Building;

/// <summary>
/// Estado de incêndio do galpão: TRRF, verificação do pilar, temperatura do aço e proteção térmica.
/// Sem verificação do pilar, o galpão passa.
/// </summary>
public sealed class IncendioDoGalpao
{
    /// <summary>
    /// The TRRF must always be set. The other results are optional.
    /// </summary>
    public required TrrfDoGalpao Trrf { get; init; }

    /// <summary>Pilar verificado no TRRF.</summary>
    public ResultadoDaVerificacao? Pilar { get; init; }

    /// <summary>Temperatura do aço.</summary>
    public double? TemperaturaDoAco { get; init; }

    /// <summary>Proteção termoisolante aplicada ao aço (manta/intumescente).</summary>
    public PropriedadesDaProtecao? Protecao { get; init; }

    /// <summary>Espessura da proteção térmica necessária.</summary>
    public double? EspessuraDaProtecaoMm { get; init; }

    /// <summary>
    /// With no column check, the warehouse counts as passing, whatever the other fields hold.
    /// </summary>
    public bool Passa => Pilar?.Passa ?? true;
    /// <summary>
    /// This class never adds anything to this list. It starts empty and is filled from outside.
    /// </summary>
    public List<string> Pendencias { get; } = new();
}
