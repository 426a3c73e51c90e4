using System.Xml.Linq;

namespace NordaVex.Core.Geo;

/// <summary>
/// Lê um KML e devolve as feições em graus.
///
/// Trata o que o Google Earth, o QGIS e a prefeitura escrevem de fato: polígonos com anel externo e
/// anéis internos (buracos — uma área de preservação dentro do lote vira um vazado), linhas, pontos
/// soltos, e qualquer aninhamento em `Folder` ou `Document` é ignorado pela busca por descendentes.
/// Funciona tanto num `.kml` quanto no `doc.kml` de dentro de um `.kmz` já descompactado.
/// </summary>
public static class KmlReader
{
    public static List<GeoFeature> Ler(string kml)
    {
        var feicoes = new List<GeoFeature>();
        XDocument xml;
        // Malformed XML yields an empty list rather than an exception, same as a file with no
        // placemarks.
        try { xml = XDocument.Parse(kml); }
        catch (Exception) { return feicoes; }

        if (xml.Root is null) return feicoes;

        foreach (var marcador in Descendentes(xml.Root, "Placemark"))
        {
            // Descendant search, so a name inside a nested element could be picked up if the
            // placemark itself has none.
            var nome = Descendentes(marcador, "name").FirstOrDefault()?.Value.Trim() ?? "";
            // One placemark can yield several features (for example a MultiGeometry), all sharing
            // its name.
            foreach (var f in GeometriasDe(marcador, nome)) feicoes.Add(f);
        }
        return feicoes;
    }

    private static IEnumerable<GeoFeature> GeometriasDe(XElement marcador, string nome)
    {
        foreach (var poligono in Descendentes(marcador, "Polygon"))
        {
            var externo = Descendentes(poligono, "outerBoundaryIs").FirstOrDefault();
            // A ring with fewer than 3 distinct coordinates cannot enclose area and the polygon is
            // dropped; holes below 3 are dropped the same way.
            var anel = externo is null ? [] : Coordenadas(externo);
            if (anel.Count < 3) continue;

            var feicao = new GeoFeature
            {
                Especie = GeoFeatureKind.Poligono,
                Nome = nome,
                Pontos = FecharSemRepetir(anel),
            };
            foreach (var interno in Descendentes(poligono, "innerBoundaryIs"))
            {
                var furo = Coordenadas(interno);
                if (furo.Count >= 3) feicao.Furos.Add(FecharSemRepetir(furo));
            }
            yield return feicao;
        }

        foreach (var linha in Descendentes(marcador, "LineString"))
        {
            var pontos = Coordenadas(linha);
            if (pontos.Count >= 2)
                yield return new GeoFeature { Especie = GeoFeatureKind.Linha, Nome = nome, Pontos = pontos };
        }

        foreach (var pt in Descendentes(marcador, "Point"))
        {
            var pontos = Coordenadas(pt);
            if (pontos.Count >= 1)
                yield return new GeoFeature { Especie = GeoFeatureKind.Ponto, Nome = nome, Pontos = [pontos[0]] };
        }
    }

    // O KML repete o primeiro vértice ao final; o `Poligono` fecha sozinho, então cai a duplicata.
    private static List<GeoPoint> FecharSemRepetir(List<GeoPoint> anel)
    {
        // Only an exact repeat of the first vertex (within 1e-12 degrees) is removed, and the list
        // is changed in place.
        if (anel.Count >= 2 &&
            Math.Abs(anel[0].Longitude - anel[^1].Longitude) < 1e-12 &&
            Math.Abs(anel[0].Latitude - anel[^1].Latitude) < 1e-12)
            anel.RemoveAt(anel.Count - 1);
        return anel;
    }

    // "lon,lat,alt" separados por espaço; o sistema do KML é sempre WGS84, então não há projeção a fazer.
    private static List<GeoPoint> Coordenadas(XElement dentroDe)
    {
        var lista = new List<GeoPoint>();
        foreach (var coords in Descendentes(dentroDe, "coordinates"))
        {
            // Splitting on any whitespace tolerates line breaks and tabs between tuples.
            foreach (var par in coords.Value.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries))
            {
                var v = par.Split(',');
                // Invariant culture is required: in a pt-BR locale "-46.5" would not parse as a
                // decimal. Tuples that fail to parse are skipped silently.
                if (v.Length >= 2
                    && double.TryParse(v[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon)
                    && double.TryParse(v[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat))
                {
                    var alt = 0.0;
                    // An unparsable altitude leaves alt at 0, since TryParse writes default on
                    // failure.
                    if (v.Length >= 3) double.TryParse(v[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out alt);
                    lista.Add(new GeoPoint(lon, lat, alt));
                }
            }
        }
        return lista;
    }

    /// <summary>
    /// Matching on LocalName ignores the KML namespace, so files with or without it read alike.
    /// </summary>
    private static IEnumerable<XElement> Descendentes(XElement raiz, string nomeLocal) =>
        raiz.Descendants().Where(e => e.Name.LocalName == nomeLocal);
}
