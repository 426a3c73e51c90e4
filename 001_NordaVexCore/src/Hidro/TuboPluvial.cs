namespace NordaVex.Core.Hidro;

/// <summary>Trecho de tubo do pluvial, com o D.N. traçado e o D.N. que a planta pede.</summary>
/// <param name="Pavimento">Pavimento que o tubo percorre.</param>
/// <param name="DnTracado">D.N. (mm) que demos ao trecho.</param>
/// <param name="ComprimentoM">Comprimento (m).</param>
/// <param name="VazaoLMin">Vazão que ele transporta (L/min).</param>
/// <param name="DnExigido">D.N. exigido, se a planta exige algum.</param>
public sealed record TuboPluvial(
    string Pavimento,
    int DnTracado,
    double ComprimentoM,
    double VazaoLMin,
    int? DnExigido)
{
    /// <summary>
    /// Só atende quando há um D.N. exigido e o traçado não fica abaixo dele.
    /// O trecho sem exigência não conta como atendido.
    /// </summary>
    public bool Atende => DnTracado >= DnExigido;
}
