using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Monta a malha de riscos de um hachurado a partir das <c>Lines</c> de um
/// <see cref="HatchPattern"/>. No DXF a hachura é uma lista de linhas-família
/// definidas em coordenadas próprias; é o leitor que precisa projetar.
///
/// <para><b>Passo a passo:</b></para>
/// <list type="number">
///   <item>gira o espaço de desenho pelo ângulo de cada família, para que as
///   linhas dela fiquem horizontais;</item>
///   <item>leva a origem, o espaçamento entre riscos e o deslocamento ao longo
///   para a escala (<c>* escala</c>);</item>
///   <item>alinha a malha à origem da família;</item>
///   <item>corta cada linha da malha pelo contorno e aplica o tracejado quando
///   ele existe;</item>
///   <item>desgira cada risco para voltar.</item>
/// </list>
/// </summary>
public static class HatchLineBuilder
{
    /// <summary>
    /// Teto de riscos gerados, para que um padrão degenerado - espaçamento
    /// enorme ou escala minúscula - não trave a tela inteira. É só segurança:
    /// nenhum padrão de verdade chega perto.
    /// </summary>
    public const int MaximoDeRiscos = 6000;

    /// <summary>
    /// Gera os riscos de hachura que cabem dentro do <paramref name="contornos"/>.
    /// Cada contorno é uma sequência de pontos fechada implicitamente, em
    /// coordenadas do mundo; o resultado também é em coordenadas do mundo,
    /// pronto para virar polilinhas. Quando <paramref name="escala"/> é zero ou
    /// negativa, assume 1, o que evita a divisão por zero.
    /// <para>
    /// <paramref name="anguloExtraGraus"/> é somado ao ângulo do padrão, o que
    /// permite cruzar o mesmo padrão consigo.
    /// </para>
    /// </summary>
    public static List<(Point2 A, Point2 B)> Gerar(HatchPattern padrao,
        IReadOnlyList<IReadOnlyList<Point2>> contornos, double escala = 1.0, double anguloExtraGraus = 0.0)
    {
        // The result holds world-space pairs, one per stroke; an empty list means there is nothing
        // to draw.
        var saida = new List<(Point2, Point2)>();
        // Solid fills have no stroke families, so they produce no lines here.
        if (padrao.IsSolid || padrao.Lines.Count == 0 || contornos.Count == 0)
        {
            return saida;
        }

        // Any scale at or below 1e-9, including zero and negatives, is treated as 1 so that later
        // divisions by scaled spacing stay finite.
        if (escala <= 1e-9)
        {
            escala = 1.0;
        }

        // Caixa dos contornos em coordenadas do mundo: sem área não há o que
        // hachurar.
        var caixa = BoundingBox.Vazia;
        foreach (var contorno in contornos)
        {
            foreach (var ponto in contorno)
            {
                caixa.Incluir(ponto);
            }
        }

        // A box whose width plus height is below 1e-9 is a point, so there is nothing to hatch.
        if (!caixa.TemConteudo || (caixa.Largura + caixa.Altura) < 1e-9)
        {
            return saida;
        }

        foreach (var familia in padrao.Lines)
        {
            // Families share one output list, so the cap counts strokes across all families, not
            // per family.
            GerarFamilia(familia, contornos, caixa, escala, anguloExtraGraus, saida);
            if (saida.Count >= MaximoDeRiscos)
            {
                break;
            }
        }

        return saida;
    }

