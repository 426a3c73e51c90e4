using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Structural.Sections;

/// <summary>Um elemento plano de uma seção de parede fina, com sua condição de apoio e seu papel na seção.</summary>
public readonly record struct ElementoDaSecao(double LarguraPlana, ApoioDoElemento Apoio, PapelDoElemento Papel)
{
    /// <summary>A esbeltez desse elemento, com sua largura plana e a espessura dada.</summary>
    public double Esbeltez(double t) => LarguraPlana / t;
}

/// <summary>
/// Uma seção estrutural de chapa dobrada a frio (<c>FormaçãoAFrio</c>).
/// Ela não guarda as propriedades da seção: quem guarda é o <see cref="SectionProperties"/>,
/// calculado pela linha média (<see cref="LinhaMedia"/>) pela mesma integração de Vlasov.
/// </summary>
public sealed record ColdFormedShape
{
    /// <summary>
    /// Only the families named in the Nome switch have a midline and element list below; any other
    /// value reads as "?" in Nome and throws in LinhaMedia and Elementos.
    /// </summary>
    public required FamiliaFormadaAFrio Familia { get; init; }

    /// <summary>Largura da alma, fora-a-fora, em metros.</summary>
    public required double Bw { get; init; }

    /// <summary>Largura de cada mesa, fora-a-fora, em metros.</summary>
    public required double Bf { get; init; }

    /// <summary>Altura do enrijecedor de borda, fora-a-fora, em metros (nas famílias enrijecidas).</summary>
    public double D { get; init; }

    /// <summary>Espessura da chapa (nominal), em metros.</summary>
    public required double T { get; init; }

    /// <summary>Se a mesa tem encaixe na alma (<c>U_Encaixe</c>), para guardar o tubo.</summary>
    public bool Encaixe { get; init; }

    /// <summary>O nome do perfil, pelo padrão do catálogo. Ex.: <c>U 150x50x60x1,25</c>.</summary>
    public string Nome
    {
        get
        {
            var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            // Lengths are held in metres and shown in millimetres with up to two decimals and a
            // comma separator, e.g. T = 0.00125 gives "1,25".
            string Mm(double v) => (v / 0.001).ToString("0.##", pt);
            var fam = Familia switch
            {
                FamiliaFormadaAFrio.U     => "U",
                FamiliaFormadaAFrio.Ue    => "Ue",
                FamiliaFormadaAFrio.Z     => "Z",
                FamiliaFormadaAFrio.Ze    => "Ze",
                FamiliaFormadaAFrio.Cantoneira => "L",
                FamiliaFormadaAFrio.Cartola    => "Cartola",
                _ => "?",
            };
            // A lip longer than 1e-9 m adds a fourth dimension, e.g. Ue 150x50x60x1,25; plain
            // shapes, where D stays 0, get three.
            return D > 1e-9
                ? $"{fam} {Mm(Bw)}x{Mm(Bf)}x{Mm(D)}x{Mm(T)}"
                : $"{fam} {Mm(Bw)}x{Mm(Bf)}x{Mm(T)}";
        }
    }

    /// <summary>
    /// O que há de errado com essa seção: são as condições de NBR 14762 sobre a esbeltez
    /// da alma e das mesas. <c>null</c> se a seção é coerente.
    /// </summary>
    public string? Problema()
    {
        if (T <= 0) return "A espessura da chapa tem de ser positiva.";
        // The flat web width is Bw - 2t, so it must come out positive; e.g. Bw = 2t leaves no flat
        // web at all.
        if (Bw <= 2 * T) return "A alma tem de ser maior que duas espessuras.";
        if (Bf <= T) return "A mesa tem de ser maior que a espessura.";

        var enrijecida = Familia is FamiliaFormadaAFrio.Ue or FamiliaFormadaAFrio.Ze;
        // The lip's flat width is D - t, so the lip must be longer than one thickness.
        if (enrijecida && D <= T) return "O enrijecedor de borda tem de ser maior que a espessura.";
        // O comprimento do enrijecedor aqui é na linha média, e sua largura plana é (D - t).
        if (enrijecida && Bf <= 2 * T) return "A mesa de um perfil enrijecido tem de ser maior que duas espessuras.";

        // This checks every family, so for Bf above 2t it is the stricter flange limit: e.g. t = 2
        // mm needs Bf of at least 5 mm.
        if (Bf < 2.5 * T) return "A mesa é curta demais para a espessura da chapa.";
        return null;
    }

