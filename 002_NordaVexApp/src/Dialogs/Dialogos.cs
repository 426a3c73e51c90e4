using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NordaVex.App.Dialogs;

/// <summary>
/// O padrão para os avisos e confirmações do NordaVex: uma janela própria em vez da MessageBox, para
/// ter o ícone do estado, a pergunta num parágrafo razoável e os botões escritos como a ação
/// (Salvar / Sair sem salvar, e não Sim / Não).
/// </summary>
public static class Dialogos
{
    private const double LarguraDoTexto = 430;

    public static void Avisar(Window dono, string mensagem, string titulo = "NordaVex")
        => Mostrar(dono, titulo, mensagem, TomDoAviso.Informacao, [Botao.Ok]);

    public static void Alertar(Window dono, string mensagem, string titulo = "NordaVex")
        => Mostrar(dono, titulo, mensagem, TomDoAviso.Atencao, [Botao.Ok]);

    public static void Erro(Window dono, string mensagem, string titulo = "NordaVex")
        => Mostrar(dono, titulo, mensagem, TomDoAviso.Erro, [Botao.Ok]);

    /// <param name="perigoso">Descarte/remoção: tom de atenção e o botão de recusa como padrão.</param>
    public static bool Confirmar(Window dono, string mensagem, string titulo = "NordaVex",
        string sim = "Sim", string nao = "Não", bool perigoso = false)
    {
        var botoes = new[]
        {
            new Botao(sim, true, Padrao: !perigoso),
            new Botao(nao, false, Padrao: perigoso, Cancela: true),
        };

        // Comparing with true turns null (X, or Esc when no button cancels) into a refusal.
        return Mostrar(dono, titulo, mensagem, perigoso ? TomDoAviso.Atencao : TomDoAviso.Pergunta, botoes) == true;
    }

    /// <summary>Sim / Não / Cancelar, para a saída que pergunta se deve salvar antes.</summary>
    public static RespostaTripla PerguntarTresSaidas(Window dono, string mensagem, string titulo = "NordaVex",
        string sim = "Salvar", string nao = "Não salvar", string cancelar = "Cancelar")
    {
        var botoes = new[]
        {
            new Botao(sim, true, Padrao: true),
            new Botao(nao, false),
            new Botao(cancelar, null, Cancela: true),
        };

        var resposta = Mostrar(dono, titulo, mensagem, TomDoAviso.Pergunta, botoes);
        // The X leaves the result null, so closing the window counts as Cancelar and never as
        // Salvar or Não salvar.
        return resposta switch
        {
            true => RespostaTripla.Sim,
            false => RespostaTripla.Nao,
            _ => RespostaTripla.Cancelar,
        };
    }

    /// <summary>
    /// Um texto em colunas (um relatório): num campo com o tipo monoespaçado e rolagem, numa janela
    /// maior que a das mensagens.
    /// </summary>
    public static bool Relatorio(Window dono, string titulo, string texto, TomDoAviso tom = TomDoAviso.Informacao,
        bool confirmar = false, string sim = "Continuar", string nao = "Cancelar")
    {
        var botoes = confirmar
            ? new[] { new Botao(sim, true), new Botao(nao, false, Padrao: true, Cancela: true) }
            : new[] { Botao.Ok };

        return Mostrar(dono, titulo, texto, tom, botoes, relatorio: true) == true;
    }

