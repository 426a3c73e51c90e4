using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Sistema de Coordenadas do Usuário (SCU): origem mais ângulo de giro,
/// sempre no plano XY. O SCM é o caso neutro — origem (0, 0), ângulo 0
/// (<see cref="Mundo"/>); <see cref="EhMundo"/> diz se um SCU equivale a ele.
/// </summary>
public readonly record struct SistemaDeCoordenadas(Point2 Origem, double AnguloRad)
{
    /// <summary>O SCM: o mundo mesmo, origem na 0,0 e giro zero — o caso neutro de todo documento.</summary>
    public static readonly SistemaDeCoordenadas Mundo = new(new Point2(0, 0), 0);

    /// <summary>
    /// True quando este SCU é, na prática, a mesma coisa que o SCM — origem em
    /// 0,0 e giro zero.
    /// </summary>
    public bool EhMundo => Math.Abs(AnguloRad) < 1e-12
                           && Math.Abs(Origem.X) < 1e-12
                           && Math.Abs(Origem.Y) < 1e-12;

    /// <summary>De coordenada do mundo (SCM) para este SCU.</summary>
    public Point2 ParaSistema(Point2 mundo)
    {
        var dx = mundo.X - Origem.X;
        var dy = mundo.Y - Origem.Y;
        var c = Math.Cos(AnguloRad);
        var s = Math.Sin(AnguloRad);
        // This translates by the origin, then rotates by the negative angle. For example, at 90°
        // the world offset (0, 1) becomes the local point (1, 0).
        return new Point2(dx * c + dy * s, -dx * s + dy * c);
    }

    /// <summary>De coordenada local deste SCU para o mundo (SCM).</summary>
    public Point2 ParaMundo(Point2 local)
    {
        var c = Math.Cos(AnguloRad);
        var s = Math.Sin(AnguloRad);
        // This is the inverse of ParaSistema: rotate by the angle, then add the origin.
        return new Point2(Origem.X + local.X * c - local.Y * s,
            Origem.Y + local.X * s + local.Y * c);
    }

    /// <summary>
    /// The pt-BR culture gives comma decimals, which is why the coordinates are separated by a
    /// semicolon.
    /// </summary>
    public string Descrever() => EhMundo
        ? "SCM (mundo)"
        : string.Create(System.Globalization.CultureInfo.GetCultureInfo("pt-BR"),
            $"SCU origem ({Origem.X:0.##}; {Origem.Y:0.##}), giro {AnguloRad * 180 / Math.PI:0.##}°");
}
