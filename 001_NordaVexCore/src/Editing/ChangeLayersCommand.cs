using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Muda a camada de um ou mais objetos (o comando "MudarCamada").</summary>
/// <remarks>Como a cor dos objetos segue a da camada, ao trocar de camada a cor <b>atual</b> de cada
/// objeto tambem passa a ser a da nova camada — e o Desfazer restaura os dois. Objetos com cor
/// propria (uma "cor sobreposta") mantem essa cor; quem segue a camada, segue.</remarks>
public sealed class ChangeLayersCommand : DrawingCommand
{
    private readonly List<Entity> _alvos;
    private readonly List<Layer> _destinos;

    /// <summary>O que cada objeto era antes: camada e cor atuais. E isso (nao a "sobreposta" do
    /// objeto, que pode nem existir) que o Desfazer leva de volta — e e tambem o que estava na tela.</summary>
    private readonly List<(Layer Camada, ColorRgb Cor)> _anteriores;

    public ChangeLayersCommand(IReadOnlyList<Entity> alvos, IReadOnlyList<Layer> destinos, string descricao)
    {
        // Targets and destinations are paired by index, so a length mismatch is rejected before
        // anything is captured or changed.
        if (alvos.Count != destinos.Count)
        {
            throw new ArgumentException("Cada objeto precisa do seu destino.", nameof(destinos));
        }

        _alvos = alvos.ToList();
        _destinos = destinos.ToList();
        // The snapshot is taken at construction, not at Execute, so Undo restores the state as it
        // was when the command was built, even if Execute runs later.
        _anteriores = _alvos.Select(e => (e.Layer, e.Color)).ToList();
        Description = descricao;
    }

    public override string Description { get; }

    public override void Execute(Document doc)
    {
        for (int i = 0; i < _alvos.Count; i++)
        {
            Entity e = _alvos[i];
            // Layer is set before Color so the color comes from this index's destination layer; an
            // override color still wins over the layer's.
            e.Layer = _destinos[i];

            // Cor por camada: para o objeto, o que vale agora e a cor da camada nova, salvo quando ele
            // tem uma "cor sobreposta".
            e.Color = e.OverrideColor ?? _destinos[i].Color;
            e.IsModified = true;
        }
    }

    public override void Undo(Document doc)
    {
        for (int i = 0; i < _alvos.Count; i++)
        {
            (Layer camada, ColorRgb cor) = _anteriores[i];
            _alvos[i].Layer = camada;
            _alvos[i].Color = cor;
            _alvos[i].IsModified = true;
        }
    }
}
