using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Grava o recorte de uma imagem (Português: Recorte) trocando a sua lista de vértices e a
/// bandeira de ligado como um par só (<see cref="ImageEntity.DefinirRecorte"/>), para que o
/// desfazer devolva os dois da mesma vez.
/// </summary>
public sealed class ChangeImageClipCommand : DrawingCommand
{
    private readonly ImageEntity _imagem;
    private readonly Point2[] _antes;
    private readonly bool _ligadoAntes;
    private readonly Point2[] _depois;
    private readonly bool _ligadoDepois;

    public ChangeImageClipCommand(ImageEntity imagem, IEnumerable<Point2> pixels, bool ligado, string descricao)
    {
        _imagem = imagem;
        // The old boundary and flag are copied before anything changes; calling Execute twice
        // still lands on the same after state.
        _antes = imagem.ClipBoundary.ToArray();
        _ligadoAntes = imagem.IsClipped;
        _depois = [.. pixels];
        _ligadoDepois = ligado;
        Description = descricao;
    }

    public override string Description { get; }

    /// <summary>
    /// The list and the flag are set in one call, so a clip can't end up on with the old boundary.
    /// </summary>
    public override void Execute(Document doc) => _imagem.DefinirRecorte(_depois, _ligadoDepois);

    public override void Undo(Document doc) => _imagem.DefinirRecorte(_antes, _ligadoAntes);

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_imagem);
}
