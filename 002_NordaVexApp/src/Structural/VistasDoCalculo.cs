using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using NordaVex.App.Output;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Io;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;
using NordaVex.Structural.Model;
using SkiaSharp;

namespace NordaVex.App.Structural;

/// <summary>
/// As figuras da passada de cálculo, desenhadas pelo mesmo
/// <see cref="PorticoRenderer"/> das telas.
/// </summary>
public static class VistasDoCalculo
{
    /// <summary>
    /// A saturação de cada barra; nos pilares, a maior entre a da barra e a da
    /// verificação do pilar.
    /// </summary>
    public static Dictionary<int, double> Aproveitamentos(GalpaoCalculado c)
    {
        var a = new Dictionary<int, double>();
        foreach (var b in c.Modelo.Portico.Barras)
            a[b.Id] = c.AproveitamentoDaBarra(b.Id);
        if (c.Pilar is { } pilar)
            foreach (var coluna in c.Modelo.Pilares)
                a[coluna.Id] = Math.Max(a.GetValueOrDefault(coluna.Id), pilar.Aproveitamento);
        return a;
    }

    /// <summary>O maior esforço normal, por barra, em cada sentido, ao longo dos estados limites últimos.</summary>
    public static Dictionary<int, (double Tracao, double Compressao)> EnvoltoriaNormal(GalpaoCalculado c)
    {
        var envoltoria = new Dictionary<int, (double Tracao, double Compressao)>();
        foreach (var caso in c.Resultados)
        {
            // Only ultimate combinations feed the envelope; service combinations are skipped even
            // when they carry forces.
            if (caso.Combinacao.Estado != EstadoLimite.Ultimo)
                continue;
            foreach (var (barra, esforcos) in caso.Esforcos)
            {
                // A bar not yet seen starts at (0, 0), so the envelope never goes below zero in
                // either sense; a bar that is only ever in tension keeps a compression of 0.
                var (tracao, compressao) = envoltoria.GetValueOrDefault(barra);
                envoltoria[barra] = (Math.Max(tracao, esforcos.TracaoMaxima), Math.Max(compressao, esforcos.CompressaoMaxima));
            }
        }
        return envoltoria;
    }

    /// <summary>Entre os estados limites, a combinação do maior momento do galpão.</summary>
    public static ResultadoDaAnalise MaisSeveraEmMomento(GalpaoCalculado c)
        => c.Resultados
            .Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo)
            .MaxBy(r => r.Esforcos.Values.Select(e => e.MomentoMaximo).DefaultIfEmpty(0).Max());

    /// <summary>Entre os estados de serviço, a combinação do maior deslocamento do galpão.</summary>
    public static ResultadoDaAnalise MaisDeslocada(GalpaoCalculado c)
        => c.Resultados
            .Where(r => r.Combinacao.Estado == EstadoLimite.Servico)
            .MaxBy(r => r.Deslocamentos.Values.Select(d => Math.Sqrt(d.Ux * d.Ux + d.Uy * d.Uy)).DefaultIfEmpty(0).Max());

    /// <summary>O caso de vento da figura: o do vento frontal; sem ele, o primeiro.</summary>
    public static CasoDeVento? CasoDaFigura(GalpaoCalculado c)
        => c.Modelo.Vento.Casos.FirstOrDefault(x => x.Direcao == DirecaoDoVento.Longitudinal)
           ?? c.Modelo.Vento.Casos.FirstOrDefault();

    /// <summary>
    /// Desenha uma figura do cálculo (as chaves da vista: "aproveitamento",
    /// "normal", "momento", "deformada", "vento") num recorte. Uma chave
    /// desconhecida cai na geometria.
    /// </summary>
    public static void DesenharFigura(PorticoRenderer r, SKCanvas canvas, SKRect area, GalpaoCalculado c, string chave)
    {
        r.Galpao = c.Modelo;
        // The renderer is shared between figures, so every overlay from the previous figure is
        // cleared first; otherwise a stale envelope or wind case would bleed into the next key.
        r.Aproveitamentos = null;
        r.EnvoltoriaNormal = null;
        r.CasoDoVento = null;
        r.BarraRealcada = null;
        r.Faixa = null;
        switch (chave)
        {
            case "aproveitamento":
                r.Aproveitamentos = Aproveitamentos(c);
                r.Desenhar(canvas, area, c.Modelo.Portico, null, ModoDeVista.Aproveitamento);
                break;
            case "vento":
                r.CasoDoVento = CasoDaFigura(c);
                r.Desenhar(canvas, area, c.Modelo.Portico, null, ModoDeVista.Vento);
                break;
            case "normal":
                r.EnvoltoriaNormal = EnvoltoriaNormal(c);
                r.Desenhar(canvas, area, c.Modelo.Portico, null, ModoDeVista.Normal);
                break;
            case "momento":
                r.Desenhar(canvas, area, c.Modelo.Portico, MaisSeveraEmMomento(c), ModoDeVista.Momento);
                break;
            case "deformada":
                r.Desenhar(canvas, area, c.Modelo.Portico, MaisDeslocada(c), ModoDeVista.Deformacao);
                break;
            default:
                r.Desenhar(canvas, area, c.Modelo.Portico, null, ModoDeVista.Geometria);
                break;
        }
    }
}

