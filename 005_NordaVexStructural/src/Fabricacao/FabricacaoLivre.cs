/*
 * Builds a steel fabrication plan from a calculated free-form model. Topologia chains steel bars
 * into continuous physical pieces and splits long chains at nodes into splices. Montar takes that
 * topology and works out the end cuts of each piece against the members it meets. It then gives
 * identical pieces a shared mark, and adds connections, plates, bolts, a cutting plan and
 * warnings. TopologiaLivre carries the arrays shared by both steps, including the map from bar to
 * piece. Warnings from every step go into one list, and repeated ones are dropped at the end.
 */
namespace NordaVex.Structural.Fabricacao;

using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

/// <summary>O plano de fabricação de um modelo avulso: barras contínuas do mesmo grupo e perfil formam uma peça, e cada ponto de emenda é um nó do próprio modelo.</summary>
public static class FabricacaoLivre
{
    /// <summary>Cosseno de tolerância para chamar duas barras de uma só peça contínua.</summary>
    private static readonly double Colinear = Math.Cos(0.5 * Math.PI / 180);

    /// <summary>Junta as barras contínuas do mesmo grupo e perfil em peças físicas e as parte em emendas onde passam do comprimento máximo da peça.</summary>
    public static TopologiaLivre Topologia(ModeloLivreCalculado c, OpcoesDeFabricacao o, List<string>? avisos = null)
    {
        // The caller's list is filled in place, so Montar gets these warnings together with its
        // own.
        avisos ??= new List<string>();
        ModeloLivre m = c.Modelo;
        // Indexed by bar. Bars marked ForaDoAco stay null here and are left out of every later
        // step: they are not in porNo, not in any chain, and PecaDaBarra keeps -1 for them.
        var perfil = new SteelProfile[m.Barras.Count];
        foreach (VerificacaoDaBarraLivre v in c.Barras)
            if (!v.ForaDoAco)
                perfil[v.Barra] = v.Perfil;
        // For each node, the steel bars that touch it. ProximaBarra reads it here, and Montar
        // reads it through the topology.
        var porNo = new List<int>[m.Nos.Count];
        for (int i = 0; i < porNo.Length; i++)
            porNo[i] = [];
        for (int i = 0; i < m.Barras.Count; i++)
            if (perfil[i] is not null)
            {
                porNo[m.Barras[i].A].Add(i);
                porNo[m.Barras[i].B].Add(i);
            }

        Vetor3 P(int no) => m.Nos[no].Posicao;
        // Returns A unless A is the given node, so for a bar whose A end is that node it returns
        // B.
        int OutroNo(int barra, int no) => m.Barras[barra].A != no ? m.Barras[barra].A : m.Barras[barra].B;
        Liberacao LiberacoesEm(int barra, int no) => m.Barras[barra].A != no ? m.Barras[barra].LiberacoesNoFim : m.Barras[barra].LiberacoesNoInicio;
        string Nome(int barra) => ModeloLivre.GrupoEfetivo(m.Barras[barra]);
        // A chain continues only if exactly one other steel bar at the node has the same group
        // name (ignoring case) and the same profile name. A hinge release on either bar at that
        // node also stops it, as does a bend larger than half a degree.
        int? ProximaBarra(int no, int barra)
        {
            List<int> candidatas = porNo[no]
                .Where(x => x != barra && string.Equals(Nome(x), Nome(barra), StringComparison.OrdinalIgnoreCase) && perfil[x].Nome == perfil[barra].Nome)
                .ToList();
            if (candidatas.Count != 1)
                return null;
            int seguinte = candidatas[0];
            if ((LiberacoesEm(barra, no) & Liberacao.Rotula) != 0 || (LiberacoesEm(seguinte, no) & Liberacao.Rotula) != 0)
                return null;
            // chegando points into the node along the current bar, and saindo leaves it along the
            // candidate. A straight line gives 1, while a 1° kink gives about 0.99985, which is
            // below Colinear and ends the chain.
            Vetor3 chegando = (P(no) - P(OutroNo(barra, no))).Normalizado();
            Vetor3 saindo = (P(OutroNo(seguinte, no)) - P(no)).Normalizado();
            return chegando.Ponto(saindo) >= Colinear ? seguinte : null;
        }

        var visto = new HashSet<int>();
        var brutas = new List<(List<int> Nos, List<int> Barras)>();
        // Each steel bar not yet in a chain starts a new chain, first walking back from its A end
        // to find where that chain begins.
        for (int k = 0; k < m.Barras.Count; k++)
            if (perfil[k] is not null && visto.Add(k))
            {
                int barra = k;
                int no = m.Barras[k].A;
                // visto.Add fails on a bar already taken, which stops the backward walk, including
                // when a closed ring leads back to the start.
                while (ProximaBarra(no, barra) is int anterior && visto.Add(anterior))
                {
                    no = OutroNo(anterior, no);
                    barra = anterior;
                }
                // Then walks forward from the start node. nos always ends with one more entry than
                // barras, and usadas stops the walk from going round a closed ring twice.
                var nos = new List<int> { no };
                var barras = new List<int>();
                int? atual = barra;
                int ponta = no;
                var usadas = new HashSet<int>();
                while (atual is int b && usadas.Add(b))
                {
                    visto.Add(b);
                    int seguinte = OutroNo(b, ponta);
                    barras.Add(b);
                    nos.Add(seguinte);
                    ponta = seguinte;
                    atual = ProximaBarra(ponta, b);
                }
                // Orients the chain so it begins at the end with the lower rounded (Z, X, Y) key;
                // for example, a vertical chain runs from bottom to top.
                if (Ordem(P(nos[^1])).CompareTo(Ordem(P(nos[0]))) < 0)
                {
                    nos.Reverse();
                    barras.Reverse();
                }
                brutas.Add((nos, barras));
            }

        var fisicas = new List<(List<int> Nos, List<int> Barras)>();
        var emendas = new List<(int No, int Recebida, int Engastada)>();
        foreach ((List<int> nos, List<int> barras) in brutas)
        {
            // acumulado[i] is the distance along the chain from nos[0] to nos[i].
            double[] acumulado = new double[nos.Count];
            for (int i = 1; i < nos.Count; i++)
                acumulado[i] = acumulado[i - 1] + (P(nos[i]) - P(nos[i - 1])).Comprimento;
            int inicio = 0;
            // Cuts at the farthest interior node that still fits within the maximum length from
            // inicio. With a 6 m limit and nodes at 0, 2, 4, 7 and 9 m, the first piece runs 0–4;
            // the remaining 5 m fits, so 4–9 becomes the last piece.
            while (acumulado[^1] - acumulado[inicio] > o.ComprimentoMaximoDePecaM + 1e-6)
            {
                int corte = inicio;
                for (int i = inicio + 1; i < nos.Count - 1; i++)
                    if (acumulado[i] - acumulado[inicio] <= o.ComprimentoMaximoDePecaM + 1e-6)
                        corte = i;
                // No interior node fits, so one segment alone is longer than the limit. After the
                // warning, the rest of the chain stays as a single long piece.
                if (corte == inicio)
                {
                    avisos.Add($"Um trecho de {Nome(barras[0]).ToLowerInvariant()} passa de {o.ComprimentoMaximoDePecaM:0.##} m sem nó para emendar: a peça sai mais longa que a barra comercial.");
                    break;
                }
                fisicas.Add((nos.GetRange(inicio, corte - inicio + 1), barras.GetRange(inicio, corte - inicio)));
                // Records the splice node, the piece that ends there, and the index of the piece
                // that starts there, which is added next.
                emendas.Add((nos[corte], fisicas.Count - 1, fisicas.Count));
                inicio = corte;
            }
            // The remainder always becomes a piece, so a chain within the limit gives exactly one
            // piece.
            fisicas.Add((nos.GetRange(inicio, nos.Count - inicio), barras.GetRange(inicio, barras.Count - inicio)));
        }
        return new TopologiaLivre(m, perfil, porNo, fisicas, emendas);
    }

