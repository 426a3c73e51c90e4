using System.Collections.Generic;
namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Ligação aço × concreto — chapa de ancoragem com chumbadores.
/// </summary>
/// <remarks>
/// <para>
/// Reúne os dados do concreto (<see cref="Concreto"/>), da chapa, do
/// chumbador, das posições das barras, dos esforços e do inserto embutido.
/// </para>
/// </remarks>
public sealed record LigacaoAcoConcreto
{
    /// <summary>
    /// Identificação da ligação no relatório.
    /// </summary>
    public string Nome
    {
        get;
        init;
    } = "Ligação aço × concreto";

    /// <summary>
    /// Dados do concreto.
    /// </summary>
    public ElementoDeConcreto Concreto
    {
        get;
        init;
    } = new();

    /// <summary>
    /// Chapa de ancoragem.
    /// </summary>
    public ChapaDaAncoragem Chapa
    {
        get;
        init;
    } = new();

    /// <summary>
    /// Barra ancorada.
    /// </summary>
    public required Chumbador Chumbador
    {
        get;
        init;
    }

    /// <summary>
    /// Posições de cada barra.
    /// </summary>
    public IReadOnlyList<PosicaoDoChumbador> Posicoes
    {
        get;
        init;
    } = System.Array.Empty<PosicaoDoChumbador>();

    /// <summary>
    /// Esforços na ancoragem.
    /// </summary>
    public EsforcosNaAncoragem Esforcos
    {
        get;
        init;
    } = new();

    /// <summary>
    /// Fator de carga médio. Padrão 1,4.
    /// </summary>
    public double GamaFMedio
    {
        get;
        init;
    } = 1.4;

    /// <summary>
    /// Fração permanente das cargas.
    /// </summary>
    public double FracaoPermanente
    {
        get;
        init;
    }

    /// <summary>
    /// Cobrimento da ponta da barra.
    /// </summary>
    public double CobrimentoDaPonta
    {
        get;
        init;
    } = 0.03;

    /// <summary>
    /// Inserto embutido — <b>nulo</b> sem inserto.
    /// </summary>
    public InsertoEmbutido Inserto
    {
        get;
        init;
    }

    /// <summary>
    /// Tipo de carga na ficha de dimensionamento.
    /// </summary>
    public TipoDeCargaNaFicha TipoDeCarga
    {
        get;
        init;
    }

    /// <summary>
    /// Chapa que entra no cálculo — sem graute e sem a condição de porcas sem
    /// graute quando há inserto.
    /// </summary>
    public ChapaDaAncoragem ChapaDeCalculo
    {
        get
        {
            // With an insert, grout is zeroed and the ungrouted-nut condition dropped, so those
            // terms never enter the calculation; Chapa itself is left as given.
            if (Inserto is not null)
            {
                // The record copy changes only these two members; every other plate dimension
                // carries over from Chapa.
                return Chapa with
                {
                    Graute = 0,
                    SobrePorcasSemGraute = false,
                };
            }
            // Without an insert, the plate is used exactly as entered.
            return Chapa;
        }
    }

    /// <summary>
    /// Esforços que carregam a chapa — com os momentos da cantoneira
    /// quando a cantoneira faz parte do inserto.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Com cantoneira, soma-se a <c>Mx</c> o produto <c>N × altura da chapa / 2</c>
    /// menos <c>Vy × </c><see cref="InsertoEmbutido.ExcentricidadeEfetiva"/>;
    /// a <c>My</c>, <c>Vx × ExcentricidadeEfetiva</c>; de <c>Mz</c> subtrai-se
    /// <c>Vx × altura da chapa / 2</c>.
    /// </para>
    /// </remarks>
    public EsforcosNaAncoragem EsforcosNaChapa
    {
        get
        {
            InsertoEmbutido inserto = Inserto;
            // With no insert, or an insert without an angle, the input forces pass through
            // unchanged.
            if (inserto is null || !inserto.Cantoneira)
            {
                return Esforcos;
            }
            // The moment arm for the shears is the insert's effective eccentricity, and half the
            // plate height is the lever for N and Vx.
            double braco = inserto.ExcentricidadeEfetiva;
            double y = Chapa.Altura / 2;
            EsforcosNaAncoragem esforcos = Esforcos;
            // Worked example: Altura 0.4, N 10, Vy 5, arm 0.1 gives Mx = Mx + 10 × 0.2 − 5 × 0.1 =
            // Mx + 1.5.
            esforcos = esforcos with { Mx = Esforcos.Mx + Esforcos.N * y - Esforcos.Vy * braco };
            // Vx acting at the eccentricity adds to My, for example Vx 4 and arm 0.1 adds 0.4.
            esforcos = esforcos with { My = Esforcos.My + Esforcos.Vx * braco };
            // Mz loses Vx times half the height, so with Vx 4 and Altura 0.4 it drops by 0.8.
            esforcos = esforcos with { Mz = esforcos.Mz - y * Esforcos.Vx };
            return esforcos;
        }
    }
}
