/*
 * Builds a ready-made facade canopy model from the parameter values. Beams leave the wall at x =
 * 0, one at each position along the facade (y), and the roof drops linearly as it moves out. A
 * beam either is clamped to the wall or rests on a pinned wall support with a tie running from its
 * tip back up to the wall. Purlins run along y across the beams and share nodes with them. The
 * roof-rectangle loads go through the routine shared with the carport model.
 */
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Marquise de fachada: vigas saindo da parede, em balanço ou com um tirante até ela, e as terças
/// por cima delas para a cobertura.
/// </summary>
public sealed class Marquise : ModeloPronto
{
    public override string Chave => "marquise";
    public override string Nome => "Marquise";
    public override string Descricao => "Vigas em balanço da parede (ou com tirante), terças e a cobertura.";

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        // Cobertura inclinada para fora da fachada (cai a partir de H).
        double balanco = v["balanco"];     // eixo x
        double comprimento = v["comprimento"]; // eixo y
        double H = v["altura"];
        double i = v["inclinacao"] / 100.0;
        // Roof height at distance x from the wall: with altura 3 and inclinacao 5, i = 0.05, so
        // the tip of a 1.5 m overhang sits at 3 − 0.05·1.5 = 2.925 m.
        double H3(double x) => H - i * x;
        bool tirante = v["sustentacao"] > 0.5;

        var m = new Montador();
        m.Grupo("Vigas", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Terças", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        // The tie group is registered only when the tie option is chosen; tirante3 is built either
        // way but is used only inside the tie branch below.
        if (tirante)
            m.Grupo("Tirantes", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);

        var viga = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas" };
        var terca = new BarraLivre(0, 0) { Papel = PapelLivre.Terca, Grupo = "Terças" };
        var tirante3 = new BarraLivre(0, 0) { Papel = PapelLivre.Tirante, Grupo = "Tirantes" };

        // The purlin positions also serve as intermediate nodes on every beam, so the purlins laid
        // along y meet the beams at shared nodes.
        IReadOnlyList<double> yVigas = Montador.Dividir(0, comprimento, v["vaoEntreVigas"]);
        IReadOnlyList<double> xTerca = Montador.Dividir(0, balanco, v["espacamentoDasTercas"]);

        foreach (double y in yVigas)
        {
            m.Linha(new Vetor3(0, y, H3(0)), new Vetor3(balanco, y, H3(balanco)), xTerca.Select(x => new Vetor3(x, y, H3(x))), viga);
            // With a tie, the wall end gets a Fixo support and the tie takes the moment; without
            // one, the beam is clamped (Engaste) as a true cantilever.
            m.Apoio(new Vetor3(0, y, H3(0)), tirante ? Apoio3D.Fixo : Apoio3D.Engaste, true);
            if (tirante)
            {
                // The tie's wall end sits straight above the beam root, alturaDoTirante over
                // H3(0), and gets its own Fixo support.
                var pontaTirante = new Vetor3(0, y, H3(0) + v["alturaDoTirante"]);
                m.Barra(new Vetor3(balanco, y, H3(balanco)), pontaTirante, tirante3);
                m.Apoio(pontaTirante, Apoio3D.Fixo, true);
            }
        }

        // Terças ao longo do y, parafusadas em cima das vigas.
        foreach (double x in xTerca)
            m.Linha(new Vetor3(x, 0, H3(x)), new Vetor3(x, comprimento, H3(x)), yVigas.Select(y => new Vetor3(x, y, H3(x))), terca);

        // The corners are listed in order around the roof rectangle and turned into node indices
        // for the load panels.
        var contorno = new[] { new Vetor3(0, 0, H3(0)), new Vetor3(balanco, 0, H3(balanco)), new Vetor3(balanco, comprimento, H3(balanco)), new Vetor3(0, comprimento, H3(0)) }.Select(m.No).ToList();
        // The load span direction passed here is x. This model has no ventoParaBaixo parameter, so
        // that lookup fails and only weight, live load and suction can be applied.
        CoberturaDeGaragem.CargasDaCobertura(m, v, contorno, Vetor3.EixoX, "pesoDaCobertura", "Cobertura");

        return m.Modelo();
    }

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new("balanco", "Balanço — o quanto sai da parede (m)", 1.5, 0.5, 4),
        new("comprimento", "Comprimento ao longo da fachada (m)", 4, 1, 30),
        new("altura", "Altura da fixação na parede (m)", 3, 2, 8),
        new("vaoEntreVigas", "Vão máximo entre vigas (m)", 1.5, 0.5, 4),
        new("inclinacao", "Caimento para fora (%)", 5, 0, 30),
        new("sustentacao", "Sustentação", 0, 0, 1, "a barra inclinada tira o momento da fixação na parede (é tubo: na sucção do vento ela comprime); o balanço engastado pede chumbação para momento",
            [(0, "balanço engastado na parede"), (1, "viga apoiada e tirante até a parede")]),
        new("alturaDoTirante", "Altura do tirante acima da viga, na parede (m)", 1, 0.3, 3),
        new("espacamentoDasTercas", "Espaçamento das terças (m)", 0.8, 0.3, 2),
        new("pesoDaCobertura", "Peso da cobertura (kN/m²)", 0.15, 0, 2, "policarbonato, vidro, telha: digite o peso do material"),
        new("sobrecarga", "Sobrecarga de cobertura (kN/m²)", 0.25, 0, 3, "NBR 6120 — cobertura sem acesso de público, por m² de projeção"),
        new("ventoParaCima", "Vento de sucção, q·Cp (kN/m²)", 0, 0, 3, "0 = sem; digite q·Cp (marquise: o coeficiente da NBR 6123 ainda não foi conferido no texto)"),
    ];
}
