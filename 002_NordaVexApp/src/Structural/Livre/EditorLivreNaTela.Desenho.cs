/*
 * Paints one frame of the free-form structural editor onto a SkiaSharp canvas, in layers where
 * anything drawn later covers what came before. The layers run from the background, the plane
 * grid, the axes and the load panels, through the bars, the results, the loads and the nodes, to
 * the previews for the active tool, the cursor and the footer text. Vista.Preparar must run first
 * because every later projection depends on the canvas size it receives. One stroke paint and one
 * fill paint are shared by every layer, so each block sets its own colour and width and sets
 * PathEffect back to null after drawing dashes.
 */
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using NordaVex.Structural.Model;
using NordaVex.Structural.Livre;

namespace NordaVex.App.Structural.Livre;

public sealed partial class EditorLivreNaTela
{
    public void Desenhar(SKCanvas canvas, float largura, float altura, CoresDoEditor cores)
    {
        canvas.Clear(cores.Fundo);
        // Prepares the view for this canvas size before anything is projected; ProjetarXY,
        // PontoDaTela and NoPlano all rely on it.
        Vista.Preparar(largura, altura);

        // The solid rendering goes under everything else; further down, it also suppresses the bar
        // lines and most of the node dots.
        if (DesenhandoSolido) DesenharSolido(canvas, largura, altura, cores);

        // These two paints are reused by every block below; any dash effect attached to traco must
        // be cleared afterwards, or later strokes would come out dashed.
        using var traco = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };
        using var pincel = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var fonte = new SKFont(SKTypeface.Default, 11f);
        using var fonteFina = new SKFont(SKTypeface.Default, 10f);

        // Modelo is read once, so every layer of this frame works from the same reference.
        var modelo = Modelo;

        // Plano da vista: uma malha com o passo escolhido, descontando a tela
        if (Vista.EhPlana && GradeM > 1e-9)
        {
            // The grid step doubles until neighbouring points are at least 16 px apart. Example:
            // with GradeM = 0.5 and Escala = 10, the spacing is 5 px, so the step goes to 1 (10
            // px) and then to 2 (20 px).
            var passo = GradeM;
            while (passo * Vista.Escala < 16) passo *= 2;
            // The bottom-left and top-right screen corners are converted to plane coordinates,
            // which bound the grid that has to be drawn.
            var canto1 = Vista.PontoDaTela(0, altura);
            var canto2 = Vista.PontoDaTela(largura, 0);
            if (canto1 is { } c1 && canto2 is { } c2)
            {
                var (da, dh, _) = Vista.NoPlano(c1);
                var (ua, uh, _) = Vista.NoPlano(c2);
                pincel.Color = cores.Apagado.WithAlpha(80);
                // The point count is estimated first, and the grid is skipped when it would reach
                // 40000 dots; the long casts keep the product from overflowing int.
                if ((long)((ua - da) / passo + 2) * (long)((uh - dh) / passo + 2) < 40000)
                    for (var i = System.Math.Floor(da / passo) * passo; i <= ua; i += passo)
                        for (var j = System.Math.Floor(dh / passo) * passo; j <= uh; j += passo)
                            if (Vista.ProjetarXY(Vista.DoPlano(i, j)) is { } p) canvas.DrawRect((float)p.X - .6f, (float)p.Y - .6f, 1.2f, 1.2f, pincel);
            }
        }
        // The axes are drawn over the grid but under the whole structure.
        DesenharEixos(canvas, traco, fonteFina, pincel);

        // Loads are taken from the case whose name matches CasoAtivo; when no case matches, gerado
        // is null and no loads are drawn at all.
        var gerado = modelo.Casos.FirstOrDefault(c => c.Nome == CasoAtivo);

