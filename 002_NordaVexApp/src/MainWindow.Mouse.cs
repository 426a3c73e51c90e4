using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Navigation;

namespace NordaVex.App;

public partial class MainWindow
{
    /// <summary>
    /// O clique do desenho vai para o comando quando há ferramenta ou o comando espera um
    /// ponto — exceto enquanto ele está selecionando objetos. Testável de fora da janela.
    /// </summary>
    internal static bool CliqueVaiParaOComando(bool temFerramenta, CommandContext? contexto) =>
        (temFerramenta || contexto?.AguardandoPonto == true) && contexto?.SelecionandoObjetos != true;

    private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // O clique no desenho dá a ele o foco do teclado.
        CanvasView.Focus();
        Point screen = e.GetPosition(CanvasView);

        // The 3D view gets the press first. When it handles it, none of the 2D panning, grip or
        // selection logic below runs.
        if (Mouse3DDown(e, screen)) return;
        if (e.ChangedButton == MouseButton.Middle)
        {
            // Botão do meio: dois cliques enquadram tudo; segurado, faz o pan.
            if (e.ClickCount == 2)
            {
                ZoomEstendido();
                return;
            }
            GuardarVista(false);
            _panning = true;
            _lastMouse = screen;
            CanvasView.CaptureMouse();
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            // An overlay under the cursor consumes the click before any double-click edit,
            // measurement or command input.
            if (SobreposicaoNoClique(screen)) return;
            // Duplo clique em cima de um texto, cota, bloco ou hachura abre a edição dele.
            // Não vale no meio de um comando nem no modo de medir.
            if (e.ClickCount == 2 && _tool == null && !_ui.Medindo && _contexto?.AguardandoPonto != true)
            {
                EditarObjetoSobOCursor();
                return;
            }

            Point2 p = PontoDeTrabalho(screen);

            if (_ui.Medindo) { TratarCliqueDeMedicao(p); return; }

            // Com uma ferramenta rodando OU com um comando esperando o ponto, o clique é para
            // o comando.
            if (CliqueVaiParaOComando(_tool != null, _contexto))
            {
                // CliqueVaiParaOComando returns true only when _contexto is non-null or a tool
                // exists. This line relies on a running tool always having a context.
                _contexto!.OnClick(p);
                CanvasView.InvalidateVisual();
            }
            else
            {
                _pressao = screen;
                // This resets the drag threshold for the new press. Grips and selection only move
                // after PassouDoLimiar, so a plain click moves nothing.
                _arrastePassouDoLimiar = false;
                // Grip types are tried in a fixed priority: model grip, element grip, entity grip,
                // then the selection body, then the selection window. The first match takes the
                // press.
                if (PegarAlcaDoModelo(p)) return;
                if (PegarAlcaDeElemento(p)) return;
                if (PegarAlca(p) is { } alca)
                {
                    _alcaArrastada = alca;
                    // The drag anchor is the grip's own position, not the clicked point, so
                    // restrictions such as F8 measure from the grip.
                    _ancoraDoArraste = alca.Item3;
                    InfoText.Text = "Arraste a alça e solte no lugar (F8 trava na horizontal/vertical; Esc cancela).";
                    CanvasView.CaptureMouse();
                }
                else if (!_comandoRodando && _session is { Selection.Count: > 0 } && SobASelecao(p))
                {
                    // Segurou em cima da seleção: arrastar move os objetos selecionados.
                    _arrasteDaSelecao = p;
                    _ancoraDoArraste = p;
                    // The accumulated offset starts at zero. A release before the threshold
                    // therefore moves the selection by nothing.
                    _arrasteAcumulado = Point2.Origin;
                    InfoText.Text = "Arraste a seleção e solte no lugar (Esc cancela).";
                    CanvasView.CaptureMouse();
                }
                else if (_janelaEsperandoSegundoClique)
                {
                    // O 2º clique da janela de seleção pode vir arrastado.
                    _lastMouse = screen;
                    CanvasView.CaptureMouse();
                }
                else
                {
                    // O botão esquerdo segurado abre a janela de seleção.
                    _dragStart = screen;
                    _lastMouse = screen;
                    _arrastandoSelecao = true;
                    CanvasView.CaptureMouse();
                }
            }
        }
    }

    private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        Point screen = e.GetPosition(CanvasView);

        if (Mouse3DMove(screen)) return;

        if (_panning)
        {
            // Pan deltas are in screen pixels, so each DIP difference is scaled by _pixelsPorDip;
            // _lastMouse is reset every step so the pan stays incremental.
            _viewport.Pan((screen.X - _lastMouse.X) * _pixelsPorDip, (screen.Y - _lastMouse.Y) * _pixelsPorDip);
            _lastMouse = screen;
            CanvasView.InvalidateVisual();
            return;
        }

        _lastMouse = screen;
        _cursorNoDesenho = true;
        _cursorMundo = _viewport.ScreenToWorld(screen.X * _pixelsPorDip, screen.Y * _pixelsPorDip);
        AtualizarEngate();
        if (_janelaEsperandoSegundoClique) CanvasView.InvalidateVisual(); // o retângulo segue o mouse

        if (_alcaDoModelo is not null)
        {
            if (PassouDoLimiar(screen)) MoverAlcaDoModelo(AplicarRestricoes(_cursorMundo));
            return;
        }
        if (_alcaDeElemento is not null)
        {
            if (PassouDoLimiar(screen)) MoverAlcaDeElemento(AplicarRestricoes(_cursorMundo));
            return;
        }
        if (_alcaArrastada is { } arrastando)
        {
            // A alça só anda depois que o mouse passa do limiar; o clique parado não a move.
            if (PassouDoLimiar(screen))
            {
                arrastando.Item4.MoveGrip(arrastando.Item2, AplicarRestricoes(_cursorMundo));
                CanvasView.InvalidateVisual();
            }
            return;
        }
        if (_arrasteDaSelecao is { } origem)
        {
            if (PassouDoLimiar(screen))
            {
                Point2 ponta = AplicarRestricoes(_cursorMundo);
                // Only the offset from the press point is stored; the objects are not moved here.
                // Moving from (2,3) to (5,7) gives an offset of (3,4).
                _arrasteAcumulado = new Point2(ponta.X - origem.X, ponta.Y - origem.Y);
                CanvasView.InvalidateVisual();
            }
            return;
        }
        if (SobreposicaoNoMovimento(screen)) return;
        AtualizarObjetoSobOCursor();

        // The model grip, the element grip and the entity grip each set the cursor in that order.
        // When more than one changes on the same move, the last one checked decides the cursor.
        var alcaDoModeloAntes = _alcaDoModeloSobOCursor;
        _alcaDoModeloSobOCursor = AlcaDoModeloSobOCursor(_cursorMundo);
        if (alcaDoModeloAntes != _alcaDoModeloSobOCursor)
        {
            CanvasView.Cursor = _alcaDoModeloSobOCursor.HasValue ? Cursors.SizeAll : null;
            CanvasView.InvalidateVisual();
        }

        var alcaDeElementoAntes = _alcaDeElementoSobOCursor;
        _alcaDeElementoSobOCursor = AlcaDeElementoSobOCursor(_cursorMundo);
        if (alcaDeElementoAntes != _alcaDeElementoSobOCursor)
        {
            CanvasView.Cursor = _alcaDeElementoSobOCursor.HasValue ? Cursors.SizeAll : null;
            CanvasView.InvalidateVisual();
        }

        var alcaAntes = _alcaSobOCursor;
        _alcaSobOCursor = AlcaSobOCursor(_cursorMundo);
        // The hover grip counts as changed when it moves to another point, not only when it
        // appears or vanishes. A null deslocamento means there was no grip before; the HasValue
        // check covers that case.
        double? deslocamento = alcaAntes is { } antes
            ? antes.Item3.DistanceTo(_alcaSobOCursor?.Item3 ?? Point2.Origin)
            : null;
        // Both conditions are needed. With no earlier grip, deslocamento is null, so only the
        // HasValue comparison can detect a grip that has just appeared.
        if (deslocamento != 0 || alcaAntes.HasValue != _alcaSobOCursor.HasValue)
        {
            CanvasView.Cursor = _alcaSobOCursor.HasValue ? Cursors.SizeAll : null;
            CanvasView.InvalidateVisual();
        }

        // The coordinate readout, the command hover and the measurement all use the constrained
        // point, so they match where a click would land.
        Point2 ponto = AplicarRestricoes(_cursorMundo);
        string rotulo = _engateAtual is { } engate
            ? "  [" + engate.Label + "]"
            : _ui.ModoAngular != AngleMode.Livre && _contexto?.ReferencePoint is not null
                ? "  [" + AngleConstraint.Descrever(_ui.ModoAngular, _ui.IncrementoPolar) + "]"
                : "";
        // With a non-world UCS the readout shows the point in that system and is tagged [SCU].
        // Otherwise it shows world coordinates.
        Point2 coordenadas = _session is { Ucs.EhMundo: false } sessao ? sessao.Ucs.ParaSistema(ponto) : ponto;
        bool emUcs = _session is { Ucs.EhMundo: false };
        CoordsText.Text = string.Create(Ptbr, $"{coordenadas.X:N2}, {coordenadas.Y:N2}") + (emUcs ? "  [SCU]" : "") + rotulo;

        _contexto?.OnHover(ponto);
        if (_ui.Medindo && _medicaoInicio is not null)
        {
            _medicaoAtual = ponto;
            MostrarResultadoDaMedicao();
        }
        CanvasView.InvalidateVisual();
    }

    private void EditarObjetoSobOCursor()
    {
        if (_session is null || _sobOCursor is null)
        {
            InfoText.Text = "Dê dois cliques em cima de um texto, cota ou bloco para editá-lo.";
            return;
        }

        switch (_sobOCursor)
        {
            case TextEntity text:
            {
                string? valor = PromptDialog.PerguntarTexto(this, "Editar texto", "Conteúdo:", text.Value);
                // Cancelling either prompt leaves the text unchanged; the command runs only after
                // both answers are given.
                if (valor is null) return;
                double? altura = PromptDialog.PerguntarNumero(
                    this, "Editar texto", "Altura das letras:", text.Height, 1e-9);
                if (altura is null) return;
                _session.Run(new ChangeTextCommand(text, valor, altura.Value));
                Registrar("Texto alterado.");
                break;
            }
            case DimensionEntity dimension:
            {
                string atual = dimension.OverrideText ?? "";
                string? valor = PromptDialog.PerguntarTexto(this, "Editar cota",
                    $"Texto no lugar da medida ({dimension.Measurement:0.##}).\nDeixe em branco para mostrar a medida real:",
                    atual);
                if (valor is null) return;
                _session.Run(new ChangeDimensionTextCommand(dimension,
                    string.IsNullOrWhiteSpace(valor) ? null : valor));
                Registrar("Cota alterada.");
                break;
            }
            // Bloco só abre com dois cliques quando tem campos: vai para o editor de campos.
            case InsertEntity block when block.AttributeDefinitions.Any():
            {
                // The field editor works on the selection, so the block is made the only selected
                // object first.
                _session.Selection.Clear();
                _session.Selection.Add(block);
                EditarCampos();
                // This returns instead of breaking because EditarCampos handles the rest itself;
                // the shared title refresh below is skipped.
                return;
            }
            case HatchEntity hatch:
                if (!EditarHachura(hatch)) return;
                break;
            default:
                InfoText.Text = "Este tipo de objeto ainda não abre com dois cliques — use as alças ou os comandos de edição.";
                return;
        }
        AtualizarTitulo();
    }

    private bool EditarHachura(HatchEntity hatch)
    {
        // The solid fill is a fixed first entry. Solid patterns from the library are left out so
        // it is not listed twice.
        var padroes = new List<string> { "(cheia, sem riscos)" };
        padroes.AddRange(_session!.Document.HatchPatterns.Todos
            .Where(p => !p.IsSolid).Select(p => p.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase));
        string atual = hatch.IsSolid ? "(cheia, sem riscos)" : hatch.PatternName ?? "(cheia, sem riscos)";
        string? escolha = PromptDialog.PerguntarEscolha(this, "Editar hachura",
            "Padrão de riscos:", padroes, atual);
        if (escolha is null) return false;

        // The choice is matched by its label. A library pattern with that exact name would be read
        // as solid fill.
        bool cheia = escolha == "(cheia, sem riscos)";
        double escala = hatch.PatternScale, angulo = hatch.PatternAngle;
        if (!cheia)
        {
            double[]? medidas = PromptDialog.PerguntarNumeros(this, "Editar hachura",
                ("Escala dos riscos (maior = mais espaçados):", hatch.PatternScale, 1e-9),
                ("Ângulo extra, em graus:", hatch.PatternAngle, Minimo: -360));
            if (medidas is null) return false;
            escala = medidas[0];
            angulo = medidas[1];
        }

        // For a solid fill the pattern name is null, and the current scale and angle are passed
        // through unchanged.
        _session.Run(new ChangeHatchCommand(hatch, cheia ? null : escolha, escala, angulo, cheia));
        Registrar(cheia ? "Hachura alterada para preenchimento cheio."
                        : $"Hachura alterada: padrão {escolha}, escala {escala:0.##}.");
        return true;
    }

    private void AtualizarObjetoSobOCursor()
    {
        Entity? anterior = _sobOCursor;
        _sobOCursor = null;
        // Hover highlighting stays off while a tool runs, while measuring and while a selection
        // window is being dragged, so _sobOCursor stays null in those states.
        if (_session is not null && _tool == null && !_ui.Medindo && !_arrastandoSelecao)
        {
            // The pick tolerance is a fixed pixel size turned into world units. At scale 2 and one
            // pixel per DIP, a tolerance of 6 covers 3 world units. The floor of 1e-9 keeps a zero
            // scale from dividing by zero.
            double tolerance = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
            double best = tolerance;
            foreach (Entity entity in _session.Index.QueryNear(_cursorMundo, tolerance))
            {
                if (entity.Layer.IsVisible && !entity.Layer.IsLocked && EditavelNaDisciplina(entity))
                {
                    double distance = entity.DistanceTo(_cursorMundo);
                    // Because the comparison is <=, a later entity at the same distance replaces
                    // an earlier one. The last tied entity returned by the index wins.
                    if (distance <= best) { best = distance; _sobOCursor = entity; }
                }
            }
        }
        if (!ReferenceEquals(anterior, _sobOCursor)) CanvasView.InvalidateVisual();
    }

    private void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _cursorNoDesenho = false;
        _sobOCursor = null;
        SobreposicaoAoSairDoDesenho();
        CanvasView.InvalidateVisual(); // some com o cursor
    }

    private void OnMouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Vista3DAtiva) return;

        // Botão direito segurado abre o menu de contexto.
        if ((DateTime.UtcNow - _botaoDireitoDescido).TotalMilliseconds > 250)
        {
            AbrirMenuDeContexto();
            return;
        }

        // This branch is reached only after a quick click. A right click during a command acts as
        // Enter and never repeats the previous command.
        if (_comandoRodando)
        {
            // O clique direito no meio de um comando vale um ENTER.
            ConfirmarFerramenta();
            return;
        }

        RepetirUltimoComando();
    }

    private void OnMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => _botaoDireitoDescido = DateTime.UtcNow;

    /// <summary>
    /// O nome do comando tal como o usuário vê na faixa, sem as reticências.
    /// </summary>
    private static string NomeDoComando(AppCommand comando) =>
        FaixaDeOpcoes.Todos().FirstOrDefault(b => b.Comando == comando)?.Rotulo.TrimEnd('…')
        ?? comando.ToString();

    /// <summary>
    /// O menu do botão direito conforme o momento: com um comando rodando, as opções dele mais
    /// Confirmar/Cancelar; com seleção, os comandos de edição; senão, zoom, seleção e
    /// desfazer/refazer.
    /// </summary>
    private void AbrirMenuDeContexto() {
        var menu = new ContextMenu();
        if (_comandoRodando && _contexto is not null)
        {
            foreach (Keyword keyword in _contexto.OpcoesAtuais.Todas)
            {
                string nome = keyword.Nome;
                Adicionar(nome, () => _contexto.OnText(keyword.Gatilho));
            }
            // The separator goes in only when the command offered keywords, so the menu never
            // starts with one.
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            Adicionar("Confirmar (Enter)", ConfirmarFerramenta);
            Adicionar("Cancelar (Esc)", CancelarTudo);
        }
        else if (_session?.Selection.Count > 0)
        {
            if (_ultimoComando is { } repetir)
                Adicionar("Repetir " + NomeDoComando(repetir), RepetirUltimoComando);
            Adicionar($"Mover ({_session.Selection.Count} objeto(s))", () => ExecutarComando(AppCommand.Mover));
            Adicionar("Copiar", () => ExecutarComando(AppCommand.Copiar));
            Adicionar("Girar", () => ExecutarComando(AppCommand.Girar));
            Adicionar("Espelhar", () => ExecutarComando(AppCommand.Espelhar));
            Adicionar("Escalar", () => ExecutarComando(AppCommand.Escalar));
            menu.Items.Add(new Separator());
            Adicionar("Selecionar similar", () => ExecutarComando(AppCommand.SelecionarSemelhantes));
            // The list is taken when the menu opens. The action later un-moves exactly these
            // dimensions, even if the selection has changed since.
            var cotasMovidas = _session.Selection.OfType<DimensionEntity>().Where(d => d.TextoManual.HasValue).ToList();
            if (cotasMovidas.Count > 0)
                Adicionar("Número da cota de volta ao lugar",
                    () => _session.Run(new ResetDimensionTextCommand(cotasMovidas)));
            Adicionar("Isolar a camada", () => ExecutarComando(AppCommand.IsolarCamada));
            Adicionar("Propriedades (Ctrl+1)", () => ExecutarComando(AppCommand.Propriedades));
            Adicionar("Apagar (Del)", () => ExecutarComando(AppCommand.Apagar));
            menu.Items.Add(new Separator());
            Adicionar("Limpar seleção (Esc)", CancelarTudo);
        }
        else
        {
            if (_ultimoComando is { } repetir)
                Adicionar("Repetir " + NomeDoComando(repetir), RepetirUltimoComando);
            Adicionar("Enquadrar tudo (Ctrl+E)", ZoomEstendido);
            Adicionar("Zoom anterior (ZA)", ZoomAnterior);
            Adicionar("Selecionar tudo (Ctrl+T)", SelecionarTudo);
            menu.Items.Add(new Separator());
            Adicionar("Desfazer (Ctrl+Z)", () => ExecutarComando(AppCommand.Desfazer));
            Adicionar("Refazer (Ctrl+Y)", () => ExecutarComando(AppCommand.Refazer));
        }
        menu.PlacementTarget = CanvasView;
        menu.IsOpen = true;

        void Adicionar(string texto, Action acao)
        {
            var item = new MenuItem { Header = texto };
            item.Click += (_, _) => acao();
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Desliga o modo angular quando ele está no ortogonal; senão abre o comando POLAR.
    /// </summary>
    private void EscolherPolar()
    {
        if (_ui.ModoAngular == AngleMode.Orto)
        {
            DefinirModoAngular(AngleMode.Livre);
            return;
        }
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
        ExecutarComandoInterativo("POLAR", async ctx =>
        {
            const string Ortogonal = "Ortogonal";
            string grau = $"Polar ({_ui.IncrementoPolar}°)";
            string escolha = await ctx.Keywords(new[] { grau, Ortogonal });
            // An empty answer means the angle prompt was cancelled. A valid angle is rounded to
            // whole degrees before it is sent.
            return escolha == Ortogonal
                ? "ORTHO:ON"
                : PromptDialog.PerguntarNumero(
                      Window.GetWindow(this), "POLAR", "Cada quantos graus:", _ui.IncrementoPolar) is { } g
                  ? $"ANGLE:{Math.Round(g)}"
                  : "";
        });
#else
        ExecutarComandoInterativo("POLAR", PolarCommand);
#endif
    }

    /// <summary>As vistas geradas da aba, na forma que o Navegador as lista.</summary>
    private IReadOnlyList<ProjectTree.VistaGerada> VistasParaONavegador =>
        _aba is { } aba
            ? aba.VistasGeradas.Select(v => new ProjectTree.VistaGerada(v.Titulo, v.Trecho)).ToList()
            : Array.Empty<ProjectTree.VistaGerada>();

    /// <summary>
    /// Remonta a árvore do Navegador a partir do projeto e do documento abertos. Com o painel
    /// fechado, nada é montado.
    /// </summary>
    private void AtualizarNavegador()
    {
        AtualizarShellDoProjeto();

        // The tree may not exist yet, and a hidden panel skips the rebuild. The shell update above
        // still runs in both cases.
        if (NavegadorArvore is null) return;
        if (PaletaNavegador?.Visibility != Visibility.Visible) return;

        var foco = new ProjectTree.Foco(_aba?.Vista3D ?? false, _session?.Document.ActiveLayout?.Name,
            _aba?.Modelo.Pavimentos.Count > 0 ? _aba.Modelo.PavimentoAtual.Nome : null);

        List<ProjectNode> raizes = ProjectTree.Montar(_aba?.Modelo, _session?.Document, VistasParaONavegador, foco);

        // This flag is set while the items are replaced, so selection-change handlers can ignore
        // changes caused by the rebuild. The finally clears it even if building fails.
        _remontandoNavegador = true;
        try
        {
            NavegadorArvore.Items.Clear();
            foreach (ProjectNode no in raizes)
                NavegadorArvore.Items.Add(MontarItem(no));
        }
        finally { _remontandoNavegador = false; }
    }

    private System.Windows.Controls.TreeViewItem MontarItem(ProjectNode no)
    {
        var item = new System.Windows.Controls.TreeViewItem
        {
            Header = MontarCabecalho(no),
            Tag = no,
            IsExpanded = no.Especie == ProjectNodeKind.Grupo
        };
        // A raiz do projeto e o grupo das pranchas não recebem foco de teclado.
        item.Focusable = no.Especie is not ProjectNodeKind.Grupo;
        if (no.Especie == ProjectNodeKind.Prancha)
            item.ContextMenu = MenuDaPrancha(no.Chave);
        foreach (ProjectNode filho in no.Filhos)
            item.Items.Add(MontarItem(filho));
        return item;
    }

    private System.Windows.Controls.ContextMenu MenuDaPrancha(string nome)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        var novo = new System.Windows.Controls.MenuItem { Header = "Nova prancha…" };
        novo.Click += (_, _) => ExecutarComando(AppCommand.NovoLayout);
        menu.Items.Add(novo);
        var renomear = new System.Windows.Controls.MenuItem { Header = "Renomear…" };
        renomear.Click += (_, _) => ComPrancha(nome, RenomearLayout);
        menu.Items.Add(renomear);
        var apagar = new System.Windows.Controls.MenuItem { Header = "Apagar esta prancha" };
        apagar.Click += (_, _) => ComPrancha(nome, ApagarLayout);
        menu.Items.Add(apagar);
        return menu;
    }
}
