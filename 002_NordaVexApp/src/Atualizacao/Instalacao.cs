using System.Diagnostics;
using System.IO;

namespace NordaVex.App.Atualizacao;

internal static class Instalacao
{
    // Identificador do pacote na Velopack.
    public const string IdDoPacote = "BrisaDex.NordaVex";

    /// <summary>
    /// Aplica o pacote que a instância anterior baixou e deixou pronto. A
    /// troca acontece na próxima vez que o programa abre, antes mesmo da
    /// janela.
    /// </summary>
    /// <remarks>
    /// ApplyUpdatesAndRestart nunca retorna quando há algo para aplicar: ele
    /// termina o programa e sobe a versão nova. Por isso vem antes de qualquer
    /// coisa da janela, e qualquer falha aqui tem de deixar o NordaVex abrir do
    /// jeito de sempre.
    /// </remarks>
    public static void AplicarPendenteNaAbertura(string[] args)
    {
        try
        {
            var gestor = new Velopack.UpdateManager(
                Atualizador.Endereco,
                locator: null);

            // Sem pacote pendente, ou fora de uma instalação própria, não há
            // o que fazer neste ponto.
            if (!gestor.IsInstalled || gestor.UpdatePendingRestart is not { } pendente)
                return;

            // Com outro NordaVex aberto, a troca fica para a próxima abertura.
            if (OutroNordaVexAberto())
                return;

            // The original arguments are passed on so that the restarted version opens with the
            // same command line.
            gestor.ApplyUpdatesAndRestart(pendente, args);
        }
        catch (Exception)
        {
            // O app sempre abre.
        }
    }

