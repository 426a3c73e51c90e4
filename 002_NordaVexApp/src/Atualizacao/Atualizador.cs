using System.Text.Json;
using System.Windows;
using NordaVex.App.Licenca;

namespace NordaVex.App.Atualizacao;

/// <summary>
/// Ele é a cara do atualizador para a janela de Preferências: o endereço onde procura, o
/// que acabou de achar, o que está no disco esperando e a escolha de canal.
///
/// Três coisas pensadas de caso com o dono:
/// <list type="bullet">
///   <item>procurar não reinicia nada;</item>
///   <item>o que é novo <i>espera</i> — ele não reinicia a janela nem interrompe o
///   trabalho: aplica quando você fechar o programa;</item>
///   <item>a procura sozinha pode ser desligada: aí o NordaVex só procura quando o dono
///   pedir.</item>
/// </list>
/// O canal, a procura sozinha e a versão já vista vivem em <c>atualizacoes.json</c>, na
/// pasta das preferências — assim um dono que entrou pelo canal antecipado continua nele
/// mesmo depois de baixar uma versão estável.
/// </summary>
internal static class Atualizador
{
    /// <summary>O endereço de quem serve as atualizações.</summary>
    public const string EnderecoPadrao = "https://atualizacoes.example/nordavex";

    /// <summary>
    /// O endereço de onde baixar — variável, para testar contra uma pasta local. Fora de
    /// teste continua sendo <see cref="EnderecoPadrao"/>.
    /// </summary>
    public static string Endereco =>
        System.Environment.GetEnvironmentVariable("NORDAVEX_ATUALIZACOES") is { Length: > 0 } v
            ? v
            : EnderecoPadrao;

    /// <summary>O primeiro aviso aparece logo de cara; depois, conforme o cronograma.</summary>
    public static readonly TimeSpan PrimeiraProcura = TimeSpan.FromSeconds(20);
    /// <summary>
    /// After the first tick at PrimeiraProcura, the timer switches itself to this interval, so
    /// later checks come every six hours from that first tick.
    /// </summary>
    public static readonly TimeSpan IntervaloDeProcura = TimeSpan.FromHours(6);

    /// <summary>Os canais que o dono pode escolher.</summary>
    public static readonly string[] Canais = ["estavel", "antecipado"];

    /// <summary>
    /// Unknown channel names, including any the server adds later, are shown as their raw string
    /// instead of failing.
    /// </summary>
    public static string NomeDoCanal(string canal) => canal switch
    {
        "estavel" => "Estável",
        "antecipado" => "Acesso antecipado",
        "dev" => "Desenvolvimento",
        _ => canal,
    };

    /// <summary>
    /// Created lazily on first use of Fonte, so a test can set its own source before the Velopack
    /// one is ever built.
    /// </summary>
    private static IFonteDeAtualizacao? _fonte;

    /// <summary>
    /// A fonte por trás — o Velopack em produção; em teste, uma fonte falsa apontada para uma
    /// pasta. Trocar a fonte recomeça a situação.
    /// </summary>
    internal static IFonteDeAtualizacao Fonte
    {
        get => _fonte ??= FonteVelopack.Criar();
        set
        {
            // Cached state belongs to the old source, so both caches are cleared; the next read of
            // Situacao recomputes from the new source.
            _fonte = value;
            _situacao = null;
            _disponivel = null;
        }
    }

    private static SituacaoDaAtualizacao? _situacao;
    private static VersaoDisponivel? _disponivel;

    public static SituacaoDaAtualizacao Situacao
    {
        get
        {
            // Computed once and then kept until Trocar, the Fonte setter or ZerarParaTeste
            // replaces it; Calcular may also set Disponivel as a side effect.
            return _situacao ?? (_situacao = Calcular()).Value;

            SituacaoDaAtualizacao Calcular()
            {
                // A copy not installed by the installer never reports a version, even if something
                // sits on disk.
                if (!Fonte.Instalado) return SituacaoDaAtualizacao.SemAtualizacao;

                // O que já estava baixado (de outra vez) conta — assim o NordaVex nunca diz
                // "em dia" sem saber de uma versão nova no disco.
                if (Fonte.JaBaixada is { } baixada)
                    return Marcar(baixada);

                return SituacaoDaAtualizacao.EmDia;
            }
        }
    }

