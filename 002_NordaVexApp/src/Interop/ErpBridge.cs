using System.IO;
using System.Text.Json;
using System.Windows;
using NordaVex.App.Dialogs;
using NordaVex.Core.Quantities;

namespace NordaVex.App.Interop;

/// <summary>Uma linha do quantitativo como o sistema de gestão a lê.</summary>
public sealed class ErpQuantityLine
{
    public string ComposicaoId { get; init; } = "";
    public string Grupo { get; init; } = "";
    public string Descricao { get; init; } = "";
    public string Unidade { get; init; } = "";
    public double Quantidade { get; init; }
}

/// <summary>O quantitativo de um desenho (ou de um galpão) para o sistema de gestão: de onde veio e as linhas.</summary>
public sealed class ErpQuantityPackage
{
    public string Origem { get; init; } = "nordavex";
    public string Desenho { get; init; } = "";
    public string Data { get; init; } = "";
    public string UnidadeDoDesenho { get; init; } = "";
    public List<ErpQuantityLine> Itens { get; init; } = [];
}

/// <summary>As composições que o NordaVex manda ao sistema para que ele as cadastre (ação <c>pacote</c> do site).</summary>
public sealed record PacoteDeComposicoes(IReadOnlyList<Composition> Composicoes)
{
    public string ParaJson() => JsonSerializer.Serialize(new { origem = "nordavex", composicoes = Composicoes }, ErpBridge.Json);
}

/// <summary>
/// O lado do NordaVex do sistema de gestão por arquivos: o quantitativo vira o pacote que o sistema lê,
/// e as composições vêm de uma pasta, com uma cópia na máquina para quando a pasta não estiver acessível.
/// </summary>
public static class ErpBridge
{
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private static string CaminhoDoCache => Path.Combine(AppSettings.Pasta, "composicoes.json");

    public static ErpQuantityPackage Empacotar(IReadOnlyList<QuantityItem> itens, string desenho, string unidadeDoDesenho) => new()
    {
        Desenho = Path.GetFileName(desenho),
        Data = DateTime.Now.ToString("yyyy-MM-dd"),
        UnidadeDoDesenho = unidadeDoDesenho,
        Itens = itens.Select(i => new ErpQuantityLine
        {
            ComposicaoId = i.ComposicaoId,
            Grupo = i.Grupo,
            Descricao = i.Descricao,
            Unidade = i.Sigla,
            Quantidade = Math.Round(i.Quantidade, 4),
        }).ToList(),
    };

    public static string ParaJson(ErpQuantityPackage pacote) => JsonSerializer.Serialize(pacote, Json);

    /// <summary>
    /// As composições dos .json da pasta (cada um, uma lista de composições), guardadas também na cópia local;
    /// sem pasta (ou sem composição nela), a cópia local. Com a planilha, por cima, as da planilha de preços
    /// do escritório: o preço dela vale sobre o da pasta.
    /// </summary>
    public static CompositionLibrary CarregarBiblioteca(string pasta, bool comAPlanilha = true)
    {
        var biblioteca = new CompositionLibrary();
        if (pasta.Trim().Length > 0 && Directory.Exists(pasta))
            foreach (var arquivo in Directory.GetFiles(pasta, "*.json"))
                biblioteca.Absorver(File.ReadAllText(arquivo));
        if (biblioteca.Count > 0)
            GuardarNoCache(biblioteca);
        else if (File.Exists(CaminhoDoCache)) biblioteca.Absorver(File.ReadAllText(CaminhoDoCache));
        if (comAPlanilha)
            foreach (var composicao in Escritorio.BibliotecaDaPlanilha().Todas) biblioteca.Acrescentar(composicao);
        return biblioteca;
    }

    public static void GuardarNoCache(CompositionLibrary biblioteca)
    {
        Directory.CreateDirectory(AppSettings.Pasta);
        File.WriteAllText(CaminhoDoCache, JsonSerializer.Serialize(biblioteca.Todas, Json));
    }
}

/// <summary>
/// Os envios ao site que passam por prévia: o site analisa, o usuário vê o resumo e confirma, e só então o site aplica.
/// Devolve o recado para a barra de status (null quando o usuário desistiu).
/// </summary>
public static class EnvioAoSite
{
    public static Task<string?> OrcamentoAsync(Window dono, string site, ErpQuantityPackage pacote)
        => EnviarComPreviaAsync(dono, site, "orcamento", ErpBridge.ParaJson(pacote), "Orçamento");

    public static Task<string?> ProducaoAsync(Window dono, string site, string pacoteJson)
        => EnviarComPreviaAsync(dono, site, "producao", pacoteJson, "Produção");

    private static async Task<string?> EnviarComPreviaAsync(Window dono, string site, string acao, string json, string titulo)
    {
        var previa = await SiteDaFlex.EnviarAsync(site, acao, json, aplicar: false);
        if (!previa.Ok)
        {
            Dialogos.Alertar(dono, "O sistema não aceitou o envio:\n\n" + previa.Erro, titulo);
            return previa.Erro;
        }
        string resumo;
        using (previa.Json) resumo = Resumo(previa.Json!.RootElement);
        if (!Dialogos.Confirmar(dono, "Prévia:\n\n" + resumo + "\n\nGravar no sistema?", titulo))
            return null;
        var gravacao = await SiteDaFlex.EnviarAsync(site, acao, json, aplicar: true);
        if (!gravacao.Ok) return "O sistema não gravou: " + gravacao.Erro;
        using (gravacao.Json) return titulo + " gravado no sistema de gestão. " + Resumo(gravacao.Json!.RootElement);
    }

    /// <summary>O recado que o site mandou (mensagem/resumo), ou o que ele respondeu.</summary>
    private static string Resumo(JsonElement raiz)
    {
        foreach (var chave in new[] { "mensagem", "resumo", "message" })
            if (raiz.ValueKind == JsonValueKind.Object && raiz.TryGetProperty(chave, out var valor) && valor.ValueKind == JsonValueKind.String)
                return valor.GetString() ?? "";
        return raiz.GetRawText();
    }
}
