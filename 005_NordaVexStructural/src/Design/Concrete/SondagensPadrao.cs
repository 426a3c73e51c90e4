namespace NordaVex.Structural.Design.Concrete;

/// <summary>Sondagens SPT de referência de Naviraí, para as simulações na ausência da sondagem de cada obra.</summary>
public static class SondagensPadrao
{
    public const string FonteDeVellaza = "Fundati, PSF-976, SPT 1 a 3 (Naviraí-MS, 06/2018) — três furos de um terreno só: referência, não substitui a sondagem da obra";

    /// <summary>
    /// Reading i sits at depth i + 1 m. The first 12 m are soft silty clay, and fine sand lies
    /// below that.
    /// </summary>
    private static IReadOnlyList<LeituraSpt> Montar(IReadOnlyList<int> n) =>
        n.Select((valor, i) => new LeituraSpt(i + 1, valor, i + 1 <= 12 ? TipoDeSolo.ArgilaSiltosa : TipoDeSolo.Areia))
         .ToList();

    /// <summary>O perfil padrão: o pior dos três furos.</summary>
    public static IReadOnlyList<LeituraSpt> Padrao => VellazaPiorDosTres;

    /// <summary>
    /// All three series must have at least N1.Length readings, since the worst-of-three profile is
    /// indexed by N1.
    /// </summary>
    private static readonly int[] N1 = { 2, 2, 5, 6, 6, 8, 9, 9, 11, 12, 12, 13, 14, 16, 14 };
    private static readonly int[] N2 = { 1, 1, 3, 4, 5, 5, 5, 6, 7, 9, 10, 12, 15, 17, 16 };
    private static readonly int[] N3 = { 2, 2, 4, 4, 5, 6, 7, 11, 12, 13, 14, 15, 17, 19, 22 };

    public static IReadOnlyList<LeituraSpt> Vellaza1 { get; } = Montar(N1);
    public static IReadOnlyList<LeituraSpt> Vellaza2 { get; } = Montar(N2);
    public static IReadOnlyList<LeituraSpt> Vellaza3 { get; } = Montar(N3);

    /// <summary>Em cada metro, o menor N dos três furos.</summary>
    public static IReadOnlyList<LeituraSpt> VellazaPiorDosTres { get; } = Enumerable.Range(0, N1.Length)
        .Select(i => new LeituraSpt(i + 1, Math.Min(N1[i], Math.Min(N2[i], N3[i])),
            i + 1 <= 12 ? TipoDeSolo.ArgilaSiltosa : TipoDeSolo.Areia))
        .ToList();
}
