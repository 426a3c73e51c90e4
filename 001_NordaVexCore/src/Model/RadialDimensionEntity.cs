using System.Collections.Generic;
using System.Globalization;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>Cota de raio ("R...") ou diâmetro ("Ø..."): uma ponta de seta sobre a circunferência e a linha
/// de chamada que a une ao centro — no diâmetro, cruza o círculo e traça a corda com uma seta na outra
/// borda. O texto sai da borda, em direção à seta.</summary>
public sealed class RadialDimensionEntity : Entity
{
    private static readonly CultureInfo Ptbr = CultureInfo.GetCultureInfo("pt-BR");
    private double? _arrowSize;

    public Point2 Center { get; set; }

    public double Radius { get; set; }

    public double TextHeight { get; set; } = 25;

    /// <summary>Direção da seta, em radianos (0 = à direita do centro, anti-horário).</summary>
    public double Angle { get; set; }

    public bool IsDiameter { get; set; }

    public string? OverrideText { get; set; }

    public DimensionStyle? Style { get; set; }

    public string? StyleName => Style?.Name;

    public double Measurement => IsDiameter ? Radius * 2 : Radius;

    /// <summary>"Ø..." ou "R..." (a legenda pode sobrepor o número).</summary>
    public string DisplayText =>
        OverrideText ?? ((IsDiameter ? "Ø" : "R") + (Style is not null ? Style.Formatar(Measurement) : Measurement.ToString("0.##", Ptbr)));

    public Point2 PontoNaBorda => GeometryUtils.PointOnCircle(Center, Radius, Angle);

    /// <summary>Até onde a linha de chamada recua: o centro (raio) ou a borda oposta (diâmetro).</summary>
    public Point2 PontoInicial =>
        IsDiameter ? GeometryUtils.PointOnCircle(Center, Radius, Angle + System.Math.PI) : Center;

    /// <summary>Tamanho da seta: o definido pelo estilo ou, sem ele, 0,6 × a altura do texto.</summary>
    public double ArrowSize
    {
        // With TextHeight 25 and no explicit size, the arrow is 15.
        get => _arrowSize ?? TextHeight * 0.6;
        set => _arrowSize = value;
    }

    public override void ExpandBounds(ref BoundingBox box)
    {
        box.Incluir(PontoInicial);
        box.Incluir(PontoNaBorda);
        box.Incluir(PontoDoTexto);
    }

    protected override void TransformCore(Transform2 t)
    {
        // The tip is taken before Center changes, so the new Angle follows the rotated and
        // mirrored edge point rather than the old angle.
        var ponta = t.Apply(PontoNaBorda);
        Center = t.Apply(Center);
        var s = t.AverageScale;
        Radius *= s;
        // Angle is recomputed from the moved tip, so a rotation or mirror keeps the arrow on the
        // same spot of the circle.
        Angle = System.Math.Atan2(ponta.Y - Center.Y, ponta.X - Center.X);
        // Only an explicit arrow size is scaled; without one, ArrowSize stays 0.6 × TextHeight and
        // follows the scaled height by itself.
        if (_arrowSize is not null)
        {
            _arrowSize *= s;
        }
        TextHeight *= s;
    }

    /// <summary>
    /// Picking measures against the segment from PontoInicial to the text point, so the text end,
    /// outside the circle, also counts.
    /// </summary>
    public override double DistanceTo(Point2 p) => GeometryUtils.DistanceToSegment(p, PontoInicial, PontoDoTexto);

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(Center, SnapKind.Center);
        yield return new SnapPoint(PontoNaBorda, SnapKind.Endpoint);
    }

    public override Entity CloneEntity() => CopyBaseTo(
        new RadialDimensionEntity
        {
            Layer = Layer,
            Center = Center,
            Radius = Radius,
            Angle = Angle,
            IsDiameter = IsDiameter,
            TextHeight = TextHeight,
            OverrideText = OverrideText,
            Style = Style,
            _arrowSize = _arrowSize
        });

    /// <summary>Aplica o estilo: altura do texto e tamanho da seta passam a ser os dele; a medida não muda.</summary>
    public void AplicarEstilo(DimensionStyle estilo)
    {
        Style = estilo;
        TextHeight = estilo.AlturaDoTexto;
        ArrowSize = estilo.TamanhoDaSeta;
        MarcarFormaAlterada();
    }

    /// <summary>O texto sai da borda, afastado dela.</summary>
    public Point2 PontoDoTexto => GeometryUtils.PointOnCircle(Center, Radius + TextHeight * 1.2, Angle);
}
