/*
 * Turns an analysed free-form steel frame into a calculation report: Montar reads the computed
 * result and its model and fills a Memorial section by section, in a fixed order, from the
 * structure and standards through nodes, bars, loads, design checks, concrete columns, reactions,
 * connections, foundation, material list and warnings. The helpers at the end only format
 * supports, releases, load types and loads as short strings. Drawings are not made here; the
 * report only places Desenho entries that name the four public keys, so whoever renders it must
 * supply images under those same keys. Nodes, bars and loads are stored zero-based and always
 * shown one-based.
 */
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Reporting;

/// <summary>O memorial de cálculo de uma estrutura livre feita no RaltaVik.
/// As imagens do modelo, do aproveitamento, da deformada e do momento entram por chave.</summary>
public static class MemorialDaEstruturaLivre
{
    /// <summary>
    /// The key strings are the only link between the report and its images, so changing one means
    /// changing the renderer that supplies the image too.
    /// </summary>
    public const string ChaveDoModelo = "livre-modelo";
    public const string ChaveDoAproveitamento = "livre-aproveitamento";
    public const string ChaveDaDeformada = "livre-deformada";
    public const string ChaveDoMomento = "livre-momento";

    /// <summary>
    /// Shorthand for the report's own number formatting, two decimals unless told otherwise.
    /// </summary>
    private static string N(double v, int casas = 2) => Memorial.Numero(v, casas);

