using System.Collections.Generic;

namespace NordaVex.Structural.Design.Connections;

/// <summary>
/// O CATÁLOGO DOS ELETRODOS para solda de filete, com a resistência mínima à tração Fw (kN/m²):
/// <c>E70</c> (E70XX, 70 ksi, 485 MPa) e <c>E60</c> (E60XX, 60 ksi, 415 MPa). A E70XX é a de uso corrente e fica de default.
/// </summary>
public sealed record Eletrodo(string Nome, double Fw)
{
    /// <summary>E70XX (70 ksi) — o eletrodo de uso corrente em aço estrutural; é o default da tela antes de o
    /// projetista escolher diferente.</summary>
    public static readonly Eletrodo E70 = new("E70XX", 485000);
    /// <summary>E60XX (60 ksi) — pede uma garganta maior para a mesma solicitação.</summary>
    public static readonly Eletrodo E60 = new("E60XX", 415000);

    /// <summary>Os dois eletrodos de uso estrutural corrente, na ordem em que o projetista os pensa.</summary>
    public static IReadOnlyList<Eletrodo> Catalogo { get; } = [E70, E60];
}
