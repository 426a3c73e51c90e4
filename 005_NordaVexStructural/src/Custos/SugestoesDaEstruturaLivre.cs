using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Custos;

/// <summary>
/// <b>Sugestões automáticas para a estrutura livre</b> — o «otimizar sugere alteração» explícito que a estrutura livre pediu.
/// Como o método-padrão e os contraventamentos automáticos, é <b>editável</b>: são sugestões reproduzíveis, que o engenheiro
/// confere, aceita ou rejeita.
///
/// <para>A lista é restrita:</para>
/// <list type="bullet">
/// <item><description><b>Escolher o perfil de cada grupo no automático</b> — em cada grupo que não passa, o perfil fixo vira
/// automático, ou os tipos restritos voltam a todos. Perfis <b>comprados</b> não são sugeridos — são de prateleira, os
/// cálculos mostram se passam.</description></item>
/// <item><description><b>Engastar as bases rotuladas</b> — as bases rotuladas que têm barra ligada recebem engaste.</description></item>
/// <item><description><b>Rigidez dos nós</b> — propõe fixar os nós das barras rotuladas que não são só de tração, nem barra
/// redonda, nem peça comprada.</description></item>
/// <item><description><b>Concreto no automático</b> — quando o pilar de concreto com seção fixa não passa, propõe a seção
/// automática, que escolhe a menor seção que passa.</description></item>
/// </list>
///
/// <para>Cada item é uma candidata testada em <see cref="Testar"/>: o <see cref="ModeloLivre"/> mudado é calculado, e o preço
/// sai do <b>mesmo</b> orçamento da estrutura livre.</para>
/// </summary>
public static class SugestoesDaEstruturaLivre
{
    private const TiposDePerfil TodosOsTipos = TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.Z | TiposDePerfil.CaixaDeU
        | TiposDePerfil.DuplaCantoneira | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRedondo | TiposDePerfil.TuboRetangular
        | TiposDePerfil.PerfilI | TiposDePerfil.UCostas;

    public static IReadOnlyList<SugestaoLivre> Candidatas(ModeloLivre m, ModeloLivreCalculado? c)
    {
        var lista = new List<SugestaoLivre>();
        // With no calculation (c null), group proposals are skipped. Bases and joints are still
        // proposed.
        if (c != null && c.Passa)
            return lista; // a solução está boa: nada a sugerir
        void Add(string descricao, string porque, ModeloLivre mudado)
        {
            // A candidate is dropped if the changed model reports a problem. It is also dropped if
            // an identical description already exists, so repeated group names cannot add the same
            // proposal twice.
            if (mudado.Problema() != null || lista.Any(s => s.Descricao == descricao)) return;
            lista.Add(new SugestaoLivre(descricao, porque, mudado));
        }
        ModeloLivre Trocar(GrupoLivre g, GrupoLivre novo) => m with
        {
            Grupos = m.Grupos.Where(x => !string.Equals(x.Nome, g.Nome, StringComparison.OrdinalIgnoreCase)).Append(novo).ToList()
        };
        // 1) Em cada grupo que não passa, o automático no lugar: seção de concreto fixa e perfil fixo viram automáticos,
        //    e tipos restritos voltam a todos
        if (c != null)
            foreach (var g in m.GruposEmUso().Where(g => !g.PecaComprada))
            {
                // Bought pieces are ignored when deciding whether a group fails. Only the group's
                // own members count.
                bool naoPasse = c.Barras.Any(b => !b.PecaComprada && b.Grupo == g.Nome && !b.Passa);
                if (!naoPasse) continue;
                // Only one change is proposed per group, tried in order: concrete section, then
                // fixed profile, then restricted types.
                if (g.Concreto is { SecaoAutomatica: false } k)
                    Add(
                        $"{g.Nome}: a seção do pilar de concreto no automático (em vez de {k.BM * 100:0}×{k.HM * 100:0} cm)",
                        "o automático escolhe a menor seção que passa, com a armadura",
                        Trocar(g, g with { Concreto = k with { BM = null, HM = null } }));
                else if (!g.DeConcreto && g.PerfilFixo != null)
                    Add(
                        $"{g.Nome} no automático (em vez de {g.PerfilFixo})",
                        "o automático escolhe o perfil mais leve que passa nesse grupo",
                        Trocar(g, g with { PerfilFixo = null }));
                else if (!g.DeConcreto && !g.BarraRedonda && (g.Tipos & TodosOsTipos) != TodosOsTipos)
                    Add(
                        $"{g.Nome}: o automático em todos os tipos de perfil",
                        "nenhum perfil dos tipos marcados passou — abrir a escolha a tubos, U, Ue, cantoneiras e perfis I",
                        Trocar(g, g with { Tipos = TodosOsTipos }));
            }
        // 2) Engastar as bases rotuladas: é o que dá à estrutura um lado e à base de um pilar biarticulado
        var rotuladas = Enumerable.Range(0, m.Nos.Count).Where(i =>
        {
            var a = m.Nos[i].Apoio;
            // A pinned base means vertical restraint without rotational restraint. Nodes marked
            // SemBase and nodes with no bar touching them are left as they are.
            return a.Uz && !a.Rx && !a.Ry && !m.Nos[i].SemBase && m.Barras.Any(b => b.Toca(i));
        }).ToList();
        if (rotuladas.Count > 0)
            Add(
                $"Engastar as {rotuladas.Count} base(s) rotulada(s)",
                "a base engastada segura a estrutura de lado sem precisar de contraventamento (a chapa de base e a fundação ficam maiores)",
                EditorLivre.AlterarNos(m, rotuladas, n => n with { Apoio = Model.Apoio3D.Engaste }).Modelo);
        // 3) Soldar os nós das barras rotuladas
        var soldar = Enumerable.Range(0, m.Barras.Count).Where(i =>
        {
            var b = m.Barras[i];
            // Tension-only bars stay pinned. A bar counts as pinned if either end has any release.
            bool livre = b != null && !b.SoTracao && (b.LiberacoesNoInicio != Model.Liberacao.Nenhuma || b.LiberacoesNoFim != Model.Liberacao.Nenhuma);
            // Bars in the Cortante and Arco roles are never proposed for rigid joints.
            if (livre) livre = m.Barras[i].Papel is not (PapelLivre.Cortante or PapelLivre.Arco);
            // Both a bar's own group and its effective group are checked. Round-bar and
            // bought-piece groups are excluded.
            return livre && !m.GruposEmUso().Any(g => g.Nome == ModeloLivre.GrupoEfetivo(m.Barras[i]) && (g.BarraRedonda || g.PecaComprada));
        }).ToList();
        if (soldar.Count > 0)
            Add(
                $"Soldar os nós das {soldar.Count} barra(s) rotulada(s)",
                "o nó rígido dá à estrutura a rigidez que as rótulas tiram (confira se a fábrica liga assim)",
                EditorLivre.AlterarBarras(m, soldar, b => b with { LiberacoesNoInicio = Model.Liberacao.Nenhuma, LiberacoesNoFim = Model.Liberacao.Nenhuma }).Modelo);
        return lista;
    }