        // Cargas: a sombra de cada pano, com o contorno tracejado
        if (MostrarCargas && gerado is not null)
            foreach (var painel in gerado.Cargas.OfType<PanoDeCarga>())
            {
                // Out-of-range node indices are dropped before projecting, so a panel with bad
                // indices can still draw if at least three valid corners remain.
                var nos = painel.Nos.Where(i => i >= 0 && i < modelo.Nos.Count)
                    .Select(i => Vista.ProjetarXY(modelo.Nos[i].Posicao)).ToList();
                // A panel is skipped if any corner fails to project, or if fewer than three
                // corners are left to form an area.
                if (nos.Any(p => p is null) || nos.Count < 3) continue;
                using var area = new SKPathBuilder();
                area.MoveTo((float)nos[0]!.Value.X, (float)nos[0]!.Value.Y);
                foreach (var p in nos.Skip(1)) area.LineTo((float)p!.Value.X, (float)p.Value.Y);
                area.Close();
                // The same closed path is filled with a faint tint and then stroked with a dashed
                // outline.
                using var sombra = area.Detach();
                pincel.Color = cores.Destaque.WithAlpha(28);
                canvas.DrawPath(sombra, pincel);
                traco.Color = cores.Destaque.WithAlpha(120);
                traco.StrokeWidth = 1f;
                using var tracejado = SKPathEffect.CreateDash([5f, 4f], 0);
                traco.PathEffect = tracejado;
                canvas.DrawPath(sombra, traco);
                // The dash is cleared while the effect is still alive, before the using variable
                // disposes it at the end of the iteration.
                traco.PathEffect = null;
            }

