using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design;

/// <summary>Efetividade de um elemento (alma, mesa ou enrijecedor).</summary>
public readonly record struct LarguraEfetiva(
    PapelDoElemento Papel, double Plana, double Efetiva, double K, double Tensao, string Observacao);

/// <summary>
/// Resultado da compressão uniforme da seção idealizada: área efetiva, e a posição do
/// <b>centro de gravidade efetivo</b> — e por via disso <b>Wc,ef e W,ef</b>, que nascem
/// da área efetiva e do braço real (NBR 14762 7.2.3).
/// </summary>
public sealed record SecaoEfetivaCalculada(
    double Area, double Inercia, double WcEf, double WEf, double LinhaNeutra,
    IReadOnlyList<LarguraEfetiva> Elementos, double AreaBruta)
{
    /// <summary>Área efetiva sobre a bruta — o quanto a forma da seção encolhe sob carga.</summary>
    public double FracaoDaArea => AreaBruta > 1e-15 ? Area / AreaBruta : 1.0;

    public string Resumo
    {
        get
        {
            // The 1e-9 tolerance keeps rounding noise from listing a fully effective element as
            // reduced; only widths shorter than the flat width by more than that appear.
            var comReducao = Elementos.Where(e => e.Efetiva < e.Plana - 1e-9).ToList();
            if (comReducao.Count == 0) return "seção inteira efetiva";

            // Widths are stored in metres and shown in millimetres, so 0.0853 prints as "85.3";
            // the note is appended after k only when it is not empty.
            return string.Join("; ", comReducao.Select(e =>
                $"{Nome(e.Papel)}: bef = {e.Efetiva * 1000:0.#} de {e.Plana * 1000:0.#} mm " +
                $"(k = {e.K:0.##}{(e.Observacao.Length > 0 ? ", " + e.Observacao : "")})"));
        }
    }

    /// <summary>
    /// Any role outside the three known ones falls back to the generic name.
    /// </summary>
    static string Nome(PapelDoElemento p) => p switch
    {
        PapelDoElemento.Alma => "alma",
        PapelDoElemento.Mesa => "mesa",
        PapelDoElemento.Enrijecedor => "enrijecedor",
        _ => "elemento",
    };
}
