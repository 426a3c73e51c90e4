using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// As ligações de uma estrutura livre (galpão, armazém, viga contínua), sempre a partir
/// da mesma topologia da fabricação.
///
/// Por nó:
/// — nó que a fábrica parte em duas: EMENDA de transporte;
/// — nó treliçado: o banzo recebe as barras que nele acabam;
/// — ponta que acaba em outra peça: solda direta, aba ou chapa de topo;
/// — peça que passa pelo nó: apoiada na peça que a recebe;
/// — barra redonda: contraventamento.
/// Cada caso de ligação tem uma função própria abaixo.
/// </summary>
public static partial class LigacoesDoGalpao
{
    /// <summary>Ligações de uma estrutura livre: na fundação, nas fixações em concreto, no pilar de concreto e entre as barras.</summary>
    public static LigacoesProjetadas TodasDaEstruturaLivre(ModeloLivreCalculado c,
        OpcoesDeFabricacao? fabricacao = null)
    {
        var op = OpcoesDaEstruturaLivre(c.Modelo);
        var avisos = new List<string>();
        var itens = new List<LigacaoProjetada>();
        itens.AddRange(DaEstruturaLivre(c, op, FundacaoDaEstruturaLivre.Dimensionar(c)));
        itens.AddRange(FixacoesEmConcreto(c, op, avisos));
        itens.AddRange(NoPilarDeConcreto(c, op));
        itens.AddRange(EntreBarrasDaEstruturaLivre(c, op, fabricacao ?? new OpcoesDeFabricacao(), avisos));
        var ligacoes = new LigacoesProjetadas { Itens = itens };
        ligacoes.Avisos.AddRange(avisos);
        return ligacoes;
    }

