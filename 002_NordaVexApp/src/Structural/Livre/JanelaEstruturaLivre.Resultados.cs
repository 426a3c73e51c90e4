/*
 * Builds the window's results and material pages from the last calculation, adding text lines,
 * buttons and a list to the shared form through helpers such as Explicacao and Subtitulo.
 * MontarResultados shows a summary, warnings, global stability, node displacements, catalogue
 * parts and groups, then the selected bar's own check and a clickable bar list that drives the
 * editor's selection. FixarPerfisCalculados writes the chosen profiles back into the model.
 * MontarListaDeMaterial sums steel by profile, lists the concrete columns apart and prices the
 * steel. Bars, lines and checks all use the same colour scale, taken from the utilisation ratio.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre : Window
{
    private void MontarResultados()
    {
        Titulo("Resultados");
        // With no calculation, only this hint is shown and nothing else on the page is built.
        if (_calculado is null)
        {
            Explicacao("Ainda não calculado. Clique em Calcular (F5).");
            return;
        }

        var calculado = _calculado;
        // Stale results are still shown, but under a warning.
        if (Desatualizado) Alerta("A estrutura mudou depois do cálculo: os números abaixo são os de antes. Calcule de novo (F5).", true);
        // DefaultIfEmpty(0) keeps Max from throwing when the model has no bars, so the summary
        // then reads 0 %.
        var maxAproveitamento = calculado.Barras.Select(b => b.Aproveitamento).DefaultIfEmpty(0).Max();
        var resumo = Explicacao(
            $"{(calculado.Passa ? "✓ Todas as barras passam." : "✕ HÁ BARRAS QUE NÃO PASSAM.")}  " +
            $"{calculado.Barras.Count} barras · {calculado.MassaKg:N1} kg de aço · pior aproveitamento {maxAproveitamento:P0} · " +
            $"{calculado.Combinacoes.Count} combinações" +
            (double.IsInfinity(calculado.FatorCritico) ? "" : $" · fator de carga crítica {calculado.FatorCritico:0.0}"));
        resumo.Foreground = calculado.Passa
            ? new SolidColorBrush(Color.FromRgb(46, 158, 79))
            : (Brush)FindResource("Destaque");
        resumo.FontWeight = FontWeights.SemiBold;

        foreach (var aviso in calculado.Avisos)
            Alerta(aviso, aviso.Contains("FATOR") || aviso.Contains("Nenhum") || aviso.Contains("INSTÁVEL") || aviso.Contains("ESTABILIDADE"));

        var estabilidade = calculado.Estabilidade;
        if (estabilidade is not null)
        {
            var gama = Explicacao(
                $"{(estabilidade.Passa ? "✓" : "✕")} Estabilidade global: {estabilidade.Classificacao}, " +
                $"amplificação {estabilidade.Gama:0.00} (limites 1,1 e 1,3) — {estabilidade.Detalhe}.");
            // Gama is divided by 1.3 so the upper limit counts as 100 % on the colour scale; for
            // example, 1.1 / 1.3 ≈ 0.85.
            gama.Foreground = new SolidColorBrush(Cor(estabilidade.Gama / 1.3));
        }

        // Only automatic steel groups and concrete groups with an automatic section are counted,
        // and only if the calculation produced a profile for that group name.
        var gruposDoPerfilEhDeCalculo = calculado.Modelo.GruposEmUso()
            .Where(g => g.Automatico || g.Concreto is { SecaoAutomatica: true })
            .Where(g => calculado.Perfis.ContainsKey(g.Nome)).ToList();
        // The button is hidden when results are stale, because fixing profiles from an older model
        // would write outdated choices.
        if (gruposDoPerfilEhDeCalculo.Count > 0 && !Desatualizado)
        {
            var linha = new WrapPanel();
            Botao("Fixar os perfis calculados", FixarPerfisCalculados,
                $"Os {gruposDoPerfilEhDeCalculo.Count} grupo(s) automático(s) passam a ter o perfil (ou a seção do pilar de concreto) que o cálculo " +
                "escolheu; o próximo cálculo confere esses perfis em vez de escolher de novo",
                linha);
            Formulario.Children.Add(linha);
        }

        if (calculado.DeslocamentosDosNos.Count > 0)
        {
            Subtitulo("Deslocamento dos nós com limite");
            foreach (var (no, v) in calculado.DeslocamentosDosNos)
            {
                var t = Explicacao($"{(v.Passa ? "✓" : "✕")} N{no + 1}: {v.Detalhe} — {v.Aproveitamento:P0}");
                t.Foreground = new SolidColorBrush(Cor(v.Aproveitamento));
            }
        }

        // Peças de catálogo: não há o que calcular/fixar — escolhe-se no fabricante; a biblioteca aqui só dá o esforço a resistir.
        var comprados = calculado.Barras.Where(b => b.PecaComprada).ToList();
        if (comprados.Count > 0)
        {
            Subtitulo("Peças de catálogo (escolher no fabricante)");
            foreach (var grupo in comprados.GroupBy(b => b.Grupo))
            {
                double esforcoLongitudinal = 0, esforcoTransversal = 0;
                // The envelope takes, over every bar of the group, every ultimate-limit
                // combination and every section, the largest |N| and the largest of |Vy| and |Vz|.
                // For sections (N = −12, Vy = 3, Vz = −5), this gives 12 kN along the bar and 5 kN
                // across it. If there is no ultimate combination, both stay 0.
                foreach (var barra in grupo)
                    foreach (var combinacao in calculado.Resultados.Where(x => x.Combinacao.Estado == EstadoLimite.Ultimo))
                        foreach (var s in calculado.Secoes(barra.Barra, combinacao))
                        {
                            esforcoLongitudinal = Math.Max(esforcoLongitudinal, Math.Abs(s.N));
                            esforcoTransversal = Math.Max(esforcoTransversal, Math.Max(Math.Abs(s.Vy), Math.Abs(s.Vz)));
                        }
                Explicacao($"{grupo.Key} ({grupo.Count()}): esforço de cálculo até {esforcoLongitudinal:0.##} kN ao longo e {esforcoTransversal:0.##} kN transversal — " +
                           "a peça do catálogo tem de resistir a isso (com o coeficiente do fabricante).");
            }
        }

        Subtitulo("Grupos");
        foreach (var grupo in calculado.Barras.Where(b => !b.PecaComprada).GroupBy(b => b.Grupo))
        {
            // Groups from GroupBy are never empty, so First is safe. The bar with the highest
            // utilisation sets the group's colour and is the one cited.
            var pior = grupo.OrderByDescending(b => b.Aproveitamento).First();
            var t = Explicacao(
                $"{grupo.Key}: {(grupo.First().DeConcreto ? "pilar de concreto " + grupo.First().Perfil.Nome.Replace("Pilar de concreto ", "") : grupo.First().Perfil.Nome)} — " +
                $"{grupo.Count()} barra(s), pior {pior.Aproveitamento:P0} " +
                $"(barra {pior.Barra + 1}{(pior.CombinacaoCritica.Length > 0 ? ", " + pior.CombinacaoCritica : "")})");
            t.Foreground = new SolidColorBrush(Cor(pior.Aproveitamento));
        }

        // A barra certa: a clicada no modelo, ou a escolhida na lista aqui embaixo.
        var escolhida = _editor.Selecao.Barras.Count == 1 ? _editor.Selecao.Barras.First() : -1;
        if (escolhida >= 0 && escolhida < calculado.Barras.Count)
            MontarContaDaBarra(calculado.Barras[escolhida]);
        else
            Explicacao("Clique numa barra (ou numa linha abaixo) para ver a conta dela.");

        Subtitulo("Barras");
        var lista = new ListBox { MaxHeight = 320, BorderThickness = new Thickness(0) };
        // Worst bars are listed first. Numbers are shown 1-based and right-aligned in four
        // characters.
        foreach (var b in calculado.Barras.OrderByDescending(b => b.Aproveitamento))
        {
            var itemCritico = b.Resistencia.Critica?.Nome ?? "—";
            // When the deflection ratio is higher than the strength ratio, the deflection check is
            // shown as the governing item.
            if (b.Flecha is not null && b.Flecha.Aproveitamento > b.Resistencia.Aproveitamento) itemCritico = "flecha";
            lista.Items.Add(new ListBoxItem
            {
                Content = $"{b.Barra + 1,4}   {b.Aproveitamento,5:P0}   {b.Grupo} · " +
                          $"{(b.DeConcreto ? b.Perfil.Nome + " " + b.Armadura.Descricao : b.Perfil.Nome)} · {itemCritico}",
                Tag = b.Barra,
                Foreground = new SolidColorBrush(Cor(b.Aproveitamento)),
                IsSelected = b.Barra == escolhida
            });
        }
        lista.SelectionChanged += (_, _) =>
        {
            // Pre-selecting the current bar would raise this event. Comparing with escolhida keeps
            // it from selecting the same bar again in the editor.
            if (lista.SelectedItem is ListBoxItem { Tag: int selecionada } && selecionada != escolhida)
                _editor.Selecionar(Selecao.DeBarras([selecionada]));
        };
        Formulario.Children.Add(lista);
    }

    /// <summary>Fixa, em cada grupo automático (de aço ou pilar de concreto), o que o cálculo escolheu: vira o perfil (ou a seção) do grupo.</summary>
    internal void FixarPerfisCalculados()
    {
        // CalculoEmDia is null when there is no calculation or it is stale; then nothing is fixed.
        var calculo = CalculoEmDia;
        if (calculo is null) return;

        var fixados = new List<string>();
        // Each ComGrupo returns a new model, so m is reassigned per group and the last one is
        // returned. fixados only counts the groups that had a calculated profile.
        MudarModelo(m =>
        {
            // The filter is the same as the one used to count groups for the button, but it runs
            // on the model passed in. TryGetValue skips groups the calculation gave no profile to.
            foreach (var grupo in m.GruposEmUso().Where(g => g.Automatico || g.Concreto is { SecaoAutomatica: true }))
                if (calculo.Perfis.TryGetValue(grupo.Nome, out var perfil))
                {
                    // Pilar de concreto que confere a seção escolhida: fixa a seção (o grupo seguirá sendo de concreto); de aço, o perfil.
                    if (grupo.Concreto is { } concreto)
                        m = m.ComGrupo(grupo with { Concreto = concreto with { BM = perfil.P.Largura, HM = perfil.P.Altura } });
                    else
                        m = m.ComGrupo(grupo with { PerfilFixo = perfil.Nome, BarraRedonda = perfil.Familia == FamiliaDePerfil.BarraRedonda });
                    fixados.Add(grupo.Nome);
                }
            return m;
        });
        // O que acabou de sair do cálculo vira a verdade dele enquanto nada mudar: não avisa dele mesmo como “desatualizado”.
        _calculadoDe = JsonDoModelo(_editor.Modelo);
        AtualizarCoresDoResultado();
        StatusText.Text = $"{fixados.Count} grupo(s) fixados nos perfis calculados. Calcular agora confere esses perfis.";
        AgendarRemontar();
    }

    private static Color Cor(double aproveitamento)
    {
        // The renderer's colour has Red, Green and Blue parts, which are copied into a WPF Color.
        var c = PorticoRenderer.CorDoAproveitamento(aproveitamento);
        return Color.FromRgb(c.Red, c.Green, c.Blue);
    }

    /// <summary>A conta inteira de uma barra: comprimentos efetivos, FLT e cada verificação com o seu aproveitamento.</summary>
    private void MontarContaDaBarra(VerificacaoDaBarraLivre b)
    {
        Subtitulo($"Barra {b.Barra + 1} — {b.Grupo}, {b.Descricao}");
        // The buckling data is still read in the concrete branch, for its Automatico flag.
        var l = b.Flambagem;
        var armadura = b.Armadura;
        if (armadura is not null)
        {
            Explicacao($"Comprimento efetivo: plano forte Le = {armadura.LeForteM:0.##} m (K·L), plano fraco Le = {armadura.LeFracoM:0.##} m; " +
                       $"esbeltez λ = {armadura.Esbeltez:0}{(l.Automatico ? " (comprimentos automáticos — confira)" : "")}.");
        }
        else
        {
            Explicacao($"Flambagem: eixo forte L = {l.LForte:0.##} m, K = {l.KForte:0.##}; eixo fraco L = {l.LFraco:0.##} m, " +
                       $"K = {l.KFraco:0.##}; FLT Lb = {l.Lb:0.##} m{(l.Automatico ? " (automático — confira)" : "")}.");
        }

        foreach (var aviso in b.Resistencia.Avisos) Explicacao(aviso);
        // The deflection check is appended with the null-forgiving operator; OfType then drops it
        // when Flecha is null, so only existing checks are listed.
        foreach (var v in b.Resistencia.Verificacoes.Cast<Verificacao>().Append(b.Flecha!).OfType<Verificacao>())
        {
            var linha = Explicacao($"{(v.Passa ? "✓" : "✕")} {v.Nome} — {v.Item}: {v.Solicitante:0.###} / {v.Resistente:0.###} {v.Unidade} " +
                                   $"= {v.Aproveitamento:P0}{(v.Detalhe.Length > 0 ? "   (" + v.Detalhe + ")" : "")}");
            linha.Foreground = new SolidColorBrush(Cor(v.Aproveitamento));
            linha.Margin = new Thickness(0, 0, 0, 3);
        }
    }

    private void MontarListaDeMaterial()
    {
        Titulo("Lista de material");
        var calculo = CalculoEmDia;
        if (calculo is null)
        {
            // The message depends on whether a calculation exists at all or is only out of date.
            Explicacao(_calculado is null
                ? "Calcule antes (F5): a lista sai com os perfis do cálculo."
                : "A estrutura mudou depois do cálculo — calcule de novo (F5) para a lista sair com os perfis certos.");
            return;
        }
        Explicacao("Por perfil, com o comprimento teórico (de nó a nó). Sem as chapas e os parafusos das ligações, que a estrutura livre ainda não dimensiona.");
        double massaTotal = 0;
        // Bars outside the steel list are left out. Steel is grouped by profile name, and heavier
        // groups come first; mass is kg/m times node-to-node length.
        foreach (var grupo in calculo.Barras.Where(b => !b.ForaDoAco).GroupBy(b => b.Perfil.Nome).OrderByDescending(g => g.Sum(b => b.Perfil.MassaPorMetro * calculo.Modelo.Comprimento(b.Barra))))
        {
            // For example, three 6 m bars of a 10 kg/m profile give 18.00 m and 180.0 kg.
            var comprimento = grupo.Sum(b => calculo.Modelo.Comprimento(b.Barra));
            var massa = grupo.Sum(b => b.Perfil.MassaPorMetro * calculo.Modelo.Comprimento(b.Barra));
            massaTotal += massa;
            Explicacao($"{grupo.Key}: {grupo.Count()} barra(s), {comprimento:0.00} m, {massa:N1} kg   " +
                       $"({string.Join(", ", grupo.Select(b => b.Grupo).Distinct())})");
        }
        var totalLinha = Explicacao($"Total: {massaTotal:N1} kg");
        totalLinha.FontWeight = FontWeights.SemiBold;

        // A armação dos pilares de concreto vai à parte: não entra na lista de aço nem no custo.
        if (calculo.Barras.Any(b => b.DeConcreto))
        {
            var (volumeConcreto, forma, aco) = PilarDeConcretoLivre.Quantidades(calculo);
            Subtitulo("Pilares de concreto armado");
            // Columns with the same section, reinforcement and stirrup text share one line. B and
            // H are in metres, so they are multiplied by 100 for centimetres (0.20 → 20).
            foreach (var pilar in calculo.Barras.Where(b => b.DeConcreto).GroupBy(b => (b.Armadura.Secao.B, b.Armadura.Secao.H, b.Armadura.Descricao, b.Armadura.DescricaoDoEstribo)))
                Explicacao($"{pilar.Key.B * 100:0}×{pilar.Key.H * 100:0} cm, {pilar.Key.Item3}, estribo {pilar.Key.Item4}: {pilar.Count()} pilar(es), " +
                           $"{pilar.Sum(b => calculo.Modelo.Comprimento(b.Barra)):0.00} m");
            Explicacao($"Concreto {volumeConcreto:N2} m³ · forma {forma:N1} m² · aço da armação {aco:N0} kg (estimativa; vale o detalhamento). " +
                       "Não entram na lista de aço nem no custo abaixo.");
        }

        // O custo direto pela mesma tabela do galpão.
        Titulo("Custo direto");
        Explicacao("Pela mesma tabela de preços do galpão (a da etapa Custo e alternativas, que lê o sistema de gestão). Sem montagem (o ERP só a tem por " +
                   "pórtico de galpão), sem ligações e sem fundação.");
        // The cost items come from the calculation and the price table loaded from
        // JanelaEstrutural.
        var itens = NordaVex.Structural.Custos.OrcamentoDaEstruturaLivre.Calcular(calculo, JanelaEstrutural.CarregarCustos());
        foreach (var item in itens)
            Explicacao(item.Preco.SemPreco
                ? $"{item.Descricao}: {item.Quantidade:N1} {item.Preco.Unidade} × sem preço"
                : $"{item.Descricao}: {item.Quantidade:N1} {item.Preco.Unidade} × R$ {item.Preco.Valor:N2} = R$ {item.Total:N2}" +
                  (item.Preco.DeReferencia ? "  (ref.)" : ""));
        // Items without a price add nothing to the total. The steel mass is floored at 1e-9 so the
        // cost per kg does not divide by zero when there is no steel.
        Explicacao($"Total: R$ {itens.Sum(i => i.Total):N2}  ·  R$ {itens.Sum(i => i.Total) / Math.Max(massaTotal, 1e-9):N2} por kg de aço")
            .FontWeight = FontWeights.SemiBold;
        // The note appears only when a priced-out item has a quantity that is not zero.
        if (itens.Any(i => i.Preco.SemPreco && i.Quantidade > 1e-9))
            Explicacao("Sem preço = a tabela de custos ainda não tem esse preço (o total não o inclui): ponha os seus na etapa Custo e alternativas do galpão — " +
                       "SINAPI, a sua planilha ou digitando.");
        if (itens.Any(i => i.Preco.DeReferencia && !i.Preco.SemPreco))
            Explicacao("(ref.) = preço de referência: o sistema de gestão não tem esse item — confira antes de orçar.");
        // The study section is appended after the cost section, on the same page.
        MontarEstudo();
    }
}
