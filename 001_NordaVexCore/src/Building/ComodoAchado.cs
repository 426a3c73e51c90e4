using System.Runtime.CompilerServices;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building
{
    /// <summary>Um cômodo detectado pela rede de paredes: o contorno e um ponto dentro dele.</summary>
    public sealed record ComodoAchado(IReadOnlyList<Point2> Contorno, Point2 Semente)
    {
        /// <summary>Área interna, em unidades de projeto².</summary>
        public double Area => Math.Abs(GeometryUtils.PolygonArea(Contorno));
    }

    /// <summary>
    /// Detecta cômodos — o equivalente ao "Encontrar espaços" do Revit. O contorno de um cômodo é o
    /// anel delimitado pela <b>borda interna</b> das paredes que o cercam: a rede de paredes se
    /// fecha na linha de locação, então o miolo achado pela rede corresponde à face oposta de cada
    /// lado (os centros se encontram no canto, onde as paredes se interceptam). Por isso o contorno
    /// é deslocado de meia espessura de cada parede, para o lado do cômodo.
    /// </summary>
    public static class DetectorDeAmbientes
    {
        /// <summary>A tolerância de comparação geométrica do grafo de paredes.</summary>
        private const double Tolerancia = 1e-6;

        /// <summary>A rede de paredes de um pavimento.</summary>
        public static GrafoDeParedes GrafoDo(BuildingModel modelo, Level pavimento,
            double metrosPorUnidade)
            => GrafoDeParedes.Montar(modelo.Do(pavimento).OfType<WallElement>().ToList(),
                metrosPorUnidade);

        /// <summary>O contorno interno do cômodo que contém o ponto, ou <c>null</c>.</summary>
        public static ComodoAchado? Em(BuildingModel modelo, Level pavimento, Point2 ponto,
            double metrosPorUnidade)
        {
            var grafo = GrafoDo(modelo, pavimento, metrosPorUnidade);
            var face = grafo.FaceEm(ponto);
            if (face == null) return null;

            var contorno = ContornoInterno(face, Espessuras(modelo, pavimento, metrosPorUnidade));
            // The grid face is bounded by wall centre lines, so a point near a wall can sit in the
            // face yet fall outside the inner ring, and then no room is returned.
            return !GeometryUtils.PointInPolygon(ponto, contorno) ? null
                : new ComodoAchado(contorno, ponto);
        }

        /// <summary>Cômodos que as paredes delimitam mas que ainda não têm ambiente.</summary>
        public static List<ComodoAchado> SemAmbiente(BuildingModel modelo, Level pavimento,
            double metrosPorUnidade)
        {
            var grafo = GrafoDo(modelo, pavimento, metrosPorUnidade);
            var espessuras = Espessuras(modelo, pavimento, metrosPorUnidade);
            var ambientes = modelo.Do(pavimento).OfType<RoomElement>().ToList();

            var achados = new List<ComodoAchado>();
            foreach (var face in grafo.Faces)
            {
                var contorno = ContornoInterno(face, espessuras);
                if (contorno.Count < 3) continue;
                // A room counts as already present when its seed or, with a usable outline, its
                // centre lies in the ring, so a room whose seed has moved off still blocks a
                // duplicate.
                if (ambientes.Any(a => GeometryUtils.PointInPolygon(a.Semente, contorno) ||
                    a.Contorno.Count >= 3 && GeometryUtils.PointInPolygon(a.Centro, contorno))) continue;
                // A ring with no inner point found by PontoDentro is dropped rather than reported
                // with a seed outside it.
                if (PontoDentro(contorno) is { } semente)
                    achados.Add(new ComodoAchado(contorno, semente));
            }
            return achados;
        }

        /// <summary>
        /// Mantém os ambientes com contorno acompanhando as paredes: reconstrói os que têm
        /// <see cref="RoomElement.ContornoFixo"/> desligado — o autogerado — e marca como aberto
        /// os que não fecham mais um cômodo. Devolve quantos mudaram.
        /// </summary>
        public static int Atualizar(BuildingModel modelo, double metrosPorUnidade)
        {
            int alterados = 0;
            foreach (var pavimento in modelo.Pavimentos)
            {
                var ambientes = modelo.Do(pavimento).OfType<RoomElement>()
                    .Where(a => !a.ContornoFixo).ToList();
                if (ambientes.Count == 0) continue;

                var grafo = GrafoDo(modelo, pavimento, metrosPorUnidade);
                var espessuras = Espessuras(modelo, pavimento, metrosPorUnidade);
                // A face claims only the first room whose seed falls in it; later rooms in the
                // same face are marked open instead of getting the same outline twice.
                var jaReconheceu = new HashSet<FaceDeParedes>();
                foreach (var ambiente in ambientes)
                {
                    var face = grafo.FaceEm(ambiente.Semente);
                    var contorno = face == null ? null : ContornoInterno(face, espessuras);
                    if (face == null || contorno == null || contorno.Count < 3
                        || !jaReconheceu.Add(face))
                    {
                        if (!ambiente.Aberto) { ambiente.Aberto = true; alterados++; }
                        continue;
                    }

                    // An unchanged closed room is skipped so the count holds only rooms that
                    // really changed; a room reopening with the same outline still counts.
                    if (!ambiente.Aberto && Iguais(ambiente.Contorno, contorno)) continue;
                    ambiente.Aberto = false;
                    // The outline list is refilled in place, so anything holding a reference to it
                    // sees the new ring.
                    ambiente.Contorno.Clear();
                    ambiente.Contorno.AddRange(contorno);
                    alterados++;
                }
            }
            return alterados;
        }

        /// <summary>Duas sequências de pontos são o mesmo anel? Rotação no início é aceita, porque o
        /// contorno gerado pode começar em outro lugar.</summary>
        private static bool Iguais(IReadOnlyList<Point2> a, IReadOnlyList<Point2> b)
        {
            static bool Perto(Point2 p, Point2 q)
                => Math.Abs(p.X - q.X) <= Tolerancia && Math.Abs(p.Y - q.Y) <= Tolerancia;
            // Different counts are never equal; two empty rings are equal.
            if (a.Count != b.Count || a.Count == 0) return a.Count == b.Count;
            for (int r = 0; r < b.Count; r++)
            {
                // Each start in b that matches a[0] is tried; the walk keeps the same winding, so
                // a reversed ring does not match.
                if (!Perto(a[0], b[r])) continue;
                bool casa = true;
                for (int i = 1; i < a.Count && casa; i++)
                    casa = Perto(a[i], b[(r + i) % b.Count]);
                if (casa) return true;
            }
            return false;
        }

        /// <summary>O menor ambiente do pavimento que guarda o ponto.</summary>
        public static RoomElement? AmbienteEm(BuildingModel modelo, Level pavimento, Point2 ponto)
            => modelo.Do(pavimento).OfType<RoomElement>()
                .Where(a => a.Contorno.Count >= 3 && GeometryUtils.PointInPolygon(ponto, a.Contorno))
                .OrderBy(a => a.Area)
                .FirstOrDefault();

        /// <summary>O ambiente que guarda um elemento (pelo ponto deste), ou <c>null</c>.</summary>
        public static RoomElement? AmbienteDe(BuildingModel modelo, BuildingElement elemento)
        {
            Point2? p = elemento switch
            {
                DeviceElement d => d.Posicao,
                FurnitureElement f => f.Posicao,
                _ => null,
            };
            if (p is not { } ponto) return null;
            var pavimento = modelo.PavimentoDe(elemento);
            return pavimento == null ? null : AmbienteEm(modelo, pavimento, ponto);
        }

        /// <summary>Meia espessura de cada parede do pavimento, em unidades de projeto, indexada
        /// pelo id — para deslocar a borda aresta a aresta.</summary>
        private static Dictionary<Guid, double> Espessuras(BuildingModel modelo, Level pavimento,
            double metrosPorUnidade)
        {
            // The floor on the factor keeps a zero or negative unit scale from dividing by zero;
            // such scales give huge half thicknesses, so the ring usually collapses and comes back
            // empty.
            double fator = Math.Max(metrosPorUnidade, 1e-12);
            return modelo.Do(pavimento).OfType<WallElement>()
                .ToDictionary(p => p.Id, p => p.Tipo.EspessuraM / fator / 2.0);
        }

        /// <summary>
        /// O contorno da face deslocado para a borda interna das paredes que a cercam. Cada aresta
        /// anda para dentro do cômodo, na direção normal vezes a meia espessura da parede daquele
        /// lado; o contorno novo é a interseção dessas arestas vizinhas. Lista vazia quando não
        /// sobra um anel de área positiva (a face externa, por exemplo).
        /// </summary>
        public static List<Point2> ContornoInterno(FaceDeParedes face,
            IReadOnlyDictionary<Guid, double> meiaEspessura)
        {
            var poligono = face.Contorno;
            int n = poligono.Count;
            // Fewer than three corners cannot enclose an area.
            if (n < 3) return new List<Point2>();

            var pontos = new Point2[n];
            var direcoes = new Point2[n];
            for (int i = 0; i < n; i++)
            {
                var a = poligono[i];
                var b = poligono[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double comprimento = Math.Sqrt(dx * dx + dy * dy);
                // A zero length edge takes an arbitrary unit direction so the division stays
                // finite.
                var direcao = comprimento < 1e-12 ? new Point2(1, 0) : new Point2(dx / comprimento, dy / comprimento);
                var normal = new Point2(-direcao.Y, direcao.X); // lado esquerdo: para dentro da face
                // When several walls share this side the thickest half thickness wins; an unknown
                // wall id counts as zero and a side with no walls moves not at all.
                double meia = face.ParedesDoLado[i]
                    .Select(id => meiaEspessura.GetValueOrDefault(id))
                    .DefaultIfEmpty(0).Max();
                // Each offset line keeps its edge direction and is shifted to a point on it; the
                // new corners come from intersecting neighbouring lines.
                pontos[i] = new Point2(a.X + normal.X * meia, a.Y + normal.Y * meia);
                direcoes[i] = direcao;
            }

            var miolo = new List<Point2>(n);
            for (int i = 0; i < n; i++)
            {
                int anterior = (i - 1 + n) % n;
                // Parallel neighbours give no intersection; their shared corner is dropped, which
                // is harmless when the two lines coincide.
                if (Math.Abs(direcoes[anterior].X * direcoes[i].Y -
                    direcoes[anterior].Y * direcoes[i].X) < 1e-9) continue; // arestas alinhadas
                if (GeometryUtils.LineIntersection(pontos[anterior], direcoes[anterior],
                    pontos[i], direcoes[i]) is { } fim) miolo.Add(fim);
            }
            // A ring that flipped or shrank to nothing (for example the outer face, or a room
            // thinner than its walls) has non positive signed area and is rejected.
            if (miolo.Count < 3 || GeometryUtils.SignedPolygonArea(miolo) <= 1e-9)
                return new List<Point2>();
            return miolo;
        }

        /// <summary>Um ponto garantidamente dentro do polígono: a média dos vértices, com fallback
        /// por raios horizontais a partir de várias alturas.</summary>
        public static Point2? PontoDentro(IReadOnlyList<Point2> poligono)
        {
            if (poligono.Count < 3) return null;
            var centro = new Point2(poligono.Average(p => p.X), poligono.Average(p => p.Y));
            // The vertex mean lies inside any convex ring; concave rings such as an L shape may
            // need the scan below.
            if (GeometryUtils.PointInPolygon(centro, poligono)) return centro;

            double minY = poligono.Min(p => p.Y), maxY = poligono.Max(p => p.Y);
            // Heights go from the middle outward in halving steps, trying up to seven scan lines.
            foreach (double f in new[] { 0.5, 0.25, 0.75, 0.125, 0.375, 0.625, 0.875 })
            {
                double y = minY + (maxY - minY) * f;
                var cruzamentos = new List<double>();
                for (int i = 0; i < poligono.Count; i++)
                {
                    var p = poligono[i];
                    var q = poligono[(i + 1) % poligono.Count];
                    // The strict comparison counts each vertex on the scan line only once, and it
                    // also skips horizontal edges, so the division below never has zero
                    // denominator.
                    if ((p.Y > y) != (q.Y > y))
                        cruzamentos.Add(p.X + (y - p.Y) * (q.X - p.X) / (q.Y - p.Y));
                }
                cruzamentos.Sort();
                // Sorted crossings pair up as entry and exit; the midpoint of each pair lies
                // inside unless rounding breaks the pairing, hence the check.
                for (int i = 0; i + 1 < cruzamentos.Count; i += 2)
                {
                    var ponto = new Point2((cruzamentos[i] + cruzamentos[i + 1]) / 2.0, y);
                    if (GeometryUtils.PointInPolygon(ponto, poligono)) return ponto;
                }
            }
            return null;
        }
    }
}
