namespace NordaVex.Core.Hidro;

/// <summary>Resultado do reservatório do domicílio, pela NBR 5626.</summary>
public sealed record ReservatorioCalculado(
    double ConsumoDiarioL,
    double VolumeUtilL,
    int CapacidadeComercialL,
    double VazaoDeAbastecimentoLh,
    bool PassaDoMaximo);
