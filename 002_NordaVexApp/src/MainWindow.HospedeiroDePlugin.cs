using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using NordaVex.Structural;
using NordaVex.Plugins;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace NordaVex.App;

public partial class MainWindow : Window {
    private sealed partial record ColocacaoDeVao;

/// <summary>Hospedeiro de um plugin. A pasta de dados é nomeada pelo plugin para
/// dois plugins não pisarem nos arquivos um do outro.</summary>
private sealed class Hospedeiro : IFlexHost {
    /// <summary>Só tira o que não pode entrar num nome de pasta.</summary>
    private static string Seguro(string nome) =>
        new(nome.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
    private readonly MainWindow _janela;
    private readonly string _plugin;
    public Hospedeiro(MainWindow janela, string plugin) {
        _janela = janela;
        _plugin = plugin;
    }

    /// <summary>
    /// Only three parts of the version are reported; "0.8" is used only when the assembly carries
    /// no version.
    /// </summary>
    public string VersaoDoNordaVex => System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString(3) ?? "0.8";

    public string PastaDeDados {
        get {
            // Each access creates the folder if it is missing, so a plugin can write there right
            // away; a name made only of invalid characters maps to the shared "dados" folder.
            var pasta = Path.Combine(MainWindow.PastaDePlugins, "dados", Seguro(_plugin));
            Directory.CreateDirectory(pasta);
            return pasta;
        }
    }

    /// <summary>Registra comando NOVO — nunca troca o que já existe, nem um comando
    /// do programa nem o de outro plugin.</summary>
    public bool RegistrarComando(string nome, string descricao, Action<IFlexContexto> acao) {
        var normalizado = TextNormalizer.Normalizar(nome);
        // An empty name after normalizing, a built-in command or another plugin's command all make
        // registration fail instead of replacing it.
        if (normalizado.Length == 0 || CommandRegistry.Resolve(normalizado) != null
            || _janela._comandosDePlugin.ContainsKey(normalizado)) return false;
        _janela._comandosDePlugin[normalizado] = new ComandoDePlugin(normalizado, descricao, _plugin, acao);
        return true;
    }

    public void Registrar(string mensagem) => _janela.Registrar($"[{_plugin}] {mensagem}");
}

/// <summary>A porta do plugin para o desenho aberto: os objetos saem como cópias
/// e as linhas voltam ao despacho de comandos.</summary>
private sealed class Contexto : IFlexContexto {
    private readonly MainWindow _janela;
    public Contexto(MainWindow janela) { _janela = janela; }

    public string NomeDoDesenho => _janela._source?.Caminho is { } c ? Path.GetFileName(c) : "Desenho";
    public string UnidadeDoDesenho => MeasurementUnits.Sigla(_janela._ultimaUnidade);

    public IReadOnlyList<string> Camadas =>
        _janela._session?.Document.Layers.Select(l => l.Name).ToList() ?? new List<string>();

    private static FlexObjeto Converter(Entity e) {
        var caixa = BoundingBox.Vazia;
        e.ExpandBounds(ref caixa);
        // The type name without "Entity" becomes the object kind; objects with empty bounds report
        // a zero box instead of the empty box's limits.
        return new(e.GetType().Name.Replace("Entity", ""), e.Layer.Name,
            caixa.TemConteudo ? caixa.MinX : 0, caixa.TemConteudo ? caixa.MinY : 0,
            caixa.TemConteudo ? caixa.MaxX : 0, caixa.TemConteudo ? caixa.MaxY : 0,
            e is TextEntity t ? t.Value : null);
    }

    public IReadOnlyList<FlexObjeto> Selecionados =>
        _janela._session?.Selection.Select(Converter).ToList() ?? new List<FlexObjeto>();
    public IReadOnlyList<FlexObjeto> Objetos =>
        _janela._session?.Document.Entities.Select(Converter).ToList() ?? new List<FlexObjeto>();

    public void Executar(string linha) => _janela.EntregarLinha(linha);
    /// <summary>
    /// Lines go to dispatch one by one in order, as if typed.
    /// </summary>
    public void Executar(IEnumerable<string> linhas) { foreach (var l in linhas) _janela.EntregarLinha(l); }
    public void Registrar(string mensagem) => _janela.Registrar(mensagem);
    public void Avisar(string mensagem) => Dialogos.Avisar(_janela, mensagem, "Plugin");
}

