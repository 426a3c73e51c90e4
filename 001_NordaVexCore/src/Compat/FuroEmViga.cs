namespace NordaVex.Core.Compat;

/// <summary>
/// Furo em viga embutida — verificação do detalhamento (ABNT NBR 6118:2023, item 13.2.5.1).
/// </summary>
/// <param name="Dispensa">Se o furo atende a todos os limites aferíveis.</param>
/// <param name="Motivos">Por que não dispensa (ou dispensaria, se fosse o caso).</param>
/// <param name="Notas">Pontos que dependem de conferência em projeto.</param>
public sealed record AvaliacaoDoFuro(
    bool Dispensa,
    IReadOnlyList<string> Motivos,
    IReadOnlyList<string> Notas);

/// <summary>
/// Furo em viga embutida — verificação do detalhamento (ABNT NBR 6118:2023, item 13.2.5.1).
/// </summary>
public static class FuroEmViga
{
    /// <summary>Diâmetro máximo do furo, em metros (12,5 cm).</summary>
    public const double DiametroMaximoM = 0.125;

    /// <summary>Distância mínima do furo à face da viga, em metros (5 cm).</summary>
    public const double AfastamentoMinimoDaFaceM = 0.05;

    /// <summary>
    /// Valida um furo cilíndrico passante na viga, contra as condições da NBR 6118 13.2.5.1.
    /// </summary>
    /// <param name="alturaDaVigaM">Altura da viga (<c>h</c>), m &gt; 0.</param>
    /// <param name="diametroM">Diâmetro do furo, m.</param>
    /// <param name="distanciaAoApoioEsquerdoM">Distância do furo à face do apoio esquerdo, m.</param>
    /// <param name="distanciaAoApoioDireitoM">Distância do furo à face do apoio direito, m.</param>
    /// <param name="cobrimentoM">Cobrimento da armadura principal, m — o programa não sabe a classe de agressividade.</param>
    public static AvaliacaoDoFuro Avaliar(double alturaDaVigaM,
                                          double diametroM,
                                          double distanciaAoApoioEsquerdoM,
                                          double distanciaAoApoioDireitoM,
                                          double cobrimentoM = 0.03)
    {
        var m = new List<string>();
        var n = new List<string>();
        double h = alturaDaVigaM;

        // (b) o menor dos valores: 12,5 cm e 1/3 da altura.
        double limite = Math.Min(DiametroMaximoM, h / 3d);
        // The 1e-9 tolerance keeps a diameter exactly at the limit from failing on floating-point
        // noise. The same tolerance is used in every check below. Example: h = 0.30 gives a limit
        // of min(0.125, 0.10) = 0.10.
        if (diametroM > limite + 1e-9)
        {
            m.Add($"Ø {Cm(diametroM)} acima do limite de dispensa de {Cm(limite)} " +
                  $"(o menor entre 12,5 cm e h/3 com h = {Cm(h)}) — 13.2.5.1 (b).");
        }

        // (a) ao menos 2h entre a face do apoio mais próximo e o furo.
        double apoioMaisProximo = Math.Min(distanciaAoApoioEsquerdoM, distanciaAoApoioDireitoM);
        // Only the nearer support governs. Example: h = 0.30 needs at least 0.60 m to each support
        // face.
        if (apoioMaisProximo < 2d * h - 1e-9)
        {
            // A negative distance is shown as 0 cm in the message, but the check itself uses the
            // raw value.
            m.Add($"furo a {Cm(Math.Max(apoioMaisProximo, 0d))} da face do apoio; o mínimo é 2h = {Cm(2d * h)} — 13.2.5.1 (a).");
        }

        // Distância mínima à face: 5 cm, ou 2 vezes o cobrimento, se for maior.
        double minCobrimento = Math.Max(AfastamentoMinimoDaFaceM, 2d * cobrimentoM);
        // The face check keeps minCobrimento on both sides, so h − Ø must be at least twice it.
        // Example: cover 0.03 gives max(0.05, 0.06) = 0.06, so h = 0.30 allows Ø up to 0.18.
        if (h - diametroM < 2d * minCobrimento - 1e-9)
        {
            m.Add($"a viga de {Cm(h)} de altura não deixa {Cm(minCobrimento)} de cada lado de um furo de Ø {Cm(diametroM)} " +
                  "(distância mínima à face: 5 cm e 2 vezes o cobrimento) — 13.2.5.1.");
        }

        // These notes are added whatever the result, because the code cannot check these
        // conditions.
        n.Add("confirme que o furo fica na zona de tração (13.2.5.1 a) — o programa não sabe a altura em que a rede cruza a viga;");
        n.Add($"confirme que a armadura não é seccionada e que o cobrimento é suficiente (13.2.5.1 d); o programa supôs cobrimento de {Cm(cobrimentoM)} (hipótese: conferir a classe de agressividade).");

        // The hole is waived only when no reason was recorded. The notes are always added and
        // never block the waiver.
        return new AvaliacaoDoFuro(
            Dispensa: m.Count == 0,
            Motivos: m,
            Notas: n);
    }

    /// <summary>
    /// Dispensa de apoio do furo entre dois furos consecutivos na mesma viga: o espaço livre entre as
    /// faces, <c>C − φa/2 − φb/2</c>, deve ser ≥ 2h, sendo <c>h</c> a altura da viga e <c>C</c> a
    /// distância entre os furos (centro a centro).
    /// </summary>
    /// <remarks>
    /// Coordenadas sobre a mesma linha da viga, no mesmo sistema e em metros.
    /// </remarks>
    public static bool EspacamentoDispensa(double alturaDaVigaM, double posicaoA, double diametroA,
                                           double posicaoB, double diametroB, out double entreFacesM)
    {
        // Espaço livre entre faces = distância entre centros − φa/2 − φb/2; dispensa com espaço livre ≥ 2h.
        entreFacesM = Math.Abs(posicaoA - posicaoB) - (diametroA + diametroB) / 2d;
        // Math.Abs makes the order of A and B irrelevant. Overlapping holes give a negative clear
        // space and fail.
        return entreFacesM >= 2d * alturaDaVigaM - 1e-9;
    }

    /// <summary>
    /// The Replace turns a dot decimal separator into a comma. Example: 0.125 m formats as "12,5
    /// cm".
    /// </summary>
    static string Cm(double metros) => $"{metros * 100d:0.#} cm".Replace('.', ',');
}
