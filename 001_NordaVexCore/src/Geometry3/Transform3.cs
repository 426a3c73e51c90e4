using System;

namespace NordaVex.Core.Geometry3;

/// <summary>
/// Transformada afim 3D fixa: matriz 3x4 (parte linear + coluna de translação) que age sobre pontos.
/// Translação, escala e rotações em torno de Z, X e Y. Estritamente afim: preserva
/// retilinearidade, planos e paralelismo.
/// </summary>
public readonly record struct Transform3(
    double M11, double M12, double M13, double M14,
    double M21, double M22, double M23, double M24,
    double M31, double M32, double M33, double M34)
{
    /// <summary>
    /// Row-major 3x4 with the fourth column as translation, so the diagonal of ones and zero
    /// translation leave every point and vector unchanged.
    /// </summary>
    public static readonly Transform3 Identidade = new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0);

    /// <summary>
    /// Only the fourth column is set, so AplicarVetor ignores this transform entirely and
    /// directions and normals stay put.
    /// </summary>
    public static Transform3 Translacao(double dx, double dy, double dz) =>
        new(1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz);

    /// <summary>Escala uniforme.</summary>
    public static Transform3 Escala(double k) =>
        new(k, 0, 0, 0, 0, k, 0, 0, 0, 0, k, 0);

    /// <summary>Rotação de 'radianos' em torno do eixo Z.</summary>
    public static Transform3 GiroZ(double radianos)
    {
        // With c and s at each rotation, a quarter turn of pi/2 gives c about 0 and s 1, mapping
        // (1,0,0) to about (0,1,0), counter-clockwise seen from +Z.
        var c = Math.Cos(radianos);
        var s = Math.Sin(radianos);
        return new Transform3(c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0);
    }

    /// <summary>Rotação de 'radianos' em torno do eixo X.</summary>
    public static Transform3 GiroX(double radianos)
    {
        // Quarter turn about X maps (0,1,0) to about (0,0,1); the X row and column stay as
        // identity.
        var c = Math.Cos(radianos);
        var s = Math.Sin(radianos);
        return new Transform3(1, 0, 0, 0, 0, c, -s, 0, 0, s, c, 0);
    }

    /// <summary>Rotação de 'radianos' em torno do eixo Y.</summary>
    public static Transform3 GiroY(double radianos)
    {
        // The sign of s is swapped relative to GiroZ and GiroX so that a positive angle turns Z
        // toward X: a quarter turn maps (0,0,1) to about (1,0,0).
        var c = Math.Cos(radianos);
        var s = Math.Sin(radianos);
        return new Transform3(c, 0, s, 0, 0, 1, 0, 0, -s, 0, c, 0);
    }

    /// <summary>
    /// Transformada que exprime um ponto nas coordenadas da base (direita, cima, frente):
    /// cada linha da parte linear é um eixo da base. Acrescenta a origem: o ponto 'origem'
    /// vai para (0,0,0). A parte linear pode carregar a escala mm→plano.
    /// </summary>
    public static Transform3 DaBase(Point3 direita, Point3 cima, Point3 frente, Point3 origem) =>
        new(
            direita.X, direita.Y, direita.Z, -Point3.Escalar(direita, origem),
            cima.X, cima.Y, cima.Z, -Point3.Escalar(cima, origem),
            frente.X, frente.Y, frente.Z, -Point3.Escalar(frente, origem));

    /// <summary>Aplica a transformada a um ponto (parte linear + translação).</summary>
    public Point3 Aplicar(Point3 p) => new(
        M11 * p.X + M12 * p.Y + M13 * p.Z + M14,
        M21 * p.X + M22 * p.Y + M23 * p.Z + M24,
        M31 * p.X + M32 * p.Y + M33 * p.Z + M34);

    /// <summary>Aplica apenas a parte linear a um vetor (sem translação) — direção/normal.</summary>
    public Point3 AplicarVetor(Point3 v) => new(
        M11 * v.X + M12 * v.Y + M13 * v.Z,
        M21 * v.X + M22 * v.Y + M23 * v.Z,
        M31 * v.X + M32 * v.Y + M33 * v.Z);

    /// <summary>
    /// Encadeia: primeiro esta transformada, depois 'outra' (matriz afim = 'outra · esta').
    /// </summary>
    public Transform3 Depois(Transform3 outra) => new(
        outra.M11 * M11 + outra.M12 * M21 + outra.M13 * M31,
        outra.M11 * M12 + outra.M12 * M22 + outra.M13 * M32,
        outra.M11 * M13 + outra.M12 * M23 + outra.M13 * M33,
        outra.M11 * M14 + outra.M12 * M24 + outra.M13 * M34 + outra.M14,

        outra.M21 * M11 + outra.M22 * M21 + outra.M23 * M31,
        outra.M21 * M12 + outra.M22 * M22 + outra.M23 * M32,
        outra.M21 * M13 + outra.M22 * M23 + outra.M23 * M33,
        outra.M21 * M14 + outra.M22 * M24 + outra.M23 * M34 + outra.M24,

        outra.M31 * M11 + outra.M32 * M21 + outra.M33 * M31,
        outra.M31 * M12 + outra.M32 * M22 + outra.M33 * M32,
        outra.M31 * M13 + outra.M32 * M23 + outra.M33 * M33,
        outra.M31 * M14 + outra.M32 * M24 + outra.M33 * M34 + outra.M34);
}
