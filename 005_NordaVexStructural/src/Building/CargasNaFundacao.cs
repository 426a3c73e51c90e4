using System.Text;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Building;

/// <summary>Origem de uma carga de fundação: caso de carga sem majoração ou combinação (ELU/ELS).</summary>
public enum OrigemDaCarga { CasoCaracteristico, CombinacaoUltima, CombinacaoServico }

/// <summary>Uma linha da tabela de cargas em um pilar de fundação.</summary>
public sealed record CargaNaFundacao(string Pilar, string Nome, OrigemDaCarga Origem, double N, double H, double M, string Expressao = "");

/// <summary>
/// Tabela de cargas que chegam em cada fundação — entrada do dimensionamento em nível de canteiro.
/// <para>As cargas saem das reações de apoio do pórtico do galpão: uma linha por caso de carga
/// característico e uma por combinação calculada, em cada pilar.</para>
/// </summary>
public static class CargasNaFundacao
{
    /// <summary>
    /// Builds one row per pillar for every non-empty load case, then one per computed combination,
    /// in that order. Only support nodes listed in the model's bases produce rows.
    /// </summary>
    public static IReadOnlyList<CargaNaFundacao> Montar(GalpaoCalculado c)
    {
        var linhas = new List<CargaNaFundacao>();
        GalpaoEstrutural.ModeloDoGalpao m = c.Modelo;
        // A base with an empty label is shown as its node id, e.g. "Nó 7", so every pillar gets a
        // non-empty name.
        var bases = m.Bases.ToDictionary(b => b.Id, b => b.Rotulo.Length > 0 ? b.Rotulo : $"Nó {b.Id}");

        void Somar(ResultadoDaAnalise r, string nome, OrigemDaCarga origem, string expressao)
        {
            foreach (Reacao rx in r.Reacoes)
                if (bases.TryGetValue(rx.No.Id, out string? pilar))
                    linhas.Add(new CargaNaFundacao(pilar, nome, origem, N: rx.Fy, H: -rx.Fx, M: -rx.Mz, expressao));
        }

        foreach (CasoDeCarga caso in m.Portico.Casos.Where(k => !k.Vazio))
        {
            // Each characteristic case is solved alone with factor 1.0, giving its unfactored
            // reaction; the Servico state only marks it as non-ultimate.
            var comb = new Combinacao { Nome = caso.Nome, Estado = EstadoLimite.Servico };
            comb.Fatores[caso] = 1.0;
            Somar(StiffnessSolver.Resolver(m.Portico, comb), caso.Nome, OrigemDaCarga.CasoCaracteristico, "");
        }
        foreach (ResultadoDaAnalise r in c.Resultados)
        {
            // Any state other than UltimoNormal is reported as service.
            OrigemDaCarga origem = r.Combinacao.Estado == EstadoLimite.Ultimo ? OrigemDaCarga.CombinacaoUltima : OrigemDaCarga.CombinacaoServico;
            Somar(r, r.Combinacao.Nome, origem, r.Combinacao.Expressao);
        }
        return linhas;
    }

    /// <summary>As cargas definidoras do projeto de um pilar: arrancamento, compressão, cisalhamento e momento.</summary>
    public static IReadOnlyList<(string Criterio, CargaNaFundacao Linha)> Envoltorias(
        IEnumerable<CargaNaFundacao> linhas, string pilar, OrigemDaCarga origem)
    {
        var deste = linhas.Where(l => l.Pilar == pilar && l.Origem == origem).ToList();
        // With no rows for this pillar and origin, the MaxBy/MinBy calls below would return null,
        // so an empty list is returned first.
        if (deste.Count == 0) return [];
        CargaNaFundacao compressao = deste.MaxBy(l => l.N)!;
        CargaNaFundacao arrancamento = deste.MinBy(l => l.N)!;
        return
        [
            ("N máximo (compressão)", compressao),
            (arrancamento.N < 0 ? "N mínimo (ARRANCAMENTO)" : "N mínimo", arrancamento),
            ("H máximo", deste.MaxBy(l => Math.Abs(l.H))!),
            ("M máximo", deste.MaxBy(l => Math.Abs(l.M))!),
        ];
    }

    /// <summary>CSV com vírgula decimal (pt-BR) e <b>ponto-e-vírgula</b> como separador: é o
    /// par do Excel brasileiro, que lê CSV já separado em colunas.</summary>
    public static string ParaCsv(IEnumerable<CargaNaFundacao> linhas)
    {
        var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        var csv = new StringBuilder();
        // The N header states the sign rule set in Somar: compression positive.
        csv.AppendLine("Pilar;Origem;Caso ou combinação;N (kN, compressão +);H (kN);M (kN·m);Expressão");
        foreach (CargaNaFundacao l in linhas)
        {
            string origem = l.Origem switch
            {
                OrigemDaCarga.CasoCaracteristico => "caso característico",
                OrigemDaCarga.CombinacaoUltima => "ELU",
                _ => "ELS",
            };
            csv.Append(l.Pilar).Append(';').Append(origem).Append(';').Append(l.Nome).Append(';')
                .Append(l.N.ToString("0.00", cultura)).Append(';')
                .Append(l.H.ToString("0.00", cultura)).Append(';')
                .Append(l.M.ToString("0.00", cultura)).Append(';')
                .Append(l.Expressao.Replace(';', ',')).AppendLine();
        }
        return csv.ToString();
    }
}
