using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.App.Dialogs;
using NordaVex.Core.Geometry;
using NordaVex.Core.Quantities;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using NordaVex.Structural;
using SkiaSharp;

namespace NordaVex.App.Structural;

/// <summary>
/// Dialogo geral para criar e editar um galpao estrutural.
/// </summary>
public partial class JanelaEstrutural : Window
{
    /// <summary>
    /// Builds the study grid and the adopt button. The reference row for the "Diferença" column is
    /// the alternative whose calculation JSON equals the current project's, or, if none matches,
    /// the one flagged EhOProjeto.
    /// </summary>
    private void MostrarAlternativas(IReadOnlyList<Alternativa> alternativas)
    {
        Subtitulo("Resultado do estudo");
        var atual = JsonDoCalculo(_projeto);
        // Alternatives are matched by comparing serialized calculation JSON, using the cached
        // strings from JsonDe, so any change to the project that alters its JSON breaks the match.
        var emUso = alternativas.FirstOrDefault(a => JsonDe(a) == atual);
        var referencia = emUso ?? alternativas.FirstOrDefault(a => a.EhOProjeto);
        // With no match, differences are measured from the pre-change project, and the warning
        // says so.
        if (emUso is null)
            Alerta("O projeto mudou depois do estudo: os números abaixo partem do projeto de antes. Compare de novo para incluir a mudança.", false, null);

        var grade = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
            MaxHeight = 380,
        };
        Coluna(grade, "#", nameof(LinhaDoEstudo.Posicao), 34);
        Coluna(grade, "Alternativa", nameof(LinhaDoEstudo.Descricao), 330);
        Coluna(grade, "Custo direto", nameof(LinhaDoEstudo.Custo), 105);
        Coluna(grade, "Diferença", nameof(LinhaDoEstudo.Diferenca), 95);
        Coluna(grade, "R$/m²", nameof(LinhaDoEstudo.PorM2), 75);
        Coluna(grade, "Aço", nameof(LinhaDoEstudo.Aco), 80);
        Coluna(grade, "Aproveit.", nameof(LinhaDoEstudo.Aproveitamento), 70);

        // A zero or negative area makes the R$/m² column show a dash instead of dividing.
        var area = _projeto.LarguraM * _projeto.ComprimentoM;
        // Rows are numbered from 1. Example: reference total 100000 and alternative total 95000
        // give -5000, printed with a minus sign and Pt grouping. A positive difference gets a plus
        // sign and zero prints as "0". An alternative without a budget shows its error text, or a
        // dash.
        var linhas = alternativas.Select((a, i) => new LinhaDoEstudo(a, (i + 1).ToString(Pt), a.Descricao,
            a.Orcamento is { } o ? o.Total.ToString("C0", Pt) : a.Erro ?? "—",
            a.Orcamento is { } od && referencia?.Orcamento is { } or ? (od.Total - or.Total).ToString("+#,##0;-#,##0;0", Pt) : "—",
            a.Orcamento is { } om && area > 0 ? (om.Total / area).ToString("N0", Pt) : "—",
            a.Calculado is { } ca ? ca.MassaDeAco.ToString("N0", Pt) + " kg" : "—",
            a.Calculado is { } cp ? cp.Aproveitamento.ToString("P0", Pt) : "—")).ToList();
        grade.ItemsSource = linhas;

        var usar = new Button
        {
            Content = "Usar a alternativa escolhida",
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 6, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = false,
            ToolTip = "leva a variação para o projeto, já calculada — os Resultados e o memorial passam a ser os dela",
        };
        // SelectedIndex is -1 with no selection, hence the range check. Rows whose alternative has
        // no calculation also leave the button disabled, since adopting needs one.
        grade.SelectionChanged += (_, _) =>
        {
            var lista = (IReadOnlyList<LinhaDoEstudo>)grade.ItemsSource;
            usar.IsEnabled = grade.SelectedIndex >= 0 && grade.SelectedIndex < lista.Count
                && lista[grade.SelectedIndex].Alternativa.Calculado is not null;
        };
        // Indexing without a check relies on the button being enabled only for a valid, calculated
        // row.
        usar.Click += (_, _) =>
        {
            var lista = (IReadOnlyList<LinhaDoEstudo>)grade.ItemsSource;
            UsarAlternativa(lista[grade.SelectedIndex].Alternativa);
        };

