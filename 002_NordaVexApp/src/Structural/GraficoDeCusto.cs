/*
 * Draws a horizontal stacked cost chart onto a SkiaSharp canvas, with one bar per solution split
 * into the material groups listed in Grupos. Desenhar clears the canvas, draws a legend for groups
 * that have a positive value, then lays out at most 14 bars scaled against the largest total among
 * them, with each total printed to the right in pt-BR number format. Solutions that fail are drawn
 * with the faded paint and translucent segments. Highlighted ones get a bold label and an outline.
 * Cortar shortens labels that are too wide.
 */
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;

namespace NordaVex.App.Structural;

/// <summary>Gráfico de barras do custo — uma barra por solução, repartida por categoria de material
/// (aço · concreto · fundação · cobertura).</summary>
internal static class GraficoDeCusto
{
    internal sealed record Barra(string Rotulo, IReadOnlyList<(string Grupo, double Valor)> Partes, bool Passa,
        bool Destaque);

    // cores por grupo
    internal static readonly (string Grupo, SKColor Cor)[] Grupos =
    {
        ("Estrutura metálica",    new SKColor(232, 80, 10)),   // laranja (aço)
        ("Pilares pré-moldados",  new SKColor(106, 134, 176)), // azul (concreto)
        ("Fundação",              new SKColor(143, 154, 168)), // grafite
        ("Cobertura",             new SKColor(60, 160, 140))
    };

    /// <summary>
    /// Looks up the group by exact name; any group not listed gets a neutral gray.
    /// </summary>
    private static SKColor Cor(string grupo)
    {
        foreach (var (g, c) in Grupos)
            if (g == grupo) return c;
        return new SKColor(176, 176, 176);
    }

    public static void Desenhar(SKCanvas canvas, SKRect area, IReadOnlyList<Barra> barras,
        SKColor fundo, SKColor tinta, SKColor apagado, float escala, string vazio)
    {
        canvas.Clear(fundo);
        using var fonte = new SKFont(SKTypeface.Default, 12 * escala);
        using var forte = new SKFont(SKTypeface.FromFamilyName(SKTypeface.Default.FamilyName,
            SKFontStyle.Bold), 12 * escala);
        using var pTinta = new SKPaint { Color = tinta, IsAntialias = true };
        using var pApagado = new SKPaint { Color = apagado, IsAntialias = true };
        float margem = 16 * escala;

        if (barras.Count == 0)
        {
            canvas.DrawText(vazio, area.MidX, area.MidY, SKTextAlign.Center, fonte, pApagado);
            return;
        }

        // legenda
        float x = area.Left + margem, y = area.Top + margem + 12 * escala;
        foreach (var (grupo, cor) in Grupos)
        {
            // A legend entry is drawn only if some bar has a positive value for that group,
            // checking every bar, not just the ones drawn. Entries go left to right with no
            // wrapping.
            if (!barras.Any(b => b.Partes.Any(p => p.Grupo == grupo && p.Valor > 0)))
                continue;
            using var pCor = new SKPaint { Color = cor, IsAntialias = true };
            canvas.DrawRect(x, y - 10 * escala, 10 * escala, 10 * escala, pCor);
            canvas.DrawText(grupo, x + 14 * escala, y, SKTextAlign.Left, fonte, pTinta);
            x += 14 * escala + fonte.MeasureText(grupo) + 18 * escala;
        }
        float topoBarras = y + 18 * escala;
        float alturaUtil = area.Bottom - margem - topoBarras;
        int limite = Math.Min(barras.Count, 14);
        // Rows shrink to fit the height. For example, with 400 units of height, a scale of 1 and
        // 20 bars, there are 14 rows of about 28.6 units each, and each bar is max(6, 28.6 - 22) ≈
        // 6.6 tall.
        float linha = Math.Min(46 * escala, alturaUtil / limite);
        float altura = Math.Max(6 * escala, linha - 22 * escala);
        // Bars are scaled against the largest total among the drawn bars. The fallback to 1 avoids
        // dividing by zero when every total is zero or negative.
        double referencia = barras.Take(limite).Max(b => b.Partes.Sum(p => p.Valor));
        if (referencia <= 0) referencia = 1;
        // espaço à direita para o valor
        float direita = fonte.MeasureText("R$ 000.000.000") + 10 * escala;
        float larguraUtil = Math.Max(40 * escala, area.Width - 2 * margem - direita);

        for (int i = 0; i < limite; i++)
        {
            var b = barras[i];
            // base_ is the label's text baseline; the bar itself starts 4 scaled units below it.
            float base_ = topoBarras + i * linha + 13 * escala;
            float topo = base_ + 4 * escala;
            string rotulo = b.Passa ? b.Rotulo : b.Rotulo + "  (não passa)";
            canvas.DrawText(Cortar(rotulo, fonte, area.Width - 2 * margem), area.Left + margem, base_,
                SKTextAlign.Left, b.Destaque ? forte : fonte, b.Passa ? pTinta : pApagado);
            float cx = area.Left + margem;
            foreach (var (grupo, _) in Grupos)
            {
                // Several parts with the same group are summed into one segment. Parts whose group
                // is not in Grupos get no segment, but they still count in the total.
                double v = b.Partes.Where(p => p.Grupo == grupo).Sum(p => p.Valor);
                if (v <= 0) continue;
                // For example, a value of 50 against a reference of 200 with 400 units of usable
                // width gives a 100-unit segment.
                float w = (float)(v / referencia * larguraUtil);
                using var p = new SKPaint { Color = b.Passa ? Cor(grupo) : Cor(grupo).WithAlpha(70),
                    IsAntialias = true };
                canvas.DrawRect(cx, topo, w, altura, p);
                cx += w;
            }
            if (b.Destaque)
            {
                // moldura fina na barra em destaque
                using var pM = new SKPaint { Color = tinta, IsAntialias = true,
                    Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f * escala };
                // The outline runs from the left margin to cx, so it wraps all of the drawn
                // segments.
                canvas.DrawRect(area.Left + margem, topo, cx - area.Left - margem, altura, pM);
            }
            double total = b.Partes.Sum(p => p.Valor);
            canvas.DrawText("R$ " + total.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")),
                cx + 6 * escala, topo + altura / 2 + 4 * escala,
                SKTextAlign.Left, fonte, b.Passa ? pTinta : pApagado);
        }
        if (barras.Count > limite)
            canvas.DrawText($"… e mais {barras.Count - limite} na lista ao lado", area.Left + margem,
                area.Bottom - margem / 2, SKTextAlign.Left, fonte, pApagado);
    }

    private static string Cortar(string s, SKFont fonte, float largura)
    {
        // Cuts one character at a time until the text plus "…" fits. It keeps at least 4
        // characters, so the result can still be too wide.
        if (fonte.MeasureText(s) <= largura) return s;
        while (s.Length > 4 && fonte.MeasureText(s + "…") > largura) s = s[..^1];
        return s + "…";
    }
}
