/*
 * Draws a 2D frame model onto any SkiaSharp canvas in one of several view modes: plain geometry
 * with dimension lines, utilization colors, deformed shape, axial force, bending moment, support
 * reactions or wind pressures. It can also draw a catalog roof truss on its own. Desenhar fits the
 * node bounding box into the target rectangle, keeps that fit in _ultimo, and hands a
 * coordinate-mapping closure plus one shared set of paints and fonts to per-mode helpers, each of
 * which sets the paint color and width it needs. BarraEm reuses _ultimo to hit-test screen points,
 * so it only answers after a Desenhar call that got far enough to fit the model. Settable
 * properties are read at draw time.
 */
using System.Globalization;
using NordaVex.Core.Building;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;
using NordaVex.Structural.Model;
using SkiaSharp;

namespace NordaVex.App.Structural;

/// <summary>
/// Desenha um pórtico num SKCanvas qualquer, sem depender da interface.
/// </summary>
public sealed class PorticoRenderer
{
    /// <summary>
    /// Screen padding in pixels kept on every side when fitting the model. The axial-force legends
    /// also use it as the y position of their third text line.
    /// </summary>
    private const float Margem = 46f;
    /// <summary>
    /// Fit from the last Desenhar that reached a valid scale. It is null before any drawing and
    /// after a call that returned early; DesenharTesoura never sets it.
    /// </summary>
    private Enquadramento? _ultimo;

    /// <summary>
    /// Multiplier applied to displacements in Deformacao mode. Any value at or below 1e-9,
    /// including the default 0, makes DesenharDeformada pick an automatic scale.
    /// </summary>
    public double EscalaDaDeformacao { get; set; }
    /// <summary>Mapa id-da-barra → aproveitamento (força ÷ resistência), quando o modo é Aproveitamento.</summary>
    public IReadOnlyDictionary<int, double>? Aproveitamentos { get; set; }

    /// <summary>(tração, compressão) por barra: a envoltória que vale para o projeto, quando não há caso único selecionado.</summary>
    public IReadOnlyDictionary<int, (double tracao, double compressao)>? EnvoltoriaNormal { get; set; }
    /// <summary>
    /// When true, every node is drawn as a dot labelled with its Id, on top of whatever the chosen
    /// mode drew.
    /// </summary>
    public bool MostrarNos { get; set; }

    /// <summary>
    /// Only used when LimparFundo is true.
    /// </summary>
    public SKColor Fundo { get; set; } = SKColors.White;
    public SKColor Tinta { get; set; } = new(34, 38, 51);
    /// <summary>
    /// Muted color for background geometry in result modes, for dimension lines and for the truss
    /// support triangles.
    /// </summary>
    public SKColor Apagado { get; set; } = new(153, 159, 176);
    /// <summary>
    /// Shared by the highlighted-bar halo, the deformed shape, the moment diagram, reactions, node
    /// markers and the banner.
    /// </summary>
    public SKColor Destaque { get; set; } = new(232, 80, 10);
    /// <summary>
    /// Tracao and Compressao color only the axial-force views; the wind view uses its own color
    /// literals, so changing these does not recolor wind arrows.
    /// </summary>
    public SKColor Tracao { get; set; } = new(30, 111, 217);
    public SKColor Compressao { get; set; } = new(209, 48, 48);
    /// <summary>
    /// Only read in the default branch of the mode switch.
    /// </summary>
    public bool MostrarCotas { get; set; } = true;
    /// <summary>
    /// When false, both Desenhar and DesenharTesoura paint over whatever is already on the canvas.
    /// </summary>
    public bool LimparFundo { get; set; } = true;

    /// <summary>
    /// Galpao and CasoDoVento must both be set for the wind view to draw arrows; with either null
    /// it shows only gray bars.
    /// </summary>
    public GalpaoEstrutural.ModeloDoGalpao? Galpao { get; set; }
    public CasoDeVento? CasoDoVento { get; set; }
    /// <summary>A barra realçada, mostrada em cor de destaque e mais espessa.</summary>
    public int? BarraRealcada { get; set; }
    /// <summary>Faixa de informação desenhada sobre o canvas.</summary>
    public string? Faixa { get; set; }

    /// <summary>
    /// Desenha o pórtico enquadrado na área indicada, no modo de vista pedido.
    /// Sem resultado, o modo de esforços mostra só a geometria.
    /// </summary>
    public void Desenhar(SKCanvas canvas, SKRect area, Frame2D modelo, ResultadoDaAnalise? resultado, ModoDeVista modo)
    {
        // Clearing happens before the empty-model check, so an empty model still leaves a cleared
        // canvas.
        if (LimparFundo)
        {
            canvas.Clear(Fundo);
        }
        // Reset first so a call that bails out cannot leave a stale fit behind for BarraEm.
        _ultimo = null;
        if (modelo.Nos.Count == 0)
        {
            return;
        }

        // Bounding box in model units; its center is later mapped to the center of the area.
        var minX = modelo.Nos.Min(n => n.X);
        var maxX = modelo.Nos.Max(n => n.X);
        var minY = modelo.Nos.Min(n => n.Y);
        var maxY = modelo.Nos.Max(n => n.Y);
        // Vão e altura nunca são zero: uma viga sozinha tem altura zero.
        var vaoX = Math.Max(maxX - minX, 1e-6);
        var vaoY = Math.Max(maxY - minY, 1e-6);

        // Pixels per model unit, one candidate per axis. Example: area 800×600 with a 20 × 8 span
        // gives escalaX = (800 − 92) / 20 = 35.4 and escalaY = (600 − 92) / 8 = 63.5. The smaller
        // one, 35.4, is used for both axes so the shape is not distorted, and the model ends up
        // centered vertically with spare room.
        var escalaX = (area.Width - 2 * Margem) / vaoX;
        var escalaY = (area.Height - 2 * Margem) / vaoY;
        var escala = (float)Math.Min(escalaX, escalaY);
        // The scale is zero or negative when the area is no larger than the two margins. Returning
        // here keeps _ultimo null, and nothing but the background is drawn.
        if (!float.IsFinite(escala) || escala <= 0)
        {
            return;
        }

        // Stored for BarraEm before any drawing, so hit-testing works even if a helper throws
        // afterwards.
        var e = new Enquadramento(area.MidX, area.MidY, (minX + maxX) / 2, (minY + maxY) / 2, escala);
        _ultimo = e;
        // Eixo vertical invertido: o Frame2D põe y para cima.
        SKPoint S(double x, double y) => e.Tela(x, y);

        // This paint is shared and mutated by every helper; each one sets the Color and
        // StrokeWidth it needs instead of relying on what a previous step left.
        using var traco = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f
        };
        using var cheio = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        // Size 11, horizontal scale 1, no skew; fonteMiuda is the same at size 9 for the denser
        // diagram and node labels.
        using var fonte = new SKFont(SKTypeface.Default, 11, 1, 0);
        using var fonteMiuda = new SKFont(SKTypeface.Default, 9, 1, 0);

