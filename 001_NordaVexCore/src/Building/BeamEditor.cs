using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>Alça editada.</summary>
public enum BeamHandle
{
    Inicio,
    Meio,
    Fim,
}

/// <summary>
/// Edita o EIXO da viga por alças.
///
/// As alças de ponta movem só o ponto dela. A do meio desloca a linha inteira,
/// preservando o comprimento.
/// </summary>
public static class BeamEditor
{
    /// <summary>As alças da viga, em planta.</summary>
    public static IEnumerable<(BeamHandle Qual, Point2 Ponto)> Alcas(BeamElement viga)
    {
        yield return (BeamHandle.Inicio, viga.Inicio);
        yield return (BeamHandle.Meio, viga.Inicio.MidPoint(viga.Fim));
        yield return (BeamHandle.Fim, viga.Fim);
    }

    /// <summary>As pontas do eixo se a alça fosse parar em <paramref name="destino"/>.</summary>
    public static (Point2 Inicio, Point2 Fim) Prever(BeamElement viga, BeamHandle qual, Point2 destino)
    {
        switch (qual)
        {
            case BeamHandle.Inicio:
                // An end grip moves only its own point, so the beam's length can change.
                return (destino, viga.Fim);
            case BeamHandle.Fim:
                return (viga.Inicio, destino);
            default:
                // No meio: o eixo inteiro anda, sem mudar de tamanho.
                Point2 centro = viga.Inicio.MidPoint(viga.Fim);
                double dx = destino.X - centro.X;
                double dy = destino.Y - centro.Y;
                // Both ends shift by the same delta, which keeps length and direction. For
                // example, moving the centre from (5,0) to (5,2) takes (0,0)-(10,0) to
                // (0,2)-(10,2).
                return (new Point2(viga.Inicio.X + dx, viga.Inicio.Y + dy),
                        new Point2(viga.Fim.X + dx, viga.Fim.Y + dy));
        }
    }

    /// <summary>
    /// Põe a alça no destino — mas nunca deixa a viga encolher até virar um
    /// ponto.
    /// </summary>
    public static bool Mover(BeamElement viga, BeamHandle qual, Point2 destino)
    {
        (Point2 inicio, Point2 fim) = Prever(viga, qual, destino);
        // A beam shorter than 1e-9 map units is refused, and the beam stays as it was.
        if (inicio.DistanceTo(fim) < 1e-9)
        {
            return false;
        }

        // Both ends are set together, only after the length check.
        viga.Inicio = inicio;
        viga.Fim = fim;
        return true;
    }
}
