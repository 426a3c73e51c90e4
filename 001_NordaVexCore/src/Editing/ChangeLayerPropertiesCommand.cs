using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Altera uma camada (cor, visibilidade, travamento, espessura, tipo de linha).</summary>
public sealed class ChangeLayerPropertiesCommand : DrawingCommand
{
    private readonly Layer _camada;
    private readonly Estado _antes;
    private readonly Estado _depois;

    public ChangeLayerPropertiesCommand(Layer camada, ColorRgb? cor = null, bool? visivel = null, bool? travada = null,
        bool? imprime = null, double? espessura = null, string? tipoDeLinha = null)
    {
        _camada = camada;
        // Unspecified arguments fall back to the current value, so a command built with only a
        // color leaves visibility, lock, plot, weight and line type as they were.
        _antes = Ler(camada);
        _depois = new Estado(cor ?? _antes.Cor, visivel ?? _antes.Visivel, travada ?? _antes.Travada,
            imprime ?? _antes.Imprime, espessura ?? _antes.Espessura, tipoDeLinha ?? _antes.TipoDeLinha);
    }

    public override string Description => "Alterar camada \"" + _camada.Name + "\"";

    public override void Execute(Document doc)
    {
        Aplicar(_depois);
        // Aplicar runs first because recoloring reads the layer's color after the change;
        // reversing the order would paint entities with the old color.
        RecolorirQuemSegueACamada(doc);
    }

    public override void Undo(Document doc)
    {
        Aplicar(_antes);
        RecolorirQuemSegueACamada(doc);
    }

    private readonly record struct Estado(ColorRgb Cor, bool Visivel, bool Travada, bool Imprime, double Espessura, string? TipoDeLinha);

    /// <summary>Quando a cor da camada muda, os objetos que seguem a cor da camada (sem cor propria)
    /// passam a ter a nova cor, na troca e no Desfazer — os que tem cor propria ficam como sao.</summary>
    private void RecolorirQuemSegueACamada(Document doc)
    {
        // Only a color change affects entities; toggling visibility or lock skips the full walk
        // over model, sheets and blocks.
        if (_antes.Cor == _depois.Cor)
        {
            return;
        }

        IEnumerable<Entity> objetos = doc.ModelEntities
            .Concat(doc.Layouts.SelectMany(l => l.Entities))
            .Concat(doc.Blocks.Values.SelectMany(b => b.Entities));

        foreach (Entity entidade in objetos)
        {
            // Layers are matched by reference, so a different Layer instance with the same name is
            // not recolored.
            if (entidade.OverrideColor is null && ReferenceEquals(entidade.Layer, _camada))
            {
                entidade.Color = _camada.Color;
            }
        }
    }

    private static Estado Ler(Layer c) => new(c.Color, c.IsVisible, c.IsLocked, c.IsPlottable, c.LineWeightMm, c.LineTypeName);

    private void Aplicar(Estado estado)
    {
        _camada.Color = estado.Cor; _camada.IsVisible = estado.Visivel; _camada.IsLocked = estado.Travada;
        _camada.IsPlottable = estado.Imprime; _camada.LineWeightMm = estado.Espessura; _camada.LineTypeName = estado.TipoDeLinha;
    }
}
