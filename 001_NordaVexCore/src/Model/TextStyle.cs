using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Model;

/// <summary>Estilo nomeado de texto: fonte, fator de largura, ângulo oblíquo e altura fixa. O estilo
/// padrão chama-se Standard.</summary>
public class TextStyle
{
    public const string Padrao = "Standard";

    public required string Name { get; init; }

    /// <summary>Nome da fonte como gravado no arquivo.</summary>
    public string FontName { get; set; } = "Arial";

    /// <summary>Fonte que o estilo de fato desenha, depois da tradução dos tipos SHX.</summary>
    public string RenderFontName { get; set; } = "Arial";

    public double WidthFactor { get; set; } = 1;

    public double ObliqueAngle { get; set; }

    public double FixedHeight { get; set; }
}

/// <summary>Estilos de texto do documento, por nome sem diferenciar maiúsculas, com o Standard sempre
/// presente.</summary>
public class TextStyleTable
{
    private readonly Dictionary<string, TextStyle> _estilos = new(StringComparer.OrdinalIgnoreCase);

    public TextStyleTable()
    {
        // Standard is added in the constructor, and Get relies on it existing to resolve unknown
        // names.
        Add(new TextStyle { Name = TextStyle.Padrao });
        Current = TextStyle.Padrao;
    }

    /// <summary>Estilo corrente.</summary>
    public string Current { get; set; }

    /// <summary>
    /// If Current names a style that no longer exists, this returns Standard without changing
    /// Current.
    /// </summary>
    public TextStyle Atual => Get(Current);

    /// <summary>
    /// An existing name is replaced, ignoring case, so adding "STANDARD" replaces the default
    /// style.
    /// </summary>
    public void Add(TextStyle estilo) => _estilos[estilo.Name] = estilo;

    public bool Contains(string nome) => _estilos.ContainsKey(nome);

    public IEnumerable<TextStyle> Todos => _estilos.Values;

    /// <summary>Quantos estilos a tabela tem.</summary>
    public int Count => _estilos.Count;

    /// <summary>
    /// Names are sorted for display with the current culture, which can differ from the ordinal
    /// dictionary comparison.
    /// </summary>
    public IEnumerable<string> Nomes => _estilos.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Resolve pelo nome; nome desconhecido devolve o Standard.</summary>
    public TextStyle Get(string? nome) => nome is not null && _estilos.TryGetValue(nome, out var estilo)
        ? estilo
        : _estilos[TextStyle.Padrao];

    /// <summary>Fonte do sistema que substitui um arquivo de fonte do AutoCAD (.ttf, .shx, .shp): tira a
    /// extensão e troca os tipos SHX conhecidos; os demais seguem com o próprio nome. Vazio dá Arial.</summary>
    public static string TraduzirFonte(string fonteDoArquivo)
    {
        if (string.IsNullOrWhiteSpace(fonteDoArquivo))
        {
            return "Arial";
        }

        var nome = fonteDoArquivo.Trim();
        var ponto = nome.LastIndexOf('.');
        // A point at position 0 is not treated as an extension, so ".shx" stays whole.
        if (ponto > 0)
        {
            nome = nome[..ponto]; // tira a extensão
        }

        // Names not in the table pass through unchanged. For example, "romans.shx" becomes "Arial"
        // and "Calibri.ttf" becomes "Calibri".
        return SubstituicoesShx.TryGetValue(nome, out var fonte) ? fonte : nome;
    }

    // Tipos de fonte do AutoCAD e a fonte do sistema que os substitui. Os mono-espaçados ("txt",
    // "monotxt") vão para Consolas.
    private static readonly Dictionary<string, string> SubstituicoesShx = new(StringComparer.OrdinalIgnoreCase)
    {
        ["txt"] = "Consolas",
        ["simplex"] = "Arial",
        ["complex"] = "Times New Roman",
        ["romans"] = "Arial",
        ["romand"] = "Arial",
        ["romanc"] = "Times New Roman",
        ["romant"] = "Times New Roman",
        ["italic"] = "Arial",
        ["italicc"] = "Times New Roman",
        ["isocp"] = "ISOCPEUR",
        ["isocp2"] = "ISOCPEUR",
        ["isocp3"] = "ISOCPEUR",
        ["isoct"] = "ISOCPEUR",
        ["gothice"] = "Arial",
        ["monotxt"] = "Consolas",
        ["arial"] = "Arial"
    };
}
