// Stand-in for the ACadSharp library, written from NordaVex's callers: writes a CadDocument as
// ASCII DXF (header, tables, blocks, entities, and objects for layouts and image/PDF definitions).
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

public delegate void NotificationEventHandler(object? sender, NotificationEventArgs e);

public class NotificationEventArgs : EventArgs
{
    public NotificationEventArgs(string message) => Message = message;
    public string Message { get; }
}

public class DxfWriter : IDisposable
{
    private readonly string _path;
    private readonly CadDocument _doc;
    private TextWriter _w = TextWriter.Null;

    /// <summary>Warnings met while writing.</summary>
    public event NotificationEventHandler? OnNotification;

    public DxfWriter(string path, CadDocument document, bool binary)
    {
        // Passing binary as true throws here. ACadSharp's DxfWriter writes binary DXF in that
        // case.
        if (binary) throw new NotSupportedException("This ACadSharp stand-in writes ASCII DXF only.");
        _path = path;
        _doc = document;
    }

    public void Write()
    {
        using var escritor = new StreamWriter(_path, false, new UTF8Encoding(false));
        _w = escritor;
        // Only four header variables are written. ACadSharp's writer puts out the document's whole
        // header.
        Secao("HEADER");
        G(9, "$ACADVER"); G(1, _doc.Header.Version.ToString());
        G(9, "$HANDSEED"); H(5, _doc.NextHandle);
        G(9, "$INSUNITS"); G(70, (int)_doc.Header.InsUnits);
        G(9, "$CLAYER"); G(8, _doc.Header.CurrentLayerName);
        G(0, "ENDSEC");

        // No APPID, UCS or VPORT table is written in this stub, unlike ACadSharp, which writes
        // those tables too.
        Secao("TABLES");
        Tabela("LTYPE", _doc.LineTypes, lt =>
        {
            G(3, lt.Description); G(72, 65); G(73, lt.Segments.Count()); G(40, lt.Segments.Sum(s => Math.Abs(s.Length)));
            foreach (var s in lt.Segments) { G(49, s.Length); G(74, 0); }
        });
        Tabela("LAYER", _doc.Layers, l =>
        {
            G(70, (int)l.Flags); G(62, l.IsOn ? l.Color.Index : -l.Color.Index);
            if (l.Color.IsTrueColor) G(420, l.Color.TrueColor);
            G(6, l.LineType?.Name ?? "Continuous"); G(290, l.PlotFlag ? 1 : 0); G(370, (short)l.LineWeight);
        });
        Tabela("STYLE", _doc.TextStyles, s => { G(40, s.Height); G(41, s.Width); G(50, Graus(s.ObliqueAngle)); G(3, s.Filename); });
        Tabela("VIEW", _doc.Views, v => { G(40, v.Height); G(10, v.Center.X); G(20, v.Center.Y); G(41, v.Width); });
        Tabela("BLOCK_RECORD", _doc.BlockRecords, b => { if (b.Layout is { } l) H(340, l.Handle); });
        Tabela("DIMSTYLE", _doc.DimensionStyles, d =>
        {
            G(3, d.PostFix); G(40, d.ScaleFactor); G(41, d.ArrowSize); G(42, d.ExtensionLineOffset);
            G(44, d.ExtensionLineExtension); G(140, d.TextHeight); G(142, d.TickSize); G(144, d.LinearScaleFactor);
            G(147, d.DimensionLineGap); G(271, d.DecimalPlaces);
            if (d.Style is { } s) H(340, s.Handle);
            if (d.ArrowBlock is { } b) H(342, b.Handle);
        });
        G(0, "ENDSEC");

        Secao("BLOCKS");
        foreach (var b in _doc.BlockRecords)
        {
            G(0, "BLOCK"); H(5, b.BlockEntity.Handle); H(330, b.Handle); G(8, "0"); G(2, b.Name); G(70, (int)b.Flags);
            P(10, b.BlockEntity.BasePoint); G(3, b.Name); G(1, b.BlockEntity.XRefPath);
            if (!EmEntities(b)) foreach (var e in b.Entities) Entidade(e, false);
            G(0, "ENDBLK"); H(330, b.Handle); G(8, "0");
        }
        G(0, "ENDSEC");

        Secao("ENTITIES");
        foreach (var b in _doc.BlockRecords.Where(EmEntities))
            foreach (var e in b.Entities) Entidade(e, b.Name.Equals(BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase));
        G(0, "ENDSEC");

        // Only one dictionary naming the image and PDF definitions is written, followed by the
        // layouts and those definitions. Other objects, such as groups or XRecords, are not
        // written here, unlike ACadSharp.
        Secao("OBJECTS");
        G(0, "DICTIONARY");
        foreach (var o in _doc.ImageDefinitions.Cast<NonGraphicalObject>().Concat(_doc.PdfDefinitions)) { G(3, o.Name); H(350, o.Handle); }
        foreach (var l in _doc.Layouts)
        {
            G(0, "LAYOUT"); H(5, l.Handle);
            var m = l.UnprintableMargin;
            G(40, m.Left); G(41, m.Bottom); G(42, m.Right); G(43, m.Top); G(44, l.PaperWidth); G(45, l.PaperHeight);
            G(46, l.PlotOriginX); G(47, l.PlotOriginY); G(48, l.WindowLowerLeftX); G(49, l.WindowLowerLeftY);
            G(140, l.WindowUpperLeftX); G(141, l.WindowUpperLeftY); G(142, l.NumeratorScale); G(143, l.DenominatorScale);
            G(70, (int)l.Flags); G(72, (int)l.PaperUnits); G(73, (int)l.PaperRotation); G(74, (int)l.PlotType);
            G(7, l.StyleSheet); G(75, (int)l.ScaledFit);
            G(1, l.Name); G(71, l.TabOrder); G(10, l.MinLimits.X); G(20, l.MinLimits.Y); G(11, l.MaxLimits.X); G(21, l.MaxLimits.Y);
            if (l.AssociatedBlock is { } b) H(340, b.Handle);
        }
        foreach (var d in _doc.ImageDefinitions)
        {
            G(0, "IMAGEDEF"); H(5, d.Handle); G(1, d.FileName); G(10, d.Size.X); G(20, d.Size.Y); G(280, d.IsLoaded ? 1 : 0);
        }
        foreach (var d in _doc.PdfDefinitions) { G(0, "PDFDEFINITION"); H(5, d.Handle); G(1, d.File); G(2, d.Page); }
        G(0, "ENDSEC");
        G(0, "EOF");
    }

