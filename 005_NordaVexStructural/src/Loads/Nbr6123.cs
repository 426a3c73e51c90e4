using System;

namespace NordaVex.Structural.Loads;

/// <summary>NBR 6123:2023 — velocidade e pressão dinâmica do vento em estruturas.</summary>
public static class Nbr6123
{
    /// <summary>Fator topográfico S₁ (NBR 6123, item 5.2).</summary>
    public static double S1(DadosDeVento v) => v.Topografia switch
    {
        Topografia.Plano      => 1.0,
        Topografia.ValeProfundo => 0.9,
        Topografia.TaludeOuMorro => 1.1,
        _ => 1.0,
    };

    /// <summary>Parâmetros (b, p) do fator S₂ para cada categoria × classe (item 5.3.3, tabela 2).</summary>
    private static (double b, double p) ParametrosS2(CategoriaDeTerreno cat, ClasseDaEdificacao classe) =>
        (cat, classe) switch
        {
            (CategoriaDeTerreno.I,    ClasseDaEdificacao.A) => (1.10, 0.060),
            (CategoriaDeTerreno.I,    ClasseDaEdificacao.B) => (1.11, 0.065),
            (CategoriaDeTerreno.I,    ClasseDaEdificacao.C) => (1.12, 0.070),
            (CategoriaDeTerreno.II,   ClasseDaEdificacao.A) => (1.00, 0.085),
            (CategoriaDeTerreno.II,   ClasseDaEdificacao.B) => (1.00, 0.090),
            (CategoriaDeTerreno.II,   ClasseDaEdificacao.C) => (1.00, 0.100),
            (CategoriaDeTerreno.III,  ClasseDaEdificacao.A) => (0.94, 0.100),
            (CategoriaDeTerreno.III,  ClasseDaEdificacao.B) => (0.94, 0.105),
            (CategoriaDeTerreno.III,  ClasseDaEdificacao.C) => (0.93, 0.115),
            (CategoriaDeTerreno.IV,   ClasseDaEdificacao.A) => (0.86, 0.120),
            (CategoriaDeTerreno.IV,   ClasseDaEdificacao.B) => (0.85, 0.125),
            (CategoriaDeTerreno.IV,   ClasseDaEdificacao.C) => (0.84, 0.135),
            (CategoriaDeTerreno.V,    ClasseDaEdificacao.A) => (0.74, 0.150),
            (CategoriaDeTerreno.V,    ClasseDaEdificacao.B) => (0.73, 0.160),
            (CategoriaDeTerreno.V,    ClasseDaEdificacao.C) => (0.71, 0.175),
            _ => (0.94, 0.105),
        };

    /// <summary>Fator Fr por classe da edificação: A=1,0; B=0,98; C=0,95.</summary>
    private static double Fr(ClasseDaEdificacao classe) => classe switch
    {
        ClasseDaEdificacao.A => 1.00,
        ClasseDaEdificacao.B => 0.98,
        ClasseDaEdificacao.C => 0.95,
        _ => 0.98,
    };

    /// <summary>Fator S₂ — rugosidade do terreno, dimensões da edificação e altura sobre o terreno (item 5.3.3).</summary>
    /// <param name="z">Cota de referência z de cálculo (m).</param>
    public static double S2(DadosDeVento v, double z)
    {
        var (b, p) = ParametrosS2(v.Categoria, v.Classe);
        // Heights below 5 m are raised to 5 m, so S₂ never falls below its 5 m value. For example,
        // category IV, class A, z = 3 m uses 0,86 · 1,0 · (0,5)^0,12 ≈ 0,791.
        double zEfetivo = Math.Max(z, 5.0); // altura mínima de 5 m
        // At z = 10 m the power term is 1, so S₂ equals b · Fr. Above 10 m S₂ grows with z, at a
        // rate set by the exponent p.
        return b * Fr(v.Classe) * Math.Pow(zEfetivo / 10.0, p);
    }

    /// <summary>Fator S₃ — segurança estrutural por grupo (item 5.3.4, tabela 3).</summary>
    public static double S3(GrupoDeSeguranca grupo) => grupo switch
    {
        GrupoDeSeguranca.Essencial           => 1.11,
        GrupoDeSeguranca.AglomeracaoDePessoas => 1.11,
        GrupoDeSeguranca.AltaOcupacao        => 1.00,
        GrupoDeSeguranca.BaixaOcupacao       => 0.95,
        GrupoDeSeguranca.Temporaria          => 0.83,
        _ => 1.00,
    };

