using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using SkiaSharp;

namespace NordaVex.App.Editing;

/// <summary>
/// Girar (<c>RO</c>): tudo é medido a partir de um <b>ponto fixo</b>, como na rotação ao redor de um pino.
///
/// <list type="bullet">
///   <item><description><b>Clique 1 — onde gira.</b> O centro de giro.</description></item>
///   <item><description><b>Clique 2 — o ponto de referência.</b> Marca a direção atual, medida a partir do centro.</description></item>
///   <item><description><b>Clique 3 — para onde aponta.</b> O objeto gira pela diferença entre <c>centro→referência</c> e
///     <c>centro→clique</c>. Enquanto o cursor se move, o preview mostra o objeto já girado.</description></item>
/// </list>
///
/// Depois do centro dá para responder com o teclado: o ângulo digitado em graus gira o objeto por esse valor, ou, se já
/// houver um ponto de referência, faz a referência apontar para esse ângulo.
/// </summary>
public class RotateTool : Tool
{
    /// <summary>
    /// A snapshot of the selection taken at construction, so later selection changes do not alter
    /// what gets rotated.
    /// </summary>
    private readonly List<Entity> _alvos;

    /// <summary>Onde fica o lugar que não se mexe.</summary>
    private Point2? _centro;

    /// <summary>O ângulo do ponto de referência, em relação ao centro, no instante do clique 2.</summary>
    private double? _anguloReferencia;

    /// <summary>Se gira uma cópia e deixa o original onde está.</summary>
    private bool _copiar;

    public RotateTool(DrawingSession sessao) : base(sessao)
    {
        _alvos = sessao.Selection.ToList();
        // With nothing selected the tool ends at once and never prompts.
        if (_alvos.Count == 0)
        {
            Finished = true;
        }
    }

    public override string Prompt => (_copiar ? "GIRAR (cópia)" : "GIRAR") + (_centro is null
        ? $": clique no centro de giro ({_alvos.Count} objeto(s))"
        : _anguloReferencia is not null ? ": clique para onde esse ponto deve apontar, ou digite o ângulo novo" : ": digite o ângulo em graus (ex.: 90, -45) ou clique num ponto de referência");

    public override Point2? ReferencePoint => _centro;

    /// <summary>
    /// Aparece só depois de ter o centro.
    /// Depois de marcar a cópia, o botão passa a dizer <c>Mover</c>.
    /// </summary>
    public override KeywordCollection Opcoes => _centro is null
        ? KeywordCollection.Vazia
        : new KeywordCollection(new Keyword(_copiar ? "Mover" : "Cópia", "C"));

    /// <summary>
    /// Only the "Cópia" keyword turns copying on; "Mover", or any other key, turns it back off.
    /// </summary>
    public override void AplicarOpcao(string chave) => _copiar = chave == "Cópia";

    public override void Click(Point2 ponto)
    {
        Mensagem = null;

        // The first click only fixes the centre; nothing is rotated yet.
        if (_centro is not { } centro)
        {
            _centro = ponto;
            return;
        }

        if (_anguloReferencia is not { } referencia)
        {
            // A reference click on the centre itself has no direction, so it is ignored and the
            // tool keeps waiting for a reference point.
            if (centro.DistanceTo(ponto) > 1e-9)
            {
                _anguloReferencia = Math.Atan2(ponto.Y - centro.Y, ponto.X - centro.X);
            }
            return;
        }

        // The rotation is the change from the reference direction to this direction. For example,
        // with the reference at 30° and the click at 120°, the selection turns 90°.
        double atual = Math.Atan2(ponto.Y - centro.Y, ponto.X - centro.X);
        Aplicar(centro, atual - _anguloReferencia.Value);
    }

    public override bool Digitar(string texto)
    {
        if (_centro is not { } centro)
        {
            return false;
        }

        // A trailing degree sign is allowed, so "45°" and "45" read the same.
        string bruto = texto.Trim().TrimEnd('°');
        // Commas are refused rather than read as decimal separators, and the number is always
        // parsed with the invariant culture, so "1,5" never becomes 15.
        if (bruto.Length == 0 || bruto.Contains(',') ||
            !double.TryParse(bruto, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double graus))
        {
            return false;
        }

        double angulo = graus * Math.PI / 180.0;
        // With no reference point the typed value is the turn itself. With a reference at 30°,
        // typing 90 turns the selection by 60°, so the reference ends up pointing at 90°.
        Aplicar(centro, angulo - (_anguloReferencia ?? 0));
        return true;
    }

    private void Aplicar(Point2 centro, double giro)
    {
        // A turn of effectively zero records no change, yet the tool still finishes.
        if (Math.Abs(giro) > 1e-12)
        {
            var criados = AplicarTransformacao(_alvos, Transform2.Rotation(centro, giro), copiar: _copiar, acao: "Girar");
            // After a copy, the new objects become the selection, so a following command acts on
            // the copies.
            if (_copiar && criados.Count > 0)
            {
                Session.Selection.Clear();
                Session.Selection.AddRange(criados);
            }
        }

        Finished = true;
    }

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_centro is not { } centro)
        {
            return;
        }

        // A linha do centro até o cursor.
        canvas.DrawLine((float)centro.X, (float)centro.Y, (float)Cursor.X, (float)Cursor.Y, traco);

        // Until a reference exists, or while the cursor sits on the centre, only the guide line is
        // drawn.
        if (_anguloReferencia is not { } referencia || centro.DistanceTo(Cursor) < 1e-9)
        {
            return;
        }

        double giro = Math.Atan2(Cursor.Y - centro.Y, Cursor.X - centro.X) - referencia;
        canvas.Save();
        // The preview rotates the canvas rather than the objects, so the drawing is not modified
        // until a click or typed value commits it.
        canvas.RotateRadians((float)giro, (float)centro.X, (float)centro.Y);
        DesenharFantasma(canvas, _alvos, traco, traco.StrokeWidth);
        canvas.Restore();
    }
}
