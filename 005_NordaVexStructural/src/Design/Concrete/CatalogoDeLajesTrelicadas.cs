/*
 * Maps model slab type ids to a fixed catalogue of lattice slab types: ids starting with "LAJ-PRE"
 * have their label turned into a "TR-" catalogue Id, with the first catalogue entry as the
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Structural.Design.Concrete;

public static class CatalogoDeLajesTrelicadas
{
    /// <summary>
    /// Exact, case-sensitive Id match; returns null when no entry matches.
    /// </summary>
    public static TipoDeLajeTrelicada Buscar(string id)
        => Todas.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Lajota treliçada do tipo de laje do modelo ("LAJ-PRE-H12" ganha a
    /// lajota "TR-H12"; sem correspondência, a primeira do catálogo). Nulo se
    /// o tipo não é treliçada.
    /// </summary>
    public static TipoDeLajeTrelicada DoTipoDoModelo(string idDoTipo)
    {
        if (!idDoTipo.StartsWith("LAJ-PRE", StringComparison.OrdinalIgnoreCase)) return null;
        // Skips the 8 characters of "LAJ-PRE-", so "laj-pre-h16" gives "h16"; an id of 8
        // characters or fewer leaves an empty label.
        var rotulo = idDoTipo.Length > 8 ? idDoTipo.Substring(8) : "";
        // "h16" becomes "TR-H16" and is found; an unknown or empty label falls back to Todas[0],
        // TR-H12.
        return Buscar("TR-" + rotulo.ToUpperInvariant()) ?? Todas[0];
    }

    /// <summary>
    /// Order matters: the first entry is the fallback in DoTipoDoModelo.
    /// </summary>
    public static IReadOnlyList<TipoDeLajeTrelicada> Todas { get; } =
    [
        new TipoDeLajeTrelicada("TR-H12", "Treliçada H12 (8+4), TR 08644",
                0.08, 0.04, 0.42, 0.12, 1.85, new TipoDeTrelica("TR 08644", 8, 6, 4.2, 4.2)),
        new TipoDeLajeTrelicada("TR-H16", "Treliçada H16 (12+4), TR 12645",
                0.12, 0.04, 0.42, 0.12, 2.30, new TipoDeTrelica("TR 12645", 12, 6, 4.2, 5.0)),
        new TipoDeLajeTrelicada("TR-H20", "Treliçada H20 (16+4), TR 16745",
                0.16, 0.04, 0.42, 0.12, 2.75, new TipoDeTrelica("TR 16745", 16, 7, 4.2, 5.0)),
        new TipoDeLajeTrelicada("TR-H25", "Treliçada H25 (20+5), TR 20745",
                0.20, 0.05, 0.42, 0.12, 3.40, new TipoDeTrelica("TR 20745", 20, 7, 4.2, 5.0)),
        new TipoDeLajeTrelicada("TR-H30", "Treliçada H30 (25+5), TR 25856",
                0.25, 0.05, 0.42, 0.12, 3.90, new TipoDeTrelica("TR 25856", 25, 8, 5.0, 6.0)),
    ];
}
