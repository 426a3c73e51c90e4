/*
 * Builds the main CAD window entirely in code and keeps its open drawings as tabs. The constructor
 * reads the UI settings, builds the visual tree with MontarJanela, wires its events in
 * LigarTratadores, and registers the palettes with the dock. It also builds the ribbon, follows
 * licence changes and starts an autosave timer. When the window is Loaded, it opens either a
 * pending drawing or a blank one. Each tab goes through AcrescentarAba, which ties the tab's
 * session to the discipline and licence gate in PodeExecutarNaSessao. AtivarAba then makes it
 * current, resetting the per-tab editing state (_tool, _transacao, _comandoAtual) and refreshing
 * every panel. FecharAba offers to save, disposes the tab and activates a neighbour.
 */
using System;

namespace NordaVex.App
{
    public partial class MainWindow : System.Windows.Window
    {
        private int _desenhosEmBranco;
        /// <summary>
        /// Drag state of a handle on a building element: the element, its handle kept as an untyped
        /// object, and a point. The field below it keeps only the element's Guid and the handle
        /// under the pointer, not the element itself.
        /// </summary>
        private System.Nullable<(NordaVex.Core.Building.BuildingElement, object, NordaVex.Core.Geometry.Point2)> _alcaDeElemento;
        private System.Nullable<(System.Guid, object)> _alcaDeElementoSobOCursor;
        private NordaVex.Core.Geometry.Point2 _destinoDaAlcaDeElemento;
        /// <summary>
        /// Same pattern as the 2D handle fields above, for the 3D view. It holds the element and
        /// its handle, a target point, the press position and a flag for whether the drag has
        /// passed its threshold.
        /// </summary>
        private System.Nullable<(NordaVex.Core.Building.BuildingElement, object)> _alcaDeElemento3D;
        private System.Nullable<(System.Guid, object)> _alcaDeElemento3DSobOCursor;
        private NordaVex.Core.Geometry.Point2 _destinoDeElemento3D;
        private System.Windows.Point _pressaoDeElemento3D;
        private bool _arrasteDeElemento3DPassouDoLimiar;
        /// <summary>
        /// Wall-handle counterpart of the element-handle fields: the element, the WallHandle and a
        /// point while dragging, plus the Guid and handle under the cursor while hovering.
        /// </summary>
        private System.Nullable<(NordaVex.Core.Building.BuildingElement, NordaVex.Core.Building.WallHandle, NordaVex.Core.Geometry.Point2)> _alcaDoModelo;
        private System.Nullable<(System.Guid, NordaVex.Core.Building.WallHandle)> _alcaDoModeloSobOCursor;
        private NordaVex.Core.Geometry.Point2 _destinoDaAlcaDoModelo;
        /// <summary>
        /// Orange (242, 138, 76), fixed here rather than taken from Tema like the colours further
        /// down.
        /// </summary>
        private static readonly SkiaSharp.SKColor CorAlcaDoModelo = new(242, 138, 76);
        /// <summary>
        /// 3D drag of a wall handle: the wall and handle, the target point, the press position, a
        /// threshold flag and the handle under the cursor, in the same shape as the element fields
        /// above.
        /// </summary>
        private System.Nullable<(NordaVex.Core.Building.WallElement, NordaVex.Core.Building.WallHandle)> _alca3D;
        private NordaVex.Core.Geometry.Point2 _destino3D;
        private System.Windows.Point _pressaoAlca3D;
        private bool _arraste3DPassouDoLimiar;
        private System.Nullable<(System.Guid, NordaVex.Core.Building.WallHandle)> _alcaDeParede3DSobOCursor;
        /// <summary>
        /// Matches a label made only of an area value, ignoring case and surrounding whitespace. It
        /// allows an optional "A =" prefix, a number with an optional decimal part after a dot or
        /// comma, and "m²" or "m2". For example "A = 12,5 m²" and "8M2" match, while "12 m" and
        /// "área 12 m²" do not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RotuloDeArea = new(@"^\s*(A\s*=\s*)?\d+([.,]\d+)?\s*m(²|2)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Static, so one list of entities and one base point are shared by every MainWindow in the
        /// process and outlive any single tab.
        /// </summary>
        private static readonly System.Collections.Generic.List<NordaVex.Core.Model.Entity> Prancheta = new();
        private static NordaVex.Core.Geometry.Point2 _baseDaPrancheta;
        private System.Nullable<NordaVex.Core.Building.ElementKind> _barraEspecie;
        private bool _barraPorta;
        private bool _montandoBarra;
        private bool _centralizarVao;
        /// <summary>
        /// Fourteen triples, each a three-letter code, the Portuguese name of the tolerance and the
        /// glyph drawn for it.
        /// </summary>
        private static readonly (string, string, string)[] SimbolosDeTolerancia = new[]
        {
            ("POS", "posição", "⌖"), ("RET", "retitude", "⏤"), ("PLA", "planeza", "⏥"), ("CIR", "circularidade", "○"),
            ("CIL", "cilindricidade", "⌭"), ("PLI", "perfil de linha", "⌒"), ("PSU", "perfil de superfície", "⌓"),
            ("ANG", "angularidade", "∠"), ("PER", "perpendicularidade", "⟂"), ("PAR", "paralelismo", "∥"),
            ("CON", "concentricidade", "◎"), ("SIM", "simetria", "⌯"), ("BAT", "batimento", "↗"), ("BTT", "batimento total", "⌰"),
        };
        private bool _expandindoGrupos;
        private bool _scriptCancelado;
        private const string CriarNovoEstilo = "(criar um novo…)";
        private const string CamadaDasMarcas = "FLEX-COMPAT";
        private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        private NordaVex.Ai.Copiloto _copiloto;
        private NordaVex.Ai.ClienteClaude _clienteIa;
        private System.Threading.CancellationTokenSource _cancelarIa;
        private bool _iaPensando;
        private static string _manual;
        /// <summary>
        /// Height in pixels used for the box shown next to the cursor; the fantasmas constant caps
        /// a count.
        /// </summary>
        private const float AlturaDaCaixaJuntoAoCursor = 22f;
        private const int MaximoDeFantasmas = 400;
        private NordaVex.Core.Building.FormatoDaEscada _formatoDaEscada;
        private System.Nullable<NordaVex.App.Structural.PerfisCalculados> _perfisDoCalculo;
        private const string PrefixoDeMuro = "PAR-MURO";
        private const string PrefixoDeCalcada = "PIS-CAL";
        private int _abaDaFaixa;
        private NordaVex.App.Editing.AbaDaFaixa _abaContextual;
        private bool _larguraDaFaixaLigada;
        private bool _faixaEspiada;
        private System.Windows.Shapes.Path _setaDoModoDaFaixa;
        /// <summary>
        /// The history pane height is clamped to this range when its divider is dragged.
        /// AlturaMinimaDoHistorico is also reused as the width of the "+" new-sheet button in
        /// AtualizarBarraDeEspacos.
        /// </summary>
        private const double AlturaMinimaDoHistorico = 22d;
        private const double AlturaMaximaDoHistorico = 400d;
        /// <summary>
        /// Each entry pairs a full word, a one-letter key and the FormaDaTesoura it selects. The
        /// eight letters are all distinct within this table.
        /// </summary>
        private static readonly (string, string, NordaVex.Core.Building.FormaDaTesoura)[] PalavrasDaForma = new[] { ("Trapezoidal", "T", NordaVex.Core.Building.FormaDaTesoura.Trapezoidal), ("Triangular", "G", NordaVex.Core.Building.FormaDaTesoura.Triangular), ("Paralelos", "P", NordaVex.Core.Building.FormaDaTesoura.BanzosParalelos), ("Plana", "L", NordaVex.Core.Building.FormaDaTesoura.Plana), ("Arco", "A", NordaVex.Core.Building.FormaDaTesoura.Arco), ("Shed", "S", NordaVex.Core.Building.FormaDaTesoura.Shed), ("Lanternim", "N", NordaVex.Core.Building.FormaDaTesoura.Lanternim), ("AlmaCheia", "C", NordaVex.Core.Building.FormaDaTesoura.AlmaCheia) };
        /// <summary>
        /// Same layout for diagonal patterns: seven entries with distinct letters. "P" and "A" also
        /// appear in the shape table, so a lookup must know which table it is in.
        /// </summary>
        private static readonly (string, string, NordaVex.Core.Building.PadraoDeDiagonais)[] PalavrasDasDiagonais = new[] { ("Howe", "H", NordaVex.Core.Building.PadraoDeDiagonais.Howe), ("Pratt", "P", NordaVex.Core.Building.PadraoDeDiagonais.Pratt), ("Warren", "W", NordaVex.Core.Building.PadraoDeDiagonais.Warren), ("WarrenComMontantes", "M", NordaVex.Core.Building.PadraoDeDiagonais.WarrenComMontantes), ("Belga", "B", NordaVex.Core.Building.PadraoDeDiagonais.Belga), ("Fink", "F", NordaVex.Core.Building.PadraoDeDiagonais.Fink), ("Automatico", "A", NordaVex.Core.Building.PadraoDeDiagonais.Automatico) };
        private NordaVex.Core.Building.FormaDaTesoura _tesouraForma;
        private NordaVex.Core.Building.PadraoDeDiagonais _tesouraPadrao;
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosHidro = new[] { NordaVex.Core.Building.SymbolKind.PontoHidraulico };
        private const double IntensidadePluvialMmH = 150d;
        private int _projetosNovos;
        private NordaVex.Core.Eletrica.UsoDaUnidade _usoDaUnidade;
        private System.Guid _circuitoAtual;
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeLogica = new[] { NordaVex.Core.Building.SymbolKind.PontoDeDados, NordaVex.Core.Building.SymbolKind.PontoDeTv, NordaVex.Core.Building.SymbolKind.PontoWifi, NordaVex.Core.Building.SymbolKind.RackDeRede };
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeSeguranca = new[] { NordaVex.Core.Building.SymbolKind.CameraCftv, NordaVex.Core.Building.SymbolKind.Interfone, NordaVex.Core.Building.SymbolKind.SensorDeAlarme };
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeAutomacao = new[] { NordaVex.Core.Building.SymbolKind.ModuloDeAutomacao, NordaVex.Core.Building.SymbolKind.SensorDePresenca, NordaVex.Core.Building.SymbolKind.MotorDeCortina, NordaVex.Core.Building.SymbolKind.CentralDeAutomacao };
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeLuz = new[] { NordaVex.Core.Building.SymbolKind.LuzTeto, NordaVex.Core.Building.SymbolKind.LuzParede, NordaVex.Core.Building.SymbolKind.Spot, NordaVex.Core.Building.SymbolKind.LuminariaFluorescente };
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeComando = new[] { NordaVex.Core.Building.SymbolKind.InterruptorSimples, NordaVex.Core.Building.SymbolKind.InterruptorDuplo, NordaVex.Core.Building.SymbolKind.InterruptorTriplo, NordaVex.Core.Building.SymbolKind.InterruptorParalelo, NordaVex.Core.Building.SymbolKind.InterruptorIntermediario };
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeTomada = new[] { NordaVex.Core.Building.SymbolKind.TomadaBaixa, NordaVex.Core.Building.SymbolKind.TomadaMedia, NordaVex.Core.Building.SymbolKind.TomadaAlta, NordaVex.Core.Building.SymbolKind.TomadaEspecifica, NordaVex.Core.Building.SymbolKind.QuadroDeDistribuicao };
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeAr = new[] { NordaVex.Core.Building.SymbolKind.PontoDeAr, NordaVex.Core.Building.SymbolKind.CondensadoraDeAr };
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeGas = new[] { NordaVex.Core.Building.SymbolKind.PontoDeGas, NordaVex.Core.Building.SymbolKind.MedidorDeGas };
        private NordaVex.Core.Licenca.Direitos _direitosDeTeste;
        private const string AbaDeAjuda = "Ajuda";
        private static readonly (string, string)[] Paletas;
        private NordaVex.Core.Building.ModoDeReconhecimento _modoDeModelar;
        private bool _manterODesenhoAoModelar;
        private bool _hachurarParedes;
        private bool _remontandoNavegador;
        private System.Windows.Controls.TextBox _caixaOQueFazer;
        private System.Windows.Controls.ListBox _listaOQueFazer;
        private System.Windows.Controls.TextBlock _rodapeOQueFazer;
        private bool _componentesMontados;
        private bool _preenchendoElemento;
        private const string CamadaDaForma = "FLEX-FORMA";
        private const string CamadaDaArmacao = "FLEX-ARMACAO";
        private static readonly NordaVex.Core.Building.SymbolKind[] SimbolosDeTomadaDeUsoGeral = new[] { NordaVex.Core.Building.SymbolKind.TomadaBaixa, NordaVex.Core.Building.SymbolKind.TomadaMedia, NordaVex.Core.Building.SymbolKind.TomadaAlta };
        /// <summary>
        /// Each installation method is paired with the label shown for it. The order of this array
        /// is the order of the six choices.
        /// </summary>
        private static readonly (NordaVex.Core.Eletrica.MetodoDeReferencia, string)[] MetodosDeInstalacao = new[]
        {
            (NordaVex.Core.Eletrica.MetodoDeReferencia.A1, "A1 — condutores isolados em eletroduto embutido em parede isolante"),
            (NordaVex.Core.Eletrica.MetodoDeReferencia.A2, "A2 — cabo multipolar em eletroduto embutido em parede isolante"),
            (NordaVex.Core.Eletrica.MetodoDeReferencia.B1, "B1 — condutores isolados em eletroduto aparente ou embutido em alvenaria"),
            (NordaVex.Core.Eletrica.MetodoDeReferencia.B2, "B2 — cabo multipolar em eletroduto aparente ou embutido em alvenaria"),
            (NordaVex.Core.Eletrica.MetodoDeReferencia.C, "C — cabos unipolares ou multipolar sobre parede"),
            (NordaVex.Core.Eletrica.MetodoDeReferencia.D, "D — cabo em eletroduto enterrado"),
        };
        private bool _preenchendoPropriedades;
        private MainWindow.JogoDeSeletores _seletoresDaPaleta;
        private MainWindow.JogoDeSeletores _seletoresDaFaixa;
        /// <summary>
        /// Fields of the point-tracking feature: the current tracking result, the snap candidate
        /// and the last point fixed. They also hold the tick count since the pointer stopped and
        /// the timer that checks it against MilissegundosParaFixar.
        /// </summary>
        private const int MilissegundosParaFixar = 500;
        private System.Nullable<NordaVex.Core.Editing.TrackingResult> _rastreioAtual;
        private System.Nullable<NordaVex.Core.Geometry.SnapPoint> _candidatoAFixar;
        private System.Nullable<NordaVex.Core.Geometry.Point2> _recemFixado;
        private long _paradoDesde;
        private System.Windows.Threading.DispatcherTimer _relogioDoRastreio;
        private System.Nullable<NordaVex.Core.Geometry.Point2> _ultimoPontoDeClique;
        private int _indiceNaPilha;
        private System.Nullable<NordaVex.Core.Geometry.Point2> _arrasteDaSelecao;
        private NordaVex.Core.Geometry.Point2 _arrasteAcumulado;
        private static readonly NordaVex.Core.Building.Disciplina[] OrdemDasDisciplinas;
        private System.Nullable<(System.Windows.Controls.TextBox, NordaVex.Core.Geometry.Point2, (double, double), System.Action<string>, System.Action)> _caixaDaSobreposicao;
        private bool _orbitando;
        private bool _deslocando3D;
        private bool _arrastandoSecao;
        private System.Windows.Point _mouse3D;
        private System.Windows.Point _pressao3D;
        /// <summary>
        /// Map from element Guid to its Disciplina, kept together with the mesh built for it.
        /// </summary>
        private System.Collections.Generic.Dictionary<System.Guid, NordaVex.Core.Building.Disciplina> _mapaFederado;
        private NordaVex.Core.Geometry3.Mesh3 _malhaDoMapaFederado;
        private double _profundidadeDoCorte;
        private int _cortesFeitos;
        private static readonly System.Globalization.CultureInfo Ptbr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Theme colours copied once, when the type initializes; SKColor is a struct, so a later
        /// change to Tema is not seen through these fields.
        /// </summary>
        private static readonly SkiaSharp.SKColor FundoEscuro = Tema.FundoDoDesenho;
        private static readonly SkiaSharp.SKColor CorSelecao = Tema.Selecao;
        private static readonly SkiaSharp.SKColor CorAuxiliar = Tema.Auxiliar;
        private static readonly SkiaSharp.SKColor CorRealce = Tema.Realce;
        private static readonly SkiaSharp.SKColor CorAlca = Tema.Alca;
        /// <summary>
        /// Besides its name, this value also sets the font size of each tab's close button and the
        /// side margins of the sheet tabs.
        /// </summary>
        private const double TolerânciaPixels = 10d;
        private const double LimiarDeArrastePixels = 5d;
        private NordaVex.App.Documents.DrawingTab _aba;
        private NordaVex.App.Editing.Tool _tool;
        private NordaVex.Core.Editing.UndoTransaction _transacao;
        private bool _comandoRodando;
        /// <summary>
        /// Incremented every time the active tab changes and when the last tab closes; in this code
        /// the increment is its only use.
        /// </summary>
        private int _comandoAtual;
        private bool _panning;
        private System.Windows.Point _lastMouse;
        private System.Windows.Point _dragStart;
        private bool _arrastandoSelecao;
        private bool _janelaEsperandoSegundoClique;
        private System.Nullable<NordaVex.Core.Geometry.SnapPoint> _engateAtual;
        private NordaVex.Core.Geometry.Point2 _cursorMundo;
        private System.Nullable<NordaVex.Core.Geometry.Point2> _medicaoInicio;
        private NordaVex.Core.Geometry.Point2 _medicaoAtual;
        private double _ultimaLarguraColunaTabela;
        private System.Nullable<NordaVex.App.Editing.AppCommand> _ultimoComando;
        private NordaVex.Core.Model.Entity _sobOCursor;
        /// <summary>
        /// While a grip is dragged: the entity, the grip index, a point and a second entity. The
        /// hover field drops that last entity.
        /// </summary>
        private System.Nullable<(NordaVex.Core.Model.Entity, int, NordaVex.Core.Geometry.Point2, NordaVex.Core.Model.Entity)> _alcaArrastada;
        private System.Nullable<(NordaVex.Core.Model.Entity, int, NordaVex.Core.Geometry.Point2)> _alcaSobOCursor;
        private System.Nullable<NordaVex.Core.Geometry.Point2> _ancoraDoArraste;
        private System.Windows.Point _pressao;
        private bool _arrastePassouDoLimiar;
        private bool _cursorNoDesenho;
        private NordaVex.App.Palettes.DocaDePaletas _doca;
        private const int MaximoDeVistasGuardadas = 25;
        /// <summary>
        /// These controls are created by MontarJanela, not by XAML. They stay null until the
        /// constructor assigns Content, so any code that touches them must run after that.
        /// </summary>
        internal System.Windows.Controls.Border CabecalhoDoProjeto;
        internal System.Windows.Controls.TextBlock ProjetoNome;
        internal System.Windows.Controls.TextBlock ProjetoSubtitulo;
        internal System.Windows.Controls.ScrollViewer RolagemDasPilulas;
        internal System.Windows.Controls.StackPanel PilulasDeDisciplina;
        internal System.Windows.Controls.Button ChipDoPavimento;
        internal System.Windows.Controls.Border SeletorDeVista;
        internal System.Windows.Controls.StackPanel BotoesDeVista;
        internal System.Windows.Controls.StackPanel AbasDaFaixa;
        internal System.Windows.Controls.ScrollViewer RolagemDaFaixa;
        internal System.Windows.Controls.StackPanel GruposDaFaixa;
        internal System.Windows.Controls.Border BarraDeOpcoes;
        internal System.Windows.Controls.StackPanel ItensDaBarra;
        internal System.Windows.Controls.Border BarraDeAbas;
        internal System.Windows.Controls.StackPanel AbasDeDesenho;
        internal System.Windows.Controls.TextBlock CoordsText;
        internal System.Windows.Controls.Button CamadaAtualBotao;
        internal System.Windows.Shapes.Rectangle CamadaAtualAmostra;
        internal System.Windows.Controls.TextBlock CamadaAtualNome;
        internal System.Windows.Controls.Button EscalaBotao;
        internal System.Windows.Controls.TextBlock EscalaTexto;
        internal System.Windows.Controls.Primitives.StatusBarItem LicencaItem;
        internal System.Windows.Controls.Button LicencaBotao;
        internal System.Windows.Controls.TextBlock LicencaTexto;
        internal System.Windows.Controls.Primitives.StatusBarItem AtualizacaoItem;
        internal System.Windows.Controls.Button AtualizacaoBotao;
        internal System.Windows.Controls.TextBlock AtualizacaoTexto;
        internal System.Windows.Controls.Primitives.ToggleButton OrtoBotao;
        internal System.Windows.Controls.Primitives.ToggleButton PolarBotao;
        internal System.Windows.Controls.Primitives.ToggleButton EngateBotao;
        internal System.Windows.Controls.Primitives.ToggleButton RastreioBotao;
        internal System.Windows.Controls.Primitives.ToggleButton DinamicaBotao;
        internal System.Windows.Controls.Primitives.ToggleButton EspessuraBotao;
        internal System.Windows.Controls.Primitives.ToggleButton GradeBotao;
        internal System.Windows.Controls.TextBlock InfoText;
        internal System.Windows.Controls.Border MolduraDaLinhaDeComando;
        internal System.Windows.Controls.TextBlock PromptText;
        internal System.Windows.Controls.TextBox CommandBox;
        internal System.Windows.Controls.Primitives.Popup SugestoesPopup;
        internal System.Windows.Controls.ListBox SugestoesLista;
        internal System.Windows.Controls.Border MolduraDoHistorico;
        internal System.Windows.Controls.TextBox HistoricoBox;
        internal System.Windows.Controls.Primitives.Thumb DivisorDoHistorico;
        internal System.Windows.Controls.Border BarraDeLayouts;
        internal System.Windows.Controls.StackPanel AbasDeLayout;
        internal System.Windows.Controls.Border RailDoProjeto;
        internal System.Windows.Controls.StackPanel FerramentasDoRail;
        internal System.Windows.Controls.StackPanel AtalhosDoRail;
        internal System.Windows.Controls.ColumnDefinition ColunaDoDivisor;
        internal System.Windows.Controls.ColumnDefinition ColunaDoPainel;
        internal SkiaSharp.Views.WPF.SKElement CanvasView;
        internal System.Windows.Controls.Canvas CamadaWpf;
        internal System.Windows.Controls.Border PainelOQueFazer;
        internal System.Windows.Controls.Border InicioDoProjeto;
        internal System.Windows.Controls.StackPanel ConteudoDoInicio;
        internal System.Windows.Controls.GridSplitter DivisorDireito;
        internal System.Windows.Controls.Border PainelDireito;
        internal System.Windows.Controls.Grid GradeDePaletas;
        internal NordaVex.App.Palettes.Paleta PaletaNavegador;
        internal System.Windows.Controls.TreeView NavegadorArvore;
        internal NordaVex.App.Palettes.Paleta PaletaCamadas;
        internal System.Windows.Controls.DataGrid LayersGrid;
        internal NordaVex.App.Palettes.Paleta PaletaPropriedades;
        internal System.Windows.Controls.TextBlock PropResumo;
        internal System.Windows.Controls.TextBlock PropSemSelecao;
        internal System.Windows.Controls.StackPanel ElemRolagem;
        internal System.Windows.Controls.TextBlock ElemTitulo;
        internal System.Windows.Controls.TextBlock ElemResumo;
        internal System.Windows.Controls.ComboBox ElemTipoCombo;
        internal System.Windows.Controls.Button ElemEditarTipoBotao;
        internal System.Windows.Controls.TextBlock ElemSemSelecao;
        internal System.Windows.Controls.StackPanel PropSecaoGeral;
        internal System.Windows.Controls.Grid PropGrade;
        internal System.Windows.Controls.ComboBox PropCamada;
        internal System.Windows.Controls.ComboBox PropCor;
        internal System.Windows.Controls.ComboBox PropTipoDeLinha;
        internal System.Windows.Controls.ComboBox PropEspessura;
        internal System.Windows.Controls.StackPanel ElemSecaoCampos;
        internal System.Windows.Controls.Grid ElemCampos;
        internal System.Windows.Controls.StackPanel PropSecaoGeometria;
        internal System.Windows.Controls.Grid PropGeometria;
        internal System.Windows.Controls.TextBlock PropMedidas;
        internal System.Windows.Controls.StackPanel ElemSecaoOrcamento;
        internal System.Windows.Controls.ItemsControl ElemComposicoes;
        internal System.Windows.Controls.TextBlock ElemRodape;
        internal NordaVex.App.Palettes.Paleta PaletaComponentes;
        internal System.Windows.Controls.ListBox ListaDeComponentes;
        internal NordaVex.App.Palettes.Paleta PaletaCopiloto;
        internal System.Windows.Controls.StackPanel IaSemChave;
        internal System.Windows.Controls.Button IaConfigurarBotao;
        internal System.Windows.Controls.Grid IaEntrada;
        internal System.Windows.Controls.TextBox IaPergunta;
        internal System.Windows.Controls.Button IaEnviarBotao;
        internal System.Windows.Controls.TextBlock IaRodape;
        internal System.Windows.Controls.ScrollViewer IaRolagem;
        internal System.Windows.Controls.ItemsControl IaConversa;
        /// <summary>
        /// A janela do CAD: <paramref name="ehProjeto"/> abre o NordaVex Projeto (disciplinas, casca do
        /// projeto); falso, o NordaVex Desenho. Os elementos que uma página XAML criaria são montados
        /// aqui, nos campos declarados acima, e os tratadores ligados a eles.
        /// </summary>
        public MainWindow(bool ehProjeto)
        {
            // EhProjeto is set before anything else; the discipline restore just below and the
            // later Loaded handler both read it.
            EhProjeto = ehProjeto;
            // The UI settings must be read before MontarJanela, which takes the history height
            // from _ui.AlturaDoHistorico.
            _ui.Ler(_config);
            // O projeto abre na disciplina da última sessão (AppSettings.DisciplinaAtiva; -1 é todas).
            if (EhProjeto && System.Enum.IsDefined((NordaVex.Core.Building.Disciplina)_config.DisciplinaAtiva))
                DisciplinaAtiva = (NordaVex.Core.Building.Disciplina)_config.DisciplinaAtiva;
            // Base size in DIPs; the saved maximized flag decides the initial window state.
            Title = NomeDoPrograma;
            Width = 1400; Height = 880;
            WindowState = _config.Maximizada ? System.Windows.WindowState.Maximized : System.Windows.WindowState.Normal;
            // Resource references rather than fixed brushes, so the window follows a theme swap.
            SetResourceReference(BackgroundProperty, "FundoDoPainel");
            SetResourceReference(ForegroundProperty, "TextoNormal");
            // MontarJanela must run before LigarTratadores: the handlers are attached to controls
            // it creates, and before it runs those fields are null.
            Content = MontarJanela();
            LigarTratadores();
            SincronizarInterruptores();

            // The dock needs GradeDePaletas, which exists only after MontarJanela. Each of the
            // five palettes is registered before Remontar lays them out.
            _doca = new NordaVex.App.Palettes.DocaDePaletas(GradeDePaletas, this);
            foreach (NordaVex.App.Palettes.Paleta paleta in new[] { PaletaNavegador, PaletaCamadas, PaletaPropriedades, PaletaComponentes, PaletaCopiloto })
                _doca.Registrar(paleta);
            _doca.Remontar();
            // Groups the four combo boxes of the "Geral" section so one routine can wire and fill
            // them together; the ribbon has a second set in _seletoresDaFaixa.
            _seletoresDaPaleta = new JogoDeSeletores { Camada = PropCamada, Cor = PropCor, TipoDeLinha = PropTipoDeLinha, Espessura = PropEspessura };
            LigarSeletores(_seletoresDaPaleta);

            // The visible tabs are computed first, because the start tab is chosen among them and
            // MontarFaixa builds from that choice.
            RecalcularAbasVisiveis();
            _abaDaFaixa = AbaInicialDe(AbasVisiveis);
            MontarFaixa();
            MontarShellDoProjeto();
            LigarAtualizacao();
            // A etiqueta da licença na barra de estado acompanha o Licenciamento; a faixa refaz os cadeados.
            LicencaTexto.Text = DireitosAtuais.Resumo;
            // BeginInvoke queues the refresh on this window's dispatcher, so the label and the
            // ribbon are touched on the UI thread whatever thread raises Mudou.
            System.Action licencaMudou = () => Dispatcher.BeginInvoke(() => { LicencaTexto.Text = DireitosAtuais.Resumo; MontarFaixa(); });
            NordaVex.App.Licenca.Licenciamento.Mudou += licencaMudou;
            // The handler is removed on close; otherwise the event would keep a reference to the
            // closed window through the lambda.
            Closed += (_, _) => NordaVex.App.Licenca.Licenciamento.Mudou -= licencaMudou;
            CarregarPlugins();
            // Cópia de recuperação a cada AutoSave.Intervalo.
            var autoSave = new System.Windows.Threading.DispatcherTimer { Interval = AutoSave.Intervalo };
            autoSave.Tick += (_, _) => GravarCopiaDeRecuperacao();
            autoSave.Start();
            Closed += (_, _) => autoSave.Stop();
            // Each activation tells the support centre which of the two programs is in front.
            Activated += (_, _) => NordaVex.App.Suporte.CentralDeSuporte.ProgramaAtivo = NomeDoPrograma;
            // The canvas paints in device pixels; clicks arrive in DIPs.
            DpiChanged += (_, e) => _pixelsPorDip = e.NewDpi.DpiScaleX;

            // Everything here needs a loaded visual: the DPI query, palettes that float in owned
            // windows, and opening the first drawing.
            Loaded += (_, _) =>
            {
                // The DPI can only be read once the window is in a visual tree; DpiChanged keeps
                // the value current afterwards.
                _pixelsPorDip = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
                // After Loaded: a palette saved floating gets a window owned by this one.
                _doca.AplicarEstado(_config.Paletas);
                // What the structural windows left waiting on the bridge opens here; otherwise a blank sheet.
                if (NordaVex.App.Structural.PonteComOCad.TomarDesenhoPendente() is { } pendente) AbrirDesenhoGerado(pendente);
                else if (NordaVex.App.Structural.PonteComOCad.DesenharGalpaoAoAbrir)
                {
                    NordaVex.App.Structural.PonteComOCad.DesenharGalpaoAoAbrir = false;
                    DesenharGalpaoCalculado();
                }
                else
                {
                    // Only when nothing was waiting does the window open a blank drawing; the
                    // project start page is laid over it in the Projeto program.
                    NovoDesenho();
                    if (EhProjeto) MostrarInicioDoProjeto();
                }
                // Focus goes to the command line, so typing starts a command right away.
                CommandBox.Focus();
                // The first-run guide runs commands through the same ExecutarComando used by
                // buttons and typing.
                NordaVex.App.Dialogs.PrimeirosPassos.NaPrimeiraVez(this,
                    EhProjeto ? NordaVex.App.Dialogs.ProgramaDosPassos.Projeto : NordaVex.App.Dialogs.ProgramaDosPassos.Desenho,
                    c => ExecutarComando(c));
            };
        }

