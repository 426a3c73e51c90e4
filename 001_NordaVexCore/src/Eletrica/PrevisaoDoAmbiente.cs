namespace NordaVex.Core.Eletrica;

/// <summary>O que a previsão pede de um ambiente: o nome, a área e o perímetro.</summary>
/// <param name="Nome">O nome do ambiente como está no gabarito</param>
/// <param name="AreaM2">A área líquida do ambiente sobre o gabarito</param>
/// <param name="PerimetroM">O perímetro do ambiente sobre o gabarito</param>
public sealed record AmbienteParaPrevisao(string Nome, double AreaM2, double PerimetroM);

/// <summary>O que a previsão automática acha que falta no projeto de um ambiente.</summary>
public sealed record PrevisaoDoAmbiente(string Nome, AmbienteDeHabitacao Tipo, double AreaM2, double PerimetroM,
    double IluminacaoVA, int TomadasMinimas, double TomadasVA, int LuzesLancadas, int TomadasLancadas, int TomadasFaltam)
{
    /// <summary>O cômodo ficou sem luz lançada no projeto.</summary>
    public bool FaltaLuz => LuzesLancadas == 0;
}
