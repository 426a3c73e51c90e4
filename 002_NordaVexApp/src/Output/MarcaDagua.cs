/*
 * Paints a translucent red diagonal text pattern across a canvas. Whether it is on comes from a
 * test override when one is set, otherwise from the current license's Estudante flag.
 */
using NordaVex.App.Licenca;
using SkiaSharp;

namespace NordaVex.App.Output;

public static class MarcaDagua
{
    public const string Texto = "USO EDUCACIONAL — NordaVex Estudante";

    /// <summary>
    /// Null means follow the license.
    /// </summary>
    internal static bool? LigadaDeTeste { get; set; }

    public static bool Ligada => LigadaDeTeste ?? Licenciamento.Atual.Estudante;

    public static void PintarSeLigada(SKCanvas canvas, float largura, float altura)
    {
        if (Ligada)
            Pintar(canvas, largura, altura);
    }

    public static void Pintar(SKCanvas canvas, float largura, float altura)
    {
        if (largura <= 0 || altura <= 0)
            return;
        float medida = Math.Min(largura, altura);
        using var tamanho = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold)
                                        ?? SKTypeface.Default, 12) { Size = medida / 14f };
        // Alpha 48 of 255 makes the text about 19% opaque.
        using var pincel = new SKPaint { Color = new SKColor(200, 30, 30, 48), IsAntialias = true };
        float espacoEntreLetras = tamanho.MeasureText(Texto) * 1.25f;
        float altPasso = tamanho.Size * 5f;
        // Rows span the full diagonal so that the rotated pattern still reaches every corner.
        var diagonal = (float)Math.Sqrt((double)(largura * largura + altura * altura));
        canvas.Save();
        canvas.Translate(largura / 2f, altura / 2f);
        canvas.RotateDegrees(-30);
        for (float y = -diagonal / 2; y <= diagonal / 2; y += altPasso)
        {
            // Every other row is shifted half a step, which staggers the text like bricks.
            float deslocamento = (int)Math.Round(y / altPasso) % 2 == 0 ? 0 : espacoEntreLetras / 2;
            for (float x = -diagonal / 2 - deslocamento; x <= diagonal / 2; x += espacoEntreLetras)
                canvas.DrawText(Texto, x, y, SKTextAlign.Left, tamanho, pincel);
        }
        canvas.Restore();
    }
}
