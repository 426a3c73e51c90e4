namespace NordaVex.Core.Eletrica;

/// <summary>Os números práticos da NBR 5410: tabelas de corrente admissível, fatores de correção,
/// cargas mínimas e as contas de dimensionamento de cabo e disjuntor que saem delas.
///
/// A corrente admissível do cabo e do dispositivo sai da mesma tabela que escolheu os dois.</summary>
public static class Nbr5410
{
    /// <summary>Resistividade do cobre a 70 °C, usada nas contas de queda de tensão.</summary>
    public const double ResistividadeDoCobreA70C = 0.0206; // ohm.mm2/m (NBR 5410, 6.2.6)

    /// <summary>
    /// This is the default limit for SecaoPelaQueda; changing it changes every call that omits the
    /// limit.
    /// </summary>
    public const double LimiteDeQuedaNoCircuitoTerminalPercentual = 4.0; // NBR 5410, 6.2.7

    /// <summary>As seções comerciais, em mm².</summary>
    public static readonly double[] Secoes = { .5, .75, 1, 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120,
                                               150, 185, 240, 300, 400, 500, 630, 800, 1000 };

    // Corrente admissível, em ampères, uma linha por seção de Secoes, temperatura ambiente de 30 °C.

    /// <summary>Condutor isolado de PVC.
    /// Cada linha traz doze colunas: para cada método de referência, na ordem de MetodoDeReferencia,
    /// a coluna de 2 e a de 3 condutores carregados.</summary>
    private static readonly double[][] Pvc =
    {
        new[] { 7.0,  7.0,  7.0,  7.0,  9.0,  8.0,  9.0,  8.0, 10.0,  9.0, 12.0, 10.0 },
        new[] { 9.0,  9.0,  9.0,  9.0, 11.0, 10.0, 11.0, 10.0, 13.0, 11.0, 15.0, 12.0 },
        new[] {11.0, 10.0, 11.0, 10.0, 14.0, 12.0, 13.0, 12.0, 15.0, 14.0, 18.0, 15.0 },
        new[] {14.5, 13.5, 14.0, 13.0, 17.5, 15.5, 16.5, 15.0, 19.5, 17.5, 22.0, 18.0 },
        new[] {19.5, 18.0, 18.5, 17.5, 24.0, 21.0, 23.0, 20.0, 27.0, 24.0, 29.0, 24.0 },
        new[] {26.0, 24.0, 25.0, 23.0, 32.0, 28.0, 30.0, 27.0, 36.0, 32.0, 38.0, 31.0 },
        new[] {34.0, 31.0, 32.0, 29.0, 41.0, 36.0, 38.0, 34.0, 46.0, 41.0, 47.0, 39.0 },
        new[] {46.0, 42.0, 43.0, 39.0, 57.0, 50.0, 52.0, 46.0, 63.0, 57.0, 63.0, 52.0 },
        new[] {61.0, 56.0, 57.0, 52.0, 76.0, 68.0, 69.0, 62.0, 85.0, 76.0, 81.0, 67.0 },
        new[] {80.0, 73.0, 75.0, 68.0,101.0, 89.0, 90.0, 80.0,112.0, 96.0,104.0, 86.0 },
        new[] {99.0, 89.0, 92.0, 83.0,125.0,110.0,111.0, 99.0,138.0,119.0,125.0,103.0 },
        new[] {119.0,108.0,110.0, 99.0,151.0,134.0,133.0,118.0,168.0,144.0,148.0,122.0 },
        new[] {151.0,136.0,139.0,125.0,192.0,171.0,168.0,149.0,213.0,184.0,183.0,151.0 },
        new[] {182.0,164.0,167.0,150.0,232.0,207.0,201.0,179.0,258.0,223.0,216.0,179.0 },
        new[] {210.0,188.0,192.0,172.0,269.0,239.0,232.0,206.0,299.0,259.0,246.0,203.0 },
        new[] {240.0,216.0,219.0,196.0,309.0,275.0,265.0,236.0,344.0,299.0,278.0,230.0 },
        new[] {273.0,245.0,248.0,223.0,353.0,314.0,300.0,268.0,392.0,341.0,312.0,258.0 },
        new[] {321.0,286.0,291.0,261.0,415.0,370.0,351.0,313.0,461.0,403.0,361.0,297.0 },
        new[] {367.0,328.0,334.0,298.0,477.0,426.0,401.0,358.0,530.0,464.0,408.0,336.0 },
        new[] {438.0,390.0,398.0,355.0,571.0,510.0,477.0,425.0,634.0,557.0,478.0,394.0 },
        new[] {502.0,447.0,456.0,406.0,656.0,587.0,545.0,486.0,729.0,642.0,540.0,445.0 },
        new[] {578.0,514.0,526.0,467.0,758.0,678.0,626.0,559.0,843.0,743.0,614.0,506.0 },
        new[] {669.0,593.0,609.0,540.0,881.0,788.0,723.0,645.0,978.0,865.0,700.0,577.0 },
        new[] {767.0,679.0,698.0,618.0,1012.0,906.0,827.0,738.0,1125.0,996.0,792.0,652.0 },
    };

