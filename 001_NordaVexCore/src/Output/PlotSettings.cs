namespace NordaVex.Core.Output;

/// <summary>
/// Folha de papel, em milímetros.
/// </summary>
/// <remarks>
/// Cria-se uma <b>nova</b> a partir de uma já existente usando a sintaxe
/// <c>with</c>; por exemplo, <c>PaperSize.A4 with { LarguraMm = 320 }</c>.
/// </remarks>
public readonly record struct PaperSize(string Nome, double LarguraMm, double AlturaMm)
{
    /// <summary>
    /// Sizes are stored long side first, matching what DeMedidas returns for ISO sheets.
    /// </summary>
    public static readonly PaperSize A4 = new("A4", 297, 210);
    public static readonly PaperSize A3 = new("A3", 420, 297);
    public static readonly PaperSize A2 = new("A2", 594, 420);
    public static readonly PaperSize A1 = new("A1", 841, 594);
    public static readonly PaperSize A0 = new("A0", 1189, 841);

    /// <summary>
    /// A new list is built on every read, smallest sheet first, which is the order DeMedidas
    /// searches.
    /// </summary>
    public static IReadOnlyList<PaperSize> Todos => [A4, A3, A2, A1, A0];

    /// <summary>
    /// O formato ISO mais próximo das medidas, com tolerância de 1,5 mm; se nenhum
    /// servir, uma folha com as medidas dadas.
    /// </summary>
    public static PaperSize DeMedidas(double larguraMm, double alturaMm)
    {
        // Sides are sorted first so portrait and landscape measurements match the same ISO format.
        var grande = Math.Max(larguraMm, alturaMm);
        var pequena = Math.Min(larguraMm, alturaMm);
        foreach (var folha in Todos)
            if (Math.Abs(folha.LarguraMm - grande) < 1.5 && Math.Abs(folha.AlturaMm - pequena) < 1.5)
                return folha;
        // The custom name contains '×', which Descricao uses to tell it apart from ISO names.
        return new PaperSize($"{grande:0.#} × {pequena:0.#} mm", grande, pequena);
    }

    /// <summary>
    /// Custom sheets already carry their measurements in the name, so they are not repeated.
    /// </summary>
    public string Descricao => Nome.Contains('×') ? Nome : $"{Nome} — {LarguraMm:0.#} × {AlturaMm:0.#} mm";
}

/// <summary>Orientação da folha.</summary>
public enum PlotOrientation
{
    /// <summary>Escolhe pela forma da área: paisagem se for pelo menos tão larga quanto alta.</summary>
    Automatico,
    /// <summary>Paisagem.</summary>
    Paisagem,
    /// <summary>Retrato.</summary>
    Retrato
}

/// <summary>Área do desenho que vai para o papel.</summary>
public enum PlotArea
{
    /// <summary>O desenho completo (calcula a área encaixada).</summary>
    TudoNoDesenho,
    /// <summary>Os limites que o desenho já tem guardados.</summary>
    Limites
}

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
/// <summary>
/// Configuração de impressão para PDF.
/// </summary>
public record PlotConfiguration
{
    /// <summary>Folha do PDF.</summary>
    public PaperSize Papel { get; init; } = PaperSize.A3;

    /// <summary>Retrato ou paisagem. <see cref="PlotOrientation.Automatico" /> escolhe pela forma da área.</summary>
    public PlotOrientation Orientacao { get; init; } = PlotOrientation.Automatico;

    /// <summary>Área do desenho que vai para o papel.</summary>
    public PlotArea Area { get; init; } = PlotArea.TudoNoDesenho;

    /// <summary>
    /// Escala em que o desenho é impresso, 1:n. Sem escala, o desenho é encaixado na folha.
    /// </summary>
    public double? Escala { get; init; }

    /// <summary>Unidades por polegada em que a escala é lida.</summary>
    public double? UnidadesPorPolegada { get; init; }

    /// <summary>
    /// Only takes effect when a fixed scale is set; fit-to-sheet always centres.
    /// </summary>
    public bool Centralizar { get; init; } = true;

    /// <summary>Deslocamento horizontal em milímetros quando o desenho é posicionado na folha.</summary>
    public double DeslocamentoXMm { get; init; }

    /// <summary>Deslocamento vertical em milímetros quando o desenho é posicionado na folha.</summary>
    public double DeslocamentoYMm { get; init; }
}
#endif
