using System;
using ACadSharp;

namespace NordaVex.Io;

/// <summary>
/// Nomes amigáveis para as versões de DWG que escrevemos.
/// </summary>
public static class DwgVersions
{
    /// <summary>As versões que oferecemos, da mais nova para a mais antiga.</summary>
    public static readonly (ACadVersion Versao, string Nome)[] Todas =
    {
        (ACadVersion.AC1032, "AutoCAD 2018 e mais novo"),
        (ACadVersion.AC1027, "AutoCAD 2013"),
        (ACadVersion.AC1024, "AutoCAD 2010"),
        (ACadVersion.AC1021, "AutoCAD 2007"),
        (ACadVersion.AC1018, "AutoCAD 2004"),
        (ACadVersion.AC1015, "AutoCAD 2000"),
    };

    /// <summary>Rótulo curto da versão.</summary>
    public static string Nome(ACadVersion versao)
    {
        // Linear scan of Todas; with six entries this is cheap, and the first match wins if a
        // version were ever listed twice.
        foreach (var (e, n) in Todas)
            if (e == versao) return n;
        // Versions outside Todas still get a non-empty label (the enum name), so callers never
        // receive null here.
        return versao.ToString(); // fora dos oferecidos
    }

    /// <summary>Versão pelo nome exibido.</summary>
    public static ACadVersion? PorNome(string nome)
    {
        // Matching is ordinal and ignores case, so the label must be given exactly apart from
        // letter case; a null or unknown name falls through to null.
        foreach (var (e, n) in Todas)
            if (string.Equals(n, nome, StringComparison.OrdinalIgnoreCase)) return e;
        return null;
    }
}
