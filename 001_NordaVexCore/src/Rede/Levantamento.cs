namespace NordaVex.Core.Rede;

/// <summary>O que o projetista pôs num ambiente de PROJETO, por sistema de tomadas.</summary>
public sealed record AmbienteLogico(
  string Nome,
  double AreaM2,
  /// <summary>Tomadas de rede (bloco com atributo SISTEMA = DADOS).</summary>
  int Dados,
  /// <summary>Tomadas de TV (SISTEMA = TV).</summary>
  int Tv,
  /// <summary>Tomadas de Wi-Fi (SISTEMA = WIFI).</summary>
  int Wifi,
  /// <summary>Peças de CFTV (SISTEMA = CFTV).</summary>
  int Cftv,
  /// <summary>Peças de interfone (SISTEMA = INTERFONE).</summary>
  int Interfone,
  /// <summary>Pontos de alarme (SISTEMA = ALARME).</summary>
  int Alarme,
  /// <summary>Módulos de automação de carga (SISTEMA = MODULO).</summary>
  int Modulos,
  /// <summary>Sensores de presença (SISTEMA = PRESENCA).</summary>
  int Presenca,
  /// <summary>Acionadores de cortina (SISTEMA = CORTINA).</summary>
  int Cortinas,
  /// <summary>Distância do ponto do Wi-Fi ao AP mais próximo, em metros; <c>null</c> se não houver ponto no ambiente.</summary>
  double? DistanciaAoWifiM
)
{
    /// <summary>Soma de todos os pontos do ambiente, de todos os sistemas.</summary>
    public int Total => Dados + Tv + Wifi + Cftv + Interfone + Alarme + Modulos + Presenca + Cortinas;
}

/// <summary>O material que o projeto pede, contado do que <b>está desenhado</b>, não de uma conta à parte.</summary>
public sealed record LevantamentoLogico(
  IReadOnlyList<AmbienteLogico> Ambientes,
  /// <summary>Racks que aparecem no projeto (bloco do catálogo com ROLE=rack).</summary>
  int Racks,
  /// <summary>Centrais de automação (ROLE=automacao).</summary>
  int CentraisDeAutomacao,
  /// <summary>Cabeamento horizontal até as caixas, em metros.</summary>
  double CaboCat6M,
  /// <summary>Cabo coaxial de TV, em metros.</summary>
  double CaboCoaxialM,
  /// <summary>Os alertas do que ficou de fora da conta.</summary>
  IReadOnlyList<string> Avisos
);
