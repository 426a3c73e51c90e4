using NordaVex.Core.Building;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// Diagnóstico da tesoura que o utilizador desenha: se fica em pé e se está triangulada,
/// nomeando o nó do problema.
/// </summary>
public static class DiagnosticoDaTesoura
{
    // Se a articulada NÃO fica em pé, não há o que dimensionar: a resposta é
    // na hora, nomeando o nó.
    public sealed record Resultado(
        bool Estavel,
        bool Triangulada,
        int? No,
        string Mensagem);

    /// <summary>Conferência da estabilidade da geometria.</summary>
    public static Resultado Conferir(TrussGeometry g)
    {
        // A geometry that reports its own problem is rejected before any solve, with no node
        // named.
        string? problema = g.Problema();
        if (problema is not null)
            return new Resultado(false, false, null, problema);

        // Nó apoiado precisa ter alguma barra chegando nele, senão o apoio
        // está solto no ar.
        HashSet<int> tocados = new();
        // Only nodes touched by some bar count; a support listed but never reached by a bar would
        // have no degrees of freedom tied to the frame.
        foreach (TrussBar b in g.Barras) { tocados.Add(b.A); tocados.Add(b.B); }
        foreach (int ap in g.Apoios)
            if (!tocados.Contains(ap))
                return new Resultado(false, false, ap,
                    "Um dos apoios não tem barra nenhuma chegando nele.");

        // 1) Em pé com as rótulas que o utilizador marcou.
        var (estavel, noInstavel) = Resolver(g, g.Barras, (b, _) => (b.RotulaNoInicio, b.RotulaNoFim));
        // The first solve uses the user's own hinges, so a failure here is a true mechanism, not
        // just a missing diagonal.
        if (!estavel)
        {
            string onde = noInstavel is int ni
                ? $"O nó em ({g.Nos[ni].X:0.##}; {g.Nos[ni].Y:0.##}) se mexe sem nada que o segure"
                : "A tesoura é um mecanismo";
            return new Resultado(false, false, noInstavel, onde +
                ": falta uma barra (em geral uma diagonal) para triangular o painel, ou há rótula demais no mesmo ponto.");
        }

        // Só barras de diagonal de viga: não há painel a fechar.
        if (g.Barras.All(b => b.Especie == EspecieDeBarra.Viga))
            return new Resultado(true, true, null, "O pórtico fica em pé.");

        // 2) Triangulada: no modelo sem balanços, com as barras articuladas salvo onde a
        // barra é contínua, a tesoura ainda fica em pé? Se não fica, há um painel que só
        // se segura pela flexão do banzo.
        List<TrussBar> barras = SemBalancos(g);
        // The second solve hinges every bar end except web members the user left rigid and
        // straight splices, so panels that stand only by chord bending show up as unstable.
        var (hipOk, noRisco) = Resolver(g, barras, (b, grau) =>
        {
            // Diagonal ou montante sem rótula na ponta segue rígida; nó de grau 2 com
            // as duas barras alinhadas é emenda de barra, também rígido.
            bool ehDaAlma = b.Especie is EspecieDeBarra.Diagonal
                                      or EspecieDeBarra.Montante;

            // A degree-2 node with both bars in line is a splice of one continuous bar; hinging it
            // would make the bar fold at the splice and give a false mechanism.
            bool aFolga =
                (ehDaAlma && !b.RotulaNoInicio)

                || (grau(b.A) == 2 && Alinhadas(g, barras, b.A));

            bool bFolga =
                (ehDaAlma && !b.RotulaNoFim)

                || (grau(b.B) == 2 && Alinhadas(g, barras, b.B));

            // The lambda returns "hinged" flags, so the rigid conditions are negated.
            return (!aFolga, !bFolga);
        });
        if (!hipOk)
        {
            string onde = noRisco is int n
                ? $" perto do nó em ({g.Nos[n].X:0.##}; {g.Nos[n].Y:0.##})" : "";
            return new Resultado(true, false, noRisco,
                $"Há um painel sem diagonal{onde}: a tesoura só fica em pé pela flexão do banzo (como uma Vierendeel). O cálculo roda, mas o banzo vai sair pesado — acrescente a diagonal que fecha o painel.");
        }

        return new Resultado(true, true, null, "A tesoura fica em pé e está triangulada.");
    }

