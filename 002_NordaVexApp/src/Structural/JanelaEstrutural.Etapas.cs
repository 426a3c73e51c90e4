using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App;
using NordaVex.App.Dialogs;
using NordaVex.App.Structural.Formularios;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Reporting;
using Microsoft.Win32;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPoint = System.Windows.Point;

namespace NordaVex.App.Structural;

/// <summary>A janela do calculadora do galpão.</summary>
public partial class JanelaEstrutural : Window
{
    /// <summary>
    /// The cost table and the fabrication options are loaded once, when the window is created.
    /// </summary>
    private TabelaDeCustos _custos = CarregarCustos();
    private readonly List<ProjetoDeGalpao> _desfazer = new();
    private readonly List<ProjetoDeGalpao> _refazer = new();
    private readonly Dictionary<FerramentaDoEditor, System.Windows.Controls.Primitives.ToggleButton> _botoesDeFerramenta = new();
    private readonly Galpao3DRenderer _renderer3D = new();
    private bool _telha3D = true;
    private OpcoesDoGalpaoEspacial _opcoesDoEspaco = new();
    private OpcoesDeFabricacao _opcoesDeFabricacao = CarregarOpcoesDeFabricacao();
    private RespostasDoAssistente _assistente = new();
    private IReadOnlyList<RevisaoDoCalculo> _revisoes = Array.Empty<RevisaoDoCalculo>();
    private readonly HashSet<string> _listasAbertas = new(StringComparer.OrdinalIgnoreCase);

    private ProjetoDeGalpao _projeto = ProjetoNovo();
    private string _calculadoDe = "";             // o JSON do projeto que o _calculado representa
    private readonly PorticoRenderer _renderer = new();
    private EtapaDoCalculo _etapa = EtapaDoCalculo.Geometria;   // por onde se começa

    // O cartão do memorial: quem fez e para quê obra. O engenheiro completa antes do PDF.
    private string _obra = "";
    private string _cliente = "";
    private string _responsavel = "";
    private float _pixelsPorDip = 1f;

    public JanelaEstrutural()
    {
        InitializeComponent();
        Activated += (_, _) => NordaVex.App.Suporte.CentralDeSuporte.ProgramaAtivo = "RaltaVik";
        // Two Loaded handlers are registered. This one runs first and marks the gated buttons
        // before the start page or the first step appears.
        Loaded += (_, _) => PortaoDoRaltaVik.Marcar(BotaoCalcular, BotaoSalvar, BotaoMemorial, BotaoDesenhar);
        MontarEtapas();
        MontarSeletoresDaVista();
        MontarBarraDoEditor();
        // O fundo do desenho: claro em tese; o escuro é opção, e fica na memória entre um cálculo e outro.
        var preferencias = AppSettings.Carregar();
        AplicarTemaDoDesenho(preferencias.FundoClaro);
        CarregarRecalculoAutomatico(preferencias);
        // The saved snapshot is taken after construction, so a fresh window does not open as
        // modified.
        _salvo = JsonCompleto();
        ZerarHistorico();
        AtualizarTitulo();
        Loaded += (_, _) =>
        {
            // Tests go straight to Geometria so that no start page is shown.
            if (RodandoEmTeste)
                MostrarEtapa(EtapaDoCalculo.Geometria);
            else
                MostrarInicio();
        };
    }

    // ---------- as etapas e a ordem em que se chega nelas ----------

    private void MontarEtapas()
    {
        _lista = new ListaDeFases<EtapaDoCalculo>(ListaDeEtapas, Fases, NomeDaEtapa, SinalDa);
        _lista.Escolheu += MostrarEtapa;
    }

