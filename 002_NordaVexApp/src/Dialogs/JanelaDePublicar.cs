using System.Windows;
using System.Windows.Controls;
using NordaVex.Core.Output;

namespace NordaVex.App.Dialogs;

/// <summary>
/// PUBLICAR: quais pranchas (e o modelo) saem, e para onde — um PDF de várias páginas ou uma impressora.
/// </summary>
public static class JanelaDePublicar
{
    /// <summary>O que o usuário marcou. <see cref="Saida"/> é <see cref="PlotConfiguration.SaidaPdf"/> ou o nome da impressora.</summary>
    public sealed record Escolha(bool IncluirModelo, IReadOnlyList<string> Pranchas, string Saida);

    /// <summary>Mostra a lista e espera; null quando o usuário cancela.</summary>
    public static Escolha? Mostrar(Window dono, IReadOnlyList<(string Nome, string Papel)> pranchas,
        bool modeloTemConteudo, IReadOnlyList<string> impressoras)
    {
        var painel = new StackPanel { Margin = new Thickness(14) };
        painel.Children.Add(new TextBlock { Text = "Pranchas a publicar:", Margin = new Thickness(0, 0, 0, 6) });
        var modelo = new CheckBox { Content = "Modelo (tudo o que está desenhado)", IsChecked = false, IsEnabled = modeloTemConteudo };
        painel.Children.Add(modelo);
        var marcas = pranchas.Select(p => new CheckBox { Content = $"{p.Nome}  ({p.Papel})", Tag = p.Nome, IsChecked = true }).ToList();
        foreach (var marca in marcas) painel.Children.Add(marca);

        painel.Children.Add(new TextBlock { Text = "Saída:", Margin = new Thickness(0, 10, 0, 4) });
        var saida = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        saida.Items.Add(PlotConfiguration.SaidaPdf);
        foreach (var impressora in impressoras) saida.Items.Add(impressora);
        saida.SelectedIndex = 0;
        painel.Children.Add(saida);

        if (!Dialogo.Mostrar(dono, "Publicar pranchas", painel, "Publicar")) return null;
        return new Escolha(modelo.IsChecked == true,
            marcas.Where(m => m.IsChecked == true).Select(m => (string)m.Tag).ToList(),
            saida.SelectedItem as string ?? PlotConfiguration.SaidaPdf);
    }
}