        // Barras
        foreach (var i in Enumerable.Range(0, modelo.Barras.Count)
            .Select(i => (i, (modelo.Nos[modelo.Barras[i].A].Posicao - modelo.Nos[modelo.Barras[i].B].Posicao).Comprimento))
            .OrderByDescending(t => t.Item2).Select(t => t.i))
        {
            if (!BarraVisivel(i)) continue;
            var barra = modelo.Barras[i];
            var pa = modelo.Nos[barra.A].Posicao;
            var pb = modelo.Nos[barra.B].Posicao;
            // A bar whose end does not project, for example one behind the camera, is skipped
            // entirely.
            if (Vista.ProjetarXY(pa) is not { } sa || Vista.ProjetarXY(pb) is not { } sb) continue;
            var ini = new SKPoint((float)sa.X, (float)sa.Y);
            var fim = new SKPoint((float)sb.X, (float)sb.Y);
            // A bar counts as in the view plane only when both its ends are; this gates the
            // hinges, the labels and full-strength colour.
            var noPlano = Vista.NoPlanoDaVista(pa) && Vista.NoPlanoDaVista(pb);
            var selecionada = Selecao.Barras.Contains(i);
            // The wide translucent halo for a selected or hovered bar is drawn before the
            // solid-mode check, so it still shows when the bars themselves are hidden.
            if (selecionada || i == _barraSob)
            {
                traco.Color = cores.Destaque.WithAlpha(selecionada ? (byte)130 : (byte)60);
                traco.StrokeWidth = 10f;
                canvas.DrawLine(ini, fim, traco);
            }
            if (DesenhandoSolido) continue;

            // In utilisation mode, each bar takes its colour from its own ratio when the list
            // covers its index; otherwise the colour comes from the bar's effective group.
            var cor = Resultado == ResultadoNoDesenho.Aproveitamento && Aproveitamentos is { } aprov && i < aprov.Count
                ? PorticoRenderer.CorDoAproveitamento(aprov[i])
                : EditorDeTesoura.CorDoGrupo(ModeloLivre.GrupoEfetivo(barra), cores.Tinta);
            // Bars off the plane are greyed. All bars are also greyed while a calculated result
            // other than utilisation is shown, so the result drawings read clearly over them.
            if (!noPlano || Calculado is not null && Resultado is not (ResultadoNoDesenho.Nenhum or ResultadoNoDesenho.Aproveitamento))
                cor = cores.Apagado.WithAlpha(noPlano ? (byte)170 : (byte)110);
            traco.Color = cor;
            // Pillars, beams and chords get 3 px. Tension-only bars, ties and bracing get 1.2 px.
            // Everything else gets 2 px.
            traco.StrokeWidth = barra.Papel is PapelLivre.Pilar or PapelLivre.Viga or PapelLivre.Banzo ? 3f
                : barra.SoTracao || barra.Papel is PapelLivre.Tirante or PapelLivre.Contraventamento ? 1.2f : 2f;
            // A tension-only bar is drawn dashed, and the dash is removed straight away so the
            // hinge circles stay solid.
            if (barra.SoTracao)
            {
                using var riscado = SKPathEffect.CreateDash([6f, 4f], 0);
                traco.PathEffect = riscado;
                canvas.DrawLine(ini, fim, traco);
                traco.PathEffect = null;
            }
            else
                canvas.DrawLine(ini, fim, traco);

            var dx = fim.X - ini.X;
            var dy = fim.Y - ini.Y;
            // Screen length in pixels; it decides whether the bar is long enough to carry hinge
            // marks or labels.
            var comp = System.MathF.Sqrt(dx * dx + dy * dy);

            // Rótulas nas pontas liberadas
            if (noPlano && comp > 26)
            {
                var ux = dx / comp;
                var uy = dy / comp;
                traco.StrokeWidth = 1.2f;
                traco.Color = cores.Tinta;
                pincel.Color = cores.Fundo;
                if ((barra.LiberacoesNoInicio & Liberacao.Rotula) != 0)
                {
                    var rotula = new SKPoint(ini.X + ux * 10, ini.Y + uy * 10);
                    // Filling with the background colour first hides the bar line under the
                    // circle, so the hinge reads as a hollow ring.
                    canvas.DrawCircle(rotula, 3.2f, pincel);
                    canvas.DrawCircle(rotula, 3.2f, traco);
                }
                if ((barra.LiberacoesNoFim & Liberacao.Rotula) != 0)
                {
                    var rotula = new SKPoint(fim.X - ux * 10, fim.Y - uy * 10);
                    canvas.DrawCircle(rotula, 3.2f, pincel);
                    canvas.DrawCircle(rotula, 3.2f, traco);
                }
            }

            // Número, perfil e aproveitamento, ao longo da barra
            if (noPlano && comp > 40 && (MostrarNumeros || MostrarPerfis))
            {
                var rotulo = MostrarNumeros ? $"{i + 1}" : "";
                // The profile is looked up by the bar's effective group; a group with no entry
                // simply adds nothing.
                if (MostrarPerfis && PerfisDosGrupos?.GetValueOrDefault(ModeloLivre.GrupoEfetivo(barra)) is { } perfil)
                    rotulo = rotulo.Length > 0 ? rotulo + " · " + perfil : perfil;
                if (Resultado == ResultadoNoDesenho.Aproveitamento && Aproveitamentos is { } ap && i < ap.Count)
                    rotulo += $" ({ap[i] * 100:0}%)";
                // When the full label is longer than the bar minus 16 px, it falls back to just
                // the bar number, or to nothing if numbers are hidden.
                if (rotulo.Length > 0 && fonteFina.MeasureText(rotulo) > comp - 16)
                    rotulo = MostrarNumeros ? $"{i + 1}" : "";
                if (rotulo.Length > 0)
                {
                    pincel.Color = cores.Tinta.WithAlpha(210);
                    canvas.Save();
                    // The canvas is moved to the bar's midpoint and rotated, so the text runs
                    // along the bar; Save and Restore undo this for the drawings that follow.
                    canvas.Translate((ini.X + fim.X) / 2, (ini.Y + fim.Y) / 2);
                    var angulo = System.MathF.Atan2(dy, dx) * 180f / System.MathF.PI;
                    // The angle is folded into [-90, 90] so text is never upside down. Example:
                    // 150° becomes -30°, and -120° becomes 60°.
                    if (angulo > 90) angulo -= 180;
                    if (angulo < -90) angulo += 180;
                    canvas.RotateDegrees(angulo);
                    // A y offset of -5 puts the text just above the bar line.
                    canvas.DrawText(rotulo, 0, -5, SKTextAlign.Center, fonteFina, pincel);
                    canvas.Restore();
                }
            }
        }

