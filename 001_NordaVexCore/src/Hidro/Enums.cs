namespace NordaVex.Core.Hidro;

public enum Aparelho
{
    BaciaSanitaria,
    BanheiraResidencial,
    Bebedouro,
    Bide,
    ChuveiroResidencial,
    ChuveiroColetivo,
    LavatorioResidencial,
    LavatorioUsoGeral,
    MictorioValvulaDeDescarga,
    MictorioCaixaDeDescarga,
    MictorioDescargaAutomatica,
    PiaDeCozinhaResidencial,
    PiaDeCozinhaIndustrialPreparacao,
    PiaDeCozinhaIndustrialPanelas,
    TanqueDeLavarRoupas,
    MaquinaDeLavarLoucas,
    MaquinaDeLavarRoupas,
}

public enum DispositivoHidro
{
    CaixaDeInspecao,
    CaixaDeGordura,
    TuboDeQueda,
    CondutorPluvial,
    CaixaDeAreia,
}

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
public enum MaterialDeCalha
{
    PlasticoFibrocimentoAcoMetaisNaoFerrosos,
    FerroFundidoConcretoAlisadoAlvenariaRevestida,
    CeramicaConcretoNaoAlisado,
    AlvenariaDeTijolosNaoRevestida,
}
#endif

public enum SistemaDeRede
{
    AguaFria,
    Esgoto,
    Pluvial,
}

// Repeat copy of a type declared again elsewhere in Core, where the fuller copy is built: it stays here, out of the build.
#if NORDAVEX_REPEAT_COPIES
public enum TipoDeArea
{
    PavimentadaEmpocamentoToleravel,
    CoberturaOuTerraco,
    CoberturaOndeNaoSeTolerarTransbordamento,
}
#endif