    /// <summary>Fator S₃: o informado, se houver; senão o do grupo de segurança (NBR 6123:2023, item 5.3.4).</summary>
    public static double S3(DadosDeVento v) =>
        v.S3Informado > 1e-9 ? v.S3Informado : S3(v.Grupo);

    /// <summary>Rótulo do grupo de segurança, como aparece na NBR 6123:2023 e no relatório.
    /// A versão de 1988 chamava esse mesmo parâmetro de "Ocupação" (Grupo1 a Grupo5).</summary>
    public static string DescricaoDoGrupo(GrupoDeSeguranca grupo) => grupo switch
    {
        GrupoDeSeguranca.Essencial            => "grupo 1 — essencial após a tempestade, pontes, substâncias perigosas",
        GrupoDeSeguranca.AglomeracaoDePessoas => "grupo 2 — aglomeração de pessoas",
        GrupoDeSeguranca.AltaOcupacao         => "grupo 3 — residência, hotel, comércio e indústria de alta ocupação",
        GrupoDeSeguranca.BaixaOcupacao        => "grupo 4 — depósito, silo, baixa ocupação",
        _                                      => "grupo 5 — temporária ou em construção",
    };

    /// <summary>Passagem dos cinco grupos da versão de 1988 (Grupo1–Grupo5) para os da versão corrente.
    /// Nome desconhecido retorna <c>null</c>.
    /// </summary>
    public static GrupoDeSeguranca? GrupoDe1988(string? nome) => nome?.Trim() switch
    {
        "Grupo1" => GrupoDeSeguranca.Essencial,
        "Grupo2" => GrupoDeSeguranca.AltaOcupacao,
        "Grupo3" => GrupoDeSeguranca.BaixaOcupacao,
        "Grupo4" => GrupoDeSeguranca.BaixaOcupacao,
        "Grupo5" => GrupoDeSeguranca.Temporaria,
        _ => null,
    };

    /// <summary>Velocidade característica do vento Vk (NBR 6123:2023, item 5.3.1, equação 1), em m/s.</summary>
    /// <param name="z">Altura de referência (m). Se null, usa DadosDeVento.AlturaDeReferencia.</param>
    public static double Vk(DadosDeVento v, double? z = null) =>
        v.V0 * S1(v) * S2(v, z ?? v.AlturaDeReferencia) * S3(v);

    /// <summary>Pressão dinâmica q(z) = 0,613 · Vk² (N/m²), em kPa. NBR 6123:2023, item 5.3.2, equação 5.</summary>
    public static double PressaoDinamica(DadosDeVento v, double? z = null)
    {
        double vk = Vk(v, z);
        // The 0,613 · Vk² result is in N/m², so dividing by 1000 gives kPa. For example, Vk = 30
        // m/s gives 551,7 N/m², which is 0,552 kPa.
        return (0.613 * vk * vk) / 1000.0; // kPa = kN/m²
    }

    // --- Coeficientes de pressão (NBR 6123:2023, anexo K) ---

    /// <summary>Interpola linearmente pelos pontos de uma tabela de coeficientes. Clampea nos extremos.</summary>
    private static double Interpolar(double[] valores, double thetaGraus) => Interpolar(Angulos, valores, thetaGraus);

    /// <summary>Interpola linearmente pelos ângulos fornecidos, clampeando nos extremos.</summary>
    private static double Interpolar(double[] angulos, double[] valores, double thetaGraus)
    {
        // The angle is clamped to the table ends, so angles outside the table take the first or
        // last coefficient. The angles must be ascending and have the same length as the values.
        double t = Math.Clamp(thetaGraus, angulos[0], angulos[^1]);
        for (int i = 0; i < angulos.Length - 1; i++)
        {
            // This picks the first interval whose upper angle reaches t. An angle exactly on a
            // node gets f = 1 and returns that node's value. For example, 12,5° in
            // BaixoV90Barlavento lies between 10° (−1,2) and 15° (−1,0), giving −1,1.
            if (t <= angulos[i + 1])
            {
                double f = (t - angulos[i]) / (angulos[i + 1] - angulos[i]);
                return valores[i] + f * (valores[i + 1] - valores[i]);
            }
        }
        // This is reached only when no comparison succeeds, for example a NaN angle, which the
        // clamp passes through unchanged. The last coefficient is then returned.
        return valores[^1];
    }

