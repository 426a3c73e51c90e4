/*
 * Two option enums; FundacaoDoEstudo repeats TipoDeEstaca's names, each one value higher.
 */
using NordaVex.Structural.Custos;

namespace NordaVex.Structural.Custos;
public enum FundacaoDoEstudo { SemEstacas, Escavada, HeliceContinua, PreMoldada, Raiz, Metalica, Franki }
public enum TelhaDoEstudo { Metalica, Sanduiche, Fibrocimento, Ceramica }
