namespace NordaVex.Structural.Design.Concrete;

/// <summary>Carga distribuída nas duas fases de um elemento precast.</summary>
public sealed record CargasDaPeca(
    double VaoM, double PermanenteKnM, double VariavelKnM, double Psi1, double Psi2);