    /// <summary>O que a lista mostra ao lado de cada etapa.</summary>
    private (SinalDaEtapa Sinal, string Dica) SinalDa(EtapaDoCalculo e)
    {
        // A stale result counts as no result for the structural steps, so their signs never show
        // checks from an older project. Resultados reads _calculado directly, so it can still tell
        // "stale" from "never calculated".
        var calc = _calculado is not null && !_desatualizado ? _calculado : null;
        switch (e)
        {
            case EtapaDoCalculo.Geometria:
                if (_projeto.Problema() is { } problema)
                    return (SinalDaEtapa.Reprova, problema);
                return (SinalDaEtapa.Nenhum, null);
            case EtapaDoCalculo.Tesoura:
            case EtapaDoCalculo.EditarTesoura:
            case EtapaDoCalculo.Perfis:
                return SinalDasEstruturas(ParteDoGalpao.Estrutura, calc);
            case EtapaDoCalculo.PilarEFundacao:
                return SinalDasEstruturas(ParteDoGalpao.PilarEFundacao, calc);
            case EtapaDoCalculo.PonteRolante:
                if (_projeto.Ponte is null)
                    return (SinalDaEtapa.Desligada, "O galpão está sem ponte rolante — ligue aqui");
                return SinalDasEstruturas(ParteDoGalpao.PonteRolante, calc);
            case EtapaDoCalculo.Mezanino:
                if (_projeto.Mezanino is null)
                    return (SinalDaEtapa.Desligada, "O galpão está sem mezanino — ligue aqui");
                return SinalDasEstruturas(ParteDoGalpao.Mezanino, calc);
            case EtapaDoCalculo.Ligacoes:
                return SinalDasEstruturas(ParteDoGalpao.Ligacoes, calc);
            case EtapaDoCalculo.Seguranca:
                return SinalDasEstruturas(ParteDoGalpao.Seguranca, calc);
            case EtapaDoCalculo.Resultados:
                // as contas do calculado já dizem se alguma verificação não passou
                if (_calculado is null)
                    return (SinalDaEtapa.Nenhum, "Ainda não calculado (F5)");
                if (_desatualizado)
                    return (SinalDaEtapa.Aviso, "Os dados mudaram depois do cálculo");
                if (!_calculado.Passa)
                    return (SinalDaEtapa.Reprova, "Há verificações não atendidas");
                return (SinalDaEtapa.Ok, "Todas as verificações atendidas");
            case EtapaDoCalculo.Espaco:
                if (calc is null)
                    return (SinalDaEtapa.Nenhum, null);
                var espacial = EspacialAtual();
                if (espacial is not null)
                {
                    if (!espacial.Passa)
                        return (SinalDaEtapa.Reprova, "A conferência no espaço não passa");
                    return (SinalDaEtapa.Ok, "Conferido no espaço");
                }
                // With no finished spatial check, the hint tells an analysis still in progress
                // apart from one never started.
                return (SinalDaEtapa.Aviso, _espacoEmCurso is not null ? "Conferindo no espaço…" : "Ainda não conferido no espaço");
            case EtapaDoCalculo.ListaDeMaterial:
            case EtapaDoCalculo.Custo:
            case EtapaDoCalculo.Fabricacao:
                // sem cálculo não tem o que listar/custar/fabricar
                if (calc is not null)
                    return (SinalDaEtapa.Ok, null);
                return (SinalDaEtapa.Nenhum, null);
            default:
                // Projeto, cargas e vento: sem sinal
                return (SinalDaEtapa.Nenhum, null);
        }
    }

    /// <summary>A barra no pé da etapa: calcular (F5) quando falta o cálculo, e seguir para a etapa seguinte.</summary>
    private void AcrescentarProximoPasso(EtapaDoCalculo etapa)
    {
        var proximo = new DockPanel { Margin = new Thickness(0, 22, 0, 8), LastChildFill = false };

        // só as fases de dados e de estrutura editam o projeto — as de resultado não pedem o cálculo daqui
        var bastaCalcular = _lista.FaseDe(etapa) is "Dados" or "Estrutura";
        if (bastaCalcular && (_calculado is null || _desatualizado))
        {
            var calcular = new Button { Content = "Calcular  (F5)", Padding = new Thickness(14, 5, 14, 5),
                FontWeight = FontWeights.SemiBold };
            calcular.Click += (_, _) => PedirCalculo();
            DockPanel.SetDock(calcular, Dock.Right);
            proximo.Children.Add(calcular);
        }

        // The last step has no next one, so no forward button is added there.
        if (_lista.Seguinte(etapa) is { } seguida)
        {
            var ir = new Button { Content = "Próximo: " + NomeDaEtapa(seguida) + "  →",
                Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0),
                ToolTip = $"Ir para a etapa {NomeDaEtapa(seguida)} ({_lista.FaseDe(seguida)})" };
            ir.Click += (_, _) => MostrarEtapa(seguida);
            DockPanel.SetDock(ir, Dock.Right);
            proximo.Children.Add(ir);
        }

