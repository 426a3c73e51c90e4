using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;

using NordaVex.App.Editing;
using NordaVex.App.Licenca;
using NordaVex.Core.Licenca;
using NordaVex.Core.Suporte;

namespace NordaVex.App.Suporte;

/// <summary>O suporte que o NordaVex tem em si: os últimos comandos da pessoa, as falhas guardadas na máquina, o envio do relatório ao site do suporte e a rede de segurança das falhas não tratadas. NORDAVEX_SUPORTE aponta para outro endereço, e a suíte de testes fala com um site de mentira pelo manipulador do canal.</summary>
internal static class CentralDeSuporte
{
    /// <summary>O endereço do suporte.</summary>
    public const string EnderecoPadrao = "https://app.vertice-sistemas.example/suporte.php";

    public const string PaginaDeAjuda = "https://app.vertice-sistemas.example/nordavex_ajuda.php";

    /// <summary>Quantos comandos recentes da pessoa ficam guardados.</summary>
    private const int ComandosGuardados = 15;

    /// <summary>Quantas falhas ficam guardadas na máquina: a mais nova é a que a tela mostra de novo.</summary>
    private const int FalhasGuardadas = 20;

    /// <summary>O endereço do suporte, ou o da variável NORDAVEX_SUPORTE quando definida.</summary>
    public static string Endereco => Environment.GetEnvironmentVariable("NORDAVEX_SUPORTE") is { Length: > 0 } umOutro
        ? umOutro : EnderecoPadrao;

    /// <summary>O canal de mentira da suíte: com ele a chamada do POST não abre rede nenhuma.</summary>
    internal static HttpMessageHandler? ManipuladorDeTeste { get; set; }

    /// <summary>Onde o relatório de uma falha fica na máquina: as mais antigas que as guardadas somem a cada falha nova.</summary>
    public static string PastaDasFalhas => Path.Combine(AppSettings.Pasta, "falhas");

    /// <summary>A marca deixada pela falha que fechou o programa: a tela dela abre na vez seguinte.</summary>
    private static string MarcaDePendente => Path.Combine(PastaDasFalhas, "pendente.txt");

    /// <summary>Qual programa está com a tela aberta: vai no relatório.</summary>
    public static string ProgramaAtivo { get; set; } = "NordaVex";

    private static readonly Queue<string> _comandos = new();
    private static readonly List<DateTime> _falhasNaJanela = new();

    /// <summary>Guarda o comando que a pessoa rodou: o atalho quando tem mais de dois caracteres, senão o nome em maiúsculas; só os últimos ficam.</summary>
    public static void RegistrarComando(AppCommand comando)
    {
        lock (_trava)
        {
            _comandos.Enqueue(CommandRegistry.AtalhoDe(comando) is { Length: > 2 } atalho
                ? atalho
                : comando.ToString().ToUpperInvariant());
            while (_comandos.Count > ComandosGuardados) _comandos.Dequeue();
        }
    }

    /// <summary>Os últimos comandos, do mais antigo para o mais novo.</summary>
    public static IReadOnlyList<string> UltimosComandos()
    {
        // This returns a copy, so callers enumerate it without holding the lock.
        lock (_trava) return _comandos.ToList();
    }

    /// <summary>Volta tudo ao zero para a suíte de testes.</summary>
    internal static void ZerarParaTeste()
    {
        lock (_trava)
        {
            _comandos.Clear();
            _falhasNaJanela.Clear();
        }
        ManipuladorDeTeste = null;
    }

    /// <summary>O que aconteceu e em que máquina, com o nome do usuário e da máquina tirados do texto.</summary>
    public static RelatorioDeSuporte Montar(Exception? erro = null, string descricao = "", string email = "")
    {
        var usuario = Environment.UserName;
        var maquina = Environment.MachineName;
        var direitos = Licenciamento.Atual;
        return new RelatorioDeSuporte
        {
            Quando = DateTime.Now,
            Versao = Licenciamento.VersaoDoPrograma.ToString(3),
            Programa = ProgramaAtivo,
            Windows = $"{Environment.OSVersion.VersionString}{(Environment.Is64BitOperatingSystem ? " 64 bits" : "")}, .NET {Environment.Version}",
            Tela = Tela(),
            Plano = direitos.Resumo,
            Conta = ContaDaLicenca(),
            UltimosComandos = UltimosComandos(),
            Falha = erro is null ? "" : Privacidade.DoErro(erro, usuario, maquina),
            Descricao = Privacidade.Limpar(descricao, usuario, maquina),
            Email = email.Trim()
        };
    }

