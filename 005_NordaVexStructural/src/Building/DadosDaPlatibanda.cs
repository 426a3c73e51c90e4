namespace NordaVex.Structural.Building;

/// <summary>A platibanda do galpão – a mureta que esconde o telhado.</summary>
public sealed record DadosDaPlatibanda
{
  /// <summary>Acima do pé‑direito.</summary>
  public double AlturaM { get; init; } = 1.0;
  /// <summary>
  /// Own weight of the parapet per square metre of its face.
  /// </summary>
  public double PesoKnM2 { get; init; } = 0.15;
  /// <summary>Ca, da NBR 6123:2023 (0≤Ca≤3).</summary>
  public double CoeficienteDeForca { get; init; } = 1.3;

  /// <summary>
  /// Returns the first rule broken, or null when all pass; checks run in this order, so only one
  /// message comes back.
  /// </summary>
  public string? Problema()
  {
    // Height is measured above the eave height, not from the ground.
    if (this.AlturaM is < 0.3 or > 4) return "A platibanda tem de ter de 0,3 a 4 m acima do pé-direito.";
    if (this.PesoKnM2 is < 0 or > 5) return "O peso da platibanda tem de ficar entre 0 e 5 kN/m².";
    if (this.CoeficienteDeForca is < 0 or > 3) return "O coeficiente de força da platibanda tem de ficar entre 0 e 3.";
    return null;
  }
}