        var divisoria = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0), Margin = new Thickness(0, 10, 0, 0),
            Child = proximo,
        };
        Formulario.Children.Add(divisoria);
        // The divider colour follows the theme resource, so it changes with the drawing
        // background.
        divisoria.SetResourceReference(Border.BorderBrushProperty, "LinhaDivisoria");
    }

    internal static string NomeDaEtapa(EtapaDoCalculo e) => e switch
    {
        EtapaDoCalculo.Projeto => "Projeto e arquivo",
        EtapaDoCalculo.Geometria => "Geometria do galpão",
        EtapaDoCalculo.Tesoura => "Sistema e tesoura",
        EtapaDoCalculo.EditarTesoura => "Editar a tesoura",
        EtapaDoCalculo.Perfis => "Perfis por grupo",
        EtapaDoCalculo.Cargas => "Cargas atuantes",
        EtapaDoCalculo.Vento => "Vento (NBR 6123)",
        EtapaDoCalculo.PilarEFundacao => "Pilar e fundação",
        EtapaDoCalculo.PonteRolante => "Ponte rolante",
        EtapaDoCalculo.Mezanino => "Mezanino",
        EtapaDoCalculo.Ligacoes => "Ligações",
        EtapaDoCalculo.Seguranca => "Incêndio e durabilidade",
        EtapaDoCalculo.Resultados => "Resultados",
        EtapaDoCalculo.Espaco => "Galpão em 3D",
        EtapaDoCalculo.ListaDeMaterial => "Lista de material",
        EtapaDoCalculo.Custo => "Custo e alternativas",
        EtapaDoCalculo.Fabricacao => "Fabricação",
        _ => e.ToString(),
    };

    private void MostrarEtapa(EtapaDoCalculo etapa)
    {
        _etapa = etapa;
        _noInicio = false;
        _lista.Selecionar(etapa);
        Formulario.Children.Clear();
        var editando = etapa == EtapaDoCalculo.EditarTesoura;
        // These steps use the drawing area for their own content, so the view-mode bar is hidden.
        // The editor bar shows only while editing the truss.
        BarraDaVista.Visibility = editando || etapa is EtapaDoCalculo.Ligacoes or EtapaDoCalculo.Espaco
            or EtapaDoCalculo.Custo or EtapaDoCalculo.Fabricacao ? Visibility.Collapsed : Visibility.Visible;
        BarraDoEditor.Visibility = editando ? Visibility.Visible : Visibility.Collapsed;
        // o que a etapa mostra puxa o modo de vista; o que o engenheiro escolhe na barra a outra etapa reconta
        // a etapa do vento pede os mapas de pressão; é dela que o Resultados costuma voltar —
        // e ali, com o vento já mostrado aqui, volta aos aproveitamentos
        if (etapa == EtapaDoCalculo.Vento)
            EscolherModo(ModoDeVista.Vento);
        else if (etapa == EtapaDoCalculo.Resultados && _calculado is not null
            && ModoAtual() is ModoDeVista.Vento)
            EscolherModo(ModoDeVista.Aproveitamento);
        switch (etapa)
        {
            case EtapaDoCalculo.Projeto: MontarProjeto(); break;
            case EtapaDoCalculo.Geometria: MontarGeometria(); break;
            case EtapaDoCalculo.Tesoura: MontarTesoura(); break;
            case EtapaDoCalculo.EditarTesoura: MontarEditor(); break;
            case EtapaDoCalculo.Perfis: MontarPerfis(); break;
            case EtapaDoCalculo.Cargas: MontarCargas(); break;
            case EtapaDoCalculo.Vento: MontarVento(); break;
            case EtapaDoCalculo.PilarEFundacao: MontarPilarEFundacao(); break;
            case EtapaDoCalculo.PonteRolante: MontarPonte(); break;
            case EtapaDoCalculo.Mezanino: MontarMezanino(); break;
            case EtapaDoCalculo.Ligacoes: MontarLigacoes(); break;
            case EtapaDoCalculo.Seguranca: MontarSeguranca(); break;
            case EtapaDoCalculo.Resultados: MontarResultados(); break;
            case EtapaDoCalculo.Espaco: MontarEspaco(); break;
            case EtapaDoCalculo.ListaDeMaterial: MontarListaDeMaterial(); break;
            case EtapaDoCalculo.Custo: MontarCusto(); break;
            case EtapaDoCalculo.Fabricacao: MontarFabricacao(); break;
        }
        AcrescentarProximoPasso(etapa);   // a passagem de uma etapa à seguinte numa só barra
        Desenho.InvalidateVisual();
    }

    private void ProjetoMudou()
    {
        AnotarNoHistorico();   // cada mudança vira uma versão anterior — é a dela que o Desfazer repõe
        // The staleness test compares the project JSON without the report card, so editing the
        // work name, client or engineer never makes the calculation stale.
        _desatualizado = _calculado is not null && JsonDoCalculo(_projeto) != _calculadoDe;
        BotaoMemorial.IsEnabled = _calculado is not null && !_desatualizado;
        // o desenho no NordaVex some igual — ele é feito com os perfis e a tesoura do cálculo
        BotaoDesenhar.IsEnabled = _calculado is not null && !_desatualizado;
        // The tooltip only appears for twin-span, parapet or lean-to buildings, whose drawing
        // differs from the calculated model.
        BotaoDesenhar.ToolTip = _projeto.Geminado || _projeto.Platibanda is not null || _projeto.Puxado is not null
            ? "Desenha no NordaVex os pórticos do geminado (uma tesoura por vão), a platibanda (pilar que continua acima do apoio) e o puxado (pilares de fora e cobertura; a viga inclinada fica só no RaltaVik)."
            : null;
        if (_desatualizado)
            StatusText.Text = "Os dados mudaram depois do cálculo: o resultado na tela é o de antes. Calcule de novo (F5).";
        // The title is refreshed on every change because the dirty marker compares against the
        // saved snapshot.
        AtualizarTitulo();
        _lista.Atualizar();           // os sinais das abas seguem o que houve no projeto
        Desenho.InvalidateVisual();
        // mudou o galpão e não há cálculo (ou o que havia ficou velho): o recálculo é automático
        if (_desatualizado || _calculado is null)
            AgendarRecalculo();
    }

    // calcular
    private void AoCalcular(object sender, RoutedEventArgs e) => PedirCalculo();

    /// <summary>Calcula; <c>true</c> se deu certo. O manual da automação não pergunta nada — a recusa vai para a barra.</summary>
    internal bool Calcular()
    {
        // o portão é a primeira coisa: manual ou automático
        if (PortaoDoRaltaVik.Recusa("calcular") is { } porDentro) { StatusText.Text = porDentro; return false; }

        // O problema sai do ProjetoDeGalpao: é o que vale.
        if (_projeto.Problema() is { } problema)
        {
            StatusText.Text = problema;
            if (!RodandoEmTeste) Dialogos.Alertar(this, problema, "RaltaVik");
            return false;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The calculation runs on the UI thread under a wait cursor. The finally block
            // restores the cursor even when the calculation throws.
            var calculado = CalculoDoGalpao.Calcular(_projeto);
            AdotarCalculo(calculado);
            StatusText.Text = calculado.Passa
                ? "Cálculo concluído: todas as verificações foram atendidas."
                : "Cálculo concluído: HÁ VERIFICAÇÕES NÃO ATENDIDAS — veja os Resultados.";
            // The list selection is moved first so the side list and the form agree on Resultados.
            _lista.Selecionar(EtapaDoCalculo.Resultados);
            MostrarEtapa(EtapaDoCalculo.Resultados);
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "O cálculo falhou: " + ex.Message;
            if (!RodandoEmTeste) Dialogos.Erro(this, ex.Message, "RaltaVik");
            return false;
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private void AdotarCalculo(GalpaoCalculado calculado, ProjetoDeGalpao? entrada = null)
    {
        // o cálculo que se está deixando fica guardado como o anterior
        if (_calculado is not null && !ReferenceEquals(_calculado, calculado))
            _calculoAnterior = _calculado;
        // Suggestions, the coloured mesh, the chosen bar and its envelope all derive from the old
        // result, so they are dropped before the new one is shown.
        _sugestoes = null;                       // o cálculo mudou: as sugestões antigas não valem mais
        _sugestoesDe = null;
        _malhaColorida = null;                   // a malha colorida do aproveitamento também é do cálculo antigo
        _calculado = calculado;
        _memorial = MemorialDoGalpao.Montar(calculado, _obra, _cliente, _responsavel, null);
        // De QUAL projeto este cálculo é: o da entrada, se veio uma; senão, o da janela.
        _calculadoDe = JsonDoCalculo(entrada ?? _projeto);
        _barraEscolhida = null;       // barra nova, combinações novas: nada da vista anterior vale
        _aproveitamentos = null;      // a malha de aproveitamento da barra escolhida é destas, antes do recálculo
        _envoltoria = null;
        EsquecerFabricacao();
        // The spatial check belongs to the previous calculation and must be redone for this one.
        EsquecerEspaco();             // o cálculo no espaço é deste projeto; outro pede o seu, por vez
        // This runs after _calculadoDe is set, so _desatualizado comes out false when the project
        // still matches. That keeps AgendarRecalculo from firing again right after a calculation
        // is adopted.
        ProjetoMudou();
        AtualizarCombinacoesDaVista();   // a barra nova entra na lista pintada
        AtualizarResumo();
    }

    private void AtualizarResumo()
    {
        if (_calculado is null) { ResumoText.Text = ""; return; }
        var c = _calculado;
        ResumoText.Text =
            $"{c.MassaDeAco:N0} kg de aço  ·  {c.ConsumoPorM2:N1} kg/m²  ·  " +
            $"aproveitamento {c.Aproveitamento:P0}  ·  " +
            Orcamento.Calcular(c, _custos).CustoParaOResumo(CultureInfo.CurrentCulture);
    }

    /// <summary>O projeto como o arquivo o grava, sem o cartão: é o que diz se o cálculo ficou velho.</summary>
    private static string JsonDoCalculo(ProjetoDeGalpao p) =>
        ArquivoDoCalculo.ParaJson(new CalculoGravado(p, "", "", ""));

    // memorial PDF
    private void AoGerarMemorial(object sender, RoutedEventArgs e)
    {
        // The report is only produced from a calculation that matches the current data.
        if (_calculado is null || _desatualizado) return;
        // The work name becomes the file name, with characters that are invalid in file names
        // replaced by spaces.
        var nome = string.IsNullOrWhiteSpace(_obra) ? "Memorial de cálculo.pdf" : $"Memorial — {Limpar(_obra)}.pdf";
        var salvar = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = nome, DefaultExt = ".pdf" };
        if (salvar.ShowDialog(this) != true) return;

        try
        {
            // a conferência no espaço, se já foi feita, entra no memorial
            var espacial = EspacialAtual();
            // The memorial built in AdotarCalculo had no spatial check. It is rebuilt here so a
            // finished spatial check also goes into the PDF.
            _memorial = ComRevisao(MemorialDoGalpao.Montar(_calculado, _obra, _cliente, _responsavel, espacial));
            MemorialPdf.Gravar(_memorial, salvar.FileName, _calculado, espacial, null, null);
            StatusText.Text = "Memorial gravado em " + salvar.FileName;
            if (!RodandoEmTeste && Dialogos.Confirmar(this, "Memorial gravado. Abrir agora?", "RaltaVik", "Sim", "Não", false))
                Process.Start(new ProcessStartInfo(salvar.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Dialogos.Erro(this, "Não deu para gravar o memorial: " + ex.Message, "RaltaVik"); }
    }

    /// <summary>
    /// This replaces each invalid file-name character with a space and trims the ends, so "Galpão
    /// A/B " becomes "Galpão A B".
    /// </summary>
    private static string Limpar(string nome)
    {
        foreach (var ruim in Path.GetInvalidFileNameChars())
            nome = nome.Replace(ruim, ' ');
        return nome.Trim();
    }

    // ---------------- desenhar no NordaVex (o pórtico em pontos do desenho) ----------------
    private void AoDesenhar(object sender, RoutedEventArgs e) => DesenharNoNordaVex();

    internal void DesenharNoNordaVexDeTeste() => DesenharNoNordaVex();

    private void DesenharNoNordaVex()
    {
        // The same guard as the button's enabled state: only a current calculation is sent to the
        // drawing.
        if (_calculado is null || _desatualizado) return;
        // The pending result is handed over before any CAD window opens, so a window created by
        // AbrirModulo can pick it up.
        PonteComOCad.Pendente = _calculado;
        var cad = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsLoaded);
        if (cad is null)
        {
            // Não tinha NordaVex aberto ALGUM: abre um desenho novo e leva o galpão junto, de uma vez.
            PonteComOCad.DesenharGalpaoAoAbrir = true;
            App.AbrirModulo(ModuloDoPrograma.Projeto);
        }
        else
        {
            App.AbrirModulo(ModuloDoPrograma.Projeto);
            cad.DesenharGalpaoCalculado();
        }
        StatusText.Text = "O galpão foi desenhado num desenho novo do NordaVex, com a tesoura e os perfis calculados " +
            "(para pôr num desenho que já está aberto: GALPAO, opção Calculado)." +
            (_projeto.Geminado ? " O geminado sai com um pilar por apoio e uma tesoura por vão." : "") +
            (_projeto.Platibanda is not null ? " A platibanda sobe os pilares das laterais." : "") +
            (_projeto.Puxado is not null ? " O puxado sai com os pilares de fora e a cobertura; a viga inclinada fica só " +
            "no RaltaVik (o CAD não tem barra inclinada)." : "");
    }

    // estrutura livre — o que não é galpão nenhum
    private void AoEstruturaLivre(object sender, RoutedEventArgs e)
    {
        // Nada é copiado daqui: a estrutura livre abre vazia.
        App.AbrirEstruturaLivre(null, null);
    }

    // ligação aço × concreto, numa janela própria
    private void AoLigacaoAcoConcreto(object sender, RoutedEventArgs e)
        => App.AbrirLigacaoAcoConcreto(null);

    private void AoAbrirODesenho(object sender, RoutedEventArgs e) => App.AbrirModulo(ModuloDoPrograma.Projeto);

    // arquivo — `.raltavik`
    private string JsonCompleto() => ArquivoDoCalculo.ParaJson(new CalculoGravado(_projeto, _obra, _cliente, _responsavel) { Revisoes = _revisoes });

    /// <summary>
    /// Unlike JsonDoCalculo, this includes the card and the revisions, so editing them marks the
    /// file as changed but not the calculation as stale. The whole project is serialized on every
    /// read.
    /// </summary>
    private bool Sujo => JsonCompleto() != _salvo;

    private void AtualizarTitulo()
    {
        var nome = _caminho is null ? "cálculo novo" : Path.GetFileNameWithoutExtension(_caminho);
        var sujo = Sujo;
        Title = $"RaltaVik — {nome}{(sujo ? " *" : "")}";
        NomeDoArquivo.Text = _caminho is null
            ? (sujo ? "cálculo novo (não salvo)" : "cálculo novo")
            : $"{Path.GetFileName(_caminho)}{(sujo ? "  — alterado" : "")}";
    }

    private void AoNovo(object sender, RoutedEventArgs e) => Novo();
    private void AoAbrir(object sender, RoutedEventArgs e) => Abrir();
    private void AoSalvar(object sender, RoutedEventArgs e) => Salvar(false);

    private bool PodeDescartar()
    {
        // Under test nothing is asked and unsaved changes are always dropped.
        if (!Sujo || RodandoEmTeste) return true;
        // Sim = salvar; se o salvar falhar (Cancelar ou erro no diálogo), nada se perde silenciosamente
        return Dialogos.PerguntarTresSaidas(this, "O cálculo tem alterações que não foram salvas. Salvar antes?",
            "RaltaVik", "Salvar", "Não salvar", "Cancelar") switch
        {
            RespostaTripla.Sim => Salvar(false),
            RespostaTripla.Nao => true,
            _ => false,
        };
    }

    private void Novo()
    {
        // Nothing is reset if the engineer cancels the discard prompt.
        if (!PodeDescartar()) return;
        _projeto = ProjetoNovo();
        // The card is emptied too, so a new calculation does not inherit the previous work's data.
        _obra = _cliente = _responsavel = "";
        _revisoes = Array.Empty<RevisaoDoCalculo>();
        _caminho = null;
        LimparResultado();
        _salvo = JsonCompleto();
        ZerarHistorico();
        ProjetoMudou();
        StatusText.Text = "Cálculo novo.";
        if (RodandoEmTeste) MostrarEtapa(EtapaDoCalculo.Geometria); else MostrarInicio();
    }

    private void Abrir()
    {
        if (!PodeDescartar()) return;
        var abrir = new OpenFileDialog { Filter = "Cálculo do RaltaVik (*.raltavik)|*.raltavik", DefaultExt = ".raltavik" };
        if (abrir.ShowDialog(this) != true) return;
        AbrirArquivo(abrir.FileName);
    }

    /// <summary>Os tipos do `.raltavik` são outros esquemas sob a mesma extensão — roteia cada um; o caminho, sozinho,
    /// também entra no Recentes.</summary>
    internal bool AbrirArquivo(string caminho)
    {
        try
        {
            // Files of other kinds share the extension. They are detected before
            // ArquivoDoCalculo.Ler and handed to their own window, and the result is false because
            // this window loaded nothing.
            if (NordaVex.Structural.Livre.ArquivoLivre.TipoDoArquivo(File.ReadAllText(caminho)) == "ancoragem")
            {
                if (!RodandoEmTeste) App.AbrirLigacaoAcoConcreto(caminho);
                StatusText.Text = "O arquivo é de uma ligação aço × concreto: ele foi aberto na calculadora dela.";
                return false;
            }
            if (NordaVex.Structural.Livre.ArquivoLivre.TipoDoArquivo(File.ReadAllText(caminho)) == "livre")
            {
                if (!RodandoEmTeste) App.AbrirEstruturaLivre(caminho, null);
                StatusText.Text = "O arquivo é de uma estrutura livre: ele foi aberto na janela da estrutura livre.";
                return false;
            }
            var lido = ArquivoDoCalculo.Ler(caminho);
            _projeto = lido.Projeto;
            _obra = lido.Obra;
            _cliente = lido.Cliente;
            _responsavel = lido.Responsavel;
            _revisoes = lido.Revisoes;
            _caminho = caminho;
            // Order matters here. The old result is cleared first, then the saved snapshot is
            // taken, so the title shows no "*". The history is reset before ProjetoMudou, so the
            // opened project is where undo starts.
            LimparResultado();
            _salvo = JsonCompleto();
            ZerarHistorico();
            ProjetoMudou();
            StatusText.Text = "Aberto: " + caminho;
            AnotarRecente(caminho);
            // The window stays on the step the engineer was on, rebuilt with the opened project.
            MostrarEtapa(_etapa);
            return true;
        }
        catch (CalculoDeVersaoFuturaException ex)
        {
            StatusText.Text = ex.Message;
            if (!RodandoEmTeste) Dialogos.Alertar(this, ex.Message, "RaltaVik");
            return false;
        }
        catch (Exception ex)
        {
            var mensagem = "Não deu para abrir o cálculo: " + ex.Message;
            StatusText.Text = mensagem;
            if (!RodandoEmTeste) Dialogos.Erro(this, mensagem, "RaltaVik");
            return false;
        }
    }
}
