using System.IO;
using ACadSharp;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.App.Rendering3;
using SkiaSharp;

namespace NordaVex.App.Documents;

/// <summary>Uma peça recém-gerada: a receita + a geometria que ela produziu.</summary>
public sealed class VistaColocada
{
    public required ViewRecipe Receita { get; init; }

    /// <summary>O trecho do desenho ocupado por esta vista.</summary>
    public BoundingBox Trecho { get; set; }

    public string Titulo => Receita.Titulo;
    public List<NordaVex.Core.Model.Entity> Geometria { get; } = new();
}

/// <summary>
/// Uma aba de desenho: um arquivo aberto com tudo o que é dele e de mais ninguém —
/// a sessão, a cena, o viewport e o estado de vista de cada espaço.
/// </summary>
public sealed class DrawingTab : IDisposable
{
    public Viewport Viewport { get; } = new();

    /// <summary>O modelo do edificio desta aba.</summary>
    public BuildingModel Modelo { get; set; } = new();

    /// <summary>A geometria do Espaço Modelo desta aba.</summary>
    public List<Entity> GeometriaDoModelo { get; } = new();

    public List<VistaColocada> VistasGeradas { get; } = new();

    /// <summary>
    /// Each entry holds three values: left, bottom and right.
    /// </summary>
    public List<(double left, double bottom, double right)> VistasAnteriores { get; } = new();

    public Camera3 Camera { get; } = new();
    public CenaEmBlocos Blocos { get; } = new();
    public SecaoAoVivo Secao { get; } = new();

    /// <summary>
    /// A versão do AutoCAD em que o DWG vai ser escrito — uma por arquivo.
    /// </summary>
    public ACadVersion VersaoDwg { get; set; } = ACadVersion.AC1032;

    /// <summary>
    /// A unidade em que o projetista trabalha neste arquivo. Nasce em milimetros;
    /// abrir um arquivo que ja a tem a substitui.
    /// </summary>
    public DrawingUnit Unidade { get; set; } = DrawingUnit.Milimetro;

    /// <summary>
    /// The dispatcher passed in is the one that later runs the scheduled rebuilds, so gravar and
    /// aoConcluir run on its thread.
    /// </summary>
    public DrawingTab(System.Windows.Threading.Dispatcher despachante,
                      DrawingSession sessao,
                      CadSource origem)
    {
        _despachante = despachante;
        Session = sessao;
        Source = origem;
        Contexto = new CommandContext(sessao);
    }

    private readonly System.Windows.Threading.Dispatcher _despachante;
    private bool _reconstrucaoPendente;
    private bool _fechada;

    /// <summary>A sessão da aba — o seu documento e o seu undo, que não se confundem com os de outra aba.</summary>
    public DrawingSession Session { get; }

    /// <summary>De onde este desenho veio.</summary>
    public CadSource Source { get; set; }

    /// <summary>A máquina de comandos da aba, e com ela o que está perguntando agora.</summary>
    public CommandContext Contexto { get; }

    // O 3D deste DESENHO, não da janela.
    public bool Vista3D { get; set; }
    public Modo3D Modo3D { get; set; }
    public Mesh3? Malha { get; set; }

    /// <summary>
    /// A imagem do fundo guardada e reaproveitada de quadro em quadro, enquanto a chave
    /// para a qual foi paga nao mudar.
    /// </summary>
    private SKImage _fundo;

    /// <summary>A chave para a qual o <b>fundo guardado</b> foi pago.</summary>
    private object _chaveDoFundo;

    /// <summary>O fundo guardado, se foi pago para esta mesma chave — senao <c>null</c>.</summary>
    public SKImage FundoPara(object chave)
    {
        // Keys are compared with object.Equals, so a key type with value equality can reuse the
        // image when the same key values are rebuilt.
        if (_fundo == null || !object.Equals(_chaveDoFundo, chave))
            return null;
        return _fundo;
    }

    /// <summary>Troca o fundo guardado por outro, descartando o anterior.</summary>
    public void GuardarFundo(SKImage imagem, object chave)
    {
        // The tab owns the cached image: the previous one is disposed here, so callers must not
        // keep using an image they already replaced.
        _fundo?.Dispose();
        _fundo = imagem;
        _chaveDoFundo = chave;
    }

    public int PinturasDoFundo { get; set; }

    public bool Federada { get; set; }

    /// <summary>A primeira geração de vistas já enquadrou a câmera desta aba.</summary>
    public bool CameraEnquadrada { get; set; }

