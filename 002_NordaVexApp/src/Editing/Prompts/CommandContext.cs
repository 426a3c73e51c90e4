using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using SkiaSharp;

namespace NordaVex.App.Editing.Prompts;

/// <summary>
/// Orquestra a entrada de dados durante um comando. O comando faz uma solicitação e
/// espera (<c>await GetPointAsync(...)</c>); a janela repassa os eventos do teclado e
/// do mouse e desenha o que o comando pediu. O próprio <see cref="CommandContext"/>
/// guarda o "prompt" atual (o texto opcional na barra de status).
/// </summary>
public sealed class CommandContext
{
    private readonly DrawingSession _session;

    /// <summary>
    /// Identifica o comando que está usando a entrada de dados. Cada execução de comando
    /// novo marca uma geração diferente; quando o comando termina, só desmarca o
    /// "prompt atual" se ele ainda for o dono da geração corrente. Assim um comando
    /// que terminou não apaga o prompt de um comando mais recente que já começou.
    /// </summary>
    private int _geracao;

    /// <summary>
    /// Prompt atual. O NordaVex roda um comando por vez, então um estado simples basta.<br />
    /// Quando informado, é mostrado enquanto o usuário escolher algo.<br />
    /// <para>O texto completo, como aparece na linha de comando — inclui as opções e
    /// o valor padrão <c>[Linha/Deslocamento] &lt;1,00&gt;: </c>.</para>
    /// </summary>
    public string CurrentPrompt { get; private set; } = "";

    /// <summary>
    /// A forma curta, para a barra de status: só a pergunta e o valor padrão
    /// (<c>Informe a distância &lt;1,00&gt;: </c>), sem as opções.
    /// </summary>
    public string PerguntaCurta { get; private set; } = "";

    /// <summary>As opções válidas do prompt atual (<see cref="KeywordCollection.Vazia"/> se nenhuma).</summary>
    public KeywordCollection OpcoesAtuais { get; private set; } = KeywordCollection.Vazia;

    public CommandContext(DrawingSession sessao)
    {
        _session = sessao;
    }

    public DrawingSession Session => _session;

    /// <summary>O comando lançado pela linha de comando está esperando uma entrada?</summary>
    public bool Aguardando => _aoClicar is not null || _aoDigitar is not null;

    /// <summary>
    /// Há um comando esperando um <i>ponto</i> (um clique no desenho)?
    /// </summary>
    public bool AguardandoPonto => _aoClicar is not null;

    /// <summary>Mensagem amigável para mostrar na barra de status (ex.: "Informe um valor numérico.").</summary>
    public string? Mensagem { get; private set; }

    /// <summary>Para prompts de ponto em modo relativo ("@"), o ponto de referência.</summary>
    public Point2? ReferencePoint { get; private set; }

    /// <summary>O último ponto do cursor (para desenhar o rubberband durante um prompt de ponto).</summary>
    public Point2 Cursor { get; private set; }

    /// <summary>
    /// Âncora de rastreio a levar ao parser de um ponto digitado a seguir. Um comando
    /// que sabe qual ponto o usuário está prestes a escrever preenche isto para que
    /// "@dist&lt;rumo" meça a partir do ponto rastreado, como se tivesse sido clicado.
    /// </summary>
    public Point2? AncoraDeRastreio { get; set; }

    /// <summary>Desenho auxiliar sobre o canvas (rubberband), em coordenadas de mundo.</summary>
    public System.Action<SKCanvas, SKPaint>? Preview { get; private set; }

    /// <summary>True quando o comando pediu a seleção de objetos (modo de seleção interativo).</summary>
    public bool SelecionandoObjetos { get; private set; }

    public event System.Action? Mudou;

    // O que acontecerá em função do próximo evento de entrada. Como o NordaVex roda um
    // comando por vez, basta um conjunto de "tratadores" avulsos (sem estado global).
    private System.Action<Point2>? _aoClicar;        // recebe o ponto de mundo do clique
    private System.Action<Point2>? _aoMover;         // recebe o ponto de mundo do cursor (hover)
    private System.Func<string, bool>? _aoDigitar;   // recebe o texto digitado; devolve true se foi aceito
    private System.Action? _aoConfirmar;             // Enter sem digitar nada
    private System.Action? _aoCancelar;              // Esc

