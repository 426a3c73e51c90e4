using NordaVex.Structural.Analysis;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design;

/// <summary>
/// Seleciona a norma que dimensiona a seção e executa a verificação correspondente.
/// A escolha segue o perfil: perfil formado a frio vai pela ABNT NBR 14762, os demais
/// pela ABNT NBR 8800. Barra redonda é tratada como tirante; peça de concreto não é
/// verificada aqui.
/// </summary>
public static class SteelCheck
{
    public static ResultadoDaVerificacao Verificar(Barra barra, EsforcosDeCalculo esforcos, string nome = "")
    {
        // Concrete members return only a warning, with no checks, so they report a ratio of 0 and
        // pass.
        if (barra.Perfil.Familia == FamiliaDePerfil.ConcretoEquivalente)
            return new ResultadoDaVerificacao
            {
                Peca = string.IsNullOrWhiteSpace(nome) ? barra.ToString() : nome,
                Perfil = barra.Perfil.Nome,
                Avisos = { "Peça de concreto: verificada pela NBR 6118:2014 na seção do pilar, não aqui." },
            };

        if (barra.Perfil.Familia == FamiliaDePerfil.BarraRedonda)
            return VerificarTirante(barra.Perfil, esforcos, string.IsNullOrWhiteSpace(nome) ? barra.ToString() : nome);

        // Seção girada com momentos nos eixos globais: troca os eixos de flexão.
        if (barra.SecaoGirada && !barra.MomentosNosEixosDaSecao)
            esforcos = esforcos with { MxSd = esforcos.MySd, MySd = esforcos.MxSd };

        // Cold-formed sections go to the NBR 14762 check and all others to NBR 8800. The round-bar
        // and concrete cases above return first, so they never reach either check.
        return barra.Perfil.FormadoAFrio
            ? Nbr14762Check.Verificar(barra, esforcos, nome)
            : Nbr8800Check.Verificar(barra, esforcos, nome);
    }

    /// <summary>Barra redonda: só tração, pelo menor entre escoamento da área bruta e ruptura na rosca.</summary>
    public static ResultadoDaVerificacao VerificarTirante(SteelProfile perfil, EsforcosDeCalculo esforcos, string nome)
    {
        var resultado = new ResultadoDaVerificacao { Peca = nome, Perfil = perfil.Nome };
        double area = perfil.P.A;
        double fy = perfil.Aco.Fy;
        double fu = perfil.Aco.Fu;
        // Example with area in m² and fy, fu in kN/m²: A = 0.0002, fy = 250000 gives
        // 0.0002·250000/1.1 = 45.5 kN.
        double escoamento = area * fy / SteelGrade.GamaA1;
        // The threaded-end rupture uses 75% of the gross area. With fu = 400000:
        // 0.75·0.0002·400000/1.35 = 44.4 kN, which governs over 45.5.
        double rosca = 0.75 * area * fu / SteelGrade.GamaA2;
        double ntRd = Math.Min(escoamento, rosca);

        resultado.Acrescentar("Tração", "NBR 8800:2008, 5.2 / 6.3", esforcos.NtSd, ntRd, "kN",
            $"escoamento {escoamento:0.0} kN; rosca (75% da área) {rosca:0.0} kN",
            () => new MemoriaDeCalculo()
                .Passo("Nt,Rd (escoamento)", "Ag·fy/γa1",
                    $"{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(area))}·{MemoriaDeCalculo.N(fy / 10000, 2)}/{MemoriaDeCalculo.N(1.1, 2)}",
                    MemoriaDeCalculo.G(escoamento) + " kN")
                .Passo("Nt,Rd (rosca)", "0,75·Ag·fu/γa2",
                    $"0,75·{MemoriaDeCalculo.G(MemoriaDeCalculo.Cm2(area))}·{MemoriaDeCalculo.N(fu / 10000, 2)}/{MemoriaDeCalculo.N(1.35, 2)}",
                    MemoriaDeCalculo.G(rosca) + " kN")
                .Passos);

        // Any compression is recorded against a resistance of 0, so its ratio becomes infinite and
        // the bar fails. The 1e-6 threshold ignores numerical noise.
        if (esforcos.NcSd > 1e-6)
            resultado.Acrescentar("Compressão", "barra redonda só de tração", esforcos.NcSd, 0, "kN",
                "barra redonda não trabalha comprimida — no modelo ela sai quando comprime");

        return resultado;
    }

