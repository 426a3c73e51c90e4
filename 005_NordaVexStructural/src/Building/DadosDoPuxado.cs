/*
 * Describes the lean-to's geometry and wind coefficients, and checks them against a shed project.
 * The support height falls back to the eave height when CotaNoPilarM is zero, and the outer column
 * height is that support height minus the roof drop across the width. Problema tests the rules in
 * a fixed order and returns the first failing message, or null when all pass.
 */
using System;

namespace NordaVex.Structural.Building;

/// <summary>O puxado de um galpão – o alpendre apoiado num pilar do galpão e num pilar de fora.</summary>
public sealed record DadosDoPuxado
{
  public const string GrupoDaViga = "Puxado — viga";
  public const string GrupoDoPilar = "Puxado — pilar";

  /// <summary>0 ou 1: o lado esquerdo ou o direito.</summary>
  public int Lado { get; init; } = 1;
  public double LarguraM { get; init; } = 4.0;
  /// <summary>Zero: o apoio fica no pé-direito.</summary>
  public double CotaNoPilarM { get; init; }
  public double InclinacaoPercentual { get; init; } = 10.0;
  public double CpSuccao { get; init; } = 1.4;
  public double CpPressao { get; init; } = 1.4;

  /// <summary>
  /// The code's uniform equivalent grows with slope: at 10% it is (4 + 0.1)/3 ≈ 1.37.
  /// </summary>
  public double CoeficienteDaNorma => (4 + this.InclinacaoPercentual / 100) / 3;

  public string? AvisoDoVento
  {
    get
    {
      // The 0.005 tolerance keeps values that print equal at two decimals from warning; the
      // default 1.4 at 10% gives no warning.
      if (!(this.CpSuccao < this.CoeficienteDaNorma - 0.005) && !(this.CpPressao < this.CoeficienteDaNorma - 0.005)) return null;
      return $"os coeficientes de vento do puxado (sucção {this.CpSuccao:0.##}, pressão {this.CpPressao:0.##}) estão abaixo do " +
             $"uniforme equivalente da NBR 6123:2023, tabela 24 ({this.CoeficienteDaNorma:0.##} nesta inclinação)";
    }
  }

  public double CotaEfetivaM(ProjetoDeGalpao p) => this.CotaNoPilarM > 1e-9 ? this.CotaNoPilarM : p.PeDireitoM;

  /// <summary>
  /// Example: support at 6 m, width 4 m and slope 10% give 6 − 0.4 = 5.6 m.
  /// </summary>
  public double AlturaDoPilarDeForaM(ProjetoDeGalpao p) => this.CotaEfetivaM(p) - this.LarguraM * this.InclinacaoPercentual / 100;

  public string? Problema(ProjetoDeGalpao p)
  {
    if (this.Lado is not (0 or 1)) return "O puxado fica do lado esquerdo ou do direito.";
    if (this.LarguraM is < 1.5 or > 12) return "O puxado tem de sair de 1,5 a 12 m do galpão.";
    if (this.InclinacaoPercentual is < 2 or > 50) return "A inclinação do puxado tem de ficar entre 2 e 50%.";
    double cota = this.CotaEfetivaM(p);
    if (cota < 2.5 || cota > p.PeDireitoM + 1e-9) return "O puxado apoia no pilar entre 2,5 m e o pé-direito.";
    if (this.AlturaDoPilarDeForaM(p) < 2.1)
      return $"O pilar de fora do puxado ficaria com {this.AlturaDoPilarDeForaM(p):0.##} m: suba o apoio ou diminua a inclinação.";
    if (this.CpSuccao is < 0 or > 3 || this.CpPressao is < 0 or > 3) return "Os coeficientes de vento do puxado têm de ficar entre 0 e 3.";
    // Clashes are only checked when the support is below the eave; the crane bracket counts on
    // either side, the mezzanine bracket only on the same side.
    if (cota < p.PeDireitoM - 1e-9)
    {
      if (p.Ponte is { } ponte && Math.Abs(ponte.CotaDoApoioM - cota) < 0.5)
        return "O apoio do puxado está colado ao consolo da ponte rolante: afaste os dois.";
      if (p.Mezanino is { } mezanino && mezanino.IndiceDoLado == this.Lado && Math.Abs(mezanino.CotaDoPisoM - cota) < 0.5)
        return "O apoio do puxado está colado ao consolo do mezanino: afaste os dois.";
    }
    return null;
  }

  public static bool EhGrupo(string grupo) => grupo == GrupoDaViga || grupo == GrupoDoPilar;
}
