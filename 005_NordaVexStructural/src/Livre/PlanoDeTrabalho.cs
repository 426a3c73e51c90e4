using System;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>Plano nomeado com origem e eixos.</summary>
public sealed record PlanoDeTrabalho(string Nome, Vetor3 Origem, Vetor3 U, Vetor3 V)
{
    /// <summary>
    /// This is a unit vector only when U and V are unit and perpendicular, as PorTresPontos builds
    /// them. Example: U = (1,0,0), V = (0,1,0) gives (0,0,1).
    /// </summary>
    public Vetor3 Normal => U.Vetorial(V);

    /// <summary>três pontos (origem, ponto em U, ponto no plano) — null se colinear</summary>
    public static PlanoDeTrabalho? PorTresPontos(string nome, Vetor3 a, Vetor3 b, Vetor3 c)
    {
        var du = b - a;
        var du2 = c - a;
        // If b coincides with a, there is no U direction.
        if (du.Comprimento < 1E-9) return null;
        var n0 = du.Vetorial(du2);
        // |du × du2| = |du||du2|·sinθ, so this rejects sinθ below 1e-9. Max keeps the threshold
        // above zero, so c equal to a also returns null.
        if (n0.Comprimento < 1E-9 * du.Comprimento * Math.Max(du2.Comprimento, 1E-9))
            return null;
        var u = du.Normalizado();
        var normal = n0.Normalizado();
        // V = n × u lies in the plane on the side of c, so U×V recovers n. Example: a=0,
        // b=(2,0,0), c=(1,3,0) gives U=X, V=Y.
        return new PlanoDeTrabalho(nome, a, u, normal.Vetorial(u));
    }
}
