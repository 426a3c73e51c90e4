using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.App.Editing;

/// <summary>
/// O pedido de uma prancha, já resolvido: o papel, a escala e a unidade que o
/// usuário escolheu, e a função que monta a prancha naquela escala.
///
/// A função recebe o ponto onde o usuário clicou e a camada em que o
/// comando corre — a prancha inteira nasce daí.
/// </summary>
public record SheetSpec(
    PaperSize Papel,
    double Escala,
    DrawingUnit Unidade,
    Func<Point2, Layer, SheetResult> Montar);
