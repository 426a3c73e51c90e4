namespace NordaVex.Core.Gas;

/// <summary>Resultado de dimensionar um trecho pelo método simplificado.</summary>
/// <param name="DiametroMinimoMm">
/// Menor diâmetro da faixa que atende; <c>null</c> se nem o maior deles atende.
/// </param>
/// <param name="PerdaKPa">Perda de carga calculada (kPa).</param>
public sealed record GasDimensionado(
    TipoDeGas Gas,
    double PressaoKPa,
    double VazaoNm3H,
    int? DiametroMinimoMm,
    double PerdaKPa,
    bool Atende);
