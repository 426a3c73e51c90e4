// Stand-in for the language model behind the copilot (the Anthropic Messages API that the Ai part's
// ClienteClaude posts to). It speaks the API's shape and answers from what it is sent: when the
// user's text names a tool the request offers, it calls that tool (with the JSON object written
// after the name, if any, as its input); when it gets tool results, it answers in text with what
// the tools returned; otherwise it says which tools it was offered. Words in PalavrasVetadas make
// it refuse (stop_reason "refusal"), as the real safety filter does.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NordaVex.Stubs.Servidores;

public sealed class ModeloDeLinguagem(int porta) : ServidorLocal(porta)
{
    private int _chamadas;

    /// <summary>O endereço que o programa usa no lugar da Messages API (NORDAVEX_IA).</summary>
    public string Endereco => Raiz + "v1/messages";

    /// <summary>O filtro: um pedido com uma destas palavras é recusado.</summary>
    public List<string> PalavrasVetadas { get; } = [];

    protected override (int status, string json) Responder(HttpListenerRequest pedido, string corpo)
    {
        if (string.IsNullOrEmpty(pedido.Headers["x-api-key"]))
            return Erro(401, "authentication_error", "x-api-key header is required");
        JsonNode? raiz;
        try { raiz = JsonNode.Parse(corpo); }
        catch (JsonException) { return Erro(400, "invalid_request_error", "the body is not JSON"); }
        if (raiz?["model"] is null || raiz["max_tokens"] is null || raiz["messages"] is not JsonArray { Count: > 0 } mensagens)
            return Erro(400, "invalid_request_error", "model, max_tokens and messages are required");
        if ((string?)mensagens[^1]!["role"] != "user")
            return Erro(400, "invalid_request_error", "the last message must have the user role");

        var ultima = Blocos(mensagens[^1]!["content"]);
        var resultados = ultima.Where(b => (string?)b["type"] == "tool_result").ToList();
        var blocos = new JsonArray();
        string parouPor;
        if (resultados.Count > 0)
        {
            // Answers with what each tool returned, by the name of the call it answers.
            var chamadas = mensagens.SelectMany(m => Blocos(m!["content"])).Where(b => (string?)b["type"] == "tool_use").ToList();
            var texto = string.Join("\n", resultados.Select(r =>
            {
                var nome = (string?)chamadas.LastOrDefault(c => (string?)c["id"] == (string?)r["tool_use_id"])?["name"] ?? "?";
                return ((bool?)r["is_error"] == true ? $"A ferramenta {nome} falhou: " : $"A ferramenta {nome} devolveu: ")
                       + Texto(r["content"]);
            }));
            blocos.Add(new JsonObject { ["type"] = "text", ["text"] = texto });
            parouPor = "end_turn";
        }
        else
        {
            var texto = string.Join("\n", ultima.Where(b => (string?)b["type"] == "text").Select(b => (string?)b["text"]));
            var ferramentas = (raiz["tools"] as JsonArray ?? []).Select(t => (string?)t!["name"] ?? "").Where(n => n.Length > 0).ToList();
            var pedida = ferramentas
                .Select(n => (nome: n, onde: Onde(texto, n)))
                .Where(x => x.onde >= 0).OrderBy(x => x.onde).FirstOrDefault();
            if (PalavrasVetadas.Any(p => texto.Contains(p, StringComparison.OrdinalIgnoreCase)))
            {
                parouPor = "refusal";
            }
            else if (pedida.nome is not null)
            {
                blocos.Add(new JsonObject { ["type"] = "text", ["text"] = $"Vou usar {pedida.nome}." });
                blocos.Add(new JsonObject
                {
                    ["type"] = "tool_use",
                    ["id"] = $"toolu_local_{Interlocked.Increment(ref _chamadas)}",
                    ["name"] = pedida.nome,
                    ["input"] = Entrada(texto, pedida.onde)
                });
                parouPor = "tool_use";
            }
            else
            {
                blocos.Add(new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = ferramentas.Count == 0
                        ? $"Recebi {texto.Length} caracteres e nenhuma ferramenta."
                        : $"Recebi {texto.Length} caracteres. Diga o nome de uma destas ferramentas para eu usar: {string.Join(", ", ferramentas)}."
                });
                parouPor = "end_turn";
            }
        }

        var resposta = new JsonObject
        {
            ["id"] = $"msg_local_{Interlocked.Increment(ref _chamadas)}",
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = (string?)raiz["model"],
            ["content"] = blocos,
            ["stop_reason"] = parouPor,
            ["stop_sequence"] = null,
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = (corpo.Length + 3) / 4,
                ["output_tokens"] = (blocos.ToJsonString().Length + 3) / 4
            }
        };
        return (200, resposta.ToJsonString());
    }

    /// <summary>Where the text names the tool, as written or with spaces for the underscores; -1 if not.</summary>
    private static int Onde(string texto, string nome)
    {
        var i = texto.IndexOf(nome, StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? i : texto.IndexOf(nome.Replace('_', ' '), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The JSON object written right after the tool's name, or an empty one.</summary>
    private static JsonNode Entrada(string texto, int depois)
    {
        var inicio = texto.IndexOf('{', depois);
        var fim = texto.LastIndexOf('}');
        if (inicio >= 0 && fim > inicio)
        {
            try { if (JsonNode.Parse(texto[inicio..(fim + 1)]) is JsonObject o) return o; }
            catch (JsonException) { }
        }
        return new JsonObject();
    }

    /// <summary>A message's content as blocks: a plain string is one text block.</summary>
    private static List<JsonNode> Blocos(JsonNode? conteudo) => conteudo switch
    {
        JsonArray a => a.Where(b => b is not null).Select(b => b!).ToList(),
        JsonValue v => [new JsonObject { ["type"] = "text", ["text"] = (string?)v }],
        _ => []
    };

    /// <summary>A tool result's content: a string, or the text of its blocks.</summary>
    private static string Texto(JsonNode? conteudo) => conteudo is JsonValue v
        ? (string?)v ?? ""
        : string.Join("\n", Blocos(conteudo).Where(b => (string?)b["type"] == "text").Select(b => (string?)b["text"]));

    private static (int, string) Erro(int status, string tipo, string mensagem) =>
        (status, new JsonObject
        {
            ["type"] = "error",
            ["error"] = new JsonObject { ["type"] = tipo, ["message"] = mensagem }
        }.ToJsonString());
}
