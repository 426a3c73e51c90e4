using System;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Ponto da instalação (tomada, luz, aparelho): posição, altura de montagem,
/// circuito e potência.
/// </summary>
public sealed class DeviceElement : BuildingElement
{
    public Point2 Posicao { get; set; }
    public double Rotacao { get; set; }
    public double AlturaDeMontagemM { get; set; }

    /// <summary>Circuito a que o ponto pertence.</summary>
    public Guid CircuitoId { get; set; }

    /// <summary>
    /// Zero or a negative value means "not given", and PotenciaEfetivaVA then falls back to the
    /// type's power.
    /// </summary>
    public double PotenciaVA { get; set; }
    public double PotenciaGasKcalH { get; set; }
    public int Pessoas { get; set; }
    public double EquipamentosExtraW { get; set; }
    public bool SolDaTarde { get; set; }

    /// <summary>Potência do ponto ou, quando não informada, a do tipo.</summary>
    public double PotenciaEfetivaVA => PotenciaVA > 0 ? PotenciaVA : Tipo.PotenciaVA;

    public override string Resumo(double metrosPorUnidade)
    {
        // A power of zero or less is left out of the summary instead of printing "0 VA".
        var potencia = PotenciaEfetivaVA > 0 ? $", {PotenciaEfetivaVA:0} VA" : "";
        // Comando and Ambiente start as empty strings rather than null, so these Length checks are
        // enough.
        var comando = Comando.Length > 0 ? ", comando " + Comando : "";
        var ambiente = Ambiente.Length > 0 ? " — " + Ambiente : "";
        return $"{Tipo.Nome} — h {AlturaDeMontagemM:0.00} m{potencia}{comando}{ambiente}";
    }

    /// <summary>
    /// This defaults to "" so that Resumo can test Length without a null check.
    /// </summary>
    public string Comando { get; set; } = "";
    public string Ambiente { get; set; } = "";
}
