// Stand-in for the ACadSharp library, written from NordaVex's callers (NordaVex.Io and the App):
// the in-memory drawing with its tables, blocks, layouts and entities. Only called members.
using System.Collections;
using ACadSharp.Blocks;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types.Units;

namespace ACadSharp;

/// <summary>Anything the drawing holds; the handle is given when it joins a document.</summary>
public abstract class CadObject
{
    public ulong Handle { get; internal set; }
    internal CadObject? Owner { get; set; }
    internal CadDocument? Document;

    /// <summary>Objects this one owns, registered with it.</summary>
    internal virtual IEnumerable<CadObject> Children() => [];
}

public enum ACadVersion { AC1015 = 1015, AC1018 = 1018, AC1021 = 1021, AC1024 = 1024, AC1027 = 1027, AC1032 = 1032 }

public enum LineWeightType : short { Default = -3, ByBlock = -2, ByLayer = -1 }

public class CadHeader
{
    public ACadVersion Version { get; set; } = ACadVersion.AC1032;
    public UnitsType InsUnits { get; set; } = UnitsType.Unitless;
    public string CurrentLayerName { get; set; } = "0";
}

/// <summary>The drawing: tables, blocks, layouts and the model space entities.</summary>
public class CadDocument
{
    private readonly Dictionary<ulong, CadObject> _objects = new();
    internal ulong NextHandle = 1;

    public CadHeader Header { get; } = new();
    public Table<Layer> Layers { get; }
    public Table<View> Views { get; }
    public Table<BlockRecord> BlockRecords { get; }
    public Table<LineType> LineTypes { get; }
    public Table<DimensionStyle> DimensionStyles { get; }
    public Table<TextStyle> TextStyles { get; }
    public ObjectDictionary<Layout> Layouts { get; }
    public ObjectDictionary<ImageDefinition> ImageDefinitions { get; }
    public ObjectDictionary<PdfUnderlayDefinition> PdfDefinitions { get; }

    /// <summary>The model space entities (those of block "*Model_Space").</summary>
    public CadObjectCollection<Entities.Entity> Entities => ModelSpace.Entities;

    internal BlockRecord ModelSpace => BlockRecords.TryGetValue(BlockRecord.ModelSpaceName, out var m) ? m
        : Layouts.Add(new Layout(Layout.ModelName)).AssociatedBlock!;

    /// <summary>A new drawing: layer 0, the basic line types, Standard styles, Model and Layout1.</summary>
    public CadDocument() : this(true) { }

    internal CadDocument(bool defaults)
    {
        Layers = new(this); Views = new(this); BlockRecords = new(this); LineTypes = new(this);
        DimensionStyles = new(this); TextStyles = new(this);
        Layouts = new(this, CreateLayoutBlock); ImageDefinitions = new(this); PdfDefinitions = new(this);
        if (!defaults) return;
        LineTypes.Add(new LineType("ByLayer"));
        LineTypes.Add(new LineType("ByBlock"));
        var continua = new LineType("Continuous") { Description = "Solid line" };
        LineTypes.Add(continua);
        Layers.Add(new Layer("0") { LineType = continua });
        var texto = new TextStyle("Standard") { Filename = "arial.ttf" };
        TextStyles.Add(texto);
        DimensionStyles.Add(new DimensionStyle("Standard") { Style = texto });
        Layouts.Add(new Layout(Layout.ModelName) { TabOrder = 0 });
        Layouts.Add(new Layout("Layout1") { TabOrder = 1 });
    }

    /// <summary>Gives the object (and what it owns) a handle unique in this drawing.</summary>
    internal void Register(CadObject o)
    {
        o.Document = this;
        if (o.Handle == 0 || (_objects.TryGetValue(o.Handle, out var outro) && outro != o)) o.Handle = NextHandle;
        _objects[o.Handle] = o;
        NextHandle = Math.Max(NextHandle, o.Handle + 1);
        foreach (var filho in o.Children()) Register(filho);
    }

    /// <summary>A layout gets its own block: "*Model_Space", "*Paper_Space", then "*Paper_Space0", ….</summary>
    private void CreateLayoutBlock(Layout layout)
    {
        if (layout.AssociatedBlock is null)
        {
            string nome = layout.Name.Equals(Layout.ModelName, StringComparison.OrdinalIgnoreCase)
                ? BlockRecord.ModelSpaceName : BlockRecord.PaperSpaceName;
            for (int i = 0; BlockRecords.TryGetValue(nome, out _); i++) nome = BlockRecord.PaperSpaceName + i;
            layout.AssociatedBlock = new BlockRecord(nome);
            BlockRecords.Add(layout.AssociatedBlock);
        }
        layout.AssociatedBlock.Layout = layout;
    }
}

/// <summary>Entities or sub-entities owned by an object, in order.</summary>
public class CadObjectCollection<T> : IEnumerable<T> where T : CadObject
{
    private readonly List<T> _items = new();
    private readonly CadObject _owner;

    internal CadObjectCollection(CadObject owner) => _owner = owner;