    /// <summary>As ligações ENTRE barras: emendas de transporte, nós de treliça, pontas que acabam em outra peça e peças que passam.</summary>
    public static IReadOnlyList<LigacaoProjetada> EntreBarrasDaEstruturaLivre(ModeloLivreCalculado c,
        OpcoesDasLigacoes o, OpcoesDeFabricacao fab, List<string> avisos)
    {
        var m = c.Modelo;
        var top = FabricacaoLivre.Topologia(c, fab);
        // Only load cases whose name starts with "ELU" count. The comparison is ordinal, so case
        // matters.
        var ult = c.Resultados.Where(r => r.Combinacao.Nome.StartsWith("ELU", StringComparison.Ordinal)).ToList();
        var itens = new List<LigacaoProjetada>();
        var semLigacao = new List<string>();
        var feitasContra = new HashSet<int>();
        var noPar = new HashSet<(int No, int Peca)>();
        foreach (var (noDaEmenda, pecaA, pecaB) in top.Emendas)
        {
            // As duas peças da emenda já ficam ligadas neste nó.
            noPar.Add((noDaEmenda, pecaA)); noPar.Add((noDaEmenda, pecaB));
            var par = top.BarraNoNo(pecaA, noDaEmenda);
            var pm = top.Perfil[par];
            var esf = Esforcos(c, ult, par, noDaEmenda);
            var grupoA = ModeloLivre.GrupoEfetivo(m.Barras[par]);
            itens.Add(pm.I is null ? EmendaDePeca(pm, grupoA, true, esf, o, "Emenda de transporte — " + grupoA.ToLowerInvariant() + " " + pm.Nome) :
                ChapaDeTopo("Emenda de transporte — " + grupoA.ToLowerInvariant() + " " + pm.Nome,
                            TipoDeLigacao.EmendaDaViga, pm, esf, o, null, avisos));
        }
        for (var no = 0; no < m.Nos.Count; no++)
        {
            var n = m.Nos[no];
            // A supported node with a base is left to the base design, so no bar connection is
            // made here.
            if (n.Apoio.Uz && !n.SemBase) continue;          // apoio com base: a própria base responde
            var pecas = top.PecasNoNo(no).ToList();
            // A node touched by any bar outside the steel design (a bought catalogue piece or a
            // concrete column) is not designed here. It is reported only when no steel-designed bar
            // also touches it.
            if (Enumerable.Range(0, m.Barras.Count).Any(i => c.Barras[i].ForaDoAco && m.Barras[i].Toca(no)))
            {
                if (!Enumerable.Range(0, m.Barras.Count).Any(i => !c.Barras[i].ForaDoAco && m.Barras[i].Toca(no)))
                    semLigacao.Add($"({n.X:0.##}; {n.Y:0.##}; {n.Z:0.##}) — peça de catálogo ou pilar de concreto");
            }
            else if (pecas.Count >= 2)
            {
                var feitas = new HashSet<int>();
                // Pieces already joined by a transport splice at this node are excluded from every
                // later case.
                foreach (var emendada in noPar.Where(k => k.No == no)) feitas.Add(emendada.Peca);
                foreach (var red in pecas.Where(k => !feitas.Contains(k)))
                {
                    var pr = top.Perfil[top.BarraNoNo(red, no)];
                    if (pr.Familia == FamiliaDePerfil.BarraRedonda)
                    {
                        feitas.Add(red);
                        // Each round bar yields one bracing item over the whole structure, even
                        // though it reaches two nodes.
                        if (!feitasContra.Add(red)) continue;
                        itens.Add(Contraventamento(ModeloLivre.GrupoEfetivo(m.Barras[top.BarraNoNo(red, no)]), pr, 1, o));
                    }
                }
                // Among the pieces ranked two or higher, the one whose Sai value at this node is
                // largest becomes the chord. -1 means no piece qualifies, and then no truss joint
                // is tried.
                var forte = pecas.Where(k => top.Hierarquia(k) >= 2).OrderByDescending(k => Sai(top, k, no)).FirstOrDefault(-1);    // o banzo que recebe as barras do nó
                if (forte >= 0)
                {
                    var armada = pecas.Where(ponta => ponta != forte && top.Hierarquia(ponta) < top.Hierarquia(forte) &&
                        !feitas.Contains(ponta)).ToList();
                    if (armada.Count > 0 && NoDeTrelica(c, top, ult, no, forte, pecas, armada, o, avisos) is { } emenda)
                    {
                        itens.Add(emenda);
                        // All ends received by the chord are handled only when the truss joint was
                        // actually produced. If NoDeTrelica returns null, they fall through to the
                        // end-on-member cases below.
                        foreach (var ponta in armada) feitas.Add(ponta);
                    }
                }
                foreach (var k in pecas.Where(k => !feitas.Contains(k) && !top.PassaPor(k, no))
                                       .OrderBy(top.Hierarquia).ThenBy(top.Altura).ToList())
                {
                    // This check is needed even though the query already filtered on feitas. The
                    // sibling branch adds later pieces of the same list to feitas while the loop
                    // runs, and a piece already paired as a sibling must not be joined a second
                    // time.
                    if (feitas.Contains(k)) continue;
                    var recK = Receptor(top, pecas, k, no);
                    if (recK >= 0)
                    {
                        itens.Add(PontaNaPeca(c, top, ult, k, recK, no, o, avisos));
                        feitas.Add(k);
                    }
                    else
                    {
                        // Candidates are unhandled pieces of equal or higher rank whose bar is in
                        // the steel design, as every bar at a node that reaches here is. With none, k
                        // gets no connection of its own. With more than one, the node is reported as
                        // left to fabrication instead of picking a pair.
                        var emparelhadas = pecas.Where(q => q != k && !feitas.Contains(q) && top.Hierarquia(q) >= top.Hierarquia(k) && !c.Barras[top.BarraNoNo(q, no)].ForaDoAco).ToList();
                        feitas.Add(k);
                        if (emparelhadas.Count == 0) continue;
                        if (emparelhadas.Count > 1)
                        {
                            semLigacao.Add($"({n.X:0.##}; {n.Y:0.##}; {n.Z:0.##}) — {emparelhadas.Count + 1} peças terminando juntas");
                            foreach (var extra in emparelhadas) feitas.Add(extra);
                        }
                        else
                        {
                            var irmao = emparelhadas[0];
                            feitas.Add(irmao);
                            var ik = top.BarraNoNo(k, no);
                            var ip = top.BarraNoNo(irmao, no);
                            var pk = top.Perfil[ik]; var pip = top.Perfil[ip];
                            // This is the cosine between the two end directions leaving the node.
                            // Below -0.5 the ends are more than 120° apart. Below -0.999 they are
                            // practically collinear, so even different profiles become a corner
                            // splice.
                            var cos = top.Direcao(k, no).Ponto(top.Direcao(irmao, no));
                            // Pontas quase opostas: mesmo perfil, ou alinhadas, viram emenda de canto.
                            if (cos < -0.5)
                            {
                                if (pk.Nome == pip.Nome || cos < -0.999)
                                {
                                    var grupo = ModeloLivre.GrupoEfetivo(m.Barras[ik]);
                                    itens.Add(EmendaDePeca(pk, grupo, false, Esforcos(c, ult, ik, no), o,
                                        "Emenda de canto — " + grupo.ToLowerInvariant() + " " + pk.Nome));
                                    continue;
                                }
                            }
                            // On equal heights, k is the end that lands on its sibling.
                            var aCima = top.Altura(k) <= top.Altura(irmao);                        // a de menor altura acaba na de maior
                            itens.Add(PontaNaPeca(c, top, ult, aCima ? k : irmao, aCima ? irmao : k, no, o, avisos));
                        }
                    }
                }
                foreach (var recebe in pecas.Where(k => !feitas.Contains(k)).ToList())
                {
                    // A piece still unhandled here is taken as passing through the node. It is
                    // supported by the highest-ranked piece that can receive it. With no such
                    // piece it stays unconnected and is not reported.
                    var melhor = pecas.Where(k => k != recebe && top.Hierarquia(k) >= top.Hierarquia(recebe) && top.Recebe(k, recebe, no))
                                      .OrderByDescending(top.Hierarquia).FirstOrDefault(-1);
                    if (melhor >= 0)
                    {
                        feitas.Add(recebe);
                        itens.Add(PecaQuePassa(c, top, ult, recebe, melhor, no, o));
                    }
                }
            }
        }
        if (semLigacao.Count > 0)
            avisos.Add($"{semLigacao.Count} nó(s) sem ligação reconhecida ficam como detalhe da fábrica: " +
                       string.Join("; ", semLigacao.Take(8)) + (semLigacao.Count > 8 ? "; …" : "") + ".");
        if (itens.Any(i => i.Tipo == TipoDeLigacao.SoldaDireta))
            avisos.Add("Na solda direta, a parede da peça que recebe (a face do tubo, a alma do perfil) não é " +
                       "verificada à força localizada (NBR 8800:2008, 5.7 e anexo de ligações de tubos, não conferidos): confira no detalhe da fábrica quando ela for fina.");
        // Equal items are merged before returning.
        return Agrupar(itens, 1);
    }
    /// <summary>A peça que recebe a ponta k: de preferência a que passa pelo nó, depois a de maior hierarquia e a mais perpendicular à ponta.</summary>
    private static int Receptor(FabricacaoLivre.TopologiaLivre top, List<int> pecas, int k, int no)
    {
        var dk = top.Direcao(k, no);
        // The receiver must be of equal or higher rank than k. Pieces that pass through the node
        // come first, then higher rank.
        return pecas.Where(x => x != k && top.Hierarquia(x) >= top.Hierarquia(k) && top.Recebe(x, k, no))
            .OrderByDescending(x => top.PassaPor(x, no))
            .ThenByDescending(top.Hierarquia)
            .ThenByDescending(x => { var a = Math.Clamp(Math.Abs(dk.Ponto(top.Direcao(x, no))), 0.0, 1.0); return Math.Sqrt(1 - a * a); })
            .FirstOrDefault(-1);
    }
    /// <summary>Esforços de uma barra no nó, por combinação última: N com sinal, V e M resultantes.</summary>
    private static List<(double Nd, double Vd, double Md)> Esforcos(ModeloLivreCalculado c, List<ResultadoDaAnalise3D> ult,
        int barra, int no)
    {
        var esf = new List<(double, double, double)>();
        var na = c.Modelo.Barras[barra].A == no;
        foreach (var r in ult)
        {
            var secs = c.Secoes(barra, r);
            if (secs.Count == 0) continue;
            // The end section nearest the node is used: the first when the bar starts at this
            // node, otherwise the last.
            var s = na ? secs[0] : secs[^1];
            // V and M are magnitudes, vector sums of both local axes, so their sign is lost. Only
            // N keeps its sign. For example, Vy = 3 and Vz = 4 give V = 5.
            esf.Add((s.N, Math.Sqrt(s.Vy * s.Vy + s.Vz * s.Vz), Math.Sqrt(s.My * s.My + s.Mz * s.Mz)));
        }
        return esf;
    }

