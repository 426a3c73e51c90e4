namespace NordaVex.Core.Building;

/// <summary>
/// A terra sob a casa: uma tensão admissível em kN/m², uma profundidade das
/// sapatas em metros e, se for o caso, a rigidez do solo pelo coeficiente de
/// reação.
/// </summary>
public sealed record SoloDaResidencia(
    double TensaoAdmissivelKpa = 150.0,
    double ProfundidadeM = 1.0,
    bool ComRigidezDoSolo = false,
    double? CoeficienteDeReacaoKnM3 = null)
{
    public override string ToString()
    {
        // The reaction coefficient is shown only when soil stiffness is enabled. A null
        // coefficient is reported as estimated, and with stiffness off the column base is reported
        // as fixed.
        var interacao = ComRigidezDoSolo
            ? ", com a rigidez do solo (" + (CoeficienteDeReacaoKnM3 is { } ks
                                                ? $"ks = {ks:0} kN/m³"
                                                : "ks estimado") + ")"
            : ", pé do pilar engastado";

        return $"σadm = {TensaoAdmissivelKpa:0.#} kN/m², sapata a {ProfundidadeM:0.##} m{interacao}";
    }
}