    /// <summary>
    /// "Espaço" pedido durante um prompt de ponto. Só faz algo quando o comando o pediu
    /// (<see cref="PointPromptOptions.AoEspaco"/>).
    /// </summary>
    private System.Action? _espaco;

    /// <summary>Pede o próximo ponto. O resultado sai quando o usuário clica, digita ou cancela.</summary>
    public Task<PromptPointResult> GetPointAsync(PointPromptOptions opcoes)
    {
        var espera = NovaEspera<PromptPointResult>();
        Preparar(opcoes, opcoes.BasePoint);
        var desenhar = opcoes.Previa;
        // The wrapper reads Cursor each time it draws, so the preview follows the mouse without
        // being rebuilt. The caller's delegate gets that position as its third argument.
        Preview = desenhar is null ? null : (canvas, traco) => desenhar(canvas, traco, Cursor);
        _espaco = opcoes.AoEspaco;

        // The clicked point is returned as a world point with no UCS conversion. Only typed input
        // goes through the user coordinate system below.
        _aoClicar = p => Concluir(espera, new(PromptStatus.OK, p));
        _aoDigitar = texto =>
        {
            // As opções do prompt valem antes mesmo de interpretar o texto como ponto.
            if (opcoes.Palavras.TryMatch(texto, out var palavra))
            {
                Concluir(espera, new(PromptStatus.Keyword, default, palavra));
                return true;
            }

            // O chamador pode tratar a entrada antes do parser de ponto.
            if (opcoes.AoDigitar is { } tratar && tratar(texto))
            {
                Concluir(espera, new(PromptStatus.Handled, default, null));
                return true;
            }

            // Com um sistema de coordenadas do usuário ativo, o parser trabalha nele
            // e o ponto obtido volta para o mundo.
            var sistema = _session.Ucs;
            // With a user coordinate system active, the base point, cursor and tracking anchor are
            // all moved into it. That way "@dx,dy" and "dist<angle" are measured in the axes the
            // user sees.
            bool usa = !sistema.EhMundo;
            var apoio = usa && opcoes.BasePoint is { } b ? sistema.ParaSistema(b) : opcoes.BasePoint;
            var proprio = usa ? sistema.ParaSistema(Cursor) : Cursor;
            var ancora = usa && AncoraDeRastreio is { } a ? sistema.ParaSistema(a) : AncoraDeRastreio;

            if (PointInput.TryParse(texto, apoio, proprio, out var r, out var aviso, ancora))
            {
                // The point goes back to world coordinates only when it is accepted. A point that
                // came with a warning is not used.
                if (usa && aviso is null) r = r with { Point = sistema.ParaMundo(r.Point) };
                // A warning still returns true, so the text counts as consumed. The prompt stays
                // open and waits for another answer.
                if (aviso is not null) Avisar(aviso);          // um valor ficou fora de faixa, mas houve uso ali
                else Concluir(espera, new(PromptStatus.OK, r.Point));
                return true;
            }
            // When parsing fails with no warning, Avisar(null) clears any earlier message.
            // Returning false tells the command bar the text was rejected.
            Avisar(aviso);
            return false;
        };
        // Empty Enter on a point prompt means "no point" (None). RunLegacyToolAsync turns that
        // into a commit.
        _aoConfirmar = () => Concluir(espera, new(PromptStatus.None));
        _aoCancelar = () => Concluir(espera, new(PromptStatus.Cancel));

        Mudou?.Invoke();
        return espera.Task;
    }

