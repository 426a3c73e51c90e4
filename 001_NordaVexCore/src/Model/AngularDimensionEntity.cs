using System.Collections.Generic;
using System.Globalization;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>Cota angular: o ângulo entre duas direções a partir de um vértice, desenhado como arco de raio
/// <see cref="ArcRadius"/>. A medição é a menor das duas aberturas.</summary>
public sealed class AngularDimensionEntity : Entity
{
    private static readonly CultureInfo Ptbr = CultureInfo.GetCultureInfo("pt-BR");

    public Point2 Vertex { get; set; }

    /// <summary>Ponto na primeira direção. O ângulo sai da direção que vai do vértice até ele, não da
    /// posição absoluta do ponto.</summary>
    public Point2 First { get; set; }

    public Point2 Second { get; set; }

    /// <summary>Raio em que o arco e as pontas de seta são desenhados.</summary>
    public double ArcRadius { get; set; } = 50;

    public double TextHeight { get; set; } = 25;

    public string? OverrideText { get; set; }

    public DimensionStyle? Style { get; set; }

    public string? StyleName => Style?.Name;

    /// <summary>Direção do vértice ao primeiro ponto, em radianos.</summary>
    public double StartAngle => System.Math.Atan2(First.Y - Vertex.Y, First.X - Vertex.X);

    public double EndAngle => System.Math.Atan2(Second.Y - Vertex.Y, Second.X - Vertex.X);

    /// <summary>A abertura medida: a menor das duas aberturas entre as direções, em graus.</summary>
    public double Measurement
    {
        get
        {
            // The sweep is normalized to one turn; above π the other opening is smaller. For
            // example, 270° becomes 90°.
            var a = GeometryUtils.NormalizeAngle(EndAngle - StartAngle);
            if (a > System.Math.PI)
            {
                a = 2 * System.Math.PI - a;
            }

            return a * 180.0 / System.Math.PI;
        }
    }

    public string DisplayText =>
        OverrideText ??
        (Style is null
            ? Measurement.ToString("0.##", Ptbr) + "°"
            : Measurement.ToString("F" + System.Math.Clamp(Style.DecimalPlaces, 0, 8), Ptbr) + "°");

    public Point2 PontoDoTexto
    {
        get
        {
            var sweep = GeometryUtils.NormalizeAngle(EndAngle - StartAngle);
            // The text goes to the middle of the smaller opening, which is the measured one. When
            // the sweep passes π, it walks backward from StartAngle. For example, a sweep of 300°
            // puts the middle at StartAngle − 30°.
            var mid = sweep <= System.Math.PI
                ? StartAngle + sweep / 2
                : StartAngle - (2 * System.Math.PI - sweep) / 2;
            return GeometryUtils.PointOnCircle(Vertex, ArcRadius + TextHeight * 0.6, mid);
        }
    }

    /// <summary>
    /// The bounds take the whole circle around the vertex, not just the arc, so they may be larger
    /// than the drawing.
    /// </summary>
    public override void ExpandBounds(ref BoundingBox box) => box.IncluirCirculo(Vertex, ArcRadius + TextHeight * 1.5);

    protected override void TransformCore(Transform2 t)
    {
        Vertex = t.Apply(Vertex);
        First = t.Apply(First);
        Second = t.Apply(Second);
        // One average scale is used; a non-uniform scale does not stretch the arc into an ellipse.
        ArcRadius *= t.AverageScale;
        TextHeight *= t.AverageScale;
    }

    /// <summary>
    /// Picking only looks at distance to the arc's circle, at any angle; the direction lines do not
    /// count.
    /// </summary>
    public override double DistanceTo(Point2 p) => System.Math.Abs(p.DistanceTo(Vertex) - ArcRadius);

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(Vertex, SnapKind.Center);
    }

    public override Entity CloneEntity() => CopyBaseTo(
        new AngularDimensionEntity
        {
            Layer = Layer,
            Vertex = Vertex,
            First = First,
            Second = Second,
            ArcRadius = ArcRadius,
            TextHeight = TextHeight,
            OverrideText = OverrideText,
            Style = Style
        });

    /// <summary>Aplica o estilo: a altura do texto passa a ser a dele; a medida não muda.</summary>
    public void AplicarEstilo(DimensionStyle estilo)
    {
        Style = estilo;
        TextHeight = estilo.AlturaDoTexto;
        MarcarFormaAlterada();
    }
}
