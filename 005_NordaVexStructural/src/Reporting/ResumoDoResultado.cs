using NordaVex.Structural;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Reporting;

/// <summary>Acrescenta verificações a um resultado, para compor a árvore.</summary>
internal static class ResultadoExtensions
{
    /// <summary>
    /// Returns the same result so calls can be chained while building the tree.
    /// </summary>
    public static ResultadoDaVerificacao Com(this ResultadoDaVerificacao r, Verificacao v)
    { r.Acrescentar(v); return r; }
}

/// <summary>Estado de uma parte do galpão — o que a aba do relatório mostra.</summary>
public sealed record EstadoDaParte(
    ParteDoGalpao Parte, bool Existe, bool Passa, double Aproveitamento, int Reprovadas);

/// <summary>Uma barra do galpão, com o que a governa — para apontar onde a estrutura está no limite.</summary>
public sealed record BarraCritica(
    int Id, string Grupo, string Perfil, double Aproveitamento, string Governa, bool Passa);

/// <summary>
/// O que o relatório mostra SOBRE a estrutura calculada: o estado de cada parte (pórtico, pilar e
/// fundação, ponte rolante, mezanino, ligações, segurança…), as barras mais solicitadas e o que mudou
/// de uma solução para a outra. Tudo deriva do <see cref="GalpaoCalculado"/>, para que a tela e o PDF
/// não divirjam — o mesmo <b>Passa</b> que decide a abertura do memorial decide a aba.
/// </summary>
public static class ResumoDoResultado
{
    /// <summary>As verificações que COMPÕEM cada parte — para mostrar POR QUÊ ela está como está.
    /// O estado é o mesmo do memorial: tudo o que o compõe passa ⇒ passa.</summary>
    public static IReadOnlyList<(ParteDoGalpao Parte, IReadOnlyList<ResultadoDaVerificacao> Res,
        IReadOnlyList<Verificacao> Ver)> Verificacoes(GalpaoCalculado c)
    {
        // As verificações PLANAS do Verificar (FlechaDaTerca) NÃO estão em VerificacoesDoPortico.
        var estrutura = new List<ResultadoDaVerificacao>(c.VerificacoesDoPortico.Values) { c.Terca };
        if (c.Corrente != null) estrutura.Add(c.Corrente);

        // As verificações de pilar/fundação que existirem.
        var pilar = new List<ResultadoDaVerificacao>();
        // Null results are skipped, so the column tab lists only the checks that were performed.
        foreach (var r in new[] { c.Pilar, c.FasesTransitorias, c.Calice, c.ChapaDeBase,
                                   c.Estaca, c.Fundacao?.VerificacaoDoBloco, c.VerificacaoDaPlaca }) if (r != null) pilar.Add(r);

        var ponte = new List<ResultadoDaVerificacao>();
        // The crane beam and its bracket fill the crane tab only when present; otherwise the tab
        // is reported as not existing.
        if (c.VigaDeRolamento != null) ponte.Add(c.VigaDeRolamento.Verificacao);
        if (c.Consolo != null) ponte.Add(c.Consolo);   // o consolo da ponte rolante

        var mezanino = new List<ResultadoDaVerificacao>();
        if (c.Mezanino is { } m)
        {
            // The slab, beam and column checks are always added for a mezzanine; vibration only
            // when it was computed.
            mezanino.Add(m.VerificacaoDaLaje); mezanino.Add(m.VerificacaoDaViga); mezanino.Add(m.VerificacaoDoPilar);
            if (m.VerificacaoDaVibracao != null) mezanino.Add(m.VerificacaoDaVibracao);
        }
        if (c.ConsoloDoMezanino != null) mezanino.Add(c.ConsoloDoMezanino);   // o apoio do mezanino

        // Without connections the list is empty, so the connections tab counts as not existing.
        var ligacoes = c.Ligacoes?.Itens.Select(l => l.Verificacao).ToList() ?? new List<ResultadoDaVerificacao>();

        // Segurança — esta aba SÓ existe quando uma verificação dela foi feita. Se ela não foi feita,
        // a aba NÃO EXISTE — para não dar ao usuário a falsa garantia de que havia alguma coisa a
        // verificar e ela passou.
        var seguranca = new List<ResultadoDaVerificacao>();

        // Durability joins only when it actually ran at least one check; an empty result would
        // otherwise create the Safety tab and show a pass for nothing.
        if (c.Durabilidade is { Verificacoes: { Count: > 0 } }) seguranca.Add(c.Durabilidade);

        if (c.Incendio?.Pilar != null) seguranca.Add(c.Incendio.Pilar);

        return new (ParteDoGalpao, IReadOnlyList<ResultadoDaVerificacao>, IReadOnlyList<Verificacao>)[]
        {
            // As flechas das vigas são verificações diretas (não estão em VerificacoesDoPortico, que guarda
            // o aproveitamento por barra).
            (ParteDoGalpao.Estrutura, estrutura, new[] { c.FlechaDaTerca, c.FlechaDaTesoura }),
            // O deslocamento HORIZONTAL no topo do pilar entra aqui.
            (ParteDoGalpao.PilarEFundacao, pilar, new[] { c.DeslocamentoDoTopo }),
            (ParteDoGalpao.PonteRolante, ponte, Array.Empty<Verificacao>()),
            (ParteDoGalpao.Mezanino, mezanino, Array.Empty<Verificacao>()),
            (ParteDoGalpao.Ligacoes, ligacoes, Array.Empty<Verificacao>()),
            (ParteDoGalpao.Seguranca, seguranca, Array.Empty<Verificacao>()),
        };
    }

