// Stand-in for the ACadSharp library, written from NordaVex's callers: reads ASCII DXF into a
// CadDocument. Entities it doesn't know are kept as their raw group codes (UnknownEntity), so
// that writing the document again doesn't lose them.
using System.Globalization;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

public class DxfReader
{
    private readonly CadDocument _doc = new(false);
    private readonly Dictionary<ulong, CadObject> _porHandle = new();
    private readonly NotificationEventHandler? _aviso;
    private readonly Dictionary<ulong, BlockRecord> _blocoDoLayout = new();

    private DxfReader(NotificationEventHandler? aviso) => _aviso = aviso;

    public static CadDocument Read(string path, NotificationEventHandler? notification = null)
        => new DxfReader(notification).Ler(File.ReadAllLines(path));

    /// <summary>One record: the group-0 type and the groups that follow it.</summary>
    private sealed class Reg(string tipo)
    {
        public readonly string Tipo = tipo;
        public readonly List<(int C, string V)> G = new();
        public string? S(int c) { foreach (var g in G) if (g.C == c) return g.V; return null; }
        public double D(int c, double padrao = 0) => S(c) is { } v ? double.Parse(v.Trim(), CultureInfo.InvariantCulture) : padrao;
        public int I(int c, int padrao = 0) => S(c) is { } v ? (int)double.Parse(v.Trim(), CultureInfo.InvariantCulture) : padrao;
        public ulong H(int c) => S(c) is { } v ? Hex(v) : 0;
        public XYZ P(int c, XYZ padrao = default) => S(c) is null ? padrao : new(D(c), D(c + 10), D(c + 20));
    }

    private static ulong Hex(string v) => ulong.TryParse(v.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) ? h : 0;
    private static double Rad(double graus) => graus * Math.PI / 180;
    private static string Decodificar(string? texto) =>
        (texto ?? "").Replace("^J", "\n").Replace("^M", "\r").Replace("^ ", "^");

    private CadDocument Ler(string[] linhas)
    {
        // Only ASCII text gets past this check. A binary DXF file, which ACadSharp's DxfReader
        // also reads, ends in this exception in this stub.
        if (linhas.Length < 2 || linhas[0].Trim() is not ("0" or "999"))
            throw new InvalidDataException("The file is not ASCII DXF text.");
        var secoes = new Dictionary<string, List<Reg>>();
        List<Reg>? atual = null;
        for (int i = 0; i + 1 < linhas.Length; i += 2)
        {
            int codigo = int.Parse(linhas[i].Trim(), CultureInfo.InvariantCulture);
            string valor = linhas[i + 1];
            if (codigo == 999) continue; // a comment pair, wherever it stands
            if (codigo == 0 && valor == "SECTION") { atual = null; continue; }
            if (codigo == 2 && atual is null) { secoes[valor] = atual = new(); continue; }
            if (codigo == 0 && (valor == "ENDSEC" || valor == "EOF")) { atual = null; continue; }
            if (atual is null) continue;
            if (codigo == 0) atual.Add(new Reg(valor));
            else if (atual.Count > 0) atual[^1].G.Add((codigo, valor));
            else atual.Add(new Reg("") { G = { (codigo, valor) } });
        }
        List<Reg> Secao(string nome) => secoes.TryGetValue(nome, out var s) ? s : new();

        // New objects get handles above every handle of the file.
        ulong maior = 0;
        foreach (var g in secoes.Values.SelectMany(s => s).SelectMany(r => r.G))
            if (g.C is 5 or 105) maior = Math.Max(maior, Hex(g.V));
        _doc.NextHandle = maior + 1;

        Cabecalho(Secao("HEADER"));
        Tabelas(Secao("TABLES"));
        _ = _doc.ModelSpace;
        Objetos(Secao("OBJECTS"));
        var blocos = Secao("BLOCKS");
        for (int i = 0; i < blocos.Count; i++)
        {
            if (blocos[i].Tipo != "BLOCK") continue;
            var r = blocos[i];
            string nome = r.S(2) ?? "";
            if (!_doc.BlockRecords.TryGetValue(nome, out var registro)) _doc.BlockRecords.Add(registro = new BlockRecord(nome));
            registro.Flags = (BlockTypeFlags)r.I(70);
            registro.BlockEntity.BasePoint = r.P(10);
            registro.BlockEntity.XRefPath = r.S(1) ?? "";
            i = Entidades(blocos, i + 1, _ => registro);
        }
        _doc.BlockRecords.TryGetValue(BlockRecord.PaperSpaceName, out var papel);
        Entidades(Secao("ENTITIES"), 0, r => r.I(67) == 1 && papel is not null ? papel : _doc.ModelSpace);
        return _doc;
    }