    /// <summary>Esforços de uma barra no nó, por combinação última: (N, V, Mz, My), com os momentos por eixo e com sinal.</summary>
    private static List<(double N, double V, double Mz, double My)> EsforcosPorEixo(
        ModeloLivreCalculado c, List<ResultadoDaAnalise3D> ult, int barra, int no)
    {
        var esf = new List<(double, double, double, double)>();
        var na = c.Modelo.Barras[barra].A == no;
        foreach (var r in ult)
        {
            var secs = c.Secoes(barra, r);
            if (secs.Count == 0) continue;
            var s = na ? secs[0] : secs[^1];
            // Unlike Esforcos, the moments stay split per axis and signed, because direct welding
            // needs them by axis.
            esf.Add((s.N, Math.Sqrt(s.Vy * s.Vy + s.Vz * s.Vz), s.Mz, s.My));
        }
        return esf;
    }
    /// <summary>A ligação de uma peça que passa contínua: as barras dela neste nó, dimensionadas pela
    /// força que levam ao nó.</summary>
    private static LigacaoProjetada PecaQuePassa(ModeloLivreCalculado c, FabricacaoLivre.TopologiaLivre top,
        List<ResultadoDaAnalise3D> ult, int pc, int q, int no, OpcoesDasLigacoes o)
    {
        var m = c.Modelo;
        var barras = top.Fisicas[pc].Barras.Where(b => m.Barras[b].Toca(no)).ToList();
        var eixo = top.Direcao(pc, no);
        var esf = new List<(double, double, double, double)>();
        foreach (var r in ult) esf.Add(ForcaNoNo(c, r, barras, no, eixo));
        var i = barras[0];
        var perf = top.Perfil[i];
        var receptor = top.Perfil[top.BarraNoNo(q, no)];
        var papel = Singular(top.Papel(pc));
        var recebidaDe = Singular(top.Papel(q));
        if (o.Nos == LigacaoDosNos.Soldada) return SoldaDireta(perf, receptor, papel, recebidaDe, esf, o, true);
        // The transverse force is the design shear. The Max with 0 keeps an empty combination list
        // at zero instead of throwing.
        var v = Math.Max(esf.Select(x => x.Item2).DefaultIfEmpty(0.0).Max(), 0.0);
        // The absolute axial force along the axis is passed as the second Aba value.
        var md = Math.Max(esf.Select(x => Math.Abs(x.Item1)).DefaultIfEmpty(0.0).Max(), 0.0);
        return Aba(Maiuscula(papel) + " " + perf.Nome + " apoiad" + Final(papel) + " " + Artigo(recebidaDe) + " " + recebidaDe,
                   perf, v, md, 1, o, TipoDeLigacao.Aba, papel, recebidaDe);
    }

