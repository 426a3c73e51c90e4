namespace NordaVex.Structural.Design;

/// <summary>Esforços de cálculo de uma barra, nos eixos de seção da barra.</summary>
public readonly record struct EsforcosDeCalculo(double NtSd, double NcSd, double MxSd, double MySd, double VSd)
{
    /// <summary>Tração de cálculo, em kN.</summary>
    public double NtSd { get; init; } = NtSd;
    /// <summary>Compressão de cálculo, em kN.</summary>
    public double NcSd { get; init; } = NcSd;
    /// <summary>Momento Mx de cálculo, em kN.m.</summary>
    public double MxSd { get; init; } = MxSd;
    /// <summary>Momento My de cálculo, em kN.m.</summary>
    public double MySd { get; init; } = MySd;
    /// <summary>Cortante de cálculo, em kN.</summary>
    public double VSd { get; init; } = VSd;

    /// <summary>Sem esforços — evita `default` em chamadas.</summary>
    public static EsforcosDeCalculo Nenhum => new(0, 0, 0, 0, 0);

    /// <summary>Fator de modificação para diagrama de momento não uniforme; zero quando não informado.</summary>
    public double Cb { get; init; }
    /// <summary>Cb a adotar: 1 quando não informado, limitado a 3.</summary>
    public double CbEfetivo => Cb > 1e-9 ? Math.Min(Cb, 3.0) : 1.0;
    /// <summary>Cb sem o limite de 3; 1 quando não informado.</summary>
    public double CbSemTeto => Cb > 1e-9 ? Cb : 1.0;
}
