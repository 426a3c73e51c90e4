/*
 * Section enums; TiposDePerfil is a bit mask, the rest count from zero.
 */
using System;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Sections;
public enum ApoioDoElemento { ApoiadoApoiado, ApoiadoLivre }
public enum FamiliaDePerfil { FormadoAFrio, PerfilI, Cantoneira, Tubular, Composto, ConcretoEquivalente, BarraRedonda }
public enum FamiliaFormadaAFrio { U, Ue, Z, Ze, Cantoneira, Cartola }
public enum PapelDoElemento { Alma, Mesa, Enrijecedor }
public enum SolicitacaoDistorcional { Compressao, FlexaoX }
public enum TipoDeComposto { DuplaCantoneira, Caixa, CostasComCostas }
/// <summary>
/// Each shape is its own power of two, so sets combine with |, e.g. Ue|Z = 6, and Nenhum = 0 means
/// none chosen.
/// </summary>
[Flags]
public enum TiposDePerfil { Nenhum = 0, USimples = 1, Ue = 2, Z = 4, CaixaDeU = 8, DuplaCantoneira = 16, Cantoneira = 32, TuboRedondo = 64, TuboRetangular = 128, PerfilI = 256, UCostas = 512, UEncaixe = 1024, BarraRedonda = 2048 }
