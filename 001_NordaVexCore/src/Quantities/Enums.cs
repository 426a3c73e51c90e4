/*
 * Declares AuditSeverity, QuantityUnit and TakeoffGrouping; each enum's first member is its zero
 * default.
 */
namespace NordaVex.Core.Quantities;

public enum AuditSeverity
{
    Aviso,
    Erro,
}

public enum QuantityUnit
{
    Unidade,
    Metro,
    MetroQuadrado,
    MetroCubico,
}

public enum TakeoffGrouping
{
    Camada,
    Tipo,
}
