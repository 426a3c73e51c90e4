namespace NordaVex.Core.Eletrica;

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
public enum AmbienteDeHabitacao
{
    Banheiro,
    CozinhaCopaServicoLavanderia,
    Varanda,
    SalaOuDormitorio,
    Outro,
}
#endif

public enum EsquemaDeAterramento
{
    TT,
    TnS,
    TnCS,
}

public enum GrupoDeDemanda
{
    IluminacaoETomadas,
    AquecimentoDeAgua,
    SecadoraLavaLoucaMicroondas,
    FogaoEForno,
    ArCondicionado,
    Motor,
    SoldaERaioX,
}

public enum Isolacao
{
    Pvc70,
    EprXlpe90,
}

public enum MetodoDeReferencia
{
    A1,
    A2,
    B1,
    B2,
    C,
    D,
}

public enum SistemaDeFornecimento
{
    Monofasico,
    Bifasico,
    Trifasico,
}

public enum UsoDaUnidade
{
    Residencia,
    Comercio,
    Escritorio,
    Escola,
    Hospital,
    Hotel,
}