        // A barra selecionada no modelo se mostra em cor de destaque, sem mexer no que está desenhado.
        var realcada = modelo.Barras.FirstOrDefault(b => b.Id == BarraRealcada);
        // A null BarraRealcada or an id not in the model leaves realcada null and draws no halo.
        // The halo is drawn before the mode so the mode's own lines sit on top of it.
        if (realcada != null)
        {
            // Translucent and 11 px wide, so it reads as a glow around the bar rather than
            // replacing its color.
            traco.Color = Destaque.WithAlpha(90);
            traco.StrokeWidth = 11;
            traco.StrokeCap = SKStrokeCap.Round;
            canvas.DrawLine(S(realcada.Inicio.X, realcada.Inicio.Y), S(realcada.Fim.X, realcada.Fim.Y), traco);
            // Restores the default square-less cap so the mode's lines are not drawn with rounded
            // ends.
            traco.StrokeCap = SKStrokeCap.Butt;
        }

        // Result-based modes receive resultado as is, and each of them handles a null result
        // itself.
        switch (modo)
        {
            case ModoDeVista.Aproveitamento:
                DesenharAproveitamento(canvas, modelo, S, traco, cheio, fonte);
                break;
            case ModoDeVista.Deformacao:
                DesenharDeformada(canvas, modelo, resultado, S, traco, cheio, fonte);
                break;
            case ModoDeVista.Normal:
                DesenharNormal(canvas, modelo, resultado, S, traco, cheio, fonteMiuda);
                break;
            case ModoDeVista.Momento:
                DesenharMomento(canvas, modelo, resultado, S, traco, cheio, fonteMiuda);
                break;
            case ModoDeVista.Reacoes:
                DesenharBarras(canvas, modelo, S, traco, Tinta, 2f);
                DesenharReacoes(canvas, resultado, S, traco, cheio, fonte);
                break;
            case ModoDeVista.Vento:
                DesenharVento(canvas, modelo, S, traco, cheio, fonte, fonteMiuda);
                break;
            default:
                // Any ModoDeVista value not listed above falls here and shows bare geometry, with
                // dimensions when MostrarCotas is set.
                DesenharBarras(canvas, modelo, S, traco, Tinta, 2f);
                if (MostrarCotas)
                    DesenharCotas(canvas, modelo, S, traco, cheio, fonte);
                break;
        }

        // Nas reações, as setas tomam o lugar dos símbolos de apoio.
        if (modo != ModoDeVista.Reacoes)
            DesenharApoios(canvas, modelo, S, traco, cheio);

        // Nodes and the banner are drawn last so they stay on top of every mode.
        if (MostrarNos)
            DesenharNos(canvas, modelo, S, cheio, fonteMiuda);

