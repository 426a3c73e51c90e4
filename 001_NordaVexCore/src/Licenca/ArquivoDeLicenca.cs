using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaVex.Core.Licenca;

/// <summary>O que o arquivo <c>.fxlic</c> guarda: o conteúdo da licença em JSON (base64), a assinatura dele
/// e o identificador da chave que a confere. Conferir é verificar a assinatura sobre os bytes de
/// <see cref="Payload"/>.</summary>
public sealed class ArquivoDeLicenca
{
    [JsonPropertyName("kid")]
    public string Kid { get; set; } = "";

    /// <summary>O JSON do conteúdo, base64.</summary>
    [JsonPropertyName("payload")]
    public string Payload { get; set; } = "";

    /// <summary>Assinatura ECDSA P-256 do payload, base64.</summary>
    [JsonPropertyName("sig")]
    public string Sig { get; set; } = "";

    /// <summary>Campo do formato antigo; só é gravado quando presente.</summary>
    [JsonPropertyName("segredo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Segredo { get; set; }

    public string ParaJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    public static ArquivoDeLicenca? DeJson(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        try
        {
            var arquivo = JsonSerializer.Deserialize<ArquivoDeLicenca>(texto);
            // All three fields must be non-empty; if any is missing, the file is rejected as if it
            // did not exist.
            return arquivo is { Kid.Length: > 0, Payload.Length: > 0, Sig.Length: > 0 } ? arquivo : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Escolhe a chave pelo identificador, confere a assinatura e devolve o conteúdo — ou
    /// <c>null</c>. Um arquivo que não passa aqui equivale a não existir.</summary>
    public ConteudoDaLicenca? Conferir(IReadOnlyDictionary<string, byte[]> chaves)
    {
        // An unknown kid is rejected before any decoding.
        if (!chaves.TryGetValue(Kid, out var chave))
        {
            return null;
        }

        byte[] payload, sig;
        try
        {
            payload = Convert.FromBase64String(Payload);
            sig = Convert.FromBase64String(Sig);
        }
        catch (FormatException)
        {
            return null;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            // The key is expected as SubjectPublicKeyInfo DER; any other format raises
            // CryptographicException, which becomes null.
            ecdsa.ImportSubjectPublicKeyInfo(chave, out _);
            // The signature covers exactly the decoded payload bytes. The JSON is only read after
            // this check passes.
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                return null;
            }
        }
        catch (CryptographicException)
        {
            return null;
        }

        // The signature can pass and the content still be null if the payload is not valid JSON
        // for ConteudoDaLicenca.
        return ConteudoDaLicenca.DeJson(Encoding.UTF8.GetString(payload));
    }

    /// <summary>Assina o conteúdo com a chave privada do emissor.</summary>
    public static ArquivoDeLicenca Assinar(ConteudoDaLicenca conteudo, string kid, ECDsa privada)
    {
        // The payload is signed exactly as ParaJson serializes it, and stored in base64 so those
        // bytes travel unchanged.
        var payload = Encoding.UTF8.GetBytes(conteudo.ParaJson());
        var sig = privada.SignData(
            payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new ArquivoDeLicenca
        {
            Kid = kid,
            Payload = Convert.ToBase64String(payload),
            Sig = Convert.ToBase64String(sig)
        };
    }
}
