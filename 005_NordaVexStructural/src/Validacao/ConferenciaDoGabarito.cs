namespace NordaVex.Structural.Validacao;

/// <summary>Uma grandeza do caso de gabarito: o que a norma e o material dão, o que o programa deu e a tolerância aceita.</summary>
public sealed record ConferenciaDoGabarito(string Grandeza, double Esperado, double Obtido, double Tolerancia)
{
    /// <summary>Desvio relativo entre o obtido e o esperado.</summary>
    public double Desvio => Math.Abs(Obtido - Esperado) / Math.Max(Math.Abs(Esperado), 1e-12);

    /// <summary>True se o desvio está dentro da tolerância.</summary>
    public bool Passa => Desvio <= Tolerancia;
}