    /// <summary>Condutor isolado de EPR/XLPE.
    /// Mesmas colunas da tabela de PVC; as seções acima de 150 mm² ficam de fora.</summary>
    private static readonly double[][] Epr =
    {
        new[] {10.0,  9.0, 10.0,  9.0, 12.0, 10.0, 11.0, 10.0, 12.0, 11.0, 14.0, 12.0 },
        new[] {12.0, 11.0, 12.0, 11.0, 15.0, 13.0, 15.0, 13.0, 16.0, 14.0, 18.0, 15.0 },
        new[] {15.0, 13.0, 14.0, 13.0, 18.0, 16.0, 17.0, 15.0, 19.0, 17.0, 21.0, 17.0 },
        new[] {19.0, 17.0, 18.5, 16.5, 23.0, 20.0, 22.0, 19.5, 24.0, 22.0, 26.0, 22.0 },
        new[] {26.0, 23.0, 25.0, 22.0, 31.0, 28.0, 30.0, 26.0, 33.0, 30.0, 34.0, 29.0 },
        new[] {35.0, 31.0, 33.0, 30.0, 42.0, 37.0, 40.0, 35.0, 45.0, 40.0, 44.0, 37.0 },
        new[] {45.0, 40.0, 42.0, 38.0, 54.0, 48.0, 51.0, 44.0, 58.0, 52.0, 56.0, 46.0 },
        new[] {61.0, 54.0, 57.0, 51.0, 75.0, 66.0, 69.0, 60.0, 80.0, 71.0, 73.0, 61.0 },
        new[] {81.0, 73.0, 76.0, 68.0,100.0, 88.0, 91.0, 80.0,107.0, 96.0, 95.0, 79.0 },
        new[] {106.0, 95.0, 99.0, 89.0,133.0,117.0,119.0,105.0,138.0,119.0,121.0,101.0 },
        new[] {131.0,117.0,121.0,109.0,164.0,144.0,146.0,128.0,171.0,147.0,146.0,122.0 },
        new[] {158.0,141.0,145.0,130.0,198.0,175.0,175.0,154.0,209.0,179.0,173.0,144.0 },
        new[] {200.0,179.0,183.0,164.0,253.0,222.0,221.0,194.0,269.0,229.0,213.0,178.0 },
        new[] {241.0,216.0,220.0,197.0,306.0,269.0,265.0,233.0,328.0,278.0,252.0,211.0 },
        new[] {278.0,249.0,253.0,227.0,354.0,312.0,305.0,268.0,382.0,322.0,287.0,240.0 },
        new[] {318.0,285.0,290.0,259.0,407.0,358.0,349.0,307.0,441.0,371.0,324.0,271.0 },
    };

    /// <summary>Temperatura do ar ambiente, em °C, e fator de correção (Tabela 40), para a temperatura ambiente
    /// de referência de 30 °C.
    /// A tupla é (temperaturaC, fatorPVC, fatorEPR).</summary>
    private static readonly (double TemperaturaC, double Pvc, double Epr)[] TemperaturaAmbiente =
    {
        (10.0, 1.22, 1.15), (15.0, 1.17, 1.12), (20.0, 1.12, 1.08), (25.0, 1.06, 1.04), (30.0, 1.00, 1.00),
        (35.0, 0.94, 0.96), (40.0, 0.87, 0.91), (45.0, 0.79, 0.87), (50.0, 0.71, 0.82), (55.0, 0.61, 0.76),
        (60.0, 0.50, 0.71),
    };

    /// <summary>Fator de agrupamento da NBR 5410 para circuitos em feixe; a partir de nove circuitos vale o fator de nove.</summary>
    private static readonly double[] AgrupamentoEmFeixe =
    {
        1.00, 0.80, 0.70, 0.65, 0.60, 0.57, 0.54, 0.52, 0.50, // 1, 2, ..., 9 (▸9: fator de 9)
    };

