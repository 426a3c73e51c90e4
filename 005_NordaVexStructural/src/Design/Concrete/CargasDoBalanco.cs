namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Cargas de uma laje em balanço (sacada), pela NBR 6120.
/// As unidades são as do balanço aqui: kN/m² de área e kN/m de borda / guarda-corpo.
/// </summary>
/// <param name="PermanenteKnM2">Permanente SEM o peso próprio, em kN/m².</param>
/// <param name="SobrecargaKnM2">Acidental NBR 6120, em kN/m².</param>
/// <param name="PesoDoGuardaCorpoKnM">Peso do guarda-corpo, em kN/m de borda.</param>
/// <param name="SobrecargaNaBordaKnM">Acidental vertical na borda, em kN/m.</param>
/// <param name="ForcaHorizontalKnM">Força horizontal no topo do guarda-corpo, em kN/m.</param>
/// <param name="AlturaDaForcaM">Altura da força horizontal, em metros.</param>
public sealed record CargasDoBalanco(
    double PermanenteKnM2 = 1.0,
    double SobrecargaKnM2 = 2.5,
    double PesoDoGuardaCorpoKnM = 0.5,
    double SobrecargaNaBordaKnM = 2.0,
    double ForcaHorizontalKnM = 1.0,
    double AlturaDaForcaM = 1.1);