    private sealed class JogoDeSeletores {
        public ComboBox? Camada { get; set; }
        public ComboBox? Cor { get; set; }
        public ComboBox? TipoDeLinha { get; set; }
        public ComboBox? Espessura { get; set; }
        public bool Vazio => Camada == null && Cor == null && TipoDeLinha == null && Espessura == null;
    }

    private async Task<string?> FixarBlocoComoPranchetaAsync(CommandContext ctx) {
        // Cancel or any other non-Ok answer leaves the drawing unchanged and returns null, so
        // nothing is reported.
        var resultado = await ctx.GetPointAsync(new("COLARBLOCO: clique onde encostar o bloco de " + Prancheta.Count + " objeto(s)"));
        if (resultado.Status != PromptStatus.OK) return null;
        var document = _session!.Document;
        var numero = 1;
        while (document.Blocks.ContainsKey($"COLADO{numero}")) numero++;
        // Takes the lowest free number, so a paste after COLADO1 and COLADO3 exist gets COLADO2; a
        // block added later under that name would be overwritten by the assignment below.
        var nome = $"COLADO{numero}";
        var bloco = new Block { Name = nome, BasePoint = _baseDaPrancheta };
        foreach (var original in Prancheta) {
            // Clones each object so the clipboard stays reusable for later pastes and the block
            // owns its own entities.
            var copia = original.CloneEntity();
            // Copied objects take a layer of this drawing, so the block never points at a layer
            // object from the drawing it was copied from.
            copia.Layer = CamadaDesteDesenho(copia.Layer);
            bloco.Entities.Add(copia);
        }
        document.Blocks[nome] = bloco;

        var insert = new InsertEntity { Layer = _session.ActiveLayer, Color = _session.ActiveLayer.Color, Block = bloco, Position = resultado.Point };
        // Adding the insert through Run makes the paste one undo step; the block definition itself
        // stays in the drawing outside that step.
        _session.Run(new AddEntitiesCommand(new[] { _session.Estampar(insert) }, "Colar como bloco"));
        _session.Selection.Clear();
        _session.Selection.Add(insert);
        AtualizarTitulo();
        return $"Colado como o bloco \"{nome}\" ({bloco.Entities.Count} objeto(s)).";
    }

    /// <summary>Cota o que estiver selecionado sem o operador escolher ponto por
    /// ponto: junta as pontas dos objetos, sugere a direção da cota pela caixa do
    /// conjunto e encadeia as cotas na linha clicada.</summary>
    private async Task<string?> CotarAutomaticoAsync(CommandContext ctx) {
        var selecao = await ctx.GetSelectionAsync(new("COTARAUTO: selecione o que cotar"));
        if (selecao.Status == PromptStatus.Cancel) return null;
        if (selecao.Status != PromptStatus.OK) return "Nenhum objeto selecionado.";

        var objetos = _session!.Selection.ToList();
        var pontos = AutoDimensionBuilder.PontosDe(objetos);
        // At least two ends are needed for one dimension; with fewer, nothing is asked for and
        // nothing is added.
        if (pontos.Count < 2) return "COTARAUTO: esses objetos não têm pontas para cotar.";

        // Sugere a direção pela caixa do conjunto todo, não pelo primeiro objeto
        // da lista.
        var caixa = BoundingBox.Vazia;
        foreach (var objeto in objetos) objeto.ExpandBounds(ref caixa);
        var direcao = AutoDimensionBuilder.DirecaoSugerida(caixa);
        var palavras = new KeywordCollection(new Keyword("Horizontal", "H"), new Keyword("Vertical", "V"));

        // Direction 0 is horizontal and π/2 is vertical; any keyword switches between them and
        // asks for the line point again.
        var ponto = await ctx.GetPointAsync(new PointPromptOptions($"COTARAUTO: clique onde passa a linha de cota ({(direcao == 0 ? "horizontal" : "vertical")})") { Palavras = palavras });
        // Loops so the operator can change the direction any number of times before clicking.
        while (ponto.Status == PromptStatus.Keyword) {
            direcao = ponto.Keyword == "Horizontal" ? 0 : Math.PI / 2;
            ponto = await ctx.GetPointAsync(new PointPromptOptions($"COTARAUTO: clique onde passa a linha de cota ({(direcao == 0 ? "horizontal" : "vertical")})") { Palavras = palavras });
        }
        if (ponto.Status != PromptStatus.OK) return null;

        var cotas = AutoDimensionBuilder.Encadear(pontos, direcao, ponto.Point, CamadaDeCotas(), _ultimaAlturaCota, _session.Document.DimensionStyles.Atual, true);
        // An empty result means all the ends coincide along the chosen direction, for example a
        // vertical line dimensioned horizontally.
        if (cotas.Count == 0) return "COTARAUTO: os pontos caíram todos no mesmo lugar.";
        _session.Run(new AddEntitiesCommand(cotas, $"Cotar ({cotas.Count} cotas)"));
        return $"{cotas.Count} cota(s) criadas.";
    }