    public int Count => _items.Count;

    public void Add(T item)
    {
        _items.Add(item);
        item.Owner = _owner;
        _owner.Document?.Register(item);
    }

    public bool Remove(T item) => _items.Remove(item);
    public void Clear() => _items.Clear();
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Sub-entities closed by a SEQEND in the file (vertices, attributes).</summary>
public class SeqendCollection<T> : CadObjectCollection<T> where T : CadObject
{
    internal SeqendCollection(CadObject owner) : base(owner) { }
}

/// <summary>Named objects of the OBJECTS section (layouts, image and PDF definitions).</summary>
public class ObjectDictionary<T> : IEnumerable<T> where T : NonGraphicalObject
{
    private readonly List<T> _items = new();
    private readonly CadDocument _doc;
    private readonly Action<T>? _onAdd;

    internal ObjectDictionary(CadDocument doc, Action<T>? onAdd = null) { _doc = doc; _onAdd = onAdd; }

    public T Add(T item)
    {
        if (TryGet(item.Name, out _)) throw new ArgumentException($"\"{item.Name}\" already exists.");
        _items.Add(item);
        _doc.Register(item);
        _onAdd?.Invoke(item);
        return item;
    }

    public bool TryGet(string name, out T? item)
    {
        item = _items.Find(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        return item is not null;
    }

    /// <summary>A layout leaves with its block.</summary>
    public bool Remove(string name, out T? item)
    {
        if (!TryGet(name, out item)) return false;
        _items.Remove(item!);
        if (item is Layout { AssociatedBlock: { } bloco }) _doc.BlockRecords.Remove(bloco.Name);
        return true;
    }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>An AutoCAD colour: ByLayer, ByBlock, one of the 256 indexed colours, or a true colour.</summary>
public readonly struct Color : IEquatable<Color>
{
    private readonly short _index;   // -1: true colour in _rgb
    private readonly int _rgb;

    internal Color(short index) { _index = index; _rgb = 0; }
    public Color(byte r, byte g, byte b) { _index = -1; _rgb = r << 16 | g << 8 | b; }

    public static Color ByLayer => new(256);
    public static Color ByBlock => new(0);
    public bool IsByLayer => _index == 256;
    public bool IsByBlock => _index == 0;
    internal bool IsTrueColor => _index == -1;
    internal int TrueColor => _rgb;
    /// <summary>The index; for a true colour, the nearest indexed one.</summary>
    internal short Index => IsTrueColor ? Nearest(R, G, B) : _index;
    public byte R => IsTrueColor ? (byte)(_rgb >> 16) : Palette[Math.Clamp((int)_index, 0, 256)].R;
    public byte G => IsTrueColor ? (byte)(_rgb >> 8) : Palette[Math.Clamp((int)_index, 0, 256)].G;
    public byte B => IsTrueColor ? (byte)_rgb : Palette[Math.Clamp((int)_index, 0, 256)].B;

    internal static Color FromTrueColor(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public bool Equals(Color other) => _index == other._index && _rgb == other._rgb;
    public override bool Equals(object? obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(_index, _rgb);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    /// <summary>
    /// The 256 indexed colours: 1–9 fixed, 10–249 by hue in 24 steps of 15°, each in five
    /// brightnesses at full and half saturation, 250–255 greys. 0 and 256 (ByBlock, ByLayer)
    /// show as white.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] Palette = MontarPaleta();

    private static (byte, byte, byte)[] MontarPaleta()
    {
        var p = new (byte, byte, byte)[257];
        p[0] = p[256] = (255, 255, 255);
        (byte, byte, byte)[] fixas = [(255, 0, 0), (255, 255, 0), (0, 255, 0), (0, 255, 255), (0, 0, 255), (255, 0, 255), (255, 255, 255), (128, 128, 128), (192, 192, 192)];
        fixas.CopyTo(p, 1);
        double[] brilhos = [255, 204, 153, 127, 76];
        for (int i = 10; i < 250; i++)
        {
            double h = (i - 10) / 10 * 15.0, v = brilhos[(i - 10) % 10 / 2], s = (i - 10) % 2 == 0 ? 1 : 0.5;
            double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
            var (r, g, b) = (int)(h / 60) switch { 0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x), 3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x) };
            p[i] = ((byte)(r + m), (byte)(g + m), (byte)(b + m));
        }
        byte[] cinzas = [51, 91, 132, 173, 214, 255];
        for (int i = 0; i < 6; i++) p[250 + i] = (cinzas[i], cinzas[i], cinzas[i]);
        return p;
    }

    private static short Nearest(byte r, byte g, byte b)
    {
        short melhor = 7; int menor = int.MaxValue;
        for (short i = 1; i < 256; i++)
        {
            var (pr, pg, pb) = Palette[i];
            int d = (pr - r) * (pr - r) + (pg - g) * (pg - g) + (pb - b) * (pb - b);
            if (d < menor) { menor = d; melhor = i; }
        }
        return melhor;
    }
}