        // Results are painted over the bars; the returned legend is kept and printed in the footer
        // at the end.
        var legenda = DesenharResultado(canvas, traco, pincel, fonteFina, cores);
        // Load symbols come after the results, so they stay visible over the diagrams.
        if (MostrarCargas && gerado is not null)
            DesenharCargas(canvas, gerado, cores, traco, pincel, fonteFina);

        // Nós
        for (var i = 0; i < modelo.Nos.Count; i++)
        {
            var no = modelo.Nos[i];
            // Only visible nodes that lie in the view plane are drawn.
            if (!NoVisivel(i) || !Vista.NoPlanoDaVista(no.Posicao)) continue;
            if (Vista.ProjetarXY(no.Posicao) is not { } sn) continue;
            var ponto = new SKPoint((float)sn.X, (float)sn.Y);
            var selecionado = Selecao.Nos.Contains(i);
            // In solid mode, a node is drawn only if it is selected, hovered or supported.
            if (DesenhandoSolido && !selecionado && i != _noSob && !no.Apoio.AlgumTravado) continue;
            // The support symbol goes under the node dot, so the dot stays on top.
            if (no.Apoio.AlgumTravado) DesenharApoio(canvas, ponto, no.Apoio, traco, cores);
            pincel.Color = selecionado || i == _noSob ? cores.Destaque : cores.Tinta;
            canvas.DrawCircle(ponto, selecionado ? 4.5f : 3f, pincel);
            if (selecionado)
            {
                traco.Color = cores.Destaque;
                traco.StrokeWidth = 1.5f;
                canvas.DrawCircle(ponto, 8f, traco);
            }
            if (MostrarNumeros)
            {
                pincel.Color = cores.Apagado;
                canvas.DrawText($"N{i + 1}", ponto.X + 6, ponto.Y + 13, SKTextAlign.Left, fonteFina, pincel);
            }
        }

        // A drag that started away from any node draws a box between the press point and the
        // cursor. Dragging leftward gives a green, dashed box, and dragging rightward gives a
        // blue, solid one.
        if (_arrastando && _noArrastado < 0 && _pressionado is { } hh && _cursor is { } ii)
        {
            var enquadrar = ii.x < hh.x;
            var r = new SKRect((float)System.Math.Min(hh.x, ii.x), (float)System.Math.Min(hh.y, ii.y),
                               (float)System.Math.Max(hh.x, ii.x), (float)System.Math.Max(hh.y, ii.y));
            pincel.Color = (enquadrar ? new SKColor(0x2E, 0x9E, 0x4F) : new SKColor(0x1E, 0x6F, 0xD9)).WithAlpha(30);
            canvas.DrawRect(r, pincel);
            traco.Color = enquadrar ? new SKColor(0x2E, 0x9E, 0x4F) : new SKColor(0x1E, 0x6F, 0xD9);
            traco.StrokeWidth = 1f;
            // The dash is null for a rightward drag, so the outline is then solid.
            using var riscado = enquadrar ? SKPathEffect.CreateDash([5f, 3f], 0) : null;
            traco.PathEffect = riscado;
            canvas.DrawRect(r, traco);
            traco.PathEffect = null;
        }

        // O nó que se está movendo
        if (_arrastando && _noArrastado >= 0 && _cursor is { } cs)
        {
            // A dashed line runs from the node's current position to the position it would take at
            // the cursor, as computed by PontoArrastado.
            var no0 = Vista.ProjetarXY(modelo.Nos[_noArrastado].Posicao);
            var feito = Vista.ProjetarXY(PontoArrastado(cs.x, cs.y));
            if (no0 is { } a0 && feito is { } af)
            {
                traco.Color = cores.Destaque;
                traco.StrokeWidth = 1.5f;
                using var riscado = SKPathEffect.CreateDash([6f, 4f], 0);
                traco.PathEffect = riscado;
                canvas.DrawLine((float)a0.X, (float)a0.Y, (float)af.X, (float)af.Y, traco);
                traco.PathEffect = null;
                canvas.DrawCircle((float)af.X, (float)af.Y, 5f, traco);
            }
        }

