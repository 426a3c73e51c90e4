using System.Globalization;
using System.Text;

namespace NordaVex.Core.Model;

/// <summary>
/// O padrão de camadas do NordaVex (FLEX-…): a cor e a espessura de cada camada que os geradores de
/// desenho usam, e as pistas pelas quais uma camada de outro padrão é reconhecida.
/// </summary>
public static class LayerStandard
{
    /// <summary>As camadas padrão, na ordem em que um projeto novo as recebe.</summary>
    public static IReadOnlyList<StandardLayer> Padrao { get; } =
    [
        new("FLEX-PAREDE", new ColorRgb(255, 255, 255), 0.50, ["parede", "wall", "alvenaria", "muro"]),
        new("FLEX-ESTRUTURA", new ColorRgb(255, 0, 0), 0.50, ["estrutura", "pilar", "viga", "laje", "column", "beam", "struct"]),
        new("FLEX-ESQUADRIA", new ColorRgb(0, 255, 255), 0.25, ["esquadria", "porta", "janela", "door", "window"]),
        new("FLEX-PISO", new ColorRgb(128, 128, 128), 0.18, ["piso", "floor", "revestimento"]),
        new("FLEX-FORRO", new ColorRgb(160, 160, 160), 0.18, ["forro", "ceiling"]),
        new("FLEX-COBERTURA", new ColorRgb(255, 127, 0), 0.35, ["cobertura", "telhado", "telha", "roof"]),
        new("FLEX-ESCADA", new ColorRgb(255, 255, 0), 0.25, ["escada", "rampa", "stair"]),
        new("FLEX-MOBILIARIO", new ColorRgb(0, 191, 0), 0.18, ["mobiliario", "movel", "moveis", "furniture", "loucas"]),
        new("FLEX-TERRENO", new ColorRgb(0, 127, 0), 0.18, ["terreno", "lote", "topografia", "curva de nivel", "site"]),
        new("FLEX-EIXO", new ColorRgb(255, 0, 255), 0.13, ["eixo", "axis", "grid"]),
        new("FLEX-COTA", new ColorRgb(0, 255, 0), 0.18, ["cota", "dim"]),
        new("FLEX-TEXTO", new ColorRgb(255, 255, 255), 0.18, ["texto", "text", "nota", "anotacao"]),
        new("FLEX-HACHURA", new ColorRgb(128, 128, 128), 0.09, ["hachura", "hatch"]),
        new("FLEX-ELETRICA", new ColorRgb(255, 0, 0), 0.25, ["eletrica", "eletrico", "tomada", "iluminacao", "electric"]),
        new("FLEX-HIDRAULICA", new ColorRgb(0, 0, 255), 0.25, ["hidraulica", "hidro", "agua", "esgoto", "pluvial", "plumb"]),
        new("FLEX-GAS", new ColorRgb(255, 191, 0), 0.25, ["gas"]),
        new("FLEX-REDE", new ColorRgb(0, 127, 255), 0.25, ["rede", "logica", "dados", "network"]),
        new("FLEX-AUTOMACAO", new ColorRgb(191, 0, 255), 0.25, ["automacao", "automation", "cftv", "alarme"]),
        new("FLEX-CLIMATIZACAO", new ColorRgb(0, 191, 191), 0.25, ["climatizacao", "ar condicionado", "hvac"]),
        new("FLEX-PRANCHA", new ColorRgb(255, 255, 255), 0.35, ["prancha", "carimbo", "selo", "moldura", "sheet"]),
    ];

    /// <summary>A camada padrão pelo nome (sem diferenciar maiúsculas), ou null.</summary>
    public static StandardLayer? Buscar(string nome) =>
        Padrao.FirstOrDefault(p => p.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>A camada do documento com este nome; se não há, é criada — com a cor e a espessura do
    /// padrão quando o nome é de uma camada padrão.</summary>
    public static Layer GarantirCamadaPorNome(Document documento, string nome)
    {
        var existente = documento.Layers.FirstOrDefault(l => l.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
        if (existente != null) return existente;
        var padrao = Buscar(nome);
        var nova = padrao is null
            ? new Layer { Name = nome }
            : new Layer { Name = padrao.Nome, Color = padrao.Cor, LineWeightMm = padrao.EspessuraMm };
        documento.Layers.Add(nova);
        return nova;
    }

    /// <summary>A camada padrão no documento, criada se faltar.</summary>
    public static Layer GarantirCamada(Document documento, StandardLayer camada)
        => GarantirCamadaPorNome(documento, camada.Nome);

    /// <summary>Uma camada fora do padrão, a camada padrão para onde iria e quantos objetos tem.</summary>
    public sealed record Sugestao(Layer Origem, StandardLayer Destino, int Objetos);

    /// <summary>
    /// Para cada camada com objetos que não é do padrão, a camada padrão que ela lembra: primeiro pelo
    /// de-para do usuário (nome de origem → nome padrão), depois pelas pistas no nome.
    /// Camadas que não lembram nada ficam de fora.
    /// </summary>
    public static IReadOnlyList<Sugestao> Sugerir(Document documento, IReadOnlyDictionary<string, string>? dePara = null)
    {
        var todas = documento.ModelEntities.Concat(documento.Layouts.SelectMany(l => l.Entities)).ToList();
        var sugestoes = new List<Sugestao>();
        foreach (var camada in documento.Layers)
        {
            if (Buscar(camada.Name) != null) continue;
            StandardLayer? destino = null;
            if (dePara != null)
                foreach (var (de, para) in dePara)
                    if (de.Equals(camada.Name, StringComparison.OrdinalIgnoreCase)) destino = Buscar(para);
            var nome = SemAcento(camada.Name).ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
            destino ??= Padrao.FirstOrDefault(p => p.Pistas.Any(nome.Contains));
            if (destino is null) continue;
            int objetos = todas.Count(e => ReferenceEquals(e.Layer, camada));
            if (objetos > 0) sugestoes.Add(new Sugestao(camada, destino, objetos));
        }
        return sugestoes;
    }

    private static string SemAcento(string s) =>
        new(s.Normalize(NormalizationForm.FormD).Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());
}
