/*
 * Runs the steel-to-concrete anchorage window, where the user edits one connection (base plate,
 * anchors or embedded insert, concrete edges and loads), sees it checked live, and exports it as a
 * PDF calc report, a drawing or a saved file. Every edit replaces the immutable `_ligacao` record
 * through a `with` copy and funnels into `Mudar`, which re-runs the check, refreshes the title's
 * unsaved marker and, when the form's shape changes, queues a rebuild. The check result in
 * `_resultado` is the one source for the results table, the Skia preview, the report and the
 * drawing, so those all stay empty while it is null. Unsaved changes are found by comparing the
 * current serialized JSON with the snapshot `_salvo` taken at each load, open, new and save.
 */
using NordaVex.App.Dialogs;
using NordaVex.App.Structural.Formularios;
using NordaVex.Core.Output;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Reporting;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NordaVex.App.Structural.Ancoragem;

/// <summary>
/// A ligação aço × concreto: a placa de base, os chumbadores e a verificação da ancoragem, com o memorial em PDF e o
/// detalhe desenhado no NordaVex.
/// </summary>
public partial class JanelaDaAncoragem : Window
{
    /// <summary>
    /// Null whenever the check was refused by the gate or threw, which makes the results panel,
    /// preview, report and drawing export do nothing.
    /// </summary>
    private AncoragemVerificada? _resultado;
    /// <summary>
    /// The anchor product catalog read from `CaminhoDoCadastro`. It is reloaded after the product
    /// editor closes with OK.
    /// </summary>
    private List<ProdutoDeAncoragem> _cadastro;
    private readonly CamposDoFormulario _campos;
    /// <summary>
    /// `_salvo` is the JSON snapshot of the last load or save, and `Sujo` compares against it.
    /// `_caminho` stays null until the connection has been opened from or saved to a file.
    /// </summary>
    private string? _caminho; private string _salvo = "";
    /// <summary>
    /// Read once from settings in the constructor and used for the preview background only. The
    /// report figures always draw on a light background.
    /// </summary>
    private bool _fundoClaro;

    /// <summary>
    /// The catalog file sits in the application settings folder, so all windows share it.
    /// </summary>
    internal static string CaminhoDoCadastro => Path.Combine(AppSettings.Pasta, "ancoragens.json");

    /// <summary>
    /// When set, suppresses modal dialogs, the discard prompt, opening other windows and launching
    /// the PDF, so tests can drive the window headlessly.
    /// </summary>
    internal bool RodandoEmTeste { get; set; }

    // Os diâmetros de barra que o chumbador moldado no local oferece, em polegada e métrico.
    private static readonly (string Rotulo, double Diametro)[] Barras =
    {
        ("1/2\" (12,7 mm)", .0127), ("5/8\" (15,9 mm)", .015875), ("3/4\" (19,05 mm)", .01905),
        ("7/8\" (22,2 mm)", .022225), ("1\" (25,4 mm)", .0254), ("1.1/4\" (31,75 mm)", .03175),
        ("1.1/2\" (38,1 mm)", .0381), ("M12", .012), ("M16", .016), ("M20", .020), ("M24", .024),
        ("M30", .030),
    };

    /// <param name="caminho">
    /// Arquivo a abrir já na criação da janela.
    /// </param>
    public JanelaDaAncoragem(string? caminho = null)
    {
        // The order matters here. The snapshot is taken from the default connection before
        // `AbrirArquivo`, and `AbrirArquivo` retakes it after loading, so a file opened at
        // creation does not start out marked dirty.
        InitializeComponent();
        // Runs after load, when the three buttons exist, handing them to the gate's `Marcar`.
        Loaded += (_, _) => PortaoDoRaltaVik.Marcar(BotaoDimensionar, BotaoMemorial, BotaoDesenhar);
        _campos = new CamposDoFormulario(() => Formulario);
        _cadastro = CatalogoDeAncoragens.Ler(CaminhoDoCadastro);
        _fundoClaro = AppSettings.Carregar().FundoClaro;
        _salvo = JsonCompleto();
        if (caminho is not null) AbrirArquivo(caminho);
        Recalcular();
        MontarFormulario();
        AtualizarTitulo();
    }

    // ─── Estado ────────────────────────────────────────────────────────────────────────────────────────────────

    private LigacaoAcoConcreto _ligacao = ArquivoDaAncoragem.Padrao();

    /// <summary>A ligação que está na janela.</summary>
    internal LigacaoAcoConcreto Ligacao => _ligacao;

    /// <summary>O NordaVex abre uma ligação já pronta nesta janela.</summary>
    internal static JanelaDaAncoragem AbrirComLigacao(LigacaoAcoConcreto ligacao, Window? dono)
    {
        // Calls `Carregar` after the constructor, so the connection passed in replaces the default
        // and becomes the clean snapshot.
        var janela = new JanelaDaAncoragem();
        janela.Carregar(ligacao);
        if (dono is not null) janela.Owner = dono;
        janela.Show();
        return janela;
    }

    internal void Carregar(LigacaoAcoConcreto ligacao)
    {
        // Unlike `Mudar`, this also resets the unsaved baseline and re-derives the grid editor
        // state from the incoming anchor positions.
        _ligacao = ligacao;
        DeduzirGrade();
        _salvo = JsonCompleto();
        Recalcular();
        MontarFormulario();
        AtualizarTitulo();
    }
    /// <summary>
    /// Project metadata (job, client, responsible person, description). It is saved in the file and
    /// printed in the report and title block, but it is not part of the connection record itself.
    /// </summary>
    private string _obra = "", _cliente = "", _responsavel = "", _descricao = "";
    /// <summary>
    /// A grade de chumbadores: &quot;2 × 3, com 250 por 250&quot; vale mais do que lista de 6 coordenadas, principalmente
    /// para mudar o espaçamento: o programa recalcula as posições.
    /// </summary>
    private bool _emGrade = true;
    /// <summary>
    /// Grid editor state: anchor counts along x and y, plus spacing in metres (0.25 m = 250 mm). It
    /// is only meaningful while `_emGrade` is true, and `AplicarGrade` turns it into positions.
    /// </summary>
    private int _nx = 2, _ny = 2;
    private double _sx = .25, _sy = .25;

    // ─── Para o teste ──────────────────────────────────────────────────────────────────────────────────────────

