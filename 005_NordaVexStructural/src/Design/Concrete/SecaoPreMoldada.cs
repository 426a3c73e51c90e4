namespace NordaVex.Structural.Design.Concrete;

/// <summary>Um retângulo da seção: a base, a altura e a cota do pé.</summary>
public readonly record struct Retangulo(double B, double H, double Y0)
{
    public double Area => B * H;
    public double Yc => Y0 + H / 2;
    public double Topo => Y0 + H;
}

/// <summary>Seção de pré-moldado: retângulos cheios menos os vazios.</summary>
public sealed class SecaoPreMoldada
{
    public required string Nome { get; init; }
    public required FormaDaSecao Forma { get; init; }
    public required IReadOnlyList<Retangulo> Cheios { get; init; }
    public IReadOnlyList<Retangulo> Vazios { get; init; } = Array.Empty<Retangulo>();

    /// <summary>A largura da alma bw.</summary>
    public required double Bw { get; init; }

    /// <summary>O perímetro em contato com o ar, para a espessura fictícia.</summary>
    public required double Perimetro { get; init; }

    public double Altura => Cheios.Max(r => r.Topo);
    public double Largura => Cheios.Max(r => r.B);

    public double Area => Cheios.Sum(r => r.Area) - Vazios.Sum(r => r.Area);

    /// <summary>
    /// Voids are subtracted from both the area and the first moment. Yc is measured from the
    /// bottom.
    /// </summary>
    public double Yc => (Cheios.Sum(r => r.Area * r.Yc) - Vazios.Sum(r => r.Area * r.Yc)) / Area;

    public double Inercia
    {
        get
        {
            var yc = Yc;
            // Each rectangle adds its own B·H³/12 plus the parallel-axis term about the section
            // centroid.
            return Cheios.Sum(r => r.B * r.H * r.H * r.H / 12 + r.Area * (r.Yc - yc) * (r.Yc - yc))
                 - Vazios.Sum(r => r.B * r.H * r.H * r.H / 12 + r.Area * (r.Yc - yc) * (r.Yc - yc));
        }
    }

    /// <summary>
    /// Winf uses the distance from the centroid to the bottom, and Wsup the distance to the top.
    /// </summary>
    public double Winf => Inercia / Yc;
    public double Wsup => Inercia / (Altura - Yc);
    /// <summary>Concreto de 25 kN/m³.</summary>
    public double PesoPorMetro => 25 * Area;

    /// <summary>Espessura fictícia h0 = 2·área/perímetro, em cm.</summary>
    public double EspessuraFicticiaCm => 2 * Area / Perimetro * 100;

    /// <summary>O αf da verificação de fissuração: 1,2 na T; 1,3 na I; 1,5 nas demais.</summary>
    public double AlfaDeFissuracao => Forma switch
    {
        FormaDaSecao.T => 1.2,
        FormaDaSecao.I => 1.3,
        _ => 1.5
    };

    /// <summary>A largura à altura pedida, descontados os vazios.</summary>
    public double LarguraEm(double y) =>
        Cheios.Where(r => y >= r.Y0 - 1e-12 && y <= r.Topo + 1e-12).Sum(r => r.B)
        - Vazios.Where(r => y > r.Y0 && y < r.Topo).Sum(r => r.B);

    /// <summary>O bloco comprimido de profundidade a, a partir do topo: a área e a distância do centroide dela ao topo.</summary>
    public (double Area, double Braco) Bloco(double a)
    {
        var h = Altura;
        var corte = h - a;
        double area = 0, momento = 0;
        void Somar(Retangulo r, int sinal)
        {
            // Each rectangle is clipped to the part above the cut.
            var y0 = Math.Max(r.Y0, corte); var y1 = r.Topo;
            if (y1 <= y0) { return; }
            var aParcial = r.B * (y1 - y0);
            area += sinal * aParcial;
            // The arm is the distance from the top to the centroid of the clipped strip.
            momento += sinal * aParcial * (h - (y0 + y1) / 2);
        }
        foreach (var r in Cheios) { Somar(r, 1); }
        foreach (var v in Vazios) { Somar(v, -1); }
        return area <= 1e-12 ? (0, 0) : (area, momento / area);
    }

    /// <summary>Seção retangular b × h.</summary>
    public static SecaoPreMoldada Retangular(double b, double h) => new()
    {
        Nome = $"{b * 100:0}×{h * 100:0}", Forma = FormaDaSecao.Retangular,
        Cheios = new[] { new Retangulo(b, h, 0) }, Bw = b, Perimetro = 2 * (b + h)
    };

    /// <summary>I, ou T quando não há talão embaixo (hi = 0).</summary>
    public static SecaoPreMoldada I(double bf, double hf, double bw, double h, double bi = 0, double hi = 0)
    {
        // Without a bottom flange, bi = bw, so the (bi − bw) perimeter term drops out.
        if (hi <= 0) { bi = bw; }
        var cheios = new List<Retangulo>();
        if (hi > 0) { cheios.Add(new(bi, hi, 0)); }
        // The web spans from the top of the bottom flange to the underside of the top flange.
        cheios.Add(new(bw, h - hf - Math.Max(0, hi), Math.Max(0, hi)));
        cheios.Add(new(bf, hf, h - hf));
        return new SecaoPreMoldada
        {
            Nome = hi > 0 ? $"I {h * 100:0}" : $"T {h * 100:0}",
            Forma = hi > 0 ? FormaDaSecao.I : FormaDaSecao.T, Cheios = cheios, Bw = bw,
            Perimetro = bf + bi + 2 * h + (bf - bw) + (bi - bw)
        };
    }

    /// <summary>Duplo T: mesa em cima e as nervuras embaixo.</summary>
    public static SecaoPreMoldada DuploT(double largura, double hf, double bw, double h, int nervuras = 2)
    {
        // The ribs rise from 0 up to the underside of the flange.
        var cheios = new List<Retangulo> { new(largura, hf, h - hf) };
        for (var i = 0; i < nervuras; i++) { cheios.Add(new(bw, h - hf, 0)); }
        return new SecaoPreMoldada
        {
            Nome = $"duplo T {h * 100:0}", Forma = FormaDaSecao.T, Cheios = cheios,
            Bw = nervuras * bw, Perimetro = 2 * largura + 2 * nervuras * (h - hf) + 2 * hf,
        };
    }

    /// <summary>Laje alveolar: o corpo cheio menos os alvéolos, cada um num quadrado de mesma área.</summary>
    public static SecaoPreMoldada Alveolar(double largura, double h, int alveolos, double diametro)
    {
        // o lado do quadrado com a área do círculo
        var lado = diametro * Math.Sqrt(Math.PI) / 2;
        // The voids are centred in height. A 0.15 m diameter gives a square of side 0.133 m.
        var vazios = Enumerable.Range(0, alveolos).Select(_ => new Retangulo(lado, lado, (h - lado) / 2)).ToList();
        return new SecaoPreMoldada
        {
            Nome = $"alveolar {h * 100:0.#}", Forma = FormaDaSecao.I,
            Cheios = new[] { new Retangulo(largura, h, 0) }, Vazios = vazios,
            Bw = largura - alveolos * diametro,
            Perimetro = 2 * (largura + h)
        };
    }
}
