using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Cria a entidade do deslocamento (OFFSET) a partir da original, do afastamento
/// e de um ponto que diz para que lado deslocar.
///
/// Geometria pura, sem janela nenhuma: a original continua lá, a cópia deslocada
/// sai com a mesma camada. Na polilinha, os trechos deslocados são unidos pela
/// interseção das retas de trechos vizinhos.
/// </summary>
public static class OffsetBuilder
{
    /// <summary>
    /// Nova entidade deslocada, ou null se não der pra montar (círculo/arco
    /// encolhido até virar ponto, polilinha degenerada…).
    /// <paramref name="lado"/> é o ponto que indica para que lado deslocar.
    /// </summary>
    public static Entity? Build(Entity original, double distancia, Point2 lado) =>
        original switch
        {
            LineEntity linha       => OffsetLinha(linha, distancia, lado),
            CircleEntity circulo  => OffsetCirculo(circulo, distancia, lado),
            ArcEntity arco         => OffsetArco(arco, distancia, lado),
            PolylineEntity polilinha => OffsetPolilinha(polilinha, distancia, lado),
            _                      => null
        };

    private static Entity? OffsetLinha(LineEntity linha, double distancia, Point2 lado)
    {
        // Direção do trecho e o normal (perpendicular) que a gente usa pra deslocar.
        double dx = linha.End.X - linha.Start.X;
        double dy = linha.End.Y - linha.Start.Y;
        double comprimento = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length line has no perpendicular, so no offset can be made.
        if (comprimento < 1e-12) return null;       // trecho zero não tem perpendicular

        // The normal is the direction turned 90° counter-clockwise, so it points to the left of
        // Start→End.
        double nx = -dy / comprimento, ny = dx / comprimento;   // normal esquerdo

        // Que lado do plano o ponto de referência pisou: positivo, negativo ou na reta (1, -1, 0).
        // "> 0" → esquerdo, "< 0" → direito, "= 0" → bate em cima da linha (qualquer um serve).
        double segno = Math.Sign((lado.X - linha.Start.X) * nx + (lado.Y - linha.Start.Y) * ny);
        // Math.Sign returns 0 only when the pick lies exactly on the line; the offset then goes to
        // the left.
        if (segno == 0) segno = 1;      // em cima da reta: desloca pra esquerda

        double deltaX = nx * distancia * segno;
        double deltaY = ny * distancia * segno;

        var r = (LineEntity)linha.CloneEntity();
        r.Start = new Point2(linha.Start.X + deltaX, linha.Start.Y + deltaY);
        r.End   = new Point2(linha.End.X   + deltaX, linha.End.Y   + deltaY);
        return r;
    }

    private static Entity? OffsetCirculo(CircleEntity circulo, double distancia, Point2 lado)
    {
        // Ponto fora do círculo aumenta o raio; ponto dentro (ou em cima) diminui.
        bool paraFora = lado.DistanceTo(circulo.Center) > circulo.Radius;
        // The pick decides growing or shrinking: offsetting 2 inward from radius 5 gives radius 3.
        double novoRaio = paraFora ? circulo.Radius + distancia : circulo.Radius - distancia;

        // An inward offset at or past the radius would leave no circle.
        if (novoRaio <= 1e-9) return null;      // deslocamento encolheu até virar ponto

        var r = (CircleEntity)circulo.CloneEntity();
        r.Radius = novoRaio;
        return r;
    }

    private static Entity? OffsetArco(ArcEntity arco, double distancia, Point2 lado)
    {
        bool paraFora = lado.DistanceTo(arco.Center) > arco.Radius;
        // The arc keeps its centre and its angles; only the radius moves, so its length grows or
        // shrinks with it.
        double novoRaio = paraFora ? arco.Radius + distancia : arco.Radius - distancia;

        if (novoRaio <= 1e-9) return null;

        var r = (ArcEntity)arco.CloneEntity();
        r.Radius = novoRaio;
        return r;
    }

