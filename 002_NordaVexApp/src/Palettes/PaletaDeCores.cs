using System.Collections.ObjectModel;
using NordaVex.App.Dialogs;
using NordaVex.Core.Model;

namespace NordaVex.App.Palettes;

/// <summary>
/// As celulas da paleta de cores como uma grade, uma para cada cor do indice do seletor de cor,
/// na mesma ordem.
/// </summary>
public static class PaletaDeCores
{
    public static ObservableCollection<CorVm> ParaSeletor(bool fundoClaro)
    {
        ObservableCollection<CorVm> celulas = new();
        // One cell per index entry in index order, so a cell's position matches the picker's
        // index.
        foreach ((string nome, ColorRgb cor) in SeletorDeCor.Indice)
        {
            celulas.Add(new CorVm(nome, cor, fundoClaro));
        }
        return celulas;
    }
}
