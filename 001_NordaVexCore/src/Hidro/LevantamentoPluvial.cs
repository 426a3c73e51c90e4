using System.Collections.Generic;

namespace NordaVex.Core.Hidro;

/// <summary>
/// O que se mediu na planta para o pluvial: coberturas, área e vazão totais,
/// intensidade de chuva, período de retorno e avisos, além das descidas,
/// tubos e distâncias entre caixas, quando lançados.
/// </summary>
public sealed record LevantamentoPluvial(
    IReadOnlyList<CoberturaPluvial> Coberturas,
    double AreaTotalM2,
    double VazaoTotalLMin,
    double IntensidadeMmH,
    int PeriodoDeRetornoAnos,
    IReadOnlyList<string> Avisos,

    // os três últimos campos são opcionais e nascem vazios
    IReadOnlyList<DescidaPluvial>? Descidas = null,
    IReadOnlyList<TuboPluvial>? Tubos = null,
    IReadOnlyList<DistanciaPluvial>? Distancias = null)
{
    /// <summary>
    /// Null lists come back as empty ones, so callers can loop over descents, pipes and distances
    /// without checking for null. The record keeps null as passed, and equality compares those
    /// stored values, not these views.
    /// </summary>
    public IReadOnlyList<DescidaPluvial> DescidasLancadas => this.Descidas ?? [];
    public IReadOnlyList<TuboPluvial> TubosTracados => this.Tubos ?? [];
    public IReadOnlyList<DistanciaPluvial> DistanciasEntreCaixas => this.Distancias ?? [];
}
