using System.Collections.Generic;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Tirar entidades da lista de desenho e recolocá-las onde estavam.
/// </summary>
public static class ListaDeDesenho
{
    /// <summary>
    /// Remove todas as entidades referenciadas de <paramref name="lista"/> e devolve,
    /// em ordem ascendente de índice, os pares (índice original, entidade) removidos.
    /// Preserva a ordem das entidades que ficam. Identidade por referência, e linear
    /// no tamanho da lista.
    /// </summary>
    public static List<(int Index, Entity Entity)> Remover(
        List<Entity> lista, IEnumerable<Entity> sair)
    {
        // Reference comparison keeps two distinct entities that compare equal from both being
        // removed. Duplicates in sair collapse to one entry.
        var aRemover = new HashSet<Entity>(sair, ReferenceEqualityComparer.Instance);
        var removidas = new List<(int Index, Entity Entity)>(aRemover.Count);
        if (aRemover.Count == 0) return removidas;

        int escrita = 0;
        for (int leitura = 0; leitura < lista.Count; leitura++)
        {
            Entity e = lista[leitura];
            // Removing from the set makes each entity match only once, so a reference present
            // twice in the list leaves its second copy in place.
            if (aRemover.Remove(e))
                removidas.Add((leitura, e));
            else
                lista[escrita++] = e;
        }
        // Compacts in place: kept entities were shifted down to escrita, and the tail is cut off
        // in one call, giving linear time.
        lista.RemoveRange(escrita, lista.Count - escrita);

        return removidas;
    }

    /// <summary>
    /// Reinsere cada entidade na posição do índice original.
    /// <paramref name="posicoes"/> deve estar em ordem crescente de índice.
    /// </summary>
    public static void Reinserir(List<Entity> lista,
        IReadOnlyList<(int Index, Entity Entity)> posicoes)
    {
        if (posicoes.Count == 0) return;

        // Merges into a new list instead of calling Insert repeatedly, which would be quadratic.
        // Example: list [B,D], posicoes [(0,A),(2,C)] gives [A,B,C,D].
        var aux = new List<Entity>(lista.Count + posicoes.Count);
        int r = 0, i = 0;
        while (r < posicoes.Count || i < lista.Count)
        {
            // An entity goes in as soon as aux has reached its original index. Indices beyond the
            // end are appended by the last branch, in order.
            if (r < posicoes.Count && posicoes[r].Index <= aux.Count)
                aux.Add(posicoes[r++].Entity);
            else if (i < lista.Count)
                aux.Add(lista[i++]);
            else
                aux.Add(posicoes[r++].Entity);
        }

        lista.Clear();
        lista.AddRange(aux);
    }
}
