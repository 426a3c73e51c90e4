using NordaVex.Core.Building;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Hidro;

/// <summary>Qual obrigação da edificação cai no item de área pavimentada (NBR 10844).</summary>
public enum TipoDeArea
{
    /// <summary>Calçada, pátio ou garagem em parte descoberta — basta uma tolerância ao empoçamento.</summary>
    PavimentadaEmpocamentoToleravel,

    /// <summary>Cobertura, terraço ou área equivalente.</summary>
    CoberturaOuTerraco,

    /// <summary>Onde não se tolera empoçamento nem extravasamento.</summary>
    Outra
}

/// <summary>Material da calha, que dá a rugosidade de Manning.</summary>
public enum MaterialDeCalha
{
    /// <summary>0,011.</summary>
    PlasticoFibrocimentoAcoMetaisNaoFerrosos,
    /// <summary>0,012.</summary>
    FerroFundidoConcretoAlisadoAlvenariaRevestida,
    /// <summary>0,013.</summary>
    CeramicaConcretoNaoAlisado,
    /// <summary>0,015.</summary>
    AlvenariaTijolosNaoRevestida
}

/// <summary>
/// Vazão de projeto do pluvial: calcula a vazão pelo método racional da NBR 10844 —
/// q [L/min] = i [mm/h] × A [m²] / 60 — e, para a calha e o condutor horizontal, a capacidade pela
/// fórmula de Manning (Q em L/min).
/// </summary>
public static class Pluvial
{
    /// <summary>Duração da chuva de projeto (NBR 10844), em minutos.</summary>
    public const double DuracaoMin = 5;

    /// <summary>Intensidade mínima para área de até 100 m² (NBR 10844), em mm/h.</summary>
    public const double IntensidadeAte100M2 = 150;

    /// <summary>Declividade mínima do condutor horizontal e da calha: 0,5% (NBR 10844).</summary>
    public const double DeclividadeMinima = 0.005;

    /// <summary>Diâmetro mínimo do tubo vertical: 70 mm (NBR 10844).</summary>
    public const double DiametroMinimoVerticalMm = 70;

    /// <summary>Distância máxima entre caixas de inspeção no trecho horizontal (NBR 10844): 20 m.</summary>
    public const double DistanciaMaximaEntreInspecoesM = 20;

    /// <summary>Tempo de recorrência de projeto em anos: calçada ou pátio (1), cobertura ou terraço (5), outra (25).</summary>
    public static int PeriodoDeRetornoAnos(TipoDeArea tipo) => tipo switch
    {
        TipoDeArea.PavimentadaEmpocamentoToleravel => 1,
        TipoDeArea.CoberturaOuTerraco => 5,
        _ => 25
    };

    /// <summary>Vazão de projeto pelo método racional, em L/min; a área em m², a intensidade em mm/h.</summary>
    public static double VazaoDeProjeto(double intensidadeMmH, double areaDeContribuicaoM2)
    {
        if (intensidadeMmH <= 0 || areaDeContribuicaoM2 <= 0)
            throw new ArgumentException("Intensidade e área têm de ser positivas.");
        // This is the rational method in L/min: 150 mm/h over 100 m² gives 150 × 100 / 60 = 250
        // L/min.
        return intensidadeMmH * areaDeContribuicaoM2 / 60;
    }

    /// <summary>Coeficiente multiplicativo da vazão da calha perto de uma curva: 1,0 a 4 m ou mais; abaixo de 2 m, 1,1 (canto arredondado) ou 1,2 (canto reto); de 2 a 4 m, 1,05 ou 1,1.</summary>
    public static double CoeficienteDeCurva(bool cantoReto, double distanciaDaCurvaM)
    {
        // Distances of exactly 2 m fall into the 2 to 4 m band, and exactly 4 m needs no
        // correction.
        if (distanciaDaCurvaM >= 4) return 1.0;
        bool ate2 = distanciaDaCurvaM < 2;
        if (!cantoReto) return ate2 ? 1.1 : 1.05;
        return ate2 ? 1.2 : 1.1;
    }

    /// <summary>Rugosidade de Manning de cada material de calha (NBR 10844).</summary>
    public static double RugosidadeDoMaterial(MaterialDeCalha m) => m switch
    {
        MaterialDeCalha.PlasticoFibrocimentoAcoMetaisNaoFerrosos => 0.011,
        MaterialDeCalha.FerroFundidoConcretoAlisadoAlvenariaRevestida => 0.012,
        MaterialDeCalha.CeramicaConcretoNaoAlisado => 0.013,
        _ => 0.015
    };

    /// <summary>Manning em unidades cômodas: seção molhada em m², perímetro molhado em m, Q em L/min.</summary>
    public static double Manning(double secaoMolhadaM2, double perimetroMolhadoM, double n, double declividade)
    {
        // All inputs must be positive, because a zero perimeter or roughness would divide by zero
        // and a negative slope would give NaN from the square root.
        if (secaoMolhadaM2 <= 0 || perimetroMolhadoM <= 0 || n <= 0 || declividade <= 0)
            throw new ArgumentException("Seção, perímetro, rugosidade e declividade têm de ser positivos.");
        double raioHidraulico = secaoMolhadaM2 / perimetroMolhadoM;
        // The factor 60 000 turns m³/s into L/min (1000 L × 60 s). The hydraulic radius is taken
        // to the power 2/3 and the slope to the power 1/2.
        return 60_000 * secaoMolhadaM2 / n * Math.Pow(raioHidraulico, 2.0 / 3.0) * Math.Sqrt(declividade);
    }