    private void Cabecalho(List<Reg> registros)
    {
        // The header is one record of "9 $NAME" groups, each followed by its value groups.
        string? variavel = null;
        foreach (var (c, v) in registros.SelectMany(r => r.G))
        {
            if (c == 9) { variavel = v; continue; }
            // Only $ACADVER, $INSUNITS and $CLAYER are taken from the header, and every other
            // variable is skipped. ACadSharp fills its whole CadHeader from the file.
            switch (variavel)
            {
                case "$ACADVER" when Enum.TryParse<ACadVersion>(v.Trim(), out var versao): _doc.Header.Version = versao; break;
                case "$INSUNITS": _doc.Header.InsUnits = (Types.Units.UnitsType)int.Parse(v.Trim(), CultureInfo.InvariantCulture); break;
                case "$CLAYER": _doc.Header.CurrentLayerName = v; break;
            }
        }
    }

    private T Guardar<T>(T o, Reg r) where T : CadObject
    {
        o.Handle = r.H(r.Tipo == "DIMSTYLE" ? 105 : 5);
        return o;
    }

    private void Registrar(CadObject o) { if (o.Handle != 0) _porHandle[o.Handle] = o; }

    private T? PorHandle<T>(ulong h) where T : CadObject => _porHandle.TryGetValue(h, out var o) ? o as T : null;

    private void Tabelas(List<Reg> registros)
    {
        // Line types and blocks first: layers and dimension styles point to them.
        foreach (var tipo in new[] { "LTYPE", "STYLE", "BLOCK_RECORD", "LAYER", "VIEW", "DIMSTYLE" })
            foreach (var r in registros.Where(r => r.Tipo == tipo))
            {
                string nome = r.S(2) ?? "";
                // Only these six table types are read in this stub. Tables such as APPID, UCS and
                // VPORT are passed over, while ACadSharp reads them into the document too.
                CadObject? novo = tipo switch
                {
                    "LTYPE" when !_doc.LineTypes.TryGetValue(nome, out _) => Linha(r),
                    "STYLE" when !_doc.TextStyles.TryGetValue(nome, out _) => Guardar(new TextStyle(nome)
                        { Height = r.D(40), Width = r.D(41, 1), ObliqueAngle = Rad(r.D(50)), Filename = r.S(3) ?? "" }, r),
                    "BLOCK_RECORD" when !_doc.BlockRecords.TryGetValue(nome, out _) => Guardar(new BlockRecord(nome), r),
                    "LAYER" when !_doc.Layers.TryGetValue(nome, out _) => Camada(r),
                    "VIEW" when !_doc.Views.TryGetValue(nome, out _) => Guardar(new View(nome)
                        { Height = r.D(40), Width = r.D(41), Center = new XY(r.D(10), r.D(20)) }, r),
                    "DIMSTYLE" when !_doc.DimensionStyles.TryGetValue(nome, out _) => Guardar(new DimensionStyle(nome)
                    {
                        PostFix = r.S(3) ?? "", ScaleFactor = r.D(40, 1), ArrowSize = r.D(41, 2.5), ExtensionLineOffset = r.D(42, 0.625),
                        ExtensionLineExtension = r.D(44, 1.25), TextHeight = r.D(140, 2.5), TickSize = r.D(142),
                        LinearScaleFactor = r.D(144, 1), DimensionLineGap = r.D(147, 0.625), DecimalPlaces = (short)r.I(271, 2),
                        Style = PorHandle<TextStyle>(r.H(340)), ArrowBlock = PorHandle<BlockRecord>(r.H(342)),
                    }, r),
                    _ => null,
                };
                switch (novo)
                {
                    case LineType lt: _doc.LineTypes.Add(lt); break;
                    case TextStyle st: _doc.TextStyles.Add(st); break;
                    case BlockRecord br: _doc.BlockRecords.Add(br); break;
                    case Layer la: _doc.Layers.Add(la); break;
                    case View vw: _doc.Views.Add(vw); break;
                    case DimensionStyle ds: _doc.DimensionStyles.Add(ds); break;
                }
                if (novo is not null) Registrar(novo);
                if (novo is BlockRecord registro && r.H(340) is > 0 and var layout) _blocoDoLayout[layout] = registro;
            }
    }

