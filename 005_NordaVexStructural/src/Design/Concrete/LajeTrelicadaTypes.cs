namespace NordaVex.Structural.Design.Concrete;

/// <summary>Dados de um vão da laje.</summary>
/// <param name="Vao">metros</param>
/// <param name="CargaPermanenteKnM2">carga permanente</param>
/// <param name="SobrecargaKnM2">carga variável</param>
public sealed record VaoDaLaje(double Vao, double CargaPermanenteKnM2, double SobrecargaKnM2);

/// <summary>
/// Armadura de <b>tração</b> de UMA camada — diâmetro e espaçamento (por m de laje).
/// </summary>
public sealed record BarrasDaLaje(double DiametroMm, double EspacamentoCm, double AsCm2PorM)
{
    /// <summary>“ø10 c/20 (3,93 cm²/m)”.</summary>
    public override string ToString() => $"ø{DiametroMm:0.#} c/{EspacamentoCm:0.#} ({AsCm2PorM:0.00} cm²/m)";
}

/// <summary>
/// Resultado do dimensionamento da laje: armaduras positiva do vão, negativa do apoio e secundária,
/// cortante, flecha, fissuração e avisos.
/// </summary>
public sealed record ResultadoDaLaje(
    double H, double D, double PesoProprioKnM2,
    BarrasDaLaje PositivaDoVao,
    BarrasDaLaje NegativaDoApoio,
    double SecundariaCm2PorM,
    double VSdKnM, double VRd1KnM, bool CortantePassa,
    FlechaDoVao Flecha, AberturaDeFissura FissuraPositiva,
    IReadOnlyList<string> Avisos)
{
    /// <summary>Passa em todas as conferências?</summary>
    public bool Passa => Avisos.Count == 0 && CortantePassa && Flecha.Passa && FissuraPositiva.Passa && PositivaDoVao != null;
}