    /// <summary>
    /// Se há outro processo aberto do mesmo executável que este.
    /// </summary>
    public static bool OutroNordaVexAberto()
    {
        try
        {
            using var atual = Process.GetCurrentProcess();
            var minhaPasta = Environment.ProcessPath;

            // Pelo nome do processo e pelo caminho do executável: um build de
            // mesmo nome em outra pasta fica de fora.
            foreach (var outro in Process.GetProcessesByName(atual.ProcessName))
            {
                // Every Process returned by GetProcessesByName owns a handle, so each one is
                // disposed, including the current one that is skipped.
                using (outro)
                {
                    // The current process is in the list too, because it has the same name.
                    if (outro.Id == atual.Id)
                        continue;
                    string? caminho = null;
                    // Reading MainModule of another process can throw, for example for an elevated
                    // process or one that has just exited. Each process is guarded on its own so
                    // one failure does not end the whole scan.
                    try { caminho = outro.MainModule?.FileName; }
                    catch { /* sem acesso ao caminho: não conta como aberto */ }
                    // Despite its name, minhaPasta holds the full path of the executable, so only
                    // a copy started from this same file counts.
                    if (caminho is not null && minhaPasta is not null
                        && string.Equals(caminho, minhaPasta, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        catch
        {
            // Na dúvida, deixa o atualizador seguir.
        }
        // This is also reached when listing the processes fails. In that case the update is
        // applied anyway.
        return false;
    }

    // -----------------------------------------------------------------
    // Migração única: sai da instalação feita à mão para a Velopack.
    // -----------------------------------------------------------------

    /// <summary>
    /// Os caminhos do usuário de onde tira a pasta e os atalhos da instalação
    /// antiga. Juntos num registro, para a verificação poder trocar o caminho
    /// inteiro.
    /// </summary>
    internal sealed record PastasDoUsuario(
        string LocalAppData,
        string AreaDeTrabalho,
        string MenuIniciar,
        string PastaDoProgramaAtual)
    {
        public static PastasDoUsuario DoWindows() => new(
            LocalAppData: Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AreaDeTrabalho: Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            MenuIniciar: Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            PastaDoProgramaAtual: AppContext.BaseDirectory);
    }

    /// <param name="PastaRemovida">A pasta NordaVex de LocalAppData saiu.</param>
    /// <param name="AtalhosRemovidos">Quais .lnk apontavam para a pasta antiga e foram apagados.</param>
    internal sealed record ResultadoDaLimpeza(
        bool PastaRemovida,
        IReadOnlyList<string> AtalhosRemovidos,
        string Motivo);

    /// <summary>
    /// Apaga a instalação do instalador antigo: a pasta NordaVex de
    /// LocalAppData e os atalhos da área de trabalho e do menu Iniciar que
    /// apontavam para ela. Nunca toca numa pasta com Update.exe (uma instalação
    /// nova), na pasta do programa que está rodando, numa pasta com o NordaVex
    /// aberto e em qualquer .lnk de fora daquela pasta.
    /// </summary>
    /// <remarks>
    /// Falha em silêncio de propósito, para o NordaVex abrir de todo jeito.
    /// </remarks>
    internal static ResultadoDaLimpeza RemoverInstalacaoAntiga(
        PastasDoUsuario pastas,
        Func<string, string?>? alvoDoAtalho = null,
        Func<string, bool>? emUso = null)
    {
        // When no delegate is given, the real shell and process list are used. Callers can pass
        // their own to check the logic without touching the machine.
        alvoDoAtalho ??= AlvoDoAtalho;
        emUso ??= AbertoDeDentro;

        var antiga = Path.Combine(pastas.LocalAppData, "NordaVex");
        if (!Directory.Exists(antiga))
            return new ResultadoDaLimpeza(
                false,
                Array.Empty<string>(),
                "não há instalação antiga");

        // Sem o NordaVex.exe dentro, não é o instalador antigo.
        if (!File.Exists(Path.Combine(antiga, "NordaVex.exe")))
            return new ResultadoDaLimpeza(
                false,
                Array.Empty<string>(),
                "a pasta não tem o NordaVex.exe");

        // Uma pasta com Update.exe é uma instalação nova (Velopack): jamais
        // esta, por mais que o nome bata.
        if (File.Exists(Path.Combine(antiga, "Update.exe")))
            return new ResultadoDaLimpeza(
                false,
                Array.Empty<string>(),
                "a pasta é de uma instalação nova");

        // This stops the cleanup from deleting the folder the running program was started from.
        if (Dentro(pastas.PastaDoProgramaAtual, antiga))
            return new ResultadoDaLimpeza(
                false,
                Array.Empty<string>(),
                "é a pasta deste programa");

        // Com ele aberto, deixa para a próxima abertura.
        if (emUso(antiga))
            return new ResultadoDaLimpeza(
                false,
                Array.Empty<string>(),
                "há um NordaVex antigo aberto");

        var removidos = new List<string>();
        foreach (var pasta in new[] { pastas.AreaDeTrabalho, pastas.MenuIniciar })
        {
            foreach (var nome in new[] { "NordaVex.lnk", "RaltaVik.lnk" })
            {
                var caminho = Path.Combine(pasta, nome);
                if (!File.Exists(caminho))
                    continue;

                // Só apaga o que aponta para a pasta antiga. Um .lnk de nome
                // igual colocado por outro programa é dele.
                var alvo = alvoDoAtalho(caminho);
                // A shortcut whose target cannot be read is kept, because it cannot be proven to
                // point into the old folder.
                if (alvo is null || !Dentro(alvo, antiga))
                    continue;

                try
                {
                    // Shortcuts are removed even if the folder later fails to delete, and they are
                    // listed in the result.
                    File.Delete(caminho);
                    removidos.Add(caminho);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Atalho em uso ou sem permissão: segue com o resto.
                }
            }
        }

        var removida = false;
        try
        {
            // A recursive delete can stop partway, leaving some files behind. In that case
            // PastaRemovida is false.
            Directory.Delete(antiga, recursive: true);
            removida = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Um arquivo em uso faz a pasta não sair inteira.
        }

        return new ResultadoDaLimpeza(
            removida,
            removidos,
            removida ? "instalação antiga removida" : "a pasta antiga não saiu inteira (arquivo em uso)");
    }

    /// <summary>
    /// O caminho comparado com uma pasta, os dois como o .NET os daria (nunca
    /// por barra final solta nem maiúscula diferente).
    /// </summary>
    private static bool Dentro(string caminho, string pasta)
    {
        // The separator appended to both sides keeps a sibling folder from matching. For example,
        // "C:\x\NordaVex2\a.exe" does not start with "C:\x\NordaVex\". A path equal to the folder
        // itself does count as inside.
        var a = Path.GetFullPath(caminho).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var b = Path.GetFullPath(pasta).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        // The comparison ignores case, as Windows paths do. GetFullPath above also resolves "."
        // and ".." before comparing.
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Para onde um .lnk aponta (TargetPath do Shell). Nulo em qualquer falha.
    /// Por late binding, sem referência a COM.
    /// </summary>
    private static string? AlvoDoAtalho(string atalho)
    {
        try
        {
            var tipo = Type.GetTypeFromProgID("WScript.Shell");
            if (tipo is null)
                return null;
            // dynamic resolves CreateShortcut and TargetPath at run time through COM. Any failure,
            // including a missing ProgID, ends in null.
            dynamic shell = Activator.CreateInstance(tipo)!;
            return (string)shell.CreateShortcut(atalho).TargetPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Se algum NordaVex antigo está aberto de dentro da pasta. Processo sem
    /// caminho para ler não conta; sem conseguir listar os processos, conta
    /// como aberto, por segurança.
    /// </summary>
    private static bool AbertoDeDentro(string pasta)
    {
        try
        {
            // Only processes named "NordaVex" are checked. A process under another name running
            // from the folder is not seen.
            foreach (var processo in Process.GetProcessesByName("NordaVex"))
            {
                using (processo)
                {
                    try
                    {
                        var caminho = processo.MainModule?.FileName;
                        if (caminho is not null && Dentro(caminho, pasta))
                            return true;
                    }
                    catch
                    {
                        // Sem como ler o caminho (processo de sistema ou que
                        // acabou de sair): não conta como aberto do antigo.
                    }
                }
            }
        }
        catch
        {
            // Não conseguiu nem listar os processos: na dúvida, não apaga.
            return true;
        }
        // Returns false only after every listed process was checked and none ran from inside the
        // folder.
        return false;
    }
}