    /// <summary>Monta o plano de fabricação do modelo avulso: topologia, marcas, ângulos, ligações e lista agrupada.</summary>
    public static FabricacaoDaEstruturaLivre Montar(ModeloLivreCalculado c, OpcoesDeFabricacao? opcoes = null)
    {
        // With no options given, the defaults are used.
        OpcoesDeFabricacao o = opcoes ?? new OpcoesDeFabricacao();
        var m = c.Modelo;
        var avisos = new List<string>();
        TopologiaLivre top = Topologia(c, o, avisos);
        SteelProfile[] perfil = top.Perfil;
        List<int>[] porNo = top.PorNo;
        List<(List<int> Nos, List<int> Barras)> fisicas = top.Fisicas;
        int[] pecaDaBarra = top.PecaDaBarra;

        // Group names whose fit angle was raised to the minimum; each name gets a single warning
        // after the loop.
        var semEncaixe = new HashSet<string>();

        Vetor3 P(int no) => m.Nos[no].Posicao;
        int OutroNo(int barra, int no) => m.Barras[barra].A != no ? m.Barras[barra].A : m.Barras[barra].B;
        string Nome(int barra) => ModeloLivre.GrupoEfetivo(m.Barras[barra]);
        double Comprimento(int barra) => m.Comprimento(barra);
        bool PassaPor(int peca, int no) => top.PassaPor(peca, no);
        double Altura(int peca) => top.Altura(peca);
        bool Recebe(int outra, int k, int no) => top.Recebe(outra, k, no);
        (double Corte, double N) CortarPara(int k, int no, Vetor3 paraDentro)
        {
            // Direction away from the node along the bar of the other piece that touches it.
            Vetor3 Direcao(int peca)
            {
                int barra = fisicas[peca].Barras.First(b => m.Barras[b].Toca(no));
                return (P(OutroNo(barra, no)) - P(no)).Normalizado();
            }

            // CortarPara returns the end cut angle in degrees, where 90 is square, and the length
            // N trimmed from that end. Candidates are the other pieces with a steel bar at this
            // node. An end with no other piece is cut square with no trim.
            List<int> concorrentes = porNo[no].Select(b => pecaDaBarra[b]).Where(x => x >= 0 && x != k).Distinct().ToList();
            if (concorrentes.Count == 0)
                return (90, 0);
            // If any piece receives this one, the cut is taken against the receiver at the largest
            // sine between this piece's inward axis and the receiver's direction.
            List<int> recebe = concorrentes.Where(outra => Recebe(outra, k, no)).ToList();
            if (recebe.Count > 0)
            {
                double senoMaximo = -1;
                int barraSelecionada = recebe[0];
                foreach (int outra in recebe)
                {
                    double seno = paraDentro.Vetorial(Direcao(outra)).Comprimento;
                    if (seno > senoMaximo)
                    {
                        senoMaximo = seno;
                        barraSelecionada = outra;
                    }
                }
                // Below the sine of the minimum angle, a nearly parallel case (sine under 0.001)
                // gets a square cut with half the gap. Otherwise the sine is raised to that floor
                // and the group is kept for a warning.
                double piso = Math.Sin(o.AnguloMinimoGraus * Math.PI / 180);
                if (senoMaximo < piso)
                {
                    if (senoMaximo < 1e-3)
                        return (90, o.FolgaNoEncaixeM / 2);
                    semEncaixe.Add(Nome(fisicas[k].Barras[0]).ToLowerInvariant());
                    senoMaximo = piso;
                }
                // With FaceDoBanzo, the end is pulled back by half the receiver's depth divided by
                // the sine, plus the gap. A 0.2 m receiver at 90° with a 5 mm gap gives 0.105 m;
                // at 30° it gives 0.205 m.
                double N = (o.Encaixe == EncaixeDaAlma.FaceDoBanzo ? Altura(barraSelecionada) / 2 / senoMaximo : 0) + o.FolgaNoEncaixeM;
                return (Math.Asin(Math.Clamp(senoMaximo, 0, 1)) * 180 / Math.PI, N);
            }
            // With no receiver and exactly one other piece ending here, the two are mitred at half
            // their angle, so two members meeting at 90° are each cut at 45°. A straight
            // continuation within half a degree of 180° stays square.
            List<int> emonta = concorrentes.Where(outra => !PassaPor(outra, no)).ToList();
            if (emonta.Count == 1)
            {
                double angulo = Math.Acos(Math.Clamp(paraDentro.Ponto(Direcao(emonta[0])), -1, 1));
                if (Math.Abs(angulo - Math.PI) < 0.5 * Math.PI / 180)
                    return (90, 0);
                return (angulo / 2 * 180 / Math.PI, 0);
            }
            // With two or more pieces ending at the node and none receiving, the cut stays square
            // with no trim.
            return (90, 0);
        }

        var brutas = new List<(int K, double ComprimentoTeorico, double ComprimentoDeCorte, double AnguloComeco, double AnguloFim, string Assinatura)>();
        for (int k = 0; k < fisicas.Count; k++)
        {
            var f = fisicas[k];
            // The theoretical length is the sum of the bar lengths. The end axis is the chord from
            // the first node to the last, so both ends are measured inward.
            double comprimentoTeorico = f.Barras.Sum(Comprimento);
            Vetor3 eixo = (P(f.Nos[^1]) - P(f.Nos[0])).Normalizado();
            (double AnguloComeco, double FolgaComeco) = CortarPara(k, f.Nos[0], eixo);
            (double AnguloFim, double FolgaFim) = CortarPara(k, f.Nos[^1], -eixo);
            // The cut length is the theoretical length minus both end trims, and it is never less
            // than 5 cm.
            double comprimentoDeCorte = comprimentoTeorico - FolgaComeco - FolgaFim;
            if (comprimentoDeCorte < 0.05)
            {
                avisos.Add($"Uma peça de {Nome(f.Barras[0]).ToLowerInvariant()} fica com menos de 5 cm depois do encaixe: o nó precisa de detalhe próprio.");
                comprimentoDeCorte = Math.Max(comprimentoDeCorte, 0.05);
            }
            brutas.Add((k, comprimentoTeorico, comprimentoDeCorte, AnguloComeco, AnguloFim, Assinatura(perfil[f.Barras[0]].Nome, comprimentoDeCorte, AnguloComeco, AnguloFim)));
        }

        foreach (string nome in semEncaixe)
            avisos.Add($"Uma peça de {nome} chega na outra a menos de {o.AnguloMinimoGraus:0}°: o encaixe dela precisa de detalhe próprio.");

        var porAssinatura = new Dictionary<string, string>();
        var porPrefixo = new Dictionary<string, int>();
        var marcaDaFisica = new string[fisicas.Count];
        // Marks are given by prefix, then by piece midpoint from low to high. Pieces with the same
        // group and signature share a mark, so each prefix's numbers count distinct signatures in
        // that order.
        foreach (var bi in brutas.OrderBy(x => PrefixoDe(m.Barras[fisicas[x.K].Barras[0]].Papel), StringComparer.Ordinal).ThenBy(x => Ordem(Punto(x.K))))
        {
            int barra0 = fisicas[bi.K].Barras[0];
            string chave = Nome(barra0) + "|" + bi.Assinatura;
            if (!porAssinatura.TryGetValue(chave, out string? marca))
            {
                string prefixo = PrefixoDe(m.Barras[barra0].Papel);
                int n = porPrefixo.GetValueOrDefault(prefixo) + 1;
                porPrefixo[prefixo] = n;
                marca = prefixo + n;
                porAssinatura[chave] = marca;
            }
            marcaDaFisica[bi.K] = marca;
        }

        // Midpoint of the chord between the piece's first and last nodes, used only as a sort key.
        Vetor3 Punto(int k)
        {
            var f = fisicas[k];
            Vetor3 o = P(f.Nos[0]);
            Vetor3 e = P(f.Nos[^1]);
            return 0.5 * (o + e);
        }

        var pecas = new List<PecaDeFabricacao>();
        // One line per mark, in OrdemDaMarca order. The first piece's values stand for the whole
        // group, which has the same profile, cut length and angles to the signature's rounding,
        // and Quantidade counts the pieces.
        foreach (var g in brutas.GroupBy(x => marcaDaFisica[x.K]).OrderBy(g => g.Key, new OrdemDaMarca()))
        {
            var b = g.First();
            int barra0 = fisicas[b.K].Barras[0];
            SteelProfile p = perfil[barra0];
            PapelLivre papel = m.Barras[barra0].Papel;
            pecas.Add(new PecaDeFabricacao
            {
                Marca = g.Key,
                Descricao = Nome(barra0),
                Tipo = papel switch
                {
                    PapelLivre.Pilar => TipoDePeca.PilarMetalico,
                    PapelLivre.Terca => TipoDePeca.Terca,
                    _ => TipoDePeca.Barra,
                },
                PerfilNome = p.Nome,
                Perfil = p,
                MassaPorMetro = p.MassaPorMetro,
                ComprimentoTeoricoM = b.ComprimentoTeorico,
                ComprimentoDeCorteM = b.ComprimentoDeCorte,
                AnguloInicioGraus = b.AnguloComeco,
                AnguloFimGraus = b.AnguloFim,
                Quantidade = g.Count(),
                Aco = p.Familia == FamiliaDePerfil.BarraRedonda ? "barra redonda" : p.Aco.Nome,
            });
        }

        // Each physical piece with its mark and its bar and node lists, in topology order.
        var fisicasLista = fisicas.Select((f, k) => new PecaFisicaLivre(marcaDaFisica[k], f.Barras, f.Nos)).ToList();

        // Lists marks where either end departs from square by more than the saw allows; a 45°
        // mitre, for example, departs by 45°.
        var semEsquadro = pecas.Where(x => Math.Max(Math.Abs(90 - x.AnguloInicioGraus), Math.Abs(90 - x.AnguloFimGraus)) > o.DesvioMaximoDaSerraGraus + 1e-9).Select(x => x.Marca).ToList();
        if (semEsquadro.Count > 0)
            avisos.Add($"Corte com mais de {o.DesvioMaximoDaSerraGraus:0}° de desvio do esquadro em {string.Join(", ", semEsquadro)}: passa da capacidade da maioria das serras de fita — corte a maçarico ou plasma, ou detalhe o nó.");

        if (c.Barras.Any(b => b.DeConcreto))
            avisos.Add("Os pilares de concreto não entram nas marcas de aço, e a ligação das barras de aço neles (chapa chumbada, consolo) não é detalhada aqui: veja a armação deles nos Resultados e no memorial.");
        if (c.Barras.Any(b => b.PecaComprada))
            avisos.Add("As peças de catálogo (dobradiça, roldana) não entram nas marcas: são compradas pelo esforço dos Resultados.");

        // Connections are designed from the calculated model and the options, and plates and bolts
        // are then taken from those designs.
        LigacoesProjetadas ligacoes = LigacoesDoGalpao.TodasDaEstruturaLivre(c, o);
        IReadOnlyList<LigacaoProjetada> projetos = ligacoes.Itens;
        (List<ChapaDeFabricacao> chapas, List<ParafusoDeFabricacao> parafusos) = Fabricacao.ChapasEParafusos(projetos);

        avisos.AddRange(ligacoes.Avisos);

        if (projetos.Any(l => !l.Passa))
            avisos.Add("Há ligação que não passa: " + string.Join(", ", projetos.Where(l => !l.Passa).Select(l => l.Nome)) + ".");

        var resultado = new FabricacaoDaEstruturaLivre
        {
            Calculo = c,
            Opcoes = o,
            Pecas = pecas,
            Fisicas = fisicasLista,
            PlanoDeCorte = PlanoDeCorte.Otimizar(pecas, o),
            Ligacoes = projetos,
            Chapas = chapas,
            Parafusos = parafusos,
        };
        // Distinct collapses warnings repeated by several pieces of one group, such as the 5 cm
        // warning. The cutting plan's own warnings follow.
        resultado.Avisos.AddRange(avisos.Distinct());
        resultado.Avisos.AddRange(resultado.PlanoDeCorte.Avisos);
        return resultado;
    }

