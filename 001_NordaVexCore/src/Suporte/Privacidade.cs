using System.Text.RegularExpressions;

namespace NordaVex.Core.Suporte;

/// <summary>
/// Tira do texto de erro o que é da máquina da <em>pessoa</em>: pastas e arquivos inteiros,
/// endereços de e-mail, o nome de usuário e o nome do computador.
/// </summary>
public static class Privacidade
{
    /// <summary>Um caminho de arquivo ou pasta, do começo até o fim (o arquivo inclusive).</summary>
    private static readonly Regex Caminho = new(
        @"(?:[A-Za-z]:\\|\\\\)(?:[^\\\r\n""'<>|*?]*\\)*(?:[^\\\r\n""'<>|*?]*?\.[A-Za-z0-9]{1,6}(?![A-Za-z0-9])|[^\s\\\r\n""'<>|*?:]*)",
        RegexOptions.Compiled);

    /// <summary>Endereço de e-mail qualquer.</summary>
    private static readonly Regex Email = new(
        @"[\w.+-]+@[\w-]+(?:\.[\w-]+)+",
        RegexOptions.Compiled);

    /// <summary>O arquivo-fonte e a linha dentro de "método in caminho:line 42", vindos do rastro
    /// do erro — fica só o número da linha.</summary>
    private static readonly Regex FonteDaPilha = new(
        @" in [^\r\n]*?:line (\d+)",
        RegexOptions.Compiled);

    /// <summary>
    /// O texto do erro com o que é da pessoa trocado. Pasta sem arquivo no fim (nome sem "."
    /// de verdade) vira "&lt;pasta&gt;".
    /// </summary>
    public static string Limpar(string texto, string usuario = "", string computador = "")
    {
        if (texto.Length == 0)
        {
            return texto;
        }

        // Example: " in C:\src\A.cs:line 42" becomes " (linha 42)".
        string limpo = FonteDaPilha.Replace(texto, " (linha $1)");  // antes do caminho: "in C:\...\Programa.cs" some com o resto dele
        limpo = Caminho.Replace(limpo, m =>
        {
            string achado = m.Value.TrimEnd('\\', ' ', '.');  // pasta no fim não deve virar "<arquivo.>"
            // The extension includes its dot, so 2 to 6 characters means 1 to 5 letters.
            // "D:\logs\app.txt" gives "<arquivo.txt>". A six-letter extension gives "<pasta>".
            string extensao = Path.GetExtension(achado);
            int comp = extensao.Length;
            return comp > 1 && comp <= 6
                ? "<arquivo" + extensao.ToLowerInvariant() + ">"
                : "<pasta>";
        });
        limpo = Email.Replace(limpo, "<e-mail>");

        // Nome da pessoa e da máquina dela podem ter aparecido SOLTOS em algum texto
        // que não é caminho — trocá-los em qualquer lugar é o que falta além dos caminhos.
        if (computador.Trim().Length >= 2)
        {
            // The computer is replaced before the user. With computer "ANA-PC" and user "ana", the
            // reverse order would leave "<usuário>-PC". The two-character minimum keeps a
            // one-letter name from replacing that letter everywhere.
            limpo = Regex.Replace(limpo, @"(?<![\w-])" + Regex.Escape(computador.Trim()) + @"(?![\w-])",
                                  "<computador>",
                                  RegexOptions.IgnoreCase);
        }
        if (usuario.Trim().Length >= 2)
        {
            limpo = Regex.Replace(limpo, @"(?<!\w)" + Regex.Escape(usuario.Trim()) + @"(?!\w)",
                                  "<usuário>",
                                  RegexOptions.IgnoreCase);
        }
        return limpo;
    }

    /// <summary>O erro inteiro do .NET (tipo, mensagem e as linhas do rastro) já limpo, cortado
    /// em <paramref name="maximo"/> caracteres.</summary>
    public static string DoErro(Exception ex, string usuario = "", string computador = "", int maximo = 12000)
    {
        string texto = Limpar(ex.ToString(), usuario, computador);
        // The cut comes after scrubbing, so it cannot leave part of a path unscrubbed. The result
        // can exceed maximo by the suffix.
        return texto.Length <= maximo ? texto : texto.Substring(0, maximo) + "\n… (cortado)";
    }
}
