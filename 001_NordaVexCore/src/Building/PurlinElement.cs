using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Terça: peça linear entre dois pontos da planta, a uma cota.
/// </summary>
public sealed class PurlinElement : BuildingElement
{
    /// <summary>Cota do eixo da peça, em metros.</summary>
    public double CotaM { get; set; }
    /// <summary>
    /// Measured in drawing units. Callers convert with metrosPorUnidade, as Resumo does.
    /// </summary>
    public double Comprimento => Inicio.DistanceTo(Fim);

    /// <summary>Ponto inicial do eixo.</summary>
    public Geometry.Point2 Inicio { get; set; }
    /// <summary>
    /// End point of the axis. Swapping it with Inicio changes neither Comprimento nor the summary.
    /// </summary>
    public Geometry.Point2 Fim { get; set; }

    public override string Resumo(double metrosPorUnidade)
        => $"{Tipo.Nome} — {Comprimento * metrosPorUnidade:0.00} m, cota {CotaM:0.00} m";
}
