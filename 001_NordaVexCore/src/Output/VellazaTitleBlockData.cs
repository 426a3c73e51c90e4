/*
 * Holds the text for a title block as an immutable record of strings, split by blank lines into
 * groups for the work, owner and site, responsible people, areas, and the sheet. Each property is
 * init-only, so values are set once in an object initializer, and a with expression gives a
 * changed copy.
 */
namespace NordaVex.Core.Output;

/// <summary>
/// As a record, two instances are equal when every property string matches, which lets identical
/// title blocks be compared directly.
/// </summary>
public record VellazaTitleBlockData
{
    public string Empresa { get; init; } = "";
    /// <summary>
    /// Unlike most properties, this one has a non-empty default, so callers that leave it unset
    /// still get this label.
    /// </summary>
    public string Situacao { get; init; } = "PROJETO ARQUITETÔNICO LEGAL";
    public string TipoDeObra { get; init; } = "";
    public string TipoDeUso { get; init; } = "";

    public string Proprietario { get; init; } = "";
    public string CpfOuCnpj { get; init; } = "";
    public string LocalDaObra { get; init; } = "";
    public string Numero { get; init; } = "";
    public string Quadra { get; init; } = "";
    public string Lote { get; init; } = "";
    public string LoteamentoOuBairro { get; init; } = "";
    public string Setor { get; init; } = "";
    public string Matricula { get; init; } = "";
    public string NumeroBic { get; init; } = "";

    public string ResponsavelProjeto { get; init; } = "";
    public string CauRrtProjeto { get; init; } = "";
    public string ResponsavelExecucao { get; init; } = "";
    public string CauRrtExecucao { get; init; } = "";

    public string AreaTerreno { get; init; } = "";
    public string AreaAverbada { get; init; } = "";
    public string AreaARegularizar { get; init; } = "";
    public string AreaAConstruir { get; init; } = "";
    public string AreaConstruidaTotal { get; init; } = "";
    /// <summary>
    /// Square-metre and percent values are separate, already-formatted strings, and nothing here
    /// derives one from the other, so callers must keep each pair consistent.
    /// </summary>
    public string TaxaDeOcupacaoM2 { get; init; } = "";
    public string TaxaDeOcupacaoPct { get; init; } = "";
    public string CoeficienteDeAproveitamento { get; init; } = "";
    public string AreaPermeavelM2 { get; init; } = "";
    public string AreaPermeavelPct { get; init; } = "";
    public string AreaImpermeavelM2 { get; init; } = "";
    public string AreaImpermeavelPct { get; init; } = "";

    public string Obra { get; init; } = "";
    public string Conteudo { get; init; } = "";
    public string EscalaTexto { get; init; } = "";
    public string Data { get; init; } = "";
    /// <summary>
    /// Defaults to "01/01" when unset, instead of the empty string used by most other properties.
    /// </summary>
    public string Prancha { get; init; } = "01/01";
}
