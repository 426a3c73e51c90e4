using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using NordaVex.Io;
using SkiaSharp;

namespace NordaVex.App;

/// <summary>A janela do NordaVex: menus, barras de ferramentas, paletas e a área de desenho.</summary>
public partial class MainWindow : System.Windows.Window
{
    #region Importar desenho

    /// <summary>Conta de um relance o que entrou no desenho e o que ficou para trás.</summary>
    private string MontarResumo(ImportResult resultado)
    {
        string resumo = $"{resultado.Document.ModelEntities.Count.ToString("N0", Ptbr)} entidades, {resultado.Document.Layers.Count} camadas";

        // Prancha de impressão — o que o desenho mostra na folha.
        int pranchas = resultado.Document.Layouts.Count;
        if (pranchas > 0)
        {
            // Viewports are summed across all layouts, so the count in parentheses is the total,
            // not the count per layout.
            int janelas = resultado.Document.Layouts.Sum(l => l.Viewports.Count());
            resumo += pranchas == 1
                ? $", 1 prancha ({janelas} janela(s))"
                : $", {pranchas} pranchas ({janelas} janela(s))";
        }
        // Only the first three unreadable layouts are named, to keep the summary to one line. The
        // same limit applies to the external references below.
        if (resultado.PranchasNaoLidas.Count > 0)
            resumo += " — prancha(s) que não puderam ser lidas: " +
                      string.Join(", ", resultado.PranchasNaoLidas.Take(3));

        // Imagens de trabalho do desenho — o arquivo da imagem mora ao lado.
        int imagensForaDoLugar = resultado.Document.ImageDefinitions.Values.Count(d => !d.Encontrada);
        if (imagensForaDoLugar > 0)
            resumo += $" — {imagensForaDoLugar} imagem(ns) sem o arquivo " +
                      "(guarde-as junto do desenho)";

        // Links XREF (referências externas) — não são carregados em memória,
        // mas listá-los avisa exatamente quais arquivos o desenho espera encontrar.
        if (resultado.ReferenciasNaoEncontradas.Count > 0)
            resumo += " — referência(s) externa(s) não encontrada(s): " +
                      string.Join(", ", resultado.ReferenciasNaoEncontradas.Take(3));

        // Conta quais tipos foram deixados de fora e nomeia os três mais presentes.
        if (resultado.IgnoredCount > 0)
        {
            // The three ignored types with the most entities are listed, most frequent first.
            var top = resultado.IgnoredByType
                .OrderByDescending(kv => kv.Value)
                .Take(3)
                .Select(kv => $"{NomeAmigavel(kv.Key)} ({kv.Value.ToString("N0", Ptbr)})");
            resumo += " — não exibidas: " + string.Join(", ", top);
        }
        return resumo;
    }

    /// <summary>
    /// Unknown type names lose their namespace; a name without a dot is kept whole because
    /// LastIndexOf returns -1.
    /// </summary>
    private static string NomeAmigavel(string tipo) => tipo switch
    {
        "ACadSharp.Entities.AecObjects.Wall" => "paredes do AutoCAD Architecture (formato fechado)",
        "ACadSharp.Entities.MultiLeader" => "chamadas com texto",
        "ACadSharp.Entities.Leader" => "chamadas",
        "ACadSharp.Entities.Solid3D" => "sólidos 3D",
        "ACadSharp.Entities.Region" => "regiões",
        "ACadSharp.Entities.Viewport" => "janelas de layout",
        "ACadSharp.Entities.UnknownEntity" => "objetos de outros programas",
        _ => tipo.Substring(tipo.LastIndexOf('.') + 1),
    };

    #endregion

    #region Vistas rápidas do zoom