    /// <summary>Verifica a barra em todas as combinações últimas e devolve a mais desfavorável.</summary>
    public static ResultadoDaVerificacao VerificarBarra(Barra barra, IReadOnlyList<ResultadoDaAnalise> resultados, string nome = "")
    {
        ResultadoDaVerificacao? pior = null;
        Combinacao? critica = null;
        foreach (ResultadoDaAnalise r in resultados)
            if (r.Combinacao.Estado == EstadoLimite.Ultimo
                && r.Esforcos.TryGetValue(barra.Id, out EsforcosDaBarra _))
            {
                ResultadoDaVerificacao ver = Verificar(barra, EsforcosDe(barra, r), nome);
                // The strict ">" keeps the earlier combination on ties. The critical combination
                // is set together with the worst result, so the two always match.
                if (pior == null || ver.Aproveitamento > pior.Aproveitamento)
                { pior = ver; critica = r.Combinacao; }
            }

        // With no ultimate combination for this bar, the result has no checks. Its ratio is then 0
        // and it passes.
        if (pior == null)
            return new ResultadoDaVerificacao
            {
                Peca = string.IsNullOrWhiteSpace(nome) ? barra.ToString() : nome,
                Perfil = barra.Perfil.Nome,
            };

        if (critica != null)
            pior.Avisos.Insert(0, $"Combinação crítica: {critica.Nome} ({critica.Expressao}).");
        return pior;
    }

    public static IReadOnlyDictionary<int, ResultadoDaVerificacao> VerificarTudo(Frame2D modelo, IReadOnlyList<ResultadoDaAnalise> resultados)
    {
        var verificacoes = new Dictionary<int, ResultadoDaVerificacao>(modelo.Barras.Count);
        foreach (Barra barra in modelo.Barras)
            verificacoes[barra.Id] = VerificarBarra(barra, resultados, $"{Nome(barra.Papel)} {barra.Id}");
        return verificacoes;
    }

    static string Nome(PapelDaBarra papel) => papel switch
    {
        PapelDaBarra.BanzoSuperior => "Banzo superior",
        PapelDaBarra.BanzoInferior => "Banzo inferior",
        PapelDaBarra.Montante => "Montante",
        PapelDaBarra.Diagonal => "Diagonal",
        PapelDaBarra.Pilar => "Pilar",
        PapelDaBarra.Viga => "Viga",
        PapelDaBarra.Terca => "Terça",
        PapelDaBarra.Contraventamento => "Contraventamento",
        _ => "Barra",
    };

    public static Verificacao VerificarFlecha(Barra barra, IReadOnlyList<ResultadoDaAnalise> resultados, double divisor)
    {
        double d = 0;
        string caso = "";
        // Only positive deflections above the running maximum count. With no service combination
        // the result is 0 and the case name stays empty.
        foreach (ResultadoDaAnalise r in resultados)
            if (r.Combinacao.Estado == EstadoLimite.Servico
                && r.Esforcos.TryGetValue(barra.Id, out EsforcosDaBarra e) && e.Flecha > d)
            { d = e.Flecha; caso = r.Combinacao.Nome; }

        // Example: L = 6 m with divisor 250 gives 0.024 m, shown as 24 mm.
        double limite = barra.Comprimento / divisor;
        return new Verificacao("Flecha", "NBR 8800:2024, tabela B.1", d, limite, "m",
            $"L/{divisor:0} = {limite * 1000:0.#} mm; flecha = {d * 1000:0.#} mm" + (caso.Length > 0 ? " (" + caso + ")" : ""));
    }

