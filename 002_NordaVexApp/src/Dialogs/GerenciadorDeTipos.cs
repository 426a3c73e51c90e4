using System.Windows;
using System.Windows.Controls;
using NordaVex.Core.Building;

namespace NordaVex.App.Dialogs;

/// <summary>Escolhe o tipo de construção de uma espécie: os do catálogo e os que o modelo já usa.</summary>
public static class GerenciadorDeTipos
{
    /// <summary>O tipo escolhido, ou null se o usuário cancelou. Para esquadrias, <paramref name="porta"/> separa portas de janelas.</summary>
    public static ElementType? Abrir(Window dono, ElementKind especie, ElementType? atual, BuildingModel? modelo, bool? porta = null)
    {
        var tipos = ElementTypeCatalog.Padrao.Concat(modelo?.Tipos.Values ?? Enumerable.Empty<ElementType>())
            .Where(t => t.Especie == especie && (porta is not { } p || (t.AlturaM > 1.9) == p))
            .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.Last())
            .OrderBy(t => t.Nome, StringComparer.CurrentCulture).ToList();
        var lista = new ListBox { ItemsSource = tipos, DisplayMemberPath = nameof(ElementType.Nome), Height = 320, Width = 380 };
        lista.SelectedItem = tipos.FirstOrDefault(t => t.Id == atual?.Id);
        var painel = new StackPanel { Margin = new Thickness(14) };
        painel.Children.Add(lista);
        lista.MouseDoubleClick += (_, _) => Window.GetWindow(lista)!.DialogResult = true;
        return Dialogo.Mostrar(dono, "Tipos", painel) ? lista.SelectedItem as ElementType : null;
    }
}
