using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using NordaVex.Ai;
using NordaVex.Core.Model;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Building;
using NordaVex.Structural.Reporting;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Runtime.InteropServices;
using NordaVex.App.Licenca;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Fabricacao;
using static NordaVex.Structural.Building.GalpaoEspacial;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural : Window
{
    private NordaVex.App.Structural.Formularios.PaletaDeBusca? _busca;

    private NordaVex.Structural.Custos.VariacaoDoEstudo _variacao;
    private System.Collections.Generic.IReadOnlyList<NordaVex.Structural.Custos.Alternativa>? _alternativas;
    private Dictionary<NordaVex.Structural.Custos.Alternativa, string>? _jsonDasAlternativas;
    private CancellationTokenSource? _estudoEmCurso;
    private NordaVex.Structural.Custos.Alternativa? _alternativaEscolhida;
    private TextBox? _itemDaProcuraSinapi;
    private const int TetoDoHistorico = 100;
    private ProjetoDeGalpao? _ultimoProjeto;
    private bool _voltandoNoHistorico;
    private EditorDeTesoura? _editor;
    private SKPoint? _arrastoDoEditor;
    private bool _remontarAgendado;
    private CheckBox? _caixaDaSimetria;
    private Button? _botaoDesfazer;
    private Button? _botaoRefazer;
    private bool _solido3D;
    private (ModeloEspacial, bool, Galpao3DSolido.Vista)? _malha3D;
    private GalpaoEspacialCalculado? _espacial;
    private ModeloEspacial? _modeloEspacialDaPrevia;
    private int? _barra3DEscolhida;
    private CancellationTokenSource? _espacoEmCurso;
    private Point? _arrasto3D;
    private bool _arrastou3D;
    private FabricacaoDoGalpao? _fabricacao;
    private (FabricacaoDoGalpao, NordaVex.Core.Model.Document, JogoDePranchas)? _pranchasDaPrevia;
    private int _folhaNaPrevia;
    private (int folha, int largura, int altura, FabricacaoDoGalpao fabricacao, SKImage imagem)? _imagemDaFolha;
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
    private NordaVex.App.Structural.Formularios.CamposDoFormulario? _campos;
    private static readonly (string Nome, double KnM2)[] Coberturas =
        [("Telha de aço simples", 0.05), ("Telha termoacústica (sanduíche)", 0.12), ("Fibrocimento", 0.18)];
    private static readonly IReadOnlyList<string> NomesDeSolo = Enum.GetValues<NordaVex.Structural.Design.Concrete.TipoDeSolo>()
        .Select(NordaVex.Structural.Design.Concrete.EstacaPeloSpt.Nome).ToList();
    private const int TetoDosRecentes = 8;
    private bool _noInicio;
    private int _ligacaoVista;
    private static readonly double[] DiametrosDoParafuso =
        [0, .. NordaVex.Structural.Design.Connections.BitolaDeParafuso.Catalogo.Select(b => b.Diametro * 1000)];
    private GalpaoCalculado? _calculoAnterior;
    private IReadOnlyList<NordaVex.Structural.Custos.SugestaoTestada>? _sugestoes;
    private GalpaoCalculado? _sugestoesDe;
    private CancellationTokenSource? _sugestoesRodando;
    private bool _vista3D;
    private (ModeloEspacial, GalpaoEspacialCalculado, Galpao3DSolido.Vista)? _malhaColorida;
    private GalpaoCalculado? _calculado;
    private NordaVex.Structural.Reporting.Memorial? _memorial;
    private bool _desatualizado;
    private string? _caminho;
    private string? _salvo;
    private int? _barraEscolhida;
    private (ProjetoDeGalpao Projeto, NordaVex.Structural.Building.GalpaoEstrutural.ModeloDoGalpao Modelo)? _previa;
    private NordaVex.App.Structural.Formularios.ListaDeFases<EtapaDoCalculo> _lista;
    internal static readonly IReadOnlyList<NordaVex.App.Structural.Formularios.FaseDaLista<EtapaDoCalculo>> Fases =
    [
        new("Projeto", [EtapaDoCalculo.Projeto]),
        new("Modelo", [EtapaDoCalculo.Geometria, EtapaDoCalculo.Tesoura, EtapaDoCalculo.EditarTesoura, EtapaDoCalculo.Perfis,
            EtapaDoCalculo.Cargas, EtapaDoCalculo.Vento, EtapaDoCalculo.PilarEFundacao, EtapaDoCalculo.PonteRolante,
            EtapaDoCalculo.Mezanino, EtapaDoCalculo.Ligacoes, EtapaDoCalculo.Seguranca]),
        new("Resultado", [EtapaDoCalculo.Resultados, EtapaDoCalculo.Espaco]),
        new("Obra", [EtapaDoCalculo.ListaDeMaterial, EtapaDoCalculo.Custo, EtapaDoCalculo.Fabricacao]),
    ];
    private IReadOnlyDictionary<int, double>? _aproveitamentos;
    private IReadOnlyDictionary<int, (double, double)>? _envoltoria;
    private const string Envoltoria = "envoltoria";
    private const string MaisSevera = "mais-severa";

    private void AoBuscar(object sender, RoutedEventArgs e) => AbrirBusca();

    private void AbrirBusca()
    {
        // The palette is built on first use and reused, but the entry list is passed as a method,
        // so each opening sees the current stages.
        _busca ??= new NordaVex.App.Structural.Formularios.PaletaDeBusca(
            (UIElement)Content, EntradasDaBusca);
        _busca.Abrir();
    }

    internal System.Collections.Generic.IReadOnlyList<NordaVex.App.Structural.Formularios.EntradaDaBusca>
        BuscarDeTeste(string texto)
        => Formularios.PaletaDeBusca.Buscar(EntradasDaBusca(), texto);

    internal bool CalculandoDeTeste => _calculando;

    internal void InterromperDeTeste() => Interromper();

    internal EtapaDoCalculo EtapaDeTeste => _etapa;

    internal void LigarRecalculoAutomaticoDeTeste(bool ligar) => _recalculoAutomatico = ligar;

    internal Task<bool> CalcularEmSegundoPlanoDeTeste(bool pedido = true) => CalcularEmSegundoPlano(pedido);

    internal Task<bool> RecalcularSozinhoDeTeste() => RecalcularSeDesatualizado();

    /// <summary>Palavras extras que cada tela responde, para a busca achar um
    /// campo pelo nome do assunto.</summary>
    private static string PalavrasDa(EtapaDoCalculo e) => e switch
    {
        EtapaDoCalculo.Projeto => "obra cliente responsável arquivo salvar abrir normas manual de validação",
        EtapaDoCalculo.Geometria => "largura vão comprimento pé-direito águas inclinação terças espaçamento pórticos",
        EtapaDoCalculo.Cargas => "telha cobertura peso sobrecarga painéis solares forro carga pendurada talha monovia",
        EtapaDoCalculo.Vento => "vento V0 velocidade cidade isopleta S1 S2 S3 categoria classe rugosidade Cpe Cpi portão abertura dominante",
        EtapaDoCalculo.Tesoura => "forma trapezoidal triangular banzos paralelos arco shed lanternim alma cheia diagonais Howe Pratt Warren Fink belga painéis cocho calha beiral",
        EtapaDoCalculo.EditarTesoura => "editar nós barras desenhar simetria mover dividir",
        EtapaDoCalculo.Perfis => "perfil perfis banzo diagonal montante terça grupo automático lista da fábrica encaixe U Ue cantoneira tubo aço A36",
        EtapaDoCalculo.PilarEFundacao => "pilar concreto metálico seção cálice estaca sondagem SPT bloco fundação base engastada placas fechamento fluência deslocamento topo",
        EtapaDoCalculo.PonteRolante => "ponte rolante viga de rolamento consolo trilho fadiga frenagem",
        EtapaDoCalculo.Mezanino => "mezanino laje alveolar duplo T viga protendida cordoalha vibração piso",
        EtapaDoCalculo.Ligacoes => "ligações ligação chapa parafuso solda nó emenda chumbador apoio peças transporte",
        EtapaDoCalculo.Seguranca => "incêndio TRRF durabilidade agressividade cobrimento proteção",
        EtapaDoCalculo.Resultados => "resultado aproveitamento verificação momento normal deformação reações barra memória de cálculo fundação cargas",
        EtapaDoCalculo.Espaco => "3D espaço contraventamento conferir imagem proposta mão-francesa escoras oitão empena longarinas",
        EtapaDoCalculo.ListaDeMaterial => "aço kg lista de material pintura massa",
        EtapaDoCalculo.Custo => "custo orçamento preço alternativas estudo comparar proposta sistema de gestão ERP",
        EtapaDoCalculo.Fabricacao => "fabricação marcas plano de corte NC1 pranchas armação fábrica DSTV",
        _ => "",
    };

    /// <summary>As entradas que a busca rápida (Ctrl+P) oferece: cada tela por
    /// nome e os atalhos do que se faz todo dia.</summary>
    private System.Collections.Generic.IReadOnlyList<NordaVex.App.Structural.Formularios.EntradaDaBusca>
        EntradasDaBusca()
    {
        // Each stage becomes an entry whose extra search words come from PalavrasDa; stages
        // missing from that switch get an empty string and match by name only.
        var entradas = _lista.Etapas.Select(e => new NordaVex.App.Structural.Formularios.EntradaDaBusca(
            NomeDaEtapa(e), "etapa · " + _lista.FaseDe(e), PalavrasDa(e), () => MostrarEtapa(e))).ToList();

        // The fixed actions come after the stages, so for equal matches the stage entries are
        // listed first.
        entradas.AddRange(new[]
        {
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Calcular", "ação · F5", "calcular dimensionar rodar", PedirCalculo),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Pacote do projeto", "ação", "pacote entregar pasta tudo memorial pranchas nc1 proposta",
                () => EscolherPastaDoPacote()),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Nova revisão", "ação", "revisão rev versão histórico",
                () => MostrarEtapa(EtapaDoCalculo.Projeto)),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Memorial em PDF", "ação", "memorial pdf relatório imprimir",
                () => AoGerarMemorial(this, new RoutedEventArgs())),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Desenhar no NordaVex", "ação", "desenho cad prancha galpão",
                () => AoDesenhar(this, new RoutedEventArgs())),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Conferir no espaço (3D)", "ação", "3d espaço contraventamento",
                () => { MostrarEtapa(EtapaDoCalculo.Espaco); ConferirNoEspaco(); }),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Salvar", "ação · Ctrl+S", "salvar gravar arquivo", () => Salvar()),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Salvar como…", "ação · Ctrl+Shift+S", "salvar como outro nome", () => Salvar(true)),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Abrir…", "ação · Ctrl+O", "abrir arquivo raltavik", Abrir),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Novo cálculo", "ação · Ctrl+N", "novo galpão em branco", Novo),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Início", "ação", "início assistente modelos recentes começar", MostrarInicio),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Desfazer", "ação · Ctrl+Z", "desfazer voltar", () => DesfazerProjeto()),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Refazer", "ação · Ctrl+Y", "refazer", () => RefazerProjeto()),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Estrutura livre", "ação", "pergolado portão grade escada modelos prontos livre",
                () => App.AbrirEstruturaLivre(null, null)),
            new NordaVex.App.Structural.Formularios.EntradaDaBusca(
                "Ligação aço × concreto", "ação",
                "chumbador ancoragem parabolt hardbolt químico chapa de base inserto cone borda",
                () => App.AbrirLigacaoAcoConcreto(null)),
        });

        return entradas;
    }

    /// <summary>Recalcular sozinho: com a caixinha marcada, cada mudança agenda
    /// um novo cálculo.</summary>
    private bool _recalculoAutomatico;
    private DispatcherTimer? _relogioDoRecalculo;
    private static readonly TimeSpan PausaDoRecalculo = TimeSpan.FromSeconds(1);

    private void CarregarRecalculoAutomatico(AppSettings config)
    {
        // The checkbox is set after the field; if its change handler fires, it reads the same
        // value back.
        _recalculoAutomatico = config.RecalculoAutomatico;
        RecalcularSozinho.IsChecked = _recalculoAutomatico;
    }

    private void AoTrocarRecalculoAutomatico(object sender, RoutedEventArgs e)
    {
        _recalculoAutomatico = RecalcularSozinho.IsChecked == true;
        if (!RodandoEmTeste)
        {
            // Saving the preference is best effort; if the settings cannot be written, the choice
            // still holds for this session.
            try { var config = AppSettings.Carregar(); config.RecalculoAutomatico = _recalculoAutomatico; config.Salvar(); }
            catch { /* não conseguiu gravar: vale para esta sessão */ }
        }
        // Turning the option on schedules a recalculation at once, so a result already stale is
        // brought up to date without waiting for the next edit.
        if (_recalculoAutomatico) AgendarRecalculo();
    }

    /// <summary>F5 (e o clique no botão): calcula, ou interrompe o cálculo em
    /// curso — os dois botões viram um só.</summary>
    private void PedirCalculo()
    {
        // One button serves both actions: while a calculation runs, F5 or a click interrupts it
        // instead of queueing another.
        if (_calculando) Interromper();
        else CalcularEmSegundoPlano(true);
    }

    /// <summary>
    /// Manda a geração em curso largar o resultado. O cálculo é puro (só lê o
    /// projeto e devolve o resultado), então "interromper" é não esperar: o
    /// resultado que chegar depois é jogado fora pelo carimbo de geração.
    /// </summary>
    private int _geracaoDoCalculo;
    private bool _calculando;

    private void Interromper()
    {
        if (!_calculando) return;
        // Bumping the generation is the whole interruption: the background task keeps running, but
        // its result will fail the generation check and be dropped.
        _geracaoDoCalculo++;
        // The button and the flag are released at once, so the user can edit or ask again without
        // waiting for the abandoned task to finish.
        TerminarCalculo();
        StatusText.Text = "Cálculo interrompido.";
    }

    /// <summary>Agenda o recálculo automático: cada nova mudança reinicia a
    /// contagem, e só depois da pausa é que ele inicia — uma alteração por passo
    /// de carga não vira uma fila de cálculos.</summary>
    private void AgendarRecalculo()
    {
        // Tests drive the calculation directly, so the timer is never armed while running under
        // test, nor when automatic recalculation is off.
        if (!_recalculoAutomatico || RodandoEmTeste) return;
        _relogioDoRecalculo ??= CriarRelogio();
        // Stopping before starting restarts the countdown, so a burst of edits yields one
        // calculation, run a full pause after the last edit.
        _relogioDoRecalculo.Stop();
        _relogioDoRecalculo.Start();
    }

    private DispatcherTimer CriarRelogio()
    {
        // Background priority lets input and rendering on the dispatcher run before the
        // recalculation starts.
        var relogio = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = PausaDoRecalculo };
        relogio.Tick += (_, _) =>
        {
            // The timer is stopped on its first tick so it fires once per scheduling; only a later
            // edit arms it again.
            relogio.Stop();
            // The task is discarded on purpose: the tick handler cannot await, and failures of
            // interest surface through the status text.
            _ = RecalcularSeDesatualizado();
        };
        return relogio;
    }

    /// <summary>
    /// Recalcula sozinho quando a mudança pode valer a pena e o cálculo está
    /// parado.
    /// <para/>
    /// Não recalcula se há pendência no projeto (ninguém está dimensionando o
    /// que ainda não está desenhado) nem se o resultado já está em dia.
    /// </summary>
    private Task<bool> RecalcularSeDesatualizado()
    {
        // While the project reports a problem there is nothing to size, so automatic recalculation
        // does nothing and reports false.
        if (_projeto.Problema() is not null) return Task.FromResult(false);      // nada a dimensionar
        // A result that exists and is not stale needs no recalculation; with no result yet, the
        // calculation always runs.
        if (_calculado is not null && !_desatualizado) return Task.FromResult(false);   // já em dia
        return CalcularEmSegundoPlano(false);
    }

    /// <summary>
    /// Calcula em segundo plano, com o botão virando &quot;Interromper&quot;.
    /// <para/>
    /// O dimensionamento é puro (lê o projeto, devolve o resultado, com
    /// <c>CalcularDireto</c>), então roda numa tarefa em segundo plano sem
    /// tocar na tela.
    /// </summary>
    /// <param name="pedido">O usuário pediu (botão/F5): o cálculo sozinho pode
    /// passar por cima de um cálculo que ele interrompeu, o pedido não.</param>
    /// <returns>Se o cálculo terminou (<c>false</c> = cancelado, e <c>CalcularDepois</c>
    /// não roda).</returns>
    private async Task<bool> CalcularEmSegundoPlano(bool pedido)
    {
        // o portão vale também para o cálculo em segundo plano
        if (PortaoDoRaltaVik.Recusa("calcular") is { } recusa) { StatusText.Text = recusa; return false; }
        ComecarCalculo(pedido);
        // Each call takes a new generation number; the result below is adopted only if no later
        // calculation or interruption has bumped the counter since, so a slow task finishing late
        // can never overwrite newer results.
        var geracao = ++_geracaoDoCalculo;
        // The project is captured before the await, so the background task sizes the state as it
        // was when the calculation started, even if the user edits it meanwhile.
        var projeto = _projeto;
        try
        {
            var calculado = await Task.Run(new CalculoEmSegundoPlano { entrada = projeto }.Calcular);

            // A geração muda a cada novo cálculo E a cada cancelamento: se a
            // tarefa foi cancelada e o usuário já pediu outro cálculo, este
            // resultado velho não entra por cima dele.
            if (geracao != _geracaoDoCalculo) return false;

            // The stale flag is cleared before the result is adopted, so anything triggered while
            // adopting sees the result as current.
            _desatualizado = false;
            AdotarCalculo(calculado, projeto);
            // O custo torna a calcular sempre que as contas de baixo o fazem:
            // uma ligação nova ou um preço que mudou não podem deixar o
            // orçamento da geração anterior para trás.
            MontarCusto();
            // The calculation is marked finished only after the result and the cost are in place,
            // so the button keeps showing "Interromper" until the screen reflects the new numbers.
            TerminarCalculo();
            FocarNaVerificaoMaisCarregada();
            // This runs only on a successful, current result; a cancelled or superseded
            // calculation returns false and skips it.
            CalcularDepois();

            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancellation that belongs to an older generation must leave the button and status
            // alone, because a newer calculation now owns them.
            if (geracao != _geracaoDoCalculo) return false;
            TerminarCalculo();
            StatusText.Text = "Cálculo interrompido.";
            MostrarResultadosPossiveis();   // o que já existia continua valendo
            return false;
        }
        catch (Exception erro)
        {
            if (geracao != _geracaoDoCalculo) return false;
            TerminarCalculo();
            StatusText.Text = "Não deu para calcular: " + erro.Message;
            MostrarResultadosPossiveis();   // o que já existia continua valendo
            return false;
        }
    }

    private void ComecarCalculo(bool pedido)
    {
        _calculando = true;
        BotaoCalcular.Content = "Interromper  (F5)";
        StatusText.Text = pedido ? "Calculando…" : "Recalculando com os dados novos…";
    }

    private void TerminarCalculo()
    {
        _calculando = false;
        BotaoCalcular.Content = "Calcular  (F5)";
    }

    /// <summary>O item da lista de postos que deixa o posto de chuva em
    /// branco.</summary>
    private const string SemPosto = "(nenhum posto escolhido)";

    private void MontarCalha()
    {
        Subtitulo("Calhas do geminado (NBR 10844)");
        Explicacao("A água de duas tesouras vizinhas desce para a calha do meio, que fica no cocho. Escolha o posto de chuva mais parecido com a obra (ou digite a intensidade) e a seção da calha; o programa confere se ela escoa.");

        DadosDaCalha calha = _projeto.Calha;
        var postos = new List<string> { SemPosto };
        // The sentinel goes first so "no station" is always offered, and choosing it stores an
        // empty name rather than the sentinel text.
        postos.AddRange(Core.Hidro.Pluvial.ChuvasIntensas.Keys);
        Escolha<string>("Posto de chuva (Tabela 5)", postos,
            calha.Posto.Length > 0 ? calha.Posto : SemPosto, p => p,
            p => TrocarCalha(_projeto.Calha with { Posto = p == SemPosto ? "" : p }),
            "chuva de 5 min e retorno de 5 anos; Naviraí e Campo Grande não constam: escolha o mais parecido", 300d);

        Numero("Intensidade digitada, mm/h (0 = usar o posto)", calha.IntensidadeMmH,
               v => TrocarCalha(_projeto.Calha with { IntensidadeMmH = v }),
               "vale mais que o posto");
        Numero("Largura da calha, m", calha.LarguraM,
               v => TrocarCalha(_projeto.Calha with { LarguraM = v }),
               "a largura do cocho");
        Numero("Altura útil da lâmina, m", calha.AlturaUtilM,
               v => TrocarCalha(_projeto.Calha with { AlturaUtilM = v }),
               "até onde a água pode subir, já descontada a folga");
        // Slope is stored as a fraction and shown as a percent, e.g. 0.005 stored is shown as 0.5.
        Numero("Declividade da calha, %", calha.Declividade * 100d,
               v => TrocarCalha(_projeto.Calha with { Declividade = v / 100d }),
               "no mínimo 0,5%");
        Escolha<int>("Saídas da calha", new[] { 1, 2 }, calha.Saidas,
                     n => n == 1 ? "Uma (numa ponta)" : "Duas (uma em cada ponta)",
                     n => TrocarCalha(_projeto.Calha with { Saidas = n }), "", 220d);

        // Gutter sizing needs a complete project, so the inputs stay editable but no result is
        // shown while a problem is pending.
        if (_projeto.Problema() is not null) return;
        var dimensionado = CalhasDoGeminado.Dimensionar(_projeto);
        var critica = dimensionado.Critica;
        // With no critical gutter there is nothing to report, so the method stops after the
        // inputs.
        if (critica is null) return;

        Explicacao($"Chuva: {dimensionado.IntensidadeMmH:0} mm/h ({dimensionado.OrigemDaChuva}). " +
                   $"Calha mais carregada: {critica.Nome}, {critica.VazaoLMin:0} L/min numa saída, " +
                   $"capacidade {critica.CapacidadeLMin:0} L/min ({critica.Aproveitamento * 100:0}%).");
        if (!dimensionado.Passa)
        {
            // A null width means no width up to 1.5 m carries the design rain at the given water
            // depth, hence the other advice.
            string conselho = dimensionado.LarguraDoCochoM(calha) is { } largura
                ? $"A calha NÃO escoa a chuva de projeto. Com a mesma altura de lâmina precisa de {largura * 100:0} cm de largura."
                : "A calha NÃO escoa a chuva de projeto nem com 1,5 m de largura: use duas saídas ou mais altura útil.";
            Alerta(conselho, true);
        }
        // This warning is independent of pass or fail: a gutter that passes under the reference
        // rain still needs a real station.
        if (dimensionado.ChuvaEhReferencia)
            Alerta("A chuva é REFERÊNCIA (150 mm/h): escolha um posto da Tabela 5 antes de assinar.");
    }

    internal TabelaDeCustos CustosDeTeste => _custos;

    /// <summary>O orçamento do último cálculo sob os preços em vigor.</summary>
    internal NordaVex.Structural.Custos.OrcamentoDoGalpao? OrcamentoDeTeste => OrcamentoAtual();

    internal System.Collections.Generic.IReadOnlyList<NordaVex.Structural.Custos.Alternativa>
        AlternativasDeTeste => _alternativas;

    internal void MudarPrecoDeTeste(string nome, double valor) => AplicarPreco(nome, valor);

    internal void AtualizarCustosDoErpDeTeste(Core.Quantities.CompositionLibrary erp) => AplicarErp(erp);

    internal void CompararAlternativasDeTeste(NordaVex.Structural.Custos.VariacaoDoEstudo variacao)
    {
        _variacao = variacao;
        var estudo = NordaVex.Structural.Custos.EstudoDeAlternativas
            .Comparar(_projeto, variacao, _custos);
        // The test path compares synchronously and adopts the study with zero elapsed time,
        // skipping the background run and its cancellation.
        AdotarEstudo(estudo, TimeSpan.Zero, false);
    }

    internal void UsarAlternativaDeTeste(NordaVex.Structural.Custos.Alternativa a) => UsarAlternativa(a);

    internal NordaVex.Structural.Custos.VariacaoDoEstudo VariacaoDeTeste => _variacao;

    internal bool GravarPropostaDeTeste(string caminho) => GravarProposta(caminho);

    internal bool GravarOrcamentoDeTeste(string caminho) => GravarOrcamentoCsv(caminho);

    internal bool GravarParaOSistemaDeTeste(string caminho) => GravarParaOSistemaDeGestao(caminho);

    /// <summary>Canvas em branco no tamanho do gráfico de custo, para os testes
    /// o desenharem.</summary>
    internal SkiaSharp.SKBitmap DesenharGraficoDeTeste(int largura = 800, int altura = 500)
    {
        // The bitmap is returned to the caller, who owns and must dispose it; only the canvas is
        // disposed here.
        var imagem = new SkiaSharp.SKBitmap(largura, altura, false);
        using var canvas = new SkiaSharp.SKCanvas(imagem);
        DesenharGraficoDeCusto(canvas, new SkiaSharp.SKRect(0, 0, largura, altura));
        return imagem;
    }

    /// <summary>A tabela de preços do usuário (guardada entre sessões).</summary>
    private static string CaminhoDosCustos =>
        Path.Combine(AppSettings.Pasta, "custos.json");

    /// <summary>A tabela de preços de fábrica: a padrão com licença interna,
    /// em branco sem ela.</summary>
    internal static NordaVex.Structural.Custos.TabelaDeCustos PadraoDosCustos =>
        Licenciamento.Atual.Interno
            ? NordaVex.Structural.Custos.TabelaDeCustos.Padrao
            : NordaVex.Structural.Custos.TabelaDeCustos.SemPrecos;

    internal static NordaVex.Structural.Custos.TabelaDeCustos CarregarCustos()
    {
        try
        {
            // A saved table is read on top of the factory defaults passed in, and with no saved
            // file the defaults are used as they are.
            return File.Exists(CaminhoDosCustos)
                ? NordaVex.Structural.Custos.TabelaDeCustos.DeJson(
                    File.ReadAllText(CaminhoDosCustos), PadraoDosCustos)
                : PadraoDosCustos;
        }
        catch (Exception)
        {
            // A tabela guardada que não se lê cai no padrão.
            return PadraoDosCustos;
        }
    }

    private void GravarCustos()
    {
        try
        {
            // The settings folder may not exist on first run, so it is created before writing.
            Directory.CreateDirectory(AppSettings.Pasta);
            // UTF-8 is written without a byte order mark, so the file starts directly with the
            // JSON text.
            File.WriteAllText(CaminhoDosCustos, _custos.ParaJson(), new System.Text.UTF8Encoding(false));
        }
        catch (Exception erro)
        {
            // A failed save is reported in the status bar and not thrown; the prices in memory
            // stay in effect for this session.
            StatusText.Text = "Não deu para gravar a tabela de custos: " + erro.Message;
        }
    }

    /// <summary>O orçamento dos cálculos de hoje sob a tabela de preços em
    /// vigor (<c>null</c> antes de calcular: não há de que orçar).</summary>
    private NordaVex.Structural.Custos.OrcamentoDoGalpao? OrcamentoAtual() =>
        _calculado is null
            ? null
            : NordaVex.Structural.Custos.Orcamento.Calcular(_calculado, _custos);

    // ---- Custo e proposta comercial ----
    private void MontarCusto()
    {
        // The budget is built first, then the alternatives study, then the price table, in that
        // order each time costs are rebuilt.
        MontarOrcamento();
        MontarEstudo();
        MontarTabelaDeCustos();
    }
}