    /// <summary>Pede uma distância/valor numérico. Avisa e tenta de novo se o texto for inválido.</summary>
    public Task<PromptDistanceResult> GetDistanceAsync(DistancePromptOptions opcoes)
    {
        var espera = NovaEspera<PromptDistanceResult>();
        // This fills Padrao on the options object the caller passed in, and only if the caller
        // left it null. For example, Sugestao 3.6 shows as "<3,6>". It must run before Preparar,
        // which formats the prompt text from Padrao.
        if (opcoes.Sugestao is { } mostrar && opcoes.Padrao is null)
            opcoes.Padrao = NumeroPt.Texto(mostrar);              // o valor que "Enter" confirma
        Preparar(opcoes, opcoes.BasePoint);

        // Clicks are only answered when there is a base point to measure from. Without one,
        // _aoClicar stays null and AguardandoPonto is false.
        if (opcoes.BasePoint is { } apoio)
            _aoClicar = p => Concluir(espera, new(PromptStatus.OK, apoio.DistanceTo(p)));

        _aoDigitar = texto =>
        {
            if (opcoes.Palavras.TryMatch(texto, out var palavra))
            {
                Concluir(espera, new(PromptStatus.Keyword, 0, palavra));
                return true;
            }
            if (!TentarNumero(texto, out var valor))
            {
                Avisar("Valor inválido. Use números, com vírgula decimal (ex.: 12,5).");
                return false;
            }
            // SomentePositivo is true by default, so 0 and negative values are rejected and the
            // prompt waits again.
            if (opcoes.SomentePositivo && valor <= 0)
            {
                Avisar("O valor precisa ser maior que zero.");
                return false;
            }
            Concluir(espera, new(PromptStatus.OK, valor));
            return true;
        };
        _aoConfirmar = () =>
        {
            // Enter returns the numeric Sugestao, not the Padrao text. With no Sugestao it returns
            // None even if a Padrao is shown.
            if (opcoes.Sugestao is { } padrao) Concluir(espera, new(PromptStatus.OK, padrao));
            else Concluir(espera, new(PromptStatus.None));
        };
        _aoCancelar = () => Concluir(espera, new(PromptStatus.Cancel));

        Mudou?.Invoke();
        return espera.Task;
    }

    /// <summary>Pede um texto (ex.: um nome de camada).</summary>
    public Task<PromptStringResult> GetStringAsync(StringPromptOptions opcoes)
    {
        var espera = NovaEspera<PromptStringResult>();
        Preparar(opcoes);

        _aoDigitar = texto =>
        {
            // Any text is accepted here. A text that matches a keyword trigger, or a unique prefix
            // of a keyword name, comes back as Keyword with an empty string value.
            if (opcoes.Palavras.TryMatch(texto, out var palavra))
                Concluir(espera, new(PromptStatus.Keyword, "", palavra));
            else
                Concluir(espera, new(PromptStatus.OK, texto));
            return true;
        };
        _aoConfirmar = () =>
        {
            // PermiteVazio is checked first. When it is set, empty Enter returns "" even if a
            // Padrao exists.
            if (opcoes.PermiteVazio) Concluir(espera, new(PromptStatus.OK, ""));
            else if (opcoes.Padrao is { } padrao) Concluir(espera, new(PromptStatus.OK, padrao));
            else Concluir(espera, new(PromptStatus.None));
        };
        _aoCancelar = () => Concluir(espera, new(PromptStatus.Cancel));

        Mudou?.Invoke();
        return espera.Task;
    }

