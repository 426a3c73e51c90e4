using System.Windows;
using System.Windows.Controls;

namespace NordaVex.App.Palettes;

/// <summary>
/// O estado guardado de uma paleta: se aparece, se esta recolhida e, quando solta numa janela propria,
/// a posicao e o tamanho dessa janela.
/// </summary>
public sealed class EstadoDaPaleta
{
    /// <summary> So o cabecalho aparece; o conteudo fica recolhido. </summary>
    public bool Recolhida { get; set; }

    /// <summary> Solta numa janela propria, em vez de presa na coluna. </summary>
    public bool Flutuando { get; set; }

    /// <summary> Posicao e tamanho da janela solta. </summary>
    public double X { get; set; }
    /// <summary>
    /// The window fields stay zero unless the palette was floating when the state was read.
    /// </summary>
    public double Y { get; set; }
    public double Largura { get; set; }
    public double Altura { get; set; }
    public string Chave { get; set; } = "";
    public bool Visivel { get; set; } = true;
}

public sealed class DocaDePaletas
{
    // Altura mínima útil de cada paleta aberta na coluna.
    public const double AlturaUtilMinima = 200;

    // Altura aproximada que uma paleta recolhida ocupa na coluna.
    private const double AlturaDoCabecalho = 36;

    /// <summary>
    /// The order of registration is the order of the rows in the column and the tie-break when
    /// recency is unknown.
    /// </summary>
    private readonly List<Paleta> _paletas = new();
    /// <summary>
    /// Holds only floating palettes; a palette is a key here exactly while it sits in its own
    /// window.
    /// </summary>
    private readonly Dictionary<Paleta, Window> _soltas = new();
    /// <summary>
    /// The most recently focused palette is at index 0; a palette never focused is absent.
    /// </summary>
    private readonly List<Paleta> _recentes = new();
    private readonly Grid _grade;
    private readonly Window _janelaPrincipal;

    public DocaDePaletas(Grid grade, Window janelaPrincipal)
    {
        _grade = grade;
        _janelaPrincipal = janelaPrincipal;
    }

    public bool TemPaletaPresa => _paletas.Any(p => p.Visibility == Visibility.Visible && !p.Flutuando);

    public IReadOnlyList<Paleta> Paletas => _paletas;

    public void Registrar(Paleta paleta)
    {
        _paletas.Add(paleta);
        // Closing always hides the palette; a floating one is docked again first, so it never
        // stays hidden inside an orphan window.
        paleta.Fechou += (_, _) =>
        {
            paleta.Visibility = Visibility.Collapsed;
            if (paleta.Flutuando)
            {
                Prender(paleta);   // fechar uma paleta solta leva ela de volta para a coluna, escondida
            }
            Remontar();
        };
        paleta.AlternouFlutuar += (_, _) =>
        {
            if (paleta.Flutuando)
            {
                Prender(paleta);
            }
            else
            {
                Soltar(paleta);
            }
            Remontar();
        };
    }

    public Paleta? Buscar(string chave) => _paletas.FirstOrDefault(p => p.Chave == chave);

    /// <summary> Alterna uma paleta e devolve se ela ficou aparecendo. </summary>
    public bool Alternar(string chave)
    {
        Paleta? paleta = Buscar(chave);
        if (paleta is null)
        {
            return false;
        }

        // Opening leaves a palette where it was; only hiding docks a floating one back.
        bool abre = paleta.Visibility != Visibility.Visible;
        paleta.Visibility = abre ? Visibility.Visible : Visibility.Collapsed;
        if (!abre && paleta.Flutuando)
        {
            Prender(paleta);
        }
        Remontar();
        return abre;
    }

    /// <summary> Abre a paleta se ela estiver fechada, sem fechar a que esta aberta (ao contrario de <see cref="Alternar"/>). Tampouco expande uma paleta recolhida: quem a recolheu foi o usuario. </summary>
    public void Mostrar(string chave)
    {
        Paleta? paleta = Buscar(chave);
        if (paleta is null || paleta.Visibility == Visibility.Visible)
        {
            return;
        }
        paleta.Visibility = Visibility.Visible;
        Remontar();
    }

