using System;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Estaca: um ponto da planta, com o diâmetro do tipo e a profundidade
/// efetiva do elemento.
/// </summary>
public sealed class PileElement : BuildingElement
{
    public Point2 Centro { get; set; }

    /// <summary>Diâmetro do tipo, ou 0,5 m quando o tipo não o informa.</summary>
    public double DiametroM => Tipo.EspessuraM > 0 ? Tipo.EspessuraM : 0.5;

    /// <summary>Profundidade efetiva da estaca.</summary>
    public double ProfundidadeM => AlturaEfetivaM(2);

    /// <summary>
    /// A cylinder volume, π·d²/4·depth. For example, with the default 0.5 m diameter and a 2 m
    /// depth this gives about 0.393 m³.
    /// </summary>
    public double VolumeM3 => Math.PI * DiametroM * DiametroM / 4 * ProfundidadeM;

    public override string Resumo(double metrosPorUnidade)
        => $"{Tipo.Nome} — Ø{DiametroM * 100:0} cm × {ProfundidadeM:0.00} m " +
           $"({VolumeM3:0.000} m³)";
}