    /// <summary>
    /// Builds and returns a new Memorial on every call; the section order in the output follows the
    /// order of the Secao calls below.
    /// </summary>
    public static Memorial Montar(ModeloLivreCalculado c, string obra, string cliente,
        string responsavel, string descricao = "")
    {
        var modelo = c.Modelo;
        var m = new Memorial
        {
            Titulo = "Memória de cálculo — estrutura metálica",
            Obra = obra, Cliente = cliente, Responsavel = responsavel
        };

        var sA = m.Secao("A estrutura");
        // A blank or whitespace-only description adds nothing; otherwise it goes in trimmed, ahead
        // of the fixed text.
        if (descricao.Trim().Length > 0) sA.Texto(descricao.Trim());
        sA.Texto($"Estrutura de barras de aço modelada no RaltaVik (estrutura livre) e analisada como " +
            $"pórtico espacial: seis graus de liberdade por nó, rigidez direta, com as liberações " +
            $"(rótulas) declaradas em cada ponta de barra. Cada barra é partida em " +
            $"{4} trechos na análise, para a flecha sair do deslocamento " +
            $"de um nó de verdade.");
        // The origin template is looked up by the model's Origem; when none is found the parameter
        // rows are skipped entirely.
        var modeloOrigem = CatalogoDeModelos.Buscar(modelo.Origem);
        if (modeloOrigem != null)
        {
            // Only parameters that the model actually stored are listed; a parameter with options
            // shows the matching option's label, and with no options (Opcoes null) the raw value
            // is printed with three decimals.
            sA.Valor("Modelo de partida", modeloOrigem.Nome, "");
            foreach (var p in modeloOrigem.Parametros)
                if (modelo.ParametrosDaOrigem.TryGetValue(p.Chave, out var v))
                    sA.Valor(p.Rotulo, p.Opcoes?.FirstOrDefault(o => o.Valor == v).Rotulo ?? N(v, 3), p.Dica);
        }
        sA.Valor("Nós", $"{modelo.Nos.Count}", "");
        // The detail column adds the lengths of every computed bar, so a model with bars of 4 m
        // and 6 m reads "10.00 m no total".
        sA.Valor("Barras", $"{modelo.Barras.Count}", $"{c.Barras.Sum(b => modelo.Comprimento(b.Barra)):0.00} m no total");
        sA.Valor("Aço dos perfis dobrados", modelo.Opcoes.AcoDosDobrados.ToString(), "");
        sA.Valor("Análise", modelo.Opcoes.SegundaOrdem
            ? "segunda ordem (P-Δ), forças nocionais de 0,3% e rigidez a 80% (NBR 8800:2008, 4.9.7)"
            : "primeira ordem (elástica linear)", "");
        // An infinite critical factor is treated as absent and the row is left out.
        if (!double.IsInfinity(c.FatorCritico))
            sA.Valor("Fator de carga crítica", N(c.FatorCritico, 1),
                "o menor das três combinações últimas que mais comprimem a estrutura");
        sA.Desenho("A estrutura (números das barras)", ChaveDoModelo);

        var sN = m.Secao("Normas aplicadas");
        // Standards are chosen by substring match on their code, so "8800" picks any entry whose
        // code contains it; the concrete standard joins the list only when at least one bar is of
        // concrete.
        var ref_ = c.Barras.Any(b => b.DeConcreto) ? new[] { "8800", "14762", "8681", "16239", "6120", "1992-4", "6118" }
            : new[] { "8800", "14762", "8681", "16239", "6120", "1992-4" };
        sN.Grade(new[] { "Norma", "Assunto", "Em vigor", "No cálculo" },
            Normas.Todas.Where(n => ref_.Any(k => n.Codigo.Contains(k, StringComparison.Ordinal))).Select(n =>
                (IReadOnlyList<string>)new[] { n.Codigo, n.Titulo, n.EmVigor, n.SituacaoPorExtenso }).ToList());

        var sG = m.Secao("Nós e apoios");
        sG.Texto("Coordenadas em metros, Z para cima. Apoio: os graus travados (U = deslocamento, R = giro).");
        // The node label comes from its position in the list, so the first node is N1; bar end
        // labels and load labels use the same offset.
        sG.Grade(new[] { "Nó", "x", "y", "z", "Apoio" },
            modelo.Nos.Select((n, i) => (IReadOnlyList<string>)new[]
                { $"N{i + 1}", N(n.X, 3), N(n.Y, 3), N(n.Z, 3), DescreverApoio(n.Apoio) }).ToList());

        var sB = m.Secao("Barras, perfis e flambagem");
        sB.Texto("L forte e L fraco são os comprimentos destravados pelo eixo forte e pelo fraco do perfil; "
               + "Lb, o da flambagem lateral com torção. Os automáticos vêm dos nós travados de cada barra "
               + "(K = 2,1 na ponta livre de um balanço, NBR 8800:2008, tabela E.1) e devem ser conferidos por quem assina.");
        sB.Grade(new[] { "Barra", "Nós", "L (m)", "Grupo", "Perfil", "L forte · K", "L fraco · K", "Lb", "Rótulas" },
            c.Barras.Select(v =>
            {
                // v.Barra indexes the model's bar list, so computed bars and model bars must stay
                // aligned.
                var b = modelo.Barras[v.Barra];
                var f = v.Flambagem;
                return (IReadOnlyList<string>)new[]
                {
                    $"{v.Barra + 1}", $"N{b.A + 1}–N{b.B + 1}", N(modelo.Comprimento(b), 3), v.Grupo, v.Perfil.Nome,
                    N(f.LForte, 2) + " · " + N(f.KForte, 2), N(f.LFraco, 2) + " · " + N(f.KFraco, 2), N(f.Lb, 2), Rotulas(b)
                };
            }).ToList());

        var sC = m.Secao("Casos de carga e combinações");
        sC.Texto("Combinações pela NBR 8681 com os coeficientes da NBR 8800 (tabelas 1 e 2). Os ventos entram "
               + "um de cada vez, e os casos de um mesmo grupo excludente também.");
        sC.Grade(new[] { "Caso", "Tipo", "Excludente", "Cargas" },
            modelo.Casos.Select(k => (IReadOnlyList<string>)new[]
                { k.Nome, NomeDoTipo(k.Tipo), k.GrupoExcludente,
                  (k.IncluiPesoProprio ? "peso das barras; " : "") + DescreverCargas(modelo, k) }).ToList());
        sC.Grade(new[] { "Combinação", "Estado", "Expressão" },
            c.Combinacoes.Select(k => (IReadOnlyList<string>)new[]
                { k.Nome, k.Estado == EstadoLimite.Ultimo ? "último" : "serviço", k.Expressao }).ToList());

        var sD = m.Secao("Dimensionamento e verificações");
        sD.Texto(c.Passa ? "Todas as barras atendem às verificações." : "HÁ BARRAS QUE NÃO ATENDEM ÀS VERIFICAÇÕES.",
            destaque: true);
        sD.Desenho("Aproveitamento das barras (verde → laranja → vermelho)", ChaveDoAproveitamento);
        // Each group's profile name and concrete flag are taken from its first bar, which assumes
        // every bar in a group shares them; mass is metre weight times length summed, e.g. three 6
        // m bars at 10 kg/m give 180.0 kg.
        sD.Grade(new[] { "Grupo", "Perfil", "Barras", "Massa (kg)", "Pior aproveitamento" },
            c.Barras.GroupBy(b => b.Grupo).Select(g => (IReadOnlyList<string>)new[]
            {
                g.Key,
                g.First().DeConcreto ? "pilar de concreto" : g.First().Perfil.Nome,
                $"{g.Count()}",
                g.First().DeConcreto ? "—" : N(g.Sum(b => b.Perfil.MassaPorMetro * modelo.Comprimento(b.Barra)), 1),
                $"{g.Max(b => b.Aproveitamento):P0}"
            }).ToList());
        // A memória de cada barra de cada grupo, a mais carregada, e de toda barra que não passa.
        foreach (var v in c.Barras.GroupBy(b => b.Grupo)
                     .Select(g => g.OrderByDescending(b => b.Aproveitamento).First())
                     .Concat(c.Barras.Where(b => !b.Passa)).DistinctBy(b => b.Barra).OrderBy(b => b.Barra))
        {
            // DistinctBy on the bar number keeps a bar that is both its group's worst and failing
            // from being detailed twice, and the final sort lists the details in bar order.
            sD.Texto($"Barra {v.Barra + 1} ({v.Grupo}, {v.Descricao})" +
                (v.CombinacaoCritica.Length > 0 ? " — combinação crítica " + v.CombinacaoCritica : ""), destaque: true);
            // Strength checks and the deflection check are reported as separate results for the
            // same bar.
            sD.Verificar(v.Resistencia);
            if (v.Flecha is { } ff)
            {
                // A flecha, estado de serviço, sai num resultado à parte da barra.
                var fl = new Design.ResultadoDaVerificacao { Peca = $"Barra {v.Barra + 1} — serviço", Perfil = v.Perfil.Nome };
                // A throwaway result is built only to carry the single deflection check into the
                // report.
                fl.Acrescentar(ff);
                sD.Verificar(fl);
            }
        }
        // Todas as barras (resumo), depois: o detalhe é o de cima.
        sD.Texto("Todas as barras:", destaque: true);
        // The critical label reads "flecha" only when the deflection ratio is strictly greater
        // than the strength ratio; otherwise it names the critical strength check, or a dash when
        // there is none.
        sD.Grade(new[] { "Barra", "Grupo", "Perfil", "Aproveitamento", "Verificação crítica" },
            c.Barras.OrderBy(b => b.Barra).Select(b => (IReadOnlyList<string>)new[]
                { $"{b.Barra + 1}", b.Grupo, b.Perfil.Nome, $"{b.Aproveitamento:P0}",
                  (b.Flecha is { } fe && fe.Aproveitamento > b.Resistencia.Aproveitamento) ? "flecha"
                      : b.Resistencia.Critica?.Nome ?? "—" }).ToList());
        // The node displacement block appears only when some node has a displacement limit.
        if (c.DeslocamentosDosNos.Count > 0)
        {
            sD.Texto("Deslocamento dos nós com limite (critério do projeto):", destaque: true);
            // Cada verificação leva o nome do nó, para não se confundir com as das barras.
            var rn = new Design.ResultadoDaVerificacao { Peca = "Nós com limite de deslocamento", Perfil = "—" };
            foreach (var (no, v) in c.DeslocamentosDosNos)
                rn.Acrescentar(v with { Nome = $"Deslocamento do nó N{no + 1}" });
            sD.Verificar(rn);
        }

        // Os pilares de concreto armado: as barras dos grupos de concreto, verificadas e armadas
        // pela NBR 6118:2014, com o concreto, a forma e o aço acumulados.
        if (c.Barras.Any(b => b.DeConcreto))
        {
            var sP = m.Secao("Pilares de concreto armado");
            sP.Texto("Pilares das barras verticais dos grupos de concreto, verificados e armados pela NBR 6118:2014 " +
                     "em cada combinação última. Le é o comprimento efetivo K·L em cada plano (forte = o da altura h); " +
                     "λ é a esbeltez no plano forte.");
            sP.Grade(new[] { "Barra", "Grupo", "Seção (cm)", "Concreto", "L (m)", "Le forte · fraco (m)", "λ", "Armadura", "Estribo", "Aproveit." },
                c.Barras.Where(b => b.DeConcreto).Select(b =>
                {
                    // The null-forgiving access relies on every concrete bar carrying its
                    // reinforcement result.
                    var p = b.Armadura!;
                    return (IReadOnlyList<string>)new[]
                    {
                        $"{b.Barra + 1}", b.Grupo, $"{p.Secao.B * 100d:0}×{p.Secao.H * 100d:0}", p.Secao.Concreto.Nome,
                        N(modelo.Comprimento(b.Barra), 2), N(p.LeForteM, 2) + " · " + N(p.LeFracoM, 2), $"{p.Esbeltez:0}",
                        p.Descricao + $" (CA-50, cob. {p.Secao.Cobrimento * 1000d:0} mm)",
                        p.DescricaoDoEstribo, $"{b.Aproveitamento:P0}"
                    };
                }).ToList());
            // The quantities come back as one tuple of concrete volume, formwork area and
            // reinforcement mass.
            var (volPilar, formaPilar, acoPilar) = PilarDeConcretoLivre.Quantidades(c);
            sP.Valor("Concreto", N(volPilar, 2) + " m³", "");
            sP.Valor("Forma", N(formaPilar, 1) + " m²", "");
            sP.Valor("Aço da armação (estimativa)", N(acoPilar, 0) + " kg", "barras longitudinais + estribos; vale o detalhamento. Não está no orçamento do aço da estrutura.");
            // A estabilidade global da estrutura.
            if (c.Estabilidade is { } estab)
            {
                // When the check was redone in second order, the note makes clear the
                // amplification shown is the first-order value.
                sP.Valor("Estabilidade global", estab.Classificacao + " — amplificação " + Memorial.Numero(estab.Gama, 2)
                    + (estab.RecalculadaEmSegundaOrdem ? " (na 1ª ordem; os esforços são os da 2ª ordem)" : ""), estab.Detalhe);
                // A failing global stability check adds a severe alert on top of the row.
                if (!estab.Passa) sP.Alertar("A estabilidade global NÃO passa: " + estab.Classificacao + ".", grave: true);
            }
            foreach (var r in PilarDeConcretoLivre.Ressalvas) sP.Alertar(r);
        }

        // The bought-in pieces alert is added through the design section, not the concrete one,
        // and lists each group once.
        var pecasComPrancha = c.Barras.Where(b => b.PecaComprada).ToList();
        if (pecasComPrancha.Count > 0)
            sD.Alertar($"Peças de catálogo ({string.Join(", ", pecasComPrancha.Select(b => b.Grupo).Distinct())}): não verificadas por " +
                       $"este cálculo nem contadas no aço — escolher no catálogo do fabricante pelos esforços delas.", grave: false);

        // Both drawings go at the end of the design section, after the text and tables added to it
        // above.
        sD.Desenho("Deformada (combinação de serviço mais desfavorável, ampliada)", ChaveDaDeformada, 260f);
        sD.Desenho("Momento fletor pelo eixo forte (combinação última mais desfavorável)", ChaveDoMomento, 260f);

        // Reações para quem projeta a fundação.
        var sF = m.Secao("Reações nos apoios");
        sF.Texto("Envoltória das combinações, em kN e kN·m, eixos globais (Fz positivo empurra o apoio para baixo — "
               + "compressão na fundação; negativo arranca). Quem projeta a fundação combina pela NBR 6122.");
        // The reaction tables run twice, ultimate combinations first and service combinations
        // second.
        foreach (var estado in new[] { EstadoLimite.Ultimo, EstadoLimite.Servico })
        {
            var linhas = new List<IReadOnlyList<string>>();
            for (var i = 0; i < modelo.Nos.Count; i++)
            {
                var ap = modelo.Nos[i].Apoio;
                // Nodes with no restrained degree of freedom have no reaction and are skipped.
                if (!ap.AlgumTravado) continue;
                // OfType drops combinations for which Reacao gave no 3D reaction; a node left with
                // none is skipped in that table.
                var rs = c.Resultados.Where(x => x.Combinacao.Estado == estado).Select(x => c.Reacao(i, x)).OfType<Reacao3D>().ToList();
                if (rs.Count == 0) continue;
                // Each column is a separate envelope, so maximum and minimum Fz can come from
                // different combinations; H is the horizontal resultant, e.g. Fx 3 and Fy 4 give
                // 5.0.
                linhas.Add(new[]
                {
                    $"N{i + 1}",
                    N(rs.Max(x => x.Forca.Z), 1),
                    N(rs.Min(x => x.Forca.Z), 1),
                    N(rs.Max(x => Math.Sqrt(x.Forca.X * x.Forca.X + x.Forca.Y * x.Forca.Y)), 1),
                    N(rs.Max(x => x.Momento.Comprimento), 2)
                });
            }
            sF.Texto(estado == EstadoLimite.Ultimo ? "Combinações últimas (de cálculo, com γ):" : "Combinações de serviço:", destaque: true);
            sF.Grade(new[] { "Apoio", "Fz máx.", "Fz mín.", "H máx.", "M máx." }, linhas);
        }

        // As ligações (NBR 8800:2008, 6.2.5, 6.3, 6.6.1 e 6.3.5.2-a): só entra quando há ligação ou aviso.
        var ligacoes = LigacoesDoGalpao.TodasDaEstruturaLivre(c);
        // The connections section is created only when there is at least one item or one warning.
        if (ligacoes.Itens.Count > 0 || ligacoes.Avisos.Count > 0)
        {
            var sLg = m.Secao("Ligações");
            sLg.Texto("A base de cada apoio onde chega uma barra de aço: chapa, chumbadores, a solda do "
                    + "perfil na chapa e a chapa contra a alavanca dos chumbadores, pelas contas da NBR 8800:2008 "
                    + "(6.2.5, 6.3, 6.6.1 e 6.3.5.2-a), com a envoltória das combinações últimas dos apoios "
                    + "do grupo. Os nós entre barras são reconhecidos pela geometria e pelo papel de cada "
                    + "peça — " + (modelo.Opcoes.LigacaoDosNos == LigacaoDosNos.Soldada
                        ? "soldados direto (filete em volta do perfil, 6.2.5)"
                        : "chapa de topo na ponta engastada, aba na rotulada (6.3 e 6.3.5.2-a)")
                    + ", o nó de treliça com chapa (como a tesoura do galpão) e a emenda onde a fabricação parte "
                    + "a peça —, com os esforços da ponta combinação a combinação. Iguais saem uma vez, com a "
                    + "quantidade.");
            foreach (var it in ligacoes.Itens)
            {
                // Identical connections come through as one item, shown with its count.
                sLg.Valor(it.Nome, $"{it.Quantidade} un — {it.Resumo}", "");
                sLg.Verificar(it.Verificacao);
            }
            foreach (var a in ligacoes.Avisos) sLg.Alertar(a);
        }

        // A fundação: calculada só quando o projeto a pede; senão, a seção remete às reações.
        var fnd = modelo.Opcoes.Fundacao;
        var sFn = m.Secao("Fundação");
        // The foundation section always exists but takes one of three forms: a pointer to the
        // reactions, an error alert, or the full design.
        if (fnd.Tipo == TipoDeFundacaoLivre.Nenhuma)
        {
            sFn.Texto("A fundação não foi calculada aqui: as reações da seção anterior vão para quem a projeta.");
        }
        else if (fnd.Problema() is { } erroDaFundacao)
        {
            // A non-null message from Problema means the input is invalid, so only the alert is
            // shown and nothing is designed.
            sFn.Alertar(erroDaFundacao, grave: true);
        }
        else
        {
            // The third branch of the text covers every type other than embedded column and
            // footing, and describes piles.
            sFn.Texto(fnd.Tipo == TipoDeFundacaoLivre.PilarEmbutido
                ? $"Pilares metálicos engastados enterrados em bloco de {fnd.Concreto.Nome}, sem chapa de base: o embutimento sai do binário de reações do concreto nas faces do perfil (Marcakis e Mitchell, 1980; AISC Design Guide 1), e o bloco é a sapata rígida "
                  + $"(NBR 6118:2014, 22.6) apoiada a {fnd.ProfundidadeM:0.##} m ou mais, num solo de tensão admissível "
                  + $"{fnd.TensaoAdmissivelKPa:0} kN/m². Os apoios rotulados seguem com chapa de base, chumbadores e sapata."
                : fnd.Tipo == TipoDeFundacaoLivre.Sapata
                ? $"Sapatas isoladas rígidas (NBR 6118:2014, 22.6; NBR 6122:2019), armadas pelo método do CEB-70, em {fnd.Concreto.Nome} "
                  + $"e {fnd.Aco.Nome}, apoiadas a {fnd.ProfundidadeM:0.##} m num solo de tensão admissível {fnd.TensaoAdmissivelKPa:0} kN/m² (tg δ = {fnd.TangenteDoAtrito:0.00}). Sem tração no solo em serviço: a base "
                  + "inteira comprimida. Uma sapata para cada grupo de apoios iguais, com as reações de todos eles."
                : $"Estacas {Design.Concrete.EstacaPeloSpt.Nome(fnd.TipoDeEstaca)} ø{fnd.DiametroDaEstacaM * 100:0} cm pela sondagem "
                  + "(Aoki-Velloso e Décourt-Quaresma, NBR 6122:2019) sob bloco de bielas e tirantes, pela mesma conta do galpão.");
            sFn.Alertar("Os dados do solo são do projeto (os padrões do programa são referência): a sondagem e o engenheiro de fundações é que os confirmam.");
            // Each designed foundation item is listed with its count and followed by its own
            // checks.
            foreach (var f in FundacaoDaEstruturaLivre.Dimensionar(c))
            {
                sFn.Valor(f.Nome, $"{f.Quantidade} un — {f.Resumo}", "");
                sFn.Verificar(f.Verificacao);
            }
        }

        // A lista de material: o que o aço pesa e os metros de cada perfil, com o total do modelo.
        var sM = m.Secao("Lista de material");
        // Bars flagged as outside the steel are left out of both the rows and the total length,
        // while the total mass comes from the result's own MassaKg.
        sM.Grade(new[] { "Perfil", "Barras", "Comprimento (m)", "Massa (kg)" },
            c.Barras.Where(b => !b.ForaDoAco).GroupBy(b => b.Perfil.Nome)
                .Select(g => (IReadOnlyList<string>)new[]
                {
                    g.Key, $"{g.Count()}",
                    N(g.Sum(b => modelo.Comprimento(b.Barra)), 2),
                    N(g.Sum(b => b.Perfil.MassaPorMetro * modelo.Comprimento(b.Barra)), 1)
                })
            .Append(new[]
            {
                "Total", "",
                N(c.Barras.Where(b => !b.ForaDoAco).Sum(b => modelo.Comprimento(b.Barra)), 2),
                N(c.MassaKg, 1)
            }).ToList());
        // The concrete note is added only when some bar is of concrete.
        sM.Texto("Comprimentos teóricos (de nó a nó), sem as chapas, os parafusos e os chumbadores "
            + "(na seção das ligações)." + (c.Barras.Any(b => b.DeConcreto)
                ? " Os pilares de concreto estão na seção própria, não nesta lista de aço." : ""));

        var sV = m.Secao("Avisos e limites do cálculo");
        foreach (var a in c.Avisos)
            sV.Alertar(a, grave: a.Contains("FATOR", StringComparison.Ordinal) ||
                                  a.Contains("INSTÁVEL", StringComparison.Ordinal));

        return m;
    }

