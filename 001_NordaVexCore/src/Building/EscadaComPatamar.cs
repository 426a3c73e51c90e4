using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>Dois lances de escada com um patamar no meio.</summary>
/// <param name="Formato">Em L, virando à esquerda ou à direita, ou em U, voltando sobre si mesma.</param>
/// <param name="Primeiro">O lance de baixo, do piso térreo até o patamar.</param>
/// <param name="Segundo">O lance de cima, do patamar até o piso de cima.</param>
/// <param name="Patamar">Os quatro cantos do patamar no plano, em unidades do desenho, na ordem em que aparecem uns após os outros.</param>
/// <param name="CotaDoPatamarM">Quanto o piso do patamar fica acima do térreo.</param>
/// <param name="EspelhoM">Altura de cada espelho, a mesma nos dois lances.</param>
public sealed record EscadaComPatamar(
    FormatoDaEscada Formato, LanceDaEscada Primeiro, LanceDaEscada Segundo,
    Point2[] Patamar,
    double CotaDoPatamarM, double EspelhoM,
    IReadOnlyList<string> Avisos);

/// <summary>A conta compartilhada da escada com patamar: onde fica o patamar, para onde vai o segundo lance e quantos espelhos cada lance leva.</summary>
public static class EscadaComPatamarBuilder
{
    /// <summary>A folga do olho da escada em U, entre os dois lances, em metros.</summary>
    public const double FolgaDoOlhoM = 0.1;

