/*
 * Supplies small private helper classes and plain data structs for the partial class
 * LigacoesDoGalpao, plus three public records that describe the plates, bolts and welds of a
 * connection. Each helper holds a few fields, such as a node index, the model, its topology or a
 * profile map, and exposes one-argument predicates and selectors over bar indices, effort tuples
 * or faces. Several helpers share state by reference: BarrasDoNo reads NoDoPilar, OutraBarraNoNo
 * and HierarquiaNoNo read BarrasDoNo, FaceDaAncoragem reads ApoioDoNo, and BarrasNoPilar reads
 * PerfisDasBarras. Fields initialised with null! must be assigned before any member is called.
 */
using NordaVex.Core.Geometry;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

public static partial class LigacoesDoGalpao
{
    private sealed partial class TracaoNaChapaDeTopo
    {
        internal double MaiorTracao(double pf)
        {
            // For each effort tuple, tensile Item1 is split over four bolts, and when comMomento
            // is set, |Item3| is added as a couple over the lever arm hb + 2·pf; the largest value
            // wins, and an empty list gives 0. Example: Item1 = 40, Item3 = 10, hb = 0.3, pf =
            // 0.05 gives 10 + 10 / 0.8 = 22.5.
            return esforcos.Select(x => Math.Max(0d, x.Item1) / 4d + (comMomento ? Math.Abs(x.Item3) / (2d * (hb + 2d * pf)) : 0d)).DefaultIfEmpty(0d).Max();
        }
    }

    private sealed class VerificacaoDaChapa
    {
        /// <summary>
        /// a1 is the bearing area for compression, and bp and lp are the plate sides used in the
        /// bending modulus bp·lp²/6.
        /// </summary>
        public double a1, bp, lp;
        public int n;
        public double sH;

        internal double Tensao((double, double, double) x)
        {
            // Only compressive (negative) Item1 adds bearing stress, and tension contributes 0.
            // The moment term is M divided by the section modulus bp·lp²/6.
            return Math.Max(0d, -x.Item1) / a1 + 6d * Math.Abs(x.Item3) / (bp * lp * lp);
        }

        internal double TracaoPorParafuso((double, double, double) x)
        {
            // The moment couple is added only for a four-bolt layout, with the pair spacing sH as
            // the lever arm. Example: n = 4, N = 20, M = 6, sH = 0.15 gives 5 + 20 = 25, while n =
            // 2 gives 10.
            return Math.Max(0d, x.Item1) / n + (n == 4 ? Math.Abs(x.Item3) / (sH * 2d) : 0d);
        }
    }

    private sealed class DeslocamentoDoChumbador
    {
        public double x0;

        internal PosicaoDoChumbador Deslocar(PosicaoDoChumbador q)
        {
            // The with expression returns a shifted copy and leaves q unchanged.
            return q with { X = q.X - x0 };
        }
    }

    private sealed class NoDoPilar
    {
        public ModeloLivre m = null!;
        public FabricacaoLivre.TopologiaLivre top = null!;
        public ModeloLivreCalculado c = null!;
        public int no;

        /// <summary>
        /// These predicates take a bar index and test it against the fixed node no.
        /// </summary>
        internal bool SemPerfil(int b) => m.Barras[b].Toca(no) && top.Perfil[b] is null;
        internal bool DeConcreto(int b) => m.Barras[b].Toca(no) && c.Barras[b].DeConcreto;
        internal bool ComecaNoNo((int, int) e) => e.Item1 == no;
        internal bool PassaPeloNo(int k) => top.PassaPor(k, no);
    }

    private sealed class BarrasDoNo
    {
        public HashSet<int> feitas = null!;
        public int banzo;
        public NoDoPilar pilar = null!;

        /// <summary>
        /// Every test excludes bars already placed in feitas, so repeated passes over the same node
        /// skip handled bars.
        /// </summary>
        internal bool LivreQueTermina(int k) => !feitas.Contains(k) && pilar.top.TerminaEm(k, pilar.no);
        internal bool BanzoLivre(int k) => !feitas.Contains(k) && pilar.top.Papel(k) == PapelLivre.Banzo;
        /// <summary>
        /// The chord index banzo is excluded explicitly, so only diagonals and verticals that end
        /// at this node qualify.
        /// </summary>
        internal bool AlmaLivreQueTermina(int k) => !feitas.Contains(k) && k != banzo && pilar.top.TerminaEm(k, pilar.no)
            && pilar.top.Papel(k) is PapelLivre.Diagonal or PapelLivre.Montante;
        internal bool LivreQueTerminaAqui(int k) => !feitas.Contains(k) && pilar.top.TerminaEm(k, pilar.no);
        internal bool LivreQuePassa(int x) => !feitas.Contains(x) && pilar.top.PassaPor(x, pilar.no);
    }