    /// <summary>
    /// Testa as candidatas (calcula cada modelo mudado e põe o preço): primeiro as que passam, depois pelo custo.
    /// Paralelo — cada candidata é independente.
    /// </summary>
    public static IReadOnlyList<SugestaoLivreTestada> Testar(ModeloLivre m, ModeloLivreCalculado? c, TabelaDeCustos custos, IProgress<int>? progresso = null, CancellationToken cancelar = default)
    {
        var candidatas = Candidatas(m, c);
        var saida = new ConcurrentBag<(int ordem, SugestaoLivreTestada teste)>();
        int feitas = 0;
        try
        {
            Parallel.For(0, candidatas.Count, new ParallelOptions
            {
                CancellationToken = cancelar,
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
            }, i =>
            {
                var s = candidatas[i];
                SugestaoLivreTestada teste;
                try
                {
                    var calc = CalculoLivre.Calcular(s.Modelo);
                    double custo = OrcamentoDaEstruturaLivre.Calcular(calc, custos).Sum(x => x.Total);
                    teste = new SugestaoLivreTestada(s, calc, custo, calc.MassaKg, null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    teste = new SugestaoLivreTestada(s, null, double.PositiveInfinity, double.PositiveInfinity, ex.Message);
                }
                // The index is stored with each result because ConcurrentBag keeps no order.
                saida.Add((i, teste));
                // Interlocked gives each finished candidate a distinct running count. Reports can
                // still arrive out of order.
                progresso?.Report(Interlocked.Increment(ref feitas));
            });
        }
        catch (OperationCanceledException) { }
        // Passing candidates come first, then the lowest cost. Failed ones have infinite cost, so
        // they sort last among the non-passing. Ties keep the order from Candidatas, which makes
        // the ranking reproducible even though completion order in Parallel.For varies.
        return saida.OrderBy(x => x.teste.Passa ? 0 : 1).ThenBy(x => x.teste.Custo).ThenBy(x => x.ordem)
            .Select(x => x.teste).ToList();
    }
}

/// <summary>
/// Sugestão automática para o galpão: a descrição, o porquê e o projeto mudado.
/// </summary>
public sealed record SugestaoCandidata(string Descricao, string Porque, ProjetoDeGalpao Projeto);

/// <summary>
/// Uma sugestão automática para o galpão, já com o projeto mudado calculado e o custo medido.
/// </summary>
public sealed record SugestaoTestada(SugestaoCandidata Sugestao, GalpaoCalculado? Calculado, double Custo, double MassaKg, string? Erro)
{
    /// <summary>O projeto mudado passa e foi calculado sem erro.</summary>
    public bool Passa => Calculado?.Passa == true && Erro == null;
}
