/*
 * Describes a point load on a bar, placed at a distance along it.
 */
namespace NordaVex.Structural.Model;

public readonly record struct CargaConcentrada(Barra Barra, double Distancia, double P, ReferenciaDaCarga Referencia = ReferenciaDaCarga.GlobalNoComprimento, bool Transversal = true);
