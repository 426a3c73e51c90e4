namespace NordaVex.Core.Model;

/// <summary>Cor RGB de 24 bits. Independente de WPF/SkiaSharp, para o Core.</summary>
public readonly record struct ColorRgb(byte R, byte G, byte B)
{
    public static readonly ColorRgb Branco = new(255, 255, 255);
    public static readonly ColorRgb Preto = new(0, 0, 0);

    // Canal mais claro / mais escuro da cor, na escala 0..1 (brilho percebido em 1ª aproximação).
    private double MaxChannel => Math.Max(R, Math.Max(G, B)) / 255.0;
    private double MinChannel => Math.Min(R, Math.Min(G, B)) / 255.0;

    /// <summary>
    /// Devolve esta cor quando ela já contrasta com o fundo, e Preto/Branco quando não.
    /// Fundo claro: uma cor quase branca passa a Preto. Fundo escuro: uma cor quase preta
    /// passa a Branco.
    /// </summary>
    public ColorRgb ContrastAgainst(bool fundoClaro)
    {
        // Thresholds compare the darkest channel on light backgrounds and the brightest on dark
        // ones; e.g. (230,240,250) has min 0.90 and becomes Preto, while (20,20,40) has max 0.157
        // and stays.
        if (fundoClaro && MinChannel > 0.85) return Preto;
        if (!fundoClaro && MaxChannel < 0.12) return Branco;
        return this;
    }
}
