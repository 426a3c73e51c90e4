using System.Globalization;
using System.Text.Json;

namespace NordaVex.Structural.Reporting;

/// <summary>
/// Uma revisão do cálculo (igual a da planilha que ela gera): letra, data, o que mudou e quantos itens mudaram.
/// Assim o cliente/revisor vê o que foi corrigido sem precisar recalcular o arquivo inteiro.
/// </summary>
public sealed record RevisaoDoCalculo(string Letra, DateTime Data, string Descricao,
    IReadOnlyList<string> Mudancas, string Projeto = "");

/// <summary>
/// Revisões do cálculo: comparar duas saídas e descrever o que mudou (perfil, CLB, MRd, fundação…).
/// </summary>
public static class Revisoes
{
    /// <summary>Próxima letra de revisão (A, B, C… e, depois, AA, AB…), à moda da norma.</summary>
    public static string Seguinte(string atual)
    {
        // Blank or null input starts the sequence at "A"; any other input is trimmed and
        // upper-cased before incrementing.
        if (string.IsNullOrWhiteSpace(atual)) return "A";
        var c = atual.Trim().ToUpperInvariant().ToCharArray();
        // Works like a base-26 counter from the right: "AZ" becomes "BA", and "ZZ" rolls every
        // letter back to "A" and falls through.
        for (int i = c.Length - 1; i >= 0; i--)
        {
            if (c[i] < 'Z') { c[i]++; return new string(c); }
            c[i] = 'A';
        }
        // Reached only when every letter was 'Z'; one more digit is prepended, so "Z" becomes "AA"
        // and "ZZ" becomes "AAA".
        return "A" + new string(c);
    }

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Top-level keys skipped in the comparison, so header and metadata changes never show up as
    /// revisions.
    /// </summary>
    private static readonly HashSet<string> ForaDoProjeto = new(StringComparer.Ordinal)
        { "versao", "programa", "normas", "obra", "cliente", "responsavel", "revisoes", "tipo" };

    public static IReadOnlyList<string> Mudancas(string antes, string depois)
    {
        // Only a blank "antes" short-circuits. Invalid JSON on either side flattens to an empty
        // map, so every key of the other side is listed as changed.
        if (string.IsNullOrWhiteSpace(antes)) return Array.Empty<string>(); // primeira emissão: nada a comparar
        var A = Achatar(antes); var B = Achatar(depois);
        var linhas = new List<string>();
        foreach (var chave in A.Keys.Union(B.Keys).OrderBy(k => k, StringComparer.Ordinal))
        {
            var va = A.GetValueOrDefault(chave); var vb = B.GetValueOrDefault(chave);
            // Raw values are compared, including the array detail after \0, so an array with the
            // same count but different items still counts as changed.
            if (va == vb) continue;
            var resumoA = Resumo(va); var resumoB = Resumo(vb);
            // When the summaries match, for example both "3 itens", only the arrow would be
            // uninformative, so the line says "mudou" instead.
            linhas.Add(resumoA == resumoB ? Nome(chave) + ": mudou (" + resumoB + ")" : $"{Nome(chave)}: {resumoA} → {resumoB}");
        }
        return linhas;
    }

    /// <summary>
    /// A missing key shows as "—", the same text used for an empty array.
    /// </summary>
    internal static string Resumo(string? v) => (v ?? "—").Split('\0')[0]; // tira o conteúdo do array, que é interno
    private static string Nome(string chave) => chave.Replace('_', ' ').Replace(".", " · ");

    // "perfil.nome" → "W 250 × 44,8". Arrays viram a contagem (e o detalhe, interno, entre \0).
    private static Dictionary<string, string> Achatar(string json)
    {
        var saida = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var p in doc.RootElement.EnumerateObject())
                if (!ForaDoProjeto.Contains(p.Name)) Achatar(p.Value, p.Name, saida);
        }
        catch (JsonException) { /* entrada inválida: sem comparação */ }
        return saida;
    }

    private static void Achatar(JsonElement e, string caminho, Dictionary<string, string> saida)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject()) Achatar(p.Value, caminho + "." + p.Name, saida);
                break;
            case JsonValueKind.Array:
                // Os membros do dimensionamento têm ~200 campos cada; comparar campo a campo é ruído, não informação.
                saida[caminho] = e.GetArrayLength() == 0 ? "—"
                    : $"{e.GetArrayLength()} itens\0{e.GetRawText()}"; // o \0 separa o resumo, do detalhe do item
                break;
            case JsonValueKind.Number:
                // Numbers are normalized to at most 4 decimals with a comma separator, so 1.50000
                // and 1.5 both become "1,5" and do not count as a change.
                saida[caminho] = e.TryGetDouble(out var d) ? d.ToString("0.####", Pt) : e.GetRawText();
                break;
            case JsonValueKind.True: saida[caminho] = "sim"; break;
            case JsonValueKind.False: saida[caminho] = "não"; break;
            // A JSON null adds no key, so null on one side and an absent key on the other compare
            // as equal.
            case JsonValueKind.Null: break;
            default: saida[caminho] = e.ToString(); break;
        }
    }
}
