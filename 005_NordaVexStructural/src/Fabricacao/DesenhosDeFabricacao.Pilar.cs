/*
 * Lays out the precast column's fabrication sheet on one A1 sheet, reading dimensions from
 * fab.Pilar and the crane, corbel and durability data from fab.Calculo. The model stores lengths
 * in metres, which are multiplied by 1000 to get millimetres. Sheet positions go to f.P in sheet
 * millimetres, so model lengths are divided by escala there. Model millimetres are then added
 * directly to the returned points, while fixed gaps go through f.U. The sheet has three columns:
 * formwork faces, a reinforcement elevation and section with the socket plan, and then the
 * schedules and notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Fabricacao;

/// <summary>
/// Desenho de fabricação do pilar pré-moldado: as faces da fôrma com o consolo e os
/// insertos, a armação, o corte A-A, a planta do cálice e a lista de armadura com os
/// totais por bitola.
/// </summary>
public static partial class DesenhosDeFabricacao
{
    private sealed partial class Desenhista
    {
        /// <summary>
        /// Draws everything in sequence on the sheet opened here; the local functions at the end
        /// capture f, y0, emb, comprimento, origem and a from this scope.
        /// </summary>
        public void Pilar(FabricacaoDoGalpao fab)
        {
            ArmacaoDoPilar a = fab.Pilar;
            double comprimento = a.Comprimento * 1000.0;
            double B = a.B * 1000.0, H = a.H * 1000.0;
            // The scale depends only on the column length, and the 1:10 section reuses it through
            // ampliacao.
            double escala = EscalaQueCabe(comprimento, 330);
            Folha f = Abrir("Pilar — fôrma e armação", PaperSize.A1, escala);
            Texto(f, $"PILAR PRÉ-MOLDADO P1 — {a.Quantidade} PEÇAS — " +
                $"{N(B / 10)}×{N(H / 10)} cm, {a.Concreto} — " +
                $"ESC 1:{N(escala)}", f.P(40, 564), alturaMm: 5);

            // Elevations hang from a top at 534 sheet mm, so the base sits one column length
            // lower; for example 7500 mm at 1:50 gives y0 = 534 − 150 = 384.
            double y0 = 534 - comprimento / escala;
            // Without a socket the embedment is 0, so the socket lines and dimension are skipped
            // and heights count from the column's bottom end.
            double emb = (a.Calice?.Embutimento ?? 0) * 1000;
            Forma(40, B, "FACE B");
            // Face H sits to the right of face B, one face-B width plus a 40 sheet-mm gap away.
            Forma(40 + B / escala + 40, H, "FACE H");

            // Consolo de concreto da ponte rolante, desenhado na face H.
            if (fab.Calculo.DadosDoConsolo is { } consolo && fab.Calculo.Projeto.Ponte is { } ponte)
            {
                var t = f.P(40 + B / escala + 40, y0);
                // Measured from the column base, so the embedment is added to the support
                // elevation; with 800 mm embedded and a 6.0 m support this is 6800.
                double cotaApoio = emb + ponte.CotaDoApoioM * 1000;
                double hConsolo = consolo.AlturaM * 1000;
                double projecao = ProjecaoDoConsolo(consolo, fab.Calculo) * 1000;
                // The outline touches the column over the full corbel height, but its outer edge
                // covers only the top half, giving a sloped underside.
                Poligono(_forma,
                [
                    new Point2(t.X + H, t.Y + cotaApoio - hConsolo),
                    new Point2(t.X + H + projecao, t.Y + cotaApoio - hConsolo / 2),
                    new Point2(t.X + H + projecao, t.Y + cotaApoio),
                    new Point2(t.X + H, t.Y + cotaApoio),
                ]);
                Texto(f, "CONSOLO h=" + N(hConsolo / 10), new Point2(t.X + H + projecao + f.U(3), t.Y + cotaApoio - f.U(1)), alturaMm: 2.2);
                // Dimension line from the column base up to the support level, offset 8 units
                // right of the corbel tip.
                Cota(f, new Point2(t.X + H + projecao, t.Y), new Point2(t.X + H + projecao, t.Y + cotaApoio),
                    new Point2(t.X + H + projecao + f.U(8), 0), Math.PI / 2, $"{N(cotaApoio)}");
            }

            // Insertos dos consolos metálicos (ponte e mezanino), também na face H.
            var consolos = new[]
            {
                (c: fab.Calculo.ConsoloNoConcreto, descricao: "INSERTO DO CONSOLO DA PONTE"),
                (c: fab.Calculo.ConsoloDoMezaninoNoConcreto, descricao: "INSERTO DO CONSOLO DO MEZANINO"),
            }
            .Where(x => x.c is not null)
            .Select(x => (x.c!, x.descricao));
            // Only inserts whose data is present are drawn; both are measured from the same face-H
            // base as the corbel.
            foreach (var (ch, descricao) in consolos)
            {
                var x0 = f.P(40 + B / escala + 40, y0);
                double dC = ch.Consolo.Perfil.I.D * 1000;
                double larguraChapa = ch.Chapa.Largura * 1000;
                // The plate is centred half a profile depth below the top elevation: a 6.0 m top
                // with D = 300 mm gives 5850 mm plus the embedment.
                double cotaInserto = emb + ch.CotaDoTopoM * 1000 - dC / 2;
                // The plate is a 1.2-unit strip just inside the face-H edge, as wide as the plate
                // and centred on cotaInserto.
                Retangulo(_estrutura, x0.X + H - f.U(1.2), x0.Y + cotaInserto - larguraChapa / 2, x0.X + H, x0.Y + cotaInserto + larguraChapa / 2);
                Texto(f, $"{descricao} — {ch.Pinos} PINOS {ch.Pino.Nome}", new Point2(x0.X + H + f.U(3), x0.Y + cotaInserto), alturaMm: 2.2);
                // Offset 20 units, farther out than the 8 used by the concrete corbel's dimension.
                Cota(f, new Point2(x0.X + H, x0.Y), new Point2(x0.X + H, x0.Y + cotaInserto),
                    new Point2(x0.X + H + f.U(20), 0), Math.PI / 2, $"{N(cotaInserto)}");
            }

            // Cotas da face B: comprimento, embutimento e pontos de içamento.
            var pe = f.P(40, y0);
            // The overall length is dimensioned 14 units left of face B, and the embedment (when
            // present) 7 units left.
            Cota(f, pe, new Point2(pe.X, pe.Y + comprimento), new Point2(pe.X - f.U(14), 0), Math.PI / 2, null);
            if (emb > 0)
            {
                Cota(f, pe, new Point2(pe.X, pe.Y + emb), new Point2(pe.X - f.U(7), 0), Math.PI / 2, null);
                Texto(f, "TOPO DO CÁLICE", new Point2(pe.X + B + f.U(8), pe.Y + emb + f.U(1)), alturaMm: 2.5);
            }
            // The lifting distance is dimensioned from the top end, and the two labels below sit
            // at the same distance from each end.
            Cota(f, new Point2(pe.X + B, pe.Y + comprimento - a.Icamento * 1000), new Point2(pe.X + B, pe.Y + comprimento),
                new Point2(pe.X + B + f.U(10), 0), Math.PI / 2, null);
            foreach (double yIcamento in new[] { a.Icamento * 1000, comprimento - a.Icamento * 1000 })
                Texto(f, "IÇAMENTO", new Point2(pe.X + B + f.U(3), pe.Y + yIcamento + f.U(2)), alturaMm: 2.2);

            // Armação em elevação: barras longitudinais N1 e estribos N2.
            double xArmacao = 40 + B / escala + 40 + H / escala + 60;
            var pa = f.P(xArmacao, y0);
            Retangulo(_forma, pa.X, pa.Y, pa.X + B, pa.Y + comprimento);
            TextoCentrado(f, "ARMAÇÃO", new Point2(pa.X + B / 2, pa.Y + comprimento + f.U(6)), alturaMm: 3);
            double cob = a.Cobrimento * 1000;
            // Only x positions are kept, with duplicates removed, so N1 bars sharing an x (stacked
            // across H) draw as a single line in this face-B view.
            foreach (double xBarra in a.BarrasNaSecao.Where(x => x.Item1 == "N1").Select(x => x.Item2 * 1000).Distinct())
                Linha(_armacao, new Point2(pa.X + xBarra, pa.Y + cob), new Point2(pa.X + xBarra, pa.Y + comprimento - cob));

            // Single throws unless there is exactly one N2 position.
            PosicaoDeArmadura estribo = a.Posicoes.Single(x => x.Posicao == "N2");
            for (int i = 0; i < estribo.Quantidade; i++)
            {
                // Stirrups start at the cover and step by the spacing (cover 30, spacing 150 gives
                // 30, 180, 330, …), Quantidade times.
                double yEstribo = cob + i * estribo.EspacamentoMm;
                Linha(_armacao, new Point2(pa.X + cob, pa.Y + yEstribo), new Point2(pa.X + B - cob, pa.Y + yEstribo));
            }

            // Position labels stack downward from three quarters of the column height, 5 units
            // apart.
            double yTexto = pa.Y + comprimento * 0.75;
            foreach (PosicaoDeArmadura p in a.Posicoes)
            {
                // Spacing is printed in centimetres and only for positions with a positive
                // spacing.
                string espacamento = p.EspacamentoMm > 0 ? " c/" + N(p.EspacamentoMm / 10) : "";
                Texto(f, $"{p.Posicao} — {p.Quantidade} ø{N(p.DiametroMm, "0.#")}{espacamento} C={N(p.ComprimentoMm / 10)}",
                    new Point2(pa.X + B + f.U(8), yTexto), alturaMm: 2.5);
                yTexto -= f.U(5);
            }

            // Corte A-A na escala 1:10.
            double ampliacao = escala / 10;
            // The section's top edge lands at 499 sheet mm, since H/10 is its height at 1:10.
            var origem = f.P(xArmacao + B / escala + 75, 499 - H / 10);
            Retangulo(_forma, origem.X, origem.Y, NaSecao(B, 0).X, NaSecao(0, H).Y);
            double dEstribo = estribo.DiametroMm;
            // The stirrup is drawn on its centreline, at the cover plus half its diameter from
            // each face.
            Retangulo(_armacao, NaSecao(cob + dEstribo / 2, 0).X, NaSecao(0, cob + dEstribo / 2).Y,
                NaSecao(B - cob - dEstribo / 2, 0).X, NaSecao(0, H - cob - dEstribo / 2).Y);
            // Item2 and Item3 are positions in metres, and Item4 is a diameter in millimetres,
            // halved for the radius.
            foreach (var barra in a.BarrasNaSecao)
                Circulo(_armacao, NaSecao(barra.Item2 * 1000, barra.Item3 * 1000), barra.Item4 / 2 * ampliacao);
            // Entries flagged true are ties crossing the section vertically at that x, and false
            // ones cross horizontally at that y; both span between the stirrup's inner faces.
            foreach (double xGrampo in a.BarrasComGrampo.Where(g => g.Item2).Select(g => g.Item1 * 1000))
                Linha(_armacao, NaSecao(xGrampo, cob + dEstribo), NaSecao(xGrampo, H - cob - dEstribo));
            foreach (double yGrampo in a.BarrasComGrampo.Where(g => !g.Item2).Select(g => g.Item1 * 1000))
                Linha(_armacao, NaSecao(cob + dEstribo, yGrampo), NaSecao(B - cob - dEstribo, yGrampo));
            Texto(f, "SEÇÃO A-A — ESC 1:10", new Point2(origem.X, NaSecao(0, H).Y + f.U(6)), alturaMm: 3);
            Cota(f, origem, NaSecao(B, 0), new Point2(0, origem.Y - f.U(8)), 0, $"{N(B)}");
            Cota(f, origem, NaSecao(0, H), new Point2(origem.X - f.U(8), 0), Math.PI / 2, $"{N(H)}");
            Texto(f, "cobrimento " + N(cob) + " mm", new Point2(origem.X, origem.Y - f.U(16)), alturaMm: 2.5);

            // Planta do cálice de fundação.
            if (a.Calice is { } calice)
            {
                double bExterno = calice.ExternoB * 1000, hExterno = calice.ExternoH * 1000;
                double bInterno = calice.InternoB * 1000, hInterno = calice.InternoH * 1000;
                // Socket plan below the section, its top at 354 sheet mm, at the elevation scale.
                var pc = f.P(xArmacao + B / escala + 75, 354 - hExterno / escala);
                Retangulo(_forma, pc.X, pc.Y, pc.X + bExterno, pc.Y + hExterno);
                // The inner opening is centred in the outer outline by splitting the width and
                // height differences equally.
                double xi = pc.X + (bExterno - bInterno) / 2;
                double yi = pc.Y + (hExterno - hInterno) / 2;
                Retangulo(_forma, xi, yi, xi + bInterno, yi + hInterno);
                Texto(f, "CÁLICE — PLANTA", new Point2(pc.X, pc.Y + hExterno + f.U(6)), alturaMm: 3);
                Cota(f, pc, new Point2(pc.X + bExterno, pc.Y), new Point2(0, pc.Y - f.U(8)), 0, null);
                Cota(f, new Point2(xi, yi), new Point2(xi + bInterno, yi), new Point2(0, yi + f.U(4)), 0, null);
                Cota(f, pc, new Point2(pc.X, pc.Y + hExterno), new Point2(pc.X - f.U(8), 0), Math.PI / 2, null);
                Notas(f, new Point2(pc.X, pc.Y - f.U(14)),
                [
                    $"Embutimento {N(calice.Embutimento * 1000)} mm; fundo {N(calice.Fundo * 1000)} mm; paredes de {N(calice.Parede * 1000)} mm; " +
                    $"volume {N(calice.VolumeM3, "0.000")} m³ por cálice.",
                    "Armadura horizontal superior (cálculo): As = " + N(calice.ArmaduraHorizontalCm2, "0.00") +
                    " cm², no terço de cima do embutimento. A armadura completa do cálice é do projeto da fundação.",
                ], 160);
            }

            // Lista de armadura de um pilar.
            var pt = f.P(560, 544);
            Texto(f, "ARMAÇÃO (1 PILAR)", new Point2(pt.X, pt.Y + f.U(4)), alturaMm: 3.5);
            Tabela(f, pt, ["Posição", "ø (mm)", "Qtd", "Compr. (cm)", "Total (m)", "Forma"],
                a.Posicoes.Select(IReadOnlyList<string> (p) =>
                    [p.Posicao, N(p.DiametroMm, "0.#"), N(p.Quantidade), N(p.ComprimentoMm / 10), N(p.ComprimentoTotalM, "0.00"), p.Forma]));

            // Resumo por bitola, com o total de aço (o que vai para o pedido de compra).
            var pr = f.P(560, 534 - 6 * (a.Posicoes.Count + 1) - 20);
            Texto(f, "RESUMO POR BITOLA", new Point2(pr.X, pr.Y + f.U(4)), alturaMm: 3.5);
            var resumo = a.PorBitola.Select(LinhaDaBitola).ToList();
            // The total row repeats the per-column steel mass and that mass times the number of
            // columns.
            resumo.Add(["TOTAL", "", N(a.MassaDeAcoKg, "0.0"), N(a.MassaDeAcoKg * a.Quantidade, "0.0")]);
            Tabela(f, pr, ["ø (mm)", "Compr. 1 pilar (m)", "Peso 1 pilar (kg)", $"Peso {a.Quantidade} pilares (kg)"], resumo);

            var pn = f.P(560, 534 - 6 * (a.Posicoes.Count + 1) - 20 - 6 * (resumo.Count + 1) - 8);
            // kN divided by 9.81 gives tonnes; the warnings from the reinforcement data are
            // appended as bullet lines after the fixed notes.
            Notas(f, pn,
            [
                $"Concreto {a.Concreto}: {N(a.VolumeM3, "0.000")} m³ e {N(a.PesoKn / 9.81, "0.00")} t por pilar; " +
                $"{N(a.VolumeM3 * a.Quantidade, "0.00")} m³ nos {a.Quantidade} pilares. Taxa de aço: {N(a.TaxaKgPorM3)} kg/m³.",
                "Aço CA-50 nas barras longitudinais; estribos e grampos com ganchos a 45° (NBR 6118, 9.4.6). " +
                "Comprimentos de corte pelo eixo da barra, arredondados para cima no centímetro.",
                "Içamento em dois pontos a " + N(a.Icamento * 1000) + " mm das pontas (0,207·L, NBR 9062).",
                fab.Calculo.Projeto.Durabilidade.Controle == ControleDoCobrimento.Fabrica
                    ? $"Cobrimento nominal {N(a.Cobrimento * 1000)} mm com Δc = 5 mm: CONTROLE RIGOROSO DE EXECUÇÃO NA FÁBRICA " +
                      $"(NBR 6118, 7.4.7.4; NBR 9062, 9.2.1.1) — classe de agressividade {fab.Calculo.Projeto.Durabilidade.Classe}."
                    : $"Cobrimento nominal {N(a.Cobrimento * 1000)} mm (Δc = 10 mm), classe de agressividade {fab.Calculo.Projeto.Durabilidade.Classe}.",
                .. a.Avisos.Select(x => "• " + x),
            ], 260);

            // One face of the column in elevation, its base at y0: outline, socket top and title.
            void Forma(double xMm, double largura, string titulo)
            {
                var o = f.P(xMm, y0);
                Retangulo(_forma, o.X, o.Y, o.X + largura, o.Y + comprimento);
                // The socket top is an axis-layer line running 3 units past both edges, drawn only
                // when something is embedded.
                if (emb > 0) Linha(_eixo, new Point2(o.X - f.U(3), o.Y + emb), new Point2(o.X + largura + f.U(3), o.Y + emb));
                TextoCentrado(f, titulo, new Point2(o.X + largura / 2, o.Y + comprimento + f.U(6)), 3);
            }
            // Section millimetres to the sheet at 1:10, from the section's lower-left corner.
            Point2 NaSecao(double x, double y) => new(origem.X + x * ampliacao, origem.Y + y * ampliacao);
            // One summary row: diameter, length and mass for one column, and mass times the number
            // of columns.
            IReadOnlyList<string> LinhaDaBitola((double Bitola, double ComprimentoTotalM, double MassaKg) b) =>
                [N(b.Bitola, "0.#"), N(b.ComprimentoTotalM, "0.00"), N(b.MassaKg, "0.0"), N(b.MassaKg * a.Quantidade, "0.0")];
        }

        // Braço do consolo mais meia largura da viga de rolamento e 5 cm de folga.
        private static double ProjecaoDoConsolo(ConsoloDimensionado dc, GalpaoCalculado c)
        {
            var vigaD = c.VigaDeRolamento;
            // Half the crane beam width comes from its steel profile, or its concrete width if it
            // has none, and is 0.15 m without a crane beam; an arm of 0.25 with a 0.30 m beam
            // gives 0.25 + 0.15 + 0.05 = 0.45 m.
            double larguraMeiaViga = vigaD is { } ? (vigaD.Perfil?.P.Largura ?? vigaD.Concreto.LarguraM) / 2 : 0.15;
            return dc.BracoM + larguraMeiaViga + 0.05;
        }
    }
}
