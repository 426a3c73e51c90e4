using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NordaVex.Ai;
using NordaVex.App.Licenca;
using NordaVex.Core.Licenca;
using NordaVex.Core.Quantities;

namespace NordaVex.App.Interop;

// O canal entre o NordaVex e o sistema de gestão da empresa, pela api_nordavex.php do site.
//
// Para baixo vêm as COMPOSIÇÕES (sem elas o NordaVex não calcula nada); para cima vão os pacotes de composições e os envelopes já prontos
// (como os volumes medidos). O site continua dono do banco: o NordaVex pede para analisar ou para aplicar, e quem aplica é o site.
public static class SiteDaFlex
{
    // Normaliza o endereço do site: sem esquema ganha https://, e se não aponta para um .php ganha o /api_nordavex.php.
    public static string Endereco(string site)
    {
        var url = site.Trim();
        // A blank site gives "", and PedirAsync turns an empty url into the "not configured"
        // message instead of sending a request.
        if (url.Length == 0) return "";
        if (!url.Contains("://")) { url = "https://" + url; }
        return url.EndsWith(".php", StringComparison.OrdinalIgnoreCase) ? url : url.TrimEnd('/') + "/api_nordavex.php";
    }

    // O painel de propostas (propostas.php, no navegador) fica na mesma pasta da API, então o endereço sai do mesmo site, sem config nova.
    public static string EnderecoDaPropostaNova(string site)
    {
        var api = Endereco(site);
        var pasta = api.LastIndexOf('/');
        return (pasta < 0 ? api : api[..(pasta + 1)]) + "propostas.php?mode=nova";
    }

    // Pede ao sistema a lista de composições (ação `composicoes`) e a devolve num CompositionLibrary. O erro volta para mostrar ao usuário.
    public static async Task<(CompositionLibrary? Biblioteca, string? Erro)> BaixarComposicoesAsync(string site, string? token = null)
    {
        var resposta = await PedirAsync(HttpMethod.Get, Endereco(site) is { Length: > 0 } endereco ? endereco + "?acao=composicoes" : "", null, token);
        if (!resposta.Ok) return (null, resposta.Erro);
        // A successful answer always carries its JsonDocument, and this method owns it and
        // disposes it here.
        using var json = resposta.Json!;
        if (!json.RootElement.TryGetProperty("composicoes", out var comps) || comps.ValueKind != JsonValueKind.Array)
            return (null, "O sistema respondeu sem a lista de composições.");
        var biblioteca = new CompositionLibrary();
        biblioteca.Absorver(comps.GetRawText());
        // An empty array counts as a failure, so the disk cache is never overwritten with an empty
        // library.
        if (biblioteca.Count == 0) return (null, "O sistema não devolveu nenhuma composição.");
        // Guarda também no cache em disco, para quem lê as composições de lá.
        ErpBridge.GuardarNoCache(biblioteca);
        return (biblioteca, null);
    }

    // Manda um pacote de composições (ParaJson do PacoteDeComposicoes) para a ação `pacote` do site: com aplicar=false só analisa, com
    // aplicar=true aplica.
    public static Task<RespostaDoSite> EnviarPacoteAsync(string site, PacoteDeComposicoes pacote, bool aplicar, IEnumerable<string>? sobrescrever = null, string? token = null)
    {
        const string acao = "pacote";
        var modo = aplicar ? "aplicar" : "analisar";
        // The package text is parsed so it is embedded as a JSON object in the envelope, not as an
        // escaped string; invalid JSON throws here, before any network call.
        using var documento = JsonDocument.Parse(pacote.ParaJson());
        // sobrescrever: códigos das composições que o usuário aceitou sobrescrever.
        var sobrescritos = sobrescrever?.ToArray() ?? [];
        var corpo = JsonSerializer.Serialize(new { acao, modo, pacote = documento.RootElement, sobrescrever = sobrescritos });
        return PedirAsync(HttpMethod.Post, Endereco(site), corpo, token);
    }

