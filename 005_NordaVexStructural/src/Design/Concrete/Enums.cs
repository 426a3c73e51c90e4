/*
 * Ten enums for Design.Concrete; all but ClasseDeAgressividade count members from zero.
 */
using NordaVex.Structural.Design.Concrete;

namespace NordaVex.Structural.Design.Concrete;
public enum BordaDaPlaca { Apoiada, Engastada }
/// <summary>
/// Values fixed at 1 to 4, so (ClasseDeAgressividade)3 is III and default 0 matches no member.
/// </summary>
public enum ClasseDeAgressividade { I = 1, II = 2, III = 3, IV = 4 }
public enum ControleDoCobrimento { ObraCorrente, Fabrica }
public enum FaseTransitoria { Desmoldagem, Icamento, Transporte }
public enum FormaDaSecao { Retangular, T, I }
/// <summary>
/// LisaOuComChaves is a separate value 3, not a combination; the enum has no Flags.
/// </summary>
public enum InterfaceDoCalice { Lisa, Rugosa, ComChaves, LisaOuComChaves }
public enum PecaDeConcreto { PilarOuViga, Laje, ContatoComOSolo, VigaProtendida, LajeProtendida, LajeAlveolar }
public enum TipoDeEstaca { Escavada, HeliceContinua, PreMoldada, Raiz, Metalica, Franki }
public enum TipoDeSolo { Areia, AreiaSiltosa, AreiaSiltoArgilosa, AreiaArgilosa, AreiaArgiloSiltosa, Silte, SilteArenoso, SilteArenoArgiloso, SilteArgiloso, SilteArgiloArenoso, Argila, ArgilaArenosa, ArgilaArenoSiltosa, ArgilaSiltosa, ArgilaSiltoArenosa }
public enum UsoDaLaje { Piso, Cobertura }
