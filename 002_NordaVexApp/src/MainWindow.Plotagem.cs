/*
 * Opens the plotting dialog for the active layout or the model space, then sends the resulting
 * page to a PDF file or a printer. AbrirPlotagem builds the dialog context from the document, the
 * visible view, the selection bounds and the installed printers. It starts from the configuration
 * stored on the layout or the tab. When the user asks to pick a window, two corners are collected
 * interactively and the dialog reopens with that box. Otherwise the chosen configuration is stored
 * back and a single page goes to Plotar, which either asks for a file name or prints each page as
 * a 300 dpi bitmap, once per copy.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Output;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using SkiaSharp.Views.WPF;

namespace NordaVex.App;

// PLOTAR, PDF e IMPRIMIR: a tela de plotagem (JanelaDePlotagem) para o espaço aberto, e a saída das
// páginas, em PDF (DrawingOutput.ExportPdf) ou na impressora escolhida.
public partial class MainWindow : Window
{
    private void ExportarPdfClick(object sender, RoutedEventArgs e) => AbrirPlotagem(pdf: true);

    private void ImprimirClick(object sender, RoutedEventArgs e) => AbrirPlotagem(pdf: false);

    private void Plotar() => AbrirPlotagem(pdf: false);

    private void PublicarPranchas() => ExecutarComando(AppCommand.Publicar);

    private void NovaPrancha() => ExecutarComando(AppCommand.NovoLayout);

    /// <summary>A configuração com que a tela abre: a guardada na prancha, ou a do modelo nesta aba.</summary>
    private PlotConfiguration ConfiguracaoInicial(Layout? espaco)
        => espaco?.PlotagemEfetiva ?? _aba?.PlotagemDoModelo ?? new PlotConfiguration();

    /// <summary>Quantos milímetros do mundo cabem numa unidade do espaço: a prancha é em milímetros de papel.</summary>
    private double MmPorUnidadeDoEspaco(Layout? espaco)
        => espaco is not null ? 1 : MeasurementUnits.MetrosPorUnidade(_ultimaUnidade) * 1000;

    /// <summary>As impressoras instaladas.</summary>
    private static IReadOnlyList<string> Impressoras()
    {
        using var servidor = new LocalPrintServer();
        // ToList materializes the queue names before the print server is disposed at the end of
        // the method.
        return servidor.GetPrintQueues().Select(f => f.FullName).ToList();
    }

    private void AbrirPlotagem(bool pdf, BoundingBox? janela = null)
    {
        if (_session is null) return;
        var doc = _session.Document;
        var espaco = doc.ActiveLayout;
        var inicial = ConfiguracaoInicial(espaco);
        // A with-expression yields a modified copy, so forcing PDF output does not alter the
        // configuration stored on the layout or tab.
        if (pdf) inicial = inicial with { Saida = PlotConfiguration.SaidaPdf };
        // A window is only passed on the reopen scheduled by the EscolherJanela branch, so the
        // dialog comes back with Janela as its area.
        if (janela is not null) inicial = inicial with { Area = PlotAreaKind.Janela, Janela = janela };
        var vista = VistaNaTela();
        var selecao = CaixaDaSelecao();
        // A layout is in paper millimetres, so its factor is 1 and its unit is "mm". Model space
        // uses the last unit: if MetrosPorUnidade returns 0.01, the factor is 0.01 × 1000 = 10 mm
        // per unit.
        var contexto = new JanelaDePlotagem.Contexto(doc, espaco, MmPorUnidadeDoEspaco(espaco),
            espaco is null ? MeasurementUnits.Sigla(_ultimaUnidade) : "mm", vista, selecao, Impressoras());
        var resposta = JanelaDePlotagem.Mostrar(this, contexto, inicial);
        switch (resposta.Acao)
        {
            case JanelaDePlotagem.Acao.Cancelar:
                return;
            case JanelaDePlotagem.Acao.EscolherJanela:
                ExecutarComandoInterativo("PLOTAR", async ctx =>
                {
                    var a = await ctx.GetPointAsync(new PointPromptOptions("PLOTAR: primeiro canto da janela"));
                    if (a.Status != PromptStatus.OK) return null;
                    var b = await ctx.GetPointAsync(new PointPromptOptions("PLOTAR: canto oposto") { BasePoint = a.Point });
                    if (b.Status != PromptStatus.OK) return null;
                    // Including both corners gives the same box whichever corner the user clicks
                    // first.
                    var caixa = BoundingBox.Vazia;
                    caixa.Incluir(a.Point);
                    caixa.Incluir(b.Point);
                    // The dialog is reopened through the dispatcher, after the interactive command
                    // has returned, keeping the same pdf flag.
                    Dispatcher.BeginInvoke(new Action(() => AbrirPlotagem(pdf, caixa)));
                    return "";
                });
                return;
        }
        var config = resposta.Config;
        // The layout keeps the configuration only when the user asks to save it. In model space,
        // the configuration is stored on the tab whenever a tab exists.
        if (espaco is not null && resposta.GuardarNaPrancha) espaco.Plotagem = config;
        else if (espaco is null && _aba is not null) _aba.PlotagemDoModelo = config;
        var pagina = new DrawingOutput.Pagina(doc, espaco, config,
            DrawingOutput.ResolverArea(doc, espaco, config, vista, selecao), MmPorUnidadeDoEspaco(espaco));
        Plotar(new[] { pagina }, config.Saida, config.Copias);
    }

    private BoundingBox? VistaNaTela()
    {
        // Before the canvas has been laid out there is no visible area to offer.
        if (CanvasView.ActualWidth <= 0) return null;
        var caixa = BoundingBox.Vazia;
        caixa.Incluir(_viewport.ScreenToWorld(0, 0));
        // The viewport takes device pixels, so the canvas size in DIPs is scaled by _pixelsPorDip.
        caixa.Incluir(_viewport.ScreenToWorld(CanvasView.ActualWidth * _pixelsPorDip, CanvasView.ActualHeight * _pixelsPorDip));
        return caixa;
    }

    private BoundingBox? CaixaDaSelecao()
        => _session is null || _session.Selection.Count == 0 ? null : TrechoDe(_session.Selection);

    /// <summary>As páginas em PDF (pergunta onde gravar) ou na impressora de nome <paramref name="saida"/>.</summary>
    private void Plotar(IReadOnlyList<DrawingOutput.Pagina> paginas, string saida, int copias)
    {
        if (saida == PlotConfiguration.SaidaPdf)
        {
            var dialogo = new SaveFileDialog
            {
                Title = "Gravar PDF",
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = Path.GetFileNameWithoutExtension(_aba?.Titulo ?? "desenho") + ".pdf",
            };
            // Cancelling the save dialog returns without exporting or logging.
            if (dialogo.ShowDialog(this) != true) return;
            DrawingOutput.ExportPdf(dialogo.FileName, paginas);
            Registrar($"{paginas.Count} página(s) gravada(s) em {Path.GetFileName(dialogo.FileName)}.");
            return;
        }

        var impressao = new PrintDialog();
        using (var servidor = new LocalPrintServer())
            impressao.PrintQueue = servidor.GetPrintQueues().FirstOrDefault(f => f.FullName == saida) ?? impressao.PrintQueue;
        // There are 96 DIPs per inch and 25.4 mm per inch, so one millimetre is about 3.78 DIPs.
        const double DipsPorMm = 96 / 25.4;
        for (int copia = 0; copia < copias; copia++)
        {
            foreach (var pagina in paginas)
            {
                // A folha da plotagem vai para a impressora: o papel (lado menor como largura) e a orientação.
                var folha = pagina.Posicao;
                // For a 297 × 210 mm sheet, the media is set to 210 × 297 mm and the orientation
                // to Landscape.
                impressao.PrintTicket.PageMediaSize = new PageMediaSize(Math.Min(folha.LarguraFolhaMm, folha.AlturaFolhaMm) * DipsPorMm,
                    Math.Max(folha.LarguraFolhaMm, folha.AlturaFolhaMm) * DipsPorMm);
                impressao.PrintTicket.PageOrientation = folha.LarguraFolhaMm > folha.AlturaFolhaMm ? PageOrientation.Landscape : PageOrientation.Portrait;
                // A factor of 300/25.4 ≈ 11.81 pixels per mm renders at 300 dpi. The image
                // rectangle converts back to DIPs: 3508 px / 11.81 ≈ 297 mm, and 297 mm × 3.78 ≈
                // 1123 DIPs.
                using var bitmap = DrawingOutput.RenderPage(pagina, 300 / 25.4);
                var visual = new DrawingVisual();
                using (var desenho = visual.RenderOpen())
                    desenho.DrawImage(bitmap.ToWriteableBitmap(),
                        new Rect(0, 0, bitmap.Width / (300 / 25.4) * DipsPorMm, bitmap.Height / (300 / 25.4) * DipsPorMm));
                impressao.PrintVisual(visual, "NordaVex — " + (pagina.Espaco?.Name ?? "Modelo"));
            }
        }
        // The message counts every page sent, including each copy.
        Registrar($"{paginas.Count * copias} página(s) mandada(s) para {saida}.");
    }
}
