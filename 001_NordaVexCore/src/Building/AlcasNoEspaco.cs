using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Cota das alças dos elementos, para mostrá-las em corte ou elevação.
/// </summary>
public static class AlcasNoEspaco
{
    /// <summary>Cota da alça deste elemento neste pavimento, ou nada se não cuidar dela.</summary>
    public static double? CotaM(BuildingElement elemento, Level pavimento)
    {
        switch (elemento)
        {
            case ColumnElement pilar:
                // A column's grip sits at the level elevation plus its effective height. Negative
                // heights are clamped to 0.
                return pavimento.CotaM + Math.Max(pilar.AlturaEfetivaM(pavimento.PeDireitoM), 0);

            // A viga arrasta o EIXO, que fica no topo do pavimento.
            case BeamElement:
                // A beam's grip is always at the top of the level, whatever the beam's own height.
                return pavimento.CotaM + pavimento.PeDireitoM;

            case AreaElement area:
                // Thickness is floored at 0.02 m, so a zero-thickness type still places its grip
                // above the face.
                double espessuraM = Math.Max(area.Tipo.EspessuraM, 0.02);
                double base_ = pavimento.CotaM + area.DesnivelM;
                // The head height and the base both follow the area's offset, so a lowered slab
                // moves its grip with it.
                double cabeceira = pavimento.CotaM + pavimento.PeDireitoM + area.DesnivelM;
                return area.Tipo.Especie switch
                {
                    // Laje sólida: a face do TOPO fica na cota + e.
                    ElementKind.Laje => cabeceira + espessuraM,

                    ElementKind.Cobertura => area.TemAgua ? cabeceira : cabeceira + espessuraM,

                    ElementKind.Forro => cabeceira,

                    _ => base_
                };

            // Elements without a height grip return null, and callers show nothing for them.
            default:
                return null;
        }
    }
}