    internal StackPanel FormularioDeTeste => Formulario;
    internal StackPanel ResultadosDeTeste => Resultados;
    internal string StatusDeTeste => StatusText.Text;

    /// <summary>
    /// Test hook that swaps the connection without touching the unsaved baseline or the title.
    /// </summary>
    internal void TrocarLigacaoDeTeste(LigacaoAcoConcreto l)
    {
        _ligacao = l; DeduzirGrade(); Recalcular(); MontarFormulario();
    }

    internal AncoragemVerificada? Resultado => _resultado;

    internal IReadOnlyList<ProdutoDeAncoragem> Cadastro => _cadastro;

    /// <summary>
    /// Serializes the connection together with the four metadata strings. Both the dirty check and
    /// `Salvar` use this same string, so they always agree.
    /// </summary>
    private string JsonCompleto() => ArquivoDaAncoragem.ParaJson(new LigacaoGravada(_ligacao, _obra, _cliente, _responsavel, _descricao));
    /// <summary>
    /// Re-serializes on every call. Any edit that changes the JSON, including one later reverted by
    /// hand, is compared by content, not by edit count.
    /// </summary>
    private bool Sujo => JsonCompleto() != _salvo;

    private void AtualizarTitulo()
    {
        // The " *" suffix appears in both the file-name label and the window title while the JSON
        // differs from the snapshot.
        string nome = _caminho is null ? "ligação nova" : Path.GetFileNameWithoutExtension(_caminho);
        NomeDoArquivo.Text = nome + (Sujo ? " *" : "");
        Title = "RaltaVik — ligação aço × concreto — " + nome + (Sujo ? " *" : "");
    }

    /// <summary>
    /// Central path for field edits. It replaces the connection, re-checks it and refreshes the
    /// title. With `remontar` the form rebuild is posted to the dispatcher, so it runs after the
    /// current control callback has returned instead of clearing the controls inside their own
    /// handler.
    /// </summary>
    private void Mudar(LigacaoAcoConcreto nova, bool remontar = false)
    {
        _ligacao = nova;
        Recalcular();
        AtualizarTitulo();
        if (remontar) Dispatcher.BeginInvoke(MontarFormulario);
    }

    // ─── Cálculo ───────────────────────────────────────────────────────────────────────────────────────────────

    internal void Recalcular()
    {
        // When the gate refuses, the result is cleared and the refusal text shown. The results
        // panel is rebuilt empty and the preview repainted blank.
        string? recusa = PortaoDoRaltaVik.Recusa("verificar a ligação");
        if (recusa is not null)
        {
            _resultado = null;
            ResumoText.Text = ""; StatusText.Text = recusa;
            MontarResultados();
            Desenho.InvalidateVisual();
            return;
        }
        try
        {
            _resultado = VerificacaoDaAncoragem.Verificar(_ligacao);
            // The summary names the governing check (`Critico`) and its utilization, with P0
            // formatting: 0.873 shows as "87 %". Red brush when it fails.
            ResumoText.Text = _resultado.Passa
                ? $"Passa — {_resultado.Critico?.V.Nome}: {_resultado.Aproveitamento:P0}"
                : $"NÃO PASSA — {_resultado.Critico?.V.Nome}: {_resultado.Aproveitamento:P0}";
            ResumoText.Foreground = _resultado.Passa
                ? (System.Windows.Media.Brush)FindResource("TextoNormal")
                : CamposDoFormulario.PincelDeErro;
        }
        catch (Exception e)
        {
            // An exception from the check leaves `_resultado` null. Everything downstream then
            // treats the connection as unchecked, rather than showing a stale result.
            _resultado = null;
            ResumoText.Text = "";
            StatusText.Text = "Não deu para verificar: " + e.Message;
        }
        // Runs on both success and failure paths, so the results panel and preview never keep data
        // from a previous connection.
        MontarResultados();
        Desenho.InvalidateVisual();
    }

    // ─── Formulário ────────────────────────────────────────────────────────────────────────────────────────────

    private static string? Positivo(double? v, string oque) => v is > 0 ? null : oque + " tem de ser maior que zero.";

    /// <summary>
    /// A distância do grupo a uma das bordas do bloco de concreto. Em branco (infinito) é concreto sem borda por perto.
    /// </summary>
    private void Borda(string rotulo, double atual, Func<ElementoDeConcreto, double, ElementoDeConcreto> trocar)
        => _campos.Numero(rotulo,
            double.IsFinite(atual) ? atual * 1000 : null,
            v =>
            {
                // Pattern `<= 0` does not match null, so a blank field skips this rejection and is
                // stored below as positive infinity (no nearby edge).
                if (v is <= 0) return "A borda fica fora da chapa: use uma distância maior que zero, ou deixe vazio (longe).";
                // The form works in millimetres and the model in metres: 350 typed becomes 0.35.
                // `trocar` selects which of the concrete block's edges is rewritten.
                Mudar(_ligacao with { Concreto = trocar(_ligacao.Concreto, v is double d ? d / 1000 : double.PositiveInfinity) });
                return null;
            },
            "", null, 120, true);

    /// <summary>
    /// Helpers that rebuild only the plate or only the load sub-record and push the result through
    /// `Mudar`.
    /// </summary>
    private void MudarChapa(Func<ChapaDaAncoragem, ChapaDaAncoragem> f)
        => Mudar(_ligacao with { Chapa = f(_ligacao.Chapa) });
    private void MudarEsforcos(Func<EsforcosNaAncoragem, EsforcosNaAncoragem> f)
        => Mudar(_ligacao with { Esforcos = f(_ligacao.Esforcos) });

    // ─── A fixação na base: chumbadores na chapa, ou inserto embutido com pinos ou com barras soldadas ─────────
    private const string FixacaoChapa = "Chapa sobre o concreto, com chumbadores";
    /// <summary>
    /// These three labels double as the choice values passed to `TrocarFixacao`, which compares
    /// against them by string equality.
    /// </summary>
    private const string FixacaoPinos = "Inserto embutido, com pinos com cabeça";
    private const string FixacaoBarras = "Inserto embutido, com barras CA-50 soldadas";

    /// <summary>O nome do tipo de chumbador.</summary>
    internal static string NomeDoTipo(TipoDeChumbador t) => t switch
    {
        TipoDeChumbador.MoldadoComCabeca => "Moldado no local, com porca/arruela ou placa na ponta",
        TipoDeChumbador.MoldadoComGancho => "Moldado no local, com gancho",
        TipoDeChumbador.Mecanico => "Pós-instalado mecânico (Parabolt, Hardbolt…)",
        _ => "Pós-instalado químico (adesivo)",
    };

