using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>Solido das barras: cada viga e cada pilar como prisma, pela seção do perfil.
/// A seção é composta no plano Y–Z local da barra e varrida ao longo do eixo da barra,
/// com tampas nas duas pontas.</summary>
public static class SolidoDasBarras
{
    /// <summary>Prisma de uma barra: cada contorno da seção extrudado do início ao fim.</summary>
    public static void Acrescentar(Mesh3 malha, Barra3D b, Guid elemento,
        FaceKind especie = FaceKind.Estrutura)
    {
        // The first axis from Eixos is not used here. The section lies in the plane of the local y
        // and z axes, and the sweep runs from Inicio to Fim.
        var (_, y, z) = b.Eixos();
        foreach (var contorno in Secao(b.Perfil))
            Extrudar(malha, b.Inicio.Posicao, b.Fim.Posicao, y, z, contorno,
                elemento, especie);
    }

    /// <summary>Reflexão do contorno: inverte a coordenada Y de cada ponto.</summary>
    public static List<Point2> Espelhada(List<Point2> contorno) =>
        contorno.Select(q => new Point2(q.X, -q.Y)).ToList();

    /// <summary>Verdadeiro quando a direção da aba aponta para −Z do eixo local da barra.</summary>
    public static bool AbaPrecisaVirar(Barra3D b, Vetor3? abaPara)
    {
        // With no flange direction given, the flange is never flipped.
        if (abaPara is not { } a) return false;
        var (_, _, z) = b.Eixos();
        // produto escalar contra +Z, com tolerância.
        return z.Ponto(a) < -1e-6;
    }

    /// <summary>Contornos da seção do perfil no plano local (Y, Z) da barra.</summary>
    public static List<List<Point2>> Secao(SteelProfile p)
    {
        // Perfil U/C de largura bf, altura bi, espessura bn e enrijecedor ch,
        // deslocado de dz e, se espelhado, invertido em Z.
        List<Point2> U(double bf, double bi, double bn, double ch, double dz,
            bool espelhado)
        {
            // A sign of -1 mirrors the contour about its mid-height, so a mirrored piece keeps the
            // same centre dz.
            double cp = espelhado ? -1 : 1;
            var lado = new List<Point2>
            {
                new(-bf/2, 0), new(bf/2, 0), new(bf/2, bi)
            };
            // The lip is drawn only when ch is above the tolerance. Otherwise the flange ends
            // square, at thickness bn.
            if (ch > 1e-9)
            {
                lado.Add(new Point2(bf/2 - ch, bi));
                lado.Add(new Point2(bf/2 - ch, bi - bn));
                lado.Add(new Point2(bf/2 - bn, bi - bn));
            }
            else lado.Add(new Point2(bf/2 - bn, bi));
            lado.Add(new Point2(bf/2 - bn, bn));
            lado.Add(new Point2(-bf/2 + bn, bn));
            if (ch > 1e-9)
            {
                lado.Add(new Point2(-bf/2 + bn, bi - bn));
                lado.Add(new Point2(-bf/2 + ch, bi - bn));
                lado.Add(new Point2(-bf/2 + ch, bi));
            }
            else lado.Add(new Point2(-bf/2 + bn, bi));
            lado.Add(new Point2(-bf/2, bi));
            // This recentres the U on dz. For example, with bi = 0.2 and dz = 0, the point at Y =
            // 0.2 goes to Z = +0.1, or to -0.1 when mirrored.
            return lado.Select(cv => new Point2(cv.X, dz + cp * (cv.Y - bi/2))).ToList();
        }

        // Cantoneira: aba a1 na horizontal, aba a2 na vertical, espessura cx,
        // deslocada de dz e, se espelhada, invertida em Z.
        List<Point2> L(double a1, double a2, double cx, double dz, bool espelhado)
        {
            double cy = espelhado ? -1 : 1;
            // Six vertices trace the angle, with the outer corner at (-a1/2, 0). Z runs from 0 to
            // a2 before the offset dz is added.
            return new List<Point2>
            {
                new(-a1/2, 0), new(a1/2, 0), new(a1/2, cx),
                new(-a1/2 + cx, cx), new(-a1/2 + cx, a2), new(-a1/2, a2)
            }.Select(cz => new Point2(cz.X, dz + cy * cz.Y)).ToList();
        }

        if (p is not null)
        {
            switch (p.Familia)
            {
                case FamiliaDePerfil.ConcretoEquivalente:
                    return new() { Retangulo(p.P.Altura, p.P.Largura) };
                case FamiliaDePerfil.BarraRedonda:
                    return new() { Poligono(p.P.Altura/2, 8) };
            }

            if (p.Frio is { } fr)
            {
                // Both U families share one contour, and whether it gets a lip depends only on
                // fr.D.
                if (fr.Familia is FamiliaFormadaAFrio.Ue or FamiliaFormadaAFrio.U)
                    return new() { U(fr.Bw, fr.Bf, fr.T, fr.D, 0, false) };
                if (fr.Familia == FamiliaFormadaAFrio.Cantoneira)
                    return new() { L(fr.Bw, fr.Bf, fr.T, -(fr.Bf/2), false) };
            }

            if (p.Angulo is { } c)
                return new() { L(c.A1, c.A2, c.T, -(c.A2/2), false) };

            if (p.Tubo is { } t)
                return new()
                {
                    t.Circular
                        ? Poligono(t.D/2, 16)
                        : Retangulo(t.D, t.B > 1e-9 ? t.B : t.D)
                };

            if (p.I is { } i)
                return new() { new()
                {
                    new(-i.D/2, -i.Bf/2),
                    new(-i.D/2 + i.Tf, -i.Bf/2), new(-i.D/2 + i.Tf, -i.Tw/2),
                    new(i.D/2 - i.Tf, -i.Tw/2), new(i.D/2 - i.Tf, -i.Bf/2),
                    new(i.D/2, -i.Bf/2), new(i.D/2, i.Bf/2),
                    new(i.D/2 - i.Tf, i.Bf/2), new(i.D/2 - i.Tf, i.Tw/2),
                    new(-i.D/2 + i.Tf, i.Tw/2), new(-i.D/2 + i.Tf, i.Bf/2),
                    new(-i.D/2, i.Bf/2)
                } };

            if (p.Composto is { } cp)
            {
                // Each of the two pieces is set half the spacing away from the centre. For
                // example, a spacing of 0.01 gives ±0.005.
                double d = cp.Afastamento / 2;
                if (cp.Cantoneira is { } ab)
                    return new() { L(ab.A1, ab.A2, ab.T, d, false),
                                   L(ab.A1, ab.A2, ab.T, -d, true) };
                if (cp.Frio is { } f)
                    return cp.Tipo switch
                    {
                        TipoDeComposto.Caixa => new()
                        {
                            U(f.Bw, f.Bf, f.T, f.D, f.Bf/2 + d, true),
                            U(f.Bw, f.Bf, f.T, f.D, -(f.Bf/2 + d), false)
                        },
                        _ => new()
                        {
                            U(f.Bw, f.Bf, f.T, f.D, d + f.Bf/2, false),
                            U(f.Bw, f.Bf, f.T, f.D, -d - f.Bf/2, true)
                        }
                    };
            }
        }
        return new() { Retangulo(Math.Max(p?.P.Altura ?? 0, 0.02), Math.Max(p?.P.Largura ?? 0, 0.02)) };
    }