    /// <summary>
    /// Abre e expande a paleta e a marca como a mais recente, de modo que, se faltar altura na coluna,
    /// <see cref="Equilibrar"/> recolha as outras antes dela.
    /// </summary>
    public void Focar(string chave)
    {
        Paleta? paleta = Buscar(chave);
        if (paleta is null)
        {
            return;
        }

        paleta.Visibility = Visibility.Visible;
        paleta.Recolhida = false;
        _recentes.Remove(paleta);
        _recentes.Insert(0, paleta);
        Equilibrar();
    }

    /// <summary>
    /// Recolhe paletas abertas na coluna, as menos recentes primeiro, enquanto as que ficam abertas
    /// teriam menos de <see cref="AlturaUtilMinima"/> cada. So acomoda: nao reabre paleta que o usuario
    /// recolheu. Sem <paramref name="alturaDisponivel"/>, usa a altura atual da grade.
    /// </summary>
    public void Equilibrar(double? alturaDisponivel = null)
    {
        // Before the grid is laid out its height is zero, in which case nothing is collapsed.
        double altura = alturaDisponivel ?? _grade.ActualHeight;
        List<Paleta> abertas = _paletas
            .Where(p => p.Visibility == Visibility.Visible && !p.Flutuando)
            .ToList();
        // Order is most recent first, then never-focused palettes in registration order, so the
        // loop below collapses from the end of this list.
        List<Paleta> coladas = abertas
            .Where(p => !p.Recolhida)
            .OrderBy(p =>
            {
                int posicao = _recentes.IndexOf(p);
                return posicao < 0 ? int.MaxValue : posicao;
            })
            .ThenBy(p => _paletas.IndexOf(p))
            .ToList();

        if (altura > 0 && coladas.Count > 1)
        {
            // Palettes already collapsed still cost a header each, so they reduce the height
            // shared by the open ones.
            int jaRecolhidas = abertas.Count - coladas.Count;
            // Recolhe do fim (a menos recente) para o começo; a primeira, a mais recente, sempre fica aberta.
            for (int aceitas = coladas.Count; aceitas > 1; aceitas--)
            {
                // E.g. height 700, none collapsed, four open: 175 each is under 200, so the fourth
                // collapses; then (700 - 36) / 3 = 221 stops the loop.
                double alturaPorPaleta = (altura - AlturaDoCabecalho * (jaRecolhidas + coladas.Count - aceitas)) / aceitas;
                if (alturaPorPaleta >= AlturaUtilMinima)
                {
                    break;
                }
                coladas[aceitas - 1].Recolhida = true;
            }
        }

        Remontar();
    }

    /// <summary> As paletas abertas e coladas, da mais alta para a mais baixa. </summary>
    public IReadOnlyList<string> AbertasNaColuna =>
        _paletas
            .Where(p => p.Visibility == Visibility.Visible && !p.Flutuando && !p.Recolhida)
            .Select(p => p.Chave)
            .ToList();

    /// <summary>
    /// A paleta sai da coluna e vira janela solta: é o mesmo controle, movido para outra janela.
    /// </summary>
    private void Soltar(Paleta paleta)
    {
        // The control must leave the grid before it can become the child of the Border; a WPF
        // element has only one logical parent.
        _grade.Children.Remove(paleta);

        Window janela = new()
        {
            Title = paleta.Header?.ToString() ?? "Paleta",
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            Width = paleta.ActualWidth > 60 ? paleta.ActualWidth + 24 : 320,
            Height = paleta.ActualHeight > 60 ? paleta.ActualHeight + 40 : 420
        };
        // Sozinha na janela, a paleta ficaria grudada nas bordas: um Border com Padding da a folga.
        janela.Content = new Border { Padding = new Thickness(8), Child = paleta };
        janela.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "FundoDoPainel");
        // Owner can only be set on a window that has been shown, so before the main window is
        // loaded the floating window stays unowned and uncentred.
        if (_janelaPrincipal.IsLoaded)
        {
            janela.Owner = _janelaPrincipal;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        janela.Closing += (_, e) =>
        {
            // Se o usuario fecha a janela pelo X, a paleta nao morre: volta presa a coluna.
            if (!_soltas.ContainsKey(paleta))
            {
                return;
            }
            e.Cancel = true;
            janela.Dispatcher.BeginInvoke(new Action(() =>
            {
                Prender(paleta);
                Remontar();
            }));
        };

        _soltas[paleta] = janela;
        paleta.Flutuando = true;
        janela.Show();
    }

