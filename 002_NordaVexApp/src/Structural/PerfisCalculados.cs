using NordaVex.Core.Building;

namespace NordaVex.App.Structural;

/// <summary>
/// Os perfis escolhidos pelo cálculo (que vão pra tesoura desenhada e o material) + pesos,
/// o aproveitamento e o veredito de passa/reprova.
/// <para>
/// <b>Nominal, não por índice em array</b>: os grupos carregam nome, perfil e massa juntos.
/// </para>
/// </summary>
public readonly record struct PerfisCalculados(
    string Banzo, string Trava, string Terca,
    double MassaDoBanzoKgM, double MassaDaTravaKgM, double MassaDaTercaKgM,
    double MassaTotalKg,
    double Aproveitamento, bool Passa)
{
    /// <summary>
    /// Os grupos de perfil que o galpão calculou.
    /// </summary>
    public IReadOnlyList<PerfilDoGrupo> Grupos { get; init; } = [];
}