    /// <summary>
    /// Keeps Disponivel and Pronta in step, so whenever the state reads Pronta there is a version
    /// to apply.
    /// </summary>
    private static SituacaoDaAtualizacao Marcar(VersaoDisponivel baixada)
    {
        Disponivel = baixada;
        return SituacaoDaAtualizacao.Pronta;
    }

    /// <summary>Avisa quem mostra a situação (a janela de Preferências) de que algo mudou.</summary>
    public static event Action? Mudou;

    /// <summary>
    /// Every state change goes through here so listeners always see the new value before the event
    /// fires.
    /// </summary>
    private static void Trocar(SituacaoDaAtualizacao s)
    {
        _situacao = s;
        Mudou?.Invoke();
    }

    /// <summary>A versão que está baixada (ou sendo baixada), se houver.</summary>
    public static VersaoDisponivel? Disponivel
    {
        get
        {
            // Reading Situacao first forces the lazy calculation, which may fill _disponivel from
            // a download left by an earlier run.
            _ = Situacao;
            return _disponivel;
        }
        private set => _disponivel = value;
    }

    /// <summary>Quanto já chegou, 0 a 100 — para a barra da janela de Preferências.</summary>
    public static int Progresso { get; private set; }

    /// <summary>Por que a última procura ou baixada falhou.</summary>
    public static string Erro { get; private set; } = "";

    public static DateTime? UltimaProcura { get; private set; }

    /// <summary>
    /// Se, ao aplicar a versão baixada quando o NordaVex fechar, o programa abre de novo
    /// sozinho.
    /// </summary>
    public static bool ReabrirAoSair { get; set; }

    /// <summary>
    /// Count 1 with a zero wait below means a second caller is turned away at once instead of
    /// queueing behind the first.
    /// </summary>
    private static readonly SemaphoreSlim _umaPorVez = new(1, 1);

