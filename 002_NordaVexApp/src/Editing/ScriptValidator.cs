using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;

namespace NordaVex.App.Editing;

/// <summary>Um problema que o script vai causar antes de o NordaVex rodar ele.</summary>
public sealed record ScriptIssue(int Linha, string Texto, string Problema, string Sugestao = "");

/// <summary>
/// Confere <b>antes</b> se um script da página Scripts do painel anda, sem abrir desenho
/// nenhum nem mexer no que está na tela.
/// </summary>
/// <remarks>
/// O caso que existe para pegar é o da vírgula decimal. No NordaVex a vírgula separa X de Y: o
/// <c>PointInput</c> traduz <c>1,5</c> em X=1, Y=5 e a linha segue em silêncio, desenhando onde
/// nunca foi pedido.
/// </remarks>
public static class ScriptValidator
{
    /// <summary>
    /// Walks the script as the command line would read it, tracking which command is waiting for
    /// answers; returns an empty list when nothing is wrong.
    /// </summary>
    public static List<ScriptIssue> Conferir(IReadOnlyList<string> linhas)
    {
        var achados = new List<ScriptIssue>();
        // The command waiting for answers, or null when the next line is read at the top level.
        AppCommand? aberto = null;
        var esperandoTextoLivre = false;   // a próxima linha é o texto que o comando pediu
        var primeiraResposta = false;      // a primeira resposta logo depois do comando
        for (var i = 0; i < linhas.Count; i++)
        {
            var trim = linhas[i].Trim();
            var numero = i + 1;
            // A line starting with ';' is a comment: skipped without closing the open command.
            if (trim.StartsWith(';'))
            {
                continue;
            }

            if (trim.Length == 0)
            {
                // Also drops any pending free text; primeiraResposta is not cleared, but it only
                // counts while a command is open.
                aberto = null;   // Enter no vazio: o NordaVex fecha o comando
                esperandoTextoLivre = false;
                continue;
            }

            // Letra única com um comando aberto responde a pergunta dele, nunca abre comando novo.
            var seletorDeResposta = aberto is not null && trim.Length == 1 && char.IsLetter(trim[0]);
            // A known command name always opens a new command, even in the middle of another one's
            // answers, unless it is a single letter answering the open one.
            if (!seletorDeResposta && CommandRegistry.Resolve(trim) is { } comando)
            {
                // Commands that ask nothing leave nothing open, so a number on the next line is
                // flagged as loose.
                aberto = SemPerguntas.Contains(comando) ? null : comando;
                esperandoTextoLivre = aberto is not null && PedemTextoLivre.Contains(comando);
                primeiraResposta = aberto is not null;
                continue;
            }

            var comandoAberto = aberto is not null;
            // The free-text answer is taken without checking, so a line like "1,5" here is not
            // flagged as a decimal comma.
            if (esperandoTextoLivre)
            {
                esperandoTextoLivre = false;
                primeiraResposta = false;
                continue;
            }

            // The decimal-comma check comes before the point parse, because PointInput would
            // accept "1,5" as a valid point.
            if (EhPontoOuNumero(trim, aberto, primeiraResposta, out var erroDePonto))
            {
                if (erroDePonto is not null)
                {
                    achados.Add(new ScriptIssue(numero, trim, erroDePonto,
                        "No NordaVex a vírgula separa X de Y, então o decimal é ponto: 1.5"));
                }
                else if (!comandoAberto && SoNumero(trim))
                {
                    achados.Add(new ScriptIssue(numero, trim,
                        "Número solto, sem nenhum comando aberto antes.",
                        "Some depois de uma linha em branco? Ela encerra o comando anterior."));
                }
                primeiraResposta = false;
                continue;
            }

            // Opção de comando: não é comando de primeiro nível, mas responde a uma pergunta real.
            if (comandoAberto && EhOpcaoPlausivel(trim))
            {
                primeiraResposta = false;
                continue;
            }

            // Wiring commands also take a conductor spec that has digits and would otherwise fail
            // every check above.
            if ((aberto is AppCommand.Eletroduto or AppCommand.Circuito)
                && MainWindow.LerCondutores(trim) is not null)
            {
                primeiraResposta = false;
                continue;
            }

            // A scale factor in a form the point and number checks reject is still valid for
            // Escalar.
            if (aberto is AppCommand.Escalar && ScaleTool.LerFator(trim, out _))
            {
                primeiraResposta = false;
                continue;
            }

            // Anything left is reported as an unknown command, cut to 40 characters, with a
            // suggestion.
            achados.Add(new ScriptIssue(numero, trim,
                $"\"{Encurtar(trim)}\" não é um comando conhecido.", Parecido(trim)));
            primeiraResposta = false;
        }
        return achados;
    }

    /// <summary>
    /// Comandos que terminam sem perguntar nada: a linha seguinte recomeça no nível do desenho.
    /// </summary>
    private static readonly HashSet<AppCommand> SemPerguntas = new()
    {
        AppCommand.Pluvial, AppCommand.CargaTermica, AppCommand.CalculoDeGas,
        AppCommand.ZoomEstendido, AppCommand.Desfazer, AppCommand.Refazer,
        AppCommand.Orto, AppCommand.Polar, AppCommand.IrParaModelo,
        AppCommand.Ajuda, AppCommand.Medir, AppCommand.ZoomAnterior,
        AppCommand.ApagarDuplicados, AppCommand.RegerarModelo,
    };

