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


public enum SistemaDeRede
{
    AguaFria,
    Esgoto,
    Pluvial,
}

