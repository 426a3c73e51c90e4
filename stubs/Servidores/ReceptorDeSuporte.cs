// Stand-in for the support site that receives the reports of the App's Suporte/CentralDeSuporte.cs
// (EnviarAsync posts RelatorioDeSuporte.ParaJson(), with "acao": "relatorio"). It keeps each report
// it receives as a JSON file in its folder and answers {"ok": true, "protocolo": ...}, or
// {"ok": false, "erro": ...} for what is not a report.
using System.Net;
using System.Text.Json;

namespace NordaVex.Stubs.Servidores;

public sealed class ReceptorDeSuporte(int porta, string pasta) : ServidorLocal(porta)
{
    private int _recebidos;

    /// <summary>O endereço que o programa usa no lugar de suporte.php (NORDAVEX_SUPORTE).</summary>
    public string Endereco => Raiz + "suporte.php";

    protected override (int status, string json) Responder(HttpListenerRequest pedido, string corpo)
    {
        try
        {
            using var json = JsonDocument.Parse(corpo);
            if (json.RootElement.ValueKind != JsonValueKind.Object
                || !json.RootElement.TryGetProperty("acao", out var a) || a.GetString() != "relatorio")
                return (400, JsonSerializer.Serialize(new { ok = false, erro = "O pedido não é um relatório de suporte." }));
        }
        catch (JsonException)
        {
            return (400, JsonSerializer.Serialize(new { ok = false, erro = "O relatório não veio em JSON." }));
        }
        var protocolo = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _recebidos):000}";
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, $"relatorio-{protocolo}.json"), corpo);
        return (200, JsonSerializer.Serialize(new { ok = true, protocolo }));
    }
}
