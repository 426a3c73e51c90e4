using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using NordaVex.Core.Output;

namespace NordaVex.App.Dialogs;

/// <summary>Os campos de texto do carimbo da prefeitura (modelo Vellaza), um por linha; null quando o usuário cancela.</summary>
public static class CarimboVellazaDialog
{
    public static VellazaTitleBlockData? Editar(Window dono, VellazaTitleBlockData dados)
    {
        var campos = typeof(VellazaTitleBlockData).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType == typeof(string) && p.CanWrite).ToList();
        var grade = new Grid { Margin = new Thickness(14) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        var caixas = new List<(PropertyInfo Campo, TextBox Caixa)>();
        foreach (var campo in campos)
        {
            grade.RowDefinitions.Add(new RowDefinition());
            var rotulo = new TextBlock { Text = campo.Name, Margin = new Thickness(0, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center };
            var caixa = new TextBox { Text = (string?)campo.GetValue(dados) ?? "", Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(rotulo, caixas.Count);
            Grid.SetRow(caixa, caixas.Count);
            Grid.SetColumn(caixa, 1);
            grade.Children.Add(rotulo);
            grade.Children.Add(caixa);
            caixas.Add((campo, caixa));
        }
        var painel = new StackPanel();
        painel.Children.Add(new ScrollViewer { Content = grade, MaxHeight = 560 });
        if (!Dialogo.Mostrar(dono, "Carimbo da prefeitura", painel)) return null;
        var editado = dados with { };
        foreach (var (campo, caixa) in caixas) campo.SetValue(editado, caixa.Text.Trim());
        return editado;
    }
}