        /// <summary>
        /// O portão da sessão: com a licença só de leitura nada muda no desenho; num projeto com
        /// disciplina escolhida, não se mexe no que é de outra disciplina.
        /// </summary>
        private bool PodeExecutarNaSessao(NordaVex.Core.Editing.DrawingCommand comando)
            => !DireitosAtuais.SomenteLeitura
               && (comando.Mudancas(false) ?? []).All(m => m.Sairam.Concat(m.Mudaram).All(EditavelNaDisciplina));

        /// <summary>
        /// Reports the refusal in the same order as the gate: the read-only licence is checked
        /// first, and only otherwise is the discipline named as the cause.
        /// </summary>
        private void AoRecusarNaSessao(NordaVex.Core.Editing.DrawingCommand comando)
        {
            if (DireitosAtuais.SomenteLeitura) RecusarPelaLicenca(comando.Description, null);
            else Registrar(comando.Description + ": isso é de outra disciplina — escolha a disciplina dele para editar.");
        }

        /// <summary>A roda do mouse aproxima ou afasta em torno do cursor; na vista 3D, a câmera.</summary>
        private void OnMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The wheel is marked handled before anything else, so it does not bubble to an
            // enclosing scroll viewer even when no tab is open.
            e.Handled = true;
            // Mouse3DRoda returns true when the 3D view used the wheel; the 2D zoom then does
            // nothing.
            if (Mouse3DRoda(e.Delta) || _aba is null) return;
            System.Windows.Point tela = e.GetPosition(CanvasView);
            // The viewport works in device pixels; one notch is 1.15, the same step as the 3D camera.
            _viewport.ZoomAt(tela.X * _pixelsPorDip, tela.Y * _pixelsPorDip, e.Delta > 0 ? 1.15 : 1 / 1.15);
            CanvasView.InvalidateVisual();
        }

