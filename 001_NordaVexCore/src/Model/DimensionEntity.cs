using System.Globalization;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>
/// Cota linear. A geometria (linhas de chamada, linha de cota, texto) é calculada em
/// runtime a partir de First, Second, LinePosition e MeasurementAngle.
/// </summary>
public sealed class DimensionEntity : Entity
{
    /// <summary>Altura do texto da cota.</summary>
    public double TextHeight { get; set; } = 25.0;

    private double? _arrowSize;
    /// <summary>Tamanho da seta. Sem valor próprio, vale 0,6 da altura do texto.</summary>
    public double ArrowSize
    {
        get => _arrowSize ?? TextHeight * 0.6;
        set => _arrowSize = value;
    }

    public Point2 First { get; set; }
    public Point2 Second { get; set; }
    /// <summary>Posição da linha de cota (define o deslocamento da cota).</summary>
    public Point2 LinePosition { get; set; }

    /// <summary>Ângulo da cota em radianos. 0 = lados paralelos ao eixo X.</summary>
    public double MeasurementAngle { get; set; }

    /// <summary>
    /// Texto personalizado: substitui o valor medido quando definido.
    /// null significa: medição calculada.
    /// </summary>
    public string OverrideText { get; set; }

    /// <summary>
    /// Posição manual do texto (o aluno arrasta o texto).
    /// null significa: posição automática, no meio da linha de cota.
    /// </summary>
    public Point2? TextoManual { get; set; }

    /// <summary>
    /// Estilo de cota: desenho, medida e seta. O estilo fica compartilhado (o aluno
    /// altera o estilo e a cota se atualiza).
    /// </summary>
    public DimensionStyle Style { get; set; }

    /// <summary>Nome do estilo (null quando a cota não tem estilo).</summary>
    public string StyleName => Style?.Name;

    /// <summary>Tipo de seta: o do estilo, ou fechada sem estilo.</summary>
    public ArrowStyle Arrow => Style?.Arrow ?? ArrowStyle.Fechada;

    /// <summary>Medida exibida: distância entre os pontos ao longo do ângulo da cota.</summary>
    public double Measurement
    {
        get
        {
            double Dx = Second.X - First.X;
            double Dy = Second.Y - First.Y;
            // Projection of (Second - First) onto the unit direction (cos, sin) of
            // MeasurementAngle; Abs keeps the value non-negative whichever point comes first.
            // Example: First (0,0), Second (30,40), angle 0 gives 30.
            return Math.Abs(Dx * Math.Cos(MeasurementAngle) + Dy * Math.Sin(MeasurementAngle));
        }
    }

