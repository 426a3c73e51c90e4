/*
 * Builds a cantilever sliding gate leaf as a free-form model. A rectangular frame runs from x = 0
 * to the leaf's total length, with rail levels between the bottom and top and optional grille
 * bars. Supports sit where the two ground carriages and the top guides are. The posicao parameter
 * slides the carriages along the leaf, so one run checks the closed leaf and another the open one.
 * Edge members get nodes at the carriage positions so the supports land on existing nodes. Closing
 * weight and wind act on the whole leaf area.
 */
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Portão de correr em balanço: a folha corre em dois carrinhos no chão e
/// fica em balanço; o rabo atrás do carrinho de trás é o contrapeso natural.
/// A carga de vento é um pano uniforme na folha — o coeficiente Cf é
/// digitado no parâmetro.
/// </summary>
public sealed class PortaoDeCorrerEmBalanco : ModeloPronto
{
    public override string Chave => "portao-de-correr-balanco";

    public override string Nome => "Portão de correr em balanço";

    public override string Descricao =>
        "Folha sobre dois carrinhos no chão, com o vão inteiro em balanço quando fechada; " +
        "a flecha da ponta e a reação em cada carrinho.";

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        double vao = v["vao"], h = v["altura"], gap = v["entreRoldanas"];
        // The leaf length is the clear span plus the carriage gap plus the tail: with the
        // defaults, 4 + 1.2 + 0.3 = 5.5 m.
        double total = vao + gap + v["rabo"];
        double f = Math.Clamp(v["posicao"], 0, 1);
        // Moves the rear carriage from rabo (closed, f = 0) towards rabo + vao (open, f = 1),
        // clamped so both carriages stay at least 0.05 inside the leaf. With the defaults, f = 0
        // gives xTras = 0.3 and xFrente = 1.5. f = 1 gives 4.3, which is cut to 5.5 − 0.05 − 1.2 =
        // 4.25, so xFrente = 5.45.
        double xTras = Math.Clamp(v["rabo"] + f * vao, 0.05, total - 0.05 - gap);
        double xFrente = xTras + gap;
        // The leaf bottom is 0.08 above z = 0 and its top is at z0 + h.
        const double z0 = 0.08;
        double topo = z0 + h;

        var m = new Montador();
        m.Grupo("Quadro da folha", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        m.Grupo("Travessas", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        if (v["espacamentoDaGrade"] > 1e-9)
            m.Grupo("Grade", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);

        var quadro = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Quadro da folha",
            DivisorDaFlecha = 250 };
        var travessa = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Travessas",
            DivisorDaFlecha = 0 };
        var grade = new BarraLivre(0, 0) { Papel = PapelLivre.Montante, Grupo = "Grade" };
        // The rail levels split the height into travessas + 1 bays: with 2 m and one intermediate
        // rail, the step is 1 m.
        var zsMontantes = Montador.Dividir(z0, topo, h / (v["travessas"] + 1));
        // The first and last grille positions are dropped because the end posts at 0 and total
        // already stand there.
        var gradeX = v["espacamentoDaGrade"] > 1e-9
            ? Montador.Dividir(0, total, v["espacamentoDaGrade"]).Skip(1).SkipLast(1).ToList()
            : new List<double>();
        // as bordas de cima e de baixo ganham nós também nos carrinhos
        var margem = gradeX.Append(xTras).Append(xFrente).ToList();
        // y holds the x of the two leaf ends, where the end posts stand with a node at each rail
        // level.
        var y = new[] { 0.0, total };
        foreach (double x in y)
            m.Linha(new Vetor3(x, 0, z0), new Vetor3(x, 0, topo),
                zsMontantes.Select(z => new Vetor3(x, 0, z)), quadro);
        foreach (double z in zsMontantes)
        {
            // Only the bottom and top levels are frame members carrying the carriage nodes.
            // Intermediate levels are rails with nodes only at the grille bars.
            bool borda = Math.Abs(z - z0) < 1e-9 || Math.Abs(z - topo) < 1e-9;
            var xs = borda ? margem : gradeX;
            m.Linha(new Vetor3(0, 0, z), new Vetor3(total, 0, z),
                xs.Select(x => new Vetor3(x, 0, z)), borda ? quadro : travessa);
        }
        // Each grille bar gets a node at every rail level so it joins each rail it crosses.
        foreach (double x in gradeX)
            m.Linha(new Vetor3(x, 0, z0), new Vetor3(x, 0, topo),
                zsMontantes.Select(z => new Vetor3(x, 0, z)), grade);

