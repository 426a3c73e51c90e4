/*
 * Produces a shed's fabrication drawing sheets: the roof plan with purlins, sag rods and column
 * layout, the connection-detail sheets, and the material lists. Planta reads the calculated
 * project and model and turns metres into millimetres. It places every line relative to one origin
 * through the local NaPlanta, drawing on the shared layers _eixo, _estrutura, _armacao and _forma.
 * Ligacoes hands the connection, plate and bolt sets to LigacoesDe, which sorts the connections,
 * splits them into pages and, on the first page only, adds the plate and bolt tables. Listas works
 * out the connection mass that counts toward the gross weight and passes it to ListaEPlano.
 */
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural.Building;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Fabricacao;

public static partial class DesenhosDeFabricacao
{
    private sealed partial class Desenhista
    {
        /// <summary>
        /// Draws the plan in model millimetres: the building length runs along x and the width
        /// along y, and every point is offset from the origin o.
        /// </summary>
        public void Planta(FabricacaoDoGalpao fab)
        {
            GalpaoCalculado g = fab.Calculo;
            ProjetoDeGalpao p = g.Projeto;
            double comp = p.ComprimentoM * 1000;
            double larg = p.LarguraM * 1000;
            // Taking the larger of the two scale denominators lets both the length (within 700
            // sheet units) and the width (within 330) fit, since plan sizes are divided by escala.
            double escala = System.Math.Max(EscalaQueCabe(comp, 700), EscalaQueCabe(larg, 330));
            Folha f = Abrir("Cobertura e locação", PaperSize.A1, escala);
            Texto(f, $"PLANTA DE COBERTURA — TERÇAS, CORRENTES E LOCAÇÃO DOS PILARES — ESC 1:{N(escala, "0")}",
                f.P(45, 564), 5, 0);
            // The origin is chosen so the far edge (y = larg) always sits at sheet height 504,
            // whatever the building width.
            Point2 o = f.P(70, 504 - larg / escala);
            // O galpão, e os eixos de pilar que o atravessam.
            int n = p.NumeroDePorticos;
            double esp = p.EspacamentoRealM * 1000;
            // Frame i lies at x = i × spacing; its axis overshoots both edges by 8 sheet units,
            // and its numbered bubble (counted from 1) sits 13 units past the far edge.
            for (int i = 0; i < n; i++)
            {
                double x = i * esp;
                Linha(_eixo, NaPlanta(x, -f.U(8)), NaPlanta(x, larg + f.U(8)));
                Linha(_estrutura, NaPlanta(x, 0), NaPlanta(x, larg));
                Circulo(_eixo, NaPlanta(x, larg + f.U(13)), f.U(4));
                TextoCentrado(f, N(i + 1, "0"), NaPlanta(x, larg + f.U(13)), 3);
                // With several assemblies, every frame is labelled with all their marks joined by
                // "+", not with a per-frame mark.
                TextoCentrado(f, fab.Conjuntos.Count == 1
                    ? fab.Conjuntos[0].Marca
                    : string.Join("+", fab.Conjuntos.Select(x2 => x2.Marca)), NaPlanta(x + f.U(5), larg / 2), 2.5);
            }

            No primeiroApoio = g.Modelo.Apoios[0];
            // Support line positions are the supports' model X, measured from the first support
            // and turned into plan y in millimetres.
            List<double> colunas = g.Modelo.Apoios.Select(YDoApoio).ToList();
            // Axis letters come from character code 65 onward, so the first support line is A, the
            // second B, and so on.
            foreach ((double y, string nome) in colunas.Select((y, k) => (y, ((char)(65 + k)).ToString())))
            {
                Linha(_eixo, NaPlanta(-f.U(8), y), NaPlanta(comp + f.U(8), y));
                Circulo(_eixo, NaPlanta(-f.U(13), y), f.U(4));
                TextoCentrado(f, nome, NaPlanta(-f.U(13), y), 3);
            }

            double dp = p.PilarBM * 1000;
            double hp = p.PilarHM * 1000;
            // For the steel column type the drawn size comes from the profile calculated for the
            // "Pilares" group, when there is one; otherwise the project's own B and H are used.
            if (p.TipoDePilar == TipoDePilar.Metalico && g.PerfisPorGrupo.TryGetValue("Pilares", out SteelProfile? perfilPilar))
            {
                // The profile's width and height are in metres and are converted to millimetres
                // like the project values.
                dp = perfilPilar.P.Largura * 1000;
                hp = perfilPilar.P.Altura * 1000;
            }
            // A rectangle is drawn at every frame/support-line crossing, centred on it, with dp
            // along the length and hp along the width.
            for (int i = 0; i < n; i++)
            foreach (double y in colunas)
            { Retangulo(_estrutura, o.X + i * esp - dp / 2, o.Y + y - hp / 2, o.X + i * esp + dp / 2, o.Y + y + hp / 2); }

            // As terças, em planta.
            No apoio = g.Modelo.Apoios[0];
            // The purlin positions use the same first-support reference as the support lines, and
            // they are sorted ascending so the spacing dimensions further down measure consecutive
            // gaps.
            List<double> terca = g.Modelo.NosDeTerca.Select(YDaTerca).OrderBy(y => y).ToList();
            // Every purlin line gets the same label: all purlin marks joined by "/".
            string marcaTerca = string.Join("/", fab.Pecas.Where(x => x.Tipo == TipoDePeca.Terca).Select(x => x.Marca));
            foreach (double y in terca)
            {
                Linha(_estrutura, NaPlanta(0, y), NaPlanta(comp, y));
                Texto(f, marcaTerca, NaPlanta(comp + f.U(3), y - f.U(1)), 2.5, 0);
            }

            // As linhas de corrente: cada tramo, entre duas colunas sucessivas,
            // pega as terças do seu tramo; em duas águas, cada tramo sai em duas
            // barras (cumeeira + platibanda).
            if (fab.Pecas.Any(x => x.Tipo == TipoDePeca.Corrente) && p.LinhasDeCorrenteEfetivas > 0 && terca.Count > 1)
            {
                List<List<double>> segmentos = new();
                // Each bay between support lines k and k+1 keeps the purlins inside it, with a 1
                // mm tolerance. The first bay also keeps everything below it and the last
                // everything above it, so overhanging purlins are not lost. With support lines {0,
                // 20000} the single bay takes every purlin.
                for (int k = 0; k + 1 < colunas.Count; k++)
                {
                    double a = colunas[k];
                    double b = colunas[k + 1];
                    double meio = (a + b) / 2;
                    bool primeiro = k == 0;
                    bool ultimo = k + 2 == colunas.Count;
                    List<double> tramo = terca.Where(y => (primeiro || y >= a - 1) && (ultimo || y <= b + 1)).ToList();
                    // For two slopes the bay is split at its midpoint with the same tolerance. For
                    // a = 0 and b = 20000, a purlin at 10000 belongs to both halves, so each rod
                    // reaches the ridge purlin.
                    if (p.Aguas == 2)
                    {
                        segmentos.Add(tramo.Where(y => y <= meio + 1).ToList());
                        segmentos.Add(tramo.Where(y => y >= meio - 1).ToList());
                    }
                    else { segmentos.Add(tramo); }
                }

                for (int k = 0; k + 1 < n; k++)
                for (int s = 1; s <= p.LinhasDeCorrenteEfetivas; s++)
                {
                    // Rods are spread evenly inside each frame span: with spacing 6000 and 2
                    // lines, the offsets are 2000 and 4000 from frame k.
                    double x = k * esp + s * esp / (p.LinhasDeCorrenteEfetivas + 1);
                    // Segments with fewer than two purlins are skipped, because a rod runs from
                    // the lowest purlin of the segment to the highest.
                    foreach (List<double> tramo in segmentos.Where(g1 => g1.Count > 1))
                    { Linha(_armacao, NaPlanta(x, tramo.Min()), NaPlanta(x, tramo.Max())); }
                }
            }

            // a ponte rolante: um trilho a x metros de cada apoio
            VigaDeRolamento vigaPonte = g.VigaDeRolamento;
            if (p.Ponte is { } ponte && vigaPonte is not null)
            {
                // Multiplying the width in metres by 500 gives half the width in millimetres; the
                // steel profile width is used when there is one, otherwise the concrete width.
                double meiaVr = (vigaPonte.Perfil?.P.Largura ?? vigaPonte.Concreto.LarguraM) * 500;
                // One rail is measured from each long edge: y = offset and y = width − offset.
                foreach (double y in new[] { ponte.AfastamentoDoTrilhoM * 1000, larg - ponte.AfastamentoDoTrilhoM * 1000 })
                {
                    Linha(_forma, NaPlanta(0, y - meiaVr), NaPlanta(comp, y - meiaVr));
                    Linha(_forma, NaPlanta(0, y + meiaVr), NaPlanta(comp, y + meiaVr));
                    Linha(_eixo, NaPlanta(-f.U(4), y), NaPlanta(comp + f.U(4), y));
                    // A concrete beam is labelled with its own name; otherwise the fixed mark VR1
                    // is shown.
                    Texto(f, $"TRILHO — VIGA DE ROLAMENTO {(vigaPonte.DeConcreto ? vigaPonte.Nome : "VR1")}",
                        NaPlanta(f.U(4), y + meiaVr + f.U(1.5)), 2.2, 0);
                }
            }

            // as cotas da planta
            for (int i = 1; i < n; i++)
            { Cota(f, NaPlanta((i - 1) * esp, 0), NaPlanta(i * esp, 0), new Point2(0, o.Y - f.U(16)), 0, null); }

            Cota(f, NaPlanta(0, 0), NaPlanta(comp, 0), new Point2(0, o.Y - f.U(26)), 0, null);
            Cota(f, NaPlanta(0, 0), NaPlanta(0, larg), new Point2(o.X - f.U(24), 0), System.Math.PI / 2, null);
            // The purlin spacings are dimensioned on the right-hand side, one dimension per
            // consecutive pair of sorted positions.
            for (int i = 1; i < terca.Count; i++)
            { Cota(f, NaPlanta(comp, terca[i - 1]), NaPlanta(comp, terca[i]), new Point2(o.X + comp + f.U(18), 0), System.Math.PI / 2, null); }

            // The notes start 40 sheet units below the plan's lower edge. Column sizes are shown
            // in centimetres (mm / 10), and the crane note is added only when both the crane and
            // its runway beam exist.
            Notas(f, f.P(70, 494 - larg / escala - 30), new[]
            {
                $"Pilares {N(dp / 10, "0")}×{N(hp / 10, "0")} cm centrados nos eixos; {n} pórticos a cada {N(esp, "0")} mm.",
                "Terças " + string.Join(", ", fab.Pecas.Where(x => x.Tipo == TipoDePeca.Terca)
                    .Select(x => $"{x.Marca} ({x.PerfilNome}, {N(x.ComprimentoTeoricoM * 1000, "0")} mm, {x.Quantidade} peças)"))
                + (p.TercaContinua ? ", contínuas, com as emendas alternadas sobre os pórticos." : ", biapoiadas, emendadas sobre os pórticos."),
                p.LinhasDeCorrenteEfetivas > 0
                    ? $"Linhas de corrente: {p.LinhasDeCorrenteEfetivas} por vão, em vermelho, de barra redonda ø{N(g.DiametroDaCorrenteMm, "0.#")} mm."
                    : "Sem linhas de corrente.",
                "O contraventamento não é dimensionado neste cálculo: ele é do projeto de execução.",
            }.Concat(p.Ponte is { } ponte2 && g.VigaDeRolamento is { } v2
                ? new[] { $"Ponte rolante de {N(ponte2.CapacidadeKn, "0")} kN: trilhos a {N(ponte2.AfastamentoDoTrilhoM * 1000, "0")} mm dos eixos A e B, " +
                    $"vigas de rolamento {v2.Nome} de pórtico a pórtico (ver a folha da viga de rolamento)." }
                : System.Array.Empty<string>()).ToList(), 500);

            // The local functions capture o, primeiroApoio and apoio, which are all assigned
            // before the first call.
            Point2 NaPlanta(double x, double y) => new(o.X + x, o.Y + y);
            double YDoApoio(No no) => (no.X - primeiroApoio.X) * 1000;
            double YDaTerca(No no) => (no.X - apoio.X) * 1000;
        }

