using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry3;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using SkiaSharp;
using Vetor = NordaVex.Structural.Model.Vetor3;

namespace NordaVex.App.Structural.Livre;

/// <summary>
/// O editor da malha na tela. Decide o que entra e o que sai da sessão de
/// <see cref="EditorLivre"/> (que é quem sabe editar), aplica, empilha o desfazer e manda
/// desenhar o que está na malha.
///
/// As ferramentas: <b>escolher</b> (o padrão) pega nós e barras; <b>barra</b> cria uma
/// atrás da outra, cada clique liga ao anterior; <b>nó</b> põe um nó numa barra ou no plano;
/// <b>apoio</b> prende os nós que foram clicados; <b>dividir</b> parte uma barra noutras de
/// mesmo tamanho.
/// </summary>
public sealed partial class EditorLivreNaTela
{
    /// <summary>
    /// Each edit pushes one snapshot; past 200 the oldest is dropped, so only the last 200 edits
    /// can be undone.
    /// </summary>
    private const int PassosDeDesfazer = 200;
    private const double RaioDoNo = 9;
    private const double RaioDaBarra = 7;
    private const double LimiarDeArrasto = 5;
    private const double RaioDaGuia = 10;
    private const double RaioParaSoltarAGuia = 22;
    private const double RaioDoCruzamento = 12;

    private FerramentaLivre _ferramenta;
    private (double x, double y)? _pressionado;
    private (double x, double y)? _cursor;
    private bool _somar;
    private bool _tirar;
    private bool _arrastando;
    private (Vetor, Vetor)? _limite;
    private (Vetor, Vetor)? _banzoDeCima;
    private Vetor? _medirDe;
    private (Vetor, Vetor)? _medida;
    private Mesh3? _malhaSolida;
    private (ModeloLivre, IReadOnlyDictionary<string, string>)? _chaveDaMalha;
    private ModeloLivre? _visibilidadeDe;
    private int _versaoDaVisibilidade;

    /// <summary>
    /// Os problemas da estrutura a marcar no desenho: as barras e os nós de cada um.
    /// </summary>
    public IReadOnlyList<ProblemaDaEstrutura> Marcados { get; set; } = Array.Empty<ProblemaDaEstrutura>();

    /// <summary>
    /// Um projeto à parte a mostrar junto com o do desenho (tracejado).
    /// <c>null</c> e não aparece nada.
    /// </summary>
    public ModeloLivre? Proposta { get; set; }

    public string RotuloDaProposta { get; set; } = "Proposta (tracejada)";

