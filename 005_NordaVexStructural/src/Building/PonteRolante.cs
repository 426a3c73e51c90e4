/*
  PonteRolante.cs — a ponte rolante. Não é uma viga mais pesada: ela põe carga em pontos que se mexem.
*/

using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>Os dados da ponte rolante.</summary>
public sealed record DadosDaPonte
{
    /// <summary>Capacidade nominal da ponte, em kN.</summary>
    public double CapacidadeKn { get; init; } = 50;

    /// <summary>Peso próprio da ponte, em kN.</summary>
    public double PesoDaPonteKn { get; init; } = 40;

    /// <summary>Peso próprio do trole, em kN.</summary>
    public double PesoDoTroleKn { get; init; } = 8;

    /// <summary>Afastamento do trilho à face do pilar, em metros.</summary>
    public double AfastamentoDoTrilhoM { get; init; } = 0.5;

    /// <summary>Aproximação do gancho à linha do trilho, em metros.</summary>
    public double AproximacaoDoGanchoM { get; init; } = 0.8;

    /// <summary>Distância entre as rodas da mesma cabeceira, em metros.</summary>
    public double DistanciaEntreRodasM { get; init; } = 2.5;

    /// <summary>Rodas por cabeceira — de 1 a 4.</summary>
    public int RodasPorCabeceira { get; init; } = 2;

    /// <summary>Cota do apoio da viga no pilar, em metros.</summary>
    public double CotaDoApoioM { get; init; } = 4.5;

    /// <summary>Como a ponte é comandada.</summary>
    public ComandoDaPonte Comando { get; init; }

    /// <summary>
    /// A fração da força transversal, quando foi escolhida. <c>null</c> devolve a tabela C.1 da ABNT NBR 6120:2019.
    /// </summary>
    public double? FracaoTransversal { get; init; }

    /// <summary>A fração longitudinal, que a tabela não regula.</summary>
    public double FracaoLongitudinal { get; init; } = 0.10;

    /// <summary>Ciclos de cálculo, para o regime de fadiga.</summary>
    public double CiclosDeFadiga { get; init; } = 200000;

    /// <summary>A categoria do detalhe, para o regime de fadiga.</summary>
    public CategoriaDeFadiga Detalhe { get; init; } = CategoriaDeFadiga.C;

    /// <summary>O peso do trilho e dos grampos, em kN por metro: corre com a viga.</summary>
    public double PesoDoTrilhoKnM { get; init; } = 0.3;

    /// <summary>De que material a viga de rolamento é.</summary>
    public MaterialDaVigaDeRolamento MaterialDaViga { get; init; }

    /// <summary>Se a viga em balanço é um perfil metálico. <seealso cref="MaterialDaVigaDeRolamento"/></summary>
    public bool ConsoloMetalico { get; init; } = false;

    /// <summary>Monoviga? Fora da cabine e do comando manual, a amplificação dinâmica é 25%.</summary>
    public bool Monoviga { get; init; } = false;

    /// <summary>A amplificação dinâmica da carga da ponte.</summary>
    public double Impacto => Comando switch { ComandoDaPonte.Cabine => 0.25, ComandoDaPonte.Manual => 0, _ => Monoviga ? 0.25 : 0.1 };

    /// <summary>A carga transversal de cada lado, em kN: a fração do conjunto.</summary>
    public double ForcaTransversalPorLadoKn
    {
        // This is a per-side value: the same force is reported for each rail, not split between
        // the two.
        get
        {
            // This is the lifted load plus the trolley. The bridge's own weight enters only in the
            // cab case.
            double campo = CapacidadeKn + PesoDoTroleKn;
            // A fraction set by the project replaces the table outright. It always applies to
            // capacity plus trolley, and the cab maximum below is never taken.
            if (FracaoTransversal is { } f) return f * campo;
            // Every control other than the cab gets the flat 10%. With the defaults this is 0.10 ×
            // 58 = 5.8 kN per side.
            if (Comando != ComandoDaPonte.Cabine) return 0.10 * campo;
            // For cab control the largest of three fractions governs. With the defaults (50 kN
            // capacity, 8 kN trolley, 40 kN bridge) these are 5.8, 4.9 and 7.5 kN, so 7.5 kN per
            // side.
            return Math.Max(0.10 * campo, Math.Max(0.05 * (campo + PesoDaPonteKn), 0.15 * CapacidadeKn));
        }
    }

    /// <summary>Como a força transversal foi obtida, para o relatório.</summary>
    public string OrigemDaTransversal => FracaoTransversal is { } f
        ? $"{f:P0} da carga içada mais o trole, de cada lado (valor do projeto)"
        : Comando == ComandoDaPonte.Cabine
            ? "NBR 6120:2019, tabela C.1 — cabine: o maior de 10% de (carga içada + trole), 5% de (carga içada + ponte) e 15% da carga içada, de cada lado"
            : "NBR 6120:2019, tabela C.1 — 10% de (carga içada + trole), de cada lado";

    /// <summary>Em que regime a NBR 8681:2025, tabela 7, coloca o elemento.</summary>
    public RegimeDaPonte Regime => CiclosDeFadiga switch
    {
        <= 100_000 => RegimeDaPonte.LeveOuModerado,
        <= 500_000 => RegimeDaPonte.Pesado,
        _          => RegimeDaPonte.Severo
    };

