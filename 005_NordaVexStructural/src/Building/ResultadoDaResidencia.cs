namespace NordaVex.Structural.Building;

using NordaVex.Structural.Materials;

/// <summary>O resultado do cálculo de uma residência: cada elemento com seus resultados, já dimensionado, o aço detalhado, as quantidades e os avisos.</summary>
public sealed record ResultadoDaResidencia(
    IReadOnlyList<LajeLancada> Lajes,
    IReadOnlyList<VigaCalculada> Vigas,
    IReadOnlyList<PilarCalculado> Pilares,
    IReadOnlyList<SapataCalculada> Sapatas,
    QuantidadesDaEstrutura Quantidades,
    double CargaTotalDasLajesKn,
    double CargaTotalNosPilaresKn,
    IReadOnlyList<string> Avisos)
{
    // A análise de pórtico; ausente quando não foi feita.
    public ResultadoDoPortico? Portico { get; init; }

    // Os balanços e os baldrames calculados.
    public IReadOnlyList<BalancoCalculado> Balancos { get; init; } = [];
    /// <summary>
    /// Defaults to empty rather than null, so a result built without grade beams still evaluates
    /// Passa, where an empty list counts as passing.
    /// </summary>
    public IReadOnlyList<BaldrameCalculado> Baldrames { get; init; } = [];

    /// <summary>
    /// Null when no steel detailing was attached; readers must check before use.
    /// </summary>
    public DetalhamentoDeAco? Aco { get; init; }
    /// <summary>
    /// No real default exists: the null is only silenced, so every creator must set the grade in
    /// the initializer, or reading it fails later.
    /// </summary>
    public ConcreteGrade Concreto { get; init; } = null!;

    /// <summary>Vale quando tudo passou: cada laje, cada balanço, cada viga, cada baldrame, cada pilar e cada sapata.</summary>
    public bool Passa => Lajes.All(l => l.Passa) && Balancos.All(b => b.Passa) && Vigas.All(v => v.Passa)
        && Baldrames.All(b => b.Passa) && Pilares.All(p => p.Passa) && Sapatas.All(s => s.Passa);
}