    /// <summary>
    /// Pede uma seleção de objetos. Em vez de uma caixa de diálogo modal, o comando entra em
    /// modo de seleção: cliques na prancheta (ou a caixa de seleção arrastada) acrescentam à
    /// seleção corrente, e <c>Enter</c> confirma. "T", "TUDO" ou "ALL" selecionam todos os
    /// objetos de camadas visíveis e desbloqueadas.
    /// </summary>
    public Task<PromptSelectionResult> GetSelectionAsync(SelectionPromptOptions opcoes)
    {
        // Se já há objetos selecionados (ex.: PICKFIRST ligado), retorna de imediato,
        // passando só pelo filtro do chamador.
        if (opcoes.AceitaSelecaoPrevia)
        {
            // When this shortcut returns early, no handlers are installed and the prompt text is
            // left unchanged. The command gets its answer without waiting.
            var salva = _session.Selection.Where(e => opcoes.Filtro?.Invoke(e) ?? true)
                               // Monta a lista aqui: se entregasse a da seleção viva e outro
                               // comando a trocasse antes do desenho, mudaria de tamanho no meio.
                               .ToList();
            if (salva.Count > 0)
                return Task.FromResult(new PromptSelectionResult(PromptStatus.OK, salva));
        }

        var espera = NovaEspera<PromptSelectionResult>();
        Preparar(opcoes);
        // This is set after Preparar, because Preparar always resets it to false.
        SelecionandoObjetos = true;

        void Concluir2(PromptStatus status, IReadOnlyList<Entity> itens, string? chave = null)
        {
            // The flag is cleared before Concluir completes the task. A command continuing from
            // the await will then see selection mode already off.
            SelecionandoObjetos = false;
            Concluir(espera, new(status, itens, chave));
        }

        _aoDigitar = texto =>
        {
            if (opcoes.Palavras.TryMatch(texto, out var palavra))
            {
                Concluir2(PromptStatus.Keyword, Array.Empty<Entity>(), palavra);
                return true;
            }
            var t = TextNormalizer.Normalizar(texto);
            // This check runs after the keyword match, so a prompt option triggered by "T" takes
            // precedence. The command replaces the current selection instead of adding to it, and
            // the prompt stays open until Enter.
            if (t is "T" or "TUDO" or "ALL")
            {
                _session.Selection.Clear();
                _session.Selection.AddRange(_session.Document.Entities.Where(e => e.Layer.IsVisible && !e.Layer.IsLocked));
                Avisar($"{_session.Selection.Count} objetos selecionados. Enter para seguir.");
                return true;
            }
            return false;
        };
        _aoConfirmar = () =>
        {
            var itens = _session.Selection.Where(e => opcoes.Filtro?.Invoke(e) ?? true)
                                         .ToList();
            // If nothing in the selection passes the filter, the result is None, not OK with an
            // empty list.
            Concluir2(itens.Count > 0 ? PromptStatus.OK : PromptStatus.None, itens);
        };
        _aoCancelar = () => Concluir2(PromptStatus.Cancel, Array.Empty<Entity>());

        Mudou?.Invoke();
        return espera.Task;
    }

    /// <summary>
    /// Avisa ao prompt de seleção que a lista de entidades mudou (cliques e caixas fazem isso
    /// pela janela). Atualiza a mensagem — "N objeto(s) selecionado(s)..." — pra
    /// realimentar quem está escolhendo; fora do prompt de seleção, não faz nada.
    /// </summary>
    public void SelecaoMudou()
    {
        // Outside a selection prompt the message is left alone, so another prompt's warning is not
        // overwritten.
        if (!SelecionandoObjetos) return;
        int n = _session.Selection.Count;
        Avisar(n == 0 ? "Selecione objetos (Enter encerra, Esc cancela):"
                      : $"{n} objeto(s) selecionado(s). Continue escolhendo ou tecle Enter:");
    }

    /// <summary>
    /// Camada de compatibilidade: dirige a ferramenta legada (máquina de estados) através do
    /// <see cref="CommandContext"/>, traduzindo cada prompt da ferramenta em uma chamada
    /// <c>await GetPointAsync(...)</c>. O loop para assim que <c>Finished</c> vira
    /// <see langword="true"/> (commit) ou quando o usuário cancela.
    /// </summary>
    public async Task<bool> RunLegacyToolAsync(Tool ferramenta)
    {
        // Cada comando que entra por aqui toma uma geração nova. Quando termina, o
        // "prompt atual" só é limpo se ele ainda for o dono da geração corrente —
        // evitando que um comando antigo apague o prompt de um comando mais
        // novo que já tinha começado.
        var minhaGeracao = ++_geracao;
        // GetPointAsync replaces this Preview on every pass with the Previa wrapper. The Hover
        // handler, though, survives across the prompts because Preparar never clears _aoMover.
        Preview = ferramenta.DrawPreview;
        _aoMover = ferramenta.Hover;
        try
        {
            while (!ferramenta.Finished)
            {
                // A new options object is built on each pass, so changes to the tool's message,
                // reference point and options show up in the next question. Mensagem takes
                // precedence over Prompt when it is set.
                var opcoes = new PointPromptOptions(ferramenta.Mensagem ?? ferramenta.Prompt)
                {
                    BasePoint = ferramenta.ReferencePoint,
                    Palavras = ferramenta.Opcoes,
                    Previa = (canvas, traco, _) => ferramenta.DrawPreview(canvas, traco),
                    AoDigitar = ferramenta.Digitar,
                };
                var resultado = await GetPointAsync(opcoes);

                switch (resultado.Status)
                {
                    // The order matters: OK feeds a point, Keyword applies the option, and None
                    // commits. The loop ends only when the tool reports Finished or the user
                    // cancels.
                    case PromptStatus.OK: ferramenta.Click(resultado.Point); break;
                    case PromptStatus.Keyword: ferramenta.AplicarOpcao(resultado.Keyword!); break;
                    case PromptStatus.None: ferramenta.Commit(); break;
                    case PromptStatus.Cancel:
                        ferramenta.Cancel();
                        return false;
                    case PromptStatus.Handled:
                        break;   // o tratador de digitação já aplicou o que o texto pedia
                }
            }
            return true;
        }
        finally
        {
            // If Abandonar or a newer command has advanced the generation, this cleanup is
            // skipped. Skipping it keeps the newer command's preview and prompt on screen.
            if (_geracao == minhaGeracao)
            {
                Preview = null;
                _aoMover = null;
                CurrentPrompt = "";
                PerguntaCurta = "";    // sem isso o rodapé continuava mostrando o prompt do último comando
            }
        }
    }

