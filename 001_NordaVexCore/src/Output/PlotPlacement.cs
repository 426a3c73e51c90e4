using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Output;

/// <summary>
/// Resultado de encaixar a área em uma folha: escala, origem na folha e se cabe mesmo.
/// É uma função pura.
/// </summary>
public readonly record struct PlotPlacement(
    double LarguraFolhaMm,
    double AlturaFolhaMm,
    double MmPorUnidade,
    double OrigemXMm,
    double OrigemYMm,
    BoundingBox Area,
    bool Cabe)
{
    /// <summary>Margem de encaixe: 10 mm em cada borda da folha.</summary>
    public const double MargemDeEncaixeMm = 10;

    /// <summary>Largura que o desenho ocupa <b>no papel</b>, em milímetros.</summary>
    public double LarguraNoPapelMm => Area.TemConteudo ? Area.Largura * MmPorUnidade : 0;

    /// <summary>Altura que o desenho ocupa <b>no papel</b>, em milímetros.</summary>
    public double AlturaNoPapelMm => Area.TemConteudo ? Area.Altura * MmPorUnidade : 0;

    /// <summary>Leva um ponto do <b>desenho</b> (sistema do documento) até a folha (em mm, origem no canto inferior esquerdo, Y para cima).</summary>
    public Point2 ParaFolha(Point2 p) =>
        new(OrigemXMm + p.X * MmPorUnidade, OrigemYMm + p.Y * MmPorUnidade);

    /// <summary>
    /// Calcula o encaixe. Com <b>escala 1:n</b> o desenho é impresso 1:n — não o
    /// melhor encaixe.
    /// Sem escala, o desenho inteiro cabe na área e fica centralizado.
    /// </summary>
    public static PlotPlacement Calcular(PlotConfiguration config, BoundingBox area, double mmPorUnidadeDoDesenho)
    {
        // Automatic orientation picks landscape when the area is empty or at least as wide as
        // tall; a square area therefore prints landscape.
        var paisagem = config.Orientacao switch
        {
            PlotOrientation.Paisagem => true,
            PlotOrientation.Retrato => false,
            _ => !area.TemConteudo || area.Largura >= area.Altura
        };
        // Sheet sides are normalised so the long side is the landscape width, whatever order the
        // paper size stores them in.
        var tamanho = config.Papel;
        var folhaW = Math.Max(tamanho.LarguraMm, tamanho.AlturaMm);
        var folhaH = Math.Min(tamanho.LarguraMm, tamanho.AlturaMm);
        var w = paisagem ? folhaW : folhaH;
        var h = paisagem ? folhaH : folhaW;

        // An empty area gets scale 1 at origin 0,0 and always reports that it fits, so callers
        // never divide by a zero extent.
        if (!area.TemConteudo)
            return new PlotPlacement(w, h, 1, 0, 0, area, true);

        // A positive 1:n scale wins; zero, negative or null falls back to fitting inside a 10 mm
        // margin. Example: A3 landscape, area 800×400 units gives min(400/800, 277/400) = 0.5 mm
        // per unit.
        double mmPorUnidade = config.Escala is { } escala && escala > 0
            ? mmPorUnidadeDoDesenho / escala
            : Math.Min(Math.Max(w - 2 * MargemDeEncaixeMm, 1) / Math.Max(area.Largura, 1e-9),
                       Math.Max(h - 2 * MargemDeEncaixeMm, 1) / Math.Max(area.Altura, 1e-9));

        // Paper extent comes from the chosen scale, so at a fixed scale it can exceed the sheet.
        var larguraNoPapel = area.Largura * mmPorUnidade;
        var alturaNoPapel = area.Altura * mmPorUnidade;

        double origemX, origemY;
        // The requested offset applies only with a fixed scale and centring turned off;
        // fit-to-sheet is always centred.
        if (config.Escala is not null && !config.Centralizar)
        {
            // Posição pedida na folha, em milímetros.
            origemX = config.DeslocamentoXMm;
            origemY = config.DeslocamentoYMm;
        }
        else
        {
            // A drawing larger than the sheet gets a negative origin here, which the fit check
            // below then rejects.
            origemX = (w - larguraNoPapel) / 2;
            origemY = (h - alturaNoPapel) / 2;
        }

        // Half a millimetre of slack on every edge keeps rounding from marking an exact fit as not
        // fitting.
        var cabe = origemX >= -0.5 && origemY >= -0.5
                   && origemX + larguraNoPapel <= w + 0.5
                   && origemY + alturaNoPapel <= h + 0.5;

        // The area's minimum corner is subtracted so ParaFolha maps MinX,MinY onto the computed
        // origin rather than the drawing's zero.
        return new PlotPlacement(w, h, mmPorUnidade,
            origemX - area.MinX * mmPorUnidade,
            origemY - area.MinY * mmPorUnidade,
            area, cabe);
    }
}
