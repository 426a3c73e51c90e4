/*
 * Runs the free-structure AI assistant window step. The user's request, with any images (each
 * reduced and re-encoded as JPEG), goes to a lazily built copilot whose tool calls edit a session
 * draft. The draft stays separate from the editor model and is shown dashed as the editor's
 * proposal until Apply or Discard. Every state change rebuilds the panel through AgendarRemontar,
 * so the UI is always redrawn from the fields. Test-only members drive the same private paths
 * without clicks, and a test language model can stand in for the key-based client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.Ai;
using NordaVex.App.Structural.Formularios;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using SkiaSharp;
using UiDialogos = NordaVex.App.Dialogs.Dialogos;

namespace NordaVex.App.Structural.Livre;

/// <summary>
/// Janela da estrutura livre: o assistente de IA monta num rascunho, que aparece tracejado no desenho e só entra no
/// modelo quando o usuário clica Aplicar.
/// </summary>
public partial class JanelaEstruturaLivre : Window
{
    private int _geracaoDoCalculo;
    private bool _calculando;

    /// <summary>O rascunho em que a IA trabalha: <c>null</c> até a primeira pergunta.</summary>
    private SessaoDaEstruturaLivre? _sessaoIa;

    /// <summary>
    /// Built on demand by MontarIa and cached. ConfigurarIaLivre sets it back to null so that the
    /// next question builds a new copilot with the newly chosen model.
    /// </summary>
    private Copiloto? _copilotoIa;

    /// <summary>O cliente do copiloto, quando a chave veio das configurações deste programa (<see cref="MontarIa"/>).</summary>
    private ClienteClaude? _clienteIaLivre;
    /// <summary>
    /// True while a question is in flight. PerguntarAIa refuses a second question while it is set,
    /// and the panel disables the request box and shows the Interromper button.
    /// </summary>
    private bool _iaPensando;
    /// <summary>
    /// Each question gets a new source, and the previous one is disposed first. The Interromper
    /// button cancels it, which surfaces in PerguntarAIa as OperationCanceledException.
    /// </summary>
    private CancellationTokenSource? _cancelarIaLivre;

    private IReadOnlyList<ProblemaDaEstrutura>? _diagnostico;
    private string? _diagnosticoDe;
    private bool _diagnosticando;
    private IReadOnlyList<SugestaoLivreTestada>? _sugestoesLivres;
    private string? _sugestoesDe;
    private bool _testandoSugestoes;

    /// <summary>
    /// Rebuilds the whole Assistant panel into Destino from the current fields: the pending
    /// proposal, the conversation, the request box, the attachments, the buttons and the model and
    /// usage line. Nothing here is updated in place; handlers change fields and call
    /// AgendarRemontar.
    /// </summary>
    private void MontarAssistente()
    {
        Titulo("Assistente (IA)");
        Explicacao("Descreva o que quer calcular (\"um pergolado de 4 × 6 m com telha de policarbonato\"), anexe uma foto "
            + "ou um croqui, ou peça para mudar a estrutura aberta. A IA monta num RASCUNHO: ele aparece tracejado no "
            + "desenho, e só entra no modelo quando você clica Aplicar — de uma vez, desfazível com Ctrl+Z.");
        // With neither a test model nor a stored key, only the warning and the configuration
        // button are shown, and the method returns early.
        if (!TemIa)
        {
            Alerta("A IA precisa de uma chave da API da Anthropic. Todo o resto do RaltaVik funciona sem ela — inclusive "
                + "o diagnóstico e as sugestões testadas da etapa Revisar.");
            Botao("Configurar a IA…", ConfigurarIaLivre);
            return;
        }
        // The proposal block appears only when a session exists and its draft differs from the
        // model. The pattern also binds the session to s. Example text: "Rascunho: 12 nós e 20
        // barras (no modelo: 8 e 14), calculado: PASSA."
        if (_sessaoIa is { Mudou: true } s)
        {
            Subtitulo("Proposta da IA");
            Alerta($"Rascunho: {s.Rascunho.Nos.Count} nós e {s.Rascunho.Barras.Count} barras "
                + $"(no modelo: {s.Original.Nos.Count} e {s.Original.Barras.Count})"
                + (s.Calculo == null ? ", ainda não calculado." : s.Calculo.Passa ? ", calculado: PASSA." : ", calculado: NÃO PASSA."));
            // The two buttons go into this WrapPanel, passed as Botao's last argument, so they
            // share one row instead of stacking in Destino.
            var botoes = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 4, 0, 8) };
            Destino.Children.Add(botoes);
            Botao("Aplicar no modelo", AplicarProposta, "a proposta inteira entra no modelo, num Ctrl+Z", botoes);
            Botao("Descartar a proposta", DescartarProposta, "", botoes);
        }
        Subtitulo("Conversa");
        if (_falasIa.Count == 0)
            Explicacao("Nenhuma pergunta ainda.");
        // Each turn is a bold speaker label followed by a rounded box. The user's turns use the
        // input background, and all other turns use the panel background.
        foreach (var (quem, texto) in _falasIa)
        {
            var linha = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap };
            linha.SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
            // Tool-call lines, which AoChamarFerramenta adds, are italic, and this second resource
            // reference replaces the normal text colour with the muted one.
            if (quem == "Ferramenta")
            {
                linha.FontStyle = System.Windows.FontStyles.Italic;
                linha.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            }
            var caixa = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(4), Padding = new System.Windows.Thickness(8, 5, 8, 5),
                Margin = new System.Windows.Thickness(0, 2, 0, 2), Child = linha
            };
            caixa.SetResourceReference(Border.BackgroundProperty, quem == "Você" ? "FundoDeEntrada" : "FundoDoPainel");
            var rotulo = new TextBlock { Text = quem, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            rotulo.SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
            Destino.Children.Add(rotulo);
            Destino.Children.Add(caixa);
        }
        if (_iaPensando)
            Explicacao("Pensando… (pode levar alguns segundos; o cálculo do rascunho conta)");
        Subtitulo("Seu pedido");
        var caixaPedido = new TextBox { Text = _rascunhoDaPergunta, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 70, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsEnabled = !_iaPensando };
        // The typed text is kept in a field so that the frequent panel rebuilds do not wipe what
        // the user is writing.
        caixaPedido.TextChanged += (_, _) => _rascunhoDaPergunta = caixaPedido.Text;
        caixaPedido.PreviewKeyDown += (_, ke) =>
        {
            // The box accepts Return, so a plain Enter inserts a newline. Any combination that
            // includes Control sends instead, and Handled keeps the newline out of the box.
            if (ke.Key == Key.Enter && (ke.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0)
            {
                EnviarPergunta();
                ke.Handled = true;
            }
        };
        Destino.Children.Add(caixaPedido);
        if (_anexos.Count > 0)
            foreach (var anexo in _anexos.ToList())
            {
                var linhaDoAnexo = new WrapPanel();
                Destino.Children.Add(linhaDoAnexo);
                Explicacao("Anexada: " + anexo.nome, linhaDoAnexo);
                Botao("Tirar", () => { _anexos.Remove(anexo); AgendarRemontar(); }, "", linhaDoAnexo);
            }
        var botoesDoAssistente = new WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        Destino.Children.Add(botoesDoAssistente);
        Botao("Enviar  (Ctrl+Enter)", EnviarPergunta, "", botoesDoAssistente);
        Botao("Anexar foto ou croqui…", EscolherImagem, "PNG ou JPEG", botoesDoAssistente);
        if (_iaPensando)
            Botao("Interromper", () => _cancelarIaLivre?.Cancel(), "", botoesDoAssistente);
        Botao("Nova conversa", NovaConversa, "esquece a conversa (a proposta pendente fica)", botoesDoAssistente);
        Botao("Configurar a IA…", ConfigurarIaLivre, "", botoesDoAssistente);
        // The label shows the test model when one is set; otherwise it shows the display name of
        // the model saved in the settings.
        var modelo = ModeloDeLinguagemDeTeste == null ? ModelosDaIa.NomeDe(AppSettings.Carregar().ModeloDaIa) : "modelo de teste";
        var tokens = _clienteIaLivre;
        // With no key-based client (a test model, or no question yet) the usage falls back to (0,
        // 0) and the suffix is left out. Example: 1200 and 300 give " · última chamada: 1200 + 300
        // tokens".
        var (antes, durante) = tokens?.UltimoConsumo ?? (0, 0);
        var consumo = (antes + durante) > 0 ? $" · última chamada: {antes} + {durante} tokens" : "";
        Explicacao($"{modelo} · só os números do modelo saem daqui (nós, barras, grupos, cargas e o resultado) — "
            + "nunca o arquivo, o caminho, a obra ou o cliente. A imagem só sai quando você a anexa e envia." + consumo);
    }

    /// <summary>
    /// The dialog edits the model by ref and returns false on cancel. On confirm the choice is
    /// saved, and the client is disposed and nulled along with the copilot, so MontarIa rebuilds
    /// both at the next question.
    /// </summary>
    private void ConfigurarIaLivre()
    {
        var ajustes = AppSettings.Carregar();
        var modelo = ajustes.ModeloDaIa;
        if (!NordaVex.App.Dialogs.ConfiguracaoDaIa.Abrir(this, ref modelo))
            return;
        ajustes.ModeloDaIa = modelo;
        ajustes.Salvar();
        _clienteIaLivre?.Dispose();
        _clienteIaLivre = null;
        _copilotoIa = null;
        AgendarRemontar();
    }

    /// <summary>
    /// Restarts the copilot and clears the displayed turns. The session draft is untouched, so a
    /// pending proposal survives a new conversation.
    /// </summary>
    private void NovaConversa()
    {
        _copilotoIa?.Recomecar();
        _falasIa.Clear();
        AgendarRemontar();
    }

    /// <summary>
    /// Lazily builds the copilot and returns false only when there is no test model and no stored
    /// key. A test model takes precedence, and no key is read in that case.
    /// </summary>
    private bool MontarIa()
    {
        if (_copilotoIa != null)
        {
            return true;
        }
        var modelo = ModeloDeLinguagemDeTeste;
        if (modelo == null)
        {
            var chave = ChaveDaIa.Ler();
            if (chave == null)
            {
                StatusText.Text = "A IA precisa de uma chave da API da Anthropic (Configurar a IA).";
                return false;
            }
            _clienteIaLivre = new ClienteClaude(chave, AppSettings.Carregar().ModeloDaIa);
            modelo = _clienteIaLivre;
        }
        // The tool executor dereferences _sessaoIa with the null-forgiving operator. This holds
        // because tools run only inside PerguntarAsync, and PerguntarAIa creates the session
        // before it gets there.
        _copilotoIa = new Copiloto(modelo, FerramentasDoCalculo.Todas, c => _sessaoIa!.ExecutarAsync(c))
        {
            Instrucao = FerramentasDoCalculo.Instrucao(),
            AoChamarFerramenta = c =>
            {
                // Each tool call is logged as a line of the conversation. The panel is rebuilt
                // only while the Assistant step is showing, to avoid rebuilding other steps.
                _falasIa.Add(("Ferramenta", DescreverChamada(c)));
                if (_etapa == EtapaLivre.Assistente)
                    AgendarRemontar();
            }
        };
        return true;
    }

    /// <summary>
    /// Turns a tool call into a short Portuguese line for the conversation. The "listar" case must
    /// come before the general "modelo_pronto" arm, or it would never match. Unknown tool names are
    /// shown as they are.
    /// </summary>
    private static string DescreverChamada(ChamadaDeFerramenta c)
    {
        return c.Nome switch
        {
            "editar_estrutura" => "editar a estrutura · " + c.Texto("descricao", "(sem descrição)"),
            "modelo_pronto" when c.Texto("acao", "") == "listar" => "listar os modelos prontos",
            "modelo_pronto" => "modelo pronto · " + c.Texto("chave", ""),
            "calcular" => "calcular o rascunho",
            "ler_resultados" => "ler os resultados",
            "ler_estrutura" => "ler a estrutura",
            "diagnosticar" => "diagnosticar",
            _ => c.Nome
        };
    }

    /// <summary>
    /// Returns the copilot's answer, or null when busy, when there is no AI, on cancel, or on
    /// error. Callers treat a null or blank result as nothing to use.
    /// </summary>
    private async Task<string?> PerguntarAIa(string? pedido)
    {
        if (_iaPensando || !MontarIa())
            return null;
        // The first question creates the session from the editor model. A session with no pending
        // change is restarted from the current model so that it sees edits made in the meantime. A
        // session with a pending draft is kept so the AI keeps working on it.
        if (_sessaoIa == null)
            _sessaoIa = new SessaoDaEstruturaLivre(_editor.Modelo);
        else if (!_sessaoIa.Mudou)
            _sessaoIa.Recomecar(_editor.Modelo, CalculoEmDia);
        // The images are captured before _anexos is cleared, so they go with this question only.
        var anexos = _anexos.Select(a => a.imagem).ToList();
        // A null request concatenates as empty, so only the image suffix shows. For example, two
        // images add "  [+ 2 imagem(ns)]".
        _falasIa.Add(("Você", pedido + (anexos.Count > 0 ? $"  [+ {anexos.Count} imagem(ns)]" : "")));
        _anexos.Clear();
        _iaPensando = true;
        _cancelarIaLivre?.Dispose();
        _cancelarIaLivre = new CancellationTokenSource();
        if (_etapa == EtapaLivre.Assistente)
            AgendarRemontar();
        StatusText.Text = "A IA está trabalhando…";
        string? resposta = null;
        try
        {
            // The text sent is built from the request plus the current draft, its calculation, and
            // whether it differs from the model.
            var texto = FerramentasDoCalculo.Pergunta(pedido, _sessaoIa.Rascunho, _sessaoIa.Calculo, _sessaoIa.Mudou);
            resposta = await _copilotoIa!.PerguntarAsync(texto, anexos, _cancelarIaLivre.Token);
            _falasIa.Add(("IA", resposta));
            StatusText.Text = _sessaoIa.Mudou ? "A IA propôs mudanças: veja o tracejado e Aplique ou Descarte na etapa Assistente." : "A IA respondeu.";
        }
        catch (OperationCanceledException)
        {
            _falasIa.Add(("IA", "Interrompido."));
        }
        catch (Exception erro)
        {
            _falasIa.Add(("IA", erro.Message));
            StatusText.Text = erro.Message;
        }
        finally
        {
            // This block runs on success, cancel and error alike. It clears the busy flag and
            // re-syncs the dashed proposal, so tool edits made before a failure are still shown.
            _iaPensando = false;
            AtualizarProposta();
            if (_etapa == EtapaLivre.Assistente)
                AgendarRemontar();
        }
        return resposta;
    }

    /// <summary>
    /// When set, the import takes precedence over the AI draft as the editor's proposal (see
    /// AtualizarProposta).
    /// </summary>
    private ImportacaoFeita? _importacao;

    private PonteComOCad.TracosDoCad? _tracosAReceber;

    /// <summary>Mantém no editor a proposta da vez — a da importação ou a da IA — e enquadra a proposta quando o modelo
    /// aberto está vazio.</summary>
    private void AtualizarProposta()
    {
        // Records whether a proposal was already shown, so the view is framed only when one first
        // appears and not on every refresh.
        var antes = _editor.Proposta != null;
        _editor.Proposta = _importacao != null ? _importacao.Modelo : _sessaoIa is { Mudou: true } s ? s.Rascunho : null;
        _editor.RotuloDaProposta = _importacao != null ? "Desenho importado (tracejado) — Aplicar ou Descartar na etapa Trazer do desenho"
            : "Proposta da IA (tracejada) — Aplicar ou Descartar na etapa Assistente";
        // Framing happens only when the open model has no bars and the incoming proposal has some.
        // The view switches to 3D, is fitted to the proposal, and the view bar is re-synced.
        if (!antes && _editor.Proposta is { } entrando && _editor.Modelo.Barras.Count == 0 && entrando.Barras.Count > 0)
        {
            _editor.Vista.Modo = ModoDaVista.TresD;
            _editor.Vista.Enquadrar(entrando);
            AtualizarBarraDaVista();
        }
        Desenho.InvalidateVisual();
    }

    /// <summary>
    /// The model JSON is compared with the session's original to detect edits made while the AI
    /// worked. The user is asked before overwriting them, except in tests, and the confirmation
    /// text says Ctrl+Z restores the earlier model.
    /// </summary>
    private void AplicarProposta()
    {
        var sessao = _sessaoIa;
        if (sessao is not { Mudou: true })
            return;
        if (JsonDoModelo(_editor.Modelo) != JsonDoModelo(sessao.Original)
            && !RodandoEmTeste
            && !UiDialogos.Confirmar(this, "O modelo mudou enquanto a IA trabalhava. Aplicar a proposta troca o modelo inteiro por ela (o Ctrl+Z volta). Aplicar assim mesmo?"))
            return;
        var novo = sessao.Rascunho;
        var calculo = sessao.Calculo;
        // The whole model is replaced in one step, which the confirmation text and status message
        // say one Ctrl+Z undoes.
        _editor.Substituir(novo, null);
        // A calculation from the draft is reused as the current result, keyed by the JSON of the
        // applied model, so no recalculation is needed and the result colours update at once.
        if (calculo != null)
        {
            _calculado = calculo;
            _calculadoDe = JsonDoModelo(novo);
            AtualizarCoresDoResultado();
        }
        // Restarting the session from the new model clears its change flag, so the next
        // AtualizarProposta drops the dashed proposal.
        sessao.Recomecar(_editor.Modelo, CalculoEmDia);
        AtualizarProposta();
        _lista.Atualizar();
        StatusText.Text = "Proposta da IA aplicada (Ctrl+Z desfaz)." + (calculo == null ? " Calcule (F5)." : "");
        AgendarRemontar();
    }

    /// <summary>
    /// Dropping the draft means restarting the session from the editor model. The conversation is
    /// kept, and with no session only the proposal view is refreshed.
    /// </summary>
    private void DescartarProposta()
    {
        _sessaoIa?.Recomecar(_editor.Modelo, CalculoEmDia);
        AtualizarProposta();
        StatusText.Text = "Proposta da IA descartada.";
        AgendarRemontar();
    }

    /// <summary>O maior lado, em pixels, a que a imagem anexada é reduzida antes de seguir.</summary>
    private const int LadoMaximoDaImagem = 1568;

    /// <summary>
    /// Opens a PNG or JPEG file picker and hands the chosen path to AnexarImagem. Cancel does
    /// nothing.
    /// </summary>
    private void EscolherImagem()
    {
        var arquivo = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Anexar foto ou croqui",
            Filter = "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        if (arquivo.ShowDialog(this) != true)
            return;
        AnexarImagem(arquivo.FileName);
    }

    /// <summary>Anexa o croqui para a próxima pergunta do copiloto.</summary>
    private void AnexarImagem(string caminho)
    {
        try
        {
            // An unreadable file decodes to null. That becomes an exception caught below, and its
            // message goes to the status bar.
            if (SKBitmap.Decode(caminho) is not { } original)
                throw new InvalidOperationException("o arquivo não é uma imagem que o programa saiba ler.");
            using (original)
            {
                // Only shrinking is done. A 4000 × 3000 image gives a scale of 1568 / 4000 =
                // 0.392, or 1568 × 1176, while 800 × 600 keeps a scale of 1 and is copied
                // unchanged. Max(1, …) keeps very thin images at least one pixel wide.
                var escala = Math.Min(1.0, (double)LadoMaximoDaImagem / Math.Max(original.Width, original.Height));
                var largura = Math.Max(1, (int)Math.Round(original.Width * escala));
                var altura = Math.Max(1, (int)Math.Round(original.Height * escala));
                // If Resize returns null, a full-size copy is used instead.
                using var ajustado = escala == 1.0 ? original.Copy() : original.Resize(new SKImageInfo(largura, altura),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) ?? original.Copy();
                using var imagem = SKImage.FromBitmap(ajustado);
                // Every attachment is re-encoded as JPEG at quality 85, PNG files included, and is
                // stored as base64 together with the original file name.
                using var jpg = imagem.Encode(SKEncodedImageFormat.Jpeg, 85);
                _anexos.Add((Path.GetFileName(caminho), new ImagemAnexada("image/jpeg", Convert.ToBase64String(jpg.ToArray()))));
                StatusText.Text = $"Imagem anexada ({largura} × {altura}). Ela só sai da máquina quando você enviar o pedido.";
            }
        }
        catch (Exception erro)
        {
            StatusText.Text = "Não deu para anexar a imagem: " + erro.Message;
        }
        // The panel is rebuilt even after a failure, so the status and the attachment list stay
        // current.
        AgendarRemontar();
    }

    /// <summary>
    /// Keyboard shortcuts for five of the tools. Tools missing here have no shortcut in this table.
    /// </summary>
    internal static readonly (FerramentaLivre ferramenta, System.Windows.Input.Key tecla)[] AtalhosDasFerramentas =
    [
        (FerramentaLivre.Escolher, Key.S), (FerramentaLivre.Mover, Key.G), (FerramentaLivre.Apoio, Key.A),
        (FerramentaLivre.GerarNos, Key.V), (FerramentaLivre.Barra, Key.B)
    ];

    /// <summary>
    /// The display name and tooltip hint for each editing tool.
    /// </summary>
    private static readonly (FerramentaLivre ferramenta, string nome, string dica)[] NomesDasFerramentas =
    [
        (FerramentaLivre.Escolher, "Escolher", "escolhe nó e barra; Ctrl soma, Shift tira; arraste no vazio para a janela"),
        (FerramentaLivre.Mover, "Mover", "escolha os elementos, clique o ponto de base e o de destino — as barras vizinhas esticam"),
        (FerramentaLivre.Copiar, "Copiar", "escolha os elementos, clique a base e um destino por cópia"),
        (FerramentaLivre.Apagar, "Apagar", "apaga o nó ou a barra clicada"),
        (FerramentaLivre.No, "Nó", "parte a barra clicada, ou põe um nó solto"),
        (FerramentaLivre.GerarNos, "Gerar nós", "clique em dois nós: o trecho entre eles sai em N barras iguais"),
        (FerramentaLivre.Apoio, "Apoio", "dá ao nó clicado o apoio escolhido no formulário"),
        (FerramentaLivre.Barra, "Barra", "barras em sequência: cada clique liga ao anterior"),
        (FerramentaLivre.Dividir, "Dividir", "divide a barra clicada em N partes iguais"),
        (FerramentaLivre.Estender, "Estender", "estende ou apara as barras até a barra limite"),
        (FerramentaLivre.LigarNos, "Ligar nós", "clique nos nós e Enter: barras em sequência ou em leque"),
        (FerramentaLivre.Trelica, "Treliça", "clique no banzo de cima e no de baixo: montantes e diagonais em N painéis"),
        (FerramentaLivre.Medir, "Medir", "clique em dois pontos: a distância, as componentes e o ângulo"),
    ];

    /// <summary>
    /// When set, this replaces the key-based client everywhere: TemIa becomes true without a key,
    /// MontarIa skips the key, and the label reads "modelo de teste". It must be set before the
    /// first question because the copilot is cached.
    /// </summary>
    internal NordaVex.Ai.IModeloDeLinguagem? ModeloDeLinguagemDeTeste { get; set; }

    /// <summary>A sessão atual do copiloto (o rascunho da IA), para o teste conferir antes de aplicar.</summary>
    internal SessaoDaEstruturaLivre? SessaoIaDeTeste => _sessaoIa;

    /// <summary>Manda uma pergunta ao copiloto sem clicar na tela.</summary>
    internal Task<string?> PerguntarAIaDeTeste(string? pedido) => PerguntarAIa(pedido);

    /// <summary>A conversa inteira (quem falou e o texto), para o teste conferir o que o copiloto respondeu.</summary>
    internal IReadOnlyList<(string quem, string texto)> FalasIaDeTeste => _falasIa;

    /// <summary>Aplica a proposta da IA sem clicar.</summary>
    internal void AplicarPropostaDeTeste() => AplicarProposta();

    /// <summary>Descarta a proposta da IA sem clicar.</summary>
    internal void DescartarPropostaDeTeste() => DescartarProposta();

    /// <summary>Anexa a imagem de um arquivo (redimensionando, como o botão Anexar).</summary>
    internal void AnexarImagemDeTeste(string caminho) => AnexarImagem(caminho);

    /// <summary>Quantos croquis estão anexados (e ainda não foram mandados).</summary>
    internal int AnexosDeTeste => _anexos.Count;

    /// <summary>Roda o diagnóstico agora, sem abrir a etapa Revisar.</summary>
    internal Task DiagnosticarDeTeste() => Diagnosticar();

    /// <summary>O que o diagnóstico achou por último.</summary>
    internal IReadOnlyList<ProblemaDaEstrutura>? DiagnosticoDeTeste => _diagnostico;

    /// <summary>Roda as sugestões testadas agora, sem abrir a etapa Revisar.</summary>
    internal Task TestarSugestoesDeTeste() => TestarSugestoes();

    /// <summary>As sugestões testadas por último.</summary>
    internal IReadOnlyList<SugestaoLivreTestada>? SugestoesDeTeste => _sugestoesLivres;

    /// <summary>Usa uma sugestão sem clicar no painel.</summary>
    internal void UsarSugestaoDeTeste(SugestaoLivreTestada s) => UsarSugestao(s);

    /// <summary>Pede à IA a descrição da obra sem clicar.</summary>
    internal Task EscreverDescricaoDeTeste() => EscreverDescricao();

    internal string? DescricaoDeTeste => _descricao;

    /// <summary>
    /// True when a test model is set or a key is stored. It decides whether the assistant and
    /// description buttons are offered.
    /// </summary>
    private bool TemIa => ModeloDeLinguagemDeTeste != null || ChaveDaIa.Configurada;

    /// <summary>
    /// Asks through the same conversation, so the instruction appears in the chat as a user turn
    /// and draws on its history. A null or blank answer (busy, error, cancel) leaves the current
    /// description unchanged.
    /// </summary>
    private async Task EscreverDescricao()
    {
        var texto = await PerguntarAIa("Escreva a descrição desta obra para o memorial de cálculo e o resumo da proposta: "
            + "um ou dois parágrafos, em português, só com o que está no modelo e no que eu disse nesta conversa. "
            + "Não invente cliente, endereço, prazo nem norma. Responda SÓ com o texto da descrição, sem título nem comentário.");
        if (string.IsNullOrWhiteSpace(texto))
            return;
        _descricao = texto.Trim();
        AtualizarTitulo();
        StatusText.Text = "Descrição escrita pela IA — revise-a na etapa Projeto e opções.";
        if (_etapa == EtapaLivre.Projeto)
            AgendarRemontar();
    }

    private void MontarDescricaoDaObra()
    {
        Titulo("Descrição da obra");
        Explicacao("Vai para o memorial e para o resumo da proposta, antes do texto técnico. Escreva, ou peça à IA e revise.");
        var caixa = new System.Windows.Controls.TextBox
        {
            Text = _descricao,
            AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MinHeight = 70,
            MaxHeight = 220,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        // Edits are committed on focus loss and only when the text differs, so the title refreshes
        // only on a real change.
        caixa.LostFocus += (_, _) =>
        {
            if (caixa.Text == _descricao)
                return;
            _descricao = caixa.Text;
            AtualizarTitulo();
        };
        Destino.Children.Add(caixa);
        // The label reflects the busy state at the moment the panel was built. A click while busy
        // makes PerguntarAIa return null, and nothing changes.
        if (TemIa)
            Botao(_iaPensando ? "A IA está escrevendo…" : "Escrever com a IA",
                () => _ = EscreverDescricao(),
                "a IA escreve a partir do modelo e do que você contou na conversa; revise antes de entregar");
    }

    /// <summary>
    /// The display name for each load type offered as a load case.
    /// </summary>
    internal static readonly IReadOnlyList<(TipoDeCarga Tipo, string Nome)> TiposDeCaso =
    [
        (TipoDeCarga.PesoProprio, "Peso próprio"),
        (TipoDeCarga.Permanente, "Permanente"),
        (TipoDeCarga.Sobrecarga, "Sobrecarga"),
        (TipoDeCarga.Vento0, "Vento a 0°"),
        (TipoDeCarga.Vento90, "Vento a 90°"),
        (TipoDeCarga.VariavelEspecial, "Variável especial"),
        (TipoDeCarga.PonteRolante, "Ponte rolante"),
        (TipoDeCarga.SobrecargaDePiso, "Sobrecarga de piso"),
    ];

    internal const string MaterialAco = "Aço (perfil)";

    internal const string MaterialConcreto = "Concreto armado (pilar)";

    /// <summary>
    /// The material choices, which include the two named constants above.
    /// </summary>
    private static readonly string[] Materiais =
    [
        "Aço (based on Petrobrás..)", "Concreto (based on Petrobrás..(g/cm3))", MaterialAco, MaterialConcreto, "Madeira (MPa)", "Madeira (LPa)", "Temporário"
    ];

    private System.Windows.Controls.Primitives.Popup? _caixaDaDistancia;
    private System.Windows.Controls.TextBox? _campoDaDistancia;
    private System.Windows.Controls.TextBlock? _rotuloDaDistancia;
    private System.Windows.Point _ultimoMouse;

    private IReadOnlyList<AlternativaLivre>? _estudo;
    private CancellationTokenSource? _estudoRodando;

    private FabricacaoDaEstruturaLivre? _fabricacao;

    /// <summary>
    /// The Brazilian Portuguese culture object, built once and kept for the window.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.CreateSpecificCulture("pt-BR");

    private CamposDoFormulario? _campos;
    private Panel? _destino;
    private IReadOnlyList<TracoDeBarra>? _tracos;
    private System.Nullable<System.Double> _metrosDoArquivo;
    private bool _desenho2D;
    private bool _inserirNaEstrutura;

    /// <summary>
    /// Each help topic pairs a title with one string of lowercase, unaccented keywords.
    /// </summary>
    private static readonly System.ValueTuple<string, string[]>[] Assuntos =
    [
        ("Ferramentas", ["assistente ia copiloto entende em portugues cotas anexar imagem croqui rascunho aplicar descartar ctrl+z"]),
        ("Diagnosticar", ["diagnostico revisar aberta equilibrio barra sem suporte substituicao"]),
        ("Sugestões testadas", ["sugestoes revisar usar quebrar gerar polias rigidez testadas pilares travamento"])
    ];

    private const int TetoDosRecentes = 8;
    private PaletaDeBusca? _busca;

    private const double LimiarDoDireitoPx = 5;
    private const int TempoDoDireitoMs = 400;

    private System.Windows.Point? _direitoEm;
    private DateTime _direitoQuando;
    private bool _direitoMoveu;

    private System.Windows.Controls.CheckBox? _caixaDoSolido;

    private static readonly IReadOnlyList<string> NomesDeSoloLivre = new[]
    {
        "Rocha", "Rocha alterada", "Argila rija", "Argila", "Areia fofa", "Turfa"
    };

    private System.Windows.Controls.ComboBox? _caixaDaVista;
    private System.Windows.Controls.TextBox? _caixaDaCota;
    private bool _sincronizandoVista;

    private System.Windows.Controls.ComboBox? _caixaDosPlanos;
    private bool _preenchendoPlanos;

    private System.Windows.Controls.ComboBox? _caixaDoResultado;

    private System.Windows.Controls.ComboBox? _caixaDaCombinacao;
    private bool _preenchendoCombinacoes;
    private ModeloLivreCalculado? _combinacoesDe;

    /// <summary>
    /// The ready-made support options. NomeDoApoio looks a support up here. With no match,
    /// FirstOrDefault yields a default tuple whose Nome is null, so the ?? returns the custom
    /// degree-by-degree label.
    /// </summary>
    internal static readonly IReadOnlyList<(string Nome, Apoio3D Apoio)> ApoiosProntos = new[]
    {
        ("Engaste (base do pilar engastada)", Apoio3D.Engaste),
        ("Articulado (as três translações presas)", Apoio3D.Fixo),
        ("Sem apoio", Apoio3D.Livre)
    };

    /// <summary>O nome do apoio pronto igual a este; um apoio grau a grau sai como personalizado.</summary>
    private static string NomeDoApoio(Apoio3D apoio) => ApoiosProntos.FirstOrDefault(a => a.Apoio == apoio).Nome ?? "Personalizado (grau a grau)";

    private System.Windows.Controls.TextBox? _caixaDasPartes;

    private TabelaDaEstrutura _tabela = null!;

    private ModeloPronto? _modeloAInserir;
    private const TiposDePerfil BarraRedondaTag = TiposDePerfil.BarraRedonda;
    private System.Nullable<System.Double> _alturaDoVento;

    /// <summary>
    /// Holds the open model, the dashed proposal with its label, and the view that
    /// AtualizarProposta frames.
    /// </summary>
    private readonly EditorLivreNaTela _editor;
    private ModeloLivreCalculado? _calculado;
    private string? _caminho;
    private string? _salvo;
    private System.Windows.Point? _arrastoDaVista;
    private MouseButton _botaoDaVista;
    private bool _remontarAgendado;
    private ListaDeFases<EtapaLivre> _lista = null!;
    /// <summary>
    /// Groups the window's steps into four phases for the step list. The Assistant step sits in the
    /// first phase, next to Import.
    /// </summary>
    internal static readonly IReadOnlyList<FaseDaLista<EtapaLivre>> Fases =
    [
        new("Começar", [EtapaLivre.Inicio, EtapaLivre.Projeto, EtapaLivre.ModelosProntos, EtapaLivre.Assistente, EtapaLivre.Importar]),
        new("Modelo", [EtapaLivre.Modelo, EtapaLivre.Perfis, EtapaLivre.Cargas]),
        new("Resultado", [EtapaLivre.Resultados, EtapaLivre.Revisar, EtapaLivre.LigacoesEFundacao]),
        new("Obra", [EtapaLivre.ListaDeMaterial, EtapaLivre.Fabricacao]),
    ];
}
