/*
 * Declares ArrowStyle, four styles; Fechada, listed first, is the default value.
 */
namespace NordaVex.Core.Model;

public enum ArrowStyle
{
    Fechada,
    Obliquo,
    Ponto,
    Nenhuma,
}