    /// <summary>
    /// An unrestrained node shows an empty cell; the two named presets are matched by equality
    /// first, and any other support lists its locked degrees, e.g. Ux and Uz locked giving "Ux Uz".
    /// </summary>
    private static string DescreverApoio(Apoio3D a)
    {
        if (!a.AlgumTravado) return "";
        if (a == Apoio3D.Engaste) return "engaste";
        if (a == Apoio3D.Fixo) return "rótula fixa";
        var partes = new List<string>();
        if (a.Ux) partes.Add("Ux"); if (a.Uy) partes.Add("Uy"); if (a.Uz) partes.Add("Uz");
        if (a.Rx) partes.Add("Rx"); if (a.Ry) partes.Add("Ry"); if (a.Rz) partes.Add("Rz");
        return string.Join(" ", partes);
    }

    private static string Rotulas(BarraLivre b)
    {
        // Only the hinge flag of each end's release bit set counts; other release bits are ignored
        // here.
        var i = (b.LiberacoesNoInicio & Liberacao.Rotula) != 0;
        var f = (b.LiberacoesNoFim & Liberacao.Rotula) != 0;
        // A release at the end alone reads "fim", at both ends "as duas", and none a dash;
        // tension-only bars get the suffix in every case.
        var onde = i && f ? "as duas" : i ? "início" : f ? "fim" : "—";
        return b.SoTracao ? onde + " · só tração" : onde;
    }

