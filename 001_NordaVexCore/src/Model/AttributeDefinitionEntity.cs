/*
 * Treats a block attribute definition as a drawable entity whose text extent is estimated rather
 * than measured. The estimated width feeds both the bounding box and the point distance, so both
 * treat the attribute as an axis-aligned rectangle anchored at Position and ignore Rotation.
 */
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>
/// Definição de atributo de bloco (ATTDEF do DXF): tag, prompt e valor padrão.
/// </summary>
public sealed class AttributeDefinitionEntity : Entity
{
    public required string Tag { get; set; }
    public string Prompt { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public Point2 Position { get; set; }
    public double Height { get; set; } = 25;
    public double Rotation { get; set; }
    public bool IsInvisible { get; set; }

    /// <summary>
    /// The longer of tag and default value, times Height, times 0.7: tag "OBRA" with an empty
    /// default at height 4 gives 4 × 4 × 0.7 = 11.2.
    /// </summary>
    private double LarguraAproximada
        => Math.Max(Tag.Length, DefaultValue.Length) * Height * 0.7;

    public override void ExpandBounds(ref BoundingBox box)
    {
        box.Incluir(Position);
        box.Incluir(new Point2(Position.X + LarguraAproximada, Position.Y + Height));
    }

    protected override void TransformCore(Transform2 t)
    {
        Position = t.Apply(Position);
        Height *= t.AverageScale;
        Rotation = RotacionarDirecao(Rotation, t);
    }

    public override double DistanceTo(Point2 p)
    {
        // Aproximação pela caixa do texto (estimada pelo tamanho da letra).
        double dx = Math.Max(Math.Max(Position.X - p.X, 0), p.X - (Position.X + LarguraAproximada));
        // Each axis gap is zero when p lies within the box's span on that axis, so points inside
        // the box return distance 0.
        double dy = Math.Max(Math.Max(Position.Y - p.Y, 0), p.Y - (Position.Y + Height));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(Position, Geometry.SnapKind.Endpoint);
    }

    public override Entity CloneEntity()
        => CopyBaseTo(new AttributeDefinitionEntity
        {
            Layer = Layer, Tag = Tag, Prompt = Prompt,
            DefaultValue = DefaultValue, Position = Position,
            Height = Height, Rotation = Rotation, IsInvisible = IsInvisible
        });
}