    /// <summary>
    /// Troca o tipo do chumbador. O pós-instalado entra com o primeiro produto completo do cadastro; o moldado no local
    /// aproveita o diâmetro e o aço que já estavam.
    /// </summary>
    internal void TrocarTipo(TipoDeChumbador t)
    {
        // Choosing the type already in use is a no-op, which avoids resetting diameter, steel or
        // embedment.
        var atual = _ligacao.Chumbador;
        if (atual.Tipo == t) return;

        Chumbador novo;
        if (t is TipoDeChumbador.Mecanico or TipoDeChumbador.Quimico)
        {
            // Only catalog entries whose `Problema()` returns null qualify, and the first one in
            // catalog order is taken.
            var prod = _cadastro.FirstOrDefault(x => x.Tipo == t && x.Problema() is null);
            if (prod is null)
            {
                // No usable product means the type stays as it was. The form is rebuilt from the
                // unchanged connection.
                StatusText.Text = t == TipoDeChumbador.Quimico
                    ? "Não há químico cadastrado: cadastre o da ficha em Produtos… (produto sem dado não é calculado)."
                    : "Não há chumbador mecânico cadastrado.";
                Dispatcher.BeginInvoke(MontarFormulario);
                return;
            }
            novo = Chumbador.DoProduto(prod);
        }
        else
        {
            // Switching from a post-installed anchor resets the diameter to 0.01905 m (the 3/4"
            // entry in `Barras`). A cast-in anchor keeps its own diameter. Steel falls back to A36
            // when the previous anchor had none.
            double diametro = atual.PosInstalado ? .01905 : atual.Diametro;
            var aco = atual.Aco ?? AcoDoChumbador.A36;
            // Embedment is floored at 0.2 m, and at 0.4 m for the hooked type. Example: a 0.15 m
            // post-installed hef becomes 0.2 m headed or 0.4 m hooked.
            double hef = Math.Max(atual.Hef, .2);
            novo = t == TipoDeChumbador.MoldadoComGancho
                ? Chumbador.ComGancho(diametro, aco, Math.Max(hef, .4), false)
                : Chumbador.ComCabeca(diametro, aco, hef, CabecaDoChumbador.PorcaEArruela, 0, 0);
        }
        // Rebuilds the form because the set of fields differs per anchor type.
        Mudar(_ligacao with { Chumbador = novo }, remontar: true);
    }

    /// <summary>
    /// Builds the cast-in anchor fields. The head-size fields appear only for headed anchors with a
    /// washer or plate, and the ribbed-bar toggle only for the hooked type.
    /// </summary>
    private void FormularioDoMoldado(Chumbador cb)
    {
        _campos.Escolha<AcoDoChumbador>("Aço da barra", AcoDoChumbador.DasBarrasRosqueadas, cb.Aco, a => $"{a.Nome} (fy {a.Fyk / 1000:0}, fu {a.Fuk / 1000:0} MPa)",
            a => Mudar(_ligacao with { Chumbador = Refazer(cb, aco: a) }));
        var diametros = Barras.Select(b => b.Diametro).ToList();
        // The current diameter is matched within 1e-6 m, since a value read from a file may not be
        // bit-identical to the table entry.
        _campos.Escolha<double>("Diâmetro", diametros, diametros.FirstOrDefault(d => Math.Abs(d - cb.Diametro) < 1e-6),
            d => Barras.First(b => b.Diametro == d).Rotulo,
            d => Mudar(_ligacao with { Chumbador = Refazer(cb, diametro: d, cabecaPadrao: true) }, remontar: true));
        _campos.Numero(cb.Tipo == TipoDeChumbador.MoldadoComGancho ? "Trecho reto embutido até o gancho (mm)" : "Profundidade efetiva hef (mm)", cb.Hef * 1000,
            v =>
            {
                string? erro = Positivo(v, "A profundidade");
                if (erro is not null) return erro;
                // Reads the anchor from `_ligacao`, not the captured `cb`, so edits made since the
                // form was built are kept.
                Mudar(_ligacao with { Chumbador = Refazer(_ligacao.Chumbador, hef: v!.Value / 1000) });
                return null;
            }, cb.Tipo == TipoDeChumbador.MoldadoComCabeca ? "Da superfície do concreto à face de apoio da cabeça." : "");
        if (cb.Tipo == TipoDeChumbador.MoldadoComCabeca)
        {
            CabecaDoChumbador[] opcoes = { CabecaDoChumbador.PorcaEArruela, CabecaDoChumbador.PlacaQuadrada, CabecaDoChumbador.PorcaSextavada };
            _campos.Escolha<CabecaDoChumbador>("Cabeça na ponta embutida", opcoes, cb.Cabeca,
                c => c switch { CabecaDoChumbador.PorcaEArruela => "Porca e arruela", CabecaDoChumbador.PlacaQuadrada => "Placa quadrada", _ => "Só a porca" },
                c => Mudar(_ligacao with { Chumbador = Refazer(_ligacao.Chumbador, cabeca: c) }, remontar: true));
            // A bare hex nut has no separate bearing size or thickness, so those two fields are
            // hidden for it.
            if (cb.Cabeca != CabecaDoChumbador.PorcaSextavada)
            {
                _campos.Numero(cb.Cabeca == CabecaDoChumbador.PlacaQuadrada ? "Lado da placa (mm)" : "Diâmetro da arruela (mm)", cb.MedidaDaCabeca * 1000,
                    v =>
                    {
                        string? erro = Positivo(v, "A medida");
                        if (erro is not null) return erro;
                        // Millimetres to metres. The anchor record is copied directly here,
                        // without `Refazer`, so the other head dimension is kept.
                        Mudar(_ligacao with { Chumbador = _ligacao.Chumbador with { MedidaDaCabeca = v!.Value / 1000 } });
                        return null;
                    }, "Conta só até 6·t + d (a cabeça não é rígida além disso).");
                _campos.Numero("Espessura da arruela ou placa (mm)", cb.EspessuraDaCabeca * 1000,
                    v =>
                    {
                        string? erro = Positivo(v, "A espessura");
                        if (erro is not null) return erro;
                        Mudar(_ligacao with { Chumbador = _ligacao.Chumbador with { EspessuraDaCabeca = v!.Value / 1000 } });
                        return null;
                    });
            }
        }
        else
            _campos.Marcar("Barra nervurada (CA-50)", cb.BarraNervurada, v => Mudar(_ligacao with { Chumbador = _ligacao.Chumbador with { BarraNervurada = v } }),
                "Desligado: barra lisa rosqueada (A36), com gancho semicircular — o obrigatório para barra lisa (NBR 6118, 9.4.2.3).");
    }

