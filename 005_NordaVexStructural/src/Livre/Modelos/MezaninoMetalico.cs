/*
 * Builds a ready-made steel mezzanine model from the parameter values. Columns stand on a grid at
 * the column positions along both axes. A main beam runs along y on each column line and is split
 * at every secondary-beam position. Secondary beams run along x and are split at the column lines.
 * Floor weight and live load are applied as one-way panels on the floor rectangle at height H.
 */
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Mezanino metálico: pilares em grade, vigas principais (no comprimento) e vigas secundárias (ao longo
/// da largura), com o peso do piso e a sobrecarga de uso em kN/m² sobre o contorno.
/// </summary>
public sealed class MezaninoMetalico : ModeloPronto
{
    public override string Chave => "mezanino-metalico";
    public override string Nome => "Mezanino metálico";
    public override string Descricao => "Pilares em grade, vigas principais e secundárias, o piso e a sobrecarga.";

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        double larg = v["largura"], comp = v["comprimento"], H = v["altura"];
        // A base value above 0.5 is the pinned option (1) and gives Fixo; the default 0 clamps the
        // column feet.
        Apoio3D apoio = v["base"] > 0.5 ? Apoio3D.Fixo : Apoio3D.Engaste;

        var m = new Montador();
        m.Grupo("Pilares", TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Vigas principais", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Vigas secundárias", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);

        var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
        var principal = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas principais" };
        var secundario = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Vigas secundárias" };

        IReadOnlyList<double> xPilares = Montador.Dividir(0, larg, v["vaoX"]);
        IReadOnlyList<double> yPilares = Montador.Dividir(0, comp, v["vaoY"]);
        // The column rows are merged into the secondary positions and sorted, so a secondary beam
        // passes over every column row and the main beams get a node at each column. Union drops
        // only values that are exactly equal.
        IReadOnlyList<double> ySecundarias = Montador.Dividir(0, comp, v["espacamentoDasSecundarias"]).Union(yPilares).OrderBy(y => y).ToList();

        // Pilares em grade e vigas principais ao longo do comprimento.
        foreach (double x in xPilares)
        {
            foreach (double y in yPilares)
            {
                // Each column runs from the ground to the floor level H and gets the chosen
                // support at its foot.
                m.Barra(new Vetor3(x, y, 0), new Vetor3(x, y, H), pilar);
                m.Apoio(new Vetor3(x, y, 0), apoio);
            }
            // There is one main beam per column line, split at every secondary position so that
            // the secondaries frame into it at shared nodes.
            m.Linha(new Vetor3(x, 0, H), new Vetor3(x, comp, H), ySecundarias.Select(y => new Vetor3(x, y, H)), principal);
        }
        // Vigas secundárias ao longo da largura, apoiadas nas principais.
        foreach (double y in ySecundarias)
            m.Linha(new Vetor3(0, y, H), new Vetor3(larg, y, H), xPilares.Select(x => new Vetor3(x, y, H)), secundario);

        // Peso do piso e sobrecarga de uso por m² sobre o contorno do piso.
        var topo = new[] { new Vetor3(0, 0, H), new Vetor3(larg, 0, H), new Vetor3(larg, comp, H), new Vetor3(0, comp, H) };
        // The four floor corners become node indices in order around the rectangle, and both load
        // panels share this list.
        var contorno = topo.Select(m.No).ToList();
        // A value at or below 1e-9 kN/m² is skipped, so a zero entry adds no load. Both panels are
        // one-way with span direction y.
        if (v["pesoDoPiso"] > 1e-9)
            m.Carga("Piso", TipoDeCarga.Permanente, new PanoDeCarga(contorno, v["pesoDoPiso"]) { Unidirecional = true, DirecaoDoVao = Vetor3.EixoY });
        if (v["sobrecarga"] > 1e-9)
            m.Carga("Sobrecarga de uso", TipoDeCarga.Sobrecarga, new PanoDeCarga(contorno, v["sobrecarga"]) { Unidirecional = true, DirecaoDoVao = Vetor3.EixoY });
        return m.Modelo();
    }

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new("largura", "Largura — ao longo das secundárias (m)", 6, 2, 20),
        new("comprimento", "Comprimento — ao longo das principais (m)", 8, 2, 40),
        new("altura", "Altura do piso (m)", 2.8, 2, 6),
        new("vaoX", "Vão máximo entre pilares na largura (m)", 6, 2, 12, "as vigas secundárias vencem este vão"),
        new("vaoY", "Vão máximo entre pilares no comprimento (m)", 4, 2, 10, "as vigas principais vencem este vão"),
        new("espacamentoDasSecundarias", "Espaçamento das vigas secundárias (m)", 1, 0.4, 3, "o vão do piso: chapa xadrez ~0,6 m, painel wall ~1,2 m"),
        new("base", "Base dos pilares", 0, 0, 1, "rotulada pede contraventamento", [(0, "engastada"), (1, "rotulada")]),
        new("pesoDoPiso", "Peso do piso (kN/m²)", 0.5, 0, 5, "chapa, painel wall, steel deck com concreto: digite o do material"),
        new("sobrecarga", "Sobrecarga de uso (kN/m²)", 3, 0, 15, "referência a conferir na NBR 6120 pelo uso (escritório, depósito, arquivo…) — por m²"),
    ];
}
