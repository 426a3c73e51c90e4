using NordaVex.Core.Building;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Cobertura residencial por telha cerâmica: tesouras apoiadas nas paredes, terças ao comprimento,
/// caibros em cada vão, beiral, o forro pendurado na corda de baixo e, se pedido, o contraventamento
/// em X nas pontas. As cargas da cobertura entram por <c>CoberturaDeGaragem.CargasDaCobertura</c>.
/// </summary>
public sealed class CoberturaResidencial : ModeloPronto
{
    public override string Chave => "cobertura-residencial";
    public override string Nome => "Cobertura residencial (telha cerâmica)";
    public override string Descricao => "Tesouras nas paredes, terças, caibros, beiral e forro, para telha cerâmica.";

    public override System.Collections.Generic.IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new("vao", "Vão — de parede a parede (m)", 8.0, 3.0, 14.0),
        new("comprimento", "Comprimento (m)", 10.0, 3.0, 24.0),
        new("aguas", "Águas", 2.0, 1.0, 2.0, "", [(1.0, "uma água"), (2.0, "duas águas")]),
        new("inclinacao", "Inclinação (%)", 30.0, 20.0, 60.0,
            "referência: a telha cerâmica pede de 30% a 35% conforme o modelo — confira a do fabricante"),
        new("beiral", "Beiral (m)", 0.60, 0.0, 1.2, "quanto o telhado avança além da parede, em planta"),
        new("espacamentoDasTesouras", "Vão máximo entre tesouras (m)", 2.5, 1.0, 4.0),
        new("espacamentoDasTercas", "Espaçamento das terças (m)", 1.2, 0.6, 2.0, "medido na inclinação"),
        new("espacamentoDosCaibros", "Espaçamento dos caibros (m)", 0.5, 0.4, 1.0, "o vão das ripas"),
        new("contraventamento", "Contraventamento da cobertura", 1.0, 0.0, 1.0,
            "um X de barra redonda no plano do telhado, no primeiro e no último vão", [(0.0, "sem"), (1.0, "com X nas pontas")]),
        new("pesoDaTelha", "Peso da telha com as ripas (kN/m²)", 0.65, 0.3, 1.2,
            "referência: telha cerâmica molhada mais as ripas metálicas — confira a do fabricante (a NBR 6120 não foi conferida no texto)"),
        new("pesoDoForro", "Peso do forro pendurado (kN/m²)", 0.15, 0.0, 0.6,
            "0 = sem; PVC ~0,05, gesso ~0,15 a 0,25 — o do material, pendurado no banzo de baixo"),
        new("sobrecarga", "Sobrecarga de cobertura (kN/m²)", 0.25, 0.0, 3.0, "NBR 6120 — cobertura sem acesso de público, por m² de projeção"),
        new("ventoParaCima", "Vento de sucção, q·Cp (kN/m²)", 0.0, 0.0, 3.0, "0 = sem; o coeficiente é digitado (a NBR 6123 não foi conferida no texto)"),
    ];

    protected override ModeloLivre Montar(System.Collections.Generic.IReadOnlyDictionary<string, double> v)
    {
        double vao = v["vao"], comprimento = v["comprimento"];
        // Values below 1.5 give one slope, so the numeric input of 1 or 2 maps cleanly whatever
        // the slider returns.
        int aguas = v["aguas"] < 1.5 ? 1 : 2;

        // A tesoura é gerada no plano (x ao longo do vão, y na altura) e depois posta de pé em 3D:
        // a altura vira z e cada tesoura fica numa posição y ao longo do comprimento.
        var t = TrussBuilder.Gerar(new TrussParameters
        {
            Forma = FormaDaTesoura.Triangular,
            Padrao = PadraoDeDiagonais.Pratt,
            VaoM = vao,
            Aguas = aguas,
            InclinacaoPercentual = v["inclinacao"],
            EspacamentoDosNosM = v["espacamentoDasTercas"],
            TercasACadaNos = 1,
            BeiralM = v["beiral"],
        });

        // Apoiam nas duas paredes; a de menor x é a origem em planta e os apoios ficam em z = 0.
        var apoios = t.Apoios.Where(k => k >= 0 && k < t.Nos.Count).OrderBy(k => t.Nos[k].X).ToList();
        // Shifts the plan so the support with the smallest x sits at x = 0. With a 0.6 m overhang
        // that support is at X = 0.6, so dx = -0.6 and the eave tip lands at x = -0.6.
        double dx = -t.Nos[apoios[0]].X;
        // Lifts the lowest support to z = 0, so the wall bearings sit at the model's base.
        double dz = -apoios.Min(k => t.Nos[k].Y);

        Vetor3 fet(int k, double y) => new(t.Nos[k].X + dx, y, t.Nos[k].Y + dz);

        var b = new Montador();
        foreach (var grupo in t.Barras.Select(br => br.GrupoEfetivo).Distinct(System.StringComparer.OrdinalIgnoreCase))
            b.Grupos.Add(GrupoLivre.PadraoDo(TesouraComoModeloLivre.PapelDe(
                t.Barras.First(br => br.GrupoEfetivo == grupo).Especie), grupo));
        b.Grupo("Terças", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        b.Grupo("Caibros", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);

        var barraTerca = new BarraLivre(0, 0) { Papel = PapelLivre.Terca, Grupo = "Terças" };
        var barraCaibro = new BarraLivre(0, 0) { Papel = PapelLivre.Caibro, Grupo = "Caibros" };

        var ys = Montador.Dividir(0, comprimento, v["espacamentoDasTesouras"]);
        var forro = new List<(int Barra, int Vao)>();
        for (int vi = 0; vi < ys.Count; vi++)
        {
            double y = ys[vi];
            foreach (var barra in t.Barras)
            {
                var bl = new BarraLivre(0, 0)
                {
                    Papel = TesouraComoModeloLivre.PapelDe(barra.Especie),
                    Grupo = barra.GrupoEfetivo,
                    LiberacoesNoInicio = barra.RotulaNoInicio ? Liberacao.Mz : Liberacao.Nenhuma,
                    LiberacoesNoFim = barra.RotulaNoFim ? Liberacao.Mz : Liberacao.Nenhuma,
                };
                // The bar index is kept so the ceiling load can be applied to it later.
                int no = b.Barra(fet(barra.A, y), fet(barra.B, y), bl);

                // O forro vai pendurado na corda de baixo, entre as paredes; a carga entra depois,
                // pela largura de influência de cada tesoura.
                if (barra.Especie == EspecieDeBarra.BanzoInferior
                    && t.Nos[barra.A].X >= t.Nos[apoios[0]].X - 1e-9 && t.Nos[barra.B].X <= t.Nos[apoios[^1]].X + 1e-9
                    && t.Nos[barra.B].X >= t.Nos[apoios[0]].X - 1e-9 && t.Nos[barra.A].X <= t.Nos[apoios[^1]].X + 1e-9)
                    forro.Add((no, vi));
            }

            // Both supports get the same restraints except the first flag, which only the lower-x
            // wall holds.
            b.Apoio(fet(apoios[0], y), new Apoio3D(true, true, true, true, false, true), true);
            if (apoios.Count > 1)
                b.Apoio(fet(apoios[^1], y), new Apoio3D(false, true, true, true, false, true), true);
        }

        // Uma linha de terças ao comprimento em cada nó de terça da tesoura.
        var caminhoTerca = t.Tercas.Where(k => k >= 0 && k < t.Nos.Count).Distinct().OrderBy(k => t.Nos[k].X).ToList();
        foreach (int k in caminhoTerca)
            b.Linha(fet(k, 0), fet(k, comprimento), ys.Select(y => fet(k, y)), barraTerca);

        int cume = caminhoTerca.OrderByDescending(k => t.Nos[k].Y).First();
        var cumesLaterais = caminhoTerca.Where(k => Math.Abs(t.Nos[k].Y - t.Nos[cume].Y) < 1e-6).OrderBy(k => t.Nos[k].X).ToList();
        bool ambos = aguas == 2 && cumesLaterais.Count == 2;
        // With one slope, or without a pair of ridge purlins, both sides use the single highest
        // purlin node.
        int cumeEsq = ambos ? cumesLaterais[0] : cume;
        int cumeDir = ambos ? cumesLaterais[1] : cume;
        double xDoMeio = (t.Nos[cumeEsq].X + t.Nos[cumeDir].X) / 2;
        // With two ridge purlins at the same height, the rafters must still reach the apex. The
        // apex is taken as the highest truss node within 0.02 m of the midpoint between them.
        int cumeNoMeio = ambos
            ? Enumerable.Range(0, t.Nos.Count).Where(k => Math.Abs(t.Nos[k].X - xDoMeio) < 0.02).MaxBy(k => t.Nos[k].Y)
            : cume;

        // Cada água leva as terças do seu lado, do beiral à cumeeira; é o caminho dos caibros.
        var linhaDeTerca = new List<List<int>>
        {
            caminhoTerca.Where(k => t.Nos[k].X <= t.Nos[cumeEsq].X + 1e-9).ToList(),
        };
        if (aguas == 2)
            linhaDeTerca.Add(caminhoTerca.Where(k => t.Nos[k].X >= t.Nos[cumeDir].X - 1e-9).OrderByDescending(k => t.Nos[k].X).ToList());
        if (ambos)
            foreach (var a in linhaDeTerca)
                a.Add(cumeNoMeio);
        // A rafter or brace line needs two distinct ends, so slopes with fewer than two nodes are
        // dropped.
        linhaDeTerca.RemoveAll(a => a.Count < 2);

        // As pontas dos banzos de cima (com o beiral) fecham cada água na beirada.
        var contas = t.Barras.Where(bq => bq.Especie is EspecieDeBarra.BanzoSuperior)
            .SelectMany(bq => new[] { bq.A, bq.B }).Distinct().OrderBy(k => t.Nos[k].X).ToList();
        if (contas.Count > 0 && linhaDeTerca.Count > 0)
        {
            int pontaEsq = contas[0], pontaDir = contas[^1];
            // The left slope is ordered from eave to ridge, so its outer tip goes at the front.
            if (!linhaDeTerca[0].Contains(pontaEsq))
                linhaDeTerca[0].Insert(0, pontaEsq);
            if (aguas == 2 && linhaDeTerca.Count > 1)
            {
                // The right slope is listed in descending x, so its eave tip also goes at the
                // front. That keeps every slope ordered eave to ridge.
                if (!linhaDeTerca[1].Contains(pontaDir))
                    linhaDeTerca[1].Insert(0, pontaDir);
            }
            else if (!linhaDeTerca[0].Contains(pontaDir))
                linhaDeTerca[0].Add(pontaDir);
        }

        // Os caibros vão entre as tesouras, no espaçamento pedido, sem repetir a posição delas.
        var caibros = new List<double>();
        for (int i = 0; i + 1 < ys.Count; i++)
        {
            var divisao = Montador.Dividir(ys[i], ys[i + 1], v["espacamentoDosCaibros"]);
            // The first and last division points are the truss positions themselves, so they are
            // skipped. For trusses at 0 and 2.5 m with 0.5 m spacing, this leaves rafters at 0.5,
            // 1.0, 1.5 and 2.0 m.
            caibros.AddRange(divisao.Skip(1).Take(divisao.Count - 2));
        }
        foreach (var a in linhaDeTerca)
            foreach (double y in caibros)
                b.Linha(fet(a[0], y), fet(a[^1], y), a.Select(k => fet(k, y)), barraCaibro);

        // O contraventamento é um X em cada água, no primeiro e no último vão entre tesouras.
        if (v["contraventamento"] > 0.5 && ys.Count >= 2)
        {
            b.Grupos.Add(GrupoLivre.PadraoDo(PapelLivre.Contraventamento, "Contraventamento"));
            var barraCruz = new BarraLivre(0, 0) { Papel = PapelLivre.Contraventamento, Grupo = "Contraventamento", SoTracao = true }.Rotulada();
            foreach (var a in linhaDeTerca)
            {
                // With a single bay, the first and last bays are the same pair. Distinct keeps
                // that X from being added twice.
                foreach (var (y0, y1) in new[] { (ys[0], ys[1]), (ys[^2], ys[^1]) }.Distinct())
                {
                    // The two diagonals join the eave and ridge ends of the slope across the bay,
                    // forming the X. The brace bars are pinned and take tension only.
                    b.Barra(fet(a[0], y0), fet(a[^1], y1), barraCruz);
                    b.Barra(fet(a[0], y1), fet(a[^1], y0), barraCruz);
                }
            }
        }

        foreach (var a in linhaDeTerca)
        {
            // The four corners span one slope over the full length, from eave to ridge. The roof
            // loads are spread over this area.
            var nos = new[] { fet(a[0], 0), fet(a[^1], 0), fet(a[^1], comprimento), fet(a[0], comprimento) }
                .Select(b.No).ToList();
            CoberturaDeGaragem.CargasDaCobertura(b, v, nos, Vetor3.EixoY,
                "pesoDaTelha", "Telha cerâmica");
        }

        double pesoDoForro = v["pesoDoForro"];
        if (pesoDoForro > 1e-9)
            foreach (var (no, vi) in forro)
            {
                // This is the tributary width: half the distance to the neighbouring trusses. With
                // trusses at 0, 2.5 and 5 m, the middle one takes 2.5 m and each end one takes
                // 1.25 m. Multiplied by the ceiling weight, this gives the load per metre of
                // chord.
                double area = ((vi + 1 < ys.Count ? ys[vi + 1] : ys[vi]) - (vi > 0 ? ys[vi - 1] : ys[vi])) / 2;
                b.Carga("Forro", TipoDeCarga.Permanente,
                    new CargaNaBarra(no, new Vetor3(0, 0, -pesoDoForro * area), new Vetor3(0, 0, -pesoDoForro * area),
                        ReferenciaDaCarga3D.GlobalNoComprimento));
            }

        return b.Modelo();
    }
}
