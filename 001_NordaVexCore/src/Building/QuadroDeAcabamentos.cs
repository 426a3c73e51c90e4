namespace NordaVex.Core.Building;

/// <summary>
/// Uma linha do Quadro de Acabamentos — os números que dimensionam a
/// pintura/pisos/forro de um ambiente: os valores num registro, a formatação
/// no documento do chamador.
/// </summary>
/// <param name="Ambiente">O rótulo do ambiente.</param>
public sealed record LinhaDeAcabamento(
    string Ambiente,
    double AreaM2,
    double PerimetroM,
    double PeDireitoM,
    string Piso,
    string Forro,
    string Paredes,
    double AreaDeParedeM2,
    double RodapeM,
    int Portas,
    int Janelas);

/// <summary>
/// O Quadro de Acabamentos — as linhas dos ambientes do pavimento e os
/// avisos; a formatação é do chamador.
/// </summary>
public sealed record QuadroDeAcabamentos(
    IReadOnlyList<LinhaDeAcabamento> Linhas,
    IReadOnlyList<string> Avisos);
