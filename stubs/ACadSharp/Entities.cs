// Stand-in for the ACadSharp library, written from NordaVex's callers: the drawing entities with
// the members NordaVex.Io reads and writes, and ApplyTransform for the ones an edit can move.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

public abstract class Entity : CadObject
{
    /// <summary>
    /// Layer starts as null in this stub, and setting it to null is accepted; in ACadSharp a new
    /// entity starts on Layer.Default (layer "0") and setting null throws.
    /// </summary>
    public Layer? Layer { get; set; }
    public Color Color { get; set; } = Color.ByLayer;
    public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;
    /// <summary>
    /// LineType starts as null in this stub; in ACadSharp a new entity starts with
    /// LineType.ByLayer.
    /// </summary>
    public LineType? LineType { get; set; }

    /// <summary>Moves, turns, scales or mirrors the entity in the XY plane.</summary>
    public virtual void ApplyTransform(Transform transform)
        => throw new NotSupportedException($"{GetType().Name} cannot be transformed.");
}

public class Line : Entity
{
    public Line(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
    public override void ApplyTransform(Transform t) { StartPoint = t.ApplyTransform(StartPoint); EndPoint = t.ApplyTransform(EndPoint); }
}

public class Circle : Entity
{
    public XYZ Center { get; set; }
    public double Radius { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public override void ApplyTransform(Transform t) { Center = t.ApplyTransform(Center); Radius *= t.Scale; }
}

/// <summary>Angles in radians, counter-clockwise from start to end.</summary>
public class Arc : Circle
{
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    public override void ApplyTransform(Transform t)
    {
        base.ApplyTransform(t);
        var (inicio, fim) = (t.Angle(StartAngle), t.Angle(EndAngle));
        (StartAngle, EndAngle) = t.Determinant < 0 ? (fim, inicio) : (inicio, fim);
    }
}

public class Ellipse : Entity
{
    public XYZ Center { get; set; }
    /// <summary>End of the major axis, relative to the centre.</summary>
    public XYZ MajorAxisEndPoint { get; set; }
    public double RadiusRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public override void ApplyTransform(Transform t)
    {
        Center = t.ApplyTransform(Center);
        MajorAxisEndPoint = t.ApplyRotation(MajorAxisEndPoint);
        if (t.Determinant < 0) (StartParameter, EndParameter) = (2 * Math.PI - EndParameter, 2 * Math.PI - StartParameter);
    }
}

public class Point : Entity
{
    public XYZ Location { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public override void ApplyTransform(Transform t) => Location = t.ApplyTransform(Location);
}

public class XLine : Entity
{
    public XYZ FirstPoint { get; set; }
    public XYZ Direction { get; set; }
    public override void ApplyTransform(Transform t) { FirstPoint = t.ApplyTransform(FirstPoint); Direction = t.ApplyRotation(Direction); }
}

public class Ray : Entity
{
    public XYZ StartPoint { get; set; }
    public XYZ Direction { get; set; }
    public override void ApplyTransform(Transform t) { StartPoint = t.ApplyTransform(StartPoint); Direction = t.ApplyRotation(Direction); }
}

public class Face3D : Entity
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
    public override void ApplyTransform(Transform t)
    {
        FirstCorner = t.ApplyTransform(FirstCorner); SecondCorner = t.ApplyTransform(SecondCorner);
        ThirdCorner = t.ApplyTransform(ThirdCorner); FourthCorner = t.ApplyTransform(FourthCorner);
    }
}

public class Solid : Face3D
{
    public XYZ Normal { get; set; } = XYZ.AxisZ;
}

public class LwPolyline : Entity
{
    public List<Vertex> Vertices { get; } = new();
    public bool IsClosed { get; set; }
    public double Elevation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    public override void ApplyTransform(Transform t)
    {
        foreach (var v in Vertices)
        {
            var p = t.ApplyTransform(new XYZ(v.Location.X, v.Location.Y, Elevation));
            v.Location = new XY(p.X, p.Y);
            if (t.Determinant < 0) v.Bulge = -v.Bulge;
        }
    }