        // carrinhos no chão: o de trás segura X, Y e Z; o da frente, Y e Z
        m.Apoio(new Vetor3(xTras, 0, z0), new Apoio3D(true, true, true, false, false, false), true);
        m.Apoio(new Vetor3(xFrente, 0, z0), new Apoio3D(false, true, true, false, false, false), true);
        // guias do topo: seguram a folha só na lateral (Y)
        m.Apoio(new Vetor3(xTras, 0, topo), new Apoio3D(false, true, false, false, false, false), true);
        // The top guides use the nodes at xTras and xFrente that margem put on the top edge.
        m.Apoio(new Vetor3(xFrente, 0, topo), new Apoio3D(false, true, false, false, false, false), true);

        // Both top corners get the tip limit, because either end can be the cantilever tip
        // depending on posicao.
        foreach (double x in new[] { 0.0, total })
            m.LimiteDoNo(new Vetor3(x, 0, topo), v["limiteDaPonta"]);

        // The closing weight and the wind share one panel that covers the whole leaf from z0 to
        // topo.
        var pano = new[] { new Vetor3(0, 0, z0), new Vetor3(total, 0, z0),
            new Vetor3(total, 0, topo), new Vetor3(0, 0, topo) }.Select(m.No).ToList();
        if (v["pesoDoFechamento"] > 1e-9)
            m.Carga("Fechamento", TipoDeCarga.Permanente,
                new PanoDeCarga(pano, v["pesoDoFechamento"]));
        // The wind pushes along +Y, which every carriage and top guide restrains.
        if (v["vento"] > 1e-9)
            m.Carga("Vento", TipoDeCarga.Vento0,
                new PanoDeCarga(pano, v["vento"])
                {
                    Direcao = DirecaoDoPano.Vetor,
                    Vetor = Vetor3.EixoY
                });
        return m.Modelo();
    }

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } = new[]
    {
        new ParametroDoModelo("vao", "Vão livre (m)", 4, 1, 8,
            "o balanço da folha fechada é o vão inteiro"),
        new ParametroDoModelo("altura", "Altura da folha (m)", 2, 0.8, 3),
        new ParametroDoModelo("entreRoldanas", "Distância entre os dois carrinhos (m)", 1.2, 0.4, 3,
            "quanto maior, menor a reação (o braço é maior)"),
        new ParametroDoModelo("rabo", "Rabo da folha atrás do carrinho de trás (m)", 0.3, 0, 2,
            "o contrapeso natural: a folha fechada"),
        new ParametroDoModelo("posicao", "Posição da folha (0 = fechada, 1 = aberta)", 0, 0, 1,
            "0: a ponta avança o vão. 1: o rabo avança vão + rabo para o outro lado. " +
            "Confira as duas — a de maior balanço decide"),
        new ParametroDoModelo("travessas", "Travessas intermediárias", 1, 0, 6),
        new ParametroDoModelo("espacamentoDaGrade", "Espaçamento das barras da grade (m)", 0.12, 0, 0.5,
            "0 = sem grade"),
        new ParametroDoModelo("pesoDoFechamento", "Peso do fechamento (kN/m²)", 0, 0, 1,
            "chapa, lambri; 0 = sem fechamento"),
        new ParametroDoModelo("vento", "Vento na folha, q·Cf (kN/m²)", 0, 0, 3,
            "0 = sem; o coeficiente é digitado"),
        new ParametroDoModelo("limiteDaPonta", "Deslocamento máximo da ponta da folha (mm)", 0, 0, 200,
            "critério do projeto (o que faz a folha raspar no pilar); 0 = não conferir"),
    };
}