    /// <param name="pe">Onde a escada começa: o pé, sobre o piso do térreo.</param>
    /// <param name="fimDoPrimeiro">Onde o primeiro lance termina e o patamar começa.</param>
    /// <param name="fimDoSegundo">Para onde o segundo lance aponta e onde ele termina.</param>
    /// <param name="larguraM">A largura de cada lance, em metros reais.</param>
    /// <param name="desnivelTotalM">O desnível até o piso de cima, em metros reais: os dois lances somados.</param>
    /// <param name="metrosPorUnidade">Quantos metros reais uma unidade do desenho tem.</param>
    /// <param name="motivo">Quando não dá para montar, o que falta; a resposta sai nula.</param>
    public static EscadaComPatamar? Montar(
        FormatoDaEscada formato, Point2 pe, Point2 fimDoPrimeiro, Point2 fimDoSegundo,
        double larguraM, double desnivelTotalM, double metrosPorUnidade, out string? motivo)
    {
        // Moves a point along a unit direction by a length in drawing units. Both legs rely on the
        // direction being unit length.
        static Point2 Mais(Point2 ponto, Point2 direcao, double quanto) =>
            new(ponto.X + direcao.X * quanto, ponto.Y + direcao.Y * quanto);

        var comandos = new List<string>();

        motivo = "";
        if (formato == FormatoDaEscada.Reta)
        {
            motivo = "A escada reta não tem patamar.";
            return null;
        }

        // Measured in drawing units, not metres. It is also the divisor that turns the first leg
        // into a unit vector, so zero is rejected before any division.
        double comprimentoDoPrimeiroM = pe.DistanceTo(fimDoPrimeiro);
        if (comprimentoDoPrimeiroM < 1e-9 || metrosPorUnidade < 1e-12)
        {
            motivo = "O primeiro lance não tem comprimento.";
            return null;
        }

        // The landing needs at least two risers on each flight, so fewer than four cannot be
        // split.
        int espelhos = StairBuilder.EspelhosParaOdesnivel(desnivelTotalM);
        if (espelhos < 4)
        {
            motivo = $"Desnível de {desnivelTotalM:0.00} m: poucos degraus para dividir em dois lances com patamar " +
                     "(são precisos pelo menos 4 espelhos).";
            return null;
        }

        // O primeiro lance fica com metade dos espelhos, arredondado para cima.
        int noPrimeiro = (espelhos + 1) / 2;
        // For example, 7 risers give 4 below and 3 above. The first flight always has as many
        // risers as the second, or one more.
        int noSegundo = espelhos - noPrimeiro;
        // Every riser has the same height, so the landing falls exactly on a riser line. For
        // example, 2.80 m over 7 risers gives 0.40 m per riser, with the landing at 1.60 m.
        double espelhoM = desnivelTotalM / espelhos;
        double cotaDoPatamarM = noPrimeiro * espelhoM;

        // Converts metres to drawing units so they can be added to the plan points. With 0.01 m
        // per unit, a 1.20 m width is 120 units.
        double larguraMenosFolgaM = larguraM / metrosPorUnidade;
        double folgaDoOlhoMenosM = FolgaDoOlhoM / metrosPorUnidade;

        // A direção da escada e a sua perpendicular (à esquerda de quem sobe).
        var subida = new Point2(
            (fimDoPrimeiro.X - pe.X) / comprimentoDoPrimeiroM,
            (fimDoPrimeiro.Y - pe.Y) / comprimentoDoPrimeiroM);
        var esquerdaDeSubida = new Point2(-subida.Y, subida.X);

        // A escada vira para o lado da subida em que fica o fim do segundo lance.
        double sinalDaVolta = subida.X * (fimDoSegundo.Y - fimDoPrimeiro.Y) - subida.Y * (fimDoSegundo.X - fimDoPrimeiro.X) >= 0 ? 1 : -1;
        // This is the unit vector toward the turn. Both shapes build the landing and the second
        // flight from it.
        var paraOLado = new Point2(esquerdaDeSubida.X * sinalDaVolta, esquerdaDeSubida.Y * sinalDaVolta);

        Point2 inicioDoSegundo;      // onde o patamar termina e o segundo lance começa
        Point2 fimDoSegundoLado;     // onde o segundo lance termina
        Point2[] patamar;

        if (formato == FormatoDaEscada.EmL)
        {
            // O patamar é um quadrado da largura do lance, na ponta do primeiro, metade para cada lado do eixo.
            Point2 trasDaQuina = Mais(fimDoPrimeiro, paraOLado, -larguraMenosFolgaM / 2);
            Point2 aoLado = Mais(fimDoPrimeiro, paraOLado, larguraMenosFolgaM / 2);
            // The corners go around the square in order, starting from the two on the edge where
            // the first flight arrives.
            patamar = [trasDaQuina, aoLado, Mais(aoLado, subida, larguraMenosFolgaM), Mais(trasDaQuina, subida, larguraMenosFolgaM)];
            // O segundo lance sai do meio do lado do patamar que dá para onde a escada vira.
            inicioDoSegundo = Mais(Mais(fimDoPrimeiro, subida, larguraMenosFolgaM / 2), paraOLado, larguraMenosFolgaM / 2);
            // Only the part of the pointed direction that runs toward the turn counts. A point
            // behind the landing gives zero, which the length check below rejects.
            double alargamentoDoLanceM = System.Math.Max(0, Dot(Sub(fimDoSegundo, inicioDoSegundo), paraOLado));
            fimDoSegundoLado = Mais(inicioDoSegundo, paraOLado, alargamentoDoLanceM);
        }
        else
        {
            // Em U, o patamar atravessa os dois lances e o olho entre eles; o segundo lance volta, ao lado do primeiro.
            Point2 aoLado = Mais(fimDoPrimeiro, paraOLado, -larguraMenosFolgaM / 2);
            // The far edge lies half a width past the axis, plus the second flight's width and the
            // eye gap. The landing therefore spans both flights side by side.
            Point2 doOutroLado = Mais(fimDoPrimeiro, paraOLado, larguraMenosFolgaM / 2 + larguraMenosFolgaM + folgaDoOlhoMenosM);
            patamar = [aoLado, doOutroLado, Mais(doOutroLado, subida, larguraMenosFolgaM), Mais(aoLado, subida, larguraMenosFolgaM)];
            // This is the axis of the second flight: one width plus the eye gap to the side of the
            // first flight's axis.
            inicioDoSegundo = Mais(fimDoPrimeiro, paraOLado, larguraMenosFolgaM + folgaDoOlhoMenosM);
            var paraTras = new Point2(-subida.X, -subida.Y);
            // Only the part of the pointed direction that runs back toward the foot counts. The
            // second flight runs parallel to the first, in the opposite direction.
            double subidaDoLanceM = System.Math.Max(0, Dot(Sub(fimDoSegundo, inicioDoSegundo), paraTras));
            fimDoSegundoLado = Mais(inicioDoSegundo, paraTras, subidaDoLanceM);
        }

        // This rejects a pointed end that lies on the wrong side or has no projection along the
        // second flight's direction.
        if (fimDoSegundoLado.DistanceTo(inicioDoSegundo) < 1e-9)
        {
            motivo = "O segundo lance não tem comprimento: aponte um ponto mais longe, do lado para onde a escada vira.";
            return null;
        }

        return new EscadaComPatamar(
            formato,
            new LanceDaEscada(pe, fimDoPrimeiro, 0, cotaDoPatamarM, noPrimeiro),
            new LanceDaEscada(inicioDoSegundo, fimDoSegundoLado, cotaDoPatamarM, desnivelTotalM - cotaDoPatamarM, noSegundo),
            patamar, cotaDoPatamarM, espelhoM, comandos);
    }

    private static Point2 Sub(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
    private static double Dot(Point2 a, Point2 b) => a.X * b.X + a.Y * b.Y;
}
