using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Altera a camada, a cor, a espessura e o tipo de linha de uma ou várias
/// entidades — desfazível como um só comando.
/// </summary>
/// <remarks>
/// Escolhidas como alvo várias entidades, o comando aplica os campos pedidos
/// a TODAS de uma vez.
/// <para>Cada campo é um <see cref="Campo{T}"/> — presente → substituir
/// (aplicar este valor); ausente → inalterado. Para a cor, um valor
/// <c>null</c> dentro do campo = "seguir a camada".</para>
/// </remarks>
public sealed class ChangePropertiesCommand : DrawingCommand
{
    /// <summary>
    /// Campo de propriedade opcional para
    /// <see cref="ChangePropertiesCommand"/>: presente → substituir, ausente
    /// (= <c>null</c>, ou <see cref="Manter"/>) → inalterado. A distinção
    /// entre "limpar a cor para seguir a camada" e "não mexer na cor" fica
    /// explícita.
    /// </summary>
    public readonly record struct Campo<T>(T Valor)
    {
        /// <summary>Campo ausente: a propriedade fica inalterada.</summary>
        public static Campo<T>? Manter => null;
    }

    private readonly List<Entity> _alvos;
    private readonly List<Estado> _anteriores;
    private readonly Campo<ColorRgb?>? _cor;      // null = não mexer na cor
    private readonly Campo<double?>? _espessura;
    private readonly Campo<string>? _tipoDeLinha;
    private readonly Layer? _camada;

    public ChangePropertiesCommand(
        IEnumerable<Entity> alvos,
        Layer? camada = null,
        Campo<ColorRgb?>? cor = null,
        Campo<double?>? espessura = null,
        Campo<string>? tipoDeLinha = null)
    {
        // The list is copied, so later changes to the caller's sequence do not change what Execute
        // and Undo touch.
        _alvos = [.. alvos];
        _camada = camada;
        _cor = cor;
        _espessura = espessura;
        _tipoDeLinha = tipoDeLinha;
        // The snapshot is taken at construction and matches _alvos index by index. Undo depends on
        // this alignment.
        _anteriores = [.. _alvos.Select(e => new Estado(
            e.Layer, e.Color, e.OverrideColor, e.LineWeightMm, e.LineTypeName))];
    }

    public override string Description =>
        _alvos.Count == 1 ? "Alterar propriedades de 1 objeto"
                          : $"Alterar propriedades de {_alvos.Count} objetos";

    public override void Execute(Document doc)
    {
        foreach (var entidade in _alvos)
        {
            if (_camada is not null)
                entidade.Layer = _camada;
            // A present field with a null value resets the colour to follow the layer. An absent
            // field leaves the colour untouched.
            if (_cor is { } c)
                entidade.DefinirCor(c.Valor);          // null = a cor da camada
            else if (_camada is not null && entidade.OverrideColor is null)
                entidade.Color = entidade.Layer.Color; // mudou de camada sem cor própria
            if (_espessura is { } e)
                entidade.LineWeightMm = e.Valor;
            if (_tipoDeLinha is { } t)
                entidade.LineTypeName = t.Valor;
            entidade.IsModified = true;
        }
    }

    public override void Undo(Document doc)
    {
        for (int i = 0; i < _alvos.Count; i++)
        {
            var antes = _anteriores[i];
            var entidade = _alvos[i];
            entidade.Layer = antes.Camada;
            // Color and OverrideColor are written directly instead of through DefinirCor, which
            // rebuilds the exact previous pair.
            entidade.Color = antes.Cor;
            entidade.OverrideColor = antes.CorPropria;
            entidade.LineWeightMm = antes.Espessura;
            entidade.LineTypeName = antes.TipoDeLinha;
            // IsModified stays true after Undo as well. Its previous value is not saved.
            entidade.IsModified = true;
        }
    }

    private readonly record struct Estado(
        Layer Camada, ColorRgb Cor, ColorRgb? CorPropria,
        double? Espessura, string? TipoDeLinha);
}