        // Barra em construção: o trecho até o cursor e o comprimento, que é o que o engenheiro lê para confirmar
        if (Ferramenta == FerramentaLivre.Barra && _inicioDaBarra is { } a1 && _pontoDoCursor is { } a2 &&
            Vista.ProjetarXY(a1) is { } pi2 && Vista.ProjetarXY(a2) is { } pf2)
        {
            traco.Color = cores.Destaque;
            traco.StrokeWidth = 2f;
            using var riscado = SKPathEffect.CreateDash([7f, 4f], 0);
            traco.PathEffect = riscado;
            canvas.DrawLine((float)pi2.X, (float)pi2.Y, (float)pf2.X, (float)pf2.Y, traco);
            traco.PathEffect = null;
            pincel.Color = cores.Destaque;
            canvas.DrawText((a2 - a1).Comprimento.ToString("0.00", Pt) + " m", (float)pf2.X + 10, (float)pf2.Y + 16, SKTextAlign.Left, fonteFina, pincel);
        }

        // Guias de trabalho: as retas dos eixos que passam pela origem das guias
        if (OrigemDasGuias is { } origem && Vista.ProjetarXY(origem) is { } centro)
        {
            // The extent is chosen so each guide line reaches about 4000 px on screen from the
            // origin, whatever the zoom; Max keeps a zero scale from dividing by zero.
            var extensao = 4000 / System.Math.Max(Vista.Escala, 1e-6);
            foreach (var (eixo, nome) in EixosDeGuia(origem))
            {
                if (Vista.ProjetarXY(origem - extensao * eixo) is not { } p1) continue;
                if (Vista.ProjetarXY(origem + extensao * eixo) is not { } p2) continue;
                // A guide whose two ends project within 2 px of each other points almost straight
                // at the viewer, and is skipped.
                if (System.Math.Abs(p1.X - p2.X) + System.Math.Abs(p1.Y - p2.Y) < 2) continue;
                var ativo = _guia?.Nome == nome;
                // X/U lines are red, Y/V green and Z blue; the active guide is more opaque,
                // thicker and has longer dashes.
                traco.Color = (nome switch { "X" or "U" => new SKColor(0xD1, 0x30, 0x30), "Y" or "V" => new SKColor(0x2E, 0x9E, 0x4F), "Z" => new SKColor(0x1E, 0x6F, 0xD9), _ => cores.Apagado })
                    .WithAlpha(ativo ? (byte)230 : (byte)110);
                traco.StrokeWidth = ativo ? 1.6f : 1f;
                using (var riscado = SKPathEffect.CreateDash(ativo ? [6f, 4f] : [2f, 5f], 0))
                {
                    traco.PathEffect = riscado;
                    canvas.DrawLine((float)p1.X, (float)p1.Y, (float)p2.X, (float)p2.Y, traco);
                    traco.PathEffect = null;
                }
            }
            traco.Color = cores.Destaque;
            traco.StrokeWidth = 1.4f;
            // A small cross marks the guide origin itself.
            canvas.DrawLine((float)centro.X - 6, (float)centro.Y, (float)centro.X + 6, (float)centro.Y, traco);
            canvas.DrawLine((float)centro.X, (float)centro.Y - 6, (float)centro.X, (float)centro.Y + 6, traco);
        }
        // A reta de alinhamento
        if (_alinhamento is { } al && Vista.ProjetarXY(al.Item2) is { } ad && Vista.ProjetarXY(al.Item1) is { } aa)
        {
            traco.Color = cores.Destaque.WithAlpha((byte)PassosDeDesfazer);
            traco.StrokeWidth = 1.2f;
            using (var tracejado = SKPathEffect.CreateDash([4f, 4f], 0))
            {
                traco.PathEffect = tracejado;
                canvas.DrawLine((float)ad.X, (float)ad.Y, (float)aa.X, (float)aa.Y, traco);
                traco.PathEffect = null;
            }
            canvas.DrawLine((float)aa.X - 5, (float)aa.Y - 5, (float)aa.X + 5, (float)aa.Y + 5, traco);
            canvas.DrawLine((float)aa.X - 5, (float)aa.Y + 5, (float)aa.X + 5, (float)aa.Y - 5, traco);
        }

