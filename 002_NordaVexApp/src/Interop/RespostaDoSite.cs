using System.Text.Json;

namespace NordaVex.App.Interop;

/// <summary>A resposta do site: o JSON aceito (de quem recebe, que o descarta) ou o erro para mostrar ao usuário.</summary>
public sealed record RespostaDoSite(JsonDocument? Json, string? Erro)
{
    public bool Ok => Erro is null;
}
