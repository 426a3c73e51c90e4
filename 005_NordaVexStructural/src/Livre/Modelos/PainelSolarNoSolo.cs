using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// Painel solar no solo (usina). A mesa é uma nuvem de módulos inclinada — o que a estrutura
/// do desenhista é: em cada posição ao longo de Y, uma viga inclinada no plano dos módulos,
/// apoiada em dois pilares cravados; e as terças: tubos ao longo de Y, na metade de baixo e na
/// de cima de cada módulo, pontuadas onde as vigas cruzam.
/// Cargas: o peso dos módulos (reta na direção do vão) e o vento nos dois
/// lados — pressão e sucção —, perpendicular ao painel. O usuário confere os coeficientes na
/// norma e o que o fornecedor pede.
public sealed class PainelSolarNoSolo : ModeloPronto
{
    public override string Chave => "solar-no-solo";
    public override string Nome => "Painel solar no solo (usina)";
    public override string Descricao => "Mesas com pilares cravados, vigas inclinadas e as terças dos módulos.";

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new ParametroDoModelo("modulos", "Módulos por fileira (ao longo da mesa)", 10, 2, 40),
        new ParametroDoModelo("fileiras", "Fileiras de módulos (na inclinação)", 2, 1, 4,
            "módulos em retrato, um acima do outro"),
        new ParametroDoModelo("comprimentoDoModulo", "Comprimento do módulo (m)", 2.28, 1.6, 2.6),
        new ParametroDoModelo("larguraDoModulo", "Largura do módulo (m)", 1.13, 0.9, 1.4),
        new ParametroDoModelo("inclinacao", "Inclinação dos módulos (graus)", 20, 0, 40),
        new ParametroDoModelo("alturaLivre", "Altura livre na borda baixa (m)", 0.8, 0.3, 2.5),
        new ParametroDoModelo("vaoEntrePilares", "Vão máximo entre pórticos (m)", 3.5, 2, 6),
        new ParametroDoModelo("mesas", "Quantas mesas", 1, 1, 10),
        new ParametroDoModelo("distanciaEntreMesas", "Distância entre mesas — de frente a frente (m)",
            6, 3, 15),
        new ParametroDoModelo("pesoDosModulos", "Peso dos módulos (kN/m²)", 0.12, 0.05, 0.4,
            "referência de catálogo (módulo de ~28 kg em 2,6 m²) — confira o do módulo usado"),
        new ParametroDoModelo("ventoPressao", "Vento de pressão, q·Cp (kN/m²)", 0.60, 0, 3,
            "referência — o coeficiente de painel solar não foi conferido na NBR 6123; digite q·Cp"),
        new ParametroDoModelo("ventoSuccao", "Vento de sucção, q·Cp (kN/m²)", 0.80, 0, 3,
            "referência, como a pressão"),
    ];

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        // Integer counts arrive as doubles and are rounded, not truncated, so an input of 9.6
        // modules gives 10.
        int modulosPorFileira = (int)Math.Round(v["modulos"]);
        int fileiras = (int)Math.Round(v["fileiras"]);
        int mesas = (int)Math.Round(v["mesas"]);
        double lm = v["comprimentoDoModulo"];
        double wm = v["larguraDoModulo"];
        double th = v["inclinacao"] * Math.PI / 180;
        double hBaixa = v["alturaLivre"];
        // The table width along Y is modules side by side, for example 10 × 1.13 m = 11.3 m; its
        // sloped length is rows × module length, for example 2 × 2.28 m = 4.56 m.
        double largura = modulosPorFileira * wm;
        double comprimento = fileiras * lm;
        double cos = Math.Cos(th), sin = Math.Sin(th);

        // A reta do módulo: s ao longo do vão, que sobe na inclinação.
        Vetor3 No3D(double x0, double s, double y)
            => new(x0 + s * cos, y, hBaixa + s * sin);

        var m = new Montador();
        m.Grupo("Pilares", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Vigas", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        m.Grupo("Terças", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);

        var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
        var viga = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas" };
        var terca = new BarraLivre(0, 0) { Papel = PapelLivre.Terca, Grupo = "Terças" };

        // The frame positions along Y come from Dividir over the full width with the given maximum
        // span; every beam, post and purlin crossing uses these same values.
        var pilaresEm = Montador.Dividir(0, largura, v["vaoEntrePilares"]);
        // Metade de baixo e de cima de cada módulo.
        var metades = Enumerable.Range(0, fileiras)
            .SelectMany(r => new[] { (r + 0.25) * lm, (r + 0.75) * lm }).ToList();
        // The two posts of each frame stand at 20% and 80% of the sloped length, for example 0.91
        // m and 3.65 m for 4.56 m.
        double[] alturasBorda = { 0.2 * comprimento, 0.8 * comprimento };

        for (int m2 = 0; m2 < mesas; m2++)
        {
            // Tables repeat along X only, so the front-to-front distance must exceed the
            // horizontal depth comprimento·cos or tables overlap.
            double x0 = m2 * v["distanciaEntreMesas"];

            // Vigas inclinadas e os pilares cravados sob elas.
            foreach (double y in pilaresEm)
            {
                Vetor3 NoDoPilar(double s) => No3D(x0, s, y);
                // The beam is split at every purlin and post point, so those members share its
                // nodes rather than crossing it unconnected.
                m.Linha(NoDoPilar(0), NoDoPilar(comprimento),
                    metades.Concat(alturasBorda).Select(s => NoDoPilar(s)), viga);
                foreach (double s in alturasBorda)
                {
                    // The post foot is the same point dropped to Z = 0 and fixed, so each post is
                    // vertical and its length depends on where it sits on the slope.
                    var cravado = NoDoPilar(s) with { Z = 0 };   // pé no chão, cravado
                    m.Barra(cravado, NoDoPilar(s), pilar);
                    m.Apoio(cravado, Apoio3D.Engaste);
                }
            }

            // Terças ao longo de Y, nas duas alturas.
            foreach (double s in metades)
            {
                // Each purlin is split at every frame line so it meets the beams at shared nodes.
                m.Linha(No3D(x0, s, 0), No3D(x0, s, largura), pilaresEm.Select(y => No3D(x0, s, y)), terca);
            }

            // Cargas: os quatro cantos do painel.
            var cantos = new[] { m.No(No3D(x0, 0, 0)), m.No(No3D(x0, comprimento, 0)),
                                 m.No(No3D(x0, comprimento, largura)), m.No(No3D(x0, 0, largura)) }.ToList();
            // This is the unit vector up the slope; the one-way load is spread in this span
            // direction, onto the purlins.
            var vaoDir = new Vetor3(cos, 0, sin);
            // This is the slope vector turned 90° in the XZ plane. At 0° it is (0, 0, 1), and at
            // 20° it is about (-0.34, 0, 0.94).
            var normal = new Vetor3(-sin, 0, cos);   // perpendicular ao painel, para cima

            m.Carga("Módulos", TipoDeCarga.Permanente,
                new PanoDeCarga(cantos, v["pesoDosModulos"]) { Unidirecional = true, DirecaoDoVao = vaoDir });
            // A zero wind value adds no load case at all. Pressure and suction are separate cases
            // under the same wind type, pushing into the panel and pulling away from it.
            if (v["ventoPressao"] > 1e-9)
                m.Carga("Vento (pressão)", TipoDeCarga.Vento0,
                    new PanoDeCarga(cantos, v["ventoPressao"]) { Direcao = DirecaoDoPano.Vetor, Vetor = -1 * normal, Unidirecional = true, DirecaoDoVao = vaoDir });
            if (v["ventoSuccao"] > 1e-9)
                m.Carga("Vento (sucção)", TipoDeCarga.Vento0,
                    new PanoDeCarga(cantos, v["ventoSuccao"]) { Direcao = DirecaoDoPano.Vetor, Vetor = normal, Unidirecional = true, DirecaoDoVao = vaoDir });
        }
        return m.Modelo();
    }
}
