namespace NordaVex.Core.Hidro;

/// <summary>
/// Medidas que o isométrico precisa e que <b>não</b> estão nos pontos do desenho:
/// são do projeto, não do isométrico.
/// </summary>
public sealed record DadosDoIsometrico(
    double AlturaDoRamalDeAguaFriaM = 2.5,
    double ProfundidadeDoEsgotoM = 0.25);
