using NordaVex.Core.Geometry;

namespace NordaVex.Core.Editing;

/// <summary>
/// Restrição de ângulo do cursor durante o desenho — livre, ORTO ou POLAR.
/// Com o ORTO, todo ambiente de planta retangular (em L, em T) nasce reto desde o primeiro clique,
/// sem depender da digitação de @x,y.
/// </summary>
public enum AngleMode
{
    /// <summary>Sem restrição — o ponto vai onde o mouse estiver.</summary>
    Livre,
    /// <summary>ORTO — só a 0/90/180/270° do sistema da malha.</summary>
    Orto,
    /// <summary>POLAR — a múltiplos do incremento angular configurado.</summary>
    Polar45
}

public static class AngleConstraint
{
    /// <summary>
    /// Os incrementos POLAR oferecidos (graus).
    /// </summary>
    public static readonly double[] IncrementosPolares = { 5, 10, 15, 22.5, 30, 45, 90 };

    /// <summary>
    /// Desloca o ponto cursor para o eixo mais próximo do modo. Em ORTO os eixos são os do sistema da
    /// malha; em POLAR45 os eixos são múltiplos de <paramref name="incrementoPolarGraus"/>, a partir do
    /// mesmo sistema.
    /// </summary>
    public static Point2 Aplicar(AngleMode modo, Point2 referencia, Point2 cursor,
        double incrementoPolarGraus = 45, double anguloDoSistemaRad = 0)
    {
        // Free mode returns the cursor untouched, without measuring a distance.
        if (modo == AngleMode.Livre) return cursor;

        var dx = cursor.X - referencia.X;
        var dy = cursor.Y - referencia.Y;
        // When the cursor sits on the reference point there is no angle to round, and Atan2(0,0)
        // would pick 0 arbitrarily.
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-12) return cursor; // sem direção ainda

        // incremento em radianos (no mínimo 1°).
        var passo = modo == AngleMode.Orto ? Math.PI / 2 : Math.Max(incrementoPolarGraus, 1) * Math.PI / 180;

        // compara e arredonda os ângulos NO SISTEMA DA MALHA; desenhos no sistema global
        // passam anguloDoSistemaRad = 0.
        var angulo = Math.Atan2(dy, dx) - anguloDoSistemaRad;
        // The angle is rounded relative to the grid rotation, then that rotation is added back.
        // Example: a grid at 30° with a cursor at 70° in ORTO gives 40° → 0° → 30°.
        var alvo = Math.Round(angulo / passo) * passo + anguloDoSistemaRad;

        // projeta o cursor sobre o raio escolhido (preserva a distância aproximada)
        var comprimento = dx * Math.Cos(alvo) + dy * Math.Sin(alvo);
        return new Point2(
            referencia.X + Math.Cos(alvo) * comprimento,
            referencia.Y + Math.Sin(alvo) * comprimento);
    }

    /// <summary>
    /// Any mode other than Orto or Polar45 is described as "livre".
    /// </summary>
    public static string Descrever(AngleMode modo, double incrementoPolarGraus = 45)
        => modo switch
        {
            AngleMode.Orto => "ORTO",
            AngleMode.Polar45 => $"POLAR {incrementoPolarGraus:0.##}°",
            _ => "livre"
        };
}
