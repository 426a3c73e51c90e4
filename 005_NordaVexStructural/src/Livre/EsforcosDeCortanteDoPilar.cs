using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>Esforços críticos de uma barra: valores absolutos maximizados sobre as seções verificadas.</summary>
public readonly record struct EsforcosDeCortanteDoPilar(string Combinacao, double Nd, double VForte, double VFraco, double MForte, double MFraco)
{
    /// <summary>Combinação de ações ELU que provoca os maiores esforços.</summary>
    public string Combinacao { get; init; } = Combinacao;
    /// <summary>Esforço axial de cálculo na combinação crítica. Pode ser de tração (positiva) ou de compressão (negativa).</summary>
    public double Nd { get; init; } = Nd;
    /// <summary>Cortante de cálculo no eixo forte na combinação crítica.</summary>
    public double VForte { get; init; } = VForte;
    /// <summary>Cortante de cálculo no eixo fraco na combinação crítica.</summary>
    public double VFraco { get; init; } = VFraco;
    /// <summary>Momento fletor de cálculo no eixo forte na combinação crítica.</summary>
    public double MForte { get; init; } = MForte;
    /// <summary>Momento fletor de cálculo no eixo fraco na combinação crítica.</summary>
    public double MFraco { get; init; } = MFraco;
}
