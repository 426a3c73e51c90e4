/*
 * Runs the GALPAO command, which builds a shed (pillars, trusses and purlins) on the current floor
 * of the model. First it asks for four measurements. Then it loops over the sub-options until
 * Enter, and then asks for the corner point while a live outline is drawn as a preview. Every
 * answer is written into the shared `_galpao` settings as soon as it is given, so later prompts,
 * the preview, the builder and the summaries all read the same state, and the next run starts from
 * the last answers. After building, it can add setting-out axes and then shows a reconciliation of
 * the drawing against what the management system computes for the same shed.
 */
using System.Linq;
using SkiaSharp;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Quantities;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.App;

public partial class MainWindow
{
    // ═══ Galpão: o comando GALPAO ═══

    /// <summary>
    /// GALPAO. Pede as medidas e as sub-opções, depois o canto do galpão, e monta pilares, tesouras
    /// e terças no pavimento atual. Com locação ligada desenha também os eixos; no fim mostra a
    /// conferência com a proposta do sistema de gestão.
    /// </summary>
    private void GerarGalpao()
    {
        ExecutarComandoInterativo("GALPAO", async ctx =>
        {
            // When modelling is not possible the command ends with an empty message, before any
            // prompt is shown.
            if (!PodeModelar())
            {
                return "";
            }
            if (!await PerguntarMedidasDoGalpao(ctx))
            {
                return null;
            }
            // The settings are only checked after every prompt, because the prompts are what fill
            // them in. Any problem text found here stops the command before a point is asked for.
            var problema = _galpao.Problema();
            if (problema != null)
            {
                return $"GALPÃO: {problema}";
            }

            // The preview lambda reads `_galpao` each time it draws, so the outline matches the
            // settings just confirmed.
            var onde = await ctx.GetPointAsync(new PointPromptOptions(
                $"GALPÃO {_galpao.LarguraM:0.##} × {_galpao.ComprimentoM:0.##} m: " +
                "canto do galpão (o comprimento corre para a direita)")
            {
                Previa = (canvas, traco, cursor) => PreviaDoGalpao(canvas, traco, cursor),
            });
            if (onde.Status != PromptStatus.OK)
            {
                return null;
            }

            // `feito` is only set inside the lambda passed to `AlterarModelo`. If that lambda does
            // not run, or `Montar` returns null, it stays null and the user is told nothing was
            // created.
            GalpaoResultado? feito = null;
            AlterarModelo("Galpão", () => feito = GalpaoBuilder.Montar(Modelo, Modelo.PavimentoAtual, onde.Point, _ultimaUnidade, _galpao));
            if (feito is null)
            {
                return "GALPÃO: nada foi criado.";
            }
            // The axes are added after the model change, through the session as a separate
            // command. They are not part of the "Galpão" change.
            if (_galpaoComLocacao)
            {
                DesenharLocacao(onde.Point);
            }
            // The reconciliation comes first, then the calculation profiles. The returned message
            // then adds the calculation summary to the counts taken from `feito`.
            MostrarConferenciaDoGalpao(feito);
            MostrarPerfisDoCalculo();
            return $"Galpão de {_galpao.LarguraM:0.##} × {_galpao.ComprimentoM:0.##} m: {feito.Porticos} pórticos a cada " +
                   $"{_galpao.EspacamentoRealM:0.##} m, {feito.Pilares} pilares, {feito.Tesouras} tesouras, {feito.Tercas} terças, " +
                   $"{feito.AreaDeCoberturaM2:0.#} m² de cobertura." + ResumoDoCalculo();
        });
    }

