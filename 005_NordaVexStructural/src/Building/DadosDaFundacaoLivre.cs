using System.Collections.Generic;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Building;

/// <summary>
/// Dados que o usuário escreve para as fundações livres: cada tipo pede os seus.
/// </summary>
public sealed record DadosDaFundacaoLivre
{
    /// <summary>
    /// Defaults to Nenhuma, for which Problema always returns null, so a fresh record reports nothing
    /// missing until a type is chosen.
    /// </summary>
    public TipoDeFundacaoLivre Tipo { get; init; } = TipoDeFundacaoLivre.Nenhuma;
    /// <summary>Tensão admissível do solo, kPa (sapata e embutido).</summary>
    public double TensaoAdmissivelKPa { get; init; } = 150;
    /// <summary>Profundidade da sapata, m (sapata e embutido).</summary>
    public double ProfundidadeM { get; init; } = 1;
    /// <summary>Peso específico médio, kN/m³.</summary>
    public double PesoEspecificoMedio { get; init; } = 20;
    /// <summary>Tangente do ângulo de atrito.</summary>
    public double TangenteDoAtrito { get; init; } = 0.4;
    /// <summary>Sondagem SPT (estacas).</summary>
    public IReadOnlyList<LeituraSpt>? Sondagem { get; init; }
    /// <summary>
    /// Pile type, diameter and grades are read only for Estacas; the soil capacity and depth are
    /// not checked for piles.
    /// </summary>
    public TipoDeEstaca TipoDeEstaca { get; init; } = TipoDeEstaca.Escavada;
    public double DiametroDaEstacaM { get; init; } = 0.30;
    public ConcreteGrade Concreto { get; init; } = ConcreteGrade.C25;
    public RebarGrade Aco { get; init; } = RebarGrade.Ca50;

    /// <summary>O que falta escrever, por tipo — <c>null</c> quando está pronto.</summary>
    public string? Problema()
    {
        switch (Tipo)
        {
            // Sapata and PilarEmbutido share the same soil checks; the pile fields are ignored for
            // them.
            case TipoDeFundacaoLivre.Sapata:
            case TipoDeFundacaoLivre.PilarEmbutido:
                if (TensaoAdmissivelKPa <= 0) return "A tensão admissível do solo tem de ser maior que zero.";
                // Zero depth is accepted here, unlike the soil capacity, which must be strictly
                // positive.
                if (ProfundidadeM < 0) return "A profundidade da sapata não pode ser negativa.";
                return null;
            case TipoDeFundacaoLivre.Estacas:
                // The pattern also rejects a null list; one reading is not enough, since at least
                // two entries are required.
                if (Sondagem is not { Count: > 1 }) return "Para as estacas, digite a sondagem (pelo menos dois metros).";
                if (DiametroDaEstacaM <= 0) return "O diâmetro da estaca tem de ser maior que zero.";
                return null;
            // Any other type needs no input, so it counts as ready.
            default:
                return null;
        }
    }
}
