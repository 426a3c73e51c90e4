/*
 * Holds the state that the main window's partial files share. Many members are properties with no
 * storage of their own: they read and write the AppSettings object loaded when the window is
 * built, so assigning one changes that settings object right away. Plain fields start from their
 * initializers each time a window is created. Three composite values (the title block, the circuit
 * installation and the power entry) are built from several settings on first read and cached in a
 * nullable field. Assigning one of them replaces the cache and writes each part back to the
 * settings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Direto;
using NordaVex.App.Palettes;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Eletrica;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.App;

// The state the main window's files read and write: the settings, the interface state, the open
// tabs, the layer list, and what each command remembers from its last run (the next prompt offers it
// as the default). What AppSettings has a place for lives there, so it lasts between sessions.
public partial class MainWindow : Window
{
    /// <summary>
    /// Every forwarding property below goes through this one instance; if it were replaced, the
    /// cached composites in _carimboLido, _instalacao and _entrada would still hold values read
    /// from the old one.
    /// </summary>
    private AppSettings _config = AppSettings.Carregar();
    private readonly EstadoDaInterface _ui = new();
    private readonly List<DrawingTab> _abas = new();
    private readonly ObservableCollection<LayerVm> _layers = new();
    private double _pixelsPorDip = 1;
    /// <summary>
    /// The settings keep the unit as an int, and the casts in both directions map it by its numeric
    /// value, so renumbering DrawingUnit would change how stored values are read.
    /// </summary>
    private DrawingUnit _unidadePadrao { get => (DrawingUnit)_config.UnidadeDoDesenho; set => _config.UnidadeDoDesenho = (int)value; }
    private GalpaoParametros _galpao = new();
    private bool _galpaoComLocacao;
    /// <summary>
    /// Cache behind _carimbo; null until the title block is first read or assigned.
    /// </summary>
    private TitleBlockData? _carimboLido;
    private VellazaTitleBlockData _carimboVellaza { get => _config.CarimboVellaza; set => _config.CarimboVellaza = value; }
    private string _ultimoModeloDeCarimbo { get => _config.ModeloDeCarimbo; set => _config.ModeloDeCarimbo = value; }
    private InstalacaoDoCircuito? _instalacao;
    private DadosDaEntrada? _entrada;

    /// <summary>O carimbo da prancha: obra, cliente e responsável lidos dos ajustes e guardados neles a cada troca.</summary>
    private TitleBlockData _carimbo
    {
        // Built once from three settings strings on first read. Later reads return this same
        // object, so a change made to the settings directly is not seen here; changes need to go
        // through the setter.
        get => _carimboLido ??= new TitleBlockData { Obra = _config.CarimboObra, Cliente = _config.CarimboCliente, Responsavel = _config.CarimboResponsavel };
        set
        {
            // Only Obra, Cliente and Responsavel are copied to the settings; anything else in the
            // assigned object lives only in the cache for this run.
            _carimboLido = value;
            _config.CarimboObra = value.Obra;
            _config.CarimboCliente = value.Cliente;
            _config.CarimboResponsavel = value.Responsavel;
        }
    }

    /// <summary>A forma de instalar dos circuitos, lida dos ajustes na primeira vez e guardada neles a cada troca.</summary>
    private InstalacaoDoCircuito _instalacaoEletrica
    {
        // The method and the insulation are enums kept as ints in the settings, like the drawing
        // unit; the temperature is stored as it is.
        get => _instalacao ??= new InstalacaoDoCircuito((MetodoDeReferencia)_config.InstalacaoEletricaMetodo,
            (Isolacao)_config.InstalacaoEletricaIsolacao, _config.InstalacaoEletricaTemperaturaC);
        set
        {
            _instalacao = value;
            _config.InstalacaoEletricaMetodo = (int)value.Metodo;
            _config.InstalacaoEletricaIsolacao = (int)value.Isolacao;
            _config.InstalacaoEletricaTemperaturaC = value.TemperaturaAmbienteC;
        }
    }

    /// <summary>A entrada de energia da concessionária, lida dos ajustes na primeira vez e guardada neles a cada troca (ENTRADA).</summary>
    private DadosDaEntrada _entradaDeEnergia
    {
        // Six separate settings make up one DadosDaEntrada; the setter below writes back the same
        // six, so the two lists have to change together.
        get => _entrada ??= new DadosDaEntrada((SistemaDeFornecimento)_config.EntradaSistema, _config.EntradaTensaoV,
            (EsquemaDeAterramento)_config.EntradaEsquema, _config.EntradaLinhaAerea, _config.EntradaMaisDe25DiasDeTrovoada,
            _config.EntradaExposicaoDireta);
        set
        {
            _entrada = value;
            _config.EntradaSistema = (int)value.Sistema;
            _config.EntradaTensaoV = value.TensaoFaseNeutroV;
            _config.EntradaEsquema = (int)value.Esquema;
            _config.EntradaLinhaAerea = value.LinhaAerea;
            _config.EntradaMaisDe25DiasDeTrovoada = value.MaisDe25DiasDeTrovoada;
            _config.EntradaExposicaoDireta = value.ExposicaoDireta;
        }
    }
    private readonly TrackingEngine _rastreio = new();
    private readonly CamadaDeSobreposicao _sobreposicao = new();
    private CliqueNoCubo _cuboSobOCursor = new(AcaoDoCubo.Nenhuma);
    /// <summary>
    /// Element ids kept as Guids; HashSet keeps each id at most once.
    /// </summary>
    private readonly HashSet<Guid> _realce3D = new();
    private readonly Dictionary<ElementKind, ElementType> _tipoAtual = new();
    private readonly Dictionary<ElementKind, BuildingElement> _proto = new();
    private readonly List<Conductor> _condutoresPadrao = new();
    /// <summary>
    /// One entry per drawing session, keyed by the session object itself.
    /// </summary>
    private readonly Dictionary<DrawingSession, VinculosDaSessao> _vinculos = new();
    private readonly ObservableCollection<FalaVm> _falasDaIa = new();
    private readonly HashSet<DrawingTab> _abasQueJaMostraramONavegador = new();
    /// <summary>
    /// Case-insensitive, so a plugin command typed as "abc" or "ABC" finds the same entry.
    /// </summary>
    private readonly Dictionary<string, ComandoDePlugin> _comandosDePlugin = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _pluginsCarregados = new();
    private readonly List<string> _pluginsComProblema = new();
    private readonly List<string> _digitados = new();
    /// <summary>
    /// Starts at -1, before the first index of _digitados.
    /// </summary>
    private int _posicaoNoHistorico = -1;
    private readonly List<AppCommand> _recentesOQueFazer = new();
    private List<ResultadoDaBusca> _resultadosOQueFazer = new();
    private List<AbaDaFaixa> AbasVisiveis { get; set; } = new();
    private readonly List<double> _larguraDasAbas = new();
    private string _barraComando = "";
    private string _comandoAtualDoPonto = "";
    private SistemaDeCoordenadas? _sistemaDeCoordenadas;
    private DateTime _ultimaVistaGuardada;
    private DateTime _botaoDireitoDescido;

    // What each command remembers from its last run.
    private double _ultimaAlturaCota { get => _config.AlturaCota; set => _config.AlturaCota = value; }
    private double _ultimaAlturaTexto { get => _config.AlturaTexto; set => _config.AlturaTexto = value; }
    /// <summary>
    /// Unlike the forwarding properties around it, plain fields such as this one start from their
    /// initializer every time a window is created.
    /// </summary>
    private string _ultimoPadraoDeHachura = "ANSI31";
    private double _ultimaEscalaDeHachura = 1;
    private double _ultimosLados { get => _config.LadosDoPoligono; set => _config.LadosDoPoligono = value; }
    private double _ultimaInclinacao = 30;
    private string _ultimoPapel { get => _config.Papel; set => _config.Papel = value; }
    private string _ultimaEscala = "1:50";
    private double _ultimaDistanciaOffset { get => _config.DistanciaOffset; set => _config.DistanciaOffset = value; }
    private double _ultimoRaioFillet { get => _config.RaioConcordancia; set => _config.RaioConcordancia = value; }
    private double _ultimoDenominador { get => _config.DenominadorDaEscala; set => _config.DenominadorDaEscala = value; }
    private double _ultimoChanfro { get => _config.Chanfro; set => _config.Chanfro = value; }
    private double _ultimoArcoDaNuvem { get => _config.ArcoDaNuvem; set => _config.ArcoDaNuvem = value; }
    private double _ultimaLarguraDeImagem { get => _config.LarguraDeImagem; set => _config.LarguraDeImagem = value; }
    private int _tesouraAguas = 2;
    private double _tesouraInclinacao = 30;
    private double _tercaCota = 3;
    private bool _paredeEmCadeia = true;
    private bool _pontosJuntoComOMovel = true;
    /// <summary>
    /// Null is a separate state from any number here.
    /// </summary>
    private double? FolgaFixa { get; set; }
}
