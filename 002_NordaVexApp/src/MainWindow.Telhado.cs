/*
 * Runs the TELHADO command, which either takes a roof already in the selection or collects a new
 * outline corner by corner. In both cases it then hands the roof to EscolherAguas, where clicks
 * and keywords set a slope per edge and a slope of zero means that edge sheds no water. The chosen
 * slopes are written back in one AlterarModelo step, which also adds a new roof to the model.
 * _ultimaInclinacao is shared across calls: it seeds new edges and suggestions, and the Inclinação
 * keyword updates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.App.Documents;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Quantities;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow
{
    /// <summary>Desnível do protótipo da laje.</summary>
    private double UltimoDesnivel { get => ProtoDaLaje.DesnivelM; set => ProtoDaLaje.DesnivelM = value; }

    /// <summary>Telhado pelo contorno: se a seleção já tem um telhado, só troca as águas dele; senão
    /// pede os cantos e depois quais arestas dão água.</summary>
    private void DesenharTelhado() => ExecutarComandoInterativo("TELHADO", async ctx =>
    {
        if (!PodeModelar() || Modelo == null) return "";
        // A selected covering, if any, is edited in place instead of drawing a new one.
        var existente = ElementosDaSelecao().OfType<AreaElement>()
            .FirstOrDefault(a => a.Tipo.Especie == ElementKind.Cobertura);
        if (existente != null) return await EscolherAguas(ctx, existente, jaExiste: true);
        var tipo = TipoDe(ElementKind.Cobertura);

        var contorno = new List<Point2>();
        var opcoes = new KeywordCollection(new Keyword("Tipo", "T"), new Keyword("Desfazer", "D"));
        while (true)
        {
            // After the first corner the last one becomes the base point, so the prompt draws from
            // it.
            var pt = await ctx.GetPointAsync(new PointPromptOptions(
                contorno.Count == 0 ? $"TELHADO ({tipo.Nome}): primeiro canto" : "TELHADO: próximo canto (Enter fecha o contorno)")
            {
                Palavras = opcoes,
                BasePoint = contorno.Count > 0 ? contorno[^1] : null,
                Previa = (canvas, traco, cursor) =>
                {
                    PreviaDoContorno(canvas, traco, contorno, cursor);
                },
            });
            if (pt.Status == PromptStatus.Keyword)
            {
                // After the type is chosen it is read again so later prompts and the new element
                // use it. Desfazer with no corners does nothing.
                if (pt.Keyword == "Tipo") { EscolherTipo(ElementKind.Cobertura); tipo = TipoDe(ElementKind.Cobertura); }
                else if (contorno.Count > 0) contorno.RemoveAt(contorno.Count - 1);
                continue;
            }
            // Enter closes the outline only once it has at least three corners. With fewer, the None
            // status falls through to the check below.
            if (pt.Status == PromptStatus.None && contorno.Count >= 3) break;
            // Any other non-OK status, such as a cancel, still keeps an outline of three or more
            // corners and goes on to the slopes.
            if (pt.Status != PromptStatus.OK)
            {
                if (contorno.Count >= 3) break;
                return "Um telhado precisa de pelo menos três cantos.";
            }
            contorno.Add(pt.Point);
        }

        var telhado = new AreaElement { Tipo = tipo };
        telhado.Contorno.AddRange(contorno);
        // Each edge starts with the last slope, so a new roof begins with water on every side.
        for (int i = 0; i < contorno.Count; i++) telhado.InclinacoesPorAresta.Add(_ultimaInclinacao);
        return await EscolherAguas(ctx, telhado, jaExiste: false);
    });

    private async System.Threading.Tasks.Task<string> EscolherAguas(CommandContext ctx, AreaElement telhado, bool jaExiste)
    {
        var inclinacoes = telhado.InclinacoesEfetivas();
        var opcoes = new KeywordCollection(new Keyword("Todas", "T"), new Keyword("Nenhuma", "N"),
            new Keyword("Inclinação", "I"), new Keyword("Aresta", "A"));
        while (true)
        {
            // Slopes above 1e-6 count as edges with water, which keeps rounding leftovers from
            // counting as slopes.
            int aguas = inclinacoes.Count(i => i > 1e-6);
            var pt = await ctx.GetPointAsync(new PointPromptOptions(
                $"Clique nas arestas que dão água ({aguas} de {inclinacoes.Count}, " +
                $"a {NumeroPt.Texto(_ultimaInclinacao)}%) — Enter conclui")
            {
                Palavras = opcoes,
                Previa = (canvas, traco, _) =>
                {
                    PreviaDoTelhado(canvas, traco, telhado.Contorno, inclinacoes);
                },
            });
            if (pt.Status == PromptStatus.Keyword)
            {
                if (pt.Keyword == "Todas") for (int i = 0; i < inclinacoes.Count; i++) inclinacoes[i] = _ultimaInclinacao;
                else if (pt.Keyword == "Nenhuma") for (int i = 0; i < inclinacoes.Count; i++) inclinacoes[i] = 0;
                else if (pt.Keyword == "Inclinação")
                {
                    var inc = await PerguntarInclinacao(ctx, _ultimaInclinacao);
                    // A cancelled slope prompt leaves every edge as it was.
                    if (inc == null) continue;
                    _ultimaInclinacao = inc.Value;
                    for (int i = 0; i < inclinacoes.Count; i++)
                        if (inclinacoes[i] > 1e-6) inclinacoes[i] = inc.Value;   // só muda as que já davam água
                }
                else if (pt.Keyword == "Aresta")
                {
                    // Uma aresta só, com a inclinação própria dela.
                    var ponto = await ctx.GetPointAsync(new PointPromptOptions("Clique na aresta que vai mudar de inclinação")
                    {
                        Previa = (canvas, traco, _) =>
                        {
                            PreviaDoTelhado(canvas, traco, telhado.Contorno, inclinacoes);
                        },
                    });
                    if (ponto.Status == PromptStatus.OK)
                    {
                        int qual = ArestaMaisProxima(telhado.Contorno, ponto.Point);
                        if (qual >= 0)
                        {
                            // An edge with water offers its own slope; a flat edge offers the last
                            // one. This path does not change _ultimaInclinacao.
                            var nova = await PerguntarInclinacao(ctx, inclinacoes[qual] > 1e-6 ? inclinacoes[qual] : _ultimaInclinacao);
                            if (nova != null) inclinacoes[qual] = nova.Value;
                        }
                    }
                }
            }
            else if (pt.Status == PromptStatus.None || pt.Status != PromptStatus.OK)
            {
                // Any status that is neither a keyword nor a point ends the loop, and the slopes
                // chosen so far are still committed.
                break;
            }
            else
            {
                // Clique numa aresta: liga ou desliga a água dela.
                int idx = ArestaMaisProxima(telhado.Contorno, pt.Point);
                if (idx < 0) { InfoText.Text = "Clique mais perto de uma aresta do contorno."; continue; }
                // A click switches the edge between flat and the last slope, so clicking the same
                // edge twice restores it.
                inclinacoes[idx] = inclinacoes[idx] > 1e-6 ? 0.0 : _ultimaInclinacao;
            }
        }

        var alvo = telhado;
        // The list is copied so the model change uses the slopes as they stand now.
        var escolhidas = inclinacoes.ToList();
        AlterarModelo(jaExiste ? "Águas do telhado" : "Telhado", () =>
        {
            alvo.InclinacoesPorAresta.Clear();
            alvo.InclinacoesPorAresta.AddRange(escolhidas);
            // A primeira aresta com água dá a inclinação do telhado.
            alvo.InclinacaoPercentual = escolhidas.FirstOrDefault(i => i > 1e-6);
            // Only a new roof is added; an existing one is already in the model.
            if (!jaExiste) Modelo.Acrescentar(alvo);
        });

        // No water-shedding faces from RoofBuilder means every edge ended up flat.
        int aguasFeitas = RoofBuilder.Aguas(telhado.Contorno, escolhidas).Count;
        // The plan area is converted to square metres from the last unit used.
        var area = MeasurementUnits.ParaMetrosQuadrados(telhado.AreaEmPlanta, _ultimaUnidade);
        return aguasFeitas == 0
            ? $"Cobertura plana: {MeasurementUnits.Formatar(area)} m²."
            : $"Telhado de {aguasFeitas} água(s): {MeasurementUnits.Formatar(area)} m² em planta, " +
              $"{MeasurementUnits.Formatar(area * telhado.FatorDeInclinacao)} m² de telha.";
    }

    /// <summary>Inclinação em % (Enter = a última usada). Devolve null se for cancelada.</summary>
    private async System.Threading.Tasks.Task<double?> PerguntarInclinacao(CommandContext ctx, double sugestao)
    {
        var inc = await ctx.GetDistanceAsync(new DistancePromptOptions("Inclinação em % (30 é o telhado cerâmico comum)")
        { Sugestao = sugestao, Padrao = NumeroPt.Texto(sugestao) });
        // Negative answers become 0, which makes an edge flat; a cancel returns null.
        return inc.Status == PromptStatus.OK ? Math.Max(0.0, inc.Value) : null;
    }

    /// <summary>Índice da aresta do contorno mais perto do ponto (distância ao segmento), ou -1 se
    /// nenhuma estiver dentro da tolerância de clique.</summary>
    private int ArestaMaisProxima(List<Point2> contorno, Point2 ponto)
    {
        int melhor = -1;
        double melhorDistancia = double.MaxValue;
        for (int i = 0; i < contorno.Count; i++)
        {
            // The modulo pairs the last corner with the first; with four corners, edge 3 runs from
            // corner 3 to corner 0.
            double d = NordaVex.Core.Geometry.GeometryUtils.DistanceToSegment(ponto, contorno[i], contorno[(i + 1) % contorno.Count]);
            // The strict comparison keeps the first edge found when two are equally close.
            if (d < melhorDistancia) { melhorDistancia = d; melhor = i; }
        }
        // Seis vezes a tolerância de clique da sessão.
        var tol = (_session?.ToleranciaDeClique ?? 0) * 6;
        return melhorDistancia <= tol ? melhor : -1;
    }
}