    private LineType Linha(Reg r)
    {
        var lt = Guardar(new LineType(r.S(2) ?? "") { Description = r.S(3) ?? "" }, r);
        foreach (var (c, v) in r.G)
            if (c == 49) lt.AddSegment(new LineType.Segment { Length = double.Parse(v.Trim(), CultureInfo.InvariantCulture) });
        return lt;
    }

    private Layer Camada(Reg r)
    {
        int cor = r.I(62, 7);
        var camada = Guardar(new Layer(r.S(2) ?? "")
        {
            Flags = (LayerFlags)r.I(70), IsOn = cor >= 0, PlotFlag = r.I(290, 1) != 0,
            Color = r.S(420) is not null ? Color.FromTrueColor(r.I(420)) : new Color((short)Math.Abs(cor)),
            LineWeight = (LineWeightType)(short)r.I(370, -3),
        }, r);
        if (_doc.LineTypes.TryGetValue(r.S(6) ?? "Continuous", out var lt)) camada.LineType = lt;
        return camada;
    }

    private void Objetos(List<Reg> registros)
    {
        var nomes = new Dictionary<ulong, string>();
        foreach (var r in registros.Where(r => r.Tipo == "DICTIONARY"))
            for (int i = 0; i + 1 < r.G.Count; i++)
                if (r.G[i].C == 3 && r.G[i + 1].C is 350 or 360) nomes[Hex(r.G[i + 1].V)] = r.G[i].V;
        // A definition is named by the dictionary, else by its file (group 1); a repeated name takes the handle.
        void Definicao<T>(ObjectDictionary<T> lista, T d, Reg r) where T : NonGraphicalObject
        {
            Guardar(d, r);
            d.Name = nomes.TryGetValue(d.Handle, out var n) ? n : Path.GetFileNameWithoutExtension(r.S(1) ?? "");
            if (lista.TryGet(d.Name, out _)) d.Name += "_" + r.S(5);
            lista.Add(d); Registrar(d);
        }

        foreach (var r in registros)
        {
            // Of the OBJECTS section, only image definitions, PDF definitions and layouts become
            // objects here, and dictionaries serve only to name them. Other objects, such as
            // groups or XRecords, are dropped, unlike ACadSharp, which reads them.
            switch (r.Tipo)
            {
                case "IMAGEDEF":
                    Definicao(_doc.ImageDefinitions, new ImageDefinition { FileName = r.S(1) ?? "", Size = new XY(r.D(10), r.D(20)), IsLoaded = r.I(280) != 0 }, r);
                    break;
                case "PDFDEFINITION":
                    Definicao(_doc.PdfDefinitions, new PdfUnderlayDefinition { File = r.S(1) ?? "", Page = r.S(2) ?? "1" }, r);
                    break;
                case "LAYOUT" when !_doc.Layouts.TryGet(NomeDoLayout(r), out _):
                {
                    var l = Guardar(new Layout(NomeDoLayout(r))
                    {
                        UnprintableMargin = new PaperMargin(r.D(40), r.D(41), r.D(42), r.D(43)),
                        PaperWidth = r.D(44), PaperHeight = r.D(45), PlotOriginX = r.D(46), PlotOriginY = r.D(47),
                        WindowLowerLeftX = r.D(48), WindowLowerLeftY = r.D(49), WindowUpperLeftX = r.D(140), WindowUpperLeftY = r.D(141),
                        NumeratorScale = r.D(142, 1), DenominatorScale = r.D(143, 1), Flags = (PlotFlags)r.I(70),
                        PaperUnits = (PlotPaperUnits)r.I(72, 1), PaperRotation = (PlotRotation)r.I(73), PlotType = (PlotType)r.I(74, 5),
                        StyleSheet = r.S(7) ?? "", ScaledFit = (ScaledType)r.I(75), TabOrder = r.I(71),
                        MinLimits = new XY(r.D(10), r.D(20)), MaxLimits = new XY(r.D(11), r.D(21)),
                        AssociatedBlock = _blocoDoLayout.GetValueOrDefault(r.H(5)) ?? PorHandle<BlockRecord>(r.H(340)),
                    }, r);
                    _doc.Layouts.Add(l);
                    break;
                }
            }
        }
    }

