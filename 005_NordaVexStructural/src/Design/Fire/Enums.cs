/*
 * Two enums for the Fire namespace; MaterialDeProtecao.Nenhum, being zero, is its default.
 */
using NordaVex.Structural.Design.Fire;

namespace NordaVex.Structural.Design.Fire;
public enum DivisaoDeOcupacao { I1, I2, I3, J1, J2, J3, J4 }
public enum MaterialDeProtecao { Nenhum, FibraMineralProjetada, ArgamassaDeVermiculita, VermiculitaECimento, PlacaDeGesso, PlacaDeSilicatoFibroso, PlacaDeLaDeRocha }
