/*
 * Draws the computed result of the chosen load combination over the model and hides parts of the
 * model on screen only. DesenharResultado draws one of three things: the deformed shape, the
 * support reactions as arrows with text, or an internal force diagram along each bar. It returns
 * the caption line to show, or null when there is nothing to draw. Hidden parts are stored as
 * end-point geometry and loose node positions. Recalcular turns them into hidden bar and node
 * indexes and caches the result until the model reference or the visibility version changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using SkiaSharp;

namespace NordaVex.App.Structural.Livre;

public sealed partial class EditorLivreNaTela
{
    private string DesenharResultado(SKCanvas canvas, SKPaint traco, SKPaint cheio, SKFont fonte, CoresDoEditor cores)
    {
        // A different piece count from the bar count means the model's bars no longer match the
        // stored calculation, so nothing is drawn rather than mixing indexes.
        if (Calculado is null || Resultado is ResultadoNoDesenho.Nenhum ||
            Calculado.Trechos.Count != Modelo.Barras.Count)
            return null;

        var c = CombinacaoMostrada(Calculado);
        if (c is null) return null;
        // When no combination was picked, the caption marks the shown one as the most
        // unfavourable.
        var titulo = c.Combinacao.Nome + (CombinacaoDoResultado is null
            ? " (a mais desfavorável)" : "");
        switch (Resultado)
        {
            case ResultadoNoDesenho.Deformada:
            {
                // The largest node displacement magnitude sets the drawing scale; with no
                // displacements it is 0, which leads to the "sem deslocamento" caption.
                var maior = c.Deslocamentos.Values.Select(d => Math.Sqrt(d.Ux * d.Ux + d.Uy *
                    d.Uy + d.Uz * d.Uz)).DefaultIfEmpty(0).Max();
                if (maior < 1e-12) return titulo + " — sem deslocamento";
                // 60px é o quanto a deformação mais ampla aparece; o exagero só deixa o traço legível.
                var escala = 60 / Math.Max(Vista.Escala, 1e-9) / maior;
                // For example, with Vista.Escala 20 and maior 0.01, escala is 60 / 20 / 0.01 =
                // 300, so the 0.01 displacement is drawn 3 model units long, which is 60 px.
                traco.Color = cores.Destaque;
                traco.StrokeWidth = 2;
                for (var b = 0; b < Calculado.Trechos.Count; b++)
                {
                    // ultimo is reset per bar, so the pieces of one bar form one continuous
                    // polyline and separate bars are never joined.
                    SKPoint? ultimo = null;
                    foreach (var br in Calculado.Trechos[b])
                    {
                        var o = br.Inicio.Posicao; var p = br.Fim.Posicao;
                        var compr = (p - o).Comprimento; var eixo = (p - o).Normalizado();
                        // Só os nós do trecho valem no deslocamento; o giro entra de Hermite
                        // para a forma não saltar nos nós internos.
                        var d1 = c.Deslocamentos.GetValueOrDefault(br.Inicio.Id);
                        var d2 = c.Deslocamentos.GetValueOrDefault(br.Fim.Id);
                        var w1 = new Vetor3(d1.Ux, d1.Uy, d1.Uz); var w2 = new Vetor3(d2.Ux, d2.Uy, d2.Uz);
                        // The cross product of the node rotation with the piece axis gives the
                        // slope of the transverse displacement used as the Hermite end tangent.
                        var t1 = new Vetor3(d1.Rx, d1.Ry, d1.Rz).Vetorial(eixo);
                        var t2 = new Vetor3(d2.Rx, d2.Ry, d2.Rz).Vetorial(eixo);
                        // Each piece is sampled at 7 points; after the first piece the k = 0 point
                        // is skipped because it repeats the previous piece's end point.
                        for (var k = ultimo is null ? 0 : 1; k <= 6; k++)
                        {
                            var t = k / 6.0;
                            double h00 = 2 * t * t * t - 3 * t * t + 1, h10 = t * t * t - 2 * t * t + t;
                            double h01 = -2 * t * t * t + 3 * t * t, h11 = t * t * t - t * t;
                            // Cubic Hermite interpolation: the end displacements are weighted by
                            // h00 and h01, and the end tangents by h10 and h11 times the length.
                            // At t = 0 the value is exactly w1, and at t = 1 it is exactly w2.
                            var u = h00 * w1 + h10 * compr * t1 + h01 * w2 + h11 * compr * t2;
                            var pt = o + t * (p - o) + escala * u;
                            // A point that cannot be projected breaks the line, so no segment is
                            // drawn across it.
                            if (Vista.ProjetarXY(pt) is not (var x, var ytela))
                            {
                                ultimo = null;
                                continue;
                            }

                            var ponto = new SKPoint((float)x, (float)ytela);
                            if (ultimo is { } ant) canvas.DrawLine(ant, ponto, traco);
                            ultimo = ponto;
                        }
                    }
                }
                // The caption gives the largest displacement multiplied by 1000 and labelled mm.
                return titulo + $" — deslocamento máximo {maior * 1000:0.#} mm (ampliado)";

            }
            case ResultadoNoDesenho.Reacoes:
            {
                var azul = new SKColor(30, 111, 217);
                traco.Color = azul; cheio.Color = azul; traco.StrokeWidth = 1.6f;
                for (var i = 0; i < Modelo.Nos.Count; i++)
                {
                    var apoio = Modelo.Nos[i].Apoio;
                    // Only nodes with at least one restrained direction and an available reaction
                    // get an arrow and text.
                    if (!apoio.AlgumTravado || Calculado.Reacao(i, c) is not { } r) continue;
                    var no = Modelo.Nos[i].Posicao;
                    if (Vista.ProjetarXY(no) is not (var x, var yp)) continue;
                    if (r.Forca.Comprimento > 1e-6)
                        Seta(canvas, traco, no, r.Forca, 44);
                    // Fz is the vertical component, and H is the resultant of the X and Y
                    // components. The moment is added only above 0.001.
                    var texto = $"Fz {r.Forca.Z:0.0}  H {Math.Sqrt(r.Forca.X *
                        r.Forca.X + r.Forca.Y * r.Forca.Y):0.0} kN" +
                        (r.Momento.Comprimento > 0.001 ?
                            $"  M {r.Momento.Comprimento:0.0} kN·m" : "");
                    canvas.DrawText(texto, (float)x + 8, (float)yp + 30, SKTextAlign.Left, fonte, cheio);
                }
                return titulo + " — reações (setas: a força que o apoio faz na estrutura)";

            }
            default:
            {
                // Sections are fetched per piece index, which is the bar index because the counts
                // were checked at the start.
                var dados = Enumerable.Range(0, Calculado.Trechos.Count).Select(i =>
                    Calculado.Secoes(i, c)).ToList();
                // One global maximum over all bars sets the scale, so diagrams of different bars
                // can be compared; 50 px is the drawn height of that maximum.
                var maior = dados.SelectMany(s => s).Select(Valor).Select(Math.Abs).DefaultIfEmpty(0).Max();
                if (maior < 1e-9) return titulo + " — nulo";
                // 50px é o desenho do maior valor.
                var dz = 50 / Math.Max(Vista.Escala, 1e-9) / maior;
                for (var i = 0; i < Calculado.Trechos.Count; i++)
                {
                    var marcado = dados[i];
                    if (marcado.Count < 2) continue;
                    var b = Modelo.Barras[i];
                    var o = Modelo.Nos[b.A].Posicao;
                    var p = Modelo.Nos[b.B].Posicao;
                    var compr = Math.Max((p - o).Comprimento, 1e-12);
                    // A perpendicular do desenho: o segundo eixo local; no momento fraco, o terceiro.
                    var (_, eixo, eixo2) = Calculado.Trechos[i][0].Eixos();
                    var perpendicular = Resultado == ResultadoNoDesenho.MomentoFraco ? eixo2 : eixo;
                    // Moment diagrams are drawn with the opposite sign, so they fall on the
                    // tensioned side named in the caption.
                    var sinal = Resultado is ResultadoNoDesenho.MomentoForte or
                        ResultadoNoDesenho.MomentoFraco ? -1.0 : 1.0;
                    using var caminho = new SKPathBuilder();
                    var traco2 = false;
                    var pontos = new List<SKPoint>();
                    foreach (var s in marcado)
                    {
                        // s.X is the section position along the bar, so s.X / compr is the
                        // fraction between the end nodes A and B.
                        var ponto = o + s.X / compr * (p - o) + sinal * dz * Valor(s) * perpendicular;
                        if (Vista.ProjetarXY(ponto) is (var x, var y))
                            pontos.Add(new SKPoint((float)x, (float)y));
                    }
                    if (pontos.Count < 2
                        || Vista.ProjetarXY(o) is not (var x0, var y0)
                        || Vista.ProjetarXY(p) is not (var x1, var y1)) continue;
                    // The closed path runs from node A through every diagram point to node B,
                    // enclosing the area between the bar and the diagram.
                    caminho.MoveTo((float)x0, (float)y0);
                    foreach (var q in pontos) { caminho.LineTo(q); traco2 = true; }
                    caminho.LineTo((float)x1, (float)y1); caminho.Close();
                    if (!traco2) continue; using var path = caminho.Detach();
                    // Um sinal só por barra: o da média das seções do trecho.
                    var media = marcado.Average(Valor);
                    // Only the normal force is coloured by sign, using the mean of its sections:
                    // blue when the mean is at least 0, red otherwise. Other diagrams use the
                    // highlight colour.
                    var desenho = Resultado == ResultadoNoDesenho.Normal
                        ? (media >= 0 ? new SKColor(30, 111, 217) : new SKColor(209, 48, 48)) : cores.Destaque;
                    // The fill uses the same colour at alpha 45 of 255, so the bar stays visible
                    // under it.
                    cheio.Color = desenho.WithAlpha(45);
                    canvas.DrawPath(path, cheio);
                    traco.Color = desenho; traco.StrokeWidth = 1.2f; canvas.DrawPath(path, traco);
                    // O valor da maior seção, ao pé do ponto em que ela ocorre.
                    var pico = marcado.OrderByDescending(x => Math.Abs(Valor(x))).First();
                    // Small peaks get no label: with maior 100, a peak of 12 is below 15 and is
                    // skipped.
                    if (Math.Abs(Valor(pico)) <= 0.15 * maior) continue;
                    var pontoDoPico = o + pico.X / compr * (p - o) +
                        sinal * dz * Valor(pico) * perpendicular;
                    if (Vista.ProjetarXY(pontoDoPico) is not (var xo, var yo)) continue;
                    cheio.Color = desenho;
                    // Moment labels show the absolute value; other labels keep their sign.
                    canvas.DrawText($"{(sinal < 0 ? Math.Abs(Valor(pico)) : Valor(pico)):0.##}", (float)xo + 3, (float)yo - 3,
                        SKTextAlign.Left, fonte, cheio);
                }
                string que;
                que = Resultado switch
                {
                    ResultadoNoDesenho.Normal => "normal (azul tração, vermelho compressão)",
                    ResultadoNoDesenho.Cortante => "cortante Vy",
                    ResultadoNoDesenho.MomentoForte => "momento pelo eixo forte (lado tracionado)",
                    _ => "momento pelo eixo fraco (lado tracionado)",
                };
                return titulo + $" — {que}, máximo {maior:0.##} {Unidade}";
            }
        }
    }

    /// <summary>
    /// Draws an arrow whose tip is on the point, pointing along the force as seen on screen, with a
    /// shaft `comprimento` pixels long.
    /// </summary>
    private void Seta(SKCanvas canvas, SKPaint traco, Vetor3 ponta, Vetor3 forca, float comprimento)
    {
        if (forca.Comprimento < 1e-12 || Vista.ProjetarXY(ponta) is not (var x, var y)) return;
        var r = forca.Normalizado();
        // The screen direction comes from projecting a second point a short way back along the
        // force. This works under any view because the projection is not assumed to be linear.
        if (Vista.ProjetarXY(ponta - RaioDaGuia / Math.Max(Vista.Escala,
            1e-9) * r) is not (var xo, var yo)) return;
        var dx = x - xo; var dy = y - yo; var n = Math.Sqrt(dx * dx + dy * dy);
        // A force along the viewing direction projects to almost zero length, and no arrow is
        // drawn.
        if (n < 1e-9) return; dx /= n; dy /= n;
        canvas.DrawLine((float)(x - dx * comprimento), (float)(y - dy * comprimento), (float)x, (float)y, traco);
        // The two head strokes go back 7 px along the shaft and 4 px to each side of it.
        canvas.DrawLine((float)x, (float)y, (float)(x - dx * 7 - dy * 4), (float)(y - dy * 7 + dx * 4), traco);
        canvas.DrawLine((float)x, (float)y, (float)(x - dx * 7 + dy * 4), (float)(y - dy * 7 - dx * 4), traco);
    }

    private static readonly SKColor CorDoErro = new(211, 47, 47);
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    // A guia sobre um eixo: o ponto a T da origem, na direção do eixo.
    private readonly partial record struct GuiaDeEixo(Vetor3 Origem, Vetor3 Eixo, string Nome, double T)
    {
        public Vetor3 Ponto => Origem + T * Eixo;
    }

    /// <summary>Lê um número em pt-BR; o ponto também vale como vírgula.</summary>
    internal static bool LerNumero(string s, out double v) => double.TryParse(s.Replace('.', ','),
        NumberStyles.Float, Pt, out v) && double.IsFinite(v);

    internal static Vetor3? LerPonto(out string e, string texto) { e = texto; return default; }

    /// <summary>Nomes dos engates para a legenda.</summary>
    public static IReadOnlyList<(EngatesLivres, string)>
        NomesDosEngates { get; } =
        [
            (EngatesLivres.No, "Nó"),
            (EngatesLivres.Origem, "Origem (0; 0; 0)"),
            (EngatesLivres.Cruzamento, "Cruzamento de barras"),
            (EngatesLivres.Alinhamento, "Alinhamento com outro nó"),
            (EngatesLivres.Perpendicular, "Perpendicular à barra"),
            (EngatesLivres.Eixos, "Eixos X, Y, Z (pontilhado)"),
            (EngatesLivres.Prolongamento, "Prolongamento da barra"),
            (EngatesLivres.Meio, "Meio da barra"),
            (EngatesLivres.Tercos, "Terços da barra"),
            (EngatesLivres.NaBarra, "Ponto na barra")
        ];

    // O escondido sai só da tela, não do modelo. Esconder pelo segmento guarda a geometria,
    // e não o número da barra.

    public bool HaOcultos
    {
        // Counts stored entries, without recalculating, so it stays true even when no current bar
        // or node matches them.
        get { return _segmentosOcultos.Count > 0 || _nosSoltosOcultos.Count > 0; }
    }

    /// <summary>Quantas barras estão escondidas.</summary>
    public int BarrasOcultas
    {
        get
        {
            Recalcular();
            return _barrasOcultas.Count;
        }
    }

    public bool BarraVisivel(int i)
    {
        Recalcular();
        return !_barrasOcultas.Contains(i);
    }

    public bool NoVisivel(int i)
    {
        Recalcular();
        return !_nosOcultos.Contains(i);
    }

    /// <summary>Refaz o que está escondido. Cache pela referência do modelo e pela versão.</summary>
    private void Recalcular()
    {
        // Skips the work while the model reference and the version are unchanged; Esconder and
        // MostrarTudo bump the version.
        if (ReferenceEquals(_visibilidadeDe, Modelo) && _versaoCalculada == _versaoDaVisibilidade) return;
        _visibilidadeDe = Modelo;
        _versaoCalculada = _versaoDaVisibilidade;
        // Every bar that EditorLivre.BarrasSobre returns for a stored segment is hidden. The match
        // is by geometry, so it survives bar renumbering.
        var barrasOcultas = _segmentosOcultos.SelectMany(s => EditorLivre.BarrasSobre(Modelo, s.Item1, s.Item2))
            .ToHashSet();
        var nosOcultos = new HashSet<int>();
        for (var i = 0; i < Modelo.Nos.Count; i++)
        {
            var deles = Enumerable.Range(0, Modelo.Barras.Count).Where(b =>
                Modelo.Barras[b].Toca(i)).ToList();
            // A node on bars is hidden only when all of its bars are hidden. A loose node is
            // hidden when it lies within 1e-4 of a stored position.
            if ((deles.Count > 0 ? deles.All(barrasOcultas.Contains) : _nosSoltosOcultos.Any(p =>
                    (p - Modelo.Nos[i].Posicao).Comprimento < 1e-4))) nosOcultos.Add(i);
        }

        _barrasOcultas = barrasOcultas; _nosOcultos = nosOcultos;
    }

    private void Esconder(IEnumerable<int> barras, IEnumerable<int> nosSoltos)
    {
        var m = Modelo;
        // Out-of-range indexes are ignored; the end positions are stored instead of the index.
        foreach (var i in barras.Where(i => i >= 0 && i < m.Barras.Count))
            _segmentosOcultos.Add((m.Nos[m.Barras[i].A].Posicao, m.Nos[m.Barras[i].B].Posicao));
        foreach (var i in nosSoltos.Where(i => i >= 0 && i < m.Nos.Count)) _nosSoltosOcultos.Add(m.Nos[i].Posicao);
        _versaoDaVisibilidade++;
    }


    public void OcultarEscolhido()
    {
        if (Selecao.EhVazia)
        {
            Recado = "Escolha antes o que vai ser escondido."; Redesenhar?.Invoke(); return;
        }

        var m = Modelo;
        // Nodes on bars are not stored, because they follow their bars in Recalcular; only
        // selected loose nodes are kept by position.
        var nos = Selecao.Nos.Where(n => !m.Barras.Any(b => b.Toca(n)));
        Esconder(Selecao.Barras, nos);
        Recado = $"{Selecao.Barras.Count} barra(s) escondida(s). \"Mostrar tudo\" as traz de volta.";
        // The selection is cleared after hiding, so it cannot keep acting on what was just hidden.
        Selecionar(NordaVex.Structural.Livre.Selecao.Vazia);
    }

    /// <summary>Deixa à vista só o escolhido; o resto se esconde na tela, sem sair do modelo.</summary>
    public void IsolarEscolhido()
    {
        if (Selecao.EhVazia)
        {
            Recado = "Escolha antes o que vai ficar à vista."; Redesenhar?.Invoke(); return;
        }

        var m = Modelo;
        var queFicam = Selecao.NosEnvolvidos(m);
        // Hides every unselected bar and every loose node outside the selection's involved nodes.
        // Nodes on remaining bars stay visible through those bars.
        var barras = Enumerable.Range(0, m.Barras.Count).Where(i => !Selecao.Barras.Contains(i));
        var nos = Enumerable.Range(0, m.Nos.Count).Where(n => !queFicam.Contains(n) && !m.Barras.Any(b => b.Toca(n)));
        Esconder(barras, nos);
        Recado = "Só o escolhido está à vista. \"Mostrar tudo\" traz o resto de volta (nada saiu do modelo).";
        Redesenhar?.Invoke();
    }

    /// <summary>Traz de volta tudo o que foi escondido.</summary>
    public void MostrarTudo()
    {
        // Bumping the version forces the next Recalcular to rebuild empty sets.
        _segmentosOcultos.Clear(); _nosSoltosOcultos.Clear(); _versaoDaVisibilidade++;
        Recado = "Tudo à vista."; Redesenhar?.Invoke();
    }

    /// <summary>O que ficou à vista: a seleção nunca age sobre o escondido.</summary>
    public Selecao SoOVisivel(Selecao s) => new(s.Nos.Where(NoVisivel).ToHashSet(), s.Barras.Where(BarraVisivel).ToHashSet());
}
