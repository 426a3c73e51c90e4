using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// Escada de dois lances ligados por um patamar. <c>Forma</c> diz o caminho do
/// segundo lance: o mesmo sentido (corredor reto), uma curva de 90° (em L) ou a
/// volta (em U).
/// </summary>
public sealed class EscadaComPatamar : ModeloPronto
{
    public override string Chave => "escada-patamar";
    public override string Nome => "Escada com patamar";
    public override string Descricao =>
        "Dois lances com patamar: reta, em L ou em U; pilares no patamar.";

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } = new[]
    {
        new ParametroDoModelo("forma", "Forma", 1, 0, 2, "o caminho do segundo lance",
            new[]
            {
                (0.0, "reta (lances em linha)"),
                (1.0, "em L (vira 90°)"),
                (2.0, "em U (volta 180°)"),
            }),
        new ParametroDoModelo("altura", "Altura a vencer (m)", 2.8, 1.0, 8.0),
        new ParametroDoModelo("largura", "Largura de cada lance (m)", 1.0, 0.6, 3.0),
        new ParametroDoModelo("espelho", "Espelho máximo — a altura do degrau (m)", 0.18, 0.12, 0.25),
        new ParametroDoModelo("piso", "Piso — a pisada do degrau (m)", 0.28, 0.2, 0.4),
        new ParametroDoModelo("profundidade", "Profundidade do patamar (m)", 1.0, 0.6, 3.0,
            "na reta e no U, ao longo do lance; no L o patamar é quadrado, do lado da largura"),
        new ParametroDoModelo("vao", "Vão entre os lances, no U (m)", 0.1, 0.0, 1.5),
        new ParametroDoModelo("espelhosNoPrimeiro", "Espelhos no primeiro lance (0 = metade)",
            0, 0, 40, "o patamar fica na altura deles"),
        new ParametroDoModelo("basePilares", "Base dos pilares do patamar", 1, 0, 1,
            "engastada (chapa com quatro chumbadores) trava o patamar de lado; rotulada deixa ele frouxo e pede contraventamento",
            new[] { (0.0, "rotulada"), (1.0, "engastada") }),
        new ParametroDoModelo("sobrecarga", "Sobrecarga de uso (kN/m²)", 3.0, 0.0, 10.0,
            "referência a conferir na NBR 6120 para escadas (o programa não leu o valor no texto da norma) — por m² de planta"),
        new ParametroDoModelo("revestimento", "Peso do piso do degrau e do patamar (kN/m²)", 0.3, 0.0, 2.0,
            "chapa xadrez, grelha, madeira — o peso do material"),
    };

    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        int forma = (int)Math.Round(v["forma"]);
        double H = v["altura"];
        double L = v["largura"];
        double piso = v["piso"];
        double profPata = v["profundidade"];
        double vao = v["vao"];
        // Ceiling picks the fewest risers that keep each one at or below the maximum; the 1e-9
        // keeps an exact quotient from rounding up, so 2.8 / 0.14 gives 20 risers, not 21. At
        // least four risers, so each flight can get two.
        int N = Math.Max(4, (int)Math.Ceiling(H / v["espelho"] - 1e-9));
        int N1 = (int)Math.Round(v["espelhosNoPrimeiro"]);
        // Zero or less means half the risers. The clamp leaves both flights with at least two
        // risers, so L1 and L2 never fall below one tread.
        N1 = Math.Clamp(N1 <= 0 ? N / 2 : N1, 2, N - 2);
        int N2 = N - N1;
        // The landing sits at the top of the first flight's risers: with H = 2.8, N = 16 and N1 =
        // 8, hp = 1.4.
        double hp = H * N1 / N;                  // altura do patamar
        // A flight with n risers has n - 1 treads; the last riser climbs onto the landing or the
        // floor above.
        double L1 = (N1 - 1) * piso;             // extensão do 1º lance
        double L2 = (N2 - 1) * piso;             // extensão do 2º lance

        var m = new Montador();
        m.Grupo("Longarinas", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Degraus", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular);
        m.Grupo("Vigas do patamar", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Travessas do patamar", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular);
        m.Grupo("Pilares do patamar", TiposDePerfil.CaixaDeU | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);

        // ---- a planta de cada lance: origem, sentido, transversal e vão -------
        var lances = new List<(Vetor3 o, Vetor3 u, Vetor3 w, double l, int n, double z0, double subida)>
        {
            // o primeiro sobe ao longo de X, da base até a altura do patamar
            (new(0, 0, 0), Vetor3.EixoX, Vetor3.EixoY, L1, N1, 0, hp),
        };
        // (x0, y0, x1, y1) do patamar — definido por Forma
        (double x0, double y0, double x1, double y1) pata = forma switch
        {
            0 => (L1, 0, L1 + profPata, L),                // reta
            1 => (L1, 0, L1 + L, L),                       // em L: quadrado, do lado da largura
            _ => (L1, 0, L1 + profPata, 2 * L + vao),      // em U: pra trás do que já subiu
        };
        // o segundo, no sentido que Forma pedir
        lances.Add(forma switch
        {
            0 => (new Vetor3(pata.x1, 0, 0), Vetor3.EixoX, Vetor3.EixoY, L2, N2, hp, H - hp),
            1 => (new Vetor3(pata.x0, pata.y1, 0), Vetor3.EixoY, Vetor3.EixoX, L2, N2, hp, H - hp),
            _ => (new Vetor3(pata.x0, L + vao, 0), -Vetor3.EixoX, Vetor3.EixoY, L2, N2, hp, H - hp),
        });

        var longarina = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Longarinas" };
        var degrau = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Degraus" };
        // os nós em que os lances chegam ao patamar, para as vigas de borda dele
        var nosNaBorda = new List<Vetor3>();
        for (int lance = 0; lance < lances.Count; lance++)
        {
            var (o, u, w, l, n, z0, subida) = lances[lance];
            // Maps a plan position (s along the flight, t across it) to a point on the sloped
            // plane, rising linearly from z0 by subida over the length l.
            var em = new Func<double, double, Vetor3>((s, t) =>
                new(o.X + u.X * s + w.X * t, o.Y + u.Y * s + w.Y * t, z0 + s * subida / l));

            // longarinas na borda de cada lado
            var borda = new[] { 0.0, L };
            // Interior tread nodes, one per tread edge after the foot; with n = 8 these are 1..6
            // times the tread depth, and the last edge coincides with the flight's end at l.
            var quinas = Enumerable.Range(1, Math.Max(0, n - 2)).Select(i => i * piso).ToList();
            foreach (var t in borda)
                m.Linha(em(0, t), em(l, t), quinas.Select(s => em(s, t)), longarina);
            // degraus de borda a borda, nos pontos internos do lance
            foreach (double s in quinas)
                m.Barra(em(s, 0), em(s, L), degrau);
            if (lance == 0)
            {
                // o primeiro lance se apoia no chão pelos dois cantos do pé
                m.Apoio(em(0, 0), Apoio3D.Fixo);
                m.Apoio(em(0, L), Apoio3D.Fixo);
                // The flight ends where the landing begins; these nodes are gathered so the
                // landing's edge beams split exactly there and the stringers stay connected.
                nosNaBorda.Add(em(l, 0));
                nosNaBorda.Add(em(l, L));
            }
            else
            {
                nosNaBorda.Add(em(0, 0));
                nosNaBorda.Add(em(0, L));
                // o topo do segundo lance: apoio vertical, travado de lado só em um canto
                bool ePatamarEmY = Math.Abs(u.X) > 0.5;
                bool amarradaPorY = ePatamarEmY;
                m.Apoio(em(l, 0), amarradaPorY ? new Apoio3D(false, true, true, false, false, false) : new Apoio3D(true, false, true, false, false, false));
                m.Apoio(em(l, L), new Apoio3D(false, false, true, false, false, false));
            }
            // a direção do vão do lance, inclinada
            var uh = new Vetor3(u.X * l, u.Y * l, subida).Normalizado();
            // o contorno do lance, para o piso e a sobrecarga por projeção
            var contorno = new[] { em(0, 0), em(l, 0), em(l, L), em(0, L) }.Select(m.No).ToList();
            // Finish and live loads on the flights are applied per unit of plan area and spread
            // along the sloped span direction.
            ImporCargas(m, v, contorno, uh, porProjecao: true);
        }

        // ---- o patamar: vigas de borda, travessas no sentido mais longo e quatro pilares
        var viga = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Vigas do patamar" };
        var travessa = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Travessas do patamar" };
        var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares do patamar" };

        IEnumerable<Vetor3> NosNaBorda(Func<Vetor3, bool> naBorda) => nosNaBorda.Where(naBorda);

        // as travessas dividem o lado mais longo do patamar
        bool patamarAbaixo = pata.y1 - pata.y0 <= pata.x1 - pata.x0;
        var divisoes = patamarAbaixo ? Montador.Dividir(pata.x0, pata.x1, 0.5) : Montador.Dividir(pata.y0, pata.y1, 0.5);
        // Dividir returns both ends; only interior points become cross members, so a short landing
        // may get none.
        var internos = divisoes.Skip(1).Take(divisoes.Count - 2).ToList();
        var vigaX = patamarAbaixo ? internos : new List<double>();    // travessas que correm em Y (nos x)
        var vigaY = patamarAbaixo ? new List<double>() : internos;    // travessas que correm em X (nos y)

        // vigas de borda, de ponta a ponta, com os nós das travessas e dos lances
        m.Linha(new Vetor3(pata.x0, pata.y0, hp), new Vetor3(pata.x1, pata.y0, hp),
            vigaX.Select(x => new Vetor3(x, pata.y0, hp)).Concat(NosNaBorda(p => Math.Abs(p.Y - pata.y0) < 1e-6)), viga);
        m.Linha(new Vetor3(pata.x0, pata.y1, hp), new Vetor3(pata.x1, pata.y1, hp),
            vigaX.Select(x => new Vetor3(x, pata.y1, hp)).Concat(NosNaBorda(p => Math.Abs(p.Y - pata.y1) < 1e-6)), viga);
        m.Linha(new Vetor3(pata.x0, pata.y0, hp), new Vetor3(pata.x0, pata.y1, hp),
            vigaY.Select(y => new Vetor3(pata.x0, y, hp)).Concat(NosNaBorda(p => Math.Abs(p.X - pata.x0) < 1e-6)), viga);
        m.Linha(new Vetor3(pata.x1, pata.y0, hp), new Vetor3(pata.x1, pata.y1, hp),
            vigaY.Select(y => new Vetor3(pata.x1, y, hp)).Concat(NosNaBorda(p => Math.Abs(p.X - pata.x1) < 1e-6)), viga);
        // travessas
        foreach (double x in vigaX)
            m.Barra(new Vetor3(x, pata.y0, hp), new Vetor3(x, pata.y1, hp), travessa);
        foreach (double y in vigaY)
            m.Barra(new Vetor3(pata.x0, y, hp), new Vetor3(pata.x1, y, hp), travessa);
        // The four corners in order give the landing's contour and the column positions, each
        // column rising from the ground to the landing height.
        foreach (var (px, py) in new[] { (pata.x0, pata.y0), (pata.x1, pata.y0), (pata.x1, pata.y1), (pata.x0, pata.y1) })
        {
            m.Barra(new Vetor3(px, py, 0), new Vetor3(px, py, hp), pilar);
            // base engastada ou rotulada, conforme o parâmetro
            m.Apoio(new Vetor3(px, py, 0), v["basePilares"] > 0.5 ? Apoio3D.Engaste : Apoio3D.Fixo);
        }
        // a pisada sobre o patamar: o piso do patamar entra no cálculo
        var contornoP = new[] { new Vetor3(pata.x0, pata.y0, hp), new Vetor3(pata.x1, pata.y0, hp),
            new Vetor3(pata.x1, pata.y1, hp), new Vetor3(pata.x0, pata.y1, hp) }.Select(m.No).ToList();
        // The landing is level, so its load is by true area and spans parallel to the cross
        // members' supports, along the longer side.
        ImporCargas(m, v, contornoP, patamarAbaixo ? Vetor3.EixoX : Vetor3.EixoY, porProjecao: false);
        return m.Modelo();
    }

    private static void ImporCargas(Montador m, IReadOnlyDictionary<string, double> v,
        List<int> contorno, Vetor3 direcao, bool porProjecao)
    {
        // A zero value adds no load case at all rather than an empty one.
        if (v["revestimento"] > 1e-9) m.Carga("Piso dos degraus e do patamar", TipoDeCarga.Permanente,
            new PanoDeCarga(contorno, v["revestimento"]) { PorProjecao = porProjecao, Unidirecional = true, DirecaoDoVao = direcao });
        if (v["sobrecarga"] > 1e-9) m.Carga("Sobrecarga de uso", TipoDeCarga.Sobrecarga,
            new PanoDeCarga(contorno, v["sobrecarga"]) { PorProjecao = porProjecao, Unidirecional = true, DirecaoDoVao = direcao });
    }
}
