using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Muda a vista de uma janela de vista: o centro olhado do desenho e a altura mostrada. A
/// maneira de dar "Zoom" numa janela sem tocar no tamanho dela na prancha: muda a escala, o que aparece
/// dentro, e nao mexe no papel.</summary>
public sealed class ChangeViewportViewCommand : DrawingCommand
{
    private readonly ViewportEntity _janela;
    private readonly Point2 _centroAntes;
    private readonly Point2 _centroDepois;
    private readonly double _alturaAntes;
    private readonly double _alturaDepois;

    public ChangeViewportViewCommand(ViewportEntity janela, Point2 centroDepois, double alturaDepois)
    {
        _janela = janela;
        // The previous center and height are read in the constructor; Undo goes back to the view
        // as it was when the command was built.
        _centroAntes = janela.ViewCenter;
        _alturaAntes = janela.ViewHeight;
        _centroDepois = centroDepois;
        _alturaDepois = alturaDepois;
    }

    public override string Description => "Escala da janela de vista";

    public override void Execute(Document doc) => Aplicar(_centroDepois, _alturaDepois);
    public override void Undo(Document doc) => Aplicar(_centroAntes, _alturaAntes);

    private void Aplicar(Point2 centro, double altura) => _janela.DefinirVista(centro, altura);
}
