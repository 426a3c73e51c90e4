using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    /// <summary>Roda a ferramenta como um comando de clique, com o nome do comando dela.</summary>
    private void IniciarFerramenta(Tool ferramenta)
    {
        ExecutarComandoInterativo(ferramenta.NomeDoComando,
            ctx => EntregarAoMotor(ctx, ferramenta));
    }

    /// <summary>O corpo do comando que <see cref="IniciarFerramenta"/> abre: entrega a ferramenta ao motor.</summary>
    private async Task<string?> EntregarAoMotor(CommandContext ctx, Tool ferramenta)
    {
        // A handler already set by the tool is kept; only a missing one is filled with the model
        // sync.
        if (ferramenta.AoTransformarComDono is null)
            ferramenta.AoTransformarComDono = SincronizarModeloAposTransformar;
        _tool = ferramenta;
        CanvasView.Cursor = Cursors.Cross;
        // A false result means the tool was abandoned or cancelled; null passes that up as a
        // cancellation.
        if (!await ctx.RunLegacyToolAsync(ferramenta)) return null;
        return ferramenta.Mensagem ?? "Comando concluído.";
    }

    /// <summary>Pergunta uma medida. null = o usuário cancelou.</summary>
    private static async Task<double?> PerguntarMedida(CommandContext ctx, string pergunta, double sugestao,
        bool somentePositivo = true)
    {
        PromptDistanceResult r = await ctx.GetDistanceAsync(new DistancePromptOptions(pergunta)
        {
            Sugestao = sugestao,
            SomentePositivo = somentePositivo
        });
        return r.Status != PromptStatus.OK ? null : r.Value;
    }

    /// <summary>
    /// Modificação sobre seleção: o comando pede a seleção primeiro e só então inicia a ferramenta.
    /// </summary>
    private void IniciarSobreSelecao(Func<DrawingSession, Tool> criar, string nome)
    {
        ExecutarComandoInterativo(nome, async ctx =>
        {
            PromptSelectionResult sel = await ctx.GetSelectionAsync(new SelectionPromptOptions(nome + ": selecione objetos"));
            // None means the user confirmed an empty selection, which is reported; Cancel returns
            // null so it is logged as cancelled.
            if (sel.Status != PromptStatus.OK)
                return sel.Status == PromptStatus.None ? "Nenhum objeto selecionado." : null;
            return await EntregarAoMotor(ctx, criar(_session!));
        });
    }

    /// <summary>Pede a seleção e, se veio alguma, executa a ação sobre ela.</summary>
    private void PedirSelecaoEntao(string nome, Action acao)
    {
        ExecutarComandoInterativo(nome, async ctx =>
        {
            PromptSelectionResult sel = await ctx.GetSelectionAsync(new SelectionPromptOptions(nome + ": selecione objetos"));
            if (sel.Status == PromptStatus.Cancel) return null;
            if (sel.Status != PromptStatus.OK) return "Nenhum objeto selecionado.";
            // The interactive tool is closed before the action so the action works on the
            // selection without a tool still holding input.
            EncerrarFerramenta();
            acao();
            // Returning an empty string ends the command without logging a message, because the
            // action reports for itself.
            return "";
        });
    }

    /// <summary>
    /// O comando: interrompe o anterior, abre a própria transação e registra o resultado ao terminar.
    /// Existe uma transação por comando.
    /// </summary>
    private async void ExecutarComandoInterativo(string nome, Func<CommandContext, Task<string?>> corpo)
    {
        // The abandoned command's pending await returns null, so its body ends as cancelled, and
        // its transaction is disposed here before the new one opens.
        _contexto?.Abandonar();        // um comando novo interrompe o anterior: o await dele dá nulo
        EncerrarTransacao();
        _tool = null;

        _comandoRodando = true;
        DefinirMedicao(emEdicao: false, emSnap: false);

        // O comando passa a ser dono da transação: os comandos de uma mesma sequência, como largura e altura,
        // viram uma entrada no Desfazer só.
        _transacao = _session!.BeginTransaction(nome);

        MostrarBarraDoComando(nome);

        // The counter tells this run apart from any command started while it awaits; only the
        // latest run may close the tool and log its result.
        int meuComando = ++_comandoAtual;
        CommandContext c = _contexto!;
        string? resultado;
        try
        {
            resultado = await corpo(c);
        }
        catch (Exception ex)
        {
            // Only the first line of the exception message is kept, so the history gets one line
            // per failure.
            resultado = "O comando falhou: " + ex.Message.Split('\n')[0].Trim();
        }

        // Se outro comando começou enquanto este esperava, quem fecha a transação agora é ele.
        if (meuComando != _comandoAtual) return;

        EncerrarFerramenta();
        // null means cancelled and an empty string means the command already showed its outcome,
        // so nothing is logged.
        if (resultado is null) Registrar("Comando cancelado.");
        else if (resultado.Length > 0) Registrar(resultado);
    }

    /// <summary>O texto de cima mostra o que se faz agora; a pergunta, se houver, vai embaixo dele.</summary>
    private void AtualizarPergunta()
    {
        if (_contexto is null)
        {
            PromptText.Text = "Comando:";
            return;
        }
        string? mensagem = _contexto.Mensagem;
        if (mensagem is not null)
            InfoText.Text = mensagem;
        else if (_contexto.PerguntaCurta.Length > 0)
            InfoText.Text = _contexto.PerguntaCurta;

        PromptText.Text = _contexto.PerguntaCurta.Length > 0 ? _contexto.PerguntaCurta : "Comando:";
        MontarBarraDeOpcoes();
        CanvasView.InvalidateVisual();
    }

    private void GuardarNoHistorico(string texto)
    {
        if (texto.Length == 0) return;
        // A repeat of the last entry, ignoring case, is not stored again. The list keeps at most
        // 200 entries, dropping the oldest first.
        if (_digitados.Count > 0 && _digitados[^1].Equals(texto, StringComparison.OrdinalIgnoreCase)) return;
        _digitados.Add(texto);
        if (_digitados.Count > 200) _digitados.RemoveAt(0);
        // Any new entry resets browsing, so the next recall starts again from the newest entry.
        _posicaoNoHistorico = -1;
    }

    private void RecuperarDoHistorico(int passo)
    {
        if (_digitados.Count == 0) return;
        // The first recall after a reset jumps to the newest entry when the step is positive, or
        // to the oldest when it is not. Later recalls move against the step and are clamped to the
        // list bounds.
        _posicaoNoHistorico = _posicaoNoHistorico < 0
            ? (passo > 0 ? _digitados.Count - 1 : 0)
            : Math.Clamp(_posicaoNoHistorico - passo, 0, _digitados.Count - 1);

        FecharSugestoes();
        CommandBox.Text = _digitados[_posicaoNoHistorico];
        CommandBox.CaretIndex = CommandBox.Text.Length;
    }

    private void CommandBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        string digitado = CommandBox.Text.Trim();
        // No suggestions are shown while a command is running, because the typed text is then an
        // answer to a prompt, not a command name.
        if (digitado.Length == 0 || _comandoRodando)
        {
            FecharSugestoes();
            RedesenharSeEntradaDinamica();
            return;
        }

        var nomes = CommandRegistry.Sugerir(digitado, 8);
        if (nomes.Count == 0) { FecharSugestoes(); return; }

        SugestoesLista.ItemsSource = nomes;
        SugestoesLista.SelectedIndex = 0;
        SugestoesPopup.IsOpen = true;
    }

    /// <summary>A entrada dinâmica acompanha a digitação enquanto um comando de clique pergunta valores (REC-011).</summary>
    private void RedesenharSeEntradaDinamica()
    {
        if (_ui.EntradaDinamica && _comandoRodando) CanvasView.InvalidateVisual();
    }

    private void MoverSugestao(int passo)
    {
        int total = SugestoesLista.Items.Count;
        if (total == 0) return;
        // Adding total before taking the modulo wraps a step of -1 from index 0 round to the last
        // item.
        SugestoesLista.SelectedIndex = (SugestoesLista.SelectedIndex + passo + total) % total;
    }

    private void AceitarSugestao()
    {
        if (SugestoesLista.SelectedItem is not string nome) return;
        FecharSugestoes();
        CommandBox.Text = nome;
        CommandBox.CaretIndex = nome.Length;
    }

    private void SugestaoEscolhida(object sender, MouseButtonEventArgs e)
    {
        AceitarSugestao();
        CommandBox.Focus();
    }

    private void FecharSugestoes() => SugestoesPopup.IsOpen = false;

    /// <summary>
    /// Comandos que atendem no meio de outro, feito o snap. Modo, vista e ajuda: nada disso é o
    /// ponto que você pediu, então o comando em curso sobrevive e continua perguntando.
    /// </summary>
    private static bool EhTransparente(AppCommand comando) => comando is
        AppCommand.Orto or AppCommand.Polar or AppCommand.ZoomEstendido or AppCommand.ZoomAnterior or AppCommand.Ajuda;

    // ------------------------------------------------------------------ mover à mão

    /// <summary>
    /// Empurrar a seleção pelas setas: 10 pixels de tela, divididos pelo zoom, e com Shift dez vezes isso.
    /// </summary>
    private void EmpurrarSelecao(Key tecla)
    {
        // The step is TolerânciaPixels screen pixels converted to drawing units by dividing by the
        // zoom scale; the 1e-9 floor keeps a zero or negative scale from dividing by zero. With
        // Shift the step is multiplied by TolerânciaPixels again, so at scale 2 and a tolerance of
        // 10 the step goes from 5 to 50 units.
        double passo = TolerânciaPixels / Math.Max(_viewport.Scale, 1e-9);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) passo *= TolerânciaPixels;

        // Any key other than Left, Right or Up moves down, so the caller must pass only arrow
        // keys. Up is positive Y because the drawing's Y axis points up.
        var (dx, dy) = tecla switch
        {
            Key.Left => (-passo, 0.0),
            Key.Right => (passo, 0.0),
            Key.Up => (0.0, passo),
            _ => (0.0, -passo),
        };

        MoverSelecaoDireto(dx, dy, "Empurrar");
        AtualizarTitulo();
    }

    /// <summary>Arrasto do mouse, para os testes: chama <see cref="MoverSelecaoDireto"/>.</summary>
    internal void MoverSelecaoDiretoDeTeste(double dx, double dy) => MoverSelecaoDireto(dx, dy, "Arrastar");

    /// <summary>
    /// Move a seleção em linha reta, sem comando nenhum no meio: o arrasto e as setas.
    /// </summary>
    private void MoverSelecaoDireto(double dx, double dy, string descricao)
    {
        if (_session is null || _session.Selection.Count == 0) return;

        // The selection is split because entities tied to a building element have to move through
        // the model, while loose ones move directly in the drawing. Both moves share one
        // transaction, so one Undo reverts the whole nudge or drag.
        List<Entity> selecionadas = _session.Selection.ToList();
        List<Entity> comDono = selecionadas.Where(e => e.OwnerElement is not null).ToList();
        var semDono = selecionadas.Where(e => e.OwnerElement is null).ToList();

        using (_session.BeginTransaction(descricao))
        {
            if (semDono.Count > 0)
                _session.Run(TransformEntitiesCommand.Mover(semDono, dx, dy));

            if (comDono.Count > 0)
                SincronizarModeloAposTransformar(comDono, Transform2.Translation(dx, dy), false);
        }
    }

    /// <summary>
    /// Mostra o histórico da barra de comando como texto puro, para copiar e colar.
    /// </summary>
    private void MostrarJanelaDeTexto()
    {
        Window janela = new()
        {
            Title = "Histórico de comandos",
            Owner = this,
            Width = 720,
            Height = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new System.Windows.Controls.TextBox
            {
                Text = HistoricoBox.Text,
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 13,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            }
        };
        janela.ShowDialog();
    }

    private void EncerrarTransacao()
    {
        _transacao?.Dispose();
        _transacao = null;
    }

    /// <summary>
    /// MOVER e COPIAR: pede a seleção e entrega à ferramenta de mover.
    /// </summary>
    private void IniciarMoverOuCopiar(bool copiar) =>
        IniciarSobreSelecao(s => new MoveTool(s, copiar), copiar ? "COPIAR" : "MOVER");

    /// <summary>
    /// Aplica a transformação aos elementos do modelo cujas entidades estavam selecionadas.
    /// Com <paramref name="copiar"/>, acrescenta cópias transformadas em vez de mover os originais:
    /// o modelo passa a ter os dois.
    /// </summary>
    private void SincronizarModeloAposTransformar(IReadOnlyList<Entity> comDono, Transform2 t, bool copiar)
    {
        // Elements are collected once per owner id, so several selected entities of the same
        // element transform it only once.
        if (comDono.Count == 0 || Modelo is null) return;

        // Todos os elementos a tocar, entidade solta (parede/janela/porta) ou vão
        // cortado dentro da sua parede, sempre sobre os objetos do modelo. Vários vãos
        // da mesma parede não podem restaurar a mesma posição inicial.
        List<BuildingElement> elementos = comDono
            .Select(e => e.OwnerElement!.Value)
            .Distinct()
            .Select(id => Modelo.Buscar(id))
            .Where(e => e is not null)
            .Cast<BuildingElement>()
            .ToList();

        // Uma parede e um vão dela na mesma seleção resolvem-se com a geometria nova da parede:
        // o vão não é reposicionado por conta própria.
        var paredesNaSelecao = elementos.OfType<WallElement>().Select(p => p.Id).ToHashSet();

        double metros = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        var semDono = new List<Entity>();
        var tratados = new HashSet<Guid>();
        string descricao = copiar ? "Copiar elementos do modelo" : "Transformar elementos do modelo";

        AlterarModelo(descricao, () =>
        {
            foreach (var e in elementos)
            {
                if (e is OpeningElement vao)
                {
                    var parede = Modelo.Elementos.OfType<WallElement>()
                        .FirstOrDefault(p => p.Vaos.Any(v => v.Id == vao.Id));
                    // An opening whose wall is also selected, or whose wall cannot be found, is
                    // marked handled without being moved; in the first case the wall's new
                    // geometry carries the opening.
                    if (parede is null || paredesNaSelecao.Contains(parede.Id))
                    {
                        tratados.Add(vao.Id);
                        continue;
                    }
                    // When ReposicionarVao yields no position the opening stays where it is but is
                    // still marked handled, so its entities are not moved on their own.
                    if (ElementTransformer.ReposicionarVao(parede, vao, t, metros) is double posicao)
                    {
                        if (copiar)
                        {
                            // With copy, the new opening goes into the same wall at the new
                            // position and the original stays put.
                            var cópia = (OpeningElement)vao.CopiaComNovoId();
                            cópia.Posicao = posicao;
                            parede.Vaos.Add(cópia);
                        }
                        else
                        {
                            vao.Posicao = posicao;
                        }
                    }
                    tratados.Add(vao.Id);
                    continue;
                }

                var alvo = copiar ? e.CopiaComNovoId() : e;
                // Only elements the transformer accepted count as handled; the others fall through
                // to plain entity handling below.
                if (ElementTransformer.Transformar(alvo, t))
                {
                    if (copiar) Modelo.Acrescentar(alvo);
                    tratados.Add(e.Id);
                }
            }
        });

        // As entidades cujo elemento o modelo não tratou seguem como entidades comuns.
        foreach (var entidade in comDono)
            if (!tratados.Contains(entidade.OwnerElement!.Value))
                semDono.Add(entidade);

        // Essas se copiam ou se transformam entidade por entidade no desenho.
        if (semDono.Count == 0) return;

        if (copiar)
        {
            // Each clone is transformed before being added, so one undoable command creates the
            // copies already in place.
            var clones = semDono.Select(e => { var c = e.CloneEntity(); c.ApplyTransform(t); return c; }).ToList();
            _session!.Run(new AddEntitiesCommand(clones, clones.Count == 1 ? "Copiar 1 objeto" : $"Copiar {clones.Count} objetos"));
            return;
        }

        _session!.Run(new TransformEntitiesCommand(semDono, t, "Transformar objetos"));
    }

    /// <summary>ESPELHAR: primeiro a seleção, depois se os objetos de origem são apagados.</summary>
    private void IniciarEspelhar()
    {
        ExecutarComandoInterativo("ESPELHAR", async ctx =>
        {
            PromptSelectionResult sel = await ctx.GetSelectionAsync(new SelectionPromptOptions("ESPELHAR: selecione objetos"));
            if (sel.Status == PromptStatus.Cancel) return null;
            if (sel.Status != PromptStatus.OK) return "Nenhum objeto selecionado.";

            PromptStringResult re = await ctx.GetStringAsync(new StringPromptOptions("Apagar os objetos de origem?")
            {
                Palavras = new KeywordCollection(new Keyword("Sim"), new Keyword("Não", "N")),
                Padrao = "Não"
            });
            if (re.Status == PromptStatus.Cancel) return null;
            // Any answer other than Sim, including the default Não, keeps the original objects.
            bool apagarOriginal = re.Keyword == "Sim";
            return await EntregarAoMotor(ctx, new MirrorTool(_session!, manterOriginal: !apagarOriginal));
        });
    }

    /// <summary>OFFSET: a distância e depois a ferramenta.</summary>
    private void IniciarOffset()
    {
        ExecutarComandoInterativo("OFFSET", async ctx =>
        {
            double? dist = await PerguntarMedida(ctx, "OFFSET: distância entre o objeto e a paralela", _ultimaDistanciaOffset);
            if (dist is null) return null;
            // The distance is remembered only when the user confirms it, and it becomes the
            // suggested value for the next OFFSET and for the grid spacing.
            _ultimaDistanciaOffset = dist.Value;
            return await EntregarAoMotor(ctx, new OffsetTool(_session!, dist.Value));
        });
    }

    /// <summary>REPETIR em grade: sobre a seleção atual, pergunta colunas, linhas e as distâncias.</summary>
    private void RepetirEmGrade()
    {
        if (_session!.Selection.Count == 0)
        {
            InfoText.Text = "REPETIR: selecione os objetos antes.";
            return;
        }
        var valores = PromptDialog.PerguntarNumeros(this, "Repetir em grade",
            ("Colunas (para o lado):", 3, 1), ("Linhas (para cima):", 1, 1),
            ("Distância entre colunas:", _ultimaDistanciaOffset, double.MinValue),
            ("Distância entre linhas:", _ultimaDistanciaOffset, double.MinValue));
        if (valores is null) return;

        // Column and row counts are truncated to whole numbers; negative spacings are allowed and
        // place copies to the left or below.
        List<Entity> copias = ArrayBuilder.Retangular(_session.Selection,
            (int)valores[0], (int)valores[1], valores[2], valores[3]);
        if (copias.Count == 0)
        {
            InfoText.Text = "REPETIR: essa combinação não gera nenhuma cópia.";
            return;
        }
        _session.Run(new AddEntitiesCommand(copias, $"Repetir em grade ({(int)valores[0]}×{(int)valores[1]})"));
        InfoText.Text = $"{copias.Count} cópia(s) criada(s).";
        AtualizarTitulo();
    }

    private void RepetirEmCirculo()
    {
        if (_session!.Selection.Count == 0)
        {
            InfoText.Text = "REPETIR EM CÍRCULO: selecione os objetos antes.";
            return;
        }
        double? itens = PromptDialog.PerguntarNumero(this, "Repetir em círculo",
            "Quantas cópias no total (contando a original):", 6, 2);
        if (itens is null) return;

        bool girar = Dialogos.Confirmar(this,
            "Girar cada cópia junto com a posição?\n\n" +
            "Girando — as cópias acompanham o giro (degraus de escada caracol).\n" +
            "Em pé — todas ficam na mesma orientação (números de relógio).",
            "Repetir em círculo", "Girando", "Em pé");
        // The total count includes the original, so 6 means five new copies around the centre.
        IniciarFerramenta(new PolarArrayTool(_session, (int)itens.Value, girar));
    }

    /// <summary>
    /// Mostra o resumo da seleção: de que tipo, quantos, as medidas do primeiro objeto e em que camada —
    /// e permite trocar a camada. Mudar cor, linetype e espessura por objeto não se faz aqui.
    /// </summary>
    private void MostrarPropriedades()
    {
        if (_session!.Selection.Count == 0)
        {
            InfoText.Text = "PROPRIEDADES: selecione os objetos antes.";
            return;
        }

        var resumo = new System.Text.StringBuilder();
        foreach (var grupo in _session.Selection.GroupBy(e => e.GetType().Name).OrderByDescending(g => g.Count()))
            resumo.AppendLine($"  {NomeDeTipo(grupo.Key)}: {grupo.Count().ToString("N0", Ptbr)}");

        // As medidas do primeiro objeto da seleção.
        foreach (var e in _session.Selection.Take(1))
            DescreverMedidas(e, resumo);

        List<string> camadas = _session.Selection.Select(e => e.Layer.Name).Distinct().ToList();
        string atual = camadas.Count == 1 ? camadas[0] : "(várias)";

        string? escolhida = PromptDialog.PerguntarEscolha(this, "Propriedades",
            $"Seleção ({_session.Selection.Count} objeto(s)):\n\n{resumo}\n" +
            $"Camada atual: {atual}\nMover para a camada:",
            _session.Document.Layers.Select(l => l.Name), camadas.Count == 1 ? camadas[0] : null);
        if (escolhida is null) return;

        NordaVex.Core.Model.Layer? destino = _session.Document.Layers.FirstOrDefault(l => l.Name == escolhida);
        // Nothing is done when the chosen layer is gone or when every selected object is already
        // on it.
        if (destino is null || camadas.Count == 1 && camadas[0] == escolhida) return;

        _session.Run(new ChangeLayerCommand(_session.Selection, destino));
        InfoText.Text = $"{_session.Selection.Count} objeto(s) movido(s) para a camada {escolhida}.";
        AtualizarTitulo();
    }
}
