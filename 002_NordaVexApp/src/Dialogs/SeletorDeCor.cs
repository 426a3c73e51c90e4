/*
 * Builds a modal color-picker window on demand and returns the confirmed color, or null if it was
 * dismissed. Escolher creates a preview swatch, a hex box and a name label, then three grids
 * (fixed index, hues, grays) whose squares all go into one shared list. A square click and a valid
 * hex entry both update the captured chosen color, the preview and the highlight across that list.
 * Every swatch is painted through DocumentRenderer.ResolveDisplayColor with the light-background
 * flag rather than from raw RGB.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.Core.Model;
using SkiaSharp;

using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;

namespace NordaVex.App.Dialogs;

/// <summary>
/// Seletor de cor que abre como janela flutuante. Replica o seletor do AutoCAD: um índice com as
/// 10 cores fixas, mais uma paleta ampla embaixo (matizes + cinzas) para escolher fora da lista.
///
/// A mostra reaproveita <see cref="DocumentRenderer.ResolveDisplayColor"/> para pintar cada cor
/// conforme o plano de fundo.
/// </summary>
public static class SeletorDeCor
{
    /// <summary>
    /// Width and height of each grid square, in device-independent units.
    /// </summary>
    private const double LadoDaAmostra = 22;
    private const double Folga = 3;

    // Monta uma Window na hora. Devolve null se fechou por Cancelar ou pelo X.
    public static ColorRgb? Escolher(Window? dono, ColorRgb atual, bool fundoClaro, string titulo = "Cor")
    {
        // Both locals are captured by the lambdas below and read after the dialog closes. The
        // choice starts as the incoming color, so confirming without clicking returns atual.
        ColorRgb escolhida = atual;
        bool confirmou = false;

        // Amostra da cor que está valendo, com o nome e o hexadecimal do lado.
        Border amostra = new()
        {
            Width = 54,
            Height = 34,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Background = Pincel(atual, fundoClaro),
        };
        // A resource reference rather than a fixed brush, so the border follows whatever the
        // current theme defines for that key.
        amostra.SetResourceReference(Border.BorderBrushProperty, "LinhaDivisoria");
        TextBox hexadecimal = new()
        {
            Text = Hex(atual),
            Width = 96,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        hexadecimal.SetResourceReference(TextBox.FontFamilyProperty, "FonteMono");
        TextBlock rotuloDoNome = new()
        {
            Text = NomeDe(atual),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        rotuloDoNome.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");

        // Todos os quadradinhos da janela, para acender o halo de quem está escolhido.
        List<Border> todosOsQuadros = [];

        // Shared handler for every square click. Setting the hex text raises TextChanged, but
        // escolhida is already updated by then, so that handler sees no change and does nothing.
        // The guard skips the text write entirely when it already matches.
        Action<ColorRgb> escolher = cor =>
        {
            escolhida = cor;
            amostra.Background = Pincel(cor, fundoClaro);
            rotuloDoNome.Text = NomeDe(cor);
            if (hexadecimal.Text != Hex(cor))
                hexadecimal.Text = Hex(cor);
            RealcarQuadro(todosOsQuadros, cor);
        };

        // Hexadecimal: bate o olho no que está digitado e pinta a barra do rótulo logo.
        hexadecimal.TextChanged += (_, _) =>
        {
            // Partial or invalid text yields null and keeps the previous choice, so typing "#FF00"
            // leaves the old color until all six digits are present.
            ColorRgb? lida = LerHex(hexadecimal.Text);
            if (lida is ColorRgb cor && cor != escolhida)
            {
                escolhida = cor;
                amostra.Background = Pincel(cor, fundoClaro);
                rotuloDoNome.Text = NomeDe(cor);
                RealcarQuadro(todosOsQuadros, cor);
            }
        };

        StackPanel conteudo = new() { Margin = new Thickness(18, 16, 18, 14) };

        // The column count equals the index length, so the ten fixed colors sit on a single row.
        conteudo.Children.Add(Faixa("Cores do AutoCAD",
            MontarGrade(Indice.Select(i => i.Cor).ToList(), Indice.Length,
                fundoClaro, escolher, todosOsQuadros)));
        conteudo.Children.Add(Faixa("Matizes", MontarGrade(LequeDeMatizes(), 12, fundoClaro, escolher, todosOsQuadros)));
        conteudo.Children.Add(Faixa("Cinzas", MontarGrade(Cinzas(), 12, fundoClaro, escolher, todosOsQuadros)));

        RealcarQuadro(todosOsQuadros, atual);

        // Amostra, hexadecimal e nome embaixo das paletas.
        StackPanel rodapeDaCor = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        rodapeDaCor.Children.Add(amostra);
        rodapeDaCor.Children.Add(hexadecimal);
        rodapeDaCor.Children.Add(rotuloDoNome);
        conteudo.Children.Add(rodapeDaCor);

        StackPanel botoes = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // IsDefault makes Enter trigger this button. IsCancel on the other button makes Esc close
        // without setting confirmou.
        Button ok = new() { Content = "Usar esta cor", IsDefault = true };
        Button cancelar = new() { Content = "Cancelar", IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        botoes.Children.Add(ok);
        botoes.Children.Add(cancelar);
        conteudo.Children.Add(botoes);

        Window janela = new()
        {
            Title = titulo,
            Content = conteudo,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
        };
        // An owner is attached only when it is loaded; otherwise the window stays centered on
        // screen.
        if (dono is not null && dono.IsLoaded)
        {
            janela.Owner = dono;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        ok.Click += (_, _) =>
        {
            confirmou = true;
            janela.Close();
        };
        // Blocks until the window closes, so the captured values are final when read below.
        janela.ShowDialog();

        // Cancel, Esc and the title-bar close all leave confirmou false and produce null.
        return confirmou ? escolhida : null;
    }

    // Acende o halo do quadrado da cor escolhida e devolve a borda comum aos outros.
    private static void RealcarQuadro(List<Border> todosOsQuadros, ColorRgb escolhida)
    {
        foreach (Border quadro in todosOsQuadros)
        {
            // Matching is by the Tag value, so a color present in two grids lights up in both.
            // White, for example, appears in the index and as the first gray.
            bool marcado = quadro.Tag is ColorRgb cor && cor == escolhida;
            quadro.BorderThickness = new Thickness(marcado ? 2 : 1);
            quadro.SetResourceReference(Border.BorderBrushProperty, marcado ? "Destaque" : "LinhaDivisoria");
        }
    }

    // Cabeçalho maiúsculo discreto em cima de cada faixa.
    private static FrameworkElement Faixa(string titulo, FrameworkElement conteudo)
    {
        StackPanel painel = new() { Margin = new Thickness(0, 0, 0, 12) };
        TextBlock rotulo = new()
        {
            Text = titulo.ToUpperInvariant(),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(1, 0, 0, 5),
        };
        rotulo.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        painel.Children.Add(rotulo);
        painel.Children.Add(conteudo);
        return painel;
    }

    /// <summary>
    /// Wraps the colors into a uniform grid of clickable squares and registers each square in the
    /// shared list used for highlighting.
    /// </summary>
    private static FrameworkElement MontarGrade(IReadOnlyList<ColorRgb> cores, int colunas,
        bool fundoClaro, Action<ColorRgb> escolher, List<Border> todosOsQuadros)
    {
        // UniformGrid flows children into rows of the given width: the 48 hues at 12 columns form
        // 4 rows.
        UniformGrid painel = new() { Columns = colunas };

        foreach (ColorRgb cor in cores)
        {
            // Captured by the click handler and stored in Tag, where RealcarQuadro compares it
            // against the current choice.
            ColorRgb valor = cor;
            Border quadrado = new()
            {
                Width = LadoDaAmostra,
                Height = LadoDaAmostra,
                Margin = new Thickness(1.5),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                Background = Pincel(valor, fundoClaro),
                Cursor = Cursors.Hand,
                ToolTip = $"{NomeDe(valor)}   {Hex(valor)}",
                Tag = valor,
            };
            quadrado.SetResourceReference(Border.BorderBrushProperty, "LinhaDivisoria");
            quadrado.MouseLeftButtonDown += (_, _) => escolher(valor);
            todosOsQuadros.Add(quadrado);
            painel.Children.Add(quadrado);
        }

        return painel;
    }

    // 4 níveis de brilho * 12 matizes, do mais claro para o mais escuro. 48 cores, 4 linhas.
    private static List<ColorRgb> LequeDeMatizes()
    {
        List<ColorRgb> cores = [];
        // Brightness levels for each row. Saturation is fixed at 0.85, and hue steps by 30 degrees
        // from 0 to 330.
        double[] valores = [1.0, 0.78, 0.56, 0.36];
        foreach (double valor in valores)
            for (int i = 0; i < 12; i++)
                cores.Add(DeHsv(i * 30, 0.85, valor));
        return cores;
    }

    /// <summary>
    /// Twelve evenly spaced grays from white down to black.
    /// </summary>
    internal static List<ColorRgb> Cinzas()
    {
        List<ColorRgb> cores = [];
        for (int i = 0; i < 12; i++)
        {
            // Worked values: i=0 gives 255, i=1 gives 255-23=232, and i=11 gives 0.
            int nivel = 255 - (int)Math.Round(255.0 * i / 11);
            cores.Add(new ColorRgb((byte)nivel, (byte)nivel, (byte)nivel));
        }
        return cores;
    }

    /// <summary>
    /// Standard HSV-to-RGB conversion with hue in degrees (0 to under 360) and saturation and value
    /// in 0..1.
    /// </summary>
    private static ColorRgb DeHsv(double matiz, double saturacao, double valor)
    {
        double c = valor * saturacao;
        // For hue 30, 30/60%2 = 0.5 and |0.5-1| = 0.5, so x = c*0.5, halfway between the two
        // neighbouring primaries.
        double x = c * (1 - Math.Abs(matiz / 60 % 2 - 1));
        double m = valor - c;
        (double r, double g, double b) = matiz switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        // For example, DeHsv(0, 0.85, 1.0) gives c=0.85, x=0, m=0.15, which comes out as (255, 38,
        // 38).
        return new ColorRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    // "#RRGGBB".
    internal static string Hex(ColorRgb cor) => $"#{cor.R:X2}{cor.G:X2}{cor.B:X2}";

    /// <summary>
    /// Parses six hex digits, with or without a leading '#', and returns null for anything else.
    /// </summary>
    internal static ColorRgb? LerHex(string texto)
    {
        // Surrounding spaces are trimmed first, then every leading '#'. NumberStyles.HexNumber
        // accepts upper- and lower-case digits.
        string limpo = texto.Trim().TrimStart('#');
        if (limpo.Length != 6 || !int.TryParse(limpo, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int empacotada))
            return null;
        // Unpacks the 24-bit value: "FF8000" becomes 0xFF8000, giving R=255, G=128, B=0.
        return new ColorRgb((byte)((empacotada >> 16) & 0xFF), (byte)((empacotada >> 8) & 0xFF), (byte)(empacotada & 0xFF));
    }

    /// <summary>
    /// Returns the index name if the color is in the index, otherwise a gray percentage for equal
    /// channels, otherwise the hex string.
    /// </summary>
    internal static string NomeDe(ColorRgb cor)
    {
        // The index is checked first, so (255,255,255) is named "Branco/Preto" rather than "Cinza
        // 100%".
        foreach ((string nome, ColorRgb valor) in Indice)
        {
            if (valor == cor)
                return nome;
        }
        if (cor.R == cor.G && cor.G == cor.B)
            return $"Cinza {(int)Math.Round(cor.R / 2.55)}%";
        return Hex(cor);
    }

    /// <summary>
    /// Converts a model color to the Skia display color for the given background, then into a WPF
    /// brush.
    /// </summary>
    private static SolidColorBrush Pincel(ColorRgb cor, bool fundoClaro)
    {
        SKColor skia = DocumentRenderer.ResolveDisplayColor(cor, fundoClaro);
        SolidColorBrush pincel = new(Color.FromRgb(skia.Red, skia.Green, skia.Blue));
        // Freezing makes the brush immutable, so it can be assigned without WPF tracking later
        // changes to it.
        pincel.Freeze();
        return pincel;
    }

    // O índice das cores fixas. A 7 é o branco em fundo escuro e o preto em fundo claro: a cor
    // branca/preta segue o plano de fundo, como no AutoCAD.
    public static readonly (string Nome, ColorRgb Cor)[] Indice =
    [
        ("Vermelho", new ColorRgb(255, 0, 0)),
        ("Amarelo", new ColorRgb(255, 255, 0)),
        ("Verde", new ColorRgb(0, 255, 0)),
        ("Ciano", new ColorRgb(0, 255, 255)),
        ("Azul", new ColorRgb(0, 0, 255)),
        ("Magenta", new ColorRgb(255, 0, 255)),
        ("Branco/Preto", new ColorRgb(255, 255, 255)),
        ("Cinza médio", new ColorRgb(128, 128, 128)),
        ("Cinza claro", new ColorRgb(192, 192, 192)),
        ("Cinza escuro", new ColorRgb(46, 46, 46)),
    ];
}
