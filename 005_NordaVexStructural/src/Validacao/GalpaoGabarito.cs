using System.Text.Json;
using NordaVex.Structural.Building;

namespace NordaVex.Structural.Validacao;

/// <summary>Gabarito de um galpão, guardado como um .json.</summary>
public sealed class GalpaoGabarito
{
    public required string Nome { get; init; }
    public string Origem { get; init; } = "";
    public required ProjetoDeGalpao Projeto { get; init; }

    /// <summary>Aço total da estrutura (kg).</summary>
    public double? AcoTotalKg { get; init; }

    /// <summary>A maior reação vertical devolvida pela memória de cálculo (kN). Sai na tabela
    /// <see cref="GalpaoCalculado.QuadroDaFundacao"/>, na combinação última.</summary>
    public double? ReacaoVerticalMaximaKn { get; init; }

    /// <summary>A maior reação horizontal, em valor absoluto (kN).</summary>
    public double? ReacaoHorizontalMaximaKn { get; init; }

    /// <summary>Tolerância do aço — 10 %.</summary>
    public double ToleranciaDoAco { get; init; } = 0.10;

    /// <summary>Tolerância das reações — 5 %.</summary>
    public double ToleranciaDaReacao { get; init; } = 0.05;

    /// <summary>Roda o galpão e confere cada grandeza do gabarito.</summary>
    public IReadOnlyList<ConferenciaDoGabarito> Conferir()
    {
        var galpao = CalculoDoGalpao.Calcular(Projeto);
        var conferencias = new List<ConferenciaDoGabarito>();

        // Only quantities present in the reference file produce a check, so the list can be empty.
        if (AcoTotalKg is { } aco)
            conferencias.Add(new("aço da estrutura (kg)", aco, galpao.MassaDeAco, ToleranciaDoAco));

        // Lazy query that keeps only ultimate-combination rows; both maxima below enumerate it
        // again.
        var combinacaoUltima = galpao.QuadroDaFundacao.Where(l => l.Origem == OrigemDaCarga.CombinacaoUltima);

        // DefaultIfEmpty(0) keeps Max from throwing when there are no ultimate rows, so the
        // obtained value becomes 0 and the check is still reported.
        if (ReacaoVerticalMaximaKn is { } nMaxima)
            conferencias.Add(new("reação vertical máxima (kN)", nMaxima,
                combinacaoUltima.Select(l => l.N).DefaultIfEmpty(0).Max(),
                ToleranciaDaReacao));

        if (ReacaoHorizontalMaximaKn is { } hMaxima)
            conferencias.Add(new("reação horizontal máxima (kN)", hMaxima,
                combinacaoUltima.Select(l => System.Math.Abs(l.H)).DefaultIfEmpty(0).Max(),
                ToleranciaDaReacao));

        return conferencias;
    }

    /// <summary>Lê um gabarito. O projeto vai em "projeto", no formato do arquivo do cálculo, e os
    /// valores esperados em "esperado".</summary>
    public static GalpaoGabarito DeJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var raiz = doc.RootElement;

        // A missing, null or empty "nome" is rejected.
        var nome = raiz.TryGetProperty("nome", out var nomeEl) ? nomeEl.GetString() ?? "" : "";
        if (nome.Length == 0)
            throw new JsonException("O gabarito precisa de um nome.");
        if (!raiz.TryGetProperty("projeto", out var projetoEl))
            throw new JsonException($"O gabarito “{nome}” não tem o projeto.");

        // When "esperado" is absent the element stays default (kind Undefined), so temEsperado is
        // false and every expected value is null with the default tolerances.
        raiz.TryGetProperty("esperado", out var esperado);
        var temEsperado = esperado.ValueKind == JsonValueKind.Object;

        return new GalpaoGabarito
        {
            Nome = nome,
            Origem = raiz.TryGetProperty("origem", out var orig) ? orig.GetString() ?? "" : "",
            Projeto = ArquivoDoCalculo.DeJson(projetoEl.GetRawText()).Projeto,
            AcoTotalKg = temEsperado ? Numero(esperado, "aco_kg") : null,
            ToleranciaDoAco = temEsperado ? Numero(esperado, "tolerancia_aco") ?? 0.10 : 0.10,
            ReacaoVerticalMaximaKn = temEsperado ? Numero(esperado, "reacao_vertical_kn") : null,
            ReacaoHorizontalMaximaKn = temEsperado ? Numero(esperado, "reacao_horizontal_kn") : null,
            ToleranciaDaReacao = temEsperado ? Numero(esperado, "tolerancia_reacao") ?? 0.05 : 0.05,
        };

        // A key that is missing or not a JSON number reads as null, so a tolerance written as a
        // string falls back to its default.
        static double? Numero(JsonElement e, string chave)
            => e.TryGetProperty(chave, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetDouble() : null;
    }

    /// <summary>Lê todos os .json de uma pasta.</summary>
    public static IReadOnlyList<GalpaoGabarito> DaPasta(string pasta)
    {
        // A missing folder gives an empty list rather than an error.
        if (!Directory.Exists(pasta))
            return [];
        return Directory.GetFiles(pasta, "*.json")
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .Select(f => DeJson(File.ReadAllText(f)))
                        .ToList();
    }
}
