using System;

namespace NordaVex.Structural.Sections;

/// <summary>
/// Um perfil composto de duas peças, ligadas por chapas de solda de ponta eventíferos (SPE),
/// parafuso ou rebite, em espaçamento dado pelo catálogo (NBR 14762, item 7.6.3;
/// NBR 8800, itens 5.3.9 e 5.3.10).
/// </summary>
public sealed record CompositeShape
{
    public required TipoDeComposto Tipo { get; init; }

    /// <summary>A cantoneira de abas iguais, para a dupla cantoneira.</summary>
    public AngleShape? Cantoneira { get; init; }

    /// <summary>O perfil formado a frio, para a caixa e os costas-com-costas.</summary>
    public ColdFormedShape? Frio { get; init; }

    /// <summary>O afastamento da alma entre as duas peças, em metros (0 = sem afastamento).</summary>
    public double Afastamento { get; init; }

    /// <summary>Se as peças do composto são formadas a frio.</summary>
    public bool FormadoAFrio => Frio is not null;

    /// <summary>O nome do perfil, pelo padrão do catálogo. Ex.: <c>2 2L 50x5,0 (chapa 0)</c>, <c>2 U 100x40x1,55 (chapa 30)</c>.</summary>
    public string Nome
    {
        get
        {
            var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            string Mm(double v) => (v / 0.001).ToString("0.##", pt);
            return Tipo switch
            {
                TipoDeComposto.DuplaCantoneira when Cantoneira is not null => $"2{Cantoneira.Nome} (chapa {Mm(Afastamento)})",
                TipoDeComposto.DuplaCantoneira when Frio is not null       => $"2{Frio.Nome} (chapa {Mm(Afastamento)})",
                TipoDeComposto.Caixa when Frio is not null                 => $"2{Frio.Nome} caixa",
                TipoDeComposto.CostasComCostas when Frio is not null       => $"2{Frio.Nome} costas",
                _ => "Composto",
            };
        }
    }

    /// <summary>A propriedade de uma das peças, conforme a espécie do aço.</summary>
    public SectionProperties Peca() =>
        (Cantoneira?.Propriedades() ?? Frio?.Propriedades())
        ?? throw new InvalidOperationException("Perfil composto sem peça.");

    /// <summary>A espessura da peça, para os limites dos parafusos e da esbeltez.</summary>
    public double EspessuraDaPeca =>
        Cantoneira?.T ?? Frio?.T ?? 0;

    /// <summary>O raio de giração mínimo de uma peça, para o limite de esbeltez do catálogo (Tabela 50).</summary>
    public double RaioMinimoDaPeca => Peca().RMin;

    /// <summary>Se o composto tem uma peça para compor; o resto é da <see cref="Peca"/>.</summary>
    public string? Problema()
    {
        // Problema answers the first rule that fails, so only one message comes back even when
        // several are broken.
        if (Cantoneira is null && Frio is null) return "O perfil composto não tem peça.";
        if (Afastamento < 0) return "O afastamento não pode ser negativo.";
        // Caixa and CostasComCostas use Frio, so they need a U or Ue shape; only the double angle
        // takes a hot-rolled angle.
        if (Tipo != TipoDeComposto.DuplaCantoneira && Frio is null)
            return "Caixa e costas-com-costas são de peças dobradas (U ou Ue).";
        // The Frio! here is reached only after the check above has proved Frio is non-null for
        // these types.
        if (Tipo != TipoDeComposto.DuplaCantoneira && Frio!.Familia is not (FamiliaFormadaAFrio.U or FamiliaFormadaAFrio.Ue))
            return "Caixa e costas-com-costas são de U ou Ue.";
        // Once the composite's own rules pass, the piece's own checks decide; the angle has
        // priority when both are set.
        return Cantoneira?.Problema() ?? Frio?.Problema();
    }

    /// <summary>
    /// As propriedades do composto: dobradas as de uma peça, com o eixo Y condenado à
    /// inércia das duas (equação 2.21 do manual), e o empenamento pela expressão do item 5.1.4.7.
    /// </summary>
    /// <exception cref="InvalidOperationException">Se o composto não é coerente.</exception>
    public SectionProperties Propriedades()
    {
        var problema = Problema();
        if (problema is not null)
            throw new InvalidOperationException($"{Nome}: {problema}");

        // Problema runs first, so the private builders can rely on a piece being present.
        return Tipo switch
        {
            TipoDeComposto.DuplaCantoneira => DuplaCantoneiraProps(),
            TipoDeComposto.Caixa => CaixaProps(),
            _ => CostasProps(),
        };
    }

    // A dupla cantoneira é o teorema dos eixos paralelos da peça; a caixa e os costas-com-costas
    // são a peça U com as mesas no dobro, pelo mesmo teorema em torno do eixo do perfil.

