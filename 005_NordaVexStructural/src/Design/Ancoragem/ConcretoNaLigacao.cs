namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// The concrete in a steel-to-concrete connection: builds the concrete member (<see cref="Retangular"/>),
/// picks the governing combination of forces (<see cref="Pior"/>) and adds the concrete failure modes,
/// with the worst combination and the warnings, to the check result (<see cref="Acrescentar"/>).
/// </summary>
public static class ConcretoNaLigacao
{
    /// <summary>Only the concrete and geometry modes enter the connection result.</summary>
    static bool EntraNaLigacao(ModoVerificado m)
        => m.Familia is FamiliaDoModo.Concreto or FamiliaDoModo.Geometria;

    /// <summary>Checks the anchorage under each candidate combination and returns the check with the highest
    /// utilisation among the concrete modes.</summary>
    public static AncoragemVerificada Pior(LigacaoAcoConcreto modelo, IEnumerable<EsforcosNaAncoragem> esforcos)
    {
        // Stays null when there are no combinations; callers receive null in that case.
        AncoragemVerificada pior = null;
        double maior = double.NegativeInfinity;
        foreach (var e in Candidatas(esforcos))
        {
            var c = VerificacaoDaAncoragem.Verificar(modelo with { Esforcos = e });
            // A check whose concrete and geometry modes are all absent counts as zero utilisation,
            // so it can still become the worst when nothing else exceeds it.
            double u = c.Modos.Where(EntraNaLigacao).Select(m => m.V.Aproveitamento).DefaultIfEmpty(0).Max();
            // Strict comparison keeps the first combination among ties.
            if (u > maior) { maior = u; pior = c; }
        }
        return pior;
    }

    /// <summary>
    /// Shortlist of the combinations likely to govern: all of them when there are few, otherwise the extremes
    /// of N and V, the largest moment and the combinations that weigh N, V and M together.
    /// </summary>
    public static IReadOnlyList<EsforcosNaAncoragem> Candidatas(IEnumerable<EsforcosNaAncoragem> esforcos)
    {
        // Duplicates are removed first so the threshold of eight counts distinct combinations.
        var lista = esforcos.Distinct().ToList();
        if (lista.Count <= 8) return lista;                      // few combinations: check them all
        // Each maximum is floored at 1e-9 so that a set with no tension, shear or moment does not
        // divide by zero in the weighted scores below.
        double nMax = Math.Max(lista.Max(e => Math.Abs(e.N)), 1e-9);
        // V is used without an absolute value, so it is treated as a non-negative magnitude.
        double vMax = Math.Max(lista.Max(e => e.V), 1e-9);
        double mMax = Math.Max(lista.Max(e => Math.Sqrt(e.Mx * e.Mx + e.My * e.My)), 1e-9);
        var c = new List<EsforcosNaAncoragem>
        {
            // extremes of N and V, and the largest moment
            lista.MaxBy(e => e.N), lista.MinBy(e => e.N), lista.MaxBy(e => e.V),
            lista.MaxBy(MomentoResultante),
            // tension, shear and moment together, each relative to its maximum
            lista.MaxBy(e => Math.Max(0.0, e.N) / nMax + e.V / vMax + MomentoResultante(e) / mMax),
            // shear and moment together
            lista.MaxBy(e => e.V / vMax + MomentoResultante(e) / mMax),
        };
        // One combination may win several criteria; at most six distinct candidates remain.
        return c.Distinct().ToList();
    }

    /// <summary>Largest total tension on the anchor group over the candidate combinations.</summary>
    public static double MaiorTracaoDoGrupo(LigacaoAcoConcreto modelo, IEnumerable<EsforcosNaAncoragem> esforcos)
    {
        // Starting at zero makes the result never negative, even when every combination compresses
        // the group.
        double t = 0;
        foreach (var e in Candidatas(esforcos))
        {
            // Each combination is checked on a copy of the model; the passed-in model is left
            // unchanged.
            var c = modelo with { Esforcos = e };
            var dist = DistribuicaoNaChapa.Calcular(c.Posicoes, c.Chumbador, c.ChapaDeCalculo, c.Concreto,
                c.EsforcosNaChapa);
            // When the distribution fails, the axial tension is taken instead.
            t = Math.Max(t, dist.Problema is { } ? Math.Max(0, e.N) : dist.TracaoTotal);
        }
        return t;
    }

    /// <summary>
    /// Adds each concrete or geometry mode, optionally filtered by conta, labelled with the
    /// location and annotated with the worst combination's forces; the check's warnings are copied
    /// as well.
    /// </summary>
    public static void Acrescentar(ResultadoDaVerificacao r, AncoragemVerificada a, string onde,
        Func<ModoVerificado, bool>? conta = null)
    {
        // The forces reported are those of the combination stored in the given check, normally the
        // worst one from Pior.
        var e = a.Ligacao.Esforcos;
        foreach (var m in a.Modos.Where(EntraNaLigacao).Where(m => conta?.Invoke(m) ?? true))
        {
            // Prefixing the location keeps modes from different connections distinct in one
            // report.
            var nome = "Concreto (" + onde + ") — " + m.V.Nome;
            r.Acrescentar(m.V with
            {
                Nome = nome,
                Detalhe = $"{m.V.Detalhe}; pior combinação: N = {e.N:0.##} kN, V = {e.V:0.##} kN, M = {Math.Max(Math.Abs(e.Mx), Math.Abs(e.My)):0.##} kN·m"
                    .TrimStart(';', ' '),
            });
        }
        // Warnings are copied even when the filter leaves no modes.
        foreach (var av in a.Resultado.Avisos) r.Avisos.Add(av);
    }

    /// <summary>
    /// Rectangular concrete member with the anchorage at its centre: each edge is at half the dimension,
    /// or infinitely far when the dimension is not given.
    /// </summary>
    public static ElementoDeConcreto Retangular(double fck, double espessura,
        double comprimentoX, double larguraY, bool fissurado = true,
        ArmaduraDaBorda armadura = ArmaduraDaBorda.Nenhuma)
        => new()
        {
            Fck = fck, Espessura = espessura,
            BordaXNegativa = comprimentoX > 0 ? comprimentoX / 2 : double.PositiveInfinity,
            BordaXPositiva = comprimentoX > 0 ? comprimentoX / 2 : double.PositiveInfinity,
            BordaYNegativa = larguraY > 0 ? larguraY / 2 : double.PositiveInfinity,
            BordaYPositiva = larguraY > 0 ? larguraY / 2 : double.PositiveInfinity,
            Fissurado = fissurado, ArmaduraDaBorda = armadura,
        };

    /// <summary>Resultant moment of a combination.</summary>
    internal static double MomentoResultante(EsforcosNaAncoragem e)
        => Math.Sqrt(e.Mx * e.Mx + e.My * e.My);
}
