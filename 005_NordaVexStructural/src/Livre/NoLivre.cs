/*
 * A node of the free model: its coordinates plus an optional support, label, displacement limit
 * and foundation fixing. ComPosicao copies the node with new coordinates and keeps every other
 * property.
 */
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

public sealed record NoLivre(double X, double Y, double Z)
{
    public Apoio3D      Apoio { get; init; } = Apoio3D.Livre;
    public string       Rotulo { get; init; } = "";
    public double?      DeslocamentoLimiteMm { get; init; }
    public bool         SemBase { get; init; }
    /// <summary>Como o pilar está preso na fundação.</summary>
    public FixacaoEmConcreto? Fixacao { get; init; }
    public Vetor3       Posicao => new(X, Y, Z);
    public static NoLivre Em(Vetor3 p) => new(p.X, p.Y, p.Z);
    public NoLivre ComPosicao(Vetor3 p) => this with { X = p.X, Y = p.Y, Z = p.Z };
}
