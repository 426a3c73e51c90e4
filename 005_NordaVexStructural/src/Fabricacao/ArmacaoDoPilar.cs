using NordaVex.Core.Building;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Fabricacao;

public sealed class ArmacaoDoPilar
{
    public required double B { get; init; }
    public required double H { get; init; }
    public required double Comprimento { get; init; }
    public required double Cobrimento { get; init; }
    public required string Concreto { get; init; }
    public required int Quantidade { get; init; }
    public required IReadOnlyList<PosicaoDeArmadura> Posicoes { get; init; }

    /// <summary>
    /// Toda barra que passa pela seção, com a marca da posição, as coordenadas em metros e a
    /// bitola em milímetros.
    /// </summary>
    public required IReadOnlyList<(string MarcaDaPosicao, double X, double Y, double Bitola)> BarrasNaSecao { get; init; }

    public required double Icamento { get; init; }
    public double VolumeM3 => B * H * Comprimento;
    /// <summary>
    /// Self-weight at 25 kN/m³ of reinforced concrete.
    /// </summary>
    public double PesoKn => VolumeM3 * 25;
    public double MassaDeAcoKg => Posicoes.Sum(p => p.MassaKg);
    /// <summary>
    /// Zero volume gives a rate of zero instead of dividing by zero.
    /// </summary>
    public double TaxaKgPorM3 => VolumeM3 > 1e-9 ? MassaDeAcoKg / VolumeM3 : 0;

    /// <summary>As barras amarradas por grampo: a coordenada em metros e se o grampo atravessa a face H.</summary>
    public IReadOnlyList<(double X, bool Atravessa)> BarrasComGrampo { get; init; } = Array.Empty<(double, bool)>();

    /// <summary>Os avisos da montagem da armação.</summary>
    public List<string> Avisos { get; } = new();

    /// <summary>A forma do cálice do pilar, quando há cálice.</summary>
    public FormaDoCalice? Calice { get; init; }

    /// <summary>
    /// As barras agrupadas por bitola, em ordem crescente, com o comprimento total e a massa de cada uma.
    /// </summary>
    public IReadOnlyList<(double Bitola, double ComprimentoTotalM, double MassaKg)> PorBitola =>
        Posicoes.GroupBy(p => p.DiametroMm).OrderBy(g => g.Key)
                .Select(g => (g.Key, g.Sum(p => p.ComprimentoTotalM), g.Sum(p => p.MassaKg))).ToList();

