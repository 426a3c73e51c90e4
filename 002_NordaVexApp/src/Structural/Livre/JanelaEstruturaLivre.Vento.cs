/*
 * Sets up a free-form structural editor window and builds its wind-load form. The static
 * constructor copies the program version into Normas. The instance constructor wires the editor's
 * change, selection and redraw events to the canvas, title, status text and stage list, then picks
 * a starting stage once the window loads. MontarVento keeps the NBR 6123 choices in the _vento
 * record and works out the dynamic pressure q at a height z. It then offers two buttons that turn
 * q into either loads along members or a load panel, written into the chosen case.
 */
using NordaVex.Core.Building;
using NordaVex.Ai;
using NordaVex.App.Structural.Formularios;
using NordaVex.Structural.Model;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Livre;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;
using NordaVex.Structural;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre : Window
{
    /// <summary>
    /// Runs once, before the type is first used. ToString(3) keeps major.minor.build, and Normas is
    /// left untouched when the assembly carries no version.
    /// </summary>
    static JanelaEstruturaLivre()
    {
        Version? versao = typeof(JanelaEstruturaLivre).Assembly.GetName().Version;
        if (versao != null)
            Normas.VersaoDoPrograma = versao.ToString(3);
    }

    // ── Caixa de diálogo e a IA auxiliar ────────────────────────────────────
    private readonly List<(string papel, string texto)> _falasIa = [];
    private readonly List<(string nome, ImagemAnexada imagem)> _anexos = [];
    private string _rascunhoDaPergunta = "";
    private readonly Dictionary<string, string> _valoresDoEstudo = [];
    private readonly Dictionary<string, bool> _trechosAbertos = [];

    private string _origemDosTracos = "";
    private string _foraDosTracos = "";
    private OpcoesDaImportacao _opcoesDaImportacao = new();

    /// <summary>
    /// Keyed by tool, so each tool has at most one toggle button.
    /// </summary>
    private readonly Dictionary<FerramentaLivre, System.Windows.Controls.Primitives.ToggleButton> _botoesDeFerramenta = new();
    private bool _mostrarAproveitamento = true;
    private readonly Dictionary<string, ImageSource> _miniaturas = [];

    private Dictionary<string, double> _parametrosAInserir = new();

    /// <summary>
    /// Starting values for inserting a truss: trapezoidal Howe, 10 m span, 10 % slope, 0.5 m height
    /// at the support and nodes 1.5 m apart.
    /// </summary>
    private TrussParameters _tesouraAInserir = new()
    {
        Forma = FormaDaTesoura.Trapezoidal, Padrao = PadraoDeDiagonais.Howe,
        VaoM = 10, InclinacaoPercentual = 10, AlturaNoApoioM = 0.5,
        EspacamentoDosNosM = 1.5, TercasACadaNos = 1,
    };

    /// <summary>
    /// The wind form never mutates this record; each choice swaps in a copy made with a
    /// with-expression.
    /// </summary>
    private DadosDeVento _vento = new();
    private readonly PorticoRenderer _cores = new();
    private string _calculadoDe = "";
    private EtapaLivre _etapa = EtapaLivre.Modelo;
    private string _obra = "";
    private string _cliente = "";
    private string _responsavel = "";
    private string _descricao = "";
    private float _pixelsPorDip = 1f;

    /// <summary>
    /// A null path means no file is opened on load, so the window starts at Inicio unless
    /// RodandoEmTeste is set.
    /// </summary>
    public JanelaEstruturaLivre() : this(null)
    {
    }

    public JanelaEstruturaLivre(string? caminho)
    {
        // Must run before any named control such as Desenho, StatusText or BotaoCalcular is
        // touched.
        InitializeComponent();
        Loaded += (_, _) => PortaoDoRaltaVik.Marcar([BotaoCalcular, BotaoMemorial]);

        // The editor starts on the three-case model, viewed from the front at the origin. Its
        // active case is the first case name, "Peso próprio", or null if there are no cases.
        _editor = new EditorLivreNaTela(ModeloInicial());
        _editor.Vista.IrPara(ModoDaVista.Frente, Vetor3.Zero, _editor.Modelo);
        _editor.CasoAtivo = _editor.Modelo.Casos.FirstOrDefault()?.Nome;
        _editor.Mudou += () =>
        {
            AtualizarCoresDoResultado();
            AtualizarTitulo();
            // Diagnosis marks survive while the model's JSON still equals the diagnosed one; any
            // real edit clears them.
            if (_editor.Marcados.Count > 0 && _diagnosticoDe != JsonDoModelo(_editor.Modelo))
                _editor.Marcados = [];
            // Null-conditional because _lista is only assigned further down, so a change raised
            // before then must not throw.
            _lista?.Atualizar();
        };
        _editor.SelecaoMudou += AgendarRemontar;
        _editor.PediuDistancia += AbrirCaixaDaDistancia;
        PreviewTextInput += AoDigitarTexto;
        _editor.Redesenhar += () =>
        {
            Desenho.InvalidateVisual();
            // The status line is only overwritten when the editor has a message, so an earlier
            // status stays visible.
            if (_editor.Recado.Length > 0)
                StatusText.Text = _editor.Recado;
        };

        _lista = new ListaDeFases<EtapaLivre>(ListaDeEtapas, Fases, NomeDaEtapa, SinalDa);
        _lista.Escolheu += MostrarEtapa;

        MontarBarraDaVista();
        MontarBarraDeFerramentas();

        AppSettings ajustes = AppSettings.Carregar();
        // FundoClaro picks one of two palettes for background, ink and faded lines.
        _cores.Fundo = ajustes.FundoClaro ? SKColors.White : new SKColor(26, 31, 46);
        _cores.Tinta = ajustes.FundoClaro ? new SKColor(34, 38, 51) : new SKColor(230, 233, 240);
        _cores.Apagado = ajustes.FundoClaro ? new SKColor(153, 159, 176) : new SKColor(92, 100, 120);

        // Snapshot taken before Loaded opens any file, so it reflects the blank starting model.
        _salvo = JsonCompleto();
        AtualizarTitulo();

        // Order matters: the file is opened first and pending traces are loaded next, and both
        // must be done before the stage is chosen from _tracos.
        Loaded += (_, _) =>
        {
            if (caminho != null)
                AbrirArquivo(caminho);
            if (_tracosAReceber is { } recebidos)
            {
                // Cleared before loading so the pending traces are used only once.
                _tracosAReceber = null;
                CarregarTracos(recebidos.Tracos, recebidos.MetrosPorUnidade, recebidos.Origem, "");
            }
            // Traces present → Importar; no path and not under test → Inicio; otherwise Modelo.
            // For example, opening a file without traces lands on Modelo.
            EtapaLivre etapa = _tracos != null
                ? EtapaLivre.Importar
                : caminho == null && !RodandoEmTeste ? EtapaLivre.Inicio : EtapaLivre.Modelo;
            _lista.Selecionar(etapa);
            MostrarEtapa(etapa);
            Desenho.Focus();
        };
    }

    private static ModeloLivre ModeloInicial() => new()
    {
        Casos =
        [
            new CasoLivre("Peso próprio", TipoDeCarga.PesoProprio),
            new CasoLivre("Permanente", TipoDeCarga.Permanente),
            new CasoLivre("Sobrecarga", TipoDeCarga.Sobrecarga),
        ],
    };

    /// <summary>
    /// Stages missing from the switch show their enum name.
    /// </summary>
    internal static string NomeDaEtapa(EtapaLivre e) => e switch
    {
        EtapaLivre.Inicio => "Início",
        EtapaLivre.Projeto => "Projeto e opções",
        EtapaLivre.ModelosProntos => "Modelos prontos",
        EtapaLivre.Assistente => "Assistente (IA)",
        EtapaLivre.Importar => "Trazer do desenho",
        EtapaLivre.Modelo => "Modelo (desenhar)",
        EtapaLivre.Perfis => "Perfis por grupo",
        EtapaLivre.Cargas => "Cargas",
        EtapaLivre.Resultados => "Resultados",
        EtapaLivre.Revisar => "Revisar e corrigir",
        EtapaLivre.LigacoesEFundacao => "Ligações e fundação",
        EtapaLivre.ListaDeMaterial => "Lista de material",
        EtapaLivre.Fabricacao => "Fabricação",
        _ => e.ToString(),
    };

    /// <summary>
    /// caso names the load case that receives the loads; barras and nos are indices of the selected
    /// bars and nodes.
    /// </summary>
    private void MontarVento(string caso, IReadOnlyList<int> barras, IReadOnlyList<int> nos)
    {
        Subtitulo("Vento (NBR 6123) — pressão dinâmica");
        // Every choice rebuilds the form, so q and its factors are recomputed from the new record.
        Escolha<double>("V0 (m/s)", [30d, 35d, 40d, 45d, 50d], _vento.V0, v => $"{v:0}",
            v => { _vento = _vento with { V0 = v }; AgendarRemontar(); }, "", 90, null);
        Escolha<CategoriaDeTerreno>("Categoria do terreno", Enum.GetValues<CategoriaDeTerreno>(), _vento.Categoria, c => c.ToString(),
            c => { _vento = _vento with { Categoria = c }; AgendarRemontar(); }, "", 90, null);
        Escolha<ClasseDaEdificacao>("Classe (dimensão da estrutura)", Enum.GetValues<ClasseDaEdificacao>(), _vento.Classe, c => c.ToString(),
            c => { _vento = _vento with { Classe = c }; AgendarRemontar(); }, "", 90, null);
        Escolha<GrupoDeSeguranca>("Grupo (S3)", Enum.GetValues<GrupoDeSeguranca>(), _vento.Grupo, Nbr6123.DescricaoDoGrupo,
            g => { _vento = _vento with { Grupo = g }; AgendarRemontar(); }, "", 320, null);

        ModeloLivre m = _editor.Modelo;
        // Highest Z among the selected nodes and the ends of the selected bars, skipping node
        // indices past the list. With nothing selected it falls back to the highest Z in the
        // model, or 5 if there are no nodes. Example: one bar with ends at Z 0 and 6 gives 6.
        double maior = nos.Concat(barras.SelectMany(b => new[] { m.Barras[b].A, m.Barras[b].B }))
            .Where(i => i < m.Nos.Count)
            .Select(i => m.Nos[i].Z)
            .DefaultIfEmpty(m.Nos.Select(n => n.Z).DefaultIfEmpty(5).Max())
            .Max();
        // A blank height field (null) uses the derived maximum.
        double z = _alturaDoVento ?? maior;
        Numero("Altura z (m)", _alturaDoVento, v => { _alturaDoVento = v; AgendarRemontar(); },
            $"em branco = a maior altura do que está escolhido ({maior:0.##} m); abaixo de 5 m a norma usa 5 m", null, 110, true, null);

        double q = Nbr6123.PressaoDinamica(_vento, z);
        Explicacao($"q = {q:0.###} kN/m²   (S1 = {Nbr6123.S1(_vento):0.00}, S2 = {Nbr6123.S2(_vento, z):0.000}, "
            + $"S3 = {Nbr6123.S3(_vento):0.00}, Vk = {Nbr6123.Vk(_vento, z):0.0} m/s)", null).FontWeight = FontWeights.SemiBold;
        Explicacao("Os coeficientes abaixo são digitados: as tabelas de arrasto e de cobertura isolada da NBR 6123 ainda não foram conferidas no texto da norma, e um valor sugerido aqui seria lido como dela. O caso escolhido deve ser do tipo Vento, para entrar um de cada vez nas combinações.", null);

        WrapPanel fila = Fila();
        // Started with NaN and then blanked, so nothing is applied until the user types a value.
        TextBox ca = CampoPequeno("Ca", double.NaN, fila, 60);
        ca.Text = "";
        TextBox largura = CampoPequeno("largura exposta (m)", double.NaN, fila, 90);
        largura.Text = "";
        var dir = new ComboBox { Width = 90, Margin = new Thickness(0, 14, 0, 6) };
        // The order here must match the indices in Direcao: 0 = +X through 5 = −Z.
        foreach (string p in new[] { "+X", "−X", "+Y", "−Y", "+Z (para cima)", "−Z (para baixo)" })
            dir.Items.Add(p);
        dir.SelectedIndex = 0;
        fila.Children.Add(dir);

        var botoesDasBarras = new WrapPanel();
        Botao("Vento nas barras escolhidas", () =>
        {
            if (barras.Count == 0)
            {
                StatusText.Text = "Escolha as barras que recebem o vento.";
                return;
            }
            // Both values must parse and be strictly positive; a zero or negative value stops the
            // action with a message.
            if (!LerNumero(ca.Text, out double coef) || coef <= 0 || !LerNumero(largura.Text, out double faixa) || faixa <= 0)
            {
                StatusText.Text = "Digite o coeficiente de arrasto (Ca) e a largura exposta do perfil (a face que o vento vê).";
                return;
            }
            Vetor3 d = Direcao(dir.SelectedIndex);
            ModeloLivre atual = _editor.Modelo;
            List<CargaLivre> cargas =
            [
                .. barras.Select(i =>
                {
                    BarraLivre barra = atual.Barras[i];
                    // Unit vector from end A to end B of the bar.
                    Vetor3 eixo = (atual.Nos[barra.B].Posicao - atual.Nos[barra.A].Posicao).Normalizado();
                    // Removing the part of d along the bar leaves only the perpendicular part, so
                    // the magnitude is q·Ca·width·sinθ. Example: q = 0.5, Ca = 1.2 and width 0.1
                    // give 0.06 kN/m on a vertical bar under +X wind, and zero on a bar lying
                    // along X.
                    Vetor3 carga = q * coef * faixa * (d - d.Ponto(eixo) * eixo);
                    // The same vector at both ends gives a uniform load, in global axes per metre
                    // of length.
                    return new CargaNaBarra(i, carga, carga, ReferenciaDaCarga3D.GlobalNoComprimento);
                }),
            ];
            MudarModelo(x => EditorLivre.AplicarCargas(x, caso, cargas, TipoDeCarga.Vento0));
            // The figure shown is the upper bound, reached only by bars perpendicular to the wind.
            StatusText.Text = $"Vento aplicado em {barras.Count} barra(s): até {q * coef * faixa:0.###} kN/m.";
        }, "q × Ca × largura, na parte do vento perpendicular a cada barra", botoesDasBarras);
        Formulario.Children.Add(botoesDasBarras);

        WrapPanel filaDoPano = Fila();
        TextBox cp = CampoPequeno("Cp (+ pressão, − sucção)", double.NaN, filaDoPano, 80);
        cp.Text = "";
        var botoesDoPano = new WrapPanel();
        Botao("Pano de vento pelos nós escolhidos", () =>
        {
            // A panel needs at least three contour nodes.
            if (nos.Count < 3)
            {
                StatusText.Text = "Escolha pelo menos três nós do contorno.";
                return;
            }
            // Negative Cp is allowed for suction; only values near zero are rejected.
            if (!LerNumero(cp.Text, out double coefCp) || Math.Abs(coefCp) < 1e-9)
            {
                StatusText.Text = "Digite o Cp do pano.";
                return;
            }
            // The selected nodes are put into contour order, and the panel pressure is q·Cp in
            // kN/m².
            var pano = new PanoDeCarga(OrdenarContorno(_editor.Modelo, nos), q * coefCp)
            {
                Direcao = DirecaoDoPano.Vetor,
                Vetor = Direcao(dir.SelectedIndex),
            };
            // Only the error part of the result is read here; if it is set, the panel is not added
            // to the model.
            string? erro = RepartirPano.Repartir(_editor.Modelo, pano).Item2;
            if (erro != null)
            {
                StatusText.Text = erro;
                return;
            }
            MudarModelo(x => EditorLivre.AplicarCargas(x, caso, [pano], TipoDeCarga.Vento0));
            StatusText.Text = $"Pano de vento criado: {q * coefCp:0.###} kN/m² na direção {dir.SelectedItem}.";
        }, "q × Cp por m² do pano, na direção escolhida acima (para a cobertura, +Z é a sucção)", botoesDoPano);
        Formulario.Children.Add(botoesDoPano);
    }

    /// <summary>
    /// Any index outside 1–5, including −1 when nothing is selected, falls back to +X.
    /// </summary>
    private static Vetor3 Direcao(int i) => i switch
    {
        1 => -Vetor3.EixoX,
        2 => Vetor3.EixoY,
        3 => -Vetor3.EixoY,
        4 => Vetor3.EixoZ,
        5 => -Vetor3.EixoZ,
        _ => Vetor3.EixoX,
    };

    /// <summary>
    /// Uses the same pressure calculation as the form, with the window's current wind data.
    /// </summary>
    internal double PressaoDoVentoDeTeste(double z) => Nbr6123.PressaoDinamica(_vento, z);
    internal bool RodandoEmTeste { get; set; }
    internal EditorLivreNaTela EditorDeTeste => _editor;
    internal ModeloLivreCalculado? CalculadoDeTeste => _calculado;
    internal bool DesatualizadoDeTeste => Desatualizado;
    internal string StatusDeTeste => StatusText.Text;
    internal string TituloDeTeste => Title;
    internal StackPanel FormularioDeTeste => Formulario;
    internal ListaDeFases<EtapaLivre> ListaDeTeste => _lista;

    /// <summary>
    /// Selects the stage in the list and builds it, the same steps the Loaded handler takes.
    /// </summary>
    internal void MostrarEtapaDeTeste(EtapaLivre e)
    {
        _lista.Selecionar(e);
        MostrarEtapa(e);
    }

    internal bool SalvarComoDeTeste(string caminho) => GravarEm(caminho);
    internal bool AbrirDeTeste(string caminho) => AbrirArquivo(caminho);
}