    /// <summary>The layout's name is its last group 1; a first one may name the page setup.</summary>
    private static string NomeDoLayout(Reg r) => r.G.LastOrDefault(g => g.C == 1).V ?? "";

    /// <summary>Reads entities from <paramref name="inicio"/> up to an ENDBLK; returns where it stopped.</summary>
    private int Entidades(List<Reg> registros, int inicio, Func<Reg, BlockRecord> destino)
    {
        int i = inicio;
        for (; i < registros.Count && registros[i].Tipo != "ENDBLK"; i++)
        {
            var r = registros[i];
            if (r.Tipo is "SEQEND" or "VERTEX" or "ATTRIB") continue;
            var e = Entidade(r, registros, ref i);
            destino(r).Entities.Add(e);
        }
        return i;
    }

    private Entity Entidade(Reg r, List<Reg> registros, ref int i)
    {
        Entity e;
        switch (r.Tipo)
        {
            case "LINE": e = new Line(r.P(10), r.P(11)); break;
            case "CIRCLE": e = new Circle { Center = r.P(10), Radius = r.D(40), Normal = r.P(210, XYZ.AxisZ) }; break;
            case "ARC":
                e = new Arc { Center = r.P(10), Radius = r.D(40), Normal = r.P(210, XYZ.AxisZ), StartAngle = Rad(r.D(50)), EndAngle = Rad(r.D(51)) };
                break;
            case "ELLIPSE":
                e = new Ellipse { Center = r.P(10), MajorAxisEndPoint = r.P(11), RadiusRatio = r.D(40, 1), StartParameter = r.D(41),
                    EndParameter = r.D(42, 2 * Math.PI), Normal = r.P(210, XYZ.AxisZ) };
                break;
            case "POINT": e = new Entities.Point { Location = r.P(10), Normal = r.P(210, XYZ.AxisZ) }; break;
            case "XLINE": e = new XLine { FirstPoint = r.P(10), Direction = r.P(11) }; break;
            case "RAY": e = new Ray { StartPoint = r.P(10), Direction = r.P(11) }; break;
            case "SOLID" or "3DFACE":
            {
                var f = r.Tipo == "SOLID" ? new Solid { Normal = r.P(210, XYZ.AxisZ) } : new Face3D();
                (f.FirstCorner, f.SecondCorner, f.ThirdCorner) = (r.P(10), r.P(11), r.P(12));
                f.FourthCorner = r.P(13, f.ThirdCorner);
                e = f;
                break;
            }
            case "LWPOLYLINE":
            {
                var lw = new LwPolyline { IsClosed = (r.I(70) & 1) != 0, Elevation = r.D(38), Normal = r.P(210, XYZ.AxisZ) };
                foreach (var (c, v) in r.G)
                {
                    double x = c is 10 or 20 or 42 ? double.Parse(v.Trim(), CultureInfo.InvariantCulture) : 0;
                    if (c == 10) lw.Vertices.Add(new LwPolyline.Vertex(new XY(x, 0)));
                    else if (c == 20 && lw.Vertices.Count > 0) lw.Vertices[^1].Location = lw.Vertices[^1].Location with { Y = x };
                    else if (c == 42 && lw.Vertices.Count > 0) lw.Vertices[^1].Bulge = x;
                }
                e = lw;
                break;
            }
            case "POLYLINE": e = Polilinha(r, registros, ref i); break;
            case "SPLINE":
            {
                var sp = new Spline { IsClosed = (r.I(70) & 1) != 0, Degree = r.I(71, 3) };
                foreach (var (c, v) in r.G)
                {
                    double x = double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
                    if (c == 40) sp.Knots.Add(x);
                    else if (c == 41) sp.Weights.Add(x);
                    else if (c is 10 or 11) (c == 10 ? sp.ControlPoints : sp.FitPoints).Add(new XYZ(x, 0, 0));
                    else if (c is 20 or 21 or 30 or 31)
                    {
                        var lista = c % 10 == 0 ? sp.ControlPoints : sp.FitPoints;
                        if (lista.Count > 0) lista[^1] = c < 30 ? lista[^1] with { Y = x } : lista[^1] with { Z = x };
                    }
                }
                e = sp;
                break;
            }
            case "TEXT": e = Texto(new TextEntity(), r); break;
            case "ATTDEF":
                e = Texto(new AttributeDefinition { Prompt = Decodificar(r.S(3)), Tag = r.S(2) ?? "", Flags = (AttributeFlags)r.I(70) }, r);
                break;
            case "MTEXT":
                e = new MText
                {
                    InsertPoint = r.P(10), Height = r.D(40, 2.5), Rotation = r.D(50), AlignmentPoint = r.P(11),
                    Normal = r.P(210, XYZ.AxisZ), Value = Decodificar(string.Concat(r.G.Where(g => g.C is 3 or 1).Select(g => g.V))),
                    Style = Estilo(r.S(7)),
                };
                break;
            case "INSERT":
            {
                _doc.BlockRecords.TryGetValue(r.S(2) ?? "", out var bloco);
                var ins = new Insert
                {
                    Block = bloco, InsertPoint = r.P(10), XScale = r.D(41, 1), YScale = r.D(42, 1), ZScale = r.D(43, 1),
                    Rotation = Rad(r.D(50)), Normal = r.P(210, XYZ.AxisZ),
                };
                while (r.I(66) == 1 && i + 1 < registros.Count && registros[i + 1].Tipo == "ATTRIB")
                {
                    var a = registros[++i];
                    ins.Attributes.Add(Comuns(Texto(new AttributeEntity { Tag = a.S(2) ?? "", Flags = (AttributeFlags)a.I(70) }, a), a));
                }
                if (r.I(66) == 1 && i + 1 < registros.Count && registros[i + 1].Tipo == "SEQEND") i++;
                e = ins;
                break;
            }
            case "DIMENSION": e = Cota(r); break;
            case "LEADER":
            {
                var ld = new Leader { ArrowHeadEnabled = r.I(71, 1) != 0 };
                ld.Vertices.AddRange(Pontos(r.G, 10));
                e = ld;
                break;
            }
            case "MULTILEADER": e = MultiChamada(r); break;
            case "HATCH": e = Hachura(r); break;
            case "IMAGE":
            {
                var im = new RasterImage
                {
                    Definition = PorHandle<ImageDefinition>(r.H(340)), InsertPoint = r.P(10), UVector = r.P(11), VVector = r.P(12),
                    Size = new XY(r.D(13), r.D(23)), ShowImage = (r.I(70, 1) & 1) != 0, ClippingState = r.I(280) != 0,
                    Brightness = (byte)r.I(281, 50), Contrast = (byte)r.I(282, 50), Fade = (byte)r.I(283),
                };
                im.ClipBoundaryVertices.AddRange(Pontos(r.G, 14).Select(p => new XY(p.X, p.Y)));
                e = im;
                break;
            }
            case "PDFUNDERLAY":
                e = new PdfUnderlay
                {
                    Definition = PorHandle<PdfUnderlayDefinition>(r.H(340)), InsertPoint = r.P(10), XScale = r.D(41, 1),
                    YScale = r.D(42, 1), ZScale = r.D(43, 1), Rotation = Rad(r.D(50)), Normal = r.P(210, XYZ.AxisZ),
                    Flags = (UnderlayDisplayFlags)r.I(280, 2), Contrast = (byte)r.I(281, 50), Fade = (byte)r.I(282),
                };
                break;
            case "VIEWPORT":
            {
                var vp = new Viewport
                {
                    Center = r.P(10), Width = r.D(40), Height = r.D(41), RepresentsPaper = r.I(69) == 1,
                    ViewCenter = new XY(r.D(12), r.D(22)), ViewTarget = r.P(17), ViewHeight = r.D(45),
                    TwistAngle = Rad(r.D(51)), Status = (ViewportStatusFlags)r.I(90),
                };
                foreach (var (c, v) in r.G)
                    if (c == 331 && PorHandle<Layer>(Hex(v)) is { } congelada) vp.FrozenLayers.Add(congelada);
                e = vp;
                break;
            }
            default:
                var u = new UnknownEntity(r.Tipo);
                u.Codes.AddRange(r.G);
                _aviso?.Invoke(this, new($"{r.Tipo} kept as it was read."));
                return Comuns(u, r);
        }
        return Comuns(e, r);
    }

