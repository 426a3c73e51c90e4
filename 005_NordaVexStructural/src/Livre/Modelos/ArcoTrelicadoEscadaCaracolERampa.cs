/*
 * Builds three ready-made structural models (a trussed arch roof, a spiral staircase and a ramp)
 * by turning each model's named parameters into bars, supports and loads on a Montador and
 * returning its finished model. Each class lists its parameters, and its Montar reads them back by
 * key from the dictionary v. Montar declares member groups first, then one BarraLivre template per
 * role, then places geometry by coordinates. Nodes are always addressed by position: a bar,
 * support or load placed at an existing point lands on that node.
 */
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>Cobertura em arco treliçado: os arcos de banzos paralelos sobre pilares.</summary>
public sealed class ArcoTrelicado : ModeloPronto
{
    public override string Chave => "arco-trelicado";
    public override string Nome => "Cobertura em arco treliçado";
    public override string Descricao => "Quadra, estufa, garagem: arcos de banzos paralelos sobre pilares, com as terças.";

    /// <summary>
    /// The keys here are the names Montar reads from v, so renaming one means changing both places.
    /// </summary>
    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new("vao", "Vão do arco (m)", 20, 8, 40),
        new("flecha", "Flecha — quanto o arco sobe (m)", 4, 1, 12, Dica: "no máximo a metade do vão (o semicírculo)"),
        new("alturaDaTrelica", "Altura da treliça (m)", 0.60, 0.30, 1.50, Dica: "a distância entre os dois banzos"),
        new("comprimento", "Comprimento (m)", 20, 4, 60),
        new("espacamento", "Vão máximo entre arcos (m)", 5, 2, 8),
        new("paineis", "Painéis por arco", 16, 6, 40, Dica: "quantos trechos entre montantes"),
        new("peDireito", "Altura dos pilares (m)", 4, 0, 10, Dica: "0 = o arco nasce no chão (engastado)"),
        new("tercasACada", "Terça a cada quantos nós", 2, 1, 4),
        new("pesoDaCobertura", "Peso da telha (kN/m²)", 0.06, 0, 2, Dica: "telha de aço curva 0,50 mm: 0,06; policarbonato: ~0,05"),
        new("sobrecarga", "Sobrecarga de cobertura (kN/m²)", 0.25, 0, 3, Dica: "NBR 6120 — cobertura sem acesso de público, por m² de projeção"),
        new("ventoParaCima", "Vento de sucção, q·Cp (kN/m²)", 0, 0, 3, Dica: "0 = sem; o coeficiente de cobertura em arco é digitado (a NBR 6123 não foi conferida no texto)"),
    ];

    /// <inheritdoc/>
    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        // The rise is capped at half the span, so the arch is at most a semicircle.
        double vao = v["vao"], flecha = Math.Min(v["flecha"], vao / 2), altura = v["alturaDaTrelica"];
        double comprimento = v["comprimento"], peDireito = v["peDireito"];
        int painéis = (int)Math.Round(v["paineis"]), cada = Math.Max(1, (int)Math.Round(v["tercasACada"]));

        // This is the radius of the circle through both feet and the crown: (L²/4 + f²)/(2f). For
        // span 20 and rise 4: (100 + 16)/8 = 14.5.
        double raio = (vao * vao / 4 + flecha * flecha) / (2 * flecha);      // raio do banzo inferior
        // Because raio·cos α equals raio − flecha, the feet of the lower chord land exactly at
        // height peDireito, on top of the columns. With rise 4 and radius 14.5, the centre sits
        // 10.5 below the supports.
        double zCentro = peDireito + flecha - raio;                           // o centro do arco fica abaixo do apoio
        // For span 20 and radius 14.5, asin(10/14.5) gives about 43.6°. The clamp keeps rounding
        // from pushing the argument past 1 at the semicircle.
        double α = Math.Asin(Math.Clamp(vao / 2 / raio, -1, 1));              // metade do ângulo no centro — o arco É o pedaço de circunferência
        if (flecha > raio) α = Math.PI - α;                                  // (o semicírculo dá 90°)
        // o nó k vai de um pé (π/2+α) ao outro (π/2−α), com o ângulo entre nós CONSTANTE
        double Banda(int k) => Math.PI / 2 + α - 2 * α * k / painéis;
        // At k = 0, cos(π/2 + α) = −sin α, so the lower chord starts at x = 0 and ends at x = vao.
        // The upper chord uses radius raio + altura and so sits radially outside, just beyond both
        // feet.
        Vetor3 No(int k, double y, double raioDeste) => new(vao / 2 + raioDeste * Math.Cos(Banda(k)), y, zCentro + raioDeste * Math.Sin(Banda(k)));

        var m = new Montador();
        m.Grupo("Banzo superior", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        m.Grupo("Banzo inferior", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);
        m.Grupo("Montantes", TiposDePerfil.USimples | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular);
        m.Grupo("Diagonais", TiposDePerfil.USimples | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular);
        m.Grupo("Terças", TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular);

        // The chords are not released, while montantes and diagonals go through RotuladaNoPlano.
        var superior = new BarraLivre(0, 0) { Papel = PapelLivre.Banzo, Grupo = "Banzo superior" };
        var inferior = new BarraLivre(0, 0) { Papel = PapelLivre.Banzo, Grupo = "Banzo inferior" };
        var montante = AuxiliaresDeBarra.RotuladaNoPlano(new BarraLivre(0, 0) { Papel = PapelLivre.Montante, Grupo = "Montantes" });
        var diagonal = AuxiliaresDeBarra.RotuladaNoPlano(new BarraLivre(0, 0) { Papel = PapelLivre.Diagonal, Grupo = "Diagonais" });
        var terça = new BarraLivre(0, 0) { Papel = PapelLivre.Terca, Grupo = "Terças" };

        var eixos = Montador.Dividir(0, comprimento, v["espacamento"]);

        // A column height of 0 or less means no columns, and the arch is fixed directly at its
        // lower-chord feet.
        if (peDireito > 1e-9)
        {
            m.Grupo("Pilares", TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
            // Each column is fixed at the ground and carries an Mz release at its top end, where
            // it meets the arch foot.
            var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares", LiberacoesNoFim = Liberacao.Mz };
            foreach (var y in eixos)
                foreach (var x in new[] { 0, vao })
                {
                    m.Barra(new Vetor3(x, y, 0), new Vetor3(x, y, peDireito), pilar);
                    m.Apoio(new Vetor3(x, y, 0), Apoio3D.Engaste);
                }
        }
        else foreach (var y in eixos)
        {
            m.Apoio(No(0, y, raio), Apoio3D.Engaste);                       // engastado no chão, em cada eixo de pórtico
            m.Apoio(No(painéis, y, raio), Apoio3D.Engaste);
        }

        foreach (var y in eixos)
            for (int k = 0; k <= painéis; k++)
            {
                // The loop runs to k = painéis so that the last montante is placed; the continue
                // then skips the chord segment past the last node.
                m.Barra(No(k, y, raio + altura), No(k, y, raio), montante);                 // montante: do banzo de cima ao de baixo
                if (k == painéis) continue;
                m.Barra(No(k, y, raio + altura), No(k + 1, y, raio + altura), superior);
                m.Barra(No(k, y, raio), No(k + 1, y, raio), inferior);
                // The diagonals mirror about mid-span. With 16 panels, panels 0–7 run from upper k
                // to lower k+1 and panels 8–15 from lower k to upper k+1. With 7 panels, the
                // middle panel (k = 3) takes the first form.
                if (2 * k + 1 <= painéis) m.Barra(No(k, y, raio + altura), No(k + 1, y, raio), diagonal);
                else m.Barra(No(k, y, raio), No(k + 1, y, raio + altura), diagonal);
            }

        // as TERÇAS: linhas de nós no banzo de cima, ao longo do comprimento, de tesoura em tesoura
        var tesouras = Enumerable.Range(0, painéis + 1).Where(k => k % cada == 0 || k == painéis).ToList();
        // Each purlin line is one Linha along y through the upper-chord node of every frame axis.
        // With 16 panels and a purlin every 2 nodes, k = 0, 2, …, 16 gives 9 lines. With 15 panels
        // it gives 0, 2, …, 14, 15, because the last node is always kept.
        foreach (int k in tesouras) m.Linha(No(k, 0, raio + altura), No(k, comprimento, raio + altura), eixos.Select(y => No(k, y, raio + altura)), terça);
        for (int t = 0; t + 1 < tesouras.Count; t++)
        {
            int a1 = tesouras[t], a2 = tesouras[t + 1];
            // Each roof strip is the quadrilateral between two neighbouring purlin lines over the
            // full length. The direction passed next is the chord between them in the plane y = 0,
            // along the arch.
            var cobre = new[] { No(a1, 0, raio + altura), No(a2, 0, raio + altura), No(a2, comprimento, raio + altura), No(a1, comprimento, raio + altura) }.Select(p => m.No(p)).ToList();
            CoberturaDeGaragem.CargasDaCobertura(m, v, cobre, (No(a2, 0, raio + altura) - No(a1, 0, raio + altura)).Normalizado(), "pesoDaCobertura", "Telha");
        }
        return m.Modelo();
    }
}

