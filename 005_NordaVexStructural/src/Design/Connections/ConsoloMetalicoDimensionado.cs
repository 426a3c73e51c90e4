using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design.Connections;

/// <summary>Consolo metálico dimensionado: perfil, comprimento, braço e solda na coluna</summary>
/// <param name="Perfil">Perfil do consolo</param>
/// <param name="ComprimentoM">Comprimento do consolo na direção da força cortante, em m</param>
/// <param name="BracoM">Distância do centro do perfil do consolo à face da coluna suportante, em m</param>
/// <param name="PernaDaSoldaM">Perna da solda do consolo na alma da coluna, em m</param>
/// <param name="ComprimentoDaSoldaM">Comprimento efetivo do cordão de solda, em m</param>
public sealed record ConsoloMetalicoDimensionado(SteelProfile Perfil, double ComprimentoM, double BracoM, double PernaDaSoldaM, double ComprimentoDaSoldaM)
{
    /// <summary>
    /// Mass is the profile's mass per metre times ComprimentoM in metres; for example, 20 kg/m ×
    /// 0.3 m gives 6 kg. The weld is not included.
    /// </summary>
    public double MassaKg => Perfil.MassaPorMetro * ComprimentoM;
}