    /// <summary>The groups every entity has: handle, layer, line type, colour, line weight.</summary>
    private T Comuns<T>(T e, Reg r) where T : Entity
    {
        e.Handle = r.H(5);
        string camada = r.S(8) ?? "0";
        if (!_doc.Layers.TryGetValue(camada, out var layer)) _doc.Layers.Add(layer = new Layer(camada));
        e.Layer = layer;
        e.LineType = _doc.LineTypes.TryGetValue(r.S(6) ?? "ByLayer", out var lt) ? lt : null;
        e.Color = r.S(420) is not null ? Color.FromTrueColor(r.I(420)) : new Color((short)r.I(62, 256));
        e.LineWeight = (LineWeightType)(short)r.I(370, -1);
        return e;
    }

    private TextStyle? Estilo(string? nome) => nome is not null && _doc.TextStyles.TryGetValue(nome, out var s) ? s : null;

    private T Texto<T>(T t, Reg r) where T : TextEntity
    {
        t.InsertPoint = r.P(10); t.Height = r.D(40, 2.5); t.Value = Decodificar(r.S(1)); t.Rotation = Rad(r.D(50));
        t.Style = Estilo(r.S(7)); t.Normal = r.P(210, XYZ.AxisZ);
        return t;
    }

    /// <summary>Every point given by groups c, c+10 (and c+20), in order.</summary>
    private static List<XYZ> Pontos(IEnumerable<(int C, string V)> grupos, int c)
    {
        var pontos = new List<XYZ>();
        foreach (var (codigo, v) in grupos)
        {
            if (codigo != c && codigo != c + 10 && codigo != c + 20) continue;
            double x = double.Parse(v.Trim(), CultureInfo.InvariantCulture);
            if (codigo == c) pontos.Add(new XYZ(x, 0, 0));
            else if (pontos.Count > 0) pontos[^1] = codigo == c + 10 ? pontos[^1] with { Y = x } : pontos[^1] with { Z = x };
        }
        return pontos;
    }

