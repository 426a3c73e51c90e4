using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Escada reta metálica: duas longarinas e os degraus como vigas
/// perpendiculares entre elas, carregados pelo piso do degrau e pela
/// sobrecarga de uso. A escada fica no plano vertical (X, Z); os degraus
/// seguem em Y.
/// </summary>
public sealed class EscadaMetalica : ModeloPronto
{
    public override string Chave => "escada";

    public override string Nome => "Escada metálica";

    public override string Descricao =>
        "Escada reta de um lance: duas longarinas, os degraus, apoiada embaixo e em cima.";

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        double h = v["altura"], b = v["largura"];
        double piso = v["piso"];
        // The number of nodes along the stair is set so no riser exceeds the maximum; there are at
        // least 2 (the ends). Example: 2.8 / 0.18 = 15.6 → 16 risers, n = 17. The 1e-9 keeps an exact
        // quotient from rounding up.
        int n = Math.Max(2, (int)Math.Ceiling(h / v["espelho"] - 1e-9) + 1);
        // There are n − 1 treads between the ends. Example: 16 · 0.28 = 4.48 m horizontal, slope
        // 2.8/4.48 = 0.625.
        double dx = (n - 1) * piso;
        double inclinacao = h / dx;

        var m = new Montador();
        m.Grupo("Longarinas", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular |
            TiposDePerfil.PerfilI);
        m.Grupo("Degraus", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.Cantoneira |
            TiposDePerfil.TuboRetangular);
        var longarina = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Longarinas" };
        var degrau = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Degraus" };

        // Steps only at the n − 2 inner nodes; the ends are support points, not steps.
        var degraus = Enumerable.Range(1, n - 2).Select(k => k * piso).ToList();
        foreach (double y in new[] { 0.0, b })
            m.Linha(new Vetor3(0, y, 0), new Vetor3(dx, y, h),
                degraus.Select(x => new Vetor3(x, y, x * inclinacao)), longarina);
        foreach (double x in degraus)
            m.Barra(new Vetor3(x, 0, x * inclinacao), new Vetor3(x, b, x * inclinacao), degrau);

        m.Apoio(new Vetor3(0, 0, 0), Apoio3D.Fixo);
        m.Apoio(new Vetor3(0, b, 0), Apoio3D.Fixo);
        // em cima: os dois livres em X; só um segura Y
        m.Apoio(new Vetor3(dx, 0, h), new Apoio3D(false, true, true, false, false, false));
        m.Apoio(new Vetor3(dx, b, h), new Apoio3D(false, false, true, false, false, false));

        var pano = new[] { new Vetor3(0, 0, 0), new Vetor3(dx, 0, h), new Vetor3(dx, b, h),
            new Vetor3(0, b, 0) }.Select(m.No).ToList();
        // cargas por área de planta (projeção), unidirecionais na direção da escada
        Vetor3 vaoDaEscada = new Vetor3(dx, 0, h).Normalizado();
        if (v["revestimento"] > 1e-9)
            m.Carga("Piso dos degraus", TipoDeCarga.Permanente,
                new PanoDeCarga(pano, v["revestimento"])
                {
                    PorProjecao = true,
                    Unidirecional = true,
                    DirecaoDoVao = vaoDaEscada
                });
        if (v["sobrecarga"] > 1e-9)
            m.Carga("Sobrecarga de uso", TipoDeCarga.Sobrecarga,
                new PanoDeCarga(pano, v["sobrecarga"])
                {
                    PorProjecao = true,
                    Unidirecional = true,
                    DirecaoDoVao = vaoDaEscada
                });
        return m.Modelo();
    }

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } = new[]
    {
        new ParametroDoModelo("altura", "Altura a vencer (m)", 2.8, 0.5, 6),
        new ParametroDoModelo("largura", "Largura (m)", 1, 0.5, 3),
        new ParametroDoModelo("espelho", "Espelho máximo — a altura do degrau (m)", 0.18, 0.12, 0.25),
        new ParametroDoModelo("piso", "Piso — a pisada do degrau (m)", 0.28, 0.2, 0.4),
        new ParametroDoModelo("sobrecarga", "Sobrecarga de uso (kN/m²)", 3, 0, 10,
            "referência a conferir na NBR 6120 para escadas (o programa não leu o valor no texto da norma) " +
            "— por m² de planta"),
        new ParametroDoModelo("revestimento", "Peso do piso do degrau (kN/m²)", 0.3, 0, 2,
            "chapa xadrez, grelha, madeira — o peso do material"),
    };
}
