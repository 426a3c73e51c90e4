using System.Collections.Generic;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Monta a nuvem de revisão a partir da região marcada em planta: o perímetro do contorno
/// fechado é dividido em trechos de comprimento próximo ao pedido e cada vértice da
/// polilinha recebe a mesma <b>barriga</b> (bulge 0,5), o que faz a linha ondular.
/// <para>
/// Com a barriga constante e os trechos iguais, os arcos saem do mesmo tamanho e todos
/// para o mesmo lado do contorno, que é a aparência de uma nuvem de lápis.</para>
/// </summary>
public static class RevisionCloudBuilder
{
    /// <summary>Teto de arcos, para um contorno grande não virar milhares de arcos minúsculos.</summary>
    public const int MaximoDeArcos = 2000;
    /// <summary>
    /// A bulge is the tangent of a quarter of the arc's included angle, so 0.5 gives about 106
    /// degrees per arc.
    /// </summary>
    private const double Barriga = 0.5;

    /// <summary>
    /// The corners are rebuilt from min and max, so the outline always runs anticlockwise from the
    /// lower-left corner, whichever way the box was dragged.
    /// </summary>
    public static PolylineEntity? Retangular(Point2 a, Point2 b, double comprimentoDoArco, Layer camada)
        => DoContorno(
            new[]
            {
                new Point2(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y)),
                new Point2(System.Math.Max(a.X, b.X), System.Math.Min(a.Y, b.Y)),
                new Point2(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y)),
                new Point2(System.Math.Min(a.X, b.X), System.Math.Max(a.Y, b.Y)),
            },
            comprimentoDoArco, camada);

    /// <summary>
    /// Nuvem ao longo de um contorno fechado qualquer; nulo quando o contorno ou o
    /// comprimento do arco degeneram.
    /// </summary>
    public static PolylineEntity? DoContorno(IReadOnlyList<Point2> contorno, double comprimentoDoArco, Layer camada)
    {
        // A contour needs at least three points, and a non-positive arc length can't set a count.
        if (contorno.Count < 3 || comprimentoDoArco <= 1e-9) return null;

        var perimetro = 0d;
        for (var i = 0; i < contorno.Count; i++) perimetro += contorno[i].DistanceTo(contorno[(i + 1) % contorno.Count]);
        if (perimetro <= 1e-9) return null;

        // For example, a perimeter of 1000 with arc length 30 gives 33 arcs of about 30.30 each. A
        // tiny outline still gets 4 arcs and a huge one stops at MaximoDeArcos.
        var arcos = System.Math.Clamp((int)System.Math.Round(perimetro / comprimentoDoArco), 4, MaximoDeArcos);
        var passo = perimetro / arcos;
        // O sinal do bulge decide o lado da reta para onde a curva cai; ele acompanha o
        // sentido do contorno para os arcos saírem todos para o mesmo lado.
        var meia = AntiHorario(contorno) ? Barriga : -Barriga;

        // A nuvem vai na camada pedida, com a cor dela.
        var polylinha = new PolylineEntity { Layer = camada, Color = camada.Color, IsClosed = true };
        var distancia = 0d;
        // One vertex per arc and none at the full perimeter. The closed polyline's last arc wraps
        // back to the first vertex, so a vertex there would duplicate it.
        for (var i = 0; i < arcos; i++)
        {
            polylinha.Vertices.Add(new PolylineVertex(PontoEm(contorno, distancia), meia));
            distancia += passo;
        }
        return polylinha.Vertices.Count < 3 ? null : polylinha;
    }

    private static Point2 PontoEm(IReadOnlyList<Point2> contorno, double distancia)
    {
        for (var i = 0; i < contorno.Count; i++)
        {
            var de = contorno[i];
            var ate = contorno[(i + 1) % contorno.Count];
            var tamanho = de.DistanceTo(ate);
            // The last edge takes any leftover distance, so rounding in the sum of steps can't run
            // past the end.
            if (distancia <= tamanho || i == contorno.Count - 1)
            {
                // A zero-length edge yields its start point instead of dividing by zero.
                var frac = tamanho > 1e-12 ? System.Math.Clamp(distancia / tamanho, 0d, 1d) : 0d;
                return new Point2(de.X + (ate.X - de.X) * frac, de.Y + (ate.Y - de.Y) * frac);
            }
            distancia -= tamanho;
        }
        return contorno[0];
    }

    /// <summary>Fórmula do laço: soma negativa é sentido anti-horário (y para cima).</summary>
    private static bool AntiHorario(IReadOnlyList<Point2> contorno)
    {
        var soma = 0d;
        for (var i = 0; i < contorno.Count; i++)
        {
            var de = contorno[i];
            var ate = contorno[(i + 1) % contorno.Count];
            // This is the shoelace sum. For the square (0,0),(1,0),(1,1),(0,1) it comes to -2,
            // which is anticlockwise.
            soma += (ate.X - de.X) * (ate.Y + de.Y);
        }
        return soma < 0d;
    }
}
