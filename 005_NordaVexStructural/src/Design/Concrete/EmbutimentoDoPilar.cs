namespace NordaVex.Structural.Design.Concrete;

/// <summary>Embutimento de um pilar metálico no bloco: comprimentos calculado, mínimo e adotado (m) e as reações do concreto junto à face e junto à ponta (kN).</summary>
public sealed record EmbutimentoDoPilar(double Calculado, double Minimo, double Adotado, double ForcaNoTopoKn, double ForcaNoFundoKn);
