using System;
using System.Security;
using System.Text;

namespace NordaVex.Core.Licenca;

/// <summary>Impressão digital da máquina, presa na licença assinada: o hash do MachineGuid do Windows.
/// Fora do Windows, ou sem acesso ao registro, a impressão é vazia.</summary>
public static class IdentidadeDaMaquina
{
    /// <summary>Impressão digital de 64 caracteres da máquina onde o app está rodando. Vazia quando não foi
    /// possível obter o MachineGuid.</summary>
    public static string DesteComputador()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "";
        }

        try
        {
            using var bases = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var cripto = bases.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a missing value, a non-string value or an empty string all give an
            // empty fingerprint.
            return cripto?.GetValue("MachineGuid") is string guid && guid.Length > 0 ? De(guid) : "";
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            // Em ambiente de teste e em sandbox restritos o registro pode estar fechado.
            return "";
        }
    }

    /// <summary>SHA-256 do identificador, em minúsculas, para não expor o identificador cru.</summary>
    public static string De(string machineGuid) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("NordaVex|" + machineGuid.Trim().ToLowerInvariant()))).ToLowerInvariant();

    /// <summary>Forma curta para exibir: os primeiros 16 caracteres, em grupos de quatro
    /// (<c>A1B2-C3D4-E5F6-7890</c>). A comparação é com a impressão completa — ver
    /// <see cref="Confere"/>.</summary>
    public static string Curta(string identidade)
    {
        var limpo = (identidade ?? "").ToUpperInvariant();
        // Anything shorter than 16 characters comes back only in uppercase, without hyphens.
        if (limpo.Length < 16)
        {
            return limpo;
        }

        return $"{limpo[..4]}-{limpo[4..8]}-{limpo[8..12]}-{limpo[12..16]}";
    }

    /// <summary>Compara a impressão da licença com a desta máquina, sem hífens e sem diferenciar
    /// maiúsculas. Uma impressão curta (16 a 63 caracteres) vale como prefixo; a completa tem de casar
    /// inteira.</summary>
    public static bool Confere(string? daLicenca, string destaMaquina)
    {
        // Hyphens are removed only from the license side, so the Curta form "A1B2-C3D4-E5F6-7890"
        // compares as a 16-character prefix.
        var final = (daLicenca ?? "").Replace("-", "").Trim();
        var este = (destaMaquina ?? "").Trim();
        // An empty fingerprint on either side never matches, including when the registry could not
        // be read.
        if (final.Length == 0 || este.Length == 0)
        {
            return false;
        }

        if (final.Length < 64)
        {
            // From 16 to 63 characters the comparison is by prefix; under 16 it always fails.
            return final.Length >= 16 && este.StartsWith(final, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(final, este, StringComparison.OrdinalIgnoreCase);
    }
}
