using System;

namespace NordaVex.Core.Building;

/// <summary>
/// Uma linha da conferência proposta × modelo. Quando <paramref name="Comparavel"/>
/// é falso, as duas quantidades não se medem do mesmo jeito e a linha não
/// acusa divergência.
/// </summary>
public sealed record LinhaDaConferencia(
    string Assunto,
    string IdErp,
    double QuantidadeErp,
    string IdFlex,
    double QuantidadeFlex,
    string Unidade,
    bool Comparavel = true,
    string? Observacao = null)
{
    /// <summary>
    /// The tolerance is 0.1% of the ERP quantity, never less than 0.01. For 500 m², up to 0.5 m²
    /// still matches. A line that is not comparable always matches.
    /// </summary>
    public bool Bate => !Comparavel ||
                        Math.Abs(QuantidadeErp - QuantidadeFlex) <=
                            Math.Max(0.01, Math.Abs(QuantidadeErp) * 1e-3);
    /// <summary>
    /// Positive when the model measures more than the ERP books.
    /// </summary>
    public double Diferenca => QuantidadeFlex - QuantidadeErp;
}
