namespace NordaVex.Core.Building
{
    /// <summary>
    /// Um registro de perfil — uma linha da planilha de perfis.
    /// </summary>
    /// <param name="Grupo">Grupo (ex.: "5C13-C").</param>
    /// <param name="Perfil">Nome do perfil.</param>
    /// <param name="MassaKgM">Massa linear in kg/m.</param>
    /// <param name="LarguraM">Largura do perfil, em metros.</param>
    /// <param name="AlturaM">Altura of the alma, em metros.</param>
    public sealed record PerfilDoGrupo(
        string Grupo,
        string Perfil,
        double MassaKgM,
        double LarguraM,
        double AlturaM);
}
