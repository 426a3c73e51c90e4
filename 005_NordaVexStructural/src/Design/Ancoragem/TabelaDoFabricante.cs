namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// <para>Tabela de projeto de uma peça de ancoragem: cargas por faixa de fck e fatores de
/// espaçamento e borda.</para>
/// </summary>
public sealed record TabelaDoFabricante
{
    public bool CargasUltimas { get; init; }

    public double CoeficienteDeSeguranca { get; init; } = 4;

    /// <summary>
    /// Coeficientes de segurança <b>por tipo de carga</b> na ficha, índice = <see cref="TipoDeCargaNaFicha"/>.
    /// </summary>
    public IReadOnlyList<double>? CoeficientePorTipoDeCarga { get; init; }

    /// <summary>Coeficiente do tipo de carga: o da tabela por tipo, ou o único quando ele não existe.</summary>
    public double CoeficienteDe(TipoDeCargaNaFicha tipo) =>
        CoeficientePorTipoDeCarga is { Count: 4 } c ? c[(int)tipo] : CoeficienteDeSeguranca;

    public double CoeficienteDeSegurancaCorte { get; init; } = 4;

    public bool CargasDeCalculo { get; init; }

    public bool ReduzirPelaGeometria { get; init; }

    public bool CoeficienteDaFicha { get; init; }

    public IReadOnlyList<FaixaDaTabela> Faixas { get; init; } = [];

    /// <summary>
    /// <c>true</c> = abaixo do menor fck da tabela a carga é reduzida por <c>√(fck/fck mínimo)</c>;
    /// <c>false</c> = sem carga abaixo dele.
    /// </summary>
    public bool EscalarAbaixoDoMenorFck { get; init; }

    public double LimiteDaInteracao { get; init; } = 1;

    public bool InteracaoDaFicha { get; init; }

    /// <summary>Espaçamento <i>s</i> → fator <c>Fs</c> da ficha na tração.</summary>
    public IReadOnlyList<PontoDeFator> EspacamentoTracao { get; init; } = [];
    public IReadOnlyList<PontoDeFator> EspacamentoCorte { get; init; } = [];
    /// <summary>Borda <i>D</i> → fator <c>Fc</c> da ficha.</summary>
    public IReadOnlyList<PontoDeFator> BordaTracao { get; init; } = [];
    public IReadOnlyList<PontoDeFator> BordaCorte { get; init; } = [];

    /// <summary>Espaçamento/borda críticos (m) — acima adota <c>Fs/Fc = 1</c>.</summary>
    public double ScrTracao { get; init; } = 0.35;
    public double ScrCorte { get; init; } = 0.50;
    public double CcrTracao { get; init; } = 0.35;
    public double CcrCorte { get; init; } = 0.50;

    /// <summary>Nota de origem.</summary>
    public string Fonte { get; init; } = "";