    /// <summary>
    /// Procura, e se houver versão nova, baixa — sem reiniciar nada.
    /// Uma por vez: se já estiver procurando, responde que está fazendo.
    /// </summary>
    public static async Task<string> ProcurarEBaixarAsync(CancellationToken ct = default)
    {
        if (!Fonte.Instalado)
            return "Esta cópia do NordaVex não foi instalada pelo instalador (é a versão de "
                 + "desenvolvimento): ela não se atualiza sozinha.";

        // A cancelled token makes WaitAsync throw before acquiring, so Release in finally is never
        // reached without a matching acquire.
        if (!await _umaPorVez.WaitAsync(0, ct))
            return "Já estou procurando.";

        try
        {
            // Skips the network when a download is already waiting, so repeated checks never
            // download the same version twice.
            if (Situacao == SituacaoDaAtualizacao.Pronta && Disponivel is { } ja)
                return $"A versão {ja.Versao} já está baixada e entra quando você fechar o NordaVex.";

            Erro = "";
            Trocar(SituacaoDaAtualizacao.Procurando);
            // Stamped before the request, so a failed check still counts as the last attempt.
            UltimaProcura = DateTime.Now;

            VersaoDisponivel? nova;
            try
            {
                // Cancellation is deliberately not caught here or below; it propagates to the
                // caller and the state stays at Procurando or Baixando.
                nova = await Fonte.ProcurarAsync(CanalEscolhido, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Erro = "Não deu para procurar atualização (sem internet ou o site não respondeu). "
                     + "O NordaVex tenta de novo mais tarde.";
                Trocar(SituacaoDaAtualizacao.Falhou);
                return Erro;
            }

            if (nova is null)
            {
                // Clears any stale version so Disponivel never outlives a check that found
                // nothing.
                Disponivel = null;
                Trocar(SituacaoDaAtualizacao.EmDia);
                return $"O NordaVex está em dia (versão {Fonte.VersaoAtual}).";
            }

            // Set before the download starts so the Preferences window can show which version is
            // arriving while Baixando.
            Disponivel = nova;
            Progresso = 0;
            Trocar(SituacaoDaAtualizacao.Baixando);

            try
            {
                // The callback raises Mudou on every report; Progresso is expected to be 0 to 100.
                await Fonte.BaixarAsync(nova, p => { Progresso = p; Mudou?.Invoke(); }, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Disponivel is left set after a failed download, but the state Falhou keeps
                // AoSair and ReiniciarAgora from applying it.
                Erro = $"A versão {nova.Versao} não terminou de baixar. O NordaVex tenta de novo mais tarde.";
                Trocar(SituacaoDaAtualizacao.Falhou);
                return Erro;
            }

            Trocar(SituacaoDaAtualizacao.Pronta);

            return $"A versão {nova.Versao} está baixada e entra quando você fechar o NordaVex.";
        }
        finally
        {
            // Released on every return path, including the early Pronta answer, so the next check
            // is never locked out.
            _umaPorVez.Release();
        }
    }

    private static System.Windows.Threading.DispatcherTimer? _relogio;

    /// <summary>Começa a procurar sozinho (a cada 6 horas, com um primeiro aviso logo de cara).</summary>
    public static void Iniciar()
    {
        // Guard makes repeated calls harmless and keeps uninstalled copies from ever scheduling
        // checks.
        if (_relogio is not null || !Fonte.Instalado) return;

        // O que a instalação antiga deixou sai antes da primeira procura, num segundo
        // plano: remover uma pasta não prende a janela nem o primeiro aviso.
        _ = Task.Run(() => Instalacao.RemoverInstalacaoAntiga(Instalacao.PastasDoUsuario.DoWindows()));

        // The first interval is short; the Tick handler lengthens it to IntervaloDeProcura after
        // it fires once.
        _relogio = new System.Windows.Threading.DispatcherTimer { Interval = PrimeiraProcura };
        _relogio.Tick += async (_, _) =>
        {
            _relogio!.Interval = IntervaloDeProcura;
            // Preferences are read on every tick, so turning automatic checks off takes effect
            // without restarting the timer.
            if (LerPreferencias().ProcurarSozinho)
                await ProcurarEBaixarAsync();
        };
        _relogio.Start();
    }

    internal sealed class Preferencias
    {
        /// <summary>O canal que o dono escolheu (estavel / antecipado); null = o do build.</summary>
        public string? Canal { get; set; }

        /// <summary>A última versão cujas novidades o dono já viu — para mostrar as novas depois de atualizar.</summary>
        public string? UltimaVersaoVista { get; set; }

        /// <summary>Se procura sozinho (true) ou só quando o dono pedir.</summary>
        public bool ProcurarSozinho { get; set; } = true;
    }

    /// <summary>
    /// AppSettings.Pasta is the shared preferences folder, so this file sits beside the other
    /// settings.
    /// </summary>
    private static string CaminhoDasPreferencias =>
        System.IO.Path.Combine(AppSettings.Pasta, "atualizacoes.json");

    public static Preferencias LerPreferencias()
    {
        try
        {
            // A missing, unreadable or malformed file, or the literal null, all fall back to
            // defaults, meaning automatic checks are on and no channel is chosen.
            if (System.IO.File.Exists(CaminhoDasPreferencias))
                return JsonSerializer.Deserialize<Preferencias>(System.IO.File.ReadAllText(CaminhoDasPreferencias)) ?? new();
        }
        catch { }
        return new();
    }

    public static void GravarPreferencias(Preferencias p)
    {
        try
        {
            // The folder may not exist on first run; any write failure is swallowed and the
            // preferences are simply not saved.
            System.IO.Directory.CreateDirectory(AppSettings.Pasta);
            System.IO.File.WriteAllText(CaminhoDasPreferencias,
                JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>O canal em uso: o escolhido, ou o do build se ainda não houver escolha.</summary>
    public static string CanalEscolhido =>
        LerPreferencias().Canal is { Length: > 0 } c ? c : Fonte.CanalInstalado;

    /// <summary>Aplica ao fechar o NordaVex — se houver algo pronto e ninguém mais do NordaVex estiver aberto.</summary>
    public static void AoSair()
    {
        try
        {
            // Runs during shutdown, so every failure below is swallowed rather than stopping the
            // program from closing.
            if (Situacao != SituacaoDaAtualizacao.Pronta || Disponivel is null) return;
            // Applying replaces the installed files, which another running copy is using.
            if (Instalacao.OutroNordaVexAberto()) return;
            Fonte.AplicarAoSair(Disponivel, ReabrirAoSair);
        }
        catch (Exception)
        {
            // Não atrapalhar o fechamento: na próxima abertura o aviso volta e o dono
            // decide.
        }
    }

    /// <summary>
    /// Aplica a versão já baixada e reinicia o NordaVex. Fecha só as janelas do NordaVex
    /// (o editor estrutural, o da ancoragem); outro NordaVex aberto barra, para não
    /// fechar o trabalho do outro.
    /// </summary>
    public static string? ReiniciarAgora()
    {
        if (Situacao != SituacaoDaAtualizacao.Pronta)
            return "Ainda não há versão nova baixada.";
        if (Instalacao.OutroNordaVexAberto())
            return "Há outro NordaVex aberto neste computador. Feche-o primeiro: a atualização "
                 + "troca os arquivos dos dois.";

        ReabrirAoSair = true;
        // Copied to a list first because closing windows changes Application.Current.Windows while
        // it is enumerated.
        var janelas = Application.Current.Windows.OfType<Window>().ToList();
        bool EhModulo(Window w) => w is MainWindow or Structural.JanelaEstrutural
            or Structural.Livre.JanelaEstruturaLivre or Structural.Ancoragem.JanelaDaAncoragem;
        var modulos = janelas.Where(EhModulo).ToList();
        // When no module window is open, every window is closed so the application can still exit
        // and apply.
        foreach (var j in modulos.Count > 0 ? modulos : janelas)
            j.Close();

        // A window can refuse to close, for example when asked about unsaved work; then the
        // restart is called off.
        if (Application.Current.Windows.OfType<Window>().Any(EhModulo))
        {
            ReabrirAoSair = false;
            return "Uma janela continuou aberta, então a atualização ficou para quando você "
                 + "fechar o NordaVex.";
        }
        return null;
    }

    /// <summary>
    /// As novidades das versões que o dono ainda não viu — para o NordaVex mostrar depois de
    /// uma atualização. Marca a versão como vista; se nada for novo (ou for a primeira
    /// abertura), não mostra nada.
    /// </summary>
    public static string? NovidadesNaoVistas()
    {
        if (!Fonte.Instalado) return null;

        var p = LerPreferencias();
        var atual = Licenciamento.VersaoDoPrograma;
        // A missing or unparsable stored version counts as never seen.
        var vista = System.Version.TryParse(p.UltimaVersaoVista, out var v) ? v : null;

        // Já viu esta: não repete. (Só até a patch: os builds diários mudam o último número
        // dia a dia e não são "novas versões" para o dono.)
        if (vista is not null && Novidades.Normal(vista) == Novidades.Normal(atual))
            return null;

        // Saved before deciding what to show, so even the first run or a downgrade records the
        // current version and the notes never repeat.
        p.UltimaVersaoVista = Novidades.Normal(atual).ToString();
        GravarPreferencias(p);

        // Primeira vez (nenhuma versão vista) ou vinda de uma versão mais nova: não mostra
        // nada — avisa apenas do que sai dali em diante.
        if (vista is null || Novidades.Normal(vista) > Novidades.Normal(atual))
            return null;

        // Only notes between the last version seen and the current one, both taken from those
        // built into this program.
        var novas = Novidades.Entre(Novidades.Embutidas, vista, atual);
        if (novas.Count == 0)
            return null;

        return Novidades.Juntar(novas);
    }

    /// <summary>
    /// O modo sem janela: procura, baixa e aplica, e diz o resultado pelo código de saída
    /// (0 em dia ou aplicado; 1 falhou; 2 sem instalação).
    /// </summary>
    public static int AtualizarSemJanela()
    {
        if (!Fonte.Instalado) return 2;

        // Blocks on the async check because this path has no window or dispatcher to return to.
        Console.WriteLine(ProcurarEBaixarAsync().GetAwaiter().GetResult());

        // The order matters because a failed check is neither EmDia nor Pronta and falls through
        // to 1.
        if (Situacao == SituacaoDaAtualizacao.EmDia) return 0;
        if (Situacao != SituacaoDaAtualizacao.Pronta || Disponivel is null) return 1;

        // Runs with reabrir false: the updated program is not started again once this process
        // ends.
        Fonte.AplicarAoSair(Disponivel, false);
        return 0;
    }

    /// <summary>
    /// Resets every static so tests do not leak state into each other; the source and the Mudou
    /// subscribers are kept.
    /// </summary>
    internal static void ZerarParaTeste()
    {
        _relogio?.Stop();
        _relogio = null;
        _situacao = null;
        _disponivel = null;
        Progresso = 0;
        Erro = "";
        UltimaProcura = null;
        ReabrirAoSair = false;
    }
}
