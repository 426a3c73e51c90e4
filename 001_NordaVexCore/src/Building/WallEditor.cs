using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// As alças visíveis de uma parede e a regra de arrastar cada uma. O arraste
/// do meio move a parede toda; os vãos ficam onde estavam, limitados ao novo
/// comprimento.
/// </summary>
public static class WallEditor
{
    /// <summary>
    /// The handles sit on the location line, not the axis, so they match what the user drew.
    /// </summary>
    public static IEnumerable<(WallHandle Alca, Point2 Posicao)> Alcas(WallElement parede,
        double metrosPorUnidade)
    {
        (Point2 inicio, Point2 fim) = parede.LinhaDeLocacao(metrosPorUnidade);
        yield return (WallHandle.Inicio, inicio);
        yield return (WallHandle.Meio, inicio.MidPoint(fim));
        yield return (WallHandle.Fim, fim);
    }

    /// <summary>
    /// O novo eixo que o arraste da alça até `destino` daria, sem gravar.
    /// </summary>
    public static (Point2 NovoInicio, Point2 NovoFim) Prever(WallElement parede,
        WallHandle qual, Point2 destino, double metrosPorUnidade)
    {
        (Point2 inicio, Point2 fim) = parede.LinhaDeLocacao(metrosPorUnidade);
        Point2 inicioNovo, fimNovo;
        switch (qual)
        {
            case WallHandle.Inicio:
                (inicioNovo, fimNovo) = (destino, fim);
                break;
            case WallHandle.Fim:
                (inicioNovo, fimNovo) = (inicio, destino);
                break;
            default:
                // O arraste do meio move a parede inteira.
                (inicioNovo, fimNovo) = Deslocar(inicio, fim, destino);
                break;
        }
        (Point2 naLocacaoInicio, Point2 naLocacaoFim) = (inicioNovo, fimNovo);
        // Dragging moves the location line. The axis is rebuilt from it through the wall's
        // justification and thickness, with zero offset.
        return WallElement.EixoDaLocacao(naLocacaoInicio, naLocacaoFim,
            parede.Justificacao, 0, parede.Tipo.EspessuraM, metrosPorUnidade);
    }

    /// <returns>Falso quando o arraste colapsaria a parede, e ela fica como
    /// estava.</returns>
    public static bool Mover(WallElement parede, WallHandle qual, Point2 destino,
        double metrosPorUnidade)
    {
        (Point2 inicioNovo, Point2 fimNovo) = Prever(parede, qual, destino,
            metrosPorUnidade);
        // An axis shorter than 1e-9 would make the direction undefined, so the drag is refused and
        // nothing changes.
        if (inicioNovo.DistanceTo(fimNovo) < 1e-9)
        {
            return false;
        }

        // A posição absoluta de cada vão antes de a parede mudar.
        var onde = parede.Vaos.Select(v => Absoluto(parede, v.Posicao)).ToList();

        parede.Inicio = inicioNovo;
        parede.Fim = fimNovo;
        for (int i = 0; i < parede.Vaos.Count; i++)
        {
            parede.Vaos[i].Posicao = Reposicionar(parede, parede.Vaos[i], onde[i],
                metrosPorUnidade);
        }

        return true;
    }

    /// <summary>
    /// Reencaixa os vãos ao comprimento da parede: cada vão fica onde estava,
    /// limitado para caber inteiro nela, ou no meio quando não cabe.
    /// </summary>
    public static void ReencaixarVaos(WallElement parede, double metrosPorUnidade)
    {
        foreach (OpeningElement vao in parede.Vaos)
        {
            vao.Posicao = Reposicionar(parede, vao, Absoluto(parede, vao.Posicao),
                metrosPorUnidade);
        }
    }

    private static Point2 Absoluto(WallElement parede, double posicao)
    {
        Point2 dir = parede.Direcao;
        return new Point2(parede.Inicio.X + (dir.X * posicao),
            parede.Inicio.Y + (dir.Y * posicao));
    }

    private static double Reposicionar(WallElement parede, OpeningElement vao,
        Point2 ondeEstava, double metrosPorUnidade)
    {
        Point2 dir = parede.Direcao;
        // The old absolute point is projected onto the new wall line, giving its distance from the
        // new start.
        double t = ((ondeEstava.X - parede.Inicio.X) * dir.X)
            + ((ondeEstava.Y - parede.Inicio.Y) * dir.Y);
        // The opening width is in metres and the wall length is in units. The 1e-12 floor avoids
        // dividing by zero.
        double larguraColada = vao.LarguraEfetivaM / Math.Max(metrosPorUnidade, 1e-12);
        // Example: a 5-unit wall and a 1-unit opening clamp the centre to between 0.5 and 4.5. An
        // opening as long as the wall or longer is centred.
        return parede.Comprimento <= larguraColada
            ? parede.Comprimento / 2
            : Math.Clamp(t, larguraColada / 2, parede.Comprimento - (larguraColada / 2));
    }

    internal static (Point2 Inicio, Point2 Fim) Deslocar(Point2 a, Point2 b, Point2 destino)
    {
        Point2 meio = a.MidPoint(b);
        // Shifting both ends by the midpoint's offset keeps the length and direction unchanged.
        double dx = destino.X - meio.X;
        double dy = destino.Y - meio.Y;
        return (new Point2(a.X + dx, a.Y + dy), new Point2(b.X + dx, b.Y + dy));
    }
}

public enum WallHandle
{
    Inicio,
    Meio,
    Fim,
}