    private SectionProperties DuplaCantoneiraProps()
    {
        // Both angles are taken as equal and set mirror-wise about the central Y axis, so the
        // cross product Ixy cancels.
        var p = Peca();
        double t = EspessuraDaPeca, a = Afastamento;
        double x0 = p.Xesq, y0 = p.Yinf, h = p.Altura, b = p.Largura;

        double A = 2 * p.A;
        double Ix = 2 * p.Ix;                       // em torno do eixo horizontal pelo centro de cada cantoneira
        // e.g. a 10 mm plate and an angle centroid 14 mm from the heel give d = 5 + 14 = 19 mm.
        double d = a / 2 + x0;                      // de cada cantoneira ao eixo Y do conjunto
        double Iy = 2 * (p.Iy + p.A * d * d);       // equação 2.21 do manual NBR 14762:2012
        // Total width is both legs plus the gap, e.g. 2·50 + 10 = 110 mm.
        double Lgeom = 2 * b + a;
        double y0Eixo = t / 2 - y0;                  // o eixo rígido está t/2 abaixo do centro de cada cantoneira

        return new SectionProperties
        {
            A = A, Ix = Ix, Iy = Iy, Ixy = 0,
            WxSup = Ix / (h - y0), WxInf = Ix / y0,
            WyDir = Iy / (Lgeom / 2), WyEsq = Iy / (Lgeom / 2),
            J = 2 * p.J,                                   // a chapa intermediária não aporta torção
            Cw = 0,                                        // cantoneira sem empenamento — o catálogo não tira CW
            X0 = 0, Y0 = y0Eixo,                           // eixo rígido no meio da chapa de topo
            Altura = h, Largura = Lgeom, Espessura = t,
            Ysup = h - y0, Yinf = y0, Xdir = Lgeom / 2, Xesq = Lgeom / 2,
            Aw = 2 * h * t,
        };
    }

    private SectionProperties CaixaProps()
    {
        var f = Frio!;
        var p = f.Propriedades();
        double t = f.T, Bw = f.Bw;
        double A = 2 * p.A;
        double Ix = 2 * p.Ix;
        // In the box the webs are the outer sides, so each piece's centroid lies Bf - Xesq from
        // the mid-line where the flanges meet.
        double d = f.Bf - p.Xesq;
        double Iy = 2 * (p.Iy + p.A * d * d);
        // bb and hh are the midline width and height of the closed cell, e.g. U 100x40x1,55 gives
        // bb = 78.45 mm and hh = 98.45 mm.
        double bb = 2 * f.Bf - t, hh = Bw - t;
        double Lgeom = 2 * bb + 2 * hh;
        // With a uniform thickness, Bredt's formula J = 4A²t / perimeter applies, using the
        // midline area bb·hh and the perimeter Lgeom.
        double J = 4 * (bb * hh) * (bb * hh) * t / Lgeom;     // Bredt: fluxo fechado, livre de empenar

        return new SectionProperties
        {
            A = A, Ix = Ix, Iy = Iy, Ixy = 0,
            WxSup = Ix / (Bw / 2), WxInf = Ix / (Bw / 2),
            WyDir = Iy / (2 * f.Bf / 2), WyEsq = Iy / (2 * f.Bf / 2),
            J = J, Cw = 0, X0 = 0, Y0 = 0,
            Altura = Bw, Largura = 2 * f.Bf, Espessura = t,
            Ysup = Bw / 2, Yinf = Bw / 2, Xdir = f.Bf, Xesq = f.Bf,
            Aw = 2 * (Bw - 2 * t) * t,
        };
    }

    private SectionProperties CostasProps()
    {
        var f = Frio!;
        var p = f.Propriedades();
        double t = f.T, Bw = f.Bw;
        double A = 2 * p.A;
        double Ix = 2 * p.Ix;
        // The pieces sit with their webs touching on the central axis, so each centroid lies Xesq
        // from the axis.
        double d = p.Xesq;
        double Iy = 2 * (p.Iy + p.A * d * d);
        // Warping constant comes from Iy·h²/4, with h the distance between the flange midlines, Bw
        // - t.
        double Cw = Iy * (Bw - t) * (Bw - t) / 4;

        return new SectionProperties
        {
            A = A, Ix = Ix, Iy = Iy, Ixy = 0,
            WxSup = Ix / (Bw / 2), WxInf = Ix / (Bw / 2),
            WyDir = Iy / (2 * f.Bf / 2), WyEsq = Iy / (2 * f.Bf / 2),
            J = 2 * p.J, Cw = Cw, X0 = 0, Y0 = 0,
            Altura = Bw, Largura = 2 * f.Bf, Espessura = t,
            Ysup = Bw / 2, Yinf = Bw / 2, Xdir = f.Bf, Xesq = f.Bf,
            Aw = 2 * (Bw - 2 * t) * t,
        };
    }

    /// <summary>Dupla cantoneira de abas iguais, medidas em milímetros, com chapa espaçadora.</summary>
    public static CompositeShape DuplaCantoneiraMm(double aba, double t, double chapa) => new()
    {
        Tipo = TipoDeComposto.DuplaCantoneira,
        Cantoneira = AngleShape.IguaisMm(aba, t),
        Afastamento = chapa * 1e-3,
    };

    /// <summary>Dupla cantoneira de chapa fina (p. 31 do catálogo), com chapa espaçadora.</summary>
    public static CompositeShape DuplaCantoneiraFrioMm(double aba, double t, double chapa) => new()
    {
        Tipo = TipoDeComposto.DuplaCantoneira,
        Frio = ColdFormedShape.CantoneiraMm(aba, t),
        Afastamento = chapa * 1e-3,
    };

    /// <summary>Caixa formada por duas peças dobradas (p. 36 do catálogo). Mesas no dobro, sem chapa entre.</summary>
    public static CompositeShape Caixa(ColdFormedShape peca) => new()
    {
        Tipo = TipoDeComposto.Caixa,
        Frio = peca,
    };

    /// <summary>Costas-com-costas: as duas peças unidas pelas almas (pp. 32–35).</summary>
    public static CompositeShape CostasComCostas(ColdFormedShape peca) => new()
    {
        Tipo = TipoDeComposto.CostasComCostas,
        Frio = peca,
    };
}
