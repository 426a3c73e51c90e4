using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building
{
    /// <summary>Um ponto com a sua cota, em metros. Serve às produções que precisam tanto da
    /// POSIÇÃO (em unidades de trabalho) quanto do que ela vale em metros.</summary>
    public record struct PontoCotado(Point2 Posicao, double CotaM);
}