    /// <summary>As dimensões da tela principal em pixels do dispositivo e a escala de exibição; vazio se der erro.</summary>
    private static string Tela()
    {
        try
        {
            var dpi = 1.0;
            // Without a presented main window the scale stays 1.0. M11 is the horizontal device
            // scale.
            if (System.Windows.Application.Current?.MainWindow is { } janela)
                if (System.Windows.PresentationSource.FromVisual(janela) is { } origem)
                    if (origem.CompositionTarget is { } alvo)
                        dpi = alvo.TransformToDevice.M11;
            // SystemParameters gives device-independent units, so multiplying by the scale yields
            // pixels: 1536 × 1.25 = 1920, shown as "1920×1080, 125 %".
            return $"{System.Windows.SystemParameters.PrimaryScreenWidth * dpi:0}×{System.Windows.SystemParameters.PrimaryScreenHeight * dpi:0}, {dpi * 100:0} %";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>De quem é a licença guardada nesta máquina; vazio se não há ou se não abre.</summary>
    private static string ContaDaLicenca()
    {
        try
        {
            if (!File.Exists(Licenciamento.CaminhoDaLicenca)) return "";
            var arquivo = ArquivoDeLicenca.DeJson(File.ReadAllText(Licenciamento.CaminhoDaLicenca));
            if (arquivo is null) return "";
            // The payload is Base64 of a JSON text. Malformed Base64 throws and ends as an empty
            // account.
            var payload = Convert.FromBase64String(arquivo.Payload);
            var conteudo = ConteudoDaLicenca.DeJson(Encoding.UTF8.GetString(payload));
            return conteudo?.Conta ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>Grava o relatório na pasta de falhas e apaga as mais antigas que as guardadas: nunca falha em voz alta. A marca de pendente avisa a vez seguinte.</summary>
    public static string? Guardar(RelatorioDeSuporte r, bool pendente = false)
    {
        try
        {
            Directory.CreateDirectory(PastaDasFalhas);
            // The millisecond timestamp makes name order equal time order, which the newest-first
            // sorts rely on. Two reports with the same Quando share one file.
            var caminho = Path.Combine(PastaDasFalhas, $"falha-{r.Quando:yyyyMMdd-HHmmss-fff}.json");
            File.WriteAllText(caminho, r.ParaJson(), new UTF8Encoding(false));
            // The mark is written after the report and holds only the file name, which
            // PendenteDaUltimaVez resolves against PastaDasFalhas.
            if (pendente) File.WriteAllText(MarcaDePendente, Path.GetFileName(caminho));
            // The sort is by full path inside one folder, so it is newest first. Skip keeps the 20
            // newest, the one just written included.
            foreach (var antiga in Directory.GetFiles(PastaDasFalhas, "falha-*.json")
                                            .OrderByDescending(f => f).Skip(FalhasGuardadas))
                File.Delete(antiga);
            return caminho;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A falha mais nova guardada, para a tela de ajuda mostrar de novo: nulo quando não há rastro ou o rastro não abre.</summary>
    public static RelatorioDeSuporte? UltimaFalha()
    {
        try
        {
            var caminho = Directory.Exists(PastaDasFalhas)
                ? Directory.GetFiles(PastaDasFalhas, "falha-*.json").OrderByDescending(f => f).FirstOrDefault()
                : null;
            return caminho is null ? null : RelatorioDeSuporte.DeJson(File.ReadAllText(caminho));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A falha derradeira da vez anterior, para a tela abrir na vez de hoje: a marca é apagada ao ler, assim o aviso aparece uma vez só.</summary>
    public static RelatorioDeSuporte? PendenteDaUltimaVez()
    {
        try
        {
            if (!File.Exists(MarcaDePendente)) return null;
            var caminho = Path.Combine(PastaDasFalhas, File.ReadAllText(MarcaDePendente).Trim());
            // The mark is deleted before the report is read, so a report that no longer parses
            // does not bring the screen back on every launch.
            File.Delete(MarcaDePendente);
            return File.Exists(caminho) ? RelatorioDeSuporte.DeJson(File.ReadAllText(caminho)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Entrega o relatório ao site do suporte e devolve a frase da frente: aceito tem protocolo e o aviso do e-mail; recusado ou sem conexão, o motivo.</summary>
    public static async Task<(bool enviado, string mensagem)> EnviarAsync(RelatorioDeSuporte r)
    {
        try
        {
            // disposeHandler false keeps the test handler alive after this client is disposed,
            // since each call builds its own client.
            using var http = ManipuladorDeTeste is { } teste ? new HttpClient(teste, false) : new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"NordaVex/{Licenciamento.VersaoDoPrograma}");
            using var corpo = new StringContent(r.ParaJson(), Encoding.UTF8, "application/json");
            using var resposta = await http.PostAsync(Endereco, corpo);
            // The body is parsed whatever the status code. A body that is not JSON lands in the
            // JsonException catch and reads as no connection, and so does a timeout.
            using var json = JsonDocument.Parse(await resposta.Content.ReadAsStringAsync());
            var raiz = json.RootElement;
            // Only a JSON true counts as accepted; "ok": 1 or "ok": "true" is treated as a
            // refusal.
            if (raiz.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                var protocolo = raiz.TryGetProperty("protocolo", out var p) ? p.GetString() ?? "" : "";
                return (true, "Recebido pelo suporte da Vértice" + (protocolo.Length > 0 ? " — protocolo " + protocolo : "")
                    + ". " + (r.Email.Trim().Length > 0 ? "A resposta vai para o e-mail informado." : "Obrigado: ele ajuda a corrigir o erro."));
            }
            var motivo = raiz.TryGetProperty("erro", out var e) ? e.GetString() ?? "" : "";
            return (false, motivo.Length > 0 ? motivo : $"O suporte não atendeu (código {(int)resposta.StatusCode}). Tente de novo mais tarde.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (false, "Sem conexão com o site da Vértice agora. O relatório ficou guardado neste computador: tente de novo mais tarde pelo comando SUPORTE (☰ → Ajuda → Falar com o suporte).");
        }
    }

    /// <summary>A rede de segurança das três rotas de falha não tratada; a tela de falha vai por Dispatcher.BeginInvoke com prioridade Background, fora da pilha da falha.</summary>
    public static void Instalar(Application app)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = AoFalharNaJanela(e.Exception, DateTime.Now);
            if (!e.Handled) return;
            // The report is built here, during the failing dispatch, so the commands and screen
            // are those at the moment of the failure, not when the window later opens.
            var relatorio = Montar(e.Exception);
            app.Dispatcher.BeginInvoke(() => JanelaDeSuporte.MostrarFalha(app.MainWindow, relatorio, false), System.Windows.Threading.DispatcherPriority.Background);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Guardar(Montar(e.Exception));
            // Marking the exception observed keeps the runtime's unobserved-task policy from
            // applying; only the saved report remains.
            e.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The process ends after this handler, so the report is only saved and marked pending
            // for the next launch. A thrown object that is not an Exception leaves no report.
            if (e.ExceptionObject is Exception erro)
                Guardar(Montar(erro), pendente: true);
        };
    }

    /// <summary>Conta as falhas da tela no último minuto: até três, a falha é tratada e o programa segue; a partir da quarta, não é tratada e o relatório fica marcado como pendente para a vez seguinte. O relatório é guardado sempre.</summary>
    internal static bool AoFalharNaJanela(Exception erro, DateTime agora)
    {
        // Montar takes this same lock again through UltimosComandos. The lock is re-entrant on one
        // thread, so this does not block.
        lock (_trava)
        {
            // This is a 60-second sliding window that keeps its edge. Failures at 0, 20 and 40 s
            // are handled and a fourth at 50 s is not. A failure exactly 60 s old still counts.
            _falhasNaJanela.RemoveAll(t => (agora - t).TotalSeconds > 60);
            _falhasNaJanela.Add(agora);
            var tratada = _falhasNaJanela.Count <= 3;
            Guardar(Montar(erro), pendente: !tratada);
            return tratada;
        }
    }

    private static readonly object _trava = new();
}