    private sealed class OutraBarraNoNo
    {
        public int k;
        public BarrasDoNo barras = null!;

        internal bool OutraLivreQueTermina(int x) => x != k && barras.pilar.top.TerminaEm(x, barras.pilar.no) && !barras.feitas.Contains(x);
    }

    private sealed class HierarquiaNoNo
    {
        public int pc;
        public BarrasDoNo barras = null!;

        /// <summary>
        /// A bar qualifies when it ranks strictly above bar pc, and pc itself is always excluded.
        /// </summary>
        internal bool AcimaNaHierarquia(int x) => x != pc && barras.pilar.top.Hierarquia(x) > barras.pilar.top.Hierarquia(pc);
    }

    private sealed class PlanoDoNo
    {
        public ModeloLivre m = null!;
        public int no;
        public FabricacaoLivre.TopologiaLivre top = null!;
        public List<int> almas = null!;
        public Vetor3 p0, w;
        public int id;
        public Vetor3 u, v;
        public No n0 = null!;
        public Dictionary<int, Barra> mapa = null!;

        internal bool Toca(int b) => m.Barras[b].Toca(no);
        internal bool BanzoForaDasAlmas(int k) => top.Papel(k) == PapelLivre.Banzo && !almas.Contains(k);
        internal int BarraNoNo(int k) => top.BarraNoNo(k, no);
        /// <summary>
        /// The direction runs from p0, not necessarily the node position, to the bar's far end,
        /// normalised.
        /// </summary>
        internal Vetor3 Direcao(int b) { var bar = m.Barras[b]; int outro = bar.A == no ? bar.B : bar.A; return (m.Nos[outro].Posicao - p0).Normalizado(); }
        internal int BarraDaAlmaNoNo(int k) => top.BarraNoNo(k, no);
        /// <summary>
        /// A dot product above 0.1 with w means the bar leaves the plane by more than roughly 5.7
        /// degrees.
        /// </summary>
        internal bool ForaDoPlano(int b) => Math.Abs(Direcao(b).Ponto(w)) > 0.1;
        internal Barra NovaBarra(int b, PapelDaBarra papel)
        {
            // The end node is the unit direction projected on u and v, so local coordinates are
            // plane cosines rather than real lengths.
            Vetor3 d = Direcao(b); No fim = new() { Id = id, X = d.Ponto(u), Y = d.Ponto(v) };
            // One id value is shared by the new node and the new bar and is then incremented, so
            // each call uses a fresh id.
            Barra r = new() { Id = id++, Inicio = n0, Fim = fim, Perfil = top.Perfil[b], Papel = papel };
            // The bar is stored in mapa under its source index, and calling again with the same b
            // overwrites the earlier entry.
            return mapa[b] = r;
        }
        internal Barra NovoBanzo(int b) => NovaBarra(b, PapelDaBarra.BanzoSuperior);
        internal Barra NovaBarraDaAlma(int b) => NovaBarra(b, m.Barras[b].Papel == PapelLivre.Montante ? PapelDaBarra.Montante : PapelDaBarra.Diagonal);
    }

    private sealed class ApoioDoNo
    {
        public ModeloLivre m = null!;
        public Dictionary<int, SteelProfile> perfilDa = null!;
        public ModeloLivreCalculado c = null!;
        public int i;

        internal bool BarraDeAcoNoApoio(int k) => m.Barras[k].Toca(i) && perfilDa.ContainsKey(k);
        internal Reacao3D? Reacao(ResultadoDaAnalise3D r) => c.Reacao(i, r);
    }

    private sealed class FaceDaAncoragem
    {
        public NoLivre n = null!;
        public Vetor3 normal;
        public Vetor3 x;
        public Vetor3 y;
        public ApoioDoNo apoio = null!;

        internal Vetor3 Direcao(int k) { var bar = apoio.m.Barras[k]; return (apoio.m.Nos[bar.A == apoio.i ? bar.B : bar.A].Posicao - n.Posicao).Normalizado(); }
        internal double CossenoComANormal(int k) => Math.Abs(Direcao(k).Ponto(normal));
        internal EsforcosNaAncoragem Esforcos(Reacao3D? r)
        {
            // Reading .Value throws if r is null. The reaction's force and moment are negated
            // before being split into normal, x and y components.
            Vetor3 forca = -r.Value.Forca, momento = -r.Value.Momento;
            return new EsforcosNaAncoragem(forca.Ponto(normal), forca.Ponto(x), forca.Ponto(y), momento.Ponto(x), momento.Ponto(y), momento.Ponto(normal));
        }
    }

    private sealed class VerificacaoComEsforcos
    {
        public LigacaoAcoConcreto l;

        /// <summary>
        /// Only Esforcos is replaced in a copy of l, and all other connection data is kept.
        /// </summary>
        internal AncoragemVerificada Verificar(EsforcosNaAncoragem e) => VerificacaoDaAncoragem.Verificar(l with { Esforcos = e });
    }

