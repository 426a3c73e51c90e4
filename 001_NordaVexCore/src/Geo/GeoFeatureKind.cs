/*
 * Declares GeoFeatureKind, with three members: Ponto, Linha and Poligono.
 */
namespace NordaVex.Core.Geo;

public enum GeoFeatureKind
{
    Ponto,
    Linha,
    Poligono,
}