    /// <summary>
    /// Carga publicada para este fck: exata quando o fck cai num ponto; entre pontos da mesma faixa,
    /// interpolação linear; acima do maior ponto, o maior ponto. Abaixo do menor ponto, reduzida por
    /// <c>√(fck/fck mínimo)</c> quando <see cref="EscalarAbaixoDoMenorFck"/>.
    /// Retorna <c>null</c> quando não há faixa com pontos ou quando o fck fica abaixo do menor ponto
    /// sem <see cref="EscalarAbaixoDoMenorFck"/>.
    /// </summary>
    public (double Tracao, double Corte, string Nota)? Cargas(double fckMPa)
    {
        // The 1e-9 tolerance lets an fck sitting on a band limit match that band. Where bands
        // touch, the first one listed wins.
        var faixa = Faixas.FirstOrDefault(f => fckMPa >= f.FckDe - 1e-9 && fckMPa <= f.FckAte + 1e-9)
                    // fora de toda faixa: fck maior que a maior → última faixa; senão → a de menor início
                    ?? (Faixas.Count == 0 ? null : fckMPa > Faixas.Max(f => f.FckAte) ? Faixas.MaxBy(f => f.FckAte) : Faixas.MinBy(f => f.FckDe));
        if (faixa is null || faixa.Pontos.Count == 0) return null;

        var pts = faixa.Pontos.OrderBy(q => q.FckMPa).ToList();
        if (fckMPa <= pts[0].FckMPa + 1e-9)
        {
            // An fck equal to the lowest point, within tolerance, returns that point unscaled and
            // with the band's note unchanged.
            if (fckMPa >= pts[0].FckMPa - 1e-9) return (pts[0].Tracao, pts[0].Corte, faixa.Nota);
            if (!EscalarAbaixoDoMenorFck) return null;
            // Below the lowest point the load scales by the square root of the fck ratio. Example:
            // fck 20 with a lowest point of 25 gives k = √0.8 ≈ 0.894.
            var k = Math.Sqrt(fckMPa / pts[0].FckMPa);
            double kTr = pts[0].Tracao * k, kCo = pts[0].Corte * k;
            return (kTr, kCo, $"{faixa.Nota}{(faixa.Nota.Length > 0 ? "; " : "")}reduzida por √(fck/{pts[0].FckMPa:0})".Trim());
        }
        // Above the highest point the load is held at that point, never extrapolated.
        if (fckMPa >= pts[^1].FckMPa) return (pts[^1].Tracao, pts[^1].Corte, faixa.Nota);
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            if (fckMPa > pts[i + 1].FckMPa) continue;
            // Linear interpolation between neighbouring points. Example: fck 30 between points 25
            // and 35 gives t = 0.5.
            var t = (fckMPa - pts[i].FckMPa) / (pts[i + 1].FckMPa - pts[i].FckMPa);
            return (pts[i].Tracao + t * (pts[i + 1].Tracao - pts[i].Tracao),
                    pts[i].Corte + t * (pts[i + 1].Corte - pts[i].Corte), faixa.Nota);
        }
        return (pts[^1].Tracao, pts[^1].Corte, faixa.Nota);
    }

    /// <summary>fck acima do maior fck publicado na tabela.</summary>
    public bool AcimaDaTabela(double fckMPa) =>
        Faixas.Count > 0 && Faixas.SelectMany(f => f.Pontos).Any()
        && fckMPa > Faixas.SelectMany(f => f.Pontos).Max(p => p.FckMPa) + 1e-9;

    /// <summary>
    /// Fator da ficha: interpola a tabela medida; para distâncias iguais ou maiores que a crítica, usa 1,0.
    /// </summary>
    public static double Fator(IReadOnlyList<PontoDeFator> tabela, double distancia, double critica)
    {
        // An empty table or a distance at or beyond the critical one gives a factor of 1.
        if (tabela.Count == 0 || distancia >= critica - 1e-9) return 1;
        var pts = tabela.OrderBy(p => p.Distancia).ToList();
        // Below the smallest measured distance the first factor is used, with no extrapolation.
        if (distancia <= pts[0].Distancia) return pts[0].Fator;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            if (distancia > pts[i + 1].Distancia) continue;
            var t = (distancia - pts[i].Distancia) / (pts[i + 1].Distancia - pts[i].Distancia);
            return pts[i].Fator + t * (pts[i + 1].Fator - pts[i].Fator);
        }
        var d1 = pts[^1].Distancia;
        // When the critical distance is not beyond the last point, the last factor is kept. This
        // also avoids dividing by zero in the ramp.
        if (critica <= d1 + 1e-9) return pts[^1].Fator;
        // Between the last measured point and the critical distance the factor rises linearly to
        // 1. Example: last point 0.20 m with factor 0.70, critical 0.35 m, distance 0.275 m gives
        // s = 0.5 and a factor of 0.85.
        var s = (distancia - d1) / (critica - d1);
        return pts[^1].Fator + s * (1 - pts[^1].Fator);
    }
}
