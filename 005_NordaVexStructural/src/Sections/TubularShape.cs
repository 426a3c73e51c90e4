using System.Globalization;

namespace NordaVex.Structural.Sections;

/// <summary>
/// Hollow circular or rectangular tube. Stored dimensions are in metres; the Mm factories convert
/// from millimetres.
/// </summary>
public sealed record TubularShape
{
    public required bool Circular { get; init; }   // true → ø; false → retangular
    public required double D { get; init; }   // diâmetro (ou altura do retângulo)
    /// <summary>
    /// Width is used only when Circular is false.
    /// </summary>
    public double B { get; init; } 
    public required double T { get; init; }   // espessura da parede

    public string Nome
    {
        get
        {
            var pt = CultureInfo.GetCultureInfo("pt-BR");
            // Shows metres as millimetres with a decimal comma. Example: 0.10160 becomes "101,6".
            string mm(double v) => (v / .001).ToString("0.##", pt);

            return Circular
                ? "Tubo ø" + mm(D) + "x" + mm(T)
                : $"Tubo {mm(Math.Max(B, D))}x{mm(Math.Min(B, D))}x{mm(T)}";
        }
    }

    public string? Problema()
    {
        if (T <= 0) return "A espessura da parede tem de ser positiva.";
        // Returns the first problem found or null. D must exceed 2T, so the inner diameter or
        // height stays positive.
        if (D <= 2 * T) return "O diâmetro (ou a altura) tem de ser maior que duas paredes.";
        if (!Circular && B <= 2 * T) return "A largura tem de ser maior que duas paredes.";
        return null;
    }

    public SectionProperties Propriedades()
    {
        string? ruim = Problema();
        if (ruim != null)
            throw new InvalidOperationException(Nome + ": " + ruim);

        // Propriedades throws on invalid input, so callers that must not throw should call
        // Problema first.
        return Circular ? Circulo() : Retangulo();
    }

    private SectionProperties Circulo()
    {
        double D0 = D;
        double Di = D - 2 * T;

        double A = Math.PI * (D0 * D0 - Di * Di) / 4;
        double I = Math.PI * (Math.Pow(D0, 4) - Math.Pow(Di, 4)) / 64;
        double W = I / (D0 / 2);

        // Plastic modulus of the ring: (D0³ − Di³)/6, the same about both axes.
        double Zx = (Math.Pow(D0, 3) - Math.Pow(Di, 3)) / 6;    // anel: Zy = Zx

        return new SectionProperties
        {
            A = A,
            Ix = I,
            Iy = I,
            Ixy = 0,
            WxSup = W,
            WxInf = W,
            WyDir = W,
            WyEsq = W,
            J = 2 * I,                 // = 2I no tubo circular (Ip = 2·Iy)
            Cw = 0,                    // tubo fechado, sem empenamento
            X0 = 0,
            Y0 = 0,
            Altura = D0,
            Largura = D0,
            Espessura = T,
            Ysup = D0 / 2,
            Yinf = D0 / 2,
            Xdir = D0 / 2,
            Xesq = D0 / 2,
            Aw = A / 2,                // metade das paredes do tubo
            Zx = Zx,
            Zy = Zx,
        };
    }

    private SectionProperties Retangulo()
    {
        double H = D;                  // altura externa
        double Bx = B;                 // largura externa (eixo x)
        double tw = T;
        double Hi = H - 2 * tw;
        double Bi = Bx - 2 * tw;

        double A = Bx * H - Bi * Hi;
        double Ix = (Bx * Math.Pow(H, 3) - Bi * Math.Pow(Hi, 3)) / 12;
        double Iy = (H * Math.Pow(Bx, 3) - Hi * Math.Pow(Bi, 3)) / 12;

        // J de Bredt aplicado ao retângulo oco: J = 4·Ω²·t / p,
        // onde Ω é a área encerrada pela linha média e p o seu perímetro.
        double le = Bx - tw;           // comprimento médio paralelo ao x
        double he = H - tw;            // comprimento médio paralelo ao y
        double omega = le * he;        // área média
        // Denominator 2·(le + he) is the centre-line perimeter. Example: 40x30x2 mm gives le = 38,
        // he = 28, Ω = 1064, J = 4·1064²·2/132.
        double J = 4 * omega * omega * tw / (2 * (le + he));

        // Zx/Zy: módulo plástico — retângulo cheio menos o vazio (b·h²/4).
        double Zx = Bx * H * H / 4 - Bi * Hi * Hi / 4;
        // Zy swaps the roles of H and B in Zx.
        double Zy = H * Bx * Bx / 4 - Hi * Bi * Bi / 4;

        return new SectionProperties
        {
            A = A,
            Ix = Ix,
            Iy = Iy,
            Ixy = 0,
            WxSup = Ix / (H / 2),
            WxInf = Ix / (H / 2),
            WyDir = Iy / (Bx / 2),
            WyEsq = Iy / (Bx / 2),
            J = J,
            Cw = 0,                    // tubo fechado, sem empenamento
            X0 = 0,
            Y0 = 0,
            Altura = H,
            Largura = Bx,
            Espessura = tw,
            Ysup = H / 2,
            Yinf = H / 2,
            Xdir = Bx / 2,
            Xesq = Bx / 2,
            Aw = 2 * Hi * tw,
            Zx = Zx,
            Zy = Zy,
        };
    }

    // ---- fábricas: dimensões já em mm, como o catálogo brasileiro ----
    // Circular: diâmetro, espessura  (ø 101.6x4.75)
    // Retangular: largura x altura, espessura (40x30x2.25)
    public static TubularShape CircularMm(double diametro, double t)
        => new() { Circular = true, D = diametro * .001, T = t * .001 };

    public static TubularShape RetangularMm(double b, double h, double t)
        => new() { Circular = false, B = b * .001, D = h * .001, T = t * .001 };

    public static TubularShape QuadradoMm(double lado, double t)
        => RetangularMm(lado, lado, t);
}
