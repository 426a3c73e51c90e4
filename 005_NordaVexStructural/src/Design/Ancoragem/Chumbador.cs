using NordaVex.Structural.Design.Connections;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// An anchor bolt: type, nominal diameter, tensile-stress area, steel, effective embedment
/// <c>h<sub>ef</sub></c> and head, or a catalogue product (<see cref="ProdutoDeAncoragem"/>)
/// that supplies its own strengths, hole and installation factor.
/// </summary>
public sealed record Chumbador
{
    /// <summary>Type.</summary>
    public TipoDeChumbador Tipo { get; init; }

    /// <summary>Nominal diameter of the rod or shaft (m).</summary>
    public double Diametro { get; init; }

    /// <summary>Stress area of the threaded region (m²).</summary>
    public double AreaResistente { get; init; }

    /// <summary>Steel (grade and strengths).</summary>
    public AcoDoChumbador? Aco { get; init; }

    /// <summary>Effective embedment <c>h<sub>ef</sub></c> (m).</summary>
    public double Hef { get; init; }

    /// <summary>Head type.</summary>
    public CabecaDoChumbador Cabeca { get; init; }

    /// <summary>Dimension of the head (m) — side of the square plate or diameter of the washer.</summary>
    public double MedidaDaCabeca { get; init; }

    /// <summary>Head thickness (m).</summary>
    public double EspessuraDaCabeca { get; init; }

    /// <summary>Ribbed bar.</summary>
    public bool BarraNervurada { get; init; }

    /// <summary>Catalogue product, when the anchor comes from one.</summary>
    public ProdutoDeAncoragem? Produto { get; init; }

    /// <summary>Welded headed stud (ISO 13918).</summary>
    public bool PinoSoldado { get; init; }

    /// <summary>Bar welded to an embedded insert.</summary>
    public bool BarraSoldada { get; init; }

    // --- derived characteristics --------------------------------------------------------
    /// <summary>Length of the stud, <c>h<sub>ef</sub></c> plus the head thickness (m).</summary>
    public double ComprimentoDoPino => Hef + EspessuraDaCabeca;

    /// <summary>Post-installed anchor.</summary>
    public bool PosInstalado
        => Tipo is TipoDeChumbador.Mecanico or TipoDeChumbador.Quimico;

    /// <summary>External diameter (m) — that of the product when it states one, otherwise the nominal diameter.</summary>
    public double DiametroExterno
        => Produto is { DiametroExterno: > 1e-9 } p ? p.DiametroExterno : Diametro;

    /// <summary>Yield strength of the anchor element — from the product, otherwise from the steel.</summary>
    public double Fyk => Produto?.Fyk ?? Aco?.Fyk ?? 0.0;

    /// <summary>Ultimate strength of the anchor element — from the product, otherwise from the steel.</summary>
    public double Fuk => Produto?.Fuk ?? Aco?.Fuk ?? 0.0;

    /// <summary>Anchor with a known steel section and strengths.</summary>
    public bool TemAco => AreaResistente > 1e-12 && Fuk > 1e-9 && Fyk > 1e-9;

    /// <summary>Installation safety factor of the product (1 when there is none).</summary>
    public double GamaInst => Produto?.GamaInst ?? 1.0;

    /// <summary>Hole in the plate (m) — that of the product, otherwise the standard hole, 3 mm larger from 24 mm up.</summary>
    public double FuroNaChapa
        => Produto is { FuroNaChapa: > 1e-9 } p
            ? p.FuroNaChapa
            : ElementosDeLigacao.FuroPadrao(Diametro) + (Diametro >= 0.024 ? 0.003 : 0.0);

    /// <summary>Bearing area of the head, net of the shank (m²).</summary>
    public double AreaDaCabeca
    {
        get
        {
            // The shank area is subtracted in every branch, so the result is the bearing ring
            // around the rod rather than the gross head area.
            double d = Diametro;
            switch (Cabeca)
            {
                case CabecaDoChumbador.PlacaQuadrada:
                {
                    double B = MedidaEfetivaDaCabeca;
                    // Clamped at zero so a plate narrower than the shank never yields a negative
                    // bearing area.
                    return Math.Max(0.0, B * B - Math.PI / 4 * d * d);
                }
                case CabecaDoChumbador.PorcaSextavada:
                {
                    // Across-flats width is taken as 1.5·d; for d = 20 mm the hexagon side is 30
                    // mm, giving about 779 − 314 = 465 mm² of bearing.
                    double a = 1.5 * d;   // side of the hexagon
                    // Not clamped: with the side fixed at 1.5·d the hexagon area (about 1.95·d²)
                    // always exceeds the shank area (about 0.785·d²).
                    return Math.Sqrt(3.0) / 2.0 * a * a - Math.PI / 4 * d * d;
                }
                default:
                {
                    // Washer and any other head are treated as a circular disc of the effective
                    // dimension.
                    double D = MedidaEfetivaDaCabeca;
                    return Math.Max(0.0, Math.PI / 4 * (D * D - d * d));
                }
            }
        }
    }

