using System.IO;
using System.Text.RegularExpressions;

namespace NordaVex.App.Editing;

// Um comando visto por inteiro: o que faz, onde mora, como chama (atalho e apelidos), quais perguntas o manual tira dele e em que plano vale.
public sealed record PaginaDeAjuda(AppCommand Comando, string Nome, string Onde, string Dica, string Digitar, string Perguntas, bool AbreJanela, string Plano);

// Junta o que já estava espalhado: o manual embutido (as perguntas e o "abre uma janela"), a faixa de opções (onde mora e a dica do botão),
// o catálogo de comandos (atalho e apelidos) e o plano de cada comando.
public static class AjudaDosComandos
{
    private static Dictionary<AppCommand, string>? _perguntas;
    private static HashSet<AppCommand>? _abremJanela;

    public static PaginaDeAjuda? Pagina(AppCommand comando)
    {
        var achado = Achar(comando);
        // Commands that have no button on the ribbon get no help page at all, even if the manual
        // mentions them.
        if (achado is not { } a) return null;
        Carregar();

        // The contextual test comes first, so a contextual tab is never described as a menu path.
        string onde = a.Aba.Contextual ? $"aba contextual {a.Aba.Titulo} → {a.Grupo.Titulo} (aparece com a seleção)"
            : a.Aba.SoNoMenu || a.Botao.SoNoMenu ? "menu ☰ → " + a.Aba.Titulo + " → " + a.Grupo.Titulo
            : "faixa de opções → aba " + a.Aba.Titulo + " → " + a.Grupo.Titulo;

        string atalho = CommandRegistry.AtalhoDe(comando) ?? "";
        // Os apelidos desta linha (chamam o mesmo comando), sem repetir o atalho.
        string[] apelidos = (CommandRegistry.Listar().FirstOrDefault(x => x.Comando == comando).Apelidos ?? "")
            .Split(", ", StringSplitOptions.RemoveEmptyEntries).Where(x => x != atalho).ToArray();
        // Aliases are shown only alongside a shortcut; with no shortcut the typing line is empty.
        string digitar = atalho.Length == 0 ? "" : apelidos.Length == 0 ? atalho : atalho + "  (ou " + string.Join(", ", apelidos) + ")";

        return new PaginaDeAjuda(comando, a.Botao.Rotulo, onde, a.Botao.Dica, digitar,
            _perguntas is not null && _perguntas.TryGetValue(comando, out var p) ? p : "",
            _abremJanela!.Contains(comando), Plano(comando));
    }

    // A primeira aba, grupo e botão da faixa que tem o comando — algum comando pode aparecer em mais de uma aba (contextuais).
    internal static (AbaDaFaixa Aba, GrupoDaFaixa Grupo, BotaoDaFaixa Botao)? Achar(AppCommand comando)
    {
        foreach (var aba in FaixaDeOpcoes.Abas)
            foreach (var grupo in aba.Grupos)
                foreach (var botao in grupo.Botoes)
                    if (botao.Comando == comando) return (aba, grupo, botao);
        return null;
    }

    // Em que plano o comando vale: livre (leitura), só na licença interna (sistema de gestão) ou o módulo de venda que o libera.
    private static string Plano(AppCommand comando)
    {
        var p = PlanosDosComandos.De(comando);
        if (p is null) return "";
        return p.Natureza switch
        {
            NaturezaDoComando.Leitura => "livre em qualquer plano, inclusive no Visualizador grátis",
            NaturezaDoComando.Erp => "só na licença interna da Obralar (fala com o sistema de gestão dela)",
            _ => "edita: faz parte do " + NordaVex.Core.Licenca.ModulosDeVenda.Nome(p.Modulo),
        };
    }

    // O manual (NordaVex.IA.md) vem embutido no assembly como recurso; sem ele, o texto fica vazio.
    internal static string ManualEmbutido()
    {
        using var fluxo = typeof(AjudaDosComandos).Assembly.GetManifestResourceStream("NordaVex.IA.md");
        // A missing resource gives an empty manual, which leaves every page without questions and
        // with no command marked as opening a window.
        return fluxo is null ? "" : new StreamReader(fluxo).ReadToEnd();
    }

    private static void Carregar()
    {
        // The manual is parsed on first use only and cached; the two fields are assigned together
        // and are not guarded against concurrent first calls.
        if (_perguntas is not null) return;
        (_perguntas, _abremJanela) = Ler(ManualEmbutido());
    }

    // Lê o manual linha a linha: nas seções cujo título diz "NÃO servem em script", os rodapés só de `COMANDO` · `COMANDO` dizem quais abrem
    // janela; fora delas, as linhas da tabela (| `A`, `B` | ... |) e os trechos `COMANDO` (texto) dão as perguntas de cada comando.
    internal static (Dictionary<AppCommand, string> Perguntas, HashSet<AppCommand> AbremJanela) Ler(string manual)
    {
        var perguntas = new Dictionary<AppCommand, string>();
        var abremJanela = new HashSet<AppCommand>();
        var soPorJanela = false; // o título da seção diz se os comandos dela não servem em script
        foreach (var linha in manual.Replace("\r\n", "\n").Split('\n'))
        {
            var l = linha.TrimEnd();
            // Every "## " heading resets the flag, so a section's window-only mode lasts only
            // until the next heading.
            if (l.StartsWith("## ", StringComparison.Ordinal)) soPorJanela = l.Contains("NÃO servem em script", StringComparison.Ordinal);
            if (soPorJanela)
            {
                // Only lines made entirely of backticked codes, optionally separated by "·", count
                // as a footer; a code inside prose is ignored here.
                if (Regex.IsMatch(l, @"^\s*(`[A-Z0-9]+`\s*·?\s*)+$")) // rodapé "`A` · `B` · `C`"
                    foreach (Match m in Regex.Matches(l, @"`([A-Z0-9]+)`"))
                        if (CommandRegistry.Resolve(m.Groups[1].Value) is { } c) abremJanela.Add(c);
            }
            else if (l.StartsWith("| `", StringComparison.Ordinal)) // linha da tabela: | `A`, `B` | execução | resposta |
            {
                // Only the first column holds the command codes; the remaining columns are joined
                // back with "|" as the answer text.
                var colunas = l.Trim('|').Split('|');
                if (colunas.Length >= 2)
                {
                    var resposta = Limpar(string.Join("|", colunas.Skip(1)));
                    foreach (Match m in Regex.Matches(colunas[0], @"`([A-Z0-9]+)`"))
                        if (CommandRegistry.Resolve(m.Groups[1].Value) is { } c) perguntas.TryAdd(c, resposta);
                }
            }
            else // texto corrido: `A` (uma frase), `B` (outra)
            {
                // The text in parentheses may contain one level of nested parentheses, so "`A`
                // (area (m²) of the wall)" keeps the whole phrase.
                foreach (Match m in Regex.Matches(l, @"`([A-Z0-9]+)`\s*\(([^()]*(?:\([^()]*\)[^()]*)*)\)"))
                    if (CommandRegistry.Resolve(m.Groups[1].Value) is { } c) perguntas.TryAdd(c, Limpar(m.Groups[2].Value));
            }
        }
        return (perguntas, abremJanela);
    }

    /// <summary>
    /// Bold markers and backticks are removed and runs of whitespace become a single space.
    /// </summary>
    private static string Limpar(string texto) => Regex.Replace(texto.Replace("**", "").Replace("`", ""), @"\s+", " ").Trim();
}