    /// <summary>
    /// Coeficientes de pressão externa para as faces de um telhado de duas águas, segundo a
    /// inclinação θ e a razão altura/largura h/b (NBR 6123:2023, anexo K).
    /// </summary>
    /// <param name="inclinacaoGraus">Inclinação θ, em graus.</param>
    /// <param name="alturaSobreLargura">Relação h/b da edificação.</param>
    public static (double CpeV90Barlavento, double CpeV90Sotavento, double CpeV0Proximo, double CpeV0Distante)
        CoeficientesDoTelhado(double inclinacaoGraus, double alturaSobreLargura)
    {
        // The bounds are inclusive: h/b of exactly 0,5 uses the low table, and exactly 1,5 uses
        // the high table.
        if (alturaSobreLargura <= 0.5)
            return (
                Interpolar(BaixoV90Barlavento, inclinacaoGraus),
                Interpolar(BaixoV90Sotavento, inclinacaoGraus),
                Interpolar(BaixoV0Proximo, inclinacaoGraus),
                Interpolar(BaixoV0Distante, inclinacaoGraus));
        if (alturaSobreLargura <= 1.5)
            return (
                Interpolar(AltoV90Barlavento, inclinacaoGraus),
                Interpolar(AltoV90Sotavento, inclinacaoGraus),
                Interpolar(AltoV0Proximo, inclinacaoGraus),
                Interpolar(AltoV0Distante, inclinacaoGraus));
        // h/b > 1,5 — tabela com ângulos próprios (0–60°).
        return (
            Interpolar(AngulosMuitoAlto, MuitoAltoV90Barlavento, inclinacaoGraus),
            Interpolar(AngulosMuitoAlto, MuitoAltoV90Sotavento, inclinacaoGraus),
            Interpolar(AngulosMuitoAlto, MuitoAltoV0Proximo, inclinacaoGraus),
            Interpolar(AngulosMuitoAlto, MuitoAltoV0Distante, inclinacaoGraus));
    }

    /// <summary>Interpola linearmente pelos ângulos de uma água (5–30°), clampeando nos extremos.</summary>
    private static double InterpolarUmaAgua(double[] valores, double thetaGraus)
    {
        // This works the same way as Interpolar, but over the fixed 5–30° axis. Slopes below 5°
        // take the 5° value, and slopes above 30° take the 30° value.
        double t = Math.Clamp(thetaGraus, AngulosUmaAgua[0], AngulosUmaAgua[^1]);
        for (int i = 0; i < AngulosUmaAgua.Length - 1; i++)
        {
            if (t <= AngulosUmaAgua[i + 1])
            {
                double f = (t - AngulosUmaAgua[i]) / (AngulosUmaAgua[i + 1] - AngulosUmaAgua[i]);
                return valores[i] + f * (valores[i + 1] - valores[i]);
            }
        }
        return valores[^1];
    }

    /// <summary>
    /// Coeficientes de pressão externa para as duas metades de uma cobertura de uma água
    /// (NBR 6123:2023, anexo K: metade do vento / metade oposta ao vento).
    /// </summary>
    /// <param name="ventoDoLadoAlto">
    /// <c>true</c> se o vento atinge primeiro a metade alta da cobertura; <c>false</c> se
    /// atinge a baixa.
    /// </param>
    public static (double Principal, double Oposta) CoeficientesDeUmaAgua(
        double inclinacaoGraus,
        bool ventoDoLadoAlto)
    {
        // When the wind reaches the low half first, the values come from the DoBaixo tables.
        // Principal is always the half facing the wind.
        if (!ventoDoLadoAlto)
            return (
                InterpolarUmaAgua(DoBaixoMetadeDoVento, inclinacaoGraus),
                InterpolarUmaAgua(DoBaixoMetadeOposta, inclinacaoGraus));
        return (
            InterpolarUmaAgua(DoAltoMetadeDoVento, inclinacaoGraus),
            InterpolarUmaAgua(DoAltoMetadeOposta, inclinacaoGraus));
    }

