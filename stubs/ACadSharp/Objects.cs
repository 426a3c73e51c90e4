// Stand-in for the ACadSharp library, written from NordaVex's callers: layouts with their page
// setup, image and PDF definitions, and the multileader context data. Only called members.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects;

public abstract class NonGraphicalObject : CadObject
{
    public string Name { get; set; } = "";
}

[Flags]
public enum PlotFlags : short { None = 0, PlotCentered = 4, UseStandardScale = 16, PlotPlotStyles = 32, PrintLineweights = 128 }

public enum PlotPaperUnits : short { Inches = 0, Millimeters = 1 }

public enum PlotRotation : short { NoRotation = 0, Degrees90 = 1, Degrees180 = 2, Degrees270 = 3 }

public enum PlotType : short { Extents = 1, Window = 4, Layout = 5 }

public enum ScaledType : short { ScaleToFit = 0 }

/// <summary>The unprintable margins of the paper, in paper units.</summary>
public readonly record struct PaperMargin(double Left, double Bottom, double Right, double Top);

/// <summary>A tab of the drawing with its page setup; its entities live in <see cref="AssociatedBlock"/>.</summary>
public class Layout : NonGraphicalObject
{
    internal const string ModelName = "Model";

    public Layout(string name) => Name = name;

    /// <summary>Set when the layout is added to a document.</summary>
    public BlockRecord? AssociatedBlock { get; internal set; }
    public bool IsPaperSpace => AssociatedBlock is null
        || !AssociatedBlock.Name.Equals(BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase);
    public int TabOrder { get; set; }
    public XY MinLimits { get; set; }
    public XY MaxLimits { get; set; }

    public void AddViewport(Entities.Viewport viewport) => AssociatedBlock!.Entities.Add(viewport);

    public double PaperWidth { get; set; } = 210;
    public double PaperHeight { get; set; } = 297;
    public PlotRotation PaperRotation { get; set; }
    public PlotPaperUnits PaperUnits { get; set; } = PlotPaperUnits.Millimeters;
    public PaperMargin UnprintableMargin { get; set; }
    public PlotFlags Flags { get; set; } = PlotFlags.UseStandardScale | PlotFlags.PlotPlotStyles;
    public PlotType PlotType { get; set; } = PlotType.Layout;
    public ScaledType ScaledFit { get; set; }
    public double NumeratorScale { get; set; } = 1;
    public double DenominatorScale { get; set; } = 1;
    public string StyleSheet { get; set; } = "";
    public double PlotOriginX { get; set; }
    public double PlotOriginY { get; set; }
    public double WindowLowerLeftX { get; set; }
    public double WindowLowerLeftY { get; set; }
    /// <summary>Upper-right corner of the plot window (the name follows the callers).</summary>
    public double WindowUpperLeftX { get; set; }
    public double WindowUpperLeftY { get; set; }
}

public class ImageDefinition : NonGraphicalObject
{
    public string FileName { get; set; } = "";
    /// <summary>Size in pixels.</summary>
    public XY Size { get; set; }
    public bool IsLoaded { get; set; }
}

public class PdfUnderlayDefinition : NonGraphicalObject
{
    public string File { get; set; } = "";
    public string Page { get; set; } = "1";
}

/// <summary>The geometry of a multileader: roots with their lines, and the text.</summary>
public class MultiLeaderObjectContextData
{
    public List<LeaderRoot> LeaderRoots { get; } = new();
    public string TextLabel { get; set; } = "";
    public double TextHeight { get; set; }

    public class LeaderRoot
    {
        public List<LeaderLine> Lines { get; } = new();
        public XYZ ConnectionPoint { get; set; }
    }

    public class LeaderLine
    {
        public IList<XYZ> Points { get; } = new List<XYZ>();
    }
}