    public class Vertex
    {
        public Vertex(XY location) => Location = location;
        public XY Location { get; set; }
        public double Bulge { get; set; }
    }
}

/// <summary>A VERTEX of a heavy polyline.</summary>
public abstract class Vertex : Entity
{
    public XYZ Location { get; set; }
    public double Bulge { get; set; }
}

public class Vertex2D : Vertex { }

public class Vertex3D : Vertex { }

public abstract class Polyline<T> : Entity where T : Vertex, new()
{
    protected Polyline() => Vertices = new(this);
    public SeqendCollection<T> Vertices { get; }
    public bool IsClosed { get; set; }
    public double Elevation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    internal override IEnumerable<CadObject> Children() => Vertices;

    public override void ApplyTransform(Transform t)
    {
        foreach (var v in Vertices)
        {
            v.Location = t.ApplyTransform(v.Location);
            if (t.Determinant < 0) v.Bulge = -v.Bulge;
        }
    }
}

public class Polyline2D : Polyline<Vertex2D> { }

public class Polyline3D : Polyline<Vertex3D> { }

public class Spline : Entity
{
    public List<XYZ> ControlPoints { get; } = new();
    public List<XYZ> FitPoints { get; } = new();
    public List<double> Knots { get; } = new();
    public List<double> Weights { get; } = new();
    public int Degree { get; set; } = 3;
    public bool IsClosed { get; set; }
    public override void ApplyTransform(Transform t)
    {
        for (int i = 0; i < ControlPoints.Count; i++) ControlPoints[i] = t.ApplyTransform(ControlPoints[i]);
        for (int i = 0; i < FitPoints.Count; i++) FitPoints[i] = t.ApplyTransform(FitPoints[i]);
    }
}

/// <summary>A single-line text; rotation in radians.</summary>
public class TextEntity : Entity
{
    public string Value { get; set; } = "";
    public XYZ InsertPoint { get; set; }
    public double Height { get; set; } = 2.5;
    public double Rotation { get; set; }
    public TextStyle? Style { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public override void ApplyTransform(Transform t)
    {
        InsertPoint = t.ApplyTransform(InsertPoint);
        Rotation = t.Angle(Rotation);
        Height *= t.Scale;
    }
}

/// <summary>A paragraph text; rotation in radians.</summary>
public class MText : Entity
{
    public string Value { get; set; } = "";
    public XYZ InsertPoint { get; set; }
    public double Height { get; set; } = 2.5;
    public double Rotation { get; set; }
    public TextStyle? Style { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    /// <summary>Direction of the text's X axis; zero when the rotation says it.</summary>
    public XYZ AlignmentPoint { get; set; }
    public override void ApplyTransform(Transform t)
    {
        InsertPoint = t.ApplyTransform(InsertPoint);
        Rotation = t.Angle(Rotation);
        Height *= t.Scale;
        AlignmentPoint = t.ApplyRotation(AlignmentPoint);
    }
}

[Flags]
public enum AttributeFlags : short { None = 0, Hidden = 1 }

public abstract class AttributeBase : TextEntity
{
    public string Tag { get; set; } = "";
    public AttributeFlags Flags { get; set; }
}

public class AttributeEntity : AttributeBase { }

public class AttributeDefinition : AttributeBase
{
    public string Prompt { get; set; } = "";
}

public class Insert : Entity
{
    internal Insert() => Attributes = new(this);
    public Insert(BlockRecord block) : this() => Block = block;
    public BlockRecord Block { get; internal set; } = null!;
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double ZScale { get; set; } = 1;
    public double Rotation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public SeqendCollection<AttributeEntity> Attributes { get; }
    internal override IEnumerable<CadObject> Children() => Attributes;

