/*
 * Draws the fabrication sheet for a truss or solid-web beam: an elevation of the members with
 * marks, node circles, transport splice lines, chained and overall dimensions, a parts table and
 * numbered notes. Tesoura collects every node from all assemblies, takes the larger of two scales
 * returned by EscalaQueCabe, opens an A1 sheet and places everything relative to origem through
 * the local NoDesenho mapping. The small private helpers only append entities to the shared
 * Entidades collection, so the order of the calls decides the order of the output but not the
 * layout.
 */
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural.Building;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Fabricacao;

public static partial class DesenhosDeFabricacao
{
    private sealed partial class Desenhista
    {
        private void Poligono(Layer c, IEnumerable<Point2> pontos)
        {
            // The polyline is closed, and its vertices keep the order in which the points are
            // enumerated.
            var p = new PolylineEntity { Layer = c, Color = c.Color, IsClosed = true };
            foreach (var x in pontos) p.Vertices.Add(new PolylineVertex(x));
            Entidades.Add(p);
        }

        private void Texto(Folha f, string valor, Point2 pos, double alturaMm, double rotacao = 0)
        {
            // Heights are given in sheet millimetres and converted by f.U, so text keeps its
            // printed size whatever the drawing scale.
            Entidades.Add(new TextEntity { Layer = _texto, Color = _texto.Color, Value = valor,
                                           Position = pos, Height = f.U(alturaMm), Rotation = rotacao });
        }

        /// <summary>
        /// The text width is estimated as the character count times 0.7 times the height. For "B1"
        /// at height h that is 1.4h, so the text starts 0.7h left of meio and half a height below
        /// it.
        /// </summary>
        private void TextoCentrado(Folha f, string valor, Point2 meio, double alturaMm) =>
            Texto(f, valor, new Point2(meio.X - valor.Length * f.U(alturaMm) * 0.7 / 2,
                                       meio.Y - f.U(alturaMm) / 2), alturaMm);

        /// <summary>
        /// MeasurementAngle is 0 for horizontal dimensions and π/2 for vertical ones. A non-null
        /// texto replaces the measured value.
        /// </summary>
        private void Cota(Folha f, Point2 a, Point2 b, Point2 linha, double angulo, string? texto = null) =>
            Entidades.Add(new DimensionEntity
            {
                Layer = _cota, Color = _cota.Color, First = a, Second = b, LinePosition = linha,
                MeasurementAngle = angulo, TextHeight = f.U(2.5), ArrowSize = f.U(1.5),
                OverrideText = texto
            });

        private void Tabela(Folha f, Point2 cantoSuperiorEsquerdo,
                            IReadOnlyList<string> cabecalho, IEnumerable<IReadOnlyList<string>> linhas)
        {
            // Row height is 6 mm and text height 2.5 mm on paper. Each row is copied into a new
            // list.
            var spec = new TableSpec { AlturaDaLinha = f.U(6), AlturaDoTexto = f.U(2.5) };
            spec.Cabecalho.AddRange(cabecalho);
            foreach (var l in linhas) spec.Linhas.Add(l.ToList());
            Entidades.AddRange(TableBuilder.Build(spec, cantoSuperiorEsquerdo, _texto));
        }

        private void Notas(Folha f, Point2 topo, IEnumerable<string> notas, double larguraMm)
        {
            double y = topo.Y;
            // Allows about 1.75 mm per character, with a floor of 20. At the 290 mm width used
            // below, that gives 165 characters per line.
            int caracteres = System.Math.Max(20, (int)(larguraMm / 1.75));
            foreach (string n in notas)
            {
                foreach (string linha in Quebrar(n, caracteres))
                {
                    // The step happens before drawing, so the first line sits 4 mm below topo. A
                    // further 1.5 mm separates one note from the next.
                    y -= f.U(4);
                    Texto(f, linha, new Point2(topo.X, y), 2.5);
                }
                y -= f.U(1.5);
            }
        }

        /// <summary>
        /// Greedy word wrap on spaces. Continuation lines start with three spaces, and those count
        /// toward maximo. A word longer than maximo is left whole on its own line. Empty or blank
        /// text yields nothing.
        /// </summary>
        private static IEnumerable<string> Quebrar(string texto, int maximo)
        {
            var atual = new System.Text.StringBuilder();
            foreach (string palavra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (atual.Length > 0 && atual.Length + 1 + palavra.Length > maximo)
                {
                    yield return atual.ToString();
                    atual.Clear();
                    atual.Append("   ");          // continuação recuada
                }
                // Skips the separator right after the indent, which already ends in a space.
                if (atual.Length > 0 && atual[^1] != ' ') atual.Append(' ');
                atual.Append(palavra);
            }
            if (atual.Length > 0) yield return atual.ToString();
        }