        /// <summary>Os engates da interface valem na sessão da aba ativa.</summary>
        private void AplicarEngates()
        {
            // Does nothing without a session; AtivarAba calls it on each tab change so the new
            // session gets the current snap modes.
            if (_session is not null) _session.Snap.Modes = _ui.EngatesEfetivos;
        }

        /// <summary>
        /// Sets a dynamic resource reference and hands the same element back, so it can be used
        /// inline inside object initializers.
        /// </summary>
        private static T Pintar<T>(T elemento, System.Windows.DependencyProperty propriedade, string chave) where T : System.Windows.FrameworkElement
        {
            elemento.SetResourceReference(propriedade, chave);
            return elemento;
        }

        /// <summary>
        /// Builds a plain toggle with its text and tooltip; what each one does is attached in
        /// LigarTratadores.
        /// </summary>
        private static System.Windows.Controls.Primitives.ToggleButton Interruptor(string texto, string dica) => new System.Windows.Controls.Primitives.ToggleButton
        {
            Content = texto, ToolTip = dica, Padding = new System.Windows.Thickness(6, 1, 6, 1), Margin = new System.Windows.Thickness(1, 0, 1, 0),
        };

        /// <summary>Faixa em cima, linha de comando e barra de estado embaixo, o desenho no meio e as paletas à direita.</summary>
        private System.Windows.UIElement MontarJanela()
        {
            // DockPanel fills its last child, so meio, added after every docked bar, takes the
            // remaining space.
            var raiz = new System.Windows.Controls.DockPanel();

            // ---- casca do projeto (só no Projeto) ----
            ProjetoNome = new System.Windows.Controls.TextBlock { FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            ProjetoSubtitulo = Pintar(new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(10, 0, 16, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center }, System.Windows.Controls.TextBlock.ForegroundProperty, "TextoApagado");
            PilulasDeDisciplina = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            RolagemDasPilulas = new System.Windows.Controls.ScrollViewer { Content = PilulasDeDisciplina, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
            ChipDoPavimento = new System.Windows.Controls.Button { Padding = new System.Windows.Thickness(8, 2, 8, 2), Margin = new System.Windows.Thickness(8, 0, 8, 0) };
            BotoesDeVista = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            SeletorDeVista = new System.Windows.Controls.Border { Child = BotoesDeVista, CornerRadius = new System.Windows.CornerRadius(4) };
            var cabecalho = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(10, 4, 10, 4) };
            // Left items dock from the left edge in order and right items from the right edge. The
            // discipline pills, added last, fill the middle and scroll when they overflow.
            foreach (var (item, lado) in new (System.Windows.UIElement, System.Windows.Controls.Dock)[] { (ProjetoNome, System.Windows.Controls.Dock.Left), (ProjetoSubtitulo, System.Windows.Controls.Dock.Left), (SeletorDeVista, System.Windows.Controls.Dock.Right), (ChipDoPavimento, System.Windows.Controls.Dock.Right) })
            {
                System.Windows.Controls.DockPanel.SetDock(item, lado);
                cabecalho.Children.Add(item);
            }
            cabecalho.Children.Add(RolagemDasPilulas);
            // Starts collapsed and is shown only by the project shell.
            CabecalhoDoProjeto = Pintar(new System.Windows.Controls.Border { Child = cabecalho, Visibility = System.Windows.Visibility.Collapsed }, System.Windows.Controls.Border.BackgroundProperty, "FundoDaBarra");

            // ---- faixa de opções ----
            AbasDaFaixa = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(6, 2, 6, 0) };
            GruposDaFaixa = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The ribbon groups scroll sideways when the window is narrower than they are;
            // vertical scrolling is off so the ribbon keeps a fixed height.
            RolagemDaFaixa = Pintar(new System.Windows.Controls.ScrollViewer { Content = GruposDaFaixa, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled }, System.Windows.Controls.Control.BackgroundProperty, "FundoDaBarra");
            ItensDaBarra = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(8, 3, 8, 3) };
            BarraDeOpcoes = Pintar(new System.Windows.Controls.Border { Child = ItensDaBarra, Visibility = System.Windows.Visibility.Collapsed }, System.Windows.Controls.Border.BackgroundProperty, "FundoDaBarra");
            AbasDeDesenho = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            BarraDeAbas = new System.Windows.Controls.Border { Child = AbasDeDesenho, Padding = new System.Windows.Thickness(6, 2, 6, 0), Visibility = System.Windows.Visibility.Collapsed };

