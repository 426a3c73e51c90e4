namespace NordaVex.Structural.Building;

/// <summary>
/// Uma calha do cocho, depois do cálculo. As da primeira e da última ficam encostadas no beiral;
/// as do meio, entre dois águas.
/// </summary>
/// <param name="Nome">Como o engenheiro a reconhece no quadro e no memorial.</param>
/// <param name="LarguraDeContribuicaoM">Toda a largura que a calha coleta, em metros.</param>
/// <param name="AreaDeContribuicaoM2">
/// A largura de contribuição vezes o comprimento da calha, corrigidos pela inclinação — é esta área que entra na <c>Q</c> (NBR 10844, 5.3).
/// </param>
/// <param name="VazaoLMin">A <c>Q</c> que a calha tem de levar, em litros por minuto.</param>
/// <param name="CapacidadeLMin">Quanto ela leva cheia, com a <c>n</c> do material e a declividade dela.</param>
/// <param name="LarguraMinimaM">A boca mínima, em metros, se o fundo não der conta — null quando dá.</param>
/// <param name="DesnivelM">
/// Quanto o fundo desce de uma saída a outra. Comparado com a lâmina d'água máxima, mostra se o número da declividade está de acordo com o desenho.
/// </param>
public sealed record CalhaDimensionada(
    string Nome,
    double LarguraDeContribuicaoM,
    double AreaDeContribuicaoM2,
    double VazaoLMin,
    double CapacidadeLMin,
    double? LarguraMinimaM,
    double DesnivelM)
{
    /// <summary>Se a capacidade cheia cobre a vazão — o que a NBR 10844 pede.</summary>
    public bool Passa => CapacidadeLMin >= VazaoLMin;

    /// <summary>Quanto da calha, a vazão ocupa (0 a 1, pode passar de 1 se não passa).</summary>
    public double Aproveitamento => VazaoLMin / CapacidadeLMin;
}
