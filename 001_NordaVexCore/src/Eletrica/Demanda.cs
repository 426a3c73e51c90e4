namespace NordaVex.Core.Eletrica;

/// <summary>Uma carga para o cálculo de demanda.</summary>
/// <param name="Nome">Identificador da carga.</param>
/// <param name="Grupo">Grupo de demanda da carga.</param>
/// <param name="PotenciaW">Potência ativa (W).</param>
/// <param name="Trifasica">Carga trifásica; senão monofásica.</param>
public sealed record CargaParaDemanda(string Nome, GrupoDeDemanda Grupo, double PotenciaW, bool Trifasica = false);

/// <summary>Parcela da demanda por grupo.</summary>
public sealed record ParcelaDaDemanda(
    GrupoDeDemanda Grupo,
    int Aparelhos,
    double CargaKW,
    double DemandaKW,
    string Regra);