    /// <summary>
    /// Polilinha recebe um offset reto trecho a trecho; cada vértice novo é a
    /// interseção das retas de dois trechos deslocados vizinhos.
    /// </summary>
    private static Entity? OffsetPolilinha(PolylineEntity polilinha, double distancia, Point2 lado)
    {
        if (polilinha.Vertices.Count < 2) return null;

        int trechos = polilinha.IsClosed ? polilinha.Vertices.Count : polilinha.Vertices.Count - 1;

        // O lado vale para a polilinha inteira: é decidido pelo trecho mais
        // próximo do ponto de referência.
        double segno = DescobrirLado(polilinha, lado, trechos);

        var deslocados = new List<(Point2 a, Point2 b)>(trechos);

        for (int i = 0; i < trechos; i++)
        {
            Point2 a = polilinha.Vertices[i].Point;
            Point2 b = polilinha.Vertices[(i + 1) % polilinha.Vertices.Count].Point;

            double dx = b.X - a.X, dy = b.Y - a.Y;
            double comprimento = Math.Sqrt(dx * dx + dy * dy);
            // Segments of zero length are dropped, so they add no vertex of their own.
            if (comprimento < 1e-12) continue;      // trecho repetido: nem desloca, nem vira vértice fantasma

            // Normal do trecho multiplicado pelo lado escolhido — por isso a distância sai
            // igual em todo trecho, sem virar do avesso quando a direção de um deles inverte.
            double deltaX = -dy / comprimento * distancia * segno;
            double deltaY =  dx / comprimento * distancia * segno;

            deslocados.Add((new Point2(a.X + deltaX, a.Y + deltaY),
                            new Point2(b.X + deltaX, b.Y + deltaY)));
        }

        if (deslocados.Count == 0) return null;

        var r = new PolylineEntity
        {
            Layer = polilinha.Layer,
            Color = polilinha.Color,
            IsClosed = polilinha.IsClosed,
            IsModified = true
        };

        // Aberta: as pontas são o início do primeiro trecho deslocado e o fim do
        // último. Os vértices do meio são a interseção das retas de trechos vizinhos;
        // se forem paralelas, vale o fim do trecho deslocado.
        if (!polilinha.IsClosed)
            r.Vertices.Add(new PolylineVertex(deslocados[0].a, 0));

        for (int i = 0; i < deslocados.Count; i++)
        {
            // Último trecho da polilinha aberta: termina no seu fim deslocado.
            if (i == deslocados.Count - 1 && !polilinha.IsClosed)
            {
                r.Vertices.Add(new PolylineVertex(deslocados[i].b, 0));
                break;
            }

            var (_, fim) = deslocados[i];
            // The modulo wraps the last segment back to the first, which on a closed polyline
            // makes the closing corner.
            var (inicioProx, fimProx) = deslocados[(i + 1) % deslocados.Count];

            // Parallel or collinear neighbours have no crossing, so the shared vertex becomes the
            // moved end of the current segment.
            Point2 ponto = InterseccaoDeRetas(deslocados[i].a, deslocados[i].b, inicioProx, fimProx) ?? fim;
            r.Vertices.Add(new PolylineVertex(ponto, 0));
        }

        // Menos de dois vértices não forma polilinha.
        if (r.Vertices.Count < 2) return null;
        return r;
    }

    // Lado (1 = esquerdo, -1 = direito) em que o ponto de referência fica em relação
    // ao trecho da polilinha mais próximo dele.
    private static double DescobrirLado(PolylineEntity polilinha, Point2 lado, int totalTrechos)
    {
        double menorDist = double.MaxValue;
        // Without a usable segment the side falls back to left.
        double ladoVencedor = 1;

        for (int i = 0; i < totalTrechos; i++)
        {
            Point2 a = polilinha.Vertices[i].Point;
            Point2 b = polilinha.Vertices[(i + 1) % polilinha.Vertices.Count].Point;

            double dist = GeometryUtils.DistanceToSegment(lado, a, b);
            // When two segments are equally close, the earlier one wins.
            if (dist >= menorDist) continue;

            menorDist = dist;

            double dx = b.X - a.X, dy = b.Y - a.Y;
            double comprimento = Math.Sqrt(dx * dx + dy * dy);
            // The distance is kept even for a zero-length segment, but it does not change the side
            // chosen.
            if (comprimento < 1e-12) continue;

            // Mesma convenção da linha: positivo é o lado esquerdo do trecho.
            ladoVencedor = (lado.X - a.X) * (dy / comprimento) * -1 + (lado.Y - a.Y) * (dx / comprimento) >= 0 ? 1 : -1;
        }

        return ladoVencedor;
    }

    /// <summary>Interseção das retas que passam por A1-A2 e B1-B2, ou null se forem paralelas.</summary>
    private static Point2? InterseccaoDeRetas(Point2 a1, Point2 a2, Point2 b1, Point2 b2)
    {
        double d1x = a2.X - a1.X, d1y = a2.Y - a1.Y;
        double d2x = b2.X - b1.X, d2y = b2.Y - b1.Y;

        double det = d1x * d2y - d1y * d2x;
        // Near-parallel lines are treated as parallel so that a tiny determinant does not fling
        // the vertex far away.
        if (Math.Abs(det) < 1e-12) return null;

        // t places the crossing along the first line, measured in lengths of A1→A2.
        double t = ((b1.X - a1.X) * d2y - (b1.Y - a1.Y) * d2x) / det;
        return new Point2(a1.X + t * d1x, a1.Y + t * d1y);
    }
}