    /// <summary>
    /// Both wind directions share one label, and any type not listed falls back to "variável".
    /// </summary>
    private static string NomeDoTipo(TipoDeCarga t) => t switch
    {
        TipoDeCarga.PesoProprio => "peso próprio",
        TipoDeCarga.Permanente => "permanente",
        TipoDeCarga.Sobrecarga => "sobrecarga",
        TipoDeCarga.Vento0 or TipoDeCarga.Vento90 => "vento",
        TipoDeCarga.SobrecargaDePiso => "sobrecarga de piso",
        _ => "variável"
    };

    /// <summary>Em uma linha: o que o caso põe na estrutura.</summary>
    private static string DescreverCargas(ModeloLivre m, CasoLivre k)
    {
        // Magnitudes shown are vector lengths, so the direction of each load is not in the text.
        var partes = new List<string>();
        foreach (var c in k.Cargas)
            partes.Add(c switch
            {
                CargaNoNo n => $"N{n.No + 1}: {N(n.Forca.Comprimento, 2)} kN",
                CargaNaBarra b => $"barra {b.Barra + 1}: {N(b.WInicio.Comprimento, 2)}" +
                                  (Math.Abs(b.WFim.Comprimento - b.WInicio.Comprimento) > 1e-9 ? "→" + N(b.WFim.Comprimento, 2) : "") + " kN/m",
                CargaPontual p => $"barra {p.Barra + 1} a {p.Fracao:P0}: {N(p.P.Comprimento, 2)} kN",
                PanoDeCarga pa => $"pano de {N(RepartirPano.Area(m, pa), 2)} m² com {N(pa.ValorKnM2, 3)} kN/m²" + (pa.PorProjecao ? " (projeção)" : ""),
                _ => ""
            });
        // A case with no loads reads as a dash; an unknown load kind still adds an empty entry to
        // the joined text.
        return partes.Count == 0 ? "—" : string.Join("; ", partes);
    }
}
