using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Resultado da dimensão da sapata (NBR 6118, cp. 22.5): as medidas menores que
/// satisfazem tensão no solo, equilíbrio aos giros e aderência de base, com a
/// armadura do bordo de A e o concreto do bloco.
/// </summary>
/// <param name="A">Lado de A, já esbelto e arredondado ao cm para cima (m).</param>
/// <param name="B">Lado de B (m).</param>
/// <param name="Altura">Altura do bloco (m).</param>
/// <param name="AlturaDaBorda">Da borda, com a inclinação do bico de 1:2 (m).</param>
/// <param name="AlturaUtil">(m)</param>
/// <param name="AsA">Armadura ao longo do lado de A (m²).</param>
/// <param name="AsB">(m²)</param>
/// <param name="BitolaA">Bitola escolhida ao longo do lado de A.</param>
/// <param name="BarrasA">(barras)</param>
/// <param name="EspacamentoA">Espaçamento no eixo ao longo do lado de A (m).</param>
/// <param name="BitolaB">Varia com a escolha das bitolas.</param>
/// <param name="BarrasB">(barras)</param>
/// <param name="EspacamentoB">(m)</param>
/// <param name="Volume">Concreto do bloco (m³).</param>
/// <param name="MassaDeAcoKg">Armadura da sapata: A + B (kg).</param>
public sealed record SapataDimensionada(
    double A, double B, double Altura, double AlturaDaBorda, double AlturaUtil,
    double AsA, double AsB,
    RebarSize BitolaA, int BarrasA, double EspacamentoA,
    RebarSize BitolaB, int BarrasB, double EspacamentoB,
    double Volume, double MassaDeAcoKg)
{
    /// <summary>
    /// Em unidades de obra, como fica no desenho: os lados em cm, as barras e o
    /// espaçamento na bitola escolhida.
    /// </summary>
    public string Resumo =>
        $"{A * 100:0} × {B * 100:0} × {Altura * 100:0} cm" +
        $" (borda {AlturaDaBorda * 100:0}); {BarrasA} {BitolaA}" +
        $" c/ {EspacamentoA * 100:0} ao longo de A, {BarrasB} {BitolaB}" +
        $" c/ {EspacamentoB * 100:0} ao longo de B";
}