    /// <returns>
    /// O resultado do botão que acaba a janela (a tecla Esc vale o do botão de cancelar), ou null se
    /// ela fechou pelo X.
    /// </returns>
    private static bool? Mostrar(Window? dono, string titulo, string texto, TomDoAviso tom,
        IReadOnlyList<Botao> botoes, bool relatorio = false)
    {
        bool? resposta = null;
        // The callback only records the result. Closing by the X never calls it, so the dialog
        // then returns null.
        var janela = Montar(titulo, texto, tom, botoes, relatorio, r => resposta = r);

        // Centralizada no dono quando ele já está carregado; senão, no centro da tela.
        if (dono != null && dono.IsLoaded)
        {
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        janela.ShowDialog();
        return resposta;
    }

    /// <summary>Monta a janela do aviso sem mostrá-la.</summary>
    internal static Window Montar(string titulo, string texto, TomDoAviso tom,
        IReadOnlyList<Botao> botoes, bool relatorio, Action<bool?> responder)
    {
        var grade = new Grid { Margin = new Thickness(22, 20, 22, 16) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star row lets the report body fill the window height while the button row keeps its
        // natural height.
        grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var icone = MontarIcone(tom);
        // The 16-unit right margin separates the icon from the text, and the 1-unit top margin
        // aligns it with the first line.
        icone.Margin = new Thickness(0, 1, 16, 0);
        icone.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(icone, 0);
        Grid.SetRow(icone, 0);
        grade.Children.Add(icone);

        var corpo = relatorio ? MontarRelatorio(texto) : MontarMensagem(texto);
        Grid.SetColumn(corpo, 1);
        Grid.SetRow(corpo, 0);
        grade.Children.Add(corpo);

        var linha = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        Grid.SetColumn(linha, 1);
        Grid.SetRow(linha, 1);
        grade.Children.Add(linha);

        var janela = new Window
        {
            Title = titulo,
            Content = grade,
            SizeToContent = relatorio ? SizeToContent.Manual : SizeToContent.WidthAndHeight,
            ResizeMode = relatorio ? ResizeMode.CanResize : ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            MinWidth = 380,
        };

        if (relatorio)
        {
            janela.Width = 760;
            janela.Height = 520;
        }

        Button? foco = null;
        foreach (var b in botoes)
        {
            var botao = new Button
            {
                Content = b.Rotulo,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = b.Padrao,
                IsCancel = b.Cancela,
            };

            // Each handler captures its own button's result, including null for a cancel button.
            var valor = b.Resultado;
            botao.Click += (_, _) =>
            {
                responder(valor);
                janela.Close();
            };

            linha.Children.Add(botao);
            // Only the first button marked Padrao takes the initial focus. A later Padrao button
            // still gets IsDefault, but not the focus.
            foco ??= b.Padrao ? botao : null;
        }

        // Esc responde com o resultado do botão de cancelar, onde quer que esteja o foco.
        janela.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
                return;

            // If no button cancels, Esc responds null, the same as the X. Confirmar and Relatorio
            // then read that as false.
            var cancela = botoes.FirstOrDefault(b => b.Cancela);
            responder(cancela?.Resultado);
            janela.Close();
            // Handled stops Esc from also reaching the IsCancel button, so responder runs only
            // once for the key.
            e.Handled = true;
        };

        janela.Loaded += (_, _) =>
        {
            // With no Padrao button, focus falls back to the last button in the row. With no
            // buttons at all, nothing is focused.
            var focado = foco ?? linha.Children.OfType<Button>().LastOrDefault();
            // Foca no botão padrão (ou no último), para a tecla certa já acertar o destino.
            focado?.Focus();
        };

        return janela;
    }

    /// <summary>
    /// MaxWidth makes long messages wrap at 430 units instead of widening the window.
    /// </summary>
    private static FrameworkElement MontarMensagem(string texto) => new TextBlock
    {
        Text = texto,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = LarguraDoTexto,
        LineHeight = 19,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static FrameworkElement MontarRelatorio(string texto)
    {
        var caixa = new TextBox
        {
            Text = texto,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            BorderThickness = new Thickness(1),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10, 8, 10, 8),
        };
        // The font is a resource reference, so it follows the app's FonteMono resource. If that
        // key is missing, the default font stays.
        caixa.SetResourceReference(Control.FontFamilyProperty, "FonteMono");
        return caixa;
    }

    /// <summary>
    /// O ícone do estado: um círculo contornado com o sinal na cor do tom.
    /// </summary>
    private static FrameworkElement MontarIcone(TomDoAviso tom)
    {
        // Information and Pergunta share the muted colour. Only Atencao and Erro get accent
        // colours.
        var cor = tom switch
        {
            TomDoAviso.Atencao => "DestaqueSuave",
            TomDoAviso.Erro => "Destaque",
            _ => "TextoApagado",
        };

        // Atencao and Erro share the exclamation-style path and differ only in colour.
        var caminho = tom switch
        {
            TomDoAviso.Informacao => "M 17,14 L 17,25 M 17,9.5 L 17,11.5",
            TomDoAviso.Pergunta => "M 12,12.5 C 12,9.6 14.2,8 17,8 C 19.8,8 22,9.7 22,12.3 C 22,15.4 17,15.8 17,19.5 M 17,23.5 L 17,25.5",
            _ => "M 17,8.5 L 17,19 M 17,23.5 L 17,25.5",
        };

        var sinal = new Path
        {
            Data = Geometry.Parse(caminho),
            StrokeThickness = 2.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
        };
        sinal.SetResourceReference(Shape.StrokeProperty, cor);

        var borda = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            BorderThickness = new Thickness(2),
            Child = sinal,
        };
        borda.SetResourceReference(Border.BorderBrushProperty, cor);

        // This pulls the sign back by the circle's 2-unit border thickness, so the path
        // coordinates line up inside the 34-unit circle.
        sinal.Margin = new Thickness(-2, -2, 0, 0);
        return borda;
    }

    internal sealed record Botao(string Rotulo, bool? Resultado, bool Padrao = false, bool Cancela = false)
    {
        /// <summary>
        /// OK is both default and cancel, so Enter, Esc and the X all end an information box. Enter
        /// and Esc return true, and the X returns null.
        /// </summary>
        public static Botao Ok => new("OK", true, Padrao: true, Cancela: true);
    }
}

/// <summary>O tom de um aviso: escolhe o sinal e a cor do ícone.</summary>
public enum TomDoAviso { Informacao, Pergunta, Atencao, Erro }

/// <summary>A resposta de <see cref="Dialogos.PerguntarTresSaidas"/>: o primeiro botão, o segundo ou cancelar.</summary>
public enum RespostaTripla { Sim, Nao, Cancelar }