/// <summary>Escada caracol: uma coluna central, os degraus em balanço girando e a LONGARINA de fora.</summary>
public sealed class EscadaCaracol : ModeloPronto
{
    public override string Chave => "escada-caracol";
    public override string Nome => "Escada caracol";
    public override string Descricao => "Coluna central, degraus em balanço girando e a longarina de fora.";

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new("altura", "Altura a vencer (m)", 2.80, 2, 6),
        new("diametro", "Diâmetro (m)", 1.60, 1, 3),
        new("giro", "Giro total (graus)", 360, 180, 540, Dica: "270 a 360 é o usual por pavimento"),
        new("espelho", "Espelho máximo — a altura do degrau (m)", 0.19, 0.15, 0.24),
        new("longarina", "Longarina de fora", 1.0, 0, 1, Opcoes:               [(0, "sem (degraus só em balanço)"), (1, "com longarina de fora")], Dica: "a barra helicoidal que liga as pontas dos degraus"),
        new("topoPreso", "Topo da coluna", 1.0, 0, 1, Opcoes: [(0, "solto"), (1, "preso na laje")], Dica: "preso na laje (só de lado) ou solto"),
        new("sobrecarga", "Sobrecarga de uso (kN/m²)", 3.0, 0, 10, Dica: "referência a conferir na NBR 6120 para escadas (o programa não leu o valor no texto da norma) — por m² de planta"),
        new("revestimento", "Peso do piso do degrau (kN/m²)", 0.3, 0, 2, Dica: "chapa xadrez, grelha, madeira — o peso do material"),
    ];

    /// <inheritdoc/>
    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        double altura = v["altura"];
        double raio = v["diametro"] / 2, giro = v["giro"] * Math.PI / 180;
        // The 1e-9 keeps an exact ratio such as 2.85/0.19 = 15 from rounding up to 16 through
        // floating error. For 2.80/0.19 ≈ 14.74, the count is 15, so each riser is 0.1867 and each
        // step turns 24° for a full turn.
        int degraus = Math.Max(3, (int)Math.Ceiling(altura / v["espelho"] - 1e-9));
        int n = degraus - 1;                                 // os degraus em balanço (o de cima é a entrada do próximo pavimento)
        double esp = altura / degraus, passo = giro / degraus;

        var m = new Montador();
        m.Grupo("Coluna", TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
        m.Grupo("Degraus", TiposDePerfil.Ue | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular);
        var coluna = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Coluna" };
        var degrau = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Degraus" };

        var pontas = new List<Vetor3>();                     // a longarina liga as PONTAS dos degraus
        // The column nodes are the base, one node per cantilever step height, and the top: n + 2
        // points joined by n + 1 column segments.
        var eixo = new List<Vetor3> { Vetor3.Zero };
        for (int i = 1; i <= n; i++)
        {
            double z = i * esp, θ = i * passo;
            eixo.Add(new Vetor3(0, 0, z));
            // Step i sits at height i·esp and angle i·passo, with i = 1…n. The bottom node (z = 0)
            // and the top node (z = altura) get no step.
            pontas.Add(new Vetor3(raio * Math.Cos(θ), raio * Math.Sin(θ), z));
        }
        eixo.Add(new Vetor3(0, 0, altura));
        for (int i = 0; i + 1 < eixo.Count; i++) m.Barra(eixo[i], eixo[i + 1], coluna);
        m.Apoio(Vetor3.Zero, Apoio3D.Engaste);
        // The top restraint acts only sideways (Ux, Uy), so vertical load still goes down the
        // column to the fixed base.
        if (v["topoPreso"] > 0.5) m.Apoio(new Vetor3(0, 0, altura), new Apoio3D(Ux: true, Uy: true, Uz: false, Rx: false, Ry: false, Rz: false), semBase: true);

        double permanente = v["sobrecarga"], piso = v["revestimento"];
        for (int i = 0; i < n; i++)
        {
            int b = m.Barra(eixo[i + 1], pontas[i], degrau);   // do eixo (apoiado na coluna) à ponta (que é o balanço)
            // The area pressure becomes a line load by multiplying by the outer arc width
            // raio·passo. For radius 0.8 and 24° (0.419 rad), that width is 0.335 m, so 3 kN/m²
            // gives about 1.0 kN/m along the step.
            if (piso > 1e-9) m.Carga("Piso dos degraus", TipoDeCarga.Permanente, new CargaNaBarra(b, Vetor3.Zero, new Vetor3(0, 0, -piso * raio * passo), ReferenciaDaCarga3D.GlobalNoComprimento));
            if (permanente > 1e-9) m.Carga("Sobrecarga de uso", TipoDeCarga.Sobrecarga, new CargaNaBarra(b, Vetor3.Zero, new Vetor3(0, 0, -permanente * raio * passo), ReferenciaDaCarga3D.GlobalNoComprimento));
        }

        if (v["longarina"] > 0.5)
        {
            m.Grupo("Longarina", TiposDePerfil.Ue | TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular);
            var l = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Longarina" };
            // The stringer joins consecutive step tips, giving n − 1 bars. It stops at the first
            // and last steps.
            for (int i = 0; i + 1 < pontas.Count; i++) m.Barra(pontas[i], pontas[i + 1], l);
        }
        return m.Modelo();
    }
}