            // ---- barra de estado ----
            CoordsText = new System.Windows.Controls.TextBlock { MinWidth = 170, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            CamadaAtualAmostra = new System.Windows.Shapes.Rectangle { Width = 10, Height = 10, Margin = new System.Windows.Thickness(0, 0, 5, 0) };
            CamadaAtualNome = new System.Windows.Controls.TextBlock();
            var camada = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            camada.Children.Add(CamadaAtualAmostra);
            camada.Children.Add(CamadaAtualNome);
            CamadaAtualBotao = new System.Windows.Controls.Button { Content = camada, ToolTip = "Camada atual", Padding = new System.Windows.Thickness(6, 0, 6, 0) };
            EscalaTexto = new System.Windows.Controls.TextBlock();
            EscalaBotao = new System.Windows.Controls.Button { Content = EscalaTexto, ToolTip = "Escala e unidade do desenho", Padding = new System.Windows.Thickness(6, 0, 6, 0) };
            LicencaTexto = new System.Windows.Controls.TextBlock();
            LicencaBotao = new System.Windows.Controls.Button { Content = LicencaTexto, Padding = new System.Windows.Thickness(6, 0, 6, 0) };
            LicencaItem = new System.Windows.Controls.Primitives.StatusBarItem { Content = LicencaBotao };
            AtualizacaoTexto = new System.Windows.Controls.TextBlock();
            AtualizacaoBotao = new System.Windows.Controls.Button { Content = AtualizacaoTexto, Padding = new System.Windows.Thickness(6, 0, 6, 0) };
            AtualizacaoItem = new System.Windows.Controls.Primitives.StatusBarItem { Content = AtualizacaoBotao, Visibility = System.Windows.Visibility.Collapsed };
            OrtoBotao = Interruptor("ORTO", "Modo ortogonal (F8)");
            PolarBotao = Interruptor("POLAR", "Rastreio polar (botão direito: o passo)");
            EngateBotao = Interruptor("ENGATE", "Engates de objeto (F3; botão direito: quais)");
            RastreioBotao = Interruptor("RASTREIO", "Rastreio de pontos (F11)");
            DinamicaBotao = Interruptor("DIN", "Entrada dinâmica (F12)");
            EspessuraBotao = Interruptor("ESP", "Mostrar espessura das linhas");
            GradeBotao = Interruptor("GRADE", "Grade (F7)");
            InfoText = new System.Windows.Controls.TextBlock { TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
            var estado = Pintar(new System.Windows.Controls.Primitives.StatusBar(), System.Windows.Controls.Control.BackgroundProperty, "FundoDaBarra");
            estado.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextoNormal");
            // Each of these controls is a plain control, so each is wrapped in its own
            // StatusBarItem. The update, licence and info items follow in that order, with the
            // info text last.
            foreach (System.Windows.UIElement item in new System.Windows.UIElement[] { CoordsText, CamadaAtualBotao, EscalaBotao, OrtoBotao, PolarBotao, EngateBotao, RastreioBotao, DinamicaBotao, EspessuraBotao, GradeBotao })
                estado.Items.Add(item is System.Windows.Controls.Primitives.StatusBarItem ? item : new System.Windows.Controls.Primitives.StatusBarItem { Content = item });
            estado.Items.Add(AtualizacaoItem);
            estado.Items.Add(LicencaItem);
            estado.Items.Add(new System.Windows.Controls.Primitives.StatusBarItem { Content = InfoText });

            // ---- linha de comando e histórico ----
            HistoricoBox = new System.Windows.Controls.TextBox { IsReadOnly = true, BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, TextWrapping = System.Windows.TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            HistoricoBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextoApagado");
            // Starts at the saved height; the divider drag below changes both this Height and the
            // saved value.
            MolduraDoHistorico = new System.Windows.Controls.Border { Child = HistoricoBox, Height = _ui.AlturaDoHistorico };
            DivisorDoHistorico = new System.Windows.Controls.Primitives.Thumb { Height = 4, Cursor = System.Windows.Input.Cursors.SizeNS };
            PromptText = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            CommandBox = new System.Windows.Controls.TextBox { BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            CommandBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextoNormal");
            CommandBox.SetResourceReference(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, "TextoNormal");
            SugestoesLista = new System.Windows.Controls.ListBox { MaxHeight = 240, MinWidth = 220 };
            // Opens above the command box and closes by itself when the user clicks elsewhere.
            SugestoesPopup = new System.Windows.Controls.Primitives.Popup { Child = SugestoesLista, PlacementTarget = CommandBox, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, StaysOpen = false };
            var linha = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(PromptText, System.Windows.Controls.Dock.Left);
            linha.Children.Add(PromptText);
            linha.Children.Add(CommandBox);
            // The divider and the history are both docked Top with the divider first, so it sits
            // on the history's upper edge. The prompt line fills what is left at the bottom.
            var comando = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(DivisorDoHistorico, System.Windows.Controls.Dock.Top);
            System.Windows.Controls.DockPanel.SetDock(MolduraDoHistorico, System.Windows.Controls.Dock.Top);
            comando.Children.Add(DivisorDoHistorico);
            comando.Children.Add(MolduraDoHistorico);
            comando.Children.Add(linha);
            MolduraDaLinhaDeComando = Pintar(new System.Windows.Controls.Border { Child = comando, Padding = new System.Windows.Thickness(6, 2, 6, 4) }, System.Windows.Controls.Border.BackgroundProperty, "FundoDeEntrada");

            AbasDeLayout = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Starts collapsed; AtualizarBarraDeEspacos shows it once a document is open.
            BarraDeLayouts = new System.Windows.Controls.Border { Child = AbasDeLayout, Padding = new System.Windows.Thickness(6, 1, 6, 1), Visibility = System.Windows.Visibility.Collapsed };

            // ---- rail do projeto ----
            FerramentasDoRail = new System.Windows.Controls.StackPanel();
            AtalhosDoRail = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            var rail = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(4) };
            rail.Children.Add(FerramentasDoRail);
            rail.Children.Add(AtalhosDoRail);
            // The rail scrolls vertically and starts collapsed, like the other project-only parts.
            RailDoProjeto = Pintar(new System.Windows.Controls.Border { Child = new System.Windows.Controls.ScrollViewer { Content = rail, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }, Visibility = System.Windows.Visibility.Collapsed }, System.Windows.Controls.Border.BackgroundProperty, "FundoDaBarra");

            // ---- o desenho ----
            CanvasView = new SkiaSharp.Views.WPF.SKElement { Focusable = true, ClipToBounds = true };
            CamadaWpf = new System.Windows.Controls.Canvas { ClipToBounds = true };
            PainelOQueFazer = Pintar(new System.Windows.Controls.Border { Visibility = System.Windows.Visibility.Collapsed, Width = 560, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new System.Windows.Thickness(0, 30, 0, 0), Padding = new System.Windows.Thickness(8), CornerRadius = new System.Windows.CornerRadius(6), BorderThickness = new System.Windows.Thickness(1) }, System.Windows.Controls.Border.BackgroundProperty, "FundoDoPainel");
            PainelOQueFazer.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LinhaDivisoria");
            ConteudoDoInicio = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(40), MaxWidth = 900 };
            InicioDoProjeto = Pintar(new System.Windows.Controls.Border { Child = new System.Windows.Controls.ScrollViewer { Content = ConteudoDoInicio, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }, Visibility = System.Windows.Visibility.Collapsed }, System.Windows.Controls.Border.BackgroundProperty, "FundoDoPainel");
            // Grid children stack in order: the Skia canvas at the bottom, then the WPF overlay
            // canvas, the project start page, and the "what to do" panel on top.
            var desenho = new System.Windows.Controls.Grid();
            desenho.Children.Add(CanvasView);
            desenho.Children.Add(CamadaWpf);
            desenho.Children.Add(InicioDoProjeto);
            desenho.Children.Add(PainelOQueFazer);

            // ---- paletas ----
            NavegadorArvore = new System.Windows.Controls.TreeView { BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
            PaletaNavegador = NovaPaleta("navegador", "Navegador", NavegadorArvore);
            // Bound to _layers, so the grid shows whatever that collection holds and follows its
            // changes.
            LayersGrid = new System.Windows.Controls.DataGrid
            {
                AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column,
                GridLinesVisibility = System.Windows.Controls.DataGridGridLinesVisibility.None, ItemsSource = _layers, MinHeight = 120,
            };
            // PropertyChanged pushes each check box to its layer as soon as it is clicked; a
            // DataGrid binding otherwise waits until the row edit is committed.
            LayersGrid.Columns.Add(new System.Windows.Controls.DataGridCheckBoxColumn { Header = "Lig.", Binding = new System.Windows.Data.Binding(nameof(NordaVex.App.Palettes.LayerVm.IsVisible)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
            LayersGrid.Columns.Add(new System.Windows.Controls.DataGridCheckBoxColumn { Header = "Trav.", Binding = new System.Windows.Data.Binding(nameof(NordaVex.App.Palettes.LayerVm.IsLocked)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
            LayersGrid.Columns.Add(new System.Windows.Controls.DataGridCheckBoxColumn { Header = "Plot.", Binding = new System.Windows.Data.Binding(nameof(NordaVex.App.Palettes.LayerVm.IsPlottable)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
            // Name and line type are read-only here; the name column takes the spare width.
            LayersGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Nome", Binding = new System.Windows.Data.Binding(nameof(NordaVex.App.Palettes.LayerVm.Name)), IsReadOnly = true, Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });
            LayersGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Tipo de linha", Binding = new System.Windows.Data.Binding(nameof(NordaVex.App.Palettes.LayerVm.LineTypeName)), IsReadOnly = true });
            var novaCamada = new System.Windows.Controls.Button { Content = "Nova camada", Padding = new System.Windows.Thickness(8, 2, 8, 2), Margin = new System.Windows.Thickness(4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            novaCamada.Click += NovaCamadaClick;
            var camadas = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(novaCamada, System.Windows.Controls.Dock.Top);
            camadas.Children.Add(novaCamada);
            camadas.Children.Add(LayersGrid);
            PaletaCamadas = NovaPaleta("camadas", "Camadas", camadas);

            PropResumo = new System.Windows.Controls.TextBlock { FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 0, 0, 6), TextWrapping = System.Windows.TextWrapping.Wrap };
            PropSemSelecao = Pintar(new System.Windows.Controls.TextBlock { Text = "Nada selecionado.", TextWrapping = System.Windows.TextWrapping.Wrap }, System.Windows.Controls.TextBlock.ForegroundProperty, "TextoApagado");
            ElemTitulo = new System.Windows.Controls.TextBlock { FontWeight = System.Windows.FontWeights.SemiBold };
            ElemResumo = Pintar(new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap }, System.Windows.Controls.TextBlock.ForegroundProperty, "TextoApagado");
            ElemTipoCombo = new System.Windows.Controls.ComboBox { Margin = new System.Windows.Thickness(0, 4, 4, 4) };
            ElemEditarTipoBotao = new System.Windows.Controls.Button { Content = "Editar tipo…", Padding = new System.Windows.Thickness(6, 1, 6, 1), Margin = new System.Windows.Thickness(0, 4, 0, 4) };
            var tipo = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(ElemEditarTipoBotao, System.Windows.Controls.Dock.Right);
            tipo.Children.Add(ElemEditarTipoBotao);
            tipo.Children.Add(ElemTipoCombo);
            ElemSemSelecao = Pintar(new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Visibility = System.Windows.Visibility.Collapsed }, System.Windows.Controls.TextBlock.ForegroundProperty, "TextoApagado");
            ElemCampos = new System.Windows.Controls.Grid();
            ElemSecaoCampos = Secao("Campos", ElemCampos);
            ElemComposicoes = new System.Windows.Controls.ItemsControl();
            ElemComposicoes.SetResourceReference(System.Windows.Controls.ItemsControl.ItemTemplateProperty, "ItemDeComposicao");
            ElemSecaoOrcamento = Secao("Orçamento", ElemComposicoes);
            ElemRodape = Pintar(new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11 }, System.Windows.Controls.TextBlock.ForegroundProperty, "TextoApagado");
            ElemRolagem = new System.Windows.Controls.StackPanel { Visibility = System.Windows.Visibility.Collapsed };
            foreach (System.Windows.UIElement item in new System.Windows.UIElement[] { ElemTitulo, ElemResumo, tipo, ElemSemSelecao, ElemSecaoCampos, ElemSecaoOrcamento, ElemRodape })
                ElemRolagem.Children.Add(item);
            PropCamada = new System.Windows.Controls.ComboBox();
            PropCor = new System.Windows.Controls.ComboBox();
            PropTipoDeLinha = new System.Windows.Controls.ComboBox();
            PropEspessura = new System.Windows.Controls.ComboBox();
            PropGrade = new System.Windows.Controls.Grid();
            PropGrade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            PropGrade.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            // Each pass adds an Auto row, puts the label in column 0 and the combo box in column 1
            // of that row. The row index is read before the row is added, so the first pair lands
            // in row 0.
            foreach (var (rotulo, caixa) in new[] { ("Camada", PropCamada), ("Cor", PropCor), ("Tipo de linha", PropTipoDeLinha), ("Espessura", PropEspessura) })
            {
                int linhaDaGrade = PropGrade.RowDefinitions.Count;
                PropGrade.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                var texto = new System.Windows.Controls.TextBlock { Text = rotulo, Margin = new System.Windows.Thickness(0, 3, 8, 3), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                System.Windows.Controls.Grid.SetRow(texto, linhaDaGrade);
                System.Windows.Controls.Grid.SetRow(caixa, linhaDaGrade);
                System.Windows.Controls.Grid.SetColumn(caixa, 1);
                caixa.Margin = new System.Windows.Thickness(0, 2, 0, 2);
                PropGrade.Children.Add(texto);
                PropGrade.Children.Add(caixa);
            }
            PropSecaoGeral = Secao("Geral", PropGrade);
            PropGeometria = new System.Windows.Controls.Grid();
            PropMedidas = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
            var geometria = new System.Windows.Controls.StackPanel();
            geometria.Children.Add(PropGeometria);
            geometria.Children.Add(PropMedidas);
            PropSecaoGeometria = Secao("Geometria", geometria);
            var propriedades = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
            // The summary, the empty-selection text, the element block and the two property
            // sections are stacked in this order.
            foreach (System.Windows.UIElement item in new System.Windows.UIElement[] { PropResumo, PropSemSelecao, ElemRolagem, PropSecaoGeral, PropSecaoGeometria })
                propriedades.Children.Add(item);
            PaletaPropriedades = NovaPaleta("propriedades", "Propriedades", new System.Windows.Controls.ScrollViewer { Content = propriedades, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });

            ListaDeComponentes = new System.Windows.Controls.ListBox { BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
            ListaDeComponentes.SetResourceReference(System.Windows.Controls.ItemsControl.ItemTemplateProperty, "ItemDeComponente");
            PaletaComponentes = NovaPaleta("componentes", "Componentes", ListaDeComponentes);

            IaConfigurarBotao = new System.Windows.Controls.Button { Content = "Configurar a chave da IA…", Padding = new System.Windows.Thickness(8, 2, 8, 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            IaSemChave = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
            IaSemChave.Children.Add(new System.Windows.Controls.TextBlock { Text = "O copiloto precisa de uma chave de acesso ao modelo de linguagem.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 6) });
            IaSemChave.Children.Add(IaConfigurarBotao);
            IaPergunta = new System.Windows.Controls.TextBox { AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, MinHeight = 44, MaxHeight = 140, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            IaEnviarBotao = new System.Windows.Controls.Button { Content = "Enviar", Padding = new System.Windows.Thickness(10, 2, 10, 2), Margin = new System.Windows.Thickness(6, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
            IaEntrada = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(8, 4, 8, 4) };
            IaEntrada.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            IaEntrada.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            System.Windows.Controls.Grid.SetColumn(IaEnviarBotao, 1);
            IaEntrada.Children.Add(IaPergunta);
            IaEntrada.Children.Add(IaEnviarBotao);
            IaRodape = Pintar(new System.Windows.Controls.TextBlock { FontSize = 11, Margin = new System.Windows.Thickness(8, 0, 8, 6), TextWrapping = System.Windows.TextWrapping.Wrap }, System.Windows.Controls.TextBlock.ForegroundProperty, "TextoApagado");
            IaConversa = new System.Windows.Controls.ItemsControl { Margin = new System.Windows.Thickness(8) };
            IaConversa.SetResourceReference(System.Windows.Controls.ItemsControl.ItemTemplateProperty, "ItemDaConversa");
            IaRolagem = new System.Windows.Controls.ScrollViewer { Content = IaConversa, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            var copiloto = new System.Windows.Controls.DockPanel();
            // IaRodape is docked Bottom before IaEntrada, so the footer takes the very bottom and
            // the entry box sits above it. The conversation fills the rest.
            foreach (var (item, lado) in new (System.Windows.UIElement, System.Windows.Controls.Dock)[] { (IaSemChave, System.Windows.Controls.Dock.Top), (IaRodape, System.Windows.Controls.Dock.Bottom), (IaEntrada, System.Windows.Controls.Dock.Bottom) })
            {
                System.Windows.Controls.DockPanel.SetDock(item, lado);
                copiloto.Children.Add(item);
            }
            copiloto.Children.Add(IaRolagem);
            PaletaCopiloto = NovaPaleta("copiloto", "Copiloto", copiloto);

            GradeDePaletas = new System.Windows.Controls.Grid();
            PainelDireito = Pintar(new System.Windows.Controls.Border { Child = GradeDePaletas, BorderThickness = new System.Windows.Thickness(1, 0, 0, 0) }, System.Windows.Controls.Border.BackgroundProperty, "FundoDoPainel");
            PainelDireito.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LinhaDivisoria");
            DivisorDireito = new System.Windows.Controls.GridSplitter { Width = 4, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Background = System.Windows.Media.Brushes.Transparent };
            ColunaDoDivisor = new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto };
            // The palette column starts at 320 DIPs and cannot be shrunk below 200 with the
            // splitter. The middle Auto column holds the 4-DIP splitter.
            ColunaDoPainel = new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(320), MinWidth = 200 };
            var meio = new System.Windows.Controls.Grid();
            meio.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            meio.ColumnDefinitions.Add(ColunaDoDivisor);
            meio.ColumnDefinitions.Add(ColunaDoPainel);
            System.Windows.Controls.Grid.SetColumn(DivisorDireito, 1);
            System.Windows.Controls.Grid.SetColumn(PainelDireito, 2);
            meio.Children.Add(desenho);
            meio.Children.Add(DivisorDireito);
            meio.Children.Add(PainelDireito);

            // Top bars stack downward in list order: project header, ribbon tabs, ribbon, options
            // bar, drawing tabs. Bottom bars stack upward: status bar at the very bottom, then
            // command line, then sheet tabs. The rail, added after them, spans only the height
            // left between.
            foreach (var (item, lado) in new (System.Windows.UIElement, System.Windows.Controls.Dock)[]
            {
                (CabecalhoDoProjeto, System.Windows.Controls.Dock.Top), (AbasDaFaixa, System.Windows.Controls.Dock.Top), (RolagemDaFaixa, System.Windows.Controls.Dock.Top),
                (BarraDeOpcoes, System.Windows.Controls.Dock.Top), (BarraDeAbas, System.Windows.Controls.Dock.Top),
                (estado, System.Windows.Controls.Dock.Bottom), (MolduraDaLinhaDeComando, System.Windows.Controls.Dock.Bottom), (BarraDeLayouts, System.Windows.Controls.Dock.Bottom),
                (RailDoProjeto, System.Windows.Controls.Dock.Left),
            })
            {
                System.Windows.Controls.DockPanel.SetDock(item, lado);
                raiz.Children.Add(item);
            }
            raiz.Children.Add(meio);
            return raiz;
        }

        /// <summary>
        /// The key is stored apart from the visible header.
        /// </summary>
        private static NordaVex.App.Palettes.Paleta NovaPaleta(string chave, string titulo, object conteudo)
            => new NordaVex.App.Palettes.Paleta { Chave = chave, Header = titulo, Content = conteudo };

        /// <summary>
        /// A titled block: a bold heading in the TextoDestaque colour with the content under it.
        /// </summary>
        private static System.Windows.Controls.StackPanel Secao(string titulo, System.Windows.UIElement conteudo)
        {
            var secao = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            secao.Children.Add(Pintar(new System.Windows.Controls.TextBlock { Text = titulo, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 0, 0, 4) }, System.Windows.Controls.TextBlock.ForegroundProperty, "TextoDestaque"));
            secao.Children.Add(conteudo);
            return secao;
        }

        /// <summary>Os tratadores que a página XAML ligaria.</summary>
        private void LigarTratadores()
        {
            // All of these controls come from MontarJanela, so this must run after it.
            Closing += OnClosing;
            PreviewKeyDown += OnPreviewKeyDown;
            PreviewTextInput += OnPreviewTextInput;
            // Drop is raised only when AllowDrop is true.
            AllowDrop = true;
            Drop += OnDrop;
            CanvasView.PaintSurface += OnPaintSurface;
            CanvasView.MouseDown += OnMouseDown;
            CanvasView.MouseMove += OnMouseMove;
            CanvasView.MouseUp += OnMouseUp;
            CanvasView.MouseWheel += OnMouseWheel;
            CanvasView.MouseLeave += OnMouseLeave;
            CanvasView.MouseRightButtonDown += OnMouseRightButtonDown;
            CanvasView.MouseRightButtonUp += OnMouseRightButtonUp;
            CommandBox.PreviewKeyDown += CommandBoxKeyDown;
            CommandBox.TextChanged += CommandBoxTextChanged;
            SugestoesLista.MouseLeftButtonUp += SugestaoEscolhida;
            AtualizacaoBotao.Click += AtualizacaoClick;
            LicencaBotao.Click += (_, _) => ExecutarComando(NordaVex.App.Editing.AppCommand.MinhaLicenca);
            CamadaAtualBotao.Click += CamadaAtualClick;
            EscalaBotao.Click += EscalaEUnidadeClick;
            OrtoBotao.Click += (_, _) => ExecutarComando(NordaVex.App.Editing.AppCommand.Orto);
            PolarBotao.Click += (_, _) => ExecutarComando(NordaVex.App.Editing.AppCommand.Polar);
            PolarBotao.PreviewMouseRightButtonUp += PolarBotaoDireito;
            EngateBotao.Click += EngatesClick;
            EngateBotao.PreviewMouseRightButtonUp += EngateBotaoDireito;
            RastreioBotao.Click += RastreioBotaoClick;
            DinamicaBotao.Click += (_, _) => DefinirEntradaDinamica(DinamicaBotao.IsChecked == true);
            GradeBotao.Click += (_, _) => DefinirGrade(GradeBotao.IsChecked == true);
            // Only a repaint is needed: the flag is read while painting.
            EspessuraBotao.Click += (_, _) => { _ui.MostrarEspessura = EspessuraBotao.IsChecked == true; CanvasView.InvalidateVisual(); };
            DivisorDoHistorico.DragDelta += (_, e) =>
            {
                // Dragging the divider up gives a negative VerticalChange, which grows the
                // history. For example, from 120 a drag up of 30 gives 150, while a drag down of
                // 200 gives -80, which is clamped to 22.
                _ui.AlturaDoHistorico = System.Math.Clamp(MolduraDoHistorico.ActualHeight - e.VerticalChange, AlturaMinimaDoHistorico, AlturaMaximaDoHistorico);
                MolduraDoHistorico.Height = _ui.AlturaDoHistorico;
            };
            NavegadorArvore.SelectedItemChanged += NavegadorSelecionou;
            ListaDeComponentes.MouseDoubleClick += ComponenteEscolhido;
            ElemTipoCombo.SelectionChanged += ElemTipoMudou;
            ElemEditarTipoBotao.Click += ElemEditarTipoClick;
            IaConfigurarBotao.Click += ConfigurarIaClick;
            IaEnviarBotao.Click += IaEnviarClick;
            IaPergunta.PreviewKeyDown += IaPerguntaKeyDown;
        }
        /// <summary>
        /// Adds the tab without activating it; callers follow with AtivarAba. New tabs start in the
        /// default unit, and every command in the session goes through PodeExecutarNaSessao, with
        /// refusals reported by AoRecusarNaSessao.
        /// </summary>
        NordaVex.App.Documents.DrawingTab AcrescentarAba(NordaVex.App.Editing.DrawingSession sessao, NordaVex.App.Documents.CadSource origem)
        {
            NordaVex.App.Documents.DrawingTab aba = new NordaVex.App.Documents.DrawingTab(base.Dispatcher, sessao, origem) { Unidade = _unidadePadrao };
            sessao.PodeExecutar = new System.Func<NordaVex.Core.Editing.DrawingCommand, bool>(PodeExecutarNaSessao);
            sessao.Recusado += new System.Action<NordaVex.Core.Editing.DrawingCommand>(AoRecusarNaSessao);
            // A context change in a tab refreshes the prompt only when that tab is the active one
            // (compared by reference). A scene change schedules a rebuild for its own tab, active
            // or not.
            aba.Contexto.Mudou += new System.Action(() => { if ((object)_aba == (object)aba) { AtualizarPergunta(); }return; });
            sessao.SceneChanged += new System.Action(() => { AgendarReconstrucaoDaSessao(aba); return; });
            _abas.Add(aba);
            return aba;
        }
        void AtivarAba(NordaVex.App.Documents.DrawingTab? aba)
        {
            // The teardown runs only when the tab really changes. The old context is abandoned,
            // the overlay cleared, any open undo transaction ended and the running tool dropped.
            // Re-activating the same tab only refreshes the panels below.
            if ((object)_aba != (object)aba) { _aba?.Contexto.Abandonar(); LimparSobreposicao(); EncerrarTransacao(); _tool = null; _comandoRodando = false; _comandoAtual++; CanvasView.Cursor = System.Windows.Input.Cursors.Arrow; }
            _aba = aba;
            // From here on, every panel is refreshed from the new tab. With null, the tab and
            // sheet bars collapse.
            AplicarEngates();
            AtualizarPainelDeCamadas();
            AtualizarBarraDeAbas();
            AtualizarAbasDeLayout();
            CancelarMedicao();
            AtualizarPergunta();
            AtualizarTitulo();
            AtualizarPaletaDePropriedades();
            AbrirNavegadorSeHouverPrancha();
            AtualizarNavegador();
            CanvasView.InvalidateVisual();
        }
        /// <summary>
        /// The counter is incremented before use, so the first blank drawing is "Desenho1.dwg" and
        /// later ones are numbered upward.
        /// </summary>
        void NovoDesenho() { NordaVex.App.Documents.DrawingTab aba = NovaAbaEmBranco($"Desenho{++_desenhosEmBranco}.dwg"); Registrar("Desenho novo criado (" + System.IO.Path.GetFileName(aba.Source.Caminho) + "). Salvar vai perguntar onde guardá-lo."); }
        /// <summary>
        /// Starts from a new empty CAD document and copies each of its layers, in white. If it has
        /// none, a layer "0" is added, so the drawing always has at least one layer.
        /// </summary>
        NordaVex.App.Documents.DrawingTab NovaAbaEmBranco(string nomeDoArquivo, NordaVex.Core.Output.DrawingUnit? unidade = null)
        {
            ACadSharp.CadDocument cadVazio = new ACadSharp.CadDocument();
            NordaVex.Core.Model.Document documento = new NordaVex.Core.Model.Document();
            foreach (ACadSharp.Tables.Layer camada in cadVazio.Layers)
            {
                documento.Layers.Add(new NordaVex.Core.Model.Layer { Name = camada.Name, Color = new NordaVex.Core.Model.ColorRgb(255, 255, 255) });
            }
            if (documento.Layers.Count == 0)
            {
                documento.Layers.Add(new NordaVex.Core.Model.Layer { Name = "0" });
            }
            // The path points into the user's Documents folder only as a name; nothing is written
            // there. NuncaSalvo marks the tab so Salvar can ask for a location.
            string caminho = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), nomeDoArquivo);
            documento.FilePath = caminho;
            NordaVex.App.Documents.CadSource origem = new NordaVex.App.Documents.CadSource(cadVazio, caminho, System.Array.Empty<string>(), new System.Collections.Generic.HashSet<ulong>());
            NordaVex.App.Documents.DrawingTab aba = AcrescentarAba(new NordaVex.App.Editing.DrawingSession(documento), origem);
            aba.NuncaSalvo = true;
            if (unidade != null) { aba.Unidade = unidade.Value; }
            // The scene is recorded before activation, so the first repaint has something to draw.
            aba.DefinirCena(DocumentRenderer.Record(documento, _ui.FundoClaro, 0, false, false));
            AtivarAba(aba);
            return aba;
        }
        /// <summary>
        /// Returns false when the user cancels, or when they chose to save and the tab still has
        /// changes afterwards. "Não salvar" skips the save and closes.
        /// </summary>
        bool FecharAba(NordaVex.App.Documents.DrawingTab aba)
        {
            if (aba.TemAlteracoes)
            {
                NordaVex.App.Dialogs.RespostaTripla resposta = NordaVex.App.Dialogs.Dialogos.PerguntarTresSaidas(this, "O desenho " + aba.Titulo + " tem alterações não salvas. Deseja salvá-las?", "NordaVex", "Salvar", "Não salvar", "Cancelar");
                if (resposta == NordaVex.App.Dialogs.RespostaTripla.Cancelar) { return false; }
                if (resposta == NordaVex.App.Dialogs.RespostaTripla.Sim)
                {
                    // Salvar works on _aba, so the tab being closed is made current only for the
                    // call and the previous tab is put back right after.
                    NordaVex.App.Documents.DrawingTab? anterior = _aba;
                    _aba = aba;
                    Salvar(aba.Source.Caminho);
                    bool guardado = !aba.TemAlteracoes;
                    _aba = anterior;
                    if (!guardado) { return false; }
                }
            }
            // The index is taken before removal so the neighbour can be chosen. With three tabs,
            // closing the active one at index 2 clamps to index 1, the new last tab. Closing index
            // 0 activates the tab that moves into 0.
            int posicao = _abas.IndexOf(aba);
            _abas.Remove(aba);
            aba.Dispose();
            // _aba is cleared first so Abandonar is not called on a disposed tab. When no tabs
            // remain, AtivarAba(null) sees no change of tab, so the rest of the teardown is done
            // here. The null passed when no tabs remain hides the tab bar and the sheet bar.
            if ((object)_aba == (object)aba) { _aba = null; if (_abas.Count == 0) { LimparSobreposicao(); EncerrarTransacao(); _tool = null; _comandoRodando = false; _comandoAtual++; CanvasView.Cursor = System.Windows.Input.Cursors.Arrow; } AtivarAba(_abas.Count == 0 ? null : _abas[System.Math.Clamp(posicao, 0, _abas.Count - 1)]); }
            else { AtualizarBarraDeAbas(); }
            return true;
        }
        /// <summary>
        /// Wraps around both ends; adding Count keeps the sum non-negative. With three tabs,
        /// stepping back from index 0 gives (0 - 1 + 3) % 3 = 2, the last tab.
        /// </summary>
        void AlternarAba(int passo)
        {
            if (_abas.Count < 2 || _aba == null) { return; }
            int atual = _abas.IndexOf(_aba), proxima = (atual + passo + _abas.Count) % _abas.Count;
            AtivarAba(_abas[proxima]);
        }
        /// <summary>
        /// Rebuilt from scratch on each call. The brushes are looked up once with FindResource, so
        /// a theme change shows only at the next rebuild.
        /// </summary>
        void AtualizarBarraDeAbas()
        {
            AbasDeDesenho.Children.Clear();
            BarraDeAbas.Visibility = _abas.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            foreach (NordaVex.App.Documents.DrawingTab aba in _abas)
            {
                bool ativa = (object)aba == (object)_aba;
                System.Windows.Controls.TextBlock nome = new System.Windows.Controls.TextBlock { Text = aba.TituloComMarca, Foreground = ativa ? (System.Windows.Media.Brush)FindResource("TextoNormal") : (System.Windows.Media.Brush)FindResource("TextoApagado"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(9, 0, 6, 0) };
                // Each close button's lambda captures its own tab, because a foreach variable is
                // fresh on each pass. Tag also holds the tab.
                System.Windows.Controls.Button fechar = new System.Windows.Controls.Button { Content = "✕", FontSize = TolerânciaPixels, Width = 18, Height = 18, Padding = new System.Windows.Thickness(0), Margin = new System.Windows.Thickness(0, 0, 4, 0), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(0), Foreground = (System.Windows.Media.Brush)FindResource("TextoApagado"), VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Fechar este desenho (Ctrl+W)", Tag = aba };
                fechar.Click += new System.Windows.RoutedEventHandler((object _, System.Windows.RoutedEventArgs _) => { FecharAba(aba); return; });
                System.Windows.Controls.StackPanel etiqueta = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                etiqueta.Children.Add(nome);
                etiqueta.Children.Add(fechar);
                // The active tab gets a fixed dark background (30, 30, 30), the others none. The
                // tooltip shows the file path.
                System.Windows.Controls.Border bordaDaAba = new System.Windows.Controls.Border { Child = etiqueta, Background = ativa ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30)) : System.Windows.Media.Brushes.Transparent, BorderBrush = (System.Windows.Media.Brush)FindResource("LinhaDivisoria"), BorderThickness = new System.Windows.Thickness(1, 1, 1, 0), Margin = new System.Windows.Thickness(0, 0, 2, 0), Padding = new System.Windows.Thickness(0, 3, 0, 3), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = aba.Source.Caminho };
                bordaDaAba.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((object _, System.Windows.Input.MouseButtonEventArgs _) => { AtivarAba(aba); return; });
                AbasDeDesenho.Children.Add(bordaDaAba);
            }
        }
        void AtualizarAbasDeLayout()
        {
            AtualizarBarraDeEspacos();
            AtualizarNavegador();
        }
        /// <summary>
        /// Returns early when called before MontarJanela has built the bar, and hides the bar when
        /// no document is open.
        /// </summary>
        void AtualizarBarraDeEspacos()
        {
            if (AbasDeLayout == null) { return; }
            AbasDeLayout.Children.Clear();
            NordaVex.Core.Model.Document? documento = _session?.Document;
            BarraDeLayouts.Visibility = documento == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (documento == null) { return; }
            // "Modelo" counts as active when no layout is active. Then comes one tab per layout,
            // in document order, and a "+" button that runs NovoLayout.
            AbasDeLayout.Children.Add(AbaDeEspaco("Modelo", documento.ActiveLayout == null, null));
            foreach (NordaVex.Core.Model.Layout prancha in documento.Layouts) { AbasDeLayout.Children.Add(AbaDeEspaco(prancha.Name, documento.ActiveLayout == (object)prancha, prancha)); }
            System.Windows.Controls.Button botaoNovaPrancha = new System.Windows.Controls.Button { Content = "+", Width = AlturaMinimaDoHistorico, Height = 20, Padding = new System.Windows.Thickness(0), Margin = new System.Windows.Thickness(4, 0, 0, 0), Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(0), ToolTip = "Nova prancha (comando LAYOUT)" };
            botaoNovaPrancha.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextoApagado");
            botaoNovaPrancha.Click += new System.Windows.RoutedEventHandler((object _, System.Windows.RoutedEventArgs _) => { ExecutarComando(NordaVex.App.Editing.AppCommand.NovoLayout); return; });
            AbasDeLayout.Children.Add(botaoNovaPrancha);
        }
        /// <summary>
        /// Builds one tab of the sheet bar; a null prancha stands for the model space, and the
        /// layout is also kept in Tag.
        /// </summary>
        System.Windows.Controls.Border AbaDeEspaco(string nome, bool emFoco, NordaVex.Core.Model.Layout? prancha)
        {
            System.Windows.Controls.TextBlock texto = new System.Windows.Controls.TextBlock { Text = nome, FontSize = 11.5, Margin = new System.Windows.Thickness(TolerânciaPixels, 2, TolerânciaPixels, 3), FontWeight = emFoco ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal };
            texto.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, emFoco ? "TextoNormal" : "TextoApagado");
            System.Windows.Controls.Border borda = new System.Windows.Controls.Border { Child = texto, BorderThickness = new System.Windows.Thickness(0, 0, 0, emFoco ? 2 : 0), Margin = new System.Windows.Thickness(0, 0, 1, 0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = prancha == null ? "Espaço do modelo — desenhe aqui em escala real" : $"Prancha {prancha.Name} — {prancha.DescreverPapel()}\n" + "Duplo clique renomeia; botão direito tem mais opções.", Tag = prancha };
            borda.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, emFoco ? "FundoDaAbaAtiva" : "FundoDaAba");
            borda.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Destaque");
            borda.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((object _, System.Windows.Input.MouseButtonEventArgs e) =>
            {
                // WPF raises a double-click as a press with ClickCount 1 and then one with 2, so
                // the sheet is activated first and then renamed. In the model space a double-click
                // only activates it again.
                if (e.ClickCount == 2 && prancha != null) { RenomearLayout(prancha); } else { AtivarEspaco(prancha); }
                e.Handled = true;
                return;
            });
            // Each tab gets its own context menu, built for its layout, or for the model space
            // when prancha is null.
            borda.ContextMenu = MenuDaAbaDeEspaco(prancha);
            return borda;
        }
    }
}
