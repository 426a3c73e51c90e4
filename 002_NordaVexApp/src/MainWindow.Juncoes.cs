/*
 * Runs the main window's shared services: the log line, the licence check that each command and
 * ribbon button consults, and undoable edits of the building model, which regenerate the floor
 * plan and the views inside the same transaction. It builds the ribbon from the visible tab list
 * and rebuilds it whenever the open tab, the minimized state or the peek state changes. Layer
 * commands pick layers by clicking objects and run every change through session commands, so the
 * changes can be undone. It also holds the point and object prompts other commands reuse, the
 * status-bar switches over the shared interface state, and the two-click measuring mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Licenca;
using NordaVex.App.Palettes;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Licenca;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

// The main window's log line, licence gate, undoable edit of the building model, ribbon and layer
// commands; then the shared prompts, the status-bar switches and the MEDIR ruler.
public partial class MainWindow : Window
{
    // ── Histórico ──────────────────────────────────────────────────────────

    /// <summary>Mostra o recado na barra de status e o acrescenta ao histórico da linha de comando.</summary>
    internal void Registrar(string texto)
    {
        // The status line shows only the latest message, while the history box keeps every one of
        // them.
        InfoText.Text = texto;
        // A newline is added only when the box already has text, so the history never starts with
        // a blank line.
        HistoricoBox.AppendText((HistoricoBox.Text.Length > 0 ? Environment.NewLine : "") + texto);
        HistoricoBox.ScrollToEnd();
    }

    // ── Licença ────────────────────────────────────────────────────────────

    /// <summary>Os direitos da licença em vigor, como o Licenciamento os avaliou.</summary>
    private static Direitos DireitosAtuais => Licenciamento.Atual;

    /// <summary>
    /// O portão de cada comando: o plano do comando (PlanosDosComandos) contra os direitos da licença.
    /// Um comando recusado não roda e diz por quê.
    /// </summary>
    private bool PassaPeloPortao(AppCommand comando)
    {
        // PlanosDosComandos.Recusa returns null when the licence allows the command, and otherwise
        // returns the text explaining the refusal.
        string? recusa = PlanosDosComandos.Recusa(DireitosAtuais, comando);
        if (recusa is null) return true;
        // The refusal is logged under the command's upper-cased name, like the other command
        // messages.
        RecusarPelaLicenca(NomeDoComando(comando).ToUpperInvariant(), recusa);
        return false;
    }

    /// <summary>
    /// Callers may pass a null reason; the generic sentence is used then.
    /// </summary>
    private void RecusarPelaLicenca(string comando, string? recusa)
        => Registrar(comando + ": " + (recusa ?? "a licença não deixa este comando rodar."));

    // ── Modelo ─────────────────────────────────────────────────────────────

    /// <summary>Se há modelo a editar e a licença deixa editá-lo; senão diz o que falta.</summary>
    private bool PodeModelar()
    {
        // Three separate blocks: no session, no building model, or a warning attached to the model
        // on this tab. Any of them stops the edit before the licence is checked.
        if (_session is null || Modelo is null || _aba.AvisoDoModelo is not null)
        {
            // The tab's own warning is shown when there is one; otherwise the message asks the
            // user to open or create a drawing.
            Registrar(_aba?.AvisoDoModelo ?? "Abra um desenho primeiro (ou crie um com NOVO).");
            return false;
        }
        return LicencaDeixaModelar();
    }

    /// <summary>Modelar pede um módulo além do básico (PlanosDosComandos.EditaOModelo); sem ele, diz por quê.</summary>
    private bool LicencaDeixaModelar()
    {
        if (PlanosDosComandos.EditaOModelo(DireitosAtuais)) return true;
        // The refusal text for the wall command stands in as the explanation for model editing in
        // general; if that command is not refused, the fixed sentence is used.
        Registrar(PlanosDosComandos.Recusa(DireitosAtuais, AppCommand.Parede) ?? "A licença não deixa editar o modelo.");
        return false;
    }

    /// <summary>
    /// Uma alteração do modelo, desfazível: o ModelEditCommand guarda os dois lados, e a planta
    /// refeita entra na mesma transação, então um Ctrl+Z volta o modelo e o desenho juntos.
    /// </summary>
    private void AlterarModelo(string descricao, Action alteracao) => AlterarModelo(descricao, alteracao, false);

    /// <summary>
    /// With cenaInteira set, RegerarPlanta also asks the session to redraw the whole scene rather
    /// than only what changed.
    /// </summary>
    private void AlterarModelo(string descricao, Action alteracao, bool cenaInteira)
    {
        // Returns without a message, unlike PodeModelar; callers that want the user told should
        // check PodeModelar first.
        if (_session is null || Modelo is null) return;
        // A licença que não deixa modelar (a regra do PodeModelar) recusa antes de a alteração rodar.
        if (!LicencaDeixaModelar()) return;
        // The model edit and both regenerations run inside one transaction; if the regeneration
        // ran outside it, undo would bring back the model while the plan kept the new geometry.
        using (_session.BeginTransaction(descricao))
        {
            _session.Run(new ModelEditCommand(Modelo, descricao, alteracao));
            RegerarPlanta(cenaInteira);
            RegerarVistas();
        }
        // The title and the navigator are refreshed only after the transaction has closed.
        AtualizarTitulo();
        AtualizarNavegador();
    }

    /// <summary>A planta na unidade e na escala do desenho.</summary>
    private PlanOptions OpcoesDaPlanta => new() { Unidade = _ultimaUnidade, DenominadorDaEscala = DenominadorDaEscala };

    /// <summary>Refaz a planta do pavimento atual a partir do modelo (PlanGenerator).</summary>
    private void RegerarPlanta(bool cenaInteira = false)
    {
        if (_session is null || Modelo is null) return;
        // Só a planta: a geometria das vistas geradas (cortes, elevações) tem dono também, e se refaz pelo RegerarVistas.
        var dasVistas = _aba.VistasGeradas.SelectMany(v => v.Geometria).ToHashSet();
        // Old plan geometry is any model entity that has an owner element and does not belong to a
        // view; entities drawn by hand have no owner and are left alone.
        var antigas = _session.Document.ModelEntities.Where(e => e.OwnerElement is not null && !dasVistas.Contains(e)).ToList();
        var novas = PlanGenerator.Gerar(Modelo, Modelo.PavimentoAtual, _session.Document, OpcoesDaPlanta);
        // When there is nothing to remove and nothing to add, no replace command is run, so no
        // empty step enters the history.
        if (antigas.Count > 0 || novas.Count > 0)
            _session.Run(new ReplaceEntitiesCommand(antigas, novas, "Regerar a planta"));
        if (cenaInteira) _session.MarcarCenaInteira();
        // The 3D mesh and the model surfaces are derived from the same model, so they are
        // invalidated after every plan regeneration.
        InvalidarMalha3D();
        AtualizarSuperficiesDoModelo();
    }

    private void RegerarModeloAgora()
    {
        if (!PodeModelar()) return;
        // Called directly rather than through AlterarModelo, so the transaction is opened here to
        // make the regeneration a single undo step.
        using (_session.BeginTransaction("Regerar a planta"))
            RegerarPlanta(true);
        Registrar("Planta refeita a partir do modelo.");
    }

    // ── Faixa de opções ────────────────────────────────────────────────────

    private bool AbaPermitida(AbaDaFaixa aba) => AbaAparece(aba) || aba.Contextual;

    // No projeto as abas se agrupam: as sem disciplina antes (o início), as de disciplina no meio,
    // as de saída (pranchas) no fim; a contextual entra logo depois do início.
    private static bool AbaDoFim(AbaDaFaixa aba) => aba.ApenasParaLayout;
    /// <summary>
    /// Example: a tab with no discipline that is not layout-only is a start tab; with a discipline
    /// it is a middle tab; any tab with ApenasParaLayout set is an end tab, whatever its
    /// discipline.
    /// </summary>
    private static bool AbaDoInicio(AbaDaFaixa aba) => aba.Disciplina is null && !AbaDoFim(aba);
    private static bool AbaDoMeio(AbaDaFaixa aba) => aba.Disciplina is not null && !AbaDoFim(aba);
    /// <summary>
    /// The contextual tab is left out of this group, so it can be placed right after the start
    /// tabs.
    /// </summary>
    private static bool AbaAntesDaContextual(AbaDaFaixa aba) => AbaDoInicio(aba) && !aba.Contextual;

    private static int AbaInicialDe(IReadOnlyList<AbaDaFaixa> abas)
    {
        // The tab is found by its exact title, "Início".
        int inicio = abas.ToList().FindIndex(a => a.Titulo == "Início");
        // Without that tab, the first tab is used; with no tabs at all, the result is -1, which
        // MontarFaixa treats as "no open tab".
        return inicio >= 0 ? inicio : abas.Count > 0 ? 0 : -1;
    }

    /// <summary>Monta a linha das abas e os grupos da aba aberta.</summary>
    private void MontarFaixa()
    {
        // The visible tab list is computed on demand when it is empty.
        if (AbasVisiveis.Count == 0) RecalcularAbasVisiveis();
        AbasDaFaixa.Children.Clear();
        // No canto esquerdo: o botão ☰ (o catálogo inteiro e os interruptores) e o acesso rápido.
        var catalogo = new Button { Content = "☰", Style = TryFindResource("BotaoDeIcone") as Style, Padding = new Thickness(8d, 3d, 8d, 3d) };
        catalogo.Click += (_, _) => AbrirMenuDoCatalogo(catalogo);
        AbasDaFaixa.Children.Add(catalogo);
        foreach (BotaoDaFaixa rapido in FaixaDeOpcoes.AcessoRapido)
            AbasDaFaixa.Children.Add(NovoBotao(rapido, "BotaoDeIcone", Icone(rapido.Icone, 16d), double.NaN, double.NaN));
        for (int i = 0; i < AbasVisiveis.Count; i++)
        {
            // A copy of the loop variable: a lambda that captured i directly would see its final
            // value, and every tab would open the index just past the last tab.
            int indice = i;
            var aba = new Button
            {
                Content = AbasVisiveis[i].Titulo,
                Style = TryFindResource("BotaoDeIcone") as Style,
                Background = (Brush)FindResource(i == _abaDaFaixa ? "FundoDaAbaAtiva" : "FundoDaAba"),
                Padding = new Thickness(10d, 3d, 10d, 3d),
            };
            aba.Click += (_, _) => AbrirAbaDaFaixa(indice);
            AbasDaFaixa.Children.Add(aba);
        }

        GruposDaFaixa.Children.Clear();
        // A minimized ribbon still shows its groups while peeking, that is, after a tab is clicked
        // (see AbrirAbaDaFaixa).
        bool recolhida = _ui.Faixa == EstadoDaFaixa.Minimizada && !_faixaEspiada;
        RolagemDaFaixa.Visibility = recolhida ? Visibility.Collapsed : Visibility.Visible;
        // When the ribbon is collapsed or the index is out of range, only the tab row is rebuilt
        // and the groups area stays empty.
        if (recolhida || _abaDaFaixa < 0 || _abaDaFaixa >= AbasVisiveis.Count) return;
        foreach (GrupoDaFaixa grupo in AbasVisiveis[_abaDaFaixa].Grupos)
        {
            var colunas = new StackPanel { Orientation = Orientation.Horizontal };
            StackPanel? coluna = null;
            // Buttons marked SoNoMenu are skipped here; the ☰ menu still lists them.
            foreach (BotaoDaFaixa botao in grupo.Botoes.Where(b => !b.SoNoMenu))
            {
                // A large button fills a column of its own; resetting coluna makes the next small
                // button start a new column instead of joining one before the large button.
                if (botao.Grande)
                {
                    colunas.Children.Add(BotaoDaFaixaNaTela(botao, 32d));
                    coluna = null;
                    continue;
                }
                // Small buttons stack up to three per column, and QuebraAntesDeste forces a new
                // column. Example: five small buttons in a row give one column of three and one of
                // two.
                if (coluna is null || botao.QuebraAntesDeste || coluna.Children.Count == 3)
                {
                    coluna = new StackPanel();
                    colunas.Children.Add(coluna);
                }
                coluna.Children.Add(BotaoDaFaixaNaTela(botao, 16d));
            }
            // The group's combo boxes come after all of its buttons.
            if (grupo.Painel != PainelDaFaixa.Nenhum) colunas.Children.Add(SeletoresDoPainel(grupo.Painel));
            var corpo = new StackPanel { Margin = new Thickness(4d, 2d, 4d, 2d) };
            corpo.Children.Add(colunas);
            corpo.Children.Add(new TextBlock
            {
                Text = grupo.Titulo,
                FontSize = 10d,
                Foreground = (Brush)FindResource("TextoApagado"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // Only the right border is drawn, giving one divider line between neighbouring groups.
            GruposDaFaixa.Children.Add(new Border
            {
                Child = corpo,
                BorderBrush = (Brush)FindResource("LinhaDivisoria"),
                BorderThickness = new Thickness(0d, 0d, 1d, 0d),
            });
        }
    }

    /// <summary>
    /// As caixas do painel do grupo: a camada atual (Camadas); cor, tipo de linha e espessura (Propriedades).
    /// São montadas uma vez e ligadas como as da paleta (o AtualizarControlesDePropriedades as preenche);
    /// cada montagem da faixa as tira da coluna anterior.
    /// </summary>
    private StackPanel SeletoresDoPainel(PainelDaFaixa painel)
    {
        // The four combo boxes are created and wired only once, so their event handlers are not
        // attached again on each rebuild.
        if (_seletoresDaFaixa is null)
        {
            _seletoresDaFaixa = new JogoDeSeletores { Camada = new ComboBox(), Cor = new ComboBox(), TipoDeLinha = new ComboBox(), Espessura = new ComboBox() };
            LigarSeletores(_seletoresDaFaixa);
        }
        // Camadas gets the layer box; any other panel value gets the colour, line-type and
        // line-weight boxes.
        var caixas = painel == PainelDaFaixa.Camadas
            ? new[] { _seletoresDaFaixa.Camada! }
            : new[] { _seletoresDaFaixa.Cor!, _seletoresDaFaixa.TipoDeLinha!, _seletoresDaFaixa.Espessura! };
        var coluna = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (ComboBox caixa in caixas)
        {
            (caixa.Parent as Panel)?.Children.Remove(caixa);
            caixa.Width = 160d;
            caixa.Margin = new Thickness(4d, 1d, 4d, 1d);
            coluna.Children.Add(caixa);
        }
        return coluna;
    }

    /// <summary>O menu ☰: a faixa inteira em texto, aba por aba (também o que só vive no menu), com os interruptores em Exibir e Precisão.</summary>
    private void AbrirMenuDoCatalogo(Button botao)
    {
        var menu = new ContextMenu { PlacementTarget = botao };
        // Every allowed tab is listed, together with all of its buttons, including the menu-only
        // ones that the ribbon skips.
        foreach (AbaDaFaixa aba in FaixaDeOpcoes.Abas.Where(AbaPermitida))
        {
            var itemDaAba = new MenuItem { Header = aba.Titulo };
            foreach (BotaoDaFaixa b in aba.Grupos.SelectMany(g => g.Botoes))
            {
                var item = new MenuItem { Header = b.Rotulo, ToolTip = b.Dica };
                item.Click += (_, _) => ExecutarComando(b.Comando);
                itemDaAba.Items.Add(item);
            }
            if (aba.Titulo == "Exibir")
            {
                itemDaAba.Items.Add(Marcavel("Tema claro", _ui.TemaClaro, c => { DefinirTemaClaro(c); MontarFaixa(); }));   // a faixa pega as cores ao ser montada
                itemDaAba.Items.Add(Marcavel("Fundo claro no desenho", _ui.FundoClaro, DefinirFundoClaro));
            }
            if (aba.Titulo == "Precisão")
            {
                // ORTO and POLAR share the one ModoAngular value, so turning one on replaces the
                // other, and unticking either sets the free mode.
                itemDaAba.Items.Add(Marcavel("ORTO (F8)", _ui.ModoAngular == AngleMode.Orto, c => DefinirModoAngular(c ? AngleMode.Orto : AngleMode.Livre)));
                itemDaAba.Items.Add(Marcavel("POLAR (F10)", _ui.ModoAngular == AngleMode.Polar45, c => DefinirModoAngular(c ? AngleMode.Polar45 : AngleMode.Livre)));
                itemDaAba.Items.Add(Marcavel("ENGATE (F3)", _ui.EngatesLigados, DefinirEngatesLigados));
                itemDaAba.Items.Add(Marcavel("RASTREIO (F11)", _ui.RastreioLigado, DefinirRastreio));
                itemDaAba.Items.Add(Marcavel("Entrada dinâmica (F12)", _ui.EntradaDinamica, DefinirEntradaDinamica));
                // Line-weight display has no separate setter; the flag is set here, the status-bar
                // buttons are synchronized and the canvas is redrawn.
                itemDaAba.Items.Add(Marcavel("ESPESSURA", _ui.MostrarEspessura, c => { _ui.MostrarEspessura = c; SincronizarInterruptores(); CanvasView.InvalidateVisual(); }));
                itemDaAba.Items.Add(Marcavel("GRADE (F7)", _ui.MostrarGrade, DefinirGrade));
            }
            menu.Items.Add(itemDaAba);
        }
        menu.IsOpen = true;
    }

    private static MenuItem Marcavel(string titulo, bool marcado, Action<bool> definir)
    {
        var item = new MenuItem { Header = titulo, IsCheckable = true, IsChecked = marcado };
        // A checkable MenuItem toggles IsChecked before it raises Click, so the setter receives
        // the new state.
        item.Click += (_, _) => definir(item.IsChecked);
        return item;
    }

    /// <summary>O ícone (a geometria Ic* dos recursos) no tamanho pedido.</summary>
    private System.Windows.Shapes.Path Icone(string chave, double lado) => new()
    {
        Data = TryFindResource(chave) as Geometry,
        Stroke = (Brush)FindResource("TintaIcone"),
        StrokeThickness = 1.4,
        Width = lado,
        Height = lado,
        Stretch = Stretch.Uniform,
    };

    private Button BotaoDaFaixaNaTela(BotaoDaFaixa botao, double lado)
    {
        // A large button shows its icon above the short ribbon label; a small one shows the full
        // label beside the icon.
        var conteudo = new StackPanel { Orientation = botao.Grande ? Orientation.Vertical : Orientation.Horizontal };
        conteudo.Children.Add(Icone(botao.Icone, lado));
        conteudo.Children.Add(new TextBlock
        {
            Text = botao.Grande ? botao.RotuloNaFaixa : botao.Rotulo,
            FontSize = 11d,
            Foreground = (Brush)FindResource("TextoNormal"),
            Margin = botao.Grande ? new Thickness(0d, 2d, 0d, 0d) : new Thickness(4d, 0d, 0d, 0d),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return NovoBotao(botao, "BotaoDeIcone", conteudo, double.NaN, double.NaN);
    }

    /// <summary>O botão de um comando da faixa: roda o comando, mostra a dica e o cadeado da licença.</summary>
    private Button NovoBotao(BotaoDaFaixa ferramenta, string estilo, object conteudo, double largura, double altura)
    {
        // Passing NaN for width and height leaves the button sized by its content; Tag keeps the
        // command the button runs.
        var botao = new Button
        {
            Style = (Style)FindResource(estilo),
            Content = conteudo,
            Width = largura,
            Height = altura,
            ToolTip = ferramenta.Rotulo + " — " + ferramenta.Dica,
            Tag = ferramenta.Comando,
        };
        botao.Click += (_, _) => ExecutarComando(ferramenta.Comando);
        // Applied after the tooltip is set, so for a refused command the refusal text replaces the
        // normal tooltip.
        AplicarCadeado(botao, ferramenta.Comando);
        return botao;
    }

    /// <summary>O botão de um comando que a licença recusa fica apagado e a dica diz por quê.</summary>
    private static void AplicarCadeado(Button botao, AppCommand comando)
    {
        // Returns when Recusa gives null, meaning the command is allowed; the button is then left
        // unchanged.
        if (PlanosDosComandos.Recusa(DireitosAtuais, comando) is not { } recusa) return;
        // The button is only faded and still raises Click; the refusal itself comes from the gate
        // when the command runs.
        botao.Opacity = 0.45;
        botao.ToolTip = recusa;
    }

    private void AbrirAbaDaFaixa(int indice)
    {
        // Com a faixa minimizada, clicar numa aba a mostra por cima do desenho até o próximo comando.
        _faixaEspiada = _ui.Faixa == EstadoDaFaixa.Minimizada && (indice != _abaDaFaixa || !_faixaEspiada);
        _abaDaFaixa = indice;
        MontarFaixa();
    }

    private void RecolherFaixaEspiada()
    {
        // No rebuild when no peek is open.
        if (!_faixaEspiada) return;
        _faixaEspiada = false;
        MontarFaixa();
    }

    private void DefinirModoDaFaixa(EstadoDaFaixa modo)
    {
        _ui.Faixa = modo;
        // Any mode change drops a peek that is open, so the new mode starts out collapsed or
        // expanded as set.
        _faixaEspiada = false;
        MontarFaixa();
    }

    /// <summary>
    /// True only for a tab that has a discipline equal to the active one; tabs without a discipline
    /// never match.
    /// </summary>
    private bool AbaDaDisciplinaAtiva(AbaDaFaixa aba) => aba.Disciplina is { } d && d == DisciplinaAtiva;
    private static bool GrupoEntraNoRail(GrupoDaFaixa grupo) => grupo.Painel == PainelDaFaixa.Nenhum;
    private bool BotaoDaDisciplinaAtiva(BotaoDaFaixa botao) => BotaoAparece(botao);
    private static AppCommand ComandoDoBotao(BotaoDaFaixa botao) => botao.Comando;
    private static BotaoDaFaixa PrimeiroDoComando(IGrouping<AppCommand, BotaoDaFaixa> grupo) => grupo.First();

    // ── Camadas ────────────────────────────────────────────────────────────

    /// <summary>Refaz a lista de camadas da paleta a partir do desenho.</summary>
    private void AtualizarPainelDeCamadas()
    {
        // The list is rebuilt from scratch; with no session it stays empty.
        _layers.Clear();
        if (_session is not null)
        {
            foreach (Layer camada in _session.Document.Layers)
            {
                // Each row is created knowing the background colour and whether it is the active
                // layer. Its edits run through the session like any other command, and any change
                // redraws the canvas.
                _layers.Add(new LayerVm(camada, _ui.FundoClaro, camada == _session.ActiveLayer)
                {
                    Executar = c => _session.Run(c),
                    Alterou = (_, _) => CanvasView.InvalidateVisual(),
                });
            }
        }
        // The property combo boxes depend on the layer list, so they are refreshed after it.
        AtualizarControlesDePropriedades();
    }

    private void DepoisDeMudarCamadas()
    {
        AtualizarPainelDeCamadas();
        AtualizarPaletaDePropriedades();
        CanvasView.InvalidateVisual();
    }

    private Layer CamadaAtual() => _session.ActiveLayer;

    /// <summary>O objeto mais perto do ponto (dentro da tolerância do clique).</summary>
    private Entity? MaisPerto(Point2 ponto, bool soDesbloqueados)
        => TrimTool.ObjetoSobOCursor(_session, ponto, e => !soDesbloqueados || !e.Layer.IsLocked);

    private void DefinirCamadaAtualPorNome() => ExecutarComandoInterativo("CAMADA", async ctx =>
    {
        // The current layer's name is offered as the default answer.
        var r = await ctx.GetStringAsync(new StringPromptOptions("CAMADA atual (nome)") { Padrao = _session.ActiveLayer.Name });
        if (r.Status == PromptStatus.Cancel) return null;
        // An empty answer or one that is not OK (such as a bare Enter) keeps the current layer.
        string nome = r.Status == PromptStatus.OK && r.Text.Trim().Length > 0 ? r.Text.Trim() : _session.ActiveLayer.Name;
        // The name lookup ignores case; only an unknown name gives an error message.
        var camada = _session.Document.Layers.FirstOrDefault(l => l.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
        if (camada is null) return $"Não há camada \"{nome}\".";
        DefinirCamadaAtual(camada);
        return "";
    });

    private void CamadaDoObjetoViraAtual() => ExecutarComandoInterativo("CAMADADOOBJETO", async ctx =>
    {
        var p = await ctx.GetPointAsync(new PointPromptOptions("CAMADADOOBJETO: clique no objeto cuja camada vira a atual"));
        if (p.Status != PromptStatus.OK) return null;
        if (MaisPerto(p.Point, false) is not { } alvo) return "Não há objeto nesse ponto.";
        DefinirCamadaAtual(alvo.Layer);
        return "";
    });

    /// <summary>Deixa ligadas só as camadas dos objetos escolhidos; DESISOLARCAMADA religa as mesmas.</summary>
    private void IsolarCamadas() => PedirSelecaoEntao("ISOLAR CAMADA", () =>
    {
        // The layers that stay on are those of the selected objects, each counted once.
        var ficam = _session.Selection.Select(e => e.Layer).ToHashSet();
        // Only layers that are visible now are switched off, so the saved list holds exactly the
        // layers this command hid and not ones that were already off.
        var desligar = _session.Document.Layers.Where(l => l.IsVisible && !ficam.Contains(l)).ToList();
        using (_session.BeginTransaction("Isolar camada"))
            foreach (var camada in desligar)
                _session.Run(new ChangeLayerPropertiesCommand(camada, visivel: false));
        // Stored on the tab, so DESISOLARCAMADA on this drawing turns back on these layers and no
        // others.
        _aba.CamadasDesligadasPeloIsolar = desligar;
        _session.Selection.Clear();
        DepoisDeMudarCamadas();
        Registrar($"{desligar.Count} camada(s) desligada(s); ficam só " + string.Join(", ", ficam.Select(l => l.Name)) + ".");
    });

    private void DesisolarCamadas()
    {
        var desligadas = _aba?.CamadasDesligadasPeloIsolar;
        if (desligadas is null || desligadas.Count == 0) { Registrar("Nada foi isolado neste desenho."); return; }
        using (_session.BeginTransaction("Desisolar"))
            foreach (var camada in desligadas.Where(_session.Document.Layers.Contains))
                _session.Run(new ChangeLayerPropertiesCommand(camada, visivel: true));
        // The saved list is cleared, so a second run reports that nothing was isolated.
        _aba.CamadasDesligadasPeloIsolar = null;
        DepoisDeMudarCamadas();
        Registrar($"{desligadas.Count} camada(s) religada(s).");
    }

    private void DesligarCamadaDoObjeto() => ExecutarComandoInterativo("DESLIGARCAMADA", async ctx =>
    {
        int feitas = 0;
        // Repeats until the user ends the command; each layer is switched off by its own command
        // rather than in one transaction.
        while (true)
        {
            var p = await ctx.GetPointAsync(new PointPromptOptions("DESLIGARCAMADA: clique num objeto da camada a desligar (Enter termina)"));
            // The message counts the layers switched off; with none, null is returned.
            if (p.Status != PromptStatus.OK) return feitas > 0 ? $"{feitas} camada(s) desligada(s)." : null;
            if (MaisPerto(p.Point, false) is not { } alvo) { Registrar("Não há objeto nesse ponto."); continue; }
            // The active layer is refused and the loop asks again instead of ending the command.
            if (alvo.Layer == _session.ActiveLayer) { Registrar("A camada atual não se desliga: troque de camada antes."); continue; }
            _session.Run(new ChangeLayerPropertiesCommand(alvo.Layer, visivel: false));
            feitas++;
            DepoisDeMudarCamadas();
        }
    });

    private void LigarTodasAsCamadas()
    {
        // The list is taken before the transaction, so the message reports the count that were
        // off.
        var desligadas = _session.Document.Layers.Where(l => !l.IsVisible).ToList();
        using (_session.BeginTransaction("Ligar camadas"))
            foreach (var camada in desligadas)
                _session.Run(new ChangeLayerPropertiesCommand(camada, visivel: true));
        DepoisDeMudarCamadas();
        Registrar($"{desligadas.Count} camada(s) ligada(s).");
    }

    private void DestravarCamadaPeloClique() => ExecutarComandoInterativo("DESTRAVARCAMADA", async ctx =>
    {
        var p = await ctx.GetPointAsync(new PointPromptOptions("DESTRAVARCAMADA: clique num objeto da camada travada"));
        if (p.Status != PromptStatus.OK) return null;
        if (MaisPerto(p.Point, false) is not { } alvo) return "Não há objeto nesse ponto.";
        // Unlocking a layer that is not locked is reported and nothing is run.
        if (!alvo.Layer.IsLocked) return $"A camada {alvo.Layer.Name} não está travada.";
        _session.Run(new ChangeLayerPropertiesCommand(alvo.Layer, travada: false));
        DepoisDeMudarCamadas();
        return $"Camada {alvo.Layer.Name} destravada.";
    });

    /// <summary>LAYMRG: tudo o que está nas camadas escolhidas vai para a de destino, e elas saem do desenho.</summary>
    private void FundirCamadas() => ExecutarComandoInterativo("FUNDIRCAMADAS", async ctx =>
    {
        var sel = await ctx.GetSelectionAsync(new SelectionPromptOptions("FUNDIRCAMADAS: objetos das camadas que serão fundidas"));
        if (sel.Status == PromptStatus.Cancel) return null;
        if (sel.Status != PromptStatus.OK) return "Nenhum objeto selecionado.";
        // The source layers are taken from the selection, each once, before the destination is
        // asked for.
        var origens = _session.Selection.Select(e => e.Layer).Distinct().ToList();
        var p = await ctx.GetPointAsync(new PointPromptOptions("FUNDIRCAMADAS: clique num objeto da camada de destino"));
        if (p.Status != PromptStatus.OK) return null;
        if (MaisPerto(p.Point, false) is not { } alvo) return "Não há objeto nesse ponto.";
        // The destination is removed from the sources, so it is never deleted from the drawing.
        origens.Remove(alvo.Layer);
        if (origens.Count == 0) return "As camadas escolhidas já são a de destino.";
        LevarCamadasPara(origens, alvo.Layer, "Fundir camadas");
        return $"{origens.Count} camada(s) fundida(s) em {alvo.Layer.Name}.";
    });

    /// <summary>LAYDEL: a camada de um objeto some do desenho com tudo o que está nela.</summary>
    private void ApagarCamada() => ExecutarComandoInterativo("APAGARCAMADA", async ctx =>
    {
        var p = await ctx.GetPointAsync(new PointPromptOptions("APAGARCAMADA: clique num objeto da camada a apagar"));
        if (p.Status != PromptStatus.OK) return null;
        if (MaisPerto(p.Point, false) is not { } alvo) return "Não há objeto nesse ponto.";
        var camada = alvo.Layer;
        // Both the active layer and the layer named "0" are refused before anything is asked.
        if (camada == _session.ActiveLayer || camada.Name == "0") return "A camada atual e a camada 0 não se apagam.";
        // Objects are collected from model space and every layout, so deleting the layer leaves no
        // object pointing to it.
        var objetos = TodasAsEntidades().Where(e => e.Layer == camada).ToList();
        if (!Dialogos.Confirmar(this, $"Apagar a camada {camada.Name} e os {objetos.Count} objeto(s) dela?", "Apagar camada", perigoso: true))
            return null;
        var documento = _session.Document;
        // The position is kept so that undo puts the layer back at the same place in the list.
        int posicao = documento.Layers.IndexOf(camada);
        using (_session.BeginTransaction("Apagar camada"))
        {
            // The objects are deleted first, then the layer, both in one transaction, so one undo
            // restores both.
            _session.Run(new DeleteEntitiesCommand(objetos));
            _session.Run(new UndoableStateCommand("Apagar camada " + camada.Name,
                () => documento.Layers.Remove(camada), () => documento.Layers.Insert(posicao, camada)));
        }
        DepoisDeMudarCamadas();
        return $"Camada {camada.Name} apagada com {objetos.Count} objeto(s).";
    });

    private void LevarCamadasPara(IReadOnlyList<Layer> origens, Layer destino, string descricao)
    {
        var documento = _session.Document;
        var objetos = TodasAsEntidades().Where(e => origens.Contains(e.Layer)).ToList();
        // Positions are taken before removal and sorted in ascending order, so undo can insert
        // each layer at its old index. Example: with layers [0, A, B, C] and sources C and A,
        // removal leaves [0, B]; inserting A at 1 and then C at 3 gives [0, A, B, C] again. In the
        // other order, C at 3 would be past the end of [0, B].
        var posicoes = origens.Select(l => (Camada: l, Posicao: documento.Layers.IndexOf(l))).OrderBy(c => c.Posicao).ToList();
        using (_session.BeginTransaction(descricao))
        {
            // The objects are moved only when there are any; the layers are removed either way.
            if (objetos.Count > 0) _session.Run(new ChangeLayerCommand(objetos, destino));
            _session.Run(new UndoableStateCommand(descricao,
                () => documento.Layers.RemoveAll(origens.Contains),
                () => { foreach (var (camada, posicao) in posicoes) documento.Layers.Insert(posicao, camada); }));
        }
        DepoisDeMudarCamadas();
    }

    /// <summary>O modelo e as pranchas: todas as entidades do desenho.</summary>
    private IEnumerable<Entity> TodasAsEntidades()
        => _session.Document.ModelEntities.Concat(_session.Document.Layouts.SelectMany(l => l.Entities));

    private void AbrirGerenciadorDeCamadas() => _doca?.Mostrar("camadas");

    private void AlternarPaleta(string chave) => _doca?.Alternar(chave);

    /// <summary>
    /// False when there is no dock or it has no palette under that key.
    /// </summary>
    private bool PaletaAberta(string chave) => _doca?.Buscar(chave)?.Visibility == Visibility.Visible;
}

public partial class MainWindow
{
    // ── Comandos e perguntas ───────────────────────────────────────────────

    private void DesenharParede() => ExecutarComandoInterativo("PAREDE", AutomaticoAsync);

    private void RepetirUltimoComando()
    {
        // When no command has run yet, this says so instead of doing nothing.
        if (_ultimoComando is { } ultimo) ExecutarComando(ultimo);
        else Registrar("Nenhum comando para repetir.");
    }

    private static string Cancelado(string comando) => comando + ": cancelado.";

    /// <summary>
    /// Empty for zero or fewer. Example: 3 and "parede" give "3 parede(s) lançado(s).".
    /// </summary>
    private static string Recado(int feitos, string nome) => feitos <= 0 ? "" : $"{feitos} {nome}(s) lançado(s).";

    /// <summary>A altura dos textos de anotação no desenho: 2 mm no papel, na escala e na unidade do desenho.</summary>
    private double AlturaDeAnotacao() => PlotScale.AlturaNoDesenho(2, _ultimaUnidade, DenominadorDaEscala);

    /// <summary>
    /// Uses the invariant culture, with up to six decimals and no trailing zeros: 3 gives "3", 2.50
    /// gives "2.5", 1/3 gives "0.333333". The decimal point stays a period even under a locale that
    /// writes a decimal comma, so the comma in Fmt(Point2) keeps separating X from Y without
    /// ambiguity.
    /// </summary>
    private static string Fmt(double valor) => valor.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    private static string Fmt(Point2 p) => Fmt(p.X) + "," + Fmt(p.Y);

    private static string DescreverUnidade(DrawingUnit unidade) => unidade switch
    {
        DrawingUnit.Metro => "Metro",
        DrawingUnit.Milimetro => "Milímetro",
        _ => "Centímetro",
    };

    /// <summary>Um ponto no sistema de coordenadas dado (o do mundo quando nulo); null se o usuário desistiu.</summary>
    private static async Task<Point2?> PerguntarPonto(CommandContext ctx, string comando, string pergunta,
        SistemaDeCoordenadas? sistema, Point2? origem = null)
    {
        var r = await ctx.GetPointAsync(new PointPromptOptions($"{comando}: {pergunta}")
        {
            BasePoint = origem is { } o ? sistema?.ParaMundo(o) ?? o : null,
        });
        if (r.Status != PromptStatus.OK) return null;
        // The clicked point is turned back into the chosen system, so callers work entirely in
        // that system.
        return sistema?.ParaSistema(r.Point) ?? r.Point;
    }

    /// <summary>O objeto clicado que passa no filtro; null se o usuário desistiu.</summary>
    private async Task<Entity?> EscolherObjeto(CommandContext ctx, string pergunta, Func<Entity, bool> aceita)
    {
        // Keeps asking until a click finds an accepted object or the user stops; a miss only logs
        // a message.
        while (true)
        {
            var r = await ctx.GetPointAsync(new PointPromptOptions(pergunta));
            if (r.Status != PromptStatus.OK) return null;
            if (TrimTool.ObjetoSobOCursor(_session, r.Point, aceita) is { } achado) return achado;
            Registrar("Nenhum objeto que sirva nesse ponto; clique de novo (Esc desiste).");
        }
    }

    // ── Interruptores da barra de status ───────────────────────────────────

    private void DefinirModoAngular(AngleMode modo)
    {
        _ui.ModoAngular = modo;
        SincronizarInterruptores();
        // The free mode gets its own message; any other mode is described by AngleConstraint
        // together with the polar increment.
        Registrar(modo == AngleMode.Livre ? "Orto e polar desligados." : AngleConstraint.Descrever(modo, _ui.IncrementoPolar) + ".");
    }

    private void DefinirEngatesLigados(bool ligados)
    {
        _ui.EngatesLigados = ligados;
        PintarEngatesERodapeDeCoordenada();
        Registrar(ligados ? "Engates ligados (F3): " + ResumirEngates(_ui.Engates) + "." : "Engates desligados (F3).");
    }

    private void DefinirGrade(bool mostrar)
    {
        _ui.MostrarGrade = mostrar;
        SincronizarInterruptores();
        Registrar(mostrar ? "Grade ligada (F7)." : "Grade desligada (F7).");
        CanvasView.InvalidateVisual();
    }

    private void AlternarGradeMagnetica()
    {
        _ui.GradeMagnetica = !_ui.GradeMagnetica;
        SincronizarInterruptores();
        Registrar(_ui.GradeMagnetica ? "Cursor preso à grade (F9)." : "Cursor solto da grade (F9).");
    }

    private void DefinirEntradaDinamica(bool ligada)
    {
        _ui.EntradaDinamica = ligada;
        SincronizarInterruptores();
        Registrar(ligada ? "Entrada dinâmica ligada (F12)." : "Entrada dinâmica desligada (F12).");
    }

    /// <summary>
    /// XOR turns this one snap mode on or off without touching the others; nothing is redrawn or
    /// synchronized here.
    /// </summary>
    private void ToggleEngate(SnapModes qual) => _ui.Engates ^= qual;

    private void PintarEngatesERodapeDeCoordenada()
    {
        AplicarEngates();
        SincronizarInterruptores();
    }

    private static string ResumirEngates(SnapModes engates) => string.Join(", ",
        Enum.GetValues<SnapModes>().Where(m => m != SnapModes.None && m != SnapModes.Default && engates.HasFlag(m)));

    /// <summary>ENGATES: os engates do cursor e os modos de precisão, marcados numa lista.</summary>
    private void AbrirJanelaDeEngates()
    {
        var painel = new StackPanel { Margin = new Thickness(14) };
        // One checkbox per snap mode except None and Default; each box keeps its mode in Tag so it
        // can be read back below.
        var marcas = Enum.GetValues<SnapModes>().Where(m => m != SnapModes.None && m != SnapModes.Default)
            .Select(m => new CheckBox { Content = m.ToString(), Tag = m, IsChecked = _ui.Engates.HasFlag(m) }).ToList();
        foreach (var marca in marcas) painel.Children.Add(marca);
        var rastreio = new CheckBox { Content = "Rastreio (F11)", IsChecked = _ui.RastreioLigado, Margin = new Thickness(0, 8, 0, 0) };
        var dinamica = new CheckBox { Content = "Entrada dinâmica (F12)", IsChecked = _ui.EntradaDinamica };
        painel.Children.Add(rastreio);
        painel.Children.Add(dinamica);
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        painel.Children.Add(ok);
        var janela = new Window { Title = "Engates e precisão", Content = painel, SizeToContent = SizeToContent.WidthAndHeight, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        ok.Click += (_, _) => janela.DialogResult = true;
        // Closing the window without OK changes nothing.
        if (janela.ShowDialog() != true) return;
        // The new set of snap modes is the OR of every ticked box; with none ticked it is None.
        _ui.Engates = marcas.Where(m => m.IsChecked == true).Aggregate(SnapModes.None, (a, m) => a | (SnapModes)m.Tag);
        // Snapping stays on only while at least one mode is ticked.
        _ui.EngatesLigados = _ui.Engates != SnapModes.None;
        // DefinirRastreio is called only when tracking actually changed, so its own effects do not
        // run for no change.
        if (rastreio.IsChecked != _ui.RastreioLigado) DefinirRastreio(rastreio.IsChecked == true);
        // Dynamic input is set directly, without DefinirEntradaDinamica's message; the summary
        // below covers the whole dialog.
        _ui.EntradaDinamica = dinamica.IsChecked == true;
        PintarEngatesERodapeDeCoordenada();
        Registrar("Engates: " + (_ui.EngatesLigados ? ResumirEngates(_ui.Engates) : "desligados") + ".");
    }

    private void AjustarPrecisao() => AbrirJanelaDeEngates();

    /// <summary>Os botões da barra de status mostram o estado da interface.</summary>
    private void SincronizarInterruptores()
    {
        OrtoBotao.IsChecked = _ui.ModoAngular == AngleMode.Orto;
        PolarBotao.IsChecked = _ui.ModoAngular == AngleMode.Polar45;
        EngateBotao.IsChecked = _ui.EngatesLigados;
        RastreioBotao.IsChecked = _ui.RastreioLigado;
        DinamicaBotao.IsChecked = _ui.EntradaDinamica;
        EspessuraBotao.IsChecked = _ui.MostrarEspessura;
        GradeBotao.IsChecked = _ui.MostrarGrade;
    }

    // ── Medir ──────────────────────────────────────────────────────────────

    /// <summary>Liga ou desliga o modo de medir (M); com <paramref name="emSnap"/>, diz o que fazer.</summary>
    private void DefinirMedicao(bool emEdicao, bool emSnap)
    {
        _ui.Medindo = emEdicao;
        // Entering or leaving the mode drops any first point already clicked, so a half-done
        // measurement never carries over.
        _medicaoInicio = null;
        if (emSnap) Registrar(emEdicao ? "MEDIR: clique no primeiro ponto (Esc sai)." : "Medir desligado.");
        CanvasView.InvalidateVisual();
    }

    private void TratarCliqueDeMedicao(Point2 ponto)
    {
        // First click: the point becomes both the start and the current end, so the live readout
        // starts at zero length.
        if (_medicaoInicio is null)
        {
            _medicaoInicio = ponto;
            _medicaoAtual = ponto;
            InfoText.Text = "MEDIR: clique no segundo ponto.";
            return;
        }
        _medicaoAtual = ponto;
        MostrarResultadoDaMedicao();
        // The result is written to the status line first and then logged from there, so both show
        // the same text.
        Registrar(InfoText.Text);
        // The start is cleared, so the next click begins a new measurement.
        _medicaoInicio = null;
    }

    private void MostrarResultadoDaMedicao()
    {
        if (_medicaoInicio is not { } inicio) return;
        double d = inicio.DistanceTo(_medicaoAtual);
        // The angle is measured from the +X axis, in degrees, from -180 to 180. Example: from
        // (0,0) to (3,4) it gives a distance of 5, ΔX 3, ΔY 4 and an angle of 53.13°.
        double angulo = Math.Atan2(_medicaoAtual.Y - inicio.Y, _medicaoAtual.X - inicio.X) * 180 / Math.PI;
        // The distance is shown in the drawing unit and also converted to metres.
        InfoText.Text = $"Distância {MeasurementUnits.Formatar(d)} {MeasurementUnits.Sigla(_ultimaUnidade)} " +
                        $"({MeasurementUnits.Formatar(MeasurementUnits.ParaMetros(d, _ultimaUnidade))} m) · " +
                        $"ΔX {MeasurementUnits.Formatar(_medicaoAtual.X - inicio.X)} · ΔY {MeasurementUnits.Formatar(_medicaoAtual.Y - inicio.Y)} · ângulo {angulo:0.##}°";
    }

    /// <summary>A medição em curso (o primeiro ponto já clicado) cai; sem ela, nada muda nem se diz.</summary>
    private void CancelarMedicao()
    {
        // With no first point clicked, nothing is logged or redrawn.
        if (_medicaoInicio is null) return;
        _medicaoInicio = null;
        Registrar("Medição cancelada.");
        CanvasView.InvalidateVisual();
    }
}
