namespace NordaVex.Core.Editing;

using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Spatial;

/// <summary>
/// Engine de object snap — equivalente ao "Running Object Snap" do AutoCAD.
/// Dado um ponto de cursor (em coordenadas-documento) e um índice espacial,
/// retorna o melhor ponto magnético dentro da tolerância.
///
/// Tipos suportados (<see cref="SnapModes"/>):
///  <list type="bullet">
///   <item><b>Endpoint</b> — extremidades de linhas, arcos, polilinhas.</item>
///   <item><b>Midpoint</b> — pontos médios de segmentos.</item>
///   <item><b>Center</b> — centro de círculos e arcos.</item>
///   <item><b>Quadrant</b> — pontos cardinais em círculos/arcos (0°, 90°, 180°, 270°).</item>
///   <item><b>Intersection</b> — intersecção geométrica entre segmentos próximos.</item>
///  </list>
/// </summary>
public class SnapEngine {
    /// <summary>
    /// Modos de snap habilitados; por padrão <see cref="SnapModes.Default"/>.
    /// </summary>
    public SnapModes Modes { get; set; } = SnapModes.Default;

    /// <summary>
    /// Teto de candidatos a comparar — protege a resposta do pico "encostar um
    /// ponto num segundo desenho". 40k pontos cobrem com folga qualquer tela.
    /// </summary>
    private const int MaximoDePontos = 40000;

    /// <summary>
    /// Profundidade máxima ao desmontar aninhamentos de bloco: bloco referenciando
    /// bloco até 6 níveis. Mais que isso é desenho patológico (e ciclo disfarçado).
    /// </summary>
    private const int ProfundidadeMaxima = 6;

    /// <summary>
    /// Limite de entidades VISITADAS (não só as que entram na resposta) durante a
    /// inspeção dos blocos. Existe por causa do padrão hostil de arquivo: centenas de
    /// blocos referenciando-se milhares de vezes — o filtro de <i>bounding box</i>
    /// descarta todas e a resposta sai vazia, mas o laço sozinho travava a UI.
    /// </summary>
    private const int MaximoDeVisitas = 250000;

    public SnapPoint? Find(Point2 cursor, double tolerancia, SpatialIndex indice, Point2? referencia = null) {
        if (Modes == SnapModes.None) { return null; }

        // Aumentar raio de busca ligeiramente para pegar ícones da tolerância
        List<Entity> candidatas = [.. indice.QueryNear(cursor, tolerancia * 2)];
        if (candidatas.Count == 0) { return null; }

        SnapPoint? melhor = null;
        double melhorDistancia = tolerancia;
        int pontosOlhados = 0;

        // The first candidate within tolerance is always taken, even at exactly the tolerance.
        // After that, a point wins only if it is closer by more than 1e-9, or within 1e-9 and of
        // lower Priority.
        void considerar(SnapPoint sp) {
            pontosOlhados++;
            if (!Habilitado(sp.Kind)) { return; }
            double d = cursor.DistanceTo(sp.Point);
            if (d > tolerancia) { return; }
            // Empate (±ε) resolvido pela prioridade do tipo de snap: vence o de menor prioridade.
            if (melhor == null
                || d < melhorDistancia - 1e-9
                || (Math.Abs(d - melhorDistancia) <= 1e-9
                    && sp.Priority < melhor.Value.Priority)) {
                melhor = sp;
                melhorDistancia = d;
            }
        }

        List<Entity> geom = [];
        // Explode blocos
        int visitas = 0;
        foreach (var e in candidatas) {
            // A hidden layer on an insert hides the whole block, including its insertion point and
            // its children.
            if (!e.Layer.IsVisible) { continue; }
            if (e is InsertEntity bloco) {
                // Origem do bloco é snapável (como no AutoCAD)
                considerar(new SnapPoint(bloco.Position, SnapKind.Insertion));
                // Uses the same doubled radius as the index query, so children are filtered as
                // generously as top-level entities.
                AbrirBloco(bloco, Transform2.Identity, 0, cursor, tolerancia * 2, geom, considerar, ref visitas);
            } else {
                geom.Add(e);
            }
        }

        foreach (var e in geom) {
            // Checked once per entity, so a single entity may push the count past the cap. Every
            // point offered to considerar counts, including disabled kinds and points out of
            // tolerance.
            if (pontosOlhados > MaximoDePontos) { break; } // teto de segurança (peça patológica)
            foreach (var sp in e.GetSnapPoints()) { considerar(sp); }

            // Perpendicular/Tangente precisam de um ponto de referência.
            if (referencia != null) {
                Point2 r = referencia.Value;
                if (Modes.HasFlag(SnapModes.Perpendicular)) {
                    if (Perpendicular(e, r, cursor) is SnapPoint sp) { considerar(sp); }
                }
                if (Modes.HasFlag(SnapModes.Tangent)) {
                    if (Tangente(e, r, cursor) is SnapPoint sp) { considerar(sp); }
                }
            }
            if (Modes.HasFlag(SnapModes.Nearest)) {
                if (MaisProximo(e, cursor) is SnapPoint sp) { considerar(sp); }
            }
        }

        // Intersecções entre pares de entidades de geom
        if (Modes.HasFlag(SnapModes.Intersection)) {
            var inter = ProcurarInterseccao(cursor, tolerancia, geom);
            // Intersection competes on distance alone and must be strictly closer. A tie keeps the
            // earlier point, and snap priority plays no part. melhorDistancia is not updated here
            // because nothing is compared after this.
            if (inter is SnapPoint isp && (melhor == null || cursor.DistanceTo(isp.Point) < melhorDistancia)) {
                melhor = isp;
            }
        }

        return melhor;
    }