    /// <summary>Linhas da tabela de paredes por faixa de h/b (até 0,5; até 1,5; acima de 1,5),
    /// cada uma com a linha de a/b até 1,5 e a de a/b a partir de 2,0.</summary>
    private static readonly (LinhaDasParedes DeParedePequena, LinhaDasParedes DeParedeGrande)[] Paredes =
    [
        (
            new(-0.8, -0.5, 0.7, -0.4, 0.7, -0.4, -0.8, -0.4, -0.9),
            new(-0.8, -0.4, 0.7, -0.3, 0.7, -0.5, -0.9, -0.5, -1.0)),
        (
            new(-0.9, -0.5, 0.7, -0.5, 0.7, -0.5, -0.9, -0.5, -1.1),
            new(-0.9, -0.4, 0.7, -0.3, 0.7, -0.6, -0.9, -0.5, -1.1)),
        (
            new(-1.0, -0.6, 0.8, -0.6, 0.8, -0.6, -1.0, -0.6, -1.2),
            new(-1.0, -0.5, 0.8, -0.3, 0.8, -0.6, -1.0, -0.6, -1.2)),
    ];

    /// <summary>Uma linha da tabela de paredes: nove coeficientes para certa faixa de h/b e a/b.</summary>
    public sealed record LinhaDasParedes(
        double A1B1, double A2B2, double C, double D,
        double A, double B, double C1D1, double C2D2, double CpeMedio)
    {
        /// <summary>Interpolação linear, coeficiente a coeficiente, entre duas linhas.</summary>
        internal static LinhaDasParedes Entre(LinhaDasParedes x, LinhaDasParedes y, double f) => new(
            x.A1B1 + f * (y.A1B1 - x.A1B1), x.A2B2 + f * (y.A2B2 - x.A2B2),
            x.C + f * (y.C - x.C), x.D + f * (y.D - x.D),
            x.A + f * (y.A - x.A), x.B + f * (y.B - x.B),
            x.C1D1 + f * (y.C1D1 - x.C1D1), x.C2D2 + f * (y.C2D2 - x.C2D2),
            x.CpeMedio + f * (y.CpeMedio - x.CpeMedio));
    }

    /// <summary>A linha da tabela de paredes para h/b e a/b dados: com a/b até 1,5 vale a primeira
    /// linha da faixa de h/b, a partir de 2,0 a segunda, e entre 1,5 e 2,0 interpola-se linearmente.
    /// Um a/b não finito é tratado como 1.</summary>
    public static LinhaDasParedes TabelaDasParedes(double alturaSobreLargura, double comprimentoSobreLargura)
    {
        // This index selects the h/b band in Paredes: 0 for up to 0,5, 1 for up to 1,5, and 2
        // above that, with inclusive bounds.
        int t = alturaSobreLargura <= 0.5 ? 0 : alturaSobreLargura <= 1.5 ? 1 : 2;
        (LinhaDasParedes paredePequena, LinhaDasParedes paredeGrande) = Paredes[t];
        // NaN or infinite a/b becomes 1, so it falls into the small-wall row.
        double f = double.IsFinite(comprimentoSobreLargura) ? comprimentoSobreLargura : 1d;
        if (f <= 1.5) return paredePequena;
        // Between 1,5 and 2,0 the row is interpolated. For example, a/b = 1,75 gives factor 0,5,
        // which is midway between the two rows.
        return f >= 2d ? paredeGrande : LinhaDasParedes.Entre(paredePequena, paredeGrande, (f - 1.5) / 0.5);
    }