    /// <summary>Prefixo da marca de cada peça, pelo papel da primeira barra dela.</summary>
    public static string PrefixoDe(PapelLivre papel) => papel switch
    {
        PapelLivre.Pilar => "P",
        PapelLivre.Viga => "V",
        PapelLivre.Banzo => "B",
        PapelLivre.Diagonal => "D",
        PapelLivre.Montante => "M",
        PapelLivre.Terca => "T",
        PapelLivre.Caibro => "C",
        PapelLivre.Ripa => "R",
        PapelLivre.Travessa => "TR",
        PapelLivre.Tirante => "TI",
        PapelLivre.Contraventamento => "CV",
        _ => "PC",
    };

    /// <summary>Chave de ordenação de um ponto: cota, depois X, depois Y.</summary>
    private static (double, double, double) Ordem(Vetor3 p) => (Math.Round(p.Z, 4), Math.Round(p.X, 4), Math.Round(p.Y, 4));

    /// <summary>Assinatura que junta peças iguais: perfil, corte em milímetros e os dois ângulos de meio em meio grau.</summary>
    private static string Assinatura(string perfil, double corte, double a, double b)
    {
        // The two angles are sorted, so a piece and its reversed twin get the same signature. The
        // cut is rounded to whole millimetres and the angles to half degrees, so 2.3456 m at 44.8°
        // and 90° gives 2346, 45.0 and 90.0.
        double menor = Math.Min(a, b);
        double maior = Math.Max(a, b);
        return $"{perfil}|{Math.Round(corte * 1000):0}|{Math.Round(menor * 2) / 2:0.0}|{Math.Round(maior * 2) / 2:0.0}";
    }