    public void Dispose() { }

    /// <summary>Model space and the first paper space go to ENTITIES, the other blocks keep theirs.</summary>
    private static bool EmEntities(BlockRecord b) =>
        b.Name.Equals(BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase)
        || b.Name.Equals(BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase);

    private void Secao(string nome) { G(0, "SECTION"); G(2, nome); }

    private void Tabela<T>(string tipo, Table<T> tabela, Action<T> campos) where T : TableEntry
    {
        G(0, "TABLE"); G(2, tipo); G(70, tabela.Count);
        foreach (var e in tabela)
        {
            G(0, tipo); H(tipo == "DIMSTYLE" ? 105 : 5, e.Handle); G(2, e.Name);
            if (tipo != "LAYER") G(70, 0);
            campos(e);
        }
        G(0, "ENDTAB");
    }

    private void Cabecalho(string tipo, Entity e, bool papel)
    {
        G(0, tipo); H(5, e.Handle);
        if (e.Owner is { } dono) H(330, dono.Handle);
        if (papel) G(67, 1);
        G(8, e.Layer?.Name ?? "0");
        if (e.LineType is { } lt) G(6, lt.Name);
        G(62, e.Color.Index);
        if (e.Color.IsTrueColor) G(420, e.Color.TrueColor);
        G(370, (short)e.LineWeight);
    }

