using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaVex.Core.Output;

/// <summary>
/// A assinatura impressa no canto do laudo (#74). Fecha com qualquer forma jurídica:
/// arquiteta com nome, empresa com razão social, artigo com laboratório. Fica salva
/// no computador, nunca num projeto — o mesmo escritório assina vários.
/// Todos os campos opcionais: vazio não imprime nada.
/// </summary>
public sealed record DadosDoEscritorio
{
    public string Nome { get; init; } = "";
    public string Responsavel { get; init; } = "";
    public string Registro { get; init; } = "";
    /// <summary>CPF ou CNPJ — só dígitos ou já formatado, como o usuário digitar.</summary>
    public string Documento { get; init; } = "";
    public string Endereco { get; init; } = "";
    public string Telefone { get; init; } = "";
    public string Email { get; init; } = "";
    /// <summary>Caminho do arquivo da logo. Vazio ⇒ sem logo.</summary>
    public string Logo { get; init; } = "";
    public bool SimboloDaFlex { get; init; }

    /// <summary>Bloco responsável + registro sem lacuna nem traço sobrando.</summary>
    public string ResponsavelComRegistro => Juntar(" — ", Responsavel, Registro);

    /// <summary>Linha de contato — endereço, telefone, e-mail e documento (com rótulo,
    /// quando preenchido) no mesmo padrão.</summary>
    public string Contato => Juntar(" · ", Endereco, Telefone, Email,
        Documento.Length > 0 ? DocumentoComRotulo : "");

    /// <summary>CPF ou CNPJ com o rótulo claro.
    /// CPF tem 11 dígitos, CNPJ 14; qualquer outra contagem leva "CPF/CNPJ". Se o usuário já
    /// digitou formatado, os dígitos contam igual.</summary>
    public string DocumentoComRotulo
    {
        get
        {
            var dig = Documento.Count(char.IsDigit);
            // Only the digit count decides the label: "12.345.678/0001-90" has 14 digits and gets
            // "CNPJ"; 10 or 12 digits fall back to "CPF/CNPJ".
            string rotulo = dig == 14 ? "CNPJ" : dig == 11 ? "CPF" : "CPF/CNPJ";
            // The label is prefixed even when the document is empty; Contato only asks for it when
            // Documento is non-empty.
            return rotulo + " " + Documento.Trim();
        }
    }

    /// <summary>
    /// Whitespace-only fields count as empty, but a set SimboloDaFlex alone makes the record
    /// non-empty.
    /// </summary>
    public bool EstaVazio => Nome.Trim().Length == 0 && Responsavel.Trim().Length == 0
        && Registro.Trim().Length == 0 && Documento.Trim().Length == 0
        && Endereco.Trim().Length == 0 && Telefone.Trim().Length == 0
        && Email.Trim().Length == 0 && Logo.Trim().Length == 0 && !SimboloDaFlex;

    /// <summary>Junta partes não-vazias com o separador dado. Evita "A  · "
    /// quando o meio falta.</summary>
    private static string Juntar(string separador, params string[] partes)
        => string.Join(separador, partes.Select(p => p.Trim()).Where(p => p.Length > 0));

    /// <summary>
    /// Campos desconhecidos lidos do JSON, guardados aqui e reescritos intocados
    /// no salvamento.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? CamposDesconhecidos { get; init; }

    /// <summary>Serializa o que o usuário preencheu, junto com os
    /// <see cref="CamposDesconhecidos"/>.</summary>
    public string ParaJson()
    {
        var dto = new Dto
        {
            Nome = Nome, Responsavel = Responsavel, Registro = Registro,
            Documento = Documento, Endereco = Endereco, Telefone = Telefone,
            Email = Email, Logo = Logo, SimboloDaFlex = SimboloDaFlex,
        };
        // A copy of the unknown fields is handed to the DTO so the extension-data mechanism writes
        // them back beside the known properties.
        dto.Extras = CamposDesconhecidos?.ToDictionary(kv => kv.Key, kv => kv.Value);
        return JsonSerializer.Serialize(dto, Formato);
    }

    /// <summary>Lê o que foi salvo. Arquivo de outra versão com campo a mais ou a menos
    /// não quebra — campo que o formato ainda não conhece vai para
    /// <see cref="CamposDesconhecidos"/>. JSON truncado
    /// (gravação interrompida, disco cheio) devolve <c>null</c> em vez de estourar.</summary>
    public static DadosDoEscritorio? DeJson(string json)
    {
        Dto? dto;
        // Only JsonException is caught; malformed or truncated JSON gives null instead of
        // throwing.
        try { dto = JsonSerializer.Deserialize<Dto>(json); }
        catch (JsonException) { return null; }
        // The literal "null" deserializes to a null DTO and is reported as no data.
        if (dto is null) return null;
        // Missing string fields become empty strings, so consumers never see null for them.
        return new DadosDoEscritorio
        {
            Nome = dto.Nome ?? "",
            Responsavel = dto.Responsavel ?? "",
            Registro = dto.Registro ?? "",
            Documento = dto.Documento ?? "",
            Endereco = dto.Endereco ?? "",
            Telefone = dto.Telefone ?? "",
            Email = dto.Email ?? "",
            Logo = dto.Logo ?? "",
            SimboloDaFlex = dto.SimboloDaFlex,
            CamposDesconhecidos = dto.Extras is { Count: > 0 } ? dto.Extras : null,
        };
    }

    /// <summary>Os dados do fabricante — o padrão de fábrica, antes de o usuário
    /// preencher os dele.</summary>
    public static DadosDoEscritorio DaFlex { get; } = new()
    {
        Nome = "EXEMPLO ENGENHARIA LTDA",
        SimboloDaFlex = true,
    };

    /// <summary>
    /// Equivalent to the factory default of every field empty and the flag off, so EstaVazio is
    /// true for it.
    /// </summary>
    public static DadosDoEscritorio Vazio { get; } = new();

    private static readonly JsonSerializerOptions Formato = new() { WriteIndented = true };

    /// <summary>Contrato do JSON em disco.</summary>
    private sealed class Dto
    {
        [JsonPropertyName("nome")] public string? Nome { get; set; }
        [JsonPropertyName("responsavel")] public string? Responsavel { get; set; }
        [JsonPropertyName("registro")] public string? Registro { get; set; }
        [JsonPropertyName("documento")] public string? Documento { get; set; }
        [JsonPropertyName("endereco")] public string? Endereco { get; set; }
        [JsonPropertyName("telefone")] public string? Telefone { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("logo")] public string? Logo { get; set; }
        /// <summary>
        /// A missing flag reads as false.
        /// </summary>
        [JsonPropertyName("simbolo_da_flex")] public bool SimboloDaFlex { get; set; }

        /// <summary>Tudo o que esta versão não reconhece, em vez de ser descartado
        /// na regravação.</summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extras { get; set; }
    }
}