/// <summary>Rampa: longarinas inclinadas apoiadas em pilares, transversinas e o piso. Não há verificação de NENHUMA
/// norma de acessibilidade — o programa calcula estrutura, e a inclinação máxima da NBR 9050 fica para quem confere.</summary>
public sealed class Rampa : ModeloPronto
{
    public override string Chave => "rampa";
    public override string Nome => "Rampa";
    public override string Descricao => "Longarinas inclinadas sobre pilares, transversinas, piso e guarda-corpo.";

    public override IReadOnlyList<ParametroDoModelo> Parametros { get; } =
    [
        new("comprimento", "Comprimento na horizontal (m)", 6.00, 2, 30),
        new("largura", "Largura (m)", 1.50, 0.9, 3),
        new("inclinacao", "Inclinação (%)", 8.33, 1, 12.5, Dica: "referência: a NBR 9050 limita a rampa acessível em 8,33% (o programa não leu a norma no texto — confira)"),
        new("alturaInicial", "Altura do começo (m)", 0, 0, 6, Dica: "0 = a rampa começa no chão"),
        new("vaoEntrePilares", "Vão máximo entre pilares (m)", 3, 1.5, 8),
        new("espacamentoDasTransversinas", "Espaçamento das transversinas (m)", 1, 0.4, 2),
        new("pesoDoPiso", "Peso do piso (kN/m²)", 0.50, 0, 5, Dica: "chapa xadrez, grade, madeira: o do material"),
        new("sobrecarga", "Sobrecarga de uso (kN/m²)", 3.0, 0, 10, Dica: "referência a conferir na NBR 6120 — por m² de planta"),
        new("guardaCorpo", "Peso do guarda-corpo (kN/m, em cada lado)", 0.30, 0, 2),
    ];

