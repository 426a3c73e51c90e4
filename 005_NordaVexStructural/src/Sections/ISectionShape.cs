namespace NordaVex.Structural.Sections;

/// <summary>
/// Um perfil I duplamente simétrico: duas mesas e uma alma.
/// </summary>
public sealed record ISectionShape
{
    /// <summary>Nome comercial. Com soldas: <c>VS 400x44</c>.</summary>
    public required string Nome { get; init; }

    /// <summary>Altura total.</summary>
    public required double D { get; init; }

    /// <summary>Largura das mesas.</summary>
    public required double Bf { get; init; }

    /// <summary>Espessura da alma.</summary>
    public required double Tw { get; init; }

    /// <summary>Espessura das mesas.</summary>
    public required double Tf { get; init; }

    /// <summary>Altura da alma.</summary>
    public double H => D - (2 * Tf);

    /// <summary>Soldado (VS) ou laminado (W).</summary>
    public bool Soldado { get; init; }

    public string? Problema()
    {
        if (D <= 0 || Bf <= 0 || Tw <= 0 || Tf <= 0) return "Todas as dimensões têm de ser positivas.";
        // Runs after the positivity check, so it only catches flanges with 2*Tf >= D.
        if (H <= 0) return "As mesas ocupam a altura inteira — não sobra alma.";
        if (Bf <= Tw) return "A mesa tem de ser mais larga que a alma.";
        return null;
    }

    public SectionProperties Propriedades()
    {
        string? problema = Problema();
        if (problema is not null) throw new InvalidOperationException($"{Nome}: {problema}");

        double d = D, b = Bf, tw = Tw, tf = Tf, h = H;
        // Flanges count over the full width and the web only over the clear height h, so the
        // junctions are not added twice.
        double a = (2 * b * tf) + (h * tw);

        // eixo forte: horizontal
        double ix = (b * Math.Pow(d, 3) - ((b - tw) * Math.Pow(h, 3))) / 12.0;

        // eixo fraco: vertical
        double iy = ((2 * tf * Math.Pow(b, 3)) + (h * Math.Pow(tw, 3))) / 12.0;

        // St. Venant
        double j = ((2 * b * Math.Pow(tf, 3)) + (h * Math.Pow(tw, 3))) / 3.0;

        // constante de empenamento
        double cw = iy * Math.Pow(d - tf, 2) / 4.0;

        // Plastic modulus about the strong axis: two flanges of area b*tf at lever (d - tf)/2,
        // plus two web halves of area tw*h/2 at lever h/4.
        double zx = (b * tf * (d - tf)) + (tw * h * h / 4.0);
        // Each flange splits into halves of area tf*b/2 at lever b/4; the web adds h*tw²/4 in the
        // same way.
        double zy = (tf * b * b / 2.0) + (h * tw * tw / 4.0);

        // Aw takes the full depth d times tw, not the clear web height.
        return new SectionProperties
        {
            A = a,
            Ix = ix, Iy = iy, Ixy = 0,
            WxSup = ix / (d / 2), WxInf = ix / (d / 2),
            WyDir = iy / (b / 2), WyEsq = iy / (b / 2),
            J = j, Cw = cw,
            X0 = 0, Y0 = 0,

            Altura = d,
            Largura = b,
            Espessura = tw,

            Ysup = d / 2, Yinf = d / 2,
            Xdir = b / 2, Xesq = b / 2,
            Aw = d * tw,
            Zx = zx, Zy = zy
        };
    }

    /// <summary>
    /// Soldado is not set here, so it keeps its default false.
    /// </summary>
    public static ISectionShape Mm(string nome, double d, double bf, double tw, double tf)
        => new() { Nome = nome, D = d * 1e-3, Bf = bf * 1e-3, Tw = tw * 1e-3, Tf = tf * 1e-3 };
}
