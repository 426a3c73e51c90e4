/*
 * Turns a free-form structural model and its calculated result into plain text for the copilot.
 * Curto gives the one-line status used in the drawing summary. Modelo lists the nodes, bars,
 * section groups and load cases. Resultado reports pass or fail, steel mass, the worst check per
 * group, the failing bars and the warnings, and Diagnostico formats problem lists. Node and bar
 * indices are zero-based in the model but always printed plus one with an N or B prefix, so loads,
 * results and listings use the same labels. Numbers go through N or P with invariant culture.
 */
using System.Globalization;
using System.Text;

using NordaVex.Structural.Design;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;

namespace NordaVex.Ai;

/// <summary>O modelo estrutural, calculado e diagnosticado, posto em texto.</summary>
///
/// <remarks>Os nós, as barras, os grupos de perfil, os casos de carga e o resultado: o resumo do
/// desenho descreve uma casa; este descreve uma estrutura, e diz se passa e onde.</remarks>
public static class ResumoDaEstrutura
{
    /// <summary>
    /// Caps how many nodes and how many bars Modelo prints. Other lists use fixed literals instead:
    /// 40 loads per case, 10 failing bars and 8 warnings.
    /// </summary>
    public const int MaximoListado = 400;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Prints at most three decimals with a point whatever the machine culture, dropping trailing
    /// zeros: 2.5 gives "2.5", 1.23456 gives "1.235", 3.0 gives "3".
    /// </summary>
    internal static string N(double v) => v.ToString("0.###", Inv);
    /// <summary>
    /// Separates components with semicolons, so the decimal points stay unambiguous: (1.5; 0; 3).
    /// </summary>
    internal static string P(Vetor3 p) => $"({N(p.X)}; {N(p.Y)}; {N(p.Z)})";

    // ------------------------------------------------------------------ o que fica no resumo

    /// <summary>A linha que o resumo do desenho traz: o tamanho do modelo e se a estrutura passa.</summary>
    public static string Curto(ModeloLivre m, ModeloLivreCalculado? c)
    {
        // A null result means the model has not been calculated yet; otherwise Passa picks between
        // the two outcomes.
        string estado = c == null ? "; ainda não calculada"
                      : c.Passa ? "; calculada: PASSA"
                                : "; calculada: NÃO PASSA";
        // An empty Origem omits the clause entirely.
        string origem = m.Origem.Length > 0 ? $"; nasceu do modelo pronto \"{m.Origem}\"" : "";
        // The group count comes from GruposEmUso, the same source Modelo lists under its groups
        // heading.
        return $"{m.Nos.Count} nós, {m.Barras.Count} barras, {m.GruposEmUso().Count} grupos, " +
               $"{m.Casos.Count} casos de carga{origem}{estado}";
    }

    // ------------------------------------------------------------------ o modelo, todo

    public static string Modelo(ModeloLivre m)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# A estrutura (unidades: m, kN, kN/m; Z para cima)");
        if (m.Origem.Length > 0)
            sb.AppendLine($"Modelo pronto de origem: {m.Origem} — parâmetros: " +
                          string.Join(", ", m.ParametrosDaOrigem.Select(kv => $"{kv.Key} = {N(kv.Value)}")));

        sb.AppendLine($"## Nós ({m.Nos.Count})");
        for (int i = 0; i < Math.Min(m.Nos.Count, MaximoListado); i++)
        {
            NoLivre n = m.Nos[i];
            // Support text appears only when at least one direction is locked, and "(sem base)" is
            // added only together with it.
            string apoio = n.Apoio.AlgumTravado
                ? $" apoio {Apoio(n.Apoio)}" + (n.SemBase ? " (sem base)" : "") : "";
            sb.AppendLine($"N{i + 1} {P(n.Posicao)}{apoio}");
        }
        if (m.Nos.Count > MaximoListado) sb.AppendLine($"… e mais {m.Nos.Count - MaximoListado} nós (não listados).");

