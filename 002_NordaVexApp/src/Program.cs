/*
 * Process entry point. It first lets Velopack run, then chooses from the arguments between a
 * windowless update, writing the validation-manual PDF, or starting the WPF application. Switches
 * are compared case-insensitively after trimming and stripping leading dashes and slashes, so
 * "--atualizar" and "/Atualizar" both match.
 */
using System.Text.Json.Serialization;
using NordaVex.App.Atualizacao;
using NordaVex.App.Structural;

namespace NordaVex.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            Velopack.VelopackApp.Build()
                .SetArgs(args)
                .SetAutoApplyOnStartup(false)
                .OnAfterInstallFastCallback(_ => Instalacao.RemoverInstalacaoAntiga(Instalacao.PastasDoUsuario.DoWindows(), null, null))
                .OnAfterUpdateFastCallback(_ => Instalacao.RemoverInstalacaoAntiga(Instalacao.PastasDoUsuario.DoWindows(), null, null))
                .Run();
        }
        catch
        {
            // fora do Velopack ele não tem update.exe atrás e passa direto
        }

        // This check comes before the manual switch, so it wins if both are given.
        if (args.Any(a => a.Trim().TrimStart('-', '/').Equals("atualizar", StringComparison.OrdinalIgnoreCase)))
            return Atualizador.AtualizarSemJanela();

        var flg = args.FirstOrDefault(a => a.Trim().TrimStart('-', '/')
            .Equals("manual-de-validacao", StringComparison.OrdinalIgnoreCase));
        if (flg is not null)
        {
            var i = Array.IndexOf(args, flg);
            // The argument right after the switch is taken as the output path.
            var caminho = i + 1 < args.Length ? args[i + 1] : "Manual de validação do RaltaVik.pdf";
            // Exit code is 0 on success, 1 when Gravar returns nonzero, and 2 on an exception,
            // whose message goes to stderr.
            try { return ManualDeValidacaoPdf.Gravar(caminho, false) != 0 ? 1 : 0; }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }

        Instalacao.AplicarPendenteNaAbertura(args);

        var app = new NordaVex.App.App();
        app.InitializeComponent();
        return app.Run();
    }
}
