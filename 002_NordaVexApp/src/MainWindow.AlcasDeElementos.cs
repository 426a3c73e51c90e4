/*
 * Manages the sheet (layout) tabs and the drag handles of model elements (walls, columns, beams
 * and area outlines). The tab code builds the tab context menu, cycles the active space and
 * reorders or duplicates sheets. After each reorder or duplication it renumbers TabOrder, marks
 * the session dirty and rebuilds the tabs. The handle code collects (handle, world point) pairs
 * per element type and finds the one under a click within a pixel tolerance converted to world
 * units. It applies a drag through AlterarModelo and draws handle markers and a drag preview on
 * the SkiaSharp canvas. Small internal members give tests access to tabs, palettes and the right
 * panel, and ComandoParaAjuda picks the command to show help for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Palettes;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using WpfPath = System.Windows.Shapes.Path;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A null sheet gets only the sheet-independent entries: new sheet, plot and publish.
    /// </summary>
    private ContextMenu MenuDaAbaDeEspaco(Layout prancha)
    {
        var menu = new ContextMenu();

        // Disabled entries are still added, so the menu keeps the same shape and only greys out
        // moves that cannot happen.
        void Item(string texto, Action acao, bool habilitado)
        {
            var item = new MenuItem { Header = texto, IsEnabled = habilitado };
            item.Click += (_, _) => acao();
            menu.Items.Add(item);
        }

        Item("Nova prancha…", () => NovaPrancha(), true);
        if (prancha is not null)
        {
            Item("Renomear…", () => RenomearLayout(prancha), true);
            Item("Duplicar", () => DuplicarLayout(prancha), true);
            Item("Apagar esta prancha", () => ApagarLayout(prancha), true);
            menu.Items.Add(new Separator());
            // Without a session the empty list gives index -1, which disables both move entries.
            var pranchas = _session?.Document.Layouts ?? new List<Layout>();
            int indice = pranchas.IndexOf(prancha);
            Item("Mover para a esquerda", () => MoverLayout(prancha, -1), indice > 0);
            // Left needs a predecessor; right needs the sheet to be found and not last, e.g. with
            // 3 sheets index 2 enables left only.
            Item("Mover para a direita", () => MoverLayout(prancha, 1), indice >= 0 && indice < pranchas.Count - 1);
        }
        menu.Items.Add(new Separator());
        Item("Plotar…", () => Plotar(), true);
        Item("Publicar várias pranchas…", () => PublicarPranchas(), true);
        return menu;
    }

    private void AbrirNavegadorSeHouverPrancha()
    {
        if (_aba is null || _doca is null || !(_session?.Document.Layouts.Count > 0)) return;
        _doca.Mostrar("navegador");
        // HashSet.Add returns false for a tab already recorded, so the right panel is adjusted
        // only the first time each tab shows the navigator.
        if (_abasQueJaMostraramONavegador.Add(_aba))
            AjustarPainelDireito(true);
    }

    private void AlternarEspaco(int passo)
    {
        var documento = _session?.Document;
        if (documento is null || documento.Layouts.Count == 0) return;
        // Position 0 stands for model space (null layout) and positions 1..N for the sheets,
        // giving N+1 slots.
        int atual = documento.ActiveLayout is null ? 0 : documento.Layouts.IndexOf(documento.ActiveLayout) + 1;
        int total = documento.Layouts.Count + 1;
        // Adding total keeps the sum non-negative for a negative step. With 2 sheets and the
        // second active, step +1 gives (2+1+3)%3 = 0, back to model space. From model space, step
        // -1 gives (0-1+3)%3 = 2, the second sheet.
        int proximo = (atual + passo + total) % total;
        AtivarEspaco(proximo == 0 ? null : documento.Layouts[proximo - 1]);
    }

    private void MoverLayout(Layout prancha, int passo)
    {
        if (_session is null) return;
        var pranchas = _session.Document.Layouts;
        int indice = pranchas.IndexOf(prancha);
        int novo = indice + passo;
        // Rejects a sheet not in the list and any move past either end.
        if (indice < 0 || novo < 0 || novo >= pranchas.Count) return;
        (pranchas[indice], pranchas[novo]) = (pranchas[novo], pranchas[indice]);
        // TabOrder is rewritten from 1 in list order so the stored order always matches the list
        // after the swap.
        for (int i = 0; i < pranchas.Count; i++)
            pranchas[i].TabOrder = i + 1;
        _session.Undo.MarcarSujo();
        AtualizarAbasDeLayout();
    }

    private void DuplicarLayout(Layout prancha)
    {
        if (_session is null) return;
        var documento = _session.Document;
        // Tries "(2)" first, then "(3)", "(4)" and so on, compared case-insensitively. For
        // example, if "A" and "A (2)" exist, the copy becomes "A (3)".
        string nome = prancha.Name + " (2)";
        int sufixo = 3;
        while (documento.Layouts.Any(l => string.Equals(l.Name, nome, StringComparison.OrdinalIgnoreCase)))
        {
            nome = $"{prancha.Name} ({sufixo})";
            sufixo++;
        }
        var copia = new Layout
        {
            Name = nome,
            PaperWidth = prancha.PaperWidth,
            PaperHeight = prancha.PaperHeight,
            MilimetrosPorUnidade = prancha.MilimetrosPorUnidade,
            OrigemDoPapel = prancha.OrigemDoPapel,
            MarginLeft = prancha.MarginLeft,
            MarginBottom = prancha.MarginBottom,
            MarginRight = prancha.MarginRight,
            MarginTop = prancha.MarginTop,
            Plotagem = prancha.Plotagem,
        };
        // Each entity goes through CloneEntity instead of being added as the same object to both
        // sheets.
        foreach (var entidade in prancha.Entities)
            copia.Entities.Add(entidade.CloneEntity());
        int indice = documento.Layouts.IndexOf(prancha);
        // The copy goes directly after its source; all tab orders are then renumbered and the tabs
        // rebuilt before the copy is activated.
        documento.Layouts.Insert(indice + 1, copia);
        for (int i = 0; i < documento.Layouts.Count; i++)
            documento.Layouts[i].TabOrder = i + 1;
        _session.Undo.MarcarSujo();
        AtualizarAbasDeLayout();
        AtivarEspaco(copia);
        Registrar($"Prancha {prancha.Name} duplicada como {nome}.");
    }

    internal IReadOnlyList<string> AbasDeEspacoDeTeste() =>
        AbasDeLayout.Children.OfType<Border>().Select(b => ((TextBlock)b.Child).Text).ToList();

    internal void AtivarPranchaDeTeste(Layout prancha)
    {
        AtualizarAbasDeLayout();
        AtivarEspaco(prancha);
    }

    internal void ClicarAbaDeEspacoDeTeste(string nome)
    {
        // First throws when no tab has that label. A Tag that is not a Layout activates model
        // space as null.
        var aba = AbasDeLayout.Children.OfType<Border>().First(b => ((TextBlock)b.Child).Text == nome);
        AtivarEspaco(aba.Tag as Layout);
    }

    internal void FecharPaletaDeTeste(string chave)
    {
        var paleta = _doca?.Buscar(chave);
        // AlternarPaleta toggles, so it is called only for a visible palette; otherwise it would
        // open one.
        if (paleta is not null && paleta.Visibility == Visibility.Visible)
            AlternarPaleta(chave);
    }

    internal bool PainelDireitoVisivelDeTeste => PainelDireito.Visibility == Visibility.Visible;

    /// <summary>
    /// Priority is: the running command's last command; then the nearest ancestor under the mouse
    /// whose Tag is an AppCommand; then the command box text resolved by the registry. Empty text
    /// gives null.
    /// </summary>
    internal AppCommand? ComandoParaAjuda(DependencyObject sobOMouse)
    {
        if (_comandoRodando && _ultimoComando is { } ultimo) return ultimo;
        for (var atual = sobOMouse; atual is not null; atual = Pai(atual))
        {
            if (atual is FrameworkElement elemento && elemento.Tag is AppCommand comando)
                return comando;
        }
        string texto = CommandBox.Text.Trim();
        if (string.IsNullOrEmpty(texto)) return null;
        return CommandRegistry.Resolve(texto);
    }

    private static DependencyObject Pai(DependencyObject o)
    {
        // VisualTreeHelper.GetParent only accepts Visual or Visual3D, so other objects such as
        // content elements climb the logical tree. Visuals fall back to the logical parent when
        // the visual parent is null.
        if (o is Visual || o is Visual3D)
            return VisualTreeHelper.GetParent(o) ?? LogicalTreeHelper.GetParent(o);
        return LogicalTreeHelper.GetParent(o);
    }

    private void MostrarPrimeirosPassos()
    {
        // The step program depends on whether the document is a project or a drawing, and each
        // step runs its command through ExecutarComando.
        PrimeirosPassos.Mostrar(this, EhProjeto ? ProgramaDosPassos.Projeto : ProgramaDosPassos.Desenho, c => ExecutarComando(c));
    }

    /// <summary>
    /// Walls need the drawing's metres-per-unit to place their handles. Area handles are vertex
    /// indices (int), which AplicarAlca expects, and other element types yield nothing.
    /// </summary>
    private IEnumerable<(object Alca, Point2 Ponto)> AlcasDo(BuildingElement elemento)
    {
        switch (elemento)
        {
            case WallElement parede:
                foreach (var (alca, ponto) in WallEditor.Alcas(parede, MetrosPorUnidadeDoDesenho))
                    yield return (alca, ponto);
                break;
            case ColumnElement pilar:
                foreach (var (alca, ponto) in ColumnEditor.Alcas(pilar))
                    yield return (alca, ponto);
                break;
            case BeamElement viga:
                foreach (var (alca, ponto) in BeamEditor.Alcas(viga))
                    yield return (alca, ponto);
                break;
            case AreaElement laje:
                foreach (var (vertice, ponto) in AreaEditor.Alcas(laje))
                    yield return (vertice, ponto);
                break;
        }
    }

    /// <summary>
    /// The result flag is set inside the lambda passed to AlterarModelo and then turned into a
    /// status message. An element paired with a handle of the wrong type falls through to an empty
    /// message.
    /// </summary>
    private string AplicarAlca(BuildingElement elemento, object alca, Point2 destino)
    {
        bool deu = false;
        switch (elemento)
        {
            case WallElement parede when alca is WallHandle alcaParede:
            {
                // Wall edits use metres per unit of the last chosen unit. The undo label is
                // "Mover" for the middle handle and "Esticar" for the others.
                double metros = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
                AlterarModelo(alcaParede == WallHandle.Meio ? "Mover parede" : "Esticar parede",
                    () => deu = WallEditor.Mover(parede, alcaParede, destino, metros));
                if (!deu) return "A parede ficaria sem comprimento — nada mudou.";
                return $"Parede com {MeasurementUnits.Formatar(parede.Comprimento)} {MeasurementUnits.Sigla(_ultimaUnidade)}.";
            }
            case ColumnElement pilar when alca is ColumnHandle alcaPilar:
                AlterarModelo("Mover pilar", () => deu = ColumnEditor.Mover(pilar, alcaPilar, destino));
                if (!deu) return "Nada mudou.";
                return "Pilar movido.";
            case BeamElement viga when alca is BeamHandle alcaViga:
                AlterarModelo(EhAlcaDeMoverInteiro(alcaViga) ? "Mover viga" : "Esticar viga",
                    () => deu = BeamEditor.Mover(viga, alcaViga, destino));
                if (!deu) return "A viga ficaria sem comprimento — nada mudou.";
                return $"Viga com {MeasurementUnits.Formatar(viga.Comprimento)} {MeasurementUnits.Sigla(_ultimaUnidade)}.";
            case AreaElement laje when alca is int vertice:
                AlterarModelo("Esticar contorno", () => deu = AreaEditor.Mover(laje, vertice, destino));
                if (!deu) return "O contorno ficaria degenerado ali — nada mudou.";
                return "Contorno atualizado.";
        }
        return "";
    }

    private (BuildingElement Elemento, object Alca, Point2 Ponto)? AlcaMaisPerto(Point2 ponto)
    {
        var modelo = Modelo;
        if (modelo is null) return null;
        // Screen tolerance becomes world units: pixels times pixels-per-DIP divided by the zoom,
        // and Math.Max keeps a zero scale from dividing by zero. For example, a tolerance of 8
        // with 1.25 pixels per DIP at scale 2 gives 5 world units.
        double tolerancia = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        (BuildingElement Elemento, object Alca, Point2 Ponto)? melhor = null;
        double menor = double.MaxValue;
        // Walls are scanned first and a later handle must be strictly closer, so a wall handle
        // wins any tie in distance.
        foreach (var elemento in modelo.Do(modelo.PavimentoAtual).OrderBy(e => e is WallElement ? 0 : 1))
        {
            foreach (var (alca, posicao) in AlcasDo(elemento))
            {
                double distancia = ponto.DistanceTo(posicao);
                if (distancia <= tolerancia && distancia < menor)
                {
                    menor = distancia;
                    melhor = (elemento, alca, posicao);
                }
            }
        }
        return melhor;
    }

    private void PuxarAlca()
    {
        ExecutarComandoInterativo("ALCA", async ctx =>
        {
            if (Modelo is null) return "ALCA: este desenho não tem modelo (paredes, pilares, lajes).";

            // Step one picks the handle and step two the destination; a cancel or other non-OK
            // status ends the command silently with null.
            var clique = await ctx.GetPointAsync(new PointPromptOptions("ALCA: clique na alça (a ponta ou o meio da parede ou da viga, o pilar, o vértice da laje)"));
            if (clique.Status != PromptStatus.OK) return null;

            if (AlcaMaisPerto(clique.Point) is not { } achada)
                return "ALCA: não há alça de elemento do modelo nesse ponto.";

            // The base point at the found handle anchors the rubber band from the handle to the
            // cursor.
            var destino = await ctx.GetPointAsync(new PointPromptOptions("ALCA: destino") { BasePoint = achada.Ponto });
            if (destino.Status != PromptStatus.OK) return null;

            var msg = AplicarAlca(achada.Elemento, achada.Alca, destino.Point);
            // The properties palette is refreshed because the edit can change lengths shown there.
            AtualizarPaletaDePropriedades();
            return msg;
        });
    }

    private List<ColumnElement> PilaresDaSelecao() => ElementosDaSelecao().OfType<ColumnElement>().ToList();

    private List<BeamElement> VigasDaSelecao() => ElementosDaSelecao().OfType<BeamElement>().ToList();

    private List<AreaElement> LajesDaSelecao() => ElementosDaSelecao().OfType<AreaElement>().ToList();

    /// <summary>
    /// Only columns, beams and areas of the selection contribute; walls are not included here,
    /// unlike AlcasDo.
    /// </summary>
    private IEnumerable<(BuildingElement Elemento, object Alca, Point2 Ponto)> AlcasDeElementosDaSelecao()
    {
        foreach (var pilar in PilaresDaSelecao())
            foreach (var (alca, ponto) in ColumnEditor.Alcas(pilar))
                yield return (pilar, alca, ponto);
        foreach (var viga in VigasDaSelecao())
            foreach (var (alca, ponto) in BeamEditor.Alcas(viga))
                yield return (viga, alca, ponto);
        foreach (var laje in LajesDaSelecao())
            foreach (var (vertice, ponto) in AreaEditor.Alcas(laje))
                yield return (laje, vertice, ponto);
    }

    /// <summary>
    /// Only the beam's middle handle counts as moving the whole element; it is drawn as a diamond
    /// instead of a square.
    /// </summary>
    private static bool EhAlcaDeMoverInteiro(object alca) => alca is BeamHandle alcaViga && alcaViga == BeamHandle.Meio;

    private void DesenharAlcasDeElementos(SKCanvas canvas)
    {
        // No markers appear while a tool or command is active, in the 3D view, or when the
        // selection has more than 200 handles.
        if (_tool != null || _comandoRodando || Vista3DAtiva) return;
        var alcas = AlcasDeElementosDaSelecao().ToList();
        if (alcas.Count == 0 || alcas.Count > 200) return;

        using var preenchimento = new SKPaint { Style = SKPaintStyle.Fill, Color = CorAlcaDoModelo };
        using var contorno = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = SKColors.White };
        // Half-sides of 5 and 7 DIPs are scaled to device pixels, so the handle under the cursor
        // draws larger.
        float meioLado = (float)(5 * _pixelsPorDip);
        float meioLadoSobCursor = (float)(7 * _pixelsPorDip);
        foreach (var (elemento, alca, ponto) in alcas)
        {
            // Handles are boxed enums or ints, so Equals compares their values; ReferenceEquals on
            // the boxes would not match.
            bool sobOCursor = _alcaDeElementoSobOCursor is { } sob && sob.Item1 == elemento.Id && Equals(sob.Item2, alca);
            var (x, y) = MundoParaTela(ponto);
            float m = sobOCursor ? meioLadoSobCursor : meioLado;
            if (EhAlcaDeMoverInteiro(alca))
            {
                var construtor = new SKPathBuilder();
                construtor.MoveTo((float)x, (float)y - m);
                construtor.LineTo((float)x + m, (float)y);
                construtor.LineTo((float)x, (float)y + m);
                construtor.LineTo((float)x - m, (float)y);
                construtor.Close();
                using var losango = construtor.Detach();
                // Fill first, then the white outline, so the outline stays visible on top.
                canvas.DrawPath(losango, preenchimento);
                canvas.DrawPath(losango, contorno);
                continue;
            }
            var quadrado = new SKRect((float)x - m, (float)y - m, (float)x + m, (float)y + m);
            canvas.DrawRect(quadrado, preenchimento);
            canvas.DrawRect(quadrado, contorno);
        }
    }

    private void DesenharFantasmaDaAlcaDeElemento(SKCanvas canvas)
    {
        // Nothing is previewed until the drag has passed its threshold, so a plain click shows no
        // ghost.
        if (_alcaDeElemento is not { } arrasto || !_arrastePassouDoLimiar) return;

        using var caneta = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)(1.5 / Math.Max(_viewport.Scale, 1e-9)),
            Color = CorAlcaDoModelo,
            IsAntialias = true,
        };
        switch (arrasto.Item1)
        {
            case ColumnElement pilar:
            {
                var centro = ColumnEditor.Prever(pilar, (ColumnHandle)arrasto.Item2, _destinoDaAlcaDeElemento);
                PreviaDoPilarCom(canvas, caneta, centro, pilar.Rotacao, pilar.Tipo);
                break;
            }
            case BeamElement viga:
            {
                var (inicio, fim) = BeamEditor.Prever(viga, (BeamHandle)arrasto.Item2, _destinoDaAlcaDeElemento);
                PreviaDaParedeCom(canvas, caneta, inicio, fim, viga.Tipo);
                // The length label sits at the beam's midpoint and follows its angle. Its height
                // is 1.4 times the beam thickness, converted to drawing units.
                TextoNoMundo(canvas, CorAlcaDoModelo, inicio.MidPoint(fim), Math.Atan2(fim.Y - inicio.Y, fim.X - inicio.X),
                    viga.Tipo.EspessuraM * UnidadesPorMetro * 1.4, MeasurementUnits.Formatar(inicio.DistanceTo(fim)));
                break;
            }
            case AreaElement laje:
            {
                var contorno = AreaEditor.Prever(laje, (int)arrasto.Item2, _destinoDaAlcaDeElemento);
                // Fewer than two points cannot form an edge. The modulo joins the last vertex back
                // to the first to close the outline.
                if (contorno.Count < 2) return;
                for (int i = 0; i < contorno.Count; i++)
                {
                    var a = contorno[i];
                    var b = contorno[(i + 1) % contorno.Count];
                    canvas.DrawLine((float)a.X, (float)a.Y, (float)b.X, (float)b.Y, caneta);
                }
                break;
            }
        }
    }

    private (Guid ElementoId, object Alca)? AlcaDeElementoSobOCursor(Point2 ponto)
    {
        if (_tool != null || _comandoRodando || Vista3DAtiva) return null;
        double tolerancia = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        // Returns the first handle within tolerance in selection order, not the nearest as
        // AlcaMaisPerto does.
        foreach (var (elemento, alca, posicao) in AlcasDeElementosDaSelecao())
        {
            if (ponto.DistanceTo(posicao) <= tolerancia)
                return (elemento.Id, alca);
        }
        return null;
    }

    private bool PegarAlcaDeElemento(Point2 ponto)
    {
        if (!IniciarAlcaDeElemento(ponto)) return false;
        // Capturing the mouse keeps move and release events coming to the canvas even when the
        // cursor leaves it during the drag.
        CanvasView.CaptureMouse();
        return true;
    }
}