        if (!string.IsNullOrEmpty(Faixa))
            DesenharFaixa(canvas, area, cheio, fonte);
    }

    /// <summary>
    /// A barra do modelo mais próxima de um ponto da tela, para escolher a barra
    /// de uma tabela de resultados clicando no desenho. Sem tolerância bastante,
    /// não responde, senão clicar num lugar vazio escolheria a barra mais longe.
    /// </summary>
    public Barra? BarraEm(Frame2D modelo, SKPoint tela, float raio = 8f)
    {
        // Without a fit from the last Desenhar there is no way to map model points to the screen.
        if (_ultimo is not { } e)
        {
            return null;
        }

        Barra? melhor = null;
        // Starting the best distance at raio makes raio the acceptance tolerance. Because the test
        // is <=, a later bar at the same distance wins. Example: bars at 5 px and then 3 px return
        // the second; if all are farther than 8 px the result is null.
        var melhorDistancia = (double)raio;
        foreach (var b in modelo.Barras)
        {
            // Distances are measured in screen pixels with the last fit, so the model passed in
            // should be the one drawn last.
            var d = DistanciaAoSegmento(tela, e.Tela(b.Inicio.X, b.Inicio.Y), e.Tela(b.Fim.X, b.Fim.Y));
            if (d <= melhorDistancia)
            {
                melhorDistancia = d;
                melhor = b;
            }
        }
        return melhor;
    }

    /// <summary>
    /// Projects p onto the line through a and b and clamps the parameter t to [0, 1], so past
    /// either end the distance is to the nearer endpoint. Example: a = (0,0), b = (10,0), p =
    /// (15,3) gives t = 1.5 clamped to 1, and a distance of √(25 + 9) ≈ 5.83.
    /// </summary>
    private static double DistanciaAoSegmento(SKPoint p, SKPoint a, SKPoint b)
    {
        var vx = (double)(b.X - a.X);
        var vy = (double)(b.Y - a.Y);
        var comprimento2 = vx * vx + vy * vy;
        // A segment shorter than about 3e-5 px is treated as the point a, which also avoids
        // dividing by zero below.
        if (comprimento2 < 1e-9)
        {
            return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        }
        var t = Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / comprimento2, 0, 1);
        var dx = a.X + vx * t - p.X;
        var dy = a.Y + vy * t - p.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Desenha a treliça de telhado vinda do catálogo, enquadrada na área indicada,
    /// com os apoios marcados por triângulos.
    /// </summary>
    public void DesenharTesoura(SKCanvas canvas, SKRect area, TrussGeometry g, float margem = 10f, float espessura = 1f)
    {
        if (LimparFundo)
        {
            canvas.Clear(Fundo);
        }
        // An empty truss leaves only the cleared background.
        if (g.EhVazia)
        {
            return;
        }

        // A base vai até y = 0 e a altura tem um mínimo, para uma treliça rasa não esticar.
        var baseY = Math.Min(0, g.MinY);
        // Example: a nearly flat truss with MinY = 0 and MaxY = 0.01 is framed as if it were 0.05
        // tall, so it is not stretched to fill the whole height.
        var topoY = Math.Max(g.MaxY, 0.05);
        var larguraReal = Math.Max(g.MaxX - g.MinX, 1e-6);
        var alturaReal = Math.Max(topoY - baseY, 1e-6);
        // Six extra pixels of height are reserved for the support triangles under the base. The
        // smaller of the two axis scales keeps the proportions.
        var e = Math.Min((area.Width - 2 * margem) / larguraReal, (area.Height - 2 * margem - 6) / alturaReal);
        // Checked after casting to float, matching the float scale passed to Enquadramento.
        if (!float.IsFinite((float)e) || e <= 0)
        {
            return;
        }

        // This fit is local and not stored in _ultimo, so BarraEm keeps referring to the last
        // Desenhar.
        var enquadre = new Enquadramento(
            area.MidX,
            // O centro sobe um pouco para deixar espaço aos apoios embaixo.
            area.MidY - 3f,
            (g.MinX + g.MaxX) / 2,
            (baseY + topoY) / 2,
            (float)e);

        using var traco = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = Tinta,
            StrokeCap = SKStrokeCap.Round
        };
        foreach (var b in g.Barras)
        {
            // Width factor by kind: diagonals 1.8, viga 3.2, anything else 1, all multiplied by
            // espessura.
            traco.StrokeWidth = espessura * (b.Especie switch
            {
                EspecieDeBarra.Diagonal => 1.8f,
                EspecieDeBarra.Viga => 3.2f,
                _ => 1f
            });
            // A mísula se destaca mais espessa.
            if (b.GrupoEfetivo.StartsWith("Mísula", StringComparison.OrdinalIgnoreCase))
            {
                // Overrides the kind-based width whatever Especie is.
                traco.StrokeWidth = 5f * espessura;
            }
            // b.A and b.B are indices into g.Nos.
            canvas.DrawLine(enquadre.Tela(g.Nos[b.A].X, g.Nos[b.A].Y),
                enquadre.Tela(g.Nos[b.B].X, g.Nos[b.B].Y), traco);
        }

        using var apoio = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Apagado };
        // Each support gets a filled triangle whose apex sits espessura px below the node, with a
        // base 8 × espessura wide and 7 × espessura below the node.
        foreach (var no in g.Apoios)
        {
            var p = enquadre.Tela(g.Nos[no].X, g.Nos[no].Y);
            using var triangulo = new SKPathBuilder();
            triangulo.MoveTo(p.X, p.Y + espessura);
            triangulo.LineTo(p.X - 4 * espessura, p.Y + 7 * espessura);
            triangulo.LineTo(p.X + 4 * espessura, p.Y + 7 * espessura);
            triangulo.Close();
            // Detach turns the builder into a path that can be drawn; both are disposed at the end
            // of each iteration.
            using var forma = triangulo.Detach();
            canvas.DrawPath(forma, apoio);
        }
    }

    /// <summary>
    /// Draws every bar in one color, with width set by role: columns get the base width + 1 and
    /// beams + 2. The width is restored at the end so callers see the base width again.
    /// </summary>
    private void DesenharBarras(SKCanvas canvas, Frame2D modelo, Func<double, double, SKPoint> tela, SKPaint traco, SKColor cor, float espessura)
    {
        traco.Color = cor;
        traco.StrokeWidth = espessura;
        foreach (var b in modelo.Barras)
        {
            traco.StrokeWidth = b.Papel switch
            {
                PapelDaBarra.Pilar => espessura + 1,
                PapelDaBarra.Viga => espessura + 2,
                _ => espessura
            };
            canvas.DrawLine(tela(b.Inicio.X, b.Inicio.Y), tela(b.Fim.X, b.Fim.Y), traco);
        }
        traco.StrokeWidth = espessura;
    }

    /// <summary>
    /// The symbol depends on the node's restraints: rotation fixed gives a clamped base with
    /// hatching; otherwise a triangle, with two rollers if X is free or a ground line if X is
    /// fixed. Nodes with no restraint are skipped.
    /// </summary>
    private void DesenharApoios(SKCanvas canvas, Frame2D modelo, Func<double, double, SKPoint> tela, SKPaint traco, SKPaint cheio)
    {
        traco.Color = Tinta;
        traco.StrokeWidth = 1.6f;
        cheio.Color = Tinta;
        foreach (var no in modelo.Nos)
        {
            if (!no.Apoio.AlgumTravado)
            {
                continue;
            }

            var p = tela(no.X, no.Y);
            if (no.Apoio.Rz)
            {
                // Engaste: linha de base com hachura.
                canvas.DrawLine(p.X - 13, p.Y + 3, p.X + 13, p.Y + 3, traco);
                // dx takes the values −12, −7, −2, 3 and 8, giving five hatch strokes, each
                // running 5 px right and 8 px down from the base line.
                for (var dx = -12; dx <= 8; dx += 5)
                    canvas.DrawLine(p.X + dx, p.Y + 3, p.X + dx + 5, p.Y + 11, traco);
            }
            else
            {
                using var triangulo = new SKPathBuilder();
                triangulo.MoveTo(p.X, p.Y);
                triangulo.LineTo(p.X - 9, p.Y + 13);
                triangulo.LineTo(p.X + 9, p.Y + 13);
                triangulo.Close();
                using var forma = triangulo.Detach();
                canvas.DrawPath(forma, traco);
                // X not restrained means the support slides horizontally, shown by the two roller
                // circles under the triangle.
                if (!no.Apoio.X)
                {
                    canvas.DrawCircle(p.X - 5, p.Y + 16, 3, traco);
                    canvas.DrawCircle(p.X + 5, p.Y + 16, 3, traco);
                }
                else
                {
                    canvas.DrawLine(p.X - 12, p.Y + 13, p.X + 12, p.Y + 13, traco);
                }
            }
        }
    }

    /// <summary>
    /// A 2.5 px dot per node, with its Id written 4 px up and to the right.
    /// </summary>
    private void DesenharNos(SKCanvas canvas, Frame2D modelo, Func<double, double, SKPoint> tela, SKPaint cheio, SKFont fonte)
    {
        cheio.Color = Destaque;
        foreach (var no in modelo.Nos)
        {
            var p = tela(no.X, no.Y);
            canvas.DrawCircle(p, 2.5f, cheio);
            canvas.DrawText(no.Id.ToString(), p.X + 4, p.Y - 4, SKTextAlign.Left, fonte, cheio);
        }
    }

    /// <summary>
    /// Recomputes the node bounds itself. Desenhar only reaches this with at least one node, so Min
    /// and Max have values.
    /// </summary>
    private void DesenharCotas(SKCanvas canvas, Frame2D modelo, Func<double, double, SKPoint> tela, SKPaint traco, SKPaint cheio, SKFont fonte)
    {
        traco.Color = Apagado;
        traco.StrokeWidth = 1f;
        cheio.Color = Apagado;
        var minX = modelo.Nos.Min(n => n.X);
        var maxX = modelo.Nos.Max(n => n.X);
        var minY = modelo.Nos.Min(n => n.Y);
        var maxY = modelo.Nos.Max(n => n.Y);

        // Vão: cota horizontal abaixo do galpão.
        var a = tela(minX, minY);
        var b = tela(maxX, minY);
        // The span line sits 32 px below the bottom of the model on screen, since screen y grows
        // downward.
        var yCota = Math.Max(a.Y, b.Y) + 32;
        canvas.DrawLine(a.X, yCota, b.X, yCota, traco);
        canvas.DrawLine(a.X, yCota - 4, a.X, yCota + 4, traco);
        canvas.DrawLine(b.X, yCota - 4, b.X, yCota + 4, traco);
        // Formatted with up to two decimals in the current culture, e.g. 20 gives "20 m" and 7.456
        // gives "7.46 m".
        canvas.DrawText($"{maxX - minX:0.##} m", (a.X + b.X) / 2, yCota - 6, SKTextAlign.Center, fonte, cheio);

        // Altura: cota vertical à esquerda.
        var c = tela(minX, minY);
        var d = tela(minX, maxY);
        // The height line sits 26 px to the left of the leftmost edge of the model.
        var xCota = Math.Min(c.X, d.X) - 26;
        canvas.DrawLine(xCota, c.Y, xCota, d.Y, traco);
        canvas.DrawLine(xCota - 4, c.Y, xCota + 4, c.Y, traco);
        canvas.DrawLine(xCota - 4, d.Y, xCota + 4, d.Y, traco);
        // Save and Restore limit the rotation to this label, so later drawing is not turned.
        canvas.Save();
        // Turning −90° about the label point makes the text read bottom to top along the vertical
        // line.
        canvas.RotateDegrees(-90, xCota - 6, (c.Y + d.Y) / 2);
        canvas.DrawText($"{maxY - minY:0.##} m", xCota - 6, (c.Y + d.Y) / 2 - 4, SKTextAlign.Center, fonte, cheio);
        canvas.Restore();
    }

    /// <summary>
    /// The pill is as wide as the text plus 20 px, 20 px tall, centered horizontally and 10 px
    /// above the bottom of the area. The caller has already checked that Faixa is not empty.
    /// </summary>
    private void DesenharFaixa(SKCanvas canvas, SKRect area, SKPaint cheio, SKFont fonte)
    {
        var largura = fonte.MeasureText(Faixa!) + 20;
        var faixa = new SKRect(area.MidX - largura / 2, area.Bottom - 30, area.MidX + largura / 2, area.Bottom - 10);
        cheio.Color = Destaque.WithAlpha(40);
        canvas.DrawRoundRect(faixa, 4, 4, cheio);
        cheio.Color = Destaque;
        canvas.DrawText(Faixa!, area.MidX, faixa.Bottom - 6, SKTextAlign.Center, fonte, cheio);
    }

    /// <summary>Verde até a metade da resistência, passando a âmbar até 90 %, a laranja até 100 % e vermelho acima.</summary>
    public static SKColor CorDoAproveitamento(double taxa)
    {
        var verde = new SKColor(46, 158, 79);
        var ambar = new SKColor(224, 168, 16);
        var laranja = new SKColor(232, 106, 16);
        var vermelho = new SKColor(209, 48, 48);
        // The cut sits just above 1 so a ratio of exactly 1, or one with rounding noise, stays
        // orange instead of turning red. Negative ratios fall into the green branch.
        if (taxa > 1.000000001)
        {
            return vermelho;
        }
        if (taxa <= 0.5)
        {
            return verde;
        }
        if (taxa <= 0.9)
        {
            // Example: 0.7 gives t = (0.7 − 0.5) / 0.4 = 0.5, halfway between green and amber,
            // which is (135, 163, 47) after the byte cast truncates.
            return Misturar(verde, ambar, (taxa - 0.5) / 0.4);
        }
        // From 0.9 up to 1 the color goes amber to orange; at exactly 1, t = 1 and the result is
        // pure orange.
        return Misturar(ambar, laranja, (taxa - 0.9) / 0.1);
    }

    /// <summary>
    /// Linear blend per channel, with t clamped to [0, 1]. The casts truncate, and the
    /// three-argument SKColor constructor gives an opaque color.
    /// </summary>
    private static SKColor Misturar(SKColor a, SKColor b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return new SKColor(
            (byte)(a.Red + (b.Red - a.Red) * t),
            (byte)(a.Green + (b.Green - a.Green) * t),
            (byte)(a.Blue + (b.Blue - a.Blue) * t));
    }

    private void DesenharAproveitamento(SKCanvas canvas, Frame2D modelo, Func<double, double, SKPoint> tela, SKPaint traco, SKPaint cheio, SKFont fonte)
    {
        // Without a utilization map the bars are drawn plain and no color scale is shown.
        if (Aproveitamentos == null)
        {
            DesenharBarras(canvas, modelo, tela, traco, Tinta, 2f);
            return;
        }
        Barra? pior = null;
        // Starting at −1 makes the first bar the worst one at once. The label below still needs a
        // ratio above 0.
        var maior = -1d;
        foreach (var b in modelo.Barras)
        {
            // Bars missing from the map count as 0 and are drawn green.
            var taxa = Aproveitamentos.GetValueOrDefault(b.Id);
            traco.Color = CorDoAproveitamento(taxa);
            traco.StrokeWidth = b.Papel switch
            {
                PapelDaBarra.Pilar => 4f,
                PapelDaBarra.Viga => 5f,
                _ => 3f
            };
            canvas.DrawLine(tela(b.Inicio.X, b.Inicio.Y), tela(b.Fim.X, b.Fim.Y), traco);
            if (taxa > maior)
            {
                maior = taxa;
                pior = b;
            }
        }
        // A barra mais carregada vem rotulada com a taxa: é por ela que se começa a leitura.
        if (pior != null && maior > 0)
        {
            var meio = tela((pior.Inicio.X + pior.Fim.X) / 2, (pior.Inicio.Y + pior.Fim.Y) / 2);
            cheio.Color = CorDoAproveitamento(maior);
            // P0 prints a whole percentage in the current culture, e.g. 0.873 becomes about "87
            // %". The label uses the bar's own color.
            canvas.DrawText($"{maior:P0}", meio.X + 6, meio.Y - 6, SKTextAlign.Left, fonte, cheio);
        }
        DesenharEscalaDeCores(canvas, cheio, fonte);
    }

    /// <summary>
    /// The strip runs from 0 to 110 %, so the red part past 100 % is visible. The tick positions
    /// divide by 1.10 to match: 100 % lands at 150 / 1.10 ≈ 136 px from x0 and 50 % at about 68 px.
    /// </summary>
    private void DesenharEscalaDeCores(SKCanvas canvas, SKPaint cheio, SKFont fonte)
    {
        const int passos = 150;
        float largura = 150, x0 = 12, y0 = 12;
        for (var i = 0; i < passos; i++)
        {
            cheio.Color = CorDoAproveitamento(1.10 * i / passos);
            // Each 1 px slice is widened by 0.2 px so it overlaps the next one.
            canvas.DrawRect(x0 + i * (largura / passos), y0, largura / passos + 0.2f, 8, cheio);
        }
        cheio.Color = Tinta;
        canvas.DrawText("0%", x0, y0 + 20, SKTextAlign.Left, fonte, cheio);
        canvas.DrawText("50%", x0 + 0.5f * largura / 1.10f, y0 + 20, SKTextAlign.Center, fonte, cheio);
        canvas.DrawText("100%", x0 + largura / 1.10f, y0 + 20, SKTextAlign.Center, fonte, cheio);
    }

    private void DesenharDeformada(SKCanvas canvas, Frame2D modelo, ResultadoDaAnalise? r, Func<double, double, SKPoint> tela, SKPaint traco, SKPaint cheio, SKFont fonte)
    {
        // The undeformed shape stays underneath, thin and gray, for comparison.
        DesenharBarras(canvas, modelo, tela, traco, Apagado, 1f);
        if (r == null)
        {
            return;
        }
        // Largest displacement magnitude over all nodes; with no entries it is 0 and nothing more
        // is drawn.
        var maxDesloc = r.Deslocamentos.Values.Select(d => Math.Sqrt(d.Ux * d.Ux + d.Uy * d.Uy)).DefaultIfEmpty(0).Max();
        if (maxDesloc < 1e-12)
        {
            return;
        }
        // Automatic scale: the largest displacement is drawn as 6 % of the horizontal span, which
        // is treated as at least 1. Example: span 20 and a peak of 0.02 give 0.06 × 20 / 0.02 =
        // 60, so the peak node moves 1.2 model units on screen.
        var escala = EscalaDaDeformacao > 1e-9
            ? EscalaDaDeformacao
            : 0.06 * Math.Max(modelo.Nos.Max(n => n.X) - modelo.Nos.Min(n => n.X), 1) / maxDesloc;
        traco.Color = Destaque;
        traco.StrokeWidth = 2f;
        foreach (var b in modelo.Barras)
        {
            // Expects every bar end node to have an entry in Deslocamentos.
            var di = r.Deslocamentos[b.Inicio.Id];
            var df = r.Deslocamentos[b.Fim.Id];
            canvas.DrawLine(tela(b.Inicio.X + di.Ux * escala, b.Inicio.Y + di.Uy * escala),
                tela(b.Fim.X + df.Ux * escala, b.Fim.Y + df.Uy * escala), traco);
        }
        cheio.Color = Tinta;
        // The scale is printed rounded to an integer, and the peak is multiplied by 1000 for the
        // millimetre figure.
        canvas.DrawText($"Deformada × {escala:0} — deslocamento máximo {maxDesloc * 1000:0.#} mm", 12, 18, SKTextAlign.Left, fonte, cheio);
    }

    private void DesenharNormal(SKCanvas canvas, Frame2D modelo, ResultadoDaAnalise? r, Func<double, double, SKPoint> tela, SKPaint traco, SKPaint cheio, SKFont fonte)
    {
        // Sem caso selecionado, vale a envoltória de todas as combinações últimas: cada barra na cor do esforço dominante.
        if (r == null && EnvoltoriaNormal != null)
        {
            DesenharEnvoltoriaNormal(canvas, modelo, tela, traco, cheio, fonte);
            return;
        }
        // With neither a result nor an envelope, only plain geometry is shown.
        if (r == null)
        {
            DesenharBarras(canvas, modelo, tela, traco, Tinta, 2f);
            return;
        }
        // Largest |NormalMedio| over the bars that have forces; bars without an entry count as 0.
        // It sets the width scale below.
        var max = modelo.Barras.Select(b => r.Esforcos.TryGetValue(b.Id, out var es) ? Math.Abs(es.NormalMedio) : 0).DefaultIfEmpty(1).Max();
        // When every force is zero, 1 avoids dividing by zero and all bars get the minimum width.
        if (max < 1e-9)
        {
            max = 1;
        }
        foreach (var b in modelo.Barras)
        {
            if (r.Esforcos.TryGetValue(b.Id, out var es))
            {
                // A value of 0 or above is drawn as tension. Width goes from 1.2 px to 5.2 px at
                // the maximum. Example: n = −30 with max 60 gives a red bar 3.2 px wide.
                var n = es.NormalMedio;
                traco.Color = n >= 0 ? Tracao : Compressao;
                traco.StrokeWidth = 1.2f + 4f * (float)(Math.Abs(n) / max);
                canvas.DrawLine(tela(b.Inicio.X, b.Inicio.Y), tela(b.Fim.X, b.Fim.Y), traco);
            }
        }
        // Leaves the shared paint at a normal width for anything drawn after this.
        traco.StrokeWidth = 2f;
        cheio.Color = Tracao;
        canvas.DrawText("tração", 12, 18, SKTextAlign.Left, fonte, cheio);
        cheio.Color = Compressao;
        canvas.DrawText("compressão", 12, 32, SKTextAlign.Left, fonte, cheio);
        cheio.Color = Tinta;
        canvas.DrawText($"N máximo: {max:0.#} kN", 12, Margem, SKTextAlign.Left, fonte, cheio);
    }

    /// <summary>
    /// A envoltória de normal: cada barra com a tração máxima de um lado e a
    /// compressão máxima do outro, cada uma na sua cor e com espessura proporcional.
    /// </summary>
    private void DesenharEnvoltoriaNormal(SKCanvas canvas, Frame2D modelo, Func<double, double, SKPoint> tela,
        SKPaint traco, SKPaint cheio, SKFont fonte)
    {
        // Gray bars underneath, so bars without an envelope entry still show.
        DesenharBarras(canvas, modelo, tela, traco, Apagado, 1f);
        // One maximum across tension and compression, so both sides share a width scale.
        var max = EnvoltoriaNormal!.Values.Select(v => Math.Max(v.tracao, v.compressao)).DefaultIfEmpty(1).Max();
        if (max < 1e-9)
        {
            max = 1;
        }
        foreach (var b in modelo.Barras)
        {
            if (!EnvoltoriaNormal.TryGetValue(b.Id, out var v))
            {
                continue;
            }
            var a = tela(b.Inicio.X, b.Inicio.Y);
            var c = tela(b.Fim.X, b.Fim.Y);
            var dx = c.X - a.X;
            var dy = c.Y - a.Y;
            // The screen length is used to build a unit perpendicular; bars shorter than 0.001 px
            // are skipped to avoid dividing by zero.
            var comprimento = MathF.Sqrt(dx * dx + dy * dy);
            if (comprimento < 0.001)
            {
                continue;
            }
            // Normal à barra na tela, para o lado da face: a tração de um lado,
            // a compressão do outro, cada uma pela sua cor.
            var nx = -dy / comprimento;
            var ny = dx / comprimento;
            if (v.tracao > 1e-6)
            {
                traco.Color = Tracao;
                traco.StrokeWidth = 1f + 3.5f * (float)(v.tracao / max);
                canvas.DrawLine(a.X + nx * 2.2f, a.Y + ny * 2.2f, c.X + nx * 2.2f, c.Y + ny * 2.2f, traco);
            }
            if (v.compressao > 1e-6)
            {
                traco.Color = Compressao;
                traco.StrokeWidth = 1f + 3.5f * (float)(v.compressao / max);
                canvas.DrawLine(a.X - nx * 2.2f, a.Y - ny * 2.2f, c.X - nx * 2.2f, c.Y - ny * 2.2f, traco);
            }
        }
        // Separate maxima for the legend text; with no entries both show 0.
        var maxTra = EnvoltoriaNormal.Values.Select(v => v.tracao).DefaultIfEmpty(0).Max();
        var maxComp = EnvoltoriaNormal.Values.Select(v => v.compressao).DefaultIfEmpty(0).Max();
        cheio.Color = Tracao;
        canvas.DrawText($"tração máxima: {maxTra:0.#} kN", 12, 18, SKTextAlign.Left, fonte, cheio);
        cheio.Color = Compressao;
        canvas.DrawText($"compressão máxima: {maxComp:0.#} kN", 12, 32, SKTextAlign.Left, fonte, cheio);
        cheio.Color = Tinta;
        canvas.DrawText("envoltória de todas as combinações últimas", 12, Margem, SKTextAlign.Left, fonte, cheio);
    }

    private void DesenharMomento(SKCanvas canvas, Frame2D modelo, ResultadoDaAnalise? r, Func<double, double, SKPoint> tela, SKPaint traco, SKPaint cheio, SKFont fonte)
    {
        // Bars are drawn thin and gray under the diagram.
        DesenharBarras(canvas, modelo, tela, traco, Apagado, 1.4f);
        if (r == null)
        {
            return;
        }
        // Largest MomentoMaximo over the bars; bars with no forces count as 0. A value below 1e-9
        // means there is no diagram to draw.
        var maxM = modelo.Barras.Select(b => r.Esforcos.TryGetValue(b.Id, out var es) ? es.MomentoMaximo : 0).DefaultIfEmpty(0).Max();
        if (maxM < 1e-9)
        {
            return;
        }
        // The largest moment is drawn at 10 % of the horizontal span, taken as at least 1.
        // Example: span 20 and a peak of 50 give 0.04, so a moment of 50 is offset 2 model units
        // from the bar.
        var escala = 0.1 * Math.Max(modelo.Nos.Max(n => n.X) - modelo.Nos.Min(n => n.X), 1) / maxM;
        traco.Color = Destaque;
        traco.StrokeWidth = 1.4f;
        foreach (var b in modelo.Barras)
        {
            // Bars with no entry or with a peak under 1e-9 get no diagram.
            if (!r.Esforcos.TryGetValue(b.Id, out var es) || es.MomentoMaximo < 1e-9)
            {
                continue;
            }
            var dx = b.Fim.X - b.Inicio.X;
            var dy = b.Fim.Y - b.Inicio.Y;
            var comprimento = Math.Sqrt(dx * dx + dy * dy);
            if (comprimento < 1e-12)
            {
                continue;
            }
            // Normal à barra, do lado em que o momento arqueia o eixo (convenção de sinais do Frame2D).
            var nx = -dy / comprimento;
            // The perpendicular is worked out in model coordinates (y up) before mapping to the
            // screen, so the sign of each section moment picks its side.
            var ny = dx / comprimento;
            using var curva = new SKPathBuilder();
            var primeiro = true;
            foreach (var sec in es.Secoes)
            {
                // sec.X is a distance from the bar's start in model units, so dividing by the bar
                // length gives the fraction along the bar.
                var fracao = sec.X / comprimento;
                var x = b.Inicio.X + dx * fracao + nx * sec.M * escala;
                var y = b.Inicio.Y + dy * fracao + ny * sec.M * escala;
                var p = tela(x, y);
                if (primeiro)
                {
                    curva.MoveTo(p);
                    primeiro = false;
                }
                else
                {
                    curva.LineTo(p);
                }
            }
            // Polyline through the section points; the two lines below join its ends back to the
            // bar. They index the first and last section, so es.Secoes must hold at least one
            // entry.
            using var forma = curva.Detach();
            canvas.DrawPath(forma, traco);
            // Fecha o diagrama nas pontas da barra.
            canvas.DrawLine(tela(b.Inicio.X, b.Inicio.Y),
                tela(b.Inicio.X + nx * es.Secoes[0].M * escala, b.Inicio.Y + ny * es.Secoes[0].M * escala), traco);
            canvas.DrawLine(tela(b.Fim.X, b.Fim.Y),
                tela(b.Fim.X + nx * es.Secoes[^1].M * escala, b.Fim.Y + ny * es.Secoes[^1].M * escala), traco);
        }
        cheio.Color = Tinta;
        canvas.DrawText($"Momento fletor — máximo {maxM:0.##} kN·m", 12, 18, SKTextAlign.Left, fonte, cheio);
    }

    /// <summary>
    /// Draws only reactions; the support symbols are skipped in this mode. With a null result only
    /// the bars remain.
    /// </summary>
    private void DesenharReacoes(SKCanvas canvas, ResultadoDaAnalise? r, Func<double, double, SKPoint> tela, SKPaint traco, SKPaint cheio, SKFont fonte)
    {
        if (r == null)
        {
            return;
        }
        traco.Color = Destaque;
        traco.StrokeWidth = 2f;
        cheio.Color = Destaque;
        foreach (var apoio in r.Reacoes)
        {
            var p = tela(apoio.No.X, apoio.No.Y);
            if (Math.Abs(apoio.Fy) > 1e-6)
            {
                var altura = 34f;
                // Screen y grows downward. A positive Fy puts the tail 34 px below the node, with
                // the head 6 px under the node pointing up; a negative Fy mirrors this above the
                // node. The force value is written beyond the tail.
                var ponta = apoio.Fy > 0 ? p.Y + altura : p.Y - altura;
                canvas.DrawLine(p.X, ponta, p.X, p.Y + (apoio.Fy > 0 ? 6 : -6), traco);
                Ponta(canvas, p.X, p.Y + (apoio.Fy > 0 ? 6 : -6), apoio.Fy > 0 ? -1 : 1, cheio);
                canvas.DrawText($"{Math.Abs(apoio.Fy):0.#} kN", p.X, ponta + (apoio.Fy > 0 ? 14 : -6), SKTextAlign.Center, fonte, cheio);
            }
            if (Math.Abs(apoio.Fx) > 1e-6)
            {
                // The tail sits 34 px on the side opposite the force, and the line stops 8 px from
                // the node. The label lies beyond the tail, aligned away from the node.
                var sentido = apoio.Fx > 0 ? -1 : 1;
                var de = p.X + sentido * 34;
                canvas.DrawLine(de, p.Y, p.X + sentido * 8, p.Y, traco);
                canvas.DrawText($"{Math.Abs(apoio.Fx):0.#} kN", de + sentido * 10, p.Y - 5, sentido < 0 ? SKTextAlign.Right : SKTextAlign.Left, fonte, cheio);
            }
            if (Math.Abs(apoio.Mz) > 1e-6)
            {
                // A moment reaction is shown only as text, 58 px below the node.
                canvas.DrawText($"M {Math.Abs(apoio.Mz):0.#} kN·m", p.X, p.Y + 58, SKTextAlign.Center, fonte, cheio);
            }
        }
    }

    /// <summary>
    /// Filled triangle with its tip at (x, y) and a base 8 px wide, 9 px back. A sentido of +1 puts
    /// the base above, so it points down; −1 points up.
    /// </summary>
    private static void Ponta(SKCanvas canvas, float x, float y, float sentido, SKPaint cheio)
    {
        using var seta = new SKPathBuilder();
        seta.MoveTo(x, y);
        seta.LineTo(x - 4, y - sentido * 9);
        seta.LineTo(x + 4, y - sentido * 9);
        seta.Close();
        using var forma = seta.Detach();
        canvas.DrawPath(forma, cheio);
    }

    /// <summary>
    /// Vento no galpão: cada setinha na normal da face, a sobrepressão em azul e a sucção em vermelho.
    /// O comprimento da seta é proporcional ao Cpe − Cpi de cada face.
    /// </summary>
    private void DesenharVento(SKCanvas canvas, Frame2D modelo, Func<double, double, SKPoint> tela, SKPaint traco, SKPaint cheio, SKFont fonte, SKFont fonteMiuda)
    {
        // O galpão em cinza atrás das setinhas.
        DesenharBarras(canvas, modelo, tela, traco, Apagado, 1.2f);
        // Both the shed model and a wind case are needed; without them only the gray bars remain.
        if (Galpao == null || CasoDoVento == null)
        {
            return;
        }
        var vento = Galpao.Vento;
        // Índice da geometria do galpão → barra do modelo.
        var barraDoIndice = new Dictionary<int, Barra>();
        foreach (var b in modelo.Barras)
        {
            // BarraDaGeometria goes from model bar id to geometry index; this loop inverts it. If
            // two bars share an index, the later one wins.
            if (Galpao.BarraDaGeometria.TryGetValue(b.Id, out var idx))
            {
                barraDoIndice[idx] = b;
            }
        }

        var cpi = CasoDoVento.Cpi;
        // Largest net coefficient |Cpe − Cpi| over all faces, used to scale arrow length. Example:
        // Cpe −0.8 and Cpi 0.2 give 1.0.
        var maior = vento.Faces.Select(f => Math.Abs(vento.Cpe(f, CasoDoVento) - cpi)).DefaultIfEmpty(1).Max();
        if (maior < 1e-9)
        {
            maior = 1;
        }
        var sobrepressao = new SKColor(30, 111, 217);
        var succao = new SKColor(209, 48, 48);

        foreach (var face in vento.Faces)
        {
            var cpe = vento.Cpe(face, CasoDoVento);
            var pressao = cpe - cpi;
            List<Barra> barras;
            // The two wall faces take the columns found by x position instead of the face's own
            // bar list.
            if (face.Tipo == TipoDeFace.ParedeEsquerda)
            {
                barras = PilaresDoLado(Galpao, true);
            }
            else if (face.Tipo == TipoDeFace.ParedeDireita)
            {
                barras = PilaresDoLado(Galpao, false);
            }
            else
            {
                // Geometry indices with no model bar are dropped.
                barras = face.Barras.Where(barraDoIndice.ContainsKey).Select(i => barraDoIndice[i]).ToList();
            }
            if (barras.Count == 0)
            {
                continue;
            }
            // A net value of 0 or above counts as overpressure (blue), below 0 as suction (red).
            var cor = pressao >= 0 ? sobrepressao : succao;
            traco.Color = cor;
            traco.StrokeWidth = 1.4f;
            cheio.Color = cor;
            // Comprimento da seta: de 10 a 36 px, proporcional à pressão líquida.
            var raio = 10f + 26f * (float)(Math.Abs(pressao) / maior);

            foreach (var b in barras)
            {
                // Três setas por barra: bastam para o olho ler o lado e a
                // direção, e em duas faces de pilar cabe isso sem sobrepor.
                var (nx, ny) = NormalParaFora(b, face);
                // k = 1, 2, 3 puts the arrows at the quarter points 0.25, 0.5 and 0.75 of the bar.
                for (var k = 1; k <= 3; k++)
                {
                    var frac = k / 4.0;
                    var pt = tela(b.Inicio.X + (b.Fim.X - b.Inicio.X) * frac, b.Inicio.Y + (b.Fim.Y - b.Inicio.Y) * frac);
                    // ny is subtracted because the normal is in model coordinates (y up) while
                    // screen y grows downward.
                    var ponta = new SKPoint(pt.X + (float)nx * raio, pt.Y - (float)ny * raio);
                    // Overpressure arrows run from outside onto the bar; suction arrows start at
                    // the bar and point outward.
                    if (pressao >= 0)
                        Seta(canvas, ponta, pt, traco, cheio);
                    else
                        Seta(canvas, pt, ponta, traco, cheio);
                }
            }

            // O valor da face, no meio do conjunto, ao lado da base da seta:
            // com sinal, para separar o que puxa do que comprime.
            var meio = barras[barras.Count / 2];
            // The label sits at the middle bar of the list (index 1 of 3, for example), pushed
            // raio + 12 px along its outward normal, with 4 px added so the text baseline is
            // centered.
            var (fnx, fny) = NormalParaFora(meio, face);
            var pMeio = tela((meio.Inicio.X + meio.Fim.X) / 2, (meio.Inicio.Y + meio.Fim.Y) / 2);
            var empurre = raio + 12;
            // Uses an explicit plus for positive values, the minus sign character for negative
            // ones, and Brazilian formatting, so −0.8 prints as "−0,80". " (ed.)" marks a
            // coefficient flagged as edited for this case.
            var rotulo = cpe.ToString("+0.00;−0.00;0.00", CultureInfo.GetCultureInfo("pt-BR"))
                + (vento.Editado(face, CasoDoVento) ? " (ed.)" : "");
            cheio.Color = Tinta;
            canvas.DrawText(rotulo, pMeio.X + (float)fnx * empurre, pMeio.Y - (float)fny * empurre + 4, SKTextAlign.Center, fonteMiuda, cheio);
        }

        cheio.Color = Tinta;
        // Legend in the corner: the case name and the reference pressure, then the meaning of each
        // arrow direction.
        canvas.DrawText($"{CasoDoVento.Nome} · q = {vento.Pressao:0.###} kN/m²", 12, 18, SKTextAlign.Left, fonte, cheio);
        cheio.Color = sobrepressao;
        canvas.DrawText("seta chegando: sobrepressão", 12, 32, SKTextAlign.Left, fonteMiuda, cheio);
        cheio.Color = succao;
        canvas.DrawText("seta saindo: sucção (Cpe − Cpi)", 12, 44, SKTextAlign.Left, fonteMiuda, cheio);
    }

    private static List<Barra> PilaresDoLado(GalpaoEstrutural.ModeloDoGalpao g, bool esquerdo)
    {
        // The left wall is the x of the first base and the right wall that of the last, so Bases
        // must not be empty. Columns match only when both ends lie within 1e-6 of that x.
        var x = esquerdo ? g.Bases[0].X : g.Bases[^1].X;
        return g.Pilares.Where(b => Math.Abs(b.Inicio.X - x) < 1e-6 && Math.Abs(b.Fim.X - x) < 1e-6).ToList();
    }

    /// <summary>Normal da barra, virada para o lado de fora da face.</summary>
    private static (double, double) NormalParaFora(Barra b, FaceDoVento face)
    {
        // Walls get fixed horizontal normals. Other faces rotate the bar direction 90°
        // counter-clockwise, giving (−dy, dx), then orient it. Example: a bar from (0,0) to (10,2)
        // gives about (−0.196, 0.981), already upward and kept; the same bar drawn from right to
        // left gives the flipped vector, which the ny < 0 branch turns back up.
        switch (face.Tipo)
        {
            case TipoDeFace.ParedeEsquerda:
                return (-1, 0);
            case TipoDeFace.ParedeDireita:
                return (1, 0);
            default:
                {
                    var dx = b.Fim.X - b.Inicio.X;
                    var dy = b.Fim.Y - b.Inicio.Y;
                    var c = Math.Sqrt(dx * dx + dy * dy);
                    // A zero-length bar has no direction, so it points straight up.
                    if (c < 1e-12)
                    {
                        return (0, 1);
                    }
                    var nx = -dy / c;
                    var ny = dx / c;
                    // |ny| < 0.2 means the bar is within about 11.5° of vertical, where "upward"
                    // cannot decide the side.
                    if (Math.Abs(ny) < 0.2)
                    {
                        // Barra quase vertical: a seta sai para o lado indicado pela face;
                        // sem essa indicação, fica o lado da própria normal.
                        var empuxo = face.NormalX != 0 ? Math.Sign(face.NormalX) : Math.Sign(nx);
                        if (nx * empuxo < 0)
                        {
                            return (-nx, -ny);
                        }
                    }
                    else if (ny < 0)
                    {
                        // Nas demais, a normal aponta para cima.
                        return (-nx, -ny);
                    }
                    return (nx, ny);
                }
        }
    }

    /// <summary>Seta de <paramref name="de"/> a <paramref name="para"/>, com a cabeça de tamanho constante.</summary>
    private static void Seta(SKCanvas canvas, SKPoint de, SKPoint para, SKPaint traco, SKPaint cheio)
    {
        canvas.DrawLine(de, para, traco);
        var dx = para.X - de.X;
        var dy = para.Y - de.Y;
        var c = MathF.Sqrt(dx * dx + dy * dy);
        if (c < 0.001f)
        {
            return;
        }
        var ux = dx / c;
        var uy = dy / c;
        using var ponta = new SKPathBuilder();
        ponta.MoveTo(para);
        ponta.LineTo(para.X - ux * 6 - uy * 3, para.Y - uy * 6 + ux * 3);
        ponta.LineTo(para.X - ux * 6 + uy * 3, para.Y - uy * 6 - ux * 3);
        ponta.Close();
        using var forma = ponta.Detach();
        canvas.DrawPath(forma, cheio);
    }

    /// <summary>
    /// Uniform-scale map from model to screen: the model point (MeioX, MeioY) lands on (CentroX,
    /// CentroY), and y is flipped. Example: CentroY 300, MeioY 4 and Escala 35.4 map y = 8 to 300 −
    /// 4 × 35.4 = 158.4.
    /// </summary>
    private readonly record struct Enquadramento(float CentroX, float CentroY, double MeioX, double MeioY, float Escala)
    {
        public SKPoint Tela(double x, double y) =>
            new(CentroX + (float)((x - MeioX) * Escala), CentroY - (float)((y - MeioY) * Escala));
    }
}