        sb.AppendLine($"## Barras ({m.Barras.Count})");
        for (int i = 0; i < Math.Min(m.Barras.Count, MaximoListado); i++)
        {
            BarraLivre b = m.Barras[i];
            // Releases are shown only when either end has some, written as start/end, e.g.
            // "liberações 0/3".
            string lib = b.LiberacoesNoInicio == 0 && b.LiberacoesNoFim == 0
                ? "" : $" liberações {b.LiberacoesNoInicio}/{b.LiberacoesNoFim}";
            // The group shown is the one GrupoEfetivo returns, and the length is computed by the
            // model from the bar's end nodes.
            sb.AppendLine($"B{i + 1} N{b.A + 1}→N{b.B + 1} grupo \"{ModeloLivre.GrupoEfetivo(b)}\" papel {b.Papel} " +
                          $"L = {N(m.Comprimento(b))} m{lib}" +
                          (b.SoTracao ? " só tração" : ""));
        }
        if (m.Barras.Count > MaximoListado) sb.AppendLine($"… e mais {m.Barras.Count - MaximoListado} barras (não listadas).");

        sb.AppendLine("## Grupos de perfil");
        foreach (GrupoLivre g in m.GruposEmUso())
        {
            // Non-purchased groups are described as a concrete column, a fixed profile, an
            // automatic round bar, or an automatic pick among Tipos, in that order. Purchased ones
            // are a catalogue piece. Concrete BM and HM are metres times 100, so 0.2 and 0.4 print
            // as 20×40 cm.
            string origem = !g.PecaComprada
                ? g.Concreto is { } ct
                    ? "pilar de concreto " + ct.Fck +
                      (ct.SecaoAutomatica ? " (seção automática)" : $" {ct.BM * 100:0}×{ct.HM * 100:0} cm")
                : g.PerfilFixo != null ? $"perfil fixo {g.PerfilFixo}"
                : g.BarraRedonda ? "barra redonda (automático)" : $"automático ({g.Tipos})"
                : "peça de catálogo";
            sb.AppendLine($"\"{g.Nome}\": {origem}");
        }

