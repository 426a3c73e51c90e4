/*
 * Handles a group of main-window actions: the layered Escape cancel, reporting and marking the
 * clashes found by the compatibility check, tracing closed boundaries, listing objects, reading
 * point coordinates, quick selection, and the AI copilot panel. Most actions work on the shared
 * session (document, selection, spatial index) and finish by refreshing the properties palette and
 * invalidating the canvas. Interactive commands run as async lambdas inside
 * ExecutarComandoInterativo and loop on point prompts until a non-OK status, then return a summary
 * message or null. The copilot is built lazily: MontarCopiloto creates the client and copilot only
 * when a key can be read, ConfigurarIa throws both away so the next question rebuilds them, and
 * PerguntarAoCopiloto uses _iaPensando to refuse overlapping questions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ai = NordaVex.Ai;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Compat;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace NordaVex.App;

/// <summary>
///     Janela principal. Vive de eventos: mouse, teclado, redimensionamento.
///     Durante um comando, um método assíncrono fica esperando respostas
///     (pontos, números) a partir da barra de comandos.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    ///     ESC, na ordem: a janela de seleção, o arraste, a alça arrastada, o comando,
    ///     a medição e a seleção caem um de cada vez.
    ///     Nunca abre o seletor de arquivos.
    /// </summary>
    private void CancelarTudo()
    {
        // ESC também esconde o início do projeto.
        EsconderInicioDoProjeto();

        // These two steps run before any branch, so every Escape stops a running script and
        // discards typed command text, even when nothing else is pending.
        _scriptCancelado = true;
        CommandBox.Clear();

        // Janela de seleção, espera do segundo clique.
        if (_janelaEsperandoSegundoClique)
        {
            // This branch does not return, so the same Escape falls through and can also cancel a
            // command, a measurement or the selection below.
            _janelaEsperandoSegundoClique = false;
            _arrastandoSelecao = false;
            CanvasView.ReleaseMouseCapture();
            CanvasView.InvalidateVisual();
            Registrar("Janela de seleção cancelada.");
        }

        // From here each drag or handle branch returns, so a single Escape undoes only the first
        // active layer and the next press reaches the following one.
        if (_arrasteDaSelecao is not null)
        {
            _arrasteDaSelecao = null;
            _ancoraDoArraste = null;
            // The accumulated offset goes back to the origin so a later drag starts counting from
            // zero.
            _arrasteAcumulado = Point2.Origin;
            _arrastePassouDoLimiar = false;
            CanvasView.ReleaseMouseCapture();
            CanvasView.InvalidateVisual();
            Registrar("Arraste cancelado.");
            return;
        }

        // The four handle kinds are checked in this fixed order, each delegating to its own cancel
        // routine.
        if (_alcaDoModelo is not null)
        {
            CancelarAlcaDoModelo();
            return;
        }

        if (_alcaDeElemento is not null)
        {
            CancelarAlcaDeElemento();
            return;
        }

        if (_alca3D is not null)
        {
            CancelarAlcaDeParede3D();
            return;
        }

        if (_alcaDeElemento3D is not null)
        {
            CancelarAlcaDeElemento3D();
            return;
        }

        // Like the selection window, a dragged handle does not return after being dropped, so the
        // cascade continues.
        if (_alcaArrastada is not null)
        {
            _alcaArrastada = null;
            _ancoraDoArraste = null;
            _arrastePassouDoLimiar = false;
            CanvasView.ReleaseMouseCapture();
            CanvasView.InvalidateVisual();
            Registrar("Arraste da alça cancelado.");
        }

        if (_comandoRodando)
        {
            // While the command waits on a prompt, Escape is handed to the context to answer that
            // prompt; otherwise the command is abandoned, the command counter advances and the
            // tool is closed.
            if (_contexto.Aguardando)
            {
                _contexto.OnEscape();
            }
            else
            {
                _contexto.Abandonar();
                _comandoAtual++;
                EncerrarFerramenta();
                Registrar("Comando cancelado.");
            }
        }
        else if (_medicaoInicio is not null)
        {
            // A measurement with a start point is cancelled first; only when no start point exists
            // does Escape leave measuring mode.
            CancelarMedicao();
        }
        else if (_ui.Medindo)
        {
            // No primeiro ponto do MEDIR, Esc sai do modo.
            DefinirMedicao(emEdicao: false, emSnap: true);
        }
        else if (_session?.Selection.Count > 0)
        {
            // Reached only when no command or measurement applies; the null-conditional comparison
            // is false when there is no session, so a null session never gets here.
            _session.Selection.Clear();
            AtualizarPaletaDePropriedades();
            CanvasView.InvalidateVisual();
            InfoText.Text = "Seleção limpa.";
        }
    }

    private void Compatibilizar()
    {
        ExecutarComandoInterativo("COMPATIBILIZAR", Compatibilizar);
    }

    /// <summary>
    /// Parses a conflict reference typed by the user; e.g. " ac3 " becomes "AC3", then "A3", giving
    /// action 'A' and number 3, true when total is at least 3. Without an A or R prefix the action
    /// stays 'V'.
    /// </summary>
    internal static bool LerComandoDeConflito(string texto, int total, out char acao, out int numero)
    {
        acao = 'V';
        numero = 0;
        // Every C is removed, not only a leading one, so "C12" and "1C2" both read as 12; text
        // that was only C's ends up empty and returns false.
        string t = texto.Trim().ToUpperInvariant().Replace("C", "");
        if (t.Length == 0)
        {
            return false;
        }

        // After the prefix is taken the rest may be empty, e.g. "A", and then the parse below
        // fails.
        if (t[0]  is 'A' or 'R')
        {
            acao = t[0];
            t = t[1..].Trim();
        }

        // Valid numbers run from 1 to total, so total 0 always fails; on an out-of-range value the
        // method returns false while numero still holds the parsed number.
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out numero)
               && numero >= 1 && numero <= total;
    }

    /// <summary>
    ///     A lista de conflitos do COMPATIBILIZAR, em texto: até 40 linhas,
    ///     o resto aparece como contagem.
    /// </summary>
    private void ListarConflitos(List<Conflito> lista)
    {
        // An empty list logs nothing, not even the header line.
        if (lista.Count == 0)
        {
            return;
        }

        int abertos = lista.Count(c => c.Estado == EstadoDoConflito.Aberto);
        // The grave count includes only conflicts that are still open.
        Registrar($"Compatibilização: {lista.Count} conflito(s), {abertos} aberto(s) — {lista.Count(c => c.Grave && c.Estado == EstadoDoConflito.Aberto)} grave(s).");

        // Numbering is the list position plus one, the same number the drawing marks use and
        // LerComandoDeConflito accepts; e.g. 55 conflicts log C1 to C40, then "… e mais 15.".
        for (int i = 0; i < lista.Count && i < 40; i++)
        {
            Conflito c = lista[i];
            // Only the Aceito state prints "aceito"; any other state is shown as "aberto".
            Registrar(
                $"C{i + 1} · {(c.Grave ? "GRAVE" : "conferir")} · {(c.Estado == EstadoDoConflito.Aceito ? "aceito" : "aberto")} · {c.Disciplinas(Modelo)}: {c.Descricao}");
        }

        if (lista.Count > 40)
        {
            Registrar($"… e mais {lista.Count - 40}.");
        }
    }

    /// <summary>
    ///     Pinta no desenho onde cada conflito está.
    ///     Um círculo no ponto, e o número C1, C2… ao lado — o mesmo que
    ///     a janela de linhas mostra na frase e que o COMPATIBILIZAR aceita no argumento.
    ///     Aceito fica só com o número, sem o círculo.
    /// </summary>
    private void MarcarConflitosNoDesenho(List<Conflito> lista)
    {
        // Marca velha sai antes, para o número da marca corresponder ao da lista.
        List<Entity> velhas = _session.Document.ModelEntities.Where(e => e.Layer.Name == CamadaDasMarcas).ToList();

        // The old marks were gathered by layer name before this, so every entity on that layer,
        // whatever drew it, is replaced.
        Layer camada = LayerStandard.GarantirCamadaPorNome(_session.Document, CamadaDasMarcas);
        // The annotation height sets the mark size; e.g. height 0.25 gives a circle of radius 0.3
        // and a label offset by 0.35 in X and 0.1 in Y from the conflict point.
        double altura = AlturaDeAnotacao();
        var novas = new List<Entity>();

        for (int i = 0; i < lista.Count; i++)
        {
            Conflito c = lista[i];
            // Only open conflicts get a circle, while every conflict gets a label, so an accepted
            // one shows its number with " (aceito)".
            if (c.Estado == EstadoDoConflito.Aberto)
            {
                novas.Add(_session.Estampar(new CircleEntity
                {
                    Layer = camada, Color = camada.Color, Center = c.Onde, Radius = altura * 1.2,
                }));
            }

            novas.Add(_session.Estampar(new TextEntity
            {
                Layer = camada, Color = camada.Color,
                Value = $"C{i + 1}" + (c.Estado == EstadoDoConflito.Aceito ? " (aceito)" : ""),
                Position = new Point2(c.Onde.X + altura * 1.4, c.Onde.Y + altura * 0.4),
                Height = altura,
            }));
        }

        // Removal and insertion go through one replace command, which is skipped when there is
        // nothing to remove and nothing to add.
        if (velhas.Count > 0 || novas.Count > 0)
        {
            _session.Run(new ReplaceEntitiesCommand(velhas, novas, "Marcas da compatibilização"));
        }
    }

    /// <summary>Centraliza e enquadra a janela em cima do conflito.</summary>
    private void IrAteOConflito(Conflito c)
    {
        // The 3-metre radius is converted to drawing units; e.g. at 0.001 metres per unit the
        // radius is 3000 and the framed box is 6000 by 6000.
        double raio = 3 / MetrosPorUnidadeDoDesenho;  // 3 metros em torno do ponto
        var caixa = BoundingBox.Vazia;
        caixa.Incluir(new Point2(c.Onde.X - raio, c.Onde.Y - raio));
        caixa.Incluir(new Point2(c.Onde.X + raio, c.Onde.Y + raio));
        GuardarVista(false);
        // ActualWidth and ActualHeight are in device-independent units, so they are multiplied by
        // _pixelsPorDip to give the viewport pixel sizes.
        _viewport.ZoomExtents(caixa, CanvasView.ActualWidth * _pixelsPorDip, CanvasView.ActualHeight * _pixelsPorDip);
        RegravarSeOZoomMudouMuito();

        // As duas peças envolvidas ficam selecionadas.
        _session.Selection.Clear();
        // The previous selection is replaced by every model entity owned by either element of the
        // conflict.
        _session.Selection.AddRange(_session.Document.ModelEntities.Where(e =>
            e.OwnerElement == c.A || e.OwnerElement == c.B));
        AtualizarPaletaDePropriedades();
        CanvasView.InvalidateVisual();
    }

    private void Contorno()
    {
        ExecutarComandoInterativo("CONTORNO", async ctx =>
        {
            // Counts boundaries drawn in this run, so leaving with Enter returns a summary only if
            // at least one was made, and null otherwise.
            int feitos = 0;
            while (true)
            {
                PromptPointResult ponto = await ctx.GetPointAsync(new PointPromptOptions(
                    "CONTORNO: clique dentro da área fechada (Enter encerra)"));
                if (ponto.Status != PromptStatus.OK)
                {
                    return feitos > 0 ? $"{feitos} contorno(s) desenhado(s)." : null;
                }

                // The click tolerance, scaled by AlturaMaximaDoHistorico, defines a square around
                // the click; e.g. tol 0.5 at (10, 10) queries the box from (9.5, 9.5) to (10.5,
                // 10.5).
                double tol = _session.ToleranciaDeClique * AlturaMaximaDoHistorico;
                var caixa = BoundingBox.Vazia;
                caixa.Incluir(new Point2(ponto.Point.X - tol, ponto.Point.Y - tol));
                caixa.Incluir(new Point2(ponto.Point.X + tol, ponto.Point.Y + tol));

                // Only entities on visible layers inside that box are handed to the tracer.
                var candidatos = _session.Index.Query(caixa).Where(e => e.Layer.IsVisible).ToList();
                List<Point2>? contorno = BoundaryTracer.Trace(ponto.Point, candidatos, tol);
                // A failed trace logs a notice and keeps prompting instead of ending the command.
                if (contorno is null)
                {
                    Registrar("CONTORNO: não achei uma área fechada em volta desse ponto.");
                    continue;
                }

                // The boundary becomes a closed polyline on the active layer, taking that layer's
                // colour.
                var poli = new PolylineEntity { Layer = _session.ActiveLayer, Color = _session.ActiveLayer.Color, IsClosed = true };
                foreach (Point2 p in contorno)
                {
                    poli.Vertices.Add(new PolylineVertex(p));
                }

                // Each boundary is added through its own command as soon as it is traced.
                _session.Run(new AddEntitiesCommand([_session.Estampar(poli)], "Contorno", false));
                feitos++;
                // Area and perimeter are computed from the traced points, formatted with two
                // decimals.
                Registrar(
                    $"Contorno com {contorno.Count} vértices: área {AreaTool.AreaDoPoligono(contorno).ToString("N2", Pt)} un², " +
                    $"perímetro {AreaTool.PerimetroDoPoligono(contorno).ToString("N2", Pt)} un.");
            }
        });
    }

    private void Listar()
    {
        PedirSelecaoEntao("LISTAR", () =>
        {
            // Até 200 objetos — um relatório maior vira uma lista que ninguém lê,
            // então o resto aparece como contagem.
            var txt = new System.Text.StringBuilder();
            // Takes the first 200 selected objects in selection order, each followed by a blank
            // line; e.g. 250 selected gives 200 descriptions and "… e mais 50 objeto(s).".
            foreach (Entity e in _session.Selection.Take(200))
            {
                txt.AppendLine(DescreverEntidade(e)).AppendLine();
            }

            if (_session.Selection.Count > 200)
            {
                txt.AppendLine($"… e mais {_session.Selection.Count - 200} objeto(s).");
            }

            // TrimEnd removes the blank line left after the last description.
            var texto = txt.ToString().TrimEnd();
            // When running from command lines the report goes to the log with line breaks replaced
            // by " · "; otherwise it opens in a report dialog.
            if (RodandoLinhas)
            {
                Registrar(texto.Replace(Environment.NewLine, " · "));
                return;
            }

            Dialogos.Relatorio(this, $"Listar — {_session.Selection.Count} objeto(s)",
                texto, TomDoAviso.Informacao);
        });
    }

    internal static string DescreverEntidade(Entity e)
    {
        // Numbers are shown with up to four decimals in the Pt culture.
        string N(double v)
        {
            return v.ToString("0.####", Pt);
        }

        string P(Point2 p)
        {
            return N(p.X) + "; " + N(p.Y);
        }

        // A hex colour appears only when the entity overrides its colour; otherwise it reports
        // that the colour follows the layer.
        string cor = e.OverrideColor is not null ? $"#{e.Color.R:X2}{e.Color.G:X2}{e.Color.B:X2}" : "segue a camada";
        string cabecalho = $"{NomeDoTipo(e)} — camada {e.Layer.Name}, cor {cor}" +
                           (e.OwnerElement is not null ? " (geometria do modelo)" : "");
        string detalhe = e switch
        {
            LineEntity l => $"de {P(l.Start)} a {P(l.End)}; comprimento {N(l.Start.DistanceTo(l.End))}; " +
                            $"ângulo {N(Math.Atan2(l.End.Y - l.Start.Y, l.End.X - l.Start.X) * 180 / Math.PI)}°",
            CircleEntity c =>
                $"centro {P(c.Center)}; raio {N(c.Radius)}; perímetro {N(2 * Math.PI * c.Radius)}; área {N(Math.PI * c.Radius * c.Radius)}",
            ArcEntity a => "centro " + P(a.Center) + "; raio " + N(a.Radius),
            PolylineEntity p => $"{p.Vertices.Count} vértices, {(p.IsClosed ? "fechada" : "aberta")}" +
                                (p.IsClosed && p.Vertices.All(v => Math.Abs(v.Bulge) < 1e-12)
                                    ? "; área " + N(AreaTool.AreaDoPoligono([.. p.Vertices.Select(v => v.Point)]))
                                    : ""),
            TextEntity t => $"\"{t.Value}\" em {P(t.Position)}; altura {N(t.Height)}",
            InsertEntity i => $"bloco {i.Block.Name} em {P(i.Position)}",
            _ => ""
        };

        return detalhe.Length > 0 ? cabecalho + Environment.NewLine + "  " + detalhe : cabecalho;
    }

    private static string NomeDoTipo(Entity e)
    {
        // Unknown types fall back to the class name with "Entity" removed, so a class named
        // SplineEntity would show as "Spline".
        return e is LineEntity ? "Linha"
            : e is CircleEntity ? "Círculo"
            : e is ArcEntity ? "Arco"
            : e is PolylineEntity ? "Polilinha"
            : e is TextEntity ? "Texto"
            : e is InsertEntity ? "Bloco"
            : e is HatchEntity ? "Hachura"
            : e is DimensionEntity ? "Cota"
            : e.GetType().Name.Replace("Entity", "");
    }

    private void IdDoPonto()
    {
        ExecutarComandoInterativo("ID", async ctx =>
        {
            // Loops until Enter, logging each point with up to four decimals; it always returns
            // null, so no closing summary appears.
            while (true)
            {
                PromptPointResult p = await ctx.GetPointAsync(new PointPromptOptions("ID: clique no ponto (Enter encerra)"));
                if (p.Status != PromptStatus.OK)
                {
                    return null;
                }

                Registrar("X = " + p.Point.X.ToString("0.####", Pt) + "   Y = " + p.Point.Y.ToString("0.####", Pt));
            }
        });
    }

    private void SelecaoRapida()
    {
        if (_session is null)
        {
            return;
        }

        // Candidates come from the document's entities on layers that are both visible and
        // unlocked.
        var alvo = _session.Document.Entities
            .Where(e => e.Layer.IsVisible && !e.Layer.IsLocked).ToList();
        if (alvo.Count == 0)
        {
            Registrar("SELECAORAPIDA: não há objetos selecionáveis neste espaço.");
            return;
        }

        string[] tipos = ["(todos)", .. alvo.Select(NomeDoTipo).Distinct().OrderBy(x => x)];
        string? tipo = PromptDialog.PerguntarEscolha(this, "Seleção rápida", "Tipo de objeto:", tipos, "(todos)");
        // A null answer means the dialog was closed, and the selection is left unchanged.
        if (tipo is null)
        {
            return;
        }

        // The layer list is limited to the chosen type, so any type and layer pair offered matches
        // at least one object.
        string[] camadas = ["(todos)", .. alvo.Where(e => tipo == "(todos)" || NomeDoTipo(e) == tipo)
            .Select(e => e.Layer.Name).Distinct().OrderBy(x => x)];
        string? cam = PromptDialog.PerguntarEscolha(this, "Seleção rápida", "Camada:", camadas, "(todos)");
        if (cam is null)
        {
            return;
        }

        List<Entity> escolhido = alvo.Where(e => (tipo == "(todos)" || NomeDoTipo(e) == tipo)
                                                 && (cam == "(todos)" || e.Layer.Name == cam))
            .ToList();
        // The result replaces the selection rather than adding to it.
        _session.Selection.Clear();
        _session.Selection.AddRange(escolhido);
        AtualizarPaletaDePropriedades();
        CanvasView.InvalidateVisual();
        Registrar($"SELECAORAPIDA: {escolhido.Count} objeto(s) selecionado(s).");
    }

    // ---------------------------------------------------------------------------
    // O copiloto — a janela que pergunta e a que responde
    // ---------------------------------------------------------------------------

    /// <summary>
    ///     Traz o copiloto para a frente: mostra o painel na doca e, havendo chave,
    ///     põe o foco na pergunta.
    /// </summary>
    private void AbrirCopiloto()
    {
        // The conversation list is bound only the first time the panel opens.
        if (IaConversa.ItemsSource is null)
        {
            IaConversa.ItemsSource = _falasDaIa;
        }

        _doca?.Mostrar("copiloto");
        SincronizarCopiloto();

        // Focus goes to the question box only when a key is configured, because otherwise that box
        // is hidden.
        if (Ai.ChaveDaIa.Configurada)
        {
            IaPergunta.Focus();
        }
    }

    private void ConfigurarIaClick(object sender, RoutedEventArgs e)
    {
        ConfigurarIa();
    }

    private void ConfigurarIa()
    {
        string? modelo = _config.ModeloDaIa;
        // The model is passed by reference; a false result leaves the config, client and copilot
        // untouched.
        if (!ConfiguracaoDaIa.Abrir(this, ref modelo))
        {
            return;
        }

        _config.ModeloDaIa = modelo;
        // Client and copilot are discarded so the next question makes MontarCopiloto rebuild them
        // with the current key and model.
        _clienteIa?.Dispose();
        _clienteIa = null;
        _copiloto = null;
        SincronizarCopiloto();

        Registrar(Ai.ChaveDaIa.Configurada
            ? "Copiloto pronto com o " + Ai.ModelosDaIa.NomeDe(modelo) + "."
            : "Chave do copiloto apagada.");
    }

    /// <summary>
    ///     Sem chave, a conversa não aparece e, no lugar dela, fica o chamado
    ///     para configurar a chave.
    /// </summary>
    private void SincronizarCopiloto()
    {
        bool ligado = Ai.ChaveDaIa.Configurada;
        // The no-key notice and the three conversation parts are always shown opposite to each
        // other.
        IaSemChave.Visibility = ligado ? Visibility.Collapsed : Visibility.Visible;
        IaEntrada.Visibility = ligado ? Visibility.Visible : Visibility.Collapsed;
        IaRolagem.Visibility = ligado ? Visibility.Visible : Visibility.Collapsed;
        IaRodape.Text = ligado
            ? Ai.ModelosDaIa.NomeDe(_config.ModeloDaIa)
              + " · só o resumo do desenho sai daqui, nunca o arquivo · Ctrl+Enter envia"
            : "";
    }

    private void IaPerguntaKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter envia — o Enter solto é quebra de linha, já que a pergunta pode ser longa.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            e.Handled = true;
            // The task is discarded, but PerguntarAoCopiloto catches its own exceptions.
            _ = PerguntarAoCopiloto();
        }
    }

    private void IaEnviarClick(object sender, RoutedEventArgs e)
    {
        _ = PerguntarAoCopiloto();
    }

    private async Task PerguntarAoCopiloto()
    {
        string pergunta = IaPergunta.Text.Trim();
        // Empty text or a question already in flight is ignored, so repeated Ctrl+Enter sends only
        // once.
        if (pergunta.Length == 0 || _iaPensando)
        {
            return;
        }

        // Without a key this stops before the box is cleared, so the typed question is kept.
        if (!MontarCopiloto())
        {
            return;
        }

        IaPergunta.Clear();
        Falar("Você", pergunta, true);

        _iaPensando = true;
        IaEnviarBotao.IsEnabled = false;
        IaRodape.Text = "Pensando…";
        _cancelarIa?.Dispose();
        // Each question gets a fresh cancellation source, and the previous one is disposed first.
        _cancelarIa = new CancellationTokenSource();

        // O estado do desenho vai colado na pergunta — é ele que ancora a resposta e
        // impede a IA de inventar um desenho na conversa em vez de consultar um.
        string mensagem = "[Resumo atual do desenho]\n" + ResumoParaIa() + "\n\n[Pedido]\n" + pergunta;

        try
        {
            // The null-forgiving operator relies on MontarCopiloto having just returned true.
            string resposta = await _copiloto!.PerguntarAsync(mensagem, _cancelarIa.Token);
            Falar("Copiloto", resposta, false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is shown as a short copilot reply instead of an error.
            Falar("Copiloto", "Interrompido.", false);
        }
        catch (Exception ex)
        {
            // Any other failure shows its message as the copilot's reply, so the conversation
            // never stays without an answer.
            Falar("Copiloto", ex.Message, false);
        }
        finally
        {
            _iaPensando = false;
            IaEnviarBotao.IsEnabled = true;
            // Resyncing rewrites the footer, replacing "Pensando…" with the model line before
            // usage is appended.
            SincronizarCopiloto();
            if (_clienteIa is not null)
            {
                (int entrada, int saida) = _clienteIa.UltimoConsumo;
                // Token usage is appended only when the last call reported some, e.g. " · última
                // chamada: 1200 + 350 tokens".
                if (entrada + saida > 0)
                {
                    IaRodape.Text += $" · última chamada: {entrada} + {saida} tokens";
                }
            }
        }
    }

    /// <summary>
    ///     O copiloto só nasce com chave na mão — conversar com ele não gera HTTP
    ///     à toa, e a mensagem de quem não tem chave aparece à hora de perguntar.
    /// </summary>
    private bool MontarCopiloto()
    {
        // Once built, the copilot is reused until ConfigurarIa discards it.
        if (_copiloto is not null)
        {
            return true;
        }

        string? chave = Ai.ChaveDaIa.Ler();
        if (chave is null)
        {
            // With no key, the panel is resynced to show the setup notice before the warning
            // dialog opens.
            SincronizarCopiloto();
            Dialogos.Avisar(this,
                "O copiloto precisa de uma chave da API da Anthropic.\n\nTodo o resto do NordaVex funciona sem ela.",
                "Copiloto");
            return false;
        }

        _clienteIa = new Ai.ClienteClaude(chave, _config.ModeloDaIa);
        // The copilot gets every tool and routes their execution through ExecutarFerramentaDaIa;
        // its instruction embeds the drawing summary as it stood when it was built, while each
        // question still carries a fresh summary.
        _copiloto = new Ai.Copiloto(_clienteIa, Ai.FerramentasDoCopiloto.Todas, ExecutarFerramentaDaIa)
        {
            // Cada chamada de ferramenta vira uma linha discreta na conversa — o aluno
            // vê o que a IA fez, mas a resposta em texto continua como a voz dela.
            AoChamarFerramenta = c => Falar("Ferramenta", DescreverChamada(c), false, true),
            Instrucao = Ai.FerramentasDoCopiloto.Instrucao(ListaDeComandosParaIa(), ResumoParaIa())
        };
        return true;
    }
}
