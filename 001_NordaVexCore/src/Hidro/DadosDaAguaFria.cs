namespace NordaVex.Core.Hidro;

/// <summary>Dados da água fria do projeto: moradores, consumo e reservação.</summary>
public sealed record DadosDaAguaFria(
    int Moradores,
    double ConsumoPorPessoaLDia = 200.0,
    double DiasDeReservacao = 2.0,
    double AlturaDaColunaM = 3.0,
    double ComprimentoEquivalenteM = 25.0);
