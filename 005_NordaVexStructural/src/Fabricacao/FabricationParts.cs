/*
 * Fabrication records for bolts and plates, each deriving total mass as unit mass times quantity.
 */
namespace NordaVex.Structural.Fabricacao;

public sealed record ParafusoDeFabricacao(
    string Descricao,
    double Diametro,                           // 0,0095 para 3/8 polegada
    double Comprimento,
    int Quantidade,
    double MassaUnitariaKg)
{
    public double MassaTotalKg => MassaUnitariaKg * Quantidade;
}

public sealed record ChapaDeFabricacao(
    string Marca,
    string Nome,
    double Espessura,
    double Largura,
    double Altura,
    double AreaM2,
    int Quantidade,
    string Ligacao)                            // qual(is) junta(s) usa
{
    /// <summary>
    /// Unit mass is area times thickness times a fixed factor: area 0.5 and thickness 0.01 give
    /// 39.25 kg.
    /// </summary>
    public double MassaUnitariaKg => AreaM2 * Espessura * 7850;
    public double MassaTotalKg => MassaUnitariaKg * Quantidade;
}