    /// <summary>O denominador da flecha vertical: 750, 1 000 ou 1 250.</summary>
    public double DivisorDaFlechaVertical => Regime switch
    {
        RegimeDaPonte.LeveOuModerado => 750,
        RegimeDaPonte.Pesado => 1000,
        _ => 1250,
    };

    /// <summary>O denominador da flecha horizontal: 750 no regime severo, 500 nos demais.</summary>
    public double DivisorDaFlechaHorizontal => Regime == RegimeDaPonte.Severo ? 750 : 500;

    /// <summary>
    /// The regime limits are inclusive. Exactly 100 000 cycles is light or moderate and 100 001 is
    /// heavy; the same holds at 500 000.
    /// </summary>
    public string RegimePorExtenso => $"{Regime switch { RegimeDaPonte.LeveOuModerado => "leve ou moderado", RegimeDaPonte.Pesado => "pesado", _ => "severo" }} ({CiclosDeFadiga:N0} ciclos — NBR 8681:2025, tabela 7)";

    /// <summary>O que, nos dados, inviabiliza o cálculo.</summary>
    public string? Problema(ProjetoDeGalpao p)
    {
        // Zero self-weights are allowed, but the capacity must be strictly positive.
        if (CapacidadeKn <= 0 || PesoDaPonteKn < 0 || PesoDoTroleKn < 0)
            return "Ponte rolante: a capacidade tem de ser positiva e os pesos, não negativos.";
        // Both rails are set back from their columns, and at least 1 m must remain between them.
        // For a 20 m wide shed the offset must stay under 9.5 m.
        if (AfastamentoDoTrilhoM < 0 || 2 * AfastamentoDoTrilhoM >= p.LarguraM - 1)
            return "Ponte rolante: o afastamento do trilho ao pilar não cabe na largura do galpão.";
        // The lower bound is a fixed 1.5 m. The upper bound keeps 0.3 m under the clear height, so
        // a 6 m clear height allows supports up to 5.7 m.
        if (CotaDoApoioM < 1.5 || CotaDoApoioM > p.PeDireitoM - 0.3)
            return "Ponte rolante: o apoio da viga de rolamento tem de ficar entre 1,5 m e 30 cm abaixo do pé-direito.";

        // A distance of zero passes, so coincident wheels are accepted. Fewer than one cycle is
        // rejected because the regime needs a count.
        return RodasPorCabeceira is < 1 or > 4
            ? "Ponte rolante: de 1 a 4 rodas por cabeceira."
            : DistanciaEntreRodasM < 0 || CiclosDeFadiga < 1
                ? "Ponte rolante: confira a distância entre rodas e os ciclos."
                : null;
    }
}

/// <summary>As cargas de roda da ponte e a sua amplificação dinâmica.</summary>
public readonly record struct CargasDeRoda(
    double VaoDaPonteM,
    double RodaMaxima,
    double RodaMinima,
    double RodaHorizontal,
    double RodaLongitudinal,
    double Impacto)
{
    /// <summary>A roda máxima, com a amplificação dinâmica.</summary>
    public double RodaMaximaComImpacto => RodaMaxima * (1 + Impacto);

    /// <summary>A roda mínima, com a amplificação dinâmica.</summary>
    public double RodaMinimaComImpacto => RodaMinima * (1 + Impacto);
}

/// <summary>A viga onde a ponte corre, e a sua verificação.</summary>
public sealed class VigaDeRolamento
{
    /// <summary>O perfil metálico, quando a viga é de aço.</summary>
    public SteelProfile? Perfil { get; init; }

    /// <summary>A viga de concreto armado, quando o projeto a escolhe.</summary>
    public VigaDeConcretoDimensionada? Concreto { get; init; }

    /// <summary>O vão entre os pilares que a sustentam, em metros.</summary>
    public required double VaoM { get; init; }

    /// <summary>As cargas de roda que a viga recebe.</summary>
    public required CargasDeRoda Rodas { get; init; }

    /// <summary>O resultado da verificação.</summary>
    public required ResultadoDaVerificacao Verificacao { get; init; }

    /// <summary>
    /// This is true whenever Concreto is set, even if Perfil is also set. Nome and AlturaM would
    /// then still read from the profile.
    /// </summary>
    public bool DeConcreto => Concreto is not null;

    /// <summary>
    /// Perfil takes precedence when both are set. When neither is set, the null-forgiving access to
    /// Concreto throws, so every instance needs one of the two.
    /// </summary>
    public string Nome => Perfil?.Nome ?? Concreto!.Nome;

    /// <summary>A altura da viga, em metros.</summary>
    public double AlturaM => Perfil?.P.Altura ?? Concreto!.AlturaM;

    /// <summary>A altura da viga somada à do trilho, em metros.</summary>
    public double AlturaAteOTrilhoM => AlturaM + 0.1;

    /// <summary>O peso da viga por metro, com o do trilho.</summary>
    public double PesoPorMetroKn(DadosDaPonte d) => (Perfil?.PesoPorMetro ?? Concreto!.PesoPorMetroKn) + d.PesoDoTrilhoKnM;
}