    /// <summary>
    /// Os que pedem texto livre logo depois do comando.
    /// </summary>
    private static readonly HashSet<AppCommand> PedemTextoLivre = new()
    {
        AppCommand.Texto, AppCommand.CamadaAtual, AppCommand.Chamada, AppCommand.HachurarArea, AppCommand.Hachurar,
    };

    /// <summary>
    /// Os que esperam um número como primeira resposta.
    /// </summary>
    private static readonly HashSet<AppCommand> PrimeiraRespostaEhNumero = new()
    {
        AppCommand.Poligono, AppCommand.Offset, AppCommand.Concordancia, AppCommand.Chanfro,
        AppCommand.NuvemDeRevisao, AppCommand.Alongar, AppCommand.Galpao,
    };

    /// <summary>
    /// Se a linha é um ponto ou um número.
    /// </summary>
    private static bool EhPontoOuNumero(string linha, AppCommand? aberto, bool primeiraResposta,
        out string? erro)
    {
        erro = null;
        // Only the first answer of commands that want a number; later, "1,5" is a real point and
        // is not flagged.
        if (primeiraResposta && aberto is { } a && PrimeiraRespostaEhNumero.Contains(a) && VirgulaDecimalSuspeita(linha))
        {
            erro = $"\"{linha}\" está onde o comando espera um número, e vai ser lido como a "
                 + $"coordenada X={Antes(linha)}, Y={Depois(linha)}.";
            return true;
        }
        // The origin serves as both reference points, since only whether the line parses matters
        // here.
        if (PointInput.TryParse(linha, Point2.Origin, Point2.Origin, out _, out _))
        {
            return true;
        }
        return SoNumero(linha);
    }

    /// <summary>
    /// Opção digitada no lugar da pergunta do comando aberto: palavra curta, sem espaço nem dígito.
    /// </summary>
    private static bool EhOpcaoPlausivel(string linha)
    {
        return linha.Length <= 12 && !linha.Contains(' ')
            && !linha.Any(char.IsDigit);
    }

    /// <summary>
    /// Uma vírgula com número dos dois lados, fora de coordenada relativa ou polar — <c>1,5</c>, <c>10,0</c>.
    /// O NordaVex lê X=1 e Y=5, e a linha segue.
    /// </summary>
    private static bool VirgulaDecimalSuspeita(string linha)
    {
        // Relative '@' and polar '<' input use the comma on purpose, so they are never suspected.
        if (linha.StartsWith('@') || linha.Contains('<'))
        {
            return false;
        }
        var partes = linha.Split(',');
        // Exactly one comma with a number on each side: "1,5" is suspect, "1,5,0" is not.
        return partes.Length == 2 && SoNumero(partes[0]) && SoNumero(partes[1]);
    }

    private static string Antes(string linha) => linha.Split(',')[0].Trim();
    private static string Depois(string linha) => linha.Split(',')[1].Trim();

    /// <summary>
    /// Invariant culture, so the comma never counts as a decimal separator here: "2.5" is a number,
    /// "2,5" is not.
    /// </summary>
    private static bool SoNumero(string texto) =>
        double.TryParse(texto.Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// O mais parecido do catálogo, para quando a linha não é nada disso: pelo texto inteiro e,
    /// se nada passar, pelas três primeiras letras.
    /// </summary>
    private static string Parecido(string digitado)
    {
        var sugestoes = CommandRegistry.Sugerir(digitado, 3);
        if (sugestoes.Count > 0)
        {
            return "Você quis dizer: " + string.Join(", ", sugestoes) + "?";
        }
        // Retries with the first three letters: "PAREDX" is looked up as "PAR".
        if (digitado.Length >= 3 && CommandRegistry.Sugerir(digitado[..3], 3) is { Count: > 0 } pelaRaiz)
        {
            return "Comandos que começam parecido: " + string.Join(", ", pelaRaiz) + ".";
        }
        return "Digite AJUDA no programa para ver a lista completa.";
    }

    /// <summary>
    /// Cuts longer text to 39 characters plus an ellipsis, 40 in all.
    /// </summary>
    private static string Encurtar(string texto) =>
        texto.Length <= 40 ? texto : texto[..39] + "…";

    /// <summary>Relatório de texto dos problemas achados no script.</summary>
    public static string Relatorio(IReadOnlyList<ScriptIssue> achados, int totalDeLinhas)
    {
        var relatorio = new System.Text.StringBuilder();
        relatorio.AppendLine($"O script tem {totalDeLinhas} linha(s) e {achados.Count} problema(s):");
        relatorio.AppendLine();
        foreach (var achado in achados)
        {
            relatorio.AppendLine($"  linha {achado.Linha,4}:  {achado.Texto}");
            relatorio.AppendLine($"            {achado.Problema}");
            if (achado.Sugestao.Length > 0)
            {
                relatorio.AppendLine($"            → {achado.Sugestao}");
            }
            relatorio.AppendLine();
        }
        // Closing note that running anyway stops at the first failure, shown after the list of
        // issues.
        relatorio.AppendLine(new string('-', 70));
        relatorio.AppendLine("Rodar assim mesmo executa até onde der e para no primeiro engasgo,");
        relatorio.AppendLine("deixando o desenho pela metade. Se o script veio de uma IA, cole");
        relatorio.AppendLine("este relatório de volta nela e peça a correção.");
        return relatorio.ToString();
    }
}
