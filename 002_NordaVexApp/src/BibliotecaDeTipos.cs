using System.IO;
using NordaVex.Core.Building;

namespace NordaVex.App;

/// <summary>
/// Onde os tipos que o usuário modela moram, entre um projeto e outro. O catálogo de fábrica
/// (ElementTypeCatalog) é constante; a biblioteca é o lugar para os tipos da
/// obra — o flutuador tal, o quadro desta família, o muro com emendas do colégio. Moram no
/// perfil do usuário, junto das preferências.
///
/// `Ler()` não lança: biblioteca corrompida vira lista vazia. Perder os tipos
/// locais é melhor que o botão de tipo nem aparecer na prancheta.
/// </summary>
public static class BibliotecaDeTipos
{
    private const string Arquivo = "tipos.json";

    private static string Caminho => Path.Combine(AppSettings.Pasta, Arquivo);

    public static List<ElementType> Ler()
    {
        try
        {
            return File.Exists(Caminho)
                ? ModelStore.TiposDeJson(File.ReadAllText(Caminho))
                : new List<ElementType>();
        }
        catch (Exception)
        { return new List<ElementType>(); }  // mesma coisa; a sessão segue com os de fábrica
    }

    private static List<ElementType>? LerParaRegravar()
    {
        try
        {
            return File.Exists(Caminho)
                ? ModelStore.TiposDeJson(File.ReadAllText(Caminho))
                : new List<ElementType>();
        }
        catch (Exception)
        { return null; }
    }

    /// <summary>False quando o disco não aceitou — diálogo dizendo que os tipos valem só hoje.</summary>
    public static bool Gravar(IEnumerable<ElementType> tipos)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Pasta);
            File.WriteAllText(Caminho, ModelStore.TiposParaJson(tipos));
            return true;
        }
        catch (Exception)
        { return false; }
    }

    /// <summary>
    /// Guarda um tipo, trocando o de mesmo Id. Devolve a lista inteira para o painel reusá-la;
    /// <paramref name="gravou"/> false quando o disco não aceitou — diálogo dizendo que o tipo vale só hoje.
    /// </summary>
    public static List<ElementType> Guardar(ElementType tipo, out bool gravou)
    {
        // An unreadable file is left untouched; the type then lives only in this session's list.
        var lista = LerParaRegravar();
        bool gravavel = lista != null;
        lista ??= new List<ElementType>();
        // Ids are compared ignoring case, so "Muro" replaces "MURO" and the two can never sit side
        // by side.
        int i = lista.FindIndex(t => string.Equals(t.Id, tipo.Id, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) lista[i] = tipo; else lista.Add(tipo);
        // The caller gets the updated list either way; gravou tells whether it was stored.
        gravou = gravavel && Gravar(lista);
        return lista;
    }

    /// <summary>Tira um tipo pelo Id; <paramref name="gravou"/> false quando o disco não aceitou.</summary>
    public static List<ElementType> Remover(string id, out bool gravou)
    {
        var lista = LerParaRegravar();
        bool gravavel = lista != null;
        lista ??= new List<ElementType>();
        lista.RemoveAll(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        gravou = gravavel && Gravar(lista);
        return lista;
    }

    /// <summary>
    /// O que a prancheta e o editor de tipos enxergam: o de fábrica, o da biblioteca e os que
    /// o modelo aberto já usa. O do modelo entra por último e só completa: um Id que já veio
    /// do catálogo ou da biblioteca fica com a versão de lá.
    /// </summary>
    public static List<ElementType> Todos(BuildingModel? modelo)
    {
        var porId = new Dictionary<string, ElementType>(StringComparer.OrdinalIgnoreCase);
        // The order sets the precedence: the factory catalog first, then the library, which
        // overwrites any matching Id. TryAdd then lets the open model fill only the gaps.
        foreach (var t in ElementTypeCatalog.Padrao) porId[t.Id] = t;
        foreach (var t in Ler()) porId[t.Id] = t;
        if (modelo != null)
            foreach (var t in modelo.Tipos.Values) porId.TryAdd(t.Id, t);
        return porId.Values
            .OrderBy(t => t.Especie)
            .ThenBy(t => t.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Os de fábrica não se regravam na biblioteca: o Id tem de ser inédito fora dela.</summary>
    public static bool EhDeFabrica(string id) => ElementTypeCatalog.Buscar(id) != null;

    /// <summary>Id inédito derivado do nome — "FLUTUADOR-2" quando "FLUTUADOR" já existe.</summary>
    public static string IdLivre(string nome, BuildingModel? modelo)
    {
        // Any character that is not a letter or digit becomes '-'. For example, "Quadro 3/4"
        // becomes "QUADRO-3-4".
        string basico = new(nome.ToUpperInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        basico = basico.Trim('-');
        // A name made only of symbols, or an empty one, trims to nothing and falls back to "TIPO".
        if (basico.Length == 0) basico = "TIPO";
        // The trim is repeated after the cut, because cutting at 24 characters can leave a
        // trailing '-'.
        if (basico.Length > 24) basico = basico[..24].Trim('-');
        var usados = Todos(modelo).Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!usados.Contains(basico)) return basico;
        // Suffixes from -2 to -999 are tried first. After that, six hex digits of a new Guid are
        // used, which are not checked against the Ids already in use.
        for (int n = 2; n < 1000; n++)
        {
            string teste = $"{basico}-{n}";
            if (!usados.Contains(teste)) return teste;
        }
        return basico + "-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
    }
}
