/*
 * Builds the results summary for a calculated shed and the fire-and-durability tab of the
 * structural window. The summary shows a pass/fail banner, utilization, steel and cost, drift and
 * deflection, one chip per existing part and the five most loaded frame bars. After it come the
 * changes since the previous calculation and, only when something fails, correction suggestions.
 * Suggestions are tested by TestarSugestoes on a background task and cached in _sugestoes and
 * _sugestoesDe by reference to the calculation, then redrawn by re-showing the results stage. Both
 * views read shared window state such as _calculado, _calculoAnterior, _desatualizado and _etapa.
 */
using System;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;
using NordaVex.Structural.Sections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static NordaVex.Structural.Building.GalpaoEstrutural;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Reporting;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural : Window
{
    /// <summary>
    /// Appends one bordered box to Formulario, then the change list, then the suggestions only when
    /// the shed fails. The single Passa flag picks the colour for both the headline and the thick
    /// left border.
    /// </summary>
    private void MontarPainelDeResumo(GalpaoCalculado c)
    {
        var passa = c.Passa;
        var verde = Color.FromRgb(46, 158, 91);
        var vermelho = Color.FromRgb(214, 69, 69);

        var caixa = new StackPanel();
        caixa.Children.Add(new TextBlock
        {
            Text = passa ? "✓  PASSA EM TODAS AS VERIFICAÇÕES" : "✗  HÁ VERIFICAÇÕES QUE NÃO PASSAM",
            FontWeight = FontWeights.Bold, FontSize = 15,
            Foreground = new SolidColorBrush(passa ? verde : vermelho)
        });
        // The budget is computed once here. Cost per m² divides by Math.Max(area, 1e-9), so a zero
        // plan area gives a huge figure instead of a division by zero. For example, R$ 500,000
        // over 20 m × 50 m = 1,000 m² shows R$ 500/m². When no item has a price, the cost is
        // replaced by a note. Otherwise any unpriced items are counted after the total.
        var orc = Orcamento.Calcular(c, _custos);
        var areaT = c.Projeto.LarguraM * c.Projeto.ComprimentoM;
        caixa.Children.Add(TextoDoResumo($"Aproveitamento máximo {c.Aproveitamento:P0}  ·  " +
                                  $"aço {c.MassaDeAco:N0} kg ({c.ConsumoPorM2:N1} kg/m²)  ·  " +
                                  (orc.TudoSemPreco ? "custo: sem preços na tabela de custos" :
                                      $"custo direto R$ {orc.Total:N0} (R$ {orc.Total / Math.Max(areaT, 1e-9):N0}/m²)" +
                                      (orc.SemPreco.Count > 0 ? $", {orc.SemPreco.Count} item(ns) sem preço" : "")), true));
        // Solicitante and Resistente are in metres and are multiplied by 1000 for millimetres, so
        // 0.0234 m shows as 23.4 mm. The 3D critical load factor is appended only when
        // EspacialAtual returns an analysis.
        caixa.Children.Add(TextoDoResumo($"Topo do pilar {c.DeslocamentoDoTopo.Solicitante*1000:0.#} mm de {c.DeslocamentoDoTopo.Resistente*1000:0.#}  ·  " +
                                  $"flecha da tesoura {c.FlechaDaTesoura.Solicitante*1000:0.#} mm de {c.FlechaDaTesoura.Resistente*1000:0.#}" +
                                  (EspacialAtual() is { } esp ? $"  ·  fator de carga crítica {esp.FatorDeFlambagem:0.0} (3D)" : ""), true));

        // Uma fileira que diz, parte por parte, se o galpão passa — e só as que este
        // galpão tem.
        var fileira = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Only parts with Existe set get a chip. Each chip shows a tick or cross, the label from
        // NomeDaParte and the utilization formatted with P0, so 0.87 shows as 87 percent.
        foreach (var p in ResumoDoResultado.Partes(c).Where(p => p.Existe))
        {
            var pastilha = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 6, 4),
                BorderBrush = new SolidColorBrush(p.Passa ? verde : vermelho),
                Child = new TextBlock { Text = $"{(p.Passa ? "✓" : "✗")} {NomeDaParte(p.Parte)} {p.Aproveitamento:P0}" }
            };
            ((TextBlock)pastilha.Child).SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
            fileira.Children.Add(pastilha);
        }
        caixa.Children.Add(fileira);

        caixa.Children.Add(TextoDoResumo("As barras do pórtico mais carregadas (clique para ver a conta):", false));
        var barras = new WrapPanel();
        // Up to five bars come from PioresBarras. Each button's tooltip carries the profile and
        // the governing check. Failing bars get red text.
        foreach (var b in ResumoDoResultado.PioresBarras(c, 5))
        {
            var bt = new Button { Content = $"{b.Grupo} {b.Id} — {b.Aproveitamento:P0}", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 2, 6, 2), ToolTip = $"{b.Perfil}; manda: {b.Governa}" };
            if (!b.Passa) bt.Foreground = new SolidColorBrush(vermelho);
            var idDaBarra = b.Id;
            // The id is copied into a local before the handler captures it, so clicking selects
            // this button's bar through EscolherBarra.
            bt.Click += (_, _) => EscolherBarra(idDaBarra);
            barras.Children.Add(bt);
        }
        caixa.Children.Add(barras);

        var bordaR = new Border
        {
            BorderThickness = new Thickness(4, 1, 1, 1), BorderBrush = new SolidColorBrush(passa ? verde : vermelho),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12),
            Child = caixa
        };
        // A resource reference rather than a fixed brush, so the background follows the window's
        // resources if they change.
        bordaR.SetResourceReference(Border.BackgroundProperty, "FundoDoPainel");
        Formulario.Children.Add(bordaR);

        // The change list and suggestions go to Formulario after the box, so they appear below it.
        MontarOQueMudou(c);
        if (!passa) MontarSugestoes(c);
    }

    /// <summary>
    /// Wrapped text block whose foreground comes from the TextoNormal or TextoApagado resource,
    /// chosen by the flag.
    /// </summary>
    private TextBlock TextoDoResumo(string texto, bool normal)
    {
        var t = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, normal ? "TextoNormal" : "TextoApagado");
        return t;
    }


    /// <summary>
    /// Display labels for the shed parts. Any value not listed falls back to the enum's own name.
    /// </summary>
    internal static string NomeDaParte(ParteDoGalpao p) => p switch
    {
        ParteDoGalpao.Estrutura => "Tesoura e terças",
        ParteDoGalpao.PilarEFundacao => "Pilar e fundação",
        ParteDoGalpao.PonteRolante => "Ponte rolante",
        ParteDoGalpao.Mezanino => "Mezanino",
        ParteDoGalpao.Ligacoes => "Ligações",
        ParteDoGalpao.Seguranca => "Incêndio e durabilidade",
        _ => p.ToString()
    };

    /// <summary>
    /// Compares the current calculation with _calculoAnterior and writes a heading plus a line of
    /// steel and cost deltas and one bullet per reported difference.
    /// </summary>
    private void MontarOQueMudou(GalpaoCalculado c)
    {
        // Writes an explicit sign with the Unicode minus and the magnitude in the Pt culture, so
        // −1234.4 with N0 gives "−1.234".
        string Sinal(double v, string fmt) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString(fmt, Pt);
        // With no previous calculation there is nothing to compare, so nothing is added.
        if (_calculoAnterior is not { } anterior) return;
        var diferencas = ResumoDoResultado.OQueMudou(anterior, c);
        var deltaAco = c.MassaDeAco - anterior.MassaDeAco;
        // Both budgets use the current _custos, so the delta reflects design changes, not
        // price-table changes.
        var deltaCusto = Orcamento.Calcular(c, _custos).Total - Orcamento.Calcular(anterior, _custos).Total;
        // A steel change under 0.5 kg would round to 0 with N0. With no listed differences either,
        // the section is skipped even if the cost moved.
        if (diferencas.Count == 0 && Math.Abs(deltaAco) < 0.5) return;
        Subtitulo("O que mudou desde o cálculo anterior");
        Explicacao($"Aço {Sinal(deltaAco, "N0")} kg  ·  custo direto {Sinal(deltaCusto, "N0")} R$" +
                   (diferencas.Count > 0 ? "\n" + string.Join("\n", diferencas.Select(m => "• " + m)) : ""));
    }


    /// <summary>
    /// Has three outcomes: no candidates gives advice only; candidates not yet tested for this
    /// calculation give a list and a test button; tested candidates give the passing ones with cost
    /// and an adopt button, then the names of those that fail.
    /// </summary>
    private void MontarSugestoes(GalpaoCalculado c)
    {
        Subtitulo("Como resolver");
        var candidatas = SugestoesDeCorrecao.Candidatas(c);
        if (candidatas.Count == 0)
        {
            Explicacao("O programa não tem uma mudança de projeto para testar aqui: veja a verificação que reprova (a barra vermelha no desenho, ou a tabela abaixo) e o aviso dela.");
            return;
        }
        // Cached results count only for the exact same calculation object. Any new calculation,
        // even an identical one, drops back to the untested list.
        var testadas = ReferenceEquals(_sugestoesDe, c) ? _sugestoes : null;
        if (testadas is null)
        {
            Explicacao("Mudanças que costumam resolver o que reprova — o programa calcula cada uma de verdade e mostra só as que passam, com o custo:\n" +
                       string.Join("\n", candidatas.Select(s => "• " + s.Descricao + " — " + s.Porque)));
            // The label reads "Testando…" while a run is active, and clicks are ignored then. The
            // task is discarded because TestarSugestoes reports its own errors in the status bar.
            Botao(_sugestoesRodando is null ? "Testar as sugestões" : "Testando…",
                () => { if (_sugestoesRodando is null) _ = TestarSugestoes(); },
                "calcula e orça cada sugestão (alguns segundos)");
            return;
        }
        var deCusto = Orcamento.Calcular(c, _custos).Total;
        var que = testadas.Where(s => s.Passa).ToList();
        if (que.Count == 0)
            Explicacao("Nenhuma das mudanças testadas resolve sozinha. Combine-as, ou veja a verificação que reprova.");
        foreach (var s in que)
        {
            var linha = new WrapPanel();
            // The difference is against the current design's cost. For example, 480,000 now and
            // 495,000 with the suggestion shows "+R$ 15,000".
            var delta = s.Custo - deCusto;
            Explicacao($"✓ {s.Sugestao.Descricao}: passa, R$ {s.Custo:N0} ({(delta >= 0 ? "+" : "−")}R$ {Math.Abs(delta):N0}), {s.MassaKg:N0} kg", linha);
            Botao("Usar esta", () => UsarSugestao(s), "leva a mudança ao projeto, já calculada", linha);
            Formulario.Children.Add(linha);
        }
        // Failing suggestions are listed by description only, so the user can combine them.
        if (testadas.Count - que.Count > 0)
            Explicacao("Não resolvem sozinhas: " + string.Join("; ", testadas.Where(s => !s.Passa).Select(s => s.Sugestao.Descricao)) + ".");
    }

    /// Os cálculos das sugestões rodam num fio e o rótulo mostra "n de N" enquanto
    /// isso — são vários segundos, que ficariam sem dizer se o programa parou.
    private async System.Threading.Tasks.Task TestarSugestoes()
    {
        // Runs only when a calculation exists, it is not outdated and no run is in progress.
        // _sugestoesRodando doubles as the in-progress marker.
        if (_calculado is not { } c || _desatualizado || _sugestoesRodando != null) return;
        _sugestoesRodando = new System.Threading.CancellationTokenSource();
        var cancelar = _sugestoesRodando.Token;
        // The cost table is captured before the task starts, so the background work uses the table
        // as it was at start.
        var custos = _custos;
        var total = SugestoesDeCorrecao.Candidatas(c).Count;
        // Progress<T> posts to the context it was created on, here the UI thread, so the handler
        // can update StatusText directly.
        var progresso = new Progress<int>(n => StatusText.Text = $"Testando as sugestões: {n} de {total}…");
        // Once _sugestoesRodando is set, re-showing the results stage redraws the test button as
        // "Testando…".
        if (_etapa == EtapaDoCalculo.Resultados) Adiar(() => MostrarEtapa(EtapaDoCalculo.Resultados));
        try
        {
            var testadas = await System.Threading.Tasks.Task.Run(() => SugestoesDeCorrecao.Testar(c, custos, progresso, cancelar));
            // When the user recalculated meanwhile, the results belong to a stale calculation and
            // are thrown away.
            if (!ReferenceEquals(c, _calculado)) return;
            _sugestoes = testadas;
            _sugestoesDe = c;
            StatusText.Text = $"Sugestões testadas: {testadas.Count(s => s.Passa)} de {testadas.Count} resolvem.";
        }
        catch (Exception ex) { StatusText.Text = "As sugestões falharam: " + ex.Message; }
        finally
        {
            // Clearing the marker in finally lets a new run start after success, failure or a
            // discarded result. The stage is then redrawn to show the results or restore the
            // button.
            _sugestoesRodando = null;
            if (_etapa == EtapaDoCalculo.Resultados) MostrarEtapa(EtapaDoCalculo.Resultados);
        }
    }

    /// <summary>
    /// Adopts the project and the calculation already done during testing, so no new calculation is
    /// needed. A suggestion without a calculation is ignored.
    /// </summary>
    private void UsarSugestao(SugestaoTestada s)
    {
        if (s.Calculado is null) return;
        _projeto = s.Sugestao.Projeto;
        // _editor and _previa are cleared because they were built from the replaced project.
        _editor = null;
        _previa = null;
        AdotarCalculo(s.Calculado, s.Sugestao.Projeto);
        StatusText.Text = "Sugestão adotada: " + s.Sugestao.Descricao + ". Ctrl+Z volta ao projeto de antes.";
        MostrarEtapa(EtapaDoCalculo.Resultados);
    }

    /// <summary>
    /// Builds the safety tab from the current project. Each control routes its change through a
    /// FormularioDeSeguranca handler. After the form, the checks of the last calculation are shown,
    /// if there is one.
    /// </summary>
    private void MontarSeguranca()
    {
        Titulo("Incêndio e durabilidade");
        Subtitulo("Durabilidade");
        Explicacao("A classe de agressividade do ambiente decide o concreto mínimo, a relação água/cimento e o cobrimento das peças (NBR 6118, tabelas 7.1 e 7.2). A fábrica com controle rigoroso reduz 5 mm (Δc = 5 mm), e com concreto fck ≥ 40 e a/c ≤ 0,45 mais 5 mm (NBR 9062, 9.2.1.1). O mezanino, que fica dentro, tem a classe dele.");
        var d = _projeto.Durabilidade;
        var seg = new FormularioDeSeguranca { janela = this, mz = _projeto.Mezanino };
        Escolha("Classe de agressividade", Enum.GetValues<ClasseDeAgressividade>(), d.Classe,
            c => c switch { ClasseDeAgressividade.I => "I — fraca (rural)", ClasseDeAgressividade.II => "II — moderada (urbana)", ClasseDeAgressividade.III => "III — forte (marinha, industrial)", _ => "IV — muito forte (industrial química, respingos de maré)" },
            seg.EscolherClasse, "do ambiente do galpão (NBR 6118, tabela 6.1)", 340);
        Escolha("Quem garante o cobrimento", Enum.GetValues<ControleDoCobrimento>(), d.Controle,
            c => c == ControleDoCobrimento.Fabrica ? "A fábrica, com controle rigoroso (Δc = 5 mm)" : "Obra corrente (Δc = 10 mm)",
            seg.EscolherControle, "Δc = 5 mm tem de estar escrito nos desenhos — as pranchas escrevem", 340);
        Marcar("Concreto de fábrica com a/c ≤ 0,45 (reduz mais 5 mm nas peças com fck ≥ 40)", d.AguaCimentoAte045,
            seg.DefinirAguaCimento, "NBR 9062:2017, 9.2.1.1.2 — vale só com o controle de fábrica");
        // This cover is computed live from the form's current settings, not taken from the last
        // calculation, so it updates without recalculating.
        var cobPilar = Durabilidade.Cobrimento(d, PecaDeConcreto.PilarOuViga, _projeto.ConcretoDoPilar);
        Explicacao($"Pilar ({_projeto.ConcretoDoPilar.Nome}): cobrimento {cobPilar.Milimetros:0} mm — {cobPilar.Conta}. " +
                   $"Concreto mínimo C{Durabilidade.FckMinimoMpa(d.Classe, false):0}, a/c ≤ {Durabilidade.AguaCimentoMaxima(d.Classe, false):0.00}.");

        Subtitulo("Segurança contra incêndio");
        Explicacao("O TRRF sai da ocupação, da área e da altura pela NBR 14432 (Tabela A), com as isenções e reduções da Instrução Técnica 08 do Corpo de Bombeiros de São Paulo. A edificação térrea de indústria ou depósito com carga de incêndio até 1.200 MJ/m² é isenta. Se o regulamento do seu estado pedir outro valor, informe o TRRF.");
        var inc = _projeto.Incendio;
        // The checkbox reflects whether the project has an Incendio object. The fire fields below
        // exist only when it does.
        Marcar("Verificar a segurança contra incêndio", inc is not null, seg.LigarIncendio, "desmarcado: o memorial diz que não foi verificada");
        if (inc is not null)
        {
            Escolha("Ocupação (divisão)", Enum.GetValues<DivisaoDeOcupacao>(), inc.Divisao, Trrf.Nome, seg.EscolherDivisao, "a do regulamento do estado (grupos I e J)", 320);
            // 0 is shown for a missing load, since the field reads null as 0.
            Numero("Carga de incêndio (MJ/m²) — 0: não informada", inc.CargaDeIncendioMJm2 ?? 0, seg.DefinirCargaDeIncendio, "pela IT 14 (carga de incêndio específica)");
            Marcar("Chuveiros automáticos", inc.Chuveiros, seg.DefinirChuveiros);
            Marcar("Duas fachadas de acesso de viaturas (≥ 50% do perímetro)", inc.FachadasDeAcesso, seg.DefinirFachadasDeAcesso, "com área até 5.000 m²: −30 min (A.2.5)");
            Marcar("Lateralmente aberta", inc.LateralmenteAberto, seg.DefinirLateralmenteAberto);
            Marcar("A cobertura é isenta (não é piso nem rota de fuga, e o colapso dela não derruba as paredes)", inc.CoberturaIsenta, seg.DefinirCoberturaIsenta, "IT 08, A.2.4");
            Numero("TRRF do regulamento local (min) — 0: pela tabela", inc.TrrfDigitadoMin ?? 0, seg.DefinirTrrf);
            // Protection material and thickness apply only to steel columns.
            if (_projeto.TipoDePilar == TipoDePilar.Metalico)
            {
                Escolha("Proteção do pilar metálico", Enum.GetValues<MaterialDeProtecao>(), inc.Protecao,
                    m => m == MaterialDeProtecao.Nenhum ? "Sem proteção" : Trrf.Propriedades(m).Nome,
                    seg.EscolherProtecao, "propriedades de referência — confira com as do fabricante", 340);
                Numero("Espessura da proteção (mm) — 0: a menor que passa", inc.EspessuraDaProtecaoMm ?? 0, seg.DefinirEspessuraDaProtecao);
            }
            // The fire rating is determined here from the current project, independent of the last
            // calculation. Each step of the decision is listed as a bullet.
            var (area, cota, simples) = SegurancaDoGalpao.Edificacao(_projeto);
            var t = Trrf.Determinar(inc, area, cota, simples);
            Explicacao(t.Isento ? $"Resultado: ISENTO — {t.Base}." : $"Resultado: TRRF {t.Minutos} min — {t.Base}.");
            foreach (var passo in t.Passos) Explicacao("• " + passo);
        }

        if (_projeto.Mezanino is { } mz)
        {
            Subtitulo("Vibração do piso do mezanino");
            Explicacao("A frequência própria do piso tem de passar de 1,2 × a frequência crítica do uso (NBR 6118, 23.3): 4,0 Hz nos escritórios, 8,0 numa academia. O programa sobe a viga do mezanino até passar.");
            // 0 means no value. The hint names the default for the floor's use.
            Numero("Frequência crítica (Hz) — 0: a do uso", mz.FrequenciaCriticaHz ?? 0, seg.DefinirFrequenciaCritica, "sem valor: " + (mz.Uso == UsoDoPiso.Deposito ? "depósito, f ≥ 3 Hz (NBR 8800, L.1.2)" : "4,0 Hz"));
        }

        // From here on only the last calculation's results are shown, with a warning when edits
        // have made them outdated.
        if (_calculado is null) return;
        if (_desatualizado) Alerta("O resultado abaixo é de antes da última mudança. Calcule de novo (F5).", true);
        // The durability check is shown only when it has at least one verification.
        if (_calculado.Durabilidade is { Verificacoes: { Count: > 0 } } dur) MostrarVerificacao("", "Durabilidade", dur);
        if (_calculado.Incendio is { } inc2)
        {
            // The column fire check is shown when present; otherwise an exemption note is shown
            // when the rating is exempt. Pending items always appear as alerts.
            if (inc2.Pilar is { } ip) MostrarVerificacao("", "Incêndio, pilar", ip);
            else if (inc2.Trrf.Isento) Explicacao($"Incêndio: isento — {inc2.Trrf.Base}.");
            foreach (var p in inc2.Pendencias) Alerta("PENDENTE — " + p, true);
        }
        if (_calculado.Mezanino?.VerificacaoDaVibracao is { } vib) MostrarVerificacao("", "Vibração do piso do mezanino", vib);
    }

    /// O que a aba de segurança mostra, sem abrir o editor — para o teste.
    internal string TextoDaSegurancaDeTeste()
    {
        // Renders the safety stage and joins the text of Formulario's direct TextBlock children.
        // Text nested inside other panels is not collected.
        MostrarEtapa(EtapaDoCalculo.Seguranca);
        return string.Join("\n", Formulario.Children.OfType<TextBlock>().Select(t => t.Text));
    }

    /// <summary>
    /// Hint text for each truss shape, or an empty string for a shape not listed.
    /// </summary>
    private static string DicaDaForma(NordaVex.Core.Building.FormaDaTesoura f) => f switch
    {
        NordaVex.Core.Building.FormaDaTesoura.Trapezoidal => "Banzo superior inclinado, inferior reto e uma altura no apoio. É a tesoura que a Treliter monta.",
        NordaVex.Core.Building.FormaDaTesoura.Triangular => "Os banzos se encontram no apoio; a altura vem só da inclinação. Telhado mais inclinado: cerâmica, fibrocimento.",
        NordaVex.Core.Building.FormaDaTesoura.BanzosParalelos => "O banzo inferior acompanha o superior: o vão livre fica mais alto no meio.",
        NordaVex.Core.Building.FormaDaTesoura.Plana => "Viga treliçada de banzos horizontais: cobertura plana atrás de platibanda, ou mezanino.",
        NordaVex.Core.Building.FormaDaTesoura.Arco => "Banzo superior em arco, com o inferior reto ou acompanhando o arco.",
        NordaVex.Core.Building.FormaDaTesoura.Shed => "Dente de serra: uma água de telha e uma face envidraçada por dente — luz sem sol direto.",
        NordaVex.Core.Building.FormaDaTesoura.Lanternim => "Duas águas com a abertura elevada na cumeeira, que ventila o galpão pelo alto.",
        NordaVex.Core.Building.FormaDaTesoura.AlmaCheia => "Não é treliça: viga I inclinada, ligada rígida ao pilar, com mísula no joelho. Pede pilar metálico.",
        _ => ""
    };

    /// <summary>
    /// Hint text for each diagonal pattern, or an empty string for a pattern not listed.
    /// </summary>
    private static string DicaDoPadrao(NordaVex.Core.Building.PadraoDeDiagonais p) => p switch
    {
        NordaVex.Core.Building.PadraoDeDiagonais.Pratt => "Diagonais subindo para a cumeeira: sob o peso elas comprimem e os montantes tracionam.",
        NordaVex.Core.Building.PadraoDeDiagonais.Belga => "Diagonais descendo para o meio do vão: sob o peso elas tracionam, e os montantes (curtos) comprimem. Costuma sair mais leve.",
        NordaVex.Core.Building.PadraoDeDiagonais.Warren => "Só diagonais, alternadas, sem montantes.",
        NordaVex.Core.Building.PadraoDeDiagonais.WarrenComMontantes => "Diagonais alternadas e um montante em cada nó.",
        NordaVex.Core.Building.PadraoDeDiagonais.Fink => "Diagonais perpendiculares ao banzo superior, com tirantes até o nó seguinte.",
        NordaVex.Core.Building.PadraoDeDiagonais.Howe => "Em \"W\": cada água apoiada no meio por uma escora. Só em duas águas de banzo reto.",
        NordaVex.Core.Building.PadraoDeDiagonais.Automatico => "O cálculo decide o sentido de cada diagonal: começa como Pratt e inverte, painel a painel, onde a outra diagonal ficaria menos comprimida — a tesoura que começa num sentido e muda no meio.",
        _ => ""
    };
}