    // Manda um pacote JSON já pronto num envelope {acao, modo, pacote} para a ação pedida.
    public static Task<RespostaDoSite> EnviarAsync(string site, string acao, string pacoteJson, bool aplicar, string? token = null)
    {
        using var pacote = JsonDocument.Parse(pacoteJson); // valida o JSON e abre caminho pelo envelope sem desmontar os campos um a um
        var corpo = JsonSerializer.Serialize(new { acao, modo = aplicar ? "aplicar" : "analisar", pacote = pacote.RootElement });
        return PedirAsync(HttpMethod.Post, Endereco(site), corpo, token);
    }

    // O único caminho de rede deste arquivo: GET ou POST, bearer, e a leitura da resposta que conhece o contrato da API —
    // {ok, ...} ou {ok:false, error} com o status da recusa. Erro volta como mensagem para mostrar ao usuário.
    public static async Task<RespostaDoSite> PedirAsync(HttpMethod metodo, string url, string? corpoJson, string? token = null)
    {
        // The licence check comes before the url and token checks, so a non-internal licence
        // always gets this message whatever else is configured.
        if (!Licenciamento.Atual.Interno) // barreira de segurança: só a licença interna chega na rede
            return new(null, "A integração com o sistema de gestão da Obralar só existe na licença interna da Obralar.");
        if (url.Length == 0)
            return new(null, "O endereço do sistema de gestão não está configurado (comando SISTEMA).");
        // Only a null token triggers the stored-key read; an empty or whitespace token passed in
        // is rejected below without falling back.
        token ??= ChaveDoSite.Ler(); // o chamador pode já ter lido o token; um token informado vale aqui na hora
        if (string.IsNullOrWhiteSpace(token)) // nada de chave cravada no app
            return new(null, "O token de acesso ao sistema não está configurado (comando SISTEMA).");
        try
        {
            // A new client per request with a 60-second limit; when the limit is hit the send
            // throws TaskCanceledException, which maps to the "did not answer in time" message.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            using var pedido = new HttpRequestMessage(metodo, url);
            pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (corpoJson is not null)
                pedido.Content = new StringContent(corpoJson, new UTF8Encoding(false), "application/json");
            using var resposta = await http.SendAsync(pedido);
            var texto = await resposta.Content.ReadAsStringAsync();
            JsonDocument json;
            // The body is parsed before the status is looked at, because the API reports refusals
            // as {ok:false, error} even on error statuses.
            try { json = JsonDocument.Parse(texto); }
            catch (JsonException) { return new(null, $"O sistema respondeu {(int)resposta.StatusCode} com algo que não é JSON: {Resumir(texto)}"); }

            // Only an explicit false "ok" counts as a refusal; a missing or non-boolean "ok" on a
            // 2xx status is passed on as success.
            if (json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            {
                var motivo = json.RootElement.TryGetProperty("error", out var erro) ? erro.GetString() ?? "" : "";
                json.Dispose();
                // 403 and 503 get fixed messages that override the server's text; any other status
                // shows the server's "error" when it is non-empty.
                var recusa = (int)resposta.StatusCode switch
                {
                    403 => "O sistema recusou o token de acesso. Confira-o no comando SISTEMA.",
                    503 => "A API do NordaVex não está ligada no servidor (falta o FLEX_API_TOKEN no flex_secrets.php).",
                    _ => motivo.Length > 0 ? motivo : $"O sistema recusou o pedido ({(int)resposta.StatusCode}).",
                };
                return new(null, recusa);
            }
            // An error status whose JSON lacks ok:false still fails, with a shortened copy of the
            // body.
            if (!resposta.IsSuccessStatusCode)
            {
                json.Dispose();
                return new(null, $"O sistema respondeu {(int)resposta.StatusCode}: {Resumir(texto)}");
            }
            // Ownership of the JsonDocument passes to the caller, which must dispose it.
            return new(json, null);
        }
        catch (TaskCanceledException) { return new(null, "O sistema não respondeu a tempo. Confira a internet e tente de novo."); }
        catch (HttpRequestException e) { return new(null, "Não foi possível falar com o sistema: " + e.Message); }
    }

    /// <summary>
    /// The excerpt keeps the first 200 characters and adds an ellipsis, so long HTML error pages do
    /// not flood the message.
    /// </summary>
    private static string Resumir(string texto)
        => texto.Length <= 200 ? texto : texto[..200] + "…";
}