    /// <summary>Força das barras no nó, projetada no eixo: (F no eixo, F transversal, 0, 0).</summary>
    internal static (double F, double Ftrav, double Mz, double My) ForcaNoNo(ModeloLivreCalculado c, ResultadoDaAnalise3D r,
        IEnumerable<int> barras, int no, Vetor3 eixo)
    {
        var m = c.Modelo;
        var forca = Vetor3.Zero;
        foreach (var i in barras)
        {
            var secs = c.Secoes(i, r);
            if (secs.Count == 0) continue;
            var topo = m.Barras[i].A == no;
            var s = topo ? secs[0] : secs[^1];
            var (qx, qy, qz) = c.Trechos[i][0].Eixos();
            // This converts the section forces to the global frame using the local axes of the
            // bar's first segment. The shears enter with the opposite sign to N.
            var fb = s.N * qx - s.Vy * qy - s.Vz * qz;
            // At the start end the section force acts on the node as is. At the far end the sign
            // flips, so every bar contributes the force it applies to the node.
            forca = topo ? forca + fb : forca - fb;                                     // a barra puxando o nó para fora (princípio da ação e reação)
        }
        var fx = forca.Ponto(eixo);
        // This is the component perpendicular to the axis. For example, a force of (3, 4, 0) on
        // axis (1, 0, 0) gives F = 3 and Ftrav = 4.
        var ft = (forca - fx * eixo).Comprimento;
        return (fx, ft, 0, 0);
    }