    private void DesenharPropostaEMarcas(SKCanvas canvas, SKPaint traco, SKPaint cheio, SKFont fonte,
        CoresDoEditor cores)
    {
        var p = Proposta;
        if (p != null)
        {
            traco.Color = cores.Destaque;
            traco.StrokeWidth = 2.2f;
            using (SKPathEffect pontilhado = SKPathEffect.CreateDash(new[] { 8f, 5f }, 0))
            {
                traco.PathEffect = pontilhado;
                foreach (BarraLivre b in p.Barras)
                {
                    // The proposal comes from outside the editor and may carry bar ends outside
                    // its node list; those bars are skipped instead of throwing.
                    if (b.A < 0 || b.B < 0 || b.A >= p.Nos.Count || b.B >= p.Nos.Count)
                    {
                        continue;
                    }

                    (double, double)? da = Vista.ProjetarXY(p.Nos[b.A].Posicao);
                    (double, double)? para = Vista.ProjetarXY(p.Nos[b.B].Posicao);
                    if (da.HasValue && para.HasValue)
                    {
                        canvas.DrawLine((float)da.Value.Item1, (float)da.Value.Item2,
                            (float)para.Value.Item1, (float)para.Value.Item2, traco);
                    }
                }

                // The dash must be cleared before the brush is used for the support squares and
                // the label, and before it is reused for the problem marks below, which are drawn
                // solid.
                traco.PathEffect = null;
                cheio.Color = cores.Destaque;
                foreach (NoLivre n in p.Nos.Where(n => n.Apoio.AlgumTravado))
                {
                    (double, double)? onde = Vista.ProjetarXY(n.Posicao);
                    if (onde.HasValue)
                    {
                        // Each node of the proposal with some direction locked gets an 8 px square
                        // centred on its projection.
                        canvas.DrawRect((float)onde.Value.Item1 - 4, (float)onde.Value.Item2 - 4, 8, 8,
                            cheio);
                    }
                }

                canvas.DrawText(RotuloDaProposta, 12, 18, SKTextAlign.Left, fonte, cheio);
            }
        }

        // With no problems flagged there is nothing more to draw; the proposal, if any, was
        // already drawn above.
        if (Marcados.Count == 0)
        {
            return;
        }

        ModeloLivre m = Modelo;
        foreach (ProblemaDaEstrutura problema in Marcados)
        {
            // Only errors take the error colour; every other severity uses the highlight colour.
            // Alpha 200 lets the bar show through the mark.
            SKColor cor = problema.Gravidade == GravidadeDoProblema.Erro ? CorDoErro : cores.Destaque;
            traco.Color = cor.WithAlpha(200);
            traco.StrokeWidth = 5;
            // Problem indices may refer to an older mesh, so those outside the current bar list
            // are filtered out; the ends are checked again below for the same reason.
            foreach (int i in problema.Barras.Where(i => i >= 0 && i < m.Barras.Count))
            {
                BarraLivre b = m.Barras[i];
                if (b.A >= m.Nos.Count || b.B >= m.Nos.Count)
                {
                    continue;
                }

                (double, double)? da = Vista.ProjetarXY(m.Nos[b.A].Posicao);
                (double, double)? para = Vista.ProjetarXY(m.Nos[b.B].Posicao);
                if (da.HasValue && para.HasValue)
                {
                    canvas.DrawLine((float)da.Value.Item1, (float)da.Value.Item2,
                        (float)para.Value.Item1, (float)para.Value.Item2, traco);
                }
            }

            traco.StrokeWidth = 2.5f;
            foreach (int i in problema.Nos.Where(i => i >= 0 && i < m.Nos.Count))
            {
                (double, double)? onde = Vista.ProjetarXY(m.Nos[i].Posicao);
                if (onde.HasValue)
                {
                    canvas.DrawCircle((float)onde.Value.Item1, (float)onde.Value.Item2, 11, traco);
                }
            }
        }
    }

    /// <summary>O desfazer e o refazer: a malha e a seleção de antes de cada edição.</summary>
    private readonly List<(ModeloLivre, Selecao)> _desfazer = new();
    private readonly List<(ModeloLivre, Selecao)> _refazer = new();
    private int _noArrastado = -1;
    private string _digitado = "";
    private int _primeiroNo = -1;
    private int _noSob = -1;
    private int _barraSob = -1;
    private readonly List<int> _nosParaLigar = new();

    public EditorLivreNaTela(ModeloLivre modelo)
    {
        Modelo = modelo;
    }

    public VistaDoModelo Vista { get; } = new();

    /// <summary>Os segmentos e os nós escondidos pela visibilidade calculada.</summary>
    private readonly List<(Vetor a, Vetor b)> _segmentosOcultos = [];
    private readonly List<Vetor> _nosSoltosOcultos = [];
    private int _versaoCalculada = -1;
    private HashSet<int> _barrasOcultas = [];
    private HashSet<int> _nosOcultos = [];

    public ModeloLivre Modelo { get; private set; }

    public bool ArrastaNoSemEscolher { get; set; }

    /// <summary>A recusa, com o motivo, na hora de começar o arrasto de um nó.</summary>
    public Func<int, string?>? RecusaDeArrasto { get; set; }

    public Selecao Selecao { get; private set; } = Selecao.Vazia;
    public bool MostrarNumeros { get; set; }
    public string? CasoAtivo { get; set; }
    public IReadOnlyList<double>? Aproveitamentos { get; set; }
    public IReadOnlyDictionary<string, string>? PerfisDosGrupos { get; set; }
    public EngatesLivres Engates { get; set; } = EngatesLivres.Todos;
    public BarraLivre Molde { get; set; } = new(0, 0) { Papel = PapelLivre.Outro };

