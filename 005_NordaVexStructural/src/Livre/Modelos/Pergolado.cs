/*
 * Builds the bar model of a pergola from the parameter values. Columns go up from the ground,
 * beams run along the length on top of them, rafters cross the width, and purlins, when enabled,
 * run along the length over the rafters. A cover panel then receives dead, live and wind loads.
 * Montador merges any points closer than 1e-4 into a single node, and Linha splits each bar at the
 * given points that fall within its extent, so members that cross share nodes.
 */
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Pergolado: uma viga do lado <c>x = 0</c>, outra na altura
/// <c>H + i·largura</c> do outro lado, pilares sob as vigas, caibros
/// transversais e, se houver, ripas longitudinais. Duas opções: encostado em
/// parede (do lado <c>x = 0</c> não há viga nem pilar: os caibros descem até
/// a parede e apoiam, rótula) e cobertura (o peso — policarbonato, vidro,
/// telha — e a sobrecarga da NBR 6120 sobre a projeção; o vento é uma sucção
/// com o Cp digitado, porque a tabela da cobertura isolada não foi
/// conferida no texto e não se chuta).
/// </summary>
public sealed class Pergolado : ModeloPronto
{
    public override string Chave => "pergolado";
    public override string Nome => "Pergolado";
    public override string Descricao =>
        "Pilares, vigas, caibros e ripas; isolado ou encostado na parede; com ou sem cobertura.";

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } = new ParametroDoModelo[]
    {
        new("largura", "Largura — vão dos caibros (m)", 4, 1, 20),
        new("comprimento", "Comprimento — ao longo das vigas (m)", 6, 1, 40),
        new("altura", "Altura dos pilares (m)", 2.8, 1.5, 6),
        new("vaoDosPilares", "Vão máximo entre pilares (m)", 3.0, 1.0, 12, "os pilares ficam igualmente espaçados ao longo do comprimento"),
        new("balancoDasVigas", "Balanço das vigas nas pontas (m)", 0.3, 0, 2),
        new("espacamentoDosCaibros", "Espaçamento dos caibros (m)", 0.6, 0.2, 3),
        new("balancoDosCaibros", "Balanço dos caibros (m)", 0.3, 0, 2),
        new("ripas", "Ripas por cima dos caibros", 1, 0, 1, Opcoes: new[] { (0d, "sem ripas"), (1, "com ripas") }),
        new("espacamentoDasRipas", "Espaçamento das ripas (m)", 0.4, 0.1, 2),
        new("inclinacao", "Inclinação ao longo da largura (%)", 0, 0, 30, "a viga do lado x = largura fica mais alta"),
        new("encostado", "Encostado numa parede", 0, 0, 1, "encostado, do lado x = 0 não há viga nem pilar: os caibros apoiam na parede (rótula)", new[] { (0d, "isolado"), (1, "encostado na parede") }),
        new("base", "Base dos pilares", 0, 0, 1, "rotulada pede contraventamento se o pergolado for alto", new[] { (0d, "engastada"), (1, "rotulada (chapa com chumbadores)") }),
        new("pesoDaCobertura", "Peso da cobertura (kN/m²)", 0, 0, 2, "0 = sem cobertura; policarbonato, vidro, telha: digite o peso do material"),
        new("sobrecarga", "Sobrecarga de cobertura (kN/m²)", 0.25, 0, 3, "NBR 6120 — cobertura sem acesso de público, por m² de projeção; só entra havendo cobertura"),
        new("ventoParaCima", "Vento de sucção na cobertura, q·Cp (kN/m²)", 0, 0, 3, "0 = sem; o coeficiente é digitado (a cobertura isolada da NBR 6123 ainda não foi conferida no texto)"),
    };

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        // The slope is turned from a percentage into a fraction: 10% gives i = 0.1, so with L = 4
        // the beam at x = L sits 0.4 m above H.
        double L = v["largura"], C = v["comprimento"], H = v["altura"],
            i = v["inclinacao"] / 100.0;
        double balcoV = v["balancoDasVigas"], balcoC = v["balancoDosCaibros"];
        // The 0/1 options are read as booleans by comparing them with 0.5.
        bool ripas = v["ripas"] > 0.5, encostado = v["encostado"] > 0.5;
        // Option 1 gives the pinned support Fixo for the column bases, and 0 gives a fixed base
        // (Engaste).
        Apoio3D baseApoio = v["base"] > 0.5 ? Apoio3D.Fixo : Apoio3D.Engaste;

        var m = new Montador();
        m.Grupo("Pilares", TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Vigas", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Caibros", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        if (ripas) m.Grupo("Ripas", TiposDePerfil.USimples | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular);

        // A and B are left at 0 here because Montador.Barra replaces them with the real node
        // indexes in each copy.
        var moldePilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
        var moldeViga = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas" };
        var moldeCaibro = new BarraLivre(0, 0) { Papel = PapelLivre.Caibro, Grupo = "Caibros" };
        var moldeRipa = new BarraLivre(0, 0) { Papel = PapelLivre.Ripa, Grupo = "Ripas" };

        // Dividir spaces points evenly and includes both ends. For C = 6 and a 3 m column spacing,
        // n = 2, giving columns at 0, 3 and 6. For a 0.6 m rafter spacing, the small epsilon keeps
        // a floating-point 6/0.6 from rounding up to 11, so n = 10 and there are 11 rafter lines.
        IReadOnlyList<double> pilares = Montador.Dividir(0, C, v["vaoDosPilares"]);
        IReadOnlyList<double> linhas = Montador.Dividir(0, C, v["espacamentoDosCaibros"]);

        // This is the top height at a given x, with the slope acting only across the width.
        double zFrente(double x) => H + i * x;

        // Against a wall, the rafters stop at x = 0 with no overhang and rest on the wall there.
        double xCaibro0 = encostado ? 0 : -balcoC;
        double xCaibro1 = L + balcoC;

        // Purlin positions exclude x = 0 and x = L. For L = 4 and 0.4 m spacing, that leaves the 9
        // positions from 0.4 to 3.6.
        IReadOnlyList<double> caibrosCortados = ripas
            ? Montador.Dividir(0, L, v["espacamentoDasRipas"])
                .Where(x => x > 1e-6 && x < L - 1e-6).ToList()
            : [];

        // Against a wall, only the line at x = L gets a beam and columns.
        double[] linhasVigas = encostado ? new[] { L } : new[] { 0.0, L };
        foreach (double x in linhasVigas)
        {
            foreach (double y in pilares)
            {
                m.Barra(new Vetor3(x, y, 0), new Vetor3(x, y, zFrente(x)), moldePilar);
                // No finds the column's foot node, which was created by the line above, so the
                // support lands on that same node.
                m.Apoio(new Vetor3(x, y, 0), baseApoio);
            }
            // Each beam extends by balcoV past both ends and is cut at every column and rafter
            // line, so rafters meet it at shared nodes.
            m.Linha(new Vetor3(x, -balcoV, zFrente(x)), new Vetor3(x, C + balcoV, zFrente(x)),
                pilares.Concat(linhas).Select(y => new Vetor3(x, y, zFrente(x))), moldeViga);
        }

        // Caibros: cortados nas vigas e nas ripas.
        foreach (double y in linhas)
        {
            var emNos = linhasVigas.Concat(caibrosCortados)
                .Select(x => new Vetor3(x, y, zFrente(x)));
            // Each rafter is cut where it crosses the beams and the purlins. Against a wall, its
            // first node at x = 0 is pinned with semBase set.
            m.Linha(new Vetor3(xCaibro0, y, zFrente(xCaibro0)),
                new Vetor3(xCaibro1, y, zFrente(xCaibro1)), emNos, moldeCaibro);
            // encostado: rótula na parede (o caibro gira, não arranca).
            if (encostado)
                m.Apoio(new Vetor3(0, y, zFrente(0)), Apoio3D.Fixo, semBase: true);
        }
        // Ripas: ao longo do comprimento, sobre os caibros.
        foreach (double x in caibrosCortados)
            m.Linha(new Vetor3(x, 0, zFrente(x)), new Vetor3(x, C, zFrente(x)),
                linhas.Select(y => new Vetor3(x, y, zFrente(x))), moldeRipa);

        // Painel da cobertura, com os nós da sua própria borda.
        var bordaCobertura = new Vetor3[]
        {
            new(xCaibro0, 0, zFrente(xCaibro0)), new(xCaibro1, 0, zFrente(xCaibro1)),
            new(xCaibro1, C, zFrente(xCaibro1)), new(xCaibro0, C, zFrente(xCaibro0)),
        };
        // The corners coincide with the ends of the rafters at y = 0 and y = C, so No reuses those
        // nodes instead of adding new ones.
        List<int> cobertura = bordaCobertura.Select(m.No).ToList();

        // With purlins, the panel spans across them along X. Without purlins, it spans across the
        // rafters along Y.
        var direcaoDoVao = ripas ? Vetor3.EixoX : Vetor3.EixoY;
        // The live load is added only when there is a cover weight, and it is applied per
        // projected area.
        if (v["pesoDaCobertura"] > 1e-9)
        {
            m.Carga("Cobertura", TipoDeCarga.Permanente,
                new PanoDeCarga(cobertura, v["pesoDaCobertura"])
                { Unidirecional = true, DirecaoDoVao = direcaoDoVao });
            if (v["sobrecarga"] > 1e-9)
                m.Carga("Sobrecarga", TipoDeCarga.Sobrecarga,
                    new PanoDeCarga(cobertura, v["sobrecarga"])
                    { Unidirecional = true, DirecaoDoVao = direcaoDoVao, PorProjecao = true });
        }
        // Wind suction is independent of the cover weight and acts along +Z, upward.
        if (v["ventoParaCima"] > 1e-9)
            m.Carga("Vento (sucção)", TipoDeCarga.Vento0,
                new PanoDeCarga(cobertura, v["ventoParaCima"])
                { Direcao = DirecaoDoPano.Vetor, Vetor = Vetor3.EixoZ,
                  Unidirecional = true, DirecaoDoVao = direcaoDoVao });

        return m.Modelo();
    }
}