    // -------------------------------------------------------------------------
    // Filtros de modo
    // -------------------------------------------------------------------------

    /// <summary>
    /// Caminha dentro de um bloco referenciado, aplicando posição/escala/rotação.
    /// É a base do bloco rígido escalado/rotacionado: sem isso o endpoint/centro de
    /// nada dentro de um bloco cotado aparece no referencial do INSERT, e a cota
    /// nasce atada ao bloco — e escalá-lo deixava cota e geometria em escalas
    /// diferentes.
    ///
    /// Sem este método o snap também ignorava blocos inteiros: `Find` chama
    /// `GetSnapPoints` direto, e para `InsertEntity` o default devolve só a origem.
    /// </summary>
    private static void AbrirBloco(InsertEntity bloco, Transform2 externa, int nivel, Point2 cursor, double raio,
                                   List<Entity> destino, Action<SnapPoint> considerar, ref int visitas) {
        // An empty definition has nothing to snap. The depth cap also stops self-referencing
        // blocks from recursing forever.
        if (nivel >= ProfundidadeMaxima || bloco.Block.Entities.Count == 0) { return; }

        // entidade-filha local → mundo: translação pelo −BasePoint, escala, rotação
        // em torno do BasePoint, e por fim posição + externa.
        Transform2 a = Transform2.Translation(-bloco.Block.BasePoint.X, -bloco.Block.BasePoint.Y)
            .Then(Transform2.Scaling(Point2.Origin, bloco.ScaleX, bloco.ScaleY))
            .Then(Transform2.Rotation(Point2.Origin, bloco.Rotation))
            .Then(Transform2.Translation(bloco.Position.X, bloco.Position.Y))
            .Then(externa);
        // The chain above maps a child from block space to world: shift by minus BasePoint, scale,
        // rotate, move to Position, then apply the parent chain. A zero scale makes the
        // determinant zero, so Inverse below would be meaningless; the whole block is skipped.
        if (Math.Abs(a.Determinant) < 1e-18) { return; } // escala degenerada: nada visível

        // Mundo → espaço original do bloco (para filtrar pelo nosso próprio índice
        // espacial, que guarda as coordenadas originais da BlockDefinition).
        Transform2 inv = a.Inverse();
        Point2 cESp = inv.Apply(cursor);
        // The Frobenius norm of the inverse is never below its largest stretch, so raioESp never
        // under-sizes the box test. Example: uniform scale 4 gives a norm of √2/4 ≈ 0.354, so a
        // world radius of 2 becomes about 0.707 rather than 0.5.
        double escala = Math.Sqrt(inv.A * inv.A + inv.B * inv.B + inv.C * inv.C + inv.D * inv.D);
        double raioESp = raio * escala;

        foreach (var ent in bloco.Block.Entities) {
            // Teto de VISITAS (não só de candidatos): centenas de blocos podem referenciar
            // um ao outro dezenas de milhares de vezes, a caixa filtra todos e a resposta
            // sai vazia — mas o laço sozinho travava a tela.
            if (++visitas > MaximoDeVisitas) { return; }
            if (!ent.Layer.IsVisible) { continue; }

            if (ent is InsertEntity sub) { // bloco aninhado: a origem também conta
                considerar(new SnapPoint(a.Apply(sub.Position), SnapKind.Insertion));
                // Passes the accumulated transform `a` as the parent and the world-space radius
                // unchanged, because each level derives its own inverse. nivel starts at 0, so
                // levels 0 to 5 are opened and a block at level 6 returns at once.
                AbrirBloco(sub, a, nivel + 1, cursor, raio, destino, considerar, ref visitas);
                continue;
            }

            // Primeiro corta por caixa no espaço original (barato), depois transforma.
            var c = BoundingBox.Vazia;
            ent.ExpandBounds(ref c);
            if (!c.TemConteudo) { continue; }
            if (cESp.X < c.MinX - raioESp || cESp.X > c.MaxX + raioESp
             || cESp.Y < c.MinY - raioESp || cESp.Y > c.MaxY + raioESp) { continue; }

            // Clones the child before transforming it, so the shared block definition keeps its
            // original coordinates for every other insert.
            var filha = ent.CloneEntity();
            filha.AplicarSistemaDoArquivo(a); // geometria em coordenadas de mundo
            destino.Add(filha);
        }
    }

