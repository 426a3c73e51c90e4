using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Structural.Design.Connections;

/// <summary>
/// A BITOLA dos parafusos e chumbadores — ø12.7 ... ø25.4, nas medidas nominais em polegada. Só há as bitolas
/// COMERCIAIS: o que a conta pede é <c>BitolaDeParafuso.DoDiametroMm(diametroEmMm)</c>, e o pregão compra o que existe.
/// (<see cref="ElementosDeLigacao.FuroPadrao(double)"/> e as distâncias de borda / espaçamento usam os diâmetros
/// NOMINAIS daqui.)
/// </summary>
public sealed record BitolaDeParafuso(string Nome, double Diametro)
{
    /// <summary>ø1/2".</summary>
    public static readonly BitolaDeParafuso P12 = new("1/2\"", 0.0127);
    /// <summary>ø5/8".</summary>
    public static readonly BitolaDeParafuso P16 = new("5/8\"", 0.015875);
    /// <summary>ø3/4".</summary>
    public static readonly BitolaDeParafuso P19 = new("3/4\"", 0.01905);
    /// <summary>ø7/8".</summary>
    public static readonly BitolaDeParafuso P22 = new("7/8\"", 0.022225);
    /// <summary>ø1".</summary>
    public static readonly BitolaDeParafuso P25 = new("1\"", 0.0254);

    /// <summary>As bitolas comerciais, do menor ao maior.</summary>
    public static IReadOnlyList<BitolaDeParafuso> Catalogo { get; } = [P12, P16, P19, P22, P25];

    /// <summary>A bitola cujo diâmetro é o mais próximo do pedido (em mm); nula para diâmetro não positivo.</summary>
    public static BitolaDeParafuso? DoDiametroMm(double mm)
    {
        // A zero or negative diameter returns null instead of the smallest size.
        if (mm <= 0d) return null;
        // MinBy takes the first of a tie, so a request exactly between two sizes gets the smaller
        // one. Example: 14.3 mm is equally far from 12.7 and 15.875 and gives 1/2".
        return Catalogo.MinBy(b => Math.Abs(b.Diametro * 1000d - mm));
    }

    public override string ToString() => "ø" + Nome;
}