    /// <summary>
    /// As quatro medidas que o comando pede antes de desenhar: o vão, a profundidade, o pé-direito e o
    /// espaçamento. A inclinação, a água e as sub-opções vêm depois, pelo menu de sub-opções.
    /// Cancelar (ESC) em qualquer uma delas desiste do comando todo.
    /// </summary>
    private async Task<bool> PerguntarMedidasDoGalpao(CommandContext ctx)
    {
        // Each answer is stored in `_galpao` right away. Cancelling a later prompt therefore
        // leaves the earlier answers in place for the next run, even though the command is given
        // up.
        var largura = await Medida(ctx, "Largura do galpão (vão da tesoura), em metros", _galpao.LarguraM);
        if (largura is not { } larguraM)
        {
            return false;
        }
        _galpao.LarguraM = larguraM;

        var comprimento = await Medida(ctx, "Comprimento do galpão, em metros", _galpao.ComprimentoM);
        if (comprimento is not { } comprimentoM)
        {
            return false;
        }
        _galpao.ComprimentoM = comprimentoM;

        var peDireito = await Medida(ctx, "Pé-direito (piso ao apoio da tesoura), em metros", _galpao.PeDireitoM);
        if (peDireito is not { } peDireitoM)
        {
            return false;
        }
        _galpao.PeDireitoM = peDireitoM;

        var vao = await Medida(ctx, "Vão entre pórticos, em metros", _galpao.VaoEntrePorticosM);
        if (vao is not { } vaoM)
        {
            return false;
        }
        _galpao.VaoEntrePorticosM = vaoM;
        // The sub-options are only offered once all four measurements have been accepted. Their
        // result decides whether the command goes on.
        return await PerguntarOpcoesDoGalpao(ctx);
    }

    /// <summary>Uma medida do comando; null quando o usuário cancelou.</summary>
    private static async Task<double?> Medida(CommandContext ctx, string pergunta, double atual)
    {
        // The current value is offered both as the suggestion and as the default text, so pressing
        // Enter keeps it.
        var resposta = await ctx.GetDistanceAsync(new DistancePromptOptions($"GALPÃO: {pergunta}")
        {
            Sugestao = atual,
            Padrao = NumeroPt.Texto(atual),
        });
        // Any status other than OK maps to null, which callers treat as "keep the old value" or
        // "give up".
        return resposta.Status == PromptStatus.OK ? resposta.Value : null;
    }

    /// <summary>
    /// Água, inclinação, seção do pilar pré-moldado, telha, piso industrial, estacas, locação, forma e
    /// diagonais da tesoura e o cálculo trazido de fora: as sub-opções do comando, até o Enter.
    /// </summary>
    /// <returns>Falso quando o usuário cancelou, e não quer o galpão.</returns>
    private async Task<bool> PerguntarOpcoesDoGalpao(CommandContext ctx)
    {
        var palavras = new KeywordCollection(
            new Keyword("Aguas", "A"), new Keyword("Inclinacao", "I"), new Keyword("Secao", "S"),
            new Keyword("Telha", "T"), new Keyword("Piso", "P"), new Keyword("Estacas", "E"),
            new Keyword("Locacao", "L"), new Keyword("Forma", "F"), new Keyword("Diagonais", "D"),
            new Keyword("Calculado", "C"));

        // Each keyword changes `_galpao` and then comes back to this prompt, whose text is rebuilt
        // from `ResumoDoGalpao` so the new choice is shown.
        while (true)
        {
            var r = await ctx.GetStringAsync(new StringPromptOptions(
                $"GALPÃO: {ResumoDoGalpao()}. Enter para continuar")
            {
                Palavras = palavras,
                PermiteVazio = true,
            });
            if (r.Status != PromptStatus.Keyword)
            {
                // An empty Enter is allowed and ends the loop with true, as does any other
                // non-keyword result except Cancel.
                return r.Status != PromptStatus.Cancel;
            }
            await AplicarOpcaoDoGalpao(ctx, r.Keyword!);
        }
    }

