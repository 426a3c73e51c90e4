using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Edita um <see cref="DimensionStyle"/> e propaga a mudança a TODAS as cotas
/// que o usam.
/// </summary>
/// <remarks>
/// Um único comando, com o estilo INTEIRO antes e depois: assim o "Desfazer"
/// reverte todas as cotas num só passo e a propagação é atómica. As cotas guardam
/// também a sua ALTURA e o seu ARROW — são propriedades próprias da cota
/// que o estilo define mas cada cota pode substituir; ao
/// mudar o estilo repõem-se, sem isto as cotas já editadas à mão ficariam para
/// trás e a propagação seria mentira.
/// </remarks>
public sealed class ChangeDimensionStyleCommand : DrawingCommand
{
    private readonly DimensionStyle _estilo;
    private readonly DimensionStyle _antes;
    private readonly DimensionStyle _depois;
    private readonly bool _alteradoAntes;

    /// <summary>
    /// Cada cota com a altura e a seta que tinha ANTES — para repô-las no
    /// "Desfazer" tal como estavam, incluindo as que já tinham valor próprio.
    /// </summary>
    private readonly List<(DimensionEntity Cota, double Altura, double Seta)> _cotas;

    public ChangeDimensionStyleCommand(DimensionStyle estilo, DimensionStyle novo,
                                       IEnumerable<Entity> cotas)
    {
        _estilo = estilo;
        // The snapshots are taken at construction, so Undo returns to the state from before this
        // command, not before Execute.
        _antes = estilo.Copiar(estilo.Name);
        // O novo leva o `Name` do ORIGINAL: editar as medidas não muda o nome.
        _depois = novo.Copiar(estilo.Name);
        // The previous flag is kept so Undo can restore it exactly, instead of leaving it set.
        _alteradoAntes = estilo.AlteradoAqui;

        // Only dimensions that reference this exact style instance are included. The list is fixed
        // at construction, so dimensions added later are not affected.
        _cotas = [.. cotas
            .OfType<DimensionEntity>()
            .Where(c => ReferenceEquals(c.Style, estilo))
            .Select(c => (c, c.TextHeight, c.ArrowSize))];
    }

    public override string Description => "Editar o estilo de cota \"" + _estilo.Name + "\"";

    /// <summary>Quantas cotas o comando repõe (para o feedback do diálogo).</summary>
    public int CotasAtualizadas => _cotas.Count;

    public override void Execute(Document doc)
    {
        // The style must be updated before AplicarEstilo, so each dimension takes the new values.
        _estilo.CopiarMedidasDe(_depois);
        _estilo.AlteradoAqui = true;
        foreach (var (cota, _, _) in _cotas)
            cota.AplicarEstilo(_estilo);
    }

    public override void Undo(Document doc)
    {
        // Undo restores each dimension's own saved height and arrow instead of reapplying the old
        // style, so earlier manual overrides return.
        _estilo.CopiarMedidasDe(_antes);
        _estilo.AlteradoAqui = _alteradoAntes;
        foreach (var (cota, altura, seta) in _cotas)
        {
            cota.TextHeight = altura;
            cota.ArrowSize = seta;
        }
    }
}
