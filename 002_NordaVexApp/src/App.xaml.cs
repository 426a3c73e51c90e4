using System.Windows;
using NordaVex.App.Atualizacao;
using NordaVex.App.Dialogs;
using NordaVex.App.Licenca;
using NordaVex.App.Structural;
using NordaVex.App.Structural.Ancoragem;
using NordaVex.App.Structural.Livre;
using NordaVex.App.Suporte;

// Paleta takes its default style from Themes/Generic.xaml in this assembly.
[assembly: System.Windows.ThemeInfo(System.Windows.ResourceDictionaryLocation.None, System.Windows.ResourceDictionaryLocation.SourceAssembly)]

namespace NordaVex.App;

/// <summary>
/// O programa: instala a rede das falhas, aplica o tema, apresenta a licença, pergunta o módulo
/// (ou abre o último usado) e começa a procurar atualizações; ao sair, aplica a que ficou pronta.
/// As janelas dos módulos abrem por aqui, de qualquer outra janela.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CentralDeSuporte.Instalar(this);
        var config = AppSettings.Carregar();
        Tema.Aplicar(config.TemaClaro);
        // PDF underlays in opened drawings take the real page size (an invalid one falls back to A4 in the importer).
        NordaVex.Io.DwgImporter.MedirPaginaDePdf = (caminho, pagina) => PdfRaster.Medir(caminho, pagina) is var m ? (m.LarguraEmPontos, m.AlturaEmPontos) : default;
        AberturaDaLicenca.Apresentar();

        // The last module used opens straight away when the settings say not to ask.
        ModuloDoPrograma? modulo = config.PerguntarModuloNoArranque
            ? SeletorDeModulo.Escolher(config)
            : (ModuloDoPrograma)config.ModuloPadrao;
        if (modulo is not { } escolhido)
        {
            Shutdown();
            return;
        }
        config.ModuloPadrao = (int)escolhido;
        config.Salvar();

        AbrirModulo(escolhido);
        // Until a module window exists the choice dialogs must not end the program.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        // A crash that ended the previous run is offered to support once.
        if (CentralDeSuporte.PendenteDaUltimaVez() is { } falha)
            JanelaDeSuporte.MostrarFalha(MainWindow, falha, true);
        if (Atualizador.NovidadesNaoVistas() is { } novidades)
            JanelaDeAtualizacoes.Mostrar(MainWindow, novidades);
        Atualizador.Iniciar();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Atualizador.AoSair();
        base.OnExit(e);
    }

    /// <summary>
    /// Desenho e Projeto trazem à frente a janela do CAD já aberta (a primeira, a mesma a que as
    /// janelas estruturais entregam o desenho), ou abrem uma desse tipo; Cálculo abre o RaltaVik (galpão).
    /// </summary>
    public static void AbrirModulo(ModuloDoPrograma modulo)
    {
        if (modulo == ModuloDoPrograma.Calculo)
        {
            Mostrar(new JanelaEstrutural());
            return;
        }
        bool projeto = modulo == ModuloDoPrograma.Projeto;
        var aberta = Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsLoaded);
        if (aberta is null) Mostrar(new MainWindow(projeto));
        else aberta.Activate();
    }

    /// <summary>A estrutura livre: um arquivo a abrir e/ou os traços mandados pelo CAD (ou os que ficaram esperando na ponte).</summary>
    internal static void AbrirEstruturaLivre(string? caminho, PonteComOCad.TracosDoCad? tracos = null)
    {
        var janela = new JanelaEstruturaLivre(caminho);
        tracos ??= PonteComOCad.TracosPendentes;
        PonteComOCad.TracosPendentes = null;
        if (tracos is not null) janela.ReceberTracos(tracos);
        Mostrar(janela);
    }

    /// <summary>A calculadora da ligação aço × concreto, vazia ou com um arquivo.</summary>
    public static void AbrirLigacaoAcoConcreto(string? caminho = null) => Mostrar(new JanelaDaAncoragem(caminho));

    /// <summary>O RaltaVik com um cálculo de galpão já gravado.</summary>
    public static void AbrirCalculoDeGalpao(string caminho)
    {
        var janela = new JanelaEstrutural();
        // Registered after the constructor's own Loaded handlers, so the file replaces the start page.
        janela.Loaded += (_, _) => janela.AbrirArquivo(caminho);
        Mostrar(janela);
    }

    private static void Mostrar(Window janela)
    {
        // The first module window becomes the main one (the choice dialog was the first window).
        if (Current.MainWindow is null || !Current.MainWindow.IsLoaded) Current.MainWindow = janela;
        janela.Show();
        janela.Activate();
    }
}
