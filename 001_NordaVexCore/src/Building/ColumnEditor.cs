using System.Collections.Generic;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Edição de um pilar: a única alça é o centro, e mover a alça leva o pilar
/// inteiro.
/// </summary>
public static class ColumnEditor
{
    /// <summary>Alças de comando: o eixo do pilar é o único ponto.</summary>
    public static IEnumerable<(ColumnHandle Qual, Point2 Ponto)> Alcas(ColumnElement pilar)
    {
        // A column has a single handle, its centre.
        yield return (ColumnHandle.Centro, pilar.Centro);
    }

    /// <summary>Posição resultante de pôr a alça em <paramref name="destino"/>: o próprio destino.</summary>
    public static Point2 Prever(ColumnElement pilar, ColumnHandle qual, Point2 destino) => destino;

    /// <summary>Põe a alça em <paramref name="destino"/>.</summary>
    public static bool Mover(ColumnElement pilar, ColumnHandle qual, Point2 destino)
    {
        // Moving always succeeds. The handle kind is ignored and the whole column goes to the
        // destination.
        pilar.Centro = Prever(pilar, qual, destino);
        return true;
    }
}
