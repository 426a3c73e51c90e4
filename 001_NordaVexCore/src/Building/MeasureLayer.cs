using System.Text.Json;

namespace NordaVex.Core.Building;

/// <summary>Uma camada de composição interna de um elemento (alvenaria, revestimentos, aço).</summary>
public sealed record MeasureLayer(
    string ComposicaoId,                 // insumo / serviço de orçamento
    string Descricao,
    string Unidade,
    MeasureRule Regra,
    double Coef = 1d   // fator de consumo
    );
