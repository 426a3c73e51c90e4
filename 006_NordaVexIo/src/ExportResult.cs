using System.Collections.Generic;
using ACadSharp;

namespace NordaVex.Io;

/// <summary>
/// Resultado de gravar o DWG: versão final, se ela foi trocada, e avisos.
/// </summary>
public class ExportResult
{
    public ACadVersion VersaoGravada { get; set; }
    public bool VersaoTrocada { get; set; }
    /// <summary>
    /// Created once with no setter, so warnings are appended to this list rather than replaced.
    /// </summary>
    public List<string> Avisos { get; } = new();

    /// <summary>Elementos que entraram / saíram / mudaram em relação ao DWG de origem (se houver um).</summary>
    public int Adicionadas { get; set; }
    /// <summary>
    /// Counts are plain settable integers; nothing here keeps them consistent with each other.
    /// </summary>
    public int Alteradas { get; set; }
    public int Removidas { get; set; }
}