    /// <summary>Aplica uma sub-opção do comando GALPAO.</summary>
    private async Task AplicarOpcaoDoGalpao(CommandContext ctx, string opcao)
    {
        switch (opcao)
        {
            case "Calculado":
                // This option does not read `_galpao` here; the work is left to its handler.
                TrazerDoRaltaVik();
                break;

            case "Aguas":
                // Toggles between one and two slopes. Any value other than 2, including 1, becomes
                // 2.
                _galpao.Aguas = _galpao.Aguas == 2 ? 1 : 2;
                break;

            case "Inclinacao":
                // If this prompt is cancelled, the slope stays as it was.
                if (await Medida(ctx, "Inclinação da cobertura, em %", _galpao.InclinacaoPercentual) is { } inclinacao)
                {
                    _galpao.InclinacaoPercentual = inclinacao;
                }
                break;

            case "Secao":
                // The allowed sections are exactly the keys of `ErpGalpao.SecoesDePilar`, each
                // offered as its own keyword.
                var secoes = new KeywordCollection(ErpGalpao.SecoesDePilar.Keys
                    .Select(k => new Keyword(k, k)).ToArray());
                var secao = await ctx.GetStringAsync(new StringPromptOptions(
                    "Seção do pilar pré-moldado")
                {
                    Palavras = secoes,
                    Padrao = _galpao.SecaoDoPilar,
                    PermiteVazio = true,
                });
                if (secao.Status == PromptStatus.Keyword)
                {
                    _galpao.SecaoDoPilar = secao.Keyword!;
                }
                else if (secao.Status == PromptStatus.OK && secao.Text.Trim().Length > 0 &&
                         ErpGalpao.SecoesDePilar.ContainsKey(secao.Text.Trim()))
                {
                    _galpao.SecaoDoPilar = secao.Text.Trim().ToUpperInvariant();
                }
                break;

            case "Telha":
                var tipoDaTelha = await ctx.GetStringAsync(new StringPromptOptions("Telha")
                {
                    Palavras = new KeywordCollection(new Keyword("Zincada", "Z"), new Keyword("Eps", "E"), new Keyword("Ceramica", "C")),
                    Padrao = _galpao.Telha.ToString(),
                    PermiteVazio = true,
                });
                if (tipoDaTelha.Status == PromptStatus.Keyword)
                {
                    // Only a keyword answer changes the tile. Any keyword other than Eps or
                    // Ceramica falls back to Zincada.
                    _galpao.Telha = tipoDaTelha.Keyword switch
                    {
                        "Eps" => TelhaDoGalpao.Eps,
                        "Ceramica" => TelhaDoGalpao.Ceramica,
                        _ => TelhaDoGalpao.Zincada,
                    };
                }
                break;

            case "Piso":
                _galpao.ComPisoIndustrial = !_galpao.ComPisoIndustrial;
                break;

            case "Estacas":
                _galpao.ComEstacas = !_galpao.ComEstacas;
                break;

            case "Locacao":
                // This flag lives outside `_galpao`. It affects only whether `DesenharLocacao`
                // runs after building and whether the summary mentions it.
                _galpaoComLocacao = !_galpaoComLocacao;
                break;
            case "Forma":
                if (await PerguntarFormaDaTesoura(ctx, _galpao.ParametrosDaTesoura.Forma) is { } forma)
                {
                    // The diagonal pattern is fixed before the imported truss is discarded. That
                    // way the stored parameters always end with a pattern the new form accepts.
                    _galpao.Tesoura = _galpao.ParametrosDaTesoura with { Forma = forma };
                    AjustarDiagonais();
                    EsquecerTesouraCalculada();
                }
                break;

            case "Diagonais":
                if (await PerguntarDiagonais(ctx, _galpao.ParametrosDaTesoura.Padrao) is { } padrao)
                {
                    // Changing the pattern goes through the same check as changing the form. If
                    // the form does not accept the chosen pattern, it is replaced and the user is
                    // told.
                    _galpao.Tesoura = _galpao.ParametrosDaTesoura with { Padrao = padrao };
                    AjustarDiagonais();
                    EsquecerTesouraCalculada();
                }
                break;
        }
    }