    /// <inheritdoc/>
    protected override ModeloLivre Montar(IReadOnlyDictionary<string, double> v)
    {
        double comprimento = v["comprimento"], largura = v["largura"];
        double inclinação = v["inclinacao"] / 100, h0 = v["alturaInicial"];
        // Below 5 cm of starting height, the ramp is treated as starting on the ground: no column
        // at x = 0, and a pinned support instead.
        bool noChão = h0 < 0.05;                             // sem altura inicial a rampa nasce no chão, sem pilar no começo
        double Cota(double x) => h0 + inclinação * x;
        // This is the sloped length per horizontal metre. At 8.33 % it is √(1 + 0.0833²) ≈ 1.0035.
        double projeção = Math.Sqrt(1 + inclinação * inclinação);

        var m = new Montador();
        m.Grupo("Pilares", TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Longarinas", TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI);
        m.Grupo("Transversinas", TiposDePerfil.Ue | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular);
        var pilar = new BarraLivre(0, 0) { Papel = PapelLivre.Pilar, Grupo = "Pilares" };
        var longarina = new BarraLivre(0, 0) { Papel = PapelLivre.Viga, Grupo = "Longarinas" };
        var transversina = new BarraLivre(0, 0) { Papel = PapelLivre.Travessa, Grupo = "Transversinas" };

        var ape = Montador.Dividir(0, comprimento, v["vaoEntrePilares"]);
        // Only interior division points get columns. The end at x = comprimento is held by the end
        // support below, and the start by either a column or the ground support.
        var pilares = ape.Where(x => x > 1e-9 && x < comprimento - 1e-9).ToList();
        if (!noChão) pilares.Insert(0, 0);
        // Column positions are merged into the crossbeam positions, so every column top coincides
        // with a stringer node that also carries a crossbeam. Union drops exactly repeated values.
        var travessas = Montador.Dividir(0, comprimento, v["espacamentoDasTransversinas"]).Union(ape).OrderBy(x => x).ToList();

        var nos = new[] { 0, largura };                      // uma longarina de cada lado da laje
        foreach (double y in nos)
        {
            m.Linha(new Vetor3(0, y, Cota(0)), new Vetor3(comprimento, y, Cota(comprimento)), travessas.Select(x => new Vetor3(x, y, Cota(x))), longarina);
            foreach (double x in pilares)
            {
                m.Barra(new Vetor3(x, y, 0), new Vetor3(x, y, Cota(x)), pilar);
                // Columns run from z = 0 up to the ramp level at their x, so they grow taller
                // along the slope.
                m.Apoio(new Vetor3(x, y, 0), Apoio3D.Engaste);             // os pilares nascem no CHÃO
            }
            if (noChão) m.Apoio(new Vetor3(0, y, 0), Apoio3D.Fixo);    // o começo no chão, onde a rampa nasce
        }

        // o fim da rampa é apoiado, e as transversinas ligam as duas longarinas em cada travessa
        m.Apoio(new Vetor3(comprimento, 0, Cota(comprimento)), new Apoio3D(Ux: false, Uy: true, Uz: true, Rx: false, Ry: false, Rz: false), semBase: true);
        // Both end nodes are free in Ux and restrain Uz. Only the y = 0 side also restrains Uy, so
        // just one end node takes transverse restraint.
        m.Apoio(new Vetor3(comprimento, largura, Cota(comprimento)), new Apoio3D(Ux: false, Uy: false, Uz: true, Rx: false, Ry: false, Rz: false), semBase: true);
        foreach (double x in travessas) m.Barra(new Vetor3(x, 0, Cota(x)), new Vetor3(x, largura, Cota(x)), transversina);

        // o contorno do piso, pelos quatro cantos
        var contorno = new[] { new Vetor3(0, 0, Cota(0)), new Vetor3(comprimento, 0, Cota(comprimento)), new Vetor3(comprimento, largura, Cota(comprimento)), new Vetor3(0, largura, Cota(0)) }
                          .Select(p => m.No(p)).ToList();
        // The span direction follows the slope (1, 0, inclinação), normalised, so the one-way
        // floor spans between crossbeams along the ramp.
        var vetorDoVao = new Vetor3(1, 0, inclinação).Normalizado();           // o piso é unidirecional: o vão segue a rampa

        if (v["pesoDoPiso"] > 1e-9)
            m.Carga("Piso", TipoDeCarga.Permanente, new PanoDeCarga(contorno, v["pesoDoPiso"]) { Unidirecional = true, DirecaoDoVao = vetorDoVao });
        if (v["sobrecarga"] > 1e-9)
            m.Carga("Sobrecarga de uso", TipoDeCarga.Sobrecarga, new PanoDeCarga(contorno, v["sobrecarga"]) { Unidirecional = true, DirecaoDoVao = vetorDoVao, PorProjecao = true });

        // o guarda-corpo ao longo de cada longarina: metade do vão de cada lado do nó, em kN/m de RAMPA
        if (v["guardaCorpo"] > 1e-9)
            foreach (double y in nos)
                for (int i = 0; i < travessas.Count; i++)
                {
                    double antes = i > 0 ? (travessas[i] - travessas[i - 1]) / 2 : 0;
                    double depois = i + 1 < travessas.Count ? (travessas[i + 1] - travessas[i]) / 2 : 0;
                    // Each node takes half the gap to each neighbour, converted to sloped length.
                    // With crossbeams every 1 m at 8.33 %, an interior node gets 1.0035 m × 0.30 =
                    // 0.301 kN. The two end nodes get only their single half.
                    double deSeguranca = (antes + depois) * projeção;        // a rampa é maior que a projeção: o guarda-corpo segue o comprimento inclinado
                    m.Carga("Guarda-corpo", TipoDeCarga.Permanente,
                        new CargaNoNo(m.No(new Vetor3(travessas[i], y, Cota(travessas[i]))), new Vetor3(0, 0, -v["guardaCorpo"] * deSeguranca), Vetor3.Zero));
                }
        return m.Modelo();
    }
}
