/*
 * Builds the window's start screen and its connections step. The start screen offers three ways to
 * begin: a six-question assistant kept in _assistente, saved template files in a subfolder of the
 * settings folder, and recent calculations read from the app settings. The assistant and the
 * templates both go through ComecarDoProjeto, which replaces _projeto and clears the owner fields,
 * result, file path and history; recents go through AbrirArquivo instead. Every entry point calls
 * PodeDescartar first, so the current project is kept if the user declines. The connections step
 * edits bolt, weld and transport choices on the immutable _projeto record, lists each computed
 * connection's checks, and shares the _ligacaoVista index with DesenharLigacao, which draws the
 * chosen one.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NordaVex.App.Dialogs;
using NordaVex.App.Structural.Ancoragem;
using NordaVex.App.Structural.Formularios;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Reporting;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural : Window
{
    /// <summary>
    /// Builds the precast wall-panel controls. The height and thickness fields exist only while
    /// panel walls are switched on.
    /// </summary>
    private void MontarPlacas()
    {
        Marcar("Paredes em placas de concreto", _projeto.FechamentoEmPlacas, v =>
        {
            _projeto = _projeto with { FechamentoEmPlacas = v };
            // Switching panels on or off changes which fields exist, so the Pilar e Fundação step
            // is rebuilt, deferred through Adiar, to show or hide them.
            Adiar(() => MostrarEtapa(EtapaDoCalculo.PilarEFundacao));
        }, "sem longarinas: a placa vence o vão entre pilares e sai dimensionada no cálculo " +
           "(vento, cortante, flecha e o saque da fôrma)", invalidaResultado: true);
        if (!_projeto.FechamentoEmPlacas) return;
        Numero("Altura de cada placa (m)", _projeto.AlturaDaPlacaM,
            v => { if (v >= 0.5) _projeto = _projeto with { AlturaDaPlacaM = v }; },
            "trava o pilar de empena no plano da parede", invalidaResultado: true);
        Numero("Espessura da placa (m; 0 = a menor que passa)", _projeto.EspessuraDaPlacaM,
            v => _projeto = _projeto with { EspessuraDaPlacaM = Math.Max(0, v) },
            "o programa tenta 10, 12, 15 e 20 cm", invalidaResultado: true);
        // The computed panel is shown only when a result exists and is not stale, so edits made
        // since the last calculation hide old numbers. Thickness and bar spacing are in metres and
        // are multiplied by 100 for centimetres, so 0.12 prints as "12 cm".
        if (_calculado?.Placa is { } pl && !_desatualizado)
            Explicacao($"Placa calculada: {pl.Espessura * 100:0} cm, {pl.Bitola} c/ " +
                $"{pl.EspacamentoDasBarras * 100:0} cm nas duas faces; vão {pl.Vao:0.##} m; " +
                $"{pl.Peso:0.#} kN por placa; reação no encaixe {pl.ReacaoNoPilarPorMetro:0.##} kN/m.");
    }

    internal ObservableCollection<LinhaDeSondagem> SondagemDeTeste { get; private set; } = [];

    /// <summary>
    /// Templates are kept in a subfolder of the settings folder. ModelosGuardados reads this path
    /// and GuardarComoModelo writes to it.
    /// </summary>
    internal static string PastaDosModelos => Path.Combine(AppSettings.Pasta, "modelos-de-galpao");

    internal bool NoInicioDeTeste => _noInicio;
    internal void MostrarInicioDeTeste() => MostrarInicio();

    /// <summary>
    /// Replaces the whole _assistente object in one step. The city is resolved from its name
    /// through IsopletasDasCidades.Buscar.
    /// </summary>
    internal void ResponderAssistenteDeTeste(double largura, double comprimento, double peDireito,
        string cidade, TipoDePilar pilar, int telha) => _assistente = new RespostasDoAssistente
    {
        Largura = largura, Comprimento = comprimento, PeDireito = peDireito,
        Cidade = IsopletasDasCidades.Buscar(cidade), Pilar = pilar, Telha = telha
    };

    internal ProjetoDeGalpao ProjetoDoAssistenteDeTeste() => ProjetoDoAssistente();

    internal bool UsarModeloDeTeste(string caminho) => UsarModelo(caminho);

    internal bool GuardarComoModeloDeTeste(string nome) => GuardarComoModelo(nome);

    private void AoIrParaOInicio(object sender, RoutedEventArgs e) => MostrarInicio();

    /// <summary>
    /// Puts the window into start mode. _noInicio is set, the step goes back to Geometria, the list
    /// selection and the form are cleared, and the editor bar is hidden before the screen is
    /// rebuilt.
    /// </summary>
    private void MostrarInicio()
    {
        _noInicio = true;
        _etapa = EtapaDoCalculo.Geometria;
        _lista.Desmarcar();
        Formulario.Children.Clear();
        BarraDaVista.Visibility = Visibility.Visible;
        BarraDoEditor.Visibility = Visibility.Collapsed;
        Titulo("Começar");
        Explicacao("Três jeitos de começar: responder seis perguntas, partir de um galpão-padrão, ou " +
            "abrir um cálculo recente. Depois, as etapas à esquerda têm todo o resto.");
        var passos = new WrapPanel();
        Botao("Primeiros passos…",
            () => PrimeirosPassos.Mostrar(this, ProgramaDosPassos.RaltaVik, null),
            "o caminho do primeiro cálculo, do início ao memorial, numa janela ao lado", passos);
        Botao("Manual de validação (PDF)…", GerarManualDeValidacao,
            "o RaltaVik contra soluções exatas, contas à mão pela norma e exemplos publicados", passos);
        Formulario.Children.Add(passos);
        // The first-run guide is posted at ApplicationIdle priority, so it runs only after the
        // dispatcher's higher-priority work, such as laying out the start screen, has finished.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            () => PrimeirosPassos.NaPrimeiraVez(this, ProgramaDosPassos.RaltaVik, null));
        MontarAssistente();
        MontarModelos();
        MontarRecentes();
        // Repaints the drawing for the start state.
        Desenho.InvalidateVisual();
    }

    /// <summary>
    /// These fields write straight into _assistente with invalidaResultado false. Nothing reaches
    /// _projeto or the current result until CriarPeloAssistente runs.
    /// </summary>
    private void MontarAssistente()
    {
        Subtitulo("Galpão novo, em seis perguntas");
        Numero("Largura (vão livre), m", _assistente.Largura, v => _assistente.Largura = v, invalidaResultado: false);
        Numero("Comprimento, m", _assistente.Comprimento, v => _assistente.Comprimento = v, invalidaResultado: false);
        Numero("Pé-direito, m", _assistente.PeDireito, v => _assistente.PeDireito = v, invalidaResultado: false);
        // The leading null entry means "other city". Choosing it leaves the default wind speed
        // from ProjetoNovo untouched.
        var cidades = new List<CidadeDoVento?> { null };
        cidades.AddRange(IsopletasDasCidades.Todas);
        Escolha("Cidade da obra", cidades, _assistente.Cidade,
            c => c is null ? "Outra (o vento padrão; digite o V₀ na etapa Vento)" : $"{c.Nome}/{c.Uf} — V₀ {c.V0:0} m/s",
            c => _assistente.Cidade = c, "dá a velocidade básica do vento", largura: 320, invalidaResultado: false);
        Escolha("Pilar", Enum.GetValues<TipoDePilar>(), _assistente.Pilar,
            p => p == TipoDePilar.PreMoldadoDeConcreto ? "Concreto pré-moldado" : "Perfil metálico",
            p => _assistente.Pilar = p, largura: 240, invalidaResultado: false);
        // The roofing is chosen by its index into Coberturas, so _assistente.Telha holds an index,
        // not a weight.
        Escolha("Telha", Enumerable.Range(0, Coberturas.Length).ToList(), _assistente.Telha,
            i => Coberturas[i].Nome, i => _assistente.Telha = i, largura: 280, invalidaResultado: false);
        var botoes = new WrapPanel();
        Botao("Criar o galpão e calcular", CriarPeloAssistente,
            "Começa um cálculo novo com estas respostas e calcula (o resto fica com os padrões do RaltaVik)",
            botoes).FontWeight = FontWeights.SemiBold;
        Formulario.Children.Add(botoes);
    }

    /// <summary>
    /// Starts from ProjetoNovo's defaults and overlays the assistant's answers.
    /// </summary>
    private ProjetoDeGalpao ProjetoDoAssistente()
    {
        var r = _assistente;
        // Telha is clamped into the array's range, so an out-of-range index falls back to the
        // first or last roofing. The roof load is the roofing's kN/m² plus 0.05; for example, 0.10
        // becomes 0.15.
        var p = ProjetoNovo() with
        {
            LarguraM = r.Largura, ComprimentoM = r.Comprimento, PeDireitoM = r.PeDireito,
            TipoDePilar = r.Pilar,
            PesoDaCoberturaKnM2 = Coberturas[Math.Clamp(r.Telha, 0, Coberturas.Length - 1)].KnM2 + 0.05
        };
        // The wind speed and city name are overridden only when a city was chosen. Otherwise the
        // defaults stay.
        if (r.Cidade is { } c)
            p = p with { Vento = p.Vento with { V0 = c.V0, Cidade = c.Nome } };   // onde a NBR 6123 vai buscar o V₀
        return p;
    }

    private void CriarPeloAssistente()
    {
        // Leaves the current project alone if the user won't discard it.
        if (!PodeDescartar()) return;
        var p = ProjetoDoAssistente();
        // Problema returns a message for an invalid project. The message goes to the status bar
        // and, outside test runs, to a dialog, and nothing is created.
        if (p.Problema() is { } problema)
        {
            StatusText.Text = problema;
            if (!RodandoEmTeste) Dialogos.Alertar(this, problema, "RaltaVik");
            return;
        }
        ComecarDoProjeto(p);
        StatusText.Text = "Galpão criado pelo assistente.";
        // The new project is installed before the background calculation is started, so the
        // calculation runs on it.
        CalcularEmSegundoPlano(true);
    }

    // O início de um cálculo novo a partir de qualquer projeto válido: os galpões-padrão usam o mesmo.
    private void ComecarDoProjeto(ProjetoDeGalpao p)
    {
        // Work, client and responsible fields, revisions and file path are all cleared, so the new
        // calculation is not tied to any earlier file or owner.
        _projeto = p;
        _obra = _cliente = _responsavel = "";
        _revisoes = [];
        _caminho = null;
        LimparResultado();
        // The saved-state snapshot is built from a blank project with empty strings, not from p.
        _salvo = ArquivoDoCalculo.ParaJson(new CalculoGravado(new ProjetoDeGalpao(), "", "", ""));
        ZerarHistorico();
        // _noInicio is cleared here, before the project is announced and the Geometria step is
        // shown.
        _noInicio = false;
        ProjetoMudou();
        MostrarEtapa(EtapaDoCalculo.Geometria);
    }

    // Os modelos guardados: o .raltavik que seria gravado, escolhido, abre um cálculo novo com ele.
    private void MontarModelos()
    {
        Subtitulo("Modelos prontos");
        var arquivos = ModelosGuardados();
        // An empty folder still gets the save box below, so the first template can be created from
        // here.
        if (arquivos.Count == 0)
            Explicacao("Ainda não há modelos. Monte um galpão-padrão (o 12 × 30 de sempre, por " +
                "exemplo) e guarde-o aqui embaixo — ele aparece nesta lista para os próximos projetos.");
        foreach (var arquivo in arquivos)
        {
            var linha = new WrapPanel();
            // One button row per file, labelled with the file name without its extension.
            Botao(Path.GetFileNameWithoutExtension(arquivo), () => UsarModelo(arquivo),
                "Começa um cálculo novo com o projeto deste modelo", linha);
            Formulario.Children.Add(linha);
        }
        var novo = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var nome = new TextBox { Width = 220, Text = "", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0) };
        novo.Children.Add(nome);
        Botao("Guardar o projeto de agora como modelo",
            () => { if (GuardarComoModelo(nome.Text)) MostrarInicio(); },
            "Grava o projeto da tela (sem obra e sem cliente) na pasta dos modelos", novo);
        Formulario.Children.Add(novo);
    }

    /// <summary>
    /// Returns the template files sorted by name, case-insensitively in the current culture. A
    /// missing folder or any listing error gives an empty list, so the start screen shows "no
    /// templates" instead of failing.
    /// </summary>
    private static List<string> ModelosGuardados()
    {
        try
        {
            return Directory.Exists(PastaDosModelos)
                ? Directory.GetFiles(PastaDosModelos, "*.raltavik").OrderBy(f => Path.GetFileName(f),
                    StringComparer.CurrentCultureIgnoreCase).ToList()
                : [];
        }
        catch { return []; }
    }

    // Guarda o PROJETO da tela (sem obra nem cliente, que mudam a cada uso: o .raltavik de modelo
    // leva o mesmo envelope dos outros, para o "Abrir" ler sem surpresa).
    private bool GuardarComoModelo(string nome)
    {
        // A null name becomes empty before Limpar. An empty result is refused with a hint, and no
        // file or folder is created.
        nome = Limpar(nome ?? "");
        if (nome.Length == 0)
        {
            StatusText.Text = "Escreva o nome do modelo (ex.: Galpão 12 × 30 pré-moldado).";
            return false;
        }
        try
        {
            // Creates the folder on first use. It is a no-op when the folder already exists.
            Directory.CreateDirectory(PastaDosModelos);
            var caminho = Path.Combine(PastaDosModelos, nome + ".raltavik");
            // Written with empty work, client and responsible strings in the same envelope as an
            // ordinary calculation, so opening it reads only the project.
            ArquivoDoCalculo.Gravar(new CalculoGravado(_projeto, "", "", ""), caminho);
            StatusText.Text = "Modelo guardado: " + nome;
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para guardar o modelo: " + ex.Message;
            return false;
        }
    }

    private bool UsarModelo(string caminho)
    {
        // Returns false without touching anything if the user keeps the current project.
        if (!PodeDescartar()) return false;
        try
        {
            // A read failure throws before ComecarDoProjeto runs, so the current project stays and
            // only the status bar reports the error.
            ComecarDoProjeto(ArquivoDoCalculo.Ler(caminho).Projeto);
            StatusText.Text = "Cálculo novo a partir do modelo " + Path.GetFileNameWithoutExtension(caminho) + ".";
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para abrir o modelo: " + ex.Message;
            return false;
        }
    }

    // Os cálculos que o usuário abriu ou salvou, com a miniatura da tesoura. Os arquivos somem,
    // mudam de nome, mudam de pasta: o que não existe mais não aparece.
    private void MontarRecentes()
    {
        Subtitulo("Cálculos recentes");
        // Missing files are dropped before Take, so vanished entries don't use up the
        // TetoDosRecentes slots.
        var arquivos = AppSettings.Carregar().CalculosRecentes.Where(File.Exists).Take(TetoDosRecentes).ToList();
        if (arquivos.Count == 0)
        {
            Explicacao("Os cálculos que você abrir ou salvar aparecem aqui.");
            return;
        }
        var linha = new WrapPanel();
        foreach (var arquivo in arquivos) linha.Children.Add(CartaoDoRecente(arquivo));
        Formulario.Children.Add(linha);
    }

    /// <summary>
    /// Each card reads its file to draw a truss thumbnail and a size line. If reading fails, a
    /// 60-pixel blank keeps the card's height, and the file name is still shown.
    /// </summary>
    private Button CartaoDoRecente(string arquivo)
    {
        var coluna = new StackPanel { Width = 170 };
        try
        {
            var projeto = ArquivoDoCalculo.Ler(arquivo).Projeto;
            coluna.Children.Add(new Image { Source = Miniatura(projeto.GeometriaDaTesoura, 170, 60),
                Width = 170, Height = 60 });
            coluna.Children.Add(new TextBlock { Text =
                $"{projeto.LarguraM:0.##} × {projeto.ComprimentoM:0.##} m, pé-direito {projeto.PeDireitoM:0.##} m",
                FontSize = 11, Foreground = (Brush)FindResource("TextoApagado"),
                TextAlignment = TextAlignment.Center });
        }
        catch { coluna.Children.Add(new Border { Height = 60 }); }
        coluna.Children.Add(new TextBlock { Text = Path.GetFileNameWithoutExtension(arquivo),
            TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0) });
        var botao = new Button { Content = coluna, Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 8, 8),
            ToolTip = $"{arquivo}\nalterado em {File.GetLastWriteTime(arquivo):dd/MM/yyyy HH:mm}" };
        botao.Click += (_, _) =>
        {
            // _noInicio is cleared only after PodeDescartar agrees, and before the file is opened.
            if (!PodeDescartar()) return;
            _noInicio = false;
            AbrirArquivo(arquivo);
        };
        return botao;
    }

    /// <summary>
    /// Keeps the recent list most-recent-first with no duplicate paths.
    /// </summary>
    private void AnotarRecente(string caminho)
    {
        if (RodandoEmTeste) return;     // os testes de tela não gravam nas configurações do usuário
        try
        {
            var s = AppSettings.Carregar();
            // Any existing entry for the same path, compared case-insensitively, is removed before
            // inserting at the front. Reopening a file moves it up instead of adding a second
            // entry.
            s.CalculosRecentes.RemoveAll(c => string.Equals(c, caminho, StringComparison.OrdinalIgnoreCase));
            s.CalculosRecentes.Insert(0, caminho);
            // Trims the tail to the limit. If the limit were 8 and the list held 9 entries,
            // RemoveRange(8, 1) drops the oldest one.
            if (s.CalculosRecentes.Count > TetoDosRecentes) s.CalculosRecentes.RemoveRange(TetoDosRecentes, s.CalculosRecentes.Count - TetoDosRecentes);
            s.Salvar();
        }
        catch { }
    }

    internal int LigacaoVistaDeTeste => _ligacaoVista;

    // O detalhe de uma ligação, renderizado fora da tela: o teste vê a pixelagem.
    internal SkiaSharp.SKBitmap DesenharLigacaoDeTeste(int largura = 800, int altura = 560)
    {
        // The caller receives the bitmap and is responsible for disposing it. Only the canvas is
        // disposed here.
        var pixels = new SkiaSharp.SKBitmap(largura, altura, false);
        using var canvas = new SkiaSharp.SKCanvas(pixels);
        DesenharLigacao(canvas, new SkiaSharp.SKRect(0, 0, largura, altura));
        return pixels;
    }

    // O detalhe de cada ligação: as escolhas de parafuso, solda e transporte da tesoura, e o
    // resultado conferido combinação a combinação, com os avisos de cada ligação e o atalho para
    // a calculadora de ancoragem quando há chumbadores.
    private void MontarLigacoes()
    {
        Titulo("Ligações");
        Explicacao("Cada ligação sai dimensionada com os esforços da análise, combinação a " +
            "combinação: o nó da tesoura (chapa de nó pela largura de Whitmore, a solda ou os " +
            "parafusos, o rasgamento), as emendas do banzo onde a fabricação parte a peça, o " +
            "apoio da tesoura no pilar (chumbadores pela NBR 9062 e a ancoragem pela NBR 6118), " +
            "o joelho e a cumeeira da alma cheia (chapa de topo com o efeito de alavanca), a base " +
            "do pilar metálico com a chave de cisalhamento quando precisa, e o apoio da terça. As " +
            "chapas e os parafusos vão à lista de material e ao custo — não há mais estimativa de " +
            "ligações.");
        Subtitulo("Escolhas");
        // The connection-type, bolt and electrode choices call ProjetoMudou after replacing the
        // record. The two transport choices further down only replace it.
        this.Escolha("Barras de alma na chapa de nó", Enum.GetValues<LigacaoDosNos>(),
            _projeto.LigacaoDosNos,
            q => q == LigacaoDosNos.Soldada ? "Soldadas (na fábrica)" : "Parafusadas (montagem no campo)",
            r =>
            {
                _projeto = _projeto with { LigacaoDosNos = r };
                ProjetoMudou();
            }, largura: 280, invalidaResultado: true);
        // The anchor-bolt class is left out of the bolt list. A stored name not found in the
        // catalogue is shown as A325.
        this.Escolha("Parafusos", ClasseDeParafuso.Catalogo.Where(c => c != ClasseDeParafuso.ChumbadorA36).ToList(),
            ClasseDeParafuso.Catalogo.FirstOrDefault(c => c.Nome == _projeto.ClasseDoParafuso) ?? ClasseDeParafuso.A325,
            c => c.Nome, c =>
            {
                _projeto = _projeto with { ClasseDoParafuso = c.Nome };
                ProjetoMudou();
            }, largura: 200, invalidaResultado: true);
        this.Escolha("Diâmetro do parafuso", DiametrosDoParafuso,
            DiametrosDoParafuso.MinBy(d => Math.Abs(d - _projeto.DiametroDoParafusoMm)),
            d => d <= 0 ? "Automático (por ligação)" : "ø" + BitolaDeParafuso.DoDiametroMm(d).Nome,
            d =>
            {
                _projeto = _projeto with { DiametroDoParafusoMm = d };
                ProjetoMudou();
            }, "o da aba da terça é sempre 1/2\"; os chumbadores são escolhidos à parte", largura: 220, invalidaResultado: true);
        this.Escolha("Eletrodo", Eletrodo.Catalogo,
            Eletrodo.Catalogo.FirstOrDefault(e => e.Nome == _projeto.Eletrodo) ?? Eletrodo.E70,
            e => e.Nome, e =>
            {
                _projeto = _projeto with { Eletrodo = e.Nome };
                ProjetoMudou();
            }, largura: 160, invalidaResultado: true);
        Subtitulo("Transporte da tesoura");
        var opcoesPecas = new List<int> { 0, 1, 2, 3, 4, 5, 6 };
        // 0 means automatic and 1 means a single piece. The stored value is clamped to 0–6 only
        // for display.
        this.Escolha("Em quantas peças a tesoura vai para a obra", opcoesPecas,
            Math.Clamp(_projeto.PecasDaTesoura, 0, 6),
            n => n switch { 1 => "Inteira", 0 => "Automático (pelo maior caminhão da fábrica)",
                _ => $"{n} peças" },
            n => _projeto = _projeto with { PecasDaTesoura = n },
            "as emendas ficam nas divisões iguais, no nó mais perto, e são dimensionadas ali; o caminhão é a escolha da fábrica (etapa Fabricação)",
            largura: 320, invalidaResultado: true);
        this.Escolha("União das peças na obra", Enum.GetValues<UniaoDasPecas>(), _projeto.UniaoDasPecas,
            u => u == UniaoDasPecas.Parafusada ? "Parafusada (talas nos banzos)" : "Soldada (penetração total na obra)",
            u => _projeto = _projeto with { UniaoDasPecas = u },
            "soldada pede soldador qualificado e inspeção na obra; parafusada monta sem solda",
            largura: 320, invalidaResultado: true);
        // Without a result the step ends after the choices. A stale result is still listed, but
        // under a warning.
        if (_calculado?.Ligacoes is not { } ligacoes) return;
        if (_desatualizado) Alerta("O resultado abaixo é de antes da última mudança. Calcule de " +
            "novo (F5).");
        Subtitulo("Resultado");
        Explicacao($"{ligacoes.Itens.Count} ligações diferentes; chapas " +
            $"{ligacoes.MassaDeChapasKg:0} kg, {ligacoes.Parafusos} parafusos " +
            $"({ligacoes.MassaDeParafusosKg:0} kg)" +
            (ligacoes.Chumbadores > 0 ? $", {ligacoes.Chumbadores} chumbadores" : "") + " — " +
            (ligacoes.Passa ? "todas passam" : "HÁ LIGAÇÃO QUE NÃO PASSA") + ".");
        // The number of connections can shrink after a recalculation, so the shared index is
        // clamped. With an empty list it becomes 0.
        _ligacaoVista = Math.Clamp(_ligacaoVista, 0, Math.Max(0, ligacoes.Itens.Count - 1));
        this.Escolha("Ver o detalhe de", Enumerable.Range(0, ligacoes.Itens.Count).ToList(),
            _ligacaoVista,
            i => $"{ligacoes.Itens[i].Nome} ({ligacoes.Itens[i].Aproveitamento:P0})",
            i => { _ligacaoVista = i; Desenho.InvalidateVisual(); }, largura: 420, invalidaResultado: true);
        foreach (var ligacao in ligacoes.Itens)
        {
            Subtitulo(ligacao.Nome);
            Explicacao($"{ligacao.Quantidade} no galpão — {ligacao.Resumo} — " +
                $"{ligacao.Aproveitamento:P0} {(ligacao.Passa ? "OK" : "NÃO PASSA")}.");
            foreach (var verificacao in ligacao.Verificacao.Verificacoes)
                Explicacao($"• {verificacao.Nome}: {verificacao.Aproveitamento:P0} — " +
                    $"{verificacao.Detalhe}");
            foreach (var aviso in ligacao.Verificacao.Avisos)
                Alerta("• " + aviso, grave: false);
            // Os chumbadores saem da ligação: a calculadora de ancoragem abre com ela.
            if (ligacao.Ancoragem is { } ancoragem)
                Botao("Abrir na calculadora de ancoragem", () => JanelaDaAncoragem.AbrirComLigacao(
                        ancoragem.Ligacao, this),
                    "a planta, os cortes, a memória de cada modo da EN 1992-4 e a prancha do detalhe — " +
                    "para conferir ou ajustar à mão");
        }
        // General warnings for the whole set come after the per-connection sections.
        foreach (var aviso in ligacoes.Avisos) Alerta(aviso, grave: false);
    }

    private void DesenharLigacao(SKCanvas canvas, SKRect area)
    {
        canvas.Clear(_renderer.Fundo);
        // The pattern requires at least one item, so a result with no connections is treated like
        // no result and gets the same prompt.
        if (_calculado?.Ligacoes is not { Itens.Count: > 0 } ligacoes)
        {
            LegendaDaVista.Text = "calcule (F5) para ver as ligações";
            return;
        }
        // The index is clamped again here because drawing can happen before MontarLigacoes has
        // clamped it against a new result.
        var ligacao = ligacoes.Itens[Math.Clamp(_ligacaoVista, 0, ligacoes.Itens.Count - 1)];
        LegendaDaVista.Text = ligacao.Nome + " — " + ligacao.Resumo;
        DesenharDetalhe(canvas, area, ligacao.Desenho, _renderer.Fundo, _renderer.Tinta,
            _renderer.Apagado);
    }
}
