/*
 * Builds the cost stage of the shed calculation window and the alternatives study that ranks
 * variations of the project by cost. The budget view reads the last result through OrcamentoAtual,
 * `_calculado` and `_desatualizado`, and offers CSV, PDF and JSON exports that all go through
 * EscolherEGravar and report failures through Falhou. PacoteParaOSistema is shared by the JSON
 * export and the upload to the management system, so both need a current calculation that passes.
 * The study screen rebuilds `_variacao` on every checkbox or list edit. CompararAlternativas
 * freezes the project, the variation and the costs, runs the comparison on a background task,
 * cancellable through `_estudoEmCurso`, and hands the result to AdotarEstudo, which re-prices it
 * and fills `_alternativas`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using Microsoft.Win32;
using NordaVex.App.Dialogs;
using NordaVex.App.Interop;
using NordaVex.App.Licenca;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace NordaVex.App.Structural;

/// <summary>
/// O cálculo do galpão na própria janela: o formulário, o galpão desenhado e o que o cálculo
/// disse. O desenho, o cálculo e o orçamento são do NordaVex.Structural — o que a janela mostra
/// é o que a conta usa.
/// </summary>
public partial class JanelaEstrutural : Window
{
    /// <summary>O orçamento do último cálculo: o total, a tabela dos itens e as saídas para a proposta.</summary>
    private void MontarOrcamento()
    {
        Titulo("Orçamento do galpão");
        var orcamento = OrcamentoAtual();
        // Both the budget and the calculation result are needed; when either is missing the stage
        // shows only the explanation and nothing else is built.
        if (orcamento == null || _calculado == null)
        {
            Explicacao("O orçamento sai do cálculo: ele pesa o aço que foi dimensionado, conta os pilares, as estacas e a cobertura, e aplica os preços da tabela abaixo. Clique em Calcular (F5).");
            return;
        }
        // These alerts do not stop the rendering: a stale or failing result still shows its full
        // budget, and only the export buttons below react to these states.
        if (_desatualizado)
            Alerta("Este orçamento é do cálculo de antes da última mudança. Calcule de novo.", true, null);
        if (!_calculado.Passa)
            Alerta("O cálculo tem verificações não atendidas: este é o custo de uma estrutura que não passa.", true, null);

        var total = new TextBlock
        {
            Text = $"R$ {orcamento.Total:N2}",
            FontFamily = (System.Windows.Media.FontFamily)FindResource("FonteDeTitulo"),
            FontSize = 22,
            Foreground = (System.Windows.Media.Brush)FindResource("TextoDestaque"),
        };
        Formulario.Children.Add(total);
        // The BDI part is appended only when the percentage is above 1e-9, so a zero BDI shows
        // only the direct cost.
        Explicacao($"custo direto  ·  R$ {orcamento.PorM2:N2}/m² de galpão  ·  {orcamento.MassaDeAcoKg:N0} kg de aço" +
                   (orcamento.BdiPercentual > 1e-9 ? $"  ·  com BDI de {orcamento.BdiPercentual:0.##}%: R$ {orcamento.TotalComBdi:N2}" : ""));
        // PorGrupo holds pairs of group name and value, printed one group per line.
        Explicacao(string.Join("\n", orcamento.PorGrupo.Select(g => $"{g.Item1}: R$ {g.Item2:N2}")));

        // The step-by-step path to the proposal is built only for internal licenses.
        if (Licenciamento.Atual.Interno)
            MontarCaminhoDaProposta(orcamento);

        var grade = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MaxHeight = 360,
        };
        // The binding path must match a property name of the anonymous rows built below exactly
        // ("Preco", not the accented header), or the column shows nothing.
        void Coluna(string titulo, string caminho, double largura) =>
            grade.Columns.Add(new DataGridTextColumn { Header = titulo, Binding = new System.Windows.Data.Binding(caminho), Width = largura });
        Coluna("Item", "Item", 250);
        Coluna("Quantidade", "Quantidade", 95);
        Coluna("Preço", "Preco", 95);
        Coluna("Total", "Total", 100);
        Coluna("Origem do preço", "Origem", 320);
        // Items measured in "un" get no decimals and all other units get two, both formatted with
        // Pt. Items without a price show "sem preço" and a dash as total, and reference prices are
        // tagged "(ref.)".
        grade.ItemsSource = orcamento.Itens.Select(i => new
        {
            Item = i.Descricao,
            Quantidade = i.Quantidade.ToString(i.Preco.Unidade == "un" ? "N0" : "N2", Pt) + " " + i.Preco.Unidade,
            Preco = i.Preco.SemPreco ? "sem preço" : $"R$ {i.Preco.Valor:N2}" + (i.Preco.DeReferencia ? " (ref.)" : ""),
            Total = i.Preco.SemPreco ? "—" : $"R$ {i.Total:N2}",
            Origem = i.Preco.Fonte,
        }).ToList();
        Formulario.Children.Add(grade);

        // Missing or reference prices only warn; they never block the budget or the exports.
        if (orcamento.SemPreco.Count > 0)
            Alerta($"{orcamento.SemPreco.Count} linha(s) sem preço — o custo direto não as inclui. Ponha os seus preços na tabela " +
                   "de custos (abaixo): importe a SINAPI, a planilha do seu escritório, ou digite. Faltam: " +
                   string.Join("; ", orcamento.SemPreco.Select(i => i.Descricao)) + ".", false, null);
        if (orcamento.ComPrecoDeReferencia.Count > 0)
            Alerta($"{orcamento.ComPrecoDeReferencia.Count} linha(s) com preço de referência — o número não foi conferido " +
                   "(nem digitado, nem lido da sua planilha). Confira na tabela de custos: " +
                   string.Join("; ", orcamento.ComPrecoDeReferencia.Select(i => i.Descricao)) + ".", false, null);

        Explicacao("O contraventamento é estimado pela área (não é dimensionado); as ligações, pela massa das barras; o cálice, pela geometria. Fechamentos, calhas, piso e portões não estão aqui.");

        var botoes = new WrapPanel();
        // Every export is disabled when the result is stale. The PDF and JSON exports also need a
        // passing calculation, which matches the checks repeated inside GravarProposta and
        // PacoteParaOSistema.
        var atual = !_desatualizado;
        Botao("Exportar planilha (CSV)…",
              () => EscolherEGravar("Planilha CSV (*.csv)|*.csv", NomeDaObra() + " - orçamento.csv", GravarOrcamentoCsv),
              "abre no Excel com um duplo clique", botoes).IsEnabled = atual;
        Botao("Resumo para a proposta (PDF)…",
              () => EscolherEGravar("PDF (*.pdf)|*.pdf", NomeDaObra() + " - proposta.pdf", GravarProposta),
              "o galpão, a estrutura dimensionada e o custo direto — sem o memorial de cálculo", botoes).IsEnabled = atual && _calculado.Passa;
        // For non-internal licenses this button is collapsed, but its enabled state is still set
        // the same way.
        var paraOSistema = Botao("Para o sistema de gestão (JSON)…",
              () => EscolherEGravar("JSON (*.json)|*.json", NomeDaObra() + " - quantitativo.json", GravarParaOSistemaDeGestao),
              "o mesmo formato do quantitativo do NordaVex: só as quantidades saem, nunca o arquivo do cálculo", botoes);
        paraOSistema.IsEnabled = atual && _calculado.Passa;
        if (!Licenciamento.Atual.Interno)
            paraOSistema.Visibility = Visibility.Collapsed;
        Formulario.Children.Add(botoes);

        if (!_calculado.Passa)
            Explicacao("O resumo para a proposta e o envio ao sistema de gestão só saem de um galpão que passa.");
    }

    /// <summary>Os passos do cálculo até a proposta, cada um marcado como feito ou não.</summary>
    private void MontarCaminhoDaProposta(OrcamentoDoGalpao o)
    {
        // Turns a step's state into the check or cross mark shown before it.
        static string Marca(bool ok) => ok ? "✔" : "✘";
        var calculado = !_desatualizado;
        var passa = _calculado.Passa;
        // The send button needs both a current calculation and a passing one.
        var pronto = calculado & passa;
        // Reference prices do not block the proposal: step 3 gets a neutral bullet instead of a
        // cross, and `pronto` ignores it.
        var deReferencia = o.ComPrecoDeReferencia.Count;
        // The settings are loaded again on each render, and an empty address means none is
        // configured. Step 4 is only marked here, so MandarOrcamentoAoSite checks the address
        // again.
        var url = AppSettings.Carregar().UrlDoSistema;

        Titulo("Do cálculo à proposta");
        Explicacao(
            $"{Marca(calculado)}  1. Calcular o galpão (F5){(calculado ? "" : " — falta: o cálculo está desatualizado")}\n" +
            $"{Marca(passa)}  2. O galpão passa em todas as verificações{(passa ? "" : " — falta: há verificação não atendida")}\n" +
            $"{(deReferencia == 0 ? "✔" : "•")}  3. Conferir os preços{(deReferencia == 0 ? "" : $" — {deReferencia} linha(s) com preço de referência (tabela abaixo)")}\n" +
            $"{Marca(url.Length > 0)}  4. Endereço do sistema de gestão{(url.Length > 0 ? "" : " — falta: no NordaVex, use o comando SISTEMA")}\n" +
            "→  5. Criar a proposta: o botão abaixo grava este orçamento no sistema como um modelo (as composições do ERP, as quantidades do cálculo) e abre a tela de proposta nova. Lá, no passo do orçamento, clique no botão do modelo e as composições entram sozinhas, com os preços de lá.");

        var botoes = new WrapPanel();
        Botao("Criar a proposta no sistema…", MandarOrcamentoAoSite,
              "grava o orçamento como modelo no sistema de gestão (com prévia antes) e abre a proposta nova no navegador", botoes).IsEnabled = pronto;
        Formulario.Children.Add(botoes);
    }

    /// <summary>O nome da obra, ou as medidas do galpão quando ela não tem nome.</summary>
    private string NomeDaObra()
    {
        // A name made only of blank characters counts as no name, and the measures are used
        // instead.
        if (!string.IsNullOrWhiteSpace(_obra)) return Limpar(_obra);
        // Width and length use at most two decimals, so a 20 by 50 shed gives "Galpão 20 × 50".
        return "Galpão " + _projeto.LarguraM.ToString("0.##", Pt) + " × " + _projeto.ComprimentoM.ToString("0.##", Pt);
    }

    /// <summary>Pergunta onde gravar e grava.</summary>
    private void EscolherEGravar(string filtro, string nome, Func<string, bool> gravar)
    {
        // The default name and extension come from the suggested file name.
        var dialogo = new SaveFileDialog { Filter = filtro, FileName = nome, DefaultExt = System.IO.Path.GetExtension(nome) };
        // The bool returned by the write delegate is ignored here, because each write method
        // already reports its own failure.
        if (dialogo.ShowDialog(this) == true)
            gravar(dialogo.FileName);
    }

    private bool GravarOrcamentoCsv(string caminho)
    {
        var orcamento = OrcamentoAtual();
        // The budget's enabled-button condition is repeated here. This guard returns false without
        // any message.
        if (orcamento == null || _desatualizado) return false;
        try
        {
            // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs detect
            // UTF-8 in the CSV.
            System.IO.File.WriteAllText(caminho, orcamento.ParaCsv(), new System.Text.UTF8Encoding(true));
            StatusText.Text = "Orçamento gravado em " + caminho;
            return true;
        }
        catch (Exception ex) { return Falhou("Não deu para gravar o orçamento: " + ex.Message); }
    }

    private bool GravarProposta(string caminho)
    {
        var orcamento = OrcamentoAtual();
        // The same four conditions as the PDF button: a budget, a result, not stale, and passing.
        if (orcamento == null || _calculado == null || _desatualizado || !_calculado.Passa) return false;
        try
        {
            // The proposal document is assembled from the result, the budget, the cost table and
            // the job data, passed through ComRevisao, and then written by the same PDF writer
            // used for the calculation report.
            MemorialPdf.Gravar(ComRevisao(PropostaDoGalpao.Montar(_calculado, orcamento, _custos, _obra, _cliente, _responsavel)),
                               caminho, _calculado, null, null, null);
            StatusText.Text = "Resumo para a proposta gravado em " + caminho;
            return true;
        }
        catch (Exception ex) { return Falhou("Não deu para gravar o resumo: " + ex.Message); }
    }

    private bool GravarParaOSistemaDeGestao(string caminho)
    {
        var pacote = PacoteParaOSistema();
        if (pacote == null) return false;
        try
        {
            // Unlike the CSV, the JSON is written without a byte order mark.
            System.IO.File.WriteAllText(caminho, ErpBridge.ParaJson(pacote), new System.Text.UTF8Encoding(false));
            StatusText.Text = "Quantitativo para o sistema de gestão gravado em " + caminho;
            return true;
        }
        catch (Exception ex) { return Falhou("Não deu para gravar o arquivo: " + ex.Message); }
    }

    /// <summary>As quantidades do orçamento no formato do sistema de gestão; só de um galpão que passa.</summary>
    private ErpQuantityPackage PacoteParaOSistema()
    {
        var orcamento = OrcamentoAtual();
        // Returns null for any of these cases, so both callers can simply return without doing
        // anything.
        if (orcamento == null || _calculado == null || _desatualizado || !_calculado.Passa) return null;
        return new ErpQuantityPackage
        {
            Origem = "raltavik",
            Desenho = NomeDaObra(),
            Data = DateTime.Now.ToString("yyyy-MM-dd"),
            UnidadeDoDesenho = "m",
            Itens = orcamento.Itens.Select(i => new ErpQuantityLine
            {
                ComposicaoId = i.ComposicaoErp,
                Grupo = i.Grupo,
                Descricao = i.Descricao,
                Unidade = i.Preco.Unidade,
                Quantidade = Math.Round(i.Quantidade, 4),
            }).ToList(),
        };
    }

    private async void MandarOrcamentoAoSite()
    {
        var pacote = PacoteParaOSistema();
        // A null package leaves without a message, just as in GravarParaOSistemaDeGestao.
        if (pacote == null) return;
        var url = AppSettings.Carregar().UrlDoSistema;
        // The address is checked again here because step 4 of the proposal path only shows it and
        // does not disable the button.
        if (url.Length == 0)
        {
            Falhou("O endereço do sistema de gestão não está configurado: no NordaVex, use o comando SISTEMA.");
            return;
        }
        var recado = await EnvioAoSite.OrcamentoAsync(this, url, pacote);
        // A null reply leaves the status bar unchanged.
        if (recado != null) StatusText.Text = recado;
    }

    /// <summary>O erro na barra de status e, fora dos testes, numa caixa de diálogo.</summary>
    private bool Falhou(string recado)
    {
        StatusText.Text = recado;
        // RodandoEmTeste suppresses the modal dialog so that tests do not block. Returning false
        // lets each write method end with `return Falhou(...)`.
        if (!RodandoEmTeste)
            Dialogos.Erro(this, recado, "RaltaVik");
        return false;
    }

    /// <summary>A variação do estudo: o que pode mudar. Nasce com os vãos vizinhos e os padrões de diagonais.</summary>
    private VariacaoDoEstudo VariacaoInicial()
    {
        // O vão do projeto como eixo, e os vizinhos ao lado: um a menos, um a mais; abaixo de 3 m não entra.
        var eixo = _projeto.VaoEntrePorticosM;
        // The project span plus one metre on each side, with values under 3 m removed. A 6 m span
        // gives 5, 6 and 7; a 2 m span leaves only 3.
        var vaos = new[] { eixo - 1, eixo, eixo + 1 }.Where(v => v >= 3).Distinct().ToList();
        return new VariacaoDoEstudo
        {
            VaosEntrePorticos = vaos,
            Padroes = _projeto.AlmaCheia
                ? Array.Empty<PadraoDeDiagonais>()
                : new[] { PadraoDeDiagonais.Pratt, PadraoDeDiagonais.Howe, PadraoDeDiagonais.Warren },
        };
    }

    /// <summary>O parágrafo do estudo: o que marcar e o que o programa faz com isso.</summary>
    private void MontarEstudo()
    {
        Titulo("Estudo de alternativas");
        Explicacao(
            "Marque o que pode variar. O programa calcula cada combinação — dimensiona de verdade, " +
            "não estima —, orça, e ordena pelo CUSTO, não pela massa: a tesoura mais leve tem mais " +
            "nós para soldar, e o vão maior tira um pórtico mas pede terça mais pesada. Só as que " +
            "passam em todas as verificações entram no ranking. O projeto de agora entra sempre, " +
            "como referência.");

        // The variation is created once and then kept across every re-render of this stage.
        _variacao ??= VariacaoInicial();
        var v = _variacao;
        // Read once at render time. The stage is rebuilt when a study starts or ends, so the
        // buttons follow the running state.
        var emCurso = _estudoEmCurso != null;
        var contagem = new TextBlock();

        // Cada mudança vira a variação nova e refaz a contagem.
        void Aplicar(VariacaoDoEstudo nova)
        {
            // Each handler builds on `_variacao` and not on the `v` captured at render, so several
            // edits made before the next render add up instead of undoing each other.
            _variacao = nova;
            AtualizarContagem(contagem);
        }

        // Como construir: cada forma de tesoura marcada é uma forma a calcular (nenhuma marcada =
        // a do projeto). A alma cheia é só mais uma forma.
        var formas = new WrapPanel();
        // The solid-web form gets its own label; every other truss form uses TrussParameters.Nome.
        foreach (FormaDaTesoura forma in Enum.GetValues<FormaDaTesoura>())
            CaixaDoEstudo(forma == FormaDaTesoura.AlmaCheia ? "Alma cheia" : TrussParameters.Nome(forma),
                v.Formas.Contains(forma), on => Aplicar(_variacao.ComForma(forma, on)), formas);
        Linha("Forma da tesoura (nenhuma marcada = a do projeto)", formas);

        var padroes = new WrapPanel();
        foreach (PadraoDeDiagonais p in Enum.GetValues<PadraoDeDiagonais>())
            CaixaDoEstudo(TrussParameters.Nome(p), v.Padroes.Contains(p), on => Aplicar(_variacao.ComPadrao(p, on)), padroes);
        Linha("Diagonais (nenhuma marcada = as do projeto)", padroes);

        ListaDeNumeros("Vãos entre pórticos, m (separe com ponto e vírgula)", v.VaosEntrePorticos,
            vaos => Aplicar(_variacao with { VaosEntrePorticos = vaos }));
        ListaDeNumeros("Inclinações, % (vazio = a do projeto)", v.Inclinacoes,
            i => Aplicar(_variacao with { Inclinacoes = i }));

        var pilares = new WrapPanel();
        CaixaDoEstudo("pré-moldado de concreto", v.TiposDePilar.Contains(TipoDePilar.PreMoldadoDeConcreto), on => Aplicar(_variacao.ComTipoDePilar(TipoDePilar.PreMoldadoDeConcreto, on)), pilares);
        CaixaDoEstudo("metálico", v.TiposDePilar.Contains(TipoDePilar.Metalico), on => Aplicar(_variacao.ComTipoDePilar(TipoDePilar.Metalico, on)), pilares);
        Linha("Pilar (nenhum marcado = o do projeto)", pilares);

        var tercas = new WrapPanel();
        CaixaDoEstudo("contínua", v.TercaContinua.Contains(true), on => Aplicar(_variacao.ComTercaContinua(true, on)), tercas);
        CaixaDoEstudo("biapoiada", v.TercaContinua.Contains(false), on => Aplicar(_variacao.ComTercaContinua(false, on)), tercas);
        Linha("Terça (nenhuma marcada = a do projeto)", tercas);

        var acos = new WrapPanel();
        // Only these four steel grades are offered in the study.
        foreach (var aco in new[] { NordaVex.Structural.Materials.SteelGrade.A36, NordaVex.Structural.Materials.SteelGrade.A572_50, NordaVex.Structural.Materials.SteelGrade.Ar350, NordaVex.Structural.Materials.SteelGrade.Mr250 })
            CaixaDoEstudo(aco.Nome, v.Acos.Contains(aco), on => Aplicar(_variacao.ComAco(aco, on)), acos);
        Linha("Aço dos perfis (nenhum marcado = o do projeto)", acos);

        var telhas = new WrapPanel();
        foreach (TelhaDoEstudo telha in Enum.GetValues<TelhaDoEstudo>())
            CaixaDoEstudo(OpcoesDoEstudo.Nome(telha), v.Telhas.Contains(telha), on => Aplicar(_variacao.ComTelha(telha, on)), telhas);
        Linha("Telha (nenhuma marcada = a do projeto; o peso dela muda a estrutura)", telhas);

        var fundacoes = new WrapPanel();
        foreach (FundacaoDoEstudo f in Enum.GetValues<FundacaoDoEstudo>())
            CaixaDoEstudo(OpcoesDoEstudo.Nome(f), v.Fundacoes.Contains(f), on => Aplicar(_variacao.ComFundacao(f, on)), fundacoes);
        Linha("Fundação (nenhuma marcada = a do projeto)", fundacoes);

        contagem.Foreground = (System.Windows.Media.Brush)FindResource("TextoNormal");
        contagem.Margin = new Thickness(0, 2, 0, 6);
        Formulario.Children.Add(contagem);
        // Sets the initial count; after that it changes only through Aplicar.
        AtualizarContagem(contagem);

        var botoes = new WrapPanel();
        Botao("Comparar alternativas", CompararAlternativas,
              "calcula e orça cada combinação, em paralelo", botoes).IsEnabled = !emCurso;
        if (emCurso)
            Botao("Cancelar", () => _estudoEmCurso?.Cancel(), "para o estudo e mostra o que já foi calculado", botoes);
        Formulario.Children.Add(botoes);

        // Results from an earlier study are shown again whenever the stage is rebuilt.
        if (_alternativas != null) MostrarAlternativas(_alternativas);
    }

    /// <summary>O filtro dos checkboxes: a lista com o item ligado ou desligado.</summary>
    private static IReadOnlyList<T> Alternar<T>(IReadOnlyList<T> lista, T item, bool marcado)
    {
        // Removes every copy equal to the item and adds it back once if checked, so the list never
        // holds duplicates. A newly checked item goes to the end.
        var novo = lista.Where(x => !EqualityComparer<T>.Default.Equals(x, item)).ToList();
        if (marcado) novo.Add(item);
        return novo;
    }

    /// <summary>Uma caixa de marcar do estudo; o clique manda o estado novo para <paramref name="aplicar"/>.</summary>
    private void CaixaDoEstudo(string rotulo, bool marcado, Action<bool> aplicar, Panel onde)
    {
        var caixa = new CheckBox { Content = rotulo, IsChecked = marcado, Margin = new Thickness(0, 2, 14, 2) };
        // Click is raised by user interaction, not by setting IsChecked at construction, so
        // building the box does not change the variation.
        caixa.Click += (_, _) => aplicar(caixa.IsChecked == true);
        onde.Children.Add(caixa);
    }

    /// <summary>Valores separados por ';' viram a lista do estudo; o que não for número se perde.</summary>
    private void ListaDeNumeros(string rotulo, IReadOnlyList<double> valores, Action<IReadOnlyList<double>> aplicar)
    {
        // The current values are shown joined by "; " through Fmt. NumberStyles.Float allows
        // spaces around each entry, so "5; 6; x" gives 5 and 6.
        var caixa = new TextBox { Text = string.Join("; ", valores.Select(Fmt)), Width = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Only ';' splits entries. Anything that does not parse is dropped without notice,
        // so an empty box yields an empty list.
        void Aplicar() => aplicar(caixa.Text.Split(';')
                                      .Select(t => double.TryParse(t, NumberStyles.Float, Pt, out var d) ? d : (double?)null)
                                      .OfType<double>().ToList());
        // Applied both on focus loss and on Enter; applying the same text twice gives the same
        // list.
        caixa.LostFocus += (_, _) => Aplicar();
        caixa.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Aplicar(); };
        Linha(rotulo, caixa);
    }

    /// <summary>Quantas alternativas o estudo vai calcular agora — o número antes do botão.</summary>
    private void AtualizarContagem(TextBlock contagem)
    {
        // There is nothing to count before the variation exists.
        if (_variacao == null) return;
        var problema = _projeto.Problema();
        // A project with a problem counts as zero, and no variants are generated at all.
        var n = problema == null ? EstudoDeAlternativas.Variantes(_projeto, _variacao).Count : 0;
        // Zero and one get their own advice. Any count of 200 or more gets the message asking the
        // user to uncheck something.
        contagem.Text = n switch
        {
            0 => "Nenhuma variação válida — confira a geometria do projeto.",
            1 => "1 variação: só o projeto de agora. Marque o que pode mudar.",
            < 200 => $"{n} variações, contando o projeto de agora.",
            _ => $"{n} variações (o teto) — desmarque alguma coisa: acima disso o estudo vira um mapa, não uma escolha.",
        };
    }

    /// <summary>
    /// O estudo em si: as variações dimensionadas, pesadas e orçadas numa thread à parte, com o
    /// progresso na barra de status. Cancelar mostra o que já foi calculado.
    /// </summary>
    private async void CompararAlternativas()
    {
        // Guards against starting twice, for example from a keyboard shortcut while the button is
        // disabled.
        if (_estudoEmCurso != null) return; // já rodando: o botão ficou desabilitado, mas o teclado não pergunta
        if (_variacao == null) return;
        var problema = _projeto.Problema();
        // The project's problem text goes to the status bar, and no study is started.
        if (problema != null) { StatusText.Text = problema; return; }

        // O projeto e a variação como estão agora, nas mãos da thread que calcula — nada de
        // mudar o campo por baixo enquanto o estudo roda (alguém mexer no formulário).
        var projeto = _projeto;
        var variacao = _variacao;
        var custos = _custos;
        // Counted here only for the progress text; the comparison itself uses the same frozen
        // inputs.
        var total = EstudoDeAlternativas.Variantes(projeto, variacao).Count;
        // The source is disposed when the method ends, which comes after the finally block has
        // cleared the field.
        using var cancelamento = new CancellationTokenSource();
        // Set before the stage is rebuilt, so the rebuild shows the Cancel button and disables
        // Compare.
        _estudoEmCurso = cancelamento;

        var progresso = new Progress<int>(feitas =>
        {
            // Progress<int> posts to the context it was created on, here the UI thread. Reports
            // that arrive after this study has ended are ignored, because the field no longer
            // holds its token source.
            if (_estudoEmCurso == cancelamento)
                StatusText.Text = $"Estudo de alternativas: {feitas} de {total} calculadas…  (Cancelar para parar)";
        });
        StatusText.Text = $"Estudo de alternativas: calculando {total} variações…";
        // Refaz a etapa do custo para ela mostrar o estudo em curso.
        if (_etapa == EtapaDoCalculo.Custo) MostrarEtapa(EtapaDoCalculo.Custo);
        try
        {
            var relogio = System.Diagnostics.Stopwatch.StartNew();
            // Runs off the UI thread on the frozen locals. The cancellation flag is read
            // afterwards, so AdotarEstudo can label partial results as interrupted.
            var calculadas = await Task.Run(() => EstudoDeAlternativas.Comparar(projeto, variacao, custos, progresso, cancelamento.Token));
            relogio.Stop();
            AdotarEstudo(calculadas, relogio.Elapsed, cancelamento.IsCancellationRequested);
        }
        catch (Exception ex) { Falhou("O estudo falhou: " + ex.Message); }
        finally
        {
            // Cleared before the rebuild, so the stage shows the Compare button enabled again and
            // no Cancel button.
            _estudoEmCurso = null;
            if (_etapa == EtapaDoCalculo.Custo) MostrarEtapa(EtapaDoCalculo.Custo);
            Desenho.InvalidateVisual();
        }
    }

    /// <summary>
    /// O estudo como está: do mais barato que passa para o mais caro, e as que não passam no
    /// fim. A primeira é o que uma licitação aceitaria.
    /// </summary>
    private void AdotarEstudo(IReadOnlyList<Alternativa> resultado, TimeSpan tempo, bool cancelado)
    {
        // O orçamento de cada alternativa com os preços de agora.
        _alternativas = EstudoDeAlternativas.Reorcar(resultado, _custos);
        // Prices the alternatives with the current cost table and keeps their JSON next to them.
        _jsonDasAlternativas = MapaDeJson(_alternativas);
        _alternativaEscolhida = null; // um estudo novo: nenhuma alternativa fica escolhida

        // Takes the first passing alternative as the cheapest, so this relies on the order
        // returned by Reorcar.
        var passa = _alternativas.FirstOrDefault(a => a.Passa);
        var noProjeto = _alternativas.FirstOrDefault(a => a.EhOProjeto);
        // Four cases. If none passes, that is said. If the project passes but is not the cheapest,
        // the saving is shown: a 120000 project against a 95000 alternative shows R$ 25,000 less.
        // If the project is the cheapest, that is said. Otherwise only the cheapest price is
        // shown.
        var recado = passa == null
            ? "nenhuma passa em todas as verificações"
            : noProjeto is { Passa: true } && passa != noProjeto
                ? $"a mais barata que passa custa R$ {passa.Custo:N0} — R$ {noProjeto.Custo - passa.Custo:N0} a menos que o projeto"
                : passa == noProjeto
                    ? "o projeto de agora já é o mais barato que passa"
                    : $"a mais barata que passa custa R$ {passa.Custo:N0}";
        StatusText.Text =
            (cancelado ? "Estudo interrompido: " : "Estudo concluído: ") +
            $"{_alternativas.Count} alternativa(s)" +
            (tempo > TimeSpan.Zero ? $" em {tempo.TotalSeconds:0.0} s" : "") +
            "; " + recado + ".";

        Desenho.InvalidateVisual();
    }

}