    /// <summary>Texto mostrado: o override ou o valor medido.</summary>
    public string DisplayText => OverrideText ?? (Style is not null ? Style.Formatar(Measurement) : Measurement.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR")));

    public const int AlcaPrimeiro = 0;
    public const int AlcaSegundo = 1;
    public const int AlcaLinha = 2;
    public const int AlcaTexto = 3;

    public DimensionGeometry BuildGeometry()
    {
        // A linha de cota segue o ângulo da cota; as chamadas ficam em ângulo reto dela.
        double dirX = Math.Cos(MeasurementAngle), dirY = -Math.Sin(MeasurementAngle);
        // Distância (com sinal) do início da medida até a linha de cota, ao longo do perpendicular.
        double offset = (LinePosition.X - First.X) * dirY + (LinePosition.Y - First.Y) * dirX;
        var dimA = new Point2(First.X + dirY * offset, First.Y + dirX * offset);
        var dimB = new Point2(Second.X + dirY * offset, Second.Y + dirX * offset);

        // Style distances are scaled by this ratio; e.g. style height 25 and entity height 50
        // doubles margin, offset and gap.
        double fator = ProporcaoDoEstilo;
        double margem = Style is not null ? Style.ExtensionLineExtension * fator : TextHeight * 0.5;
        double recuo = Style is not null ? Style.ExtensionLineOffset * fator : TextHeight * 0.25;
        // Zero offset counts as positive, so a line lying on the points still draws to one side.
        double lado = offset >= 0 ? 1 : -1;
        var extA = new Point2(First.X + dirY * recuo * lado, First.Y + dirX * recuo * lado);
        var chamadaA = new Point2(dimA.X + dirY * margem * lado, dimA.Y + dirX * margem * lado);
        var extB = new Point2(Second.X + dirY * recuo * lado, Second.Y + dirX * recuo * lado);
        var chamadaB = new Point2(dimB.X + dirY * margem * lado, dimB.Y + dirX * margem * lado);

        var meio = dimA.MidPoint(dimB);
        // Texto centrado na cota, deslocado para fora da linha.
        double folga = Style is not null ? Style.TextGap * fator : TextHeight * 0.4;
        double desloc = folga + TextHeight / 2;
        // Cota estreita demais para o texto entrar entre suas chamadas: sobe um pouco.
        if (!Cabe(dimA.DistanceTo(dimB))) desloc += TextHeight * 1.3;
        // A manual position wins outright; the automatic offset and the narrow-dimension push
        // apply only when TextoManual is null.
        var texto = TextoManual ?? new Point2(meio.X + dirY * desloc * lado, meio.Y + dirX * desloc * lado);
        return new DimensionGeometry(dimA, dimB, extA, chamadaA, extB, chamadaB, texto, AnguloLegivel(MeasurementAngle));
    }

    /// <summary>
    /// Proporção entre a altura do texto desta cota e a do estilo: as folgas do desenho
    /// acompanham a altura do texto editada nesta cota.
    /// </summary>
    private double ProporcaoDoEstilo
    {
        get
        {
            var dono = Style;
            return dono is not null && dono.TextHeight > 1e-9 ? TextHeight / dono.TextHeight : 1;
        }
    }

    /// <summary>Largura estimada do texto: cada caractere com cerca de 0,62 da altura.</summary>
    public double LarguraDoTexto => DisplayText.Length * TextHeight * 0.62;

    /// <summary>Cabe o texto entre as chamadas com uma seta de ponta a ponta?</summary>
    private bool Cabe(double comprimentoDaLinha) =>
        LarguraDoTexto + 2 * ArrowSize * 0.6 <= comprimentoDaLinha;

    /// <summary>Ângulo de leitura: o texto nunca fica de ponta a cabeça.</summary>
    private static double AnguloLegivel(double angulo)
    {
        double a = Normalizar(angulo);
        // Literal sits just above π/2, so an angle of exactly 90° keeps its value and vertical
        // text reads bottom-to-top; anything beyond flips by π back into range.
        if (a > 1.5707963277948966 || a < -1.5707963277948966) a = Normalizar(a + Math.PI);
        return a;
    }

    /// <summary>Garante que qualquer ângulo caia no intervalo verdadeiro de -π a π.</summary>
    private static double Normalizar(double angulo) =>
        Math.Atan2(Math.Sin(angulo), Math.Cos(angulo));

    public override void ExpandBounds(ref BoundingBox box)
    {
        var geo = BuildGeometry();
        box.Incluir(First); box.Incluir(Second);
        box.Incluir(geo.LinhaInicio); box.Incluir(geo.LinhaFim);
        box.Incluir(geo.ChamadaUmFim); box.Incluir(geo.ChamadaDoisFim);
        box.Incluir(geo.TextoPosicao);
    }

    protected override void TransformCore(Transform2 t)
    {
        First = t.Apply(First);
        Second = t.Apply(Second);
        LinePosition = t.Apply(LinePosition);
        if (TextoManual is { } textoManual) TextoManual = t.Apply(textoManual);
        MeasurementAngle = RotacionarDirecao(MeasurementAngle, t);
        double escala = t.AverageScale;
        // Only an explicit arrow size is scaled; a derived one follows TextHeight, which is scaled
        // next, so scaling both would apply the factor twice.
        if (_arrowSize is { } tam) _arrowSize = tam * escala;
        TextHeight *= escala;
    }

    public override double DistanceTo(Point2 p)
    {
        var geo = BuildGeometry();
        var d = NordaVex.Core.Geometry.GeometryUtils.DistanceToSegment(p, geo.LinhaInicio, geo.LinhaFim);
        d = Math.Min(d, NordaVex.Core.Geometry.GeometryUtils.DistanceToSegment(p, geo.ChamadaUmInicio, geo.ChamadaUmFim));
        d = Math.Min(d, NordaVex.Core.Geometry.GeometryUtils.DistanceToSegment(p, geo.ChamadaDoisInicio,
                                                                                  geo.ChamadaDoisFim));
        // O texto também faz parte da cota: clicar sobre ele seleciona.
        if (geo.TextoPosicao.DistanceTo(p) <= Math.Max(LarguraDoTexto / 2, TextHeight)) d = Math.Min(d, 0);
        return d;
    }

    public override IEnumerable<GripPoint> GetGrips()
    {
        var geo = BuildGeometry();
        yield return new GripPoint(First, AlcaPrimeiro, GripKind.Esticar);
        yield return new GripPoint(Second, AlcaSegundo, GripKind.Esticar);
        yield return new GripPoint(geo.LinhaInicio.MidPoint(geo.LinhaFim), AlcaLinha, GripKind.Redimensionar);
        yield return new GripPoint(geo.TextoPosicao, AlcaTexto, GripKind.Redimensionar);
    }

    /// <summary>
    /// Move a alça: as pontas de medição, a linha de cota ou o texto seguem o cursor.
    /// </summary>
    public override void MoveGrip(int indice, Point2 destino)
    {
        switch (indice)
        {
            case AlcaPrimeiro:
                First = destino;
                break;
            case AlcaSegundo:
                Second = destino;
                break;
            case AlcaLinha:
            {
                // Mantém o mesmo deslocamento relativo entre as linhas ao ser arrastadas.
                var antesMeio = BuildGeometry().LinhaInicio.MidPoint(BuildGeometry().LinhaFim);
                LinePosition = destino;
                var depoisMeio = BuildGeometry().LinhaInicio.MidPoint(BuildGeometry().LinhaFim);
                if (TextoManual is { } t)
                    TextoManual = new Point2(t.X + depoisMeio.X - antesMeio.X, t.Y + depoisMeio.Y - antesMeio.Y);
                break;
            }
            case AlcaTexto:
            {
                var anterior = TextoManual;
                // Cleared first so BuildGeometry returns the automatic position to compare the
                // drop point against.
                TextoManual = null;
                var automatico = BuildGeometry().TextoPosicao;
                // Soltar sobre a posição automática volta a automático.
                TextoManual = !(automatico.DistanceTo(destino) <= TextHeight * 1e-6)
                    ? destino
                    : null;
                // Nothing changed when the text was already automatic and stays so, so no
                // shape-changed notification is raised.
                if (anterior is null && TextoManual is null) return;
                break;
            }
            default:
                // Unknown grip indices are ignored without marking the shape changed.
                return;
        }
        MarcarFormaAlterada();
    }

    /// <summary>O aluno pede "Texto na posição automática": solta o texto do arrasto manual.</summary>
    public void TextoNaPosicaoAutomatica()
    {
        if (TextoManual is null) return;
        TextoManual = null;
        MarcarFormaAlterada();
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(First, SnapKind.Endpoint);
        yield return new SnapPoint(Second, SnapKind.Endpoint);
        var geo = BuildGeometry();
        yield return new SnapPoint(geo.LinhaInicio, SnapKind.Endpoint);
        yield return new SnapPoint(geo.LinhaFim, SnapKind.Endpoint);
        yield return new SnapPoint(geo.LinhaInicio.MidPoint(geo.LinhaFim), SnapKind.Midpoint);
    }

    /// <summary>
    /// _arrowSize is copied raw so a clone without its own size keeps following its TextHeight;
    /// Style is shared by reference, not copied.
    /// </summary>
    public override Entity CloneEntity() => CopyBaseTo(new DimensionEntity
    {
        Layer = Layer, First = First, Second = Second, LinePosition = LinePosition,
        MeasurementAngle = MeasurementAngle, TextHeight = TextHeight, OverrideText = OverrideText,
        Style = Style, TextoManual = TextoManual, _arrowSize = _arrowSize
    });

    /// <summary>
    /// Copia o estilo para a cota inteira (desenho, altura do texto, tamanho da seta): as medidas
    /// do desenho existente obedecem ao estilo a partir daí.
    /// </summary>
    public void AplicarEstilo(DimensionStyle estilo)
    {
        Style = estilo;
        // Uses the scaled style values (AlturaDoTexto, TamanhoDaSeta), so style ScaleFactor is
        // baked into this entity; ArrowSize becomes explicit and stops following TextHeight.
        TextHeight = estilo.AlturaDoTexto;
        ArrowSize = estilo.TamanhoDaSeta;
        MarcarFormaAlterada();
    }
}
