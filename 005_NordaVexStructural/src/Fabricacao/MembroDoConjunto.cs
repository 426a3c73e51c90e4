using NordaVex.Core.Geometry;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
namespace NordaVex.Structural.Fabricacao;

/// <summary>
/// Representação de fabricação de uma barra.
/// </summary>
public sealed record MembroDoConjunto(
    string Marca,                               // rótulo visível no desenho
    string Grupo,
    PapelDaBarra Papel,
    Point2 Inicio,
    Point2 Fim,
    IReadOnlyList<Point2> Nos,                  // todos os nós da barra, em ordem
    SteelProfile Perfil,
    double ComprimentoTeoricoM,                 // distância entre os nós extremos
    double ComprimentoDeCorteM,
    double AnguloInicioGraus,
    double AnguloFimGraus);
