using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Livre;

/// <summary>
/// A armadura do pilar da biblioteca. Linhas de barras longitudinais, estribo
/// e a esbeltez pelo comprimento efetivo; a bitola vai a null quando a máxima que passava não atendeu.
/// </summary>
public sealed record ArmaduraDoPilarLivre(
    SecaoRetangular Secao,
    RebarSize? Bitola,
    int Barras,
    double EstriboM,
    double EspacamentoM,
    bool Armado,
    double LeForteM,
    double LeFracoM)
{
    /// <summary>
    /// Slenderness uses the strong-axis effective length over section height H; LeFracoM does not
    /// enter here.
    /// </summary>
    public double Esbeltez => Nbr6118Column.Esbeltez(LeForteM, Secao.H);

    /// <summary>
    /// With no bar size (none passed), the description says so instead of a count and diameter.
    /// </summary>
    public string Descricao => Bitola is { } b ? $"{Barras} ø{b.Diametro * 1000:0.#}" : "sem armadura que passe";

    public string DescricaoDoEstribo => $"ø{EstriboM * 1000:0.#} c/ {EspacamentoM * 100:0}";
}
