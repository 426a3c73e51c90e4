using System.Collections.Concurrent;

namespace NordaVex.Structural.Sections;

/// <summary>
/// Resultado do modo de flambagem distorcional elástica da barra — o de menor tensão e o seguinte.
/// </summary>
public readonly record struct Distorcional(
    double TensaoCritica,
    double MeiaOnda,
    double Esforco,
    bool Distinto,
    double TensaoLocal);

/// <summary>
/// Primeiro e segundo modos de flambagem distorcional elástica de barras de comprimento infinito, pelo
/// método das faixas finitas de Schafer e Peköz.
/// </summary>
public static class Distorcionais
{
    /// <summary>
    /// Key holds only Familia, Bw, Bf, D and T plus the loading case, so two shapes equal in these
    /// fields share one entry even if they differ elsewhere. A null result is cached too and never
    /// recomputed.
    /// </summary>
    private static readonly ConcurrentDictionary<(FamiliaFormadaAFrio, double, double, double, double, SolicitacaoDistorcional), Distorcional?> Cache = new();

    /// <summary>
    /// O primeiro e o segundo modos de flambagem distorcional. <c>null</c> se a forma não é UE nem ZE, ou se a
    /// curva de assinatura não tem mínimo. Cacheado por <c>Familia, Bw, Bf, D, T</c> e pela solicitação.
    /// </summary>
    public static Distorcional? DoPerfil(ColdFormedShape forma, SolicitacaoDistorcional solicitacao) =>
        forma.Familia is FamiliaFormadaAFrio.Ue or FamiliaFormadaAFrio.Ze
            ? Cache.GetOrAdd((forma.Familia, forma.Bw, forma.Bf, forma.D, forma.T, solicitacao), _ => Calcular(forma, solicitacao))
            : null;

    private static Distorcional? Calcular(ColdFormedShape forma, SolicitacaoDistorcional solicitacao)
    {
        var linha = forma.LinhaMedia();
        // Strip width is at most Bw/6 or Bf/3, whichever is smaller, and Subdividir still puts at
        // least two strips on each segment.
        var malha = FaixasFinitas.Subdividir(linha, Math.Min(forma.Bw / 6d, forma.Bf / 3d));
        var sec = forma.Propriedades();

        double yMin = linha.Min(p => p.Y), yMax = linha.Max(p => p.Y);
        double yg = 0.5 * (yMin + yMax);
        double metade = 0.5 * (yMax - yMin);

        // Compression loads every node at unit stress; bending uses a linear gradient of +1 at the
        // top fibre and −1 at the bottom, measured from the mid-depth of the mid-line.
        var tensao = solicitacao == SolicitacaoDistorcional.Compressao
            ? malha.Select(_ => 1d).ToList()
            : malha.Select(p => (p.Y - yg) / metade).ToList();

        double meiaColuna = Math.Min(forma.Bf, forma.Bw);
        // 48 log-spaced half-wavelengths from a quarter of the smaller of Bf and Bw up to 12·Bw;
        // e.g. Bw=100, Bf=50 gives 12.5 to 1200.
        var ondas = FaixasFinitas.MeiasOndas(0.25 * meiaColuna, 12d * forma.Bw, 48);
        var curva = FaixasFinitas.Curva(malha, forma.T, tensao, ondas);

        var minimos = curva.Minimos;
        if (minimos.Count == 0)
            return null;

        // Distinto só se há um segundo mínimo; o primeiro dá a tensão local
        double tensaoLocal = minimos[0].Fator;
        // With a single minimum there is no distortional mode to report, so stress,
        // half-wavelength and force are NaN and only the first-minimum factor is kept.
        if (minimos.Count < 2)
            return new Distorcional(double.NaN, double.NaN, double.NaN, false, tensaoLocal);
        var segundo = minimos[1];
        // Factor scales the unit reference stress: times area gives an axial force, times Ix over
        // half-depth gives the moment at which the extreme fibre reaches that stress.
        double esforco = solicitacao == SolicitacaoDistorcional.Compressao
            ? segundo.Fator * sec.A
            : segundo.Fator * sec.Ix / metade;

        return new Distorcional(segundo.Fator, segundo.MeiaOnda, esforco, true, tensaoLocal);
    }
}