    /// <summary>Vazão em L/min de calha semicircular de diâmetro interno (mm), no cheio.</summary>
    public static double CalhaSemicircular(double diametroInternoMm, double n, double declividade)
    {
        double d = diametroInternoMm / 1000.0;
        // For a full half-circle, the area is πd²/8 and the wetted perimeter is half the
        // circumference, πd/2; a free-surface width is not part of the wetted perimeter.
        return Manning(Math.PI * d * d / 8, Math.PI * d / 2, n, declividade);
    }

    /// <summary>Vazão em L/min de calha retangular de largura e lâmina (m), no cheio.</summary>
    public static double CalhaRetangular(double larguraM, double laminaM, double n, double declividade)
        => Manning(larguraM * laminaM, larguraM + 2 * laminaM, n, declividade);

    /// <summary>Condutor horizontal (NBR 10844): vazão em L/min com lâmina a 2/3 do diâmetro interno.</summary>
    public static double CondutorHorizontal(double diametroInternoMm, double n, double declividade)
    {
        double d = diametroInternoMm / 1000.0, r = d / 2;
        // The central angle for a depth h is 2·acos(1 − 2h/d). With h = 2d/3 this gives acos(−1/3)
        // × 2 ≈ 3.82 rad.
        double th = 2 * Math.Acos(1 - 2 * (2.0 / 3.0)); // lâmina a 2/3 do diâmetro
        // This is the segment area d²/8·(θ − sin θ). The wetted perimeter on the next line is the
        // arc rθ.
        double area = d * d / 8 * (th - Math.Sin(th));
        double molhado = r * th;
        return Manning(area, molhado, n, declividade);
    }

    /// <summary>Menor diâmetro da tabela que vence a vazão; null se nem o de 300 mm aguenta.</summary>
    public static double? DiametroDoCondutorHorizontal(double vazaoLMin, double n, double declividade)
    {
        // The table is scanned in ascending order, so the first diameter that fits is the
        // smallest; the order of the array must stay ascending.
        foreach (double d in DiametrosDaTabela4Mm)
            if (CondutorHorizontal(d, n, declividade) >= vazaoLMin) return d;
        return null;
    }

    /// <summary>Diâmetros do condutor horizontal da NBR 10844, em milímetros.</summary>
    public static readonly double[] DiametrosDaTabela4Mm = [50, 75, 100, 125, 150, 200, 250, 300];

    /// <summary>
    /// Intensidade de chuva em mm/h por posto, com os três tempos de recorrência de projeto:
    /// pavimentada/empoçamento tolerável (1 ano), cobertura ou terraço (5 anos) e outra (25 anos).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (double Pavimentada, double Cobertura, double Outra)> ChuvasIntensas =
        new Dictionary<string, (double Pavimentada, double Cobertura, double Outra)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Corumbá/MT"] = (120, 131, 161),
            ["Cuiabá/MT"] = (144, 190, 230),
            ["Goiânia/GO"] = (120, 178, 192),
            ["Curitiba/PR"] = (132, 204, 228),
            ["Jacarezinho/PR"] = (115, 122, 146),
            ["São Paulo/SP (Mirante Santana)"] = (122, 172, 191),
            ["Bauru/SP"] = (110, 120, 148),
            ["Porto Alegre/RS"] = (118, 146, 167),
            ["Belo Horizonte/MG"] = (132, 227, 230),
        };

    /// <summary>Intensidade de chuva em mm/h de um posto para um tempo de recorrência (1, 5 ou 25 anos); null se o posto não está na tabela ou o tempo de recorrência não é um dos três.</summary>
    public static double? IntensidadeDoPosto(string posto, int periodoDeRetornoAnos)
    {
        if (!ChuvasIntensas.TryGetValue(posto, out var intensidade)) return null;
        // Only 1, 5 and 25 years map to a column, matching the values that PeriodoDeRetornoAnos
        // returns; any other period gives null instead of interpolating.
        return periodoDeRetornoAnos switch
        {
            1 => intensidade.Pavimentada,
            5 => intensidade.Cobertura,
            25 => intensidade.Outra,
            _ => null
        };
    }
}

/// <summary>
/// Área de contribuição de uma cobertura ligada ao pluvial, com a vazão de projeto e, se já escolhidos,
/// o diâmetro da calha, o do condutor e o número de condutores.
/// </summary>
public sealed record CoberturaPluvial(
    string Nome,
    string Pavimento,
    double AreaM2,
    double VazaoLMin,
    double? DiametroDaCalhaMm,
    double? DiametroDoCondutorMm,
    int Condutores = 0,
    double? VazaoPorCondutorLMin = null);

/// <summary>
/// Prumo da rede pluvial: a descida de uma cobertura num pavimento, com a vazão, o diâmetro vertical
/// e a caixa a que chega.
/// </summary>
public sealed record DescidaPluvial(
    string Cobertura,
    string Pavimento,
    double VazaoLMin,
    int DiametroVerticalMm,
    string Caixa,
    double? DistanciaAteACaixaM);
