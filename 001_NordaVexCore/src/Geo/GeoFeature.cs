namespace NordaVex.Core.Geo;

/// <summary>Uma feição geográfica, ainda em graus: polígono (com furos), linha ou ponto.</summary>
public sealed class GeoFeature
{
    /// <summary>
    /// Required, so every reader must pick polygon, line or point explicitly.
    /// </summary>
    public required GeoFeatureKind Especie { get; init; }
    public string Nome { get; init; } = "";

    /// <summary>Anel externo (polígono) ou vértices (linha). Para ponto, a lista tem um elemento.</summary>
    public List<GeoPoint> Pontos { get; init; } = new();

    /// <summary>Anéis internos — buracos. Só faz sentido para polígono.</summary>
    public List<List<GeoPoint>> Furos { get; init; } = new();
}