    private void Entidade(Entity e, bool papel)
    {
        switch (e)
        {
            case UnknownEntity u:
                G(0, u.DxfName);
                foreach (var (c, v) in u.Codes) G(c, v);
                return;
            case Line l: Cabecalho("LINE", e, papel); P(10, l.StartPoint); P(11, l.EndPoint); break;
            case Arc a:
                Cabecalho("ARC", e, papel); P(10, a.Center); G(40, a.Radius); P(210, a.Normal);
                G(50, Graus(a.StartAngle)); G(51, Graus(a.EndAngle)); break;
            case Circle c: Cabecalho("CIRCLE", e, papel); P(10, c.Center); G(40, c.Radius); P(210, c.Normal); break;
            case Ellipse el:
                Cabecalho("ELLIPSE", e, papel); P(10, el.Center); P(11, el.MajorAxisEndPoint); G(40, el.RadiusRatio);
                G(41, el.StartParameter); G(42, el.EndParameter); P(210, el.Normal); break;
            case Entities.Point p: Cabecalho("POINT", e, papel); P(10, p.Location); P(210, p.Normal); break;
            case XLine x: Cabecalho("XLINE", e, papel); P(10, x.FirstPoint); P(11, x.Direction); break;
            case Ray r: Cabecalho("RAY", e, papel); P(10, r.StartPoint); P(11, r.Direction); break;
            case Face3D f:
                Cabecalho(f is Solid ? "SOLID" : "3DFACE", e, papel);
                P(10, f.FirstCorner); P(11, f.SecondCorner); P(12, f.ThirdCorner); P(13, f.FourthCorner);
                if (f is Solid s) P(210, s.Normal);
                break;
            case LwPolyline lw:
                Cabecalho("LWPOLYLINE", e, papel); G(90, lw.Vertices.Count); G(70, lw.IsClosed ? 1 : 0); G(38, lw.Elevation);
                foreach (var v in lw.Vertices) { G(10, v.Location.X); G(20, v.Location.Y); if (v.Bulge != 0) G(42, v.Bulge); }
                P(210, lw.Normal); break;
            case Polyline2D p2: Polilinha(p2, false, papel); break;
            case Polyline3D p3: Polilinha(p3, true, papel); break;
            case Spline sp:
                Cabecalho("SPLINE", e, papel); G(70, sp.IsClosed ? 1 : 0); G(71, sp.Degree);
                G(72, sp.Knots.Count); G(73, sp.ControlPoints.Count); G(74, sp.FitPoints.Count);
                foreach (var k in sp.Knots) G(40, k);
                foreach (var w in sp.Weights) G(41, w);
                foreach (var c in sp.ControlPoints) P(10, c);
                foreach (var c in sp.FitPoints) P(11, c);
                break;
            case AttributeDefinition ad: Texto("ATTDEF", ad, papel); G(3, ad.Prompt); G(2, ad.Tag); G(70, (int)ad.Flags); break;
            case AttributeEntity at: Texto("ATTRIB", at, papel); G(2, at.Tag); G(70, (int)at.Flags); break;
            case TextEntity t: Texto("TEXT", t, papel); break;
            case MText mt:
                Cabecalho("MTEXT", e, papel); P(10, mt.InsertPoint); G(40, mt.Height); G(1, Codificar(mt.Value));
                G(50, mt.Rotation); if (mt.Style is { } st) G(7, st.Name);
                P(11, mt.AlignmentPoint); P(210, mt.Normal); break;
            case Insert i:
                Cabecalho("INSERT", e, papel);
                if (i.Attributes.Count > 0) G(66, 1);
                G(2, i.Block?.Name ?? ""); P(10, i.InsertPoint); G(41, i.XScale); G(42, i.YScale); G(43, i.ZScale);
                G(50, Graus(i.Rotation)); P(210, i.Normal);
                if (i.Attributes.Count == 0) break;
                foreach (var a in i.Attributes) Entidade(a, papel);
                G(0, "SEQEND"); H(330, i.Handle); G(8, i.Layer?.Name ?? "0");
                break;
            case Dimension d: Cota(d, papel); break;
            case Leader ld:
                Cabecalho("LEADER", e, papel);
                G(71, ld.ArrowHeadEnabled ? 1 : 0); G(76, ld.Vertices.Count);
                foreach (var v in ld.Vertices) P(10, v);
                break;
            case MultiLeader ml:
                Cabecalho("MULTILEADER", e, papel);
                G(300, "CONTEXT_DATA{"); G(41, ml.ContextData.TextHeight); G(304, Codificar(ml.ContextData.TextLabel));
                foreach (var raiz in ml.ContextData.LeaderRoots)
                {
                    G(302, "LEADER{"); P(10, raiz.ConnectionPoint);
                    foreach (var linha in raiz.Lines) { G(304, "LEADER_LINE{"); foreach (var v in linha.Points) P(10, v); G(305, "}"); }
                    G(303, "}");
                }
                G(301, "}"); break;
            case Hatch h: Hachura(h, papel); break;
            case RasterImage im:
                Cabecalho("IMAGE", e, papel); P(10, im.InsertPoint); P(11, im.UVector); P(12, im.VVector);
                G(13, im.Size.X); G(23, im.Size.Y); if (im.Definition is { } def) H(340, def.Handle);
                G(70, (im.ShowImage ? 1 : 0) | (im.ClippingState ? 4 : 0)); G(280, im.ClippingState ? 1 : 0);
                G(281, im.Brightness); G(282, im.Contrast); G(283, im.Fade);
                G(71, im.ClipBoundaryVertices.Count == 2 ? 1 : 2); G(91, im.ClipBoundaryVertices.Count);
                foreach (var v in im.ClipBoundaryVertices) { G(14, v.X); G(24, v.Y); }
                break;
            case PdfUnderlay pdf:
                Cabecalho("PDFUNDERLAY", e, papel); if (pdf.Definition is { } pd) H(340, pd.Handle);
                P(10, pdf.InsertPoint); G(41, pdf.XScale); G(42, pdf.YScale); G(43, pdf.ZScale); G(50, Graus(pdf.Rotation));
                P(210, pdf.Normal); G(280, (int)pdf.Flags); G(281, pdf.Contrast); G(282, pdf.Fade); break;
            case Viewport vp:
                Cabecalho("VIEWPORT", e, papel); P(10, vp.Center); G(40, vp.Width); G(41, vp.Height);
                G(68, vp.Status.HasFlag(ViewportStatusFlags.ViewportOff) ? -1 : 1); G(69, vp.RepresentsPaper ? 1 : 2);
                G(12, vp.ViewCenter.X); G(22, vp.ViewCenter.Y); P(17, vp.ViewTarget); G(45, vp.ViewHeight);
                G(51, Graus(vp.TwistAngle)); G(90, (int)vp.Status);
                foreach (var l in vp.FrozenLayers) H(331, l.Handle);
                break;
            default:
                OnNotification?.Invoke(this, new($"{e.GetType().Name} is not written by this DXF writer."));
                break;
        }
    }

