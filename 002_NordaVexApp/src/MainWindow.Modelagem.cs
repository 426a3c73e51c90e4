/*
 * Holds the main window's toggles for the light theme and light background, the zoom to the
 * drawing's extents, layer creation, and the interactive commands that put building elements into
 * the model: furniture, conversion of the selected drawing into model elements, walls, columns,
 * beams and area elements. Each interactive command runs as an async loop inside
 * ExecutarComandoInterativo. The loop re-prompts after every keyword, adds one element per
 * accepted point through AlterarModelo, and returns a count message once the user stops. Settings
 * chosen in one command stay on for the next because they are kept on per-kind prototypes, in
 * _tipoAtual and in window fields such as _modoDeModelar and _pontosJuntoComOMovel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Hidro;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Palettes;
using NordaVex.App.Documents;
using System.Windows;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    private void DefinirTemaClaro(bool claro)
    {
        // The flag is stored in _ui before the theme is applied and the switches are resynced, and
        // then the log reports which theme is now active.
        _ui.TemaClaro = claro;
        Tema.Aplicar(claro);
        SincronizarInterruptores();
        Registrar(claro ? "Tema claro da janela." : "Tema escuro da janela.");
    }

    private void DefinirFundoClaro(bool claro)
    {
        _ui.FundoClaro = claro;
        SincronizarInterruptores();
        AtualizarPainelDeCamadas();
        AgendarReconstrucao();
        // Type thumbnails cached for the old background are dropped, and the components palette is
        // marked as not built. If the palette is visible, it is rebuilt straight away with the new
        // background.
        MiniaturaDeTipo.LimparCache();
        _componentesMontados = false;
        if (PaletaComponentes.Visibility == Visibility.Visible)
            MontarPaletaDeComponentes();
        if (Vista3DAtiva)
            CanvasView.InvalidateVisual();
    }

    private void ZoomEstendido()
    {
        // With no open session there is nothing to frame. In the 3D view the 3D framing is used
        // instead of the 2D viewport.
        if (_session == null) return;
        if (Vista3DAtiva)
        {
            EnquadrarVista3D();
            return;
        }
        // The current 2D view is saved before zooming.
        GuardarVista(false);
        // The document bounds are fitted into the canvas size in device pixels. For example, an
        // 800 DIP wide canvas with _pixelsPorDip 1.25 gives a width of 1000 pixels.
        _viewport.ZoomExtents(_session.Document.CalculateBounds(),
            CanvasView.ActualWidth * _pixelsPorDip,
            CanvasView.ActualHeight * _pixelsPorDip);
        CanvasView.InvalidateVisual();
    }

    private void NovaCamadaClick(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;

        string nome = PromptDialog.PerguntarTexto(this, "Nova camada", "Nome da camada (ex.: PAREDES, COTAS, MOBILIARIO):", "");
        // A cancelled or blank name aborts silently. The name is trimmed before the duplicate
        // check, so " PAREDES " collides with an existing "paredes".
        if (string.IsNullOrWhiteSpace(nome)) return;
        nome = nome.Trim();

        if (_session.Document.Layers.Any(l => l.Name.Equals(nome, StringComparison.OrdinalIgnoreCase)))
        {
            Dialogos.Avisar(this, "Já existe uma camada chamada \"" + nome + "\".", "NordaVex");
            return;
        }

        // The suggested line weight is 0.25 mm. Cancelling this second prompt drops the whole
        // creation, even though the name was accepted.
        double? espessura = PromptDialog.PerguntarNumero(this, "Nova camada", "Espessura do traço em milímetros (0,25 é o traço médio):", 0.25, 0.01);
        if (!espessura.HasValue) return;

        var camada = new Layer { Name = nome, LineWeightMm = espessura.Value };
        _session.Document.Layers.Add(camada);
        // The list is re-sorted after every add, so layers stay in case-insensitive alphabetical
        // order whatever order they were created in.
        _session.Document.Layers.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        // The new layer becomes the active one straight away, and the layer panel and title are
        // refreshed to show it.
        _session.ActiveLayer = camada;
        AtualizarPainelDeCamadas();
        Registrar("Camada \"" + nome + "\" criada e definida como atual.");
        AtualizarTitulo();
    }

    //──────────────────────────────────────────────────────────────────────
    // MOBILIÁRIO
    //──────────────────────────────────────────────────────────────────────

    private FurnitureElement ProtoDoMovel => (FurnitureElement)Proto(ElementKind.Mobiliario, false);

    private void DesenharMobiliario() => ExecutarComandoInterativo("MOBILIARIO", async ctx =>
    {
        if (!PodeModelar()) return "";

        MostrarBarraDoModelo("MOBILIARIO", ElementKind.Mobiliario);

        var opcoes = new Editing.Prompts.KeywordCollection(
            new Editing.Prompts.Keyword("Tipo", "T"),
            new Editing.Prompts.Keyword("Girar", "G"),
            new Editing.Prompts.Keyword("Pontos", "P"));
        // pt-BR formatting gives decimal commas in the prompt, so a width of 0.6 shows as "0,60".
        var br = CultureInfo.GetCultureInfo("pt-BR");
        int feitos = 0;

        while (true)
        {
            // The type, the rotation and the points state are read again on every pass, so the
            // prompt text reflects any change just made through a keyword.
            ElementType tipo = TipoDe(ElementKind.Mobiliario);
            // The prototype keeps the rotation in radians. The prompt shows degrees, so Rotacao
            // π/2 is shown as 90°.
            double giro = ProtoDoMovel.Rotacao * 180 / Math.PI;
            bool temPontos = MobiliarioInstalacao.PontosDe(tipo.Id).Count > 0;
            // The note about installation points appears only when the catalog has points for this
            // type.
            string sobreOsPontos = temPontos ? (_pontosJuntoComOMovel ? ", com pontos de instalação" : ", sem pontos") : "";

            var p = await ctx.GetPointAsync(new Editing.Prompts.PointPromptOptions(
                $"MOBILIARIO ({tipo.Nome}, {tipo.LarguraM.ToString("0.00", br)} × {tipo.EspessuraM.ToString("0.00", br)} m, giro {giro.ToString("0.#", br)}°{sobreOsPontos}): clique no centro da peça")
            {
                Palavras = opcoes,
                Previa = PreviaDoMovel
            });

            // A keyword only changes the remembered state and loops back to the prompt. No piece
            // is placed on that pass.
            if (p.Status == Editing.Prompts.PromptStatus.Keyword)
            {
                switch (p.Keyword)
                {
                    case "Tipo":
                        EscolherTipo(ElementKind.Mobiliario);
                        break;
                    case "Girar":
                        var g = await ctx.GetDistanceAsync(new Editing.Prompts.DistancePromptOptions("Giro da peça, em graus (anti-horário)")
                        {
                            Sugestao = giro,
                            Padrao = Editing.Prompts.NumeroPt.Texto(giro),
                            SomentePositivo = false
                        });
                        // Cancelling the angle prompt ends the whole command and reports how many
                        // pieces were placed.
                        if (g.Status != Editing.Prompts.PromptStatus.OK)
                            return PecasLancadas(feitos);
                        // The degrees typed are converted back to radians, so 45 becomes about
                        // 0.785. The model surfaces are then refreshed.
                        ProtoDoMovel.Rotacao = g.Value * Math.PI / 180;
                        AtualizarSuperficiesDoModelo();
                        break;
                    case "Pontos":
                        _pontosJuntoComOMovel = !_pontosJuntoComOMovel;
                        Registrar(_pontosJuntoComOMovel
                            ? "As louças e eletrodomésticos levam os pontos de instalação junto."
                            : "As peças vão sem os pontos de instalação.");
                        break;
                }
                continue;
            }
            // Any status other than a point or a keyword ends the command with the count of pieces
            // placed.
            if (p.Status != Editing.Prompts.PromptStatus.OK)
                return PecasLancadas(feitos);

            var movel = DoProto(ElementKind.Mobiliario, new FurnitureElement { Tipo = tipo, Posicao = p.Point });
            // The device points are computed from the piece actually placed, using its position
            // and rotation together with the drawing scale. When the toggle is off, the list is
            // empty.
            List<DeviceElement> pontos = _pontosJuntoComOMovel
                ? MobiliarioInstalacao.PontosDoMovel(movel, MetrosPorUnidadeDoDesenho)
                : new List<DeviceElement>();

            foreach (DeviceElement ponto in pontos)
            {
                // Each point takes its mounting height from its own type and the room found at its
                // position. Only points on the FLEX-HIDRAULICA layer also get Comando set from the
                // catalog acronym.
                ponto.AlturaDeMontagemM = ponto.Tipo.AlturaM;
                ponto.Ambiente = AmbienteEm(ponto.Posicao);
                if (ponto.Tipo.Camada == "FLEX-HIDRAULICA")
                    ponto.Comando = AparelhosDoCatalogo.Sigla(ponto.Tipo);
            }

            // The piece and all of its points are added in one model change labelled "Mobiliário".
            AlterarModelo("Mobiliário", () =>
            {
                Modelo!.Acrescentar(movel);
                foreach (DeviceElement ponto in pontos)
                    Modelo!.Acrescentar(ponto);
            });
            feitos++;

            if (pontos.Count > 0)
                Registrar($"{tipo.Nome}: {pontos.Count} ponto(s) de instalação lançado(s) junto ({string.Join(", ", pontos.Select(d => d.Tipo.Nome))}) — confira a posição.");
        }
    });

    private void PreviaDoMovel(SKCanvas canvas, SKPaint traco, Point2 cursor)
    {
        // A throwaway element is built with the current type and the prototype rotation, centred
        // on the cursor. Nothing is added to the model.
        var movel = new FurnitureElement { Tipo = TipoDe(ElementKind.Mobiliario), Posicao = cursor, Rotacao = ProtoDoMovel.Rotacao };
        double escala = MetrosPorUnidadeDoDesenho;
        Point2[] cantos = movel.Cantos(escala);

        var contorno = new SKPathBuilder();
        // The loop reads indices 0 to 3 of Cantos, so it closes a four-sided outline.
        contorno.MoveTo((float)cantos[0].X, (float)cantos[0].Y);
        for (int i = 1; i < 4; i++)
            contorno.LineTo((float)cantos[i].X, (float)cantos[i].Y);
        contorno.Close();

        // A short open stroke is drawn on top of the outline. It starts at the middle of the side
        // at local y = −depth/2 and runs 0.15 further outward, which marks that side of the piece
        // while previewing.
        Point2 frente = movel.PontoLocal(0, -movel.ProfundidadeEmM / 2, escala);
        Point2 ponta = movel.PontoLocal(0, -movel.ProfundidadeEmM / 2 - 0.15, escala);
        contorno.MoveTo((float)frente.X, (float)frente.Y);
        contorno.LineTo((float)ponta.X, (float)ponta.Y);

        using SKPath caminho = contorno.Detach();
        canvas.DrawPath(caminho, traco);
    }

    //──────────────────────────────────────────────────────────────────────
    // MODELAR O DESENHO
    //──────────────────────────────────────────────────────────────────────

    private void ModelarSelecao() => ExecutarComandoInterativo("MODELAR", async ctx =>
    {
        // Without a model there is nothing to add elements to, so the command quits with an empty
        // message.
        if (!PodeModelar() || Modelo == null) return "";

        var opcoes = new Editing.Prompts.KeywordCollection(
            new Editing.Prompts.Keyword("Como", "C"),
            new Editing.Prompts.Keyword("Manter", "M"));

        Editing.Prompts.PromptSelectionResult sel;
        // The "Como" and "Manter" keywords only change the window fields and re-prompt. The loop
        // exits on the first result that is not a keyword.
        while (true)
        {
            sel = await ctx.GetSelectionAsync(new Editing.Prompts.SelectionPromptOptions(
                "MODELAR (" + NomeDoModo() + (_manterODesenhoAoModelar ? ", mantendo o desenho" : "") + "): selecione o que virar modelo")
            {
                Palavras = opcoes
            });
            if (sel.Status != Editing.Prompts.PromptStatus.Keyword)
                break;

            if (sel.Keyword == "Como")
                GirarModoDeModelar();
            else
                AlternarManterODesenho();
        }

        // A cancelled selection returns null rather than a message, while an empty or failed
        // selection reports "Nada selecionado.".
        if (sel.Status == Editing.Prompts.PromptStatus.Cancel)
            return null;
        if (sel.Status != Editing.Prompts.PromptStatus.OK || sel.Entities.Count == 0)
            return "Nada selecionado.";

        return AplicarModelar(sel.Entities);
    });

    private string AplicarModelar(IReadOnlyList<Entity> selecao)
    {
        // Recognition uses the current wall, column and slab types, the unit scale of the last
        // unit used, the forced mode, and the justification of the wall prototype for locating
        // walls.
        var r = GeometryToModel.Reconhecer(selecao, new OpcoesDeReconhecimento
        {
            TipoDeParede = TipoDe(ElementKind.Parede),
            TipoDePilar = TipoDe(ElementKind.Pilar),
            TipoDeArea = TipoDe(ElementKind.Laje),
            MetrosPorUnidade = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade),
            Modo = _modoDeModelar,
            Locacao = ProtoDaParede.Justificacao
        });

        // When nothing is recognised, the rules are shown and neither the drawing nor the model is
        // changed.
        if (r.Elementos.Count == 0)
        {
            RelatarModelagem("Nada do que estava selecionado virou elemento do modelo.\n\nO comando reconhece:\n  • duas linhas paralelas → parede, com a espessura medida entre elas\n  • uma linha ou polilinha aberta → parede, com a espessura do tipo corrente\n  • polilinha fechada de quatro cantos e pequena → pilar\n  • polilinha fechada → laje, piso ou cobertura\n\nArco, círculo, texto, cota, hachura e bloco ficam como estão — e a opção Como força parede, pilar ou laje quando a escolha automática erra.");
            return "";
        }

        // Deleting the source entities and changing the model both happen inside one transaction
        // named "Modelar".
        using (_session.BeginTransaction("Modelar"))
        {
            // Source entities are deleted only when the user chose not to keep them and
            // recognition consumed at least one. The selection is cleared first, because it refers
            // to those entities.
            if (!_manterODesenhoAoModelar && r.Consumidas.Count > 0)
            {
                _session.Selection.Clear();
                _session.Run(new NordaVex.Core.Editing.DeleteEntitiesCommand(r.Consumidas.ToList()));
            }

            AlterarModelo("Modelar", () =>
            {
                // New types are stored by Id before the elements are added, so the elements that
                // use them find them. A type whose Id already exists is replaced.
                foreach (ElementType tipo in r.TiposNovos)
                    Modelo!.Tipos[tipo.Id] = tipo;
                foreach (BuildingElement elemento in r.Elementos)
                    Modelo!.Acrescentar(elemento);
            });

            RelatarModelagem(r.Relato + (_manterODesenhoAoModelar
                ? "\n\nO desenho de origem foi mantido — ele e o modelo estão um por cima do outro."
                : "\n\nO desenho de origem foi apagado, porque o modelo o redesenha. Um Ctrl+Z devolve tudo."));
            AtualizarTitulo();
            return "";
        }
    }

    private void RelatarModelagem(string texto)
    {
        // While commands run from lines, the report goes to the log as one line, with newlines
        // turned into spaces and double spaces halved. For example, "a\n\nb" becomes "a b".
        if (RodandoLinhas)
        {
            Registrar(texto.Replace("\n", " ").Replace("  ", " "));
            return;
        }
        Dialogos.Relatorio(this, "Modelar o desenho", texto, TomDoAviso.Informacao, false, "Continuar", "Cancelar");
    }

    /// <summary>
    /// Any mode other than the three forced ones is described as automatic.
    /// </summary>
    private string NomeDoModo() => _modoDeModelar switch
    {
        ModoDeReconhecimento.Parede => "tudo vira parede",
        ModoDeReconhecimento.Pilar => "tudo vira pilar",
        ModoDeReconhecimento.Area => "tudo vira laje",
        _ => "automático"
    };

    private void GirarModoDeModelar()
    {
        // Each call advances one step in the cycle Automatico → Parede → Pilar → Area →
        // Automatico. Any other value falls back to Automatico.
        _modoDeModelar = _modoDeModelar switch
        {
            ModoDeReconhecimento.Automatico => ModoDeReconhecimento.Parede,
            ModoDeReconhecimento.Parede => ModoDeReconhecimento.Pilar,
            ModoDeReconhecimento.Pilar => ModoDeReconhecimento.Area,
            _ => ModoDeReconhecimento.Automatico
        };
        Registrar("MODELAR: " + NomeDoModo() + ".");
    }

    private void AlternarManterODesenho()
    {
        // Flips whether the source drawing survives MODELAR and logs the new behaviour.
        _manterODesenhoAoModelar = !_manterODesenhoAoModelar;
        Registrar(_manterODesenhoAoModelar
            ? "MODELAR: o desenho de origem será mantido (vai ficar em dobro com o modelo)."
            : "MODELAR: o desenho de origem será apagado, porque o modelo o redesenha.");
    }

    //──────────────────────────────────────────────────────────────────────
    // OS DEFAULTS DE CADA TIPO E O QUE A JANELA RELEMBRA ENTRE OS COMANDOS
    //──────────────────────────────────────────────────────────────────────

    private bool VaoAbreParaEsquerda
    {
        // The door swing settings are stored on the door-opening prototype, so they carry over to
        // the next door placed.
        get => ProtoDoVao(porta: true).AbreParaEsquerda;
        set => ProtoDoVao(porta: true).AbreParaEsquerda = value;
    }

    private bool VaoDobradicaNoInicio
    {
        get => ProtoDoVao(porta: true).DobradicaNoInicio;
        set => ProtoDoVao(porta: true).DobradicaNoInicio = value;
    }

    private double UltimoPeitoril
    {
        // The sill height is stored on the window-opening prototype (porta: false), not on the
        // door one.
        get => ProtoDoVao(porta: false).PeitorilM;
        set => ProtoDoVao(porta: false).PeitorilM = value;
    }

    /// <summary>
    /// Uses the type the user last picked for this kind, or the catalog default when none has been
    /// picked.
    /// </summary>
    private ElementType TipoDe(ElementKind especie) =>
        _tipoAtual.TryGetValue(especie, out var tipo) ? tipo : ElementTypeCatalog.PadraoDe(especie);

    /// <summary>
    /// Null when no tab is open.
    /// </summary>
    private BuildingModel? Modelo => _aba?.Modelo;

    //──────────────────────────────────────────────────────────────────────
    // PAREDE / PILAR / VIGA
    //──────────────────────────────────────────────────────────────────────

    private bool CriarParede(Point2 de, Point2 ate)
    {
        // Coincident or nearly coincident points (under 1e-9 apart) create nothing, and the caller
        // is told through the false result.
        if (de.DistanceTo(ate) < 1e-9)
            return false;

        WallElement proto = ProtoDaParede;
        // The clicked points are converted into the wall's axis from the prototype's
        // justification, offset and type thickness, scaled by the current unit.
        var (inicio, fim) = WallElement.EixoDaLocacao(de, ate, proto.Justificacao, proto.DeslocamentoM,
            proto.Tipo.EspessuraM, MeasurementUnits.MetrosPorUnidade(_ultimaUnidade));

        AlterarModelo("Parede", () => Modelo!.Acrescentar(
            DoProto(ElementKind.Parede, new WallElement { Tipo = TipoDe(ElementKind.Parede), Inicio = inicio, Fim = fim })));
        return true;
    }

    private void DesfazerUltimaParede()
    {
        // Removes the last WallElement in element order, and does nothing when there is none.
        // Modelo is assumed non-null here.
        var ultima = Modelo!.Elementos.OfType<WallElement>().LastOrDefault();
        if (ultima != null)
            AlterarModelo("Desfazer parede", () => Modelo!.Remover(ultima.Id));
    }

    // <summary>
    // O default de altura vem da parede padrão do catálogo — e o prompt lembra a última.
    // </summary>
    private async Task<bool> PerguntarAlturaDaParede(Editing.Prompts.CommandContext ctx)
    {
        // The prototype height is preferred when it is positive. Otherwise the type height is
        // used, so a prototype at 0 with a type of 2.80 m suggests 2,80.
        double sugestao = ProtoDaParede.AlturaM > 0 ? ProtoDaParede.AlturaM : TipoDe(ElementKind.Parede).AlturaM;
        var r = await ctx.GetDistanceAsync(new Editing.Prompts.DistancePromptOptions("Altura da parede, em metros")
        {
            Sugestao = sugestao,
            Padrao = Editing.Prompts.NumeroPt.Texto(sugestao)
        });
        // A cancelled prompt leaves the stored height unchanged.
        if (r.Status != Editing.Prompts.PromptStatus.OK)
            return false;

        // The accepted height goes on the wall prototype, so every later wall uses it until it is
        // changed again.
        ProtoDaParede.AlturaM = r.Value;
        AtualizarSuperficiesDoModelo();
        Registrar($"Paredes novas com {r.Value:0.00} m de altura.");
        return true;
    }

    private void DesenharPilar() => ExecutarComandoInterativo("PILAR", async ctx =>
    {
        if (!PodeModelar()) return "";

        MostrarBarraDoModelo("PILAR", ElementKind.Pilar);

        var opcoes = new Editing.Prompts.KeywordCollection(new Editing.Prompts.Keyword("Tipo", "T"));
        int feitos = 0;

        while (true)
        {
            var p = await ctx.GetPointAsync(new Editing.Prompts.PointPromptOptions($"PILAR ({TipoDe(ElementKind.Pilar).Nome}): centro")
            {
                Palavras = opcoes,
                Previa = PreviaDoPilar
            });
            // The only keyword is Tipo, which opens the type choice and re-prompts for the centre.
            if (p.Status == Editing.Prompts.PromptStatus.Keyword)
            {
                EscolherTipo(ElementKind.Pilar);
                continue;
            }
            if (p.Status != Editing.Prompts.PromptStatus.OK)
                return feitos > 0 ? $"{feitos} pilar(es) criado(s)." : "Nenhum pilar criado.";

            Point2 centro = p.Point;

            // The rotation is asked after each centre. A null result ends the command with the
            // count so far.
            double? girar = await PerguntarRotacaoDoPilar(ctx, centro);
            if (girar is not double giro)
                return feitos > 0 ? $"{feitos} pilar(es) criado(s)." : "Nenhum pilar criado.";

            var pilar = DoProto(ElementKind.Pilar, new ColumnElement { Tipo = TipoDe(ElementKind.Pilar), Centro = centro });
            // The chosen angle is set after DoProto, so it overrides the rotation the prototype
            // would give.
            pilar.Rotacao = giro;

            AlterarModelo("Pilar", () => Modelo!.Acrescentar(pilar));
            feitos++;
        }
    });

    private async Task<double?> PerguntarRotacaoDoPilar(Editing.Prompts.CommandContext ctx, Point2 centro)
    {
        var opcoes = new Editing.Prompts.KeywordCollection(new Editing.Prompts.Keyword("Alinhar", "AL"));
        // The prototype rotation is what Enter keeps. The prompt shows it in degrees, or "sem
        // giro" when it is zero.
        double doProto = ((ColumnElement)Proto(ElementKind.Pilar, false)).Rotacao;
        string comEnter = Math.Abs(doProto) < 1e-9 ? "Enter sem giro" : $"Enter mantém {doProto * 180 / Math.PI:0.#}°";
        while (true)
        {
            var r = await ctx.GetPointAsync(new Editing.Prompts.PointPromptOptions($"PILAR: direção ({comEnter}, Alinhar engata na parede)")
            {
                BasePoint = centro,
                Palavras = opcoes,
                Previa = (canvas, traco, cursor) => PreviaDoPilarGirado(canvas, traco, centro, cursor)
            });

            if (r.Status == Editing.Prompts.PromptStatus.Keyword)
            {
                // Alinhar takes the angle of the wall nearest the cursor. With no wall near the
                // cursor it logs a message and asks again instead of failing.
                var parede = ParedeMaisProxima(ctx.Cursor);
                if (parede == null)
                {
                    Registrar("PILAR: nenhuma parede perto do cursor para alinhar.");
                    continue;
                }
                return Math.Atan2(parede.Direcao.Y, parede.Direcao.X);
            }
            // Enter with no point keeps the prototype rotation. Any other non-OK status returns
            // null, which ends the column command.
            if (r.Status == Editing.Prompts.PromptStatus.None)
                return doProto;
            if (r.Status != Editing.Prompts.PromptStatus.OK)
                return null;

            // The angle runs from the centre to the clicked point. For example, a point 1 unit
            // right and 1 unit up gives π/4, which is 45°.
            return Math.Atan2(r.Point.Y - centro.Y, r.Point.X - centro.X);
        }
    }

    private void DesenharViga() => ExecutarComandoInterativo("VIGA", async ctx =>
    {
        if (!PodeModelar()) return "";

        MostrarBarraDoModelo("VIGA", ElementKind.Viga);

        int feitas = 0;
        while (true)
        {
            // Each beam needs two point prompts. The Tipo keyword is offered only on the first
            // point.
            var pi = await ctx.GetPointAsync(new Editing.Prompts.PointPromptOptions($"VIGA ({TipoDe(ElementKind.Viga).Nome}): ponto inicial")
            {
                Palavras = new Editing.Prompts.KeywordCollection(new Editing.Prompts.Keyword("Tipo", "T"))
            });
            if (pi.Status == Editing.Prompts.PromptStatus.Keyword)
            {
                EscolherTipo(ElementKind.Viga);
                continue;
            }
            if (pi.Status != Editing.Prompts.PromptStatus.OK)
                return feitas > 0 ? $"{feitas} viga(s) criada(s)." : "Nenhuma viga criada.";

            var pf = await ctx.GetPointAsync(new Editing.Prompts.PointPromptOptions("VIGA: ponto final")
            {
                BasePoint = pi.Point,
                Previa = (canvas, traco, cursor) => PreviaDaParedeCom(canvas, traco, pi.Point, cursor, TipoDe(ElementKind.Viga))
            });
            if (pf.Status != Editing.Prompts.PromptStatus.OK)
                return feitas > 0 ? $"{feitas} viga(s) criada(s)." : "Nenhuma viga criada.";

            // The two clicked points are used as they are for the start and end. No justification
            // is applied, unlike walls.
            Point2 p1 = pi.Point, p2 = pf.Point;
            var viga = DoProto(ElementKind.Viga, new BeamElement { Tipo = TipoDe(ElementKind.Viga), Inicio = p1, Fim = p2 });

            AlterarModelo("Viga", () => Modelo!.Acrescentar(viga));
            feitas++;
        }
    });

    //──────────────────────────────────────────────────────────────────────
    // LAJE / FORRO / TETO — e o desnível
    //──────────────────────────────────────────────────────────────────────

    private double DesnivelDe(ElementKind especie) => especie == ElementKind.Forro
        ? ((AreaElement)Proto(ElementKind.Forro, false)).DesnivelM
        : UltimoDesnivel;

    /// <summary>
    /// Forro keeps its own level offset on its prototype, while every other kind shares
    /// UltimoDesnivel. This mirrors DesnivelDe, so the two must be changed together.
    /// </summary>
    private void DefinirDesnivelDe(ElementKind especie, double valor)
    {
        if (especie == ElementKind.Forro)
            ((AreaElement)Proto(ElementKind.Forro, false)).DesnivelM = valor;
        else
            UltimoDesnivel = valor;
    }

    /// <summary>
    /// Slabs and ceilings share one drawing routine and differ only in the kind and the command
    /// name passed to it.
    /// </summary>
    private void DesenharAreaConstruida() => DesenharAreaDe(ElementKind.Laje, "LAJE");

    private void DesenharForro() => DesenharAreaDe(ElementKind.Forro, "FORRO");
}