        public void Tesoura(FabricacaoDoGalpao fab)
        {
            var membros = fab.Conjuntos.SelectMany(cj => cj.Membros).ToList();
            var todos = membros.SelectMany(m => m.Nos).ToList();
            double minX = todos.Min(p => p.X), maxX = todos.Max(p => p.X);
            double minY = todos.Min(p => p.Y), maxY = todos.Max(p => p.Y);
            // The model is in metres, and the extents are converted to full-size millimetres.
            double larguraMm = (maxX - minX) * 1000, alturaMm = (maxY - minY) * 1000;
            // escala is the denominator printed as 1:escala. Taking the larger one gives the
            // smaller drawing, so the scale is set by whichever of width (740) or height (140) is
            // more limiting.
            double escala = System.Math.Max(EscalaQueCabe(larguraMm, 740), EscalaQueCabe(alturaMm, 140));

            string marcas = string.Join(", ", fab.Conjuntos.Select(x => x.Marca));
            string tipo = fab.Calculo.Projeto.AlmaCheia ? "Viga de alma cheia" : "Tesoura";
            var f = Abrir($"{(fab.Calculo.Projeto.AlmaCheia ? "Pórtico" : "Tesoura")} — fabricação",
                          PaperSize.A1, escala);
            // Puts the top of the elevation at sheet height 524, below the title at 564.
            double baseY = 524 - alturaMm / escala;

            var origem = f.P(45, baseY);
            Texto(f, $"{tipo.ToUpperInvariant()} {marcas} — {fab.Conjuntos[0].Quantidade} PEÇAS — ELEVAÇÃO — ESC 1:{N(escala, "0")}",
                  f.P(45, 564), 5);

            foreach (var m in membros)
            {
                Linha(_estrutura, NoDesenho(m.Inicio), NoDesenho(m.Fim));
                double dx = m.Fim.X - m.Inicio.X, dy = m.Fim.Y - m.Inicio.Y;
                double comprimento = System.Math.Sqrt(dx * dx + dy * dy);
                if (comprimento >= 1e-9)
                {
                    // Unit normal to the left of the member direction. It is flipped to point up,
                    // or to the left for vertical members. For a member from (0,0) to (0,1) the
                    // normal is (−1,0) and is kept; reversing that member gives (1,0), which is
                    // flipped.
                    double nx = -dy / comprimento, ny = dx / comprimento;
                    if (ny < -1e-9 || (System.Math.Abs(ny) < 1e-9 && nx > 0)) { nx = -nx; ny = -ny; }
                    // Chords and beams get their mark at a quarter of their length, other
                    // members at mid-length. This keeps marks of long members away from the web
                    // marks clustered at the middle.
                    double fracao = m.Papel is PapelDaBarra.BanzoSuperior or PapelDaBarra.BanzoInferior or PapelDaBarra.Viga ? 0.25 : 0.5;
                    var meio = NoDesenho(new Point2(m.Inicio.X + (m.Fim.X - m.Inicio.X) * fracao,
                                                    m.Inicio.Y + (m.Fim.Y - m.Inicio.Y) * fracao));
                    TextoCentrado(f, m.Marca, new Point2(meio.X + nx * f.U(3.5), meio.Y + ny * f.U(3.5)), 3);
                }
            }

            // Nodes are deduplicated after rounding to 0.1 mm, so each shared node gets one
            // circle.
            foreach (var p in todos.DistinctBy(p => (System.Math.Round(p.X, 4), System.Math.Round(p.Y, 4))))
                Circulo(_eixo, NoDesenho(p), f.U(0.9));
            foreach (double emenda in fab.EmendasDeTransporte)
            {
                var acima = NoDesenho(new Point2(emenda, minY));
                var abaixo = NoDesenho(new Point2(emenda, maxY));
                // The splice line runs from 6 mm below the lowest node to 6 mm above the highest,
                // and its label sits 9 mm above the top.
                Linha(_eixo,
                      new Point2(acima.X, acima.Y - f.U(6)),
                      new Point2(abaixo.X, abaixo.Y + f.U(6)));
                TextoCentrado(f, "EMENDA DE TRANSPORTE", new Point2(abaixo.X, abaixo.Y + f.U(9)), 2.5);
            }

            var xsDistintos = todos.Select(p => p.X).Distinct().OrderBy(x => x).ToList();
            var xs = new List<double>();
            // X positions within 1 mm of the last kept one are merged. For example, 0, 0.0005 and
            // 1.5 become 0 and 1.5, which gives one chained dimension.
            foreach (double x in xsDistintos) if (xs.Count == 0 || x - xs[^1] > 1e-3) xs.Add(x);
            double cota1 = origem.Y - f.U(12);
            for (int i = 1; i < xs.Count; i++)
                Cota(f, NoDesenho(new Point2(xs[i - 1], minY)), NoDesenho(new Point2(xs[i], minY)), new Point2(0, cota1), 0);
            Cota(f, NoDesenho(new Point2(minX, minY)), NoDesenho(new Point2(maxX, minY)), new Point2(0, origem.Y - f.U(24)), 0);
            // The node at minX always passes NaParede, so Max never sees an empty set. The
            // vertical dimension is drawn only when the support line rises more than 1 mm above
            // minY.
            double baseDaParede = todos.Where(NaParede).Max(p => p.Y);
            if (baseDaParede - minY > 1e-3)
                Cota(f, NoDesenho(new Point2(minX, minY)), NoDesenho(new Point2(minX, baseDaParede)),
                     new Point2(origem.X - f.U(12), 0), System.Math.PI / 2);
            // Overall height is dimensioned 14 mm beyond the right end of the elevation.
            Cota(f, NoDesenho(new Point2(maxX, minY)), NoDesenho(new Point2(maxX, maxY)), new Point2(origem.X + larguraMm + f.U(14), 0), System.Math.PI / 2);

            int numTesouras = fab.Calculo.Projeto.NumeroDePorticos;

            // Lista de peças: barras iguais reunidas, com os dois ângulos de cada extremo.
            var pecas = fab.Pecas.Where(p => p.Tipo is TipoDePeca.Barra or TipoDePeca.VigaDeAlmaCheia).ToList();
            var lista = pecas
                .Select(LinhaDaPeca)
                .ToList();
            // The blank cells line the ten columns up. The per-truss mass divides by the frame
            // count, clamped to at least 1.
            lista.Add(["TOTAL", "", N(pecas.Sum(p => p.Quantidade), "0"), "", "", "", "", "",
                N(pecas.Sum(p => p.MassaTotalKg)/System.Math.Max(1,numTesouras), "0.0") + " /tes.", N(pecas.Sum(p => p.MassaTotalKg), "0.0")]);

            // The table starts 40 below the base of the elevation, with its heading 4 above.
            double yLista = baseY - 40;
            Texto(f, "LISTA DE PEÇAS", f.P(45, yLista + 4), 3.5);
            Tabela(f, f.P(45, yLista), new[]
            {
                "Marca", "Por peça", "Total", "Perfil", "Nó a nó (mm)", "Corte (mm)",
                "Âng. início", "Âng. fim", "Peso un. (kg)", "Peso total (kg)"
            }, lista);

            // Observações da fabricação.
            var opcoes = fab.Opcoes;
            var nota = new List<string>
            {
                "1. Medidas em milímetros, pelo eixo das barras (de nó a nó).",
                $"2. Barras de alma cortadas {(opcoes.Encaixe == EncaixeDaAlma.EixoDoBanzo ? "até o eixo do banzo (encaixe sobreposto)" : "até a face do banzo (solda de topo)")}, " +
                $"com folga de {N(opcoes.FolgaNoEncaixeM * 1000, "0")} mm; o ângulo é entre o eixo da peça e o corte (90° = esquadro).",
                "3. Aço dos perfis: " + string.Join(", ", pecas.Select(p => p.Aco).Where(a => a.Length > 0).Distinct()) +
                    ". Ligações, chapas de nó, espaçadores e parafusos: não detalhados aqui (entram como estimativa no orçamento)."
            };
            // Note 4 is the twin-span note, the transport-split note, or absent when there are no
            // splices.
            if (fab.Calculo.Projeto.Geminado)
            {
                nota.Add($"4. Galpão geminado: uma {tipo.ToLowerInvariant()} por vão ({string.Join(" + ", fab.Calculo.Projeto.Vaos.Select(v => N(v * 1000, "0")))} mm), " +
                         $"cada uma sentada nos pilares dela — o pilar central recebe as duas. Peças: {marcas}"
                         + (fab.EmendasDeTransporte.Count > 0 ? "; dentro de um vão, as partes são emendadas na obra." : "."));
            }
            else if (fab.EmendasDeTransporte.Count > 0)
            {
                nota.Add($"4. A {tipo.ToLowerInvariant()} sai em {fab.Conjuntos.Count} partes ({marcas}), emendadas na obra; " +
                         "o banzo é partido no nó mais perto da divisão.");
            }
            // Only warnings containing these phrases are copied, each as a bullet.
            nota.AddRange(fab.Avisos
                .Where(a => a.Contains("Corte com mais") || a.Contains("chega ao banzo") ||
                            a.Contains("detalhe próprio"))
                .Select(a => "• " + a));
            Notas(f, f.P(530, yLista + 8), nota, 290);

            // Model metres to the sheet: full-size millimetres from the lower-left node.
            Point2 NoDesenho(Point2 p) => new(origem.X + (p.X - minX) * 1000, origem.Y + (p.Y - minY) * 1000);
            // The nodes on the line of the first support (the wall or column the truss sits on).
            bool NaParede(Point2 p) => System.Math.Abs(p.X - minX) < 1e-3;
            // The per-truss count uses "0.#", so 6 pieces over 4 frames shows 1.5.
            IReadOnlyList<string> LinhaDaPeca(PecaDeFabricacao p) =>
            [
                p.Marca, N(p.Quantidade / (double)System.Math.Max(1, numTesouras), "0.#"), N(p.Quantidade, "0"), p.PerfilNome,
                N(p.ComprimentoTeoricoM * 1000, "0"), N(p.ComprimentoDeCorteM * 1000, "0"),
                N(p.AnguloInicioGraus, "0.#") + "°", N(p.AnguloFimGraus, "0.#") + "°", N(p.MassaUnitariaKg, "0.0"), N(p.MassaTotalKg, "0.0")
            ];
        }
    }
}
