using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Building;

/// <summary>Parâmetros do reconhecimento.</summary>
public sealed class OpcoesDeReconhecimento
{
    /// <summary>Tipo que recebe o caráter Linha (quase sempre o tipo de parede).</summary>
    public required ElementType TipoDeParede { get; init; }

    /// <summary>Tipo reservado ao destino "pilar".</summary>
    public required ElementType TipoDePilar { get; init; }

    /// <summary>Tipo das lajes (áreas fechadas).</summary>
    public required ElementType TipoDeArea { get; init; }

    /// <summary>Como estão dispostas as curvas duplas.</summary>
    public ModoDeReconhecimento Modo { get; init; }

    /// <summary>Onde a linha de referência fica na parede.</summary>
    public WallLocationLine Locacao { get; init; }

    /// <summary>Metros por unidade de desenho.</summary>
    public required double MetrosPorUnidade { get; init; }

    /// <summary>Espessura mínima para ser parede, em metros.</summary>
    public double EspessuraMinimaM { get; init; } = 0.05;

    /// <summary>Espessura máxima para ser parede, em metros.</summary>
    public double EspessuraMaximaM { get; init; } = 1.0;

    /// <summary>Parcela mínima do menor dos lados que deve coincidir; padrão 0,5.</summary>
    public double SobreposicaoMinima { get; init; } = 0.5;

    /// <summary>Maior dimensão de um pilar, em metros.</summary>
    public double MaiorPilarM { get; init; } = 1.2;
}

/// <summary>Resultado do reconhecimento.</summary>
/// <param name="Relato">Resumo textual do reconhecimento.</param>
public sealed record ReconhecimentoDeModelo(
    List<BuildingElement> Elementos,
    List<Entity> Consumidas,
    List<Entity> NaoReconhecidas,
    List<ElementType> TiposNovos,
    string Relato);
