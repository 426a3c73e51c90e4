/*
 * Immutable 3D vector value offering length, normalization, dot and cross products, and
 * componentwise addition, subtraction, negation and scaling.
 */
namespace NordaVex.Structural.Model;

/// <summary>Vetor 3D leve — operações que o modelo de tridimensional precisa (produto vetorial, normalização).</summary>
public readonly record struct Vetor3(double X, double Y, double Z)
{
    public static readonly Vetor3 Zero = new(0, 0, 0);
    public static readonly Vetor3 EixoX = new(1, 0, 0);
    public static readonly Vetor3 EixoY = new(0, 1, 0);
    public static readonly Vetor3 EixoZ = new(0, 0, 1);

    public double Comprimento => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Vetor3 Normalizado()
    {
        double len = Comprimento;
        // Lengths at or below 1e-15, or NaN (the negated test catches it), yield Zero instead of
        // dividing; for example (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8).
        return !(len > 1e-15) ? Zero : new(X / len, Y / len, Z / len);
    }

    public double Ponto(Vetor3 o) => X * o.X + Y * o.Y + Z * o.Z;
    /// <summary>
    /// Right-handed cross product: EixoX.Vetorial(EixoY) gives (0, 0, 1), which is EixoZ.
    /// </summary>
    public Vetor3 Vetorial(Vetor3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

    public static Vetor3 operator +(Vetor3 a, Vetor3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vetor3 operator -(Vetor3 a, Vetor3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vetor3 operator *(double k, Vetor3 a) => new(k * a.X, k * a.Y, k * a.Z);
    public static Vetor3 operator -(Vetor3 a) => new(-a.X, -a.Y, -a.Z);
}