    /// <summary>
    /// This array has nine entries, like the bundle table, so the same Math.Min index serves both.
    /// </summary>
    private static readonly double[] AgrupamentoCamadaUnicaSobreParede =
    {
        1.00, 0.85, 0.79, 0.75, 0.73, 0.72, 0.72, 0.71, 0.70, // 1, 2, ..., 8 e mais de 8
    };

    /// <summary>As correntes nominais comerciais de disjuntor, em ampères, em ordem crescente.</summary>
    public static readonly double[] DisjuntoresComerciais =
    {
        6, 10, 16, 20, 25, 32, 40, 50, 63, 70, 80, 100, 125,
    };

    /// <summary>A carga mínima de iluminação da NBR 5410, 9.5.2.1.2: 100 VA até 6 m², mais 60 VA a cada 4 m²
    /// inteiros acima disso.</summary>
    public static double CargaDeIluminacaoVA(double areaM2)
        => areaM2 <= 6.0 ? 100.0 : 100.0 + 60.0 * Math.Floor((areaM2 - 6.0) / 4.0 + 1e-9);

    /// <summary>O número mínimo de tomadas de um ambiente, pelo tipo, pela área e pelo perímetro.</summary>
    public static int NumeroDeTomadas(AmbienteDeHabitacao tipo, double areaM2, double perimetroM)
        => tipo switch
        {
            AmbienteDeHabitacao.Banheiro => 1,
            AmbienteDeHabitacao.CozinhaCopaServicoLavanderia => (int)Math.Ceiling(perimetroM / 3.5 - 1e-9),
            AmbienteDeHabitacao.Varanda => 1,
            AmbienteDeHabitacao.SalaOuDormitorio => Math.Max(1, (int)Math.Ceiling(perimetroM / 5.0 - 1e-9)),
            _ => areaM2 <= 6 ? 1 : Math.Max(1, (int)Math.Ceiling(perimetroM / 5.0 - 1e-9)),
        };

    /// <summary>A potência mínima de tomadas: em banheiro e em cozinha, copa, área de serviço e lavanderia,
    /// 600 VA nos três primeiros pontos (nos dois primeiros com `conjuntoComMaisDeSeisPontos`) e 100 VA nos demais;
    /// nos outros ambientes, 100 VA por ponto.</summary>
    public static double PotenciaDasTomadasVA(AmbienteDeHabitacao tipo, int pontos, bool conjuntoComMaisDeSeisPontos = false)
    {
        // Only Banheiro and the kitchen group get the 600 VA tier; every other type gets a flat
        // 100 VA per point.
        if (tipo is not (AmbienteDeHabitacao.Banheiro or AmbienteDeHabitacao.CozinhaCopaServicoLavanderia)) return 100.0 * pontos;
        // With more than six points in the set, only the first two points take 600 VA instead of
        // three.
        var base600 = conjuntoComMaisDeSeisPontos ? 2 : 3;
        // Worked example: 5 points without the flag gives 3 × 600 + 2 × 100 = 2000 VA. With the
        // flag it gives 2 × 600 + 3 × 100 = 1500 VA. Zero points gives 0, and Math.Max keeps the
        // 100 VA part from going negative when there are fewer points than the 600 VA tier.
        return 600.0 * Math.Min(pontos, base600) + 100.0 * Math.Max(0, pontos - base600);
    }

    /// <summary>A seção mínima do circuito terminal, em mm²: 2,5 para tomadas, 1,5 para iluminação – NBR 5410, 6.2.6.2.1.</summary>
    public static double SecaoMinimaMm2(bool circuitoDeIluminacao) => circuitoDeIluminacao ? 1.5 : 2.5;

    /// <summary>A capacidade: o valor da tabela para o método e a quantidade de condutores em carga, ou `null`
    /// quando a seção não está na tabela da isolação.</summary>
    public static double? Capacidade(double secaoMm2, MetodoDeReferencia metodo, int condutoresCarregados, Isolacao isolacao)
    {
        // Only the 2 and 3 conductor columns exist, so any other count is rejected before any
        // lookup.
        if (condutoresCarregados is not (2 or 3))
            throw new ArgumentException("A tabela traz 2 ou 3 condutores carregados.");

        // The section must equal a commercial value within 1e-9, because the doubles are compared
        // with a tolerance. A non-commercial section such as 3 mm² gives -1 and then null.
        var linha = Array.FindIndex(Secoes, s => Math.Abs(s - secaoMm2) < 1e-9);
        var tabela = isolacao == Isolacao.Pvc70 ? Pvc : Epr;
        // The column is the method index times two, plus one for three loaded conductors. For
        // example, the method with index 2 and 3 conductors reads column 5. The EPR table has only
        // 16 rows, so sections above 150 mm² fall past its end and return null instead of
        // throwing.
        return linha < 0 || linha >= tabela.Length ? null : tabela[linha][(int)metodo * 2 + (condutoresCarregados == 3 ? 1 : 0)];
    }

