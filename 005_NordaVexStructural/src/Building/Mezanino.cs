using System.Collections.Immutable;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// The order matters: IndiceDoLado maps Empena to 0 and any other side to 1.
/// </summary>
public enum LadoDoMezanino { Empena, BeiraoLateral }

public enum UsoDoPiso { Deposito, Escritorio, Residencial }

/// <summary>Dados do mezanino: lado, profundidade, cota do piso, cargas, laje e concreto.</summary>
public sealed record DadosDoMezanino
{
    /// <summary>
    /// Defaults describe a storage floor 5 m deep at 3 m level with 5 kN/m² live load.
    /// </summary>
    public LadoDoMezanino Lado { get; init; }
    public double ProfundidadeM { get; init; } = 5.0;
    public double CotaDoPisoM { get; init; } = 3.0;
    public double SobrecargaKnM2 { get; init; } = 5.0;
    /// <summary>
    /// Use drives both the combination factors in Psi and the required frequency for storage
    /// floors.
    /// </summary>
    public UsoDoPiso Uso { get; init; } = UsoDoPiso.Deposito;
    /// <summary>Revestimento e tramezas (NBR 6120): 1,0 kN/m² de piso tradicional, 0,5 de acabamento leve.</summary>
    public double RevestimentoKnM2 { get; init; } = 1.0;

    /// <summary>Capa da laje de fôrma, acima do topo da fôrma (5 cm é a usual).</summary>
    public double CapaM { get; init; } = 0.05;

    /// <summary>Tipologia da laje: fôrma metálica com capa in loco ou placas pré-moldadas.</summary>
    public LajeDoMezanino Laje { get; init; }

    /// <summary>Se a viga de borda da laje é protendida.</summary>
    public bool VigaProtendida { get; init; }

    /// <summary>Se a laje se apoia num consolo metálico sobre a viga de concreto.</summary>
    public bool ConsoloMetalico { get; init; }

    /// <summary>Classe de agressividade da obra (ISO 13823, NBR 6118 cl. 6.4.2): o cobrimento dos elementos em concreto decorre daqui.</summary>
    public ClasseDeAgressividade Classe { get; init; } = ClasseDeAgressividade.II;

    /// <summary>Concreto dos elementos estruturais de concreto do mezanino (vigas de borda, paredes falsas, pilares de apoio).</summary>
    public ConcreteGrade Concreto { get; init; } = ConcreteGrade.C40;

    /// <summary>
    /// A frequência natural crítica da laje. Quando informada (&gt; 0), é a que vale; quando fica
    /// <see langword="null"/> ou ≤ 0, vale 4,0 Hz.
    /// </summary>
    public double? FrequenciaCriticaHz { get; init; }

    /// <summary>A frequência natural crítica da laje em Hz: a informada (se maior que zero) ou a de 4,00 Hz de referência.</summary>
    public double FrequenciaCriticaEfetivaHz => FrequenciaCriticaHz is > 0 ? FrequenciaCriticaHz.Value : 4.0;

    /// <summary>1,2 vezes a frequência crítica efetiva; 3,0 Hz para depósito sem frequência informada.</summary>
    public double FrequenciaExigidaHz
        => FrequenciaCriticaHz is null && Uso == UsoDoPiso.Deposito ? 3.0 : 1.2 * FrequenciaCriticaEfetivaHz;

    /// <summary>
    /// The three factors per use come in a fixed order; storage is also the fallback for any other
    /// value, giving 0.8, 0.7 and 0.6.
    /// </summary>
    public FatoresPsi Psi => Uso switch
        { UsoDoPiso.Escritorio => new(0.7, 0.6, 0.4), UsoDoPiso.Residencial => new(0.5, 0.4, 0.3), _ => new(0.8, 0.7, 0.6) };

    public int IndiceDoLado => Lado == LadoDoMezanino.Empena ? 0 : 1;

    /// <summary>
    /// Display label for reports; any use that is neither office nor residential prints as storage.
    /// </summary>
    public static string Nome(UsoDoPiso u) => u switch
        { UsoDoPiso.Escritorio => "escritório", UsoDoPiso.Residencial => "residencial", _ => "depósito / arquivo / oficina" };
}
