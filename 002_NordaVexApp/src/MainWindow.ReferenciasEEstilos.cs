using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Interop;
using NordaVex.App.Palettes;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Io;

namespace NordaVex.App;

/// <summary>
/// Janela principal do desktop: ribbon + canvas + linha de comando na base.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// REFEXT — vincula outro desenho como referência externa: o conteúdo é
    /// lido do arquivo em camadas travadas, e o bloco vinculado passa a ser
    /// inserido logo em seguida.
    /// </summary>
    private void AnexarReferenciaExterna()
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Desenhos CAD (*.dwg;*.dxf)|*.dwg;*.dxf",
            Title = "Desenho para referenciar",
        };
        if (dialogo.ShowDialog(this) != true)
            return;

        // The loaded content is written into this same document, so a reference to the file itself
        // is refused before anything is read.
        Document documento = _session.Document;
        string? caminhoAtual = documento.FilePath;
        // Paths are compared after GetFullPath and ignoring case, so a relative path or different
        // letter case still counts as the same file. A document never saved has no path and skips
        // the check.
        if (caminhoAtual is not null &&
            string.Equals(Path.GetFullPath(caminhoAtual), Path.GetFullPath(dialogo.FileName), StringComparison.OrdinalIgnoreCase))
        {
            Dialogos.Alertar(this, "Um desenho não pode referenciar a si mesmo.", "Referência externa");
            return;
        }

        string nome = Path.GetFileNameWithoutExtension(dialogo.FileName);
        // Only an ordinary block with this name blocks the attach. An earlier reference with the
        // same name is allowed and gets replaced below.
        if (documento.Blocks.TryGetValue(nome, out Block? existente) && !existente.IsExternalReference)
        {
            Dialogos.Alertar(this, "Já existe um bloco chamado \"" + nome + "\" neste desenho. " +
                "Renomeie o arquivo antes de referenciá-lo.", "Referência externa");
            return;
        }

        // The block is filled before it enters the table, so a failed read leaves the document's
        // block table as it was.
        var referencia = new Block
        {
            Name = nome,
            ExternalReferencePath = CaminhoRelativoAoDesenho(dialogo.FileName),
        };
        Mouse.OverrideCursor = Cursors.Wait;
        bool carregou;
        var ausentes = new List<string>();
        try
        {
            // The list of missing names is required by the loader, but this path reports only the
            // true/false result.
            carregou = DwgImporter.CarregarReferenciaExterna(documento, referencia, ausentes);
        }
        finally
        {
            // Inside finally, so the wait cursor is cleared even when the loader throws.
            Mouse.OverrideCursor = null;
        }

        if (!carregou)
        {
            Dialogos.Alertar(this, "Não foi possível ler \"" + Path.GetFileName(dialogo.FileName) +
                "\", ou o desenho está vazio.", "Referência externa");
            return;
        }

        // Indexer assignment, so an older reference with the same name is overwritten, not
        // duplicated.
        documento.Blocks[nome] = referencia;
        AtualizarPainelDeCamadas();
        Registrar($"Referência externa \"{nome}\": {referencia.Entities.Count:N0} objetos, " +
            "em camadas travadas. É um vínculo — o desenho continua no outro arquivo.");
        // Placing the block starts straight away as a normal insert tool.
        IniciarFerramenta(new InsertBlockTool(_session, referencia, 1, 0, null));
    }

    /// <summary>
    /// Relê do disco todas as referências externas do desenho e informa as
    /// que não foram encontradas.
    /// </summary>
    private void RecarregarReferenciasExternas()
    {
        DrawingSession session = _session;
        // ToList takes a copy before loading, so the loop walks a fixed list even if loading
        // changes the block table.
        var referencias = session.Document.Blocks.Values.Where(b => b.IsExternalReference).ToList();
        if (referencias.Count == 0)
        {
            InfoText.Text = "Este desenho não tem referências externas.";
            return;
        }

        Mouse.OverrideCursor = Cursors.Wait;
        var ausentes = new List<string>();
        int carregadas = 0;
        try
        {
            foreach (Block referencia in referencias)
            {
                // One reference that fails does not stop the rest. Only successes are counted, and
                // the missing ones pile up in the list.
                if (DwgImporter.CarregarReferenciaExterna(session.Document, referencia, ausentes))
                    carregadas++;
            }
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        AtualizarPainelDeCamadas();
        // Only block contents changed, so the scene is told explicitly to redraw the inserts that
        // show them.
        session.NotifySceneChanged();
        Registrar(ausentes.Count == 0
            ? (string)$"{carregadas} referência(s) externa(s) relida(s) do disco."
            : $"{carregadas} relida(s); não encontrada(s): {string.Join(", ", ausentes)}.");
    }

    /// <summary>
    /// COTACONT — cota contínua: a peça recebe a próxima cota já emendada na
    /// anterior. Exige uma cota (linear/alinhada/angular) que tenha acabado
    /// de acabar; sem ela, orienta a primeira cota.
    /// </summary>
    private void CotarContinuo()
    {
        if (_session is null)
            return;
        // Returns null when there is no dimension to continue from, which is the hint case below.
        ContinuousDimensionTool? ferramenta = ContinuousDimensionTool.Criar(_session, _ultimaAlturaCota);
        if (ferramenta is null)
        {
            InfoText.Text = "Cota contínua: faça a primeira cota (COTA) e depois emende as outras com COTACONT.";
            Registrar(InfoText.Text);
            return;
        }
        IniciarFerramenta(ferramenta);
    }

    /// <summary>
    /// COTAESTILO — os estilos de cota do desenho. Ajustar um estilo já usado
    /// pelas cotas atualiza todas na mesma hora. Os números são milímetros de
    /// folha impressa — a mesma escala das alturas de texto digitadas.
    /// </summary>
    private void EscolherEstiloDeCota()
    {
        if (_session is null)
            return;
        DimensionStyleTable tabela = _session.Document.DimensionStyles;
        // Drawing-space height of 1 mm on paper at the current scale and unit. The editor uses it
        // to convert paper millimetres.
        double altura1 = PlotScale.AlturaNoDesenho(1, _ultimaUnidade, DenominadorDaEscala);
        string alerta = $"Medidas em milímetros no papel, impresso a 1:{DenominadorDaEscala:0} " +
            $"(desenho em {NomeDaUnidade(_ultimaUnidade)}). Mudar um estilo muda todas as " +
            "cotas que já o usam; um Ctrl+Z desfaz.";

        EditorDeEstiloDeCota.Resultado? resultado =
            EditorDeEstiloDeCota.Editar(this, tabela, altura1, alerta);
        if (resultado is null)
            return;

        int atualizadas = 0;
        // New styles and every edit share one transaction, so a single Ctrl+Z undoes the whole
        // dialog.
        using (_session.BeginTransaction("Estilo de cota"))
        {
            foreach (DimensionStyle novo in resultado.Novos)
            {
                novo.AlteradoAqui = true;
                tabela.Add(novo);
            }
            // Model space and all layouts are gathered once, so every edited style searches the
            // same full set of dimensions.
            var entidades = _session.Document.ModelEntities
                .Concat(_session.Document.Layouts.SelectMany(l => l.Entities))
                .ToList();
            foreach (DimensionStyle editado in resultado.Editados)
            {
                // The stored style is looked up by name, so the command gets both the old and the
                // new version.
                var comando = new ChangeDimensionStyleCommand(tabela.Get(editado.Name), editado, entidades);
                _session.Run(comando);
                atualizadas += comando.CotasAtualizadas;
            }
        }
        // Current holds a name. Atual gives the resolved style, whose text height becomes the
        // default for new dimensions.
        tabela.Current = resultado.Atual;
        DimensionStyle atual = tabela.Atual;
        _ultimaAlturaCota = atual.AlturaDoTexto;
        // The drawing is marked changed even when only the current style was switched, since that
        // switch sits outside the transaction.
        _session.Undo.MarcarSujo();
        AgendarReconstrucao();
        Registrar("Estilo de cota \"" + atual.Name + "\" para as cotas novas" +
            (resultado.Editados.Count > 0 ? $"; {resultado.Editados.Count} estilo(s) ajustado(s), {atualizadas} cota(s) atualizada(s)." : "."));
    }

    /// <summary>
    /// Any unit not listed, centimetres included, is shown as centimetres.
    /// </summary>
    private static string NomeDaUnidade(DrawingUnit unidade) => unidade switch
    {
        DrawingUnit.Milimetro => "milímetros",
        DrawingUnit.Metro => "metros",
        _ => "centímetros",
    };

    /// <summary>
    /// ESTILO — configura o estilo de TEXTO (fonte, largura, inclinação): os
    /// textos novos passam a usá-lo até a próxima troca.
    /// </summary>
    private void EscolherEstiloDeTexto()
    {
        TextStyleTable estilos = _session.Document.TextStyles;
        var opcoes = estilos.Nomes.ToList();
        // The create option is added after the existing names, so it is always the last choice.
        opcoes.Add(CriarNovoEstilo);
        string? escolha = PromptDialog.PerguntarEscolha(this, "Estilo de texto",
            "Os textos novos usarão este estilo:", opcoes, estilos.Current);
        if (escolha is null)
            return;

        TextStyle? estilo;
        if (escolha == CriarNovoEstilo)
        {
            string? nome = PromptDialog.PerguntarTexto(this, "Novo estilo de texto",
                "Nome do estilo:", "TEXTO " + DateTime.Now.ToString("HHmm"));
            if (string.IsNullOrWhiteSpace(nome))
                return;
            if (estilos.Contains(nome))
            {
                Dialogos.Alertar(this, "Já existe um estilo chamado \"" + nome + "\".", "Estilo de texto");
                return;
            }
            // The new style starts as a copy of the current style's font, width and slant.
            TextStyle atual = estilos.Atual;
            estilo = new TextStyle
            {
                Name = nome.Trim(),
                FontName = atual.FontName,
                RenderFontName = atual.RenderFontName,
                WidthFactor = atual.WidthFactor,
                ObliqueAngle = atual.ObliqueAngle,
            };
            // The style is added before the remaining prompts. If they are cancelled, it stays in
            // the table with the copied values.
            estilos.Add(estilo);
        }
        else
        {
            estilo = estilos.Get(escolha);
        }

        string? fonte = PromptDialog.PerguntarTexto(this, "Estilo \"" + estilo.Name + "\"",
            "Fonte (nome como aparece no Windows — Arial, Consolas, ISOCPEUR…):", estilo.RenderFontName);
        // Null means cancel. An empty answer goes on and keeps the current font (see the check
        // below).
        if (fonte is null)
            return;
        // Slant is asked in degrees and stored in radians. For example, 0.2618 rad shows as 15.
        double[]? numeros = PromptDialog.PerguntarNumeros(this, "Estilo \"" + estilo.Name + "\"",
            ("Largura das letras (1 = normal, 0,8 = apertadas):", estilo.WidthFactor, 1e-9),
            ("Inclinação, em graus:", estilo.ObliqueAngle * 180.0 / Math.PI, -85));
        if (numeros is null)
            return;

        // FontName and RenderFontName get the same typed name.
        if (!string.IsNullOrWhiteSpace(fonte))
        {
            estilo.FontName = fonte.Trim();
            estilo.RenderFontName = fonte.Trim();
        }
        estilo.WidthFactor = numeros[0];
        // Degrees back to radians: 15 × π / 180 ≈ 0.2618.
        estilo.ObliqueAngle = numeros[1] * Math.PI / 180.0;
        // The edited or new style becomes the one used by new texts.
        estilos.Current = estilo.Name;
        _session.Undo.MarcarSujo();
        _session.NotifySceneChanged();
        Registrar((string)$"Estilo de texto \"{estilo.Name}\": fonte {estilo.RenderFontName}, " +
            $"largura {estilo.WidthFactor:0.##}.");
    }

    /// <summary>
    /// ANEXARFUNDO — importa um outro desenho como CÓPIA travada num tom
    /// discreto: serve para alinhar o que está sendo feito por cima do
    /// desenho da obra. Não é vínculo — se o arquivo for alterado depois,
    /// é preciso anexar de novo. Desfaz com único Ctrl+Z e dá para apagar
    /// a camada inteira.
    /// </summary>
    private void AnexarDesenhoDeFundo()
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Desenhos CAD (*.dwg;*.dxf)|*.dwg;*.dxf",
            Title = "Desenho para usar como fundo",
        };
        if (dialogo.ShowDialog(this) != true)
            return;

        Document origem;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Any read error is caught and its message shown. The cursor is restored by finally
            // either way.
            origem = new DwgImporter().Import(dialogo.FileName).Document;
        }
        catch (Exception ex)
        {
            Dialogos.Erro(this, "Não foi possível ler o desenho:\n" + ex.Message);
            return;
        }
        finally { Mouse.OverrideCursor = null; }

        if (origem.Entities.Count == 0)
        {
            Dialogos.Avisar(this, "Esse desenho está vazio.");
            return;
        }

        // The name is upper-cased and capped at 40 characters. A file named with 50 characters
        // keeps only the first 40 of "FUNDO-" plus that name.
        string nomeCamada = ("FUNDO-" + Path.GetFileNameWithoutExtension(dialogo.FileName).ToUpperInvariant());
        if (nomeCamada.Length > 40)
            nomeCamada = nomeCamada.Substring(0, 40);
        bool confirmado = Dialogos.Confirmar(this,
            $"O desenho vai entrar na camada travada \"{nomeCamada}\", " +
            $"com {origem.Entities.Count:N0} objetos.\n\n" +
            "Importante: é uma CÓPIA do arquivo, não um vínculo. Se o outro desenho for " +
            "alterado depois, será preciso anexá-lo de novo.",
            "Anexar desenho de fundo", "Anexar", "Cancelar", perigoso: true);
        if (!confirmado)
            return;

        Layer? camada = _session.Document.Layers.FirstOrDefault(l =>
            string.Equals(l.Name, nomeCamada, StringComparison.OrdinalIgnoreCase));
        if (camada is null)
        {
            camada = new Layer
            {
                Name = nomeCamada,
                Color = new ColorRgb(128, 128, 128),
                LineWeightMm = 0.09,
                IsLocked = true,
            };
            // The layer is added outside the undoable command. Ctrl+Z removes the copies but not the
            // layer.
            _session.Document.Layers.Add(camada);
            // The layer list is kept sorted by name, ignoring case, so the new layer lands in order.
            _session.Document.Layers.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }

        var copias = new List<Entity>(origem.Entities.Count);
        foreach (Entity orig in origem.Entities)
        {
            // Each entity is cloned, so the copies have no tie to the source document.
            Entity c = orig.CloneEntity();
            c.Layer = camada;
            // Line weight and colour are cleared so the copies take the thin grey of the layer.
            c.LineWeightMm = null;
            c.DefinirCor(null);
            copias.Add(c);
        }
        // All copies go in one command, so one Ctrl+Z removes the whole background.
        _session.Run(new AddEntitiesCommand(copias, "Anexar fundo " + nomeCamada));
        AtualizarPainelDeCamadas();
        Registrar((string)$"{copias.Count:N0} objetos anexados na camada travada " +
            $"\"{nomeCamada}\". Destrave a camada se quiser editá-los.");
        ZoomEstendido();
        AtualizarTitulo();
    }

    private void IniciarTexto()
    {
        ExecutarComandoInterativo("TEXTO", async ctx =>
        {
            PromptStringResult conteudo = await ctx.GetStringAsync(
                new StringPromptOptions("TEXTO: o que escrever"));
            // Blank text counts as cancel, as does any status other than OK.
            if (conteudo.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(conteudo.Text))
                return null;
            double? altura = await PerguntarMedida(ctx, "Altura das letras", _ultimaAlturaTexto);
            if (altura is null)
                return null;
            // The height is kept as the default for the next TEXTO.
            _ultimaAlturaTexto = altura.Value;
            return await EntregarAoMotor(ctx, new TextTool(_session, conteudo.Text, altura.Value));
        });
    }

    /// <summary>
    /// ERASE: remove os objetos selecionados do desenho, numa única transação
    /// desfazível. Os elementos do modelo a que os objetos pertenciam saem
    /// do modelo junto.
    /// </summary>
    private void ApagarSelecao()
    {
        if (_session.Selection.Count == 0)
        {
            InfoText.Text = "Nada selecionado para apagar.";
            return;
        }
        // The selection is copied before it is cleared, because the delete command needs the list.
        var apagaveis = _session.Selection.ToList();
        _session.Selection.Clear();
        // Os donos são lidos ANTES do comando apagar os objetos.
        var donos = apagaveis.Select(e => e.OwnerElement).OfType<System.Guid>().Distinct().ToList();
        // Deleting objects and removing their model elements share one transaction, so they undo
        // together.
        using (_session.BeginTransaction("Apagar"))
        {
            _session.Run(new DeleteEntitiesCommand(apagaveis));
            // Model elements are touched only when some object had an owner and a model exists.
            if (donos.Count > 0 && Modelo is not null)
                AlterarModelo("Apagar elemento(s) do modelo", () => RemoverElementosDoModelo(donos));
            InfoText.Text = apagaveis.Count == 1 ? "1 objeto apagado." : $"{apagaveis.Count} objetos apagados.";
            AtualizarTitulo();
        }
    }

    /// <summary>Remove os elementos do modelo.</summary>
    private void RemoverElementosDoModelo(IEnumerable<System.Guid> ids)
    {
        foreach (System.Guid id in ids)
            Modelo!.Remover(id);
    }

    private void EncerrarFerramenta()
    {
        EncerrarTransacao();
        _tool = null;
        _comandoRodando = false;
        CanvasView.Cursor = null;
        _rastreio.Limpar();
        _rastreioAtual = null;
        _candidatoAFixar = null;
        _recemFixado = null;
        PromptText.Text = "Comando:";
        CommandBox.Clear();
        EsconderBarraDeOpcoes();
        CanvasView.InvalidateVisual();
    }

    private void MostrarAjuda()
    {
        Dialogos.Relatorio(this, "Comandos do NordaVex", Dialogs.GuiaDeUso.ListaDeComandos());
    }

    /// <summary>
    /// Teclas do campo do comando: Esc cancela tudo; as setas escolhem da
    /// sugestão (quando ela está aberta) ou recuperam linhas já digitadas;
    /// Tab aceita a sugestão; Enter ou a barra de espaço entregam a linha.
    /// No campo vazio, a barra de espaço vai antes ao comando em curso.
    /// </summary>
    private void CommandBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CommandBox.Clear();
            // The box is cleared first, so a cancelled command leaves no half-typed text behind.
            CancelarTudo();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            if (SugestoesPopup.IsOpen)
                MoverSugestao(e.Key == Key.Down ? 1 : -1);
            else
                RecuperarDoHistorico(e.Key == Key.Up ? 1 : -1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Tab && SugestoesPopup.IsOpen)
        {
            AceitarSugestao();
            e.Handled = true;
            return;
        }

        // On an empty box, space goes first to the running command. If the command does not take
        // it, it falls through and is delivered as an empty line.
        if (e.Key == Key.Space && CommandBox.Text.Trim().Length == 0)
        {
            if (_contexto?.TratarEspaco() == true)
            {
                CanvasView.InvalidateVisual();
                e.Handled = true;
                return;
            }
        }

        if (e.Key != Key.Enter && e.Key != Key.Space)
            return;

        // Com a sugestão aberta, a linha entregue é a sugestão escolhida.
        if (SugestoesPopup.IsOpen)
        {
            // When a suggestion is highlighted, it replaces what was typed.
            string? sugestao = SugestoesLista.SelectedItem as string;
            if (sugestao is not null)
            {
                CommandBox.Text = sugestao;
                FecharSugestoes();
            }
        }

        string digitado = CommandBox.Text.Trim();
        // Marked handled so Enter or space is not also typed into the box.
        e.Handled = true;
        CommandBox.Clear();
        FecharSugestoes();
        EntregarLinha(digitado);
    }

    #region Ponte para os testes automatizados (NordaVex.App.Tests)
    // Estas propriedades e métodos internal deixam a suíte de testes observar
    // o estado da janela e dirigir as mesmas entradas (teclado, ribbon) do
    // usuário.

    /// <summary>A sessão de edição da aba ativa (documento + seleção + desfazer).</summary>
    internal DrawingSession SessaoDeTeste => _session;

    /// <summary>
    /// O modelo da construção da aba ativa; <c>null</c> quando o desenho não veio do
    /// assistente.
    /// </summary>
    internal NordaVex.Core.Building.BuildingModel? ModeloDeTeste => _aba?.Modelo;

    /// <summary>Adota o tipo do elemento, como a escolha do usuário faria.</summary>
    internal void AdotarTipoDeTeste(NordaVex.Core.Building.ElementKind especie, NordaVex.Core.Building.ElementType tipo) => AdotarTipo(especie, tipo);

    /// <summary>O estilo que o último carimbo resolveu.</summary>
    internal string? ModeloDeCarimboDeTeste => _ultimoModeloDeCarimbo;

    /// <summary>Um clique do mouse no ponto <paramref name="ponto"/>; só vale quando o comando em curso aceita o clique.</summary>
    internal bool CliqueDeTeste(Point2 ponto)
    {
        // The same check the real canvas click uses, so tests cannot click past a command that is
        // not waiting for a point.
        if (!CliqueVaiParaOComando(_tool is not null, _contexto)) return false;
        _contexto!.OnClick(ponto);
        return true;
    }

    /// <summary>Se o comando em curso tem uma prévia.</summary>
    internal bool TemPreviaDeTeste => _contexto?.Preview is not null;

    /// <summary>Cancela tudo, como a tecla Esc.</summary>
    internal void EscDeTeste() => CancelarTudo();

    /// <summary>O que a linha de comando está perguntando agora.</summary>
    internal string PerguntaNaTelaDeTeste => PromptText.Text;

    /// <summary>Marca que a janela de seleção espera o segundo clique.</summary>
    internal void AbrirJanelaDeSelecaoDeTeste() => _janelaEsperandoSegundoClique = true;

    /// <summary>Se a janela de seleção está aguardando o segundo canto.</summary>
    internal bool JanelaDeSelecaoAbertaDeTeste => _janelaEsperandoSegundoClique;

    /// <summary>Seleciona por clique o que está em torno do ponto mundo (com tolerância e Shift como no desktop).</summary>
    internal bool SelecionarPorCliqueDeTeste(Point2 mundo, double tolerancia = 5, bool acumular = false) =>
        SelecionarPorCliqueMundo(mundo, tolerancia, acumular);

    /// <summary>Se um comando está em curso.</summary>
    internal bool ComandoAbertoDeTeste => _comandoRodando;

    /// <summary>Regera a planta do modelo.</summary>
    internal void RegerarPlantaDeTeste() => RegerarPlanta();

    /// <summary>Se a barra de opções está visível.</summary>
    internal bool BarraDeOpcoesVisivelDeTeste => BarraDeOpcoes.Visibility == Visibility.Visible;

    /// <summary>O elemento de entrada do campo <paramref name="rotulo"/> da barra (o controle depois do texto do campo).</summary>
    internal FrameworkElement? CampoDaBarraDeTeste(string rotulo)
    {
        foreach (object? filho in ItensDaBarra.Children)
        {
            // Cada campo é uma linha (StackPanel) com o rótulo seguido do controle.
            if (filho is not StackPanel painel || painel.Children.Count < 2) continue;
            // Field labels carry a trailing colon, so the lookup adds it to the given label.
            if (painel.Children[0] is not TextBlock label || label.Text != rotulo + ":") continue;
            return painel.Children[1] as FrameworkElement;
        }
        return null;
    }

    /// <summary>A caixa de marcar da barra com o texto <paramref name="texto"/>.</summary>
    internal System.Windows.Controls.CheckBox? MarcavelDaBarraDeTeste(string texto) =>
        ItensDaBarra.Children.OfType<System.Windows.Controls.CheckBox>().FirstOrDefault(c => (string?)c.Content == texto);

    /// <summary>O botão da barra marcado com o nome <paramref name="nome"/>.</summary>
    internal System.Windows.Controls.Button? PastilhaDaBarraDeTeste(string nome) =>
        ItensDaBarra.Children.OfType<System.Windows.Controls.Button>().FirstOrDefault(b => (b.Tag as string) == nome);

    /// <summary>A dica que o cursor está mostrando agora (<c>null</c> quando não há dica).</summary>
    internal string? DicaDoCursorDeTeste =>
        DicaDoComando() is ({ } rotulo, { } opcoes) ? rotulo + (opcoes.Count > 0 ? " | " + string.Join(' ', opcoes.Select(o => o.Nome)) : "") : null;

    /// <summary>Se uma tecla simples iria para o desenho: nem a caixa do comando nem um campo da barra estão com o foco.</summary>
    internal bool DesvioDeTeclaAgiriaDeTeste() => !CommandBox.IsKeyboardFocusWithin && !DigitandoNumCampo();

    private bool DigitandoNumCampo()
    {
        if (BarraDeOpcoes.IsKeyboardFocusWithin)
            return true;
        // Any text box with focus other than the command box counts as typing into a field.
        return Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase campo && campo != CommandBox;
    }

    /// <summary>A barra de espaço entregue ao comando em curso; <c>true</c> quando ele a tratou.</summary>
    internal bool EspacoDeTeste() => _contexto?.TratarEspaco() ?? false;

    /// <summary>Metros por unidade do desenho em uso.</summary>
    internal double MetrosPorUnidadeDeTeste => MetrosPorUnidadeDoDesenho;

    /// <summary>A unidade do desenho em uso.</summary>
    internal DrawingUnit UnidadeDeTeste => _ultimaUnidade;

    /// <summary>Quantas abas de desenho estão abertas.</summary>
    internal int AbasDeTeste => _abas.Count;

    /// <summary>A aba ativa.</summary>
    internal DrawingTab AbaAtualDeTeste => _aba!;

    /// <summary>Repinta a tela de trabalho.</summary>
    internal void RepintarDeTeste() => CanvasView.InvalidateVisual();

    /// <summary>Zoom Estendido programático (como o botão do ribbon).</summary>
    internal void ZoomEstendidoDeTeste() => ZoomEstendido();

    /// <summary>Troca de aba, como o atalho Ctrl+Tab.</summary>
    internal void AlternarAbaDeTeste(int passo = 1) => AlternarAba(passo);

    /// <summary>Marca todas as abas como salvas.</summary>
    internal void MarcarTudoSalvoDeTeste()
    {
        foreach (DrawingTab aba in _abas)
            aba.Session.Undo.MarkSaved();
    }

    /// <summary>Repõe a unidade padrão em centímetros.</summary>
    internal void RestaurarUnidadePadraoDeTeste() => _unidadePadrao = DrawingUnit.Centimetro;

    /// <summary>Se o realce do modelo está ativo.</summary>
    internal bool RealceDoModeloDeTeste => _ui.RealcarModelo;

    /// <summary>
    /// Alterna um ponto de rastreio em <paramref name="ponto"/>, com a
    /// tolerância de clique da sessão.
    /// </summary>
    internal void FixarPontoDeRastreioDeTeste(Point2 ponto) => _rastreio.Alternar(ponto, _session?.ToleranciaDeClique ?? 0);

    /// <summary>
    /// Move o cursor para <paramref name="mundo"/> e devolve a distância do
    /// rastreio atual (0 sem rastreio), em mundo.
    /// </summary>
    internal double MoverCursorDeTeste(Point2 mundo)
    {
        _cursorMundo = mundo;
        AtualizarEngate();
        // Constraints are applied as for a real mouse move, so the hover sees the same point the
        // user would.
        Point2 comRestricoes = AplicarRestricoes(_cursorMundo);
        _contexto?.OnHover(comRestricoes);
        return _rastreioAtual?.Distancia ?? 0;
    }

    /// <summary>Âncora do rastreio do cursor agora (<c>null</c> = inativo).</summary>
    internal Point2? AncoraDeRastreioDeTeste => _rastreioAtual?.Origem;

    /// <summary>
    /// Mostra a paleta <paramref name="chave"/>, abrindo o painel direito se
    /// preciso.
    /// </summary>
    internal void AbrirPaletaDeTeste(string chave)
    {
        Paleta? paleta = _doca?.Buscar(chave);
        if (paleta is null)
            return;
        // The right panel is opened first, because a palette inside a hidden panel would stay out
        // of view.
        if (PainelDireito.Visibility != Visibility.Visible)
            AjustarPainelDireito(true);
        // Toggled only when hidden or collapsed, so an open palette is not closed by mistake.
        if (paleta.Visibility != Visibility.Visible || paleta.Recolhida)
            AlternarPaleta(chave);
    }

    /// <summary>Lê o estado das paletas.</summary>
    internal List<EstadoDaPaleta> GuardarPaletasDeTeste() => _doca?.LerEstado() ?? [];

    /// <summary>Recoloca as paletas de acordo com o estado lido (como a abertura da janela faz).</summary>
    internal void RestaurarPaletasDeTeste(List<EstadoDaPaleta> estado)
    {
        // The state is applied before the column is rebuilt, so the rebuild uses the restored
        // order.
        _doca?.AplicarEstado(estado);
        _doca?.Remontar();
    }

    /// <summary>Quais paletas estão abertas na coluna, na ordem.</summary>
    internal IReadOnlyList<string> PaletasAbertasDeTeste => _doca?.AbertasNaColuna ?? Array.Empty<string>();
    #endregion

    /// <summary>Entrega uma linha de comando como se o Enter tivesse sido digitado agora.</summary>
    internal void EntregarLinha(string digitado)
    {
        // An empty line confirms the running command, or repeats the last one when none is
        // running.
        if (digitado.Length == 0)
        {
            // Enter ou barra de espaço com a caixa vazia, como no AutoCAD.
            if (_comandoRodando)
                ConfirmarFerramenta();
            else
                RepetirUltimoComando();
            return;
        }

        // Durante um comando, a linha é primeiro oferecida como ponto digitado.
        if (_comandoRodando && TentarPontoDigitado(digitado))
            return;

        // Plugins are asked only when no built-in command matches, so built-in names always win.
        AppCommand? comando = CommandRegistry.Resolve(digitado);
        if (comando is null && TentarComandoDePlugin(digitado))
            return;
        if (comando is null)
        {
            InfoText.Text = _comandoRodando
                ? "Opção desconhecida: \"" + digitado + "\"."
                : "Comando desconhecido: \"" + digitado + "\". Digite AJUDA para ver a lista.";
            return;
        }

        // Inside a command, only transparent commands run. The rest are refused without leaving
        // the command.
        if (_comandoRodando && !EhTransparente(comando.Value))
        {
            // Durante um comando, só valem os comandos transparentes.
            InfoText.Text = "\"" + digitado + "\" não vale aqui — termine ou cancele o comando (Esc).";
            return;
        }

        // Only lines that actually run a command go into the history.
        GuardarNoHistorico(digitado);
        ExecutarComando(comando.Value);
    }

    /// <summary>
    /// Oferece o que foi digitado ao comando em curso (coordenada, rumo,
    /// ângulo) antes de resolvê-lo como comando; devolve se o comando o
    /// aceitou.
    /// </summary>
    private bool TentarPontoDigitado(string digitado)
    {
        if (!_comandoRodando || _contexto is null)
            return false;
        // The current constrained cursor is sent first, because the command may read typed input
        // relative to it.
        _contexto.OnHover(AplicarRestricoes(_cursorMundo));
        bool aceitou = _contexto.OnText(digitado);
        if (aceitou)
            CanvasView.InvalidateVisual();
        return aceitou;
    }

    /// <summary>
    /// Enter (ou espaço) com a caixa vazia durante o comando: o contexto
    /// confirma o que o cursor estava mostrando.
    /// </summary>
    private void ConfirmarFerramenta()
    {
        if (!_comandoRodando)
            return;
        // While a command is running, a context is expected to exist.
        _contexto!.OnEnter();
        CanvasView.InvalidateVisual();
    }
}
