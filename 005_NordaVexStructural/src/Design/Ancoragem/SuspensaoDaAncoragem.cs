using System;
namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Suspensão — estribos da ancoragem.
/// </summary>
public sealed record SuspensaoDaAncoragem(double Phi, int Ramos, double Raio, double Cobrimento)
{
    /// <summary>
    /// Número de estribos (metade dos ramos — cada um conta dois ramos),
    /// no mínimo um.
    /// </summary>
    public int Estribos => Math.Max(1, this.Ramos / 2);
}