    /// <summary>Refaz o chumbador com o que mudou; ao trocar o diâmetro ou a cabeça, as medidas da cabeça voltam ao padrão.</summary>
    private static Chumbador Refazer(Chumbador cb, double? diametro = null, AcoDoChumbador? aco = null, double? hef = null,
        CabecaDoChumbador? cabeca = null, bool cabecaPadrao = false)
    {
        // Each argument left null keeps the anchor's current value, and a missing steel falls back
        // to A36.
        double d = diametro ?? cb.Diametro;
        var a = aco ?? cb.Aco ?? AcoDoChumbador.A36;
        double h = hef ?? cb.Hef;
        // Hooked anchors have no head, so only diameter, steel, hef and the ribbed-bar flag carry
        // over.
        if (cb.Tipo == TipoDeChumbador.MoldadoComGancho) return Chumbador.ComGancho(d, a, h, cb.BarraNervurada);
        var cab = cabeca ?? cb.Cabeca;
        // A new diameter or a new head type resets the head sizes. A square plate gets 3.5·d
        // rounded up to 5 mm, and the other heads get 0 for `ComCabeca` to fill in. Example: d =
        // 19.05 mm gives 66.675, then 13.335 fives, rounded up to 14, so 70 mm (0.070 m).
        bool pordiametro = cabecaPadrao || cabeca is not null;
        double medida = pordiametro ? (cab == CabecaDoChumbador.PlacaQuadrada ? Math.Ceiling(3.5 * d * 1000 / 5) * 5 / 1000 : 0) : cb.MedidaDaCabeca;
        double espessura = pordiametro ? 0 : cb.EspessuraDaCabeca;
        return Chumbador.ComCabeca(d, a, h, cab, medida, espessura);
    }

    // ─── Fixação: chapa com chumbadores, ou inserto embutido (chapa ou cantoneira), com pinos ou barras ────────

    internal void TrocarFixacao(string f)
    {
        // Works on a local copy so each branch builds its new record from one consistent snapshot.
        var ligacao = _ligacao;
        if (f == FixacaoChapa)
        {
            // Already a plate with anchors, so nothing changes.
            if (ligacao.Inserto is null) return;
            // Going back to a plate drops the insert and resets to a 3/4" headed A36 anchor with a
            // washer. Embedment is at least 0.2 m, and the plate's `Graute` is set to 0.025 m.
            Mudar(ligacao with
            {
                Inserto = null,
                Chumbador = Chumbador.ComCabeca(.01905, AcoDoChumbador.A36, Math.Max(.2, ligacao.Chumbador.Hef), CabecaDoChumbador.PorcaEArruela, 0, 0),
                Chapa = ligacao.Chapa with { Graute = .025 },
            }, remontar: true);
        }
        else
        {
            // Studs use a 0.016 m diameter with length at least 0.1 m. Welded bars use 0.0125 m
            // with hef at least 0.15 m. An insert already present is kept, so switching between
            // studs and bars keeps its shape.
            var cb = f == FixacaoPinos
                ? Chumbador.Pino(.016, Math.Max(.1, ligacao.Chumbador.Hef + .008))
                : Chumbador.BarraDoInserto(.0125, Math.Max(.15, ligacao.Chumbador.Hef));
            Mudar(ligacao with { Inserto = ligacao.Inserto ?? new InsertoEmbutido(), Chumbador = cb }, remontar: true);
        }
    }

    /// <summary>
    /// Builds the embedded-insert fields. Angle-only fields come first, then either stud or
    /// welded-bar fields depending on `PinoSoldado`.
    /// </summary>
    private void FormularioDoInserto(InsertoEmbutido ins, Chumbador cb)
    {
        _campos.Escolha<FormaDoInserto>("Forma do inserto", new[] { FormaDoInserto.ChapaEmbutida, FormaDoInserto.Cantoneira },
            ins.Forma, x => x == FormaDoInserto.ChapaEmbutida ? "Chapa embutida (a peça é soldada nela)" : "Cantoneira (uma aba embutida, a outra saindo)",
            x => Mudar(_ligacao with { Inserto = ins with { Forma = x } }, remontar: true), "", 300);
        // Only the angle form has an exposed leg and a load eccentricity to edit.
        if (ins.Cantoneira)
        {
            _campos.Numero("Aba exposta (mm)", ins.AbaExposta * 1000,
                v =>
                {
                    string? erro = Positivo(v, "A aba");
                    if (erro is not null) return erro;
                    Mudar(_ligacao with { Inserto = _ligacao.Inserto with { AbaExposta = v!.Value / 1000 } });
                    return null;
                }, "A aba que sai do concreto, na borda +y da chapa. A aba embutida é a chapa (a altura em y), com os pinos.");
            _campos.Numero("Carga a quantos mm da superfície", ins.Excentricidade > 0 ? ins.Excentricidade * 1000 : null,
                v =>
                {
                    // Blank and negative both become 0, which per the field hint means the load
                    // sits at the middle of the exposed leg. The field shows blank while the value
                    // is 0.
                    Mudar(_ligacao with { Inserto = _ligacao.Inserto with { Excentricidade = Math.Max(0, v ?? 0) / 1000 } });
                    return null;
                }, "Onde a peça apoia na aba exposta. Vazio: no meio da aba.", null, 120, true);
        }
        if (cb.PinoSoldado)
        {
            // Stud diameters in the table are in millimetres, so they are converted to metres for
            // the model. The label function converts back to find the matching head diameter `B`.
            var diametros = Chumbador.PinosIso13918.Select(p => p.D / 1000).ToList();
            _campos.Escolha<double>("Diâmetro do pino", diametros, diametros.FirstOrDefault(d => Math.Abs(d - cb.Diametro) < 1e-6),
                d => $"ø{d * 1000:0} mm (cabeça ø{Chumbador.PinosIso13918.First(p => Math.Abs(p.D - d * 1000) < 1e-6).B:0})",
                d => Mudar(_ligacao with { Chumbador = Chumbador.Pino(d, _ligacao.Chumbador.ComprimentoDoPino) }, remontar: true));
            _campos.Numero("Comprimento do pino soldado (mm)", cb.ComprimentoDoPino * 1000,
                v =>
                {
                    string? erro = Positivo(v, "O comprimento");
                    if (erro is not null) return erro;
                    // A new length rebuilds the stud through `Chumbador.Pino`, keeping the current
                    // diameter.
                    Mudar(_ligacao with { Chumbador = Chumbador.Pino(_ligacao.Chumbador.Diametro, v!.Value / 1000) });
                    return null;
                }, "Com a cabeça. A profundidade efetiva é ele menos a cabeça (sem contar a espessura da chapa: o lado seguro).");
            _campos.Explicacao("Pino com cabeça da ISO 13918, aço S235J2+C450 (fy 350, fu 450 MPa, referência), soldado por arco atrás da chapa.");
        }
        else
        {
            // Welded-bar diameters come already in metres, and the label shows them in mm with at
            // most one decimal (12.5 mm).
            var diametros = Chumbador.DiametrosDaBarraSoldada.ToList();
            _campos.Escolha<double>("Diâmetro da barra", diametros, diametros.FirstOrDefault(d => Math.Abs(d - cb.Diametro) < 1e-6),
                d => $"ø{d * 1000:0.#} mm CA-50", d => Mudar(_ligacao with { Chumbador = Chumbador.BarraDoInserto(d, _ligacao.Chumbador.Hef) }, remontar: true));
            _campos.Numero("Trecho reto embutido até a dobra (mm)", cb.Hef * 1000,
                v =>
                {
                    string? erro = Positivo(v, "O trecho");
                    if (erro is not null) return erro;
                    Mudar(_ligacao with { Chumbador = Chumbador.BarraDoInserto(_ligacao.Chumbador.Diametro, v!.Value / 1000) });
                    return null;
                }, "A barra é ancorada pela aderência da NBR 6118 (9.4) com a dobra a 90°, e soldada atrás da chapa com um filete em volta.");
        }
    }