    /// <summary>
    /// Monta as barras num Frame2D e roda a análise estática linear para um caso de peso. Devolve se a
    /// estrutura se segura e, se não, o nó da geometria que mais se deslocou (ou o que o solver apontou).
    /// </summary>
    private static (bool Estavel, int? NoInstavel) Resolver(
        TrussGeometry g,
        IReadOnlyList<TrussBar> barras,
        Func<TrussBar, Func<int, int>, (bool A, bool B)> rotulas)
    {
        // Aço só para a conta andar; o instável é geometria pura.
        var perfil = SteelProfile.De(ColdFormedShape.UsimplesMm(100, 50, 2.25), SteelGrade.Zar250);

        // grau de cada nó da geometria nestas barras
        var grau = new Dictionary<int, int>();
        foreach (TrussBar b in barras)
        {
            // Degree counts only the bars passed in, so after cantilever removal a node can drop
            // below its degree in the full geometry.
            grau[b.A] = grau.GetValueOrDefault(b.A) + 1;
            grau[b.B] = grau.GetValueOrDefault(b.B) + 1;
        }
        var modelo = new Frame2D();
        var porNo = new Dictionary<int, No>();
        var indice = new Dictionary<int, int>(); // No.Id → índice da geometria
        // Nodes are added in ascending geometry index so frame ids follow a stable order between
        // calls.
        foreach (int i in grau.Keys.OrderBy(i => i))
        {
            No n = modelo.AcrescentarNo(g.Nos[i].X, g.Nos[i].Y);
            porNo[i] = n;
            indice[n.Id] = i;
        }
        foreach (TrussBar b in barras)
        {
            Barra f = modelo.AcrescentarBarra(porNo[b.A], porNo[b.B], perfil, PapelDaBarra.Outro);
            (f.RotulaNoInicio, f.RotulaNoFim) = rotulas(b, i => grau.GetValueOrDefault(i));
        }
        // Apoio: o primeiro fixo, o último móvel, e os intermediários móveis.
        if (!porNo.ContainsKey(g.Apoios[0]) || !porNo.ContainsKey(g.Apoios[^1]))
            return (false, g.Apoios[0]);
        porNo[g.Apoios[0]].Apoio = Apoio.Fixo;
        porNo[g.Apoios[^1]].Apoio = Apoio.Movel;
        // Intermediate supports that lost all their bars are skipped rather than failing the
        // check.
        for (int k = 1; k + 1 < g.Apoios.Count; k++)
            if (porNo.TryGetValue(g.Apoios[k], out No? noDoHub)) noDoHub.Apoio = Apoio.Movel;

        CasoDeCarga caso = modelo.Caso(TipoDeCarga.Permanente, "teste");
        // The small horizontal component (0.1 against -1 vertical) also loads sway, so a mechanism
        // that only moves sideways still gives a large displacement.
        foreach (No n in porNo.Values)
            caso.Nodal(n, 0.1, -1d);

        var comb = new Combinacao { Nome = "teste", Estado = EstadoLimite.Ultimo };
        comb.Fatores[caso] = 1d;

        try
        {
            var r = StiffnessSolver.Resolver(modelo, comb);
            // Deslocamento maior que o vão (piso de 1 m) é mecanismo.
            double minimoAceitavel = Math.Max(g.VaoM, 1d);

            // A displacement larger than the span, or 1 m for spans under 1 m, is taken as a
            // mechanism; for a 12 m span any node moving over 12 m fails. The node reported is the
            // one that moved most.
            if (r.Deslocamentos.Select(kv => (indice: indice[kv.Key],
                        desl: Math.Sqrt(kv.Value.Ux * kv.Value.Ux + kv.Value.Uy * kv.Value.Uy)))
                .MaxBy(x => x.desl) is (int noDoEstado, double desl) && desl > minimoAceitavel)
                return (false, noDoEstado);

            return (true, null);
        }
        catch (ModeloInstavelException ex)
        {
            // The solver's node is mapped back to a geometry index; if it has no geometry node, no
            // node is named.
            int? no = ex.No is not null && indice.TryGetValue(ex.No.Id, out int i) ? i : null;
            return (false, no);
        }
    }

    /// <summary>
    /// Remove, uma a uma, as barras que pendem numa ponta livre (grau 1 e que não é apoio),
    /// até não sobrar nenhuma.
    /// </summary>
    private static List<TrussBar> SemBalancos(TrussGeometry g)
    {
        var sobra = g.Barras.ToList();
        var apoios = new HashSet<int>(g.Apoios);

        bool mexeu = true;
        while (mexeu)
        {
            mexeu = false;
            var grau = new Dictionary<int, int>();
            foreach (TrussBar b in sobra) { grau[b.A] = grau.GetValueOrDefault(b.A) + 1; grau[b.B] = grau.GetValueOrDefault(b.B) + 1; }
            // Removes the first bar with a free end that is not a support; a support end of degree
            // 1 is kept, since it is held.
            int i = sobra.FindIndex(b => grau[b.A] == 1 && !apoios.Contains(b.A) || grau[b.B] == 1 && !apoios.Contains(b.B));
            // The loop runs until a pass removes nothing, so a chain of cantilevered bars is
            // stripped one by one.
            if (i >= 0) { sobra.RemoveAt(i); mexeu = true; }
        }
        return sobra;
    }

    /// <summary>
    /// As duas barras deste nó de grau 2 passam reto por ele? Se o ângulo entre elas fica a menos
    /// de 1° de 180°, o nó é emenda de barra partida.
    /// </summary>
    private static bool Alinhadas(TrussGeometry g, List<TrussBar> barras, int no)
    {
        List<int> viz = barras.Where(b => b.Toca(no))
            .Select(b => b.A == no ? b.B : b.A).ToList();
        if (viz.Count != 2) return false;

        Core.Geometry.Point2 c = g.Nos[no], o1 = g.Nos[viz[0]], o2 = g.Nos[viz[1]];
        double ax = o1.X - c.X, ay = o1.Y - c.Y, bx = o2.X - c.X, by = o2.Y - c.Y;
        double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
        // A neighbour at the same point gives no direction, so the node is not treated as a
        // splice.
        if (la < 1e-9 || lb < 1e-9) return false;
        double cos = (ax * bx + ay * by) / (la * lb);
        // cos below -cos(1°) means the angle between the bars is over 179°.
        return cos < -Math.Cos(Math.PI / 180);
    }
}
