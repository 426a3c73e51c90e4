using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Building;

/// <summary>
/// Parâmetros comuns do cálculo de lajes maciças lançadas sobre os apoios da planta.
/// </summary>
public sealed record DadosDasLajes(
    double CargaPermanenteExtraKnM2 = 1.0,
    double SobrecargaKnM2 = 1.5,
    int ClasseDeAgressividade = 2,
    UsoDaLaje Uso = UsoDaLaje.Piso,
    int FckMpa = 25);
