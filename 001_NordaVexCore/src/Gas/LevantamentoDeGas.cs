using System.Collections.Generic;

namespace NordaVex.Core.Gas;

/// <summary>Leitura de uma rede de gás: aparelhos, vazões acumuladas e dimensionamento.</summary>
/// <param name="PotenciaKcalH">Soma das potências de todos os aparelhos (kcal/h).</param>
/// <param name="ComprimentoTracadoM">
/// Comprimento equivalente do traçado mais longo, da alimentação até um aparelho (m).
/// </param>
/// <param name="DiametroMaiorTracadoMm">O maior diâmetro presente no traçado (mm).</param>
/// <param name="Medidores">Nº de medidores identificados.</param>
/// <param name="Dimensionamentos">Os resultados de dimensionamento da rede.</param>
/// <param name="Avisos">Ressalvas sugerindo a memória de cálculo completa.</param>
public sealed record LevantamentoDeGas(
    int Aparelhos,
    double PotenciaKcalH,
    double ComprimentoTracadoM,
    int DiametroMaiorTracadoMm,
    int Medidores,
    IReadOnlyList<GasDimensionado> Dimensionamentos,
    IReadOnlyList<string> Avisos);
