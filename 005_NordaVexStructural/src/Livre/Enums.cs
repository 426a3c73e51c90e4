/*
 * Declares eight zero-based enums for the Livre namespace, so each default is its first member,
 * such as ApoioDaImportacao.Nenhum or DirecaoDaBarra.Qualquer.
 */
using NordaVex.Structural.Livre;

namespace NordaVex.Structural.Livre;
public enum ApoioDaImportacao { Nenhum, Engaste, Rotula }
public enum DirecaoDaBarra { Qualquer, Vertical, Horizontal, Inclinada }
public enum DirecaoDoPano { Gravidade, Normal, Vetor }
public enum FaceDoConcreto { PelaBarra, XPositivo, XNegativo, YPositivo, YNegativo, ZPositivo, ZNegativo }
/// <summary>
/// Only two levels: Erro is 0, Aviso 1.
/// </summary>
public enum GravidadeDoProblema { Erro, Aviso }
public enum PadraoDaTrelica { Pratt, Howe, Warren, WarrenComMontantes }
public enum PapelLivre { Outro, Pilar, Viga, Banzo, Diagonal, Montante, Terca, Caibro, Ripa, Travessa, Tirante, Contraventamento, Cortante, Arco }
public enum PlanoDoDesenho { Espaco, Planta, Frente, Lateral }
