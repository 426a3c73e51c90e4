using NordaVex.Core.Geometry;

namespace NordaVex.Core.Output;

/// <summary>
/// Tudo que o comando <c>PLOT</c> precisa para imprimir: dispositivo de saída, papel e orientação, o que imprimir,
/// a escala e a posição na folha.
/// </summary>
public sealed record PlotConfiguration
{
    /// <summary>Dispositivo de saída padrão (o PDF).</summary>
    public const string SaidaPdf = "PDF";

    /// <summary>O dispositivo de saída; por padrão, "PDF".</summary>
    public string Saida { get; init; } = SaidaPdf;

    /// <summary>O papel nominal.</summary>
    public PaperSize Papel { get; init; } = PaperSize.A3;

    public PlotOrientation Orientacao { get; init; }

    /// <summary>O que é plotado.</summary>
    public PlotAreaKind Area { get; init; } = PlotAreaKind.Extensao;

    /// <summary>A janela a plotar, quando houver.</summary>
    public BoundingBox? Janela { get; init; }

    /// <summary>null = encaixar na folha.</summary>
    public double? Escala { get; init; }

    /// <summary>Recentraliza a imagem na área imprimível depois de aplicar a escala; descarta os deslocamentos
    /// manuais abaixo.</summary>
    public bool Centralizar { get; init; } = true;

    /// <summary>
    /// These offsets have no effect while Centralizar is true.
    /// </summary>
    public double DeslocamentoXMm { get; init; }
    public double DeslocamentoYMm { get; init; }

    public PlotColorMode Cor { get; init; }

    public bool ImprimirEspessuras { get; init; } = true;

    public string EstiloDePlotagem { get; init; }

    public int Copias { get; init; } = 1;

    /// <summary>A prancha <b>como já está</b>: em um papel do tamanho dela, na escala 1:1.</summary>
    public static PlotConfiguration DaPrancha(double larguraMm, double alturaMm) => new()
    {
        Papel = PaperSize.DeMedidas(larguraMm, alturaMm),
        Orientacao = larguraMm >= alturaMm ? PlotOrientation.Paisagem : PlotOrientation.Retrato,
        Area = PlotAreaKind.Prancha,
        Escala = 1,
    };

    /// <summary>Forma textual da escala, para o comando e o diálogo: "1,25:1", "1:50", "encaixar na folha".</summary>
    public string DescreverEscala()
    {
        // A null scale means fit to sheet, so there is no ratio to show.
        if (Escala is not double e)
            return "encaixar na folha";
        // A value of 1 or more is a reduction: 50 is shown as "1:50" and 1 as "1:1". Below 1 is an
        // enlargement: 0.8 gives 1/0.8 = 1.25 and is shown as "1.25:1". The decimal separator
        // follows the current culture.
        return e >= 1 ? $"1:{e:0.##}" : $"{1 / e:0.##}:1";
    }
}
