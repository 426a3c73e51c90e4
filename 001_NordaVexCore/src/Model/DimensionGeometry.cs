using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>Todos os pontos de desenho de uma cota. Calculado, nunca armazenado.</summary>
public readonly record struct DimensionGeometry(
    Point2 LinhaInicio,
    Point2 LinhaFim,
    Point2 ChamadaUmInicio,
    Point2 ChamadaUmFim,
    Point2 ChamadaDoisInicio,
    Point2 ChamadaDoisFim,
    Point2 TextoPosicao,
    /// <summary>Angulo do texto: sempre legivel (nunca de ponta a cabeca).</summary>
    double TextoAngulo);