    public static Verificacao VerificarDeslocamentoHorizontal(IReadOnlyList<ResultadoDaAnalise> resultados, double altura, double divisor)
    {
        double d = 0;
        string caso = "";
        foreach (ResultadoDaAnalise r in resultados)
            if (r.Combinacao.Estado == EstadoLimite.Servico && r.DeslocamentoHorizontalMaximo > d)
            { d = r.DeslocamentoHorizontalMaximo; caso = r.Combinacao.Nome; }

        double limite = altura / divisor;
        return new Verificacao("Deslocamento horizontal", "NBR 8800:2024, tabela B.1", d, limite, "m",
            $"H/{divisor:0} = {limite * 1000:0.#} mm; δ = {d * 1000:0.#} mm" + (caso.Length > 0 ? " (" + caso + ")" : ""));
    }

    /// <summary>Limites a adotar, explícitos — cada obra tem o seu.</summary>
    public static class LimitesDeServico
    {
        public const double TercaDeCobertura = 250;
        public const double VigaDePiso = 350;
        public const double Travessa = 180;
        public const double TopoDePilarDeGalpao = 150;
        public const double TopoDePilar = 400;
        public const double EntrePavimentos = 500; // H/500, deslocamento entre pavimentos
    }

    /// <summary>
    /// MySd is always 0 and Cb is left at 0, which CbEfetivo reads as 1.
    /// </summary>
    public static EsforcosDeCalculo EsforcosDe(EsforcosDaBarra e) => new(e.TracaoMaxima, e.CompressaoMaxima, e.MomentoMaximo, 0, e.CortanteMaximo);

    /// <summary>Esforços da barra numa combinação, com o Cb do trecho.</summary>
    public static EsforcosDeCalculo EsforcosDe(Barra barra, ResultadoDaAnalise res)
    {
        // A bar missing from this combination gets all-zero forces, which pass any section.
        if (!res.Esforcos.TryGetValue(barra.Id, out EsforcosDaBarra e)) return EsforcosDeCalculo.Nenhum;
        var esf = EsforcosDe(e);
        return esf with { Cb = FatorCb.DoTrecho(barra, res) };
    }

    /// <summary>
    /// Envoltória dos esforços da barra nas combinações últimas, com compressão e tração
    /// em separado. O Cb é o menor entre as combinações em que a barra flete.
    /// </summary>
    public static (EsforcosDeCalculo PorCompressao, EsforcosDeCalculo PorTracao) Envoltorias(
        Barra barra, IReadOnlyList<ResultadoDaAnalise> resultados)
    {
        double nt = 0, nc = 0, mx = 0, vsd = 0;
        // Infinity marks "no bending in any combination"; the code below then falls back to Cb =
        // 1.
        double cb = double.PositiveInfinity;
        foreach (ResultadoDaAnalise r in resultados)
            if (r.Combinacao.Estado == EstadoLimite.Ultimo
                && r.Esforcos.TryGetValue(barra.Id, out EsforcosDaBarra e))
            {
                nt = Math.Max(nt, e.TracaoMaxima);
                nc = Math.Max(nc, e.CompressaoMaxima);
                mx = Math.Max(mx, e.MomentoMaximo);
                vsd = Math.Max(vsd, e.CortanteMaximo);
                // Only combinations with bending take part, so a zero-moment combination cannot
                // pull Cb down.
                if (e.MomentoMaximo > 1e-9) cb = Math.Min(cb, FatorCb.DoTrecho(barra, r));
            }
        if (!double.IsFinite(cb)) cb = 1;
        // Each envelope joins maxima from different combinations, so it is a conservative bound. A
        // failure here is not final: PassaEmTodas then checks combination by combination.
        var porCompressao  = new EsforcosDeCalculo(0,    nc, mx, 0, vsd) { Cb = cb };
        var porTracao      = new EsforcosDeCalculo(nt,   0,  mx, 0, vsd) { Cb = cb };
        return (porCompressao, porTracao);
    }

