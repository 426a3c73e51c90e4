namespace NordaVex.Core.Climatizacao;

/// <summary>Um ambiente climatizado: a capacidade que ele pede e quantos aparelhos atendem a ela.</summary>
/// <param name="Nome">O nome do ambiente, como veio da entrada.</param>
/// <param name="Carga">A capacidade do ambiente, na conta de <see cref="CargaTermica"/>.</param>
/// <param name="Aparelhos">Quantos inteiros do aparelho comercial refrigeram o ambiente.</param>
/// <param name="BtuPorAparelho">A capacidade que esses aparelhos somam.</param>
/// <param name="CapacidadePorAparelho">A capacidade comercial de cada aparelho, ou <c>null</c> acima de 60.000 BTU/h.</param>
public sealed record AmbienteClimatizado(
    string Nome,
    int Aparelhos,
    CargaTermicaDoAmbiente Carga,
    double BtuPorAparelho,
    int? CapacidadePorAparelho);