    public override void ApplyTransform(Transform t)
    {
        InsertPoint = t.ApplyTransform(InsertPoint);
        Rotation = t.Angle(Rotation);
        XScale *= t.Scale; YScale *= t.Scale * Math.Sign(t.Determinant); ZScale *= t.Scale;
        foreach (var a in Attributes) a.ApplyTransform(t);
    }
}

/// <summary>A dimension; the specific kinds add their measured points.</summary>
public abstract class Dimension : Entity
{
    public BlockRecord? Block { get; set; }
    public DimensionStyle? Style { get; set; }
    public string Text { get; set; } = "";
    public XYZ DefinitionPoint { get; set; }
    public XYZ TextMiddlePoint { get; set; }
    public bool IsTextUserDefinedLocation { get; set; }
    public override void ApplyTransform(Transform t)
    {
        DefinitionPoint = t.ApplyTransform(DefinitionPoint);
        TextMiddlePoint = t.ApplyTransform(TextMiddlePoint);
    }
}

public class DimensionAligned : Dimension
{
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public override void ApplyTransform(Transform t)
    {
        base.ApplyTransform(t);
        FirstPoint = t.ApplyTransform(FirstPoint); SecondPoint = t.ApplyTransform(SecondPoint);
    }
}

/// <summary>Measures along <see cref="Rotation"/> (radians).</summary>
public class DimensionLinear : DimensionAligned
{
    public double Rotation { get; set; }
    public override void ApplyTransform(Transform t) { base.ApplyTransform(t); Rotation = t.Angle(Rotation); }
}

/// <summary><see cref="Dimension.DefinitionPoint"/> is the centre, <see cref="AngleVertex"/> the point on the curve.</summary>
public class DimensionRadius : Dimension
{
    public XYZ AngleVertex { get; set; }
    public override void ApplyTransform(Transform t) { base.ApplyTransform(t); AngleVertex = t.ApplyTransform(AngleVertex); }
}

public class DimensionDiameter : Dimension
{
    public XYZ AngleVertex { get; set; }
    public override void ApplyTransform(Transform t) { base.ApplyTransform(t); AngleVertex = t.ApplyTransform(AngleVertex); }
}

public class DimensionAngular2Line : Dimension
{
    public XYZ AngleVertex { get; set; }
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public override void ApplyTransform(Transform t)
    {
        base.ApplyTransform(t);
        AngleVertex = t.ApplyTransform(AngleVertex); FirstPoint = t.ApplyTransform(FirstPoint); SecondPoint = t.ApplyTransform(SecondPoint);
    }
}

public class Leader : Entity
{
    public List<XYZ> Vertices { get; } = new();
    public bool ArrowHeadEnabled { get; set; }
    public override void ApplyTransform(Transform t)
    {
        for (int i = 0; i < Vertices.Count; i++) Vertices[i] = t.ApplyTransform(Vertices[i]);
    }
}

public class MultiLeader : Entity
{
    public MultiLeaderObjectContextData ContextData { get; set; } = new();
    public override void ApplyTransform(Transform t)
    {
        foreach (var raiz in ContextData.LeaderRoots)
        {
            raiz.ConnectionPoint = t.ApplyTransform(raiz.ConnectionPoint);
            foreach (var linha in raiz.Lines)
                for (int i = 0; i < linha.Points.Count; i++) linha.Points[i] = t.ApplyTransform(linha.Points[i]);
        }
    }
}

public class HatchPattern
{
    public HatchPattern(string name) => Name = name;
    public string Name { get; set; }
    public List<Line> Lines { get; } = new();

    /// <summary>A family of parallel lines; angle in radians.</summary>
    public class Line
    {
        public double Angle { get; set; }
        public XY BasePoint { get; set; }
        public XY Offset { get; set; }
        public List<double> DashLengths { get; } = new();
    }
}

public class Hatch : Entity
{
    public bool IsSolid { get; set; } = true;
    public HatchPattern? Pattern { get; set; }
    public double PatternScale { get; set; } = 1;
    /// <summary>In degrees, as the callers keep it.</summary>
    public double PatternAngle { get; set; }
    public List<BoundaryPath> Paths { get; } = new();
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    public override void ApplyTransform(Transform t)
    {
        XY M(XY p) { var q = t.ApplyTransform(new XYZ(p.X, p.Y, 0)); return new XY(q.X, q.Y); }
        foreach (var caminho in Paths)
            foreach (var aresta in caminho.Edges)
                switch (aresta)
                {
                    case BoundaryPath.Line l: l.Start = M(l.Start); l.End = M(l.End); break;
                    case BoundaryPath.Polyline p:
                        for (int i = 0; i < p.Vertices.Count; i++) p.Vertices[i] = t.ApplyTransform(p.Vertices[i]);
                        if (t.Determinant < 0) for (int i = 0; i < p.Bulges.Count; i++) p.Bulges[i] = -p.Bulges[i];
                        break;
                    default: throw new NotSupportedException($"Hatch edge {aresta.GetType().Name} cannot be transformed.");
                }
        PatternAngle = t.Angle(PatternAngle * Math.PI / 180) * 180 / Math.PI;
        PatternScale *= t.Scale;
    }

    public class BoundaryPath
    {
        public BoundaryPath(IEnumerable<Edge> edges) => Edges.AddRange(edges);
        public List<Edge> Edges { get; } = new();

        public abstract class Edge { }

        public class Line : Edge
        {
            public XY Start { get; set; }
            public XY End { get; set; }
        }