    /// <summary>
    /// The rectangle is centred on X = 0 and on Z = dz, with h along X and b along Z.
    /// </summary>
    internal static List<Point2> Retangulo(double h, double b, double dz = 0)
    {
        return new()
        {
            new(-h / 2, dz - b / 2), new(h / 2, dz - b / 2),
            new(h / 2, dz + b / 2), new(-h / 2, dz + b / 2)
        };
    }

    /// <summary>
    /// The circle is approximated by a regular polygon whose first vertex is at (r, 0). For
    /// example, with lados = 8 the vertices are 45° apart.
    /// </summary>
    private static List<Point2> Poligono(double r, int lados) =>
        Enumerable.Range(0, lados)
                  .Select(k => new Point2(r * Math.Cos(Math.PI * 2 * k / lados),
                                          r * Math.Sin(Math.PI * 2 * k / lados)))
                  .ToList();

    /// <summary>Extrusão ao longo do eixo: o contorno em cada extremo e a tampa nas duas pontas.</summary>
    public static void Extrudar(Mesh3 malha, Vetor3 a, Vetor3 b, Vetor3 y, Vetor3 z,
        List<Point2> contorno, Guid elemento, FaceKind especie)
    {
        // A contour with fewer than three points has no area, so nothing is added to the mesh.
        if (contorno.Count < 3) return;

        // Contorno em sentido anti-horário (área com sinal positiva).
        var sentidoAntiHorario =
            GeometryUtils.SignedPolygonArea(contorno) < 0 ? contorno.AsEnumerable().Reverse().ToList() : contorno;

        // Because every contour is made counter-clockwise first, the caps and side faces are wound
        // the same way for any input order.
        int n = sentidoAntiHorario.Count;
        var emA = new int[n];
        var emB = new int[n];

        for (int k = 0; k < n; k++)
        {
            // The contour's X maps onto the local y axis and its Y onto z. The same offset is
            // applied at both ends, so the prism keeps a constant section.
            var desloc = Mais(Vezes(y, sentidoAntiHorario[k].X), Vezes(z, sentidoAntiHorario[k].Y));
            emA[k] = malha.Acrescentar(P(Mais(a, desloc)));
            emB[k] = malha.Acrescentar(P(Mais(b, desloc)));
        }

        // Tampas: a do fim na ordem do contorno, a do início na ordem inversa.
        malha.Acrescentar(new Face3(emB.ToArray(), elemento, especie));
        // The start cap is reversed so that it faces the opposite way to the end cap.
        malha.Acrescentar(new Face3(emA.AsEnumerable().Reverse().ToArray(), elemento, especie));

        // Mantos: uma face de quatro vértices por lado do contorno.
        for (int k = 0; k < n; k++)
        {
            // The modulo closes the ring by joining the last side back to the first vertex.
            int j = (k + 1) % n;
            malha.Acrescentar(new Face3(new[] { emA[k], emA[j], emB[j], emB[k] },
                                        elemento, especie));
        }
    }

    private static Point3 P(Vetor3 v) => new(v.X, v.Y, v.Z);
    private static Vetor3 Mais(Vetor3 a, Vetor3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    private static Vetor3 Vezes(Vetor3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
}
