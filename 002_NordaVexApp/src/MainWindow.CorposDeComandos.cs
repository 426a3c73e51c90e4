/*
 * Holds the bodies of the main window's interactive commands and a few small helpers. Each command
 * asks for input through the CommandContext prompts (selections, points, strings with keywords,
 * distances). It returns null when the user cancels, an empty string when an early check fails, or
 * a message describing the result. Drawing edits go through _session.Run, sometimes wrapped in a
 * transaction, and are usually followed by a refresh call such as AtualizarTitulo or
 * DepoisDeMudarCamadas. The static helpers at the end turn counts into Portuguese status messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Compat;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

/// <summary>Janela principal com faixa e área de desenho.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Pede os objetos e o nome e monta o grupo. O aviso do fim conta que clicar
    /// em um membro seleciona todos e que o grupo vale só nesta sessão.
    /// </summary>
    private async Task<string?> CriarGrupo(CommandContext ctx)
    {
        var selecao = await ctx.GetSelectionAsync(new SelectionPromptOptions("GRUPO: selecione os objetos do grupo"));
        // A cancel returns null silently; any other non-OK status, or a selection of fewer than
        // two objects, gets the message instead.
        if (selecao.Status != PromptStatus.OK || selecao.Entities.Count < 2)
            return selecao.Status == PromptStatus.Cancel
                ? null
                : "GRUPO: escolha pelo menos dois objetos.";

        // PermiteVazio lets the user press Enter with no text, which selects the automatic name
        // below.
        var nomeResult = await ctx.GetStringAsync(new StringPromptOptions("Nome do grupo (Enter = automático)")
        {
            PermiteVazio = true
        });
        if (nomeResult.Status == PromptStatus.Cancel) return null;

        // This runs before the automatic name is derived, so the count on the next line reflects
        // the list after PodarVinculos.
        PodarVinculos();
        // The automatic name is the current group count plus one: with two groups it becomes
        // "GRUPO3", which the duplicate check below still rejects if a user already named a group
        // that way.
        var nome = string.IsNullOrWhiteSpace(nomeResult.Text)
            ? $"GRUPO{Vinculos.Grupos.Count + 1}"
            : nomeResult.Text.Trim();
        // The name check ignores case, so "grupo1" clashes with an existing "GRUPO1".
        if (Vinculos.Grupos.Any(g => g.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase)))
            return $"GRUPO: já existe um grupo chamado \"{nome}\".";

        var membros = selecao.Entities.ToList();
        // Um objeto entra em um grupo só: tira os selecionados de qualquer grupo antigo.
        foreach (var antigo in Vinculos.Grupos)
            antigo.Membros.RemoveAll(membros.Contains);
        // Groups left with fewer than two members are dropped. For example, if an old group holds
        // A and B and the new selection is B and C, the old group keeps only A and disappears. The
        // new group is added afterwards, so it is never pruned here.
        Vinculos.Grupos.RemoveAll(g => g.Membros.Count < 2);

        Vinculos.Grupos.Add(new GrupoDeObjetos { Nome = nome, Membros = membros });
        return $"Grupo \"{nome}\" com {membros.Count} objeto(s). Clicar em um membro seleciona todos; " +
               "o grupo vale só nesta sessão.";
    }


    /// <summary>
    /// Trava as camadas dos objetos selecionados, de uma vez.
    /// </summary>
    private void TravarCamadasDasSelecionadas()
    {
        // Distinct ensures each layer gets a single command even when many selected objects share
        // it.
        var camadas = _session.Selection.Select(e => e.Layer).Distinct().ToList();
        // The transaction bundles all the per-layer changes under the single name "Travar camada";
        // only the fourth argument of each command is set, and the others are passed as null.
        using (_ = _session.BeginTransaction("Travar camada"))
        {
            foreach (var camada in camadas)
                _session.Run(new ChangeLayerPropertiesCommand(camada, null, null, true, null, null, null));
        }

        // The selection is cleared after the change, and the panels are refreshed before the
        // message is logged.
        _session.Selection.Clear();
        DepoisDeMudarCamadas();
        Registrar("Travada(s): " + string.Join(", ", camadas.Select(l => l.Name)) +
                  ". DESTRAVARCAMADA destrava pelo clique.");
    }


    /// <summary>
    /// Leva os objetos selecionados pra mesma camada de um objeto que você aponta.
    /// </summary>
    private async Task<string?> MudarObjetosDeCamada(CommandContext ctx)
    {
        var selecao = await ctx.GetSelectionAsync(new SelectionPromptOptions("MUDARPARACAMADA: os objetos que mudam de camada"));
        if (selecao.Status == PromptStatus.Cancel) return null;
        if (selecao.Status != PromptStatus.OK) return "Nenhum objeto selecionado.";

        // The targets are read from the session's selection after the prompt, not from
        // selecao.Entities.
        var alvos = _session.Selection.ToList();

        // Any non-OK result here, including a miss, ends the command silently.
        var destinoPrompt = await ctx.GetPointAsync(new PointPromptOptions("MUDARPARACAMADA: clique num objeto da camada de destino"));
        if (destinoPrompt.Status != PromptStatus.OK) return null;

        var destino = MaisPerto(destinoPrompt.Point, false);
        if (destino == null) return "Não há objeto nesse ponto.";

        // Objects already on the destination layer (compared by reference) are skipped, so the
        // reported count covers only the objects that actually moved.
        var mudam = alvos.Where(a => !ReferenceEquals(a.Layer, destino.Layer)).ToList();
        if (mudam.Count > 0)
        {
            // The layer list runs parallel to mudam, with one destination entry per entity.
            _session.Run(new ChangeLayersCommand(mudam,
                mudam.Select(_ => destino.Layer).ToList(),
                "Mudar para a camada " + destino.Layer.Name));
        }

        _session.Selection.Clear();
        DepoisDeMudarCamadas();
        return $"{mudam.Count} objeto(s) foram para a camada {destino.Layer.Name}.";
    }

    /// <summary>
    /// Escala do desenho. O que faz as cotas terem tamanho certo quando o plot sai
    /// numa escala arquitetônica.
    /// </summary>
    private async Task<string?> DefinirEscalaCommand(CommandContext ctx)
    {
        // Each project scale denominator becomes a keyword whose text is "1:d" and whose short
        // form is "d"; 50 gives "1:50" and "50".
        var opcoes = new KeywordCollection(
            PlotScale.EscalasDeProjeto.Select(d => new Keyword($"1:{d:0}", $"{d:0}")).ToArray());

        var resultado = await ctx.GetStringAsync(new StringPromptOptions("ESCALA do desenho")
        {
            Palavras = opcoes,
            Padrao = $"1:{DenominadorDaEscala:0}",
            PermiteVazio = true
        });
        if (resultado.Status == PromptStatus.Cancel) return null;

        // The current denominator is the fallback, so an empty answer reapplies the current scale.
        var denominador = DenominadorDaEscala;
        if (resultado.Status == PromptStatus.Keyword)
            denominador = double.Parse(resultado.Keyword.AsSpan(2), CultureInfo.InvariantCulture);
        else if (resultado.Status == PromptStatus.OK && resultado.Text.Trim().Length > 0)
        {
            var texto = resultado.Text.Trim();
            var doisPontos = texto.IndexOf(':');
            // Only the part after a colon is kept, so "1:75" and "75" both become 75.
            if (doisPontos >= 0) texto = texto[(doisPontos + 1)..];
            // A comma is turned into a dot for the invariant culture: "0,5" parses as 0.5. Zero or
            // negative values are rejected.
            if (!double.TryParse(texto.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out denominador) || denominador <= 0)
                return "Escala inválida. Escreva o denominador (50) ou a escala (1:50).";
        }

        AplicarEscalaDoDesenho(denominador);
        // The height and unit shown come from fields that AplicarEscalaDoDesenho is expected to
        // have just updated; the 2.5 mm paper height is a fixed literal in the message.
        return $"Escala 1:{denominador:0} — cotas com {_ultimaAlturaCota:0.##} " +
               $"{MeasurementUnits.Sigla(_ultimaUnidade)} de altura " +
               $"({2.5:0.#} mm no papel).";
    }

    /// <summary>
    /// Mostra todos os conflitos do pavimento (COMPATIBILIZACAO). Dá pra ir até cada
    /// um pelo número, aceitar (A n) ou reabrir (R n); a lista é refeita a cada volta.
    /// </summary>
    private async Task<string?> Compatibilizar(CommandContext ctx)
    {
        if (!PodeModelar()) return "";

        var listou = false;
        while (true)
        {
            // Conflicts are detected again on every pass so that accept or reopen actions appear
            // in the marks and counts. The full list is printed only on the first pass.
            var lista = Compatibilizacao.Detectar(Modelo, MetrosPorUnidadeDoDesenho, Modelo.PavimentoAtual);
            MarcarConflitosNoDesenho(lista);
            if (!listou)
            {
                ListarConflitos(lista);
                listou = true;
            }

            if (lista.Count == 0)
                return "Compatibilização: nenhum conflito encontrado neste pavimento (rede × pilar, rede × viga, " +
                       "rede × rede, ponto × pilar, móvel × parede e pilar).";

            var resposta = await ctx.GetStringAsync(new StringPromptOptions(
                "COMPATIBILIZAR: número do conflito para ir até ele, A n aceita, R n reabre (Enter sai)")
            {
                PermiteVazio = true
            });
            // Cancel or an empty Enter ends the loop and reports how many conflicts are open and
            // how many are accepted in the last detected list.
            if (resposta.Status == PromptStatus.Cancel ||
                (resposta.Status == PromptStatus.OK && resposta.Text.Trim().Length == 0))
                return $"{lista.Count(c => c.Estado == EstadoDoConflito.Aberto)} aberto(s), " +
                       $"{lista.Count(c => c.Estado == EstadoDoConflito.Aceito)} aceito(s).";

            // Unreadable input logs a hint and asks again without leaving the loop.
            if (!LerComandoDeConflito(resposta.Text, lista.Count, out var acao, out var numero))
            {
                Registrar("COMPATIBILIZAR: escreva o número do conflito (ex.: 3), A 3 para aceitar ou R 3 para reabrir.");
                continue;
            }

            // The typed number is 1-based: "C3" or "A 3" refers to lista[2].
            var conflito = lista[numero - 1];
            if (acao == 'A' || acao == 'R')
            {
                // Accepting adds the conflict's key to Modelo.ConflitosAceitos and reopening
                // removes it, both inside AlterarModelo under a named action. Any other action
                // navigates to the conflict instead.
                AlterarModelo(acao == 'A' ? "Aceitar conflito" : "Reabrir conflito", () =>
                {
                    if (acao == 'A')
                        Modelo.ConflitosAceitos.Add(conflito.Chave);
                    else
                        Modelo.ConflitosAceitos.Remove(conflito.Chave);
                });
                Registrar($"C{numero} {(acao == 'A' ? "aceito" : "reaberto")}.");
            }
            else
            {
                IrAteOConflito(conflito);
                Registrar($"C{numero}: {conflito.Descricao}" +
                          (conflito.Norma == null ? "" : " [" + conflito.Norma + "]"));
            }
        }
    }

    private bool AbaAparece(AbaDaFaixa aba)
    {
        // A tab is shown only if it is not menu-only and its own rule accepts the current project
        // mode and active discipline.
        return !aba.SoNoMenu && aba.VisivelEm(EhProjeto, DisciplinaAtiva);
    }

    internal static string TesourasCriadas(int n)
    {
        return n <= 0 ? "Nenhuma tesoura criada." : $"{n} tesoura(s) criada(s).";
    }

    private static void AnotarQuantidade(int n, string nome, List<string> partes)
    {
        // Zero or negative counts add nothing, so the caller joins only the quantities that are
        // present.
        if (n > 0) partes.Add($"{n} {nome}");
    }

    internal static string PecasLancadas(int n)
    {
        // Unlike the sibling helpers, zero pieces yields an empty string rather than a "none"
        // message.
        return n <= 0 ? "" : $"{n} peça(s) lançada(s).";
    }

    internal static string ParedesCriadas(int n)
    {
        return n <= 0 ? "Nenhuma parede criada." : $"{n} parede(s) criada(s).";
    }

    internal static string VigasCriadas(int n)
    {
        return n <= 0 ? "Nenhuma viga criada." : $"{n} viga(s) criada(s).";
    }

    private static string VaosInseridos(int feitos)
    {
        return feitos <= 0 ? "Nenhum vão inserido." : $"{feitos} vão(s) inserido(s).";
    }

    /// <summary>
    /// Corta um objeto entre dois pontos, trocando-o pelos pedaços que sobram.
    /// </summary>
    private async Task<string?> QuebrarCommand(CommandContext ctx)
    {
        // Only objects that ModifyBuilders.PodeQuebrar accepts can be picked.
        var alvo = await EscolherObjeto(ctx, "QUEBRAR: clique no objeto", ModifyBuilders.PodeQuebrar);
        if (alvo == null) return null;

        var p1 = await ctx.GetPointAsync(new PointPromptOptions("Primeiro ponto do corte"));
        if (p1.Status != PromptStatus.OK) return null;

        // The first point is the base point, so the second prompt can show the cut span from it.
        var p2 = await ctx.GetPointAsync(new PointPromptOptions("Segundo ponto do corte") { BasePoint = p1.Point });
        if (p2.Status != PromptStatus.OK) return null;

        var pedacos = ModifyBuilders.Quebrar(alvo, p1.Point, p2.Point);
        // When the points do not fall on the object, nothing is replaced.
        if (pedacos == null || pedacos.Count == 0)
            return "QUEBRAR: os pontos não caem sobre o objeto.";

        // The original object is swapped for all the pieces in one command whose name carries the
        // piece count.
        _session.Run(new ReplaceEntitiesCommand(new[] { alvo }, pedacos, $"Quebrar em {pedacos.Count} pedaço(s)"));
        AtualizarTitulo();
        return $"Objeto quebrado em {pedacos.Count} pedaço(s).";
    }

    /// <summary>
    /// Alinha os objetos por dois pares de pontos (origem e destino), com a opção de
    /// ajustar o tamanho aos pontos.
    /// </summary>
    private async Task<string?> AlinharCommand(CommandContext ctx)
    {
        var escolha = await ctx.GetSelectionAsync(new SelectionPromptOptions("ALINHAR: selecione objetos"));
        if (escolha.Status != PromptStatus.OK)
            return escolha.Status == PromptStatus.Cancel ? null : "Nenhum objeto selecionado.";

        var o1 = await ctx.GetPointAsync(new PointPromptOptions("Primeiro ponto de origem"));
        if (o1.Status != PromptStatus.OK) return null;

        // Origins and destinations are paired: o1 goes to d1 and o2 goes to d2. Alinhar receives
        // them as both origins, then both destinations.
        var d1 = await ctx.GetPointAsync(new PointPromptOptions("Para onde ele vai") { BasePoint = o1.Point });
        if (d1.Status != PromptStatus.OK) return null;

        var o2 = await ctx.GetPointAsync(new PointPromptOptions("Segundo ponto de origem"));
        if (o2.Status != PromptStatus.OK) return null;

        var d2 = await ctx.GetPointAsync(new PointPromptOptions("Para onde ele vai") { BasePoint = o2.Point });
        if (d2.Status != PromptStatus.OK) return null;

        // The default is "Não", so scaling happens only when the returned keyword is exactly
        // "Sim".
        var ajuste = await ctx.GetStringAsync(new StringPromptOptions("Ajustar o tamanho aos pontos?")
        {
            Palavras = new KeywordCollection(new[] { new Keyword("Sim", ""), new Keyword("Não", "N") }),
            Padrao = "Não"
        });
        if (ajuste.Status == PromptStatus.Cancel) return null;

        var transformacao = ModifyBuilders.Alinhar(o1.Point, o2.Point, d1.Point, d2.Point, ajuste.Keyword == "Sim");
        // No transform comes back when the two origin points coincide, and the message reports
        // that case.
        if (!transformacao.HasValue)
            return "ALINHAR: os dois pontos de origem não podem ser o mesmo.";

        _session.Run(new TransformEntitiesCommand(escolha.Entities, transformacao.Value,
            $"Alinhar {escolha.Entities.Count} objeto(s)"));
        AtualizarTitulo();
        return $"{escolha.Entities.Count} objeto(s) alinhado(s).";
    }

    /// <summary>
    /// Muda o comprimento de uma linha ou de um arco, andando com a ponta mais perto
    /// de onde o usuário clicou.
    /// </summary>
    private async Task<string?> AlongarCommand(CommandContext ctx)
    {
        var alvo = await EscolherObjeto(ctx, "ALONGAR: clique perto da ponta que deve andar",
            e => e is LineEntity || e is ArcEntity);
        if (alvo == null) return null;

        var atual = ModifyBuilders.Comprimento(alvo);
        // The end that moves is the one nearer ctx.Cursor, and a tie goes to the end point. For
        // example, a cursor 2 units from the end and 5 from the start stretches from the end.
        var peloFim = alvo switch
        {
            LineEntity linha => ctx.Cursor.DistanceTo(linha.End) <= ctx.Cursor.DistanceTo(linha.Start),
            ArcEntity arco => ctx.Cursor.DistanceTo(arco.EndPoint) <= ctx.Cursor.DistanceTo(arco.StartPoint),
            _ => true
        };

        // The current length is offered as the default answer.
        var medida = await PerguntarMedida(ctx, $"Novo comprimento (atual {atual:0.##})", atual, true);
        if (!medida.HasValue) return null;
        var comprimento = medida.Value;

        var alongado = ModifyBuilders.Alongar(alvo, comprimento, peloFim);
        // A null result means the builder could not reach the requested length, and the object is
        // left unchanged.
        if (alongado == null)
            return "ALONGAR: não deu para chegar a esse comprimento.";

        _session.Run(new ReplaceEntitiesCommand(new[] { alvo }, new[] { alongado }, "Alongar"));
        AtualizarTitulo();
        return $"Comprimento alterado de {atual:0.##} para {comprimento:0.##}.";
    }

    /// <summary>
    /// Define o passo do modo polar (entre 1 e 90 graus) e liga esse modo.
    /// </summary>
    private async Task<string?> PolarCommand(CommandContext ctx)
    {
        var passo = await ctx.GetDistanceAsync(new DistancePromptOptions("POLAR: travar de quantos em quantos graus")
        {
            Sugestao = _ui.IncrementoPolar
        });
        if (passo.Status != PromptStatus.OK) return null;

        // The step is clamped to 1..90 degrees: 0.5 becomes 1 and 120 becomes 90.
        _ui.IncrementoPolar = Math.Clamp(passo.Value, 1d, 90d);
        // The mode is switched to polar after the new step is stored.
        DefinirModoAngular(AngleMode.Polar45);
        return $"Polar travando de {_ui.IncrementoPolar:0.##} em {_ui.IncrementoPolar:0.##} graus.";
    }

    private void MostrarSecoesDoPainel(bool bloco, bool campos, bool orcamento, string? recado)
    {
        ElemRolagem.Visibility = bloco ? Visibility.Visible : Visibility.Collapsed;
        ElemSecaoCampos.Visibility = campos ? Visibility.Visible : Visibility.Collapsed;
        ElemSecaoOrcamento.Visibility = orcamento ? Visibility.Visible : Visibility.Collapsed;
        // A null message hides the notice text and clears it; any non-null message shows it.
        ElemSemSelecao.Visibility = recado == null ? Visibility.Collapsed : Visibility.Visible;
        ElemSemSelecao.Text = recado ?? "";
    }

    /// <summary>
    /// Monta, reorganiza, remove ou põe em dia a faixa com as plantas dos pavimentos.
    /// </summary>
    private async Task<string?> PlantasDosPavimentosCommand(CommandContext ctx)
    {
        // An unavailable model ends the command with an empty message.
        if (!ModeloDisponivel()) return "";

        var resposta = await ctx.GetStringAsync(new StringPromptOptions("PLANTAS DOS PAVIMENTOS: Enter monta ou atualiza a faixa")
        {
            Palavras = new KeywordCollection(new[] { new Keyword("Reorganizar", "R"), new Keyword("Remover", "X") }),
            PermiteVazio = true
        });
        if (resposta.Status == PromptStatus.Cancel) return null;

        // The plans currently in the strip decide which branch runs below.
        List<VistaColocada> plantas = PlantasNaFaixa();
        if (resposta.Keyword == "Remover")
        {
            if (plantas.Count == 0)
                return "Não há plantas dos pavimentos neste desenho.";

            // Each plan is taken out of the strip, and then the navigator and layer panel are
            // refreshed.
            foreach (var planta in plantas)
                TirarDaFaixa(planta);
            AtualizarNavegador();
            AtualizarPainelDeCamadas();
            return $"{plantas.Count} planta(s) dos pavimentos removida(s). Ctrl+Z traz de volta.";
        }

        // Reorganizar, or an empty strip, clears any existing plans and builds the strip again.
        // The "reorganized" prefix appears only when plans existed before.
        if (resposta.Keyword == "Reorganizar" || plantas.Count == 0)
        {
            foreach (var planta in plantas)
                TirarDaFaixa(planta);
            var montadas = MontarAFaixa();
            AtualizarNavegador();
            AtualizarPainelDeCamadas();
            return (plantas.Count > 0 ? "Faixa reorganizada: " : "") +
                   $"{montadas} planta(s) de pavimento à direita do prédio, alinhadas entre si. Elas se refazem sozinhas " +
                   "quando o andar muda; PRANCHADOPROJETO põe uma janela em cada uma.";
        }

        // With plans present and Enter pressed, only the views are regenerated, and the message
        // reports whether any changed.
        var refeitas = RegerarVistas();
        return refeitas > 0
            ? $"Faixa dos pavimentos posta em dia ({refeitas} vista(s) refeita(s))."
            : "A faixa dos pavimentos já estava em dia.";
    }

    /// <summary>
    /// Calcula a residência e grava o memorial de cálculo em PDF.
    /// </summary>
    private async Task<string?> MemorialDaCasaCommand(CommandContext ctx)
    {
        // A null calculation result stops the command before any file prompt.
        var resultado = CalcularParaSaidas("MEMORIALCASA");
        if (resultado == null) return "";

        var caminho = await PedirCaminhoParaGravar(ctx, "MEMORIALCASA", "Gravar o memorial de cálculo",
            "Memorial em PDF (*.pdf)|*.pdf", "memorial-estrutura.pdf");
        if (caminho == null) return "";

        // The project name is the document's file name without extension, or "Residência" when the
        // document has no path.
        var obra = string.IsNullOrWhiteSpace(_session?.Document.FilePath)
            ? "Residência"
            : Path.GetFileNameWithoutExtension(_session.Document.FilePath);
        var memorial = NordaVex.Structural.Reporting.MemorialDaResidencia.Montar(resultado, Modelo, obra, "", "");
        // The PDF is written with the four optional arguments passed as null.
        NordaVex.App.Structural.MemorialPdf.Gravar(memorial, caminho, null, null, null, null);
        return $"Memorial gravado em {Path.GetFileName(caminho)} ({memorial.Secoes.Count} seção(ões)).";
    }

    private void EstamparBloco(NordaVex.Structural.Building.BlocoDeArmacao bloco, List<Entity> novas)
    {
        // Each entity of the reinforcement block is stamped through the session and appended to
        // the caller's list, which is modified in place.
        novas.AddRange(bloco.Entidades.Select(e => _session.Estampar<Entity>(e)));
    }

    internal static Point2 MesmoPonto(Point2 p)
    {
        return p;
    }

    private static string SimOuNao(bool valor, IReadOnlyList<string> simNao)
    {
        // The list must hold at least two entries: index 0 is used for true and index 1 for false.
        return valor ? simNao[0] : simNao[1];
    }

    private bool BotaoAparece(BotaoDaFaixa botao)
    {
        // A button shows when it is not menu-only and either some discipline is active or the
        // button is large.
        return !botao.SoNoMenu && (DisciplinaAtiva.HasValue || botao.Grande);
    }
}
