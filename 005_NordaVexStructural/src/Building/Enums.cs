using NordaVex.Structural.Building;

namespace NordaVex.Structural.Building;
/// <summary>
/// Blinha and Elinha follow B and E in severity order; reordering shifts the integer values.
/// </summary>
public enum CategoriaDeFadiga { A, B, Blinha, C, D, E, Elinha }
public enum CategoriaDoAco { Dobrado, DobradoEnrijecido, Laminado, Soldado, Tubular, BarraRedonda, Estimativa, ChapaDeLigacao, Parafuso, Chumbador }
public enum ComandoDaPonte { Botoeira, ControleRemoto, Cabine, Manual }
public enum DirecaoDoVento { DaEsquerda, DaDireita, Longitudinal }
// Repeat: LadoDoMezanino is built from Mezanino.cs.
// public enum LadoDoMezanino { Esquerdo, Direito }
public enum LajeDoMezanino { Alveolar, DuploT }
public enum LigacaoDosNos { Soldada, Parafusada }
public enum LigacaoTesouraPilar { Rotulada, Rigida }
public enum MaterialDaVigaDeRolamento { Aco, Concreto }
// Repeat: OrigemDaCarga is built from CargasNaFundacao.cs.
// public enum OrigemDaCarga { CasoCaracteristico, CombinacaoUltima, CombinacaoDeServico }
public enum RegimeDaPonte { LeveOuModerado, Pesado, Severo }
public enum TipoDeFace { ParedeEsquerda, ParedeDireita, Cobertura, Fechamento }
/// <summary>
/// Nenhuma comes first, so default(TipoDeFundacaoLivre) means no foundation.
/// </summary>
public enum TipoDeFundacaoLivre { Nenhuma, Sapata, Estacas, PilarEmbutido }
/// <summary>
/// Integer values follow declaration order, so new connection types go at the end to keep stored
/// values stable.
/// </summary>
public enum TipoDeLigacao { NoDaTesoura, EmendaDoBanzo, ApoioNoPilarDeConcreto, ApoioNoPilarMetalico, BanzoNoPilar, Joelho, Cumeeira, EmendaDaViga, BaseDoPilar, Terca, Contraventamento, Longarina, SoldaDireta, ChapaDeTopo, Aba, FixacaoEmConcreto, ConsoloNoPilarDeConcreto }
public enum TipoDePeca { Tesoura, VigaDeAlmaCheia, PilarMetalico, Terca, Corrente, Ligacoes, Barra }
public enum TipoDePilar { Metalico, PreMoldadoDeConcreto }
public enum UniaoDasPecas { Parafusada, Soldada }
// Repeat: UsoDoPiso is built from Mezanino.cs.
// public enum UsoDoPiso { Escritorio, Deposito, Residencial }
