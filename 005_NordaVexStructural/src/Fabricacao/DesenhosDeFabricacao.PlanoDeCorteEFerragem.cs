/*
 * Lays out two fabrication sheets: a parts list with a bar-purchase cutting plan, and a rebar
 * cut-and-bend schedule. ListaEPlano picks the paper size from its row counts and writes the parts
 * table with its sum and steel-total rows. Below that it places the cutting-plan table, then notes
 * filled in from the options and the plan's warnings. Ferragem opens a fixed A2 sheet and writes
 * one row per bar, sketching each bar's shape through DesenharAForma, which draws with Polilinha,
 * Linha and Circulo. It then adds a per-diameter purchase summary and notes. Both methods start
 * from Abrir and move down the sheet by lowering a running y coordinate.
 */
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.Structural.Fabricacao;

/// <summary>
/// Desenhos de fabricação — «Peças e plano de corte»: lista geral de peças + plano de corte
/// (comprar barras, cortar, peso), e a ferragem para corte e dobra.
/// </summary>
public static partial class DesenhosDeFabricacao
{
    private sealed partial class Desenhista
    {
        /// <summary>
        /// Writes the parts table and the cutting-plan table on one sheet. The steel total is the
        /// parts mass plus the connection mass passed in as ligacoes. notaDaSoma only replaces the
        /// first note; the remaining notes always come from the options and the plan.
        /// </summary>
        private void ListaEPlano(IReadOnlyList<PecaDeFabricacao> pecas, PlanoDeCorte plano,
            OpcoesDeFabricacao opcoes, double ligacoes,
            string notaDaSoma = "A soma das marcas é a lista de material do cálculo " +
                                "(sem as ligações, que têm a folha delas), pelas medidas de nó a nó.")
        {
            // Estimated sheet height in mm: a 6 mm row for each part and each profile, plus header
            // and total rows and 110 mm of margins. For example, 20 parts and 5 profiles give 144
            // + 42 + 110 = 296, which selects A2.
            double mm = 6.0 * (pecas.Count + 4) + 6 * (plano.Perfis.Count + 2) + 110;
            PaperSize papel = mm <= 230 ? PaperSize.A3 : mm <= 350 ? PaperSize.A2 : PaperSize.A1;
            var f = Abrir("Peças e plano de corte", papel, 10);
            double h = papel.AlturaMm;
            Texto(f, "LISTA GERAL DE PEÇAS", f.P(30, h - 25), 5);

            var pecasLinhas = pecas.Select(p => (IReadOnlyList<string>)new[]
            {
                p.Marca, p.Descricao, p.PerfilNome, N(p.Quantidade, "0"), N(p.ComprimentoDeCorteM * 1000, "0"),
                N(p.MassaUnitariaKg, "0.0"), N(p.MassaTotalKg, "0.0"), string.Join(", ", p.Conjuntos)
            }).ToList();
            // The sum row counts only the marked parts, so the connection mass is kept out of it.
            pecasLinhas.Add(new[] { "", "Soma das marcas", "", N(pecas.Sum(p => p.Quantidade), "0"), "", "",
                N(pecas.Sum(p => p.MassaTotalKg), "0.0"), "" });
            // The connections row appears only when there is connection mass. The steel-total row
            // below adds ligacoes either way, which changes nothing when it is zero.
            if (ligacoes > 0)
                pecasLinhas.Add(new[] { "", "Ligações: chapas e parafusos (folha de ligações)", "", "", "", "", N(ligacoes, "0.0"), "" });
            pecasLinhas.Add(new[] { "", "TOTAL DE AÇO", "", "", "", "",
                N(pecas.Sum(p => p.MassaTotalKg) + ligacoes, "0.0"), "" });
            Tabela(f, f.P(30, h - 32),
                new[] { "Marca", "Descrição", "Perfil", "Qtd", "Corte (mm)", "Peso un. (kg)",
                        "Peso total (kg)", "Conjunto" }, pecasLinhas);

            // Moves below the parts table: its header plus every row at 6 mm each, then a 20 mm
            // gap. The title is drawn 7 mm above this y.
            double y = h - 32 - 6 * (pecasLinhas.Count + 1) - 20;
            Texto(f, "PLANO DE CORTE (COMPRA DE BARRAS)", f.P(30, y + 7), 5);
            var linhas = plano.Perfis.Select(p => (IReadOnlyList<string>)new[]
            {
                p.Perfil,
                string.Join(" + ", p.Compra.Select(x => $"{x.Quantidade} × {N(x.ComprimentoM, "0")} m")) +
                    (p.Barras.Any(b => b.SobMedida) ? " (sob medida)" : ""),
                N(p.PecasM, "0.00"), N(p.CompradoKg, "0.0"), N(p.EstoqueKg, "0.0"), N(p.Retalho * 100, "0.0") + "%"
            }).ToList();
            linhas.Add(new[] { "TOTAL", "", "", N(plano.CompradoKg, "0.0"), N(plano.EstoqueKg, "0.0"),
                               N(plano.Retalho * 100, "0.0") + "%" });
            Tabela(f, f.P(30, y),
                new[] { "Perfil", "Barras", "Peças (m)", "Comprado (kg)", "Ao estoque (kg)", "Retalho" },
                linhas);

            // Places the notes under the cutting-plan table, using the same 6 mm-per-row spacing.
            // The note width is the paper width minus a 30 mm margin on each side.
            Notas(f, f.P(30, y - 6 * (linhas.Count + 1) - 6),
            [
                notaDaSoma,
                $"O plano de corte encaixa as peças nas barras de " +
                    $"{string.Join(" e ", opcoes.BarrasComerciaisM.Select(x => N(x, "0") + " m"))} " +
                    $"(o laminado nas de {string.Join(" e ", opcoes.BarrasDoLaminadoM.Select(x => N(x, "0") + " m"))}) " +
                    $"(melhor encaixe decrescente), com {N(opcoes.PerdaNoCorteM * 1000, "0")} mm de serra entre as peças. " +
                    "O perfil composto é comprado como os dois perfis simples que o formam.",
                $"A sobra de {N(1, "0")} m ou mais volta para o estoque; a menor, e o que a serra come, é retalho.",
                .. plano.Avisos.Select(x => "• " + x),
            ], papel.LarguraMm - 60);
        }