    /// <summary>Registra a vista em que o NordaVex está agora, antes de uma troca por zoom.
    /// Cada zoom dado pela rodinha ou pelo desenho gera (no máximo) uma vista
    /// anterior na lista, até <see cref="MaximoDeVistasGuardadas"/>; sem documento
    /// carregado ou na "Vista 3D" o pedido é silenciado.</summary>
    private void GuardarVista(bool agrupar = false)
    {
        if (_aba is null || Vista3DAtiva)
            return;

        // Contrai em um só registro os registros que chegarem antes de a roda
        // parar (~900ms) — quem desfaz lembra da primeira vista da sequência,
        // não de um tick de roda isolado.
        DateTime agora = DateTime.UtcNow;
        // The timestamp is updated on every call, grouped or not, so any save within 900 ms of the
        // previous one makes a following grouped call a no-op. For example, wheel ticks at 0, 400
        // and 800 ms store only the view from the first tick.
        bool rodandoDeNovo = (agora - _ultimaVistaGuardada).TotalMilliseconds < 900;
        _ultimaVistaGuardada = agora;
        if (agrupar && rodandoDeNovo)
            return;

        var vista = (_viewport.Scale, _viewport.OffsetX, _viewport.OffsetY);
        var vistas = _aba.VistasAnteriores;
        if (vistas.Count > 0)
        {
            var ultima = vistas[^1];
            // Exact comparison of scale and both offsets. A view that differs by any rounding is
            // stored as a new entry.
            if (ultima.Item1 == vista.Item1 && ultima.Item2 == vista.Item2 && ultima.Item3 == vista.Item3)
                return; // repetiu a mesma vista anterior
        }
        vistas.Add(vista);

        // This caps the history at MaximoDeVistasGuardadas and drops the oldest entry, so stepping
        // back can never go past that many views.
        if (vistas.Count > MaximoDeVistasGuardadas)
            vistas.RemoveAt(0);
    }

    /// <summary>Volta para a vista anterior guardada (uma por uma, como no AutoCAD).</summary>
    private void ZoomAnterior()
    {
        if (_aba is null || Vista3DAtiva)
            return;

        var vistas = _aba.VistasAnteriores;
        if (vistas.Count == 0)
        {
            InfoText.Text = "ZOOM ANTERIOR: não há vista anterior guardada.";
            return;
        }

        // The list works as a stack: the newest view is taken from the end and removed, so
        // repeated calls walk further back one view at a time.
        var (scale, offsetX, offsetY) = vistas[^1];
        vistas.RemoveAt(vistas.Count - 1);
        _viewport.Restaurar(scale, offsetX, offsetY);
        RegravarSeOZoomMudouMuito();

        CanvasView.InvalidateVisual();
    }

    #endregion

    #region ZOOM JANELA e APAGARDUPLICADOS

    /// <summary>Pede dois cantos e enquadra o retângulo entre eles na tela inteira.
    /// A vista atual é guardada antes, para o ZOOM ANTERIOR voltar.</summary>
    private void ZoomJanela()
    {
        ExecutarComandoInterativo("ZOOM JANELA", async ctx =>
        {
            PromptPointResult primeiroCanto = await ctx.GetPointAsync(new PointPromptOptions("ZOOM JANELA: primeiro canto"));
            if (primeiroCanto.Status != PromptStatus.OK)
                return null;

            PromptPointResult cantoOposto = await ctx.GetPointAsync(new PointPromptOptions("ZOOM JANELA: canto oposto")
            {
                // O retângulo que já vai se formando na tela mostra antes de o
                // segundo clique acontecer o quanto da tela o zoom vai cobrir.
                Previa = (canvas, traco, cursor) => canvas.DrawRect(
                    SKRect.Create((float)Math.Min(primeiroCanto.Point.X, cursor.X),
                                   (float)Math.Min(primeiroCanto.Point.Y, cursor.Y),
                                   (float)Math.Abs(cursor.X - primeiroCanto.Point.X),
                                   (float)Math.Abs(cursor.Y - primeiroCanto.Point.Y)),
                    traco)
            });
            if (cantoOposto.Status != PromptStatus.OK)
                return null;

            // Deixa à vontade o desenhar da esquerda para a direita ou de baixo
            // para cima, que os dois cliques não têm ordem nenhuma neste programa.
            var janela = BoundingBox.Vazia;
            janela.Incluir(primeiroCanto.Point);
            janela.Incluir(cantoOposto.Point);
            // Two clicks on the same point, or along one horizontal or vertical line, give a
            // zero-width or zero-height box that cannot be fitted to the screen. The command then
            // ends with this message, and nothing is saved or zoomed.
            if (janela.Largura < 1e-9 || janela.Altura < 1e-9)
                return "ZOOM JANELA: a janela precisa ter largura e altura.";

            // This is saved only after both corners are accepted and the box is valid, so a
            // cancelled or rejected window leaves no extra history entry.
            GuardarVista();

            // O tamanho do controle vem em DIPs; a Viewport trabalha em pixels
            // do dispositivo.
            _viewport.ZoomExtents(janela,
                CanvasView.ActualWidth  * _pixelsPorDip,
                CanvasView.ActualHeight * _pixelsPorDip);
            RegravarSeOZoomMudouMuito();

            CanvasView.InvalidateVisual();
            // An empty string means the command finished without a message; null is returned when
            // the prompt is cancelled.
            return "";
        });
    }

