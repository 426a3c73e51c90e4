namespace NordaVex.Core.Geometry;

/// <summary>
/// Transformação afim 2D como matriz [[A,C,Tx],[B,D,Ty],[0,0,1]]. A matriz era
/// soltinha no código; empacotar permite compor (ex.: uma seção cortada por um
/// eixo rotacionado é janela∘rotação) e inverter de forma canônica.
/// </summary>
public readonly struct Transform2
{
    public double A { get; }
    public double B { get; }
    public double C { get; }
    public double D { get; }
    public double Tx { get; }
    public double Ty { get; }

    public Transform2(double a, double b, double c, double d, double tx, double ty)
    {
        A = a; B = b; C = c; D = d; Tx = tx; Ty = ty;
    }

    public static Transform2 Identity => new(1, 0, 0, 1, 0, 0);

    public static Transform2 Translation(double dx, double dy)
        => new(1, 0, 0, 1, dx, dy);

    /// <summary>Rotação de <paramref name="angulo"/> ao redor de <paramref name="centro"/>.</summary>
    public static Transform2 Rotation(Point2 centro, double angulo)
    {
        // The translation keeps the centre fixed. For example, centre (1,0) at 90° gives tx = 1,
        // ty = -1, and Apply maps (1,0) back to (1,0).
        double c = Math.Cos(angulo), s = Math.Sin(angulo);
        return new Transform2(
            a: c, b: s, c: -s, d: c,
            tx: centro.X - centro.X * c + centro.Y * s,
            ty: centro.Y - centro.X * s - centro.Y * c);
    }

    /// <summary>Escala ao redor de <paramref name="centro"/> (espelha se negativo).</summary>
    public static Transform2 Scaling(Point2 centro, double sx, double sy)
        => new(sx, 0, 0, sy, centro.X - centro.X * sx, centro.Y - centro.Y * sy);

    /// <summary>Espelho pela reta definida por dois pontos.</summary>
    public static Transform2 Mirror(Point2 a, Point2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double n = Math.Sqrt(dx * dx + dy * dy);
        // Two coincident points define no line. Returning Identity avoids dividing by zero and
        // producing NaNs.
        if (n < 1e-12) return Identity;
        double cos = dx / n, sin = dy / n;

        // This is the reflection matrix in double-angle form: m11 = cos 2θ, m12 = sin 2θ. Its
        // determinant is always -1, so the result flips orientation.
        double m11 = cos * cos - sin * sin;
        double m12 = 2 * cos * sin;
        return new Transform2(
            a: m11, b: m12, c: m12, d: -m11,
            tx: a.X - a.X * m11 - a.Y * m12,
            ty: a.Y - a.X * m12 + a.Y * m11);
    }

    public Point2 Apply(Point2 p)
        => new(A * p.X + C * p.Y + Tx, B * p.X + D * p.Y + Ty);

    /// <summary>Aplica só a linear a um vetor (sem translação) — ângulos, direções.</summary>
    public Point2 ApplyDirection(Point2 v)
        => new(A * v.X + C * v.Y, B * v.X + D * v.Y);

    public double Determinant => A * D - B * C;
    /// <summary>
    /// This is the mean length of the two mapped axes. Non-uniform scale 2 by 4 reports 3, so it is
    /// only exact for uniform scale.
    /// </summary>
    public double AverageScale => (Math.Sqrt(A * A + B * B) + Math.Sqrt(C * C + D * D)) * 0.5;
    /// <summary>
    /// This is the angle of the mapped X axis. For mirrored transforms it includes the reflection.
    /// </summary>
    public double RotationAngle => Math.Atan2(B, A);

    /// <summary>Composição: aplica esta e depois <paramref name="proxima"/>.</summary>
    public Transform2 Then(Transform2 proxima)
        => new(
            a: proxima.A * A + proxima.C * B, b: proxima.B * A + proxima.D * B,
            c: proxima.A * C + proxima.C * D, d: proxima.B * C + proxima.D * D,
            tx: proxima.A * Tx + proxima.C * Ty + proxima.Tx,
            ty: proxima.B * Tx + proxima.D * Ty + proxima.Ty);

    public Transform2 Inverse()
    {
        double det = Determinant;
        // A singular matrix yields Identity rather than a real inverse. Callers who must tell the
        // difference have to check Determinant themselves.
        if (Math.Abs(det) < 1e-15) return Identity;
        // These are the classic 2x2 adjugate over the determinant. The translation is then the
        // inverse linear part applied to -(Tx,Ty).
        double ia = D / det, ib = -B / det, ic = -C / det, id = A / det;
        return new Transform2(ia, ib, ic, id,
            -(ia * Tx + ic * Ty), -(ib * Tx + id * Ty));
    }

    /// <summary>
    /// The tolerance is absolute (1e-12), so transforms with huge translations are compared just as
    /// strictly.
    /// </summary>
    public bool IsIdentity =>
        Math.Abs(A - 1) < 1e-12 && Math.Abs(B) < 1e-12 &&
        Math.Abs(C) < 1e-12 && Math.Abs(D - 1) < 1e-12 &&
        Math.Abs(Tx) < 1e-12 && Math.Abs(Ty) < 1e-12;
}