    private Entity Polilinha(Reg r, List<Reg> registros, ref int i)
    {
        int flags = r.I(70);
        var vertices = new List<Reg>();
        while (i + 1 < registros.Count && registros[i + 1].Tipo == "VERTEX") vertices.Add(registros[++i]);
        if (i + 1 < registros.Count && registros[i + 1].Tipo == "SEQEND") i++;
        if ((flags & 8) != 0)
        {
            var p3 = new Polyline3D { IsClosed = (flags & 1) != 0 };
            foreach (var v in vertices) p3.Vertices.Add(Comuns(new Vertex3D { Location = v.P(10), Bulge = v.D(42) }, v));
            return p3;
        }
        var p2 = new Polyline2D { IsClosed = (flags & 1) != 0, Elevation = r.D(30), Normal = r.P(210, XYZ.AxisZ) };
        foreach (var v in vertices) p2.Vertices.Add(Comuns(new Vertex2D { Location = v.P(10), Bulge = v.D(42) }, v));
        return p2;
    }

    private Entity Cota(Reg r)
    {
        int tipo = r.I(70);
        Dimension d;
        switch (tipo & 7)
        {
            case 0: d = new DimensionLinear { FirstPoint = r.P(13), SecondPoint = r.P(14), Rotation = Rad(r.D(50)) }; break;
            case 1: d = new DimensionAligned { FirstPoint = r.P(13), SecondPoint = r.P(14) }; break;
            case 2: d = new DimensionAngular2Line { FirstPoint = r.P(13), SecondPoint = r.P(14), AngleVertex = r.P(15) }; break;
            case 3: d = new DimensionDiameter { AngleVertex = r.P(15) }; break;
            case 4: d = new DimensionRadius { AngleVertex = r.P(15) }; break;
            // Angular three-point and ordinate dimensions (DXF types 5 and 6) come out as unknown
            // entities in this stub. ACadSharp has its own dimension classes for both.
            default:
                var u = new UnknownEntity(r.Tipo);
                u.Codes.AddRange(r.G);
                return u;
        }
        d.DefinitionPoint = r.P(10); d.TextMiddlePoint = r.P(11); d.Text = Decodificar(r.S(1));
        d.IsTextUserDefinedLocation = (tipo & 128) != 0;
        if (r.S(2) is { } nome && _doc.BlockRecords.TryGetValue(nome, out var bloco)) d.Block = bloco;
        if (_doc.DimensionStyles.TryGetValue(r.S(3) ?? "Standard", out var estilo)) d.Style = estilo;
        return d;
    }

