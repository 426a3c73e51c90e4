using System.Collections.ObjectModel;
using System.Windows;
using Application = System.Windows.Application;
using SkiaSharp;

namespace NordaVex.App;

/// <summary>O tema claro e o escuro são paletas de recursos; aqui também ficam as cores do desenho.</summary>
public static class Tema
{
    private const string PaletaClara = "pack://application:,,,/NordaVex;component/Themes/Paleta.Clara.xaml";
    private const string PaletaEscura = "pack://application:,,,/NordaVex;component/Themes/Paleta.Escura.xaml";

    public static bool Claro { get; private set; }

    /// <summary>
    /// Claro is recorded even when there is no Application, so drawing colours can still follow the
    /// chosen theme.
    /// </summary>
    public static void Aplicar(bool claro)
    {
        Claro = claro;
        var app = Application.Current;
        if (app is null)
            return;
        var paleta = new ResourceDictionary { Source = new Uri(claro ? PaletaClara : PaletaEscura, UriKind.Absolute) };
        Collection<ResourceDictionary> merged = app.Resources.MergedDictionaries;
        // The palette always occupies slot 0 of MergedDictionaries. Switching themes replaces it
        // instead of stacking another one, so other merged dictionaries must come after it.
        if (merged.Count == 0)
            merged.Add(paleta);
        else
            merged[0] = paleta;
    }

    /// <summary>Cor da grade fina, de acordo com o fundo.</summary>
    public static SKColor GradeFina(bool fundoClaro) => fundoClaro ? new(0, 0, 0, 22) : new(255, 255, 255, 20);

    /// <summary>Cor da grade grossa, de acordo com o fundo.</summary>
    public static SKColor GradeGrossa(bool fundoClaro) => fundoClaro ? new(0, 0, 0, 45) : new(255, 255, 255, 42);

    /// <summary>Cor da mira, de acordo com o fundo.</summary>
    public static SKColor Mira(bool fundoClaro) => fundoClaro ? new(90, 90, 90, 160) : new(200, 200, 200, 120);

    /// <summary>
    /// This is a fixed dark background that does not follow the theme. The grid and crosshair
    /// colours take their contrast from the fundoClaro argument.
    /// </summary>
    public static readonly SKColor FundoDoDesenho = new(33, 40, 48);
    public static readonly SKColor Selecao        = new(0, 200, 255);
    public static readonly SKColor Auxiliar       = new(255, 170, 0);
    public static readonly SKColor Realce         = new(255, 255, 160);
    public static readonly SKColor Alca           = new(40, 110, 240);
    /// <summary>
    /// The two selection-window colours tell apart the window mode (JanelaInteira) from the
    /// crossing mode (JanelaCerca).
    /// </summary>
    public static readonly SKColor JanelaInteira  = new(70, 150, 255);
    public static readonly SKColor JanelaCerca    = new(110, 220, 110);
}
