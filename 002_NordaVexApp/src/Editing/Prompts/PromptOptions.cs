using System;
using System.Text;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using SkiaSharp;

namespace NordaVex.App.Editing.Prompts;

public abstract class PromptOptions
{
    protected PromptOptions(string mensagem) => Mensagem = mensagem;

    public string Mensagem { get; set; }
    public KeywordCollection Palavras { get; set; } = KeywordCollection.Vazia;
    public string? Padrao { get; set; }

    /// <summary>
    /// Texto do prompt completo: <c>Mensagem [Opção1/Opção2] &lt;Padrão&gt;:</c>.<br />
    /// <para>Marcar o padrão com <c>&lt;</c>…<c>&gt;</c> mostra ao usuário o valor que
    /// <c>Enter</c> confirma, como no AutoCAD / NanoCAD.</para>
    /// </summary>
    public string FormatarPrompt()
    {
        // Trailing spaces and colons are trimmed so the single colon appended at the end is not
        // doubled. For example, "Informe a distância:" with Padrao "1,00" gives "Informe a
        // distância <1,00>:".
        var sb = new StringBuilder(Mensagem.TrimEnd(' ', ':'));
        var opcoes = Palavras.Formatar();
        if (opcoes.Length > 0) sb.Append(' ').Append(opcoes);
        // An empty or null Padrao adds no "<>" part.
        if (!string.IsNullOrEmpty(Padrao)) sb.Append(" <").Append(Padrao).Append('>');
        return sb.Append(':').ToString();
    }

    /// <summary>
    /// A mesma pergunta, <b>sem</b> as opções — <c>Informe a distância &lt;1,00&gt;:</c>.<br />
    /// Para a barra de status; a linha de comando continua com <see cref="FormatarPrompt"/>,
    /// onde as opções entram.
    /// </summary>
    public string FormatarPerguntaCurta()
    {
        // The trimming here matches FormatarPrompt, so the status bar and command line end in the
        // same way.
        var sb = new StringBuilder(Mensagem.TrimEnd(' ', ':'));
        if (!string.IsNullOrEmpty(Padrao)) sb.Append(" <").Append(Padrao).Append('>');
        return sb.Append(':').ToString();
    }
}

public sealed class PointPromptOptions : PromptOptions
{
    public PointPromptOptions(string mensagem) : base(mensagem) { }

    /// <summary>O ponto de referência para o modo relativo (<c>@dx,dy</c> ou <c>@dist&lt;ângulo</c>).</summary>
    public Point2? BasePoint { get; set; }

    /// <summary>Desenho auxiliar, que recebe o ponto atual do cursor.</summary>
    public Action<SKCanvas, SKPaint, Point2>? Previa { get; set; }

    /// <summary>
    /// Chamado quando o usuário aperta Espaço no prompt (atalho pra uma ação extra do comando).
    /// </summary>
    public Action? AoEspaco { get; set; }

    /// <summary>
    /// Hook de digitação crua, consultado ANTES de o texto virar uma coordenada:
    /// devolvendo <see langword="true"/>, o parser de pontos nem vê o que foi
    /// digitado e o prompt segue.
    /// </summary>
    public Func<string, bool>? AoDigitar { get; set; }
}

public sealed class DistancePromptOptions : PromptOptions
{
    public DistancePromptOptions(string mensagem) : base(mensagem) { }

    /// <summary>Ponto-base — quando preenchido, um clique devolve a distância entre ele e o ponto clicado.</summary>
    public Point2? BasePoint { get; set; }

    /// <summary>
    /// Valor que mostramos como padrão <b>e</b> que <c>Enter</c> vazio devolve.
    /// Definir isto sem tocar em <see cref="PromptOptions.Padrao"/> formata sozinho no pt-BR
    /// (<c>3,6</c>).
    /// </summary>
    public double? Sugestao { get; set; }

    /// <summary>Bloqueia <c>0</c> e negativos?</summary>
    public bool SomentePositivo { get; set; } = true;
}

public sealed class StringPromptOptions : PromptOptions
{
    public StringPromptOptions(string mensagem) : base(mensagem) { }

    /// <summary>Permite Enter em branco e devolve string vazia (em vez de usar o padrão ou encerrar)?</summary>
    public bool PermiteVazio { get; set; }
}

public sealed class SelectionPromptOptions : PromptOptions
{
    public SelectionPromptOptions(string mensagem = "Selecione objetos") : base(mensagem) { }

    /// <summary>
    /// A null filter accepts every entity. The filter applies both to a selection made before the
    /// command and to the one confirmed with Enter.
    /// </summary>
    public Func<Core.Model.Entity, bool>? Filtro { get; set; }

    /// <summary>
    /// Quando <c>true</c>, aceita a seleção corrente do Selection sem prompting se já houver
    /// pelo menos um objeto (ex.: PICKFIRST ligado e o usuário clicou antes do comando).
    /// </summary>
    public bool AceitaSelecaoPrevia { get; set; } = true;
}

/// <summary>Número na forma literal do comando — a que o prompt oferece e se redigita.</summary>
internal static class NumeroPt
{
    /// <summary>
    /// O valor formatado em pt-BR (com vírgula), independente da cultura corrente,
    /// com no máximo duas casas decimais.
    /// </summary>
    public static string Texto(double valor) => valor.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
}