    /// <summary>Effective dimension of the head (m) — <b>limited to 6e + d</b> when the thickness is known.</summary>
    public double MedidaEfetivaDaCabeca
        => EspessuraDaCabeca > 1e-9 ? Math.Min(MedidaDaCabeca, 6.0 * EspessuraDaCabeca + Diametro) : MedidaDaCabeca;

    // =====================================================================================
    // factories
    // =====================================================================================

    public static double AreaDaRosca(double d)
    {
        // Metric threads: A_s = π/4·(d − 0.9382·p)². Imperial: the pitch comes from the threads per inch.
        double dmm = d * 1000.0;
        (double diaIn, int tpi)[] imperiais =
        {
            (0.25, 20), (0.3125, 18), (0.375, 16), (0.5, 13), (0.625, 11), (0.75, 10),
            (0.875, 9), (1.0, 8), (1.125, 7), (1.25, 7), (1.5, 6), (1.75, 5), (2.0, 4),
        };
        // A diameter within 0.05 mm of an imperial size uses that size's threads per inch; any
        // other diameter falls through to the metric coarse pitch below.
        foreach (var (diaIn, tpi) in imperiais)
        {
            if (Math.Abs(dmm - diaIn * 25.4) > 0.05) continue;
            // For 3/4" (19.05 mm, 10 tpi) this gives 19.05 − 2.475 = 16.575 mm and an area of
            // about 215.8 mm².
            double dn = diaIn * 25.4 - 24.74722 / tpi;          // 0.9382 · (1/tpi) in mm
            return Math.PI / 4.0 * dn * dn * 1e-6;
        }
        // Each step on the pitch ladder covers nominal diameters up to the midpoint of the next
        // size, so values between standard sizes still pick a pitch; above 39.5 mm the pitch stays
        // at 4.5.
        double pitch = dmm <= 6.5 ? 1.0 : dmm <= 8.5 ? 1.25 : dmm <= 10.5 ? 1.5 : dmm <= 12.5 ? 1.75
                     : dmm <= 16.5 ? 2.0 : dmm <= 22.5 ? 2.5 : dmm <= 27.5 ? 3.0 : dmm <= 33.5 ? 3.5
                     : dmm <= 39.5 ? 4.0 : 4.5;
        // For M20 (pitch 2.5): 20 − 2.3455 = 17.65 mm, an area of about 244.8 mm².
        double dm = dmm - 0.9382 * pitch;
        return Math.PI / 4.0 * dm * dm * 1e-6;
    }

    /// <summary>Name of the anchor as it appears in the report.</summary>
    public string Nome
        => Tipo switch
        {
            TipoDeChumbador.MoldadoComCabeca when PinoSoldado
                => $"Pino ø{Diametro * 1000:0.#} × {ComprimentoDoPino * 1000:0} mm ({Aco?.Nome}), hef {Hef * 1000:0} mm",
            TipoDeChumbador.MoldadoComCabeca
                => $"Chumbador ø{Diametro * 1000:0.#} {Aco?.Nome} com {NomeDaCabeca}, hef {Hef * 1000:0} mm",
            TipoDeChumbador.MoldadoComGancho when BarraSoldada
                => $"Barra ø{Diametro * 1000:0.#} {Aco?.Nome} soldada, com dobra, hef {Hef * 1000:0} mm",
            TipoDeChumbador.MoldadoComGancho
                => $"Chumbador ø{Diametro * 1000:0.#} {Aco?.Nome} com gancho, hef {Hef * 1000:0} mm",
            _ => $"{Produto?.Nome} (hef {Hef * 1000:0} mm)",
        };

    /// <summary>
    /// Only used by the cast-in headed anchor name; the hexagonal nut has no dimensions worth
    /// printing.
    /// </summary>
    string NomeDaCabeca
        => Cabeca switch
        {
            CabecaDoChumbador.PlacaQuadrada
                => $"placa {MedidaDaCabeca * 1000:0}×{MedidaDaCabeca * 1000:0}×{EspessuraDaCabeca * 1000:0.#}",
            CabecaDoChumbador.PorcaSextavada => "porca na ponta",
            _ => $"porca e arruela ø{MedidaDaCabeca * 1000:0}×{EspessuraDaCabeca * 1000:0.#}",
        };

