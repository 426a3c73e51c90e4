/*
 * Draws fabrication sheets. Fundacao lays out, on one A2 sheet, a pile cap in plan, its
 * longitudinal section, a data table, an optional soil-sounding table and notes. Estrutura draws
 * the free structure in up to a grid of views, choosing the paper and scale together. The two
 * "Livre" list and connection methods only forward the fabrication data to shared routines. Model
 * lengths arrive in metres and are multiplied by 1000 before drawing, so geometry is placed in
 * real millimetres from an origin given by the sheet's P.
 */
using NordaVex.Core;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Fabricacao;

public static partial class DesenhosDeFabricacao
{
    private sealed partial class Desenhista
    {
        /// <summary>
        /// Draws nothing when the calculation produced no foundation. Every later step reads the
        /// same block, pile and column data, so this guard covers the whole method.
        /// </summary>
        public void Fundacao(FabricacaoDoGalpao fab)
        {
            var e = fab.Calculo;
            var fund = e.Fundacao;
            if (fund is null)
                return;
            var g = e.Projeto;
            var bloco = fund.Bloco;
            // Block, pile and column sizes are converted from metres to millimetres, the drawing
            // unit. A 1.5 m block length becomes 1500.
            var comp = bloco.Comprimento * 1000.0;
            var larg = bloco.Largura * 1000.0;
            var alt = bloco.Altura * 1000.0;
            var dEstaca = fund.Diametro * 1000.0;
            var hPilar = g.PilarHM * 1000.0;
            var bPilar = g.PilarBM * 1000.0;
            var calice = e.DadosDoCalice;
            // With a socket, the footprint drawn at the cap centre grows by 100 mm plus two wall
            // thicknesses. For example, a 400 mm column with 0.2 m walls is drawn 400 + 100 + 400
            // = 900 mm wide.
            if (calice is not null)
            {
                hPilar += 100.0 + 2 * calice.EspessuraDaParede * 1000.0;
                bPilar += 100.0 + 2 * calice.EspessuraDaParede * 1000.0;
            }

            // Section height is 1100 mm of shortened pile, plus the block height, plus a 450 mm
            // column stub. These are the same amounts used later for hMontar and for the stub
            // above h2.
            var alturaDoCorte = 1100.0 + alt + 450;
            // Takes the first entry of Escalas, in list order, for which the block length fits
            // within 300 sheet mm and the section plus 110 fits within 155. Otherwise it takes the
            // last entry. For example, with comp 2500 and a 800 mm block, the section is 2350, so
            // a scale of 20 gives 125 and 123 and passes.
            var escala = Escalas.FirstOrDefault(
                escala => comp / escala <= 300 && (alturaDoCorte + 110) / escala <= 155,
                Escalas[^1]);
            var folha = Abrir($"Fundação — bloco e estacas",
                PaperSize.A2, escala);
            var estaca = EstacaPeloSpt.Nome(fund.Tipo);
            Texto(folha,
                $"FUNDAÇÃO — BLOCO SOBRE {fund.Estacas} ESTACAS {estaca.ToUpperInvariant()} Ø{N(dEstaca / 10.0, "0")} cm — ESC 1:{N(escala, "0")}",
                folha.P(35, 392), 5.0);

            double x0 = 55, y0 = 360;
            var o = folha.P(x0, y0 - larg / escala);          // rodapé da planta do bloco (esq.)
            // Adds real millimetres straight to the plan origin o, which sits so that the plan's
            // top edge lands at y0 on the sheet.
            Point2 NaPlanta(double x, double y) => new Point2(o.X + x, o.Y + y);
            var centro = NaPlanta(comp / 2, larg / 2);
            // Pile positions are stored in metres relative to the block centre, so they are scaled
            // and offset from centro.
            Point2 DaEstaca((double, double) posicao) =>
                new Point2(centro.X + posicao.Item1 * 1000.0, centro.Y + posicao.Item2 * 1000.0);
            Texto(folha, "PLANTA DO BLOCO", new Point2(o.X, NaPlanta(0, larg).Y + folha.U(8)), 3.5);
            Retangulo(_forma, o.X, o.Y, o.X + comp, o.Y + larg);
            Retangulo(_estrutura, centro.X - hPilar / 2, centro.Y - bPilar / 2,
                centro.X + hPilar / 2, centro.Y + bPilar / 2);
            TextoCentrado(folha, g.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto ? "CÁLICE" : "BASE",
                centro, 2.5);
            var posicoes = bloco.Posicoes.Select(DaEstaca).ToList();
            foreach (var p in posicoes)
            {
                Circulo(_estrutura, p, dEstaca / 2);
                Linha(_eixo, new Point2(p.X - dEstaca / 2 - folha.U(3), p.Y),
                    new Point2(p.X + dEstaca / 2 + folha.U(3), p.Y));
                Linha(_eixo, new Point2(p.X, p.Y - dEstaca / 2 - folha.U(3)),
                    new Point2(p.X, p.Y + dEstaca / 2 + folha.U(3)));
            }

            // Ties are drawn only between piles closer than 1.05 × the spacing. With a 1.2 m
            // spacing the limit is 1260 mm: a neighbour at 1200 is joined, but a square diagonal
            // at about 1697 is not.
            for (var i = 0; i < posicoes.Count; i++)
                for (var j = i + 1; j < posicoes.Count; j++)
                    if (posicoes[i].DistanceTo(posicoes[j]) < bloco.Espacamento * 1000.0 * 1.05)
                        Linha(_armacao, posicoes[i], posicoes[j]);
            Cota(folha, NaPlanta(0, 0), NaPlanta(comp, 0), new Point2(0, o.Y - folha.U(10)), 0);
            Cota(folha, NaPlanta(0, 0), NaPlanta(0, larg), new Point2(o.X - folha.U(10), 0), Math.PI / 2);
            // Dimensions the first two piles. The angle is 0 when their joining line rises less
            // than 0.1 rad, including any falling line; otherwise the dimension is drawn at 45°.
            if (posicoes.Count >= 2)
                Cota(folha, posicoes[0], posicoes[1], new Point2(0,
                        Math.Min(posicoes[0].Y, posicoes[1].Y) - dEstaca / 2 - folha.U(7)),
                    Math.Atan2(posicoes[1].Y - posicoes[0].Y, posicoes[1].X - posicoes[0].X) < .1 ? 0 : Math.PI / 4);
            Texto(folha, $"Tirante: {bloco.Barras} {bloco.Bitola} entre cada par de estacas vizinhas",
                NaPlanta(0, larg + folha.U(2)), 2.5);

            // Corte longitudinal
            var oc = folha.P(x0, y0 - larg / escala - 70 - alturaDoCorte / escala);
            // The section sits 70 sheet mm below the plan. Its y = 0 is the pile tip at the bottom
            // of the section.
            Point2 NoCorte(double x, double y) => new Point2(oc.X + x, oc.Y + y);
            Texto(folha, "CORTE A-A", new Point2(oc.X, NoCorte(0, alturaDoCorte).Y + folha.U(8)), 3.5);
            // Only 1100 mm of pile is shown below the cap, so the block bottom sits at this
            // height.
            var hMontar = 1100.0;
            Retangulo(_forma, NoCorte(0, hMontar).X, NoCorte(0, hMontar).Y, NoCorte(comp, hMontar + alt).X,
                NoCorte(comp, hMontar + alt).Y);
            // h1 is where each pile is broken: a gap from h1 − 40 to h1 + 40 with crossing lines.
            // The real pile length is written on the left dimension instead.
            var h1 = 550.0;
            // Pile X positions are taken relative to the block, so piles on one column line project to the
            // same X; Distinct removes repeats before rounding, so values that differ only after
            // the first decimal each get drawn.
            foreach (var x in posicoes.Select(p => p.X - o.X).Distinct().Select(x => Math.Round(x, 1)))
            {
                var a = x - dEstaca / 2;
                var b = x + dEstaca / 2;
                Linha(_estrutura, NoCorte(a, 0), NoCorte(a, h1 - 40));
                Linha(_estrutura, NoCorte(b, 0), NoCorte(b, h1 - 40));
                // The pile lines stop 50 mm above the block bottom, matching the pile head
                // embedment stated in note 3.
                Linha(_estrutura, NoCorte(a, h1 + 40), NoCorte(a, hMontar + 50));
                Linha(_estrutura, NoCorte(b, h1 + 40), NoCorte(b, hMontar + 50));
                Linha(_estrutura, NoCorte(a - 20, h1 - 40), NoCorte(b + 20, h1 + 40)); // corta-aço
                Linha(_estrutura, NoCorte(a - 20, h1 + 40), NoCorte(b + 20, h1 - 40));
                Linha(_estrutura, NoCorte(a, 0), NoCorte(b, 0)); // ponta
            }

            // h2 is the top of the block. The column stub rectangle spans from h2 to h2 + 450,
            // centred on the block length.
            var h2 = hMontar + alt;
            Retangulo(_estrutura, NoCorte(comp / 2 - hPilar / 2, h2).X, NoCorte(0, h2).Y,
                NoCorte(comp / 2 + hPilar / 2, 0).X, NoCorte(0, h2 + 450).Y);
            Linha(_eixo, NoCorte(comp / 2, -folha.U(6)), NoCorte(comp / 2, alturaDoCorte + folha.U(6)));
            // Tirante logo acima da cabeça das estacas (a armação do bloco).
            var h0 = hMontar + 50 + e.Fundacao!.Bloco.Bitola.DiametroMm / 2.0;
            // The tie bar is drawn 50 mm in from each block end, at the height set just above.
            Linha(_armacao, NoCorte(50, h0), NoCorte(comp - 50, h0));
            foreach (var x in posicoes.Select(p => p.X - o.X).Distinct())
            {
                // Each strut runs from the column base, a quarter of its width off centre toward
                // the pile's side, down to the pile at tie height. With comp 2500, hPilar 600 and
                // a pile at 500, the sign is −1, so the strut starts at 1100. The 1e-9 sends a
                // centred pile to the positive side, but piles within 1 mm of the centre get no
                // strut.
                var pilar = comp / 2 + Math.Sign(x - comp / 2 + 1e-9) * hPilar / 4;
                if (Math.Abs(x - comp / 2) > 1) Linha(_eixo, NoCorte(pilar, h2), NoCorte(x, h0));
            }

            Texto(folha,
                $"Tirante {bloco.Barras} {bloco.Bitola} (cobrimento {N(50, "0")} mm); biela a {N(bloco.AnguloDaBielaGraus, "0")}°",
                NoCorte(0, h2 + folha.U(5)), 2.5);
            // Three dimensions are drawn: block height on the right, the shortened pile on the
            // left labelled with its true length, and block length along the block bottom.
            Cota(folha, NoCorte(comp, hMontar), NoCorte(comp, h2), new Point2(oc.X + comp + folha.U(10), 0), Math.PI / 2);
            Cota(folha, NoCorte(0, 0), NoCorte(0, hMontar), new Point2(oc.X - folha.U(10), 0), Math.PI / 2,
                $"estaca: L = {N(fund.Comprimento * 1000, "0")} (abaixo do bloco)");
            Cota(folha, NoCorte(0, hMontar), NoCorte(comp, hMontar), new Point2(0, oc.Y + folha.U(4) - folha.U(0)), 0);

            // Quadro de dados
            var tabX = x0 + comp / escala + 95;
            // Counts two columns per frame, so the site total is 2 × frames × piles per cap. For
            // example, 6 frames with 3 piles give 12 columns and 36 piles.
            var pilares = 2.0 * g.NumeroDePorticos;
            var volume = bloco.Volume;
            Tabela(folha, folha.P(tabX, 370), new[] { "ITEM", "VALOR" }, new[]
            {
                new[] { "Estaca", $"{estaca}, ø{N(dEstaca / 10.0, "0")} cm, {fund.Estacas} por pilar, {N(fund.Comprimento, "0.#")} m" },
                new[] { "Quantidade na obra", $"{N(pilares * fund.Estacas, "0")} estacas ({N(pilares, "0")} pilares)" },
                new[] { "Carga admissível da estaca", $"{N(fund.AdmissivelCompressao, "0")} kN (compressão), {N(fund.AdmissivelTracao, "0")} kN (tração)" },
                new[] { "Aoki-Velloso / Décourt-Quaresma", $"{N(fund.Aoki.Total, "0")} / {N(fund.Decourt.Total, "0")} kN (a menor ÷ 2)" },
                new[] { "Reação por estaca (serviço)", $"máx {N(fund.ReacaoMaxima, "0")} kN, mín {N(fund.ReacaoMinima, "0")} kN" },
                new[] { "Bloco", $"{N(comp, "0")} × {N(larg, "0")} × {N(alt, "0")} mm, {N(volume, "0.00")} m³ de concreto cada" },
                new[] { "Concreto do bloco", $"{g.ConcretoDoPilar}" },
                new[] { "Tirante", $"{bloco.Barras} {bloco.Bitola} por lado (força {N(bloco.Tirante, "0")} kN, As {N(bloco.AreaDoTirante * 1e4, "0.0")} cm²)" },
                new[] { "Espaçamento das estacas", $"{N(bloco.Espacamento * 1000, "0")} mm entre eixos (3 diâmetros)" }
            });
            var sondagem = g.Sondagem;
            // The pattern is false for both null and empty soundings, so in either case the table
            // is skipped.
            if (sondagem is { Count: > 0 })
            {
                Texto(folha, "SONDAGEM (N do SPT, 30 cm finais)", folha.P(tabX, 270), 3);
                Tabela(folha, folha.P(tabX, 264), new[] { "PROF. (m)", "N", "SOLO" },
                    sondagem.Select(l => (IReadOnlyList<string>)new[]
                        { N(l.ProfundidadeM, "0.0"), N(l.N, "0"), EstacaPeloSpt.Nome(l.Solo) }));
            }

            // True only when the project's soundings match the built-in default sequence element
            // by element. This chooses which text note 4 uses.
            var sondagemPadrao = sondagem is not null
                && sondagem.SequenceEqual(SondagensPadrao.Padrao);
            Notas(folha, folha.P(x0, 40), new[]
            {
                "1. Medidas em milímetros; escala nas folhas de papel. Bloco rígido pelo modelo de bielas e tirantes (NBR 6118:2014, 22.7).",
                $"2. Estaca {estaca}: comprimento pela sondagem (Aoki-Velloso e Décourt-Quaresma, NBR 6122:2019); o programa verifica a resistência estrutural do fuste, mas NÃO detalha a armadura do fuste nem o arranque na ligação com o bloco — são do projeto de fundações.",
                $"3. Cobrimento do tirante de {N(50, "0")} mm e cabeça da estaca {N(50, "0")} mm dentro do bloco: valores " +
                "usuais, referência (conferir a classe de agressividade). Armadura de pele e estribos do bloco: mínimos da NBR 6118, não detalhados.",
                sondagemPadrao
                    ? "4. Sondagem: Fundati, PSF-976, SPT 1 a 3 (Naviraí-MS, 06/2018) — três furos de um terreno só: referência, não substitui a sondagem da obra. Conferir com a sondagem do terreno desta obra."
                    : "4. Sondagem: a informada no projeto (ver a tabela)."
            }, 330);
        }

        /// <summary>
        /// Forwards the pieces, cutting plan, options and connection mass to the shared list
        /// routine, with a fixed footnote about what the total mass covers.
        /// </summary>
        public void ListaEPlanoLivre(FabricacaoDaEstruturaLivre fab)
            => ListaEPlano(fab.Pecas, fab.PlanoDeCorte, fab.Opcoes, fab.MassaDasLigacoesKg,
                "A soma das marcas é a massa de aço do cálculo, pelas medidas de nó a nó; " +
                "as chapas das bases estão na folha de ligações. As peças de catálogo " +
                "(dobradiça, roldana) não entram.");

        /// <summary>
        /// Forwards connections, plates and bolts to the shared connection sheet.
        /// </summary>
        public void LigacoesLivre(FabricacaoDaEstruturaLivre fab) =>
            LigacoesDe(fab.Ligacoes, fab.Chapas, fab.Parafusos);

        public void Estrutura(FabricacaoDaEstruturaLivre fab)
        {
            var m = fab.Calculo.Modelo;
            var vistas = VistasUteis(m);
            // When VistasUteis finds no view, the first default view is drawn so the sheet is
            // never empty.
            if (vistas.Count == 0) vistas = new[] { VistasDaEstruturaLivre[0] };
            // Only nodes used by at least one bar count. Unused nodes neither widen a view's
            // envelope nor get a support symbol.
            var usados = m.Barras.SelectMany(b => new[] { b.A, b.B }).Distinct().ToList();

            // Elevation views project onto X and Z; plan views project onto X and Y.
            Point2 Projetar(VistaDeFabricacao vista, int n) =>
                vista.Elevacao ? new Point2(m.Nos[n].X, m.Nos[n].Z) : new Point2(m.Nos[n].X, m.Nos[n].Y);

            (double, double, double, double) EnvelopeDaVista(VistaDeFabricacao vista)
            {
                var pontos = usados.Select(n => Projetar(vista, n)).ToList();
                // A model with no bars gives a zero envelope, so its scale ratios come out as 0.
                if (pontos.Count == 0) return (0, 0, 0, 0);
                return (pontos.Min(q => q.X), pontos.Min(q => q.Y), pontos.Max(q => q.X), pontos.Max(q => q.Y));
            }

            // One view fills one cell, two views sit side by side, and three or more use a 2 × 2
            // grid.
            var colunas = vistas.Count > 1 ? 2 : 1;
            var linhas = vistas.Count > 2 ? 2 : 1;

            // Tries A3, then A2, then A1. On each paper the scale is the largest ratio any view
            // needs to fit its cell, less 30 mm across and 40 mm down. It stops at the first paper
            // giving a scale of 50 or less; otherwise it keeps A1 with whatever scale that paper
            // needed. The scale is not rounded.
            var folhas = new[] { PaperSize.A3, PaperSize.A2, PaperSize.A1 };
            var escalaEscolhida = 0.0;
            var papel = PaperSize.A1;
            foreach (var p in folhas)
            {
                // For example, a 12 m wide envelope in a 200 mm cell needs 12000 / 170 ≈ 70.6,
                // which is over 50, so the next paper is tried.
                var (wv, hv) = Celula(p, colunas, linhas);
                var escala = vistas.Max(v =>
                {
                    var (x0, y0, x1, y1) = EnvelopeDaVista(v);
                    return Math.Max((x1 - x0) * 1000.0 / (wv - 30.0), (y1 - y0) * 1000.0 / (hv - 40.0));
                });
                papel = p;
                escalaEscolhida = escala;
                if (escala <= 50) break;
            }

            var f = Abrir("Estrutura — vistas", papel, escalaEscolhida);
            var (w, h) = Celula(papel, colunas, linhas);
            for (var i = 0; i < vistas.Count; i++)
            {
                var v = vistas[i];
                var (ed0, d0, ed1, d1) = EnvelopeDaVista(v);
                // Views fill the grid row by row from the top. The Max(0, …) terms centre a view
                // in its cell, and a view larger than the cell starts at the margin instead of
                // shifting left or up.
                var coluna = i % colunas;
                var linha = i / colunas;
                var x = 30.0 + coluna * w;
                var topo = papel.AlturaMm - 15.0 - linha * h;
                var largura = (ed1 - ed0) * 1000.0 / escalaEscolhida;
                var altura = (d1 - d0) * 1000.0 / escalaEscolhida;
                var ox = x + 18.0 + Math.Max(0, (w - 30.0 - largura) / 2);
                var oy = topo - 14.0 - altura - Math.Max(0, (h - 40.0 - altura) / 2);
                var origem = f.P(ox, oy);

                // Places model points relative to the envelope minimum, converted from metres to
                // millimetres.
                Point2 NaFolha(Point2 ponto) =>
                    new Point2(origem.X + (ponto.X - ed0) * 1000.0, origem.Y + (ponto.Y - d0) * 1000.0);
                Point2 DoNo(int n) => NaFolha(Projetar(v, n));

                // Only elevation or dimensioned views state the scale in their title; the rest are
                // marked as not to scale.
                Texto(f, v.Elevacao || v.Cotada ? $"{v.Titulo} — ESC 1:{N(escalaEscolhida, "0")}" : $"{v.Titulo} (sem escala)",
                    f.P(x, topo - 6.0), 3.5);
                foreach (var b in m.Barras)
                    Linha(_estrutura, DoNo(b.A), DoNo(b.B));
                // A support symbol goes at each used node with any restrained direction: a
                // triangle below the node in elevations, a small square in plans.
                for (var i2 = 0; i2 < m.Nos.Count; i2++)
                {
                    var apoio = m.Nos[i2].Apoio;
                    if (!apoio.AlgumTravado || !usados.Contains(i2)) continue;
                    var ap = DoNo(i2);
                    var raioApoio = f.U(2.2);
                    if (v.Elevacao)
                        Poligono(_eixo, new[] { ap, new Point2(ap.X - raioApoio, ap.Y - 1.6 * raioApoio), new Point2(ap.X + raioApoio, ap.Y - 1.6 * raioApoio) });
                    else
                        Retangulo(_eixo, ap.X - raioApoio / 2, ap.Y - raioApoio / 2,
                            ap.X + raioApoio / 2, ap.Y + raioApoio / 2);
                }

                // Uma marca por peça; a mesma marca não se repete muito perto de outra igual.
                var pendente = new Dictionary<string, List<Point2>>();
                // Each piece is labelled at its midpoint, measured from its first to its last
                // node. Pieces shorter than U(8) on the sheet, such as members seen end-on, get no
                // mark. The normal is flipped so the label sits above the piece, or to its left
                // when the piece is vertical.
                foreach (var p in fab.Fisicas)
                {
                    var pa = DoNo(p.Nos[0]);
                    var pb = DoNo(p.Nos[^1]);
                    var dx = pb.X - pa.X;
                    var dy = pb.Y - pa.Y;
                    var comprimento = Math.Sqrt(dx * dx + dy * dy);
                    if (comprimento < f.U(8)) continue;
                    var nx = -dy / comprimento;
                    var ny = dx / comprimento;
                    if (ny < -1e-9 || (Math.Abs(ny) < 1e-9 && nx > 0)) { nx = -nx; ny = -ny; }
                    var centro = new Point2((pa.X + pb.X) / 2 + nx * f.U(3), (pa.Y + pb.Y) / 2 + ny * f.U(3));
                    // Points already labelled are kept per mark, so a repeat of the same mark
                    // within U(8) is skipped.
                    if (!pendente.TryGetValue(p.Marca, out var passadas))
                        pendente[p.Marca] = passadas = new List<Point2>();
                    if (passadas.Any(q => q.DistanceTo(centro) < f.U(8))) continue;
                    passadas.Add(centro);
                    TextoCentrado(f, p.Marca, centro, 2.5);
                }

                if (v.Cotada)
                {
                    // Chain dimensions are drawn only when there are 3 to 25 distinct coordinates.
                    // The overall dimension needs at least 2, and it is pushed out by U(7) when a
                    // chain sits inside it.
                    var xs = Distintos(usados.Select(n => Projetar(v, n).X));
                    var zs = Distintos(usados.Select(n => Projetar(v, n).Y));
                    var oyCotas = origem.Y - f.U(8);
                    if (xs.Count is > 2 and <= 25)
                        for (var j = 1; j < xs.Count; j++)
                            Cota(f, NaFolha(new Point2(xs[j - 1], d0)), NaFolha(new Point2(xs[j], d0)), new Point2(0, oyCotas), 0);
                    if (xs.Count >= 2)
                        Cota(f, NaFolha(new Point2(ed0, d0)), NaFolha(new Point2(ed1, d0)),
                            new Point2(0, oyCotas - f.U(xs.Count is > 2 and <= 25 ? 7 : 0)), 0);
                    var ox0 = origem.X - f.U(8);
                    if (zs.Count is > 2 and <= 25)
                        for (var k = 1; k < zs.Count; k++)
                            Cota(f, NaFolha(new Point2(ed0, zs[k - 1])), NaFolha(new Point2(ed0, zs[k])), new Point2(ox0, 0), Math.PI / 2);
                    if (zs.Count >= 2)
                        Cota(f, NaFolha(new Point2(ed0, d0)), NaFolha(new Point2(ed0, d1)),
                            new Point2(ox0 - f.U(zs.Count is > 2 and <= 25 ? 7 : 0), 0), Math.PI / 2);
                }
            }

            var notas = new List<string>
            {
                "1. Medidas em milímetros, pelo eixo das barras (de nó a nó). As barras são desenhadas pelo eixo."
            };
            notas.Add($"2. Encaixe {(fab.Opcoes.Encaixe == EncaixeDaAlma.EixoDoBanzo ? "até o eixo da peça que recebe" : "até a face da peça que recebe")}, " +
                      $"com folga de {N(fab.Opcoes.FolgaNoEncaixeM * 1000, "0")} mm; cantos de peças iguais em meia-esquadria. " +
                      "Comprimentos de corte e ângulos na lista de peças.");
            notas.Add("3. Bases dos pilares: na folha de ligações. Os nós entre barras seguem o detalhe padrão da fábrica.");
            // Only warnings containing these two phrases are copied into the notes, each as a
            // bullet.
            notas.AddRange(fab.Avisos.Where(a => a.Contains("Corte com mais") || a.Contains("detalhe próprio")).Select(a => "• " + a));
            Notas(f, f.P(30, 50), notas, papel.LarguraMm - 250);
        }

        /// <summary>
        /// Usable sheet area is the paper size less 45 mm across and 75 mm down, shared equally
        /// among the grid cells.
        /// </summary>
        private static (double w, double h) Celula(PaperSize papel, int colunas, int linhas) =>
            ((papel.LarguraMm - 45.0) / colunas, (papel.AlturaMm - 75.0) / linhas);

        /// <summary>
        /// Sorts the values and keeps one only when it is more than 1e-3 (1 mm) above the last kept
        /// value. So 0, 0.0008 and 0.0016 keep 0 and 0.0016.
        /// </summary>
        private static List<double> Distintos(IEnumerable<double> valores)
        {
            var ordenados = valores.OrderBy(x => x).ToList();
            var lista = new List<double>();
            foreach (var v in ordenados)
                if (lista.Count == 0 || v - lista[^1] > 1e-3)
                    lista.Add(v);
            return lista;
        }
    }
}