    private sealed class SuspensaoNoAlvo
    {
        public AncoragemVerificada alvo = null!;

        internal void Atribuir(SuspensaoDaAncoragem s) => alvo.Suspensao = s;
    }

    private sealed class PerfisDasBarras
    {
        public ModeloLivre m = null!;
        public ModeloLivreCalculado c = null!;
        public Dictionary<int, SteelProfile> perfilDa = null!;

        internal SteelProfile Perfil(int k) => perfilDa[k];
    }

    private sealed class BarrasNoPilar
    {
        public int no;
        public PerfisDasBarras perfis = null!;

        internal bool DeConcretoNoNo(int k) => perfis.m.Barras[k].Toca(no) && perfis.c.Barras[k].DeConcreto;
        internal bool DeAcoNoNo(int k) => perfis.m.Barras[k].Toca(no) && perfis.perfilDa.ContainsKey(k);
        internal Vetor3 Direcao(int k) { var bar = perfis.m.Barras[k]; return (perfis.m.Nos[bar.A == no ? bar.B : bar.A].Posicao - perfis.m.Nos[no].Posicao).Normalizado(); }
        internal double ComponenteVertical(int k) => Math.Abs(Direcao(k).Z);
    }

    private sealed class FaceComNormal
    {
        public Vetor3 n;

        /// <summary>
        /// Only faces whose normal is within about 11.5 degrees in the same sense match, so
        /// opposite normals are never merged.
        /// </summary>
        internal bool MesmaNormal((Vetor3, List<int>, bool) f) => f.Item1.Ponto(n) > 0.98;
    }

    private struct DadosDaTerca
    {
        public double db;
        public double tt;
        public double ed;
        public double dh;
        public SteelProfile terca;
        public SteelGrade aco;
    }

    private struct EsforcosCandidatos
    {
        public IReadOnlyList<EsforcosNaAncoragem> candidatas;
    }

    private struct ArmaduraDaSecao
    {
        public SecaoRetangular secao;
        public double d;
        public double centroX;
        public int porFace;
        public LigacaoAcoConcreto modelo;
        public double areaDaBarra;
        public RebarGrade aco;
        public double phi;
        public double fbd;
    }

    private struct EixosDoPilar
    {
        public ArmaduraDoPilarLivre secaoDoPilar;
        public Vetor3 yLocal;
        public Vetor3 zLocal;
    }
}

public sealed record ChapaDaLigacao(string Nome, double Espessura, IReadOnlyList<Point2> Contorno, int PorLigacao = 1)
{
    /// <summary>
    /// Shoelace formula over the closed outline, where the modulo wraps the last vertex to the
    /// first. The absolute value makes the winding order irrelevant. Example: a 0.1 m square gives
    /// 0.01.
    /// </summary>
    public double Area => Math.Abs(Contorno.Select((p, i) => p.X * Contorno[(i + 1) % Contorno.Count].Y - Contorno[(i + 1) % Contorno.Count].X * p.Y).Sum()) / 2d;
    /// <summary>
    /// 7850 is steel density in kg/m³, with lengths in metres, as the ×1000 millimetre conversions
    /// in Descricao show.
    /// </summary>
    public double MassaKg => Area * Espessura * 7850d;
    public double Largura => Contorno.Count == 0 ? 0d : Contorno.Max(p => p.X) - Contorno.Min(p => p.X);
    public double Altura => Contorno.Count == 0 ? 0d : Contorno.Max(p => p.Y) - Contorno.Min(p => p.Y);
    /// <summary>
    /// Thickness comes first, then the smaller and the larger extent, so the text does not depend
    /// on orientation.
    /// </summary>
    public string Descricao => $"chapa {Espessura * 1000:0.##} × {Math.Min(Largura, Altura) * 1000:0} × {Math.Max(Largura, Altura) * 1000:0}";
}

public sealed record ParafusosDaLigacao(ClasseDeParafuso Classe, double Diametro, double Comprimento, int PorLigacao, string Bitola = "")
{
    public double MassaKg => ElementosDeLigacao.MassaDoParafuso(Diametro, Comprimento);
    /// <summary>
    /// A non-empty Bitola is shown verbatim; otherwise the diameter is printed in millimetres.
    /// </summary>
    public string Descricao => $"{PorLigacao} × {(Bitola.Length > 0 ? "ø" + Bitola : $"ø{Diametro * 1000:0.#} mm")} × {Comprimento * 1000:0} mm {Classe.Nome}";
}

public sealed record SoldaDaLigacao(string Onde, double Perna, double Comprimento)
{
    public string Descricao => $"{Onde}: filete {Perna * 1000:0.#} mm × {Comprimento * 1000:0} mm";
}