    /// <summary>Se o nome da peça é feminino, para concordar final e artigo nos títulos.</summary>
    private static bool Feminino(string peca) => peca is "viga" or "diagonal" or "terça" or "ripa" or "travessa" or "barra";
    private static string Final(string peca) => Feminino(peca) ? "a" : "o";
    private static string Artigo(string peca) => Feminino(peca) ? "na" : "no";
    private static string Maiuscula(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    private static string Singular(PapelLivre p) => p switch
    {
        PapelLivre.Pilar => "pilar", PapelLivre.Viga => "viga", PapelLivre.Banzo => "banzo",
        PapelLivre.Diagonal => "diagonal", PapelLivre.Montante => "montante",
        PapelLivre.Terca => "terça", PapelLivre.Caibro => "caibro", PapelLivre.Ripa => "ripa",
        PapelLivre.Travessa => "travessa", PapelLivre.Tirante => "tirante",
        PapelLivre.Contraventamento => "contraventamento",
        _ => "barra",
    };
    /// <summary>A ponta k, que acaba na peça receptora: solda direta, aba (rotulada) ou chapa de topo (engastada).</summary>
    private static LigacaoProjetada PontaNaPeca(ModeloLivreCalculado c, FabricacaoLivre.TopologiaLivre top,
        List<ResultadoDaAnalise3D> ult, int k, int receptor, int no, OpcoesDasLigacoes o, List<string> avisos)
    {
        var m = c.Modelo;
        var ik = top.BarraNoNo(k, no);
        var b = m.Barras[ik];
        var pk = top.Perfil[ik];
        var pr = top.Perfil[top.BarraNoNo(receptor, no)];
        var papel = Singular(top.Papel(k));
        var recebidaDe = Singular(top.Papel(receptor));
        // A hinge counts only when every Rotula flag is released at the end touching this node.
        // Otherwise the end is treated as fixed.
        var rotulada = ((b.A == no ? b.LiberacoesNoInicio : b.LiberacoesNoFim) & Liberacao.Rotula) == Liberacao.Rotula;
        var esf = Esforcos(c, ult, ik, no);
        if (o.Nos == LigacaoDosNos.Soldada) return SoldaDireta(pk, pr, papel, recebidaDe, EsforcosPorEixo(c, ult, ik, no), o, false);
        if (rotulada)
        {
            var v = Math.Max(esf.Select(x => x.Item2).DefaultIfEmpty(0.0).Max(), 0.0);
            // For a hinged end, the second Aba value is the largest absolute axial force, not a
            // moment.
            var md = Math.Max(esf.Select(x => Math.Abs(x.Nd)).DefaultIfEmpty(0.0).Max(), 0.0);
            return Aba(Maiuscula(papel) + " " + pk.Nome + " rotulad" + Final(papel) + " " + Artigo(recebidaDe) + " " + recebidaDe, pk, v, md, 1, o, TipoDeLigacao.Aba, papel, recebidaDe);
        }
        var titulo = Maiuscula(papel) + " " + pk.Nome + " engastad" + Final(papel) + " " + Artigo(recebidaDe) + " " + recebidaDe + " " + pr.Nome;
        return pk.I is null ? ChapaDeTopoDoBanzo(titulo, pk, esf, o, pr, true, TipoDeLigacao.ChapaDeTopo, false)
            : ChapaDeTopo(titulo, TipoDeLigacao.ChapaDeTopo, pk, esf, o, pr.I is null ? null : pr, avisos);
    }
}
