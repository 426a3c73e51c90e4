using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;

namespace NordaVex.Core.Model;

/// <summary>
/// Layout de impressão — uma "folha" do desenho, com tamanho de papel e
/// margens, como a aba "Layout1" do AutoCAD.
/// </summary>
public sealed class Layout
{
    /// <summary>
    /// Sheet sizes in millimetres, landscape, with width first.
    /// </summary>
    public static readonly (double W, double H) A4 = (297, 210);
    public static readonly (double W, double H) A3 = (420, 297);
    public static readonly (double W, double H) A2 = (594, 420);
    public static readonly (double W, double H) A1 = (841, 594);
    public static readonly (double W, double H) A0 = (1189, 841);
    public required string Name { get; set; }

    /// <summary>
    /// Not read by any code in this class.
    /// </summary>
    public object? Source { get; set; }

    // Onde a folha começa, em coordenadas de desenho.
    public Point2 OrigemDoPapel { get; set; }

    public double PaperWidth { get; set; } = A4.W;

    public double PaperHeight { get; set; } = A4.H;

    /// <summary>Largura da folha em milímetros.</summary>
    public double PaperWidthMm => PaperWidth * MilimetrosPorUnidade;

    /// <summary>Altura da folha em milímetros.</summary>
    public double PaperHeightMm => PaperHeight * MilimetrosPorUnidade;

    /// <summary>
    /// Milímetros de papel por unidade de desenho da folha.
    /// </summary>
    public double MilimetrosPorUnidade { get; set; } = 1;

    public double MarginLeft { get; set; } = 10;

    public double MarginBottom { get; set; } = 10;

    public double MarginRight { get; set; } = 10;

    public double MarginTop { get; set; } = 10;

    /// <summary>
    /// Configuração de impressão guardada neste layout.
    /// Nulo = nenhuma configuração guardada ainda.
    /// </summary>
    public PlotConfiguration? Plotagem { get; set; }

    public bool PlotagemAlteradaAqui { get; set; }

    /// <summary>
    /// O que é impresso do layout: a configuração guardada, ou uma montada
    /// agora a partir do tamanho desta folha.
    /// </summary>
    public PlotConfiguration PlotagemEfetiva => Plotagem
        ?? PlotConfiguration.DaPrancha(PaperWidthMm, PaperHeightMm);

    public int TabOrder { get; set; }

    /// <summary>Janelas deste layout — os objetos que montam a composição.</summary>
    public IEnumerable<ViewportEntity> Viewports => Entities.OfType<ViewportEntity>();

    public List<Entity> Entities { get; } = new();

    // Retângulo da folha em coordenadas de desenho.
    public BoundingBox Papel
    {
        get
        {
            var caixa = BoundingBox.Vazia;
            caixa.Incluir(OrigemDoPapel);
            caixa.Incluir(
                new Point2(OrigemDoPapel.X + PaperWidth, OrigemDoPapel.Y + PaperHeight));
            return caixa;
        }
    }

    // A folha menos as margens, no mesmo sistema de coordenadas.
    public BoundingBox AreaImprimivel
    {
        get
        {
            var caixa = BoundingBox.Vazia;
            caixa.Incluir(new Point2(
                OrigemDoPapel.X + MarginLeft, OrigemDoPapel.Y + MarginBottom));
            caixa.Incluir(new Point2(
                OrigemDoPapel.X + PaperWidth - MarginRight, OrigemDoPapel.Y + PaperHeight - MarginTop));
            return caixa;
        }
    }

    /// <summary>
    /// A folha do jeito que alguém a chamaria: pelo nome padrão, quando o
    /// tamanho bate com um deles (nas duas posições), seguido das medidas —
    /// "A3 — 420 × 297 mm" —; um tamanho livre volta só com as medidas,
    /// "343 × 388 mm".
    /// </summary>
    public string DescreverPapel()
    {
        var w = PaperWidthMm;
        var h = PaperHeightMm;
        // Rounding to whole millimetres absorbs float error from the unit conversion, and both
        // orientations are listed so portrait and landscape get the same name.
        string sufixo = Math.Round(w) switch
        {
            297 when Math.Round(h) == 210 => "A4",
            297 when Math.Round(h) == 420 => "A3",
            210 when Math.Round(h) == 297 => "A4",
            420 when Math.Round(h) == 297 => "A3",
            420 when Math.Round(h) == 594 => "A2",
            594 when Math.Round(h) == 420 => "A2",
            594 when Math.Round(h) == 841 => "A1",
            841 when Math.Round(h) == 594 => "A1",
            841 when Math.Round(h) == 1189 => "A0",
            1189 when Math.Round(h) == 841 => "A0",
            _ => ""
        };
        // The 0.# format drops ".0", so a whole size reads "420 × 297 mm".
        var medidas = $"{w:0.#} × {h:0.#} mm";
        return sufixo.Length > 0 ? $"{sufixo} — {medidas}" : medidas;
    }

    public override string ToString() => Name;
}
