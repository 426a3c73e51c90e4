using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using NordaVex.App.Dialogs;
using NordaVex.Structural.Building;
using static NordaVex.Structural.Building.GalpaoEspacial;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Design;
using NordaVex.Structural.Model;
using Microsoft.Win32;
using static NordaVex.App.Structural.Formularios.CamposDoFormulario;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural : Window
{
    /// <summary>Pergunta onde gravar a planilha das cargas na fundação e a grava.</summary>
    void ExportarCargasNaFundacao(GalpaoCalculado c)
    {
        var dialogo = new SaveFileDialog
        {
            Filter = "Planilha CSV (*.csv)|*.csv",
            FileName = string.IsNullOrWhiteSpace(_obra)
                ? "Cargas na fundação.csv"
                : "Cargas na fundação — " + Limpar(_obra) + ".csv",
            DefaultExt = ".csv",
        };
        // ShowDialog returns null or false when the user cancels or closes the dialog, and in that
        // case nothing is written.
        if (dialogo.ShowDialog(this) != true)
            return;
        GravarCargasNaFundacao(c, dialogo.FileName);
    }

    internal void GravarCargasNaFundacao(GalpaoCalculado c, string caminho)
    {
        try
        {
            // The true flag writes a UTF-8 byte order mark, so spreadsheet programs that look for
            // it read the accented headers and names correctly.
            File.WriteAllText(caminho, CargasNaFundacao.ParaCsv(c.QuadroDaFundacao), new UTF8Encoding(true));
            StatusText.Text = "Cargas na fundação gravadas em " + caminho;
        }
        catch (Exception ex)
        {
            // Any write failure, such as a locked file or a bad path, is shown to the user. The
            // status text then keeps its old message.
            Dialogos.Erro(this, "Não deu para gravar a planilha: " + ex.Message, "RaltaVik");
        }
    }

    /// <summary>Uma verificação no formulário: a conta resumida e, abaixo, os passos do cálculo.</summary>
    void LinhaDeVerificacao(Verificacao v)
    {
        var bloco = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        bloco.Children.Add(new TextBlock
        {
            Text = $"{v.Nome} — {v.Item}:  {v.Solicitante:0.###} / {v.Resistente:0.###} {v.Unidade}  = {v.Aproveitamento:P0}  {(v.Passa ? "OK" : "NÃO PASSA")}",
            Foreground = (Brush)FindResource(v.Passa ? "TextoNormal" : "Destaque"),
            FontWeight = v.Passa ? FontWeights.Normal : FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        var passos = v.Passos;
        // Calculation steps take priority. Detalhe is shown only when there are no steps, and
        // nothing is shown when it is empty.
        if (passos.Count > 0)
        {
            foreach (var p in passos)
                bloco.Children.Add(new TextBlock
                {
                    Text = p.ToString(),
                    Foreground = (Brush)FindResource(p.EhNota ? "TextoApagado" : "TextoNormal"),
                    FontSize = 11,
                    FontStyle = p.EhNota ? FontStyles.Italic : FontStyles.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(12, 1, 0, 0),
                });
        }
        else if (v.Detalhe.Length > 0)
        {
            bloco.Children.Add(new TextBlock
            {
                Text = v.Detalhe,
                Foreground = (Brush)FindResource("TextoApagado"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 1, 0, 0),
            });
        }
        Formulario.Children.Add(bloco);
    }

    /// <summary>As verificações das peças fora do pórtico, da mais aproveitada para a menos.</summary>
    void MontarGradeDeVerificacoes(GalpaoCalculado c)
    {
        var grade = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MaxHeight = 260,
            Margin = new Thickness(0, 0, 0, 6),
        };
        grade.Columns.Add(new DataGridTextColumn { Header = "Peça", Binding = new Binding("Peca"), Width = 170 });
        grade.Columns.Add(new DataGridTextColumn { Header = "Perfil", Binding = new Binding("Perfil"), Width = 150 });
        grade.Columns.Add(new DataGridTextColumn { Header = "Crítica", Binding = new Binding("Critica"), Width = 130 });
        grade.Columns.Add(new DataGridTextColumn { Header = "Aprov.", Binding = new Binding("Aproveitamento"), Width = 60 });
        grade.Columns.Add(new DataGridTextColumn { Header = "Situação", Binding = new Binding("Situacao"), Width = 85 });
        // Frame members already have their own section, so their results are removed here by
        // matching the same result objects.
        var doPortico = new HashSet<ResultadoDaVerificacao>(c.VerificacoesDoPortico.Values);
        grade.ItemsSource = c.Todas()
            .Where(v => v.Verificacoes.Count > 0 && !doPortico.Contains(v))
            .OrderByDescending(v => v.Aproveitamento)
            .Select(v => new
            {
                v.Peca,
                v.Perfil,
                Critica = v.Critica?.Nome ?? "—",
                Aproveitamento = v.Aproveitamento.ToString("P0", Pt),
                Situacao = v.Passa ? "OK" : "NÃO PASSA",
            })
            .ToList();
        Formulario.Children.Add(grade);
    }

    /// <summary>Destaca uma barra no desenho; nos resultados, refaz o formulário com ela.</summary>
    void EscolherBarra(int? id)
    {
        // Picking the bar already chosen, including null twice, skips the redraw and the form
        // rebuild.
        if (_barraEscolhida == id)
            return;
        _barraEscolhida = id;
        Desenho.InvalidateVisual();
        // Only the results step lists the chosen bar, so other steps just redraw. The rebuild is
        // deferred, and the scroll reset runs after the new form is in place.
        if (_etapa == EtapaDoCalculo.Resultados)
            Adiar(() =>
            {
                MostrarEtapa(EtapaDoCalculo.Resultados);
                RolagemDoFormulario.ScrollToTop();
            });
    }

    /// <summary>
    /// Expõe o cálculo que estava na tela, para a checagem do pórtico ver o que o engenheiro viu.
    /// </summary>
    internal GalpaoCalculado? CalculoAnteriorDeTeste => _calculoAnterior;

    internal IReadOnlyList<SugestaoTestada>? SugestoesDeTeste => _sugestoes;

    internal Task TestarSugestoesDeTeste() => TestarSugestoes();

    internal void UsarSugestaoDeTeste(SugestaoTestada s) => UsarSugestao(s);

    /// <summary>
    /// Não basta ligar a caixa: o valor só percorre AoTrocarVista3D na mudança dela. Por isso
    /// _vista3D é posto aqui mesmo, junto com a caixa, e o desenho é refeito.
    /// </summary>
    internal void LigarVista3DDeTeste(bool ligar)
    {
        Vista3DNaTela.IsChecked = ligar;
        // Setting IsChecked alone may not raise the handler when the value is unchanged, so the
        // field is set directly as well.
        _vista3D = ligar;
        Desenho.InvalidateVisual();
    }

    internal bool No3DDeTeste => No3D;

    /// <summary>
    /// A vista 3D fica no lugar do espaço editável; nas demais etapas segue a caixa marcada quando
    /// há cálculo, menos na edição da tesoura, nas ligações, nas peças e nos resultados.
    /// </summary>
    bool No3D => _etapa == EtapaDoCalculo.Espaco ||
        (_vista3D && _calculado is not null &&
            _etapa is not (EtapaDoCalculo.EditarTesoura or EtapaDoCalculo.Ligacoes
                or EtapaDoCalculo.Fabricacao or EtapaDoCalculo.Resultados));

    void AoTrocarVista3D(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so the indeterminate state counts as off.
        _vista3D = Vista3DNaTela.IsChecked == true;
        // O 3D com os perfis sai do cálculo: sem ele, a caixa marcada não faz nada à vista.
        if (_vista3D && _calculado is null)
            StatusText.Text = "O 3D com os perfis sai do cálculo: calcule (F5) para vê-lo.";
        Desenho.InvalidateVisual();
    }

    /// <summary>
    /// A vista 3D do modelo espacial com as barras coradas pelo aproveitamento, guardada enquanto
    /// o modelo e o cálculo forem os mesmos.
    /// </summary>
    Galpao3DSolido.Vista VistaColorida(ModeloEspacial m)
    {
        var calc = EspacialAtual();
        // O cache vale enquanto o modelo e o cálculo forem os mesmos.
        if (_malhaColorida is (var modelo, var calcEm, var vista) && ReferenceEquals(modelo, m)
            && ReferenceEquals(calcEm, calc))
            return vista;
        var novo = Galpao3DSolido.MontarVista(m, false, AproveitamentoNo3D(m, calc));
        _malhaColorida = (m, calc, novo);
        return novo;
    }

    /// <summary>
    /// Como o viewport cora uma barra. Com o cálculo espacial, pela verificação da própria barra.
    /// Sem ele, as barras dos pórticos pelo aproveitamento da barra de origem no pórtico plano e as
    /// terças pelo aproveitamento da terça.
    /// </summary>
    Func<Barra3D, double?> AproveitamentoNo3D(ModeloEspacial m, GalpaoEspacialCalculado? e)
    {
        if (e is not null)
            return b => e.Verificacoes.TryGetValue(b.Id, out var v) ? v.Aproveitamento : null;
        var porId = new Dictionary<int, double>();
        // With no calculation results, porId stays empty and only the purlins are coloured.
        IReadOnlyDictionary<int, double> aproveitamentos = AproveitamentosDoCalculo() ?? new Dictionary<int, double>();
        IReadOnlyList<Barra> barrasP = m.Plano.Modelo.Portico.Barras;
        // Index i of each frame polyline matches index i of the plane frame's bar list. The loop
        // stops at the shorter of the two lists, and bars with no utilisation in the calculation
        // are left out of porId.
        foreach (var poli in m.BarrasDosPorticos)
            for (int i = 0; i < poli.Count && i < barrasP.Count; i++)
                if (aproveitamentos.TryGetValue(barrasP[i].Id, out double apr))
                    porId[poli[i].Id] = apr;
        double terca = m.Plano.Terca.Aproveitamento;
        return b =>
        {
            // Frame bars come first. Among the others, only purlins get the single purlin
            // utilisation, and every other bar gets no value.
            if (porId.TryGetValue(b.Id, out double a)) return a;
            return b.Papel == PapelDaBarra.Terca ? terca : null;
        };
    }

    /// <summary>
    /// A barra do pórtico plano que deu origem a uma barra 3D: o índice na polilinha do pórtico é o
    /// da barra 2D.
    /// </summary>
    static int? BarraDoPorticoNo3D(ModeloEspacial m, Barra3D b)
    {
        IReadOnlyList<Barra> barrasP = m.Plano.Modelo.Portico.Barras;
        foreach (var poli in m.BarrasDosPorticos)
        {
            int i = -1;
            // The match is by reference, and the first polyline that holds b wins. A bar outside
            // every frame polyline, or past the end of the 2D list, gives null.
            for (int k = 0; k < poli.Count; k++) if (ReferenceEquals(poli[k], b)) { i = k; break; }
            if (i >= 0 && i < barrasP.Count) return barrasP[i].Id;
        }
        return null;
    }
}
