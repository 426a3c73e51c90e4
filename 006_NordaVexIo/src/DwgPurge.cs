using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace NordaVex.Io;

// Purge do DWG: tira do desenho os blocos e as camadas que não estão
// sendo usados por nenhuma entidade.
//
// O funcionamento é em duas partes:
//
//   1. Levantar o que de fato é usado: as camadas vistas por qualquer
//      entidade (a própria entidade e os atributos dentro de um INSERT)
//      e o nome dos blocos apontados por um INSERT ou por uma cota.
//   2. Marcar para remoção os blocos que ninguém aponta, desde que não
//      sejam de layout, especiais (nome começando com "*") nem
//      referências externas, e as camadas que ninguém usa.
public static class DwgPurge
{
    // Camadas que nunca se jogam fora: "0" (padrão do .dwg) e
    // "Defpoints" (usada pelas cotas).
    private static readonly HashSet<string> CamadasIntocaveis = new(StringComparer.OrdinalIgnoreCase) { "0", "Defpoints" };

    /// <summary>
    /// Builds the report only and leaves the document untouched, so the lists can be shown before
    /// Aplicar runs.
    /// </summary>
    public static PurgeReport Analisar(CadDocument origem)
    {
        var relatorio = new PurgeReport();
        // Layers used only inside a block that nothing inserts still count as used here, so they
        // stay until that block is gone and the analysis is run again.
        var (usados, camposAdicionais) = Levantar(origem);

        foreach (var bloco in origem.BlockRecords)
        {
            if (PodeRemover(bloco, camposAdicionais))
            {
                relatorio.Blocos.Add(bloco.Name);
            }
        }

        foreach (var camada in origem.Layers)
        {
            // Name checks ignore case on both sets, so "defpoints" is kept like "Defpoints".
            if (!CamadasIntocaveis.Contains(camada.Name)
                && !usados.Contains(camada.Name))
            {
                relatorio.Camadas.Add(camada.Name);
            }
        }

        // Sorting uses the current culture, so the order is for display and may differ between
        // machines.
        relatorio.Blocos.Sort(StringComparer.CurrentCultureIgnoreCase);
        relatorio.Camadas.Sort(StringComparer.CurrentCultureIgnoreCase);
        return relatorio;
    }

    /// <summary>
    /// Returns how many blocks and layers were actually removed. This can be lower than
    /// relatorio.Total when a name is already gone or removal throws.
    /// </summary>
    public static int Aplicar(CadDocument origem, PurgeReport relatorio)
    {
        int removidos = 0;
        foreach (var nome in relatorio.Blocos)
        {
            // A failure on one name must not stop the rest of the list.
            try
            {
                if (origem.BlockRecords.Remove(nome) is not null) removidos++;
            }
            catch (Exception)
            {
                // O que não puder ser removido fica no desenho.
            }
        }

        foreach (var nome in relatorio.Camadas)
        {
            try
            {
                if (origem.Layers.Remove(nome) is not null) removidos++;
            }
            catch (Exception)
            {
                // Idem.
            }
        }

        return removidos;
    }

    // Devolve as camadas usadas pelas entidades (e pelos atributos dos
    // INSERTs) e os nomes dos blocos apontados por INSERTs e cotas.
    private static (HashSet<string> usados, HashSet<string> registradoDentro)
        Levantar(CadDocument origem)
    {
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var registradoDentro = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Walks the entities of every block record, model and paper space included, so a reference
        // from anywhere keeps its target.
        foreach (var bloco in origem.BlockRecords)
        {
            foreach (var entidade in bloco.Entities)
            {
                // Entities with no layer contribute nothing.
                if (entidade.Layer?.Name is { } camada)
                {
                    usados.Add(camada);
                }

                switch (entidade)
                {
                    case Insert { Block: { } insertBloco }:
                        registradoDentro.Add(insertBloco.Name);
                        break;
                    case Dimension { Block: { } dimBloco }:
                        registradoDentro.Add(dimBloco.Name);
                        break;
                }

                // INSERT attributes carry their own layer, which can differ from the INSERT's own
                // layer.
                foreach (var atributo in Campos(entidade))
                {
                    if (atributo.Layer?.Name is { } camadaAtributo) usados.Add(camadaAtributo);
                }
            }
        }

        return (usados, registradoDentro);
    }

    private static IEnumerable<AttributeEntity> Campos(Entity entidade) => entidade is Insert i
        ? i.Attributes
        : Enumerable.Empty<AttributeEntity>();

    private static bool PodeRemover(BlockRecord bloco, HashSet<string> usados)
    {
        // This set holds block names, not layers; a block referenced by any INSERT or dimension is
        // never removed.
        if (usados.Contains(bloco.Name)) return false;
        // Blocks that back a layout are kept even when nothing inserts them.
        if (bloco.Layout is not null) return false;

        var nome = bloco.Name;
        // Any name starting with "*" is kept, which covers model space, paper space and anonymous
        // blocks.
        if (nome.StartsWith("*", StringComparison.Ordinal)
         || nome.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase)
         || nome.Equals("*Paper_Space", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // External references are kept whether attached or overlaid.
        if (bloco.Flags.HasFlag(BlockTypeFlags.XRef)
         || bloco.Flags.HasFlag(BlockTypeFlags.XRefOverlay))
        {
            return false;
        }

        return true;
    }
}

public sealed class PurgeReport
{
    public List<string> Blocos { get; } = [];
    public List<string> Camadas { get; } = [];

    public int Total => Blocos.Count + Camadas.Count;
    public bool Vazio => Total == 0;
}