    /// <summary>
    /// Coeficientes de pressão externa para as paredes, em função da direção do vento
    /// e das dimensões da edificação em planta.
    /// </summary>
    /// <param name="alturaM">Altura h da edificação, em metros.</param>
    /// <param name="larguraM">Largura em planta, em metros.</param>
    /// <param name="comprimentoM">Comprimento em planta, em metros.</param>
    /// <param name="ventoTransversal">Direção do vento em relação à edificação.</param>
    /// <returns>Coeficientes escolhidos; com dimensão em planta nula, valores padrão.</returns>
    public static (double CpeV90Parede, double CpeV0Parede, double CpePar) CoeficientesDasParedes(
        double alturaM,
        double larguraM,
        double comprimentoM,
        bool ventoTransversal)
    {
        // b is the smaller plan dimension, so a/b = grande / b is always at least 1.
        double b = Math.Min(larguraM, comprimentoM);
        double grande = Math.Max(larguraM, comprimentoM);
        // A zero or negative plan dimension returns fixed defaults instead of dividing by b.
        if (b <= 1e-9) return (0.7, -0.4, -0.8);

        LinhaDasParedes w = TabelaDasParedes(alturaM / b, grande / b);
        // This chooses between the A/B wall set and the C/D wall set. With equal width and length,
        // transversal wind uses A/B and longitudinal wind uses C/D.
        bool paredeTransversal = ventoTransversal ? (comprimentoM >= larguraM) : (larguraM > comprimentoM);
        return paredeTransversal
            ? (w.A, w.B, w.C1D1)
            : (w.C, w.D, w.A1B1);
    }

    /// <summary>
    /// Coeficientes de pressão interna Cpi para uma permeabilidade da edificação,
    /// conforme a NBR 6123:2023, anexo K. Retorna (principal, oposto).
    /// </summary>
    public static (double Principal, double Oposto) CoeficientesInternos(PermeabilidadeDaEdificacao p) => p switch
    {
        PermeabilidadeDaEdificacao.DuasFacesOpostasPermeaveis => (0.2, -0.3),
        PermeabilidadeDaEdificacao.QuatroFacesPermeaveis      => (-0.3, 0.0),
        PermeabilidadeDaEdificacao.Estanque                    => (-0.2, 0.0),
        PermeabilidadeDaEdificacao.AberturaDominanteBarlavento => (0.8, -0.3),
        _                                                      => (0.2, -0.3),
    };

    /// <summary>
    /// Cpi da abertura dominante para razão A/Ae ≥ 1,0:
    /// 1,0 → +0,1; 1,5 → +0,3; 2,0 → +0,5; 3,0 → +0,6; 6,0 → +0,8, interpolando entre os pontos.
    /// Para A/Ae &lt; 1,0 retorna <c>null</c>.
    /// </summary>
    public static double? CpiDaAberturaDominante(double razao)
    {
        // The tolerance accepts ratios a rounding error below 1,0, such as 0,9999999999.
        if (razao < 1.0 - 1e-9) return null;
        ReadOnlySpan<(double Razao, double Cpi)> pontos =
        [
            (1.0, 0.1), (1.5, 0.3), (2.0, 0.5), (3.0, 0.6), (6.0, 0.8),
        ];
        // Ratios of 6,0 and above stay at the last point, +0,8.
        if (razao >= 6.0) return 0.8;
        // Each point is compared with the one before it. For example, ratio 2,5 lies between 2,0
        // (+0,5) and 3,0 (+0,6), giving +0,55.
        for (int i = 1; i < pontos.Length; i++)
        {
            if (razao <= pontos[i].Razao)
            {
                double f = (razao - pontos[i - 1].Razao) / (pontos[i].Razao - pontos[i - 1].Razao);
                return pontos[i - 1].Cpi + f * (pontos[i].Cpi - pontos[i - 1].Cpi);
            }
        }
        // This is reached only when no comparison succeeds, such as with a NaN ratio, which then
        // yields +0,8.
        return 0.8;
    }

    /// <summary>
    /// Cpi com portão como abertura dominante: o Cpi da abertura é combinado com os coeficientes
    /// externos das paredes, conforme o portão esteja na empena ou numa fachada lateral.
    /// </summary>
    /// <returns><c>null</c> se não houver portão ou se a razão do portão for menor que 1,0.</returns>
    public static (double[] Principal, double[] Oposto)? CpiComPortao(
        DadosDeVento v, double alturaM, double larguraM, double comprimentoM)
    {
        if (v.Portao == FaceDoPortao.Nenhuma) return null;
        // A gate ratio below 1,0 yields no Cpi, so the whole result is null.
        double? modulo = CpiDaAberturaDominante(v.RazaoDoPortao);
        if (modulo is null) return null;
        double cpiPositivo = modulo.Value;

        bool portaNaEmpena = v.Portao == FaceDoPortao.Empena;
        // The wind direction passed here is the opposite of the gate's face. This call and the
        // next therefore read the walls from the two different wind directions.
        double cpeV0FachadaCheia = CoeficientesDasParedes(
            alturaM, larguraM, comprimentoM, ventoTransversal: !portaNaEmpena).CpeV0Parede;
        double cpeParEmpenaCheia = CoeficientesDasParedes(
            alturaM, larguraM, comprimentoM, ventoTransversal: portaNaEmpena).CpePar;

        // The gate's positive Cpi and the full-facade Cpe go into one array. The gable-end CpePar
        // goes into the other array.
        double[] edificado = [cpiPositivo, cpeV0FachadaCheia];
        double[] desabitado = [cpeParEmpenaCheia];
        // For a gate on the gable end, the arrays swap roles between Principal and Oposto. This
        // matches the swapped wind directions in the two calls above.
        return portaNaEmpena ? (desabitado, edificado) : (edificado, desabitado);
    }