    private void Polilinha<T>(Polyline<T> p, bool em3D, bool papel) where T : Vertex, new()
    {
        Cabecalho("POLYLINE", p, papel); G(66, 1); P(10, new XYZ(0, 0, p.Elevation));
        G(70, (p.IsClosed ? 1 : 0) | (em3D ? 8 : 0)); P(210, p.Normal);
        foreach (var v in p.Vertices)
        {
            Cabecalho("VERTEX", v, papel); P(10, v.Location);
            if (v.Bulge != 0) G(42, v.Bulge);
            G(70, em3D ? 32 : 0);
        }
        G(0, "SEQEND"); H(330, p.Handle); G(8, p.Layer?.Name ?? "0");
    }

    private void Texto(string tipo, TextEntity t, bool papel)
    {
        Cabecalho(tipo, t, papel); P(10, t.InsertPoint); G(40, t.Height); G(1, Codificar(t.Value));
        G(50, Graus(t.Rotation)); if (t.Style is { } s) G(7, s.Name);
        P(210, t.Normal);
    }

    private void Cota(Dimension d, bool papel)
    {
        Cabecalho("DIMENSION", d, papel);
        if (d.Block is { } b) G(2, b.Name);
        if (d.Style is { } s) G(3, s.Name);
        P(10, d.DefinitionPoint); P(11, d.TextMiddlePoint); G(1, Codificar(d.Text));
        int tipo = d switch { DimensionLinear => 0, DimensionAligned => 1, DimensionAngular2Line => 2, DimensionDiameter => 3, _ => 4 };
        G(70, tipo | (d.IsTextUserDefinedLocation ? 128 : 0));
        switch (d)
        {
            case DimensionAligned al:
                P(13, al.FirstPoint); P(14, al.SecondPoint);
                if (al is DimensionLinear li) G(50, Graus(li.Rotation));
                break;
            case DimensionRadius r: P(15, r.AngleVertex); break;
            case DimensionDiameter di: P(15, di.AngleVertex); break;
            case DimensionAngular2Line an: P(13, an.FirstPoint); P(14, an.SecondPoint); P(15, an.AngleVertex); break;
        }
    }

