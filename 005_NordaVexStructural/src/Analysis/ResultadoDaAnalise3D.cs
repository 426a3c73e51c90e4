using NordaVex.Structural.Model;

namespace NordaVex.Structural.Analysis;

/// <summary>Esforços numa estação da barra espacial, nos eixos locais: normal (positiva na
/// tração), cortantes, torção e os momentos nos planos xz (My) e xy (Mz).</summary>
public readonly record struct SecaoDaBarra3D(double X, double N, double Vy, double Vz, double T, double My, double Mz);

/// <summary>Deslocamentos (m) e rotações (rad) de um nó, nos eixos globais.</summary>
public readonly record struct Deslocamento3D(double Ux, double Uy, double Uz, double Rx, double Ry, double Rz);

/// <summary>Reação de um apoio ou mola: força (kN) e momento (kN·m) nos eixos globais.</summary>
public readonly record struct Reacao3D(No3D No, Vetor3 Forca, Vetor3 Momento);

public sealed class EsforcosDaBarra3D
{
    public required Barra3D Barra { get; init; }
    public required IReadOnlyList<SecaoDaBarra3D> Secoes { get; init; }
    /// <summary>Falso para o tirante que saiu da análise por estar comprimido.</summary>
    public bool Ativa { get; init; } = true;

    public double TracaoMaxima => Math.Max(0d, Secoes.Max(s => s.N));
    public double CompressaoMaxima => Math.Max(0d, -Secoes.Min(s => s.N));
    public double NormalMedio => Secoes.Average(s => s.N);
    public double MyMaximo => Secoes.Max(s => Math.Abs(s.My));
    public double MzMaximo => Secoes.Max(s => Math.Abs(s.Mz));
}

public sealed class ResultadoDaAnalise3D
{
    public required Combinacao Combinacao { get; init; }
    public required IReadOnlyDictionary<int, Deslocamento3D> Deslocamentos { get; init; }
    public required IReadOnlyDictionary<int, EsforcosDaBarra3D> Esforcos { get; init; }
    public required IReadOnlyList<Reacao3D> Reacoes { get; init; }
    public int Iteracoes { get; init; }
    public IReadOnlyList<Barra3D> BarrasInativas { get; init; } = Array.Empty<Barra3D>();
    public bool SegundaOrdem { get; init; }
}

/// <summary>Opções da análise espacial.</summary>
public sealed record OpcoesDaAnalise3D
{
    public bool SegundaOrdem { get; init; }
    /// <summary>Fração da carga vertical aplicada como força nocional horizontal (0 = nenhuma).</summary>
    public double FracaoNocional { get; init; }
    public Vetor3 DirecaoNocional { get; init; } = Vetor3.EixoX;
    /// <summary>Fator sobre E·A, E·I e G·J (0,8 para a não linearidade física, NBR 8800 4.9.7).</summary>
    public double FatorDeRigidez { get; init; } = 1.0;
    /// <summary>Matriz geométrica consistente (cúbica) em vez da simplificada de barra reta.</summary>
    public bool GeometricaConsistente { get; init; }
    public int MaximoDeIteracoes { get; init; } = 50;

    public static OpcoesDaAnalise3D PrimeiraOrdem { get; } = new();

    /// <summary>Segunda ordem da NBR 8800:2008 (4.9.7): rigidez reduzida a 80% e força nocional
    /// de 0,3% da carga gravitacional (desaprumo h/333) na direção dada.</summary>
    public static OpcoesDaAnalise3D SegundaOrdemDaNorma(Vetor3 direcao) => new()
    { SegundaOrdem = true, FatorDeRigidez = 0.8, FracaoNocional = 0.003, DirecaoNocional = direcao };
}

/// <summary>A estrutura perde a estabilidade (segunda ordem além da carga crítica, ou análise
/// que não converge).</summary>
public sealed class InstabilidadeException : Exception
{
    public InstabilidadeException(string mensagem) : base(mensagem) { }
}
