using NordaVex.Core.Geometry;

namespace NordaVex.Core.Compat;

/// <summary>Um choque entre duas peças do modelo.</summary>
public sealed record Conflito(
    string Chave,
    TipoDeConflito Tipo,
    Guid A,
    Guid B,
    Point2 Onde,
    string Descricao,
    string Norma,
    bool Grave,
    EstadoDoConflito Estado)
{
    /// <summary>Disciplinas em choque, no formato "A × B". Vazio se alguma das peças
    /// não existe no modelo.</summary>
    public string Disciplinas(NordaVex.Core.Building.BuildingModel modelo)
    {
        var a = modelo.Buscar(A);
        var b = modelo.Buscar(B);
        // If either element is absent, the result is empty rather than naming only one side, so
        // callers can test for "" alone.
        if (a is null || b is null) return "";
        // Element A's discipline is always on the left; two elements of the same discipline still
        // give "X × X".
        return NordaVex.Core.Building.Disciplinas.Nome(NordaVex.Core.Building.Disciplinas.DoTipo(a.Tipo))
            + " × " + NordaVex.Core.Building.Disciplinas.Nome(NordaVex.Core.Building.Disciplinas.DoTipo(b.Tipo));
    }
}
