/*
 * Four-member enum AgregadoGraudo, zero-based, so Basalto is the default.
 */
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Materials;
public enum AgregadoGraudo { Basalto, Granito, Calcario, Arenito }
