// Stand-in for the ACadSharp library (its CSMath part), written from NordaVex's callers:
// only the vector, matrix and transform members that NordaVex.Io and the App use.
namespace CSMath;

/// <summary>A 3D point or vector.</summary>
public readonly record struct XYZ(double X, double Y, double Z)
{
    internal static readonly XYZ Zero = new(0, 0, 0);
    internal static readonly XYZ AxisZ = new(0, 0, 1);
}

/// <summary>A 2D point or vector.</summary>
public readonly record struct XY(double X, double Y);

/// <summary>A 4x4 matrix, given row by row; the translation sits in the last column.</summary>
public readonly struct Matrix4
{
    internal readonly double[] M;

    public Matrix4(double m00, double m01, double m02, double m03,
                   double m10, double m11, double m12, double m13,
                   double m20, double m21, double m22, double m23,
                   double m30, double m31, double m32, double m33)
        => M = [m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33];
}

/// <summary>An affine transform over a <see cref="Matrix4"/>.</summary>
public class Transform
{
    private readonly double[] _m;

    public Transform(Matrix4 matrix) => _m = matrix.M;

    /// <summary>Moves a point: rotation, scale and translation.</summary>
    internal XYZ ApplyTransform(XYZ p) => new(
        _m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3],
        _m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7],
        _m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11]);

    /// <summary>Turns a vector: the linear part only.</summary>
    internal XYZ ApplyRotation(XYZ v) => new(
        _m[0] * v.X + _m[1] * v.Y + _m[2] * v.Z,
        _m[4] * v.X + _m[5] * v.Y + _m[6] * v.Z,
        _m[8] * v.X + _m[9] * v.Y + _m[10] * v.Z);

    /// <summary>Signed area factor in the XY plane; negative when the transform mirrors.</summary>
    internal double Determinant => _m[0] * _m[5] - _m[1] * _m[4];

    /// <summary>Mean length factor in the XY plane.</summary>
    internal double Scale => Math.Sqrt(Math.Abs(Determinant));

    /// <summary>The angle an XY direction at <paramref name="angle"/> takes after the transform.</summary>
    internal double Angle(double angle)
    {
        var v = ApplyRotation(new XYZ(Math.Cos(angle), Math.Sin(angle), 0));
        return Math.Atan2(v.Y, v.X);
    }
}
