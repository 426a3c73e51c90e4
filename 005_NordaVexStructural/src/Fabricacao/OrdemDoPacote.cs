using System.Text.Json.Serialization;

namespace NordaVex.Structural.Fabricacao;

/// <summary>Uma ordem de produção: um conjunto OU uma marca de perfil (o que não faz conjunto).
/// Nenhum progresso — isso mora no consolidador de campo.</summary>
public sealed record OrdemDoPacote(
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("unidade")] string Unidade,
    [property: JsonPropertyName("meta")] double Meta,
    [property: JsonPropertyName("descricao")] string Descricao,
    [property: JsonPropertyName("materiais")] IReadOnlyList<MaterialDaOrdem> Materiais);

/// <summary>Um material da ordem — perfil serrado, chapa de aço, parafuso, concreto ou aço de
/// armadura — com a quantidade por unidade produzida.</summary>
public sealed record MaterialDaOrdem(
    [property: JsonPropertyName("codigo")] string Codigo,
    [property: JsonPropertyName("descricao")] string Descricao,
    [property: JsonPropertyName("unidade")] string Unidade,
    [property: JsonPropertyName("qtd_un")] double QuantidadePorUnidade);
