using Velopack;
using Velopack.Locators;

namespace NordaVex.App.Atualizacao;

/// <summary>
/// A fonte de verdade em produção: o <see cref="UpdateManager"/> do Velopack apontado para o
/// endereço de atualizações deste programa. Toda a conversa com o Velopack entra e sai
/// aqui — o resto do NordaVex não toma conhecimento dele.
/// </summary>
internal sealed class FonteVelopack : IFonteDeAtualizacao
{
    private readonly string _endereco;
    private UpdateManager? _base;
    private UpdateManager? _gerente;
    /// <summary>
    /// Starts as an empty string, not null, so the first DoCanal(null) call still builds a manager.
    /// </summary>
    private string? _canalDoGerente = "";

    private FonteVelopack(string endereco) => _endereco = endereco;

    public static IFonteDeAtualizacao Criar() => new FonteVelopack(Atualizador.Endereco);

    /// <summary>O gerente do próprio canal, para saber o que está instalado e o que já baixou.</summary>
    private UpdateManager? Gerente()
    {
        try
        {
            return _base ??= new UpdateManager(_endereco);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Um gerente no canal pedido (null = o canal instalado).</summary>
    private UpdateManager? DoCanal(string? canal)
    {
        try
        {
            // Reused only while the same channel is asked for; switching channels builds a new
            // manager.
            if (_gerente is null || canal != _canalDoGerente)
            {
                var o = new UpdateOptions();
                if (canal is not null)
                {
                    // O canal mira a versão instalada no outro canal: troca para mais
                    // antigo (ex.: antecipado para estável) é mudança pedida, não erro.
                    o.ExplicitChannel = canal;
                    // Lets a move to a channel whose version is older than the installed one go
                    // through.
                    o.AllowVersionDowngrade = true;
                }

                _gerente = new UpdateManager(_endereco, o);
                _canalDoGerente = canal;
            }

            return _gerente;
        }
        catch
        {
            return null;
        }
    }

    public bool Instalado
    {
        get
        {
            // Any failure to build the manager reads as not installed, which turns off every
            // update path.
            return Gerente()?.IsInstalled ?? false;
        }
    }

    public string VersaoAtual =>
        Gerente()?.CurrentVersion?.ToString() ?? Licenca.Licenciamento.VersaoDoPrograma.ToString();

    public string CanalInstalado
    {
        get
        {
            try
            {
                // Unset locator, an empty channel or an exception all fall back to "estavel".
                return VelopackLocator.IsCurrentSet ? VelopackLocator.Current.Channel is { Length: > 0 } c ? c : "estavel" : "estavel";
            }
            catch { return "estavel"; }
        }
    }

    public VersaoDisponivel? JaBaixada
    {
        get
        {
            try
            {
                var pendente = Gerente()?.UpdatePendingRestart;
                return pendente is null
                    ? null
                    : new VersaoDisponivel(pendente.Version.ToString(), pendente.NotesMarkdown ?? "", pendente);
            }
            catch
            {
                return null;
            }
        }
    }

    public async Task<VersaoDisponivel?> ProcurarAsync(string canal, CancellationToken ct)
    {
        // Passing null for the installed channel keeps the default options, so the usual path
        // never enables downgrades.
        var gerente = DoCanal(canal == CanalInstalado ? null : canal)
            ?? throw new InvalidOperationException("Velopack indisponível");

        // WaitAsync only stops waiting on cancellation; the check itself is not given the token.
        var info = await gerente.CheckForUpdatesAsync().WaitAsync(ct);
        if (info is null) return null;

        var versao = info.TargetFullRelease;
        return new VersaoDisponivel(versao.Version.ToString(), versao.NotesMarkdown ?? "", info);
    }

    public Task BaixarAsync(VersaoDisponivel versao, Action<int> progresso, CancellationToken ct)
    {
        // Uses the manager of the channel last checked, so the download matches the channel it
        // came from.
        var gerente = _gerente ?? Gerente()
            ?? throw new InvalidOperationException("Velopack indisponível");

        var info = versao.Pacote as UpdateInfo
            ?? throw new InvalidOperationException("Versão sem pacote");

        return gerente.DownloadUpdatesAsync(info, progresso, ct);
    }

    public void AplicarAoSair(VersaoDisponivel versao, bool reabrir)
    {
        var gerente = _gerente ?? Gerente()
            ?? throw new InvalidOperationException("Velopack indisponível");

        // Pacote is UpdateInfo after a fresh check or VelopackAsset after a download left by an
        // earlier run; anything else passes null.
        VelopackAsset? alvo = versao.Pacote switch
        {
            UpdateInfo info => info.TargetFullRelease,
            VelopackAsset asset => asset,
            _ => null,
        };

        gerente.WaitExitThenApplyUpdates(alvo, true, reabrir);
    }
}