    /// <summary>
    /// Devolve <see langword="true"/> se a geração informada ainda é a geração corrente. Útil para
    /// quem entrou num prompt e quer saber se outro comando já tomou a entrada.
    /// </summary>
    public bool EhAGeracaoAtual(int geracao) => _geracao == geracao;

    /// <summary>A geração corrente — usada por quem captura o estado antes de abrir um prompt e o compara depois.</summary>
    public int Geracao => _geracao;

    /// <summary>Chamado pela janela quando o usuário clica em um ponto do mapa (em coordenadas de mundo).</summary>
    public void OnClick(Point2 ponto)
    {
        // Cursor is updated before the handler runs, so a preview drawn in response already shows
        // the clicked point.
        Cursor = ponto;
        _aoClicar?.Invoke(ponto);
    }

    /// <summary>Chamado pela janela quando o cursor passa por cima do mapa (em coordenadas de mundo).</summary>
    public void OnHover(Point2 ponto)
    {
        Cursor = ponto;
        _aoMover?.Invoke(ponto);
    }

    /// <summary>A seleção atual do desenho, como o comando a encontrou.</summary>
    public Task<IReadOnlyList<Entity>> Selection() => Task.FromResult<IReadOnlyList<Entity>>(_session.Selection.ToList());

    /// <summary>Roda um comando de edição no desenho, dentro da transação do comando.</summary>
    public Task Command(DrawingCommand comando)
    {
        _session.Run(comando);
        return Task.CompletedTask;
    }

    /// <summary>Uma pergunta de texto "COMANDO: pergunta &lt;padrão&gt;"; Enter vazio devolve o padrão, Esc devolve null.</summary>
    public async Task<string?> PerguntarAsync(string comando, string pergunta, string padrao)
    {
        var r = await GetStringAsync(new StringPromptOptions($"{comando}: {pergunta}") { Padrao = padrao, PermiteVazio = true });
        if (r.Status is PromptStatus.Cancel) return null;
        return r.Status == PromptStatus.OK && r.Text.Trim().Length > 0 ? r.Text.Trim() : padrao;
    }

    /// <summary>Chamado pela barra de comando quando o usuário digita um texto e dá Enter. Devolve true se era uma opção/valor válido.</summary>
    public bool OnText(string texto) => _aoDigitar?.Invoke(texto) ?? false;

    /// <summary>Chamado quando o usuário aperta Enter <i>vazio</i> (sem texto).</summary>
    public void OnEnter() => _aoConfirmar?.Invoke();

    /// <summary>Chamado quando o usuário aperta Esc.</summary>
    public void OnEscape() => _aoCancelar?.Invoke();

    /// <summary>Espaço num prompt de ponto — ver <see cref="_espaco"/>. Devolve se havia algo a fazer.</summary>
    public bool TratarEspaco()
    {
        // This returns false when the current point prompt did not ask for a Space action.
        // Preparar clears it for every new prompt.
        if (_espaco is not { } a) return false;
        a();
        return true;
    }

