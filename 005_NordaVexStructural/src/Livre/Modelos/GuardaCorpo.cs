/*
 * Builds a railing or grille as a free-form model through a Montador. It places posts along the
 * length and joins their tops with a handrail. When the bottom rail height is above zero it also
 * adds a bottom rail, and vertical bars run between the posts. The fixacao choice decides the
 * supports: either a built-in foot under each post, or fixed points at both ends at the foot,
 * bottom rail and handrail levels. The handrail load is added only after every member exists,
 * because it refers to each handrail member by its index in a snapshot of the model.
 */
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Grade ou guarda-corpo: montantes engastados no piso (ou a grade fixada
/// nos dois lados), corrimão, uma travessa de baixo e barras verticais no
/// espaçamento dado. Carga horizontal no corrimão e vento uniforme na área.
/// </summary>
public sealed class GuardaCorpo : ModeloPronto
{
    public override string Chave => "guarda-corpo";

    public override string Nome => "Grade e guarda-corpo";

    public override string Descricao =>
        "Montantes engastados, corrimão, travessa e barras; a carga horizontal no " +
        "corrimão e a reação na fixação.";

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        double L = v["comprimento"], H = v["altura"];
        // Keeps the bottom rail at least 0.1 below the top so it never meets the handrail: with H
        // = 1.1 and 1.0 asked, zb = 1.0. A zb of 0 means no bottom rail, and its group, nodes,
        // members and supports are all skipped.
        double zb = Math.Min(v["travessaDeBaixo"], H - 0.1);

        var m = new Montador();
        m.Grupo("Montantes", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
        m.Grupo("Corrimão", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
        if (zb > 1e-6)
            m.Grupo("Travessa de baixo", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
        if (v["espacamentoDasBarras"] > 1e-9)
            m.Grupo("Barras", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);

        var montante = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Montantes" };
        var corrimao = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Corrimão" };
        var travBaixo = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Travessa de baixo" };
        var barra = new BarraLivre(0, 0) { Papel = PapelLivre.Montante, Grupo = "Barras" };

        var xsMontantes = Montador.Dividir(0, L, v["modulo"]);
        // Bars within 0.02 of a post are dropped so no bar doubles a post at the same place. A
        // spacing of 0 gives no bars.
        var barras = v["espacamentoDasBarras"] > 1e-9
            ? Montador.Dividir(0, L, v["espacamentoDasBarras"])
                .Where(x => xsMontantes.All(xm => Math.Abs(xm - x) > 0.02)).ToList()
            : new List<double>();

        // The fixacao options are 0 and 1, and 0.5 splits them.
        bool nosLados = v["fixacao"] > 0.5;
        foreach (double x in xsMontantes)
        {
            // Both branches draw the post the same way, with a node at zb only when a bottom rail
            // exists so the rail can join it. Only floor fixing gives the post a built-in foot.
            if (nosLados)
                m.Linha(new Vetor3(x, 0, 0), new Vetor3(x, 0, H),
                    new[] { new Vetor3(x, 0, zb) }.Where(_ => zb > 1e-6), montante);
            else
            {
                m.Linha(new Vetor3(x, 0, 0), new Vetor3(x, 0, H),
                    new[] { new Vetor3(x, 0, zb) }.Where(_ => zb > 1e-6), montante);
                m.Apoio(new Vetor3(x, 0, 0), Apoio3D.Engaste);
            }
            m.LimiteDoNo(new Vetor3(x, 0, H), v["limiteDoTopo"]);
        }
        // When zb is 0, the list 0, zb, H repeats 0, and Distinct keeps a single support there.
        if (nosLados)
        {
            // fixação nos dois lados: no pé, na travessa de baixo e no corrimão
            foreach (double x in new[] { 0.0, L })
            foreach (double z in new[] { 0, zb, H }.Where(z => z >= 0).Distinct())
                m.Apoio(new Vetor3(x, 0, z), Apoio3D.Fixo, true);
        }
        // Each rail gets a node at every post and bar position, so the verticals connect to it
        // instead of crossing it.
        m.Linha(new Vetor3(0, 0, H), new Vetor3(L, 0, H),
            xsMontantes.Concat(barras).Select(x => new Vetor3(x, 0, H)), corrimao);
        if (zb > 1e-6)
            m.Linha(new Vetor3(0, 0, zb), new Vetor3(L, 0, zb),
                xsMontantes.Concat(barras).Select(x => new Vetor3(x, 0, zb)), travBaixo);

        double zInf = zb > 1e-6 ? zb : 0;
        foreach (double x in barras)
        {
            m.Barra(new Vetor3(x, 0, zInf), new Vetor3(x, 0, H), barra);
            // With no bottom rail and posts fixed in the floor, each bar foot gets a fixed
            // support. With side fixing, the bar feet stay free.
            if (zb <= 1e-6 && !nosLados)
                m.Apoio(new Vetor3(x, 0, 0), Apoio3D.Fixo);
        }

        if (v["cargaNoCorrimao"] > 1e-9)
        {
            // Builds the model so far only to read the member order. The index i of each handrail
            // member in that list is how the load names it. The same value at both ends gives a
            // uniform load in global +Y.
            var modInterno = m.Modelo();
            for (int i = 0; i < modInterno.Barras.Count; i++)
            {
                if (modInterno.Barras[i].Grupo != "Corrimão") continue;
                m.Carga("Guarda-corpo", TipoDeCarga.Sobrecarga,
                    new CargaNaBarra(i, new Vetor3(0, v["cargaNoCorrimao"], 0),
                        new Vetor3(0, v["cargaNoCorrimao"], 0),
                        ReferenciaDaCarga3D.GlobalNoComprimento));
            }
        }
        if (v["vento"] > 1e-9)
        {
            // The wind panel spans the whole length from the bars' lower level zInf up to H and
            // pushes along +Y, like the handrail load.
            var pano = new[] { new Vetor3(0, 0, zInf), new Vetor3(L, 0, zInf),
                new Vetor3(L, 0, H), new Vetor3(0, 0, H) }.Select(m.No).ToList();
            m.Carga("Vento", TipoDeCarga.Vento0, new PanoDeCarga(pano, v["vento"])
            {
                Direcao = DirecaoDoPano.Vetor,
                Vetor = Vetor3.EixoY
            });
        }
        return m.Modelo();
    }

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } = new[]
    {
        new ParametroDoModelo("comprimento", "Comprimento (m)", 3, 0.5, 30),
        new ParametroDoModelo("altura", "Altura (m)", 1.1, 0.5, 3),
        new ParametroDoModelo("modulo", "Vão máximo entre montantes (m)", 1.5, 0.3, 4),
        new ParametroDoModelo("espacamentoDasBarras", "Espaçamento das barras verticais (m)", 0.11, 0, 0.5,
            "0 = sem barras"),
        new ParametroDoModelo("travessaDeBaixo", "Altura da travessa de baixo (m)", 0.1, 0, 1),
        new ParametroDoModelo("fixacao", "Fixação", 0, 0, 1,
            Opcoes: new[] { (0.0, "montantes no piso"), (1.0, "travessas nos lados (grade de janela)") },
            Dica: "no piso: os montantes chumbados embaixo (grade, guarda-corpo); " +
                   "nos lados: as travessas chumbadas na parede dos dois lados (grade de janela) — " +
                   "os montantes do meio ficam soltos embaixo"),
        new ParametroDoModelo("cargaNoCorrimao", "Carga horizontal no corrimão (kN/m)", 1, 0, 5,
            "referência a conferir na NBR 14718 (guarda-corpos) — o programa não leu o texto da norma; " +
            "digite o valor do projeto"),
        new ParametroDoModelo("vento", "Vento na grade, q·Cf (kN/m²)", 0, 0, 3,
            "0 = sem; com grade vazada, só a parte cheia da área"),
        new ParametroDoModelo("limiteDoTopo", "Deslocamento máximo do topo (mm)", 0, 0, 100,
            "0 = não conferir (critério do projeto)"),
    };
}
