using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaVex.Core.Licenca;

/// <summary>O que está escrito na licença, em JSON com nomes curtos.
///
/// <list type="bullet">
/// <item><description><term><c>interno</c></term> — licença da equipe interna.</description></item>
/// <item><description><term><c>plano</c></term> — o nome do plano que aparece para o cliente.</description></item>
/// <item><description><term><c>modulos</c></term> — códigos dos módulos de venda incluídos.</description></item>
/// <item><description><term><c>antecipado</c></term> — códigos de módulos liberados antecipadamente.</description></item>
/// <item><description><term><c>emitida</c></term> — data em que foi emitida.</description></item>
/// <item><description><term><c>valida_ate</c></term> — vencimento.</description></item>
/// <item><description><term><c>conferir_ate</c></term> — data até a qual a licença vale sem nova conferência.</description></item>
/// <item><description><term><c>maquina</c></term> — impressão digital do computador; pode vir vazia.</description></item>
/// <item><description><term><c>versao_minima</c></term> — a partir de qual versão do programa esta licença vale.</description></item>
/// </list></summary>
public sealed class ConteudoDaLicenca
{
    [JsonPropertyName("formato")]
    public int Formato { get; set; } = 1;

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Conta no site que emitiu a licença.</summary>
    [JsonPropertyName("conta")]
    public string Conta { get; set; } = "";

    [JsonPropertyName("titular")]
    public string Titular { get; set; } = "";

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("interno")]
    public bool Interno { get; set; }

    [JsonPropertyName("plano")]
    public string Plano { get; set; } = "";

    [JsonPropertyName("modulos")]
    public List<string> Modulos { get; set; } = [];

    [JsonPropertyName("antecipado")]
    public List<string> Antecipado { get; set; } = [];

    [JsonPropertyName("teste")]
    public bool Teste { get; set; }

    [JsonPropertyName("estudante")]
    public bool Estudante { get; set; }

    [JsonPropertyName("emitida")]
    public DateTime Emitida { get; set; }

    [JsonPropertyName("valida_ate")]
    public DateTime ValidaAte { get; set; }

    [JsonPropertyName("conferir_ate")]
    public DateTime ConferirAte { get; set; }

    [JsonPropertyName("maquina")]
    public string Maquina { get; set; } = "";

    [JsonPropertyName("versao_minima")]
    public string VersaoMinima { get; set; } = "";

    /// <summary>Módulos da licença que este programa conhece; códigos desconhecidos são ignorados.</summary>
    public IReadOnlySet<ModuloDeVenda> ModulosConhecidos() =>
        Modulos.Select(ModulosDeVenda.DeCodigo).OfType<ModuloDeVenda>().ToHashSet();

    public IReadOnlySet<ModuloDeVenda> AntecipadosConhecidos() =>
        Antecipado.Select(ModulosDeVenda.DeCodigo).OfType<ModuloDeVenda>().ToHashSet();

    public string ParaJson() => JsonSerializer.Serialize(this, Opcoes);

    public static ConteudoDaLicenca? DeJson(string json)
    {
        try
        {
            // Only a JsonException becomes null. A literal "null" JSON also gives null.
            return JsonSerializer.Deserialize<ConteudoDaLicenca>(json, Opcoes);
        }
        catch (JsonException)
        {
            // Malformed JSON or an invalid date, raised as JsonException by the converter, makes
            // the content be treated as missing.
            return null;
        }
    }

    internal static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new DataSemFuso() }
    };

    /// <summary>Datas de licença sem fuso: lidas e gravadas como UTC; quando não há hora, grava só o
    /// dia.</summary>
    private sealed class DataSemFuso : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null date becomes an empty string and then fails as an invalid date.
            var texto = reader.GetString() ?? "";
            // A date without an offset is taken as UTC, and one with an offset is converted to
            // UTC. For example, "2024-01-01T03:00:00-03:00" reads as 06:00 UTC.
            if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal
                    | DateTimeStyles.AssumeUniversal, out var data))
            {
                return DateTime.SpecifyKind(data, DateTimeKind.Utc);
            }
            throw new JsonException("data inválida: " + texto);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // An Unspecified date is written as if it were already UTC, without conversion.
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
            // A date at exactly midnight UTC is written with the day only. For example, 2025-03-10
            // 00:00 UTC becomes "2025-03-10".
            writer.WriteStringValue(utc.TimeOfDay == TimeSpan.Zero
                ? utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }
    }
}