    /// <summary>
    /// Abandona o prompt atual. Use quando outra coisa assumiu a entrada de dados.
    ///
    /// Efeitos:
    /// <list type="bullet">
    /// <item><c>_geracao + 1</c> — o <c>finally</c> do <c>RunLegacyToolAsync</c> antigo não limpa <c>CurrentPrompt</c>/<c>Preview</c> (vê outra geração).</item>
    /// <item>Dispara o cancelamento do prompt pendente uma única vez.</item>
    /// <item>Limpa os tratadores, a menos que o cancelamento já os tenha trocado.</item>
    /// <item>Limpa <c>Preview</c>, <c>_aoMover</c>, o prompt e as opções antes do <c>Mudou?.Invoke()</c>, para o próximo comando partir limpo.</item>
    /// </list>
    /// </summary>
    public void Abandonar()
    {
        // Avança a geração PRIMEIRO: qualquer `finally` antigo de RunLegacyToolAsync passa a
        // achar `_geracao != minhaGeracao`, então não derruba o Preview/Prompt do novo comando.
        _geracao++;

        // Guarda os tratadores para saber se o cancelamento os trocou.
        var clicarAntigo = _aoClicar;
        // The handlers are copied so that, after the cancel below, we can tell whether it replaced
        // or cleared them.
        var digitarAntigo = _aoDigitar;
        var confirmarAntigo = _aoConfirmar;
        var cancelarAntigo = _aoCancelar;

        // Se o cancelamento recriou ou limpou os tratadores, não mexemos neles de novo.
        _aoCancelar?.Invoke();
        // Cancelling normally goes through Concluir, which clears the handlers. A command resuming
        // from its await may then install a new prompt's handlers, and those must not be wiped.
        // The cleanup below runs only when the cancel changed nothing.
        if (ReferenceEquals(_aoClicar, clicarAntigo) &&
            ReferenceEquals(_aoDigitar, digitarAntigo) &&
            ReferenceEquals(_aoConfirmar, confirmarAntigo) &&
            ReferenceEquals(_aoCancelar, cancelarAntigo))
        {
            LimparTratadores();
        }

        // Every field Preparar sets is reset here before the one Mudou notification, so listeners
        // never see a half-cleared state.
        SelecionandoObjetos = false;
        Preview = null;
        _aoMover = null;
        CurrentPrompt = "";
        PerguntaCurta = "";
        OpcoesAtuais = KeywordCollection.Vazia;

        Mudou?.Invoke();
    }

    /// <summary>
    /// With default options, TrySetResult runs the awaiting command's continuation synchronously,
    /// inside the call.
    /// </summary>
    private static TaskCompletionSource<T> NovaEspera<T>() => new();

    private void Preparar(PromptOptions opcoes, Point2? apoio = null)
    {
        LimparTratadores();
        Mensagem = null;
        ReferencePoint = apoio;
        OpcoesAtuais = opcoes.Palavras;
        SelecionandoObjetos = false;
        CurrentPrompt = opcoes.FormatarPrompt();
        PerguntaCurta = opcoes.FormatarPerguntaCurta();
        Preview = null;
        _espaco = null;
    }

    private void Concluir<T>(TaskCompletionSource<T> espera, T resultado)
    {
        // The handlers are cleared before the result is set. Because the continuation runs inline,
        // the command may open its next prompt inside TrySetResult, and clearing afterwards would
        // erase that prompt's handlers.
        LimparTratadores();
        espera.TrySetResult(resultado);
    }

    private void LimparTratadores()
    {
        _aoClicar = null;
        _aoDigitar = null;
        _aoConfirmar = null;
        _aoCancelar = null;
    }

    private void Avisar(string? texto)
    {
        // A null text clears the message. Every call notifies listeners, even when the text did
        // not change.
        Mensagem = texto;
        Mudou?.Invoke();
    }

    /// <summary>
    /// O número que a linha de comando espera: lido de forma invariante, aceitando vírgula
    /// ou ponto como separador decimal — <c>2,11</c> é 2,11.
    /// </summary>
    private static bool TentarNumero(string texto, out double valor) =>
        double.TryParse(texto.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out valor);
}
