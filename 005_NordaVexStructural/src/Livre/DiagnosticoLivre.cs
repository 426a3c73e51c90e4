namespace NordaVex.Structural.Livre;

using System.Text.RegularExpressions;
using NordaVex.Structural.Model;

/// <summary>
/// O que se verifica no projeto ANTES de calcular: a gente não espera o calculista descobrir, na hora de
/// dimensionar, que uma das barras foi desenhada no lugar errado — descobre-se logo, apontando.
///
/// A lista aponta: os nós/barras culpados entram no <see cref="ProblemaDaEstrutura"/>.
/// </summary>
public static class DiagnosticoLivre
{
    /// <summary>Barra com menos que isto de comprimento é quase sempre um erro de clique (dois cliques num mesmo nó).</summary>
    public const double BarraCurtaDemaisM = 0.02;

    public static IReadOnlyList<ProblemaDaEstrutura> Diagnosticar(ModeloLivre m, bool conferirEstabilidade = true)
    {
        List<ProblemaDaEstrutura> lista = [];
        void add(GravidadeDoProblema g, string t, IEnumerable<int>? nos = null, IEnumerable<int>? barras = null)
            => lista.Add(new(g, t, [.. nos ?? []], [.. barras ?? []]));

        string? problema = m.Problema();
        if (problema is not null) add(GravidadeDoProblema.Erro, problema);
        if (m.Barras.Count == 0) return lista;

        // Nó órfão: sujeira deixada ao apagar barras.
        // Apontado um por um, com a lista de quem é, pra clicar e apagar de uma vez.
        List<int> orfaos = [.. Enumerable.Range(0, m.Nos.Count).Where(i => !m.Barras.Any(b => b.Toca(i)))];
        if (orfaos.Count > 0) add(GravidadeDoProblema.Aviso, $"{orfaos.Count} nó(s) sem barra nenhuma ({Lista(orfaos, "N")}): não entram no cálculo — " +
            "apague-os, ou ligue-os às barras.", nos: orfaos);

        // Barra quase nula: quase sempre um duplo-clique que virou dois nós colados.
        List<int> curtas = [.. Enumerable.Range(0, m.Barras.Count).Where(i => PontasValidas(m, i) && m.Comprimento(m.Barras[i]) < BarraCurtaDemaisM)];
        if (curtas.Count > 0) add(GravidadeDoProblema.Aviso, $"{curtas.Count} barra(s) com menos de {BarraCurtaDemaisM * 100:0} cm ({Lista(curtas, "B")}): quase sempre " +
            "um clique duplo. Confira.", barras: curtas);

        // Barras que existem no mesmo lugar — exatamente ou em parte: o desenho mostra duas em cima uma da
        // outra, e ninguém percebe. Em vez de um aviso genérico, lista qual é qual.
        List<(int A, int B)> iguais = [];
        List<(int A, int B, Vetor3 P)> cruzam = [];
        (Vetor3, Vetor3)[] caixas = [.. Enumerable.Range(0, m.Barras.Count).Select(i => Caixa(m, i))];
        for (int i = 0; i < m.Barras.Count; i++)
        {
            if (!PontasValidas(m, i)) continue;
            for (int j = i + 1; j < m.Barras.Count; j++)
            {
                if (!PontasValidas(m, j)) continue;
                if (!Encostam(caixas[i], caixas[j])) continue;
                BarraLivre a = m.Barras[i], b = m.Barras[j];
                // As duas ligam o mesmo par de nós: a mesma barra desenhada duas vezes.
                if (a.Liga(b.A, b.B)) { iguais.Add((i, j)); continue; }
                Vetor3 pa = m.Nos[a.A].Posicao, pb = m.Nos[a.B].Posicao, pc = m.Nos[b.A].Posicao, pd = m.Nos[b.B].Posicao;
                Vetor3 da = pb - pa, dc = pd - pc;
                double la = da.Comprimento, lc = dc.Comprimento;
                if (la < 1e-9 || lc < 1e-9) continue;
                Vetor3 ua = (1.0 / la) * da, uc = (1.0 / lc) * dc;
                if ((ua).Vetorial(uc).Comprimento < 1e-3)
                {
                    // Paralelas: sobrepostas se a distância entre as retas é ≈ 0 E elas se alcançam de fato — caso
                    // contrário acabam na mesma direção em pontos diferentes (nada de errado: viga paralela).
                    Vetor3 w = pc - pa;
                    if ((w - w.Ponto(ua) * ua).Comprimento > 1e-4) continue;
                    double p1 = (pc - pa).Ponto(ua), p2 = (pd - pa).Ponto(ua);
                    double inicio = Math.Max(0, Math.Min(p1, p2)), fim = Math.Min(la, Math.Max(p1, p2));
                    if (fim - inicio > 1e-4) iguais.Add((i, j));
                    continue;
                }
                // Inclinadas: acham onde as retas mais se aproximam e que parte (se é que chega a passar) da
                // extensão de cada uma é comum a ambas.
                var (s, t, d) = MaisPerto(pa, da, pc, dc);
                if (d > 1e-4 || s * la <= 1e-4 || (1 - s) * la <= 1e-4 || t * lc <= 1e-4 || (1 - t) * lc <= 1e-4) continue;
                cruzam.Add((i, j, pa + s * da));
            }
        }
        if (iguais.Count > 0)
        {
            List<int> envolvidas = [.. iguais.SelectMany(p => new[] { p.A, p.B }).Distinct()];
            add(GravidadeDoProblema.Aviso, $"{iguais.Count} par(es) de barras sobrepostas ({string.Join(", ", iguais.Take(6).Select(p => $"B{p.A + 1}/B{p.B + 1}"))}" +
                $"{(iguais.Count > 6 ? ", …" : "")}): o cálculo as junta numa só, mas o desenho engana. Apague a repetida.", barras: envolvidas);
        }
        if (cruzam.Count > 0)
        {
            List<int> envolvidas = [.. cruzam.SelectMany(p => new[] { p.A, p.B }).Distinct()];
            add(GravidadeDoProblema.Aviso, $"{cruzam.Count} cruzamento(s) de barras SEM nó ({string.Join(", ", cruzam.Take(6).Select(p => $"B{p.A + 1}×B{p.B + 1}"))}" +
                $"{(cruzam.Count > 6 ? ", …" : "")}): elas passam uma pela outra sem se ligar. Se a obra as liga, ponha um " +
                "nó no cruzamento (ferramenta Nó sobre o cruzamento).", barras: envolvidas);
        }

        if (!m.Casos.Any(c => c.Tipo is TipoDeCarga.Permanente or TipoDeCarga.Sobrecarga)) add(GravidadeDoProblema.Aviso,
            "Não há nenhum caso de carga Permanente ou Operacional.");
        else if (!m.Casos.Any(c => c.Tipo is TipoDeCarga.Vento0 or TipoDeCarga.Vento90))
            add(GravidadeDoProblema.Aviso, "Sem caso de vento nem sísmico: as colunas saem do tamanho da carga vertical.");

        foreach (CasoLivre c in m.Casos.Where(c => c.Cargas.Count == 0 && !c.IncluiPesoProprio))
            add(GravidadeDoProblema.Aviso, $"O caso \"{c.Nome}\" não tem carga nenhuma.");

        foreach (GrupoLivre g in m.GruposEmUso().Where(g =>
            g.PerfilFixo is { } nome && CalculoLivre.PerfilPeloNome(nome, m.Opcoes) is null))
            add(GravidadeDoProblema.Aviso, $"O perfil \"{g.PerfilFixo}\" do grupo {g.Nome} não está no catálogo: o cálculo o troca pelo automático.");

        if (conferirEstabilidade && problema is null)
            if (CalculoLivre.ConferirMecanismo(m) is { } mecanismo)
            {
                // O cálculo acha ONDE está o mecanismo; o calculista só sabe o que viu na tela — e pode ser um
                // PONTO no meio de uma barra, que a verificação por nó não enxerga (não é nó). Identifica os dois
                // jeitos de "lá", diz no texto de qual se trata, e aponta o que estiver ali pra dar o clique.
                var (msg, ond) = mecanismo;
                List<int> nos = [], barras = [];
                if (ond is { } onde)
                {
                    int n = EditorLivre.NoEm(m, onde, 1e-4);
                    if (n >= 0) nos.Add(n);
                    else { int b = EditorLivre.BarraPor(m, onde, 1e-4); if (b >= 0) barras.Add(b); }
                }
                string descr = Regex.Replace(msg, @"o nó \d+ ", "o ponto ");
                if (nos.Count > 0) descr += $" É o nó N{nos[0] + 1}.";
                else if (barras.Count > 0) descr += $" É um ponto da barra B{barras[0] + 1}.";
                add(GravidadeDoProblema.Erro, descr, nos: nos, barras: barras);
            }

        return lista;
    }