    // -------------------------------------------------------------------
    // Linha média e elementos.
    // -------------------------------------------------------------------

    /// <summary>A linha média da seção, para a integração de Vlasov.</summary>
    public IReadOnlyList<PontoDaSecao> LinhaMedia()
    {
        // Midline coordinates lie half a thickness in from the outer faces, with the web's outer
        // face at x = 0 and the bottom face at y = 0.
        double t = T, meio = t / 2;
        double xMesa = Bf - meio, xAlma = meio, yTopo = Bw - meio, yBase = meio;

        switch (Familia)
        {
            case FamiliaFormadaAFrio.U:
                return [
                    new(xMesa, yBase), new(xAlma, yBase),
                    new(xAlma, yTopo), new(xMesa, yTopo),
                ];

            // Point order runs lip tip, flange, web, flange, lip tip, so the midline is one open
            // path; lips point inward, towards the other flange.
            case FamiliaFormadaAFrio.Ue:
                return [
                    new(xMesa, yBase + (D - t)), new(xMesa, yBase),
                    new(xAlma, yBase), new(xAlma, yTopo),
                    new(xMesa, yTopo), new(xMesa, yTopo - (D - t)),
                ];

            // The Z web sits on x = 0 with its flanges pointing opposite ways, so the section is
            // point-symmetric about the web's mid-height.
            case FamiliaFormadaAFrio.Z:
                return [
                    new(xMesa, yBase), new(0, yBase),
                    new(0, yTopo), new(-xMesa, yTopo),
                ];

            case FamiliaFormadaAFrio.Ze:
                return [
                    new(xMesa, yBase + (D - t)), new(xMesa, yBase), new(0, yBase),
                    new(0, yTopo), new(-xMesa, yTopo), new(-xMesa, yTopo - (D - t)),
                ];

            case FamiliaFormadaAFrio.Cantoneira:
                return [
                    new(xMesa, meio), new(xAlma, meio), new(xAlma, yTopo),
                ];

            // The cartola is laid out symmetric about x = 0: the central part spans -xMesa to
            // xMesa, and each side has a rise of Bw - t ending in an outward foot.
            case FamiliaFormadaAFrio.Cartola:
                {
                    // Um rodapé de altura (Bw - t) saindo de cada mesa.
                    double rodape = Bw - t;
                    return [
                        new(-xMesa - rodape, yBase + rodape),
                        new(-xMesa, yBase + rodape),
                        new(-xMesa, yBase),
                        new(xMesa, yBase),
                        new(xMesa, yBase + rodape),
                        new(xMesa + rodape, yBase + rodape),
                    ];
                }

            default:
                throw new NotSupportedException($"Família {Familia} sem linha média definida.");
        }
    }

    /// <summary>Os elementos planos, com a condição de apoio de cada um (NBR 14762, tabela 4).</summary>
    public IReadOnlyList<ElementoDaSecao> Elementos()
    {
        double t = T;
        switch (Familia)
        {
            case FamiliaFormadaAFrio.U:
            case FamiliaFormadaAFrio.Z:
                return [
                    new(Bw - 2 * t, ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Alma),
                    new(Bf - t, ApoioDoElemento.ApoiadoLivre, PapelDoElemento.Mesa),
                    new(Bf - t, ApoioDoElemento.ApoiadoLivre, PapelDoElemento.Mesa),
                ];

            case FamiliaFormadaAFrio.Ue:
            case FamiliaFormadaAFrio.Ze:
                return [
                    new(Bw - 2 * t, ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Alma),
                    new(Bf - 2 * t, ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Mesa),
                    new(Bf - 2 * t, ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Mesa),
                    new(D - t, ApoioDoElemento.ApoiadoLivre, PapelDoElemento.Enrijecedor),
                    new(D - t, ApoioDoElemento.ApoiadoLivre, PapelDoElemento.Enrijecedor),
                ];

            case FamiliaFormadaAFrio.Cantoneira:
                return [
                    new(Bw - t, ApoioDoElemento.ApoiadoLivre, PapelDoElemento.Alma),
                    new(Bf - t, ApoioDoElemento.ApoiadoLivre, PapelDoElemento.Mesa),
                ];

            // The flange element is twice (Bf - t) wide because the central flat spans both halves
            // of the cartola.
            case FamiliaFormadaAFrio.Cartola:
                // A chapa da mesa é dupla, como na alma.
                return [
                    new(2 * (Bf - t), ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Mesa),
                    new(Bw - 2 * t, ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Alma),
                    new(Bw - 2 * t, ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Alma),
                ];

            default:
                throw new NotSupportedException($"Família {Familia} sem elementos definidos.");
        }
    }

