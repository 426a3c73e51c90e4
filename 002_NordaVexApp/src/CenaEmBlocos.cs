using System.Runtime.CompilerServices;
using NordaVex.Core.Model;
using SkiaSharp;

namespace NordaVex.App;

/// <summary>
/// Cada grupo fechado de paredes desenha numa cena à parte, e o desenho do espaço de trabalho
/// repete das cenas uma a uma — vinte mil paredes viram o desenho de cem.
///
/// Sem os blocos, o plano inteiro seria redesenhado a cada quadro, mesmo sem nada ter mudado.
/// </summary>
public sealed class CenaEmBlocos : IDisposable
{
    /// <summary>Uma cena reaproveitada a seu próprio dono, conferida a cada repetição.</summary>
    public sealed record Bloco(Entity[] Objetos, SKPicture Cena);

    /// <summary>
    /// Maximo is not referenced in this class.
    /// </summary>
    internal const int Maximo = 4096;

    /// <summary>
    /// Onde cada grupo fecha. Usa a identidade do objeto, de modo que as mesmas paredes fecham
    /// sempre os mesmos grupos. Um de cada mil e vinte e quatro.
    /// </summary>
    internal static bool FechaDepois(Entity e) => (RuntimeHelpers.GetHashCode(e) & 1023) == 0;

    /// <summary>
    /// Chave is not read here. Esquecer clears it along with the blocks.
    /// </summary>
    internal object? Chave { get; set; }

    /// <summary>Quantos objetos a última repetição regravou.</summary>
    public int RegravadosNaUltima { get; internal set; }

    public int BlocosNaUltima { get; internal set; }

    /// <summary>
    /// Keyed by reference identity, so two entities that are Equals but distinct never share a
    /// scene.
    /// </summary>
    private Dictionary<Entity, Bloco> _porPrimeira = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// A cena deste grupo, se alguém ainda se lembra dele do último quadro. O `mudaram` cobre o
    /// grupo achado pela metade: se um objeto do grupo mudou, a cena já não serve.
    /// </summary>
    internal Bloco? Achar(Entity primeira, List<Entity> lista, int inicio, int quantos, HashSet<Entity> mudaram)
    {
        // The length is compared first, so a group that grew or shrank misses here before any
        // per-item check.
        if (!_porPrimeira.TryGetValue(primeira, out var cena) || cena.Objetos.Length != quantos)
            return null;

        for (int i = 0; i < quantos; i++)
        {
            var e = lista[inicio + i];
            // A match needs the same instances in the same order with none marked changed. Any
            // reordering makes a miss.
            if (!ReferenceEquals(cena.Objetos[i], e) || mudaram.Contains(e)) return null;
        }
        return cena;
    }

    /// <summary>Os blocos que não foram reusados são descartados; os usados passam a valer.</summary>
    internal void Trocar(Dictionary<Entity, Bloco> usados)
    {
        // The blocks are disposed before the dictionary swap, and only scenes absent from usados,
        // or replaced there by another instance, are disposed, so a reused SKPicture is never
        // freed while it is still live.
        foreach (var cena in _porPrimeira.Values)
            if (!usados.TryGetValue(cena.Objetos[0], out var novo) || !ReferenceEquals(novo, cena))
                cena.Cena.Dispose();
        _porPrimeira = usados;
    }

    /// <summary>Descarta todos os blocos e esquece a chave.</summary>
    public void Esquecer()
    {
        foreach (var cena in _porPrimeira.Values) cena.Cena.Dispose();
        _porPrimeira = new(ReferenceEqualityComparer.Instance);
        Chave = null;
    }

    public void Dispose() => Esquecer();
}
