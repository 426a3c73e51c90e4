/*
 * Holds several MainWindow commands: taking a paper-space selection into the model through a
 * viewport, publishing layouts and the model as pages, loading plugin DLLs and running their
 * commands, a plugin report, and outputs for the concrete structure. Plugin loading fills
 * _pluginsCarregados and _pluginsComProblema, and MostrarPlugins reads both lists. Typed text is
 * looked up in _comandosDePlugin by TentarComandoDePlugin, which passes a match to
 * ExecutarComandoDePlugin; that method runs it inside a session transaction. The structural
 * outputs share CalcularParaSaidas, which logs its reason and returns null when there is nothing
 * to use.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SkiaSharp;
using NordaVex.Core.Building;
using NordaVex.App.Dialogs;
using NordaVex.App.Output;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Editing;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Documents;
using NordaVex.Structural.Building;
using NordaVex.Plugins;

using System;
using System.Windows;

namespace NordaVex.App
{
    public partial class MainWindow : System.Windows.Window
    {
        // --- MUDARESPACO: da prancha para o modelo por uma janela de vista ---

        /// <summary>
        /// Leva o que estiver selecionado na prancha para o modelo, através de uma janela de
        /// vista e na escala dela.
        /// </summary>
        private void MudarDeEspaco()
        {
            // The property pattern rejects both a missing session and a document with no active
            // layout, and otherwise binds the layout to prancha.
            if (_session?.Document.ActiveLayout is not { } prancha)
            {
                Registrar("MUDARESPACO funciona numa prancha: abra a aba da prancha embaixo, selecione o que quer levar para o modelo e rode o comando.");
                return;
            }
            // Only viewports that are switched on can be picked. The list is taken once here and
            // reused later for the click hit-test.
            var janelas = prancha.Viewports.Where(v => v.IsOn).ToList();

            if (janelas.Count == 0)
            {
                Registrar("MUDARESPACO: esta prancha não tem janela de vista ligada para levar os objetos ao modelo.");
                return;
            }

            // "Copiar" deixa os originais na prancha; sem ela, os objetos saem do
            // espaço-papel e vão para o modelo através da janela.
            var copiar = false;

            // The lambda returns the text to log when it finishes, or null to end quietly on
            // cancel.
            ExecutarComandoInterativo("MUDARESPACO", async ctx =>
            {
                // A janela de vista não entra na seleção: ela fica na prancha.
                var escolha = await ctx.GetSelectionAsync(new SelectionPromptOptions(
                    "MUDARESPACO: selecione o que levar para o modelo")
                {
                    Filtro = e => e is not ViewportEntity,

                });
                // A cancelled selection ends silently; any other failure or an empty selection
                // reports that nothing was selected.
                if (escolha.Status != PromptStatus.OK || escolha.Entities.Count == 0)
                    return escolha.Status == PromptStatus.Cancel ? null : "Nada selecionado.";

                // With exactly one viewport it is chosen in advance, so Enter confirms at once;
                // with several, janela starts null and the loop waits for a click inside one.
                var janela = janelas.Count == 1 ? janelas[0] : null;
                while (true)
                {
                    // Once a viewport is chosen the prompt shows its scale with format "0.#": a
                    // denominator of 50 reads "1:50" and 12.5 reads "1:12.5".
                    var aviso = janela is null
                        ? "Clique dentro da janela de vista por onde eles vão"
                        : $"Janela de vista 1:{janela.DenominadorDaEscala(_ultimaUnidade, prancha.MilimetrosPorUnidade):0.#}. " + "Enter confirma";
                    // The keyword offers the mode opposite to the current one, "Mover" while
                    // copying and "Copiar" otherwise, both on the letter C.
                    var onde = await ctx.GetPointAsync(new PointPromptOptions(aviso)
                    {
                        Palavras = new KeywordCollection(new Keyword(
                            copiar ? "Mover" : "Copiar", "C"))
                    });
                    if (onde.Status == PromptStatus.Cancel) return null;
                    if (onde.Status == PromptStatus.Keyword)
                    {
                        // The keyword flips the mode and re-prompts, so the offered label flips as
                        // well.
                        copiar = !copiar;
                        Registrar(copiar ? "Os originais ficam na prancha (cópia)." : "Os originais saem da prancha.");
                        continue;
                    }
                    if (onde.Status == PromptStatus.OK)
                    {
                        // The hit-test uses each viewport's bounds, edges included. Where
                        // viewports overlap, the first one in the list wins.
                        var sob = janelas.FirstOrDefault(v =>
                            onde.Point.X >= v.MinX && onde.Point.X <= v.MaxX &&
                            onde.Point.Y >= v.MinY && onde.Point.Y <= v.MaxY);
                        // A click outside every viewport keeps any earlier choice and prompts
                        // again.
                        if (sob is null) { Registrar("Esse ponto não está dentro de nenhuma janela de vista."); continue; }
                        janela = sob;
                    }
                    // Other statuses, such as Enter, leave the loop only when a viewport is
                    // already chosen; with none chosen the loop keeps asking.
                    if (janela is not null) break;
                }

                // The paper-to-model transform comes from the chosen viewport, so the selection
                // arrives in the model at that viewport's scale.
                var troca = new ChangeSpaceCommand(
                    escolha.Entities, prancha, null,
                    ChangeSpaceCommand.PapelParaModelo(janela), copiar);
                // After the command runs, the selection is cleared and the session index is
                // rebuilt from the document, because the entities have changed space.
                _session.Run(troca);
                _session.Selection.Clear();
                _session.Index.Rebuild(_session.Document);
                return troca.Description + $" (escala da janela). Ctrl+Z desfaz.";
            });
        }

        private void Publicar()
        {
            // Does nothing when no drawing session or tab is open.
            if (_session is null || _aba is null)
                return;
            var doc = _session.Document;
            // Sem prancha não há o que publicar: o modelo inteiro se plota com PLOTAR.
            if (doc.Layouts.Count == 0)
            {
                Dialogos.Avisar(this,
                    "Este desenho não tem pranchas.\n\n" +
                    "Para plotar o modelo use PLOTAR (Ctrl+P); para criar uma prancha, o + nas abas de baixo.",
                    "NordaVex");
                return;
            }

            var impressoras = Impressoras();
            // The dialog receives each layout's name and paper description, whether the model has
            // entities, and the printer list.
            var escolha = JanelaDePublicar.Mostrar(this,
                doc.Layouts.Select(l => (l.Name, l.DescreverPapel())).ToList(),
                ModeloTemConteudo(doc),
                impressoras);
            // A null result means the dialog was cancelled.
            if (escolha is null) return;


            var paginas = new List<DrawingOutput.Pagina>();

            // O modelo, quando marcado, é a primeira página.
            if (escolha.IncluirModelo)
            {
                // The model page starts from the initial configuration for model space (null),
                // with the plot area forced to the drawing's extents.
                var config = ConfiguracaoInicial(null) with { Area = PlotAreaKind.Extensao };
                var areaDoModelo = DrawingOutput.ResolverArea(doc, null, config);
                paginas.Add(new DrawingOutput.Pagina(doc, null, config, areaDoModelo, MmPorUnidadeDoEspaco(null)));
            }
            foreach (var nome in escolha.Pranchas)
            {
                // Layouts are matched by exact name. A name that no longer matches is skipped
                // rather than reported.
                var prancha = doc.Layouts.FirstOrDefault(l => l.Name == nome);
                if (prancha is null) continue;
                // Each layout plots with its own effective configuration and the millimetres per
                // unit of its own space.
                var config = prancha.PlotagemEfetiva;
                paginas.Add(new DrawingOutput.Pagina(doc, prancha, config,
                    DrawingOutput.ResolverArea(doc, prancha, config),
                    MmPorUnidadeDoEspaco(prancha)));
            }
            // The list can be empty when the model was not ticked and none of the ticked layouts
            // was found.
            if (paginas.Count == 0)
            {
                Registrar("PUBLICAR: nenhuma prancha marcada.");
                return;
            }

            Plotar(paginas, escolha.Saida, 1);
        }

        /// <summary>
        /// The model counts as having content when it holds at least one entity.
        /// </summary>
        private static bool ModeloTemConteudo(Document doc) => doc.ModelEntities.Count > 0;

        /// <summary>Roteiro de teste: PDF direto, sem o diálogo de publicar.</summary>

        internal void PublicarEmPdfDeTeste(string caminho, IEnumerable<string> pranchas)
        {
            // Every name must exist: Enumerable.First throws when no layout matches, and a null
            // session fails at once because of the null-forgiving access.
            var doc = _session!.Document;
            var paginas = pranchas.Select(n => doc.Layouts.First(l => l.Name == n))
                .Select(l => new DrawingOutput.Pagina(doc, l, l.PlotagemEfetiva,
                    DrawingOutput.ResolverArea(doc, l, l.PlotagemEfetiva),
                    MmPorUnidadeDoEspaco(l))).ToList();
            // Writes the PDF straight to the given path, with no printer or dialog involved.
            DrawingOutput.ExportPdf(caminho, paginas);


        }

        // --- PLUGINS -------------------------------------------------------------

        /// <summary>Onde vêm os plugins — ao lado do resto da configuração do usuário.</summary>

        internal static string PastaDePlugins => Path.Combine(AppSettings.Pasta, "plugins");

        /// <summary>
        /// Ao abrir, carrega cada DLL da pasta de plugins e registra as classes dela que
        /// implementam IFlexPlugin.
        /// </summary>
        private void CarregarPlugins()
        {
            // Errors from a single DLL are caught inside CarregarPlugin, so this catch only
            // records failures to list the folder itself.
            try
            {
                // A missing folder is not an error, and no summary line is logged.
                if (!Directory.Exists(PastaDePlugins)) return;
                foreach (var arquivo in Directory.EnumerateFiles(PastaDePlugins, "*.dll"))
                    CarregarPlugin(arquivo);
            }
            catch (Exception ex)
            {
                _pluginsComProblema.Add("A pasta de plugins não pôde ser lida: " + ex.Message);
            }

            // The summary reports loaded plugins when there are any; the failure count is logged
            // only when nothing at all loaded.
            if (_pluginsCarregados.Count > 0)
                Registrar($"{_pluginsCarregados.Count} plugin(s) carregado(s): " +
                          string.Join(", ", _pluginsCarregados) + ". Digite PLUGINS para ver.");
            else if (_pluginsComProblema.Count > 0)
                Registrar($"{_pluginsComProblema.Count} plugin(s) não carregaram. " +
                          "Digite PLUGINS para ver o motivo.");
        }

        /// <summary>
        /// Carrega uma DLL de plugin. Qualquer erro fica anotado como problema do plugin:
        /// a DLL de um plugin ruim não pode impedir o NordaVex de abrir.
        /// </summary>
        private void CarregarPlugin(string arquivo)
        {
            // The file name is taken before the try so that a load failure can still be labelled.
            var nome = Path.GetFileNameWithoutExtension(arquivo);
            try
            {
                // Any concrete class assignable to IFlexPlugin counts. An exception from loading
                // the assembly or reading its types goes to the catch below.
                var tipos = Assembly.LoadFrom(arquivo).GetTypes()
                    .Where(t => typeof(IFlexPlugin).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
                    .ToList();
                if (tipos.Count == 0)
                {
                    _pluginsComProblema.Add(nome + ": não há nenhuma classe que implemente IFlexPlugin.");
                    return;
                }
                foreach (var tipo in tipos)
                {
                    // Activator.CreateInstance needs a public parameterless constructor. If it
                    // throws, the rest of this DLL's types are skipped, but plugins already
                    // registered stay registered.
                    if (Activator.CreateInstance(tipo) is not IFlexPlugin plugin)
                        continue;
                    // Each plugin gets its own host object, carrying this window and the plugin's
                    // name.
                    plugin.Registrar(new Hospedeiro(this, plugin.Nome));
                    _pluginsCarregados.Add($"{plugin.Nome} {plugin.Versao}");
                }
            }
            catch (Exception ex)
            {
                // Only the first line of the innermost exception's message is kept, trimmed:
                // "Could not load X.\nMore" is recorded as "Could not load X.".
                var motivo = ex.GetBaseException().Message.Split('\n')[0].Trim();
                _pluginsComProblema.Add($"{nome}: {motivo}");
            }
        }

        /// <summary>
        /// Se o digitado é comando de plugin, trata dele e devolve true; senão devolve false
        /// e o digitado segue adiante.
        /// </summary>
        private bool TentarComandoDePlugin(string digitado)
        {
            // The typed text is normalized before the lookup. A miss returns false so the caller
            // treats the input as something else.
            if (!_comandosDePlugin.TryGetValue(TextNormalizer.Normalizar(digitado), out var comando))
                return false;

            // Com outro comando em andamento, o de plugin não roda.
            if (_comandoRodando)
            {
                // Returning true here consumes the input, so it does not fall through to the
                // unknown-command path while another command runs.
                InfoText.Text = "\"" + digitado + "\" não vale aqui — termine ou cancele o comando (Esc).";
                return true;
            }

            // The input goes into the history before the licence check, so refused plugin commands
            // are kept in the history too.
            GuardarNoHistorico(digitado);
            if (DireitosAtuais.SomenteLeitura)
            {
                // Licença só de leitura: o comando reconhecido é recusado aqui e não
                // segue para o "comando desconhecido".
                RecusarPelaLicenca(digitado.ToUpperInvariant(),
                    PlanosDosComandos.Recusa(DireitosAtuais, AppCommand.Linha));
                return true;
            }
            // Returning true after the run marks the input as handled.
            ExecutarComandoDePlugin(comando);
            return true;
        }

        private void ExecutarComandoDePlugin(ComandoDePlugin comando)
        {
            // Without an open drawing there is no session to open a transaction on.
            if (_session is null)
            {
                InfoText.Text = "Abra um desenho primeiro.";
                return;
            }
            // The transaction is named after the command and is disposed in the finally block
            // whether the plugin action returns or throws.
            var transacao = _session.BeginTransaction(comando.Nome);
            try
            {
                // The plugin acts through a context bound to this window.
                comando.Acao(new Contexto(this));
            }
            catch (Exception ex)
            {
                // A plugin exception is shown as a dialog with the base exception's message
                // instead of propagating into the window.
                Dialogos.Erro(this,
                    $"O plugin \"{comando.Plugin}\" falhou no comando {comando.Nome}.\n\n" +
                    ex.GetBaseException().Message, "Plugin");
            }
            finally
            {
                transacao.Dispose();
                // The scene-change notification runs even after a failure, so the view is
                // refreshed after any partial change.
                _session.NotifySceneChanged();
            }
        }

        // --- PLUGINS: relatório ----------------------------------------------------

        /// <summary>PLUGINS: o que está instalado e o que não carregou, e por quê.</summary>
        private void MostrarPlugins()
        {
            // Builds a plain-text report from the two lists filled at startup and from the
            // registered commands.
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("PLUGINS");
            // A 78-character rule under the title.
            sb.AppendLine(new string('=', 78));
            sb.AppendLine();
            sb.AppendLine($"Pasta: {PastaDePlugins}");
            // The folder is checked again now, so the report shows whether it exists at this
            // moment.
            sb.AppendLine(Directory.Exists(PastaDePlugins)
                ? "A pasta existe. Ponha o .dll do plugin nela e reabra o NordaVex."
                : "A pasta ainda não existe — ela é criada quando você põe o primeiro plugin.");
            sb.AppendLine();

            if (_pluginsCarregados.Count == 0)
            {
                sb.AppendLine("Nenhum plugin carregado.");
            }
            else
            {
                sb.AppendLine("Carregados:");
                foreach (var p in _pluginsCarregados) sb.AppendLine($"  · {p}");
            }

            if (_comandosDePlugin.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Comandos que eles acrescentaram:");
                // Commands are sorted by name, ignoring case, and each name is padded to 20
                // columns so the descriptions line up.
                foreach (var c in _comandosDePlugin.Values.OrderBy(c => c.Nome, StringComparer.OrdinalIgnoreCase))
                    sb.AppendLine($"  {c.Nome,-20} {c.Descricao}   ({c.Plugin})");
            }

            // Failures are listed separately from loaded plugins, each with the reason recorded
            // while loading.
            if (_pluginsComProblema.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Não carregaram:");
                foreach (var p in _pluginsComProblema) sb.AppendLine($"  · {p}");
            }

            sb.AppendLine();
            sb.AppendLine("Como escrever um: um projeto .NET 10 que referencia NordaVex.Plugins.dll e implementa IFlexPlugin. " +
                          "O plugin registra comandos e os executa pela linha de comando do NordaVex — o mesmo caminho do teclado, " +
                          "então tudo o que ele faz cabe no Ctrl+Z e respeita camada travada.");
            sb.AppendLine();
            sb.AppendLine("Plugin é código de terceiro rodando dentro do programa, com o acesso que você tem. " +
                          "Instale só o que vier de quem você conhece.");

            // Shown as an informational report.
            Dialogos.Relatorio(this, "Plugins", sb.ToString(), TomDoAviso.Informacao, false);
        }

        // --- Estrutura de concreto ---

        /// <summary>
        /// Calcula a estrutura desenhada — ou avisa por que não dá, distinguindo não haver
        /// nada a calcular de o cálculo ter falhado.
        /// </summary>
        /// <param name="comando">Como o comando aparece na mensagem.</param>
        private ResultadoDaResidencia? CalcularParaSaidas(string comando)
        {
            // When PodeModelar refuses, the method returns null without logging anything here.
            if (!PodeModelar())
                return null;
            var modelo = Modelo;
            // Needs at least one area element whose type kind is Laje and at least one column.
            // Beams are not checked here.
            var temEstrutura = modelo is not null
                            && modelo.Elementos.Any(e => e is AreaElement { Tipo.Especie: ElementKind.Laje })
                            && modelo.Elementos.Any(e => e is ColumnElement);
            if (!temEstrutura)
            {
                Registrar(comando + ": não há estrutura para calcular. Desenhe no modelo ao menos uma LAJE e os PILARES (e as VIGAS) e rode de novo.");
                return null;
            }
            try
            {
                // Any exception from the calculation is logged with the command's name and turned
                // into null, so callers only need to check for null.
                return EstruturaDeConcreto.Calcular(modelo!, _ultimaUnidade, DadosDaCasa(modelo!));
            }
            catch (Exception ex)
            {
                Registrar(comando + ": não foi possível calcular — " + ex.Message);
                return null;
            }
        }

        /// <summary>Das paredes dos pavimentos de cima, as que ainda não têm viga debaixo delas.</summary>
        private void LancarVigasSobParedes()
        {
            if (!PodeModelar())
                return;
            // New beams are worked out before the model is changed, so nothing is altered when the
            // list comes back empty.
            var novas = VigasSobParedes.Lancar(Modelo!, MetrosPorUnidadeDoDesenho, TipoDe(ElementKind.Viga));
            if (novas.Count == 0)
            {
                // An empty result is explained by the floor count: a single floor has no upper
                // walls, otherwise every upper wall already has a beam.
                Registrar(Modelo!.Pavimentos.Count < 2
                    ? "VIGASSOBPAREDES: só há um pavimento — as paredes dele descarregam no baldrame, não em viga."
                    : "VIGASSOBPAREDES: todas as paredes dos pavimentos de cima já têm viga embaixo.");
                return;
            }
            // All additions happen inside one named model change.
            AlterarModelo("Vigas sob as paredes", () =>
            {
                foreach (var viga in novas)
                    Modelo!.Acrescentar(viga);
            });
            // Length in drawing units is turned into metres: three beams of 400 units at 0.01 m
            // per unit give 12.0 m.
            var metros = novas.Sum(v => v.Comprimento * MetrosPorUnidadeDoDesenho);
            Registrar($"VIGASSOBPAREDES: {novas.Count} viga(s) lançada(s), {metros:0.0} m no total. Confira as seções e os apoios.");
        }

        /// <summary>MEMORIALCASA: o memorial do cálculo da casa.</summary>
        private void GravarMemorialDaCasa()
        {
            // The interactive work is done by MemorialDaCasaCommand under the command name
            // MEMORIALCASA.
            ExecutarComandoInterativo("MEMORIALCASA", MemorialDaCasaCommand);
        }

        /// <summary>
        /// PRANCHAESTRUTURA: marca a planta de forma do pavimento atual e, se for dado um
        /// ponto, desenha a partir dele os quadros da estrutura calculada.
        /// </summary>
        private void DesenharPranchasDaEstrutura()
        {
            ExecutarComandoInterativo("PRANCHAESTRUTURA", async ctx =>
            {
                // An empty return adds nothing to the log, because CalcularParaSaidas has already
                // logged why it stopped.
                var calculo = CalcularParaSaidas("PRANCHAESTRUTURA");
                if (calculo is null) return "";

                var altura = AlturaDeAnotacao();
                var metros = MetrosPorUnidadeDoDesenho;
                var pavimento = Modelo!.PavimentoAtual.Nome;
                // Marks for the current floor are worked out before the prompt, so the M keyword
                // still places them.
                var marcas = MarcasDaEstrutura(calculo, pavimento, metros, altura);

                var onde = await ctx.GetPointAsync(new PointPromptOptions(
                    "PRANCHAESTRUTURA: canto superior esquerdo dos quadros (M = só marcar a planta)")
                {
                    Palavras = new KeywordCollection(new Keyword("Marcar", "M")),

                });
                // Any status other than a point or the keyword ends the command with nothing
                // changed.
                if (onde.Status is not PromptStatus.OK and not PromptStatus.Keyword)
                    return "";

                // Quem roda de novo substitui: anotação do cálculo, não desenho do projetista.
                var camada = LayerStandard.GarantirCamadaPorNome(_session!.Document, CamadaDaForma);
                var gerados = _session.Document.ModelEntities
                    .Where(e => e.Layer.Name == CamadaDaForma).ToList();
                var novos = new List<Entity>();

                // One text entity per mark, placed at the mark's point in the current text style.
                foreach (var (texto, ponto) in marcas)
                    novos.Add(_session.Estampar(new TextEntity
                    {
                        Layer = camada,
                        Color = camada.Color,
                        Value = texto,
                        Height = altura,
                        Position = ponto,
                        StyleName = _session.Document.TextStyles.Current,
                    }));

                var quadros = 0;
                // The keyword places only the marks; a point also stacks the tables downward from
                // that corner.
                if (onde.Status == PromptStatus.OK)
                {
                    // Cada quadro traz título próprio, e a tabela começa abaixo dele.
                    var yQuadro = onde.Point.Y;
                    foreach (var (titulo, tabela) in QuadrosDaEstrutura(calculo, altura, metros))
                    {
                        novos.Add(_session.Estampar(new TextEntity
                        {
                            Layer = camada,
                            Color = camada.Color,
                            Value = titulo,
                            Height = altura * 1.2,
                            Position = new Point2(onde.Point.X, yQuadro - altura * 1.4),
                            StyleName = _session.Document.TextStyles.Current,
                        }));
                        // With altura 2.5, the title is drawn 3.5 below yQuadro at height 3, and
                        // the table starts 5.5 below.
                        yQuadro -= altura * 2.2;
                        var entidades = TableBuilder.Build(tabela, new Point2(onde.Point.X, yQuadro), camada);
                        novos.AddRange(entidades.Select(e => _session.Estampar(e)));
                        // The next block moves down by the rows, plus a header row if present,
                        // times the row height, plus a gap: 10 rows, a header and 5-unit rows at
                        // altura 2.5 give 55 + 7.5 = 62.5.
                        yQuadro -= (tabela.Linhas.Count + (tabela.Cabecalho.Count > 0 ? 1 : 0)) * tabela.AlturaDaLinha + 3 * altura;
                        quadros++;
                    }
                }

                // Old generated entities are swapped for the new ones in a single command. With
                // nothing old on the layer, the new entities are simply added.
                _session.Run(new ReplaceEntitiesCommand(gerados, novos.ToList(), "Pranchas da estrutura"));
                // The message counts marks and, when tables were drawn, the tables as well.
                return $"{marcas.Count} marca(s) na planta de forma de {pavimento}" +
                       (quadros > 0 ? $" e {quadros} quadro(s) (pilares, vigas, lajes, baldrames, aço)." : ".");
            });
        }
    }
}