    /// <summary>Apaga o que está repetido — linha, arco ou círculo exatamente sobre
    /// outro igual, e a linha de comprimento zero. Com seleção, varre só a seleção;
    /// sem ela, o desenho inteiro. Informa a quantidade apagada na linha de comando
    /// e entra no histórico, para o Ctrl+Z devolver.</summary>
    private void ApagarDuplicados()
    {
        if (_session is null)
            return;

        bool porSelecao = _session.Selection.Count > 0;
        var alvo = porSelecao ? _session.Selection.ToList() : _session.Document.Entities.ToList();

        // Distância mínima entre dois pontos, válida em qualquer unidade do
        // desenho: 5 mm em metros, traduzidos para a unidade cadastrada.
        double folga = 0.005 / MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        var apagar = DuplicateFinder.Encontrar(alvo, _session.Index, folga);

        if (apagar.Count == 0)
        {
            Registrar(porSelecao
                ? "APAGARDUPLICADOS: nada repetido na seleção."
                : "APAGARDUPLICADOS: nada repetido no desenho.");
            return;
        }

        _session.Run(new DeleteEntitiesCommand(apagar));
        // Deleted objects are also removed from the selection so it never holds entities that are
        // no longer in the document.
        _session.Selection.RemoveAll(apagar.Contains);
        AtualizarPaletaDePropriedades();
        AtualizarTitulo();
        Registrar($"APAGARDUPLICADOS: {apagar.Count} objeto(s) repetido(s) apagado(s) " +
                  $"{(porSelecao ? "da seleção" : "do desenho")} (linha sobre linha, arco e " +
                  "círculo repetidos, linha de comprimento zero). Ctrl+Z devolve.");
    }

    #endregion

    #region Helpers de teste (internal, não expostos pelo XAML)

    internal void ZoomAnteriorDeTeste() => ZoomAnterior();

    internal void GuardarVistaDeTeste() => GuardarVista();

    internal (double Scale, double OffsetX, double OffsetY) VistaDeTeste =>
        (_viewport.Scale, _viewport.OffsetX, _viewport.OffsetY);

    #endregion

    private async System.Threading.Tasks.Task<string?> ColarAsync(CommandContext ctx)
    {
        PromptPointResult r = await ctx.GetPointAsync(new PointPromptOptions($"COLAR {Prancheta.Count} objeto(s): clique onde encostar"));
        if (r.Status != PromptStatus.OK) {
            return null;
        }
        // The offset moves the clipboard's base point onto the click. For example, base (10,5) and
        // click (30,20) move every copy by (20,15).
        double dx = r.Point.X - _baseDaPrancheta.X;
        double dy = r.Point.Y - _baseDaPrancheta.Y;

        // Cada cópia vai para a camada de mesmo nome no desenho (ou para a camada
        // atual) e é deslocada até o ponto clicado.
        var copias = new List<Entity>(Prancheta.Count);
        foreach (var original in Prancheta)
        {
            var c = original.CloneEntity();
            // The layer is matched by name, ignoring case. This ties the copy to a layer object of
            // this document rather than the source's; when no layer matches, the active layer is
            // used.
            c.Layer = _session!.Document.Layers.FirstOrDefault(l => l.Name.Equals(c.Layer.Name, StringComparison.OrdinalIgnoreCase))
                      ?? _session.ActiveLayer;
            c.Translate(dx, dy);
            copias.Add(c);
        }
        // All copies are added in one command, so a single undo removes the whole paste.
        _session!.Run(new AddEntitiesCommand(copias, $"Colar {copias.Count} objeto(s)", false));
        _session.Selection.Clear();
        // The selection is replaced by the pasted copies, so a following command works on them.
        _session.Selection.AddRange(copias);
        AtualizarTitulo();
        return $"{copias.Count} objeto(s) colado(s).";
    }

    private void EngatesClick(object sender, RoutedEventArgs e) => ExecutarComando(AppCommand.Engates);

    /// <summary>Número com no máximo três casas e ponto decimal, qualquer que seja a
    /// cultura do Windows.</summary>
    internal static string Num(double v) =>
        Math.Round(v, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Um ponto no formato "x,y", com cada coordenada escrita por <see cref="Num"/>.</summary>
    internal static string Par(NordaVex.Core.Geometry.Point2 p) => Num(p.X) + "," + Num(p.Y);
}