        public void Ligacoes(FabricacaoDoGalpao fab)
        {
            LigacoesDe(fab.Ligacoes, fab.Chapas, fab.Parafusos);
        }

        private void LigacoesDe(
            IReadOnlyList<LigacaoProjetada> ligacoesDoJogo,
            IReadOnlyList<ChapaDeFabricacao> chapasDoJogo,
            IReadOnlyList<ParafusoDeFabricacao> parafusosDoJogo)
        {
            // With no connections, no connection sheet is opened at all, not even the plate and
            // bolt tables.
            if (ligacoesDoJogo.Count == 0) { return; }

            // As chapas e os furos saem numa camada própria, laranja, e as soldas
            // noutra, vermelha, para se destacarem da estrutura.
            Layer layerChapa = Camada("FLEX-LIGACAO", new ColorRgb(255, 160, 0));
            Layer solda = Camada("FLEX-SOLDA", new ColorRgb(255, 64, 64));

            // Sorting by type and then by ordinal name fixes each detail's page and cell position
            // from run to run.
            List<LigacaoProjetada> ordem = ligacoesDoJogo
                .OrderBy(l => l.Tipo).ThenBy(l => l.Nome, System.StringComparer.Ordinal).ToList();
            // Ceiling division: with 13 connections and 8 per sheet, (13 + 7) / 8 = 2 pages.
            int paginas = (ordem.Count + PorFolhaDeLigacoes - 1) / PorFolhaDeLigacoes;
            for (int pg = 0; pg < paginas; pg++)
            {
                List<LigacaoProjetada> mesma = ordem.Skip(pg * PorFolhaDeLigacoes).Take(PorFolhaDeLigacoes).ToList();
                // Each page gets its own scale, fitted to its largest detail extent (metres to
                // millimetres) within 95 sheet units.
                double escala = EscalaQueCabe(mesma.Select(l => Extensao(l.Desenho)).DefaultIfEmpty(0.3).Max() * 1000, 95);
                PaperSize folha = PaperSize.A1;
                Folha f = Abrir(paginas == 1 ? "Ligações" : $"Ligações {pg + 1}/{paginas}", folha, escala);
                double altura = folha.AlturaMm;
                Texto(f, $"DETALHES DAS LIGAÇÕES — ESCALA 1:{escala:0}", f.P(30, altura - 25), 5, 0);
                for (int k = 0; k < mesma.Count; k++)
                {
                    LigacaoProjetada lig = mesma[k];
                    // quatro detalhes por linha, cada um com 150 mm de largura e 125 mm de altura
                    int col = k % 4;
                    int linha = k / 4;
                    double topo = 30 + col * 150;
                    double meio = altura - 40 - linha * 125;
                    Texto(f, $"{lig.Nome} — {lig.Quantidade} un", f.P(topo, meio - 5), 2.5, 0);
                    Notas(f, f.P(topo, meio - 6), new[] { lig.Resumo }, 140);

                    // o desenho vem em metros; no desenho, em milímetros, centrado
                    DesenhoDaLigacao desenho = lig.Desenho;
                    Point2[] pontos = desenho.Pontos.ToArray();
                    // A detail without points keeps its title and summary but draws nothing else.
                    if (pontos.Length == 0) { continue; }
                    // The bounding-box centre of the detail is mapped onto the cell centre, so
                    // each detail is centred in its cell whatever its own coordinates.
                    double mx = (pontos.Min(q => q.X) + pontos.Max(q => q.X)) / 2;
                    double my = (pontos.Min(q => q.Y) + pontos.Max(q => q.Y)) / 2;
                    Point2 centro = f.P(topo + 75 - 5, meio - 62.5 - 8);
                    Point2 o(Point2 q) => new(centro.X + (q.X - mx) * 1000, centro.Y + (q.Y - my) * 1000);

                    foreach (IReadOnlyList<Point2> peca in desenho.Pecas) { Poligono(_estrutura, peca.Select(o)); }
                    foreach (IReadOnlyList<Point2> chapa in desenho.Chapas) { Poligono(layerChapa, chapa.Select(o)); }
                    // Hole diameters are in metres; × 1000 / 2 gives the radius in millimetres.
                    foreach ((Point2 c, double d) in desenho.Furos) { Circulo(layerChapa, o(c), d * 1000 / 2); }
                    foreach ((Point2 a, Point2 b) in desenho.Soldas) { Linha(solda, o(a), o(b)); }
                    foreach ((Point2 a, Point2 b) in desenho.Eixos) { Linha(_eixo, o(a), o(b)); }
                    foreach ((Point2 p, string t) in desenho.Textos) { Texto(f, t, o(p), 2, 0); }
                    foreach (CotaDoDetalhe c in desenho.Cotas)
                    {
                        Point2 a = o(c.A);
                        Point2 b = o(c.B);
                        // The dimension line runs along A→B and is pushed sideways from the
                        // midpoint by the offset: A(0,0), B(100,0) with offset 10 gives tita = 0
                        // and a line point of (50,10).
                        double tita = System.Math.Atan2(b.Y - a.Y, b.X - a.X);
                        double afast = c.Afastamento * 1000;
                        Point2 dl = new((a.X + b.X) / 2 - System.Math.Sin(tita) * afast, (a.Y + b.Y) / 2 + System.Math.Cos(tita) * afast);
                        // An empty text is passed as null, the same value the plan's dimensions
                        // pass.
                        Cota(f, a, b, dl, tita, c.Texto.Length > 0 ? c.Texto : null);
                    }
                }

                // as chapas e os parafusos, só na primeira folha
                if (pg == 0)
                {
                    // The tables start at x = 640, just past the four detail columns, which end at
                    // 30 + 4 × 150 = 630.
                    const double x0 = 640;
                    Texto(f, "CHAPAS DAS LIGAÇÕES", f.P(x0, altura - 25), 5, 0);
                    List<IReadOnlyList<string>> linhasDeChapa = chapasDoJogo.Select(c => (IReadOnlyList<string>)new[]
                    {
                        c.Marca, $"{N(c.Espessura * 1000, "0.##")} × {N(c.Largura * 1000, "0")} × {N(c.Altura * 1000, "0")}",
                        N(c.Quantidade, "0"), N(c.MassaUnitariaKg, "0.0"), N(c.MassaTotalKg, "0.0"),
                    }).ToList();
                    linhasDeChapa.Add(new[] { "", "TOTAL", N(chapasDoJogo.Sum(c => c.Quantidade), "0"), "", N(chapasDoJogo.Sum(c => c.MassaTotalKg), "0.0") });
                    Tabela(f, f.P(x0, altura - 32), new[] { "Marca", "Chapa (mm)", "Qtd", "Peso un. (kg)", "Peso total (kg)" }, linhasDeChapa);
                    // The layout assumes rows 6 units tall: the header plus every plate row,
                    // including the total, then a 14-unit gap before the bolt table.
                    double abaixo = altura - 32 - 6 * (linhasDeChapa.Count + 1) - 14;
                    Texto(f, "PARAFUSOS E CHUMBADORES", f.P(x0, abaixo + 7), 5, 0);
                    List<IReadOnlyList<string>> linhas = parafusosDoJogo.Select(x => (IReadOnlyList<string>)new[] { x.Descricao, N(x.Quantidade, "0"), N(x.MassaTotalKg, "0.0") }).ToList();
                    Tabela(f, f.P(x0, abaixo), new[] { "Descrição", "Qtd", "Peso (kg)" }, linhas);
                    // The notes go under the bolt table using the same 6-unit row height.
                    Notas(f, f.P(x0, abaixo - 6 * (linhas.Count + 1) - 6), new[]
                    {
                        "Parafusos com porca e arruela; furo-padrão (Tabela 12 da NBR 8800). Solda E70XX, filete na perna indicada.",
                        "Chapas em ASTM A36. Cotas em milímetros. As chapas de nó estão em verdadeira grandeza no detalhe de cada nó.",
                    }, 200);
                }
            }
        }

        private static double Extensao(DesenhoDaLigacao d)
        {
            Point2[] p = d.Pontos.ToArray();
            // Returns the larger of the bounding-box width and height in metres, or 0.1 when the
            // detail has no points.
            return p.Length == 0 ? 0.1 : System.Math.Max(p.Max(q => q.X) - p.Min(q => q.X), p.Max(q => q.Y) - p.Min(q => q.Y));
        }

        public void Listas(FabricacaoDoGalpao fab)
        {
            // as ligações, sem os chumbadores, entram no peso bruto (não são marcas)
            double mb = fab.MassaDasChapasKg + fab.Parafusos.Where(x => !x.Descricao.StartsWith("Chumbador", System.StringComparison.Ordinal)).Sum(x => x.MassaTotalKg);
            ListaEPlano(fab.Pecas, fab.PlanoDeCorte, fab.Opcoes, mb,
                "A soma das marcas é a lista de material do cálculo (sem as ligações, que têm a folha delas), pelas medidas de nó a nó.");
        }
    }
}
