/*
 * Nine enums for Design.Ancoragem, each numbering members from zero in declaration order, so a
 * default value is the first member.
 */
using NordaVex.Structural.Design.Ancoragem;

namespace NordaVex.Structural.Design.Ancoragem;
/// <summary>
/// Default is Nenhuma, member zero; BarraComEstribos is 1, Moderada 2.
/// </summary>
public enum ArmaduraDaBorda { Nenhuma, BarraComEstribos, Moderada }
public enum CabecaDoChumbador { PorcaEArruela, PlacaQuadrada, PorcaSextavada }
public enum EsforcoDoModo { Tracao, Cortante, Interacao, Outro }
public enum FamiliaDoModo { Aco, Concreto, Fabricante, Chapa, Geometria }
public enum FormaDaPeca { Retangular, PerfilI, PerfilU, TuboRetangular, TuboRedondo }
public enum FormaDoInserto { ChapaEmbutida, Cantoneira }
public enum TipoDeCargaNaFicha { Estatica, Variavel, Choque, Dinamica }
public enum TipoDeChumbador { MoldadoComCabeca, MoldadoComGancho, Mecanico, Quimico }
public enum TracoDoDetalhe { Concreto, Borda, Aco, Chumbador, Oculto, Cone, Eixo, Graute, Armadura }
