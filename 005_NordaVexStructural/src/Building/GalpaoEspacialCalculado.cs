using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>O resultado completo do modelo espacial do galpão: os mesmos relatórios do galpão longitudinal, feitos em um modelo único
/// de 3D que inclui a cumeeira, os contraventamentos de cobertura e de pilares, a treliça de canto e as ligações das diagonais, e
/// com os perfis dos membros otimizados por *grupo de linear* em vez de pela seção típica. Mais o fator de instabilidade do
/// galpão, feita sobre esse modelo, e o aproveitamento do pior membro a cada lado do edifício, para conferir se a treliça de canto
/// trabalha para o galpão todo ou se ela preserva uma extremidade já cascada pela flambagem global. No dimensionamento, a flambagem
/// lateral com torção da cobertura entra por trecho de 6 m entre longarinas, e a parede de fechamento é considerada no perímetro,
/// com os fragmentos de esquina recompostos como painéis: ela reduz pouco o fator de instabilidade e não entra na otimização das
/// seções nem no peso do aço, porque o pior membro não fica nela — ela existe é para os pilares de periferia e o perímetro do topo,
/// para evitar a instabilidade das suas paredes.</summary>
/// <seealso cref="GalpaoEspacial"/>
public sealed class GalpaoEspacialCalculado
{
    /// <summary>O modelo calculado: o galpão fechado por fora por paredes, e as longarinas simples entre as treliças de canto, para
    /// ser desenhado junto deste resultado na cena do visualizador.</summary>
    public required GalpaoEspacial.ModeloEspacial Modelo { get; init; }

    /// <summary>Os casos de carga analisados, na ordem em que foram montados no modelo.</summary>
    public required IReadOnlyList<ResultadoDaAnalise3D> Resultados { get; init; }

    /// <summary>A verificação dos ELU de cada combinação do caso governante do modelo espacial, com a chave da combinação.</summary>
    public required IReadOnlyDictionary<int, ResultadoDaVerificacao> Verificacoes { get; init; }

    /// <summary>O pior aproveitamento por grupo de linear, na forma como o dimensionamento usa: o maior sobre as combinações do
    /// modelo espacial. Vem mais o pior da instabilidade lateral, para todos os grupos, e o pior da estabilidade por componente de
    /// parede, para os grupos de pilar.</summary>
    public required IReadOnlyDictionary<string, ResultadoDaVerificacao> PiorPorGrupo { get; init; }

    /// <summary>O linear escolhido para os membros de cada grupo, pelo nome do material.</summary>
    public required IReadOnlyDictionary<string, SteelProfile> PerfisDoEspaco { get; init; }

    /// <summary>A comparação dos grupos com e sem o contraventamento horizontal da cobertura, do pior ELU de cada grupo em cada caso.</summary>
    public required IReadOnlyList<ComparacaoDoGrupo> Comparacao { get; init; }

    /// <summary>O aproveitamento da flecha transversal, que é o que move o edifício para fora do prumo e, com ele, a carga de torção
    /// dos pórticos.</summary>
    public required Verificacao DeslocamentoTransversal { get; init; }

    /// <summary>O aproveitamento da flecha longitudinal, vindo do caso em Z, que é o que governa a ponte rolante e o andar a que as
    /// treliças de parede atendem.</summary>
    public required Verificacao DeslocamentoLongitudinal { get; init; }

    /// <summary>O fator de segurança à flambagem do modelo espacial, o menor entre as combinações em Y.</summary>
    public required double FatorDeFlambagem { get; init; }

    /// <summary>A combinação em que ele ocorre.</summary>
    public required string CombinacaoDaFlambagem { get; init; }

    /// <summary>O grupo da treliça de contraventamento central no qual ocorre.</summary>
    public required string GrupoDaFlambagem { get; init; }

    /// <summary>A massa das barras de todos os grupos no modelo calculado.</summary>
    public required double MassaDoContraventamentoKg { get; init; }

    /// <summary>A flambagem lateral com torção da cobertura: o maior aproveitamento dos trechos de 6 m entre longarinas ao Cb,
    /// nas duas direções do vento — o alinhamento varrido com ele e os contornos, na configuração da chamada. O pior trecho sai de
    /// <see cref="PiorPorGrupo"/>, no grupo do membro que falha ali — o das correias não contraventadas.</summary>
    public required IReadOnlyList<LongarinaDimensionada> Longarinas { get; init; }

    /// <summary>A massa das longarinas de canaleta da cobertura, nas duas águas, entre as treliças de canto.</summary>
    public required double MassaDoFechamentoKg { get; init; }

    /// <summary>O momento longitudinal na base do pilar de parede, das três combinações em ELS. Ele vai para os blocos das treliças
    /// centrais, no lugar do que o calculo isolado. Zero quando o caso não pode ser montado.</summary>
    public required double MomentoLongitudinalNaBase { get; init; }

    /// <summary>O tempo do cálculo, que é mostrado no relatório para a digitação acompanhar.</summary>
    public required TimeSpan Tempo { get; init; }

    /// <summary>Aproveitamento de 100 % ou menos em todas as verificações do modelo espacial, nos dois casos do vento, e a flambagem.</summary>
    public bool Passa => Verificacoes.Values.All(v => v.Passa) && DeslocamentoTransversal.Passa && DeslocamentoLongitudinal.Passa
                      && Longarinas.All(l => l.Verificacao.Passa) && FatorDeFlambagem >= 1.0;

    /// <summary>O maior aproveitamento entre as combinações.</summary>
    public double Aproveitamento => Verificacoes.Values.Select(v => v.Aproveitamento).DefaultIfEmpty(0).Max();

    /// <summary>As avisos de cada parte do cálculo, na ordem em que aconteceram, já sem repetição.</summary>
    public List<string> Avisos { get; } = new();

    /// <summary>As ligações de todas as barras diagonais do cálculo, encaixadas no modelo ao fim do cálculo: nos pilares e nas
    /// cumeeiras, as do contraventamento central, as de descarga dos pórticos e as das diagonais da esquina, cada uma com o seu
    /// padrão e o de 6 m dos banzos que a sobrepassam. O relatório de fabricação as lista.</summary>
    public IReadOnlyList<LigacaoProjetada> LigacoesDoContraventamento { get; init; } = [];
}
