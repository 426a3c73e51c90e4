namespace NordaVex.Core.Building;

/// <summary>
/// Os parâmetros de vento da ABNT NBR 6123:1988 para a residência — a velocidade básica V₀
/// no mapa de isopletas e a <em>categoria do terreno</em> que entra no fator S₂.
/// </summary>
/// <param name="V0">A velocidade básica do vento, em m/s.</param>
/// <param name="Categoria">1..5 (categoria de terreno da NBR 6123). Default IV.</param>
/// <param name="ComVizinhanca">Se o entorno da edificação é adensado.</param>
/// <param name="Cidade">A cidade de referência, quando informada.</param>
public sealed record VentoDaResidencia(double V0, int Categoria = 4, bool ComVizinhanca = false, string? Cidade = null)
{
    /// <summary>
    /// Explicit init properties allow 'with' copies and object initialisers to change each value
    /// independently of the primary constructor.
    /// </summary>
    public double V0 { get; init; } = V0;

    public int Categoria { get; init; } = Categoria;

    public bool ComVizinhanca { get; init; } = ComVizinhanca;

    public string? Cidade { get; init; } = Cidade;

    /// <summary>
    /// Values outside 1..5 are not rejected; they show as "?".
    /// </summary>
    public static string NomeDaCategoria(int categoria) => categoria switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        _ => "?",
    };

    /// <summary>
    /// Example: V0 = 30, category 4, no neighbours, no city gives "V₀ = 30 m/s, terreno IV".
    /// </summary>
    public override string ToString() =>
        $"V₀ = {V0:0.#} m/s, terreno {NomeDaCategoria(Categoria)}" +
        (ComVizinhanca ? ", com vizinhança" : "") +
        (Cidade is null ? "" : $" ({Cidade})");
}