        Formulario.Children.Add(grade);
        Formulario.Children.Add(usar);
    }

    /// <summary>
    /// Keys by instance through ReferenceEqualityComparer, so two alternatives that compare equal
    /// by value still keep separate entries.
    /// </summary>
    private static Dictionary<Alternativa, string> MapaDeJson(IReadOnlyList<Alternativa> lista)
    {
        var mapa = new Dictionary<Alternativa, string>(ReferenceEqualityComparer.Instance);
        foreach (var a in lista)
            mapa[a] = JsonDoCalculo(a.Projeto);
        return mapa;
    }

    /// <summary>
    /// Uses the cached JSON when the map exists and holds this instance; otherwise serializes the
    /// alternative's project on the spot.
    /// </summary>
    private string JsonDe(Alternativa a) =>
        _jsonDasAlternativas is not null && _jsonDasAlternativas.TryGetValue(a, out var j)
            ? j
            : JsonDoCalculo(a.Projeto);

    /// <summary>
    /// Does nothing for an uncalculated alternative. Otherwise it replaces the project and drops
    /// the editor and preview state tied to the old one. It then adopts the stored calculation so
    /// no recalculation runs, and redraws the current step.
    /// </summary>
    private void UsarAlternativa(Alternativa a)
    {
        if (a.Calculado is not { } calc) return;
        _projeto = a.Projeto;
        _editor = null;
        _previa = null;
        AdotarCalculo(calc, null);
        StatusText.Text = "Alternativa adotada: " + a.Descricao + ". Os Resultados e o memorial já são os dela.";
        MostrarEtapa(_etapa);
    }

    /// <summary>
    /// Builds the cost-table step: explanations, action buttons, the SINAPI search, the BDI field
    /// and one grid row per item with price, unit, SINAPI code and price source.
    /// </summary>
    private void MontarTabelaDeCustos()
    {
        Titulo("Tabela de custos");
        // The licence flag picks the explanation text and whether the management-system update
        // button appears at all.
        var interno = NordaVex.App.Licenca.Licenciamento.Atual.Interno;
        Explicacao((interno
                       ? "Os preços da Northwind, tirados das composições do sistema de gestão. "
                       : "Os SEUS preços: o programa vem sem nenhum. Traga da SINAPI da Caixa " +
                         "(escreva o código de cada item na coluna SINAPI e importe a planilha do " +
                         "mês), da planilha do seu escritório (Exportar, preencher no Excel, Importar), ou digite. ")
                   + "Editar aqui vale para todo cálculo desta máquina — o preço não é decisão de projeto, "
                   + "e por isso não vai no arquivo do cálculo. O custo é DIRETO: BDI e encargos ficam de fora.");
        Explicacao("Origem: " + _custos.Origem + ", com o que foi editado aqui.");
        var filaBotoes = new WrapPanel();
        if (interno)
            Botao("Atualizar do sistema de gestão", AtualizarDoSistemaDeGestao,
                "relê os composicoes*.json da pasta configurada no NordaVex (comando SISTEMA)", filaBotoes);
        Botao("Exportar planilha de preços…", ExportarPlanilhaDeCustos,
            "a tabela num CSV que abre no Excel: preencha a coluna de preço e importe de volta", filaBotoes);
        Botao("Importar planilha de preços…", ImportarPlanilhaDeCustos,
            "lê os preços de um CSV (o que o Exportar gravou, preenchido); casa pelo nome do item", filaBotoes);
        Botao("Importar SINAPI…", ImportarSinapi,
            "lê a planilha da SINAPI que a Caixa publica todo mês (.xlsx) e põe o preço nos itens que têm código SINAPI", filaBotoes);
        Botao("Voltar aos padrões", VoltarAosPadroes, "desfaz tudo o que foi editado e lido", filaBotoes);
        Formulario.Children.Add(filaBotoes);

        MontarProcuraNaSinapi();

        // Negative BDI is clamped: typing -5 stores 0, which per the hint means the summary shows
        // direct cost only.
        Numero("BDI para o resumo, %", _custos.BdiPercentual,
            v => { _custos = _custos with { BdiPercentual = Math.Max(0, v) }; CustosMudaram(); },
            "zero = o resumo mostra só o custo direto");

        var grade = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column 2 gets no header because it holds the unit text next to the price box.
        foreach (var (titulo, coluna) in new[] { ("Item", 0), ("Preço", 1), ("SINAPI", 3), ("Origem do preço", 4) })
        {
            var cabecalho = new TextBlock
            {
                Text = titulo, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextoApagado"),
            };
            // Only the first header adds a row definition, so all four headers share row 0.
            if (grade.RowDefinitions.Count == 0)
                grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(cabecalho, coluna);
            grade.Children.Add(cabecalho);
        }

        foreach (var (nome, preco) in _custos.Itens)
        {
            // The row index is the count before adding, so the first item lands in row 1, under
            // the headers.
            var linha = grade.RowDefinitions.Count;
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var nomeTb = new TextBlock
            {
                Text = nome, Foreground = (Brush)FindResource("TextoNormal"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 8, 2),
            };
            // The name uses the count after adding, so the first item's box is "Preco2". An item
            // without a price starts empty instead of showing a number.
            var caixa = new TextBox
            {
                Name = "Preco" + grade.RowDefinitions.Count, Text = preco.SemPreco ? "" : preco.Valor.ToString("0.00", Pt), Margin = new Thickness(0, 2, 4, 2),
                HorizontalContentAlignment = HorizontalAlignment.Right,
            };
            // Per-row copies captured by the closures below. aceito holds the last value the box
            // accepted and is restored on bad input.
            var precoDoItem = nome;
            var aceito = preco.Valor;
            caixa.LostFocus += (_, _) =>
            {
                // Commas become dots before an invariant parse, so "12,5" reads as 12.5.
                // "1.234,56" turns into "1.234.56", fails to parse, and the box reverts like any
                // negative or non-numeric entry.
                if (!double.TryParse(caixa.Text.Replace(',', '.'), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var v) || v < 0)
                {
                    caixa.Text = aceito.ToString("0.00", Pt);
                    return;
                }
                aceito = v;
                AplicarPreco(precoDoItem, v);
                // Accepted values are rewritten with two decimals, e.g. 12.5 shows as "12.50".
                caixa.Text = v.ToString("0.00", Pt);
            };
            // Clearing focus raises LostFocus, so Enter commits the price the same way as leaving
            // the box.
            caixa.KeyDown += (_, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
            var unidade = new TextBlock
            {
                Text = "/" + preco.Unidade, Foreground = (Brush)FindResource("TextoApagado"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // O código SINAPI fica na tabela mesmo: é igual para qualquer obra no estado, e achar
            // o certo na planilha da SINAPI é o passo demorado — feito uma vez, vale sempre.
            var codigo = new TextBox
            {
                Text = _custos.CodigosSinapi.GetValueOrDefault(nome, ""),
                Margin = new Thickness(6, 2, 0, 2),
                ToolTip = "o código SINAPI deste item (composição ou insumo, na mesma unidade): " +
                          "o preço vem da planilha da SINAPI importada — use a procura acima para achar o código",
                Tag = nome,
            };
            // Compared on LostFocus so that leaving the box without a change does not re-apply the
            // code and re-price the item.
            var codigoAceito = codigo.Text;
            // Records this row as the target for codes picked in the SINAPI search.
            codigo.GotFocus += (_, _) => { codigoAceito = codigo.Text; _itemDaCaixaSinapi = nome; };
            codigo.LostFocus += (_, _) =>
            {
                if (codigo.Text.Trim() == codigoAceito) return;
                // The item name comes from Tag, set to the row's item when the box was built.
                DefinirCodigoSinapi((string)codigo.Tag, codigo.Text);
            };
            codigo.KeyDown += (_, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
            // Items without a price get a prompt in place of a source. Reference prices are
            // prefixed and drawn with the "Destaque" brush.
            var fonte = new TextBlock
            {
                Text = preco.SemPreco
                    ? "SEM PREÇO — ponha o seu: SINAPI, a sua planilha ou digitando"
                    : (preco.DeReferencia ? "REFERÊNCIA — " : "") + preco.Fonte,
                Foreground = (Brush)FindResource(preco.DeReferencia ? "Destaque" : "TextoApagado"),
                FontSize = 11, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 2, 0, 2),
            };

            Grid.SetRow(nomeTb, linha);
            Grid.SetRow(caixa, linha); Grid.SetColumn(caixa, 1);
            Grid.SetRow(unidade, linha); Grid.SetColumn(unidade, 2);
            Grid.SetRow(codigo, linha); Grid.SetColumn(codigo, 3);
            Grid.SetRow(fonte, linha); Grid.SetColumn(fonte, 4);
            grade.Children.Add(nomeTb);
            grade.Children.Add(caixa);
            grade.Children.Add(unidade);
            grade.Children.Add(codigo);
            grade.Children.Add(fonte);
        }
        Formulario.Children.Add(grade);
    }

    /// <summary>O item cuja caixa SINAPI teve o foco por último: é ele que recebe o código clicado na procura.</summary>
    private string? _itemDaCaixaSinapi;

    /// <summary>
    /// The imported base is stored as JSON in the settings folder. LerSinapi writes it and
    /// SinapiGuardada reads it back.
    /// </summary>
    private static string CaminhoDaSinapi => Path.Combine(AppSettings.Pasta, "sinapi.json");

    /// <summary>A SINAPI importada (null = ainda nao importou).</summary>
    internal static BaseSinapi? SinapiGuardada()
    {
        // A missing file gives null, and so does any read or parse error, so a broken copy looks
        // the same as no import.
        try
        {
            return File.Exists(CaminhoDaSinapi)
                ? BaseSinapi.DeJson(File.ReadAllText(CaminhoDaSinapi)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The base is loaded once while the step is built, and the search handler keeps using that
    /// instance.
    /// </summary>
    private void MontarProcuraNaSinapi()
    {
        var sinapi = SinapiGuardada();
        if (sinapi is null)
        {
            Explicacao("Nenhuma SINAPI importada ainda. Baixe a planilha do mês no site da Caixa " +
                       "(SINAPI → Relatórios de preços, formato Excel) e use \"Importar SINAPI…\".");
            return;
        }

        Explicacao($"SINAPI importada: {sinapi.Descricao}, {sinapi.Itens.Count:N0} composições e insumos. " +
                   "Para achar um código, clique na caixa SINAPI do item e procure aqui pelas " +
                   "palavras (ex.: \"telha aço\"); clicar num resultado põe o código no item.");
        var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        linha.Children.Add(new TextBlock
        {
            Text = "Procurar na SINAPI: ", VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextoNormal"),
        });
        var procura = new TextBox { Name = "ProcuraSinapi", Width = 320, Padding = new Thickness(4, 2, 4, 2) };
        linha.Children.Add(procura);
        Formulario.Children.Add(linha);
        var resultados = new StackPanel { Name = "ResultadosSinapi", Margin = new Thickness(0, 0, 0, 6) };
        Formulario.Children.Add(resultados);

        procura.TextChanged += (_, _) =>
        {
            // Results are rebuilt on every keystroke. Terms shorter than two characters after
            // trimming show nothing, and at most 25 matches are requested.
            resultados.Children.Clear();
            var termo = procura.Text.Trim();
            if (termo.Length < 2) return;
            foreach (var item in sinapi.Procurar(termo, 25))
            {
                var botao = new Button
                {
                    Content = $"{item.Codigo}  {item.Descricao}  (R$ {item.Preco.ToString("N2", Pt)}/{item.Unidade})",
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(4, 2, 4, 2),
                    Foreground = (Brush)FindResource("TextoNormal"),
                };
                botao.Click += (_, _) =>
                {
                    // Without a focused code box there is no target, so the status bar asks the
                    // user to pick one first.
                    if (_itemDaCaixaSinapi is { } alvo) DefinirCodigoSinapi(alvo, item.Codigo);
                    else StatusText.Text = "Clique antes na caixa SINAPI do item que recebe o código " + item.Codigo + ".";
                };
                resultados.Children.Add(botao);
            }
            // An empty result list gets a "nothing found" line so the panel is never silently
            // blank.
            if (resultados.Children.Count == 0)
                resultados.Children.Add(new TextBlock
                {
                    Text = "nada da SINAPI com essas palavras.",
                    Foreground = (Brush)FindResource("TextoApagado"),
                });
        };
    }

    /// <summary>Põe o código num item e aplica o preço da SINAPI importada (com a
    /// desoneração e o estado do último import).</summary>
    internal void DefinirCodigoSinapi(string? item, string codigo)
    {
        // The code is stored even when blank, which clears it. A price is only applied when the
        // code is non-blank and a stored base loads. The message then prefers a warning from
        // ComSinapi that starts with "item:", or else the price now in the table.
        _custos = _custos.ComCodigoSinapi(item, codigo);
        var mensagem = codigo.Trim().Length == 0
            ? item + ": sem código SINAPI."
            : item + ": código SINAPI " + codigo.Trim() + ".";
        if (codigo.Trim().Length > 0 && SinapiGuardada() is { } base_)
        {
            var (novoResultado, _, avisos) = _custos.ComSinapi(base_);
            _custos = novoResultado;
            mensagem = avisos.FirstOrDefault(a => a.StartsWith(item + ":", StringComparison.Ordinal))
                       ?? item + ": R$ " + _custos.Itens.First(i => i.Item1 == item).Item2.Valor
                          .ToString("N2", Pt) + " da " + base_.Descricao + ".";
        }
        CustosMudaram();
        StatusText.Text = mensagem;
    }

    private void ImportarSinapi()
    {
        // Only after the file is chosen are state and payroll regime asked for.
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Planilha da SINAPI (*.xlsx)|*.xlsx|Todos os arquivos (*.*)|*.*",
            Title = "A planilha da SINAPI (Caixa) — composições ou insumos, do estado da obra",
        };
        if (ofd.ShowDialog(this) != true) return;

        // These defaults are used as-is when the sheet has no per-state columns.
        var estado = "MS";
        var desonerado = false;
        if (BaseSinapi.TemColunaPorEstado(ofd.FileName))
        {
            var resposta = PromptDialog.PerguntarTexto(
                this, "SINAPI", "Estado da obra (a sigla, ex.: MS):", "MS");
            // A blank or cancelled state answer aborts the whole import.
            if (string.IsNullOrWhiteSpace(resposta)) return;
            // Normalized, so " ms" becomes "MS".
            estado = resposta.Trim().ToUpperInvariant();
            desonerado = Dialogos.Confirmar(this,
                "Usar os preços COM desoneração da folha?\n\n" +
                "(Na dúvida, \"Não\": é o regime da maioria das empresas.)",
                "SINAPI", "Com desoneração", "Não", false);
        }
        var resultado = LerSinapi(ofd.FileName, estado, desonerado);
        // The result dialog is skipped under test; LerSinapi has already set the status text.
        if (resultado is not null && !RodandoEmTeste)
            Dialogos.Avisar(this, resultado, "RaltaVik — SINAPI");
    }

    /// <summary>Lê o .xlsx da SINAPI, guarda uma cópia ao lado da tabela (para a procura) e põe o
    /// preço nos itens que têm código SINAPI. Devolve o texto para o balão, ou null se falhou.</summary>
    internal string? LerSinapi(string caminho, string estado = "MS", bool desonerado = false)
    {
        // On a read failure the error, or a generic text, goes through Falhou and null is
        // returned.
        var (sinapi, erro) = BaseSinapi.Ler(caminho, estado, desonerado);
        if (sinapi is null)
        {
            Falhou(erro ?? "Não deu para ler a SINAPI.");
            return null;
        }
        try
        {
            // The copy is saved before prices are applied. If saving fails nothing is applied, and
            // search and later code entries use SinapiGuardada to reload it.
            Directory.CreateDirectory(AppSettings.Pasta);
            File.WriteAllText(CaminhoDaSinapi, sinapi.ParaJson(), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Falhou("Não deu para guardar a SINAPI: " + ex.Message);
            return null;
        }

        // Re-prices every item that already has a SINAPI code from the new base.
        var (novo, preenchidos, falhas) = _custos.ComSinapi(sinapi);
        _custos = novo;
        CustosMudaram();
        // Counts table items with no entry in CodigosSinapi, to tell the user how many still need
        // a code.
        var semCodigo = _custos.Itens.Count(i => !_custos.CodigosSinapi.ContainsKey(i.Item1));
        // Empty parts drop out of the message, and at most ten warnings are listed.
        var texto = $"{sinapi.Descricao}: {sinapi.Itens.Count:N0} composições e insumos lidos.\n\n"
                    + (preenchidos > 0 ? $"{preenchidos} preço(s) da tabela vieram da SINAPI. " : "")
                    + (semCodigo > 0 ? $"{semCodigo} item(ns) ainda sem código SINAPI: escreva o código na coluna " +
                                       "SINAPI da tabela (a procura ajuda a achar)." : "") +
                    (falhas.Count > 0 ? $"\n\n{falhas.Count} aviso(s):\n" + string.Join("\n", falhas.Take(10)) : "");
        StatusText.Text = $"SINAPI importada ({sinapi.Descricao}): {preenchidos} preço(s) aplicados.";
        return texto;
    }

    /// <summary>
    /// Called from a price box's LostFocus with an already validated, non-negative value.
    /// </summary>
    private void AplicarPreco(string nome, double valor)
    {
        _custos = _custos.Com(nome, valor);
        CustosMudaram();
    }

    /// <summary>Os preços das composições do sistema de gestão entram na tabela de custos.</summary>
    private void AplicarErp(CompositionLibrary erp)
    {
        _custos = _custos.ComPrecosDoErp(erp);
        CustosMudaram();
        StatusText.Text = "Preços atualizados pelo sistema de gestão.";
    }

    /// <summary>
    /// Runs after every change to _custos. It saves first, then refreshes the summary, re-prices
    /// any study and redraws. On the cost step it rebuilds that step through Adiar so the table
    /// shows the new values.
    /// </summary>
    private void CustosMudaram()
    {
        GravarCustos();
        AtualizarResumo();
        if (_alternativas is not null)
        {
            // Existing alternatives are re-priced with the new table instead of being
            // recalculated.
            _alternativas = EstudoDeAlternativas.Reorcar(_alternativas, _custos);
            // The map is keyed by instance, so it is rebuilt from the returned list for JsonDe
            // lookups to hit.
            _jsonDasAlternativas = MapaDeJson(_alternativas);
        }
        Desenho.InvalidateVisual();
        if (_etapa == EtapaDoCalculo.Custo)
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Custo));
    }

    private void VoltarAosPadroes()
    {
        // The confirmation is skipped under test. Declining leaves the table untouched.
        if (!RodandoEmTeste && !Dialogos.Confirmar(this,
                "Voltar a tabela de custos aos padrões do programa? O que foi editado e lido do " +
                "sistema de gestão se perde.",
                "RaltaVik", "Sim", "Não", true)) return;
        _custos = PadraoDosCustos;
        CustosMudaram();
        StatusText.Text = "Tabela de custos de volta aos padrões.";
    }

    private void ExportarPlanilhaDeCustos()
    {
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Planilha (*.csv)|*.csv",
            FileName = "Tabela de custos do RaltaVik.csv",
        };
        // A cancelled dialog writes nothing.
        if (sfd.ShowDialog(this) != true) return;
        GravarPlanilhaDeCustos(sfd.FileName);
    }

    // Separado do dialogo de abrir/salvar para o teste poder exercitar o caminho real do arquivo.
    internal bool GravarPlanilhaDeCustos(string caminho)
    {
        try
        {
            // Written as UTF-8 with a byte order mark, which spreadsheet programs use to detect
            // the encoding.
            File.WriteAllText(caminho, PlanilhaDePrecos.Escrever(_custos.ParaPlanilha()), new UTF8Encoding(true));
            StatusText.Text = "Planilha de preços gravada em " + caminho + ". Preencha a coluna de preço e use \"Importar\".";
            return true;
        }
        catch (Exception ex)
        {
            // Errors are reported through Falhou, and its return value is passed on.
            return Falhou("Não deu para gravar a planilha: " + ex.Message);
        }
    }

    private void ImportarPlanilhaDeCustos()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog { Filter = "Planilha (*.csv)|*.csv|Todos os arquivos (*.*)|*.*" };
        if (ofd.ShowDialog(this) != true) return;
        var resultado = LerPlanilhaDeCustos(ofd.FileName);
        if (resultado is not null && !RodandoEmTeste)
            Dialogos.Avisar(this, resultado, "RaltaVik — planilha de preços");
    }

    /// <summary>
    /// Reads a filled-in CSV and applies it, with three outcomes. If every matched price equals the
    /// table, nothing changes and a message is still returned. If nothing matches, the failure is
    /// reported and null is returned. Otherwise the new table is adopted.
    /// </summary>
    internal string? LerPlanilhaDeCustos(string caminho)
    {
        string texto;
        try { texto = File.ReadAllText(caminho, Encoding.UTF8); }
        catch (Exception ex) { Falhou("Não deu para ler a planilha: " + ex.Message); return null; }

        var (linhas, avisosDaLeitura) = PlanilhaDePrecos.Ler(texto);
        // Today's date, as dd/MM/yyyy, goes to ComPlanilha with the rows.
        var (novo, aplicados, iguais, avisos) = _custos.ComPlanilha(linhas, DateTime.Now.ToString("dd/MM/yyyy", Pt));
        // Parse warnings go ahead of matching warnings in the combined list.
        avisos.InsertRange(0, avisosDaLeitura);
        // Example: 0 applied and 5 equal reaches this branch. 0 applied and 0 equal falls through
        // to the failure below.
        if (aplicados == 0 && iguais > 0)
        {
            StatusText.Text = "A planilha tem os mesmos preços da tabela: nada mudou.";
            return "Nenhum preço mudou: os da planilha são iguais aos da tabela. " +
                   "Mude a coluna de preço e importe de novo." +
                   (avisos.Count > 0 ? "\n\n" + string.Join("\n", avisos.Take(10)) : "");
        }
        if (aplicados == 0)
        {
            Falhou("Nenhum preço desta planilha casou com a tabela de custos. Use a planilha " +
                   "gravada pelo \"Exportar planilha de preços\" (a primeira coluna é o nome do item) " +
                   "e preencha a coluna de preço." +
                   (avisos.Count > 0 ? "\n\n" + string.Join("\n", avisos.Take(8)) : ""));
            return null;
        }
        _custos = novo;
        CustosMudaram();
        // The table has already been replaced here, and the summary counts changed and unchanged
        // prices and up to ten warnings.
        var resultado = $"{aplicados} preço(s) mudaram pela planilha" +
                        (iguais > 0 ? $"; {iguais} ficaram iguais." : ".") +
                        (avisos.Count > 0 ? $"\n\n{avisos.Count} aviso(s):\n" + string.Join("\n", avisos.Take(10)) : "");
        StatusText.Text = $"{aplicados} preço(s) lido(s) da planilha.";
        return resultado;
    }

    /// <summary>
    /// A configured URL wins: the download runs with a wait cursor, and if it returns no package
    /// the local library is loaded instead. Without a URL, the composition folder is asked for
    /// once, saved to the settings, and loaded.
    /// </summary>
    private async void AtualizarDoSistemaDeGestao()
    {
        var cfg = AppSettings.Carregar();
        if (cfg.UrlDoSistema.Length > 0)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            (CompositionLibrary? pacote, string avisoBaixa) baixado;
            try
            {
                baixado = await Interop.SiteDaFlex.BaixarComposicoesAsync(cfg.UrlDoSistema, null);
            }
            finally
            {
                // Reset in finally so an exception from the download does not leave the wait
                // cursor on.
                Mouse.OverrideCursor = null;
            }
            var (pacote, avisoBaixa) = baixado;
            if (pacote is not null)
            {
                AplicarErp(pacote);
                return;
            }
            StatusText.Text = "Não baixou do sistema (" + avisoBaixa + "); usando a cópia local.";
            AplicarErp(Interop.ErpBridge.CarregarBiblioteca(""));
            return;
        }
        // Only a blank folder setting prompts; a saved one is reused without asking.
        if (string.IsNullOrWhiteSpace(cfg.PastaDeComposicoes))
        {
            var pasta = PromptDialog.PerguntarTexto(this, "Sistema de gestão",
                "Pasta com os arquivos composicoes*.json do sistema de gestão:", "");
            if (string.IsNullOrWhiteSpace(pasta)) return;
            cfg.PastaDeComposicoes = pasta.Trim();
            cfg.Salvar();
        }
        AplicarErp(Interop.ErpBridge.CarregarBiblioteca(cfg.PastaDeComposicoes));
    }
}