    private bool Habilitado(SnapKind tipo) => tipo switch {
        SnapKind.Endpoint => Modes.HasFlag(SnapModes.Endpoint),
        SnapKind.Midpoint => Modes.HasFlag(SnapModes.Midpoint),
        SnapKind.Center => Modes.HasFlag(SnapModes.Center),
        SnapKind.Quadrant => Modes.HasFlag(SnapModes.Quadrant),
        SnapKind.Intersection => Modes.HasFlag(SnapModes.Intersection),
        SnapKind.Perpendicular => Modes.HasFlag(SnapModes.Perpendicular),
        SnapKind.Tangent => Modes.HasFlag(SnapModes.Tangent),
        SnapKind.Nearest => Modes.HasFlag(SnapModes.Nearest),
        SnapKind.Node => Modes.HasFlag(SnapModes.Node),
        SnapKind.Insertion => Modes.HasFlag(SnapModes.Insertion),
        _ => false,
    };

    // -------------------------------------------------------------------------
    // Cálculo de Perpendicular / Tangente / Mais próximo
    // -------------------------------------------------------------------------

    private static SnapPoint? Perpendicular(Entity e, Point2 origem, Point2 cursor) {
        Point2? melhor = null;
        double menor = double.MaxValue;
        void Candidato(Point2 pe) {
            double d = cursor.DistanceTo(pe);
            if (d < menor) { menor = d; melhor = pe; }
        }

        switch (e) {
            case LineEntity l:
                Point2 qL = ProjetarNaReta(origem, l.Start, l.End);
                if (DentroDoSegmento(qL, l.Start, l.End)) { Candidato(qL); }
                break;
            case PolylineEntity p when p.Vertices.Count >= 2:
                // trechos retos e os ARCOS resolvidos com bulge por `Trechos`
                foreach (var t in Trechos(p)) {
                    if (t.EhArco) {
                        if (PerpendicularNoArco(t.Arco, origem) is Point2 pArco) { Candidato(pArco); }
                    } else {
                        Point2 qP = ProjetarNaReta(origem, t.A, t.B);
                        if (DentroDoSegmento(qP, t.A, t.B)) { Candidato(qP); }
                    }
                }
                break;
            // Only the point facing the origin is offered; the diametrically opposite foot is
            // never a candidate.
            case CircleEntity c when PontoRadial(c.Center, c.Radius, origem) is Point2 pc:
                Candidato(pc);
                break;
            case ArcEntity a when PontoRadial(a.Center, a.Radius, origem) is Point2 pa:
                // só vale se cai dentro do ângulo do arco
                double th = Math.Atan2(pa.Y - a.Center.Y, pa.X - a.Center.X);
                if (GeometryUtils.AngleInArc(th, a.StartAngle, a.EndAngle)) { Candidato(pa); }
                break;
        }
        return melhor is Point2 p0 ? new SnapPoint(p0, SnapKind.Perpendicular) : null;
    }