    /// <summary>
    /// Monta os riscos de uma família: gira o espaço pelo ângulo dela, cruza a
    /// malha com o contorno, monta os riscos (cada um uma linha, cortada pelo
    /// tracejado quando ele existe) e desgira cada um na hora de guardar.
    /// </summary>
    private static void GerarFamilia(HatchLine familia, IReadOnlyList<IReadOnlyList<Point2>> contornos,
        BoundingBox area, double escala, double anguloExtraGraus, List<(Point2, Point2)> destino)
    {
        // The absolute value lets a negative spacing walk the grid upward like a positive one; the
        // sign is kept separately below for ordering the dash shift.
        double entreEscalado = Math.Abs(familia.DeslocamentoEntre) * escala;
        if (entreEscalado < 1e-9)
        {
            return; // espaçamento zero: nenhuma linha cabe
        }

        // Points are turned by minus the angle so that the family's lines become horizontal; cosO
        // and senO below turn each stroke back.
        double angulo = (familia.AnguloGraus + anguloExtraGraus) * Math.PI / 180.0;
        double cos = Math.Cos(-angulo);
        double sen = Math.Sin(-angulo);

        // Contornos e área passam para o espaço girado, onde as linhas são
        // horizontais.
        var contornosGirados = new List<List<Point2>>(contornos.Count);
        var areaGirada = BoundingBox.Vazia;
        foreach (var contorno in contornos)
        {
            var girado = new List<Point2>(contorno.Count);
            foreach (var ponto in contorno)
            {
                var p = new Point2(ponto.X * cos - ponto.Y * sen, ponto.X * sen + ponto.Y * cos);
                girado.Add(p);
                areaGirada.Incluir(p);
            }

            contornosGirados.Add(girado);
        }

        if (!areaGirada.TemConteudo)
        {
            return;
        }

        // Origem da família também passa pelo espaço girado e pela escala.
        var origem = familia.Origem;
        // The origin is rotated before it is scaled, which matches the contours because rotation
        // and uniform scale commute.
        double ox = (origem.X * cos - origem.Y * sen) * escala;
        double oy = (origem.X * sen + origem.Y * cos) * escala;
        double entre = familia.DeslocamentoEntre * escala;

        // Linhas da malha: a primeira é a linha alinhada à origem logo abaixo do
        // contorno e as seguintes sobem até passar do topo dele.
        double primeiraLinha = Math.Floor((areaGirada.MinY - oy) / entreEscalado) * entreEscalado + oy;
        // Continuing that example with MaxY 20, ceil(13/3) = 5, plus 1 gives 6 lines at 7, 10, 13,
        // 16, 19 and 22. The top one may lie past the contour and then yields no crossings.
        int linhas = (int)Math.Ceiling((areaGirada.MaxY - primeiraLinha) / entreEscalado) + 1;
        // Clamps the count to between 0 and the stroke cap, so a huge box against a tiny spacing
        // cannot loop millions of times.
        if (linhas <= 0 || linhas > MaximoDeRiscos)
        {
            linhas = Math.Min(Math.Max(linhas, 0), MaximoDeRiscos);
        }

        double cosO = Math.Cos(angulo);
        double senO = Math.Sin(angulo);

        // The loop also stops as soon as the shared output reaches the cap, so earlier families
        // can leave no room for this one.
        for (int i = 0; i < linhas && destino.Count < MaximoDeRiscos; i++)
        {
            double y = primeiraLinha + i * entreEscalado;

            // A linha da malha de ordem n tem o tracejado deslocado em n vezes o
            // deslocamento ao longo: o ciclo começa em ox + n*da. Arredondar
            // evita que uma sobra de ponto flutuante mude a ordem.
            long ordem = (long)Math.Round((y - oy) / entre);
            // The dash cycle on line n starts at ox plus n times the scaled along-offset, which
            // staggers the pattern from one line to the next.
            double escorrega = ox + familia.DeslocamentoAoLongo * escala * ordem;

            foreach (var (x1, x2) in CruzamentosNaAltura(contornosGirados, y))
            {
                foreach (var trecho in AplicarTracejado(x1, x2, familia.Tracejado, escala, escorrega))
                {
                    // Both ends share the same grid height y, so each stroke stays parallel to the
                    // family angle after turning back.
                    destino.Add((Desgirar(trecho.X1, y, cosO, senO), Desgirar(trecho.X2, y, cosO, senO)));
                    if (destino.Count >= MaximoDeRiscos)
                    {
                        return;
                    }
                }
            }
        }
    }

    private static Point2 Desgirar(double x, double y, double cos, double sen)
        => new(x * cos - y * sen, x * sen + y * cos);

