/*
 * Declares AcaoDoCubo and FaceKind; Nenhuma, listed first, is AcaoDoCubo's default zero value.
 */
namespace NordaVex.Core.Geometry3;

public enum AcaoDoCubo
{
    Nenhuma,
    Vista,
    GirarEsquerda,
    GirarDireita,
    Casa,
}

public enum FaceKind
{
    Parede,
    Estrutura,
    Esquadria,
    Vidro,
    Piso,
    Cobertura,
    Terreno,
    Mobiliario,
}
