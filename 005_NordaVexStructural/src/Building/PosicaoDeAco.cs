namespace NordaVex.Structural.Building;

/// <summary>
/// Uma posição da planilha de bitolas: uma armadura do galpão, com a peça, a bitola, o aço, a quantidade e o
/// comprimento de cada barra.
/// </summary>
public sealed record PosicaoDeAco(string Peca, string Descricao, double DiametroMm, string Aco, int Quantidade, double ComprimentoUnitarioM)
{
    /// <summary>Comprimento que a posição espera do ferreiro: quantidade × comprimento da barra.</summary>
    public double ComprimentoTotalM => Quantidade * ComprimentoUnitarioM;

    /// <summary>Rótulo da bitola: "ø" seguido do diâmetro quando há diâmetro, senão a descrição.</summary>
    public string Rotulo => DiametroMm > 0 ? $"ø{DiametroMm:0.#}" : Descricao;
}
