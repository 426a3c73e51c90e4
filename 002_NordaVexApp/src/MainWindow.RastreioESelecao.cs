using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.Io;
using NordaVex.Structural;

namespace NordaVex.App;

public partial class MainWindow
{
    /// <summary>
    /// Corta o texto na largura dada, com reticências no fim quando não cabe.
    /// </summary>
    private static string Encurtar(string texto, int largura)
        => texto.Length > largura ? texto.Substring(0, largura - 1) + "…" : texto;

    /// <summary>
    /// The tolerance is in world units and is passed straight to the tracking resolver.
    /// </summary>
    private void AtualizarRastreio(double tolerancia)
    {
        if (!_ui.RastreioLigado)
        {
            _rastreio.Limpar();
            return;
        }
        // A linha anterior: no engate, o cursor era arrastado para o próprio ponto visado e a
        // linha duplicava o engate (a Limitação 1.3). Onde o snap mora, o rastreio recua.
        if (_engateAtual is { } f)
        {
            // Once a point is toggled it is kept in _recemFixado, so resting on it again does
            // nothing until the cursor leaves every snap point and this field is reset below;
            // without that, the timer would fix and release the same point over and over.
            if (_recemFixado == f.Point)
            {
                // O ponto que acabou de soltar: o cursor sobre ele não fixa de novo.
                return;
            }
            else if (_candidatoAFixar?.Point != f.Point)
            {
                _candidatoAFixar = f;
                _paradoDesde = Environment.TickCount64;
                GarantirRelogioDoRastreio();
            }
        }
        else
        {
            // O cursor saiu do ponto antes de soltar: zera.
            _candidatoAFixar = null;
            _recemFixado = null;
        }
        // While the cursor is on a snap point, no tracking line is resolved and _rastreioAtual
        // keeps its last value; the snap takes priority over tracking.
        if (_engateAtual is null)
            _rastreioAtual = _rastreio.Resolver(ComAnguloTravado(_cursorMundo), tolerancia,
                IncrementoDoRastreio);
    }

    /// <summary>
    /// O passo angular do rastreio polar; fora do modo polar, 90°.
    /// </summary>
    private double IncrementoDoRastreio => _ui.ModoAngular == AngleMode.Polar45
        ? _ui.IncrementoPolar : 90.0;

