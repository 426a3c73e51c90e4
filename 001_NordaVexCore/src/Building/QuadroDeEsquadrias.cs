using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Um elemento (esquadria ou furo passante) marcado na planta: o código que
/// aparece ao lado e a posição da linha de referência do símbolo.
/// </summary>
public sealed record MarcaNaPlanta(string Marca, Point2 Posicao);

/// <summary>
/// O Quadro de Esquadrias — relação das portas e janelas de um
/// pavimento e a marcação na planta. O layout do documento e a escolha dos
/// códigos de marcação ficam com o chamador — este é o modelo.
/// </summary>
/// <param name="Linhas">As linhas do quadro.</param>
/// <param name="Marcas">Posição da linha de referência de cada elemento
/// marcado na planta.</param>
/// <param name="Avisos">Achados da varredura.</param>
public sealed record QuadroDeEsquadrias(
    IReadOnlyList<LinhaDeEsquadria> Linhas,
    IReadOnlyList<MarcaNaPlanta> Marcas,
    IReadOnlyList<string> Avisos);
