namespace NordaVex.Core.Gas;

/// <summary>O trecho de um projeto de gás: a potência adotada (já com a simultaneidade), o
/// comprimento e as peças.</summary>
public sealed record TrechoDeGas(
    string Nome,
    string? Pai,
    double PotenciaAdotadaKcalH, double ComprimentoM,
    int Cotovelos90 = 0, int Cotovelos45 = 0, int Tes = 0,
    double AlturaVerticalM = 0, bool Ascendente = true,
    bool AlimentaAparelho = true);
