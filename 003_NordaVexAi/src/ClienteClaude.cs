using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NordaVex.Ai;

/// <summary>
/// O modelo de linguagem da Anthropic, pela Messages API: manda a instrução, a conversa e as
/// ferramentas, e devolve o texto e as chamadas de ferramenta da resposta. NORDAVEX_IA aponta
/// para outro endereço.
/// </summary>
public sealed class ClienteClaude : IModeloDeLinguagem, IDisposable
{
    public const string EnderecoPadrao = "https://api.anthropic.com/v1/messages";

    /// <summary>O endereço da Messages API, ou o da variável NORDAVEX_IA quando definida.</summary>
    public static string Endereco => Environment.GetEnvironmentVariable("NORDAVEX_IA") is { Length: > 0 } umOutro
        ? umOutro : EnderecoPadrao;

    private const int MaximoDeTokens = 8192;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly string _chave;
    private readonly string _modelo;

    public ClienteClaude(string chave, string modelo)
    {
        _chave = chave;
        _modelo = modelo;
    }

    /// <summary>Os tokens de entrada e de saída da última resposta.</summary>
    public (int entrada, int saida) UltimoConsumo { get; private set; }

    public async Task<RespostaDoModelo> ResponderAsync(string instrucao, IReadOnlyList<Fala> conversa,
        IReadOnlyList<FerramentaDaIa> ferramentas, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_chave))
            throw new InvalidOperationException("Falta a chave da API da Anthropic (Configurar a IA): nada foi enviado.");

        var corpo = new JsonObject
        {
            ["model"] = _modelo,
            ["max_tokens"] = MaximoDeTokens,
            ["system"] = instrucao,
            ["tools"] = new JsonArray(ferramentas.Select(f => (JsonNode)new JsonObject
            {
                ["name"] = f.Nome,
                ["description"] = f.Descricao,
                ["input_schema"] = JsonNode.Parse(f.Esquema)
            }).ToArray()),
            ["messages"] = new JsonArray(conversa.Select(f => (JsonNode)new JsonObject
            {
                ["role"] = f.Papel,
                ["content"] = Conteudo(f)
            }).ToArray())
        };

        using var pedido = new HttpRequestMessage(HttpMethod.Post, Endereco)
        {
            Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json")
        };
        pedido.Headers.Add("x-api-key", _chave);
        pedido.Headers.Add("anthropic-version", "2023-06-01");
        using var resposta = await _http.SendAsync(pedido, ct);
        var texto = await resposta.Content.ReadAsStringAsync(ct);
        using var json = JsonDocument.Parse(texto);
        var raiz = json.RootElement;
        if (!resposta.IsSuccessStatusCode)
        {
            var motivo = raiz.TryGetProperty("error", out var e) && e.TryGetProperty("message", out var m)
                ? m.GetString() : texto;
            throw new InvalidOperationException($"A IA não atendeu (código {(int)resposta.StatusCode}): {motivo}");
        }

        if (raiz.TryGetProperty("usage", out var uso))
            UltimoConsumo = (Inteiro(uso, "input_tokens"), Inteiro(uso, "output_tokens"));

        var conteudo = raiz.GetProperty("content").Clone();
        var falado = new StringBuilder();
        var chamadas = new List<ChamadaDeFerramenta>();
        foreach (var bloco in conteudo.EnumerateArray())
        {
            switch (bloco.GetProperty("type").GetString())
            {
                case "text":
                    falado.Append(bloco.GetProperty("text").GetString());
                    break;
                case "tool_use":
                    chamadas.Add(new ChamadaDeFerramenta(bloco.GetProperty("id").GetString() ?? "",
                        bloco.GetProperty("name").GetString() ?? "", bloco.GetProperty("input").Clone()));
                    break;
            }
        }
        var parouPor = raiz.TryGetProperty("stop_reason", out var s) ? s.GetString() ?? "" : "";
        return new RespostaDoModelo(falado.ToString(), chamadas, parouPor) { Conteudo = conteudo };
    }

    /// <summary>
    /// Os blocos de uma fala: a do modelo volta crua quando a temos; as outras levam as imagens,
    /// o texto, as chamadas e os resultados das ferramentas.
    /// </summary>
    private static JsonArray Conteudo(Fala f)
    {
        if (f.ConteudoDoModelo is { } cru)
            return JsonNode.Parse(cru.GetRawText())!.AsArray();
        var blocos = new JsonArray();
        foreach (var imagem in f.Imagens ?? [])
            blocos.Add(new JsonObject
            {
                ["type"] = "image",
                ["source"] = new JsonObject
                {
                    ["type"] = "base64", ["media_type"] = imagem.TipoDeMidia, ["data"] = imagem.Base64
                }
            });
        if (!string.IsNullOrEmpty(f.Texto))
            blocos.Add(new JsonObject { ["type"] = "text", ["text"] = f.Texto });
        foreach (var c in f.Ferramentas ?? [])
            blocos.Add(new JsonObject
            {
                ["type"] = "tool_use", ["id"] = c.Id, ["name"] = c.Nome,
                ["input"] = JsonNode.Parse(c.Argumentos.ValueKind == JsonValueKind.Undefined ? "{}" : c.Argumentos.GetRawText())
            });
        foreach (var r in f.Resultados ?? [])
            blocos.Add(new JsonObject
            {
                ["type"] = "tool_result", ["tool_use_id"] = r.Id, ["content"] = r.Conteudo, ["is_error"] = r.Erro
            });
        return blocos;
    }

    private static int Inteiro(JsonElement o, string nome) =>
        o.TryGetProperty(nome, out var v) && v.TryGetInt32(out var n) ? n : 0;

    public void Dispose() => _http.Dispose();
}
