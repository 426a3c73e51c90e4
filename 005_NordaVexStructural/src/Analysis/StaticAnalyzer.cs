/*
 * Holds the result of a static analysis for one load combination: each bar's sections, with N, V
 * and M at each position X, nodal displacements, and support reactions. EsforcosDaBarra derives
 * its extreme values from the sections, and ResultadoDaAnalise derives the peak nodal
 * displacements and reaction sums.
 */
using System.Collections.Concurrent;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Analysis;

public readonly record struct SecaoDaBarra(double X, double N, double V, double M);

public sealed class EsforcosDaBarra
{
    public required Barra Barra { get; init; }
    public required IReadOnlyList<SecaoDaBarra> Secoes { get; init; }
    public required double[] DeslocamentosGlobais { get; init; }

    /// <summary>
    /// The result is clamped at zero, so a fully compressed bar reports no tension; N of -5 and -2
    /// gives 0. Max throws on an empty Secoes.
    /// </summary>
    public double TracaoMaxima => Math.Max(0d, Secoes.Max(s => s.N));
    /// <summary>
    /// Compression comes out positive: N values of 3 and -7 give 7.
    /// </summary>
    public double CompressaoMaxima => Math.Max(0d, -Secoes.Min(s => s.N));
    public double MomentoMaximo => Secoes.Max(s => Math.Abs(s.M));
    public double CortanteMaximo => Secoes.Max(s => Math.Abs(s.V));
    public double NormalMedio => Secoes.Average(s => s.N);

    /// <summary>A flecha da barra.</summary>
    public double Flecha { get; init; }
}

public readonly record struct Reacao(No No, double Fx, double Fy, double Mz);

public sealed class ResultadoDaAnalise
{
    public required Combinacao Combinacao { get; init; }
    public required IReadOnlyDictionary<int, (double Ux, double Uy, double Tz)> Deslocamentos { get; init; }
    public required IReadOnlyDictionary<int, EsforcosDaBarra> Esforcos { get; init; }
    public required IReadOnlyList<Reacao> Reacoes { get; init; }

    // Memo do fator C_b de cada barra.
    internal ConcurrentDictionary<int, double> CacheDeCb { get; } = new();

    /// <summary>
    /// Returns 0 on an empty dictionary, since Max would throw on an empty sequence.
    /// </summary>
    public double DeslocamentoHorizontalMaximo =>
        Deslocamentos.Count == 0 ? 0 : Deslocamentos.Values.Max(d => Math.Abs(d.Ux));
    public double DeslocamentoVerticalMaximo =>
        Deslocamentos.Count == 0 ? 0 : Deslocamentos.Values.Max(d => Math.Abs(d.Uy));
    public double SomaDasReacoesVerticais => Reacoes.Sum(r => r.Fy);
    public double SomaDasReacoesHorizontais => Reacoes.Sum(r => r.Fx);
}

public sealed class ModeloInstavelException : Exception
{
    public ModeloInstavelException(string mensagem, No? no = null, Vetor3? ponto = null) : base(mensagem)
    {
        No = no;
        Ponto = ponto;
    }

    public No? No { get; }
    /// <summary>Ponto aproximado do mecanismo; null quando a singularidade foi apontada só pelo nó.</summary>
    public Vetor3? Ponto { get; }
}
