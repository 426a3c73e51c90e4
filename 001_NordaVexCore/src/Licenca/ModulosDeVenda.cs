/*
 * Maps sale modules to stable lowercase codes and display names, and back. Codigo and DeCodigo are
 * inverses over the explicit cases. An enum member without a case falls back to its lowercased
 * name, which DeCodigo still finds because it runs every value through Codigo.
 */
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Licenca;

public static class ModulosDeVenda
{
    public static string Codigo(ModuloDeVenda m) => m switch
    {
        ModuloDeVenda.Desenho => "desenho",
        ModuloDeVenda.Projeto => "projeto",
        ModuloDeVenda.Estrutura => "estrutura",
        ModuloDeVenda.Eletrica => "eletrica",
        ModuloDeVenda.Hidrossanitario => "hidrossanitario",
        ModuloDeVenda.Incendio => "incendio",
        ModuloDeVenda.Fotovoltaico => "fotovoltaico",
        ModuloDeVenda.Alvenaria => "alvenaria",
        ModuloDeVenda.RaltaVik => "raltavik",
        _ => m.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Trims and compares ignoring case, so " Eletrica " returns Eletrica. Blank or unknown codes
    /// give null instead of throwing.
    /// </summary>
    public static ModuloDeVenda? DeCodigo(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return null;
        foreach (ModuloDeVenda m in System.Enum.GetValues<ModuloDeVenda>())
            if (string.Equals(Codigo(m), codigo.Trim(), System.StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    public static string Nome(ModuloDeVenda m) => m switch
    {
        ModuloDeVenda.Desenho => "NordaVex Desenho",
        ModuloDeVenda.Projeto => "NordaVex Projeto",
        ModuloDeVenda.Estrutura => "Projeto — Estrutura",
        ModuloDeVenda.Eletrica => "Projeto — Elétrica",
        ModuloDeVenda.Hidrossanitario => "Projeto — Hidrossanitário e Gás",
        ModuloDeVenda.Incendio => "Projeto — Incêndio",
        ModuloDeVenda.Fotovoltaico => "Projeto — Fotovoltaico",
        ModuloDeVenda.Alvenaria => "Projeto — Alvenaria",
        ModuloDeVenda.RaltaVik => "RaltaVik Aço",
        _ => m.ToString(),
    };

    /// <summary>
    /// Built once from every enum value. It is the module set granted to Desenvolvimento and to a
    /// running old trial.
    /// </summary>
    public static IReadOnlySet<ModuloDeVenda> Todos { get; } =
        System.Enum.GetValues<ModuloDeVenda>().ToHashSet();
}
