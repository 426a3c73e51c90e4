/*
 * Builds the project shell around the drawing and routes pointer input to the drawing overlay. It
 * provides a level-picker menu under the level chip, a three-way view selector (plan, 3D, sheets)
 * and a side rail. The rail shows the active discipline's ribbon tools plus fixed shortcuts. Plan,
 * 3D and sheet state is read from `_aba` and `_session`. Overlay input goes to `_sobreposicao`
 * before the drawing sees it, and at most one inline text box, kept in `_caixaDaSobreposicao`, is
 * anchored to a world point and repositioned on every paint. The members ending in `DeTeste`
 * expose this UI state and input paths to tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Direto;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow
{
    // ── Navegador espacial (planta × 3D) ──────────────────────────────────────

    private void AbrirMenuDoPavimento()
    {
        // Without an open tab there is no model to list levels from, so no menu opens.
        if (_aba is null) return;

        var menu = new ContextMenu { PlacementTarget = ChipDoPavimento, Placement = PlacementMode.Bottom };
        BuildingModel modelo = _aba.Modelo;

        // Levels are listed highest elevation first, so the menu reads top-down like a building
        // section.
        foreach (Level pavimento in modelo.Pavimentos.OrderByDescending(p => p.CotaM))
        {
            var item = new MenuItem
            {
                Header = $"{pavimento.Nome}   ·   cota {pavimento.CotaM:0.00} m",
                IsCheckable = false,
                IsChecked = modelo.Pavimentos.Count > 0 && ReferenceEquals(modelo.PavimentoAtual, pavimento),
            };
            string nome = pavimento.Nome;
            // Picking a level opens its plan by name and then refreshes the navigator, so the chip
            // and view selector show the new level.
            item.Click += (_, _) =>
            {
                AbrirPlanta(nome);
                AtualizarNavegador();
            };
            menu.Items.Add(item);
        }

        // The separator is added only when level entries come before the management entry.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        var gerenciar = new MenuItem { Header = "Pavimentos…  (criar ou trocar)" };
        // The management entry goes through the command dispatcher instead of opening a plan
        // directly.
        gerenciar.Click += (_, _) => ExecutarComando(AppCommand.Pavimento);
        menu.Items.Add(gerenciar);
        menu.IsOpen = true;
    }

    private VistaDoProjeto VistaDoProjetoAtual()
    {
        // The tab's 3D flag takes priority over an active layout. Otherwise an active layout means
        // sheets, and a null layout or a missing session means plan.
        if (_aba?.Vista3D ?? false) return VistaDoProjeto.TresD;
        return _session?.Document.ActiveLayout is null ? VistaDoProjeto.Planta : VistaDoProjeto.Folhas;
    }

    private void MontarSeletorDeVista()
    {
        // The buttons are rebuilt from scratch, so the highlight only reflects the view at the
        // time of this call.
        BotoesDeVista.Children.Clear();
        VistaDoProjeto atual = VistaDoProjetoAtual();
        BotoesDeVista.Children.Add(NovoBotaoDeVista("Planta", "IcPlanta", VistaDoProjeto.Planta, atual, "Planta do pavimento (o desenho de sempre)"));
        BotoesDeVista.Children.Add(NovoBotaoDeVista("3D", "IcVista3D", VistaDoProjeto.TresD, atual, "Volume do modelo (F4 alterna com a planta)"));
        BotoesDeVista.Children.Add(NovoBotaoDeVista("Folhas", "IcPranchaDoProjeto", VistaDoProjeto.Folhas, atual, "Pranchas para imprimir"));
    }

    private Border NovoBotaoDeVista(string nome, string icone, VistaDoProjeto vista, VistaDoProjeto atual, string dica)
    {
        bool ativo = vista == atual;
        var conteudo = new StackPanel { Orientation = Orientation.Horizontal };
        conteudo.Children.Add(new Path
        {
            Data = (Geometry)FindResource(icone),
            Stroke = ativo ? Brushes.White : (Brush)FindResource("TintaIconeApagada"),
            StrokeThickness = 1.4,
            Width = 14d,
            Height = 14d,
            Stretch = Stretch.Uniform,
        });
        conteudo.Children.Add(new TextBlock
        {
            Text = nome,
            FontSize = 12d,
            FontWeight = ativo ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(6d, 0d, 0d, 0d),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ativo ? Brushes.White : (Brush)FindResource("TextoApagado"),
        });

        var botao = new Border
        {
            Child = conteudo,
            CornerRadius = new CornerRadius(7d),
            Padding = new Thickness(11d, 4d, 12d, 4d),
            Cursor = Cursors.Hand,
            Background = ativo ? (Brush)FindResource("Destaque") : Brushes.Transparent,
            ToolTip = dica,
            Tag = vista,
        };

        // Only inactive buttons get hover handlers; on the active button the leave handler would
        // overwrite its highlight with a transparent background.
        if (!ativo)
        {
            botao.MouseEnter += (_, _) => botao.Background = (Brush)FindResource("Realce");
            botao.MouseLeave += (_, _) => botao.Background = Brushes.Transparent;
        }

        // Clicking the already active view does nothing, because IrParaVista returns early when
        // the target equals the current view.
        botao.MouseLeftButtonUp += (_, _) => IrParaVista(vista);
        return botao;
    }

    internal void IrParaVista(VistaDoProjeto vista)
    {
        if (_aba is null || _session is null || vista == VistaDoProjetoAtual()) return;

        switch (vista)
        {
            case VistaDoProjeto.Planta:
                VoltarAoEspacoDoModelo();
                break;
            case VistaDoProjeto.TresD:
                // Leaving any sheet first means 3D is always entered from model space.
                VoltarAoEspacoDoModelo();
                EntrarNaVista3D();
                break;
            case VistaDoProjeto.Folhas:
                // The first layout in document order is opened. With none, a message is logged and
                // the view stays as it is, but the navigator is still refreshed below.
                Layout? folha = _session.Document.Layouts.FirstOrDefault();
                if (folha is null)
                {
                    Registrar("Este projeto ainda não tem folhas. Crie uma em Prancha → Nova prancha.");
                }
                else
                {
                    AbrirPrancha(folha.Name);
                }
                break;
        }

        AtualizarNavegador();
    }

    // ── Shell do projeto: contexto, disciplina e pavimento ────────────────────

    internal IReadOnlyList<BotaoDaFaixa> FerramentasDaDisciplina()
    {
        // Tools come from ribbon tabs of the active discipline, then from groups allowed into the
        // rail, then from buttons of that discipline.
        IEnumerable<AbaDaFaixa> abas = FaixaDeOpcoes.Abas.Where(AbaDaDisciplinaAtiva);
        var botoes = new List<BotaoDaFaixa>();
        foreach (AbaDaFaixa aba in abas)
        {
            foreach (GrupoDaFaixa grupo in aba.Grupos.Where(GrupoEntraNoRail))
            {
                botoes.AddRange(grupo.Botoes.Where(BotaoDaDisciplinaAtiva));
            }
        }

        // Buttons are grouped by command and each group is reduced by PrimeiroDoComando, so a
        // command present in several tabs or groups yields a single rail entry.
        return botoes.GroupBy(ComandoDoBotao).Select(PrimeiroDoComando).ToList();
    }

    private void MontarRail()
    {
        // The rail is fully rebuilt, starting with a thin accent bar in the active discipline's
        // colour.
        FerramentasDoRail.Children.Clear();
        Color acento = CorDaDisciplina(DisciplinaAtiva);
        FerramentasDoRail.Children.Add(new Border
        {
            Height = 3d,
            CornerRadius = new CornerRadius(2d),
            Background = Pincel(acento, 255),
            Margin = new Thickness(8d, 0d, 8d, 8d),
        });

        IReadOnlyList<BotaoDaFaixa> ferramentas = FerramentasDaDisciplina();
        foreach (BotaoDaFaixa ferramenta in ferramentas)
        {
            FerramentasDoRail.Children.Add(NovaFerramentaDoRail(ferramenta, acento));
        }

        // An empty tool list gets a placeholder text, so the rail is never blank.
        if (ferramentas.Count == 0)
        {
            FerramentasDoRail.Children.Add(new TextBlock
            {
                Text = "Sem ferramentas nesta disciplina ainda.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 10.5,
                TextAlignment = TextAlignment.Center,
                Foreground = (Brush)FindResource("TextoApagado"),
                Margin = new Thickness(2d, 6d, 2d, 0d),
            });
        }

        // The shortcuts below the divider are the same for every discipline.
        AtalhosDoRail.Children.Clear();
        AtalhosDoRail.Children.Add(new Rectangle
        {
            Height = 1d,
            Fill = (Brush)FindResource("LinhaDivisoria"),
            Margin = new Thickness(6d, 0d, 6d, 6d),
        });
        AtalhosDoRail.Children.Add(NovoAtalhoDoRail("Navegador", "IcNavegador", AppCommand.Navegador));
        AtalhosDoRail.Children.Add(NovoAtalhoDoRail("Propriedades", "IcPropriedades", AppCommand.Propriedades));
        AtalhosDoRail.Children.Add(NovoAtalhoDoRail("IA", "IcCopiloto", AppCommand.Copiloto));
    }

    private Button NovaFerramentaDoRail(BotaoDaFaixa ferramenta, Color acento)
    {
        var conteudo = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        conteudo.Children.Add(Icone(ferramenta.Icone, 24d));
        conteudo.Children.Add(new TextBlock
        {
            Text = ferramenta.RotuloNaFaixa,
            FontSize = 10d,
            Foreground = (Brush)FindResource("TextoNormal"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 62d,
            Margin = new Thickness(0d, 3d, 0d, 0d),
        });

        Button botao = NovoBotao(ferramenta, "BotaoDeIcone", conteudo, 62d, double.NaN);
        // Height is reset to auto after NovoBotao so the button grows with a wrapped two-line
        // label, and MinHeight keeps single-line buttons uniform.
        botao.Height = double.NaN;
        botao.MinHeight = 56d;
        botao.Padding = new Thickness(0d, 6d, 0d, 6d);
        botao.Margin = new Thickness(0d, 0d, 0d, 4d);
        return botao;
    }

    private Button NovoAtalhoDoRail(string nome, string icone, AppCommand comando)
    {
        var conteudo = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        conteudo.Children.Add(new Path
        {
            Data = (Geometry)FindResource(icone),
            Stroke = (Brush)FindResource("TintaIconeApagada"),
            StrokeThickness = 1.4,
            Width = 18d,
            Height = 18d,
            Stretch = Stretch.Uniform,
        });
        conteudo.Children.Add(new TextBlock
        {
            Text = nome,
            FontSize = 9.5,
            Foreground = (Brush)FindResource("TextoApagado"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0d, 2d, 0d, 0d),
        });

        // Tag carries the command, which the rail's test hook reads back.
        var botao = new Button
        {
            Style = (Style)FindResource("BotaoDeIcone"),
            Content = conteudo,
            Width = 62d,
            Height = double.NaN,
            MinHeight = 44d,
            Padding = new Thickness(0d, 4d, 0d, 4d),
            Margin = new Thickness(0d, 0d, 0d, 2d),
            ToolTip = nome,
            Tag = comando,
        };
        botao.Click += (_, _) => ExecutarComando(comando);
        // The shortcut passes through AplicarCadeado with its command, like other command buttons.
        AplicarCadeado(botao, comando);
        return botao;
    }

    /// <summary>
    /// These test hooks rely on each pill being a Border wrapping a StackPanel whose second child
    /// is the label; the casts throw if that layout changes.
    /// </summary>
    internal IReadOnlyList<string> PilulasDeTeste()
        => PilulasDeDisciplina.Children.OfType<Border>()
            .Select(p => ((TextBlock)((StackPanel)p.Child).Children[1]).Text)
            .ToList();

    internal IReadOnlyList<AppCommand> FerramentasDoRailDeTeste()
        => FerramentasDoRail.Children.OfType<Button>()
            .Select(b => (AppCommand)b.Tag)
            .ToList();

    internal void ClicarNaPilulaDeTeste(Disciplina? disciplina)
    {
        // The discipline is switched only when it differs, passing false as EscolherDisciplina's
        // second argument.
        if (DisciplinaAtiva != disciplina)
        {
            EscolherDisciplina(disciplina, false);
        }
    }

    internal Disciplina? DisciplinaAtivaDeTeste => DisciplinaAtiva;

    internal VistaDoProjeto VistaDoProjetoAtualDeTeste => VistaDoProjetoAtual();

    internal bool ShellDoProjetoVisivelDeTeste
        => CabecalhoDoProjeto.Visibility == Visibility.Visible && RailDoProjeto.Visibility == Visibility.Visible;

    /// <summary>
    /// This reads the chip label through the same fixed nesting: Border, StackPanel, second child
    /// TextBlock.
    /// </summary>
    internal string NomeDoPavimentoNoChipDeTeste
        => ((TextBlock)((StackPanel)((Border)ChipDoPavimento.Content).Child).Children[1]).Text;

    // ── Sobreposição do desenho ───────────────────────────────────────────────

    internal CamadaDeSobreposicao Sobreposicao => _sobreposicao;

    private void DesenharSobreposicao(SKCanvas canvas)
    {
        // The inline box is repositioned on every paint, so it follows pan and zoom with the world
        // point it is anchored to.
        _sobreposicao.Pintar(canvas, MundoParaTela, _pixelsPorDip, CorAuxiliar, CorSelecao);
        PosicionarCaixaDaSobreposicao();
    }

    private bool SobreposicaoNoMovimento(Point posDip)
    {
        // In 3D the overlay is ignored and movement falls through to normal handling.
        if (Vista3DAtiva) return false;

        // DIP coordinates are scaled to device pixels before hit testing; at a scale of 1.5, (100,
        // 40) DIP becomes (150, 60).
        ItemDaSobreposicao? item = _sobreposicao.BotaoEm(posDip.X * _pixelsPorDip, posDip.Y * _pixelsPorDip, MundoParaTela, _pixelsPorDip);
        // The cursor, hint text and repaint change only when Pairar reports true.
        if (_sobreposicao.Pairar(item))
        {
            CanvasView.Cursor = item is not null ? Cursors.Hand : null;
            if (item?.Dica is { } dica)
            {
                InfoText.Text = dica;
            }
            CanvasView.InvalidateVisual();
        }

        // Returning false lets the caller run its normal drawing hover.
        if (item is null) return false;

        // The drawing's hover target is cleared so it does not stay highlighted while the pointer
        // is over an overlay button.
        if (_sobOCursor is not null)
        {
            _sobOCursor = null;
            CanvasView.InvalidateVisual();
        }
        return true;
    }

    private bool SobreposicaoNoClique(Point posDip)
    {
        if (Vista3DAtiva) return false;
        // When Clicar reports no hit, the click is left for the drawing or the active command.
        if (!_sobreposicao.Clicar(posDip.X * _pixelsPorDip, posDip.Y * _pixelsPorDip, MundoParaTela, _pixelsPorDip)) return false;

        CanvasView.InvalidateVisual();
        return true;
    }

    private void SobreposicaoAoSairDoDesenho()
    {
        // The cursor is reset only when Pairar reports true.
        if (_sobreposicao.Pairar(null))
        {
            CanvasView.Cursor = null;
        }
    }

    private void LimparSobreposicao()
    {
        // The box is cancelled before the overlay is cleared, so its cancel callback still runs.
        CancelarCaixaDaSobreposicao();
        _sobreposicao.Limpar();
    }

    internal void AbrirCaixaNaSobreposicao(Point2 noMundo, string valor, Action<string> aoConfirmar, Action? aoCancelar = null, (double, double) deslocamento = default)
    {
        // Any box already open is confirmed first, so at most one exists and its value is
        // committed rather than lost.
        ConfirmarCaixaDaSobreposicao();

        var caixa = new TextBox
        {
            Text = valor,
            MinWidth = 60d,
            FontSize = 13d,
            Padding = new Thickness(3d, 1d, 3d, 1d),
            AcceptsReturn = false,
        };
        // Focus loss confirms only while this box is still the open one. After a confirm or cancel
        // the field is null or holds another box, so late focus events do nothing.
        caixa.LostKeyboardFocus += (_, _) =>
        {
            if (_caixaDaSobreposicao is { } aberta && ReferenceEquals(aberta.Item1, caixa))
            {
                ConfirmarCaixaDaSobreposicao();
            }
        };

        // Tuple layout: Item1 box, Item2 world anchor, Item3 offset in DIP, Item4 confirm
        // callback, Item5 optional cancel callback.
        _caixaDaSobreposicao = (caixa, noMundo, deslocamento, aoConfirmar, aoCancelar);
        CamadaWpf.Children.Add(caixa);
        PosicionarCaixaDaSobreposicao();
        // The box takes keyboard focus and selects all its text, so typing replaces the initial
        // value.
        caixa.Focus();
        Keyboard.Focus(caixa);
        caixa.SelectAll();
    }

    private void ConfirmarCaixaDaSobreposicao()
    {
        if (_caixaDaSobreposicao is not { } aberta) return;

        // The field is cleared before the box is removed and the callback runs. A focus-loss event
        // raised by the removal then finds nothing to confirm, and the callback may open a new
        // box.
        _caixaDaSobreposicao = null;
        CamadaWpf.Children.Remove(aberta.Item1);
        // The confirm callback receives the text with surrounding whitespace trimmed.
        aberta.Item4(aberta.Item1.Text.Trim());
        CanvasView.InvalidateVisual();
    }

    private bool CancelarCaixaDaSobreposicao()
    {
        if (_caixaDaSobreposicao is not { } aberta) return false;

        _caixaDaSobreposicao = null;
        CamadaWpf.Children.Remove(aberta.Item1);
        aberta.Item5?.Invoke();
        // Focus returns to the canvas only if the box had it, so keys keep reaching the drawing.
        if (aberta.Item1.IsKeyboardFocusWithin)
        {
            CanvasView.Focus();
        }
        CanvasView.InvalidateVisual();
        // Returning true tells the Esc handler that the key was used to close the box.
        return true;
    }

    private void PosicionarCaixaDaSobreposicao()
    {
        if (_caixaDaSobreposicao is not { } aberta) return;

        (double x, double y) = MundoParaTela(aberta.Item2);
        // The anchor is converted from pixels to DIP and the offset added. For example, anchor
        // (300, 200) px at scale 2 with offset (0, -20) gives a centre of (150, 80).
        double esquerda = x / _pixelsPorDip + aberta.Item3.Item1;
        double topo = y / _pixelsPorDip + aberta.Item3.Item2;
        // Measuring with unbounded space gives DesiredSize before any layout pass, so the box is
        // centred on the point. An 80×24 box at (150, 80) gets Left 110 and Top 68.
        aberta.Item1.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(aberta.Item1, esquerda - aberta.Item1.DesiredSize.Width / 2d);
        Canvas.SetTop(aberta.Item1, topo - aberta.Item1.DesiredSize.Height / 2d);
    }

    internal bool SobreposicaoNoMovimentoDeTeste(Point posDip) => SobreposicaoNoMovimento(posDip);

    internal string CliqueNaTelaDeTeste(Point posDip)
    {
        // The overlay is tried first, then the active command at the working point; otherwise the
        // click belongs to the drawing.
        if (SobreposicaoNoClique(posDip)) return "sobreposicao";

        Point2 ponto = PontoDeTrabalho(posDip);
        return CliqueDeTeste(ponto) ? "comando" : "desenho";
    }

    internal Point MundoParaDipDeTeste(Point2 mundo)
    {
        (double x, double y) = MundoParaTela(mundo);
        // This is the same pixel-to-DIP division used to place the box.
        return new Point(x / _pixelsPorDip, y / _pixelsPorDip);
    }

    internal TextBox? CaixaDaSobreposicaoDeTeste => _caixaDaSobreposicao?.Item1;

    internal Point? PosicaoDaCaixaDeTeste
    {
        get
        {
            if (_caixaDaSobreposicao is not { } aberta) return null;
            return new Point(Canvas.GetLeft(aberta.Item1), Canvas.GetTop(aberta.Item1));
        }
    }

    internal void EscNaJanelaDeTeste()
    {
        // Esc closes an open box first; only when no box is open does it cancel everything.
        if (!CancelarCaixaDaSobreposicao())
        {
            CancelarTudo();
        }
    }
}
