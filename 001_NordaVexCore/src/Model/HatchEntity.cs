using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>
/// Loops are closed implicitly: the last point joins the first point. LinhasDoArquivo, when
/// present, takes precedence over PatternName, PatternScale and PatternAngle.
/// </summary>
public sealed class HatchEntity : Entity
{
    public List<List<Point2>> Loops { get; } = new();
    public bool IsSolid { get; set; }
    /// <summary>Nome do padrão da tabela de padrões.</summary>
    public string? PatternName { get; set; }
    public double PatternScale { get; set; } = 1;
    public double PatternAngle { get; set; } // graus

    /// <summary>
    /// Linhas do padrão como gravadas no arquivo. Quando preenchido, tem preferência
    /// sobre o padrão pelo nome; null = o padrão definido por nome/escala/ângulo.
    /// </summary>
    public List<HatchLine>? LinhasDoArquivo { get; set; }

    public override void ExpandBounds(ref BoundingBox box)
    {
        foreach (var loop in Loops)
            foreach (var p in loop)
                box.Incluir(p);
    }

    protected override void TransformCore(Transform2 t)
    {
        foreach (var loop in Loops)
            for (int i = 0; i < loop.Count; i++)
                loop[i] = t.Apply(loop[i]);
        // With file lines present, PatternScale and PatternAngle are left unchanged, because the
        // lines already carry the transformation.
        if (LinhasDoArquivo != null)
        {
            // linhas do arquivo: transformam direto como geometria.
            LinhasDoArquivo = LinhasDoArquivo.Select(l => TransformarLinha(l, t)).ToList();
            return;
        }
        // padrão pelo NOME: escala pelo fator da transformação e rotaciona o ângulo;
        // num espelho o ângulo do padrão é refletido.
        if (!IsSolid && PatternName != null)
        {
            PatternScale *= t.AverageScale;
            var rotDeg = t.RotationAngle * 180.0 / Math.PI;
            // Under a mirror the angle is reflected, so the result is rotation minus the old
            // angle. With rotDeg 0 and an angle of 30, this gives -30.
            PatternAngle = t.Determinant < 0 ? rotDeg - PatternAngle : PatternAngle + rotDeg;
        }
    }

    // Uma linha do padrão transforma como geometria: a origem por ponto, a direção e o
    // deslocamento entre linhas por direção; o tracejado escala pelo fator da direção.
    private static HatchLine TransformarLinha(HatchLine l, Transform2 t)
    {
        var angRad = l.AnguloGraus * Math.PI / 180.0;
        var q = new Point2(Math.Cos(angRad), Math.Sin(angRad));
        // The perpendicular is used because the offset is stored in the line's own frame: along
        // the line, then between lines.
        var perpendicular = new Point2(-Math.Sin(angRad), Math.Cos(angRad));
        var deslocamento = new Point2(
            q.X * l.DeslocamentoAoLongo + perpendicular.X * l.DeslocamentoEntre,
            q.Y * l.DeslocamentoAoLongo + perpendicular.Y * l.DeslocamentoEntre);
        var td = t.ApplyDirection(q);
        var fator = Math.Sqrt(td.X * td.X + td.Y * td.Y);
        if (fator < 1e-12) return l; // eixos degenerados: deixa como está
        var novoAng = Math.Atan2(td.Y, td.X);
        var ts = t.ApplyDirection(deslocamento);
        var ca = Math.Cos(novoAng);
        var sa = Math.Sin(novoAng);
        return new HatchLine(
            novoAng * 180.0 / Math.PI,
            t.Apply(l.Origem),
            ts.X * ca + ts.Y * sa,
            -ts.X * sa + ts.Y * ca,
            l.Tracejado.Select(x => x * fator).ToArray());
    }

    public override double DistanceTo(Point2 p)
    {
        // dentro de um contorno = distância zero
        foreach (var loop in Loops)
            if (GeometryUtils.PointInPolygon(p, loop)) return 0.0;

        var melhor = double.MaxValue;
        foreach (var loop in Loops)
        {
            for (int i = 0; i < loop.Count; i++)
            {
                var d = GeometryUtils.DistanceToSegment(p, loop[i], loop[(i + 1) % loop.Count]);
                if (d < melhor) melhor = d;
            }
        }
        return melhor;
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        // Only the first loop is averaged, and repeated points weigh more in the average.
        if (Loops.Count == 0 || Loops[0].Count == 0) yield break;
        // Snap de centro aproximado pela média do primeiro contorno — suficiente como
        // referência visual, hachura não tem centroide único.
        double cx = 0, cy = 0;
        foreach (var p in Loops[0]) { cx += p.X; cy += p.Y; }
        yield return new SnapPoint(new Point2(cx / Loops[0].Count, cy / Loops[0].Count), SnapKind.Center);
    }

    public override Entity CloneEntity()
    {
        var copia = new HatchEntity
        {
            Layer = Layer,
            IsSolid = IsSolid,
            PatternName = PatternName,
            PatternScale = PatternScale,
            PatternAngle = PatternAngle,
            LinhasDoArquivo = LinhasDoArquivo == null ? null : new List<HatchLine>(LinhasDoArquivo),
        };
        foreach (var loop in Loops)
            copia.Loops.Add(new List<Point2>(loop));
        return CopyBaseTo(copia);
    }
}