    /// <summary>O fator de temperatura da tabela para a isolação, com a temperatura em °C, ou `null` fora
    /// dela.</summary>
    public static double? FatorDeTemperatura(double temperaturaC, Isolacao isolacao)
    {
        // Only the exact tabulated temperatures match, with no interpolation. For example, 32 °C
        // returns null, so callers must round to a 5 °C step.
        foreach (var (t, pvc, epr) in TemperaturaAmbiente)
            if (Math.Abs(t - temperaturaC) < 1e-9) return isolacao == Isolacao.Pvc70 ? pvc : epr;
        return null;
    }

    /// <summary>O fator de agrupamento, com os circuitos em feixe ou, com `camadaUnicaSobreParede`, em camada
    /// única sobre a parede.
    /// `null` quando os circuitos não cabem na tabela, hoje até 11.</summary>
    public static double? FatorDeAgrupamento(int circuitos, bool camadaUnicaSobreParede = false)
    {
        // Zero or negative circuit counts throw, since index 0 - 1 would fall outside the array.
        if (circuitos < 1) throw new ArgumentException("Pelo menos um circuito.");
        // Above 11 circuits the result is null rather than the capped factor.
        if (circuitos > 11) return null;
        // The index is capped at 9, so 10 and 11 circuits reuse the factor for nine. The
        // wall-layer array also has nine entries, so its last value covers more than eight
        // circuits.
        return (camadaUnicaSobreParede ? AgrupamentoCamadaUnicaSobreParede : AgrupamentoEmFeixe)[Math.Min(circuitos, 9) - 1];
    }

    /// <summary>Se algum ambiente, pelo nome, pede DR.</summary>
    public static bool ExigeDr(IEnumerable<string> ambientes)
    {
        // An empty list returns false. A null name inside the list fails in Sem.
        foreach (var a in ambientes)
        {
            // The keywords are written lowercase and without accents, matching what Sem produces.
            var n = Sem(a);
            // These are substring matches on the normalized name, so any name that merely contains
            // one of these words also requires DR.
            if (n.Contains("banheiro") || n.Contains("lavabo") || n.Contains("wc") || n.Contains("sanitario")
                || n.Contains("chuveiro") || n.Contains("cozinha") || n.Contains("copa") || n.Contains("lavanderia")
                || n.Contains("servico") || n.Contains("garagem") || n.Contains("externa") || n.Contains("quintal")
                || n.Contains("jardim") || n.Contains("varanda") || n.Contains("churrasqueira")
                || n.Contains("piscina")) return true;
        }
        return false;
    }

