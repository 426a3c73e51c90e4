/*
 * Looks up a city's basic wind speed V0 in a fixed list of cities, one entry for each state
 * capital plus an extra first entry. Buscar keeps only the text before the first slash and
 * compares it with each city name after both are trimmed, stripped of accents and uppercased. It
 * returns the first match, or null. Each record's Rotulo formats it as a one-line label.
 */
using System.Globalization;
using System.Text;

namespace NordaVex.Structural.Loads;

/// <summary>
/// V₀ das capitais e de algumas cidades pelo mapa de isopletas (NBR 6123 figura 1), pela lista de
/// municípios da Lorvitec.
/// </summary>
public sealed record CidadeDoVento(string Nome, string Uf, double V0, string Observacao = "")
{
    /// <summary>
    /// V0 is printed with no decimals, so Curitiba gives "Curitiba/PR — 40 m/s".
    /// </summary>
    public string Rotulo => $"{Nome}/{Uf} — {V0:0} m/s";
}

public static class IsopletasDasCidades
{
    public const string Fonte = "mapa de isopletas da NBR 6123 (figura 1), pela lista de municípios da Lorvitec";

    /// <summary>
    /// Blank or null input returns null, and so does a name not in the list. The state after the
    /// slash is ignored: "são paulo/RJ" still returns São Paulo/SP.
    /// </summary>
    public static CidadeDoVento Buscar(string nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return null;
        var alvo = Normalizar(nome.Split('/')[0]);
        return Todas.FirstOrDefault(c => Normalizar(c.Nome) == alvo);
    }

    /// <summary>
    /// FormD splits each accented letter into a base letter plus a non-spacing mark, and the filter
    /// drops those marks, so "  Belém " becomes "BELEM".
    /// </summary>
    private static string Normalizar(string s)
        => new string(s.Trim().Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Buscar returns the first entry that matches, so list order decides ties. Naviraí's 45 m/s is
    /// taken from a nearby city, as its note says.
    /// </summary>
    public static IReadOnlyList<CidadeDoVento> Todas { get; } =
    [
        new CidadeDoVento("Naviraí", "MS", 45, "a lista dá \"consulte\" para Naviraí (o sul de MS fica entre as isopletas de 45 e 50 m/s); adotado o vizinho mais próximo com valor, Ivinhema (~50 km), 45 m/s — confira no mapa da norma"),
        new CidadeDoVento("Aracaju", "SE", 30),
        new CidadeDoVento("Belém", "PA", 30),
        new CidadeDoVento("Belo Horizonte", "MG", 30),
        new CidadeDoVento("Boa Vista", "RR", 35),
        new CidadeDoVento("Brasília", "DF", 35),
        new CidadeDoVento("Campo Grande", "MS", 45),
        new CidadeDoVento("Cuiabá", "MT", 35),
        new CidadeDoVento("Curitiba", "PR", 40),
        new CidadeDoVento("Florianópolis", "SC", 45),
        new CidadeDoVento("Fortaleza", "CE", 30),
        new CidadeDoVento("Goiânia", "GO", 35),
        new CidadeDoVento("João Pessoa", "PB", 30),
        new CidadeDoVento("Macapá", "AP", 30),
        new CidadeDoVento("Maceió", "AL", 30),
        new CidadeDoVento("Manaus", "AM", 30),
        new CidadeDoVento("Natal", "RN", 30),
        new CidadeDoVento("Palmas", "TO", 30),
        new CidadeDoVento("Porto Alegre", "RS", 45),
        new CidadeDoVento("Porto Velho", "RO", 30),
        new CidadeDoVento("Recife", "PE", 30),
        new CidadeDoVento("Rio Branco", "AC", 30),
        new CidadeDoVento("Rio de Janeiro", "RJ", 35),
        new CidadeDoVento("Salvador", "BA", 30),
        new CidadeDoVento("São Luís", "MA", 30),
        new CidadeDoVento("São Paulo", "SP", 40),
        new CidadeDoVento("Teresina", "PI", 30),
        new CidadeDoVento("Vitória", "ES", 35),
    ];
}