    public Apoio3D ApoioAtual { get; set; } = Apoio3D.Engaste;

    /// <summary>Em quantas barras iguais cada vão se parte.</summary>
    public int Partes { get; set; } = 2;

    /// <summary>depois de escolher para mover ou copiar, a seleção vira o assunto e só espera o ponto</summary>
    private bool _selecaoPronta;

    /// <summary>o ponto de base de um mover/copiar em curso: o próximo clique entrega</summary>
    private System.Nullable<Vetor> _base;

    /// <summary>quantas cópias já saíram no copiar em curso</summary>
    private int _copias;

    public double GradeM { get; set; } = 0.05;
    public bool Engate { get; set; } = true;
    public bool MostrarPerfis { get; set; } = true;
    public bool MostrarCargas { get; set; } = true;

    public ResultadoNoDesenho Resultado { get; set; } = ResultadoNoDesenho.Aproveitamento;

    public string Recado { get; private set; } = "";

    public string NomeDoInserido { get; private set; } = "";

    private Vetor? _inicioDaBarra;          // a ponta do trecho em curso (barra em série)
    private Vetor? _pontoDoCursor;          // o último ponto do cursor
    private string? _engate;
    private Vetor? _referencia;

    /// <summary>a reta de engate da vez</summary>
    private GuiaDeEixo? _guia;

    /// <summary>a guia travada à espera da distância digitada</summary>
    private GuiaDeEixo? _pendente;

    private Vetor? _referenciaAnterior;

    private (Vetor, Vetor, string)? _alinhamento;

    /// <summary>Há um gesto em curso: um ponto já dado, o botão apertado, um número digitado ou uma guia à espera.</summary>
    public bool NoMeioDeUmGesto =>
        _inicioDaBarra != null || _pressionado != null || _digitado.Length > 0 || _pendente != null ||
        _base != null || _primeiroNo >= 0 || NoMeioDeUmaFerramentaNova;

    /// <summary>
    /// Operator precedence: &amp;&amp; binds tighter than ||, so the Mover/Copiar pattern only asks
    /// for a point once the selection is ready.
    /// </summary>
    private bool PedePonto =>
        Ferramenta is FerramentaLivre.Barra or FerramentaLivre.No or FerramentaLivre.Medir ||
        Ferramenta == FerramentaLivre.Inserir && ParaInserir != null ||
        Ferramenta is FerramentaLivre.Mover or FerramentaLivre.Copiar && _selecaoPronta;

    private bool EscolhendoParaTransformar =>
        Ferramenta is FerramentaLivre.Mover or FerramentaLivre.Copiar && !_selecaoPronta;

    private bool CliqueEscolhe => Ferramenta == FerramentaLivre.Escolher || EscolhendoParaTransformar;

    public bool PodeDesfazer => _desfazer.Count > 0;
    public bool PodeRefazer => _refazer.Count > 0;

    /// <summary>os pontos do gesto em curso, para a barra mostrar direção e distância</summary>
    public Vetor? OrigemDasGuias => PedePonto ? _inicioDaBarra ?? _base ?? _referencia ??
        (Modelo.Nos.Count == 0 ? Vetor.Zero : default(Vetor?)) : null;

    /// <summary>
    /// A segunda referência das guias: a do gesto em curso ou, sem ele, a anterior.
    /// <c>null</c> quando não há ou quando cai em cima da origem das guias.
    /// </summary>
    public Vetor? SegundaReferencia =>
        OrigemDasGuias is Vetor o &&
        (_inicioDaBarra != null || _base != null ? _referencia : _referenciaAnterior) is Vetor r &&
        (r - o).Comprimento > 1e-9 ? r : null;

    /// <summary>O número digitado até agora.</summary>
    public string Digitado => _digitado;
    /// <summary>
    /// The value shown is |T|; the sign only changes the direction label returned by Sentido.
    /// </summary>
    public (string eixo, double valor)? Pendente => _pendente is { } g ? (Sentido(g.Nome, g.T), Math.Abs(g.T)) : null;