        sb.AppendLine("## Casos de carga");
        foreach (CasoLivre caso in m.Casos)
        {
            sb.AppendLine($"\"{caso.Nome}\" ({caso.Tipo})" +
                          (caso.GrupoExcludente.Length > 0 ? $" excludente \"{caso.GrupoExcludente}\"" : "") +
                          $": {caso.Cargas.Count} carga(s)");
            // Only the first 40 loads of each case are listed; the next line counts the rest.
            foreach (CargaLivre c in caso.Cargas.Take(40)) sb.AppendLine("  " + Carga(c));
            if (caso.Cargas.Count > 40) sb.AppendLine($"  … e mais {caso.Cargas.Count - 40}.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Full fixity and the pinned support are matched by equality first. Any other support lists
    /// its locked directions, so Ux plus Uz gives "travados Ux Uz", and Trim removes the trailing
    /// space.
    /// </summary>
    private static string Apoio(Apoio3D a) =>
        a == Apoio3D.Engaste ? "engaste" : a == Apoio3D.Fixo ? "rótula fixa"
        : "travados " + string.Join("", new[] { a.Ux ? "Ux " : "", a.Uy ? "Uy " : "", a.Uz ? "Uz " : "",
                                                a.Rx ? "Rx " : "", a.Ry ? "Ry " : "", a.Rz ? "Rz" : "" }).Trim();

    /// <summary>
    /// Each load kind references its node or bar plus one; a nodal moment is printed only if
    /// nonzero, and an unknown load kind falls back to its type name.
    /// </summary>
    private static string Carga(CargaLivre c) => c switch
    {
        CargaNoNo n => $"no N{n.No + 1}: força {P(n.Forca)} kN" +
                       (n.Momento.Comprimento > 0 ? $", momento {P(n.Momento)} kN·m" : ""),
        CargaNaBarra b => $"na B{b.Barra + 1}: {P(b.WInicio)} → {P(b.WFim)} kN/m ({b.Referencia})",
        CargaPontual p => $"na B{p.Barra + 1} a {N(p.Fracao)} do comprimento: {P(p.P)} kN",
        _ => c.GetType().Name
    };

    // ------------------------------------------------------------------ o resultado, inteiro

    public static string Resultado(ModeloLivreCalculado c)
    {
        var sb = new StringBuilder();
        sb.AppendLine(c.Passa ? "# Resultado: PASSA" : "# Resultado: NÃO PASSA");
        // An infinite critical factor is reported as not calculated rather than printed as a
        // number.
        sb.AppendLine($"Aço: {N(c.MassaKg)} kg. Fator de carga crítica: " +
                      (double.IsInfinity(c.FatorCritico) ? "não calculado" : N(c.FatorCritico))
                      + (c.InstavelEmSegundaOrdem ? ". INSTÁVEL EM SEGUNDA ORDEM." : "."));

        // Os pilares de concreto: as quantidades, fora do aço acima, e a estabilidade global, se houver.
        if (c.Barras.Any(b => b.DeConcreto))
        {
            // Concrete quantities are computed only when some bar is concrete, and they are
            // reported apart from the steel mass above.
            var (volume, forma, armacao) = PilarDeConcretoLivre.Quantidades(c);
            sb.AppendLine($"Pilares de concreto: {N(volume)} m³, forma {N(forma)} m², " +
                          $"aço da armação {N(armacao)} kg (estimativa) — fora do aço acima.");
            // Global stability may be absent, in which case its line is skipped.
            if (c.Estabilidade is { } est)
                sb.AppendLine($"Estabilidade global: {est.Classificacao}, amplificação {N(est.Gama)} " +
                              $"({(est.Passa ? "passa" : "NÃO PASSA")}).");
        }

        sb.AppendLine("## Grupos (perfil — pior aproveitamento — verificação crítica)");
        // Purchased pieces are left out, and the rest are grouped by group name.
        foreach (IGrouping<string, VerificacaoDaBarraLivre> g in c.Barras.Where(b => !b.PecaComprada).GroupBy(b => b.Grupo))
        {
            // MaxBy cannot return null here because every group from GroupBy has at least one bar.
            VerificacaoDaBarraLivre pior = g.MaxBy(b => b.Aproveitamento)!;
            // Deflection is named critical only when its utilization beats the resistance
            // utilization; otherwise it is the critical resistance check, or "—" if there is none.
            string critica = pior.Flecha is { } fl && fl.Aproveitamento > pior.Resistencia.Aproveitamento
                ? "flecha" : pior.Resistencia.Critica?.Nome ?? "—";
            sb.AppendLine($"\"{g.Key}\": {pior.Descricao} — {pior.Aproveitamento:P0} na B{pior.Barra + 1} — {critica}"
                + (g.Any(b => !b.Passa) ? $" — {g.Count(b => !b.Passa)} barra(s) NÃO PASSAM" : ""));
        }
        foreach ((int no, Verificacao v) in c.DeslocamentosDosNos)
            sb.AppendLine($"Deslocamento do N{no + 1}: {v.Detalhe} ({(v.Passa ? "passa" : "NÃO PASSA")})");

        // Up to ten failing non-purchased bars, worst utilization first.
        List<VerificacaoDaBarraLivre> ruins = c.Barras.Where(b => !b.Passa && !b.PecaComprada)
                                            .OrderByDescending(b => b.Aproveitamento).Take(10).ToList();
        if (ruins.Count > 0)
        {
            sb.AppendLine("## As barras que não passam (as dez piores)");
            foreach (VerificacaoDaBarraLivre b in ruins)
            {
                // Only the checks that fail are joined, each with its utilization as a whole
                // percentage and its item.
                string porque = string.Join("; ", b.Resistencia.Verificacoes
                    .Where(v => !v.Passa).Select(v => $"{v.Nome} {v.Aproveitamento:P0} ({v.Item})"));
                // Deflection is appended only when it exists and fails.
                sb.AppendLine($"B{b.Barra + 1} ({b.Descricao}): {porque}" +
                              (b.Flecha is { Passa: false } fl ? $"; flecha {fl.Aproveitamento:P0}" : ""));
            }
        }

        if (c.Avisos.Count > 0)
        {
            sb.AppendLine("## Avisos do cálculo");
            // At most eight warnings are printed, with no count of the rest.
            foreach (string a in c.Avisos.Take(8)) sb.AppendLine("- " + a);
        }
        return sb.ToString();
    }

    /// <summary>O que o diagnóstico aponta, um problema por linha.</summary>
    public static string Diagnostico(IReadOnlyList<ProblemaDaEstrutura> problemas)
    {
        // An empty list yields a single fixed line instead of an empty heading.
        if (problemas.Count == 0) return "Diagnóstico: nada a apontar.";
        // Erro prints as "erro" and any other severity as "aviso".
        return "Diagnóstico:\n" + string.Join("\n", problemas.Select(p =>
            "- [" + (p.Gravidade == GravidadeDoProblema.Erro ? "erro" : "aviso") + "] " + p.Texto));
    }
}
