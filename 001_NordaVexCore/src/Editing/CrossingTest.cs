using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Se um objeto <i>cruza</i> a janela, e nao apenas se esta dentro dela.</summary>
/// <remarks>Retas, arcos, circulos e polilinhas sao conferidos pela propria forma: um segmento cruza a
/// janela se passar por ela. O que nao se decompoe em reta e curva fica com o teste da caixa
/// envolvente.</remarks>
public static partial class CrossingTest
{
    /// <summary>Passos em que cada arco e dividido para o teste.</summary>
    private const int PassosDaCurva = 32;

    public static bool Cruza(Entity e, BoundingBox area)
    {
        switch (e)
        {
            case LineEntity linha: return SegmentoCruza(linha.Start, linha.End, area);
            case ArcEntity arco: return CurvaCruza(arco.Center, arco.Radius, arco.StartAngle, arco.EndAngle, area);
            case CircleEntity circulo: return CurvaCruza(circulo.Center, circulo.Radius, 0.0, Math.Tau, area);
            // Polylines with fewer than two vertices fall through to the bounding-box test at the
            // default case.
            case PolylineEntity poly when poly.Vertices.Count >= 2:
            {
                // A closed polyline has one more link, from the last vertex back to the first: 4
                // vertices give 4 links when closed and 3 when open.
                int ligacoes = poly.IsClosed ? poly.Vertices.Count : poly.Vertices.Count - 1;
                for (int i = 0; i < ligacoes; i++)
                {
                    var de = poly.Vertices[i];
                    var ate = poly.Vertices[(i + 1) % poly.Vertices.Count];
                    var ponto = ate.Point;
                    // A near-zero bulge is treated as a straight segment.
                    if (Math.Abs(de.Bulge) < 1e-12)
                    {
                        if (SegmentoCruza(de.Point, ponto, area)) { return true; }
                    }
                    else
                    {
                        // O vertice guarda o arco pelo bojo; aqui vai como centro / raio / angulos.
                        var arco = BulgeArc.From(de.Point, ponto, de.Bulge);
                        if (ArcoCruza(arco.Center, arco.Radius, arco.StartAngle, arco.SweepAngle, area)) { return true; }
                    }
                }

                return false;
            }
            case PointEntity ponto: return Dentro(ponto.Position, area);
            case XLineEntity reta:
            {
                // Uma reta que corta a janela tem de passar dos dois lados dela; uma semirreta precisa
                // ainda de um canto a frente da origem.
                var cantos = new[] { new Point2(area.MinX, area.MinY), new Point2(area.MaxX, area.MinY),
                                     new Point2(area.MaxX, area.MaxY), new Point2(area.MinX, area.MaxY) };

                double Lado(Point2 p) => (p.X - reta.Origin.X) * reta.Direction.Y - (p.Y - reta.Origin.Y) * reta.Direction.X;

                // Corners exactly on the line count for both sides, so a line that only touches a
                // corner still crosses.
                bool de1 = cantos.Any(c => Lado(c) >= 0.0) && cantos.Any(c => Lado(c) <= 0.0);
                // For a ray, the dot product checks that at least one corner lies ahead of the
                // origin and not behind it.
                bool de2 = !reta.IsRay || cantos.Any(c => (c.X - reta.Origin.X) * reta.Direction.X + (c.Y - reta.Origin.Y) * reta.Direction.Y >= 0.0);
                return de1 && de2;
            }
            default:
                // O que nao se decompoe em reta e curva: a caixa basta.
                return EnvolventeCruza(e, area);
        }
    }

    /// <summary>"A caixa toca a janela": mais frouxo, leva o que so passa perto.</summary>
    private static bool EnvolventeCruza(Entity e, BoundingBox area)
    {
        var caixa = BoundingBox.Vazia;
        e.ExpandBounds(ref caixa);
        // An entity with empty bounds never crosses.
        if (!caixa.TemConteudo) { return false; }
        return caixa.MinX <= area.MaxX && caixa.MaxX >= area.MinX && caixa.MinY <= area.MaxY && caixa.MaxY >= area.MinY;
    }

    private static bool CurvaCruza(Point2 centro, double raio, double de, double ate, BoundingBox area)
    {
        double varredura = ate - de;
        // Equal or reversed angles are wrapped by a full turn, so a start of 0 and an end of Tau
        // for a circle stay a full circle. Example: from 3π/2 to π/2 gives a sweep of π.
        if (varredura <= 0.0) { varredura += Math.Tau; }
        return ArcoCruza(centro, raio, de, varredura, area);
    }

    private static bool ArcoCruza(Point2 centro, double raio, double de, double varredura, BoundingBox area)
    {
        var ponta = GeometryUtils.PointOnCircle(centro, raio, de);
        // The arc is tested as 32 chords, so an arc that only grazes the window's edge between
        // chord points can be missed.
        for (int i = 1; i <= PassosDaCurva; i++)
        {
            var proximo = GeometryUtils.PointOnCircle(centro, raio, de + varredura * i / PassosDaCurva);
            if (SegmentoCruza(ponta, proximo, area)) { return true; }
            ponta = proximo;
        }

        return false;
    }

    private static bool Dentro(Point2 p, BoundingBox area)
        => p.X >= area.MinX && p.X <= area.MaxX && p.Y >= area.MinY && p.Y <= area.MaxY;
}
