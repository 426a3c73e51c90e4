using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App;

public partial class MainWindow
{
    // ------------------------------------------------------------------------
    // Polilinha
    // ------------------------------------------------------------------------

    /// <summary>
    /// PONTO: clica, marca, clica de novo (Enter encerra).
    /// </summary>
    private void DesenharPonto() => ExecutarComandoInterativo("PONTO", async ctx =>
    {
        int feitos = 0;
        while (true)
        {
            var pt = await ctx.GetPointAsync(new PointPromptOptions("PONTO: clique onde marcar (Enter encerra)"));
            // Enter or Cancel ends the loop. Null is returned when no point was placed, so an
            // empty run logs nothing.
            if (pt.Status != PromptStatus.OK) return feitos == 0 ? null : $"{feitos} ponto(s) marcado(s).";
            // O ponto nasce na camada ATIVA, como todo elemento do desenho.
            var elemento = new PointEntity
            {
                Layer = _session.ActiveLayer,
                Color = _session.ActiveLayer.Color,
                Position = pt.Point
            };
            // Each point is its own command, so one Undo removes only the last point.
            _session.Run(new AddEntitiesCommand(
                new[] { _session.Estampar(elemento) }, "Ponto", false));
            feitos++;
        }
    });

    /// <summary>
    /// PEDIT: edita a própria geometria da polilinha — sem quebrar o contínuo.
    ///   • Fechar/Abrir — fecha ou abre a polilinha, sem objeto extra;
    ///   • Juntar — junta as peças selecionadas numa polilinha só;
    ///   • Descurvar — cada arco vira a segmentos retos;
    ///   • Inverter — troca o sentido;
    ///   • Inserir — clicando num trecho, entra um vértice onde ele passa;
    ///   • Remover — o vértice mais perto vai embora.
    /// Cada opção aplica na hora; o usuário repete o que quiser até Sair.
    /// </summary>
    private void EditarPolilinha() => ExecutarComandoInterativo("PEDIT", async ctx =>
    {
        var alvo = await ctx.GetSelectionAsync(new SelectionPromptOptions(
                "PEDIT: selecione a polilinha")
        {
            Filtro = e => e is PolylineEntity || e is LineEntity || e is ArcEntity
        });
        if (alvo.Status == PromptStatus.Cancel) return null;
        if (alvo.Status != PromptStatus.OK) return "Nenhum objeto selecionado.";

        // Linha solta + linha solta / arco solto → vira polilinha, no momento.
        var alvos = _session.Selection.OfType<PolylineEntity>().ToList();
        // With only loose lines or arcs selected, PEDIT hands over to JUNTAR. The empty string
        // stops this command from logging a second message.
        if (alvos.Count == 0)
        {
            EncerrarFerramenta();
            JuntarEmPolilinha();
            return "";   // a ferramenta JUNTAR responde pelo registro
        }

        int feitas = 0;
        while (true)
        {
            string quais = alvos.Count == 1
                ? (alvos[0].IsClosed ? "fechada" : "aberta") + $", {alvos[0].Vertices.Count} vértices"
                : $"{alvos.Count} polilinhas";

            var op = await ctx.GetStringAsync(new StringPromptOptions(
                    "PEDIT (" + quais + "): opção")
            {
                Palavras = new KeywordCollection(
                    new Keyword("Fechar", "F"),
                    new Keyword("Abrir", "A"),
                    new Keyword("Juntar", "J"),
                    new Keyword("Descurvar", "D"),
                    new Keyword("Inverter", "I"),
                    new Keyword("Inserir", "IN"),
                    new Keyword("Remover", "R"),
                    new Keyword("Sair", "S")),
                PermiteVazio = true
            });

            // Cancel, empty Enter and Sair all end the command the same way: null when nothing
            // changed, otherwise the change count.
            if (op.Status == PromptStatus.Cancel) return feitas == 0 ? null : $"PEDIT: {feitas} alteração(ões).";
            if (op.Status == PromptStatus.OK && op.Text.Length == 0) return feitas == 0 ? null : $"PEDIT: {feitas} alteração(ões).";
            if (op.Keyword == "Sair") return feitas == 0 ? null : $"PEDIT: {feitas} alteração(ões).";
            // A typed word that matches no keyword keeps the prompt open instead of ending the
            // command.
            if (op.Keyword == null)
            {
                Registrar($"PEDIT: opção desconhecida \"{op.Text}\". Use Fechar, Abrir, Juntar, Descurvar, Inverter, Inserir, Remover ou Sair.");
                continue;
            }

            switch (op.Keyword)
            {
                case "Fechar":
                case "Abrir":
                {
                    bool fechar = op.Keyword == "Fechar";
                    // Only polylines not already in the requested state are touched, so repeating
                    // Fechar adds no empty undo steps.
                    foreach (var p in alvos.Where(p => p.IsClosed != fechar))
                    {
                        _session.Run(new EditPolylineCommand(
                            p, p.Vertices.ToList(), fechar,
                            fechar ? "Fechar polilinha" : "Abrir polilinha"));
                        feitas++;
                    }
                    break;
                }
                case "Descurvar":
                    // Polylines with no bulge are skipped; there is nothing to straighten.
                    foreach (var p in alvos.Where(p => p.Vertices.Any(v => v.Bulge != 0)))
                    {
                        _session.Run(new EditPolylineCommand(
                            p, PolylineVertexEditor.Descurvar(p.Vertices), p.IsClosed,
                            "Descurvar polilinha"));
                        feitas++;
                    }
                    break;
                case "Inverter":
                {
                    var comando = new ReverseEntitiesCommand(alvos);
                    _session.Run(comando);
                    // This counts the entities actually reversed, not the number of commands run.
                    feitas += comando.Quantas;
                    break;
                }
                case "Juntar":
                {
                    // Olha a *seleção atual* — alvos só vê as polilinhas, e o ponto onde
                    // o contínuo quebra pode ser uma linha no meio.
                    var pecas = _session.Selection.ToList();
                    // The tolerance is floored at 1e-6 so a zero click tolerance still lets
                    // endpoints that touch connect.
                    var polilinha = PolylineEditor.Juntar(pecas, Math.Max(_session.ToleranciaDeClique, 1e-6), _session.ActiveLayer);
                    // A single piece is rejected even when Juntar returns a polyline, because
                    // joining needs at least two.
                    if (polilinha == null || pecas.Count < 2)
                    {
                        Registrar("PEDIT: as peças escolhidas não formam um caminho contínuo — junte antes pela seleção (JUNTAR).");
                        break;
                    }
                    // A polilinha é NOVA: recebe a cor da camada ativa.
                    polilinha.Color = _session.ActiveLayer.Color;
                    // The selection is cleared before the replace so it never holds pieces that
                    // have been removed.
                    _session.Selection.Clear();
                    _session.Run(new ReplaceEntitiesCommand(pecas, new[] { polilinha }, "Juntar em polilinha"));
                    _session.Selection.Add(polilinha);
                    // Later options act on the new polyline, since the old targets no longer exist
                    // in the document.
                    alvos = new List<PolylineEntity> { polilinha };
                    feitas++;
                    break;
                }
                case "Inserir":
                case "Remover":
                {
                    bool inserir = op.Keyword == "Inserir";
                    var pt = await ctx.GetPointAsync(new PointPromptOptions(inserir
                        ? "PEDIT: clique no trecho onde entra o vértice"
                        : "PEDIT: clique perto do vértice a tirar"));
                    // A cancelled click just returns to the option prompt and does not end PEDIT.
                    if (pt.Status != PromptStatus.OK) break;

                    // With several targets, the closest polyline to the click is the one edited.
                    var p = alvos.OrderBy(x => x.DistanceTo(pt.Point)).First();
                    var novos = inserir
                        ? PolylineVertexEditor.Inserir(p.Vertices, p.IsClosed, pt.Point)
                        : PolylineVertexEditor.Remover(p.Vertices, p.IsClosed, pt.Point);
                    // Null is how the editor refuses: a curved segment blocks an insert, and too
                    // few vertices blocks a removal.
                    if (novos == null)
                        Registrar(inserir
                            ? "PEDIT: esse trecho é curvo — use Descurvar antes de inserir um vértice."
                            : "PEDIT: não dá para tirar — a polilinha ficaria com vértices de menos.");
                    else
                    {
                        _session.Run(new EditPolylineCommand(p, novos, p.IsClosed,
                            inserir ? "Inserir vértice" : "Remover vértice"));
                        feitas++;
                    }
                    break;
                }
            }
            AtualizarTitulo();
        }
    });

