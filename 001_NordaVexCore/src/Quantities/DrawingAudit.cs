/*
 * Reads a document's entities without changing them and returns a list of findings. A first pass
 * flags zero-length lines, zero-radius circles, repeated polyline vertices, polylines whose ends
 * meet but stay open, and unloaded external references. A second pass adds the duplicates that
 * DuplicateFinder finds through the spatial index. A last pass checks text heights against the
 * drawing's extent. One tolerance decides both what counts as zero length and what counts as the
 * same point.
 */
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Spatial;

namespace NordaVex.Core.Quantities;

/// <summary>Um problema que a auditoria achou; <see cref="Onde"/> na origem quer dizer "sem lugar".</summary>
public sealed record AuditFinding(string Categoria, AuditSeverity Gravidade, string Descricao, Point2 Onde);

/// <summary>
/// AUDITAR: olha o desenho sem mudar nada e aponta linha duplicada, segmento de comprimento zero,
/// contorno que se fecha mas ficou aberto, texto fora de escala e referência externa quebrada.
/// </summary>
public static class DrawingAudit
{
    /// <param name="tolerancia">Distância, em unidades do desenho, abaixo da qual dois pontos são o mesmo.</param>
    public static List<AuditFinding> Auditar(Document documento, SpatialIndex indice, double tolerancia)
    {
        var achados = new List<AuditFinding>();
        var entidades = documento.Entities;

        // Lines and circles already reported as zero-size go here, so the duplicate pass does not
        // report them a second time; polylines with repeated vertices are not added.
        var zeradas = new HashSet<Entity>();
        foreach (var e in entidades)
        {
            switch (e)
            {
                case LineEntity l when l.Start.DistanceTo(l.End) < tolerancia:
                    zeradas.Add(l);
                    achados.Add(new("Comprimento zero", AuditSeverity.Erro, $"Linha de comprimento zero na camada {l.Layer.Name}.", l.Start));
                    break;
                case CircleEntity c when c.Radius < tolerancia:
                    zeradas.Add(c);
                    achados.Add(new("Comprimento zero", AuditSeverity.Erro, $"Círculo de raio zero na camada {c.Layer.Name}.", c.Center));
                    break;
                case PolylineEntity p:
                    // Compares each vertex with the next one, and the reported segment number is
                    // 1-based: when i is 2, vertices 3 and 4 match and the message says "segmento
                    // 3".
                    for (int i = 0; i + 1 < p.Vertices.Count; i++)
                        if (p.Vertices[i].Point.DistanceTo(p.Vertices[i + 1].Point) < tolerancia)
                            achados.Add(new("Comprimento zero", AuditSeverity.Aviso,
                                $"Polilinha com vértice repetido (segmento {i + 1}) na camada {p.Layer.Name}.", p.Vertices[i].Point));
                    // The at-least-three-vertices condition means a two-vertex polyline with
                    // matching ends is caught only by the repeated-vertex check above.
                    if (!p.IsClosed && p.Vertices.Count >= 3 && p.Vertices[0].Point.DistanceTo(p.Vertices[^1].Point) < tolerancia)
                        achados.Add(new("Contorno aberto", AuditSeverity.Aviso,
                            $"Polilinha com as pontas juntas mas aberta na camada {p.Layer.Name}: hachura e área a tratam como aberta.",
                            p.Vertices[0].Point));
                    break;
                case InsertEntity ins when ins.Block.IsExternalReference && !ins.Block.ReferenciaCarregada:
                    achados.Add(new("Referência quebrada", AuditSeverity.Erro,
                        $"Referência externa \"{ins.Block.Name}\" não carregada ({Path.GetFileName(ins.Block.ExternalReferencePath)}).", ins.Position));
                    break;
            }
        }

        foreach (var e in DuplicateFinder.Encontrar(entidades, indice, tolerancia).Where(e => !zeradas.Contains(e)))
        {
            // The finding is placed at the centre of the entity's bounds. When the box gets no
            // content, it falls back to the origin, which means "no place".
            var caixa = BoundingBox.Vazia;
            e.ExpandBounds(ref caixa);
            // The type name loses "Entity" in the message, so LineEntity appears as "Line".
            achados.Add(new("Duplicados", AuditSeverity.Aviso,
                $"{e.GetType().Name.Replace("Entity", "")} sobreposta a outra igual na camada {e.Layer.Name}.",
                caixa.TemConteudo ? caixa.Centro : Point2.Origin));
        }

        // Texto fora de escala: sem altura, ou maior que um décimo do desenho inteiro.
        var extensao = documento.CalculateBounds();
        // The larger side of the extent is used. For an extent of 200 by 50, maior is 200, and
        // text taller than 20 is warned. With no content maior stays 0, and only missing heights
        // are reported.
        double maior = extensao.TemConteudo ? Math.Max(extensao.Largura, extensao.Altura) : 0;
        foreach (var t in entidades.OfType<TextEntity>())
        {
            if (t.Height < tolerancia)
                achados.Add(new("Texto fora de escala", AuditSeverity.Erro, $"Texto \"{t.Value}\" sem altura.", t.Position));
            else if (maior > 0 && t.Height > maior / 10)
                achados.Add(new("Texto fora de escala", AuditSeverity.Aviso,
                    $"Texto \"{t.Value}\" com altura {t.Height:0.##}, grande demais para um desenho de {maior:0.##}.", t.Position));
        }
        return achados;
    }
}
