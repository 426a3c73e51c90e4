using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Building;

/// <summary>
/// A fundação dimensionada de um pilar do galpão: as estacas (tipo, diâmetro, número e comprimento),
/// as capacidades admissíveis, as reações de serviço, o bloco e as verificações.
/// </summary>
public sealed class FundacaoProjetada
{
    /// <summary>O tipo da estaca.</summary>
    public required TipoDeEstaca Tipo { get; init; }

    /// <summary>O diâmetro da estaca, em m.</summary>
    public required double Diametro { get; init; }

    /// <summary>O número de estacas sob o pilar.</summary>
    public required int Estacas { get; init; }

    /// <summary>O comprimento de cada estaca, em m.</summary>
    public required double Comprimento { get; init; }

    /// <summary>A capacidade admissível à compressão de uma estaca, em kN.</summary>
    public required double AdmissivelCompressao { get; init; }

    /// <summary>A capacidade admissível à tração de uma estaca, em kN.</summary>
    public required double AdmissivelTracao { get; init; }

    /// <summary>A capacidade pelo método de Aoki-Velloso.</summary>
    public required CapacidadeDaEstaca Aoki { get; init; }

    /// <summary>A capacidade pelo método de Décourt-Quaresma.</summary>
    public required CapacidadeDaEstaca Decourt { get; init; }

    /// <summary>A maior reação de serviço numa estaca, em kN (com o peso do bloco).</summary>
    public required double ReacaoMaxima { get; init; }

    /// <summary>A menor reação de serviço numa estaca, em kN (negativa quando traciona).</summary>
    public required double ReacaoMinima { get; init; }

    /// <summary>O bloco sobre as estacas.</summary>
    public required BlocoDimensionado Bloco { get; init; }

    /// <summary>A verificação das estacas.</summary>
    public required ResultadoDaVerificacao Verificacao { get; init; }

    /// <summary>A verificação do bloco.</summary>
    public required ResultadoDaVerificacao VerificacaoDoBloco { get; init; }
}