        // Mover e copiar: a seleção deslocada da base até o cursor
        if (Ferramenta is FerramentaLivre.Mover or FerramentaLivre.Copiar && _selecaoPronta &&
            _base is { } base0 && _pontoDoCursor is { } novo0 && Vista.ProjetarXY(base0) is { } ab &&
            Vista.ProjetarXY(novo0) is { } an)
        {
            var delta = novo0 - base0;
            var envolvidos = Selecao.NosEnvolvidos(modelo);
            traco.Color = cores.Destaque.WithAlpha(170);
            traco.StrokeWidth = 2f;
            using (var tracejado = SKPathEffect.CreateDash([6f, 4f], 0))
            {
                traco.PathEffect = tracejado;
                for (var i = 0; i < modelo.Barras.Count; i++)
                {
                    var b = modelo.Barras[i];
                    // A bar is previewed if it is selected itself, or if both of its end nodes are
                    // among the involved nodes.
                    if (!Selecao.Barras.Contains(i) && !(envolvidos.Contains(b.A) && envolvidos.Contains(b.B))) continue;
                    if (Vista.ProjetarXY(modelo.Nos[b.A].Posicao + delta) is not { } q1) continue;
                    if (Vista.ProjetarXY(modelo.Nos[b.B].Posicao + delta) is not { } q2) continue;
                    canvas.DrawLine((float)q1.X, (float)q1.Y, (float)q2.X, (float)q2.Y, traco);
                }
                foreach (var i in envolvidos)
                    if (Vista.ProjetarXY(modelo.Nos[i].Posicao + delta) is { } p4)
                        canvas.DrawCircle((float)p4.X, (float)p4.Y, 3f, traco);
                traco.PathEffect = null;
                traco.StrokeWidth = 1.2f;
                // The displacement line, a dot at the base and the distance in metres are drawn
                // without dashes.
                canvas.DrawLine((float)ab.X, (float)ab.Y, (float)an.X, (float)an.Y, traco);
                pincel.Color = cores.Destaque;
                canvas.DrawCircle((float)ab.X, (float)ab.Y, 4f, pincel);
                canvas.DrawText((delta.Comprimento).ToString("0.00", Pt) + " m", (float)an.X + 10, (float)an.Y + 16, SKTextAlign.Left, fonteFina, pincel);
            }
        }

        // A prévia do bloco a inserir, seguindo o cursor
        if (Ferramenta == FerramentaLivre.Inserir && ParaInserir is { } bloco &&
            _pontoDoCursor is { } basePonto)
        {
            // The insertion transform depends on the cursor point, so the block's preview moves
            // with the mouse; only its bars are drawn.
            var t = TransformacaoDaInsercao(basePonto);
            traco.Color = cores.Destaque.WithAlpha(170);
            traco.StrokeWidth = 1.6f;
            using (var tracejado = SKPathEffect.CreateDash([6f, 4f], 0))
            {
                traco.PathEffect = tracejado;
                foreach (var b in bloco.Barras)
                {
                    if (Vista.ProjetarXY(t.Aplicar(bloco.Nos[b.A].Posicao)) is not { } q1) continue;
                    if (Vista.ProjetarXY(t.Aplicar(bloco.Nos[b.B].Posicao)) is not { } q2) continue;
                    canvas.DrawLine((float)q1.X, (float)q1.Y, (float)q2.X, (float)q2.Y, traco);
                }
                traco.PathEffect = null;
            }
        }

