using System.Globalization;
using System.Text;

namespace NordaVex.App.Editing;

/// <summary>
/// Normaliza rótulos de espaço, camada e texto:
/// remove espaços e acentos e passa para maiúsculas. Garante que <c>Revisão</c>,
/// <c>revisão</c> e <c>REVISAO</c>
/// virem o mesmo texto.
/// </summary>
public static class TextNormalizer
{
    public static string Normalizar(string texto)
    {
        // FormD splits "ã" into "a" plus a combining tilde, so the loop below can drop the mark
        // and keep the letter. Only the plain space is removed; tabs inside the text remain.
        var basica = texto.Trim()
            .Replace(" ", string.Empty)
            .Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(basica.Length);
        foreach (var ch in basica)
        {
            // Tira os acentos mantendo letras e números.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }

        // Uppercasing after the marks are gone, with the invariant culture, so "Revisão" and
        // "REVISAO" both end up "REVISAO" on any machine.
        return sb.ToString().ToUpperInvariant();
    }
}
