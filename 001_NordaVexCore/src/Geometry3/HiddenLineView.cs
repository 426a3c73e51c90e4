/*
 * Turns a solid mesh into the visible 2D line drawing for one view. Every vertex is projected once
 * into view-plane X,Y plus a depth Z, and all later stages read that shared array, so Aresta.I and
 * Aresta.J index into it. Colher picks the open-border edges and the crease edges. Up to
 * MaximoDeFaces faces, each edge is clipped against the projected faces the viewer can see, found
 * through a uniform grid, and only the parameter ranges no face covers in front of it are kept.
 * Unir then fuses collinear overlapping pieces, and a larger projected Z counts as farther away.
 */
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Geometry3;

public static class HiddenLineView
{
    /// <summary>Limite de faces da malha para o recorte exato; acima disso, desenha-se tudo.</summary>
    public const int MaximoDeFaces = 40000;

    /// <summary>
    /// Produto escalar acima do qual duas faces são tratadas como coplanares.
    /// </summary>
    private const double Coplanares = 0.99990;

    /// <summary>
    /// arestasAteFace limits edge collection to the first N faces in mesh order, while every face
    /// still occludes in the exact path. The result is empty for an empty mesh or when no edge
    /// survives.
    /// </summary>
    public static List<SegmentoVisivel> Arestas(Mesh3 malha, ViewBasis base3, int arestasAteFace = int.MaxValue)
    {
        var totalDeFaces = malha.Faces.Count;
        if (totalDeFaces == 0) return [];

        // X and Y come from base3.Plano and Z from base3.Profundidade. The array must stay
        // index-aligned with malha.Vertices.
        var proj = new Point3[malha.Vertices.Count];
        for (var i = 0; i < malha.Vertices.Count; i++)
        {
            var p = malha.Vertices[i];
            var plano = base3.Plano(p);
            proj[i] = new Point3(plano.X, plano.Y, base3.Profundidade(p));
        }

        var arestas = Colher(malha, proj, Math.Min(arestasAteFace, totalDeFaces));
        if (arestas.Count == 0) return [];

        List<SegmentoVisivel> segmentos;
        // Up to 40000 faces, hidden lines are removed exactly. Above that, every collected edge is
        // emitted whole, flattened to X,Y, whether it is hidden or not.
        if (totalDeFaces <= MaximoDeFaces)
        {
            var faces = Faces(malha, proj);
            var grade = new GradeDeFaces(faces);
            segmentos = new List<SegmentoVisivel>(arestas.Count);
            foreach (var aresta in arestas)
                Recortar(aresta, proj, faces, grade, segmentos);
        }
        else
        {
            segmentos = arestas.Select(a => new SegmentoVisivel(
                Achatar(proj[a.I]), Achatar(proj[a.J]), a.Elemento, a.Especie)).ToList();
        }

        // Both paths end in Unir, so pieces from different edges that lie on one line come back as
        // one segment.
        return Unir(segmentos);
    }

    /// <summary>Arestas de borda e as divisas entre faces de planos distintos.</summary>
    private static List<Aresta> Colher(Mesh3 malha, Point3[] proj, int ateFace)
    {
        // The key is built from the quantized 3D endpoints and ignores direction, so a side walked
        // A→B by one face and B→A by its neighbour lands on the same entry.
        var porLado = new Dictionary<Chave, Aresta>();
        for (var f = 0; f < ateFace; f++)
        {
            var face = malha.Faces[f];
            var normal = malha.Normal(face);
            var n = face.Indices.Length;
            for (var k = 0; k < n; k++)
            {
                var i = face.Indices[k];
                var j = face.Indices[(k + 1) % n];
                var chave = ChaveDe(malha.Vertice(i), malha.Vertice(j));
                if (porLado.TryGetValue(chave, out var aresta))
                {
                    // Faces counts every face sharing the side, so a side with three or more faces
                    // is kept only if some face is not coplanar with the first.
                    aresta.Faces++;
                    // Each later face is compared with the normal of the first face that
                    // registered the side, and one mismatch makes it a crease for good. The
                    // diagonal between two coplanar triangles of a quad gives a dot of 1 and is
                    // dropped; a box corner gives 0 and is kept.
                    aresta.MesmaNormal &= Point3.Escalar(aresta.Normal, normal) > Coplanares;
                }
                else
                    porLado[chave] = new Aresta
                    {
                        I = i, J = j, Elemento = face.Elemento, Especie = face.Especie,
                        Normal = normal, Faces = 1
                    };
            }
        }

        var resultado = new List<Aresta>();
        foreach (var aresta in porLado.Values)
        {
            if (aresta.Faces < 2 || !aresta.MesmaNormal)
            {
                var a = proj[aresta.I];
                var b = proj[aresta.J];
                // Drops edges whose endpoints project within 1e-7 of each other, such as vertical
                // edges seen from above.
                if (Achatar(a).DistanceTo(Achatar(b)) < 1e-7) continue; // vista de topo
                resultado.Add(aresta);
            }
        }
        return resultado;
    }