    /// <summary>
    /// Read-only view of the chains and splices. Montar and the connection design use it to ask how
    /// pieces meet at each node.
    /// </summary>
    public sealed class TopologiaLivre
    {
        /// <summary>
        /// Builds PecaDaBarra, the inverse of Fisicas: each bar maps to its piece index, or to -1
        /// if it is in no piece.
        /// </summary>
        internal TopologiaLivre(ModeloLivre m, SteelProfile[] perfil, List<int>[] porNo, List<(List<int> Nos, List<int> Barras)> fisicas, List<(int No, int Recebida, int Engastada)> emendas)
        {
            Modelo = m;
            Perfil = perfil;
            PorNo = porNo;
            Fisicas = fisicas;
            Emendas = emendas;
            PecaDaBarra = new int[m.Barras.Count];
            Array.Fill(PecaDaBarra, -1);
            for (int k = 0; k < fisicas.Count; k++)
                foreach (int b in fisicas[k].Barras)
                    PecaDaBarra[b] = k;
        }

        public ModeloLivre Modelo { get; }
        public SteelProfile[] Perfil { get; }
        public List<int>[] PorNo { get; }
        public List<(List<int> Nos, List<int> Barras)> Fisicas { get; }
        public List<(int No, int Recebida, int Engastada)> Emendas { get; }
        public int[] PecaDaBarra { get; }

