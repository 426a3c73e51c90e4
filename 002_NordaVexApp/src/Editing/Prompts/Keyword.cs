using System.Collections.Generic;
using System.Linq;

namespace NordaVex.App.Editing.Prompts;

/// <summary>
/// Uma palavra/opção digitável num prompt de comando (ex.: <c>UNDO</c>, <c>E(xit)</c>, <c>C(lose)</c>).<br />
/// O <see cref="Atalho"/> é o token curto aceito pelo parser principal (ex.: <c>U</c>, <c>E</c>, <c>C</c>);
/// vazio mantém o fallback automático pela inicial do <see cref="Nome"/>.
/// </summary>
public readonly record struct Keyword(string Nome, string Atalho = "")
{
    /// <summary>
    /// O que o parser principal espera encontrar como token curto (o <see cref="Atalho"/>
    /// se definido; senão a inicial de <see cref="Nome"/> como fallback legado).
    /// </summary>
    public string Gatilho => Atalho.Length > 0 ? Atalho : Nome[..1];
}

/// <summary>
/// Coleção de palavras/opções aceitas em um prompt da linha de comando.
/// </summary>
public sealed class KeywordCollection
{
    /// <summary>Sem opções (coleção vazia).</summary>
    public static readonly KeywordCollection Vazia = new();

    private readonly List<Keyword> _palavras;

    /// <summary>
    /// The array is copied, so later changes to the caller's array do not affect the collection.
    /// </summary>
    public KeywordCollection(params Keyword[] palavras) => _palavras = [.. palavras];

    public int Count => _palavras.Count;

    /// <summary>As palavras da coleção, em ordem.</summary>
    public IReadOnlyList<Keyword> Todas => _palavras;

    /// <summary>
    /// Casa o texto com o <see cref="Keyword.Gatilho"/> (o <see cref="Keyword.Atalho"/>
    /// quando existe; a inicial de <see cref="Keyword.Nome"/> como fallback para
    /// keywords antigas) ou com a palavra inteira (match exato tem prioridade; senão um prefixo único).
    /// Devolve o <see cref="Keyword.Nome"/> encontrado.
    /// </summary>
    public bool TryMatch(string texto, out string? nome)
    {
        nome = null;
        var t = TextNormalizer.Normalizar(texto);
        // Blank input never matches, so an empty Enter is never mistaken for an option.
        if (t.Length == 0) return false;

        // Triggers are checked in list order, and the first equal one wins. Two options that both
        // trigger on "L" always resolve to the earlier one.
        foreach (var k in _palavras)
            if (TextNormalizer.Normalizar(k.Gatilho) == t) { nome = k.Nome; return true; }

        // A whole name typed exactly wins over prefixes, even when it is a prefix of another name.
        foreach (var k in _palavras)
            if (TextNormalizer.Normalizar(k.Nome) == t) { nome = k.Nome; return true; }

        // Name prefixes count only when exactly one name matches. With Linha and Lado, "LA" gives
        // Lado, while "L" falls through to the triggers above.
        var noPrefixo = _palavras.Where(k => TextNormalizer.Normalizar(k.Nome).StartsWith(t, System.StringComparison.Ordinal)).ToList();
        if (noPrefixo.Count == 1) { nome = noPrefixo[0].Nome; return true; }
        return false;
    }

    /// <summary>Formata como <c>[Linha/Deslocamento/Relim]</c>, com o nome de cada opção;
    /// vazio se não houver nenhuma.</summary>
    public string Formatar() => _palavras.Count == 0
        ? ""
        : "[" + string.Join('/', _palavras.Select(k => k.Nome)) + "]";
}