    /// <summary>Inclinação θ, em graus, de uma cobertura de duas águas: atan(percentual / 100).</summary>
    public static double GrausDaInclinacao(double percentual) =>
        Math.Atan(percentual / 100.0) * 180.0 / Math.PI;

    /// <summary>
    /// The Baixo and Alto tables must have one value per angle here (8). The MuitoAlto tables must
    /// have one per angle in AngulosMuitoAlto (9).
    /// </summary>
    private static readonly double[] Angulos = [0, 5, 10, 15, 20, 30, 45, 60];
    private static readonly double[] AngulosMuitoAlto = [0, 5, 10, 15, 20, 30, 40, 50, 60];

    private static readonly double[] BaixoV90Barlavento = [-0.8, -0.9, -1.2, -1.0, -0.4, 0.0, 0.3, 0.7];
    private static readonly double[] BaixoV90Sotavento = [-0.4, -0.4, -0.4, -0.4, -0.4, -0.4, -0.5, -0.6];
    private static readonly double[] BaixoV0Proximo = [-0.8, -0.8, -0.8, -0.8, -0.7, -0.7, -0.7, -0.7];
    private static readonly double[] BaixoV0Distante = [-0.4, -0.4, -0.6, -0.6, -0.6, -0.6, -0.6, -0.6];

    private static readonly double[] AltoV90Barlavento = [-0.8, -0.9, -1.1, -1.0, -0.7, -0.2, 0.2, 0.6];
    private static readonly double[] AltoV90Sotavento = [-0.6, -0.6, -0.6, -0.6, -0.5, -0.5, -0.5, -0.5];
    private static readonly double[] AltoV0Proximo = [-1.0, -0.9, -0.8, -0.8, -0.8, -0.8, -0.8, -0.8];
    private static readonly double[] AltoV0Distante = [-0.6, -0.6, -0.6, -0.6, -0.6, -0.8, -0.8, -0.8];

    private static readonly double[] MuitoAltoV90Barlavento = [-0.8, -0.8, -0.8, -0.8, -0.8, -1.0, -0.2, 0.2, 0.5];
    private static readonly double[] MuitoAltoV90Sotavento = [-0.6, -0.6, -0.6, -0.6, -0.6, -0.5, -0.5, -0.5, -0.5];
    private static readonly double[] MuitoAltoV0Proximo = [-0.9, -0.8, -0.8, -0.8, -0.8, -0.8, -0.8, -0.8, -0.8];
    private static readonly double[] MuitoAltoV0Distante = [-0.7, -0.8, -0.8, -0.8, -0.8, -0.7, -0.7, -0.7, -0.7];

    /// <summary>
    /// Each one-slope table needs six values, one per angle from 5° to 30°.
    /// </summary>
    private static readonly double[] AngulosUmaAgua = [5, 10, 15, 20, 25, 30];
    private static readonly double[] DoAltoMetadeDoVento = [-1.0, -1.0, -0.9, -0.8, -0.7, -0.5];
    private static readonly double[] DoAltoMetadeOposta = [-0.5, -0.5, -0.5, -0.5, -0.5, -0.5];
    private static readonly double[] DoBaixoMetadeDoVento = [-1.0, -1.0, -1.0, -1.0, -0.9, -0.6];
    private static readonly double[] DoBaixoMetadeOposta = [-0.5, -0.4, -0.3, -0.2, -0.1, 0.0];
}
