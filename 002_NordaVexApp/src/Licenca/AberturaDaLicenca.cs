/*
 * At startup, loads the license rights and shows either a welcome window (active license, welcome
 * not yet shown) or the license message in a box (inactive license with a message). It then starts
 * a dispatcher timer that rechecks the license every hour.
 */
using System.IO;
using NordaVex.Core.Licenca;

namespace NordaVex.App.Licenca;

internal static class AberturaDaLicenca
{
    private static System.Windows.Threading.DispatcherTimer? _relogio;

    public static void Apresentar()
    {
        var direitos = Licenciamento.Carregar();
        if (direitos.Situacao == SituacaoDaLicenca.Ativa && !Licenciamento.BoasVindasJaMostradas)
            JanelaDaLicenca.MostrarBoasVindas();
        else if (direitos.Mensagem.Length > 0 && direitos.Situacao != SituacaoDaLicenca.Ativa)
            System.Windows.MessageBox.Show(direitos.Mensagem, "NordaVex — licença",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        IniciarConferencia();
    }

    private static void IniciarConferencia()
    {
        _relogio = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromHours(1) };
        _relogio.Tick += (_, _) => Conferir();
        _relogio.Start();
        // The first check runs right away rather than an hour after startup.
        Conferir();
    }

    private static async void Conferir()
    {
        try
        {
            // The remote check runs only when HoraDeConferir reports it is due, but Reavaliar runs
            // on every tick. IO and access failures are swallowed so a failed check does not end
            // the app.
            if (Licenciamento.HoraDeConferir())
                await Licenciamento.ConferirAgoraAsync();
            Licenciamento.Reavaliar(true);
        }
        catch (Exception falha) when (falha is IOException or UnauthorizedAccessException)
        {
        }
    }
}