    private static string Sem(string s)
    {
        // Minúsculas e sem acento, porque "sanitário" e "sanitario" são o mesmo cômodo para o projeto.
        var b = new System.Text.StringBuilder();
        // FormD splits each accented letter into its base letter plus a combining mark. Dropping
        // NonSpacingMark then keeps only the base letter, so "Sanitário" becomes "sanitario".
        foreach (var c in s.Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                b.Append(char.ToLowerInvariant(c));
        return b.ToString();
    }

    /// <summary>A menor seção que atende à corrente de projeto, na ordem comercial – ou `null` se nem a maior serve.
    /// Começa pela seção mínima da instalação: NBR 5410, 6.2.6.2.1 dá 2,5 mm² para tomadas e 1,5 mm² para iluminação.
    /// A capacidade da tabela é corrigida pelos fatores de temperatura e de agrupamento.</summary>
    public static double? SecaoPelaCorrente(double correnteDeProjetoA, MetodoDeReferencia metodo, int condutoresCarregados,
        Isolacao isolacao, double fatorDeTemperatura, double fatorDeAgrupamento, bool circuitoDeIluminacao)
    {
        // The floor comes from the circuit type: 1.5 mm² for lighting, 2.5 mm² otherwise.
        var minimaMm2 = SecaoMinimaMm2(circuitoDeIluminacao);
        foreach (var s in Secoes)
        {
            // Sections below the installation minimum are skipped, so a small current still gets
            // 1.5 or 2.5 mm².
            if (s < minimaMm2) continue;
            var capacidade = Capacidade(s, metodo, condutoresCarregados, isolacao);
            // This stops at the first section missing from the table instead of skipping it. For
            // EPR that means nothing above 150 mm² is ever tried, and the result is null.
            if (capacidade is null) return null;
            // Both correction factors multiply the table value. For example, 24 A × 0.87 × 0.80 =
            // 16.7 A must still reach the design current.
            if (capacidade.Value * fatorDeTemperatura * fatorDeAgrupamento >= correnteDeProjetoA) return s;
        }
        return null;
    }

    /// <summary>A corrente admissível do cabo na instalação: a tabela corrigida pela temperatura e pelo agrupamento.</summary>
    public static double? CorrenteAdmissivel(double secaoMm2, MetodoDeReferencia metodo, int condutoresCarregados,
        Isolacao isolacao, double fatorDeTemperatura, double fatorDeAgrupamento)
    {
        // A section that is not in the table propagates as null instead of a zero current.
        var capacidade = Capacidade(secaoMm2, metodo, condutoresCarregados, isolacao);
        return capacidade is null ? null : capacidade.Value * fatorDeTemperatura * fatorDeAgrupamento;
    }

    /// <summary>A queda de tensão percentual do circuito: fator 2 no circuito monofásico (ida e volta),
    /// √3 no trifásico.</summary>
    public static double QuedaDeTensaoPercentual(double correnteDeProjetoA, double comprimentoM, double secaoMm2,
        double tensaoV, bool trifasico)
    {
        // Single-phase counts the outgoing and return conductors; three-phase uses √3 for the
        // line-to-line relation.
        var fases = trifasico ? Math.Sqrt(3) : 2.0;
        // Worked example, single-phase: 10 A over 20 m of 2.5 mm² at 127 V gives 2 × 0.0206 × 20 ×
        // 10 / (2.5 × 127) × 100 ≈ 2.6 %. A zero section or voltage divides by zero.
        return fases * ResistividadeDoCobreA70C * comprimentoM * correnteDeProjetoA / (secaoMm2 * tensaoV) * 100.0;
    }

    /// <summary>A menor seção, a partir de `secaoMinimaMm2`, que mantém a queda de tensão do circuito terminal
    /// dentro do limite da NBR 5410, 6.2.7 (4 %), ou `null` se nem a maior serve.</summary>
    public static double? SecaoPelaQueda(double correnteDeProjetoA, double comprimentoM, double tensaoV, bool trifasico,
        double limitePercentual = LimiteDeQuedaNoCircuitoTerminalPercentual, double secaoMinimaMm2 = 1.5)
    {
        // Sections are tried in ascending order, so the first one under the limit is the smallest.
        // The default floor is 1.5 mm² whatever the circuit type, so tomada circuits should pass
        // 2.5.
        foreach (var secao in Secoes)
            if (secao >= secaoMinimaMm2 && QuedaDeTensaoPercentual(correnteDeProjetoA, comprimentoM, secao, tensaoV,
                trifasico) <= limitePercentual) return secao;
        return null;
    }

    /// <summary>A seção mínima do condutor de proteção em função da seção de fase.
    /// NBR 5410 6.4.3.1.2 (Tabela 58): até 16 mm² iguala a fase, de 25 a 35 mm² fica em 16 mm², acima de 35 mm² é metade.</summary>
    public static double SecaoMinimaDoCondutorDeProtecaoMm2(double secaoDaFaseMm2) =>
        secaoDaFaseMm2 <= 16 ? secaoDaFaseMm2 : secaoDaFaseMm2 <= 35 ? 16 : secaoDaFaseMm2 / 2;

    /// <summary>A condição de coordenação: corrente de projeto ≤ corrente nominal do disjuntor ≤ corrente admissível
    /// do cabo – NBR 5410 9.4.3.2.</summary>
    public static bool Coordena(double correnteDeProjetoA, double correnteNominalA, double correnteAdmissivelA)
        => correnteDeProjetoA <= correnteNominalA && correnteNominalA <= correnteAdmissivelA;

    /// <summary>O menor disjuntor comercial que chega à corrente de projeto, ou `null` se ele passa da
    /// corrente admissível do cabo ou se nem o maior chega.</summary>
    public static double? DisjuntorPara(double correnteDeProjetoA, double correnteAdmissivelA)
    {
        // DisjuntoresComerciais must stay in ascending order for the first match to be the
        // smallest.
        foreach (var d in DisjuntoresComerciais)
            if (d >= correnteDeProjetoA) return d <= correnteAdmissivelA ? d : null;
        return null;
    }
}