    /// <summary>O número da guia digitada virou uma distância com sentido: confirma e volta a clicar.</summary>
    public bool ConfirmarPendente(double distancia)
    {
        if (_pendente is not { } g)
        {
            return false;
        }

        _pendente = null;
        // Zero distance (within 1e-9) is refused, since the point would land on the axis origin;
        // the pending guide was already cleared above, so the user has to lock the axis again.
        if (Math.Abs(distancia) < 1e-9)
        {
            Recado = "Distância zero: o ponto cairia em cima da origem do eixo.";
            Redesenhar?.Invoke();
            return false;
        }

        // The typed value is taken as a magnitude; the side comes from the sign of the guide's T,
        // so typing 2 with T = -0.7 places the point 2 units along the negative axis.
        UsarPonto(g.Origem + (g.T < 0 ? -1 : 1) * distancia * g.Eixo);
        Redesenhar?.Invoke();
        return true;
    }

    public void CancelarPendente()
    {
        if (_pendente != null)
        {
            _pendente = null;
            Recado = "Ponto descartado.";
            Redesenhar?.Invoke();
        }
    }

    public event Action? Mudou;
    public event Action? SelecaoMudou;
    public event Action? Redesenhar;
    public event Action? PediuDistancia;

    /// <summary>A qual ferramenta cada clique obedece.</summary>
    public FerramentaLivre Ferramenta
    {
        get => _ferramenta;
        set
        {
            // Changing tool drops any gesture in progress: the bar start, guide, typed number,
            // pending point, move base, copy count and first node.
            _ferramenta = value;
            _inicioDaBarra = null;
            _guia = null;
            _digitado = "";
            _pendente = null;
            _arrastando = false;
            _base = null;
            _copias = 0;
            _primeiroNo = -1;
            _alinhamento = null;
            ZerarFerramentasNovas();
            // Move and copy skip the picking step when something is already selected, and go
            // straight to asking for the base point.
            _selecaoPronta = value is FerramentaLivre.Mover or FerramentaLivre.Copiar && !Selecao.EhVazia;
            var verbo = value == FerramentaLivre.Copiar ? "copiar" : "mover";
            Recado = value switch
            {
                FerramentaLivre.Mover or FerramentaLivre.Copiar when _selecaoPronta =>
                    (value == FerramentaLivre.Copiar ? "Copiar" : "Mover") +
                    ": clique no ponto de base (um nó, a origem, um eixo).",
                FerramentaLivre.Mover or FerramentaLivre.Copiar =>
                    $"Escolha o que vai {verbo}: clique nos nós e barras (Shift tira) ou arraste uma janela, e Enter.",
                FerramentaLivre.GerarNos =>
                    $"Clique no primeiro nó e depois no segundo: o trecho entre eles sai em {Partes} " +
                    "barras iguais (a barra que já existe é partida; se não há, ela nasce).",
                FerramentaLivre.Inserir => ParaInserir != null
                    ? $"Inserir {NomeDoInserido}: clique o ponto de inserção (a origem do modelo vai nele). R gira 90°. Esc termina."
                    : "Escolha antes o que inserir, na etapa Modelos prontos.",
                FerramentaLivre.Escolher =>
                    "Clique para escolher (Ctrl ou Shift somam). Arraste no vazio: da esquerda para a direita pega o que está inteiro dentro; da direita para a esquerda, o que toca.",
                FerramentaLivre.Barra =>
                    "Clique no começo e nos pontos seguintes: cada clique liga ao anterior. Do último ponto (ou do último nó por onde o cursor passou) saem os eixos pontilhados: o cursor gruda neles, e com ele travado dá para digitar o comprimento e Enter. Esc termina.",
                FerramentaLivre.No =>
                    "Clique numa barra para partir nela, num eixo pontilhado ou no plano para um nó solto (com o eixo travado, digite a distância e Enter).",
                FerramentaLivre.Apoio => "Clique nos nós que recebem o apoio escolhido.",
                FerramentaLivre.Dividir => $"Clique na barra para dividi-la em {Partes} partes iguais.",
                FerramentaLivre.Apagar => "Clique no nó ou na barra que sai (Delete apaga o que está escolhido).",
                FerramentaLivre.Estender or FerramentaLivre.LigarNos or FerramentaLivre.Trelica
                    or FerramentaLivre.Medir =>
                    RecadoDasFerramentasNovas(value, Partes, LigarEmLeque, PadraoDaTrelica),
                _ => "",
            };
            Redesenhar?.Invoke();
        }
    }

