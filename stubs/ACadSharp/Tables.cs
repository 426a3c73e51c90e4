// Stand-in for the ACadSharp library, written from NordaVex's callers: the named tables
// (layers, line types, text and dimension styles, views, block records). Only called members.
using System.Collections;
using ACadSharp.Blocks;
using ACadSharp.Objects;
using CSMath;

namespace ACadSharp.Tables;

/// <summary>
/// Named tables keep their entries in a list and find them by name, ignoring case. Add refuses a
/// name that is already present and registers the new entry with the owning document, while Remove
/// only takes the entry out of the list and gives null for an unknown name. A BlockRecord creates
/// its BLOCK entity and entity collection itself, and reports that BLOCK entity ahead of its
/// entities as its children.
/// </summary>
public abstract class TableEntry : CadObject
{
    protected TableEntry(string name) => Name = name;
    public string Name { get; set; }
}

/// <summary>A table: entries in order, found by name ignoring case.</summary>
public class Table<T> : IEnumerable<T> where T : TableEntry
{
    private readonly List<T> _entries = new();
    private readonly CadDocument _doc;

    internal Table(CadDocument doc) => _doc = doc;

    public int Count => _entries.Count;

    public void Add(T entry)
    {
        if (TryGetValue(entry.Name, out _)) throw new ArgumentException($"\"{entry.Name}\" already exists.");
        _entries.Add(entry);
        _doc.Register(entry);
    }

    public T? Remove(string name)
    {
        if (!TryGetValue(name, out var entry)) return null;
        _entries.Remove(entry);
        return entry;
    }

    public bool TryGetValue(string name, out T entry)
    {
        entry = _entries.Find(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))!;
        return entry is not null;
    }

    public IEnumerator<T> GetEnumerator() => _entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[Flags]
public enum LayerFlags : short { None = 0, Frozen = 1, Locked = 4 }

public class Layer : TableEntry
{
    public Layer(string name) : base(name) { }
    public Color Color { get; set; } = new(7);
    public LayerFlags Flags { get; set; }
    public bool IsOn { get; set; } = true;
    public bool PlotFlag { get; set; } = true;
    public LineWeightType LineWeight { get; set; } = LineWeightType.Default;
    public LineType? LineType { get; set; }
}

public class LineType : TableEntry
{
    private readonly List<Segment> _segments = new();
    public LineType(string name) : base(name) { }
    public string Description { get; set; } = "";
    public IEnumerable<Segment> Segments => _segments;
    public void AddSegment(Segment segment) => _segments.Add(segment);

    /// <summary>A dash (positive), a gap (negative) or a dot (zero).</summary>
    public class Segment
    {
        public double Length { get; set; }
    }
}

public class TextStyle : TableEntry
{
    public TextStyle(string name) : base(name) { }
    public string Filename { get; set; } = "";
    public double Width { get; set; } = 1;
    public double ObliqueAngle { get; set; }
    public double Height { get; set; }
}

public class DimensionStyle : TableEntry
{
    public DimensionStyle(string name) : base(name) { }
    public double TextHeight { get; set; } = 2.5;
    public double ArrowSize { get; set; } = 2.5;
    public double ExtensionLineExtension { get; set; } = 1.25;
    public double ExtensionLineOffset { get; set; } = 0.625;
    public double DimensionLineGap { get; set; } = 0.625;
    public short DecimalPlaces { get; set; } = 2;
    public double LinearScaleFactor { get; set; } = 1;
    public double ScaleFactor { get; set; } = 1;
    public string PostFix { get; set; } = "";
    public TextStyle? Style { get; set; }
    /// <summary>Size of the oblique stroke that replaces the arrows; zero draws arrows.</summary>
    public double TickSize { get; set; }
    public BlockRecord? ArrowBlock { get; set; }
}

public class View : TableEntry
{
    public View(string name) : base(name) { }
    public XY Center { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>A block definition: its BLOCK entity and the entities inside it.</summary>
public class BlockRecord : TableEntry
{
    internal const string ModelSpaceName = "*Model_Space";
    internal const string PaperSpaceName = "*Paper_Space";

    public BlockRecord(string name) : base(name)
    {
        BlockEntity = new Block { Owner = this };
        Entities = new(this);
    }

    public Block BlockEntity { get; }
    public CadObjectCollection<Entities.Entity> Entities { get; }
    public BlockTypeFlags Flags { get; set; }
    public Layout? Layout { get; internal set; }

    internal override IEnumerable<CadObject> Children() => Entities.Prepend<CadObject>(BlockEntity);
}
