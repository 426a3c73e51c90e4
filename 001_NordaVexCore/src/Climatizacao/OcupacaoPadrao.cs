using System.Globalization;
using System.Text;

namespace NordaVex.Core.Climatizacao;

/// <summary>Tabela de pessoas e equipamentos para estimar a carga de um ambiente.</summary>
/// <remarks>
/// O ambiente é reconhecido pelo nome: suíte, quarto e dormitório; sala (também "sala de estar",
/// "sala de jantar" e "sala de TV"); escritório e office; cozinha.
/// </remarks>
public static class OcupacaoPadrao
{
    /// <summary>Pessoas e carga de equipamentos, em W, de um ambiente comum.</summary>
    /// <remarks>
    /// Valores padrão, sujeitos a revisão pelo engenheiro.
    /// </remarks>
    public static (int Pessoas, double EquipamentosW) Para(string ambiente)
    {
        string n = Normalizar(ambiente);
        // Order matters: the first match wins, so a name that contains both "quarto" and "sala"
        // counts as a bedroom.
        if (Tem(n, "suite", "quarto", "dormitorio")) return (2, 0);
        if (Tem(n, "sala")) return (4, 200);
        if (Tem(n, "escritorio", "home office", "office")) return (2, 300);
        if (Tem(n, "cozinha")) return (2, 500);
        // An unrecognized name falls back to two people and no equipment, the same as a bedroom.
        return (2, 0);
    }

    /// <summary>
    /// This is a substring match on the normalized name, so "sala de jantar" and "salao" both match
    /// "sala".
    /// </summary>
    static bool Tem(string n, params string[] chaves) => chaves.Any(n.Contains);

    // Sem acento nem caixa: "Suíte", "SUITE" e "Suite" caem na mesma tabela.
    static string Normalizar(string s)
    {
        // FormD splits accented letters into a base letter plus a combining mark. Dropping the
        // marks turns "í" into "i".
        string sem = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in sem)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