    private static bool PontasValidas(ModeloLivre m, int i)
    {
        BarraLivre b = m.Barras[i];
        return b.A >= 0 && b.B >= 0 && b.A < m.Nos.Count && b.B < m.Nos.Count;
    }

    private static string Lista(IReadOnlyList<int> indices, string prefixo)
        => string.Join(", ", indices.Take(8).Select(i => $"{prefixo}{i + 1}")) + (indices.Count > 8 ? ", …" : "");

    private static (Vetor3 Min, Vetor3 Max) Caixa(ModeloLivre m, int i)
    {
        if (!PontasValidas(m, i)) return (Vetor3.Zero, Vetor3.Zero);
        Vetor3 a = m.Nos[m.Barras[i].A].Posicao, b = m.Nos[m.Barras[i].B].Posicao;
        const double t = 1e-4;
        return (new(Math.Min(a.X, b.X) - t, Math.Min(a.Y, b.Y) - t, Math.Min(a.Z, b.Z) - t),
                new(Math.Max(a.X, b.X) + t, Math.Max(a.Y, b.Y) + t, Math.Max(a.Z, b.Z) + t));
    }

    private static bool Encostam((Vetor3 Min, Vetor3 Max) a, (Vetor3 Min, Vetor3 Max) b)
        => a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

    /// <summary>Parâmetros (em 0..1) do ponto de cada segmento mais próximo do outro, e a distância entre os dois.</summary>
    private static (double S, double T, double Distancia) MaisPerto(Vetor3 p1, Vetor3 d1, Vetor3 p2, Vetor3 d2)
    {
        Vetor3 r = p1 - p2;
        double a = d1.Ponto(d1), e = d2.Ponto(d2), f = d2.Ponto(r), c = d1.Ponto(r), b = d1.Ponto(d2);
        double den = a * e - b * b;
        double s = den > 1e-12 ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
        double t = (b * s + f) / e;
        if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
        else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
        Vetor3 diferenca = p1 + s * d1 - (p2 + t * d2);
        return (s, t, diferenca.Comprimento);
    }
}