    /// <summary>Ponto do círculo na direção da origem (o "pé" da perpendicular).</summary>
    private static Point2? PontoRadial(Point2 centro, double raio, Point2 origem) {
        double d = centro.DistanceTo(origem);
        if (d < 1e-9) { return null; }
        // Scales the center-to-origin vector to the radius. Example: radius 5 and origin 10 away
        // gives k = 0.5.
        double k = raio / d;
        return new Point2(centro.X + (origem.X - centro.X) * k, centro.Y + (origem.Y - centro.Y) * k);
    }

    /// <summary>
    /// Perpendicular a um ARCO real (com bulge) — o "pé" só vale se cai dentro do
    /// ângulo de varredura. Antes, cada trecho de polilinha era tratado como segmento
    /// reto, então na fronteira de um arco curvo arredondado o pé fugia do arco e o
    /// engate sumia.
    /// </summary>
    private static Point2? PerpendicularNoArco(BulgeArc arco, Point2 origem) {
        if (PontoRadial(arco.Center, arco.Radius, origem) is not Point2 p) { return null; }
        return NaVarredura(arco, p) ? p : null;
    }

    private static bool NaVarredura(BulgeArc arco, Point2 p) {
        double a = Math.Atan2(p.Y - arco.Center.Y, p.X - arco.Center.X);
        // A negative sweep is clockwise, so the range is passed as end-to-start to keep
        // AngleInArc's start-before-end order.
        return arco.SweepAngle >= 0
            ? GeometryUtils.AngleInArc(a, arco.StartAngle, arco.StartAngle + arco.SweepAngle)
            : GeometryUtils.AngleInArc(a, arco.StartAngle + arco.SweepAngle, arco.StartAngle);
    }

    private readonly record struct Trecho(Point2 A, Point2 B, bool EhArco, BulgeArc Arco);

    /// <summary>Os trechos de uma polilinha, com os arcos RESOLVIDOS pelo bulge (mesma
    /// regra de `GetSnapPoints`: bulge ~ zero é reta).</summary>
    private static IEnumerable<Trecho> Trechos(PolylineEntity p) {
        // A closed polyline adds one more piece that wraps from the last vertex back to the first
        // through the modulo below.
        int total = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1;
        for (int i = 0; i < total; i++) {
            var v0 = p.Vertices[i];
            var v1 = p.Vertices[(i + 1) % p.Vertices.Count];
            // A bulge within 1e-9 of zero, or two coincident vertices, is treated as a straight
            // piece so BulgeArc.From never gets a zero-length chord.
            if (Math.Abs(v0.Bulge) > 1e-9 && v0.Point.DistanceTo(v1.Point) > 1e-12) {
                yield return new Trecho(v0.Point, v1.Point, true,
                    BulgeArc.From(v0.Point, v1.Point, v0.Bulge));
            } else {
                yield return new Trecho(v0.Point, v1.Point, false, default);
            }
        }
    }

    /// <summary>
    /// Tangente: só definida para círculos vista de um ponto externo. Devolve o
    /// ponto de tangência mais próximo ao cursor.
    /// </summary>
    private static SnapPoint? Tangente(Entity e, Point2 origem, Point2 cursor) {
        if (e is not CircleEntity c) { return null; }
        double d = c.Center.DistanceTo(origem);
        // The origin on or inside the circle has no tangent, and this also keeps r/d at or below 1
        // for Acos.
        if (d <= c.Radius + 1e-9) { return null; }

        double baseAng = Math.Atan2(origem.Y - c.Center.Y, origem.X - c.Center.X);
        // Half-angle between the two tangent points as seen from the center. Example: d = 2r gives
        // acos(0.5) = 60°.
        double semiAngulo = Math.Acos(c.Radius / d);

        var a1 = GeometryUtils.PointOnCircle(c.Center, c.Radius, baseAng + semiAngulo);
        var a2 = GeometryUtils.PointOnCircle(c.Center, c.Radius, baseAng - semiAngulo);
        return new SnapPoint(cursor.DistanceTo(a1) <= cursor.DistanceTo(a2) ? a1 : a2, SnapKind.Tangent);
    }

