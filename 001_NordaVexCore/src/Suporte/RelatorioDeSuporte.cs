using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaVex.Core.Suporte;

/// <summary>
/// O que a pessoa preenche quando o programa trava, ou quando quer pedir ajuda: o que ela
/// escreveu, as versões e o rastro do erro.
/// </summary>
public sealed record RelatorioDeSuporte
{
    public DateTime Quando { get; init; } = DateTime.Now;

    /// <summary>Versão do programa.</summary>
    public string Versao { get; init; } = "";

    /// <summary>Que programa a pessoa estava usando.</summary>
    public string Programa { get; init; } = "";

    public string Windows { get; init; } = "";

    /// <summary>Dados da tela da pessoa.</summary>
    public string Tela { get; init; } = "";

    public string Plano { get; init; } = "";
    public string Conta { get; init; } = "";

    /// <summary>Os últimos comandos que a pessoa usou, em ordem — às vezes o erro já está aí.</summary>
    public IReadOnlyList<string> UltimosComandos { get; init; } = Array.Empty<string>();

    /// <summary>
    /// O texto do erro inteiro, incluindo de onde veio cada passo. Fica VAZIO num pedido de
    /// ajuda escrito à mão pela pessoa.
    /// </summary>
    public string Falha { get; init; } = "";

    /// <summary>O que a pessoa escreveu: o que estava fazendo quando deu erro.</summary>
    public string Descricao { get; init; } = "";

    /// <summary>Para onde respondemos.</summary>
    public string Email { get; init; } = "";

    /// <summary>
    /// A Falha of only whitespace counts as none: the report is then titled as a help request and
    /// has no error section.
    /// </summary>
    public bool TemFalha => Falha.Trim().Length > 0;

    /// <summary>O relatório em texto corrido.</summary>
    public string ParaTexto()
    {
        StringBuilder b = new();
        b.AppendLine(TemFalha ? "RELATÓRIO DE ERRO DO NORDAVEX" : "PEDIDO DE AJUDA DO NORDAVEX");
        // Local time to the minute, day first; the JSON keeps seconds.
        b.AppendLine($"Quando: {Quando:dd/MM/yyyy HH:mm}");
        b.AppendLine($"Versão: {Versao}   Programa: {Programa}");
        b.AppendLine($"Windows: {Windows}   Tela: {Tela}");
        // An empty Conta leaves out the whole parenthesis, so no "(conta )" is printed.
        b.AppendLine($"Licença: {Plano}{(Conta.Length > 0 ? " (conta " + Conta + ")" : "")}");
        if (Email.Trim().Length > 0)
        {
            b.AppendLine($"Responder para: {Email.Trim()}");
        }
        b.AppendLine();
        b.AppendLine("O que a pessoa estava fazendo:");
        b.AppendLine(Descricao.Trim().Length > 0 ? Descricao.Trim() : "(não escreveu)");
        b.AppendLine();
        // Commands keep their given order: ["abrir", "salvar"] gives "abrir → salvar".
        b.AppendLine("Últimos comandos: " + (UltimosComandos.Count > 0 ? string.Join(" → ", UltimosComandos) : "(nenhum)"));
        if (TemFalha)
        {
            b.AppendLine();
            b.AppendLine("Erro:");
            b.AppendLine(Falha.Trim());
        }
        return b.ToString();
    }

    /// <summary>O relatório em JSON, com nomes de campo fixos.</summary>
    public string ParaJson()
    {
        // Field names come from the Dto attributes, so renaming these properties does not change
        // the JSON. "acao" is always "relatorio", and DeJson never reads it.
        var dto = new Dto
        {
            Acao = "relatorio",
            Quando = Quando.ToString("yyyy-MM-dd HH:mm:ss"),
            Versao = Versao,
            Programa = Programa,
            Windows = Windows,
            Tela = Tela,
            Plano = Plano,
            Conta = Conta,
            Comandos = UltimosComandos.ToList(),
            Falha = Falha,
            Descricao = Descricao,
            Email = Email,
        };
        return JsonSerializer.Serialize(dto, Formato);
    }

    /// <summary>Lê um relatório do JSON acima; JSON inválido → null.</summary>
    public static RelatorioDeSuporte? DeJson(string json)
    {
        try
        {
            // Default options: keys must match the Dto names in exact case, and indentation does
            // not matter. The literal "null" yields a null Dto.
            var dto = JsonSerializer.Deserialize<Dto>(json);
            if (dto is null)
            {
                return null;
            }
            // Absent keys become "" or an empty list, so no field here is left null. An
            // unparseable or missing "quando" becomes DateTime.MinValue.
            return new RelatorioDeSuporte
            {
                Quando = DateTime.TryParse(dto.Quando, out DateTime q) ? q : DateTime.MinValue,
                Versao = dto.Versao ?? "",
                Programa = dto.Programa ?? "",
                Windows = dto.Windows ?? "",
                Tela = dto.Tela ?? "",
                Plano = dto.Plano ?? "",
                Conta = dto.Conta ?? "",
                UltimosComandos = dto.Comandos ?? new(),
                Falha = dto.Falha ?? "",
                Descricao = dto.Descricao ?? "",
                Email = dto.Email ?? "",
            };
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to null; other exceptions reach the caller.
            return null;
        }
    }

    private static readonly JsonSerializerOptions Formato = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Every member is nullable because any key may be absent from the JSON.
    /// </summary>
    private sealed class Dto
    {
        [JsonPropertyName("acao")] public string? Acao { get; set; }
        [JsonPropertyName("quando")] public string? Quando { get; set; }
        [JsonPropertyName("versao")] public string? Versao { get; set; }
        [JsonPropertyName("programa")] public string? Programa { get; set; }
        [JsonPropertyName("windows")] public string? Windows { get; set; }
        [JsonPropertyName("tela")] public string? Tela { get; set; }
        [JsonPropertyName("plano")] public string? Plano { get; set; }
        [JsonPropertyName("conta")] public string? Conta { get; set; }
        [JsonPropertyName("comandos")] public List<string>? Comandos { get; set; }
        [JsonPropertyName("falha")] public string? Falha { get; set; }
        [JsonPropertyName("descricao")] public string? Descricao { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}