    /// <summary>
    /// Dimensiona um grupo de barras que recebe um perfil só: o primeiro candidato
    /// (crescentes em kg/m) que passa em todas as barras. As barras são percorridas da
    /// mais severa para a menos severa; se alguma avança o candidato, o grupo é revisto,
    /// até oito voltas. Se nenhum candidato passar, retorna null.
    /// </summary>
    public static SteelProfile? DimensionarGrupo(IReadOnlyList<Barra> barras,
        IReadOnlyList<ResultadoDaAnalise> resultados,
        IReadOnlyList<SteelProfile> candidatos)
    {
        if (barras.Count == 0 || candidatos.Count == 0) return null;
        // The bars are sorted from most to least severe. The heaviest demand raises the candidate
        // early, so later bars mostly confirm it.
        var porSeveridade = barras.OrderByDescending(b => Severidade(b, resultados)).ToList();
        int inicio = 0;     // o grupo avança sozinho, nunca recua
        bool mudou = true;
        int voltas = 0;     // limite de voltas de revisão do grupo
        // The group is revisited only when some bar raised the candidate, since that bar may be
        // ahead of bars already checked. The loop stops after a pass with no change, or after
        // eight passes.
        while (mudou && voltas++ < 8)
        {
            mudou = false;
            foreach (Barra b in porSeveridade)
            {
                // The index only moves forward, so a bar's check never drops the group back to a
                // lighter section.
                while (inicio < candidatos.Count && !PassaEmTodas(b, candidatos[inicio], resultados))
                { inicio++; mudou = true; }
                // If one bar exhausts the list, the whole group has no solution.
                if (inicio >= candidatos.Count) return null;
            }
        }
        return candidatos[inicio];
    }

    /// <summary>
    /// Se o perfil acomoda a barra: primeiro pelas envoltórias de compressão e de tração;
    /// se elas não passam, combinação a combinação nas combinações últimas.
    /// </summary>
    public static bool PassaEmTodas(Barra barra, SteelProfile perfil, IReadOnlyList<ResultadoDaAnalise> resultados)
    {
        SteelProfile original = barra.Perfil;
        try
        {
            // The trial section is set on the shared bar and restored in finally, even if a check
            // throws. While this runs, other readers of the bar see the trial section.
            barra.Perfil = perfil;
            (EsforcosDeCalculo porCompressao, EsforcosDeCalculo porTracao) = Envoltorias(barra, resultados);
            // The envelope pass is a shortcut. The loop below decides only when the envelopes
            // fail.
            if (Verificar(barra, porCompressao, "").Passa && Verificar(barra, porTracao, "").Passa) return true;
            foreach (ResultadoDaAnalise r in resultados)
                if (r.Combinacao.Estado == EstadoLimite.Ultimo
                    && r.Esforcos.TryGetValue(barra.Id, out EsforcosDaBarra _)
                    && !Verificar(barra, EsforcosDe(barra, r), "").Passa)
                    return false;
            return true;
        }
        finally { barra.Perfil = original; }
    }

    static double Severidade(Barra barra, IReadOnlyList<ResultadoDaAnalise> resultados)
    {
        (EsforcosDeCalculo porCompressao, EsforcosDeCalculo porTracao) = Envoltorias(barra, resultados);
        // This mixes units (kN·m, kN, weighted moment). It only sets the order in which bars are
        // checked, never pass or fail.
        return porCompressao.NcSd * barra.Comprimento + porTracao.NtSd + 10 * porCompressao.MxSd;
    }

    /// <summary>
    /// Primeiro perfil da lista que passa na barra — candidatos devem vir crescentes em kg/m.
    /// Se nenhum passar, retorna null: melhor um vão sem solução do que um perfil reprovado na lista.
    /// </summary>
    public static SteelProfile? Dimensionar(Barra barra, Func<Barra, EsforcosDeCalculo> esforcosDe,
        IReadOnlyList<SteelProfile> candidatos, double aproveitamentoMaximo = 1.0)
    {
        SteelProfile original = barra.Perfil;
        try
        {
            foreach (SteelProfile p in candidatos)
            {
                // The trial section is set before calling esforcosDe, so forces that depend on the
                // section see the candidate.
                barra.Perfil = p;
                EsforcosDeCalculo esf = esforcosDe(barra);
                ResultadoDaVerificacao ver = Verificar(barra, esf, "");
                // An aproveitamentoMaximo below 1 keeps a margin. For example, 0.9 rejects a
                // section at 95% even though it passes.
                if (ver.Passa && ver.Aproveitamento <= aproveitamentoMaximo)
                    return p;
            }
            // The first passing candidate is the lightest only if the list comes sorted by kg/m.
            return null;
        }
        finally { barra.Perfil = original; }
    }
}