    /// <summary>Ponto da entidade mais próximo do cursor (modo Nearest).</summary>
    private static SnapPoint? MaisProximo(Entity e, Point2 cursor) {
        switch (e) {
            case LineEntity l:
                return new SnapPoint(GeometryUtils.ClosestPointOnSegment(cursor, l.Start, l.End), SnapKind.Nearest);
            // With the cursor at the center every direction is equally near, so no point is
            // offered.
            case CircleEntity c when c.Center.DistanceTo(cursor) > 1e-9:
                return new SnapPoint(GeometryUtils.PointOnCircle(
                    c.Center, c.Radius, Math.Atan2(cursor.Y - c.Center.Y, cursor.X - c.Center.X)), SnapKind.Nearest);
            case ArcEntity a:
                return new SnapPoint(MaisProximoNoArco(a, cursor), SnapKind.Nearest);
            case PolylineEntity p when p.Vertices.Count >= 2:
                return MaisProximoNaPolilinha(p, cursor);
            default: return null;
        }
    }

    private static Point2 MaisProximoNoArco(ArcEntity a, Point2 cursor) {
        double ang = Math.Atan2(cursor.Y - a.Center.Y, cursor.X - a.Center.X);
        if (a.Center.DistanceTo(cursor) > 1e-9 && GeometryUtils.AngleInArc(ang, a.StartAngle, a.EndAngle)) {
            return GeometryUtils.PointOnCircle(a.Center, a.Radius, ang);
        }
        // When the cursor's direction lies outside the arc, the nearer endpoint is the closest
        // point.
        return cursor.DistanceTo(a.StartPoint) <= cursor.DistanceTo(a.EndPoint)
            ? a.StartPoint : a.EndPoint;
    }

    private static SnapPoint? MaisProximoNaPolilinha(PolylineEntity p, Point2 cursor) {
        Point2 melhorPt = default;
        double menor = double.MaxValue;
        foreach (var tr in Trechos(p)) {
            Point2 q;
            if (tr.EhArco) {
                // Mais próximo num ARCO RESOLVIDO com bulge: o ponto radial do arco,
                // não só as pontas do trecho.
                Point2? pc = tr.Arco.Center.DistanceTo(cursor) > 1e-9
                    ? GeometryUtils.PointOnCircle(tr.Arco.Center, tr.Arco.Radius,
                        Math.Atan2(cursor.Y - tr.Arco.Center.Y, cursor.X - tr.Arco.Center.X))
                    : null;
                // The same rule for bulge arcs: the radial point if it is inside the sweep,
                // otherwise the nearer end of the piece.
                q = pc is Point2 pa && NaVarredura(tr.Arco, pa)
                    ? pa : (cursor.DistanceTo(tr.A) <= cursor.DistanceTo(tr.B) ? tr.A : tr.B);
            } else {
                q = GeometryUtils.ClosestPointOnSegment(cursor, tr.A, tr.B);
            }
            double d = cursor.DistanceTo(q);
            if (d < menor) { menor = d; melhorPt = q; }
        }
        // Only reached with no pieces at all, for example an open polyline whose vertex count
        // yields zero pieces.
        return menor == double.MaxValue ? null : new SnapPoint(melhorPt, SnapKind.Nearest);
    }

    // Helpers
    private static Point2 ProjetarNaReta(Point2 p, Point2 a, Point2 b) {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A degenerate segment projects onto its start point.
        if (len2 < 1e-18) { return a; }
        // t is not clamped, so the projection can fall outside the segment; callers check it with
        // DentroDoSegmento.
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        return new Point2(a.X + t * dx, a.Y + t * dy);
    }

    private static bool DentroDoSegmento(Point2 p, Point2 a, Point2 b) {
        double len = a.DistanceTo(b);
        // For a point on the line, being no farther than len from both ends means it lies between
        // them, within 1e-9. A zero-length segment never qualifies.
        return len > 1e-12 && a.DistanceTo(p) <= len + 1e-9 && b.DistanceTo(p) <= len + 1e-9;
    }

