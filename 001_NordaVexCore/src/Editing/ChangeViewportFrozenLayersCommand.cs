using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Muda quais camadas uma janela de vista congela — o que aparece e o que nao aparece de
/// dentro da prancha. No AutoCAD chama-se "Congelamento Dependente de Janela de vista" (VPLAYER).</summary>
public sealed class ChangeViewportFrozenLayersCommand : DrawingCommand
{
    private readonly ViewportEntity _janela;
    private readonly HashSet<string> _antes;
    private readonly HashSet<string> _depois;

    public ChangeViewportFrozenLayersCommand(ViewportEntity janela, IEnumerable<string> depois)
    {
        _janela = janela;
        // Both sets compare names ignoring case, so "Walls" and "WALLS" count as the same layer.
        _antes = new HashSet<string>(janela.CamadasCongeladas, StringComparer.OrdinalIgnoreCase);
        _depois = new HashSet<string>(depois, StringComparer.OrdinalIgnoreCase);
    }

    public override string Description => "Camadas da janela de vista";

    /// <summary>
    /// Execute and Undo replace the whole set rather than adding or removing names, so repeating
    /// either one gives the same result.
    /// </summary>
    public override void Execute(Document doc) => Aplicar(_depois);
    public override void Undo(Document doc) => Aplicar(_antes);

    private void Aplicar(HashSet<string> conjunto) => _janela.DefinirCamadasCongeladas(conjunto);
}