    /// <summary>
    /// Regra de paridade sobre os lados de todos os contornos juntos: os
    /// cruzamentos são ordenados e emparelhados dois a dois; um número ímpar -
    /// deixado por imprecisão numa quina exata - fica sem par e é descartado.
    /// </summary>
    private static IEnumerable<(double, double)> CruzamentosNaAltura(List<List<Point2>> contornos, double y)
    {
        var xs = new List<double>();
        foreach (var contorno in contornos)
        {
            // Contours with fewer than three points enclose no area and add no crossings.
            int n = contorno.Count;
            if (n < 3)
            {
                continue;
            }

            for (int i = 0; i < n; i++)
            {
                var a = contorno[i];
                // The modulo closes the contour implicitly, from the last point back to the first.
                var b = contorno[(i + 1) % n];
                if (Math.Abs(a.Y - b.Y) < 1e-12)
                {
                    continue; // lado na horizontal nunca cruza uma linha na horizontal
                }

                double minY = Math.Min(a.Y, b.Y);
                double maxY = Math.Max(a.Y, b.Y);
                // The half-open test counts a vertex shared by two edges once, which keeps the
                // crossing count even.
                if (y < minY || y >= maxY)
                {
                    continue; // semiaberto: cada quina é contada por um lado só
                }

                // t is in [0, 1) here because of the range test above, and the denominator is
                // nonzero because horizontal edges were skipped.
                double t = (y - a.Y) / (b.Y - a.Y);
                xs.Add(a.X + t * (b.X - a.X));
            }
        }

        if (xs.Count < 2)
        {
            yield break;
        }

        // Crossings from all contours are pooled before sorting, so holes inside an outer contour
        // become gaps by even-odd parity.
        xs.Sort();
        for (int i = 0; i + 1 < xs.Count; i += 2)
        {
            // Pairs shorter than 1e-9 are dropped, so touching an exact vertex produces no
            // zero-length stroke.
            if (xs[i + 1] - xs[i] > 1e-9)
            {
                yield return (xs[i], xs[i + 1]);
            }
        }
    }

    /// <summary>
    /// Corta um risco cheio em pedaços pelo tracejado. Se a família não define
    /// tracejado, ou o ciclo dele tem comprimento zero, o risco passa inteiro.
    /// Também passa inteiro quando caberiam ciclos demais nele.
    /// <para>
    /// O começo do ciclo não é <paramref name="x1"/> e sim o primeiro múltiplo do
    /// comprimento do ciclo mais o deslocamento da família: assim o tracejado
    /// fica alinhado em cada linha da malha, qualquer que seja o ponto onde o
    /// contorno a corta.
    /// </para>
    /// </summary>
    private static IEnumerable<(double X1, double X2)> AplicarTracejado(double x1, double x2,
        IReadOnlyList<double> tracejado, double escala, double escorrega)
    {
        if (tracejado.Count == 0)
        {
            yield return (x1, x2);
            yield break;
        }

        double ciclo = 0;
        foreach (double elemento in tracejado)
        {
            // Gaps (negative values) and dashes both add their absolute length to the cycle.
            ciclo += Math.Abs(elemento) * escala;
        }

        if (ciclo < 1e-9)
        {
            yield return (x1, x2);
            yield break;
        }

        // Above 20000 cycles in one stroke, the stroke is returned solid to bound the work per
        // stroke.
        if ((x2 - x1) / ciclo > 20000.0)
        {
            yield return (x1, x2);
            yield break;
        }

        // Um ponto do tracejado vira um traço curto de 3% do ciclo, para
        // aparecer na tela.
        double ponto = ciclo * 0.03;

        // Finds the cycle start at or before x1 on the family grid. With x1 10, shift 1 and cycle
        // 4, floor(9/4) = 2, so the start is 9 and the first dash is clipped to begin at 10.
        double baseX = Math.Floor((x1 - escorrega) / ciclo) * ciclo + escorrega;
        while (baseX < x2)
        {
            double posicao = baseX;
            foreach (double elemento in tracejado)
            {
                double comprimento = Math.Abs(elemento) * escala;
                if (Math.Abs(elemento) < 1e-12)
                {
                    // A dot is emitted only when its whole short dash fits inside the stroke; it
                    // is never clipped.
                    if (posicao >= x1 && posicao + ponto <= x2)
                    {
                        yield return (posicao, posicao + ponto);
                    }
                }
                else if (elemento > 0)
                {
                    // Dashes are clipped to [x1, x2], so a dash that straddles the contour is kept
                    // only for its inside part.
                    double a = Math.Max(posicao, x1);
                    double b = Math.Min(posicao + comprimento, x2);
                    if (b - a > 1e-9)
                    {
                        yield return (a, b);
                    }
                }

                // Every element advances the position, including gaps and dots, so the cycle keeps
                // its length.
                posicao += comprimento;
            }

            baseX += ciclo;
        }
    }
}
