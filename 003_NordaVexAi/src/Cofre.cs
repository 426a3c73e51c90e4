using System.Security.Cryptography;
using System.Text;

namespace NordaVex.Ai;

/// <summary>
/// Onde ficam os segredos da pessoa (a chave da IA, o token do sistema de gestão): cifrados para
/// esta conta do Windows, na pasta das preferências do NordaVex. Fora do Windows não há cofre:
/// Ler não acha nada e Gravar falha.
/// </summary>
internal static class Cofre
{
    private static string Pasta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordaVex");

    private static readonly byte[] Salgado = Encoding.UTF8.GetBytes("NordaVex.cofre");

    /// <summary>O segredo guardado com este nome; nulo quando não há ou não abre.</summary>
    public static string? Ler(string nome)
    {
        try
        {
            var caminho = Path.Combine(Pasta, nome);
            if (!File.Exists(caminho)) return null;
            var texto = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(caminho), Salgado, DataProtectionScope.CurrentUser));
            return texto.Trim().Length > 0 ? texto.Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or CryptographicException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Guarda o segredo; em branco, apaga o que havia.</summary>
    public static void Gravar(string nome, string? valor)
    {
        var caminho = Path.Combine(Pasta, nome);
        if (string.IsNullOrWhiteSpace(valor))
        {
            if (File.Exists(caminho)) File.Delete(caminho);
            return;
        }
        Directory.CreateDirectory(Pasta);
        File.WriteAllBytes(caminho, ProtectedData.Protect(
            Encoding.UTF8.GetBytes(valor.Trim()), Salgado, DataProtectionScope.CurrentUser));
    }
}

/// <summary>A chave da API da Anthropic que o copiloto usa. Sem ela, nada sai daqui.</summary>
public static class ChaveDaIa
{
    public static string? Ler() => Cofre.Ler("chave-da-ia");

    public static bool Configurada => Ler() is not null;

    /// <summary>Guarda a chave; em branco, apaga.</summary>
    public static void Gravar(string? chave) => Cofre.Gravar("chave-da-ia", chave);
}

/// <summary>O token da API do sistema de gestão (comando SISTEMA).</summary>
public static class ChaveDoSite
{
    public static string? Ler() => Cofre.Ler("token-do-sistema");

    public static void Gravar(string? token) => Cofre.Gravar("token-do-sistema", token);
}
