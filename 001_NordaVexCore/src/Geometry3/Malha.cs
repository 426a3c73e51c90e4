using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Geometry3
{
    /// <summary>
    /// Malha poligonal do prédio — cada face conhece o elemento que representa, o que
    /// permite recortar a malha inteira em conjunto sem renderizar elemento por
    /// elemento. Faces poligonais sem furos.
    /// </summary>
    public sealed class Mesh3
    {
        private readonly List<Point3> _vertices = new();
        private readonly List<Face3> _faces = new();

        public IReadOnlyList<Point3> Vertices => _vertices;
        public IReadOnlyList<Face3> Faces => _faces;

        /// <summary>Acrescenta um vértice e devolve seu índice.</summary>
        public int Acrescentar(Point3 vertice)
        {
            _vertices.Add(vertice);
            return _vertices.Count - 1;
        }

        public void Acrescentar(Face3 face)
        {
            // Faces with fewer than three indices are dropped without error, so callers cannot
            // count on Faces growing by one per call.
            if (face.Indices.Length >= 3) _faces.Add(face);
        }

        public Point3 Vertice(int i) => _vertices[i];

        /// <summary>Normal da face pelo método de Newell (robusto para faces
        /// quase planas), normalizada.</summary>
        public Point3 Normal(Face3 face)
        {
            double nx = 0, ny = 0, nz = 0;
            var n = face.Indices.Length;
            for (var i = 0; i < n; i++)
            {
                var a = _vertices[face.Indices[i]];
                // Wraps to the first vertex so the closing edge counts; for the square
                // (0,0,0),(1,0,0),(1,1,0),(0,1,0) the sums give nz = 2 and the rest zero,
                // normalised to (0,0,1).
                var b = _vertices[face.Indices[(i + 1) % n]];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Point3(nx, ny, nz).Normalizado;
        }

        public Point3 Centro(Face3 face)
        {
            double x = 0, y = 0, z = 0;
            foreach (var i in face.Indices)
            {
                x += _vertices[i].X; y += _vertices[i].Y; z += _vertices[i].Z;
            }
            var n = face.Indices.Length;
            return new Point3(x / n, y / n, z / n);
        }

        /// <summary>Caixa que envolve toda a malha.</summary>
        public BoundingBox3 Caixa()
        {
            var caixa = BoundingBox3.Vazia;
            foreach (var v in _vertices) caixa.Incluir(v);
            return caixa;
        }

        // ---- primitivas de construção -----------------------------------------

        /// <summary>
        /// Prisma vertical: a planta (horária ou anti-horária) de altura
        /// <paramref name="z0"/> ao longo do eixo +Z até <paramref name="z1"/>.
        /// </summary>
        public void Prisma(IReadOnlyList<Point2> baseEmPlanta, double z0, double z1,
            Guid elemento, FaceKind especie)
        {
            // Needs at least three plan points and a nonzero height; z1 below z0 is swapped
            // further down instead of rejected.
            if (baseEmPlanta.Count < 3 || Math.Abs(z1 - z0) < 1e-9) return;

            // Garante contorno anti-horário (de cima, eixo +Z) para a fachada ter a normal
            // para fora.
            var contornoAntiHorario = GeometryUtils.SignedPolygonArea(baseEmPlanta) < 0
                ? baseEmPlanta.Reverse().ToList()
                : baseEmPlanta.ToList();

            if (z1 < z0) (z0, z1) = (z1, z0);
            var n = contornoAntiHorario.Count;

            // Vertex indices are recorded before appending so faces refer to this prism's own
            // vertices even when the mesh already holds others.
            var iniBase = _vertices.Count;
            foreach (var p in contornoAntiHorario) Acrescentar(new Point3(p.X, p.Y, z0));
            var iniTopo = _vertices.Count;
            foreach (var p in contornoAntiHorario) Acrescentar(new Point3(p.X, p.Y, z1));

            // Tampas: a de cima na ordem anti-horária (normal para +Z); a de baixo,
            // na reversa (normal para −Z).
            var topo = new int[n];
            var baixo = new int[n];
            for (var i = 0; i < n; i++)
            {
                topo[i] = iniTopo + i;
                // Walking the base backwards flips its winding so its normal points to −Z while
                // the top keeps +Z.
                baixo[i] = iniBase + (n - 1 - i);
            }
            Acrescentar(new Face3(topo, elemento, especie, false));
            Acrescentar(new Face3(baixo, elemento, especie, false));

            // Fachadas: base i, base k, topo k, topo i.
            for (var i = 0; i < n; i++)
            {
                var k = (i + 1) % n;
                // With the outline counter-clockwise from above, base i → base k → top k → top i
                // gives each side face an outward normal.
                Acrescentar(new Face3(
                    new[] { iniBase + i, iniBase + k, iniTopo + k, iniTopo + i },
                    elemento, especie, false));
            }
        }

        /// <summary>
        /// Tampo variável: a planta em <paramref name="z0"/> e, em cada vértice dela,
        /// a altura indicada em <paramref name="topos"/>.
        /// </summary>
        public void PrismaComTopo(IReadOnlyList<Point2> baseEmPlanta, double z0,
            IReadOnlyList<double> topos, Guid elemento, FaceKind especie)
        {
            // Returns when every top height is at or below z0 (within 1e-9); tops lower than z0
            // are later clamped up to z0.
            if (baseEmPlanta.Count < 3 || topos.Count != baseEmPlanta.Count ||
                topos.All(z => z - z0 < 1e-9)) return;

            // Contorno anti-horário com altura associada a cada vértice.
            var horario = GeometryUtils.SignedPolygonArea(baseEmPlanta) < 0;
            var pts = new List<Point2>(baseEmPlanta);
            var alts = new List<double>(topos.Select(z => Math.Max(z, z0)));
            if (horario)
            {
                // Points and heights are reversed together so each height stays paired with its
                // own plan vertex.
                pts.Reverse(); alts.Reverse();
            }

            var n = pts.Count;
            var iniBase = _vertices.Count;
            foreach (var p in pts) Acrescentar(new Point3(p.X, p.Y, z0));
            var iniTopo = _vertices.Count;
            for (var i = 0; i < n; i++) Acrescentar(new Point3(pts[i].X, pts[i].Y, alts[i]));

            var topo = new int[n];
            var baixo = new int[n];
            for (var i = 0; i < n; i++)
            {
                topo[i] = iniTopo + i;
                baixo[i] = iniBase + (n - 1 - i);
            }
            Acrescentar(new Face3(topo, elemento, especie, false));
            Acrescentar(new Face3(baixo, elemento, especie, false));

            for (var i = 0; i < n; i++)
            {
                var k = (i + 1) % n;
                Acrescentar(new Face3(
                    new[] { iniBase + i, iniBase + k, iniTopo + k, iniTopo + i },
                    elemento, especie, false));
            }
        }

        /// <summary>
        /// Barra retangular (viga, pilar, parede) do ponto <paramref name="a"/> ao
        /// <paramref name="b"/>, com seção de <paramref name="largura"/> por
        /// <paramref name="altura"/> — prisma de seis faces a partir dos vértices.
        /// </summary>
        public void Barra(Point3 a, Point3 b, double largura, double altura,
            Guid elemento, FaceKind especie)
        {
            var eixo = b - a;
            if (eixo.Comprimento < 1e-9 || largura <= 0 || altura <= 0) return;

            var d1 = eixo.Normalizado;
            // Horizontal perpendicular to the axis; for a vertical bar it has zero length, so the
            // X axis stands in.
            var d2 = new Point3(-d1.Y, d1.X, 0);
            d2 = d2.Comprimento < 1e-9 ? new Point3(1, 0, 0) : d2.Normalizado;
            // d1, d2 and d3 form an orthonormal frame: d2 spans the width, d3 the height.
            var d3 = Point3.Vetorial(d1, d2).Normalizado;
            var hl = largura / 2;
            var hh = altura / 2;

            // e2 and e3 are ±1 and pick one of the four section corners around the given end
            // point.
            Point3 Canto(Point3 origem, int e2, int e3) =>
                new(origem.X + d2.X * e2 * hl + d3.X * e3 * hh,
                    origem.Y + d2.Y * e2 * hl + d3.Y * e3 * hh,
                    origem.Z + d2.Z * e2 * hl + d3.Z * e3 * hh);

            // Contorno da seção: reverso na ponta inicial, direto na final.
            (int e2, int e3)[] contorno = { (-1, -1), (1, -1), (1, 1), (-1, 1) };
            var ini = new int[4];
            var fim = new int[4];
            for (var i = 0; i < 4; i++)
            {
                ini[i] = Acrescentar(Canto(a, contorno[i].Item1, contorno[i].Item2));
                fim[i] = Acrescentar(Canto(b, contorno[i].Item1, contorno[i].Item2));
            }
            // The start cap is reversed so the two end caps face opposite ways along the axis.
            Acrescentar(new Face3(ini.Reverse().ToArray(), elemento, especie, false));
            Acrescentar(new Face3(fim.ToArray(), elemento, especie, false));
            for (var i = 0; i < 4; i++)
            {
                var k = (i + 1) % 4;
                Acrescentar(new Face3(
                    new[] { ini[i], ini[k], fim[k], fim[i] }, elemento, especie, false));
            }
        }

        /// <summary>
        /// Superfície sobre um contorno em planta: à cota devolvida por
        /// <paramref name="altura"/> para cada vértice (piso, deque ou relevo).
        /// A face é marcada como de dois lados.
        /// </summary>
        public void Superficie(IReadOnlyList<Point2> contorno, Func<Point2, double> altura,
            Guid elemento, FaceKind especie)
        {
            if (contorno.Count < 3) return;
            // Only the order of the outline is made counter-clockwise; the face is two-sided, so
            // its normal direction matters less than for closed solids.
            var pts = GeometryUtils.SignedPolygonArea(contorno) < 0
                ? contorno.Reverse().ToList()
                : contorno.ToList();
            var idx = new int[pts.Count];
            for (var i = 0; i < pts.Count; i++)
                idx[i] = Acrescentar(new Point3(pts[i].X, pts[i].Y, altura(pts[i])));
            Acrescentar(new Face3(idx, elemento, especie, true));
        }
    }

    /// <summary>
    /// Recorte da malha do prédio por um plano — o corte por dentro que mostra o
    /// interior. De cada face fica a parte do lado positivo da normal do plano; os
    /// pontos em que a face cruza o plano viram retalhos da seção.
    /// </summary>
    public static class MeshCutter
    {
        /// <summary>
        /// Parte a malha pelo plano e devolve só o que fica do lado positivo da normal.
        /// <paramref name="retalhos"/> recebe os segmentos em que as faces cruzam o
        /// plano, na ordem do contorno da face.
        /// </summary>
        public static Mesh3 Recortar(Mesh3 malha, Point3 origem, Point3 normal,
            out List<Retalho> retalhos)
        {
            var recortada = new Mesh3();
            retalhos = new List<Retalho>();
            var n = normal.Normalizado;
            double Lado(Point3 p) => Point3.Escalar(p - origem, n);

            foreach (var face in malha.Faces)
            {
                var anverso = new List<Point3>();
                var arestas = new List<Point3>();
                var m = face.Indices.Length;
                for (var i = 0; i < m; i++)
                {
                    var a = malha.Vertice(face.Indices[i]);
                    var b = malha.Vertice(face.Indices[(i + 1) % m]);
                    var la = Lado(a);
                    var lb = Lado(b);
                    // Keeps the vertex if it sits on the plane or on the positive side; a crossing
                    // adds the intersection point in edge order, so the kept polygon stays in its
                    // original winding.
                    if (la >= 0) anverso.Add(a);
                    // An edge crosses only when its ends are on different sides, so la − lb is
                    // never zero in the division below.
                    if ((la >= 0) != (lb >= 0))
                    {
                        // Linear interpolation: la = 2 and lb = −1 give t = 2/3, two thirds of the
                        // way from a to b.
                        var t = la / (la - lb);
                        var x = a + (b - a) * t;
                        anverso.Add(x);
                        arestas.Add(x);
                    }
                }
                // Crossings are paired in order as (1st,2nd), (3rd,4th); an odd leftover point is
                // discarded.
                for (var i = 0; i + 1 < arestas.Count; i += 2)
                    retalhos.Add(new Retalho(arestas[i], arestas[i + 1],
                        face.Elemento, face.Especie));
                // Faces lying wholly on the negative side keep fewer than three points and vanish
                // from the result.
                if (anverso.Count >= 3)
                {
                    var idx = new int[anverso.Count];
                    // Each kept face gets fresh vertices, so vertices shared in the source mesh
                    // are duplicated in the cut mesh.
                    for (var i = 0; i < anverso.Count; i++) idx[i] = recortada.Acrescentar(anverso[i]);
                    recortada.Acrescentar(new Face3(idx, face.Elemento, face.Especie,
                        face.DoisLados));
                }
            }
            return recortada;
        }

        /// <summary>
        /// Emenda os retalhos em contornos fechados, agrupados por elemento e
        /// espécie: a seção aberta pelo corte de cada material.
        /// </summary>
        public static List<(List<Point3> Contorno, Guid Elemento, FaceKind Especie)> Encadear(
            IReadOnlyList<Retalho> retalhos, double folga)
        {
            var contornos = new List<(List<Point3>, Guid, FaceKind)>();
            // Patches join only within the same element and kind, so touching sections of
            // different materials stay separate.
            foreach (var grupo in retalhos.GroupBy(
                r => (r.Elemento, r.Especie)))
            {
                var lista = grupo.ToList();
                var usado = new bool[lista.Count];
                for (var inicio = 0; inicio < lista.Count; inicio++)
                {
                    if (usado[inicio]) continue;
                    usado[inicio] = true;
                    var contorno = new List<Point3> { lista[inicio].A, lista[inicio].B };
                    // Grows the chain from its last point, taking the first unused patch with
                    // either end within the tolerance and appending its other end.
                    for (var achou = true; achou;)
                    {
                        achou = false;
                        var pivot = contorno[^1];
                        for (var i = 0; i < lista.Count; i++)
                        {
                            if (usado[i]) continue;
                            if (pivot.DistanciaAte(lista[i].A) <= folga)
                                contorno.Add(lista[i].B);
                            else if (pivot.DistanciaAte(lista[i].B) <= folga)
                                contorno.Add(lista[i].A);
                            else continue;
                            usado[i] = true;
                            achou = true;
                            break;
                        }
                    }
                    // A closed loop ends on its own first point; that repeat is removed, but only
                    // when more than three points remain.
                    if (contorno.Count > 3 && contorno[0].DistanciaAte(contorno[^1]) <= folga)
                        contorno.RemoveAt(contorno.Count - 1);
                    // Open chains of three or more points are still returned; two-point chains are
                    // dropped.
                    if (contorno.Count >= 3)
                        contornos.Add((contorno, grupo.Key.Elemento, grupo.Key.Especie));
                }
            }
            return contornos;
        }

        /// <summary>A aresta de um retalho, na ordem em que a face o emite.</summary>
        public readonly record struct Retalho(Point3 A, Point3 B, Guid Elemento, FaceKind Especie);
    }
}
