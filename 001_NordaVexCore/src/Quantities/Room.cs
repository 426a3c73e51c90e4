using NordaVex.Core.Geometry;

namespace NordaVex.Core.Quantities;

/// <summary>
/// Ambiente do desenho — uma região fechada entendida pelas paredes/linhas, que
/// nasce de um clique no meio do cômodo (<see cref="RoomFinder.Achar"/>).
///
/// Conceitualmente é um polígono com <see cref="Nome"/> opcional e
/// <see cref="Area"/> calculada na hora — não tem Id: é derivado do desenho.
///
/// Ciclo de vida típico:
/// <list type="number">
///   <item>O usuário clica dentro de um cômodo; <see cref="RoomFinder.Achar"/>
///         traça o contorno e calcula área/perímetro/centro.</item>
///   <item>O usuário pode escrever um nome (ex.: "Sala", "Quarto 1") —
///         <see cref="Nome"/> é editável.</item>
/// </list>
/// </summary>
public sealed class Room
{
    /// <summary>Contorno do cômodo já percorrido — polígono fechado, no sistema CAD.</summary>
    public required IReadOnlyList<Point2> Contorno { get; init; }

    /// <summary>Área útil — área do polígono percorrido.</summary>
    public double Area { get; init; }

    /// <summary>Comprimento do contorno.</summary>
    public double Perimetro { get; init; }

    /// <summary>Um ponto onde é bom pôr a etiqueta (o centróide da área).</summary>
    public Point2 Centro { get; init; }

    /// <summary>Nome dado pelo usuário (ex.: "Sala", "Quarto 1"), vazio enquanto não o colocou.</summary>
    public string Nome { get; set; } = "";

    /// <summary>O ponto está dentro do contorno? (<see cref="GeometryUtils.PointInPolygon"/>).</summary>
    public bool Contem(Point2 p) => GeometryUtils.PointInPolygon(p, Contorno);
}