        /// <summary>
        /// Adds an open polyline on the given layer and takes the layer's colour. Each point
        /// becomes one vertex.
        /// </summary>
        private void Polilinha(Layer c, IEnumerable<Point2> pontos)
        {
            var pl = new PolylineEntity { Layer = c, Color = c.Color, IsClosed = false };
            foreach (Point2 p in pontos) pl.Vertices.Add(new PolylineVertex(p, 0));
            Entidades.Add(pl);
        }

        /// <summary>
        /// A ferragem de um conjunto de concreto armado (pilares, blocos, estacas): cada barra
        /// com seu comprimento de corte e a forma de dobra à mão, e o resumo por bitola e aço
        /// para a compra. NBR 6118:2014 item 9.4.
        /// </summary>
        public void Ferragem(FabricacaoDoGalpao fab, FerragemDoGalpao ferragem)
        {
            var f = Abrir("Ferragem — corte e dobra", PaperSize.A2, 10);
            Texto(f, "FERRAGEM PARA CORTE E DOBRA — PILARES, BLOCOS E ESTACAS — FORMAS " +
                     "SEM ESCALA, VALEM AS MEDIDAS", f.P(25, 392), 5);
            // Column offsets in sheet units, measured from the left edge at x = 25. Each entry
            // lines up with the header of the same index in cab.
            double[] x = { 0, 14, 34, 98, 122, 136, 150, 168, 188 };
            string[] cab = { "POS.", "PEÇA", "DESCRIÇÃO", "ø · AÇO", "QTD/PEÇA",
                             "PEÇAS", "TOTAL", "CORTE (cm)", "FORMA DOBRADA" };
            double y = 375;
            Linha(_forma, f.P(25, y), f.P(390, y));
            for (int i = 0; i < cab.Length; i++)
                Texto(f, cab[i], f.P(25 + x[i] + 1, y - 6), 2.3);
            y -= 9;
            Linha(_forma, f.P(25, y), f.P(390, y));
            foreach (var b in ferragem.Barras)
            {
                string desc = b.Descricao + (b.Referencia ? " [referência]" : "");
                // Cuts long descriptions to 43 characters plus an ellipsis, so the cell never
                // exceeds 44 characters and does not run into the steel column.
                if (desc.Length > 44) desc = desc[..43] + "…";
                double yo = y - 7;
                Texto(f, b.Posicao, f.P(25 + x[0] + 1, yo), 2.6);
                Texto(f, b.Elemento, f.P(25 + x[1] + 1, yo), 2.4);
                Texto(f, desc, f.P(25 + x[2] + 1, yo), 2.2);
                Texto(f, "ø" + N(b.DiametroMm, "0.#") + " · " + b.Aco, f.P(25 + x[3] + 1, yo), 2.4);
                Texto(f, N(b.QuantidadePorPeca, "0"), f.P(25 + x[4] + 1, yo), 2.4);
                Texto(f, N(b.Pecas, "0"), f.P(25 + x[5] + 1, yo), 2.4);
                Texto(f, N(b.Quantidade, "0"), f.P(25 + x[6] + 1, yo), 2.4);
                // The cut length is stored in mm but printed in cm, to match the "CORTE (cm)"
                // header. The spacing below it is converted the same way.
                Texto(f, N(b.CorteMm / 10, "0"), f.P(25 + x[7] + 1, yo), 2.6);
                // The spacing line is written under the description only when the bar has a
                // positive spacing.
                if (b.EspacamentoMm > 0)
                    Texto(f, "c/" + N(b.EspacamentoMm / 10, "0"), f.P(25 + x[2] + 1, yo - 6), 2.2);
                Texto(f, N(b.MassaKg, "0.0") + " kg", f.P(25 + x[4] + 1, yo - 9), 2.2);
                // The shape sketch sits in the last column, about 12.5 units below the row's top
                // line.
                DesenharAForma(f, b, 25 + x[8] + 6, y - 10.5 - 2);
                // Each bar takes a 21-unit band. A long list therefore pushes the summary and
                // notes further down the fixed A2 sheet.
                y -= 21;
                Linha(_forma, f.P(25, y), f.P(390, y));
            }

            y -= 14;
            Texto(f, "RESUMO PARA COMPRA (obra inteira)", f.P(25, y + 4), 3.2);
            var linhas = ferragem.PorBitola.Select(b => (IReadOnlyList<string>)new[]
            {
                N(b.Bitola, "0.#"), b.Aco, N(b.ComprimentoM, "0.0"), N(b.MassaKg, "0.0")
            }).ToList();
            // The total length is summed from the per-diameter rows, while the total mass is taken
            // from MassaTotalKg.
            linhas.Add(new[] { "TOTAL", "", N(ferragem.PorBitola.Sum(b => b.ComprimentoM), "0.0"),
                               N(ferragem.MassaTotalKg, "0.0") });
            Tabela(f, f.P(25, y),
                new[] { "ø (mm)", "AÇO", "COMPR. (m)", "MASSA (kg)" }, linhas);

            // The notes sit to the right of the summary table at x = 175, with a width of 215.
            Notas(f, f.P(175, y + 2),
            [
                "1. Comprimentos de corte pelo eixo da barra, com as dobras no diâmetro interno " +
                    "da NBR 6118:2014 (9.4.2.3, 9.4.6 e tabelas 9.1 e 9.2), arredondados para cima no " +
                    "centímetro. Ganchos de estribo e grampo a 45°; os do tirante e do arranque, a 90°.",
                "2. Pilar: a lista é a da folha do pilar (N1…), com as medidas de dobra. Bloco e " +
                    "estaca: o tirante vem do cálculo (bielas e tirantes); o resto é de prática usual " +
                    "e está marcado [referência] — a armadura final é do projeto de fundações.",
                $"3. Cobrimento do bloco e da estaca: {N(50, "0")} mm (referência; a classe de " +
                    "agressividade manda). Emendas, ancoragens e traspasses fora dos ganchos " +
                    "desenhados: do detalhamento de obra.",
                .. ferragem.Avisos.Select(a => "• " + a)], 215);
        }

