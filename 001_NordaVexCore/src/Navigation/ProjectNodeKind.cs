/*
 * Declares ProjectNodeKind, with eight members; Grupo is the zero default.
 */
namespace NordaVex.Core.Navigation;

public enum ProjectNodeKind
{
    Grupo,
    Planta,
    TresDimensoes,
    VistaGerada,
    Prancha,
    EspacoDoModelo,
    NovaPrancha,
    Aviso,
}