    /// <summary>
    /// Replaces the whole position list with the grid generated from the current counts and
    /// spacings.
    /// </summary>
    private void AplicarGrade() => Mudar(_ligacao with { Posicoes = ArquivoDaAncoragem.Grade(_nx, _ny, _sx, _sy) });

    /// <summary>&quot;x; y&quot; em mm, um chumbador por linha.</summary>
    private void LerPosicoes(string texto)
    {
        // One anchor per line, with x and y in mm separated by ';' or a tab. Lines without two
        // readable numbers are skipped silently. Example: "100;50" becomes (0.1, 0.05) m.
        var lidas = new List<PosicaoDoChumbador>();
        foreach (string linha in texto.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var partes = linha.Split(new[] { ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length >= 2 && CamposDoFormulario.LerNumero(partes[0], out double x) && CamposDoFormulario.LerNumero(partes[1], out double y))
                lidas.Add(new PosicaoDoChumbador(x / 1000, y / 1000));
        }
        // If nothing parses, the previous positions are kept, so the connection is never left
        // without anchors by bad pasted text.
        if (lidas.Count == 0) { StatusText.Text = "Nenhuma coordenada válida: a lista ficou como estava."; return; }
        Mudar(_ligacao with { Posicoes = lidas });
    }

    /// <summary>De onde veio a lista (uma grade, ou coordenadas coladas): tenta reconhecer a grade, para editar o pitch.</summary>
    private void DeduzirGrade()
    {
        // Distinct x and y values, rounded to 1e-6 m to absorb float noise, sorted ascending.
        var xs = _ligacao.Posicoes.Select(p => Math.Round(p.X, 6)).Distinct().OrderBy(v => v).ToList();
        var ys = _ligacao.Posicoes.Select(p => Math.Round(p.Y, 6)).Distinct().OrderBy(v => v).ToList();
        _emGrade = false;
        // A full rectangular grid needs exactly one anchor per x and y pair. Example: 4 anchors on
        // 2 x values × 2 y values passes, while 3 anchors forming an L fails.
        if (xs.Count * ys.Count != _ligacao.Posicoes.Count) return;
        // Spacing is taken from the first two sorted values only. A single row or column falls
        // back to 0.25 m, and uneven spacing is caught by the comparison below.
        double sx = xs.Count > 1 ? xs[1] - xs[0] : .25, sy = ys.Count > 1 ? ys[1] - ys[0] : .25;
        var dela = ArquivoDaAncoragem.Grade(xs.Count, ys.Count, sx, sy);
        // The positions sorted by y then x must match the generated grid within 1e-6 m pointwise.
        // Any mismatch, such as a grid at a different origin, leaves the list in free-coordinate
        // mode.
        if (dela.Count != _ligacao.Posicoes.Count || dela.Zip(_ligacao.Posicoes.OrderBy(p => Math.Round(p.Y, 6)).ThenBy(p => Math.Round(p.X, 6))).Any(t => Math.Abs(t.First.X - t.Second.X) > 1e-6 || Math.Abs(t.First.Y - t.Second.Y) > 1e-6)) return;
        (_nx, _ny, _sx, _sy, _emGrade) = (xs.Count, ys.Count, sx, sy, true);
    }

    // ─── Resultados ────────────────────────────────────────────────────────────────────────────────────────────

    private void MontarResultados()
    {
        // Always cleared first, so an unchecked connection shows an empty panel.
        Resultados.Children.Clear();
        var R = _resultado;
        if (R is null) return;
        var c = new CamposDoFormulario(() => Resultados);
        c.Subtitulo(R.Passa ? $"A ligação passa — manda {R.Critico?.V.Nome} ({R.Aproveitamento:P0})"
            : $"A ligação NÃO passa — {R.Critico?.V.Nome} ({R.Aproveitamento:P0})");
        var grade = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        // Six star-sized columns, with the mode name getting the widest share (2.4 of the total
        // weight).
        foreach (double peso in new[] { 2.4, .9, .8, .9, .9, .8 }) grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(peso, GridUnitType.Star) });
        grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        string[] cab = { "Modo", "Família", "Chumb.", "Sd", "Rd", "Aprov." };
        // Row 0 is the header. Mode rows start at 1, and `li` tracks the grid row being filled.
        for (int i = 0; i < cab.Length; i++) Celula(0, i, cab[i], negrito: true);
        int li = 1;
        foreach (var m in R.Modos)
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Failing modes are drawn in the error brush. Passing ones take the theme's normal
            // text colour via a resource reference in `Celula`.
            var cor = m.V.Passa ? null : CamposDoFormulario.PincelDeErro;
            Celula(li, 0, m.V.Nome + "  (" + m.V.Item + ")", cor: cor);
            Celula(li, 1, MemorialDaAncoragem.NomeDaFamilia(m.Familia), cor: cor);
            Celula(li, 2, m.Chumbadores, cor: cor);
            Celula(li, 3, $"{m.V.Solicitante:0.##} {m.V.Unidade}", cor: cor);
            Celula(li, 4, $"{m.V.Resistente:0.##}", cor: cor);
            Celula(li, 5, $"{m.V.Aproveitamento:P0}", negrito: true, cor: cor);
            // Clicar numa linha da tabela mostra a conta daquela verificação.
            var linhaToda = m;
            // Selects the six text blocks just added to row `li` and wires each to open this
            // mode's calculation steps. `li` is read immediately while iterating, so each handler
            // gets its own row.
            foreach (var t in grade.Children.OfType<TextBlock>().Where(t => Grid.GetRow(t) == li))
            {
                t.MouseLeftButtonUp += (_, _) => MostrarConta(linhaToda);
                t.Cursor = Cursors.Hand;
            }
            li++;
        }
        Resultados.Children.Add(grade);
        c.Explicacao("Clique num modo para ver a conta dele.");
        c.Subtitulo("Forças nos chumbadores");
        // Force lines are numbered from 1, in the same order as `Distribuicao.Forcas`.
        for (int i = 0; i < R.Distribuicao.Forcas.Count; i++)
        {
            var f = R.Distribuicao.Forcas[i];
            c.Explicacao($"{i + 1}:  N = {f.N:0.##} kN  ·  V = {f.V:0.##} kN (Vx {f.Vx:0.##}; Vy {f.Vy:0.##})");
        }
        // The concrete compression line is shown only above 1e-9, so floating-point residue from a
        // fully tensioned group produces no line. The mean stress is divided by 1000 for display
        // in MPa.
        if (R.Distribuicao.Compressao > 1e-9)
            c.Explicacao($"Compressão no concreto: {R.Distribuicao.Compressao:0.##} kN, σ média {R.Distribuicao.TensaoMedia / 1000:0.##} MPa.");
        foreach (var a in R.Resultado.Avisos) c.Alerta(a);

        void Celula(int linha, int col, string texto, bool negrito = false, System.Windows.Media.Brush? cor = null)
        {
            // Truncated text keeps the full value in the tooltip.
            var t = new TextBlock { Text = texto, Margin = new Thickness(0, 1, 8, 1), TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = negrito ? FontWeights.SemiBold : FontWeights.Normal, ToolTip = texto };
            if (cor is not null) t.Foreground = cor; else t.SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
            Grid.SetRow(t, linha); Grid.SetColumn(t, col);
            grade.Children.Add(t);
        }
    }

    /// <summary>Mostra os passos da conta de um modo, em texto.</summary>
    private void MostrarConta(ModoVerificado m)
    {
        // The title, detail and blank line come first, then each step's `ToString()`, then a
        // closing line with Sd, Rd and utilization to one decimal (P1).
        var linhas = new List<string> { $"{m.V.Nome} — {m.V.Item}", m.V.Detalhe, "" };
        linhas.AddRange(m.V.Passos.Select(x => x.ToString()));
        linhas.Add("");
        linhas.Add($"Sd = {m.V.Solicitante:0.###} {m.V.Unidade};  Rd = {m.V.Resistente:0.###} {m.V.Unidade};  aproveitamento {m.V.Aproveitamento:P1}");
        // The status bar gets the short form even in tests, which lets tests observe the click
        // without the report dialog.
        StatusText.Text = $"{m.V.Nome}: {m.V.Aproveitamento:P0}";
        if (!RodandoEmTeste)
            Dialogos.Relatorio(this, string.Join(Environment.NewLine, linhas), m.V.Nome);
    }

    // ─── Desenho ───────────────────────────────────────────────────────────────────────────────────────────────

    private void AoPintar(object sender, SKPaintSurfaceEventArgs e)
    {
        // The background is painted even without a result, so a refused or failed check shows an
        // empty canvas instead of the last detail.
        SKCanvas canvas = e.Surface.Canvas;
        canvas.Clear(_fundoClaro ? SKColors.White : new SKColor(26, 31, 46));
        if (_resultado is null) return;
        try
        {
            var detalhe = DetalheDaAncoragem.Montar(_resultado);
            DesenhoDaAncoragemSkia.Desenhar(canvas, new SKRect(0, 0, e.Info.Width, e.Info.Height), detalhe, _fundoClaro, _resultado);
        }
        catch (Exception ex)
        {
            // A drawing failure is reported in the status bar only. The paint handler does not
            // rethrow.
            StatusText.Text = "Não deu para desenhar o detalhe: " + ex.Message;
        }
    }

    /// <summary>Uma vista do detalhe, centrada na área, para as figuras do memorial.</summary>
    internal static void DesenharFigura(AncoragemVerificada a, SKCanvas canvas, SKRect area, string chave)
    {
        // Picks the view by key: the two section keys map to their cuts, and any other key draws
        // the plan.
        var detalhe = DetalheDaAncoragem.Montar(a);
        var vista = chave switch { "ancoragem-corte-x" => detalhe.CorteX, "ancoragem-corte-y" => detalhe.CorteY, _ => detalhe.Planta };
        var (x1, y1, x2, y2) = vista.Caixa;
        // Scale fits the view box in the area minus 70 px horizontally and 50 px vertically.
        // Example: a 600×400 area and a 0.5×0.3 box give min(530/0.5, 350/0.3) = 1060, so the
        // drawing is 530×318.
        float escala = (float)Math.Min((area.Width - 70) / (x2 - x1), (area.Height - 50) / (y2 - y1));
        float largura = (float)(x2 - x1) * escala, altura = (float)(y2 - y1) * escala;
        // Centres the drawing, then shifts it 10 px down. In the example above the origin is left
        // + 35, top + 51.
        DesenhoDaAncoragemSkia.DesenharVista(canvas, vista, new SKPoint(area.Left + (area.Width - largura) / 2, area.Top + (area.Height - altura) / 2 + 10), escala, fundoClaro: true);
    }

    // ─── Dimensionar ───────────────────────────────────────────────────────────────────────────────────────────

    private void AoDimensionar(object sender, RoutedEventArgs e) => Dimensionar();

    /// <summary>
    /// Pede ao dimensionamento uma ligação que passe, com os produtos do cadastro, e a põe na janela.
    /// </summary>
    internal void Dimensionar()
    {
        // The gate can refuse sizing and then leave the connection as it was.
        string? recusa = PortaoDoRaltaVik.Recusa("dimensionar");
        if (recusa is not null)
        {
            StatusText.Text = recusa;
            return;
        }
        var esc = DimensionamentoDaAncoragem.Dimensionar(_ligacao, _cadastro);
        // The chosen candidate replaces the connection outright and the form is rebuilt. The title
        // marks it unsaved when it differs from the snapshot.
        _ligacao = esc.Escolhida.Ligacao;
        Recalcular();
        AtualizarTitulo();
        MontarFormulario();
        StatusText.Text = $"Dimensionar ({esc.Tentativas} tentativas): {esc.Resumo}";
    }

    // ─── Memorial ──────────────────────────────────────────────────────────────────────────────────────────────

    private void AoGerarMemorial(object sender, RoutedEventArgs e)
    {
        // The default file name comes from the job name, or from the connection name when the job
        // is blank.
        var d = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = NomeDaObra() + " - memorial da ligação.pdf", DefaultExt = ".pdf" };
        if (d.ShowDialog(this) != true) return;
        // The PDF is offered for opening only after a successful write. `UseShellExecute` hands it
        // to the system's default PDF viewer.
        if (GravarMemorial(d.FileName) && !RodandoEmTeste && Dialogos.Confirmar(this, "Memorial gravado. Abrir agora?", "RaltaVik", "Sim", "Não", false))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(d.FileName) { UseShellExecute = true });
    }

    internal bool GravarMemorial(string caminho)
    {
        // Copied to a local, so the figure callback below draws from the same result even if the
        // window re-checks meanwhile.
        var R = _resultado;
        if (R is null) return false;
        try
        {
            var m = MemorialDaAncoragem.Montar(R, NomeDaObra(), _cliente, _responsavel, _descricao);
            // The cover shows the section along x, the same key `DesenharFigura` maps to `CorteX`.
            m.FiguraDaCapa = "ancoragem-corte-x";
            MemorialPdf.Gravar(m, caminho, figuras: (canvas, area, chave) => DesenharFigura(R, canvas, area, chave));
            StatusText.Text = "Memorial gravado em " + caminho;
            return true;
        }
        catch (Exception e)
        {
            StatusText.Text = "Não deu para gravar o memorial: " + e.Message;
            if (!RodandoEmTeste) Dialogos.Erro(this, StatusText.Text, "RaltaVik");
            return false;
        }
    }

    /// <summary>
    /// Whitespace-only job names count as blank. Otherwise the job name is trimmed.
    /// </summary>
    private string NomeDaObra() => string.IsNullOrWhiteSpace(_obra) ? _ligacao.Nome : _obra.Trim();

    // ─── Desenho no NordaVex ────────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// O detalhe da ligação como um desenho à parte, em milímetros, com a prancha de papel no Navegador.
    /// </summary>
    internal DesenhoGerado? PranchaParaONordaVex()
    {
        // Returns null while there is no check result, and `AoDesenhar` then does nothing.
        var R = _resultado;
        if (R is null) return null;
        // The title block date is taken now, when the drawing object is built, not when the
        // entities are generated.
        var carimbo = Escritorio.NoCarimbo(new TitleBlockData
        {
            Obra = NomeDaObra(), Cliente = _cliente.Trim(), Responsavel = _responsavel.Trim(),
            Data = DateTime.Now.ToString("dd/MM/yyyy"),
        });
        return new DesenhoGerado("Ligação — " + _ligacao.Nome + ".dwg", Core.Output.DrawingUnit.Milimetro,
            documento =>
            {
                // This callback runs later, against the target document, and returns the generated
                // entities to the caller.
                var jogo = DesenhosDeFabricacao.DesenharAncoragem(R, documento, carimbo);
                DesenhosDeFabricacao.FolhasNoPapel(documento, jogo); // a prancha de papel do Navegador: imprimir por ela sai na escala do carimbo
                return jogo.Entidades;
            },
            "O detalhe da ligação aço × concreto (planta, cortes, materiais e notas) numa folha em milímetros, com a prancha de papel FAB-01 no Navegador: aberta ela, IMPRIMIR e PDF saem no papel dela, na escala do carimbo.");
    }

    private void AoDesenhar(object sender, RoutedEventArgs e)
    {
        var desenho = PranchaParaONordaVex();
        if (desenho is null) return;
        // Looks for an already loaded main window. If there is none, the drawing is parked in
        // `PonteComOCad.DesenhoPendente` and the project module is opened to pick it up. Otherwise
        // it is handed over directly after opening the module.
        var principal = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsLoaded);
        if (principal is null)
        {
            PonteComOCad.DesenhoPendente = desenho;
            App.AbrirModulo(Dialogs.ModuloDoPrograma.Projeto);
        }
        else
        {
            App.AbrirModulo(Dialogs.ModuloDoPrograma.Projeto);
            principal.AbrirDesenhoGerado(desenho);
        }
        StatusText.Text = "O detalhe da ligação foi aberto num desenho novo do NordaVex.";
    }

    // ─── Cadastro de produtos ──────────────────────────────────────────────────────────────────────────────────

    private void AoProdutos(object sender, RoutedEventArgs e)
    {
        // The editor works on the current list and file path. Only an OK result triggers a reload
        // from disk.
        var janela = new CadastroDeAncoragens(_cadastro, CaminhoDoCadastro) { Owner = this };
        if (janela.ShowDialog() != true) return;
        RecarregarCadastro();
    }

    /// <summary>Relê o cadastro e, se o produto do chumbador ainda estiver nele, refaz o chumbador com os dados novos.</summary>
    internal void RecarregarCadastro()
    {
        _cadastro = CatalogoDeAncoragens.Ler(CaminhoDoCadastro);
        // Matches the anchor's product by `Id`. If found, the anchor is rebuilt from the updated
        // entry. If the product was removed, the anchor keeps the data it already had.
        var usado = _ligacao.Chumbador.Produto;
        if (usado is not null)
        {
            var ainda = _cadastro.FirstOrDefault(x => x.Id == usado.Id);
            if (ainda is not null) _ligacao = _ligacao with { Chumbador = Chumbador.DoProduto(ainda) };
        }
        Recalcular();
        MontarFormulario();
        AtualizarTitulo();
    }

    // ─── Arquivo ───────────────────────────────────────────────────────────────────────────────────────────────

    private void AoNovo(object sender, RoutedEventArgs e) => Novo();
    private void AoAbrir(object sender, RoutedEventArgs e) => Abrir();
    private void AoSalvar(object sender, RoutedEventArgs e) => Salvar();

    private bool PodeDescartar()
    {
        // Nothing to lose, or running under test, means it is safe to proceed without asking.
        if (!Sujo || RodandoEmTeste) return true;
        // Save continues only if saving succeeds (a cancelled save dialog returns false).
        // Don't-save continues. Cancel or closing the prompt aborts.
        return Dialogos.PerguntarTresSaidas(this, "A ligação tem alterações que não foram salvas. Salvar antes?", "RaltaVik", "Salvar", "Não salvar", "Cancelar") switch
        {
            RespostaTripla.Sim => Salvar(), RespostaTripla.Nao => true, _ => false,
        };
    }

    private void Novo()
    {
        if (!PodeDescartar()) return;
        // Resets connection, metadata, path and grid editor to the defaults the fields start with,
        // then retakes the snapshot so the new connection is clean.
        _ligacao = ArquivoDaAncoragem.Padrao();
        _obra = _cliente = _responsavel = _descricao = "";
        _caminho = null;
        _emGrade = true; _nx = _ny = 2; (_sx, _sy) = (.25, .25);
        _salvo = JsonCompleto();
        Recalcular();
        MontarFormulario();
        AtualizarTitulo();
        StatusText.Text = "Ligação nova.";
    }

    private void Abrir()
    {
        if (!PodeDescartar()) return;
        var d = new OpenFileDialog { Filter = "Cálculo do RaltaVik (*.raltavik)|*.raltavik|Todos os arquivos|*.*", DefaultExt = ".raltavik" };
        if (d.ShowDialog(this) != true) return;
        // The form is refreshed only when a connection file was actually loaded. A file of another
        // kind goes to its own window and leaves this one unchanged.
        if (AbrirArquivo(d.FileName))
        {
            Recalcular();
            MontarFormulario();
            AtualizarTitulo();
        }
    }

    /// <summary>Abre um arquivo; se for do galpão ou da estrutura livre, abre na janela dele.</summary>
    internal bool AbrirArquivo(string caminho)
    {
        try
        {
            string texto = File.ReadAllText(caminho);
            // The file's kind is detected from its text. Anything not "ancoragem" is routed away:
            // "livre" to the free-structure window, anything else to the shed calculation.
            string tipo = NordaVex.Structural.Livre.ArquivoLivre.TipoDoArquivo(texto);
            if (tipo != "ancoragem")
            {
                if (!RodandoEmTeste)
                {
                    if (tipo == "livre") App.AbrirEstruturaLivre(caminho);
                    else App.AbrirCalculoDeGalpao(caminho);
                }
                StatusText.Text = "O arquivo não é de uma ligação: ele foi aberto na janela dele.";
                return false;
            }
            var g = ArquivoDaAncoragem.DeJson(texto);
            // Connection and metadata are replaced, the grid editor is re-derived from the loaded
            // positions, and the snapshot is retaken after both so the opened file starts clean.
            _ligacao = g.Ligacao;
            (_obra, _cliente, _responsavel, _descricao) = (g.Obra, g.Cliente, g.Responsavel, g.Descricao);
            _caminho = caminho;
            DeduzirGrade();
            _salvo = JsonCompleto();
            StatusText.Text = "Aberto: " + caminho;
            return true;
        }
        catch (Exception e)
        {
            // Any read or parse failure leaves the previous connection in place and returns false.
            StatusText.Text = "Não deu para abrir: " + e.Message;
            if (!RodandoEmTeste) Dialogos.Erro(this, StatusText.Text, "RaltaVik");
            return false;
        }
    }

    internal bool Salvar(bool comOutroNome = false, string? caminho = null)
    {
        string? recusa = PortaoDoRaltaVik.Recusa("salvar");
        if (recusa is not null)
        {
            StatusText.Text = recusa;
            return false;
        }
        // An explicit path wins. Otherwise "save as" forces the dialog, and a plain save reuses
        // the current file path, or shows the dialog when there is none yet.
        string? alvo = caminho ?? (comOutroNome ? null : _caminho);
        if (alvo is null)
        {
            var d = new SaveFileDialog { Filter = "Cálculo do RaltaVik (*.raltavik)|*.raltavik", FileName = NomeDaObra() + " - ligação.raltavik", DefaultExt = ".raltavik" };
            if (d.ShowDialog(this) != true) return false;
            alvo = d.FileName;
        }
        try
        {
            // The same string is written and kept as the snapshot, so the title loses its marker
            // right after a successful write.
            string json = JsonCompleto();
            File.WriteAllText(alvo, json);
            _caminho = alvo;
            _salvo = json;
            AtualizarTitulo();
            StatusText.Text = "Gravado em " + alvo;
            return true;
        }
        catch (Exception e)
        {
            // On failure the path and snapshot are unchanged, so the connection stays marked
            // unsaved.
            StatusText.Text = "Não deu para gravar: " + e.Message;
            if (!RodandoEmTeste) Dialogos.Erro(this, StatusText.Text, "RaltaVik");
            return false;
        }
    }

    // ─── Teclado e janela ──────────────────────────────────────────────────────────────────────────────────────

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (RodandoEmTeste) return;
        // Cancelling the close keeps the window open when the user cancels the prompt or the save
        // fails.
        if (!PodeDescartar()) e.Cancel = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+S saves, Ctrl+Shift+S saves under a new name, Ctrl+O opens, Ctrl+N starts a new
        // connection, and F5 sizes. Each shortcut marks the key handled.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (ctrl && e.Key == Key.S) { Salvar(shift); e.Handled = true; }
        else if (ctrl && e.Key == Key.O) { Abrir(); e.Handled = true; }
        else if (ctrl && e.Key == Key.N) { Novo(); e.Handled = true; }
        else if (e.Key == Key.F5) { Dimensionar(); e.Handled = true; }
    }
}