        /// <summary>Angles in radians.</summary>
        public class Arc : Edge
        {
            public XY Center { get; set; }
            public double Radius { get; set; }
            public double StartAngle { get; set; }
            public double EndAngle { get; set; }
            public bool CounterClockWise { get; set; } = true;
        }

        public class Ellipse : Edge
        {
            public XY Center { get; set; }
            public XY MajorAxisEndPoint { get; set; }
            public double RadiusRatio { get; set; } = 1;
            public double StartAngle { get; set; }
            public double EndAngle { get; set; } = 2 * Math.PI;
            public bool CounterClockWise { get; set; } = true;
        }

        public class Polyline : Edge
        {
            internal Polyline() { }
            public Polyline(IEnumerable<XYZ> vertices, bool isClosed) { Vertices.AddRange(vertices); IsClosed = isClosed; }
            public List<XYZ> Vertices { get; } = new();
            /// <summary>One bulge per vertex; missing ones are zero.</summary>
            public List<double> Bulges { get; } = new();
            public bool IsClosed { get; set; }
        }

        public class Spline : Edge
        {
            public List<XYZ> ControlPoints { get; } = new();
            public List<XY> FitPoints { get; } = new();
        }
    }
}

/// <summary>A raster image placed by its lower-left corner and the U and V pixel vectors.</summary>
public class RasterImage : Entity
{
    internal RasterImage() { }
    public RasterImage(ImageDefinition definition) => Definition = definition;
    public ImageDefinition? Definition { get; set; }
    public XYZ InsertPoint { get; set; }
    public XYZ UVector { get; set; } = new(1, 0, 0);
    public XYZ VVector { get; set; } = new(0, 1, 0);
    public XY Size { get; set; }
    public bool ShowImage { get; set; } = true;
    public byte Brightness { get; set; } = 50;
    public byte Contrast { get; set; } = 50;
    public byte Fade { get; set; }
    public bool ClippingState { get; set; }
    public List<XY> ClipBoundaryVertices { get; } = new();
    public override void ApplyTransform(Transform t)
    {
        InsertPoint = t.ApplyTransform(InsertPoint); UVector = t.ApplyRotation(UVector); VVector = t.ApplyRotation(VVector);
    }
}

[Flags]
public enum UnderlayDisplayFlags : byte { None = 0, ShowUnderlay = 2 }

public class PdfUnderlay : Entity
{
    internal PdfUnderlay() { }
    public PdfUnderlay(PdfUnderlayDefinition definition) => Definition = definition;
    public PdfUnderlayDefinition? Definition { get; set; }
    public XYZ InsertPoint { get; set; }
    public double Rotation { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double ZScale { get; set; } = 1;
    public byte Contrast { get; set; } = 50;
    public byte Fade { get; set; }
    public UnderlayDisplayFlags Flags { get; set; } = UnderlayDisplayFlags.ShowUnderlay;
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public override void ApplyTransform(Transform t)
    {
        InsertPoint = t.ApplyTransform(InsertPoint);
        Rotation = t.Angle(Rotation);
        XScale *= t.Scale; YScale *= t.Scale * Math.Sign(t.Determinant);
    }
}

[Flags]
public enum ViewportStatusFlags : int { None = 0, CurrentlyAlwaysEnabled = 0x20000, ViewportOff = 0x40000 }

/// <summary>A window of a paper layout onto the model.</summary>
public class Viewport : Entity
{
    public XYZ Center { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>View centre relative to <see cref="ViewTarget"/>, in the twisted display frame.</summary>
    public XY ViewCenter { get; set; }
    public XYZ ViewTarget { get; set; }
    public double ViewHeight { get; set; }
    public double TwistAngle { get; set; }
    public ViewportStatusFlags Status { get; set; } = ViewportStatusFlags.CurrentlyAlwaysEnabled;
    public List<Layer> FrozenLayers { get; } = new();
    /// <summary>The layout's own viewport, which stands for the sheet itself.</summary>
    public bool RepresentsPaper { get; internal set; }
    public override void ApplyTransform(Transform t) => Center = t.ApplyTransform(Center);
}

/// <summary>An entity this library doesn't know, kept as its raw group codes so that a save writes it back.</summary>
public class UnknownEntity : Entity
{
    internal UnknownEntity(string dxfName) => DxfName = dxfName;
    internal string DxfName { get; }
    internal List<(int Code, string Value)> Codes { get; } = new();
}
