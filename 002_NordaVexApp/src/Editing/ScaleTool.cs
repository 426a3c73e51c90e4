using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using SkiaSharp;

namespace NordaVex.App.Editing;

/// <summary>
/// Escalar (<c>SC</c>): o ponto fixo primeiro e o fator depois. O ponto de referência é o que o AutoCAD faz
/// (REFERENCE): clique no <i>tamanho que você mede hoje</i> e no <i>tamanho que ele devia ter</i>, e o fator é a
/// divisão entre eles. Digitar o fator continua valendo o caminho curto.
/// </summary>
public class ScaleTool : Tool
{
    private readonly List<Entity> _alvos;
    private Point2? _base;
    private double? _referencia;

    public ScaleTool(DrawingSession sessao) : base(sessao)
    {
        _alvos = sessao.Selection.ToList();
        if (_alvos.Count == 0)
        {
            Finished = true;
        }
    }

    /// <summary>
    /// The prompt follows the three stages: fixed point, then reference or factor, then target.
    /// </summary>
    public override string Prompt => _base is null
        ? $"ESCALAR: clique no ponto fixo ({_alvos.Count} objeto(s))"
        : _referencia is null
            ? "ESCALAR: digite o fator (ex.: 2, 0.5 ou 1/50) ou clique num ponto de referência"
            : "ESCALAR: clique onde esse ponto deve chegar, ou digite a nova medida";

    public override Point2? ReferencePoint => _base;

    public override void Click(Point2 ponto)
    {
        Mensagem = null;

        if (_base is not { } fixo)
        {
            _base = ponto;
            return;
        }

        if (_referencia is not { } medida)
        {
            double tamanho = fixo.DistanceTo(ponto);
            // A zero-length reference would make the factor a division by zero, so such a click is
            // ignored.
            if (tamanho > 1e-9)
            {
                _referencia = tamanho;
            }
            return;
        }

        double novo = fixo.DistanceTo(ponto);
        // The factor is the target distance over the reference distance. For example, a reference
        // of 40 and a target of 100 give a factor of 2.5.
        Aplicar(fixo, novo / _referencia.Value);
    }

    public override bool Digitar(string texto)
    {
        // Typing is accepted only between the fixed point and the reference click; once a
        // reference exists, only a click finishes the command.
        if (_base is not { } fixo || _referencia is not null)
        {
            return false;
        }

        if (!LerFator(texto, out double fator))
        {
            return false;
        }

        // Zero and negative factors are rejected with a message, but the input is still reported
        // as handled, so the tool stays active for another try.
        if (fator <= 1e-9)
        {
            Mensagem = "ESCALAR: o fator precisa ser maior que zero (para inverter, use ESPELHAR). Digite outro ou clique num ponto de referência.";
            return true;
        }

        Aplicar(fixo, fator);
        return true;
    }

    private void Aplicar(Point2 fixo, double fator)
    {
        // A factor of 1 changes nothing, so no undo step is recorded.
        if (fator > 1e-9 && Math.Abs(fator - 1.0) > 1e-12)
        {
            AplicarTransformacao(_alvos, Transform2.Scaling(fixo, fator, fator), copiar: false, acao: "Escalar");
        }

        Finished = true;
    }

    /// <summary>
    /// Lê o fator como número (<c>2</c>, <c>0.5</c>) ou como <b>parte/parte</b>: <c>1/50</c> e <c>1:50</c>.
    ///
    /// <para>O separador decimal é o ponto; texto com vírgula é recusado. Um divisor zero também é recusado.</para>
    /// </summary>
    public static bool LerFator(string texto, out double fator)
    {
        fator = 0;
        string s = texto.Trim();
        if (s.Length == 0 || s.Contains(','))
        {
            return false;
        }

        // The first '/' or ':' splits the text into numerator and denominator. For example, "1:50"
        // gives 0.02.
        int barra = s.IndexOfAny(['/', ':']);
        if (barra < 0)
        {
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out fator);
        }

        // The final pattern test assigns the factor and always succeeds; it only lets the
        // assignment happen inside the chain after both halves parse and the divisor is non-zero.
        return LerNumero(s[..barra], out double parte)
            && LerNumero(s[(barra + 1)..], out double todo)
            && Math.Abs(todo) >= 1e-12
            && (fator = parte / todo) is double _;
    }

    internal static bool LerNumero(string parte, out double valor) =>
        double.TryParse(parte.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out valor);

    public override void DrawPreview(SKCanvas canvas, SKPaint traco)
    {
        if (_base is not { } fixo)
        {
            return;
        }

        canvas.DrawLine((float)fixo.X, (float)fixo.Y, (float)Cursor.X, (float)Cursor.Y, traco);

        if (_referencia is not { } referencia)
        {
            return;
        }

        // Não fixa o fator nem escala nada: só mostra o resultado enquanto o cursor procura a medida certa.
        double fator = fixo.DistanceTo(Cursor) / referencia;
        // This guard also keeps the stroke-width division below from blowing up near zero.
        if (fator < 1e-6)   // muito perto do ponto fixo, nada que dê para ver
        {
            return;
        }

        canvas.Save();
        // Translating to the fixed point, scaling, and translating back scales about the fixed
        // point instead of the origin.
        canvas.Translate((float)fixo.X, (float)fixo.Y);
        canvas.Scale((float)fator, (float)fator);
        canvas.Translate((float)-fixo.X, (float)-fixo.Y);
        // The stroke width is divided by the factor so the ghost keeps its on-screen line width at
        // any scale.
        DesenharFantasma(canvas, _alvos, traco, (float)(traco.StrokeWidth / fator));
        canvas.Restore();
    }
}
