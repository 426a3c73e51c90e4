// Stand-in for the licence server that the App's Licenca/Licenciamento.cs (ServidorDeLicencas)
// posts to: {"acao": ativar|teste|renovar|liberar|portal, ...} as JSON, answered with
// {"ok", "licenca", "segredo", "erro", "passe", "pagina"}. This stand-in always refuses.
using System.Net;
using System.Text.Json;

namespace NordaVex.Stubs.Servidores;

public sealed class ServidorDeLicencas(int porta) : ServidorLocal(porta)
{
    /// <summary>O endereço que o programa usa no lugar de licenca.php.</summary>
    public string Endereco => Raiz + "licenca.php";

    protected override (int status, string json) Responder(HttpListenerRequest pedido, string corpo)
    {
        string acao = "?";
        try
        {
            using var json = JsonDocument.Parse(corpo);
            if (json.RootElement.TryGetProperty("acao", out var a)) acao = a.GetString() ?? "?";
        }
        catch (JsonException) { }
        return (200, JsonSerializer.Serialize(new
        {
            ok = false,
            erro = $"Servidor de licenças local: o pedido \"{acao}\" foi recusado (este servidor recusa todos)."
        }));
    }
}
