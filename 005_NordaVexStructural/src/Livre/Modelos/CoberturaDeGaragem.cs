using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Cobertura de garagem simples (carport): vagas em fila, pórticos com uma ou duas filas de pilares e
/// uma direção só de terças — as placas solares (ou a telha) vão parafusadas em cima delas.
/// </summary>
public sealed class CoberturaDeGaragem : ModeloPronto
{
    public override string Chave => "carport";
    public override string Nome => "Cobertura de garagem (placas solares)";
    public override string Descricao => "Vagas em fila, pórticos com uma ou duas filas de pilares, terças para as placas.";

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        // Telhado em uma água só, subindo no sentido da profundidade (y).
        double largura = System.Math.Round(v["vagas"]) * v["larguraDaVaga"]; // x
        double comprimento = v["profundidade"];                              // y
        double H = v["altura"];
        // Inclinação is entered in percent: 5 becomes 0.05, so over a 5 m depth the high side sits
        // 0.25 m above H.
        double i = v["inclinacao"] / 100.0;
        double H3(double y) => H + i * y;
        // The 0/1 choice parameter is read with a 0.5 threshold, so any value above one half
        // counts as a single central row.
        bool colunas = v["colunas"] > 0.5;

        var m = new Montador();
        m.Grupo("Pilares", TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Vigas", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Terças", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);

        var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
        var viga = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas" };
        var terca = new BarraLivre(0, 0) { Papel = PapelLivre.Terca, Grupo = "Terças" };

        // Frame spacing is whole slots times slot width: 2 slots of 2.5 m give frames at most 5 m
        // apart, and both ends always get a frame.
        IReadOnlyList<double> xPortico = Montador.Dividir(0, largura, System.Math.Round(v["vagasPorPortico"]) * v["larguraDaVaga"]);
        IReadOnlyList<double> yTerca = Montador.Dividir(0, comprimento, v["espacamentoDasTercas"]);
        // With two rows, each column stands in from the edge by the smaller of 0.5 m and a quarter
        // of the depth, so on a 3 m depth it sits 0.5 m in, and short depths never push the two
        // rows past each other.
        double[] yPilares = colunas ? new[] { comprimento / 2 } : new[] { System.Math.Min(0.5, comprimento / 4), comprimento - System.Math.Min(0.5, comprimento / 4) };

        // Pórticos: os pilares de cada linha transversal e a viga que acompanha o telhado de ponta a ponta,
        // com nós nos pilares e nas terças.
        foreach (double x in xPortico)
        {
            foreach (double y in yPilares)
            {
                m.Barra(new Vetor3(x, y, 0), new Vetor3(x, y, H3(y)), pilar);
                m.Apoio(new Vetor3(x, y, 0), Apoio3D.Engaste);
            }
            // Column tops and purlin positions are passed as nodes so the beam is split where
            // columns and purlins meet it; without them the bars would cross without connecting.
            m.Linha(new Vetor3(x, 0, H3(0)), new Vetor3(x, comprimento, H3(comprimento)), yPilares.Concat(yTerca).Select(y => new Vetor3(x, y, H3(y))), viga);
        }

        // Terças: uma linha por terça, na direção das vagas (parafusadas em cima das vigas).
        foreach (double y in yTerca)
            m.Linha(new Vetor3(0, y, H3(y)), new Vetor3(largura, y, H3(y)), xPortico.Select(x => new Vetor3(x, y, H3(y))), terca);

        // Cargas sobre o contorno do telhado.
        var contorno = new[] { new Vetor3(0, 0, H3(0)), new Vetor3(largura, 0, H3(0)), new Vetor3(largura, comprimento, H3(comprimento)), new Vetor3(0, comprimento, H3(comprimento)) }.Select(m.No).ToList();
        // The span direction is Y because the purlins run along X and span between the frames.
        CargasDaCobertura(m, v, contorno, Vetor3.EixoY, "pesoDosPaineis", "Placas solares");

        return m.Modelo();
    }

    /// <summary>Peso da cobertura, sobrecarga (por projeção) e vento de sucção/pressão sobre o contorno, nessa ordem —
    /// as mesmas para a cobertura de garagem e a marquise.
    /// <paramref name="vao"/> é a direção do vão do pano de carga.</summary>
    internal static void CargasDaCobertura(Montador m, IReadOnlyDictionary<string, double> v, List<int> contorno, Vetor3 vao, string chaveDoPeso, string nomeDoPeso)
    {
        // Loads at or below 1e-9 are skipped, so a zero weight creates no empty load case.
        if (v[chaveDoPeso] > 1e-9)
            m.Carga(nomeDoPeso, TipoDeCarga.Permanente, new PanoDeCarga(contorno, v[chaveDoPeso]) { Unidirecional = true, DirecaoDoVao = vao });

        if (v["sobrecarga"] > 1e-9)
            m.Carga("Sobrecarga", TipoDeCarga.Sobrecarga, new PanoDeCarga(contorno, v["sobrecarga"]) { Unidirecional = true, DirecaoDoVao = vao, PorProjecao = true });

        // Vento vertical, para cima (sucção) e para baixo (pressão), em kN/m² (q·Cp); zero = sem carga.
        if (v.TryGetValue("ventoParaCima", out double s) && s > 1e-9)
            m.Carga("Vento (sucção)", TipoDeCarga.Vento0, new PanoDeCarga(contorno, s) { Direcao = DirecaoDoPano.Vetor, Vetor = Vetor3.EixoZ, Unidirecional = true, DirecaoDoVao = vao });
        if (v.TryGetValue("ventoParaBaixo", out double p) && p > 1e-9)
            m.Carga("Vento (pressão)", TipoDeCarga.Vento0, new PanoDeCarga(contorno, p) { Direcao = DirecaoDoPano.Vetor, Vetor = new Vetor3(0, 0, -1), Unidirecional = true, DirecaoDoVao = vao });
    }

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new("vagas", "Vagas", 4, 1, 30),
        new("larguraDaVaga", "Largura de cada vaga (m)", 2.5, 2.2, 3.5),
        new("profundidade", "Profundidade — o comprimento da vaga (m)", 5, 3, 7),
        new("vagasPorPortico", "Vagas entre pórticos", 2, 1, 3, "os pilares ficam a cada tantas vagas"),
        new("altura", "Altura livre no lado baixo (m)", 2.4, 2.1, 4),
        new("inclinacao", "Inclinação ao longo da vaga (%)", 5, 0, 15),
        new("colunas", "Pilares", 0, 0, 1, "uma fila no meio deixa a frente e o fundo livres (o pilar trabalha em 'T')",
            [(0, "duas filas (frente e fundo)"), (1, "uma fila no meio (em T)")]),
        new("espacamentoDasTercas", "Espaçamento das terças (m)", 1.1, 0.5, 2.5, "a largura da placa solar, mais ou menos"),
        new("pesoDosPaineis", "Peso das placas e da fixação (kN/m²)", 0.15, 0, 1, "referência de catálogo (placa de ~22 kg em 2,6 m² mais o perfil de fixação) — confira o da placa usada"),
        new("sobrecarga", "Sobrecarga de cobertura (kN/m²)", 0.25, 0, 3, "NBR 6120 — cobertura sem acesso de público, por m² de projeção"),
        new("ventoParaCima", "Vento de sucção, q·Cp (kN/m²)", 0, 0, 3, "0 = sem; digite q·Cp (cobertura isolada: o coeficiente da NBR 6123 ainda não foi conferido no texto)"),
        new("ventoParaBaixo", "Vento de pressão, q·Cp (kN/m²)", 0, 0, 3, "0 = sem; idem"),
    ];
}
