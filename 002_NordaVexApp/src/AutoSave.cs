using System.IO;

namespace NordaVex.App;

/// <summary>
/// Onde o NordaVex guarda, enquanto o usuário desenha, a cópia que deixa para trás o trabalho
/// que a falta de energia apagaria.
/// </summary>
public static class AutoSave
{
    /// <summary>Sufixo gravado ao lado do arquivo original, para não pisar nele a cada alteração.</summary>
    private const string Sufixo = ".recuperacao-nordavex";

    /// <summary>Intervalo entre as cópias: cinco minutos.</summary>
    public static TimeSpan Intervalo { get; } = TimeSpan.FromMinutes(5);

    /// <summary>Onde a cópia mora para este arquivo.</summary>
    public static string CaminhoDaCopia(string caminhoOriginal)
    {
        // GetDirectoryName returns null for a root path, and the copy then goes to the temp
        // folder. For a bare file name it returns an empty string, which makes the copy land in
        // the current directory.
        string? pasta = Path.GetDirectoryName(caminhoOriginal) ?? Path.GetTempPath();
        string nome = Path.GetFileNameWithoutExtension(caminhoOriginal);
        string extensao = Path.GetExtension(caminhoOriginal);
        // For a file named planta.dwg this gives planta.recuperacao-nordavex.dwg, so the extension
        // stays last and the copy opens as the same file type.
        return Path.Combine(pasta, nome + Sufixo + extensao);
    }

    /// <summary>
    /// A cópia sobra depois de um travamento ou de uma queda de energia — e depois de fechar o
    /// programa sem salvar. Fica pendente quando existe e é mais nova que o original.
    /// </summary>
    public static bool TemRecuperacaoPendente(string caminhoOriginal, out string caminhoDaCopia)
    {
        caminhoDaCopia = CaminhoDaCopia(caminhoOriginal);
        if (!File.Exists(caminhoDaCopia)) return false;
        // If the original has been deleted or never saved, any copy that survives counts as
        // pending.
        if (!File.Exists(caminhoOriginal)) return true;

        // Folga de um segundo: um salvar em disco rápido pode empatar a data exata.
        return File.GetLastWriteTimeUtc(caminhoDaCopia) >
               File.GetLastWriteTimeUtc(caminhoOriginal).AddSeconds(1);
    }

    /// <summary>Para o diálogo dizer quão velha é a cópia.</summary>
    public static string DescreverCopia(string caminhoDaCopia)
    {
        var quando = File.GetLastWriteTime(caminhoDaCopia);
        var faz = DateTime.Now - quando;
        // The thresholds are checked in order: under one minute, then whole minutes, then whole
        // hours. At a day or more, only the absolute date is shown.
        string quanto = faz.TotalMinutes < 1 ? "há menos de um minuto"
                      : faz.TotalHours < 1 ? $"há {(int)faz.TotalMinutes} minuto(s)"
                      : faz.TotalDays < 1 ? $"há {(int)faz.TotalHours} hora(s)"
                      : $"em {quando:dd/MM/yyyy HH:mm}";
        return $"{quando:dd/MM/yyyy HH:mm} ({quanto})";
    }

    /// <summary>
    /// Apaga a cópia. Uma cópia presa por outro processo fica para o próximo salvar.
    /// </summary>
    public static void Descartar(string caminhoOriginal)
    {
        string copia = CaminhoDaCopia(caminhoOriginal);
        try
        {
            // Any exception other than IOException, UnauthorizedAccessException for example, still
            // reaches the caller.
            if (File.Exists(copia)) File.Delete(copia);
        }
        catch (IOException)
        {
            // Bloqueada por um antivírus ou outro app: descarta de novo no próximo salvar.
        }
    }
}
