using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// Torre / totem treliçado: três ou quatro pernas (tubo ou cantoneira) paralelas em Z, num
/// prisma que encolhe na altura (ou todo reto), travessas em cada nível e as diagonais em
/// zigue-zague — em cada painel e em cada face.
/// Carga: o peso e o vento no topo; o vento na torre, dividido em dois por painel e espalhado
/// pelas pernas dos dois níveis do painel. O usuário confere os coeficientes do vento pela NBR 6123.
public sealed class TorreTrelicada : ModeloPronto
{
    public override string Chave => "torre";
    public override string Nome => "Torre / totem treliçado";
    public override string Descricao => "Três ou quatro pernas, travessas, diagonais em zigue-zague, carga e vento no topo.";

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new ParametroDoModelo("altura", "Altura (m)", 12, 3, 40),
        new ParametroDoModelo("secao", "Seção", 0, 0, 1,
            Opcoes: [(0, "quadrada (4 pernas)"), (1, "triangular (3 pernas)")]),
        new ParametroDoModelo("larguraDaBase", "Largura na base (m)", 1.5, 0.4, 5),
        new ParametroDoModelo("larguraDoTopo", "Largura no topo (m)", 0.8, 0.3, 5,
            "igual à base = torre reta"),
        new ParametroDoModelo("paineis", "Painéis na altura", 10, 3, 40),
        new ParametroDoModelo("cargaNoTopo", "Peso no topo (kN)", 2, 0, 100,
            "a antena, o letreiro, a caixa — o peso do que vai lá em cima"),
        new ParametroDoModelo("ventoNaTorre", "Vento na torre (kN por m de altura)", 0.4, 0, 5,
            "referência — q·Cf·área de cada metro (o coeficiente de torre treliçada da NBR 6123 não foi conferido no texto)"),
        new ParametroDoModelo("ventoNoTopo", "Vento no que está no topo (kN)", 1, 0, 50,
            "referência — q·Cf·área da antena ou do letreiro"),
    ];

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        double H = v["altura"];
        double b = v["larguraDaBase"];
        // The top width is capped at the base width, so the tower can only taper or stay straight,
        // never widen upward.
        double t = Math.Min(v["larguraDoTopo"], b);
        int n = (int)Math.Round(v["paineis"]);
        // The section choice is 0 or 1 passed as a double, so any value below 0.5 means four legs.
        bool quadrada = v["secao"] < 0.5;

        // A posição da perna pn no nível dado (0 = base, n = topo).
        Vetor3 Perna(int pn, int nivel)
        {
            double z = H * nivel / n;
            // The edge varies linearly with level, for example b = 1.5, t = 0.8, n = 10 gives 1.15
            // m at level 5.
            double aresta = b + (t - b) * nivel / n;
            if (quadrada)
            {
                double d = aresta / 2;
                return pn switch { 0 => new(-d, -d, z), 1 => new(d, -d, z), 2 => new(d, d, z), _ => new(-d, d, z) };
            }
            // The circumradius of an equilateral triangle with this edge puts the first leg on +Y
            // and the others 120° apart.
            double R = aresta / Math.Sqrt(3);
            double angulo = Math.PI / 2 + pn * 2 * Math.PI / 3;
            return new Vetor3(R * Math.Cos(angulo), R * Math.Sin(angulo), z);
        }

        int pernas = quadrada ? 4 : 3;
        var mt = new Montador();
        mt.Grupo("Pernas", TiposDePerfil.Cantoneira | TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
        mt.Grupo("Travessas", TiposDePerfil.Cantoneira | TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
        mt.Grupo("Diagonais", TiposDePerfil.Cantoneira | TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
        var perna = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pernas" };
        var travessa = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Travessas" };
        var diagonal = new BarraLivre(0, 0) { Papel = PapelLivre.Diagonal, Grupo = "Diagonais" };

        // Pernas e apoios.
        for (int pn = 0; pn < pernas; pn++)
        {
            for (int nivel = 0; nivel < n; nivel++) mt.Barra(Perna(pn, nivel), Perna(pn, nivel + 1), perna);
            // Only level 0 of each leg gets a support; these are fixed supports, not clamped ones.
            mt.Apoio(Perna(pn, 0), Apoio3D.Fixo);
        }

        // Em cada nível: a travessa entre pernas vizinhas e a diagonal da face, com o sentido
        // alternando de um painel para o outro; no quadrado, mais uma travessa no plano do nível.
        for (int nivel = 1; nivel <= n; nivel++)
        {
            for (int pn = 0; pn < pernas; pn++)
            {
                int prox = (pn + 1) % pernas;
                // The face normal comes from the horizontal edge crossed with the leg going down.
                // Its Z part tells whether the local axes are tilted, and that picks which moment
                // is released at the strut ends.
                var normalDaFace = (Perna(prox, nivel) - Perna(pn, nivel)).Vetorial(Perna(pn, nivel - 1) - Perna(pn, nivel)).Normalizado();
                var livre = Math.Abs(normalDaFace.Z) < 0.5 ? Liberacao.Mz : Liberacao.My;
                mt.Barra(Perna(pn, nivel), Perna(prox, nivel), travessa with { LiberacoesNoInicio = livre, LiberacoesNoFim = livre });

                (Vetor3 baixo, Vetor3 cima) = nivel % 2 == 1 ? (Perna(pn, nivel - 1), Perna(prox, nivel)) : (Perna(prox, nivel - 1), Perna(pn, nivel));
                mt.Barra(baixo, cima, diagonal with { LiberacoesNoInicio = Liberacao.Mz, LiberacoesNoFim = Liberacao.Mz });
            }
            if (quadrada)
                mt.Barra(Perna(0, nivel), Perna(2, nivel), travessa with { LiberacoesNoInicio = Liberacao.My, LiberacoesNoFim = Liberacao.My });
        }

        double cargaNoTopo = v["cargaNoTopo"];
        double ventoNaTorre = v["ventoNaTorre"], ventoNoTopo = v["ventoNoTopo"];

        for (int pn = 0; pn < pernas; pn++)
        {
            int topo = mt.No(Perna(pn, n));
            if (cargaNoTopo > 1e-9)
                mt.Carga("Peso no topo", TipoDeCarga.Permanente,
                    new CargaNoNo(topo, new Vetor3(0, 0, -cargaNoTopo / pernas), Vetor3.Zero));
        }

        foreach (var (nome, tipo, dir) in new[] {
            ("Vento em X", TipoDeCarga.Vento0, Vetor3.EixoX), ("Vento em Y", TipoDeCarga.Vento90, Vetor3.EixoY) })
        {
            for (int nivel = 0; nivel <= n; nivel++)
            {
                // O vento por painel (q·Cf·área), metade para cada nível do painel: a força do
                // topo é o que cabe de baixo mais o vento no que está lá em cima.
                double area = H / n * (nivel == 0 || nivel == n ? 0.5 : 1);
                // With n = 10, H = 12 and 0.4 kN/m, inner levels get 0.48 kN and the base 0.24 kN.
                // The top gets 0.24 kN plus the top wind.
                double dePainel = ventoNaTorre * area + (nivel == n ? ventoNoTopo : 0);
                if (dePainel < 1e-12) continue;
                for (int pn = 0; pn < pernas; pn++)
                    mt.Carga(nome, tipo, new CargaNoNo(mt.No(Perna(pn, nivel)), dePainel / pernas * dir, Vetor3.Zero));
            }
        }
        return mt.Modelo();
    }
}