    private readonly record struct Chave(long AX, long AY, long AZ, long BX, long BY, long BZ);

    /// <summary>
    /// Ordering the two quantized endpoints makes the key symmetric, so ChaveDe(a,b) equals
    /// ChaveDe(b,a).
    /// </summary>
    private static Chave ChaveDe(Point3 a, Point3 b)
    {
        var (ax, ay, az) = Grão(a);
        var (bx, by, bz) = Grão(b);
        return (ax, ay, az).CompareTo((bx, by, bz)) > 0
            ? new Chave(bx, by, bz, ax, ay, az)
            : new Chave(ax, ay, az, bx, by, bz);
    }

    /// <summary>
    /// Rounds to a 1e-6 grid, so vertices that differ by less than about half a millionth per
    /// coordinate share a key; 0.1234564 and 0.1234561 both become 123456.
    /// </summary>
    private static (long X, long Y, long Z) Grão(Point3 p) =>
        ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));

    private static Point2 Achatar(Point3 p) => new(p.X, p.Y);

    /// <summary>
    /// I, J, Elemento, Especie and Normal come from the first face that met the side; later faces
    /// only update Faces and MesmaNormal.
    /// </summary>
    private sealed class Aresta
    {
        public int I, J;
        public Guid Elemento;
        public FaceKind Especie;
        public Point3 Normal;
        public int Faces;
        public bool MesmaNormal = true;
    }

    // ---------------------------------------------------------------- faces

    private sealed class FaceProjetada
    {
        /// <summary>
        /// MinU..MaxV is the polygon's 2D bounding box, used both by the grid and by the overlap
        /// test in Recortar.
        /// </summary>
        public double MinU, MinV, MaxU, MaxV;
        /// <summary>
        /// Holds the plane of the projected face as A*x + B*y + C*z = K, with (A,B,C) the unit
        /// normal. C is never near zero, because faces seen edge-on are dropped.
        /// </summary>
        public double A, B, C, K;
        public Point2[] Poligono = [];
    }

    /// <summary>
    /// Builds the occluders. A face is kept if it faces the viewer, or if it is marked DoisLados
    /// and is not edge-on. The grid stores indices into the list this returns.
    /// </summary>
    private static List<FaceProjetada> Faces(Mesh3 malha, Point3[] proj)
    {
        var faces = new List<FaceProjetada>(malha.Faces.Count);
        foreach (var face in malha.Faces)
        {
            var n = face.Indices.Length;

            // área projetada com sinal e centróide, ambos no mesmo passo
            double sx = 0, sy = 0, sz = 0, cx = 0, cy = 0, cz = 0;
            for (var k = 0; k < n; k++)
            {
                var p = proj[face.Indices[k]];
                var q = proj[face.Indices[(k + 1) % n]];
                // Newell's method: the sums give a normal in view coordinates, scaled by twice the
                // area, whose sign follows the winding. It also handles non-triangular polygons.
                sx += (p.Y - q.Y) * (p.Z + q.Z);
                sy += (p.Z - q.Z) * (p.X + q.X);
                sz += (p.X - q.X) * (p.Y + q.Y);
                cx += p.X;
                cy += p.Y;
                cz += p.Z;
            }
            var normal = new Point3(sx, sy, sz).Normalizado;
            // An edge-on face covers no area, and its near-zero C would blow up the depth formula
            // in Recortar.
            if (Math.Abs(normal.Z) < 1e-9) continue;      // de lado: vertical na vista final
            if (!face.DoisLados && normal.Z > 0) continue; // de costas

            var poligono = new Point2[n];
            var f = new FaceProjetada
            {
                A = normal.X, B = normal.Y, C = normal.Z,
                MinU = double.MaxValue, MinV = double.MaxValue,
                MaxU = double.MinValue, MaxV = double.MinValue
            };
            for (var k = 0; k < n; k++)
            {
                var p = proj[face.Indices[k]];
                poligono[k] = new Point2(p.X, p.Y);
                f.MinU = Math.Min(f.MinU, p.X); f.MaxU = Math.Max(f.MaxU, p.X);
                f.MinV = Math.Min(f.MinV, p.Y); f.MaxV = Math.Max(f.MaxV, p.Y);
            }
            f.Poligono = poligono;
            // K is the normal dotted with the vertex average (the sums divided by n), which is a
            // point on the plane for a planar face.
            f.K = (normal.X * cx + normal.Y * cy + normal.Z * cz) / n;
            faces.Add(f);
        }
        return faces;
    }

    /// <summary>Grade uniforme sobre os contornos das faces.</summary>
    private sealed class GradeDeFaces
    {
        private readonly double _celula;
        private readonly double _origemU, _origemV;
        private readonly Dictionary<(int U, int V), List<int>> _baldes = new();
        private readonly List<int> _grandes = [];

        private const int MaximoDeCelulasPorFace = 400;

        public GradeDeFaces(List<FaceProjetada> faces)
        {
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            foreach (var f in faces)
            {
                minU = Math.Min(minU, f.MinU); maxU = Math.Max(maxU, f.MaxU);
                minV = Math.Min(minV, f.MinV); maxV = Math.Max(maxV, f.MaxV);
            }
            _origemU = minU; _origemV = minV;
            var lado = Math.Max(maxU - minU, maxV - minV);
            // The cell side is the largest extent divided by max(8, √faces). For example, 10000
            // faces over 200 units give cells of 2, and 16 faces over 80 units give 80/8 = 10. A
            // degenerate extent falls back to 1.0.
            _celula = lado > 1e-9 ? lado / Math.Max(8, Math.Sqrt(faces.Count)) : 1.0;
            for (var i = 0; i < faces.Count; i++)
                Inserir(i, faces[i]);
        }

        private void Inserir(int indice, FaceProjetada f)
        {
            var (u0, v0) = Celula(f.MinU, f.MinV);
            var (u1, v1) = Celula(f.MaxU, f.MaxV);
            // A face whose box would span more than 400 cells is stored once in _grandes instead.
            // The product is taken in long so that a huge span cannot overflow int.
            if ((long)(u1 - u0 + 1) * (v1 - v0 + 1) > MaximoDeCelulasPorFace)
            {
                _grandes.Add(indice);
                return;
            }
            for (var u = u0; u <= u1; u++)
                for (var v = v0; v <= v1; v++)
                {
                    if (!_baldes.TryGetValue((u, v), out var lista))
                        _baldes[(u, v)] = lista = new List<int>();
                    lista.Add(indice);
                }
        }

        private (int U, int V) Celula(double u, double v) =>
            ((int)Math.Floor((u - _origemU) / _celula), (int)Math.Floor((v - _origemV) / _celula));

        /// <summary>
        /// Yields each face index whose cells touch the query box only once, thanks to vistos,
        /// followed by all large faces. Callers still need their own exact box test.
        /// </summary>
        public IEnumerable<int> Perto(double minU, double minV, double maxU, double maxV)
        {
            var (u0, v0) = Celula(minU, minV);
            var (u1, v1) = Celula(maxU, maxV);
            var vistos = new HashSet<int>();
            for (var u = u0; u <= u1; u++)
                for (var v = v0; v <= v1; v++)
                {
                    if (!_baldes.TryGetValue((u, v), out var lista)) continue;
                    foreach (var i in lista)
                        if (vistos.Add(i)) yield return i;
                }
            foreach (var i in _grandes)
                if (vistos.Add(i)) yield return i;
        }
    }

    // ---------------------------------------------------------------- recorte

    /// <summary>
    /// Para cada face candidata, coleta os intervalos do parâmetro da aresta em que ela está
    /// à frente; o resto é visível.
    /// </summary>
    private static void Recortar(Aresta aresta, Point3[] proj, List<FaceProjetada> faces,
        GradeDeFaces grade, List<SegmentoVisivel> saida)
    {
        var pa = proj[aresta.I];
        var pb = proj[aresta.J];
        var a = new Point2(pa.X, pa.Y);
        var b = new Point2(pb.X, pb.Y);
        // The tolerance scales with the 2D edge length, with a floor of 1e-9. It is used ×100
        // below to discard slivers.
        var tolerancia = Math.Max(a.DistanceTo(b) * 1e-9, 1e-9);

        var escondidos = new List<(double De, double Ate)>();
        var ts = new List<double>();

        foreach (var i in grade.Perto(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                     Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)))
        {
            var f = faces[i];
            // Grid cells are coarse, so the exact bounding-box rejection is repeated for each
            // candidate face.
            if (Math.Max(a.X, b.X) < f.MinU || Math.Min(a.X, b.X) > f.MaxU
                || Math.Max(a.Y, b.Y) < f.MinV || Math.Min(a.Y, b.Y) > f.MaxV) continue;

            ts.Clear();
            // The crossings with the polygon's sides, plus 0 and 1, cut the edge into pieces that
            // lie wholly inside or wholly outside the face. An edge entering at t=0.3 and leaving
            // at 0.6 gives [0,0.3], [0.3,0.6] and [0.6,1].
            ts.Add(0.0);
            ts.Add(1.0);
            var poligono = f.Poligono;
            for (var k = 0; k < poligono.Length; k++)
            {
                var cruzamento = Parametro(a, b, poligono[k], poligono[(k + 1) % poligono.Length]);
                if (cruzamento is { } t && t > 0 && t < 1)
                    ts.Add(t);
            }
            ts.Sort();

            for (var k = 0; k + 1 < ts.Count; k++)
            {
                var t0 = ts[k];
                var t1 = ts[k + 1];
                // Skips near-empty pieces, such as those from duplicate crossings at a polygon
                // vertex.
                if (t1 - t0 < 1e-9) continue;
                var tm = (t0 + t1) / 2;
                var p = new Point2(a.X + (b.X - a.X) * tm, a.Y + (b.Y - a.Y) * tm);
                // Testing only the midpoint is enough, because no polygon side crosses the
                // interior of a piece.
                if (!GeometryUtils.PointInPolygon(p, poligono)) continue;

                // Both depths are taken at the same midpoint: the edge's by linear interpolation,
                // the face's by solving its plane for z.
                var z = pa.Z + (pb.Z - pa.Z) * tm;                       // da aresta
                // A piece is hidden only when the edge is farther than the face by a relative
                // margin. The face's own edges and those of coplanar neighbours get z ≈ zFace and
                // stay visible.
                var zFace = (f.K - f.A * p.X - f.B * p.Y) / f.C;         // da face
                // tem de estar realmente atrás, não na mesma face por ruído de arredondamento
                if (z > zFace + Math.Max(Math.Abs(zFace), 1.0) * 1e-7)
                    escondidos.Add((t0, t1));
            }
        }

        // Sobra turns the hidden ranges gathered over all candidate faces into their complement in
        // [0,1]. Each visible range becomes one output segment.
        foreach (var (t0, t1) in Sobra(escondidos))
        {
            var p = new Point2(a.X + (b.X - a.X) * t0, a.Y + (b.Y - a.Y) * t0);
            var q = new Point2(a.X + (b.X - a.X) * t1, a.Y + (b.Y - a.Y) * t1);
            // For example, a 10-unit edge has a tolerance of 1e-8, so visible pieces of 1e-6 or
            // shorter are dropped.
            if (p.DistanceTo(q) <= tolerancia * 100) continue;
            saida.Add(new SegmentoVisivel(p, q, aresta.Elemento, aresta.Especie));
        }
    }

    /// <summary>Parâmetro sobre a aresta (a,b) do cruzamento com o lado (c,d), se houver.</summary>
    private static double? Parametro(Point2 a, Point2 b, Point2 c, Point2 d)
    {
        var ex = b.X - a.X;
        var ey = b.Y - a.Y;
        var fx = d.X - c.X;
        var fy = d.Y - c.Y;
        // This is the cross product of the two directions. Near zero means parallel or collinear,
        // and a collinear overlap adds no split point.
        var denom = ex * fy - ey * fx;
        if (Math.Abs(denom) < 1e-15) return null; // paralelos
        var t = ((c.X - a.X) * fy - (c.Y - a.Y) * fx) / denom;
        var u = ((c.X - a.X) * ey - (c.Y - a.Y) * ex) / denom;
        // u must lie in [0,1] for the crossing to be on the polygon side. t is returned unclamped,
        // and Recortar keeps it only strictly inside (0,1).
        return u is >= 0 and <= 1 ? t : null;
    }

    /// <summary>
    /// Sweeps the hidden ranges in start order, keeping a cursor at the farthest end reached; each
    /// gap above 1e-9 is visible. Hidden (0.2,0.5) and (0.4,0.7) give visible (0,0.2) and (0.7,1).
    /// The caller's list is sorted in place.
    /// </summary>
    private static List<(double De, double Ate)> Sobra(List<(double De, double Ate)> escondidos)
    {
        var faixas = new List<(double De, double Ate)>();
        if (escondidos.Count == 0)
        {
            faixas.Add((0, 1));
            return faixas;
        }
        escondidos.Sort((x, y) => x.De.CompareTo(y.De));
        double cursor = 0;
        foreach (var (de, ate) in escondidos)
        {
            if (de > cursor + 1e-9)
                faixas.Add((cursor, de));
            cursor = Math.Max(cursor, ate);
        }
        if (cursor < 1 - 1e-9)
            faixas.Add((cursor, 1));
        return faixas;
    }

    // ---------------------------------------------------------------- fusão

    /// <summary>
    /// Funde faixas colineares e contíguas da mesma espécie (o recorte entrega a aresta aos
    /// pedaços, uma vez por face que a contribui). O elemento que subsiste é o do
    /// primeiro dos que se juntaram.
    /// </summary>
    private static List<SegmentoVisivel> Unir(List<SegmentoVisivel> segmentos)
    {
        // Groups by species and by supporting line. The line is identified by its unit direction
        // rounded to 1e-6 and its signed distance from the origin rounded to 1e-4.
        var grupos = new Dictionary<(FaceKind, long, long, long), List<SegmentoVisivel>>();
        foreach (var s in segmentos)
        {
            var dx = s.B.X - s.A.X;
            var dy = s.B.Y - s.A.Y;
            var comprimento = Math.Sqrt(dx * dx + dy * dy);
            // Segments shorter than 1e-9 are dropped here and never reach the output.
            if (comprimento < 1e-9) continue;
            dx /= comprimento;
            dy /= comprimento;
            // Flips the direction to point toward +X, or toward +Y when vertical, so a segment and
            // its reverse share a key.
            if (dx < -1e-12 || (Math.Abs(dx) <= 1e-12 && dy < 0))
            {
                dx = -dx;
                dy = -dy;
            }
            // Crossing the unit direction with A gives the line's signed perpendicular distance
            // from the origin, which is the same for every point on the line.
            var distancia = dx * s.A.Y - dy * s.A.X;
            // distância com quatro decimais
            var chave = (s.Especie, (long)Math.Round(dx * 1e6),
                (long)Math.Round(dy * 1e6), (long)Math.Round(distancia * 1e4));
            if (!grupos.TryGetValue(chave, out var lista))
                grupos[chave] = lista = new List<SegmentoVisivel>();
            lista.Add(s);
        }

        var resultado = new List<SegmentoVisivel>();
        foreach (var (chave, membros) in grupos)
        {
            // A lone segment is returned unchanged, keeping its original endpoint order.
            if (membros.Count == 1)
            {
                resultado.Add(membros[0]);
                continue;
            }
            var (_, cx, cy, _) = chave;
            var ux = cx / 1e6;  // o arredondamento usado na chave derruba a unidade
            var uy = cy / 1e6;
            double Traz(Point2 p) => p.X * ux + p.Y * uy;
            var origem = membros[0].A;
            var zero = Traz(origem);
            // Turns each member into a 1D interval along the direction; ordering by start lets a
            // single pass do the merge.
            var ts = (from s in membros
                let t0 = Traz(s.A)
                let t1 = Traz(s.B)
                select (De: Math.Min(t0, t1), Ate: Math.Max(t0, t1), s.Elemento))
                .OrderBy(t => t.De).ToList();
            // Output points are rebuilt on the line through the first member's A. Each merged
            // segment runs from its lower projection to its higher one.
            Point2 Ponto(double t) =>
                new(origem.X + ux * (t - zero), origem.Y + uy * (t - zero));
            var (de, ate, elemento) = ts[0];
            foreach (var (d, a, e) in ts.Skip(1))
            {
                // Intervals that overlap, touch or leave a gap of at most 1e-6 are merged. [0,2]
                // and [2.0000005,3] become [0,3], while [0,2] and [2.1,3] stay separate.
                if (d <= ate + 1e-6)
                    ate = Math.Max(ate, a);
                else
                {
                    resultado.Add(new SegmentoVisivel(Ponto(de), Ponto(ate), elemento, chave.Item1));
                    de = d;
                    ate = a;
                    elemento = e;
                }
            }
            resultado.Add(new SegmentoVisivel(Ponto(de), Ponto(ate), elemento, chave.Item1));
        }
        return resultado;
    }
}