    private Entity MultiChamada(Reg r)
    {
        var ml = new MultiLeader();
        var ctx = ml.ContextData;
        MultiLeaderObjectContextData.LeaderRoot? raiz = null;
        MultiLeaderObjectContextData.LeaderLine? linha = null;
        bool dentro = false;
        // Only the context data's text label, text height, leader roots and leader-line points are
        // read, and all other MULTILEADER groups are ignored. ACadSharp also reads the leader's
        // style, arrowheads and other properties.
        for (int k = 0; k < r.G.Count; k++)
        {
            var (c, v) = r.G[k];
            if (c == 300 && v == "CONTEXT_DATA{") dentro = true;
            else if (!dentro) continue;
            else if (c == 301) break;
            else if (c == 302) ctx.LeaderRoots.Add(raiz = new());
            else if (c == 303) raiz = null;
            else if (c == 304 && v == "LEADER_LINE{" && raiz is not null) raiz.Lines.Add(linha = new());
            else if (c == 305) linha = null;
            else if (c == 304) ctx.TextLabel = Decodificar(v);
            else if (c == 41 && raiz is null) ctx.TextHeight = double.Parse(v.Trim(), CultureInfo.InvariantCulture);
            else if (c == 10 && raiz is not null)
            {
                var p = new XYZ(Num(r.G, k), Num(r.G, k + 1), Num(r.G, k + 2));
                if (linha is not null) linha.Points.Add(p); else raiz.ConnectionPoint = p;
                k += 2;
            }
        }
        return ml;
    }

