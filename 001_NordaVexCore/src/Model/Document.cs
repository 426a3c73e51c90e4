namespace NordaVex.Core.Model;

/// <summary>
/// The document owns two drawing spaces, the Model list and one entity list per layout; only one of
/// them is active at a time, and commands reach it through Entities.
/// </summary>
public class Document
{
    public string? FilePath { get; set; }

    // Metadado do arquivo já aberto: a camada "atual" (CLAYER) gravada nele. Só informativo
    // (pintar de azul a camada que o arquivo abriu com ela ativa); a camada efetivamente ativa
    // do app é a seleção do usuário, na lista.
    public string? CamadaAtualDoArquivo { get; set; }

    /// <summary>
    /// O que é desenhado agora: as entidades do layout ativo ou, sem layout ativo, as do Model.
    /// </summary>
    public System.Collections.Generic.List<Entity> Entities => ActiveLayout?.Entities ?? ModelEntities;

    /// <summary>Verdadeiro quando há um layout (espaço papel) ativo.</summary>
    public bool NoEspacoPapel => ActiveLayout != null;

    /// <summary>Troca o espaço ativo pelo nome (ignorando maiúsculas). Null = volta pro Model.</summary>
    public bool AtivarLayout(string? nome)
    {
        // A null name always succeeds and returns to Model space, even when no layouts exist.
        if (nome == null) { ActiveLayout = null; return true; }
        var alvo = Layouts.FirstOrDefault(l =>
            string.Equals(l.Name, nome, System.StringComparison.OrdinalIgnoreCase));
        // An unknown name leaves the current space active and reports false, so a failed switch
        // never drops the user into Model space.
        if (alvo == null) return false;
        ActiveLayout = alvo;
        return true;
    }

    /// <summary>Área total de desenho (para zoom-extents): papel do layout ativo + entidades do espaço ativo.</summary>
    public Geometry.BoundingBox CalculateBounds()
    {
        // The box starts empty, so a Model space with no entities returns an empty box rather than
        // one around the origin.
        var box = Geometry.BoundingBox.Vazia;
        var l = ActiveLayout;
        if (l != null)
        {
            // The paper rectangle is included first so zoom-extents in a layout shows the whole
            // sheet even when the layout holds no entities.
            var p = l.Papel;
            box.Incluir(new Geometry.Point2(p.MinX, p.MinY));
            box.Incluir(new Geometry.Point2(p.MaxX, p.MaxY));
        }
        // Entities follows ActiveLayout, so only the space being viewed counts toward the bounds.
        foreach (var e in Entities) e.ExpandBounds(ref box);
        return box;
    }
    public System.Collections.Generic.List<Layer> Layers { get; } = new();
    public System.Collections.Generic.List<NamedView> NamedViews { get; } = new();

    /// <summary>
    /// Nomes de visões removidas do modelo. Lookup case-insensitivo.
    /// </summary>
    public System.Collections.Generic.HashSet<string> NamedViewsRemovidas { get; } =
        new(System.StringComparer.OrdinalIgnoreCase);
    public LineTypeTable LineTypes { get; } = new();
    /// <summary>Fator global dos tracejados ($LTSCALE).</summary>
    public double LineTypeScale { get; set; } = 1;
    public TextStyleTable TextStyles { get; } = new();
    public HatchPatternTable HatchPatterns { get; } = new();
    public DimensionStyleTable DimensionStyles { get; } = new();

    /// <summary>Definições de bloco do arquivo. Lookup case-insensitivo, como o AutoCAD.</summary>
    public System.Collections.Generic.Dictionary<string, Block> Blocks { get; } =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Definições de imagem raster, chaveadas pelo caminho do arquivo.</summary>
    public System.Collections.Generic.Dictionary<string, ImageDefinition> ImageDefinitions { get; } =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entidades do Model Space.
    /// </summary>
    public System.Collections.Generic.List<Entity> ModelEntities { get; } = new();

    /// <summary>
    /// Layouts (espaços papel) do arquivo, cada um com as suas entidades.
    /// </summary>
    public System.Collections.Generic.List<Layout> Layouts { get; } = new();

    /// <summary>
    /// O espaço que o usuário está olhando: null é o Model. Os comandos olham o desenho por
    /// <see cref="Entities"/> e não precisam saber qual dos dois espaços está ativo.
    /// <example>
    /// doc.ActiveLayout = layout; // trocaram de aba
    /// doc.Entities.Add(entidade); // mora no espaço da aba, não no Model
    /// </example>
    /// </summary>
    public Layout? ActiveLayout { get; set; }
}
