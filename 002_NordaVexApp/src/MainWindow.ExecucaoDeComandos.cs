/*
 * Routes each application command, whether it comes from the menu, a palette or the ribbon, to the
 * handler that carries it out, after a fixed series of checks. The dispatcher first hides the
 * project start panel and collapses any peeked strip. It then runs the gate, refuses most commands
 * while no drawing session is open, and leaves the 3D view for commands that cannot run there.
 * Next it registers the command with the support centre and remembers it as the last command,
 * unless it is one of a short list of editing and inquiry commands. Only then does it switch to
 * the handler. Several handlers share the window state `_session`, `_ui`, `_layers`, `_source` and
 * `_aba`. After undo and redo, `AposDesfazer` refreshes every window view that depends on the
 * document.
 */
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Palettes;
using NordaVex.Ai;
using NordaVex.App.Atualizacao;
using NordaVex.App.Dialogs;
using NordaVex.Core.Editing;
using NordaVex.Core.Model;
using NordaVex.App.Licenca;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    /// Ação comum de execução de comandos: do menu, da paleta de Rápidos, do ribbon
    /// e da paleta Configurar.
    private void ExecutarComando(AppCommand comando)
    {
        // Qualquer comando, exceto o de novo projeto, tira o Início do Projeto do caminho.
        if (comando != AppCommand.NovoProjeto) EsconderInicioDoProjeto();
        // Chamar um comando recolhe a faixa que estiver aberta por cima do desenho.
        RecolherFaixaEspiada();
        // The gate runs after the start panel and the strip have already been dealt with, so a
        // command the gate refuses still hides the panel and collapses the strip. When
        // `PassaPeloPortao` returns false, the method stops here: the command is not registered,
        // is not remembered as the last command, and does not run.
        if (!PassaPeloPortao(comando)) return;

        // With no session open, only the commands listed here may continue. Most of the other
        // cases use `_session` directly, for example to build a tool, in `_session.Undoit()` or in
        // `_session.Document.ActiveLayout`, and this check keeps them from running without a
        // session. A new command that must work without an open drawing has to be added to this
        // list, or it will always stop with the message below.
        if (_session == null && comando is not (AppCommand.Abrir or AppCommand.NovoDesenho or AppCommand.NovoProjeto or AppCommand.Ajuda or AppCommand.Painel
            or AppCommand.Engates or AppCommand.ConfigurarSistema or AppCommand.Guia or AppCommand.Sair
            or AppCommand.MinhaLicenca or AppCommand.Atualizacoes or AppCommand.DadosDoEscritorio
            or AppCommand.PrimeirosPassos or AppCommand.Suporte))
        {
            // The refusal is shown in the status text. Returning here means the command is neither
            // registered with the support centre nor stored in `_ultimoComando`.
            InfoText.Text = "Abra um desenho primeiro (ou crie um com NOVO).";
            return;
        }
        // Um comando que não funciona em três dimensões volta à planta antes de rodar.
        if (Vista3DAtiva && !FuncionaEmTresDimensoes(comando)) SairDaVista3DPara(comando.ToString().ToUpperInvariant());
        // Registration happens only after the gate and the session check have both passed, so
        // refused commands are never recorded. It also happens before the switch, so a command is
        // recorded even if its handler later does nothing or fails.
        NordaVex.App.Suporte.CentralDeSuporte.RegistrarComando(comando);
        // The remembered command excludes Apagar, Copiar, Mover, Girar, Espelhar, Escalar, Offset,
        // Contorno, Listar, IdDoPonto and Ajuda. Any other command that reaches this point
        // overwrites `_ultimoComando`, even one that has no case in the switch below.
        if (comando is not (AppCommand.Apagar or AppCommand.Copiar or AppCommand.Mover or AppCommand.Girar or AppCommand.Espelhar or AppCommand.Escalar or AppCommand.Offset or AppCommand.Contorno or AppCommand.Listar or AppCommand.IdDoPonto or AppCommand.Ajuda))
            _ultimoComando = comando;

        // A command value with no matching case does nothing beyond the steps above. Most cases
        // follow one of four patterns: start a tool built on the current session with
        // `IniciarFerramenta`; call `PedirSelecaoEntao` with an uppercase label and the action to
        // run; call `ExecutarComandoInterativo` with a label and a command routine; or call a
        // dedicated method directly.
        switch (comando)
        {
            case AppCommand.Linha:
                // Every tool built in this way receives `_session`. That value is not null here,
                // because none of these commands appear in the list that may run without a
                // session.
                IniciarFerramenta(new LineTool(_session)); break;
            case AppCommand.Polilinha:
                IniciarFerramenta(new PolylineTool(_session)); break;
            case AppCommand.Spline:
                IniciarFerramenta(new SplineTool(_session)); break;
            case AppCommand.Retangulo:
                IniciarFerramenta(new RectangleTool(_session)); break;
            case AppCommand.Circulo:
                IniciarFerramenta(new CircleTool(_session)); break;
            case AppCommand.Arco:
                IniciarFerramenta(new ArcTool(_session)); break;
            case AppCommand.Elipse:
                IniciarFerramenta(new EllipseTool(_session)); break;
            case AppCommand.Poligono:
                IniciarPoligono(); break;
            case AppCommand.Texto:
                IniciarTexto(); break;
            case AppCommand.Explodir:
                // The label and the `Explodir` method group are passed together, and the action
                // itself is run by `PedirSelecaoEntao`, not here.
                PedirSelecaoEntao("EXPLODIR", Explodir); break;
            case AppCommand.JuntarPolilinha:
                PedirSelecaoEntao("JUNTAR", JuntarEmPolilinha); break;
            case AppCommand.Area:
                IniciarFerramenta(new AreaTool(_session)); break;
            case AppCommand.Quebrar: ExecutarComandoInterativo("QUEBRAR", QuebrarCommand); break;
            case AppCommand.Alinhar: ExecutarComandoInterativo("ALINHAR", AlinharCommand); break;
            // Divide and measure share one handler; the `dividir` flag is true for Dividir and
            // false for MedirPontos.
            case AppCommand.Dividir: IniciarDividirOuMedir(dividir: true); break;
            case AppCommand.MedirPontos: IniciarDividirOuMedir(dividir: false); break;
            case AppCommand.Alongar: ExecutarComandoInterativo("ALONGAR", AlongarCommand); break;
            case AppCommand.Esticar: IniciarFerramenta(new StretchTool(_session)); break;
            case AppCommand.NuvemDeRevisao: IniciarNuvemDeRevisao(); break;
            case AppCommand.Limpar: LimparNaoUsados(); break;
            case AppCommand.Tabela: InserirTabela(); break;
            case AppCommand.RodarScript: RodarScript(); break;
            case AppCommand.CamadaAtual: DefinirCamadaAtualPorNome(); break;
            case AppCommand.Ambientes: DetectarAmbientes(); break;
            case AppCommand.Quantitativo: MostrarQuantitativo(); break;
            case AppCommand.CotarAuto: CotarAutomatico(); break;
            case AppCommand.Auditoria: AuditarDesenho(); break;
            case AppCommand.Padronizar: PadronizarCamadas(); break;
            case AppCommand.Parede: DesenharParede(); break;
            case AppCommand.Muro: DesenharMuro(); break;
            case AppCommand.Calcada: DesenharCalcada(); break;
            case AppCommand.Mobiliario: DesenharMobiliario(); break;
            case AppCommand.Terreno: DesenharTerreno(); break;
            case AppCommand.Pilar: DesenharPilar(); break;
            case AppCommand.Viga: DesenharViga(); break;
            case AppCommand.Laje: DesenharAreaConstruida(); break;
            case AppCommand.Escada: DesenharEscada(); break;
            case AppCommand.Rampa: DesenharRampa(); break;
            case AppCommand.Forro: DesenharForro(); break;
            case AppCommand.QuadroDeEsquadrias: DesenharQuadroDeEsquadrias(); break;
            case AppCommand.QuadroDeAcabamentos: DesenharQuadroDeAcabamentos(); break;
            // Doors and windows share `InserirVao`, and the `porta` flag chooses between them:
            // true for Porta, false for Janela.
            case AppCommand.Porta: InserirVao(porta: true); break;
            case AppCommand.Janela: InserirVao(porta: false); break;
            case AppCommand.PontoDeLuz: LancarPontoDeLuz(); break;
            case AppCommand.Interruptor: LancarInterruptor(); break;
            case AppCommand.Tomada: LancarTomada(); break;
            case AppCommand.PontoDeAr: LancarPontoDeAr(); break;
            case AppCommand.PontoDeGas: LancarPontoDeGas(); break;
            case AppCommand.Eletroduto: TracarEletroduto(); break;
            case AppCommand.RedeDeGas: TracarRedeDeGas(); break;
            case AppCommand.PontoDeLogica: LancarPontoDeLogica(); break;
            case AppCommand.PontoDeSeguranca: LancarPontoDeSeguranca(); break;
            case AppCommand.PontoDeAutomacao: LancarPontoDeAutomacao(); break;
            case AppCommand.Cabeamento: TracarCabeamento(); break;
            case AppCommand.LevantamentoLogico: MostrarLevantamentoLogico(); break;
            case AppCommand.Compatibilizar: Compatibilizar(); break;
            case AppCommand.Aparelho: LancarAparelho(); break;
            case AppCommand.RedeHidraulica: TracarRedeHidraulica(); break;
            case AppCommand.Hidraulica: MostrarHidraulica(); break;
            case AppCommand.Pluvial: MostrarPluvial(); break;
            case AppCommand.Esgoto: MostrarEsgoto(); break;
            case AppCommand.IsometricoHidro: DesenharIsometricoHidro(); break;
            case AppCommand.CargaTermica: MostrarCargaTermica(); break;
            case AppCommand.CalculoDeGas: MostrarCalculoDeGas(); break;
            case AppCommand.Circuito: GerenciarCircuitos(); break;
            case AppCommand.QuadroDeCargas: MostrarQuadroDeCargas(); break;
            case AppCommand.LegendaDeSimbolos: DesenharLegendaDeSimbolos(); break;
            case AppCommand.ExportarComposicoes: ExportarComposicoesDeInstalacoes(); break;
            case AppCommand.Pavimento: GerenciarPavimentos(); break;
            case AppCommand.TipoDeElemento: EscolherTipoDeElemento(); break;
            case AppCommand.QuantitativoDoModelo: MostrarQuantitativoDoModelo(); break;
            case AppCommand.RegerarModelo: RegerarModeloAgora(); break;
            case AppCommand.Modelar: ModelarSelecao(); break;
            case AppCommand.RealcarModelo: AlternarRealceDoModelo(); break;
            case AppCommand.EscalaDoDesenho: EscolherEscalaDoDesenho(); break;
            case AppCommand.UnidadeDoDesenho: EscolherUnidadeDoDesenho(); break;
            // The navigator is toggled through the generic palette switch, using the key
            // "navegador".
            case AppCommand.Navegador: AlternarPaleta("navegador"); break;
            // AlternarDoisTresD and Vista3D, further down, both call
            // `AlternarDuasOuTresDimensoes`, so either command toggles between the two views.
            case AppCommand.AlternarDoisTresD: AlternarDuasOuTresDimensoes(); break;
            case AppCommand.Cota: IniciarCota(alinhada: false); break;
            case AppCommand.CotaAlinhada: IniciarCota(alinhada: true); break;
            case AppCommand.CotaRaio: IniciarCotaRadial(diametro: false); break;
            case AppCommand.CotaDiametro: IniciarCotaRadial(diametro: true); break;
            case AppCommand.CotaAngular: IniciarCotaAngular(); break;
            case AppCommand.Chamada: IniciarChamada(); break;
            case AppCommand.InserirDeArquivo: InserirBlocoDeArquivo(); break;
            case AppCommand.AnexarFundo: AnexarDesenhoDeFundo(); break;
            case AppCommand.AnexarImagem: AnexarImagem(); break;
            case AppCommand.AnexarReferencia: AnexarReferenciaExterna(); break;
            case AppCommand.RecarregarReferencias: RecarregarReferenciasExternas(); break;
            case AppCommand.CotaContinua: CotarContinuo(); break;
            case AppCommand.EstiloDeCota: EscolherEstiloDeCota(); break;
            case AppCommand.EstiloDeTexto: EscolherEstiloDeTexto(); break;
            case AppCommand.Hachurar: PedirSelecaoEntao("HACHURAR", Hachurar); break;
            case AppCommand.HachurarArea: HachurarArea(); break;
            // Both draw-order commands wrap `MudarOrdem` in a lambda that fixes the direction.
            // `paraFrente` is true for TrazerParaFrente and false for EnviarParaTras.
            case AppCommand.TrazerParaFrente: PedirSelecaoEntao("FRENTE", () => MudarOrdem(paraFrente: true)); break;
            case AppCommand.EnviarParaTras: PedirSelecaoEntao("TRÁS", () => MudarOrdem(paraFrente: false)); break;
            case AppCommand.Prancha: InserirPrancha(); break;
            case AppCommand.CriarBloco: PedirSelecaoEntao("BLOCO", CriarBloco); break;
            case AppCommand.InserirBloco: InserirBloco(); break;
            case AppCommand.EditarCampos: EditarCampos(); break;
            case AppCommand.Mover: IniciarMoverOuCopiar(copiar: false); break;
            case AppCommand.Copiar: IniciarMoverOuCopiar(copiar: true); break;
            // Rotate and scale pass a factory rather than a finished tool. The tool is created
            // inside `IniciarSobreSelecao` from the argument that method supplies, instead of
            // being built here from `_session`.
            case AppCommand.Girar: IniciarSobreSelecao(s => new RotateTool(s), "GIRAR"); break;
            case AppCommand.Escalar: IniciarSobreSelecao(s => new ScaleTool(s), "ESCALAR"); break;
            case AppCommand.Espelhar: IniciarEspelhar(); break;
            case AppCommand.Offset: IniciarOffset(); break;
            case AppCommand.Aparar: IniciarFerramenta(new TrimTool(_session)); break;
            case AppCommand.Estender: IniciarFerramenta(new ExtendTool(_session)); break;
            case AppCommand.Concordancia: IniciarConcordancia(); break;
            case AppCommand.Chanfro: IniciarChanfro(); break;
            case AppCommand.CopiarFormatacao: PedirSelecaoEntao("COPIAR FORMATAÇÃO", CopiarFormatacao); break;
            case AppCommand.RepetirGrade: PedirSelecaoEntao("REPETIR", RepetirEmGrade); break;
            case AppCommand.RepetirCircular: PedirSelecaoEntao("REPETIR EM CÍRCULO", RepetirEmCirculo); break;
            case AppCommand.Propriedades: PedirSelecaoEntao("PROPRIEDADES", MostrarPropriedades); break;
            case AppCommand.Apagar: PedirSelecaoEntao("APAGAR", ApagarSelecao); break;
            // Orto works as a toggle. If the current mode is Orto it switches to Livre, and from
            // any other mode it switches to Orto.
            case AppCommand.Orto: DefinirModoAngular(_ui.ModoAngular == AngleMode.Orto ? AngleMode.Livre : AngleMode.Orto); break;
            case AppCommand.Polar: EscolherPolar(); break;
            // Undo and redo each change the session first and then call `AposDesfazer`. The
            // refresh therefore reads the restored state, and reversing the order would refresh
            // the views from the state before the change.
            case AppCommand.Desfazer: _session.Undoit(); AposDesfazer(); break;
            case AppCommand.Refazer: _session.Redoit(); AposDesfazer(); break;

            // Opening reuses the toolbar click handler with this window as sender and freshly
            // created event arguments. ExportarPdf and Imprimir, further down, do the same.
            case AppCommand.Abrir: AbrirClick(this, new RoutedEventArgs()); break;
            case AppCommand.NovoDesenho: NovoDesenho(); break;
            // NovoProjeto is the only command exempt from `EsconderInicioDoProjeto` at the top of
            // the method, so the start panel shown here is not hidden again by the dispatcher.
            case AppCommand.NovoProjeto:
                MostrarInicioDoProjeto();
                break;
            case AppCommand.PrevisaoEletrica: MostrarPrevisaoEletrica(); break;
            case AppCommand.Luminotecnico: MostrarLuminotecnico(); break;
            case AppCommand.DividirCircuitos: DividirCircuitosAutomatico(); break;
            case AppCommand.FormaDeInstalarEletrica: EscolherFormaDeInstalarEletrica(); break;
            case AppCommand.Unifilar: DesenharUnifilar(); break;
            case AppCommand.Multifilar: DesenharMultifilar(); break;
            case AppCommand.EntradaDeEnergia: EscolherEntradaDeEnergia(); break;
            case AppCommand.SugerirEletrodutos: SugerirEletrodutos(); break;
            case AppCommand.AguaFria: MostrarAguaFria(); break;
            // Closing acts only when `_aba` is set; with no current tab the command does nothing.
            case AppCommand.FecharDesenho: if (_aba != null) FecharAba(_aba); break;
            case AppCommand.NovoLayout: NovoLayout(); break;
            case AppCommand.RenomearLayout:
                // The property pattern binds `ActiveLayout` only when it is not null. A null
                // layout leads to the message asking the user to open a sheet, which shows that a
                // null value is the model space.
                if (_session.Document.ActiveLayout is { } abaParaRenomear) RenomearLayout(abaParaRenomear);
                else Registrar("Abra a prancha que você quer renomear."); break;
            case AppCommand.ApagarLayout:
                // The same null check applies here. With no active layout, nothing is deleted and
                // the message explains that the model space cannot be removed.
                if (_session.Document.ActiveLayout is { } abaParaApagar) ApagarLayout(abaParaApagar);
                else Registrar("O espaço do modelo não pode ser apagado."); break;
            case AppCommand.NovaJanela: IniciarNovaJanela(); break;
            case AppCommand.EscalaDaJanela: IniciarEscalaDaJanela(); break;
            case AppCommand.CamadaDaJanela: IniciarCamadaDaJanela(); break;
            // Passing null to `AtivarEspaco` matches the null `ActiveLayout` that the two cases
            // above treat as the model space.
            case AppCommand.IrParaModelo: AtivarEspaco(null); break;
            // `_source?.Caminho` is null when there is no source or no stored path. In that case
            // Salvar makes the same call as SalvarComo, which always passes null.
            case AppCommand.Salvar: Salvar(_source?.Caminho); break;
            case AppCommand.SalvarComo: Salvar(null); break;
            case AppCommand.Achar: Achar(); break;
            case AppCommand.CopiarComBase: CopiarComBase(); break;
            case AppCommand.ColarComoBloco: ColarComoBloco(); break;
            case AppCommand.GravarBloco: GravarBlocoEmArquivo(); break;
            case AppCommand.RecortarImagem: RecortarImagem(); break;
            case AppCommand.VistasComNome: VistasComNome(); break;
            case AppCommand.DefinirCampo: DefinirCampo(); break;
            case AppCommand.ExtrairCampos: ExtrairCampos(); break;
            // This case and Imprimir below call the click handlers with this window as sender,
            // just like Abrir.
            case AppCommand.ExportarPdf: ExportarPdfClick(this, new RoutedEventArgs()); break;
            case AppCommand.Imprimir: ImprimirClick(this, new RoutedEventArgs()); break;
            case AppCommand.Publicar: Publicar(); break;
            case AppCommand.MudarEspaco: MudarDeEspaco(); break;
            case AppCommand.Telhado: DesenharTelhado(); break;
            case AppCommand.Galpao: GerarGalpao(); break;
            case AppCommand.Estrutural: AbrirOModuloDeCalculo(); break;
            case AppCommand.EstruturaDeConcreto: CalcularEstruturaDeConcreto(); break;
            case AppCommand.VentoDaResidencia: VentoResidencial(); break;
            case AppCommand.SoloDaResidencia: SoloResidencial(); break;
            case AppCommand.Desagrupar: Desagrupar(); break;
            case AppCommand.Agrupar: ExecutarComandoInterativo("AGRUPAR", CriarGrupo); break;
            case AppCommand.EditarMatriz: ExecutarComandoInterativo("EDITARMATRIZ", ExecutarEditarMatrizAsync); break;
            case AppCommand.MatrizAssoc: ExecutarComandoInterativo("MATRIZASSOC", ExecutarMatrizAssociativaAsync); break;
            case AppCommand.AtualizarCampos: AtualizarCampos(); break;
            case AppCommand.Campo: Campo(); break;
            case AppCommand.Semirreta: SemiRetaDeConstrucao(); break;
            case AppCommand.LinhaInfinita: LinhaInfinita(); break;
            case AppCommand.EscalaAnotativa: EscalaAnotativa(); break;
            case AppCommand.Janelas: Janelas(); break;
            case AppCommand.SistemaDeCoordenadasDoUsuario: SistemaDeCoordenadasDoUsuario(); break;
            case AppCommand.PropriedadesRapidas: PropriedadesRapidas(); break;
            case AppCommand.ListaDePranchas: ListaDePranchasNoDesenho(); break;
            case AppCommand.Recuperar: Recuperar(); break;
            case AppCommand.Comparar: Comparar(); break;
            case AppCommand.Empacotar: Empacotar(); break;
            case AppCommand.Degrade: Degrade(); break;
            case AppCommand.Tolerancia: Tolerancia(); break;
            case AppCommand.CotaDeOrdenada: CotaDeOrdenada(); break;
            case AppCommand.CotaDeArco: CotaDeArco(); break;
            case AppCommand.Mesclar: Mesclar(); break;
            case AppCommand.MemorialDaCasa: GravarMemorialDaCasa(); break;
            case AppCommand.VigasSobParedes: LancarVigasSobParedes(); break;
            case AppCommand.PranchaDaEstrutura: DesenharPranchasDaEstrutura(); break;
            case AppCommand.PranchaDaArmacao: DesenharArmacaoDaEstrutura(); break;
            case AppCommand.BarrasParaCalculo: MandarBarrasAoCalculo(); break;
            case AppCommand.ExportarIfc: ExportarIfc(); break;
            case AppCommand.Plugins: MostrarPlugins(); break;
            case AppCommand.Tesoura: DesenharTesoura(); break;
            case AppCommand.Terca: DesenharTerca(); break;
            case AppCommand.Estaca: DesenharEstaca(); break;
            case AppCommand.ImportarGoogleEarth: ImportarGoogleEarth(); break;
            case AppCommand.CalibrarImagem: CalibrarImagem(); break;
            case AppCommand.Vista3D: AlternarDuasOuTresDimensoes(); break;
            case AppCommand.Estilo3D: ConfigurarVista3D(); break;
            case AppCommand.Imagem3D: SalvarImagem3D(); break;
            case AppCommand.Copiloto: AbrirCopiloto(); break;
            case AppCommand.ConfigurarIa: ConfigurarIa(); break;
            case AppCommand.Corte: GerarCorte(); break;
            case AppCommand.Elevacao: GerarElevacao(); break;
            case AppCommand.Implantacao: GerarImplantacao(); break;
            case AppCommand.Isometrico: GerarIsometrico(); break;
            case AppCommand.PranchaDoProjeto: MontarPranchaDoProjeto(); break;
            case AppCommand.PlantasDosPavimentos: ExecutarComandoInterativo("PLANTASDOSPAVIMENTOS", PlantasDosPavimentosCommand); break;
            case AppCommand.Alca: PuxarAlca(); break;
            case AppCommand.OQueFazer: AbrirOQueFazer(); break;
            case AppCommand.ZoomEstendido: ZoomEstendido(); break;
            case AppCommand.ZoomJanela: ZoomJanela(); break;
            case AppCommand.ZoomAnterior: ZoomAnterior(); break;
            case AppCommand.ApagarDuplicados: ApagarDuplicados(); break;
            // Measuring is toggled by negating `_ui.Medindo`, and the second argument is always
            // true when the toggle comes from this command.
            case AppCommand.Medir: DefinirMedicao(!_ui.Medindo, true); break;
            case AppCommand.SelecionarTudo: SelecionarTudo(); break;
            case AppCommand.SelecionarSemelhantes: SelecionarSemelhantes(); break;
            case AppCommand.CamadaDoObjeto: CamadaDoObjetoViraAtual(); break;
            case AppCommand.IsolarCamada: IsolarCamadas(); break;
            case AppCommand.DesisolarCamada: DesisolarCamadas(); break;
            case AppCommand.DesligarCamada: DesligarCamadaDoObjeto(); break;
            case AppCommand.LigarCamadas: LigarTodasAsCamadas(); break;
            case AppCommand.TravarCamada: PedirSelecaoEntao("TRAVAR CAMADA", TravarCamadasDasSelecionadas); break;
            case AppCommand.DestravarCamada: DestravarCamadaPeloClique(); break;
            case AppCommand.MudarParaCamada: ExecutarComandoInterativo("MUDARPARACAMADA", MudarObjetosDeCamada); break;
            case AppCommand.FundirCamadas: FundirCamadas(); break;
            case AppCommand.ApagarCamada: ApagarCamada(); break;
            case AppCommand.Contorno: Contorno(); break;
            case AppCommand.Listar: Listar(); break;
            case AppCommand.IdDoPonto: IdDoPonto(); break;
            case AppCommand.SelecaoRapida: SelecaoRapida(); break;
            case AppCommand.Inverter: Inverter(); break;
            case AppCommand.FatorDoTracejado: FatorDoTracejado(); break;
            case AppCommand.EditarPolilinha: EditarPolilinha(); break;
            case AppCommand.DesenharPonto: DesenharPonto(); break;
            case AppCommand.CotaDaBase: CotarAPartirDaBase(); break;
            case AppCommand.GerenciadorDeCamadas: AbrirGerenciadorDeCamadas(); break;
            // Painel, Engates, ConfigurarSistema, Guia, MinhaLicenca, Atualizacoes,
            // DadosDoEscritorio, PrimeirosPassos, Suporte, Sair and Ajuda are all in the
            // no-session list. Their handlers therefore run even before any drawing is open.
            case AppCommand.Painel: AlternarPainelDireito(); break;
            case AppCommand.Engates: AjustarPrecisao(); break;
            case AppCommand.ConfigurarSistema: ConfigurarSistemaDeGestao(); break;
            case AppCommand.Guia: NordaVex.App.Dialogs.GuiaDeUso.Mostrar(this); break;
            case AppCommand.MinhaLicenca: JanelaDaLicenca.Mostrar(this); break;
            // The updates window receives this window as owner and null as its second argument.
            case AppCommand.Atualizacoes: JanelaDeAtualizacoes.Mostrar(this, null); break;
            case AppCommand.DadosDoEscritorio: MostrarDadosDoEscritorio(); break;
            case AppCommand.PrimeirosPassos: MostrarPrimeirosPassos(); break;
            case AppCommand.Suporte: NordaVex.App.Suporte.JanelaDeSuporte.MostrarPedido(this); break;
            // `Close()` closes this main window, which is the target of the Sair command.
            case AppCommand.Sair: Close(); break;
            case AppCommand.Ajuda: MostrarAjuda(); break;
        }
    }

    /// <summary>
    /// Refreshes everything the window derives from the document after undo or redo: the title, the
    /// layout tabs, every entry in `_layers`, the properties palette, the 3D mesh, the model
    /// surfaces and the navigator. The dispatcher calls it only after `_session.Undoit()` or
    /// `_session.Redoit()`. Because the step that was undone or redone is not inspected, every view
    /// is refreshed each time, rather than only the views that changed.
    /// </summary>
    private void AposDesfazer()
    {
        AtualizarTitulo();
        AtualizarAbasDeLayout();
        // Each layer entry reloads itself, so an undo or redo that changes layer data is reflected
        // in every entry, not only the one selected.
        foreach (var camada in _layers) camada.Recarregar();
        AtualizarPaletaDePropriedades();
        // The 3D mesh is invalidated, not rebuilt, here, and the model surfaces and the navigator
        // are then updated from the restored document.
        InvalidarMalha3D();
        AtualizarSuperficiesDoModelo();
        AtualizarNavegador();
    }
}
