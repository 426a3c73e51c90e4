namespace NordaVex.Core.Building;

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
public enum BeamHandle
{
    Inicio,
    Fim,
    Meio,
}
#endif

public enum CategoriaDoVergalhao
{
    CA25,
    CA50,
    CA60,
}

public enum CircuitKind
{
    Iluminacao,
    TUG,
    TUE,
    ArCondicionado,
    Reserva,
}

public enum ColumnHandle
{
    Centro,
}

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
public enum Disciplina
{
    Arquitetura,
    Estrutura,
    Eletrica,
    Iluminacao,
    Hidrossanitario,
    Climatizacao,
    Gas,
    Rede,
    Automacao,
    Compatibilizacao,
}
#endif

public enum ElementKind
{
    Parede,
    Pilar,
    Viga,
    Laje,
    Esquadria,
    Piso,
    Cobertura,
    Fundacao,
    Tesoura,
    Terca,
    Estaca,
    Ponto,
    Rede,
    Forro,
    Escada,
    Rampa,
    Mobiliario,
    Terreno,
    Ambiente,
    FuroTelha,
    FuroBloco,
    FuroPainel,
    FuroLaje,
}

public enum EspecieDeBarra
{
    BanzoSuperior,
    BanzoInferior,
    Montante,
    Diagonal,
    Viga,
}

public enum FormaDaTesoura
{
    Trapezoidal,
    Triangular,
    BanzosParalelos,
    Plana,
    Arco,
    Shed,
    Lanternim,
    AlmaCheia,
}

public enum FormatoDaEscada
{
    Reta,
    EmL,
    EmU,
}

public enum GanchoDaBarra
{
    Nenhum,
    Semicircular,
    Agudo45,
    Reto90,
}

public enum LadoDoCocho
{
    Ambos,
    Esquerda,
    Direita,
}

public enum MeasureRule
{
    AreaLiquida,
    AreaDeFace,
    Volume,
    Comprimento,
    Contagem,
    Cumeeira,
    Peso,
}

public enum ModoDeReconhecimento
{
    Automatico,
    Parede,
    Pilar,
    Area,
}

public enum PadraoDeDiagonais
{
    Howe,
    Pratt,
    Warren,
    WarrenComMontantes,
    Belga,
    Fink,
    Automatico,
}

public enum RoomRole
{
    Social,
    Intimo,
    Molhado,
    Circulacao,
}

public enum SymbolKind
{
    Nenhum,
    LuzTeto,
    LuzParede,
    Spot,
    LuminariaFluorescente,
    InterruptorSimples,
    InterruptorDuplo,
    InterruptorTriplo,
    InterruptorParalelo,
    InterruptorIntermediario,
    TomadaBaixa,
    TomadaMedia,
    TomadaAlta,
    TomadaEspecifica,
    PontoDeAr,
    CondensadoraDeAr,
    PontoDeGas,
    MedidorDeGas,
    PontoHidraulico,
    PontoDeDados,
    PontoDeTv,
    PontoWifi,
    RackDeRede,
    CameraCftv,
    Interfone,
    SensorDeAlarme,
    ModuloDeAutomacao,
    SensorDePresenca,
    MotorDeCortina,
    CentralDeAutomacao,
    QuadroDeDistribuicao,
}

public enum TelhaDoGalpao
{
    Zincada,
    Eps,
    Ceramica,
}

public enum TopoDaParede
{
    Altura,
    PavimentoDeCima,
    Telhado,
}

public enum ViewKind
{
    Corte,
    Elevacao,
    Isometrica,
    Planta,
}

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
public enum WallHandle
{
    Inicio,
    Fim,
    Meio,
}
#endif

public enum WallLocationLine
{
    Eixo,
    FaceExterna,
    FaceInterna,
}