    /// <summary>Paredes em cadeia: cada ponto apontado liga uma parede ao ponto
    /// anterior. Tipo, Altura e Locação mudam os ajustes no meio do comando;
    /// Fechar liga o último ponto ao primeiro e Desfazer tira a última parede.</summary>
    private async Task<string?> AutomaticoAsync(CommandContext ctx) {
        // Returns an empty message instead of null when modelling is not allowed.
        if (!PodeModelar()) return "";
        MostrarBarraDoModelo("PAREDE", ElementKind.Parede);
        var palavras = new KeywordCollection(
            new Keyword("Tipo", "T"),
            new Keyword("Altura", "A"),
            new Keyword("Locação", "L"));
        var palavrasParaFechar = new KeywordCollection(
            new Keyword("Tipo", "T"),
            new Keyword("Fechar", "F"),
            new Keyword("Desfazer", "D"),
            new Keyword("Locação", "L"));
        // Último ponto da cadeia atual; sem ele o próximo clique começa uma cadeia nova.
        Point2? continuacao = null;
        // Primeiro ponto da cadeia, para onde o Fechar leva a última parede.
        Point2? ancora = null;
        int paredesCriadas = 0;
        while (true) {
            var resultado = await ctx.GetPointAsync(new PointPromptOptions(continuacao.HasValue ? "PAREDE: próximo ponto" : $"PAREDE ({TipoDe(ElementKind.Parede).Nome}, {NomeDaLocacaoAtual()}): ponto inicial") {
                Palavras = continuacao.HasValue ? palavrasParaFechar : palavras,
                BasePoint = continuacao,
                Previa = continuacao is { } origem
                    ? (canvas, paint, cursor) => PreviaDaParede(canvas, paint, origem, cursor)
                    : PreviaDaSecaoDaParede,
                AoEspaco = InverterLocacaoDaParede,
            });
            if (resultado.Status == PromptStatus.Keyword) {
                switch (resultado.Keyword) {
                    case "Tipo":
                        EscolherTipo(ElementKind.Parede);
                        continue;
                    case "Altura":
                        // A cancelled height prompt ends the whole command but keeps the walls
                        // already drawn.
                        if (!await PerguntarAlturaDaParede(ctx)) return ParedesCriadas(paredesCriadas);
                        continue;
                    case "Locação":
                        GirarLocacaoDaParede();
                        continue;
                    case "Fechar":
                        // Fechar needs both a start point and a current end; before the first
                        // click it is ignored and the prompt repeats.
                        if (!ancora.HasValue || !continuacao.HasValue) continue;
                        var aFechar = ancora.Value; var ultimo = continuacao.Value;
                        if (CriarParede(ultimo, aFechar)) paredesCriadas++;
                        // The chain ends after Fechar even if the closing wall could not be
                        // created, for example when the last point already equals the first.
                        return ParedesCriadas(paredesCriadas);
                    case "Desfazer":
                        // Desfaz a última parede colocada e continua do fim da
                        // parede anterior (ou da âncora, se não sobrar nenhuma).
                        if (paredesCriadas <= 0) continue;
                        DesfazerUltimaParede();
                        paredesCriadas--;
                        var anterior = paredesCriadas > 0 ? Modelo.Elementos.OfType<WallElement>().LastOrDefault() : null;
                        // Takes the last wall in the model only while this command still has
                        // walls of its own; once they are all undone it falls back to the anchor.
                        continuacao = anterior?.Fim ?? ancora;
                        continue;
                }
                continue;
            }
            if (resultado.Status != PromptStatus.OK) return ParedesCriadas(paredesCriadas);

            if (continuacao.HasValue) {
                if (CriarParede(continuacao.Value, resultado.Point)) paredesCriadas++;
                // With chaining off, every wall is a separate start-end pair: both points reset,
                // so the next click starts a new chain and Fechar has nothing to close.
                continuacao = _paredeEmCadeia ? resultado.Point : (Point2?)null;
                ancora = _paredeEmCadeia ? ancora : (Point2?)null;
            } else {
                continuacao = resultado.Point;
                ancora = resultado.Point;
            }
        }
    }
}
