/*
 * Implements the interactive commands for drawing stair and ramp flights, builds the item list for
 * the office price sheet, and creates, renames, deletes and switches paper-space sheets. Drawing
 * runs as a prompt loop: the user picks a foot point, or a keyword that changes the shared
 * prototype or the field _formatoDaEscada, and each finished flight goes into Modelo through
 * AlterarModelo. Stairs in L or U take a separate path that places two flights and a landing.
 * While a point is being picked, the previews call StairBuilder and EscadaComPatamarBuilder to
 * draw the flight or stair under the cursor. The sheet methods change _session.Document, mark the
 * undo history dirty and refresh the tabs, and every change of active layout goes through
 * AtivarEspaco.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Interop;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using SkiaSharp;

namespace NordaVex.App
{
    public partial class MainWindow : Window
    {
        // -------------------------------------------------------------------
        //  Escadas e rampas
        // -------------------------------------------------------------------

        private void DesenharLance(ElementKind especie, string nome)
        {
            // The lambda returns the closing message for the command: an empty string when nothing
            // was created, otherwise the count made in this run, since Encerrar reads feitos when
            // the command ends.
            ExecutarComandoInterativo(nome, async ctx =>
            {
                if (!PodeModelar())
                {
                    return "";
                }

                // Ramps get only Tipo, Largura and Desnível. Stairs also get Formato, because only
                // stairs can be drawn in L or U.
                MostrarBarraDoModelo(nome, especie, false);
                bool rampa = especie == ElementKind.Rampa;
                KeywordCollection opcoes = rampa
                    ? new KeywordCollection(new Keyword[]
                    {
                        new Keyword("Tipo", "T"),
                        new Keyword("Largura", "L"),
                        new Keyword("Desnível", "D"),
                    })
                    : new KeywordCollection(new Keyword[]
                    {
                        new Keyword("Tipo", "T"),
                        new Keyword("Largura", "L"),
                        new Keyword("Desnível", "D"),
                        new Keyword("Formato", "F"),
                    });
                string resultado = rampa ? "rampa(s)" : "escada(s)";
                int feitos = 0;

                string Encerrar() => feitos > 0 ? $"{feitos} {resultado} criada(s)." : "";

                while (true)
                {
                    // The label is rebuilt on every pass, so a width or shape just changed through
                    // a keyword shows in the next prompt. A width of 1.2 is formatted with the
                    // pt-BR culture as "1,20".
                    string largura = ProtoDoLance(especie).LarguraEfetivaM
                        .ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
                    // The shape is named only for stairs that are not straight. Removing "Em" from
                    // the enum name turns EmL into ", em L".
                    string formato = _formatoDaEscada == FormatoDaEscada.Reta || rampa
                        ? ""
                        : ", em " + _formatoDaEscada.ToString().Replace("Em", "");
                    PromptPointResult inicio = await ctx.GetPointAsync(
                        new PointPromptOptions($"{nome} ({TipoDe(especie).Nome}, {largura} m{formato}): pé do lance")
                        {
                            Palavras = opcoes,
                        });

                    // A keyword answer changes settings and then goes back to the same foot-point
                    // prompt through the continue below. No element is created on this pass.
                    if (inicio.Status == PromptStatus.Keyword)
                    {
                        switch (inicio.Keyword)
                        {
                            case "Tipo":
                                EscolherTipo(especie, null);
                                break;

                            case "Largura":
                                // The width is kept at 0.3 m or more. A cancelled question ends
                                // the whole command, and the count of flights made so far is kept.
                                if (!await PerguntarMedidaDoLance(ctx, especie, "Largura livre do lance, em metros",
                                        p => p.LarguraM, (p, v) => p.LarguraM = v, 0.3))
                                {
                                    return Encerrar();
                                }

                                break;

                            case "Desnível":
                                // Here the lower limit is 0. The prompt text gives 0 a special
                                // meaning, but this code only clamps negative answers up to 0.
                                if (!await PerguntarMedidaDoLance(ctx, especie,
                                        "Desnível que o lance vence, em metros (0 = até o pavimento de cima)",
                                        p => p.AlturaM, (p, v) => p.AlturaM = v, 0d))
                                {
                                    return Encerrar();
                                }

                                break;

                            case "Formato":
                                var perguntaDoFormato = new StringPromptOptions("ESCADA: formato")
                                {
                                    Palavras = new KeywordCollection(new Keyword[]
                                    {
                                        new Keyword("Reta", "R"),
                                        new Keyword("L", "L"),
                                        new Keyword("U", "U"),
                                    }),
                                };
                                perguntaDoFormato.Padrao = _formatoDaEscada == FormatoDaEscada.Reta
                                    ? "Reta"
                                    : _formatoDaEscada.ToString().Replace("Em", "");
                                PromptStringResult escolha = await ctx.GetStringAsync(perguntaDoFormato);
                                if (escolha.Status == PromptStatus.Cancel)
                                {
                                    return Encerrar();
                                }

                                // Any answer other than the keywords L and U, including Reta or
                                // free text, leaves the stair straight.
                                _formatoDaEscada = escolha.Keyword switch
                                {
                                    "L" => FormatoDaEscada.EmL,
                                    "U" => FormatoDaEscada.EmU,
                                    _ => FormatoDaEscada.Reta,
                                };
                                break;
                        }

                        continue;
                    }

                    // Any other non-OK status, such as a cancel, ends the loop and reports what
                    // was created.
                    if (inicio.Status != PromptStatus.OK)
                    {
                        return Encerrar();
                    }

                    Point2 pe = inicio.Point;
                    // Only stairs in L or U take this branch. Ramps and straight stairs go on to
                    // the two-point flight below.
                    if (especie == ElementKind.Escada && _formatoDaEscada != FormatoDaEscada.Reta)
                    {
                        int? criadas = await DesenharEscadaComPatamar(ctx, nome, pe);
                        // A null result means the user cancelled, so the command ends. A result of
                        // 0 means the shape could not be built, and the loop asks for a new foot
                        // point.
                        if (criadas is null)
                        {
                            return Encerrar();
                        }

                        feitos += criadas.Value;
                        continue;
                    }

                    PromptPointResult topo = await ctx.GetPointAsync(
                        new PointPromptOptions(nome + ": topo do lance (onde encontra o piso de cima)")
                        {
                            BasePoint = pe,
                            Previa = (canvas, traco, cursor) => PreviaDoLance(canvas, traco, especie, pe, cursor),
                        });
                    if (topo.Status != PromptStatus.OK)
                    {
                        return Encerrar();
                    }

                    // The flight is built from the foot and top points through DoProto. When the
                    // two points are the same, the attempt is reported and skipped, and the
                    // command does not end.
                    StairElement lance = DoProto(especie,
                        new StairElement { Tipo = TipoDe(especie), Inicio = pe, Fim = topo.Point }, false);
                    if (lance.Comprimento < 1e-9)
                    {
                        Registrar(nome + ": o pé e o topo estão no mesmo ponto.");
                        continue;
                    }

                    // The flight is counted and measured only after it is in the model.
                    // StairBuilder.Calcular receives Modelo with this flight already added.
                    AlterarModelo(rampa ? "Rampa" : "Escada", () => Modelo.Acrescentar(lance));
                    feitos++;
                    GeometriaDaEscada geometria = StairBuilder.Calcular(Modelo, lance, MetrosPorUnidadeDoDesenho);
                    Registrar(ResumoDoLance(geometria));
                    foreach (string aviso in geometria.Avisos)
                    {
                        Registrar("ATENÇÃO: " + aviso);
                    }
                }
            });
        }

        /// <summary>
        /// Escada em L ou em U: dois lances e o patamar entre eles. Devolve
        /// quantas escadas foram criadas, ou null se o usuário cancelou.
        /// </summary>
        private async Task<int?> DesenharEscadaComPatamar(CommandContext ctx, string nome, Point2 pe)
        {
            // The shape is copied into a local at the start. The preview lambda and the final
            // assembly then use the shape chosen when this stair began.
            FormatoDaEscada formato = _formatoDaEscada;
            PromptPointResult fim1 = await ctx.GetPointAsync(
                new PointPromptOptions(nome + ": fim do primeiro lance (onde começa o patamar)")
                {
                    BasePoint = pe,
                    Previa = (canvas, traco, cursor) => PreviaDoLance(canvas, traco, ElementKind.Escada, pe, cursor),
                });
            if (fim1.Status != PromptStatus.OK)
            {
                return null;
            }

            // If the prototype's effective width is zero or negative, the width of the stair type
            // is used. The same width goes into both flights and the preview.
            double largura = ProtoDoLance(ElementKind.Escada).LarguraEfetivaM;
            if (largura <= 0d)
            {
                largura = TipoDe(ElementKind.Escada).LarguraM;
            }

            // The total rise is worked out once from the foot and the end of the first flight,
            // before the second point exists. The preview and EscadaComPatamarBuilder.Montar both
            // reuse this value.
            double altura = DesnivelTotalDaEscada(pe, fim1.Point);
            PromptPointResult fim2 = await ctx.GetPointAsync(
                new PointPromptOptions(nome + ": fim do segundo lance (o lado deste ponto é o lado para onde a escada vira)")
                {
                    BasePoint = fim1.Point,
                    Previa = (canvas, traco, cursor) =>
                        PreviaDaEscadaComPatamar(canvas, traco, formato, pe, fim1.Point, cursor, largura, altura),
                });
            if (fim2.Status != PromptStatus.OK)
            {
                return null;
            }

            // When the points cannot form the chosen shape, Montar returns null with an error
            // text. The text is logged and 0 is returned, so the caller goes on prompting instead
            // of ending.
            EscadaComPatamar? escada = EscadaComPatamarBuilder.Montar(
                formato, pe, fim1.Point, fim2.Point, largura, altura, MetrosPorUnidadeDoDesenho, out string erro);
            if (escada is null)
            {
                Registrar(nome + ": " + erro);
                return 0;
            }

            // Both flights get the same explicit LarguraM, so they match the width shown in the
            // preview.
            StairElement Lance(LanceDaEscada trecho) => DoProto(ElementKind.Escada,
                new StairElement
                {
                    Tipo = TipoDe(ElementKind.Escada),
                    Inicio = trecho.Inicio,
                    Fim = trecho.Fim,
                    LarguraM = largura,
                }, false);

            StairElement lance1 = Lance(escada.Primeiro);
            StairElement lance2 = Lance(escada.Segundo);
            // The landing is an area element of catalog type "ESC-PATAMAR", raised to the landing
            // height that Montar computed.
            var patamar = new AreaElement
            {
                Tipo = ElementTypeCatalog.Buscar("ESC-PATAMAR"),
                DesnivelM = escada.CotaDoPatamarM,
            };
            patamar.Contorno.AddRange(escada.Patamar);
            // All three elements are added in one AlterarModelo call, under the single label
            // "Escada com patamar".
            AlterarModelo("Escada com patamar", () =>
            {
                Modelo.Acrescentar(lance1);
                Modelo.Acrescentar(patamar);
                Modelo.Acrescentar(lance2);
            });

            CultureInfo ptBr = CultureInfo.GetCultureInfo("pt-BR");
            // Prints totals, for example 8 + 9 flights giving "17 espelhos", and a riser of 0.176
            // m shown as "17,6 cm".
            Registrar($"Escada em {(formato == FormatoDaEscada.EmL ? "L" : "U")}: " +
                      $"{escada.Primeiro.Espelhos + escada.Segundo.Espelhos} espelhos de " +
                      $"{(escada.EspelhoM * 100d).ToString("0.0", ptBr)} cm " +
                      $"({escada.Primeiro.Espelhos} + patamar a +{escada.CotaDoPatamarM.ToString("0.00", ptBr)} m + " +
                      $"{escada.Segundo.Espelhos}), {altura.ToString("0.00", ptBr)} m de desnível.");
            // Warnings are computed for each flight on its own, after both flights are in the
            // model.
            foreach (StairElement lance in new[] { lance1, lance2 })
            {
                foreach (string aviso in StairBuilder.Calcular(Modelo, lance, MetrosPorUnidadeDoDesenho).Avisos)
                {
                    Registrar("ATENÇÃO: " + aviso);
                }
            }

            // The two flights and the landing count as one stair for the caller's total.
            return 1;
        }

        /// <summary>
        /// Builds a temporary flight on the current floor, which is never added to the model, only
        /// so that StairBuilder.AlturaVencidaM can report the rise between these two points.
        /// </summary>
        private double DesnivelTotalDaEscada(Point2 pe, Point2 fim)
        {
            return StairBuilder.AlturaVencidaM(Modelo, DoProto(ElementKind.Escada,
                new StairElement
                {
                    Tipo = TipoDe(ElementKind.Escada),
                    Inicio = pe,
                    Fim = fim,
                    Pavimento = Modelo.PavimentoAtual.Nome,
                }, false));
        }

        /// <summary>
        /// Preview for the second point of an L or U stair. It tries to assemble the whole stair
        /// with the cursor as the end of the second flight.
        /// </summary>
        private void PreviaDaEscadaComPatamar(
            SKCanvas canvas,
            SKPaint traco,
            FormatoDaEscada formato,
            Point2 pe,
            Point2 fim1,
            Point2 cursor,
            double largura,
            double altura)
        {
            EscadaComPatamar? escada = EscadaComPatamarBuilder.Montar(
                formato, pe, fim1, cursor, largura, altura, MetrosPorUnidadeDoDesenho, out _);
            // When the cursor does not yet give a valid shape, only the first flight from the foot
            // to fim1 is drawn.
            if (escada is null)
            {
                PreviaDoLance(canvas, traco, ElementKind.Escada, pe, fim1);
                return;
            }

            var construtor = new SKPathBuilder();
            foreach (LanceDaEscada trecho in new[] { escada.Primeiro, escada.Segundo })
            {
                Point2[] cantos = StairBuilder.Cantos(new StairElement
                {
                    Tipo = TipoDe(ElementKind.Escada),
                    Inicio = trecho.Inicio,
                    Fim = trecho.Fim,
                    LarguraM = largura,
                }, MetrosPorUnidadeDoDesenho);
                // A flight outline is drawn only when Cantos returns exactly four corners.
                // Otherwise that flight is left out of the preview.
                if (cantos.Length == 4)
                {
                    construtor.MoveTo((float)cantos[0].X, (float)cantos[0].Y);
                    for (int i = 1; i < 4; i++)
                    {
                        construtor.LineTo((float)cantos[i].X, (float)cantos[i].Y);
                    }

                    construtor.Close();
                }
            }

            // The landing is drawn from its first four points as one closed quadrilateral, in the
            // same path as the flights.
            construtor.MoveTo((float)escada.Patamar[0].X, (float)escada.Patamar[0].Y);
            for (int i = 1; i < 4; i++)
            {
                construtor.LineTo((float)escada.Patamar[i].X, (float)escada.Patamar[i].Y);
            }

            construtor.Close();

            using SKPath caminho = construtor.Detach();
            canvas.DrawPath(caminho, traco);
            CultureInfo ptBr = CultureInfo.GetCultureInfo("pt-BR");
            // The label sits at the middle of the first flight and is turned to its direction. An
            // example of the text is "8 + 9 esp. × 17,6".
            Point2 meio = Mistura(escada.Primeiro.Inicio, escada.Primeiro.Fim, 0.5);
            double angulo = Math.Atan2(
                escada.Primeiro.Fim.Y - escada.Primeiro.Inicio.Y,
                escada.Primeiro.Fim.X - escada.Primeiro.Inicio.X);
            TextoNoMundo(canvas, traco.Color, meio, angulo, AlturaDeAnotacao(),
                $"{escada.Primeiro.Espelhos} + {escada.Segundo.Espelhos} esp. × {(escada.EspelhoM * 100d).ToString("0.0", ptBr)}");
        }

        /// <summary>
        /// Asks for one measurement of the flight prototype. The current value is offered as both
        /// the suggestion and the default text. It returns false on any non-OK answer, and the
        /// caller treats that as the end of the command.
        /// </summary>
        private async Task<bool> PerguntarMedidaDoLance(
            CommandContext ctx,
            ElementKind especie,
            string pergunta,
            Func<StairElement, double> ler,
            Action<StairElement, double> gravar,
            double minimo)
        {
            StairElement proto = ProtoDoLance(especie);
            PromptDistanceResult resposta = await ctx.GetDistanceAsync(new DistancePromptOptions(pergunta)
            {
                Sugestao = ler(proto),
                Padrao = NumeroPt.Texto(ler(proto)),
                SomentePositivo = true,
            });
            if (resposta.Status != PromptStatus.OK)
            {
                return false;
            }

            // Values below the minimum are raised to it, so 0.2 becomes 0.3 for width. The value
            // is written into the object that ProtoDoLance returned. The loop reads ProtoDoLance
            // again for its next label.
            gravar(proto, Math.Max(minimo, resposta.Value));
            return true;
        }

        /// <summary>
        /// Builds the one-line log summary of a flight in pt-BR format. The Blondel value 2e+p is
        /// shown in whole centimetres, so 0.63 m prints as 63.
        /// </summary>
        internal static string ResumoDoLance(GeometriaDaEscada g)
        {
            CultureInfo ptBr = CultureInfo.GetCultureInfo("pt-BR");
            if (!g.Rampa)
            {
                return $"Escada: {g.Espelhos} espelhos de {(g.EspelhoM * 100d).ToString("0.0", ptBr)} cm, " +
                       $"pisos de {(g.PisoM * 100d).ToString("0.0", ptBr)} cm " +
                       $"(2e+p = {(g.Blondel * 100d).ToString("0", ptBr)} cm), " +
                       $"{g.AlturaVencidaM.ToString("0.00", ptBr)} m de desnível.";
            }

            // For ramps only the rise, the length in plan and the slope with one decimal are
            // reported.
            return $"Rampa: {g.AlturaVencidaM.ToString("0.00", ptBr)} m de desnível em " +
                   $"{g.ComprimentoEmPlantaM.ToString("0.00", ptBr)} m = " +
                   $"{g.InclinacaoPercentual.ToString("0.0", ptBr)}%.";
        }

        /// <summary>
        /// Draws the flight from the foot point to the cursor, using the prototype's fields, and
        /// labels it with the riser and tread sizes or the ramp slope.
        /// </summary>
        private void PreviaDoLance(SKCanvas canvas, SKPaint traco, ElementKind especie, Point2 pe, Point2 cursor)
        {
            if (Modelo is null)
            {
                return;
            }

            // A temporary flight on the current floor. CamposDoElementoCopiar then copies the
            // prototype's instance fields into it, so the preview uses the settings the final
            // element will get.
            var lance = new StairElement
            {
                Tipo = TipoDe(especie),
                Inicio = pe,
                Fim = cursor,
                Pavimento = Modelo.PavimentoAtual.Nome,
            };
            CamposDoElementoCopiar(especie, lance);
            double escala = MetrosPorUnidadeDoDesenho;
            Point2[] cantos = StairBuilder.Cantos(lance, escala);
            // Without exactly four corners there is no outline to draw, so nothing at all is
            // drawn.
            if (cantos.Length != 4)
            {
                return;
            }

            var construtor = new SKPathBuilder();
            construtor.MoveTo((float)cantos[0].X, (float)cantos[0].Y);
            for (int i = 1; i < 4; i++)
            {
                construtor.LineTo((float)cantos[i].X, (float)cantos[i].Y);
            }

            construtor.Close();

            GeometriaDaEscada geometria = StairBuilder.Calcular(Modelo, lance, escala);
            // Tread lines run across the flight, between the side from corner 0 to corner 3 and
            // the side from corner 1 to corner 2. With 10 risers, divisoes is 9 and lines are
            // drawn at t = 1/9 to 8/9, which gives 8 lines and 9 treads. Ramps get no lines.
            if (!geometria.Rampa && geometria.Espelhos > 2)
            {
                int divisoes = geometria.Espelhos - 1;
                for (int i = 1; i < divisoes; i++)
                {
                    double t = (double)i / divisoes;
                    Point2 a = Mistura(cantos[0], cantos[3], t);
                    Point2 b = Mistura(cantos[1], cantos[2], t);
                    construtor.MoveTo((float)a.X, (float)a.Y);
                    construtor.LineTo((float)b.X, (float)b.Y);
                }
            }

            using SKPath caminho = construtor.Detach();
            canvas.DrawPath(caminho, traco);
            double alturaDoTexto = AlturaDeAnotacao();
            double angulo = Math.Atan2(lance.Fim.Y - lance.Inicio.Y, lance.Fim.X - lance.Inicio.X);
            Point2 meio = Mistura(lance.Inicio, lance.Fim, 0.5);
            CultureInfo ptBr = CultureInfo.GetCultureInfo("pt-BR");
            string texto = !geometria.Rampa
                ? $"{geometria.Espelhos} esp. × {(geometria.EspelhoM * 100d).ToString("0.0", ptBr)} · piso {(geometria.PisoM * 100d).ToString("0.0", ptBr)}"
                : geometria.InclinacaoPercentual.ToString("0.0", ptBr) + "%";
            // A trailing " !" shows that StairBuilder raised warnings for this flight.
            if (geometria.Avisos.Count > 0)
            {
                texto += " !";
            }

            TextoNoMundo(canvas, traco.Color, meio, angulo, alturaDoTexto, texto);
        }

        private void CamposDoElementoCopiar(ElementKind especie, StairElement para)
        {
            CamposDoElemento.CopiarInstancia(ProtoDoLance(especie), para);
        }

        /// <summary>
        /// Linear interpolation: t = 0 gives a, t = 1 gives b, and 0.5 gives the midpoint.
        /// </summary>
        private static Point2 Mistura(Point2 a, Point2 b, double t)
        {
            return new Point2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// Runs the geometry calculation on the window's current model and scale.
        /// </summary>
        internal GeometriaDaEscada GeometriaDoLanceDeTeste(StairElement e)
        {
            return StairBuilder.Calcular(Modelo, e, MetrosPorUnidadeDoDesenho);
        }

        // -------------------------------------------------------------------
        //  Dados do escritório
        // -------------------------------------------------------------------

        private void MostrarDadosDoEscritorio()
        {
            // The method itself is passed, not a finished list, so JanelaDoEscritorio gets the
            // list by calling it.
            JanelaDoEscritorio.Mostrar(this, ItensDoDesenhoParaAPlanilha);
        }

        /// <summary>
        /// Lists one price-sheet line for each distinct composition id found in the model's
        /// takeoff. The list is empty when there is no model or the model is empty.
        /// </summary>
        internal IEnumerable<PlanilhaDePrecos.Linha> ItensDoDesenhoParaAPlanilha()
        {
            if (Modelo is null || Modelo.Vazio)
            {
                return Array.Empty<PlanilhaDePrecos.Linha>();
            }

            // The composition library is loaded again from the configured folder on every call.
            CompositionLibrary biblioteca = ErpBridge.CarregarBiblioteca(_config.PastaDeComposicoes);
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var linhas = new List<PlanilhaDePrecos.Linha>();
            foreach (QuantityItem item in ModelTakeoff.Levantar(Modelo, _ultimaUnidade, null))
            {
                // Blank ids are skipped. Ids are compared without regard to case, so the first
                // item with a given id decides its line.
                if (item.ComposicaoId.Trim().Length == 0 || !vistas.Add(item.ComposicaoId))
                {
                    continue;
                }

                // The description from the library is used when it has one, otherwise the item's
                // own. The unit cost stays null when the id is not in the library.
                Composition? composicao = biblioteca.Buscar(item.ComposicaoId);
                string? descricao = composicao?.Descricao;
                linhas.Add(new PlanilhaDePrecos.Linha(
                    item.ComposicaoId,
                    !string.IsNullOrEmpty(descricao) ? descricao : item.Descricao,
                    item.Sigla,
                    composicao?.CustoUnitario));
            }

            return linhas;
        }

        // -------------------------------------------------------------------
        //  Pranchas
        // -------------------------------------------------------------------

        private void AtivarEspaco(Layout? prancha)
        {
            // A null prancha means model space. Nothing happens without a session and a tab, or
            // when the requested layout is already active.
            if (_session is null || _aba is null)
            {
                return;
            }

            Document documento = _session.Document;
            if (ReferenceEquals(documento.ActiveLayout, prancha))
            {
                return;
            }

            // Before switching, the command in progress is abandoned, the transaction is ended,
            // the tool is cleared and _comandoAtual is incremented.
            _contexto?.Abandonar();
            EncerrarTransacao();
            _tool = null;
            _comandoRodando = false;
            _comandoAtual++;
            CanvasView.Cursor = Cursors.Arrow;
            // The view of the layout being left is saved before ActiveLayout changes. GuardarVista
            // reads documento.ActiveLayout, so swapping these lines would save the view under the
            // new layout.
            _aba.GuardarVista(documento.ActiveLayout);
            documento.ActiveLayout = prancha;
            // The selection is cleared and the index is rebuilt for the layout that is now active.
            _session.Selection.Clear();
            _session.Index.Rebuild(documento);
            AtualizarAbasDeLayout();
            AtualizarPaletaDePropriedades();
            AtualizarNavegador();
            AgendarReconstrucao(_aba);
            // A layout with no saved view is zoomed to its extents. A restored view only needs a
            // repaint.
            if (!_aba.RestaurarVista(prancha))
            {
                ZoomEstendido();
            }
            else
            {
                CanvasView.InvalidateVisual();
            }

            Registrar(prancha is null
                ? "Espaço do modelo."
                : $"Prancha {prancha.Name} — {prancha.DescreverPapel()}.");
        }

        private void RenomearLayout(Layout prancha)
        {
            string nome = PromptDialog.PerguntarTexto(this, "Renomear prancha", "Nome da prancha:", prancha.Name);
            // An empty answer or cancel leaves the name unchanged. Surrounding spaces are removed
            // before names are compared.
            if (string.IsNullOrWhiteSpace(nome))
            {
                return;
            }

            nome = nome.Trim();
            if (nome == prancha.Name)
            {
                return;
            }

            // The duplicate check ignores case and skips this layout itself. So "prancha 1" can be
            // renamed to "Prancha 1": the equality test above is case-sensitive, and the layout
            // does not clash with itself.
            if (_session.Document.Layouts.Any(l =>
                    !ReferenceEquals(l, prancha) && string.Equals(l.Name, nome, StringComparison.OrdinalIgnoreCase)))
            {
                Dialogos.Avisar(this, "Já existe uma prancha com esse nome.", "NordaVex");
                return;
            }

            prancha.Name = nome;
            // When the layout came from a loaded ACadSharp layout, that object gets the new name
            // too.
            if (prancha.Source is ACadSharp.Objects.Layout origem)
            {
                origem.Name = prancha.Name;
            }

            _session.Undo.MarcarSujo();
            AtualizarAbasDeLayout();
            AtualizarTitulo();
            Registrar("Prancha renomeada para " + prancha.Name + ".");
        }

        private void ApagarLayout(Layout prancha)
        {
            if (_session is null)
            {
                return;
            }

            if (!Dialogos.Confirmar(this,
                    "Apagar a prancha \"" + prancha.Name + "\" e tudo o que está desenhado nela?\n\nO desenho do modelo não é afetado.",
                    "Apagar prancha", "Apagar", "Manter", true))
            {
                return;
            }

            Document documento = _session.Document;
            // An active layout is left for model space first, so the document is never left with
            // the removed layout active.
            if (ReferenceEquals(documento.ActiveLayout, prancha))
            {
                AtivarEspaco(null);
            }

            documento.Layouts.Remove(prancha);
            if (prancha.Source is ACadSharp.Objects.Layout origem && _source is not null)
            {
                // The matching layout in the loaded source document is removed by its name.
                _source.Document.Layouts.Remove(origem.Name, out _);
            }

            _session.Undo.MarcarSujo();
            AtualizarAbasDeLayout();
            Registrar("Prancha " + prancha.Name + " apagada.");
        }

        private void NovoLayout()
        {
            if (_session is null)
            {
                return;
            }

            Document documento = _session.Document;
            // The suggestion follows the current count, so with 2 layouts it is "Prancha 3".
            string sugestao = $"Prancha {documento.Layouts.Count + 1}";
            string nome = PromptDialog.PerguntarTexto(this, "Nova prancha", "Nome da prancha:", sugestao);
            if (string.IsNullOrWhiteSpace(nome))
            {
                return;
            }

            nome = nome.Trim();
            if (documento.Layouts.Any(l => string.Equals(l.Name, nome, StringComparison.OrdinalIgnoreCase)))
            {
                Dialogos.Avisar(this, "Já existe uma prancha com esse nome.", "NordaVex");
                return;
            }

            string[] folhas =
            {
                "A4 (297 × 210)",
                "A3 (420 × 297)",
                "A2 (594 × 420)",
                "A1 (841 × 594)",
                "A0 (1189 × 841)",
                "A4 em pé (210 × 297)",
                "A3 em pé (297 × 420)",
            };
            // A3 landscape is the default choice, and a cancelled choice creates nothing.
            string? folha = PromptDialog.PerguntarEscolha(this, "Tamanho da folha", "Folha da prancha:", folhas, folhas[1]);
            if (folha is null)
            {
                return;
            }

            (double largura, double altura) = folha.Substring(0, 2) switch
            {
                "A4" => Layout.A4,
                "A2" => Layout.A2,
                "A1" => Layout.A1,
                "A0" => Layout.A0,
                _ => Layout.A3,
            };
            // The first two characters pick the Layout size, and anything unmatched, which means
            // "A3", falls back to A3. Portrait choices swap width and height.
            if (folha.Contains("em pé"))
            {
                (largura, altura) = (altura, largura);
            }

            // TabOrder is set from the count before Add, so the new layout is numbered after the
            // existing ones.
            var prancha = new Layout
            {
                Name = nome,
                PaperWidth = largura,
                PaperHeight = altura,
                TabOrder = documento.Layouts.Count + 1,
            };
            documento.Layouts.Add(prancha);
            _session.Undo.MarcarSujo();
            AtualizarAbasDeLayout();
            // The new layout becomes active at once through AtivarEspaco, which also refreshes the
            // tabs and the view.
            AtivarEspaco(prancha);
            Registrar($"Prancha {nome} criada ({prancha.DescreverPapel()}). " + "Use JANELA para abrir uma vista do modelo.");
        }
    }
}