    /// <summary>Estado de cada parte — tanto a própria verificação quanto as conferências que derivam dela.
    /// Uma parte sem nenhuma verificação é marcada como inexistente.</summary>
    public static IReadOnlyList<EstadoDaParte> Partes(GalpaoCalculado c)
        => Verificacoes(c).Select(p =>
        {
            // A part passes only when every result and every direct check in it passes; the count
            // of failures is also shown on the tab.
            int r = p.Res.Count(v => !v.Passa) + p.Ver.Count(v => !v.Passa);
            // Peak utilisation over both lists; an empty part reports 0 instead of Max throwing on
            // an empty sequence.
            double acima = p.Res.Select(v => v.Aproveitamento).Concat(p.Ver.Select(v => v.Aproveitamento)).DefaultIfEmpty(0).Max();
            // A part with no checks at all is reported as not existing, so a tab with nothing
            // verified never shows as passing.
            bool existe = p.Res.Count > 0 || p.Ver.Count > 0;
            return new EstadoDaParte(p.Parte, existe, r == 0, acima, r);
        }).ToList();

    /// <summary>O estado de UMA parte (a aba do relatório é por parte).</summary>
    public static EstadoDaParte Parte(GalpaoCalculado c, ParteDoGalpao parte)
        => Partes(c).Single(p => p.Parte == parte);

    /// <summary>
    /// O que mudou de uma solução para a outra: se passa ou não, o perfil de cada grupo que MUDOU
    /// (os perfis equivalentes de concreto ficam de fora), a terça e o pilar de concreto (seção,
    /// bitola e barras).
    /// </summary>
    public static IReadOnlyList<string> OQueMudou(GalpaoCalculado antes, GalpaoCalculado depois)
    {
        var mudou = new List<string>();

        // The overall pass state comes first, so the headline change leads the list.
        if (antes.Passa != depois.Passa)
            mudou.Add(depois.Passa ? "Agora passa em todas as verificações."
                                    : "Agora HÁ verificações que não passam.");

        // Perfil por grupo.
        foreach (var grupo in antes.PerfisPorGrupo.Keys.Union(depois.PerfisPorGrupo.Keys, StringComparer.OrdinalIgnoreCase))
        {
            string? a = antes.PerfisPorGrupo.GetValueOrDefault(grupo)?.Nome;
            string? d = depois.PerfisPorGrupo.GetValueOrDefault(grupo)?.Nome;
            // The family is read from the earlier solution only, so a group that was
            // concrete-equivalent before is skipped even if its section name changed.
            bool concreto = antes.PerfisPorGrupo.GetValueOrDefault(grupo)?.Familia == FamiliaDePerfil.ConcretoEquivalente;
            // Groups missing on one side compare as null and print as a dash, so added or removed
            // groups are listed too.
            if (a != d && !concreto) mudou.Add($"{grupo}: {a ?? "—"} → {d ?? "—"}");
        }

        // A terça (perfil único, fora do grupo) e o pilar de concreto.
        if (antes.PerfilDaTerca.Nome != depois.PerfilDaTerca.Nome)
            mudou.Add($"Terças: {antes.PerfilDaTerca.Nome} → {depois.PerfilDaTerca.Nome}");
        // Only reported when the later solution has a concrete column; going back to steel is not
        // listed.
        if (Pilar(antes) != Pilar(depois) && Pilar(depois).Length > 0)
            mudou.Add($"Pilar: {(Pilar(antes).Length > 0 ? Pilar(antes) : "metálico")} → {Pilar(depois)}");

        return mudou;

        // Width and height are multiplied by 100 for centimetres, e.g. 0.2 × 0.4 gives "20×40 cm";
        // an empty string means no concrete column section.
        static string Pilar(GalpaoCalculado g)
            => g.SecaoDoPilar is { } s ? $"{s.B * 100:0}×{s.H * 100:0} cm" +
               (g.BitolaDoPilar is { } b ? $", {g.BarrasDoPilar} {b}" : "") : "";
    }

    /// <summary>As barras mais solicitadas do pórtico — para mostrar onde a estrutura está no
    /// limite, não só o peso no topo da coluna.</summary>
    public static IReadOnlyList<BarraCritica> PioresBarras(GalpaoCalculado c, int quantas = 5)
        => c.VerificacoesDoPortico
            .OrderByDescending(kv => kv.Value.Aproveitamento).Take(quantas)
            .Select(kv =>
            {
                // A result key with no matching bar still yields an entry, with an empty group and
                // the section name left blank.
                var barra = c.Modelo.Portico.Barras.FirstOrDefault(x => x.Id == kv.Key);
                string grupo = barra is null ? "" : c.Modelo.GrupoDe(barra);
                // The group's section takes precedence over the bar's own section, so the name
                // matches the one shown for the group.
                string perfil = c.PerfisPorGrupo.GetValueOrDefault(grupo)?.Nome ?? barra?.Perfil.Nome ?? "";
                // The governing check is the one with the highest utilisation; a result without
                // checks gives an empty name.
                var governo = kv.Value.Verificacoes.OrderByDescending(v => v.Aproveitamento).FirstOrDefault();
                return new BarraCritica(kv.Key, grupo, perfil, kv.Value.Aproveitamento,
                                        governo?.Nome ?? "", kv.Value.Passa);
            }).ToList();
}
