/*
 * Defines three drawing entities: text, a single point, and an unbounded line or ray. Each one
 * supplies the Entity overrides for growing a bounding box, applying a Transform2, measuring
 * distance to a point, yielding snap points and cloning itself through CopyBaseTo. Text has no
 * measured glyph extents, so its bounds and distance both use one shared width estimate.
 */
using System.Collections;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

public sealed class TextEntity : Entity
{
    public string Value { get; set; } = "";
    public Point2 Position { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public string StyleName { get; set; } = null!;
    /// <summary>
    /// The width estimate is characters × height × 0.7. For example, "ABC" at height 2.5 gives 3 ×
    /// 2.5 × 0.7 = 5.25.
    /// </summary>
    private double LarguraAproximada => Value.Length * Height * 0.7;

    public override void ExpandBounds(ref BoundingBox box)
    {
        box.Incluir(Position);
        // The box is the unrotated rectangle from Position to width and Height, so Rotation does
        // not affect the bounds.
        box.Incluir(new Point2(Position.X + LarguraAproximada, Position.Y + Height));
    }

    protected override void TransformCore(Transform2 t)
    {
        Position = t.Apply(Position);
        Height *= t.AverageScale; // aproximação: texto não inverte, só escala
        Rotation = RotacionarDirecao(Rotation, t);
    }

    public override double DistanceTo(Point2 p)
    {
        // This measures the gap to the same axis-aligned rectangle on each axis and is 0 inside
        // it. A point 3 units right of the box's right edge and within its height gives dx = 3, dy
        // = 0 and a distance of 3.
        var dx = Math.Max(Math.Max(Position.X - p.X, 0), p.X - (Position.X + LarguraAproximada));
        var dy = Math.Max(Math.Max(Position.Y - p.Y, 0), p.Y - (Position.Y + Height));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(Position, SnapKind.Insertion);
    }

    public void MarcarConteudoAlterado() => MarcarFormaAlterada();

    public override Entity CloneEntity() => CopyBaseTo(new TextEntity
    {
        Layer = Layer,
        Value = Value, Position = Position, Height = Height, Rotation = Rotation, StyleName = StyleName
    });
}

/// <summary>Uma marca de ponto: um único ponto de desenho.</summary>
public sealed class PointEntity : Entity
{
    public Point2 Position { get; set; }

    public override void ExpandBounds(ref BoundingBox box) => box.Incluir(Position);
    protected override void TransformCore(Transform2 t) => Position = t.Apply(Position);
    public override double DistanceTo(Point2 p) => p.DistanceTo(Position);
    public override IEnumerable<SnapPoint> GetSnapPoints() { yield return new SnapPoint(Position, SnapKind.Node); }
    public override Entity CloneEntity() => CopyBaseTo(new PointEntity { Layer = Layer, Position = Position });
}

/// <summary>Linha (XLINE) ou semirreta (RAY): ilimitada nos dois sentidos (linha) ou em um (semirreta).</summary>
public sealed class XLineEntity : Entity
{
    public Point2 Origin { get; set; }
    public Point2 Direction { get; set; } = new(1, 0); // vetor unitário
    /// <summary>False = linha infinita (XLINE); true = semirreta a partir da origem (RAY).</summary>
    public bool IsRay { get; set; }

    public static Point2 Unitaria(Point2 d)
    {
        var len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        // A near-zero vector falls back to (1, 0), so Direction never becomes NaN.
        return len < 1e-12 ? new Point2(1, 0) : new Point2(d.X / len, d.Y / len);
    }

    /// <summary>
    /// Only the origin is added, since the line itself has no finite extent.
    /// </summary>
    public override void ExpandBounds(ref BoundingBox box) => box.Incluir(Origin);

    protected override void TransformCore(Transform2 t)
    {
        var o = t.Apply(Origin);
        // The direction is carried by transforming the point one unit along it and then
        // renormalizing. Under a uniform scale of 2, ponta − o has length 2 and becomes unit
        // length again.
        var ponta = t.Apply(new Point2(Origin.X + Direction.X, Origin.Y + Direction.Y));
        Origin = o;
        Direction = Unitaria(new Point2(ponta.X - o.X, ponta.Y - o.Y));
    }

    public override double DistanceTo(Point2 p)
    {
        var rx = p.X - Origin.X;
        var ry = p.Y - Origin.Y;
        // This is the projection onto the direction; a negative value lies behind the origin.
        var ao = rx * Direction.X + ry * Direction.Y;
        if (IsRay && ao < 0) return Math.Sqrt(rx * rx + ry * ry); // atrás da origem da semirreta
        return Math.Abs(rx * Direction.Y - ry * Direction.X); // direção é unitária: vetor cruzado = distância à reta
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        // A ray's origin snaps as an endpoint, while an XLINE's origin snaps as a midpoint.
        yield return new SnapPoint(Origin, IsRay ? SnapKind.Endpoint : SnapKind.Midpoint);
    }

    public override Entity CloneEntity() => CopyBaseTo(new XLineEntity
    {
        Layer = Layer, Origin = Origin, Direction = Direction, IsRay = IsRay
    });
}