    private void Hachura(Hatch h, bool papel)
    {
        Cabecalho("HATCH", h, papel); P(10, XYZ.Zero); P(210, h.Normal);
        G(2, h.IsSolid ? "SOLID" : h.Pattern?.Name ?? "USER"); G(70, h.IsSolid ? 1 : 0); G(71, 0); G(91, h.Paths.Count);
        foreach (var caminho in h.Paths)
        {
            if (caminho.Edges is [Hatch.BoundaryPath.Polyline pl])
            {
                bool comBulge = pl.Bulges.Any(b => b != 0);
                G(92, 3); G(72, comBulge ? 1 : 0); G(73, pl.IsClosed ? 1 : 0); G(93, pl.Vertices.Count);
                for (int i = 0; i < pl.Vertices.Count; i++)
                {
                    G(10, pl.Vertices[i].X); G(20, pl.Vertices[i].Y);
                    if (comBulge) G(42, i < pl.Bulges.Count ? pl.Bulges[i] : 0);
                }
            }
            else
            {
                G(92, 1); G(93, caminho.Edges.Count);
                foreach (var aresta in caminho.Edges) Aresta(aresta);
            }
            G(97, 0);
        }
        G(75, 0); G(76, 1);
        if (!h.IsSolid)
        {
            G(52, h.PatternAngle); G(41, h.PatternScale); G(77, 0);
            var linhas = h.Pattern?.Lines ?? [];
            G(78, linhas.Count);
            foreach (var l in linhas)
            {
                G(53, Graus(l.Angle)); G(43, l.BasePoint.X); G(44, l.BasePoint.Y); G(45, l.Offset.X); G(46, l.Offset.Y);
                G(79, l.DashLengths.Count);
                foreach (var d in l.DashLengths) G(49, d);
            }
        }
        G(98, 0);
    }

    private void Aresta(Hatch.BoundaryPath.Edge aresta)
    {
        switch (aresta)
        {
            case Hatch.BoundaryPath.Line l: G(72, 1); G(10, l.Start.X); G(20, l.Start.Y); G(11, l.End.X); G(21, l.End.Y); break;
            case Hatch.BoundaryPath.Arc a:
                G(72, 2); G(10, a.Center.X); G(20, a.Center.Y); G(40, a.Radius);
                G(50, Graus(a.StartAngle)); G(51, Graus(a.EndAngle)); G(73, a.CounterClockWise ? 1 : 0); break;
            case Hatch.BoundaryPath.Ellipse el:
                G(72, 3); G(10, el.Center.X); G(20, el.Center.Y); G(11, el.MajorAxisEndPoint.X); G(21, el.MajorAxisEndPoint.Y);
                G(40, el.RadiusRatio); G(50, Graus(el.StartAngle)); G(51, Graus(el.EndAngle)); G(73, el.CounterClockWise ? 1 : 0); break;
            case Hatch.BoundaryPath.Spline sp:
                // The spline edge is written with degree 3, no rational flag and zero knots,
                // whatever the edge holds. ACadSharp writes the edge's own degree and knots.
                G(72, 4); G(94, 3); G(73, 0); G(74, 0); G(95, 0); G(96, sp.ControlPoints.Count);
                foreach (var c in sp.ControlPoints) { G(10, c.X); G(20, c.Y); }
                G(97, sp.FitPoints.Count);
                foreach (var f in sp.FitPoints) { G(11, f.X); G(21, f.Y); }
                break;
            case Hatch.BoundaryPath.Polyline pl:
                // A polyline among other edges goes as its straight segments.
                for (int i = 0; i + 1 < pl.Vertices.Count + (pl.IsClosed ? 1 : 0); i++)
                {
                    var (a, b) = (pl.Vertices[i], pl.Vertices[(i + 1) % pl.Vertices.Count]);
                    G(72, 1); G(10, a.X); G(20, a.Y); G(11, b.X); G(21, b.Y);
                }
                break;
        }
    }

    internal static double Graus(double radianos) => radianos * 180 / Math.PI;

    /// <summary>A group value holds one line: line breaks and carets go in caret notation (^J, ^M, "^ ").</summary>
    private static string Codificar(string? texto) =>
        (texto ?? "").Replace("^", "^ ").Replace("\r", "^M").Replace("\n", "^J");

    private void G(int codigo, string valor) { _w.WriteLine(codigo.ToString(CultureInfo.InvariantCulture).PadLeft(3)); _w.WriteLine(valor); }
    private void G(int codigo, double valor) => G(codigo, valor.ToString("R", CultureInfo.InvariantCulture));
    private void G(int codigo, int valor) => G(codigo, valor.ToString(CultureInfo.InvariantCulture));
    private void H(int codigo, ulong handle) => G(codigo, handle.ToString("X", CultureInfo.InvariantCulture));
    private void P(int codigo, XYZ p) { G(codigo, p.X); G(codigo + 10, p.Y); G(codigo + 20, p.Z); }
}
