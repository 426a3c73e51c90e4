/*
 * Groups the drawing window's interactive commands for terrain earthwork, roof preview, attribute
 * fields, image clipping, block and drawing output, wind input parsing and the 3D view switch. The
 * parameterless entry methods hand a command name and an async body to ExecutarComandoInterativo.
 * Those bodies prompt through the CommandContext and return a message string, or null when a
 * prompt is cancelled. Changes to the document go through _session.Run commands or AlterarModelo.
 * The static helpers work only on their arguments, while the 3D switch keeps its state on _aba and
 * in the drag and handle fields cleared on exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Io;
using NordaVex.Structural.Loads;
using Microsoft.Win32;
using SkiaSharp;

namespace NordaVex.App
{
    // =====================================================================
    //  Terreno com plataforma de terraplenagem — movimento de terra.
    //
    //  O terreno lançado pelo TERRENO é a superfície natural. A plataforma de
    //  terraplenagem é o que se JOGA ou se CORTA por cima dele: um contorno com uma
    //  cota-alvo. O NordaVex faz a conta — quantos metros cúbicos de corte e quantos de
    //  aterro para deixar a plataforma naquela cota — e registra o resultado.
    // =====================================================================
    public partial class MainWindow
    {
        /// <summary>
        /// Draws a roof outline with one slope per edge: edge i runs from contorno[i] to the next
        /// vertex, sloped edges are drawn thick with a percentage label, flat edges dashed, and
        /// then every roof plane from RoofBuilder.Aguas is outlined with the base stroke.
        /// </summary>
        private void PreviaDoTelhado(SKCanvas canvas, SKPaint traco, List<Point2> contorno, List<double> inclinacoes)
        {
            // Fewer than three vertices cannot close an area, so nothing is drawn.
            if (contorno.Count < 3) return;

            // Sizes scale with the base stroke: with StrokeWidth 1, sloped edges are 3 wide, the
            // dash is 9 on and 6 off, and the label height is 12.
            float espessura = traco.StrokeWidth * 3f;
            using var caida = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = espessura,
                Color = new SKColor(232, 80, 10),
                IsAntialias = true
            };
            using var empena = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = traco.StrokeWidth,
                Color = traco.Color,
                IsAntialias = true,
                PathEffect = SKPathEffect.CreateDash(new[] { espessura * 3f, espessura * 2f }, 0f)
            };

            for (int i = 0; i < contorno.Count; i++)
            {
                var inicio = contorno[i];
                // The modulo makes the last edge close back onto the first vertex.
                var fim = contorno[(i + 1) % contorno.Count];
                // An edge with no slope entry (list shorter than the contour), zero or negative
                // slope, or one below 1e-6 counts as having no fall and is drawn dashed.
                bool temCaida = i < inclinacoes.Count && inclinacoes[i] > 1e-6;
                canvas.DrawLine((float)inicio.X, (float)inicio.Y, (float)fim.X, (float)fim.Y, temCaida ? caida : empena);
                if (temCaida)
                    TextoNoMundo(canvas, caida.Color, inicio.MidPoint(fim), Math.Atan2(fim.Y - inicio.Y, fim.X - inicio.X),
                        espessura * 4f, NumeroPt.Texto(inclinacoes[i]) + "%");
            }

            foreach (var agua in RoofBuilder.Aguas(contorno, inclinacoes))
            {
                for (int k = 0; k < agua.Contorno.Count; k++)
                {
                    var de = agua.Contorno[k];
                    var ate = agua.Contorno[(k + 1) % agua.Contorno.Count];
                    canvas.DrawLine((float)de.X, (float)de.Y, (float)ate.X, (float)ate.Y, traco);
                }
            }
        }

        /// <summary>
        /// First terrain element of the model; null when there is no model or no terrain in it.
        /// </summary>
        private TerrainElement TerrenoDoModelo => Modelo?.Elementos.OfType<TerrainElement>().FirstOrDefault();

        private void DesenharTerreno()
        {
            ExecutarComandoInterativo("TERRENO", ComandoTerreno);
        }

        /// <summary>
        /// Pergunta a plataforma e faz o movimento de terra. Devolve se o comando TERRENO
        /// deve continuar ou se cancelar.
        /// </summary>
        private async Task<bool> DefinirPlataformaDoTerreno(CommandContext ctx, double sugestao)
        {
            // A missing terrain or an invalid surface only logs a message and returns true, so
            // TERRENO goes on without a platform.
            var terreno = TerrenoDoModelo;
            if (terreno == null || !terreno.Superficie().Valida)
            {
                Registrar("TERRENO: lance pelo menos três pontos cotados (não em linha reta) antes da plataforma.");
                return true;
            }

            // An existing platform offers its own level again; otherwise the caller's suggestion
            // is used.
            double cotaSugerida = terreno.TemPlataforma ? terreno.NivelDaPlataformaM : sugestao;
            var nivel = await ctx.GetDistanceAsync(new DistancePromptOptions("Cota da plataforma, em metros (a que o terreno é levado)")
            {
                Sugestao = cotaSugerida,
                Padrao = NumeroPt.Texto(cotaSugerida),
                SomentePositivo = false
            });
            // Cancelling the level prompt returns false, which cancels the whole TERRENO command.
            if (nivel.Status != PromptStatus.OK) return false;

            var contorno = new List<Point2>();
            // Collects corners until Enter. Enter with three or more corners breaks out and
            // applies the platform. Enter with fewer returns true and leaves TERRENO running with
            // nothing applied. Any other non-OK status returns true with three or more corners and
            // false otherwise, and in neither case is the platform applied.
            while (true)
            {
                var opcoes = new PointPromptOptions(contorno.Count == 0 ? "PLATAFORMA: primeiro canto" : "PLATAFORMA: próximo canto (Enter fecha)")
                {
                    BasePoint = contorno.Count > 0 ? (Point2?)contorno[^1] : null,
                    Previa = (canvas, traco, cursor) => PreviaDoContorno(canvas, traco, contorno, cursor)
                };
                var canto = await ctx.GetPointAsync(opcoes);
                if (canto.Status == PromptStatus.None && contorno.Count >= 3) break;
                if (canto.Status != PromptStatus.OK)
                    return contorno.Count >= 3 || canto.Status == PromptStatus.None;
                contorno.Add(canto.Point);
            }

            // The terrain is looked up again inside the model change, and its whole contour and
            // level are replaced rather than merged.
            AlterarModelo("Plataforma do terreno", () =>
            {
                var alvo = TerrenoDoModelo;
                if (alvo == null) return;
                alvo.Plataforma.Clear();
                alvo.Plataforma.AddRange(contorno);
                alvo.NivelDaPlataformaM = nivel.Value;
            });

            // The earthwork is computed on the terrain surface for the new contour and level,
            // using the drawing's metres per unit to scale the results.
            var movimento = TerrenoDoModelo.Superficie().Movimento(contorno, nivel.Value, MetrosPorUnidadeDoDesenho, 0.25);
            var ptBr = CultureInfo.GetCultureInfo("pt-BR");
            // Level uses an explicit sign, so 1.5 prints "+1,50" in pt-BR. A balance of -12.34
            // takes the "faltam" branch and prints 12,3 as an absolute value.
            Registrar($"Plataforma a {nivel.Value.ToString("+0.00;-0.00;0.00", ptBr)} m: corte {movimento.CorteM3.ToString("N1", ptBr)} m³, " +
                      $"aterro {movimento.AterroM3.ToString("N1", ptBr)} m³ — {(movimento.SaldoM3 >= 0 ? "sobra" : "faltam")} {Math.Abs(movimento.SaldoM3).ToString("N1", ptBr)} m³ de terra (em solo natural, sem empolamento).");
            // Platform area beyond the surveyed points is reported separately once it exceeds 0.01
            // m².
            if (movimento.AreaSemDadoM2 > 0.01)
                Registrar("ATENÇÃO: " + movimento.AreaSemDadoM2.ToString("N1", ptBr) +
                          " m² da plataforma estão fora dos pontos cotados e ficaram de fora da conta — lance mais pontos além do contorno.");
            return true;
        }

        private void Achar()
        {
            ExecutarComandoInterativo("ACHAR", ComandoAchar);
        }

        private void CopiarComBase()
        {
            ExecutarComandoInterativo("COPIARBASE", ComandoCopiarBase);
        }

        /// <summary>
        /// Matches the layer by name, ignoring case, in the current document and falls back to the
        /// active layer when no name matches.
        /// </summary>
        private Layer CamadaDesteDesenho(Layer origem)
        {
            return _session.Document.Layers.FirstOrDefault(c => c.Name.Equals(origem.Name, StringComparison.OrdinalIgnoreCase))
                   ?? _session.ActiveLayer;
        }

        private void ColarComoBloco()
        {
            // An empty clipboard only shows a status message; the interactive command is never
            // started.
            if (Prancheta.Count == 0)
            {
                InfoText.Text = "Não há nada copiado para colar.";
                return;
            }
            ExecutarComandoInterativo("COLARBLOCO", FixarBlocoComoPranchetaAsync);
        }

        private void GravarBlocoEmArquivo()
        {
            ExecutarComandoInterativo("GRAVARBLOCO", ComandoGravarBloco);
        }

        private async Task<string?> PedirCaminhoParaGravar(CommandContext ctx, string comando, string titulo, string filtro, string nomeSugerido)
        {
            // When lines are being run as a script, the path is read as text; a non-OK status or
            // empty text yields null.
            if (RodandoLinhas)
            {
                var caminho = await ctx.GetStringAsync(new StringPromptOptions(comando + ": caminho do arquivo"));
                return caminho.Status == PromptStatus.OK && caminho.Text.Length > 0 ? caminho.Text : null;
            }

            // Interactive use shows a save dialog that confirms overwriting; cancelling it yields
            // null.
            var dialogo = new SaveFileDialog
            {
                Title = titulo,
                Filter = filtro,
                FileName = nomeSugerido,
                OverwritePrompt = true
            };
            return dialogo.ShowDialog(this) == true ? dialogo.FileName : null;
        }

        private void DefinirCampo()
        {
            ExecutarComandoInterativo("CAMPO", async ctx =>
            {
                var nome = await ctx.GetStringAsync(new StringPromptOptions("CAMPO: nome do campo (ex.: OBRA)"));
                if (nome.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(nome.Text)) return null;
                // The tag is trimmed, upper-cased invariantly and stripped of all whitespace, so "
                // nome obra " becomes "NOMEOBRA".
                string tag = string.Concat(nome.Text.Trim().ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)));

                // Only Cancel aborts the prompt and the default-value prompt below; empty answers
                // are accepted.
                var pergunta = await ctx.GetStringAsync(new StringPromptOptions("CAMPO: pergunta que aparece ao inserir (Enter = o próprio nome)") { PermiteVazio = true });
                if (pergunta.Status == PromptStatus.Cancel) return null;

                var padrao = await ctx.GetStringAsync(new StringPromptOptions("CAMPO: texto padrão (Enter = vazio)") { PermiteVazio = true });
                if (padrao.Status == PromptStatus.Cancel) return null;

                // PerguntarMedida yields null on cancel; the last dimension text height is offered
                // as the default.
                double? medida = await PerguntarMedida(ctx, "CAMPO: altura do texto", _ultimaAlturaCota, true);
                if (!medida.HasValue) return null;
                double altura = medida.Value;

                var ponto = await ctx.GetPointAsync(new PointPromptOptions("CAMPO: clique onde o texto começa"));
                if (ponto.Status != PromptStatus.OK) return null;

                // The definition takes the active layer and that layer's colour.
                var definicao = new AttributeDefinitionEntity
                {
                    Layer = _session.ActiveLayer,
                    Color = _session.ActiveLayer.Color,
                    Tag = tag,
                    Prompt = pergunta.Text,
                    DefaultValue = padrao.Text,
                    Height = altura,
                    Position = ponto.Point
                };
                _session.Run(new AddEntitiesCommand(new[] { _session.Estampar(definicao) }, "Definir campo", false));
                AtualizarTitulo();
                return "Campo \"" + tag + "\" criado. Selecione-o com o desenho do bloco e use BLOCO.";
            });
        }

        private void ExtrairCampos()
        {
            ExecutarComandoInterativo("EXTRAIRCAMPOS", ComandoExtrairCampos);
        }

        /// <summary>
        /// Builds semicolon-separated text with one row per block. The columns are Bloco, Camada,
        /// X, Y, then every tag found across all blocks, without duplicates (ignoring case) and in
        /// first-seen order. A block that lacks a tag gets an empty cell.
        /// </summary>
        internal static string MontarPlanilhaDeCampos(IReadOnlyList<InsertEntity> blocos)
        {
            var tags = blocos.SelectMany(b => b.AttributeDefinitions.Select(a => a.Tag))
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .ToList();

            static string Celula(string texto)
            {
                // A cell is quoted only if it contains a semicolon, quote or line break, with
                // inner quotes doubled: a"b;c becomes "a""b;c".
                if (texto.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0) return texto;
                return "\"" + texto.Replace("\"", "\"\"") + "\"";
            }

            var planilha = new StringBuilder();
            planilha.AppendLine(string.Join(";", new[] { "Bloco", "Camada", "X", "Y" }.Concat(tags).Select(Celula)));
            foreach (var bloco in blocos)
            {
                var linha = new List<string>
                {
                    bloco.Block.Name,
                    bloco.Layer.Name,
                    bloco.Position.X.ToString("0.####", Pt),
                    bloco.Position.Y.ToString("0.####", Pt)
                };
                foreach (var tag in tags)
                {
                    // The first definition whose tag matches, ignoring case, supplies the value
                    // through ValorDe.
                    var definicao = bloco.AttributeDefinitions.FirstOrDefault(a => a.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
                    linha.Add(definicao == null ? "" : bloco.ValorDe(definicao));
                }
                planilha.AppendLine(string.Join(";", linha.Select(Celula)));
            }
            return planilha.ToString();
        }

        private void RecortarImagem()
        {
            ExecutarComandoInterativo("RECORTARIMAGEM", async ctx =>
            {
                // The filter restricts picking to images, and the first image left in the session
                // selection is the one clipped.
                var selecao = await ctx.GetSelectionAsync(new SelectionPromptOptions("RECORTARIMAGEM: selecione a imagem")
                {
                    Filtro = e => e is ImageEntity
                });
                // Cancel ends silently with null, while any other non-OK status reports that
                // nothing was selected.
                if (selecao.Status == PromptStatus.Cancel) return null;
                if (selecao.Status != PromptStatus.OK) return "Nenhuma imagem selecionada.";

                var imagem = _session.Selection.OfType<ImageEntity>().FirstOrDefault();
                if (imagem == null) return "RECORTARIMAGEM: selecione uma imagem.";
                if (imagem.Definition.IsPdf)
                    return "RECORTARIMAGEM: o recorte de PDF de fundo ainda não é possível — só de imagem (JPG, PNG…).";

                var opcao = await ctx.GetStringAsync(new StringPromptOptions("RECORTARIMAGEM: opção")
                {
                    Palavras = new KeywordCollection(new[]
                    {
                        new Keyword("Retângulo", "R"), new Keyword("Polígono", "P"), new Keyword("Excluir", "E")
                    }),
                    Padrao = "Retângulo"
                });
                if (opcao.Status == PromptStatus.Cancel) return null;
                // With no keyword chosen, the rectangle option applies.
                string escolha = opcao.Keyword ?? "Retângulo";

                if (escolha == "Excluir")
                {
                    // An empty point list with the flag false removes the clip, so the whole image
                    // shows again.
                    _session.Run(new ChangeImageClipCommand(imagem, Array.Empty<Point2>(), false, "Excluir recorte da imagem"));
                    return "Recorte tirado: a imagem volta a aparecer inteira.";
                }

                var cantos = new List<Point2>();
                if (escolha == "Retângulo")
                {
                    var primeiro = await ctx.GetPointAsync(new PointPromptOptions("RECORTARIMAGEM: primeiro canto"));
                    if (primeiro.Status != PromptStatus.OK) return null;
                    var oposto = await ctx.GetPointAsync(new PointPromptOptions("RECORTARIMAGEM: canto oposto"));
                    if (oposto.Status != PromptStatus.OK) return null;
                    // Corners are converted from world to image pixel coordinates before storing;
                    // a rectangle is kept as two opposite corners.
                    cantos.Add(imagem.MundoParaPixel(primeiro.Point));
                    cantos.Add(imagem.MundoParaPixel(oposto.Point));
                    // Two corners closer than 1e-6 pixel would give an empty clip, so the command
                    // stops with a message.
                    if (cantos[0].DistanceTo(cantos[1]) < 1e-6) return "RECORTARIMAGEM: os dois cantos coincidem.";
                }
                else
                {
                    while (true)
                    {
                        var ponto = await ctx.GetPointAsync(new PointPromptOptions($"RECORTARIMAGEM: ponto {cantos.Count + 1} do polígono (Enter fecha, mínimo 3)"));
                        // Any non-OK status, Enter or cancel, ends point entry; fewer than three
                        // points is then rejected.
                        if (ponto.Status != PromptStatus.OK) break;
                        cantos.Add(imagem.MundoParaPixel(ponto.Point));
                    }
                    if (cantos.Count < 3) return "RECORTARIMAGEM: um polígono precisa de 3 pontos ou mais.";
                }

                _session.Run(new ChangeImageClipCommand(imagem, cantos, true, "Recortar imagem"));
                AtualizarTitulo();
                return "Imagem recortada.";
            });
        }

        /// <summary>
        /// Writes the given entities to a new DWG file. Each entity is cloned, moved onto its own
        /// layer in the new document and translated so that origem becomes (0,0): an entity at
        /// (105,20) with origin (100,20) lands at (5,0).
        /// </summary>
        internal static void GravarSelecaoComoDesenho(Document fonte, IEnumerable<Entity> entidades, Point2 origem, string caminho)
        {
            var cad = new ACadSharp.CadDocument();
            var novo = new Document { FilePath = caminho };

            // A layer already present in the new document under the same name, ignoring case, is
            // reused as is; only missing layers copy colour, weight, line type and plot flag from
            // the source.
            Layer CamadaNova(Layer velha)
            {
                var existente = novo.Layers.FirstOrDefault(p => p.Name.Equals(velha.Name, StringComparison.OrdinalIgnoreCase));
                if (existente != null) return existente;
                var criada = new Layer
                {
                    Name = velha.Name,
                    Color = velha.Color,
                    LineWeightMm = velha.LineWeightMm,
                    LineTypeName = velha.LineTypeName,
                    IsPlottable = velha.IsPlottable
                };
                novo.Layers.Add(criada);
                return criada;
            }

            void LevarBlocos(Entity entidade)
            {
                // Block definitions used by inserts are copied, nested ones recursively; the name
                // check keeps each block from being added or walked twice.
                if (entidade is not InsertEntity insercao || novo.Blocks.ContainsKey(insercao.Block.Name)) return;
                novo.Blocks[insercao.Block.Name] = insercao.Block;
                foreach (var interna in insercao.Block.Entities)
                    LevarBlocos(interna);
            }

            // The layers of a freshly created CAD document are added first in white, and layer "0"
            // is added if that leaves none. A source layer with one of those names therefore keeps
            // the white layer.
            foreach (ACadSharp.Tables.Layer camada in cad.Layers)
                novo.Layers.Add(new Layer { Name = camada.Name, Color = new ColorRgb(255, 255, 255) });
            if (novo.Layers.Count == 0)
                novo.Layers.Add(new Layer { Name = "0" });

            foreach (var tipo in fonte.LineTypes.Todos)
                novo.LineTypes.Add(tipo);
            foreach (var estilo in fonte.TextStyles.Todos)
                novo.TextStyles.Add(estilo);
            // Every dimension style is copied and flagged as changed here; line types and text
            // styles are added as they are.
            foreach (var estiloDeCota in fonte.DimensionStyles.Todos)
            {
                var copia = estiloDeCota.Copiar(estiloDeCota.Name);
                copia.AlteradoAqui = true;
                novo.DimensionStyles.Add(copia);
            }

            foreach (var entidade in entidades)
            {
                var clone = entidade.CloneEntity();
                clone.Layer = CamadaNova(entidade.Layer);
                clone.Translate(-origem.X, -origem.Y);
                LevarBlocos(clone);
                novo.ModelEntities.Add(clone);
            }

            new DwgExporter().Save(novo, cad, new HashSet<ulong>(), caminho, null);
        }

        private void VentoResidencial()
        {
            ExecutarComandoInterativo("VENTORESIDENCIAL", ComandoVentoResidencial);
        }

        /// <summary>
        /// Reads either a wind speed or a city name. A number may use a comma decimal and an "m/s"
        /// suffix, so "30,5 m/s" becomes "30.5" and parses to 30.5. Otherwise the city lookup
        /// supplies its V0 and name.
        /// </summary>
        internal static bool LerVelocidadeOuCidade(string texto, out double velocidade, out string? cidade)
        {
            cidade = null;
            string limpo = texto.Trim();
            if (limpo.Length > 0)
            {
                string numero = limpo.Replace(',', '.').Replace("m/s", "", StringComparison.OrdinalIgnoreCase).Trim();
                if (double.TryParse(numero, NumberStyles.Float, CultureInfo.InvariantCulture, out velocidade))
                    return true;
            }

            var encontrada = IsopletasDasCidades.Buscar(limpo);
            if (encontrada != null)
            {
                velocidade = encontrada.V0;
                cidade = encontrada.Nome;
                return true;
            }

            // With neither a number nor a city, speed is zero and the method returns false.
            velocidade = 0;
            return false;
        }

        internal static bool LerCategoriaDoTerreno(string texto, out int categoria)
        {
            // Accepts 1 to 5 in Arabic or Roman numerals, ignoring case and surrounding spaces: "
            // iv " gives 4. Anything else maps to 0.
            categoria = texto.Trim().ToUpperInvariant() switch
            {
                "1" or "I" => 1,
                "2" or "II" => 2,
                "3" or "III" => 3,
                "4" or "IV" => 4,
                "5" or "V" => 5,
                _ => 0
            };
            return categoria != 0;
        }

        /// <summary>
        /// False when no tab is open.
        /// </summary>
        internal bool Vista3DAtiva => _aba?.Vista3D ?? false;

        private void AlternarVista3D()
        {
            if (_aba == null) return;
            if (_aba.Vista3D)
            {
                SairDaVista3D();
                return;
            }
            EntrarNaVista3D();
        }

        private void EntrarNaVista3D()
        {
            if (_aba == null || _aba.Vista3D) return;
            // The 3D view is built from the model, so an empty model only shows a warning and the
            // view stays in plan.
            if (_aba.Modelo.Vazio)
            {
                Dialogos.Avisar(this,
                    "Este desenho não tem modelo, e é do modelo que o 3D é feito.\n\n" +
                    "Desenhe com PAREDE, PILAR, VIGA, LAJE, PORTA e JANELA — o volume sai sozinho, e o quantitativo junto.\n\n" +
                    "Um DWG de cliente é um desenho 2D: linhas não têm altura, e nenhum programa consegue adivinhar qual é a de cada uma.",
                    "Vista 3D");
                return;
            }

            // The active tool is ended before switching. The camera-framed flag is reset and the
            // mesh and highlight are rebuilt on every entry.
            EncerrarFerramenta();
            _aba.Vista3D = true;
            _aba.CameraEnquadrada = false;
            MontarMalha3D();
            SincronizarRealce3D();
            AtualizarNavegador();
            Registrar("3D: arraste para girar, Shift+arraste (ou o botão do meio) para deslocar, roda para aproximar. Clique num objeto para selecioná-lo. ESTILO3D troca sombreado/oculta/arame, as vistas e o corte ao vivo. 3D de novo (ou 2D) volta para a planta.");
            AtualizarTitulo();
            CanvasView.InvalidateVisual();
        }

        private void SairDaVista3D()
        {
            if (_aba == null || !_aba.Vista3D) return;

            // Clears orbit, pan, section drag and every 3D handle so that none of them stays
            // active in plan view.
            _aba.Vista3D = false;
            _orbitando = false;
            _deslocando3D = false;
            _arrastandoSecao = false;
            _alca3D = null;
            _alcaDeParede3DSobOCursor = null;
            _alcaDeElemento3D = null;
            _alcaDeElemento3DSobOCursor = null;
            CanvasView.Cursor = null;
            AtualizarNavegador();
            Registrar("De volta à planta.");
            AtualizarTitulo();
            CanvasView.InvalidateVisual();
        }

        /// <summary>
        /// Reports whether 3D was left, so the caller knows the named command can now run in plan.
        /// </summary>
        internal bool SairDaVista3DPara(string comando)
        {
            if (!Vista3DAtiva) return false;
            SairDaVista3D();
            InfoText.Text = "Saí do 3D para executar " + comando + ".";
            return true;
        }

        /// <summary>
        /// Lists the commands allowed while the 3D view is active; every other command gives false.
        /// </summary>
        internal static bool FuncionaEmTresDimensoes(AppCommand comando)
        {
            return comando switch
            {
                AppCommand.Pavimento or
                AppCommand.TipoDeElemento or
                AppCommand.QuantitativoDoModelo or
                AppCommand.Vista3D or
                AppCommand.Estilo3D or
                AppCommand.Imagem3D or
                AppCommand.FecharDesenho or
                AppCommand.Salvar or
                AppCommand.SalvarComo or
                AppCommand.ZoomEstendido or
                AppCommand.Ajuda => true,
                _ => false
            };
        }
    }
}