        // Nós a gerar: a linha do primeiro nó até o cursor e os pontos de divisão
        if (Ferramenta == FerramentaLivre.GerarNos && _primeiroNo >= 0 && _primeiroNo < modelo.Nos.Count &&
            _pontoDoCursor is { } pCursor)
        {
            var p0 = modelo.Nos[_primeiroNo].Posicao;
            if (Vista.ProjetarXY(p0) is { } sp0 && Vista.ProjetarXY(pCursor) is { } sp1)
            {
                traco.Color = cores.Destaque;
                traco.StrokeWidth = 1.6f;
                using (var tracejado = SKPathEffect.CreateDash([6f, 4f], 0))
                {
                    traco.PathEffect = tracejado;
                    canvas.DrawLine((float)sp0.X, (float)sp0.Y, (float)sp1.X, (float)sp1.Y, traco);
                    traco.PathEffect = null;
                    pincel.Color = cores.Destaque;
                    // The Partes - 1 interior division points are drawn. Example: with Partes = 4
                    // they sit at 1/4, 1/2 and 3/4 of the way; with Partes of 1 or less, none
                    // appear.
                    for (var i = 1; i < Partes; i++)
                    {
                        var t = p0 + (double)i / Partes * (pCursor - p0);
                        if (Vista.ProjetarXY(t) is { } sp) canvas.DrawCircle((float)sp.X, (float)sp.Y, 3.5f, pincel);
                    }
                }
            }
        }

        // A origem do sistema: pequena e discreta, e só onde não houver um nó seu
        if (PedePonto && Vista.NoPlanoDaVista(Vetor3.Zero) && NordaVex.Structural.Livre.EditorLivre.NoEm(modelo, Vetor3.Zero, 1e-4) < 0 &&
            Vista.ProjetarXY(Vetor3.Zero) is { } o0xy)
        {
            traco.Color = cores.Tinta.WithAlpha(180);
            traco.StrokeWidth = 1.2f;
            canvas.DrawCircle((float)o0xy.X, (float)o0xy.Y, 4f, traco);
        }

        // Coordenada digitada, esperando o Enter
        if (_pendente is { } pen && Vista.ProjetarXY(pen.Origem) is { } od0 && Vista.ProjetarXY(pen.Ponto) is { } od1)
        {
            traco.Color = cores.Destaque;
            traco.StrokeWidth = 2.5f;
            canvas.DrawLine((float)od0.X, (float)od0.Y, (float)od1.X, (float)od1.Y, traco);
            canvas.DrawCircle((float)od1.X, (float)od1.Y, 6f, traco);
            pincel.Color = cores.Destaque;
            // The distance is shown without its sign, and the sign is handed to Sentido to name
            // the direction instead.
            canvas.DrawText($"{System.Math.Abs(pen.T).ToString("0.###", Pt)} m em {Sentido(pen.Nome, pen.T)}?",
                (float)od1.X + 10, (float)od1.Y - 10, SKTextAlign.Left, fonte, pincel);
        }

        // O que se está digitando
        if (_digitado.Length > 0 && _cursor is { } dc)
        {
            // EhCoordenada decides whether the box calls the typed text a coordinate or a length.
            var texto = (EhCoordenada(_digitado) ? "coordenada" : "comprimento") + ": " + _digitado + "|  (Enter)";
            // The box is 12 px wider than the text and sits 14 px right and 10 px below the
            // cursor, so the pointer does not cover it.
            var larg = fonte.MeasureText(texto) + 12;
            pincel.Color = cores.Fundo.WithAlpha(235);
            canvas.DrawRect((float)dc.x + 14, (float)dc.y + 10, larg, 20, pincel);
            traco.Color = cores.Destaque;
            traco.StrokeWidth = 1;
            canvas.DrawRect((float)dc.x + 14, (float)dc.y + 10, larg, 20, traco);
            pincel.Color = cores.Tinta;
            canvas.DrawText(texto, (float)dc.x + 20, (float)dc.y + 25, SKTextAlign.Left, fonte, pincel);
        }

