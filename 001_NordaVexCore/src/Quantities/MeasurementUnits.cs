using System.Globalization;
using NordaVex.Core.Output;

namespace NordaVex.Core.Quantities;

/// <summary>A unidade do desenho em metros, e os números como o quantitativo os mostra.</summary>
public static class MeasurementUnits
{
    private static readonly CultureInfo Brasil = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Quantos metros cobre uma unidade do desenho.</summary>
    public static double MetrosPorUnidade(DrawingUnit unidade) => PlotScale.MilimetrosPorUnidade(unidade) / 1000;

    /// <summary>Um comprimento em unidades do desenho, em metros.</summary>
    public static double ParaMetros(double unidades, DrawingUnit unidade) => unidades * MetrosPorUnidade(unidade);

    /// <summary>Uma área em unidades do desenho ao quadrado, em metros quadrados.</summary>
    public static double ParaMetrosQuadrados(double unidadesQuadradas, DrawingUnit unidade)
    {
        var m = MetrosPorUnidade(unidade);
        return unidadesQuadradas * m * m;
    }

    /// <summary>A sigla da unidade: mm, cm ou m (a mesma que o arquivo do modelo grava).</summary>
    public static string Sigla(DrawingUnit unidade) => unidade switch
    {
        DrawingUnit.Milimetro => "mm",
        DrawingUnit.Centimetro => "cm",
        _ => "m",
    };

    /// <summary>Um número com até duas casas, vírgula decimal.</summary>
    public static string Formatar(double valor) => valor.ToString("0.##", Brasil);
}
