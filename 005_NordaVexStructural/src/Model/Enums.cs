/*
 * Model enums; Liberacao is a bit mask.
 */
using System;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Model;
public enum EstadoLimite { Ultimo, Servico }
/// <summary>
/// One bit per member; Rotula is My|Mz = 48, so N|Rotula is 49.
/// </summary>
[Flags]
public enum Liberacao { Nenhuma = 0, N = 1, Vy = 2, Vz = 4, T = 8, My = 16, Mz = 32, Rotula = My | Mz }
public enum PapelDaBarra { BanzoSuperior, BanzoInferior, Montante, Diagonal, Pilar, Viga, Terca, Contraventamento, Outro }
public enum ReferenciaDaCarga { GlobalProjetada, GlobalNoComprimento, Local }
/// <summary>
/// First two values swap ReferenciaDaCarga's order, so integer casts between the two misread them.
/// </summary>
public enum ReferenciaDaCarga3D { GlobalNoComprimento, GlobalProjetada, Local }
public enum TipoDeCarga { PesoProprio, Permanente, Sobrecarga, Vento0, Vento90, VariavelEspecial, PonteRolante, SobrecargaDePiso }
