using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Copia a formatação de um objeto (<c>_modelo</c>) para outros (Português: Coincidir
/// propriedades). A formatação é camada + cor + cor própria + espessura + tipo de linha do
/// <see cref="Entity"/>. A formatação antiga de cada destino é guardada no construtor — assim,
/// <see cref="Undo"/> devolve cada um à sua formatação própria, e não impõe a do modelo.
/// </summary>
public sealed class MatchPropertiesCommand : DrawingCommand
{
    private readonly Entity _modelo;
    private readonly List<Entity> _destinos;
    private readonly List<Formato> _anteriores;

    public MatchPropertiesCommand(Entity modelo, IEnumerable<Entity> destinos)
    {
        _modelo = modelo;
        // Copied into a list so the targets stay fixed and line up by index with the saved
        // formats.
        _destinos = [.. destinos];
        // The old formatting is captured here, at construction, so it must be built before Execute
        // runs; a later capture would record the model's values.
        _anteriores = [.. _destinos.Select(d => new Formato(d.Layer, d.Color, d.OverrideColor, d.LineWeightMm, d.LineTypeName))];
    }

    public override string Description =>
        _destinos.Count == 1 ? "Copiar formatação para 1 objeto"
                             : $"Copiar formatação para {_destinos.Count} objetos";

    public override void Execute(Document doc)
    {
        foreach (var destino in _destinos)
        {
            destino.Layer = _modelo.Layer;
            destino.Color = _modelo.Color;
            destino.OverrideColor = _modelo.OverrideColor;
            destino.LineWeightMm = _modelo.LineWeightMm;
            destino.LineTypeName = _modelo.LineTypeName;
            // Marks each target modified on both paths, so undo also counts as an edit.
            destino.IsModified = true;
        }
    }

    public override void Undo(Document doc)
    {
        // Undo restores by index: _anteriores[i] belongs to _destinos[i], so both lists must keep
        // the same order.
        for (var i = 0; i < _destinos.Count; i++)
        {
            var anterior = _anteriores[i];
            var d = _destinos[i];
            d.Layer = anterior.Camada;
            d.Color = anterior.Cor;
            d.OverrideColor = anterior.CorPropria;
            d.LineWeightMm = anterior.Espessura;
            d.LineTypeName = anterior.TipoDeLinha;
            d.IsModified = true;
        }
    }

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo) => MudancaNoDesenho.Forma(_destinos);

    private readonly record struct Formato(Layer Camada, ColorRgb Cor, ColorRgb? CorPropria, double? Espessura, string TipoDeLinha);
}