    /// <summary>O Delete apaga a seleção.</summary>
    public void ApagarSelecao()
    {
        if (!Selecao.EhVazia)
        {
            Aplicar(EditorLivre.Apagar(Modelo, Selecao));
        }
    }

    /// <summary>Aplica uma edição da malha e empilha o que havia antes.</summary>
    public bool Aplicar(EdicaoLivre e)
    {
        if (e.Recusa != null)
        {
            Recado = e.Recusa;
            Redesenhar?.Invoke();
            return false;
        }

        // The previous state is pushed before the model is replaced, and only when the edit is
        // accepted; a refused edit leaves both the stacks and the mesh untouched.
        Empilhar();
        Modelo = e.Modelo;
        Selecao = e.Selecao;
        Avisar(true);
        return true;
    }

    /// <summary>
    /// Empurra uma malha que já veio pronta de fora para dentro do editor, guardando o que havia antes.
    /// </summary>
    public void Substituir(ModeloLivre novo, Selecao? selecao = null)
    {
        // Passing the same instance is not an edit: nothing is pushed and no events fire.
        if (ReferenceEquals(novo, Modelo))
        {
            return;
        }

        Empilhar();
        Modelo = novo;
        if (selecao != null)
        {
            Selecao = selecao;
        }

        Avisar(true);
    }

    /// <summary>
    /// Recebe a malha e a seleção de fora sem contar desfazer. O zoom fica.
    /// </summary>
    public void Sincronizar(ModeloLivre modelo, Selecao selecao)
    {
        // Nothing is pushed and Mudou is not raised, so a mesh taken in from outside neither shows
        // up in undo nor is echoed back as a change.
        Modelo = modelo;
        Selecao = selecao;
        _noSob = _barraSob = -1;
        SelecaoMudou?.Invoke();
        Redesenhar?.Invoke();
    }

    /// <summary>
    /// Começa de novo com outra malha: esquece o desfazer e o refazer, limpa a seleção e enquadra a vista.
    /// </summary>
    public void Recomecar(ModeloLivre novo)
    {
        // Both stacks are emptied first, so an undo can never bring back a mesh from before the
        // new start.
        _desfazer.Clear();
        _refazer.Clear();
        Modelo = novo;
        Selecao = Selecao.Vazia;
        _inicioDaBarra = null;
        Vista.Enquadrar(novo);
        // false: the mesh is new but Mudou is not raised; only the selection and the redraw are
        // announced.
        Avisar(false);
    }

    /// <summary>Troca a seleção vinda de fora destes cliques.</summary>
    public void Selecionar(Selecao s)
    {
        Selecao = s;
        SelecaoMudou?.Invoke();
        Redesenhar?.Invoke();
    }

    /// <summary>Volta um passo.</summary>
    public void Desfazer()
    {
        if (_desfazer.Count == 0)
        {
            return;
        }

        // The current state goes to redo before the top of undo is restored, so redo can bring it
        // back; Refazer does the same the other way round.
        _refazer.Add((Modelo, Selecao));
        (ModeloLivre m, Selecao Restaurar) = _desfazer[_desfazer.Count - 1];
        Modelo = m;
        Selecao = Restaurar;
        _desfazer.RemoveAt(_desfazer.Count - 1);
        Avisar(true);
    }

    /// <summary>Avança de novo.</summary>
    public void Refazer()
    {
        if (_refazer.Count == 0)
        {
            return;
        }

        _desfazer.Add((Modelo, Selecao));
        (ModeloLivre m, Selecao Restaurar) = _refazer[_refazer.Count - 1];
        Modelo = m;
        Selecao = Restaurar;
        _refazer.RemoveAt(_refazer.Count - 1);
        Avisar(true);
    }

