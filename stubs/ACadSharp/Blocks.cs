// Stand-in for the ACadSharp library, written from NordaVex's callers: the BLOCK entity of a
// block definition.
using CSMath;

namespace ACadSharp.Blocks;

[Flags]
public enum BlockTypeFlags : short { None = 0, XRef = 4, XRefOverlay = 8 }

public class Block : CadObject
{
    public XYZ BasePoint { get; set; }
    /// <summary>The file an external reference points to.</summary>
    public string XRefPath { get; set; } = "";
}