    /// <summary>
    /// Quando a forma escolhida não aceita mais o padrão das diagonais, o padrão passa para o que vale,
    /// e isso é dito na linha de comando em vez de o desenho sair diferente do que foi pedido.
    /// </summary>
    private void AjustarDiagonais()
    {
        var t = _galpao.ParametrosDaTesoura;
        // AlmaCheia skips the compatibility check, so its pattern is always kept as it is.
        if (t.Forma == FormaDaTesoura.AlmaCheia ||
            TrussParameters.PadraoServe(t.Forma, t.Padrao, t.AguasEfetivas))
        {
            return;
        }
        // The fallback depends only on the form: Shed gets Pratt (Automatico doesn't serve it), and
        // every other form gets Automatico.
        var padrao = t.Forma == FormaDaTesoura.Shed ? PadraoDeDiagonais.Pratt : PadraoDeDiagonais.Automatico;
        Registrar($"O padrão {TrussParameters.Nome(t.Padrao)} não se aplica à forma " +
                  $"{TrussParameters.Nome(t.Forma).ToLowerInvariant()}; ficou {TrussParameters.Nome(padrao)}.");
        _galpao.Tesoura = t with { Padrao = padrao };
    }

    /// <summary>
    /// A opção calculada por outro programa do escritório vale para a montagem planejada, não para
    /// uma novidade digitada depois nem para uma montagem viva que ainda será alterada.
    /// </summary>
    private void EsquecerTesouraCalculada()
    {
        // This is called after any change to form or diagonals, because an imported truss and its
        // profiles describe a layout that no longer applies.
        _galpao.TesouraPersonalizada = null;
        _galpao.PerfisDaTesoura = Array.Empty<PerfilDoGrupo>();
    }

    /// <summary>A forma da tesoura: pelo nome, pelos apelidos, ou Enter ficando como está.</summary>
    private static async Task<FormaDaTesoura?> PerguntarFormaDaTesoura(CommandContext ctx, FormaDaTesoura atual)
    {
        // `PalavrasDaForma` holds tuples of keyword name, alias and form. The current form must
        // appear in the list, or `First` throws while the default is being built.
        var r = await ctx.GetStringAsync(new StringPromptOptions("Forma da tesoura")
        {
            Palavras = new KeywordCollection(PalavrasDaForma.Select(p => new Keyword(p.Item1, p.Item2)).ToArray()),
            Padrao = PalavrasDaForma.First(p => p.Item3 == atual).Item1,
            PermiteVazio = true,
        });
        // Enter or any other answer returns null, so the caller keeps the current form.
        return r.Status == PromptStatus.Keyword ? PalavrasDaForma.First(p => p.Item1 == r.Keyword).Item3 : null;
    }

    /// <summary>As diagonais da tesoura: pelo nome, ou Enter ficando como está.</summary>
    private static async Task<PadraoDeDiagonais?> PerguntarDiagonais(CommandContext ctx, PadraoDeDiagonais atual)
    {
        // Same pattern as the form prompt, using `PalavrasDasDiagonais`. The current pattern must
        // be in that list as well.
        var r = await ctx.GetStringAsync(new StringPromptOptions("Diagonais da tesoura")
        {
            Palavras = new KeywordCollection(PalavrasDasDiagonais.Select(p => new Keyword(p.Item1, p.Item2)).ToArray()),
            Padrao = PalavrasDasDiagonais.First(p => p.Item3 == atual).Item1,
            PermiteVazio = true,
        });
        return r.Status == PromptStatus.Keyword ? PalavrasDasDiagonais.First(p => p.Item1 == r.Keyword).Item3 : null;
    }

    /// <summary>O resumo das medidas e sub-opções atuais, para a caixa de comando.</summary>
    private string ResumoDoGalpao()
    {
        // The frame count and real spacing come from `_galpao` itself, so the summary reflects the
        // latest measurements. Setting-out is only mentioned when it is switched on.
        return $"{_galpao.NumeroDePorticos} pórticos a {_galpao.EspacamentoRealM:0.##} m, " +
               $"{_galpao.Aguas} água(s) a {_galpao.InclinacaoPercentual:0.#}%, " +
               $"pilar {_galpao.SecaoDoPilar}, telha {_galpao.Telha.ToString().ToLowerInvariant()}" +
               $"{(_galpao.ComPisoIndustrial ? ", com piso" : ", sem piso")}" +
               $"{(_galpao.ComEstacas ? ", com estacas" : ", sem estacas")}" +
               $"{(_galpaoComLocacao ? ", com locação" : "")}" +
               $", tesoura {DescricaoDaTesoura()}";
    }