    /// <summary>VISTAS: as vistas com nome.</summary>
    private void VistasComNome() => ExecutarComandoInterativo("VISTAS", VistasComNomeAsync);

    /// <summary>ESCALATRACEJADO: o fator do tracejado. Alto = traço mais longo.</summary>
    private void FatorDoTracejado() => ExecutarComandoInterativo("ESCALATRACEJADO", async ctx =>
    {
        double atual = _session.Document.LineTypeScale;
        double? v = await PerguntarMedida(ctx, "ESCALATRACEJADO: fator (1 = ajuste automático; maior = traços mais longos)", atual, true);
        // A cancelled or empty answer leaves the factor unchanged.
        if (v is not { } fator) return null;
        _session.Document.LineTypeScale = fator;
        // The document is notified before the rebuild is scheduled so the scene picks up the new
        // scale.
        _session.NotifySceneChanged();
        AgendarReconstrucao();
        return "Fator do tracejado " + fator.ToString("0.####", Pt) + ". Não é gravado no DWG.";
    });

    /// <summary>
    /// COTABASE: a próxima cota parte da mesma base da última cota feita
    /// (<c>_ultimaAlturaCota</c>), sem pedir clique para a base.
    /// </summary>
    private void CotarAPartirDaBase()
    {
        if (_session == null) return;

        // Null means no earlier dimension provides a base.
        var ferramenta = ContinuousDimensionTool.CriarDaMesmaBase(_session, _ultimaAlturaCota);
        if (ferramenta == null)
        {
            InfoText.Text = "Cota a partir da base: faça a primeira cota (COTA) e depois empilhe as outras com COTABASE.";
            Registrar(InfoText.Text);
            return;
        }
        IniciarFerramenta(ferramenta);
    }

    // ------------------------------------------------------------------------
    // Disciplinas da abertura
    // ------------------------------------------------------------------------

    /// <summary>As disciplinas que têm aba própria na faixa.</summary>
    internal static IReadOnlyList<Disciplina> DisciplinasComAba { get; } =
        new Disciplina[] { Disciplina.Arquitetura, Disciplina.Estrutura,
                           Disciplina.Eletrica, Disciplina.Hidrossanitario, Disciplina.Climatizacao };

    /// <summary>O nome do programa desta janela: do projeto ou do desenho.</summary>
    internal string NomeDoPrograma => EhProjeto ? "NordaVex Projeto" : "NordaVex Desenho";
}
