namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// NBR 6118 — perdas da protensão. Tensões em kN/m², exceto <see cref="TensaoNoConcreto"/>, que está em MPa.
/// <see cref="Fluencia"/> é o coeficiente de fluência (adimensional).
/// </summary>
public sealed record PerdasDeProtensao(
    double TensaoInicial,
    double Acomodacao,
    double RelaxacaoInicial,
    double Encurtamento,
    double TensaoAposLiberacao,
    double PercentualProgressivo,
    double TensaoFinal,
    double Fluencia,
    double TensaoNoConcreto)
{
    /// <summary>Perda imediata (acomodação, relaxação inicial e encurtamento elástico), em kN/m².</summary>
    public double PerdaImediata => TensaoInicial - TensaoAposLiberacao;

    /// <summary>Perda total (imediata + progressiva) em kN/m².</summary>
    public double PerdaTotal => TensaoInicial - TensaoFinal;

    /// <summary>Perda total como percentual de <see cref="TensaoInicial"/>.</summary>
    public double PercentualTotal => PerdaTotal / TensaoInicial * 100.0;
}