/// <summary>
/// As pranchas do desenho gravadas num arquivo, em DWG ou em PDF.
/// </summary>
internal static class PranchasEmArquivo
{
    /// <summary>
    /// Um documento na memória com as pranchas e o documento do ACadSharp que a
    /// exportação pede; os layers são os de um desenho novo do ACadSharp, em branco.
    /// </summary>
    private static (Document Documento, CadDocument Cad) Montar(DesenhoGerado gerado, string caminho)
    {
        var cad = new CadDocument();
        var doc = new Document();
        foreach (ACadSharp.Tables.Layer camada in cad.Layers)
            doc.Layers.Add(new Layer { Name = camada.Name, Color = new ColorRgb(255, 255, 255) });
        // Guarantees layer "0" exists when the new ACadSharp document exposes no layers, so
        // entities always have a layer to sit on.
        if (doc.Layers.Count == 0)
            doc.Layers.Add(new Layer { Name = "0" });
        doc.FilePath = caminho;
        // The file path is set before drawing, so the generated sheets can use it while they are
        // built.
        doc.ModelEntities.AddRange(gerado.Desenhar(doc));
        return (doc, cad);
    }

    /// <summary>Grava o DWG com as pranchas.</summary>
    public static void GravarDwg(DesenhoGerado gerado, string caminho)
    {
        var (doc, cad) = Montar(gerado, caminho);
        new DwgExporter().Save(doc, cad, new HashSet<ulong>(), caminho);
    }

    /// <summary>
    /// Grava o PDF com as pranchas — a plotagem efetiva de cada prancha, em preto
    /// e com as espessuras (<see cref="Layout.PlotagemEfetiva"/>).
    /// </summary>
    /// <returns>O número de folhas gravadas.</returns>
    public static int GravarPdf(DesenhoGerado gerado, string caminho)
    {
        var (doc, _) = Montar(gerado, caminho);
        // Pages follow the tab order of the layouts, one page per sheet, each forced to black with
        // lineweights whatever its own plot settings say.
        var paginas = doc.Layouts
            .OrderBy(l => l.TabOrder)
            .Select(l => new DrawingOutput.Pagina(doc, l, l.PlotagemEfetiva with
            {
                Cor = PlotColorMode.PretoEBranco,
                ImprimirEspessuras = true
            }, l.Papel, l.MilimetrosPorUnidade))
            .ToList();
        // Fails before writing anything when there is no paper layout, so no empty PDF is left at
        // the path.
        if (paginas.Count == 0)
            throw new InvalidOperationException("o desenho não tem prancha de papel");
        DrawingOutput.ExportPdf(caminho, paginas);
        return paginas.Count;
    }
}
