using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using NordaVex.Core.Spatial;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    private static RoomElement ElementoDoAmbiente(Room r, Point2 semente, bool fixo = true)
    {
        RoomElement e = new()
        {
            Tipo = ElementTypeCatalog.PadraoDe(ElementKind.Ambiente),
            Nome = r.Nome,
            Semente = semente,
            ContornoFixo = fixo
        };
        // The contour points are appended to the element's own list, so the element takes a
        // separate list from the Room's.
        e.Contorno.AddRange(r.Contorno);
        return e;
    }

    /// <summary>
    /// Remove os ambientes do pavimento atual de uma vez, numa única alteração do modelo.
    /// </summary>
    private int ApagarAmbientesDoPavimento()
    {
        BuildingModel? modelo = Modelo;
        if (modelo == null)
        {
            return 0;
        }

        // The ids are copied into a list first, so removing elements never alters the sequence
        // being enumerated.
        List<System.Guid> ids = modelo.Do(modelo.PavimentoAtual).OfType<RoomElement>().Select(a => a.Id).ToList();
        if (ids.Count == 0)
        {
            return 0;
        }

        // All removals go into a single model change named "Limpar ambientes" rather than one
        // change per room.
        AlterarModelo("Limpar ambientes", () =>
        {
            foreach (System.Guid id in ids)
            {
                modelo.Remover(id);
            }
        });
        // The result is zero when there is no model or the floor has no rooms, and in that case
        // the model is left untouched.
        return ids.Count;
    }

    /// <summary>
    /// Puxa para dentro do modelo os ambientes marcados no desenho por textos soltos — o nome logo
    /// acima do rótulo de área. Cada par achado vira um ambiente do modelo e os dois textos saem do desenho.
    /// </summary>
    private int AdotarAmbientesAntigos()
    {
        if (_session == null || Modelo == null)
        {
            return 0;
        }

        List<TextEntity> textos = _session.Document.Entities.OfType<TextEntity>()
            .Where(t => t.OwnerElement == null && t.Value.Length > 0).ToList();
        List<TextEntity> areas = textos.Where(t => RotuloDeArea.IsMatch(t.Value)).ToList();
        double busca = AlcanceDeBusca();

        List<(Room Cadastro, TextEntity Nome, TextEntity Area)> adotados = new();
        foreach (TextEntity area in areas)
        {
            // A name label matches an area label only when its X lies within 5% of the name's text
            // height (at least 1e-6, so zero-height text still compares). It must also sit above
            // the area label by no more than three text heights. For example, with height 0.2 the
            // X gap may be up to 0.01 and the rise up to 0.6. The nearest candidate above wins.
            TextEntity? nome = textos
                .Where(t => !RotuloDeArea.IsMatch(t.Value)
                         && Math.Abs(t.Position.X - area.Position.X) <= Math.Max(1e-6, t.Height * 0.05)
                         && t.Position.Y > area.Position.Y
                         && t.Position.Y - area.Position.Y <= t.Height * 3)
                .OrderBy(t => t.Position.Y - area.Position.Y)
                .FirstOrDefault();
            if (nome == null)
            {
                continue;
            }

            // The seed is dropped 0.3 text heights below the name's insertion point, so it lands
            // inside the glyphs rather than on their baseline edge. The point given to ElementoDoAmbiente
            // below repeats the same offset and must stay in step with this one.
            Point2 centro = new(nome.Position.X, nome.Position.Y - nome.Height * 0.3);
            // Checking the pairs already adopted in this pass as well as the existing rooms keeps
            // two label pairs inside the same enclosure from producing two rooms.
            if (_ambientes.Any(a => a.Contem(centro)) || adotados.Any(a => a.Cadastro.Contem(centro)))
            {
                continue;
            }

            // The index query covers a square of side 2×busca around the seed, so RoomFinder only
            // sees entities within its own search reach.
            BoundingBox caixa = BoundingBox.Vazia;
            caixa.Incluir(new Point2(centro.X - busca, centro.Y - busca));
            caixa.Incluir(new Point2(centro.X + busca, centro.Y + busca));
            List<Entity> locais = _session.Index.Query(caixa).ToList();
            Room? cadastro = RoomFinder.Achar(centro, locais, busca);
            if (cadastro == null)
            {
                continue;
            }

            // Names are trimmed and upper-cased, so "sala " and "Sala" adopt as the same name.
            cadastro.Nome = nome.Value.Trim().ToUpperInvariant();
            adotados.Add((cadastro, nome, area));
        }

        if (adotados.Count == 0)
        {
            return 0;
        }

        using UndoTransaction tx = _session.BeginTransaction($"{adotados.Count} ambientes adotados");
        _session.Run(new DeleteEntitiesCommand(adotados.SelectMany(a => new Entity[] { a.Nome, a.Area })));
        AlterarModelo("Adotar ambientes", () =>
        {
            foreach ((Room cadastro, TextEntity nome, _) in adotados)
            {
                Modelo!.Acrescentar(ElementoDoAmbiente(cadastro,
                    new Point2(nome.Position.X, nome.Position.Y - nome.Height * 0.3)));
            }
        });
        return adotados.Count;
    }

    internal int VarrerAmbientesDeTeste() => VarrerAmbientes(false);

    internal int AdotarAmbientesDeTeste() => AdotarAmbientesAntigos();

    internal bool MarcarAmbienteDeTeste(Point2 ponto, string nome) => MarcarAmbiente(ponto, nome);

    internal void AlterarDeTeste(string descricao, System.Action alteracao) => AlterarModelo(descricao, alteracao);

    internal void TrocarPavimentoDeTeste(Level destino) =>
        AlterarModelo("Pavimento " + destino.Nome, () => _aba.Modelo.PavimentoAtual = destino, true);

    internal IReadOnlyList<Room> AmbientesDeTeste => _ambientes;

    internal int LimparAmbientesDeTeste() => ApagarAmbientesDoPavimento();

    internal void DefinirAmbientesDeTeste(IEnumerable<Room> ambientes)
    {
        BuildingModel modelo = Modelo!;
        // ToList takes a snapshot before removal, for the same reason as in
        // ApagarAmbientesDoPavimento.
        foreach (RoomElement velho in modelo.Do(modelo.PavimentoAtual).OfType<RoomElement>().ToList())
        {
            modelo.Remover(velho.Id);
        }

        foreach (Room r in ambientes)
        {
            // Sem rótulo de onde partir, a semente é o centro do próprio ambiente.
            modelo.Acrescentar(ElementoDoAmbiente(r, r.Centro));
        }
    }

    // ==================================================================
    // Copiar, Recortar, Colar

    /// <summary>Guarda a seleção para colar; recortar também apaga os objetos do desenho.</summary>
    private void CopiarParaPrancheta(bool recortar)
    {
        if (_session == null || _session.Selection.Count == 0)
        {
            InfoText.Text = "Nada selecionado para copiar.";
            return;
        }

        Prancheta.Clear();
        BoundingBox caixa = BoundingBox.Vazia;
        foreach (Entity e in _session.Selection)
        {
            // Clones are stored, so edits made to the drawing after copying never reach the
            // clipboard contents.
            Prancheta.Add(e.CloneEntity());
            e.ExpandBounds(ref caixa);
        }

        // A referência da colagem é o canto inferior esquerdo da caixa da seleção, não a origem.
        _baseDaPrancheta = caixa.TemConteudo ? new Point2(caixa.MinX, caixa.MinY) : Point2.Origin;
        int copiadas = Prancheta.Count;

        if (recortar)
        {
            List<Entity> tirar = _session.Selection.ToList();
            // The selection is emptied before the delete runs, so it never holds entities that are
            // no longer in the drawing.
            _session.Selection.Clear();
            _session.Run(new DeleteEntitiesCommand(tirar));
            AtualizarTitulo();
        }

        Registrar(recortar ? $"{copiadas} objeto(s) recortado(s)." : $"{copiadas} objeto(s) copiado(s).");
    }

    /// <summary>
    /// Cola o conteúdo da prancheta como um comando interativo, que pede o ponto onde aplicar a cópia.
    /// </summary>
    private void ColarDaPrancheta()
    {
        if (Prancheta.Count == 0)
        {
            InfoText.Text = "Não há nada copiado para colar.";
            return;
        }
        ExecutarComandoInterativo("COLAR", ColarAsync);
    }

    private (Entity entity, int index, Point2 start, Entity original)? PegarAlca(Point2 ponto)
    {
        // Grips are offered only for a selection of 1 to 40 entities; beyond that no grip hit-test
        // is done.
        if (_session == null || _session.Selection.Count > 40 || _session.Selection.Count == 0)
        {
            return null;
        }

        // This converts the pixel tolerance to world units. For example, 8 px × 1.5 px/DIP ÷ scale
        // 2 gives 6 units. The 1e-9 floor avoids dividing by a zero scale.
        double tolerancia = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        foreach (Entity e in _session.Selection)
        {
            // Entidade derivada é gerada a partir de outra: não oferece alça.
            if (e.Derivada)
            {
                continue;
            }

            foreach (GripPoint grip in e.GetGrips())
            {
                if (ponto.DistanceTo(grip.Point) <= tolerancia)
                {
                    // A clone of the entity is returned alongside it, keeping its state from
                    // before the stretch.
                    return (e, grip.Index, grip.Point, e.CloneEntity());
                }
            }
        }

        return null;
    }

    private (Entity entity, int index, Point2 home)? AlcaSobOCursor(Point2 ponto)
    {
        // Unlike PegarAlca, this also returns null while a tool is active, so hover grips are not
        // shown during a command.
        if (_session == null || _session.Selection.Count > 40 || _session.Selection.Count == 0 || _tool != null)
        {
            return null;
        }

        double tolerancia = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        foreach (Entity e in _session.Selection)
        {
            // Entidade derivada é gerada a partir de outra: não oferece alça.
            if (e.Derivada)
            {
                continue;
            }

            foreach (GripPoint grip in e.GetGrips())
            {
                if (ponto.DistanceTo(grip.Point) <= tolerancia)
                {
                    return (e, grip.Index, grip.Point);
                }
            }
        }

        return null;
    }

    // O arrasto só conta depois de passar do limiar de 5 pixels: um clique com leve tremida da mão
    // não vira movimento. Uma vez passado, fica marcado até o botão ser solto.
    private bool PassouDoLimiar(Point pos)
    {
        if (_arrastePassouDoLimiar)
        {
            return true;
        }

        // The distance is Manhattan, in DIPs: a move of (3, 1) sums to 4 and still counts as a
        // click.
        if (Math.Abs(pos.X - _pressao.X) + Math.Abs(pos.Y - _pressao.Y) < 5)
        {
            return false;
        }

        _arrastePassouDoLimiar = true;
        return true;
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        Point pos = e.GetPosition(CanvasView);
        if (Mouse3DUp())
        {
            return;
        }

        // As alças do modelo são tratadas antes das alças do desenho.
        if (_alcaDoModelo != null && e.ChangedButton == MouseButton.Left)
        {
            SoltarAlcaDoModelo();
            return;
        }

        if (_alcaDeElemento != null && e.ChangedButton == MouseButton.Left)
        {
            SoltarAlcaDeElemento();
            return;
        }

        if (_panning && e.ChangedButton == MouseButton.Middle)
        {
            _panning = false;
            CanvasView.ReleaseMouseCapture();
            return;
        }

        // Arrasto da seleção: ao soltar, os objetos selecionados andam o deslocamento acumulado.
        if (_arrasteDaSelecao != null && e.ChangedButton == MouseButton.Left)
        {
            // The drag state is read and then reset before the move is applied, so the next press
            // starts clean even if the move changes the selection.
            bool passou = _arrastePassouDoLimiar;
            Point2 delta = _arrasteAcumulado;
            _arrasteDaSelecao = null;
            _ancoraDoArraste = null;
            _arrasteAcumulado = Point2.Origin;
            _arrastePassouDoLimiar = false;
            CanvasView.ReleaseMouseCapture();

            // A drag that returned to its start point, or never passed the threshold, moves
            // nothing.
            if (passou && (delta.X != 0 || delta.Y != 0))
            {
                int quantos = _session!.Selection.Count;
                // O deslocamento acumulado é aplicado direto, sem passar pela grade.
                MoverSelecaoDireto(delta.X, delta.Y, "Arrastar");
                Registrar($"{quantos} objeto(s) movido(s) arrastando.");
                AtualizarTitulo();
            }
            else if (TeclaDeAcumularSelecao())
            {
                // Foi um clique, não um arrasto: aí sim alterna o que está ali.
                SelecionarPorClique(pos, true);
            }

            CanvasView.InvalidateVisual();
            return;
        }

        if (_alcaArrastada != null)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                bool passou = _arrastePassouDoLimiar;
                var (entity, index, start, _) = _alcaArrastada.Value;
                _alcaArrastada = null;
                _arrastePassouDoLimiar = false;
                CanvasView.ReleaseMouseCapture();
                // The release point goes through the same snap and constraint pipeline as any
                // picked point.
                Point2 target = PontoDeTrabalho(pos);
                _ancoraDoArraste = null;
                // The stretch is committed only when the threshold was passed and the target
                // differs from the grip's start by more than 1e-9.
                if (passou && target.DistanceTo(start) > 1e-9)
                {
                    _session!.Run(new MoveGripCommand(entity, index, start, target));
                    Registrar("Objeto esticado pela alça.");
                    AtualizarTitulo();
                }

                CanvasView.InvalidateVisual();
            }

            return;
        }

        if (!_arrastandoSelecao || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        _arrastandoSelecao = false;
        CanvasView.ReleaseMouseCapture();

        // Se um comando está pedindo objetos, a seleção acumula; fora disso, só com a tecla de acumular.
        bool esperavaSelecao = _contexto?.SelecionandoObjetos ?? false;
        bool acumular = esperavaSelecao || TeclaDeAcumularSelecao();
        // A release within 4 DIPs (Manhattan) of the press is treated as a click rather than a
        // window.
        double distancia = Math.Abs(pos.X - _dragStart.X) + Math.Abs(pos.Y - _dragStart.Y);
        if (_janelaEsperandoSegundoClique)
        {
            // Janela em dois cliques: este é o canto oposto.
            _janelaEsperandoSegundoClique = false;
            SelecionarPorJanela(_dragStart, pos, acumular);
        }
        else if (distancia < 4)
        {
            if (!SelecionarPorClique(pos, acumular))
            {
                // Clique em area vazia que nao pegou nada: aguarda o segundo clique que desenha a
                // janela (dois cliques livres). Pressionar e arrastar continua valendo tambem.
                _janelaEsperandoSegundoClique = true;
                // Keeping _arrastandoSelecao set lets the next button release reach this handler
                // as the second corner.
                _arrastandoSelecao = true;
                _dragStart = pos;
                InfoText.Text = "Janela aberta: clique no canto oposto para escolher (da esquerda pega o que estiver inteiro dentro; da direita, tudo o que ela tocar). Esc cancela.";
            }
        }
        else
        {
            SelecionarPorJanela(_dragStart, pos, acumular);
        }

        if (esperavaSelecao)
        {
            // Avisa o comando que pediu objetos que a seleção mudou.
            _contexto!.SelecaoMudou();
        }

        CanvasView.InvalidateVisual();
    }
    private Point2 PontoDeTrabalho(Point pos)
    {
        _cursorMundo = _viewport.ScreenToWorld(pos.X * _pixelsPorDip, pos.Y * _pixelsPorDip);
        AtualizarEngate();
        return AplicarRestricoes(_cursorMundo);
    }

    private Point2 AplicarRestricoes(Point2 bruto)
    {
        // 1) Engate a objeto: prevalece sobre tudo; usa o ponto exato do snap.
        if (_engateAtual is { } snap)
        {
            // An object snap returns its exact point untouched, so neither the polar lock nor the
            // grid can pull it off the geometry.
            return snap.Point;
        }

        // 2) Angulo travado (polar), a partir da ancora do arraste ou do ponto base da pergunta em
        //    curso. O rumo e medido na UCS vigente.
        if (_ui.ModoAngular != AngleMode.Livre && (_ancoraDoArraste ?? _contexto?.ReferencePoint ?? _medicaoInicio) is { } base0)
        {
            // The base is tried in order: first the drag anchor, then the prompt's reference
            // point, then the measurement start. The angle is measured relative to the current UCS
            // rotation.
            Point2 travado = AngleConstraint.Aplicar(_ui.ModoAngular, base0, bruto, _ui.IncrementoPolar, _session?.Ucs.AnguloRad ?? 0);

            // Se o rastreio acendeu um trilho, o ponto fica no cruzamento do rumo travado com ele.
            if (_rastreioAtual is { } tr && tr.Guias.Count > 0)
            {
                (Point2 inicioGuia, Point2 fimGuia) = tr.Guias[0];
                // Both lines are passed as point plus direction vector. If they are parallel and
                // give no intersection, the locked point is used as is.
                if (GeometryUtils.LineIntersection(base0, new Point2(travado.X - base0.X, travado.Y - base0.Y),
                        inicioGuia, new Point2(fimGuia.X - inicioGuia.X, fimGuia.Y - inicioGuia.Y)) is { } cruz)
                {
                    return cruz;
                }
            }

            return travado;
        }

        // 3) Senão, o ponto do rastreio; sem rastreio, a grade.
        return _rastreioAtual is { } rastreio ? rastreio.Ponto : PrenderNaGrade(bruto);
    }

    /// <summary>
    /// Projeção do cursor no rumo do ângulo travado — só para a linha elástica acompanhar a mão, sem
    /// reescrever o clique.
    /// </summary>
    private Point2 ComAnguloTravado(Point2 bruto)
    {
        // Mesma base de quem decide o ponto de verdade (AplicarRestricoes): ancora do arraste primeiro, senao
        // o ponto-base da pergunta em curso — a linha elastica acompanha o rumo travado, nao o
        // cursor cru.
        if (_ui.ModoAngular == AngleMode.Livre || (_ancoraDoArraste ?? _contexto?.ReferencePoint ?? _medicaoInicio) is not { } inicio)
        {
            return bruto;
        }

        // This must use the same base order and UCS angle as AplicarRestricoes, or the rubber band
        // would point away from where the click lands.
        return AngleConstraint.Aplicar(_ui.ModoAngular, inicio, bruto, _ui.IncrementoPolar, _session?.Ucs.AnguloRad ?? 0);
    }

    private Point2 PrenderNaGrade(Point2 bruto)
    {
        // Grade magnetica: com ela ligada e visivel, o cursor vai para o no mais proximo.
        if (!_ui.GradeMagnetica || !_ui.MostrarGrade)
        {
            return bruto;
        }

        double passo = PassoDaGradeAtual();
        // Math.Round uses banker's rounding at exact halves: with step 0.5, X 1.3 goes to 1.5, but
        // 1.25 goes to 1.0. A zero or negative step leaves the point unsnapped.
        return passo <= 0 ? bruto : new Point2(Math.Round(bruto.X / passo) * passo, Math.Round(bruto.Y / passo) * passo);
    }

    // A cada movimento do cursor: acha o engate mais proximo dentro da tolerancia e atualiza o
    // rastreio. So trabalha quando algo pede ponto ou quando o rastreio com engates esta ligado.
    private void AtualizarEngate()
    {
        // Both results are cleared first, so a snap or tracking point from the previous move never
        // survives an early return.
        _engateAtual = null;
        _rastreioAtual = null;
        if (_session == null)
        {
            return;
        }

        double tolerancia = TolerânciaPixels * _pixelsPorDip / Math.Max(_viewport.Scale, 1e-9);
        // The session gets the same world tolerance used here for snapping.
        _session.ToleranciaDeClique = tolerancia;
        bool aPedirPonto = _tool != null || _contexto?.AguardandoPonto == true || _ui.Medindo;
        bool deOlho = _ui.RastreioLigado && _ui.EngatesLigados;
        if (!aPedirPonto && !deOlho)
        {
            // When nothing asks for a point and tracking is off, the accumulated tracking state is
            // discarded.
            _rastreio.Limpar();
            return;
        }

        if (_ui.EngatesLigados)
        {
            _engateAtual = _session.Snap.Find(_cursorMundo, tolerancia, _session.Index, _contexto?.ReferencePoint ?? _medicaoInicio);
        }

        AtualizarRastreio(tolerancia);

        // O comando em curso recebe a origem do rastreio como ancora.
        if (_contexto != null)
        {
            _contexto.AncoraDeRastreio = _rastreioAtual is { } r ? r.Origem : null;
        }
    }

    private async void AbrirClick(object sender, RoutedEventArgs e)
    {
        OpenFileDialog diag = new()
        {
            Filter = "Desenhos CAD (*.dwg;*.dxf)|*.dwg;*.dxf|Todos os arquivos|*.*",
            Title = "Abrir desenho",
            Multiselect = true
        };
        if (diag.ShowDialog(this) != true)
        {
            return;
        }

        foreach (string caminho in diag.FileNames)
        {
            // Files open one after another, each awaited before the next begins.
            await AbrirArquivo(caminho);
        }
    }

    private async Task AbrirArquivo(string caminho)
    {
        // A file already open in a tab is just brought forward, and its recovery copy is not
        // checked.
        DrawingTab? jaAberta = _abas.FirstOrDefault(a => a.EhOArquivo(caminho));
        if (jaAberta != null)
        {
            AtivarAba(jaAberta);
            Registrar(jaAberta.Titulo + " já estava aberto.");
            return;
        }

        if (AutoSave.TemRecuperacaoPendente(caminho, out string recuperacao))
        {
            RespostaTripla resposta = Dialogos.PerguntarTresSaidas(this,
                "O NordaVex encontrou alterações que não chegaram a ser salvas neste desenho.\n\n" +
                "Cópia de recuperação de " + AutoSave.DescreverCopia(recuperacao) + ".\n\n" +
                "Abrir a cópia de recuperação em vez do arquivo salvo?",
                "Recuperar trabalho", "Abrir a cópia", "Abrir o salvo", "Cancelar");
            // Cancel opens nothing and leaves the recovery copy in place.
            if (resposta == RespostaTripla.Cancelar)
            {
                return;
            }

            if (resposta == RespostaTripla.Sim)
            {
                // The recovery copy opens in place of the file, and the original on disk is left
                // unchanged.
                await AbrirArquivoDireto(recuperacao);
                InfoText.Text = "Cópia de recuperação aberta. Use Salvar como para guardá-la.";
                return;
            }

            // Choosing the saved file discards the recovery copy, so the question is not asked
            // again for it.
            AutoSave.Descartar(caminho);
        }

        await AbrirArquivoDireto(caminho);
    }
}
