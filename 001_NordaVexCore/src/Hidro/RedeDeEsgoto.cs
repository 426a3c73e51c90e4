namespace NordaVex.Core.Hidro;

/// <summary>Dados de entrada do esgoto predial.</summary>
public sealed record DadosDoEsgoto(double ProfundidadeInicialM = 0.2);

/// <summary>Um aparelho ligado a um destino da rede de esgoto.</summary>
public sealed record AparelhoLigado(
    string Pavimento,
    string Ambiente,
    string Sigla,
    Aparelho Aparelho,
    string Destino,
    double ComprimentoM,
    double ProfundidadeNaChegadaM);