    private void Empilhar()
    {
        _desfazer.Add((Modelo, Selecao));
        if (_desfazer.Count > PassosDeDesfazer)
        {
            _desfazer.RemoveAt(0);
        }

        // Any new edit clears redo, because the redone steps would no longer follow from the
        // current mesh.
        _refazer.Clear();
    }

    private void Avisar(bool mudouModelo)
    {
        // The nodes and bars under the cursor are indices into the old mesh, so they are reset
        // after every change.
        _noSob = _barraSob = -1;
        if (mudouModelo)
        {
            Mudou?.Invoke();
        }

        SelecaoMudou?.Invoke();
        Redesenhar?.Invoke();
    }

    /// <summary>O nó do desenho que está sob o ponto da tela.</summary>
    public int NoSob(double x, double y)
    {
        (int indice, var melhor, var fundo) = (-1, RaioDoNo, double.PositiveInfinity);
        for (int i = 0; i < Modelo.Nos.Count; i++)
        {
            Vetor p = Modelo.Nos[i].Posicao;
            // Fora do plano da vista nem aparece na tela, por isso também não pega.
            if (!NoVisivel(i) || !Vista.NoPlanoDaVista(p))
            {
                continue;
            }

            if (Vista.Projetar(p) is { } t)
            {
                double d = Math.Sqrt((t.Item1 - x) * (t.Item1 - x) + (t.Item2 - y) * (t.Item2 - y));
                // A strictly nearer node wins; at equal screen distance (within 1e-9) the one with
                // the smaller depth (Item3) wins, so overlapping nodes resolve to the one in
                // front.
                if (d < melhor - 1e-9 || Math.Abs(d - melhor) < 1e-9 && t.Item3 < fundo)
                {
                    (melhor, fundo, indice) = (d, t.Item3, i);
                }
            }
        }

        return indice;
    }

    /// <summary>A barra do desenho que está sob o ponto da tela e onde (0 ponta inicial, 1 final).</summary>
    public (int barra, double onde) BarraSob(double x, double y)
    {
        (int indice, double melhor, double onde) = (-1, RaioDaBarra, 0);
        for (int i = 0; i < Modelo.Barras.Count; i++)
        {
            BarraLivre b = Modelo.Barras[i];
            Vetor pa = Modelo.Nos[b.A].Posicao;
            Vetor pb = Modelo.Nos[b.B].Posicao;
            if (!BarraVisivel(i) || !Vista.NoPlanoDaVista(pa) || !Vista.NoPlanoDaVista(pb))
            {
                continue;
            }

            if (Vista.ProjetarXY(pa) is not { } da || Vista.ProjetarXY(pb) is not { } para)
            {
                continue;
            }

            double dx = para.Item1 - da.Item1;
            double dy = para.Item2 - da.Item2;
            double quadrado = dx * dx + dy * dy;
            // A bar whose ends project to the same screen point (seen end-on) has no direction,
            // and dividing by its zero squared length would give NaN, so it is skipped.
            if (quadrado < 1e-9)
            {
                continue;
            }

            // The cursor is projected onto the segment and the parameter is clamped to [0, 1], so
            // the distance is to the nearest point of the bar, never of its infinite line.
            // Example: bar from (0,0) to (10,0), cursor at (15,3) gives t = 1.5 clamped to 1,
            // distance sqrt(25+9) ≈ 5.83, inside the 7 px radius.
            double t = Math.Clamp(((x - da.Item1) * dx + (y - da.Item2) * dy) / quadrado, 0, 1);
            double ex = da.Item1 + t * dx - x;
            double ey = da.Item2 + t * dy - y;
            double d = Math.Sqrt(ex * ex + ey * ey);
            // Strict comparison: among bars at the same distance, the lowest index is kept.
            if (d < melhor)
            {
                (melhor, indice, onde) = (d, i, t);
            }
        }

        return (indice, onde);
    }

    /// <summary>O ponto engatado sob o ponto da tela e o nome do engate.</summary>
    public (Vetor? ponto, string? engate) PontoSob(double x, double y)
    {
        (Vetor? ponto, string? engate, _) = Engatar(x, y, _guia);
        return (ponto, engate);
    }
}