    /// <summary>As propriedades da seção, pela integração de Vlasov pela linha média.</summary>
    /// <exception cref="InvalidOperationException">Se a seção não é coerente.</exception>
    public SectionProperties Propriedades()
    {
        var problema = Problema();
        if (problema is not null)
            throw new InvalidOperationException($"{Nome}: {problema}");

        var linha = LinhaMedia();
        // The bounding box of the midline points, widened by one thickness, gives the outer height
        // and width of the section.
        double xmin = linha.Min(p => p.X), xmax = linha.Max(p => p.X);
        double ymin = linha.Min(p => p.Y), ymax = linha.Max(p => p.Y);

        // e.g. for U 150x50x1,25 the midline spans 148.75 mm, so h = 150 mm, the outer depth
        // again.
        double h = ymax - ymin + T;
        double b = xmax - xmin + T;
        // A Aw pela alma (dois planos na cartola).
        double aw = (Familia == FamiliaFormadaAFrio.Cartola ? 2.0 : 1.0) * (Bw - 2 * T) * T;

        // Problema runs first so that invalid shapes throw before any geometry is built.
        return ThinWalledSection.Calcular(linha, T, h, b, aw);
    }

    // -------------------------------------------------------------------
    // Fábrica, na convenção do catálogo: medidas em milímetros.
    // -------------------------------------------------------------------

    public static ColdFormedShape UsimplesMm(double bw, double bf, double t) =>
        new() { Familia = FamiliaFormadaAFrio.U, Bw = bw * 1e-3, Bf = bf * 1e-3, T = t * 1e-3 };

    /// <summary>O U com a mesa encaixando na alma (p. 32): à flexão não muda nada; o encaixe
    /// só guarda o tubo na construção leve. A flexão é a mesma do U simples.</summary>
    public static ColdFormedShape UencaixeMm(double bw, double bf, double t) =>
        UsimplesMm(bw, bf, t) with { Encaixe = true };

    /// <summary>O vão interno entre as mesas do U (p. 32), em metros — a medida que guarda o tubo.</summary>
    public double VaoInterno => Bw - 2 * T;

    /// <summary>
    /// Factories take catalogue millimetres and store metres, e.g. 150 becomes 0.15.
    /// </summary>
    public static ColdFormedShape UenrijecidoMm(double bw, double bf, double d, double t) =>
        new() { Familia = FamiliaFormadaAFrio.Ue, Bw = bw * 1e-3, Bf = bf * 1e-3, D = d * 1e-3, T = t * 1e-3 };

    public static ColdFormedShape ZsimplesMm(double bw, double bf, double t) =>
        new() { Familia = FamiliaFormadaAFrio.Z, Bw = bw * 1e-3, Bf = bf * 1e-3, T = t * 1e-3 };

    public static ColdFormedShape ZenrijecidoMm(double bw, double bf, double d, double t) =>
        new() { Familia = FamiliaFormadaAFrio.Ze, Bw = bw * 1e-3, Bf = bf * 1e-3, D = d * 1e-3, T = t * 1e-3 };

    /// <summary>
    /// An equal-leg angle uses the same leg length for Bw and Bf.
    /// </summary>
    public static ColdFormedShape CantoneiraMm(double aba, double t) =>
        new() { Familia = FamiliaFormadaAFrio.Cantoneira, Bw = aba * 1e-3, Bf = aba * 1e-3, T = t * 1e-3 };

    /// <summary>O chapéu / "Omega" (p. 35): alma central, mesas ao longo dela, um rodapé em cada uma.</summary>
    public static ColdFormedShape CartolaMm(double bw, double bf, double t) =>
        new() { Familia = FamiliaFormadaAFrio.Cartola, Bw = bw * 1e-3, Bf = bf * 1e-3, T = t * 1e-3 };
}
