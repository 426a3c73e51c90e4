/*
 * Writes the edited shape of an imported program entity back onto the library object it was read
 * from, and builds new linear dimensions. ReescreverGeometria matches the pair of types, copies
 * position, size, text and flags onto the existing object, and keeps what the pair does not carry,
 * such as the Z a point already had. It returns false for pairs it cannot write. Xyz and
 * AplicarTextoDaCota are shared by the rewrite path and by CriarCota, so a dimension gets the same
 * text handling whether it is rewritten or created.
 */
using ACadSharp;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using Entity = NordaVex.Core.Model.Entity;
using Layer = ACadSharp.Tables.Layer;
using TextEntity = NordaVex.Core.Model.TextEntity;

namespace NordaVex.Io;

public partial class DwgExporter
{
    /// <summary>
    /// Lifts a 2D point into 3D with Z at 0 unless given. Cases that pass the original's Z keep the
    /// file's elevation; those that don't, such as xlines, rays and dimensions, end up on Z = 0.
    /// </summary>
    private static CSMath.XYZ Xyz(Point2 p, double z = 0) => new(p.X, p.Y, z);

    /// <summary>
    /// Escreve a forma nova de uma entidade importada no objeto da biblioteca de onde ela veio,
    /// mantendo handle, camada e o Z que o arquivo já tinha. Devolve false quando o par de tipos
    /// não tem como receber a forma (uma elipse lida como polilinha, por exemplo).
    /// </summary>
    private static bool ReescreverGeometria(Entity e, ACadSharp.Entities.Entity original, CadDocument origem)
    {
        // The cases are tried in order on the (program entity, library entity) pair and the first
        // match wins, so the guards below decide which pairs get written.
        switch (e, original)
        {
            case (LineEntity l, ACadSharp.Entities.Line o):
                o.StartPoint = Xyz(l.Start, o.StartPoint.Z);
                o.EndPoint = Xyz(l.End, o.EndPoint.Z);
                return true;
            case (ArcEntity a, ACadSharp.Entities.Arc o):
                (o.Center, o.Radius, o.StartAngle, o.EndAngle) = (Xyz(a.Center, o.Center.Z), a.Radius, a.StartAngle, a.EndAngle);
                return true;
            // The guard stops a CircleEntity from overwriting an Arc, which the library treats as
            // a kind of Circle. That pair falls through to false instead of losing the arc's
            // angles.
            case (CircleEntity c, ACadSharp.Entities.Circle o) when o is not ACadSharp.Entities.Arc:
                (o.Center, o.Radius) = (Xyz(c.Center, o.Center.Z), c.Radius);
                return true;
            case (PolylineEntity p, ACadSharp.Entities.LwPolyline o):
                // The vertex list is replaced as a whole, with each vertex keeping its bulge. The
                // LwPolyline vertex takes only X and Y.
                o.Vertices.Clear();
                foreach (var v in p.Vertices)
                    o.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(v.Point.X, v.Point.Y)) { Bulge = v.Bulge });
                o.IsClosed = p.IsClosed;
                return true;
            // Both heavy polyline forms delegate to ReescreverVertices and return whatever it
            // reports.
            case (PolylineEntity p, ACadSharp.Entities.Polyline2D o):
                return ReescreverVertices(p.Vertices, p.IsClosed, o);
            case (PolylineEntity p, ACadSharp.Entities.Polyline3D o):
                return ReescreverVertices(p.Vertices, p.IsClosed, o);
            case (TextEntity t, ACadSharp.Entities.TextEntity o):
                (o.Value, o.InsertPoint, o.Height, o.Rotation) = (t.Value, Xyz(t.Position, o.InsertPoint.Z), t.Height, t.Rotation);
                return true;
            case (TextEntity t, ACadSharp.Entities.MText o):
                // As quebras de linha voltam ao código de parágrafo do MText; a direção do eixo X
                // segue a rotação.
                (o.Value, o.InsertPoint, o.Height, o.Rotation) = (t.Value.Replace("\n", "\\P"), Xyz(t.Position, o.InsertPoint.Z), t.Height, t.Rotation);
                // Holds the text's X-axis direction as a unit vector from the rotation in radians.
                // For example, a rotation of π/2 gives about (0, 1, 0).
                o.AlignmentPoint = new CSMath.XYZ(Math.Cos(t.Rotation), Math.Sin(t.Rotation), 0);
                return true;
            case (PointEntity p, ACadSharp.Entities.Point o):
                o.Location = Xyz(p.Position, o.Location.Z);
                return true;
            case (XLineEntity x, ACadSharp.Entities.XLine o):
                (o.FirstPoint, o.Direction) = (Xyz(x.Origin), Xyz(x.Direction));
                return true;
            case (XLineEntity x, ACadSharp.Entities.Ray o):
                (o.StartPoint, o.Direction) = (Xyz(x.Origin), Xyz(x.Direction));
                return true;
            // Only dimensions without an attached block are rewritten; a pair with a block falls
            // through to false. The rotation is set only when the object is the linear subtype.
            case (DimensionEntity d, ACadSharp.Entities.DimensionAligned o) when o.Block is null:
                (o.FirstPoint, o.SecondPoint, o.DefinitionPoint) = (Xyz(d.First), Xyz(d.Second), Xyz(d.LinePosition));
                if (o is ACadSharp.Entities.DimensionLinear linear) linear.Rotation = d.MeasurementAngle;
                // The text goes at the manual position when one exists, otherwise at the position
                // BuildGeometry computes. The manual flag marks that location as user-defined.
                AplicarTextoDaCota(o, d.OverrideText, d.TextoManual ?? d.BuildGeometry().TextoPosicao, d.TextoManual is not null);
                return true;
            case (RadialDimensionEntity r, ACadSharp.Entities.DimensionRadius o) when o.Block is null:
                (o.AngleVertex, o.DefinitionPoint) = (Xyz(r.PontoNaBorda), Xyz(r.Center));
                AplicarTextoDaCota(o, r.OverrideText, r.PontoDoTexto, false);
                return true;
            case (RadialDimensionEntity r, ACadSharp.Entities.DimensionDiameter o) when o.Block is null:
                (o.AngleVertex, o.DefinitionPoint) = (Xyz(r.PontoNaBorda), Xyz(r.Center));
                AplicarTextoDaCota(o, r.OverrideText, r.PontoDoTexto, false);
                return true;
            case (AngularDimensionEntity a, ACadSharp.Entities.DimensionAngular2Line o) when o.Block is null:
                (o.AngleVertex, o.FirstPoint, o.SecondPoint) = (Xyz(a.Vertex), Xyz(a.First), Xyz(a.Second));
                o.DefinitionPoint = Xyz(a.PontoDoTexto);
                AplicarTextoDaCota(o, a.OverrideText, a.PontoDoTexto, false);
                return true;
            // A leader with fewer than two points is not written; it falls through to false and
            // the original vertices stay.
            case (LeaderEntity l, ACadSharp.Entities.Leader o) when l.Points.Count >= 2:
                o.Vertices.Clear();
                o.Vertices.AddRange(l.Points.Select(p => Xyz(p)));
                return true;
            case (LeaderEntity l, ACadSharp.Entities.MultiLeader o):
                return ReescreverMultiLeader(l, o);
            case (AttributeDefinitionEntity d, ACadSharp.Entities.AttributeDefinition o):
                (o.Tag, o.Prompt, o.Value) = (d.Tag, d.Prompt, d.DefaultValue);
                (o.InsertPoint, o.Height, o.Rotation) = (Xyz(d.Position, o.InsertPoint.Z), d.Height, d.Rotation);
                // Only the Hidden bit is switched; the other attribute flags are kept as the file
                // had them.
                o.Flags = d.IsInvisible ? o.Flags | ACadSharp.Entities.AttributeFlags.Hidden : o.Flags & ~ACadSharp.Entities.AttributeFlags.Hidden;
                return true;
            case (InsertEntity i, ACadSharp.Entities.Insert o):
                (o.InsertPoint, o.XScale, o.YScale, o.Rotation) = (Xyz(i.Position, o.InsertPoint.Z), i.ScaleX, i.ScaleY, i.Rotation);
                // Only attributes whose tag has a value in AttributeValues change. Others keep
                // their old value, and dictionary entries with no matching attribute are ignored.
                foreach (var atributo in o.Attributes)
                    if (i.AttributeValues.TryGetValue(atributo.Tag, out var valor)) atributo.Value = valor;
                return true;
            case (ViewportEntity v, ACadSharp.Entities.Viewport o):
                AplicarJanela(v, o, origem);
                return true;
            case (ImageEntity img, ACadSharp.Entities.RasterImage o):
                AplicarImagem(img, o);
                return true;
            case (ImageEntity img, ACadSharp.Entities.PdfUnderlay o):
                AplicarPdf(img, o, origem);
                return true;
            case (HatchEntity h, ACadSharp.Entities.Hatch o):
            {
                // Os laços do editor substituem os caminhos do arquivo, como na criação.
                var caminhos = h.Loops.Where(anel => anel.Count >= 3).Select(anel => new ACadSharp.Entities.Hatch.BoundaryPath(
                    new ACadSharp.Entities.Hatch.BoundaryPath.Edge[] { new ACadSharp.Entities.Hatch.BoundaryPath.Polyline(anel.Select(p => Xyz(p)), true) })).ToList();
                // Loops with fewer than three points are dropped. If none remain, false is
                // returned before the paths are cleared, so the file's boundary stays whole.
                if (caminhos.Count == 0) return false;
                o.Paths.Clear();
                o.Paths.AddRange(caminhos);
                (o.PatternScale, o.PatternAngle) = (h.PatternScale, h.PatternAngle);
                return true;
            }
        }
        // Any pair not listed, or whose guard failed, reports that the shape could not be written.
        return false;
    }

    /// <summary>
    /// A null override text is stored as an empty string.
    /// </summary>
    private static void AplicarTextoDaCota(ACadSharp.Entities.Dimension cota, string? texto, Point2 pontoDoTexto, bool manual)
    {
        cota.Text = texto ?? "";
        cota.TextMiddlePoint = Xyz(pontoDoTexto);
        cota.IsTextUserDefinedLocation = manual;
    }

    /// <summary>
    /// A cota linear vai como DIMENSION girada (a medida segue MeasurementAngle); sem estilo, ganha
    /// um estilo próprio pela altura e pelas casas do número, como a cota de raio.
    /// </summary>
    private static ACadSharp.Entities.Entity? CriarCota(DimensionEntity cota, Layer camada, CadDocument origem, Document doc)
    {
        // The new dimension takes its colour from its layer, and its measurement follows
        // MeasurementAngle through Rotation.
        var linear = new ACadSharp.Entities.DimensionLinear
        {
            FirstPoint = Xyz(cota.First),
            SecondPoint = Xyz(cota.Second),
            Rotation = cota.MeasurementAngle,
            DefinitionPoint = Xyz(cota.LinePosition),
            Layer = camada,
            Color = ACadSharp.Color.ByLayer,
        };
        AplicarTextoDaCota(linear, cota.OverrideText, cota.TextoManual ?? cota.BuildGeometry().TextoPosicao, cota.TextoManual is not null);
        // Without a style, the number's decimal places are counted from DisplayText and passed
        // with the text height and arrow size. Otherwise the named style is applied.
        if (cota.Style is null)
            linear.Style = EstiloProprioDaCota(origem, cota.TextHeight, cota.ArrowSize, CasasDoNumero(cota.DisplayText));
        else
            AplicarEstiloDeCota(linear, origem, doc, cota.StyleName);
        return linear;
    }
}