    private static double Num(List<(int C, string V)> g, int k) => k < g.Count ? double.Parse(g[k].V.Trim(), CultureInfo.InvariantCulture) : 0;

    /// <summary>HATCH groups are read in their order: paths and their edges, then the pattern lines.</summary>
    private Entity Hachura(Reg r)
    {
        var h = new Hatch { Normal = r.P(210, XYZ.AxisZ), IsSolid = r.I(70) == 1 };
        var g = r.G;
        int k = g.FindIndex(x => x.C == 91);
        double N(int codigo) { while (k < g.Count && g[k].C != codigo) k++; return Num(g, k++); }
        int caminhos = k < 0 ? 0 : (int)N(91);
        for (int p = 0; p < caminhos; p++)
        {
            int tipo = (int)N(92);
            var arestas = new List<Hatch.BoundaryPath.Edge>();
            if ((tipo & 2) != 0)
            {
                bool comBulge = N(72) != 0, fechada = N(73) != 0;
                var pl = new Hatch.BoundaryPath.Polyline { IsClosed = fechada };
                int n = (int)N(93);
                for (int v = 0; v < n; v++)
                {
                    pl.Vertices.Add(new XYZ(N(10), N(20), 0));
                    pl.Bulges.Add(comBulge ? N(42) : 0);
                }
                arestas.Add(pl);
            }
            else
            {
                int n = (int)N(93);
                for (int a = 0; a < n; a++)
                {
                    switch ((int)N(72))
                    {
                        case 1: arestas.Add(new Hatch.BoundaryPath.Line { Start = new XY(N(10), N(20)), End = new XY(N(11), N(21)) }); break;
                        case 2:
                            arestas.Add(new Hatch.BoundaryPath.Arc { Center = new XY(N(10), N(20)), Radius = N(40), StartAngle = Rad(N(50)),
                                EndAngle = Rad(N(51)), CounterClockWise = N(73) != 0 });
                            break;
                        case 3:
                            arestas.Add(new Hatch.BoundaryPath.Ellipse { Center = new XY(N(10), N(20)), MajorAxisEndPoint = new XY(N(11), N(21)),
                                RadiusRatio = N(40), StartAngle = Rad(N(50)), EndAngle = Rad(N(51)), CounterClockWise = N(73) != 0 });
                            break;
                        case 4:
                        {
                            var sp = new Hatch.BoundaryPath.Spline();
                            N(94); bool racional = N(73) != 0; N(74);
                            int nos = (int)N(95), controles = (int)N(96);
                            // Knot values are read only to step past them and are not stored on
                            // the edge, nor are rational weights. ACadSharp's hatch spline edge
                            // keeps its knots.
                            for (int j = 0; j < nos; j++) N(40);
                            for (int j = 0; j < controles; j++) { sp.ControlPoints.Add(new XYZ(N(10), N(20), 0)); if (racional) N(42); }
                            int ajustes = k < g.Count && g[k].C == 97 ? (int)N(97) : 0;
                            for (int j = 0; j < ajustes; j++) sp.FitPoints.Add(new XY(N(11), N(21)));
                            arestas.Add(sp);
                            break;
                        }
                    }
                }
            }
            h.Paths.Add(new Hatch.BoundaryPath(arestas));
        }
        if (!h.IsSolid)
        {
            h.Pattern = new HatchPattern(r.S(2) ?? "");
            k = g.FindIndex(x => x.C == 52);
            if (k >= 0)
            {
                h.PatternAngle = N(52); h.PatternScale = N(41);
                int linhas = g.Any(x => x.C == 78) ? (int)N(78) : 0;
                for (int j = 0; j < linhas; j++)
                {
                    var l = new HatchPattern.Line { Angle = Rad(N(53)), BasePoint = new XY(N(43), N(44)), Offset = new XY(N(45), N(46)) };
                    int tracos = (int)N(79);
                    for (int t = 0; t < tracos; t++) l.DashLengths.Add(N(49));
                    h.Pattern.Lines.Add(l);
                }
            }
        }
        return h;
    }
}
