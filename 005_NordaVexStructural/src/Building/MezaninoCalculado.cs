using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Building;

/// <summary>O seu mezanino de concreto, dimensionado. Repare que não há "laje + viga + pilar" avulsos aqui — eles pertencem a um mezanino, e o objeto reflete isso.</summary>
public sealed record MezaninoCalculado(DadosDoMezanino Dados, PecaFletidaDimensionada Laje, ResultadoDaVerificacao VerificacaoDaLaje, PecaFletidaDimensionada Viga, ResultadoDaVerificacao VerificacaoDaViga, SecaoRetangular Pilar, RebarSize BitolaDoPilar, int BarrasDoPilar, ResultadoDaVerificacao VerificacaoDoPilar, int Paineis, int Vigas, int Pilares, double ReacaoG, double ReacaoQ, double Excentricidade)
{
    /// <summary>
    /// Floor area is the stored depth times the length supplied by the caller, so the length is not
    /// part of this record; for example a depth of 4 and a length of 10 gives 40.
    /// </summary>
    public double AreaM2(double comprimento) => Dados.ProfundidadeM * comprimento;

    /// <summary>A verificação de vibração do mezanino.</summary>
    public ResultadoDaVerificacao VerificacaoDaVibracao { get; init; }
}