        /// <summary>
        /// True only when the node is an inner node of the piece. An index of -1, 0 or the last
        /// position gives false.
        /// </summary>
        public bool PassaPor(int peca, int no) => Fisicas[peca].Nos.IndexOf(no) is > 0 and int indice && indice < Fisicas[peca].Nos.Count - 1;

        public PapelLivre Papel(int peca) => Modelo.Barras[Fisicas[peca].Barras[0]].Papel;

        /// <summary>Ordem de qual peça tem prioridade num mesmo nó: coluna, viga, banzo, terça, caibro, travessa, montante, diagonal, ripa, por último.</summary>
        public int Hierarquia(int peca) => Papel(peca) switch
        {
            PapelLivre.Pilar => 9,
            PapelLivre.Viga => 8,
            PapelLivre.Banzo => 7,
            PapelLivre.Terca => 6,
            PapelLivre.Caibro => 5,
            PapelLivre.Travessa => 4,
            PapelLivre.Montante => 3,
            PapelLivre.Diagonal => 2,
            PapelLivre.Ripa => 1,
            _ => 0,
        };

        /// <summary>
        /// Depth of the first bar's profile; the bars of one piece share a profile name, since
        /// chains only join bars with the same name.
        /// </summary>
        public double Altura(int peca) => Perfil[Fisicas[peca].Barras[0]].P.Altura;

