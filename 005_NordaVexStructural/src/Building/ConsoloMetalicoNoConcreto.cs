using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Connections;

namespace NordaVex.Structural.Building;

/// <summary>
/// O consolo metálico fixado no concreto do pilar por um inserto de ancoragem.
/// <para>Reúne o consolo dimensionado, a ancoragem verificada (chapa e chumbadores), a cota
/// do topo e o resultado da verificação do inserto.</para>
/// </summary>
public sealed record ConsoloMetalicoNoConcreto(
    ConsoloMetalicoDimensionado Consolo, AncoragemVerificada Inserto, double CotaDoTopoM,
    ResultadoDaVerificacao VerificacaoDoInserto)
{
    /// <summary>
    /// These properties only forward into Inserto.Ligacao and hold no data of their own.
    /// </summary>
    public ChapaDaAncoragem Chapa => Inserto.Ligacao.Chapa;
    public Chumbador Pino => Inserto.Ligacao.Chumbador;
    /// <summary>
    /// The bolt count is the number of listed bolt positions, so it is zero when the list is empty.
    /// </summary>
    public int Pinos => Inserto.Ligacao.Posicoes.Count;
}
