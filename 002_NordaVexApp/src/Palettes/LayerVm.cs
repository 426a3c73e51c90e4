using NordaVex.Core.Editing;
using NordaVex.Core.Model;
using System.ComponentModel;
using System.Windows.Media;

namespace NordaVex.App.Palettes;

/// <summary>
/// Uma linha da tabela de camadas: cada propriedade liga direto na <see cref="Layer"/> e, ao mudar, executa um
/// <see cref="ChangeLayerPropertiesCommand"/> (para o desfazer funcionar).
/// </summary>
public class LayerVm : INotifyPropertyChanged
{
    /// <summary> Executa o comando no documento ativo; sem ele, aplica em cima de um descartável. </summary>
    public Action<ChangeLayerPropertiesCommand>? Executar { get; set; }

    /// <summary> Avisa o chamador (o editor) que uma camada mudou e ele precisa redesenhar. </summary>
    public Action<LayerVm, string>? Alterou { get; set; }

    private readonly bool _fundoClaro;
    private bool _ehAtual;

    public LayerVm(Layer camada, bool fundoClaro, bool ehAtual)
    {
        Camada = camada;
        _fundoClaro = fundoClaro;
        _ehAtual = ehAtual;
    }

    public Layer Camada { get; }

    public string Name => Camada.Name;

    /// <summary>
    /// A cor de amostra na grade: <b>a cor resolvida da camada no fundo atual</b> ("ByLayer" sai como
    /// preto/branco conforme o tema). Mostrar o ByLayer cru faria toda camada parecer preta - não é o
    /// que o usuário quer ver na amostra de camada.
    /// </summary>
    public SolidColorBrush Brush
    {
        get
        {
            // A new frozen brush is built on every read; freezing lets WPF share it without
            // tracking changes.
            SkiaSharp.SKColor c = DocumentRenderer.ResolveDisplayColor(Camada.Color, _fundoClaro);
            SolidColorBrush pincel = new(System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue));
            pincel.Freeze();
            return pincel;
        }
    }

    public bool IsVisible
    {
        get => Camada.IsVisible;
        set => Definir(Camada.IsVisible, value, v => new ChangeLayerPropertiesCommand(Camada, visivel: v), nameof(IsVisible));
    }

    public bool IsLocked
    {
        get => Camada.IsLocked;
        set => Definir(Camada.IsLocked, value, v => new ChangeLayerPropertiesCommand(Camada, travada: v), nameof(IsLocked));
    }

    public bool IsPlottable
    {
        get => Camada.IsPlottable;
        set => Definir(Camada.IsPlottable, value, v => new ChangeLayerPropertiesCommand(Camada, imprime: v), nameof(IsPlottable));
    }

    public double LineWeightMm
    {
        get => Camada.LineWeightMm;
        // The weight is clamped to 0 through 2.11 mm before the comparison, so an out-of-range
        // value equal to the current one after clamping makes no command.
        set => Definir(Camada.LineWeightMm, Math.Clamp(value, 0, 2.11), v => new ChangeLayerPropertiesCommand(Camada, espessura: v), nameof(LineWeightMm));
    }

    public string LineTypeName
    {
        get => Camada.LineTypeName;
        // A null line type becomes "Continuous".
        set => Definir(Camada.LineTypeName, value ?? "Continuous", v => new ChangeLayerPropertiesCommand(Camada, tipoDeLinha: v), nameof(LineTypeName));
    }

    public bool EhAtual
    {
        get => _ehAtual;
        set
        {
            if (_ehAtual == value) return;
            _ehAtual = value;
            Avisar(nameof(EhAtual));
        }
    }

    /// <summary>
    /// Colour changes notify Brush, since the swatch is what the view binds to.
    /// </summary>
    public void DefinirCor(ColorRgb cor) => Definir(Camada.Color, cor, c => new ChangeLayerPropertiesCommand(Camada, cor: c), nameof(Brush));

    private void Definir<T>(T atual, T novo, Func<T, ChangeLayerPropertiesCommand> comando, string nome)
    {
        // Setting the same value creates no command, so nothing reaches the undo history.
        if (EqualityComparer<T>.Default.Equals(atual, novo))
        {
            return;
        }

        ChangeLayerPropertiesCommand cmd = comando(novo);
        if (Executar is not null)
        {
            Executar(cmd);
        }
        else
        {
            cmd.Execute(new Document()); // sem documento ainda (testes/design): aplica o suficiente para a tela
        }

        // The notification comes after the command runs, so bindings read the already-changed
        // layer.
        Avisar(nome);
        Alterou?.Invoke(this, nome);
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    public void Recarregar() => Avisar(string.Empty);

    private void Avisar(string nome) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));

    public event PropertyChangedEventHandler? PropertyChanged;
}