        // Proposals, marks and the other tool overlays are drawn after the cursor box and before
        // the cursor, so the cursor symbol stays on top.
        DesenharPropostaEMarcas(canvas, traco, pincel, fonte, cores);
        DesenharFerramentasNovas(canvas, traco, pincel, fonte, cores);

        // O cursor: o símbolo do engate e as três coordenadas do ponto
        if (_pontoDoCursor is { } pc && Vista.ProjetarXY(pc) is { } cursorTela)
        {
            // No snap symbol or coordinates are drawn while the pick tool is active.
            if (Ferramenta != FerramentaLivre.Escolher)
            {
                traco.Color = cores.Destaque;
                traco.StrokeWidth = 1.2f;
                var cx = (float)cursorTela.X;
                var cy = (float)cursorTela.Y;
                // o desenho do engate prometido: o símbolo do que vai acontecer se o clique cair ali
                var engate = _engate;
                // The symbol follows the snap name. "perpendicular", "cruzamento" and "terço" each
                // get their own glyph, and any other value, null included, gets a plain square.
                if (engate == "perpendicular")
                {
                    canvas.DrawLine(cx - 6, cy + 6, cx + 6, cy + 6, traco);
                    canvas.DrawLine(cx - 6, cy + 6, cx - 6, cy - 6, traco);
                    canvas.DrawLine(cx - 6, cy, cx, cy, traco);
                    canvas.DrawLine(cx, cy, cx, cy + 6, traco);
                }
                else if (engate == "cruzamento")
                {
                    canvas.DrawLine(cx - 6, cy - 6, cx + 6, cy + 6, traco);
                    canvas.DrawLine(cx - 6, cy + 6, cx + 6, cy - 6, traco);
                }
                else if (engate == "terço")
                {
                    canvas.DrawLine(cx - 6, cy + 5, cx + 6, cy + 5, traco);
                    canvas.DrawLine(cx - 6, cy + 5, cx, cy - 6, traco);
                    canvas.DrawLine(cx + 6, cy + 5, cx, cy - 6, traco);
                }
                else
                    canvas.DrawRect(cx - 4, cy - 4, 8, 8, traco);
                pincel.Color = cores.Tinta;
                // The label shows the 3D point to two decimals, plus the snap name in brackets
                // when there is one.
                var etiqueta = $"x {pc.X.ToString("0.00", Pt)}  y {pc.Y.ToString("0.00", Pt)}  z {pc.Z.ToString("0.00", Pt)}" +
                               (engate is null ? "" : "  (" + engate + ")");
                canvas.DrawText(etiqueta, cx + 10, cy - 8, SKTextAlign.Left, fonteFina, pincel);
            }
        }

        pincel.Color = cores.Apagado;
        var nomePlano = Vista.NomeDoPlano;
        // Input hints are added to the plane name only while a point is expected.
        if (PedePonto) nomePlano += "   ·   digite: 2,5 (no eixo)  ·  x;y;z  ·  @dx;dy;dz  ·  d<ângulo";
        canvas.DrawText(nomePlano, 12, altura - 12, SKTextAlign.Left, fonte, pincel);
        if (HaOcultos)
        {
            pincel.Color = cores.Destaque;
            // The hidden-bar count is right-aligned in the bottom-right corner.
            canvas.DrawText($"{BarrasOcultas} barra(s) escondida(s) — \"Mostrar tudo\" traz de volta",
                largura - 12, altura - 12, SKTextAlign.Right, fonte, pincel);
        }
        if (legenda is not null)
        {
            pincel.Color = cores.Tinta;
            // The legend sits 18 px above the footer line, so the two never overlap.
            canvas.DrawText(legenda, 12, altura - 30, SKTextAlign.Left, fonte, pincel);
        }
    }
}