    /// <summary>Generic cast-in anchor with head (stud / bolt).</summary>
    public static Chumbador ComCabeca(double diametro, AcoDoChumbador aco, double hef,
        CabecaDoChumbador cabeca = CabecaDoChumbador.PorcaEArruela,
        double medidaDaCabeca = 0, double espessuraDaCabeca = 0)
        => new()
        {
            Tipo = TipoDeChumbador.MoldadoComCabeca, Diametro = diametro,
            AreaResistente = AreaDaRosca(diametro), Aco = aco, Hef = hef,
            Cabeca = cabeca,
            MedidaDaCabeca = medidaDaCabeca > 0 ? medidaDaCabeca : ArruelaPadrao(diametro).B,
            EspessuraDaCabeca = espessuraDaCabeca > 0 ? espessuraDaCabeca : ArruelaPadrao(diametro).e,
        };

    /// <summary>Cast-in anchor with hook.</summary>
    public static Chumbador ComGancho(double diametro, AcoDoChumbador aco, double hef, bool nervurada = false) => new()
    {
        Tipo = TipoDeChumbador.MoldadoComGancho, Diametro = diametro,
        AreaResistente = AreaDaRosca(diametro), Aco = aco, Hef = hef, BarraNervurada = nervurada,
    };

    /// <summary>Anchor <see cref="ProdutoDeAncoragem"/> of the catalogue.</summary>
    public static Chumbador DoProduto(ProdutoDeAncoragem p) => new()
    {
        Tipo = p.Tipo, Diametro = p.Diametro, AreaResistente = p.AreaResistente,
        Hef = p.Hef, Produto = p,
    };

    /// <summary>Headed stud per ISO 13918.</summary>
    public static Chumbador Pino(double diametro, double comprimento)
    {
        // closest ISO 13918 row for the diameter
        var linha = PinosIso13918.MinBy(q => Math.Abs(q.D - diametro * 1000.0));
        // The head thickness comes from the nearest ISO row, not from a measured value, so a
        // diameter between rows takes the closer row's head.
        double ehThk = linha.T / 1000.0;
        // Rounding before subtracting keeps hef free of floating-point noise, so it prints and
        // compares cleanly.
        comprimento = Math.Round(comprimento, 6);   // strip floating-point noise from the length
        return new Chumbador
        {
            Tipo = TipoDeChumbador.MoldadoComCabeca, Diametro = diametro,
            AreaResistente = Math.PI / 4 * diametro * diametro,
            Aco = AcoDoChumbador.PinoIso13918, Hef = Math.Round(Math.Max(0.010, comprimento - ehThk), 6),
            Cabeca = CabecaDoChumbador.PorcaEArruela, MedidaDaCabeca = linha.B / 1000.0,
            EspessuraDaCabeca = ehThk, PinoSoldado = true,
        };
    }

    /// <summary>Ribbed bar welded to an embedded insert.</summary>
    public static Chumbador BarraDoInserto(double diametro, double hef)
        => ComGancho(diametro, AcoDoChumbador.CA50, hef, true) with
        {
            AreaResistente = Math.PI / 4 * diametro * diametro,  // gross section — no thread
            BarraSoldada = true,
        };

    /// <summary>Standard washer <c>(B, e)</c>: thickness at least d/3, side 3·d rounded up to 5 mm and limited to 6·e + d.</summary>
    public static (double B, double e) ArruelaPadrao(double d)
    {
        // The thickness is at least d/3 and never under 6.3 mm, raised to a commercial plate
        // thickness.
        double hef = ElementosDeLigacao.EspessuraComercial(Math.Max(d / 3.0, 6.3e-3));
        // The side is 3·d rounded up to whole 5 mm and capped at 6·e + d; for d = 20 mm, 60 mm is
        // under the cap, so the side stays 60 mm.
        return (Math.Min(Math.Ceiling(3.0 * d * 1000 / 5) * 5 / 1000, 6.0 * hef + d), hef);
    }

    /// <summary>Diameters of the welded bars (m).</summary>
    public static IReadOnlyList<double> DiametrosDaBarraSoldada { get; } = [0.010, 0.0125, 0.016, 0.020, 0.025];

    /// <summary>Commercial diameters, 1/2"–1 1/2" (m).</summary>
    public static IReadOnlyList<double> DiametrosComerciais { get; } =
        [0.0127, 0.015875, 0.01905, 0.022225, 0.0254, 0.03175, 0.0381];

    /// <summary>ISO 13918 headed studs: (shank diameter, head diameter, head thickness) in mm.</summary>
    public static IReadOnlyList<(double D, double B, double T)> PinosIso13918 { get; } =
        [(10, 19, 7), (13, 25, 8), (16, 32, 8), (19, 32, 10), (22, 35, 10), (25, 40, 12)];
}