    /// <summary>
    /// Procura intersecções entre os vizinhos próximos ao cursor. Discretiza
    /// segmentos de círculos/arcos em pequenas linhas para detectar interseccões.
    /// Otimização: limita a 600 segmentos gerados.
    /// </summary>
    private static SnapPoint? ProcurarInterseccao(Point2 cursor, double tolerancia, List<Entity> candidatas) {
        List<(Point2 a, Point2 b)> segs = [];
        // Curve of each segment (-1 for straight pieces): chords of one curve only meet at their joints.
        List<int> curvaDe = [];
        int curvas = 0;
        void marcar(bool curva) {
            int id = curva ? curvas++ : -1;
            while (curvaDe.Count < segs.Count) { curvaDe.Add(id); }
        }
        foreach (var e in candidatas) {
            switch (e) {
                case LineEntity l: segs.Add((l.Start, l.End)); break;
                case PolylineEntity p when p.Vertices.Count >= 2:
                    // arcos RESOLVIDOS com bulge: cordas retas são aproximação do arco,
                    // e a interseccção caía a até 1 % do raio para fora do desenho.
                    foreach (var tr in Trechos(p)) {
                        if (!tr.EhArco) { segs.Add((tr.A, tr.B)); marcar(false); continue; }
                        // Same ordering rule as NaVarredura: clockwise arcs are discretised from
                        // their far end.
                        if (tr.Arco.SweepAngle >= 0) {
                            AcrescentarCurva(segs, tr.Arco.Center, tr.Arco.Radius,
                                tr.Arco.StartAngle, tr.Arco.StartAngle + tr.Arco.SweepAngle);
                        } else {
                            AcrescentarCurva(segs, tr.Arco.Center, tr.Arco.Radius,
                                tr.Arco.StartAngle + tr.Arco.SweepAngle, tr.Arco.StartAngle);
                        }
                        marcar(true);
                    }
                    break;
                case ArcEntity a: AcrescentarCurva(segs, a.Center, a.Radius, a.StartAngle, a.EndAngle); marcar(true); break;
                case CircleEntity c: AcrescentarCurva(segs, c.Center, c.Radius, 0, Math.PI * 2); marcar(true); break;
            }
            // Checked only after an entity is fully added, so the list can pass 600 by one
            // entity's segments. The pair loop below is quadratic: 600 segments already means
            // about 180,000 pairs.
            marcar(false);
            if (segs.Count > 600) { break; } // otimização
        }

        Point2? melhor = null;
        double melhorD = tolerancia;
        for (int i = 0; i < segs.Count; i++) {
            for (int j = i + 1; j < segs.Count; j++) {
                if (curvaDe[i] >= 0 && curvaDe[i] == curvaDe[j]) { continue; }
                var pt = GeometryUtils.SegmentIntersection(segs[i].a, segs[i].b, segs[j].a, segs[j].b);
                if (pt == null) { continue; }
                double d = cursor.DistanceTo(pt.Value);
                if (d < melhorD) { melhor = pt; melhorD = d; }
            }
        }
        return melhor is Point2 ip ? new SnapPoint(ip, SnapKind.Intersection) : null;
    }

    /// <summary>Discretiza um arco em segmentos retos.</summary>
    /// <remarks>Ângulo-alvo ~10° por corda; o número de cordas fica entre 4 e 72.</remarks>
    private static void AcrescentarCurva(List<(Point2 a, Point2 b)> destino, Point2 centro, double raio,
                                         double de, double ate) {
        double span = ate - de;
        // An equal or inverted range wraps forward by a full turn, so de == ate yields a whole
        // circle.
        if (span <= 0) { span += Math.PI * 2; }
        // Teto 72 cordas. Piso 4: arco fechado (círculo) não pode degenerar.
        int n = Math.Clamp((int)Math.Ceiling(span / (Math.PI / 18)), 4, 72);
        var anterior = GeometryUtils.PointOnCircle(centro, raio, de);
        for (int i = 1; i <= n; i++) {
            var p = GeometryUtils.PointOnCircle(centro, raio, de + span * i / n);
            destino.Add((anterior, p));
            anterior = p;
        }
    }
}
