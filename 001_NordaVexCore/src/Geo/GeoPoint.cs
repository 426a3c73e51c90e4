using NordaVex.Core.Geometry;

namespace NordaVex.Core.Geo;

/// <summary>Um ponto na Terra: longitude, latitude (em graus) e altitude opcional (metros).</summary>
public readonly record struct GeoPoint(double Longitude, double Latitude, double Altitude = 0);

/// <summary>
/// Projeção equiretangular em torno de um ponto de origem. Para um loteamento (alguns milhares de
/// metros quadrados) o erro é desprezível, e ela evita uma biblioteca de reprojeção inteira.
/// </summary>
public sealed class GeoProjection
{
    private const double RaioDaTerraM = 6378137.0;

    private readonly double _lon0, _lat0, _cosLat0;

    public GeoProjection(GeoPoint origem)
    {
        Origem = origem;
        _lon0 = origem.Longitude * Math.PI / 180.0;
        _lat0 = origem.Latitude * Math.PI / 180.0;
        // Clamping the cosine keeps EmMetros and EmGraus from dividing by zero when the origin
        // sits at a pole; there the east-west scale is simply wrong, not infinite.
        _cosLat0 = Math.Max(Math.Cos(_lat0), 1e-6);
    }

    public GeoPoint Origem { get; }

    /// <summary>Graus → metros, com Y para o norte.</summary>
    public Point2 EmMetros(GeoPoint p)
    {
        var lon = p.Longitude * Math.PI / 180.0;
        var lat = p.Latitude * Math.PI / 180.0;
        // X is scaled by the origin's cosine only, so distortion grows with distance north or
        // south of the origin. About 1 km away at latitude -23 the error is a few parts in ten
        // thousand.
        return new Point2(
            RaioDaTerraM * (lon - _lon0) * _cosLat0,
            RaioDaTerraM * (lat - _lat0));
    }

    /// <summary>Metros → graus.</summary>
    public GeoPoint EmGraus(Point2 p)
    {
        // Exact inverse of EmMetros, so projecting a point to metres and back returns the same
        // longitude and latitude up to rounding. Altitude is not carried and comes back as 0.
        var lon = _lon0 + p.X / (RaioDaTerraM * _cosLat0);
        var lat = _lat0 + p.Y / RaioDaTerraM;
        return new GeoPoint(lon * 180.0 / Math.PI, lat * 180.0 / Math.PI);
    }

    /// <summary>Escolhe a origem como o centro aproximado do conjunto de pontos.</summary>
    public static GeoProjection Centrada(IEnumerable<GeoPoint> pontos)
    {
        // A plain mean of longitudes; a set that straddles the ±180° meridian averages to a point
        // on the far side of the Earth.
        double lon = 0, lat = 0;
        var n = 0;
        foreach (var p in pontos)
        {
            lon += p.Longitude;
            lat += p.Latitude;
            n++;
        }
        // With no points the origin falls back to (0, 0), which still gives a usable projection.
        return n == 0 ? new GeoProjection(new GeoPoint(0, 0)) : new GeoProjection(new GeoPoint(lon / n, lat / n));
    }
}
