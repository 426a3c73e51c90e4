/*
 * Designs steel plates anchored into concrete columns at the nodes of a calculated free model
 * where steel bars meet those columns. It also declares small types used elsewhere in the partial
 * class. At each node, the most vertical reinforced bar is taken as the column. When only one
 * reinforced bar touches the node, a single plate goes on the column top; otherwise there is one
 * plate on the column face for each horizontal direction of the arriving steel bars. Each plate
 * sums its bars' node actions in every ultimate combination, moves them to the plate centre, and
 * is sized as a square four-anchor plate from the column section and the largest profile. The
 * plates then go to the shared anchorage design, and the resulting connections are grouped before
 * being returned.
 */
using NordaVex.Core.Geometry;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>O que se instala entre as peças de um galpão — parafusos nas emendas da cobertura, placa sobre o
/// concreto na base do pilar — dos esforços que o EF devolve por nó em cada combinação última (ELU) e do
/// traçado do galpão.</summary>
public static partial class LigacoesDoGalpao
{
    public static readonly ConcreteGrade ConcretoDaFundacaoLivre = ConcreteGrade.C25;

    /// <summary>Chapas chumbadas nos pilares de concreto onde chegam barras de aço: no topo quando o pilar termina
    /// no nó, na face quando ele continua.</summary>
    public static IReadOnlyList<LigacaoProjetada> NoPilarDeConcreto(ModeloLivreCalculado c, OpcoesDasLigacoes? opcoes = null)
    {
        var op = opcoes ?? new OpcoesDasLigacoes();
        var m = c.Modelo;
        // Only ultimate-limit-state results size the anchors; serviceability combinations are
        // dropped here.
        var ultimos = c.Resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
        // Maps each steel bar index to its profile; bars flagged as outside steel design get no
        // entry, so they never count as arriving bars.
        var perfilDa = c.Barras.Where(b => !b.ForaDoAco).ToDictionary(b => b.Barra, b => b.Perfil);
        var ligacoes = new List<LigacaoProjetada>();

        for (int no = 0; no < m.Nos.Count; no++)
        {
            bool Toca(int b) => m.Barras[b].A == no || m.Barras[b].B == no;

            Vetor3 Direcao(int b)
            {
                // Unit vector from this node toward the bar's far end, so for a column it points
                // into the concrete below or above the node.
                int outro = m.Barras[b].A == no ? m.Barras[b].B : m.Barras[b].A;
                return (m.Nos[outro].Posicao - m.Nos[no].Posicao).Normalizado();
            }

            // Reinforced bars are the concrete columns; steel bars are those with a profile, and a
            // node needs at least one of each.
            var pilares = Enumerable.Range(0, m.Barras.Count).Where(b => Toca(b) && c.Barras[b].Armadura is not null).ToList();
            var chegando = Enumerable.Range(0, m.Barras.Count).Where(b => Toca(b) && perfilDa.ContainsKey(b)).ToList();
            if (pilares.Count == 0 || chegando.Count == 0)
                continue;

            // The column is the bar whose direction has the largest vertical component, e.g. a
            // vertical bar (|Z| = 1) wins over a sloping one (|Z| = 0.7).
            int pilar = pilares.MaxBy(b => Math.Abs(Direcao(b).Z));
            var eixo = Direcao(pilar);
            var secaoDoPilar = c.Barras[pilar].Armadura;
            double comprimento = c.Modelo.Comprimento(pilar);
            var yLocal = ReferenciaDoPilar(m, pilar);
            // The local axes are completed as the column axis crossed with the reference y, so
            // yLocal spans H and zLocal spans B.
            var zLocal = Direcao(pilar).Vetorial(yLocal).Normalizado();

            // Half-width of the rectangular section measured along u: along yLocal it gives H/2,
            // and at 45° between the axes it gives about 0.71·(H/2 + B/2).
            double Metade(Vetor3 u) =>
                secaoDoPilar.Secao.H / 2 * Math.Abs(u.Ponto(yLocal)) + secaoDoPilar.Secao.B / 2 * Math.Abs(u.Ponto(zLocal));

            var chapas = new List<(Vetor3 Normal, List<int> Barras, bool NoTopo)>();
            if (pilares.Count == 1)
            {
                // A single reinforced bar means the column ends at the node; the plate faces away
                // from the column and takes every arriving steel bar.
                chapas.Add((-eixo, chegando, true));
            }
            else
            {
                foreach (int b in chegando)
                {
                    var d = Direcao(b);
                    var horizontal = new Vetor3(d.X, d.Y, 0);
                    // Bars with horizontal length below 0.3 (within about 17° of vertical) cannot
                    // land on a side face and are left out.
                    if (horizontal.Comprimento < 0.3)
                        continue;
                    var n = horizontal.Normalizado();
                    // Bars whose horizontal directions differ by less than about 11° (dot above
                    // 0.98) share one face plate, whose normal is set by the first bar of the
                    // group.
                    int i = chapas.FindIndex(f => f.Normal.Ponto(n) > 0.98);
                    if (i >= 0)
                        chapas[i].Barras.Add(b);
                    else
                        chapas.Add((n, new List<int> { b }, false));
                }
            }

            foreach (var (normal, barras, noTopo) in chapas)
            {
                var (eixoA, eixoB) = EixosDaChapa(normal);
                // A face plate sits on the section surface, half the section depth away from the
                // node along its normal; a top plate is centred on the node.
                var centro = m.Nos[no].Posicao + (noTopo ? Vetor3.Zero : Metade(normal) * normal);
                var braco = m.Nos[no].Posicao - centro;

                var esforcos = new List<EsforcosNaAncoragem>();
                foreach (var r in ultimos)
                {
                    var acao = AcaoNoNo.Zero;
                    bool achou = false;
                    foreach (int b in barras)
                    {
                        if (AcaoDaBarraNoNo(c, r, b, no) is { } a)
                        {
                            acao += a;
                            achou = true;
                        }
                    }
                    // Combinations where none of the plate's bars report an action at this node
                    // add no load case.
                    if (!achou)
                        continue;
                    var forca = acao.Forca;
                    // The moment is moved from the node to the plate centre by adding braco × F,
                    // where braco points from the centre to the node.
                    var momento = acao.Momento + braco.Vetorial(acao.Forca);
                    esforcos.Add(new EsforcosNaAncoragem(
                        forca.Ponto(normal), forca.Ponto(eixoA), forca.Ponto(eixoB),
                        momento.Ponto(eixoA), momento.Ponto(eixoB), momento.Ponto(normal)));
                }
                if (esforcos.Count == 0)
                    continue;

                double lateral = Metade(eixoB);
                double acima, abaixo, profundidade;
                if (noTopo)
                {
                    // On the top, both edge distances along eixoA equal the half-section, and the
                    // whole column length is taken as the member depth.
                    acima = abaixo = Metade(eixoA);
                    profundidade = comprimento;
                }
                else
                {
                    // On a face, edges along the column axis are the distances to the column ends;
                    // the warning prints them as free when they are infinite.
                    acima = DistanciaAteAPontaDoPilar(c, no, eixo, 1);
                    abaixo = DistanciaAteAPontaDoPilar(c, no, eixo, -1);
                    profundidade = 2 * Metade(normal);
                }

                var perfil = barras.Select(b => perfilDa[b]).MaxBy(p => Math.Max(p.P.Altura, p.P.Largura))!;
                // Available side is the section width across the plate minus 4 cm, and on the top
                // the smaller of the two half-widths sets it.
                double cabe = 2 * (noTopo ? Math.Min(Metade(eixoA), Metade(eixoB)) : Metade(eixoB)) - 0.04;
                // The target side is the largest profile dimension plus 16 cm, capped by what
                // fits, passed through Acima with 0.01, and never less than 12 cm.
                double lado = Acima(Math.Min(Math.Max(perfil.P.Altura, perfil.P.Largura) + 0.16, cabe), 0.01);
                if (lado < 0.12)
                    lado = 0.12;
                // Anchors sit 5 cm inside the plate edges, but no closer than 3 cm to the centre;
                // e.g. lado 0.36 gives meio 0.13.
                double meio = Math.Max(lado / 2 - 0.05, 0.03);

                var concreto = m.GrupoDa(m.Barras[pilar]).Concreto;
                string rotulo = m.Nos[no].Rotulo.Length > 0 ? m.Nos[no].Rotulo : $"nó {no + 1}";
                string nome = (noTopo
                    ? "Chapa chumbada no topo do pilar de concreto — "
                    : "Chapa chumbada na face do pilar de concreto — ") + rotulo;

                // The anchor starts from the catalogue entry with the smallest diameter and, among
                // those, the smallest Hef.
                var produto = CatalogoDeAncoragens.HardboltCarbono.OrderBy(p => p.Diametro).ThenBy(p => p.Hef).First();
                var ligacao = LigacaoDaFixacao(DimensionarParaTodas(new LigacaoAcoConcreto
                {
                    Nome = nome,
                    Concreto = new ElementoDeConcreto
                    {
                        Fck = concreto.Material.Fck,
                        Espessura = profundidade,
                        BordaXPositiva = Math.Max(acima, 0.01),
                        BordaXNegativa = Math.Max(abaixo, 0.01),
                        BordaYPositiva = lateral,
                        BordaYNegativa = lateral,
                        Fissurado = true,
                    },
                    Chapa = new ChapaDaAncoragem
                    {
                        Largura = lado,
                        Altura = lado,
                        Espessura = 0.0125,
                        Aco = op.AcoDasChapas,
                        Graute = 0,
                        PecaLargura = perfil.P.Largura,
                        PecaAltura = perfil.P.Altura,
                    },
                    Chumbador = Chumbador.DoProduto(produto),
                    Posicoes =
                    [
                        new PosicaoDoChumbador(-meio, -meio),
                        new PosicaoDoChumbador(meio, -meio),
                        new PosicaoDoChumbador(-meio, meio),
                        new PosicaoDoChumbador(meio, meio),
                    ],
                }, esforcos), nome, perfil, lado);

                ligacao.Verificacao.Avisos.Add(
                    $"Pilar de concreto {secaoDoPilar.Secao.B * 100:0}×{secaoDoPilar.Secao.H * 100:0} cm, {concreto.Fck}, concreto fissurado: " +
                    $"bordas {lateral * 100:0} cm dos lados e {(double.IsInfinity(acima) ? "livre" : $"{acima * 100:0} cm")} acima, " +
                    $"{(double.IsInfinity(abaixo) ? "livre" : $"{abaixo * 100:0} cm")} abaixo; " +
                    $"profundidade {profundidade * 100:0} cm. Esforço do aço no eixo do nó levado ao centro da chapa. " +
                    "A armadura de suspensão e o confinamento pela armadura do pilar não são considerados; " +
                    "chumbador pós-instalado (com a chapa embutida na armação, refaça com chumbador moldado).");
                // Warns when the plate is not at least 4 cm larger than the profile's largest
                // dimension, which happens when the column section caps the side.
                if (lado < Math.Max(perfil.P.Altura, perfil.P.Largura) + 0.04)
                    ligacao.Verificacao.Avisos.Add(
                        $"A chapa ({lado * 100:0} cm) ficou menor que o perfil ({perfil.Nome}) com folga: o pilar de concreto é pequeno para esta ligação.");

                ligacoes.Add(ligacao);
            }
        }

        // Collected plates across all nodes are merged by Agrupar with argument 1 before
        // returning.
        return Agrupar(ligacoes, 1);
    }