        /// <summary>
        /// Sketches a bar's shape in sheet units scaled through f.U, starting from the point (x,
        /// yBase). The sketches are not to scale: only the printed dimensions count.
        /// </summary>
        private void DesenharAForma(Folha f, BarraDeCorteEDobra b, double x, double yBase)
        {
            Point2 P(double mmx, double mmy) => f.P(x + f.U(mmx), yBase + f.U(mmy));
            // This local N hides the class-level N. It always formats with "0" and returns an
            // empty string instead of null.
            string N(double mm) => DesenhosDeFabricacao.N(mm, "0") ?? "";
            switch (b.Forma)
            {
                // Shapes without a case below get no sketch, and the row keeps only its text.
                default: break;
                case FormaDaBarra.Reta:
                    Polilinha(_armacao, new[] { P(0, 0), P(110, 0) });
                    Texto(f, "C = " + N(b.CorteMm) + " mm (reta)", P(8, 4), 2.4);
                    break;
                case FormaDaBarra.UComGanchos90:
                    Polilinha(_armacao, new[] { P(0, 9), P(0, 0), P(110, 0), P(110, 9) });
                    Texto(f, "A = " + N(b.AMm) + " mm", P(30, 3), 2.4);
                    Texto(f, "B = " + N(b.BMm), P(-1, 11), 2.2);
                    Texto(f, "2 ganchos 90°, ponta reta " + N(b.GanchoMm) + " mm", P(30, -4), 2.2);
                    break;
                case FormaDaBarra.EmL:
                    Polilinha(_armacao, new[] { P(0, 0), P(110, 0), P(110, 9) });
                    Texto(f, "A = " + N(b.AMm) + " mm", P(30, 3), 2.4);
                    Texto(f, $"B = {N(b.BMm)} (gancho 90°, ponta reta {N(b.GanchoMm)})", P(60, 11), 2.2);
                    break;
                case FormaDaBarra.Estribo: // cotas por fora do estribo
                    // The rectangle size follows the dimensions but is clamped. For example, A =
                    // 300 mm gives 37.5 and B = 200 mm gives 25, which is clamped to 16.
                    double w = Math.Clamp(b.AMm / 8, 14, 44), hh = Math.Clamp(b.BMm / 8, 9, 16);
                    // The outline stops at (0, 1) instead of closing at (0, 0). The two short
                    // diagonal strokes drawn next are the 45° hooks at the top-left corner.
                    Polilinha(_armacao, new[] { P(0, 0), P(w, 0), P(w, hh), P(0, hh), P(0, 1) });
                    Linha(_armacao, P(0, hh), P(3.5, hh - 3.5));
                    Linha(_armacao, P(0, hh - 2), P(3.5, hh - 5.5));
                    Texto(f, N(b.AMm) + " × " + N(b.BMm) + " mm (por fora do estribo)", P(w + 6, 5), 2.3);
                    Texto(f, "2 ganchos a 45°, ponta reta " + N(b.GanchoMm) + " mm", P(w + 6, -1), 2.2);
                    break;
                case FormaDaBarra.Grampo:
                    Polilinha(_armacao, new[] { P(0, 0), P(60, 0) });
                    Linha(_armacao, P(0, 0), P(-3.5, 3.5));
                    Linha(_armacao, P(60, 0), P(63.5, 3.5));
                    Texto(f, $"vão {N(b.AMm)} mm; 2 ganchos a 45°, ponta reta {N(b.GanchoMm)} mm", P(70, 0), 2.3);
                    break;
                case FormaDaBarra.EstriboCircular:
                    // The circle's radius is 7 units scaled by f.U, regardless of the bar's
                    // diameter.
                    Circulo(_armacao, P(8, 4), f.U(7));
                    Texto(f, $"ø {N(b.AMm)} mm (por fora); pontas traspassadas {N(b.GanchoMm)} mm", P(20, 4), 2.3);
                    break;
            }
        }
    }
}
