using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Loads;

namespace NordaVex.Structural.Building;

/// <summary>
/// o que o usuário ensina do projeto já feito. são os mesmos campos do laje_fundacao, menos a carga
/// acidental que vem da NBR 6120 pelo uso da laje, e menos apoio de vão (viga que vira apoio).
/// </summary>
public sealed record DadosDaResidencia(
    DadosDasLajes Lajes,
    double TensaoAdmissivelDoSoloKpa = 150.0,
    double ProfundidadeDaFundacaoM = 1.0,
    double RevestimentoDeParedeKnM2 = 1.0,
    double PsiDeSobrecargaNasVigas = 1.0,
    DadosDoVentoDaResidencia? Vento = null,
    // Ks editável. por padrão 120·σ.
    bool ComRigidezDoSolo = false,
    double? CoeficienteDeReacaoKnM3 = null)
{
    /// <summary>Referência do flexo/livro: ks = 120 · σᵃᵈᴹ.</summary>
    public const double KsDeReferencia = 120.0;

    /// <summary>
    /// Parameterless form for callers that need a default: slab data as given, and every other
    /// field takes its declared default.
    /// </summary>
    public DadosDaResidencia()
        : this(new DadosDasLajes(1.0, 1.5, 2, UsoDaLaje.Piso, 25))
    {
    }

    /// <summary>
    /// Only a positive user value overrides; null, zero or negative falls back to 120 × allowable
    /// soil stress, e.g. 150 kPa gives 18000 kN/m³.
    /// </summary>
    public double KsKnM3 => CoeficienteDeReacaoKnM3 is > 0 ? CoeficienteDeReacaoKnM3.Value : KsDeReferencia * TensaoAdmissivelDoSoloKpa;
}