    /// <summary>
    /// Reference vector that orients the column's local y axis, taken from the free-model
    /// calculation for that bar.
    /// </summary>
    private static Vetor3 ReferenciaDoPilar(ModeloLivre m, int barra) => CalculoLivre.Referencia(m, m.Barras[barra]);

    public sealed record ApoiosDaBase(string Grupo, SteelProfile Perfil, bool Engaste, IReadOnlyList<int> Nos)
    {
        /// <summary>
        /// Label for a base group: the group name in lower case, marked engastada when Engaste is
        /// true and rotulada otherwise.
        /// </summary>
        public string Nome => $"Base — {Grupo.ToLowerInvariant()} ({(Engaste ? "engastada" : "rotulada")})";
    }

    private sealed class BarraNoNo
    {
        public required Barra Barra { get; init; }
        public required double Ux { get; init; }
        public required double Vy { get; init; }
        /// <summary>
        /// Signed axial forces of the bar at the node, one value per entry; positive values are
        /// read as tension by Tracao.
        /// </summary>
        public required double[] N { get; init; }

        public double Face { get; set; }
        public double Inicio { get; set; }
        public double Fim { get; set; }
        public double Ligacao { get; set; }
        public int Parafusos { get; set; }

        /// <summary>
        /// Largest absolute axial force, or 0 when N is empty.
        /// </summary>
        public double NMax => N.Select(Math.Abs).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Largest positive value of N, or 0 when none is positive or N is empty.
        /// </summary>
        public double Tracao => N.DefaultIfEmpty(0).Max() > 0 ? N.Max() : 0;

        /// <summary>
        /// Magnitude of the most negative value of N, or 0 when none is negative or N is empty.
        /// </summary>
        public double Compressao => N.DefaultIfEmpty(0).Min() < 0 ? -N.Min() : 0;

        /// <summary>
        /// Any bar role other than Montante is labelled Diagonal.
        /// </summary>
        public string Rotulo => Barra.Papel == PapelDaBarra.Montante ? "Montante" : "Diagonal";
    }

    public sealed partial record Entrada;
}