    /// <summary>
    /// Monta a armação do pilar pré-moldado calculado: longitudinais, estribos, barras construtivas
    /// da face longa, grampos e, havendo cálice, a forma dele. Devolve null se o pilar não é
    /// pré-moldado de concreto ou não tem seção, bitola ou ao menos quatro barras.
    /// </summary>
    public static ArmacaoDoPilar? Montar(GalpaoCalculado c)
    {
        var b = c.Projeto;
        if (b.TipoDePilar != TipoDePilar.PreMoldadoDeConcreto
            || c.SecaoDoPilar is not { } s || c.BitolaDoPilar is not { } bola || c.BarrasDoPilar < 4)
            return null;

        var motivos = new List<string>();
        // o comprimento da peça soma o embutimento no cálice, quando há cálice
        var embutimento = c.DadosDoCalice?.Embutimento ?? 0;
        var comprimento = b.AlturaDoPilarM + embutimento;
        var larguraMm = s.B * 1000;
        var alturaMm = s.H * 1000;
        var recobrimentoMm = s.Cobrimento * 1000;
        var diametroMm = bola.DiametroMm;
        var (diametroEstriboM, espacamentoEstriboM, _) = Nbr6118Column.Estribos(s, bola);
        var diametroEstribo = Math.Round(diametroEstriboM * 1000, 1);
        var espacamentoEstribo = espacamentoEstriboM * 1000;

        // o estribo de até 5 mm é CA-60; o mais grosso, CA-50
        var categoria = diametroEstribo <= 5 + 1e-9
            ? CategoriaDoVergalhao.CA60
            : CategoriaDoVergalhao.CA50;
        double hUsado = comprimento * 1000;
        // Straight bar length is the piece length less cover at each end, rounded by the shared
        // detailing rule.
        var comprimentoReto = NordaVex.Core.Building.RebarDetailing.ArredondarCm(hUsado - 2 * recobrimentoMm);

        // estribos ao longo de todo o comprimento, no espaçamento do dimensionamento
        var estribos = (int)Math.Floor((hUsado - 2 * recobrimentoMm) / espacamentoEstribo + 1e-9) + 1;

        // longitudinais: metade na face de cima da seção e metade na de baixo
        var porFace = c.BarrasDoPilar / 2;

        // a face tem de comportar as barras com o espaçamento mínimo da NBR 6118
        if (porFace > Nbr6118Column.MaximoDeBarrasPorFace(s, bola))
            motivos.Add($"{porFace} barras de ø{diametroMm:0.#} não cabem numa face de {larguraMm / 10:0} cm com o espaçamento mínimo da NBR 6118.");

        var barras = new List<(string MarcaDaPosicao, double X, double Y, double Bitola)>();
        var xs = new List<double>();
        // Shared by both faces, so corner bars of N1 and N3 sit on the same centre lines.
        var passo = recobrimentoMm + diametroEstribo + diametroMm / 2;   // o centro da barra de canto: cobrimento, estribo e meia barra
        for (var k = 0; k < porFace; k++)
        {
            // With a single bar per face it sits at mid-width; otherwise the first and last bars
            // sit on the corner centres and the rest are evenly spaced between them, e.g. 300 mm
            // wide, passo 40 mm and 3 bars give x = 40, 150 and 260 mm.
            var x = porFace == 1 ? larguraMm / 2 : passo + k * (larguraMm - 2 * passo) / (porFace - 1);
            xs.Add(x);
            barras.Add(("N1", x / 1000, passo / 1000, diametroMm));
            barras.Add(("N1", x / 1000, (alturaMm - passo) / 1000, diametroMm));
        }

        var p = new List<PosicaoDeArmadura>
        {
            new("N1", "Longitudinal", diametroMm, c.BarrasDoPilar, comprimentoReto, "reta", 0),
            new("N2", "Estribo", diametroEstribo, estribos, NordaVex.Core.Building.RebarDetailing.ComprimentoDoEstribo(larguraMm, alturaMm, recobrimentoMm, diametroEstribo, categoria),
                $"estribo {larguraMm - 2 * recobrimentoMm:0}×{alturaMm - 2 * recobrimentoMm:0} mm, ganchos a 45°", espacamentoEstribo)
        };

        // barras construtivas de 10 mm na face longa, sem vão maior que o dobro da menor
        // dimensão da seção nem que 40 cm
        var larguraUtil = alturaMm - 2 * passo;
        var espacamentoMaximo = Math.Min(2 * Math.Min(larguraMm, alturaMm), 400);
        // Number of intermediate bars so that no gap exceeds the limit, e.g. larguraUtil 920 mm
        // and limit 400 mm give ceil(2.3) − 1 = 2 bars, three gaps of about 307 mm.
        var qIntermediarias = larguraUtil > espacamentoMaximo + 1e-9 ? (int)Math.Ceiling(larguraUtil / espacamentoMaximo - 1e-9) - 1 : 0;
        var intermediariasDoH = new List<double>();
        if (qIntermediarias > 0)
        {
            for (var k = 1; k <= qIntermediarias; k++)
            {
                var y = passo + k * larguraUtil / (qIntermediarias + 1);
                intermediariasDoH.Add(y);
                barras.Add(("N3", passo / 1000, y / 1000, 10));
                barras.Add(("N3", (larguraMm - passo) / 1000, y / 1000, 10));
            }
            p.Add(new PosicaoDeArmadura("N3", "Construtiva (face longa)", 10,
                2 * qIntermediarias, comprimentoReto, "reta", 0));
        }

        // uma barra intermediária fica protegida pelo canto do estribo se está a até 20 ϕ dele
        // e é uma das duas primeiras daquela ponta; as demais pedem grampo
        var alcanceDoCanto = 20 * diametroEstribo;
        List<(double X, bool Atravessa)> amarradasAqui = new();
        System.Collections.Generic.List<double> DesprotegidasEmFace(System.Collections.Generic.IEnumerable<double> medida, double inicio, double fim, bool atravessaH)
        {
            var sem = new List<double>();
            var lista = medida.OrderBy(cx => cx).ToList();
            for (var k = 0; k < lista.Count; k++)
            {
                var x = lista[k];
                // Rank from each end, so a bar within 20 ϕ of a corner is still tied if two or
                // more bars already stand between it and that corner.
                var emPartida = k + 1;                      // 1ª, 2ª, 3ª... de uma ponta
                var emChegada = lista.Count - k;            // última, penúltima... dela
                var coberta = (x - inicio <= alcanceDoCanto + 1e-9 && emPartida <= 2)
                           || (fim - x <= alcanceDoCanto + 1e-9 && emChegada <= 2);
                if (!coberta)
                {
                    sem.Add(x);
                    // Records every unprotected bar in the result list as a side effect, so the
                    // order of the two face calls decides the order of BarrasComGrampo.
                    amarradasAqui.Add((x / 1000, atravessaH));
                }
            }
            return sem;
        }

        // Only the inner bars of the B face are tested, against the two corner bars as ends; with
        // fewer than three bars per face the list is empty and no N4 ties are made.
        var verticaisDaB = DesprotegidasEmFace(xs.SkipLast(1).Skip(1), xs.FirstOrDefault(), xs.LastOrDefault(), atravessaH: true);
        if (verticaisDaB.Count > 0)
            p.Add(new PosicaoDeArmadura("N4", "Grampo (face B)", diametroEstribo, verticaisDaB.Count * estribos,
                NordaVex.Core.Building.RebarDetailing.ComprimentoDoGrampo(alturaMm - 2 * (recobrimentoMm + diametroEstribo), diametroEstribo, categoria), "grampo com ganchos a 45°", espacamentoEstribo));

        // The long-face bars are measured from the corner-bar centres, so the corner bars
        // themselves count as the ends of this face.
        var verticaisDoH = DesprotegidasEmFace(intermediariasDoH, passo, alturaMm - passo, atravessaH: false);
        if (verticaisDoH.Count > 0)
            p.Add(new PosicaoDeArmadura("N5", "Grampo (face longa)", diametroEstribo, verticaisDoH.Count * estribos,
                NordaVex.Core.Building.RebarDetailing.ComprimentoDoGrampo(larguraMm - 2 * (recobrimentoMm + diametroEstribo), diametroEstribo, categoria), "grampo com ganchos a 45°", espacamentoEstribo));

        // a forma do cálice: oco com 5 cm de folga de cada lado, fundo de 20 cm, a parede de
        // fábrica e a armadura horizontal de cima em cm²
        FormaDoCalice? forma = null;
        if (c.DadosDoCalice is { } cal)
        {
            var internoB = s.B + 0.10;
            var internoH = s.H + 0.10;
            // Rounds the wall up to whole centimetres before the outer size is taken, so the outer
            // dimensions and volume follow the built wall, not the calculated one.
            var parede = FormaDoCalice.ParedeDeFabrica(cal.EspessuraDaParede);
            forma = new FormaDoCalice(internoB, internoH,
                internoB + 2 * parede, internoH + 2 * parede,
                cal.Embutimento, 0.20, parede,
                cal.ArmaduraHorizontalSuperior * 10_000);
        }

        var posicao = new ArmacaoDoPilar
        {
            B = s.B, H = s.H, Comprimento = comprimento, Cobrimento = s.Cobrimento,
            Concreto = b.ConcretoDoPilar.Nome, Quantidade = b.NumeroDePilares, Posicoes = p, BarrasNaSecao = barras,
            Icamento = Math.Round(Nbr9062Precast.PosicaoOtimaDeIcamento(comprimento), 2),
            Calice = forma, BarrasComGrampo = amarradasAqui
        };
        posicao.Avisos.AddRange(motivos);
        // Always added, after the fitting warnings, so every column carries this note even when
        // nothing else is wrong.
        posicao.Avisos.Add("A armação do pilar não adensa os estribos no topo nem no trecho do cálice, e não detalha a armadura do cálice (o cálculo dá a horizontal de cima): confira com o projeto de execução.");
        return posicao;
    }
}