    /// <summary>
    /// Liga o relógio que fixa ou solta o ponto visado depois de 500 ms com o cursor parado
    /// sobre ele. Quando fixa ou solta, para.
    /// </summary>
    private void GarantirRelogioDoRastreio()
    {
        if (_relogioDoRastreio is not null)
        {
            _relogioDoRastreio.Start();
            return;
        }
        // The tick runs about every 167 ms (1000/6), so a 500 ms rest is noticed within one tick,
        // between roughly 500 and 667 ms after the cursor stopped.
        _relogioDoRastreio = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0 / 6) };
        _relogioDoRastreio.Tick += (_, _) =>
        {
            // The candidate is cleared when the cursor leaves the point, so a tick with no
            // candidate stops the timer instead of running idle.
            if (_candidatoAFixar is not { } ponto) { _relogioDoRastreio.Stop(); return; }
            if (Environment.TickCount64 - _paradoDesde < 500)
                return;
            _relogioDoRastreio.Stop();
            // The candidate is cleared before toggling, so the next tick cannot toggle the same
            // point a second time.
            _candidatoAFixar = null;
            _recemFixado = ponto.Point;
            // With no session, the toggle runs with a zero tolerance.
            bool fixou = _rastreio.Alternar(ponto.Point, _session?.ToleranciaDeClique ?? 0);
            InfoText.Text = fixou
                ? $"Ponto fixado ({ponto.Label}). Alinhe o próximo clique com ele; " +
                  "pare o cursor aqui de novo para soltar."
                : "Ponto solto.";
            CanvasView.InvalidateVisual();
        };
        _relogioDoRastreio.Start();
    }

    private void DefinirRastreio(bool ligado)
    {
        _ui.RastreioLigado = ligado;
        if (!ligado)
        {
            _rastreio.Limpar();
            _rastreioAtual = null;
        }
        SincronizarInterruptores();
        Registrar(ligado
            ? "Rastreio ligado (F11): pare o cursor sobre um ponto para fixá-lo."
            : "Rastreio desligado (F11).");
        CanvasView.InvalidateVisual();
    }

    private void RastreioBotaoClick(object sender, RoutedEventArgs e)
        => DefinirRastreio(!_ui.RastreioLigado);

    // --- Selecionar: clique numa entidade, janela, camada, tudo e semelhantes. ---

    /// <summary>
    /// Acumula com Shift ou Control.
    /// </summary>
    private static bool TeclaDeAcumularSelecao() =>
        Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
        || Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

    /// <summary>
    /// Clique sem ferramenta ativa. Devolve se achou algo.
    /// </summary>
    private bool SelecionarPorClique(Point pos, bool acumular)
    {
        if (_session is null) return false;
        Point2 mundo = _viewport.ScreenToWorld(pos.X * _pixelsPorDip, pos.Y * _pixelsPorDip);
        // 10 pixels de tolerância, convertidos em unidades do mundo.
        double tolerancia = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        return SelecionarPorCliqueMundo(mundo, tolerancia, acumular);
    }

    /// <summary>
    /// Seleciona o que cai em cima de um ponto do mundo, com a tolerância em unidades do mundo.
    /// O trabalho da seleção por clique, separado do cálculo de tolerância de
    /// <see cref="SelecionarPorClique"/>.
    /// </summary>
    private bool SelecionarPorCliqueMundo(Point2 mundo, double tolerancia, bool acumular)
    {
        if (_session is null) return false;
        var achados = _session.Index.QueryNear(mundo, tolerancia)
            .Where(e => e.Layer.IsVisible && !e.Layer.IsLocked && EditavelNaDisciplina(e))
            .Select(e => (entidade: e, distancia: e.DistanceTo(mundo)))
            .Where(par => par.distancia <= tolerancia)
            .OrderBy(par => par.distancia)
            .Select(par => par.entidade)
            .ToList();
        if (!acumular) _session.Selection.Clear();
        // An empty hit also forgets the last click point, so the next hit starts at index 0.
        if (achados.Count == 0)
        {
            _ultimoPontoDeClique = null;
            InfoText.Text = acumular ? "Nada encontrado nesse ponto." : "Seleção limpa.";
            return false;
        }
        bool mesmoPonto = _ultimoPontoDeClique is { } p
                          && p.DistanceTo(mundo) <= tolerancia;
        // Clicking again within tolerance of the previous click cycles through the hits, sorted by
        // distance: with 3 hits the index goes 0, 1, 2, 0. A click anywhere else starts again at
        // the nearest hit.
        _indiceNaPilha = mesmoPonto ? (_indiceNaPilha + 1) % achados.Count : 0;
        _ultimoPontoDeClique = mundo;
        Entity alvo = achados[_indiceNaPilha];
        // An entity with an owner element brings its whole group, so parts of one element are
        // selected and cleared together.
        var grupo = alvo.OwnerElement is { } dono
            ? EntidadesDoMesmoDono(dono)
            : new[] { alvo };
        // Com Shift ou Control sobre um objeto já selecionado, desmarca o grupo dele; senão,
        // marca o grupo inteiro.
        if (TeclaDeAcumularSelecao() && _session.Selection.Contains(alvo))
        {
            foreach (var m in grupo) _session.Selection.Remove(m);
        }
        else if (!_session.Selection.Contains(alvo))
        {
            foreach (var m in grupo)
                if (!_session.Selection.Contains(m)) _session.Selection.Add(m);
        }
        AtualizarPaletaDePropriedades();
        InfoText.Text = achados.Count > 1
            ? $"{_session.Selection.Count} objeto(s) selecionado(s) — "
              + $"clique de novo para trocar ({_indiceNaPilha + 1} de {achados.Count})."
            : $"{_session.Selection.Count} objeto(s) selecionado(s).";
        return true;
    }

    private IEnumerable<Entity> EntidadesDoMesmoDono(Guid dono) => _session!.EntidadesDoDono(dono);

    /// <summary>
    /// O ponto cai sobre algum objeto da seleção, na tolerância de clique de dez pixels?
    /// </summary>
    private bool SobASelecao(Point2 ponto)
    {
        double tol = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        return _session!.Selection.Any(e => e.DistanceTo(ponto) <= tol);
    }

    // --- Janela de seleção. ---

    /// <summary>
    /// Arrasta da esquerda para a direita: fica dentro. Da direita para a esquerda: cruza.
    /// </summary>
    private void SelecionarPorJanela(Point de, Point ate, bool acumular)
    {
        if (_session is null) return;
        Point2 a = _viewport.ScreenToWorld(de.X * _pixelsPorDip, de.Y * _pixelsPorDip);
        Point2 b = _viewport.ScreenToWorld(ate.X * _pixelsPorDip, ate.Y * _pixelsPorDip);
        var janela = BoundingBox.Vazia;
        janela.Incluir(a);
        janela.Incluir(b);
        // A drag to the right (or with no horizontal movement) selects only entities whose bounds
        // lie fully inside the window. A drag to the left also takes anything the window crosses.
        bool toda = ate.X >= de.X;
        if (!acumular) _session.Selection.Clear();
        foreach (var e in _session.Index.Query(janela))
        {
            if (!e.Layer.IsVisible || e.Layer.IsLocked || _session.Selection.Contains(e)
                || !EditavelNaDisciplina(e))
                continue;
            var caixa = BoundingBox.Vazia;
            e.ExpandBounds(ref caixa);
            // Entities with empty bounds are skipped, since they can be neither inside nor
            // crossed.
            if (!caixa.TemConteudo) continue;
            bool dentro = caixa.MinX >= janela.MinX && caixa.MaxX <= janela.MaxX
                && caixa.MinY >= janela.MinY && caixa.MaxY <= janela.MaxY;
            if (toda ? dentro : (dentro || CrossingTest.Cruza(e, janela)))
                _session.Selection.Add(e);
        }
        AtualizarPaletaDePropriedades();
        InfoText.Text = $"{_session.Selection.Count} objeto(s) selecionado(s).";
    }

    // --- Tudo e semelhantes. ---

    private void SelecionarTudo()
    {
        if (_session is null) return;
        _session.Selection.Clear();
        // Unlike the click and window selections, this also takes entities on locked layers and in
        // other disciplines; the only filter is layer visibility.
        _session.Selection.AddRange(_session.Document.Entities.Where(e => e.Layer.IsVisible));
        AtualizarPaletaDePropriedades();
        InfoText.Text = $"{_session.Selection.Count} objeto(s) selecionado(s).";
        CanvasView.InvalidateVisual();
    }

    /// <summary>
    /// Acrescenta à seleção os objetos do mesmo tipo, camada e bloco dos já selecionados.
    /// </summary>
    private void SelecionarSemelhantes()
    {
        if (_session is null) return;
        if (_session.Selection.Count == 0)
        {
            InfoText.Text = "SELSIMILAR: selecione ao menos um objeto primeiro.";
            return;
        }
        // A match needs the same type, layer and inserted block together, so a line on layer A
        // does not pull in circles on layer A.
        var modelos = _session.Selection
            .Select(e => (tipo: e.GetType(), camada: e.Layer, bloco: (e as InsertEntity)?.Block))
            .ToHashSet();
        var camadas = modelos.Select(m => m.camada).ToHashSet();
        var jaTem = _session.Selection.ToHashSet();
        _session.Selection.AddRange(_session.Document.Entities
            .Where(e => !jaTem.Contains(e)
                        && e.Layer.IsVisible && !e.Layer.IsLocked
                        && modelos.Contains((e.GetType(), e.Layer, (e as InsertEntity)?.Block))));
        AtualizarPaletaDePropriedades();
        InfoText.Text = camadas.Count == 1
            ? $"{_session.Selection.Count} objeto(s) selecionado(s) na camada "
              + $"\"{camadas.First().Name}\"."
            : $"{_session.Selection.Count} objeto(s) selecionado(s) em {camadas.Count} camadas.";
        CanvasView.InvalidateVisual();
    }

    // --- A shell do projeto: identidade (cabeçalho), disciplinas e pavimento (barra). ---

    /// <summary>Cor de cada disciplina nas pílulas e no acento do ofício em foco.</summary>
    internal static Color CorDaDisciplina(Disciplina? d) => d switch
    {
        Disciplina.Estrutura      => Color.FromRgb(0xE8, 0x50, 0x0A),
        Disciplina.Arquitetura    => Color.FromRgb(0x4C, 0x8D, 0xFF),
        Disciplina.Eletrica       => Color.FromRgb(0xF5, 0xB3, 0x01),
        Disciplina.Hidrossanitario=> Color.FromRgb(0x19, 0xB5, 0xE8),
        Disciplina.Iluminacao     => Color.FromRgb(0x2D, 0xD4, 0xBF),
        Disciplina.Gas            => Color.FromRgb(0xE5, 0x48, 0x4D),
        Disciplina.Rede => Color.FromRgb(0x96, 0x78, 0xFF),
        Disciplina.Automacao  => Color.FromRgb(0x78, 0xDC, 0x50),
        _                         => Color.FromRgb(0x8B, 0x99, 0xAE),
    };

    private SolidColorBrush Pincel(Color cor, byte alfa = 255)
        => new(Color.FromArgb(alfa, cor.R, cor.G, cor.B));

    /// <summary>
    /// A cor dos estados ligados: no projeto, a da disciplina ativa; fora dele, o `Destaque`
    /// estático do XAML.
    /// </summary>
    private Brush CorDeAcento() => EhProjeto
        ? Pincel(CorDaDisciplina(DisciplinaAtiva))
        : (Brush)FindResource("Destaque");

    /// <summary>
    /// Liga a casca do projeto: o cabeçalho, o trilho e a moldura da linha de comando.
    /// </summary>
    private void MontarShellDoProjeto()
    {
        if (!EhProjeto) return;
        CabecalhoDoProjeto.Visibility = Visibility.Visible;
        RailDoProjeto.Visibility = Visibility.Visible;
        // A linha de comando num rodapé flutuante: 10 px dos lados, quinas redondas e um filete
        // de divisória.
        MolduraDaLinhaDeComando.Margin =
            new Thickness(10.0, 5, 10.0, 6);
        MolduraDaLinhaDeComando.CornerRadius = new CornerRadius(9);
        MolduraDaLinhaDeComando.Padding = new Thickness(11, 6, 11, 6);
        MolduraDaLinhaDeComando.BorderBrush =
            (Brush)FindResource("LinhaDivisoria");
        MolduraDaLinhaDeComando.BorderThickness = new Thickness(1);
        // These handlers are added each time this runs, so it must run only once per window, or
        // each click and resize would be handled several times.
        ChipDoPavimento.Click += (_, _) => AbrirMenuDoPavimento();
        // Redimensionar a janela muda a largura da faixa: nomes que não cabem são recolhidos, os
        // que cabem voltam.
        RolagemDasPilulas.SizeChanged += (_, _) => AjustarPilulasALargura();
        AtualizarShellDoProjeto();
    }

    /// <summary>
    /// Monta a casca de novo: troca de disciplina ou de documento.
    /// </summary>
    internal void AtualizarShellDoProjeto()
    {
        // This also runs before the XAML elements exist, so a null header makes it return early.
        if (!EhProjeto || CabecalhoDoProjeto is null) return;
        MontarIdentidade();
        MontarPilulasDeDisciplina();
        MontarChipDoPavimento();
        MontarSeletorDeVista();
        MontarRail();
    }

    private void MontarIdentidade()
    {
        // O nome do projeto e a disciplina atual.
        string titulo = _aba is null ? "Projeto" : _aba.Titulo;
        ProjetoNome.Text = string.IsNullOrWhiteSpace(titulo) ? "Projeto sem nome" : titulo;
        string disc = DisciplinaAtiva is { } d ? Disciplinas.Nome(d) : "Todas as disciplinas";
        ProjetoSubtitulo.Text = $"NordaVex Projeto · {disc}";
    }

    /// <summary>
    /// Recolhe os nomes das pílulas quando a faixa não cabe na largura disponível. A disciplina
    /// ativa fica com nome sempre; as outras voltam a mostrar o nome quando a janela alarga de
    /// novo.
    /// </summary>
    private void AjustarPilulasALargura()
    {
        double disponivel = RolagemDasPilulas.ActualWidth;
        var pilulas = PilulasDeDisciplina.Children.OfType<Border>().ToList();
        // All names are shown again before measuring, so widening the window brings collapsed
        // names back; measuring the collapsed state would never restore them.
        foreach (var p in pilulas) MostrarNomeDaPilula(p, true);
        // Before layout the width is zero, so every name is kept.
        if (disponivel <= 0) return;
        PilulasDeDisciplina.Measure(
            new Size(double.PositiveInfinity, double.PositiveInfinity));
        if (PilulasDeDisciplina.DesiredSize.Width <= disponivel) return;
        foreach (var p in pilulas)
        {
            var disciplina = (Disciplina?)p.Tag;
            // Only the active discipline keeps its name when space runs out; the others shrink to
            // their colour dot.
            if (disciplina != DisciplinaAtiva)
                MostrarNomeDaPilula(p, false);
        }
    }

    private static void MostrarNomeDaPilula(Border pilula, bool mostrar)
    {
        ((StackPanel)pilula.Child).Children[1].Visibility =
            mostrar ? Visibility.Visible : Visibility.Collapsed;
        // The padding is narrowed together with the name, so the dot-only pill is also smaller.
        pilula.Padding = mostrar
            ? new Thickness(12, 6, 13, 6)
            : new Thickness(9, 6, 9, 6);
    }

    /// <summary>O que o teste lê: as pílulas cabem na faixa?</summary>
    internal bool PilulasCabemDeTeste
    {
        get
        {
            PilulasDeDisciplina.Measure(
                new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The half-pixel allowance absorbs layout rounding, so an exact fit still counts as
            // fitting.
            return PilulasDeDisciplina.DesiredSize.Width
                <= RolagemDasPilulas.ActualWidth + 0.5;
        }
    }

    internal int PilulasComNomeDeTeste =>
        PilulasDeDisciplina.Children.OfType<Border>()
            .Count(p => ((StackPanel)p.Child).Children[1].Visibility == Visibility.Visible);

    private Border NovaPilula(Disciplina? disciplina, string nome)
    {
        // A null discipline is the "all disciplines" pill; it is on when no discipline is active.
        bool ligada = DisciplinaAtiva == disciplina;
        Color cor = CorDaDisciplina(disciplina);
        var p = new Border
        {
            CornerRadius = new CornerRadius(15),
            // Padding estreito para as pílulas caberem na largura da janela.
            Padding = new Thickness(12, 6, 13, 6),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            BorderBrush = ligada ? Pincel(cor) : Brushes.Transparent,
            Background = ligada ? Pincel(cor, 43) : Brushes.Transparent,
        };
        p.ToolTip = disciplina is null
            ? "Mostra as ferramentas de todas as disciplinas"
            : "Trabalhar em " + nome + ": a faixa e a coluna mostram as ferramentas dela, e o que é de outra disciplina fica em cinza";
        p.Tag = disciplina;
        // Um ponto de cor (a ficha da disciplina) + o nome.
        var conteudo = new StackPanel { Orientation = Orientation.Horizontal };
        conteudo.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 8, Height = 8,
            Fill = Pincel(cor),
            VerticalAlignment = VerticalAlignment.Center,
        });
        conteudo.Children.Add(new TextBlock
        {
            Text = nome, FontSize = 12.5,
            FontWeight = ligada ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource(
                ligada ? "TextoNormal" : "TextoApagado"),
        });
        p.Child = conteudo;
        // Hover highlighting is added only to inactive pills, so the active pill keeps its tint.
        if (!ligada)
        {
            p.MouseEnter += (_, _) => p.Background = (Brush)FindResource("Realce");
            p.MouseLeave += (_, _) => p.Background = Brushes.Transparent;
        }
        p.MouseLeftButtonUp += (_, _) =>
        {
            if (DisciplinaAtiva != disciplina) EscolherDisciplina(disciplina, true);
        };
        return p;
    }

    /// <summary>
    /// Chip da barra de status com o pavimento atual.
    /// </summary>
    private void MontarChipDoPavimento()
    {
        var modelo = _aba?.Modelo;
        // With no model or no floors, the chip shows "Térreo" instead of reading the current
        // floor.
        string rotulo = modelo is { Pavimentos.Count: > 0 }
            ? modelo.PavimentoAtual.Nome : "Térreo";
        // Ícone de camadas + o nome do pavimento + chevron, dentro de uma borda.
        var conteudo = new StackPanel { Orientation = Orientation.Horizontal };
        conteudo.Children.Add(new Path
        {
            Data = (Geometry)FindResource("IcPavimentos"),
            Stroke = (Brush)FindResource("TintaIcone"),
            StrokeThickness = 1.4, Width = 15, Height = 15, Stretch = Stretch.Uniform,
        });
        conteudo.Children.Add(new TextBlock
        {
            Text = rotulo, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(7, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        conteudo.Children.Add(new Path
        {
            Data = Geometry.Parse("M 0,0 L 4,4 L 8,0"),
            Stroke = (Brush)FindResource("TextoApagado"),
            StrokeThickness = 1.4, VerticalAlignment = VerticalAlignment.Center,
        });
        ChipDoPavimento.Content = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(11, 5, 11, 5),
            Background = (Brush)FindResource("FundoDaBarra"),
            BorderBrush = (Brush)FindResource("LinhaDivisoria"),
            BorderThickness = new Thickness(1),
            Child = conteudo,
        };
    }

}