    /// <summary>Os eixos de locação do galpão a partir do canto escolhido, acrescentados como um só comando.</summary>
    private void DesenharLocacao(Point2 origem)
    {
        // Without an open session nothing is drawn. The model change made just before is kept
        // either way.
        if (_session is not null)
        {
            var eixos = GalpaoBuilder.Locacao(_session.Document, origem, _galpao, _ultimaUnidade, _ultimaAlturaCota,
                _session.Document.DimensionStyles.Atual);
            // No command is run when the builder returns no axes.
            if (eixos.Count > 0)
            {
                _session.Run(new AddEntitiesCommand(eixos, "Eixos de locação", false));
            }
        }
    }

    /// <summary>
    /// Concilia o desenho recém-feito com o que o sistema de gestão calcula do mesmo galpão e mostra
    /// linha a linha. Galpão geminado, com platibanda ou com puxado fica de fora: a proposta não os tem.
    /// </summary>
    private void MostrarConferenciaDoGalpao(GalpaoResultado feito)
    {
        if (Modelo is null)
        {
            return;
        }
        // These three variants are left out because the proposal has nothing to compare them with.
        if (feito.Parametros.Geminado || feito.Parametros.PlatibandaM > 0 || feito.Parametros.Puxado is not null)
        {
            Registrar("Conferência com a proposta do sistema de gestão: não se aplica — a " +
                      "proposta não tem galpão geminado, platibanda nem puxado. Use QUANTIMODELO " +
                      "para o orçamento do que foi desenhado.");
            return;
        }

        // The drawing's quantities are taken from the whole model as it is after the build, not
        // only from what `feito` reports.
        var feitoNoDesenho = ModelTakeoff.Levantar(Modelo, _ultimaUnidade, null);
        var linhas = ErpGalpao.Conferir(feito.Parametros, feitoNoDesenho);
        var relatorio = new System.Text.StringBuilder();
        relatorio.AppendLine("GALPÃO — CONFERÊNCIA COM A PROPOSTA DO SISTEMA DE GESTÃO");
        relatorio.AppendLine(new string('=', 92));
        relatorio.AppendLine();
        relatorio.AppendLine($"{feito.Parametros.LarguraM:0.##} × {feito.Parametros.ComprimentoM:0.##} m, " +
                             $"pé-direito {feito.Parametros.PeDireitoM:0.##} m, " +
                             $"{feito.Porticos} pórticos a cada {feito.Parametros.EspacamentoRealM:0.##} m.");
        relatorio.AppendLine($"Tesoura: {feito.TipoDaTesoura.Nome}. Pilar: {feito.TipoDoPilar.Nome}.");
        relatorio.AppendLine($"Cumeeira a {feito.AlturaDaCumeeiraM:0.00} m do piso, {feito.CumeeiraM:0.##} m de comprimento.");
        relatorio.AppendLine();
        // The columns take 24 + 12 + 12 + 6 + 8 characters plus four spaces, which is 66 in all.
        // The 92-character rules are wider than the table.
        relatorio.AppendLine($"{"ITEM",-24} {"PROPOSTA",12} {"DESENHO",12} {"UN",-6} {"CONFERE",-8}");
        relatorio.AppendLine(new string('-', 92));
        var observacoes = new List<string>();
        foreach (var linha in linhas)
        {
            // Lines that cannot be compared show a dash rather than yes or no.
            var confere = !linha.Comparavel ? "—" : (linha.Bate ? "sim" : "NÃO");
            // The item name is shortened to 24 characters so the numeric columns stay aligned.
            relatorio.AppendLine($"{Encurtar(linha.Assunto, 24),-24} " +
                                 $"{MeasurementUnits.Formatar(linha.QuantidadeErp),12} " +
                                 $"{MeasurementUnits.Formatar(linha.QuantidadeFlex),12} " +
                                 $"{linha.Unidade,-6} {confere,-8}");
            if (linha.Observacao is not null)
            {
                observacoes.Add($"· {linha.Assunto}: {linha.Observacao}.");
            }
        }
        relatorio.AppendLine(new string('-', 92));
        relatorio.AppendLine();
        // The count covers every line whose `Bate` is false, not only the comparable ones.
        var divergencias = linhas.Count(l => !l.Bate);
        relatorio.AppendLine(divergencias == 0
            ? "Todas as linhas comparáveis batem: o desenho e a proposta falam do mesmo galpão."
            : $"{divergencias} linha(s) não batem — veja as observações abaixo antes de tratar " +
              "como defeito.");
        if (observacoes.Count > 0)
        {
            relatorio.AppendLine();
            foreach (var observacao in observacoes)
            {
                relatorio.AppendLine(observacao);
            }
        }
        relatorio.AppendLine();
        relatorio.AppendLine("O que é diferença esperada, e não erro:");
        relatorio.AppendLine("· Na proposta, a quantidade de pilares e a área de piso são digitadas; aqui elas saem do desenho.");
        relatorio.AppendLine("· A proposta calcula a cobertura sempre a 10% de inclinação, quaisquer que sejam as águas.");
        relatorio.AppendLine("· Lá a estrutura metálica é paga por m² (fornecimento + montagem); aqui a tesoura é peça, com o preço do vão, mais o terçamento por m². A área tem de bater; o número de peças é conferência.");
        relatorio.AppendLine("· São dois espaços de código: pit0…cob4 é o template da proposta, e o desenho usa os ids das composições. O de-para é por significado.");
        relatorio.AppendLine();
        relatorio.AppendLine("Agora vale rodar QUANTIMODELO (QM) para o orçamento com preço, 3D para ver o volume, e " +
                             "CORTE / ELEVACAO / PRANCHADOPROJETO para as vistas.");
        // In line-command mode, only a one-sentence verdict is logged and the built report is not
        // shown. Otherwise the full report opens in a dialog.
        if (RodandoLinhas)
        {
            Registrar(divergencias == 0
                ? "Galpão: a conferência com a proposta bate em todas as linhas."
                : $"Galpão: {divergencias} linha(s) da conferência não batem — rode QUANTIMODELO " +
                  "para ver o levantamento.");
        }
        else
        {
            Dialogos.Relatorio(this, "Galpão — conferência",
                relatorio.ToString(),
                TomDoAviso.Informacao, false, "Continuar", "Cancelar");
        }
    }
    /// <summary>
    /// Draws the preview outline from the corner: the length runs along +X and the width along +Y,
    /// both in drawing units. A frame line is drawn at each bay boundary, from i = 0 to
    /// `NumeroDeBaias`, so 4 bays give 5 lines, including both ends. With two slopes, a ridge line
    /// is added at half the width. For example, with 1000 units per metre, a 30 × 12 m shed spans
    /// 30000 × 12000 units. The path is detached once built and disposed after the single draw.
    /// </summary>
    private void PreviaDoGalpao(SKCanvas canvas, SKPaint traco, Point2 canto)
    {
        var upm = UnidadesPorMetro;
        var comprimento = _galpao.ComprimentoM * upm;
        var largura = _galpao.LarguraM * upm;
        var retangulo = new SKPathBuilder();
        retangulo.MoveTo((float)canto.X, (float)canto.Y);
        retangulo.LineTo((float)(canto.X + comprimento), (float)canto.Y);
        retangulo.LineTo((float)(canto.X + comprimento), (float)(canto.Y + largura));
        retangulo.LineTo((float)canto.X, (float)(canto.Y + largura));
        retangulo.Close();
        var espacamento = _galpao.EspacamentoRealM * upm;
        for (var i = 0; i <= _galpao.NumeroDeBaias; i++)
        {
            var x = (float)(canto.X + i * espacamento);
            retangulo.MoveTo(x, (float)canto.Y);
            retangulo.LineTo(x, (float)(canto.Y + largura));
        }
        if (_galpao.Aguas >= 2)
        {
            var y = (float)(canto.Y + largura / 2);
            retangulo.MoveTo((float)canto.X, y);
            retangulo.LineTo((float)(canto.X + comprimento), y);
        }
        using var contorno = retangulo.Detach();
        canvas.DrawPath(contorno, traco);
    }

}