    /// <summary>A cena gravada desta aba.</summary>
    public SKPicture Picture { get; private set; }
    public double EscalaDaCena { get; set; }

    public bool NuncaSalvo { get; set; }

    /// <summary>A configuração de plotagem deste desenho — mora na aba, não na janela.</summary>
    public PlotConfiguration PlotagemDoModelo { get; set; }

    public List<Layer> CamadasDesligadasPeloIsolar { get; set; }
    public string AvisoDoModelo { get; set; }

    /// <summary>O nome do arquivo desta aba.</summary>
    public string Titulo => Path.GetFileName(Source.Caminho);

    /// <summary>
    /// Como se lê o titulo da aba — o nome do arquivo, e um <c>*</c> quando ha fato que
    /// ainda nao foi salvo.
    ///
    /// <para>O asterisco vem <b>do undo da sessão</b>, nao de um marco que a tela ligue e
    /// desligue.</para>
    /// </summary>
    public string TituloComMarca => Session.Undo.HasUnsavedChanges ? Titulo + " *" : Titulo;

    /// <summary>Ha alteracoes ainda nao salvas nesta aba.</summary>
    public bool TemAlteracoes => Session.Undo.HasUnsavedChanges;

    /// <summary>Diz se esta aba traz <paramref name="caminho"/> aberto.</summary>
    public bool EhOArquivo(string caminho) =>
        string.Equals(Path.GetFullPath(Source.Caminho), Path.GetFullPath(caminho),
                      StringComparison.OrdinalIgnoreCase);

    public void DefinirCena(SKPicture nova)
    {
        (Picture as IDisposable)?.Dispose();           // a antiga vai para o lixo junto, para nao vazar memoria nativa
        Picture = nova;
    }

    /// <summary>
    /// Chave do espaco <b>Modelo</b> — objeto de identidade fixo, sem correspondente
    /// na lista de espacos, para que <c>null</c> nao vire chave do dicionario.
    /// </summary>
    private static readonly object EspacoDoModelo = new();

    /// <summary>
    /// Vista (escala + deslocamento do mundo na tela) lembrada de cada espaco que o
    /// projetista olhou.
    /// </summary>
    private readonly Dictionary<object, (double scale, double offsetX, double offsetY)> _vistas = new();

    /// <summary>Lembra a vista do espaco em que o projetista esta agora.</summary>
    public void GuardarVista(Layout espaco) =>
        _vistas[espaco ?? EspacoDoModelo] = (Viewport.Scale,
                                             Viewport.OffsetX,
                                             Viewport.OffsetY);

    /// <summary>
    /// Recoloca a vista que cada espaco guardou pelo <c>GuardarVista</c>.
    /// Devolve <c>false</c> se ela nunca guardou este espaco — chamador decide o
    /// que fazer na primeira vez.
    /// </summary>
    public bool RestaurarVista(Layout espaco)
    {
        // A null espaco means Model space and is mapped to a fixed sentinel object, because a
        // Dictionary does not accept null as a key.
        if (!_vistas.TryGetValue(espaco ?? EspacoDoModelo, out var vista))
            return false;
        Viewport.Restaurar(vista.scale, vista.offsetX, vista.offsetY);
        return true;
    }

    /// <summary>
    /// Agenda uma reconstrução da cena no despachante; pedidos repetidos enquanto uma
    /// está pendente se juntam nela, e nada acontece depois que a aba fechou.
    /// </summary>
    public void AgendarReconstrucao(Func<DrawingTab, SKPicture> gravar, Action aoConcluir)
    {
        // Only one rebuild can be queued at a time; calls made while it waits are dropped,
        // including their gravar and aoConcluir, so the callback that runs is the first one.
        if (_reconstrucaoPendente || _fechada)
            return;
        _reconstrucaoPendente = true;
        _despachante.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The flag is cleared before recording so that a request made during gravar or
            // aoConcluir can queue a fresh rebuild.
            _reconstrucaoPendente = false;
            // Closing the tab may happen between queueing and running; in that case nothing is
            // recorded and aoConcluir does not run.
            if (_fechada)
                return;
            DefinirCena(gravar(this));
            aoConcluir();
        });
    }

    public void Dispose()
    {
        // Set first, so that a rebuild already queued in the dispatcher finds the tab closed and
        // does not recreate the picture after disposal.
        _fechada = true;
        Contexto.Abandonar();
        (Picture as IDisposable)?.Dispose();
        Picture = null;
        _fundo?.Dispose();
        _fundo = null;
        Blocos.Dispose();
    }
}
