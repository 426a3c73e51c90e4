using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre;

public sealed class VerificacaoDaBarraLivre
{
    public required int Barra { get; init; }
    public required string Grupo { get; init; }
    public required SteelProfile Perfil { get; init; }
    public required ResultadoDaVerificacao Resistencia { get; init; }
    public required FlambagemDaBarra Flambagem { get; init; }
    public Verificacao? Flecha { get; init; }
    public bool PecaComprada { get; init; }

    /// <summary>Pilar de concreto armado (NBR 6118), calculado em 3D com os esforços dele.</summary>
    public ArmaduraDoPilarLivre? Armadura { get; init; }

    /// <summary>
    /// Concrete is detected only by the presence of reinforcement; the steel profile is still
    /// required but ignored in the description.
    /// </summary>
    public bool DeConcreto => Armadura is not null;

    /// <summary>
    /// Section sides are stored in metres and shown in centimetres, so B = 0.2 prints as 20.
    /// </summary>
    public string Descricao => Armadura is null
        ? Perfil.Nome
        : $"Pilar de concreto {Armadura.Secao.B * 100:0}×{Armadura.Secao.H * 100:0} cm ({Armadura.Secao.Concreto.Nome}, {Armadura.Descricao}, estribo {Armadura.DescricaoDoEstribo})";

    /// <summary>Peça de fora do aço: comprada pronta (perfil de catálogo não produzido no predefinido) ou de concreto.</summary>
    public bool ForaDoAco => PecaComprada || DeConcreto;

    /// <summary>Aproveitamento da barra: o da resistência (ou o do ELU NBR 6118 se de concreto) e o da flecha.</summary>
    public double Aproveitamento => Math.Max(Resistencia.Aproveitamento, Flecha?.Aproveitamento ?? 0);

    /// <summary>
    /// With no deflection check, the member is judged on strength alone.
    /// </summary>
    public bool Passa => Resistencia.Passa && (Flecha?.Passa ?? true);
    public string CombinacaoCritica { get; init; } = "";
}

/// <summary>
/// Modelo livre calculado: trechos elaborados (com os apoios dos juntos) e o cálculo na análise 3D — a segunda
/// ordem (P-Δ), o desaprumo e as imperfeições geométricas de cada barra, na resistência e na flambagem — e a
/// verificação de deslocamentos de cada nó e de estabilidade global da estrutura.
/// </summary>
public sealed class ModeloLivreCalculado
{
    public required ModeloLivre Modelo { get; init; }

    /// <summary>Perfil de cada grupo de barras (pelo nome).</summary>
    public required IReadOnlyDictionary<string, SteelProfile> Perfis { get; init; }

    /// <summary>Modelo da análise global, por trechos com os juntos virando nós de engaste parcial ou articulado.</summary>
    public required Frame3D Analise { get; init; }

    /// <summary>Os trechos de cada barra do modelo, na ordem em que aparecem na tabela de resultados.</summary>
    public required IReadOnlyList<IReadOnlyList<Barra3D>> Trechos { get; init; }
    public required IReadOnlyList<No3D> NosDaAnalise { get; init; }
    public required IReadOnlyList<Combinacao> Combinacoes { get; init; }
    public required IReadOnlyList<ResultadoDaAnalise3D> Resultados { get; init; }
    public required IReadOnlyList<VerificacaoDaBarraLivre> Barras { get; init; }

    /// <summary>Deslocamentos horizontais de cada nó (flecha), na pior combinação de ELS (NBR 8800:2024, 10.4).</summary>
    public IReadOnlyList<(int No, Verificacao V)> DeslocamentosDosNos { get; init; } = Array.Empty<(int, Verificacao)>();

    /// <summary>True se a estrutura não atende a segunda ordem mesmo com os pilares de concreto ao lado dos apoios.</summary>
    public bool InstavelEmSegundaOrdem { get; init; }
    /// <summary>
    /// Passes only if every member and every joint drift passes, the buckling factor is unset
    /// (infinity) or at least 1, the frame is not flagged unstable in second order, and the
    /// stability check, when present, passes.
    /// </summary>
    public bool Passa => Barras.All(b => b.Passa) && DeslocamentosDosNos.All(d => d.V.Passa) && (double.IsInfinity(FatorCritico) || FatorCritico >= 1) && !InstavelEmSegundaOrdem && (Estabilidade?.Passa ?? true);
    public EstabilidadeGlobalLivre? Estabilidade { get; init; }
    /// <summary>
    /// Steel mass counts only members that are neither bought ready nor concrete, as profile mass
    /// per metre times member length.
    /// </summary>
    public double MassaKg => Barras.Where(b => !b.ForaDoAco).Sum(b => b.Perfil.MassaPorMetro * Modelo.Comprimento(b.Barra));
    public double FatorCritico { get; init; } = double.PositiveInfinity;
    public List<string> Avisos { get; } = new();

    /// <summary>Reação de apoio no nó do modelo.</summary>
    public Reacao3D? Reacao(int no, ResultadoDaAnalise3D r)
    {
        // An out-of-range node index yields null instead of throwing, so callers get no reaction
        // for nodes outside the analysis list.
        var n = no >= 0 && no < NosDaAnalise.Count ? NosDaAnalise[no] : null;
        return n is not null ? r.Reacoes.FirstOrDefault(x => x.No == n) : null;
    }

    /// <summary>Diagramas de cortante, momento e normal de um grupo de barras na combinação.</summary>
    public IReadOnlyList<SecaoDaBarra3D> Secoes(int barra, ResultadoDaAnalise3D r) => CalculoLivre.Secoes(Trechos[barra], r);
}
