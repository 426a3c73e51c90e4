/*
 * Builds a 3D model of a small shed from user parameters. Identical portal frames stand along the
 * length, each with two columns and a roof that is either a solid-web beam (one or two slopes) or
 * a Pratt trapezoidal truss, and purlins run through all of them. Montar first lays out one
 * frame's roof bars and the purlin nodes in the plane y = 0, then copies them to each frame
 * position with EmY. When the bases are pinned it adds X bracing in the side walls of the first
 * bay, and it applies roof loads per slope over the full length before returning the model
 * gathered in a single Montador.
 */
using NordaVex.Core.Geometry;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using NordaVex.Core.Building;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>Pórticos de galpão pequeno, edícula ou área de conveniência — os pilares e a cobertura repetidos ao
/// longo do comprimento, com as terças. A tesoura é a trapezoidal Pratt, sobre pilares.</summary>
public sealed class Porticos : ModeloPronto
{
    public override string Chave => "porticos";
    public override string Nome => "Pórticos (galpão pequeno, edícula)";
    public override string Descricao => "Pilares e cobertura em viga ou tesoura, repetidos ao longo do comprimento, com as terças.";

    /// <summary>
    /// The keys must match the ones Montar reads from the value dictionary; cobertura and base are
    /// option indexes that Montar rounds or thresholds rather than reading as measures.
    /// </summary>
    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new("vao", "Vão — largura (m)", 8, 3, 30),
        new("comprimento", "Comprimento (m)", 12, 2, 60),
        new("espacamento", "Vão máximo entre pórticos (m)", 5, 2, 10,
            "os pórticos ficam igualmente espaçados ao longo do comprimento"),
        new("peDireito", "Pé-direito (m)", 3.5, 2.2, 10),
        new("cobertura", "Cobertura", 0, 0, 2,
            Opcoes:
            [
                (0, "viga em duas águas (alma cheia)"),
                (1, "tesoura (treliça)"),
                (2, "viga em uma água"),
            ],
            Dica: "a tesoura é a trapezoidal Pratt da galeria do galpão"),
        new("inclinacao", "Inclinação do telhado (%)", 10, 0, 40),
        new("alturaDaTesoura", "Altura da tesoura no apoio (m)", 0.5, 0.2, 2, "só vale para a tesoura"),
        new("espacamentoDasTercas", "Espaçamento das terças (m)", 1.5, 0.6, 3),
        new("base", "Base dos pilares", 0, 0, 1,
            Opcoes: [(0, "engastada"), (1, "rotulada (com X nas paredes)")],
            Dica: "rotulada só com cobertura em viga (o pórtico de alma cheia), e ganha um X de barra redonda " +
                   "nas paredes do primeiro vão"),
        new("pesoDaCobertura", "Peso da telha (kN/m²)", 0.06, 0, 2,
            Dica: "telha de aço 0,50 mm: 0,06; fibrocimento: ~0,18"),
        new("sobrecarga", "Sobrecarga de cobertura (kN/m²)", 0.25, 0, 3,
            Dica: "NBR 6120 — cobertura sem acesso de público, por m² de projeção"),
        new("ventoParaCima", "Vento de sucção na cobertura, q·Cp (kN/m²)", 0, 0, 3,
            Dica: "0 = sem; o coeficiente é digitado (para o vento completo do galpão pela NBR 6123, use o " +
                   "cálculo de galpão)"),
    ];

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        // The slope is turned from percent into a ratio, so 10 becomes 0.10 and each metre of
        // horizontal run adds 0.10 m of height.
        double vao = v["vao"], comprimento = v["comprimento"], h = v["peDireito"], inclinacao = v["inclinacao"] / 100;
        int cob = (int)Math.Round(v["cobertura"]);
        // The pinned base is honoured only when the roof is not a truss; with a truss the bases
        // stay fixed and the columns are hinged at the top instead.
        bool tesoura = cob == 1, umaAgua = cob == 2, base_ = v["base"] > 0.5 && !tesoura;

        var mb = new Montador();
        mb.Grupo("Pilares", TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        mb.Grupo("Terças", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
        var terca = new BarraLivre(0, 0) { Papel = PapelLivre.Terca, Grupo = "Terças" };

        // xs holds the y positions of the frames; every frame, purlin support and bracing bay is
        // keyed to these values.
        IReadOnlyList<double> xs = Montador.Dividir(0, comprimento, v["espacamento"]);
        Apoio3D apoio = base_ ? Apoio3D.Fixo : Apoio3D.Engaste;

        // As barras da cobertura de um pórtico (em y = 0), repetidas em cada pórtico, e os nós das terças.
        var barrasDaCobertura = new List<(Vetor3 A, Vetor3 B, BarraLivre Molde)>();
        var noTerca = new List<Vetor3>();
        // Height of the two-slope roof at x, rising from h at each eave to the ridge at midspan:
        // with h 3.5, span 8 and 10%, x = 3 gives 3.8 and x = 4 gives 3.9.
        double cristaDa(double x) => h + inclinacao * Math.Min(x, vao - x);
        // Top of the right-hand column; it stays at h except for the single-slope beam, where the
        // right side reaches the high point.
        double alturaViga = h;

        if (tesoura)
        {
            // The truss slope is held to at least 1%, so a zero slope input still yields a sloped
            // truss.
            var tg = TrussBuilder.Gerar(new TrussParameters
            {
                Forma = FormaDaTesoura.Trapezoidal, Padrao = PadraoDeDiagonais.Pratt,
                VaoM = vao, Aguas = 2, InclinacaoPercentual = Math.Max(v["inclinacao"], 1),
                AlturaNoApoioM = v["alturaDaTesoura"],
                EspacamentoDosNosM = v["espacamentoDasTercas"], TercasACadaNos = 1,
            });
            List<Point2> apoiosDaTrelica = tg.Apoios.Where(k => k >= 0 && k < tg.Nos.Count).Select(k => tg.Nos[k])
                .ToList();
            // These offsets move the truss so that its leftmost and lowest supports land at x = 0
            // and at the column top; only support indices inside the node list count.
            double dxTrelica = -apoiosDaTrelica.Min(q => q.X);
            double dzTrelica = -apoiosDaTrelica.Min(q => q.Y);
            // Maps a 2D truss node into the frame plane y = 0, with the truss Y becoming height
            // above h.
            Vetor3 emTrelica(int k) => new(tg.Nos[k].X + dxTrelica, 0, tg.Nos[k].Y + dzTrelica + h);
            foreach (TrussBar b in tg.Barras)
            {
                PapelLivre papel = TesouraComoModeloLivre.PapelDe(b.Especie);
                // Hinge flags on the truss bar become moment releases about z at the matching end.
                var molde = new BarraLivre(0, 0) { Papel = papel, Grupo = b.GrupoEfetivo,
                    LiberacoesNoInicio = b.RotulaNoInicio ? Liberacao.Mz : Liberacao.Nenhuma,
                    LiberacoesNoFim = b.RotulaNoFim ? Liberacao.Mz : Liberacao.Nenhuma };
                barrasDaCobertura.Add((emTrelica(b.A), emTrelica(b.B), molde));
            }
            // Each truss group is registered once, with its role taken from the first bar of that
            // group.
            foreach (string grupo in tg.Barras.Select(b => b.GrupoEfetivo).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                PapelLivre papel = TesouraComoModeloLivre.PapelDe(
                    tg.Barras.First(b => b.GrupoEfetivo == grupo).Especie);
                mb.Grupos.Add(GrupoLivre.PadraoDo(papel, grupo));
            }
            noTerca.AddRange(tg.Tercas.Where(k => k >= 0 && k < tg.Nos.Count).Select(emTrelica));
        }
        else
        {
            var viga = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas" };
            mb.Grupo("Vigas", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
            if (umaAgua)
            {
                // The purlin spacing below is measured along the slope and turned into a
                // horizontal step by cos(atan(slope)): 1.5 m at 10% becomes about 1.49 m.
                alturaViga = h + inclinacao * vao;
                // Os nós das terças ao longo da viga inclinada, do beiral (x = 0) ao ponto alto (x = vão).
                foreach (double x in Montador.Dividir(0, vao, v["espacamentoDasTercas"] * Math.Cos(Math.Atan(inclinacao))))
                    noTerca.Add(new Vetor3(x, 0, h + inclinacao * x));
                var pontaDobeiral = new Vetor3(0, 0, h);
                var pontaDacumeeira = new Vetor3(vao, 0, alturaViga);
                // The beam is split at each purlin node so the purlins connect to beam nodes; with
                // fewer than two nodes, a single bar spans from eave to high point.
                for (int i = 0; i + 1 < noTerca.Count; i++)
                    barrasDaCobertura.Add((noTerca[i], noTerca[i + 1], viga));
                if (noTerca.Count < 2)
                    barrasDaCobertura.Add((pontaDobeiral, pontaDacumeeira, viga));
            }
            else // viga em duas águas, (0, 0, h) — (vao/2, 0, cumeeira) — (vao, 0, h)
            {
                double meio = vao / 2;
                // Only half the span is divided, then mirrored about midspan, so both slopes get
                // symmetric purlin positions.
                IReadOnlyList<double> meioXs = Montador.Dividir(0, meio, v["espacamentoDasTercas"] *
                    Math.Cos(Math.Atan(inclinacao)));
                // Distinct drops x values that appear in both halves, such as the midspan ridge,
                // before sorting from left to right.
                var nos = meioXs.Concat(meioXs.Select(x => vao - x)).Distinct().OrderBy(x => x).ToList();
                noTerca.AddRange(nos.Select(x => new Vetor3(x, 0, cristaDa(x))));
                for (int i = 0; i + 1 < noTerca.Count; i++)
                    barrasDaCobertura.Add((noTerca[i], noTerca[i + 1], viga));
            }
        }

        // Columns under a truss release Mz at the top, so the truss bears on them without passing
        // bending in the frame plane.
        BarraLivre pilarDaEscora = pilar with { LiberacoesNoFim = Liberacao.Mz }; // rotulado no topo, sob a tesoura
        foreach (double y in xs)
        {
            // Both columns start at ground level; the right one ends at alturaViga, which differs
            // from h only for the single slope.
            mb.Barra(new Vetor3(0, y, 0), new Vetor3(0, y, h), tesoura ? pilarDaEscora : pilar);     // lado da esquerda
            mb.Barra(new Vetor3(vao, y, 0), new Vetor3(vao, y, alturaViga), tesoura ? pilarDaEscora : pilar);
            // o lado da direita vai até o ponto alto da viga em uma água
            mb.Apoio(new Vetor3(0, y, 0), apoio);
            // Every frame base gets the same support: Fixo when base_ is set, otherwise Engaste.
            mb.Apoio(new Vetor3(vao, y, 0), apoio);

            // A cobertura: as barras do pórtico nesse y.
            foreach (var (A, B, molde) in barrasDaCobertura)
                mb.Barra(EmY(A, y), EmY(B, y), molde);
        }

        // As terças: corridas por todo o comprimento, passando pelos pórticos.
        foreach (Vetor3 p in noTerca)
            mb.Linha(EmY(p, 0), EmY(p, comprimento), xs.Select(y => EmY(p, y)), terca);

        // The bracing spans between the first two frame positions, so it needs at least two
        // frames.
        if (base_ && xs.Count >= 2)
        {
            // Com a base rotulada, um X de barra redonda em cada parede do primeiro vão, da base ao topo do
            // pilar. Só tração, rotulado nas pontas.
            mb.Grupos.Add(GrupoLivre.PadraoDo(PapelLivre.Contraventamento, "Contraventamento"));
            BarraLivre cruz = new BarraLivre(0, 0) { Papel = PapelLivre.Contraventamento,
                Grupo = "Contraventamento", SoTracao = true }.Rotulada();
            double cy0 = xs[0], cy1 = xs[1];
            foreach (double cx in new[] { 0, vao })
            {
                // The brace tops follow the column heights: h on the left wall and alturaViga on
                // the right.
                double top = cx < vao / 2 ? h : alturaViga;
                mb.Barra(new Vetor3(cx, cy0, 0), new Vetor3(cx, cy1, top), cruz);
                mb.Barra(new Vetor3(cx, cy1, 0), new Vetor3(cx, cy0, top), cruz);
            }
        }

        // As cargas da cobertura, por água: o retângulo de cada água ao longo do comprimento.
        var noCob = new List<List<Vetor3>>();
        // A single slope, or too few purlin nodes to form a ridge, gets one load rectangle from
        // the first to the last purlin node.
        if (umaAgua || noTerca.Count < 3) { noCob.Add([noTerca[0], noTerca[^1]]); }
        else
        {
            // The ridge is the highest purlin node, with ties broken by nearness to midspan, and
            // the roof is split into two rectangles that meet there.
            Vetor3 crista = noTerca.OrderByDescending(q => q.Z)
                .ThenBy(q => Math.Abs(q.X - vao / 2)).First();
            noCob.Add([noTerca.OrderBy(q => q.X).First(), crista]);
            noCob.Add([crista, noTerca.OrderBy(q => q.X).Last()]);
        }
        foreach (List<Vetor3> aba in noCob)
        {
            Vetor3 ponta = aba[0], caida = aba[1];
            // A slope whose two edges share the same x has no horizontal width and is skipped.
            if (Math.Abs(ponta.X - caida.X) < 1e-6) continue;
            // The four corners go around the slope's plan rectangle, from y = 0 to the full
            // length, and mb.No turns them into node indices.
            List<int> canto = new[]
            {
                EmY(ponta, 0), EmY(caida, 0),
                EmY(caida, comprimento), EmY(ponta, comprimento),
            }.Select(mb.No).ToList();
            CoberturaDeGaragem.CargasDaCobertura(mb, v, canto, Vetor3.EixoX, "pesoDaCobertura", "Telha");
        }

        return mb.Modelo();
    }

    /// <summary>
    /// Copies a point from the frame plane y = 0 to another position along the length, keeping x
    /// and height.
    /// </summary>
    internal static Vetor3 EmY(Vetor3 p, double y) => new(p.X, y, p.Z);
}

/// <summary>Auxiliares de barra dos modelos prontos.</summary>
internal static class AuxiliaresDeBarra
{
    /// <summary>A barra do molde rotulada no plano de flexão (Mz liberado nas duas pontas); o resto vem do molde.</summary>
    public static BarraLivre RotuladaNoPlano(BarraLivre molde) => molde with
    {
        LiberacoesNoInicio = Liberacao.Mz,
        LiberacoesNoFim = Liberacao.Mz,
    };
}