    /// <summary> A paleta volta para a coluna, no seu lugar entre as outras, e a janela solta fecha. </summary>
    private void Prender(Paleta paleta)
    {
        // Nothing happens for a palette that is not floating.
        if (!_soltas.Remove(paleta, out Window? janela))
        {
            return;
        }
        paleta.Flutuando = false;
        if (janela.Content is Border borda)
        {
            // Detaching the palette from the Border lets Remontar add it to the grid again.
            borda.Child = null;   // a paleta volta para a coluna sem a margem da janela solta
        }
        janela.Content = null;
        janela.Close();
    }

    /// <summary> Refaz a grade com as paletas visiveis e presas, na ordem de registro, e uma divisoria entre cada paleta. </summary>
    public void Remontar()
    {
        // Clearing every row and child and rebuilding is the only way rows change, so splitter
        // sizes the user dragged are lost on every call.
        _grade.Children.Clear();
        _grade.RowDefinitions.Clear();

        List<Paleta> presas = _paletas.Where(p => p.Visibility == Visibility.Visible && !p.Flutuando).ToList();
        for (int i = 0; i < presas.Count; i++)
        {
            Paleta paleta = presas[i];

            if (i > 0)
            {
                _grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
                GridSplitter divisoria = new()
                {
                    Height = 6,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    ResizeDirection = GridResizeDirection.Rows
                };
                // Each splitter sits in its own 6-pixel row between two palettes and resizes the
                // rows on either side.
                Grid.SetRow(divisoria, _grade.RowDefinitions.Count - 1);
                _grade.Children.Add(divisoria);
            }

            _grade.RowDefinitions.Add(new RowDefinition
            {
                Height = paleta.Recolhida ? GridLength.Auto : new GridLength(1, GridUnitType.Star),
                MinHeight = paleta.Recolhida ? 0 : 90
            });
            Grid.SetRow(paleta, _grade.RowDefinitions.Count - 1);
            _grade.Children.Add(paleta);
        }

        // Com todas recolhidas, uma linha elástica no fim fica com a sobra e os cabeçalhos se juntam no alto.
        if (presas.Count > 0 && presas.All(p => p.Recolhida))
        {
            _grade.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }

        Mudou?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Mudou;

    /// <summary> Todas as paletas e onde cada uma esta: coluna ou janela solta, aberta ou recolhida. </summary>
    public List<EstadoDaPaleta> LerEstado()
    {
        List<EstadoDaPaleta> estado = new();
        foreach (Paleta paleta in _paletas)
        {
            EstadoDaPaleta registro = new()
            {
                Chave = paleta.Chave,
                Visivel = paleta.Visibility == Visibility.Visible,
                Recolhida = paleta.Recolhida,
                Flutuando = paleta.Flutuando
            };
            if (_soltas.TryGetValue(paleta, out Window? janela))
            {
                registro.X = janela.Left;
                registro.Y = janela.Top;
                registro.Largura = janela.Width;
                registro.Altura = janela.Height;
            }
            estado.Add(registro);
        }
        return estado;
    }

    /// <summary> Volta a disposicao de <see cref="LerEstado"/>. </summary>
    public void AplicarEstado(IEnumerable<EstadoDaPaleta> estados)
    {
        foreach (EstadoDaPaleta registro in estados)
        {
            Paleta? paleta = Buscar(registro.Chave);
            if (paleta is null)
            {
                continue;
            }
            paleta.Visibility = registro.Visivel ? Visibility.Visible : Visibility.Collapsed;
            paleta.Recolhida = registro.Recolhida;
            // A palette saved as floating but hidden is restored docked and hidden.
            if (registro.Flutuando && registro.Visivel)
            {
                Soltar(paleta);
                // A saved width of 80 or less, including the zero of a docked record, keeps the
                // default size and centred position.
                if (_soltas.TryGetValue(paleta, out Window? janela) && registro.Largura > 80)
                {
                    janela.WindowStartupLocation = WindowStartupLocation.Manual;
                    janela.Left = registro.X;
                    janela.Top = registro.Y;
                    janela.Width = registro.Largura;
                    janela.Height = registro.Altura;
                }
            }
        }
        Remontar();
    }

    /// <summary>
    /// Ao fechar o programa, prende as paletas soltas de volta na coluna e fecha as janelas delas.
    /// </summary>
    public void FecharSoltas()
    {
        // The key list is copied because Prender removes entries from the dictionary being walked.
        foreach (Paleta paleta in _soltas.Keys.ToList())
        {
            Prender(paleta);
        }
    }
}
