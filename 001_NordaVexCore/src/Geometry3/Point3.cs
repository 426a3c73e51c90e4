namespace NordaVex.Core.Geometry3;

/// <summary>Ponto (ou vetor) no espaço do modelo 3D, em unidades do desenho; Z para cima.</summary>
public record struct Point3(double X, double Y, double Z)
{
    public static readonly Point3 Origem = new(0, 0, 0);

    /// <summary>O eixo Z: o «para cima» do modelo.</summary>
    public static readonly Point3 ParaCima = new(0, 0, 1);

    public readonly double Comprimento => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>O mesmo sentido com comprimento 1; um vetor nulo fica nulo.</summary>
    public readonly Point3 Normalizado
    {
        get
        {
            double len = Comprimento;
            return !(len > 1e-15) ? Origem : new(X / len, Y / len, Z / len);
        }
    }

    public readonly double DistanciaAte(Point3 outro) => (outro - this).Comprimento;

    /// <summary>Produto escalar.</summary>
    public static double Escalar(Point3 a, Point3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>Produto vetorial (mão direita: X × Y = Z).</summary>
    public static Point3 Vetorial(Point3 a, Point3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Point3 operator +(Point3 a, Point3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3 operator -(Point3 a, Point3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3 operator -(Point3 a) => new(-a.X, -a.Y, -a.Z);
    public static Point3 operator *(Point3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Point3 operator *(double k, Point3 a) => new(a.X * k, a.Y * k, a.Z * k);
}
