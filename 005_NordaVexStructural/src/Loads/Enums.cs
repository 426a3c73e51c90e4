/*
 * Six Loads enums; only CategoriaDeTerreno sets values.
 */
using NordaVex.Structural.Loads;

namespace NordaVex.Structural.Loads;
/// <summary>
/// Starts at 1, so II to V are 2 to 5, and default 0 names no member.
/// </summary>
public enum CategoriaDeTerreno { I = 1, II, III, IV, V }
public enum ClasseDaEdificacao { A, B, C }
public enum FaceDoPortao { Nenhuma, Empena, Lateral }
public enum GrupoDeSeguranca { Essencial, AglomeracaoDePessoas, AltaOcupacao, BaixaOcupacao, Temporaria }
public enum PermeabilidadeDaEdificacao { DuasFacesOpostasPermeaveis, QuatroFacesPermeaveis, Estanque, AberturaDominanteBarlavento }
public enum Topografia { Plano, ValeProfundo, TaludeOuMorro }
