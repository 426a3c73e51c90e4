using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Desfaz construções em geometria: um bloco em linhas e arcos, uma polilinha em
/// troços. Fora daqui nada decide *o que* se pode explodir — quem chama pergunta
/// primeiro.
///
/// Pura: devolve entidades novas, não toca no documento nem na selecção.
/// </summary>
public static class ExplodeBuilder
{
    /// <summary>Blocos e polilinhas com pelo menos um troço — o resto não tem o que desfazer.</summary>
    public static bool PodeExplodir(Entity e)
        => e is InsertEntity || e is PolylineEntity { Vertices.Count: >= 2 };

    /// <summary>As entidades resultantes, já no sistema do mundo. Vazia se não há nada para desfazer.</summary>
    public static List<Entity> Explodir(Entity alvo) => alvo switch
    {
        InsertEntity i => ExplodirBloco(i),
        PolylineEntity p => ExplodirPolilinha(p),
        _ => [],
    };

    /// <summary>
    /// Only the top level of Block.Entities is walked. A nested INSERT is cloned and transformed as
    /// one entity; it is not exploded further.
    /// </summary>
    private static List<Entity> ExplodirBloco(InsertEntity insercao)
    {
        var resultado = new List<Entity>();

        foreach (Entity filha in insercao.Block.Entities)
        {
            switch (filha)
            {
                case AttributeDefinitionEntity declaracao:
                {
                    // Os valores preenchidos no INSERT passam a ser texto normal.
                    string valor = insercao.ValorDe(declaracao);

                    // A altura corrige-se pela escala vertical porque o texto segue a do INSERT.
                    if (!declaracao.IsInvisible && !string.IsNullOrEmpty(valor))
                    {
                        resultado.Add(new TextEntity
                        {
                            Layer    = insercao.Layer,
                            Color    = declaracao.Color,
                            Value    = valor,
                            Position = insercao.BlocoParaMundo(declaracao.Position),
                            Height   = declaracao.Height * Math.Abs(insercao.ScaleY),
                            Rotation = declaracao.Rotation + insercao.Rotation,
                            IsModified = true,
                        });
                    }

                    continue;
                }

                default:
                {
                    // The clone gets the insert's layer, but its colour stays as it was in the
                    // block.
                    Entity clone = filha.CloneEntity();
                    // A entidade explodida fica na camada da inserção.
                    clone.Layer = insercao.Layer;
                    clone.ApplyTransform(TransformacaoDaInsercao(insercao));
                    resultado.Add(clone);
                    break;
                }
            }
        }

        return resultado;
    }

    /// <summary>
    /// Bloco → mundo: primeiro o ponto base vai à origem, depois escala, depois
    /// rotação, depois a posição de inserção. A ordem é a do INSERT em DXF.
    /// </summary>
    private static Transform2 TransformacaoDaInsercao(InsertEntity insercao)
    {
        Point2 basePonto = insercao.Block.BasePoint;
        // Then applies in sequence from left to right. Example: with base (1,1), scale 2, no
        // rotation and position (10,0), the block point (2,1) goes to (1,0), then (2,0), then
        // (12,0).
        return Transform2.Translation(-basePonto.X, -basePonto.Y)
            .Then(Transform2.Scaling(Point2.Origin, insercao.ScaleX, insercao.ScaleY))
            .Then(Transform2.Rotation(Point2.Origin, insercao.Rotation))
            .Then(Transform2.Translation(insercao.Position.X, insercao.Position.Y));
    }

    /// <summary>
    /// Cada troço volta a ser a primitiva que o gerou. Um bulge desfaz-se num
    /// arco: é o arco que foi gravado à nascença.
    /// </summary>
    private static List<Entity> ExplodirPolilinha(PolylineEntity polilinha)
    {
        var resultado = new List<Entity>();
        // A closed polyline has one extra segment, from the last vertex back to the first. With n
        // vertices that makes n segments closed and n-1 open.
        int segmentos = polilinha.IsClosed ? polilinha.Vertices.Count : polilinha.Vertices.Count - 1;

        for (int i = 0; i < segmentos; i++)
        {
            PolylineVertex inicio = polilinha.Vertices[i];
            Point2 fim = polilinha.Vertices[(i + 1) % polilinha.Vertices.Count].Point;
            // Segments of zero length give neither a line nor an arc. Repeated vertices therefore
            // produce no output.
            if (inicio.Point.DistanceTo(fim) < 1e-12) continue;

            // A bulge of about zero means a straight segment. Any other value is turned into an
            // arc.
            if (Math.Abs(inicio.Bulge) < 1e-12)
            {
                resultado.Add(new LineEntity
                {
                    Layer = polilinha.Layer,
                    Color = polilinha.Color,
                    LineWeightMm = polilinha.LineWeightMm,
                    LineTypeName = polilinha.LineTypeName,
                    Start = inicio.Point,
                    End   = fim,
                    IsModified = true,
                });
                continue;
            }

            // Arco entre os vértices, pelo mesmo cálculo que o desenho usa.
            var troco = BulgeArc.From(inicio.Point, fim, inicio.Bulge);
            // The two angles are only swapped, not recomputed. With a negative sweep the arc runs
            // counter-clockwise from aUltimo to aPrimeiro and covers the same path.
            double aPrimeiro = troco.StartAngle;
            double aUltimo   = troco.StartAngle + troco.SweepAngle;   // mesma conta de BulgeArc

            resultado.Add(new ArcEntity
            {
                Layer = polilinha.Layer,
                Color = polilinha.Color,
                LineWeightMm = polilinha.LineWeightMm,
                LineTypeName = polilinha.LineTypeName,
                Center = troco.Center,
                Radius = troco.Radius,
                // Caminho de entrada de um arco é SEMPRE CCW. Se o varrimento
                // do bulge seguir o outro, os ângulos vão trocados.
                StartAngle = troco.SweepAngle >= 0 ? aPrimeiro : aUltimo,
                EndAngle   = troco.SweepAngle >= 0 ? aUltimo   : aPrimeiro,
                IsModified = true,
            });
        }

        return resultado;
    }
}