        /// <summary>A outra peça recebe esta quando passa pelo nó, quando é de hierarquia acima, ou da mesma hierarquia e mais alta.</summary>
        public bool Recebe(int outra, int k, int no) =>
            PassaPor(outra, no)
            || Hierarquia(outra) > Hierarquia(k) || (Hierarquia(outra) == Hierarquia(k) && Altura(outra) > Altura(k) + 1e-9);

        /// <summary>Barra da peça que toca o nó.</summary>
        public int BarraNoNo(int peca, int no) => Fisicas[peca].Barras.First(b => Modelo.Barras[b].Toca(no));

        /// <summary>Direção em que a peça sai do nó, como ela vem desenhada no modelo.</summary>
        public Vetor3 Direcao(int peca, int no)
        {
            BarraLivre b = Modelo.Barras[BarraNoNo(peca, no)];
            int oposto = b.A == no ? b.B : b.A;
            return (Modelo.Nos[oposto].Posicao - Modelo.Nos[no].Posicao).Normalizado();
        }

        /// <summary>Peças que chegam ao nó.</summary>
        public IEnumerable<int> PecasNoNo(int no) => PorNo[no].Select(b => PecaDaBarra[b]).Where(x => x >= 0).Distinct();

        /// <summary>Se a peça termina no nó, e não passa por ele.</summary>
        public bool TerminaEm(int peca, int no) => Fisicas[peca].Nos[0] == no || Fisicas[peca].Nos[^1] == no;
    }

    /// <summary>Ordena as marcas pelo prefixo e depois pelo número, para P2 vir antes de P10.</summary>
    private sealed class OrdemDaMarca : IComparer<string?>
    {
        /// <summary>
        /// Splits off trailing digits, so "P10" becomes ("P", 10). Prefixes are compared by
        /// ordinal, so "T" comes before "TR", and then the numbers are compared numerically. A null
        /// value counts as an empty string.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            static (string Prefixo, int Numero) Partes(string s)
            {
                int fim = s.Length;
                while (fim > 0 && char.IsDigit(s[fim - 1]))
                    fim--;
                // With no trailing digits, or digits too long for an int, the number counts as 0.
                return (s[..fim], int.TryParse(s[fim..], out int n) ? n : 0);
            }
            var (pa, na) = Partes(x ?? "");
            var (pb, nb) = Partes(y ?? "");
            int c = string.CompareOrdinal(pa, pb);
            return c != 0 ? c : na.CompareTo(nb);
        }
    }
}
