/*
 * Turns a finished sizing result and the drawn model into the calculation report for a house's
 * reinforced-concrete structure. Montar creates one Memorial with the project header, then adds
 * sections for premises, slabs, beams, columns and foundation, and, when present, the spatial
 * frame and wind. It then adds the steel list, the quantity takeoff and the warnings. Each section
 * gets text, labelled values or tables, and every number goes through N. The model is read only by
 * the takeoff.
 */
using NordaVex.Core.Building;
using NordaVex.Structural.Building;

namespace NordaVex.Structural.Reporting;

/// <summary>Memorial do projeto: o que o modelo prevê, o que passou e o que não passou.</summary>
public static class MemorialDaResidencia
{
    /// <summary>
    /// Every figure in the report is formatted by Memorial.Numero; casas is the number of decimal
    /// places and defaults to one.
    /// </summary>
    private static string N(double v, int casas = 1) => Memorial.Numero(v, casas);

    /// <param name="r">Resultado do dimensionamento.</param>
    /// <param name="modelo">Modelo desenhado: para o quantitativo e as dimensões de projeto.</param>
    /// <param name="obra">Nome da obra.</param>
    /// <param name="cliente">Cliente.</param>
    /// <param name="responsavel">Responsável técnico.</param>
    public static Memorial Montar(ResultadoDaResidencia r, BuildingModel modelo, string obra, string cliente, string responsavel)
    {
        var m = new Memorial
        {
            Titulo = "Memória de cálculo — estrutura de concreto armado",
            Obra = obra, Cliente = cliente, Responsavel = responsavel,
        };

        // The variable s is reassigned at each new section, so the Texto, Valor and Grade calls
        // that follow write into the section assigned last.
        var s = m.Secao("Premissas");
        s.Texto("Estrutura de concreto armado moldada no local de residência de até três pavimentos, calculada pelo RaltaVik a partir do modelo desenhado no NordaVex.");
        s.Valor("Normas", "NBR 6118:2026 · NBR 6120:2019 · NBR 6122 · NBR 8681 · NBR 6123:2023 (vento, quando informado)");
        // If the overall check fails, this line points the reader to the warnings. That section is
        // written only when at least one warning is collected at the end.
        s.Valor("Resultado", r.Passa ? "todos os elementos passaram" : "HÁ ELEMENTOS QUE NÃO PASSARAM — veja os avisos");
        s.Valor("Lajes", $"{r.Lajes.Count}");
        s.Valor("Vigas", $"{r.Vigas.Count}", "cadeias de vigas alinhadas, contínuas sobre os pilares");
        s.Valor("Pilares", $"{r.Pilares.Count}");
        s.Valor("Fundação", $"{r.Sapatas.Count} sapata(s) isolada(s) e {r.Baldrames.Count} baldrame(s)");
        s.Texto("Hipóteses: lajes calculadas com bordas apoiadas ou engastadas conforme a continuidade (maciças pela placa de Kirchhoff; pré-moldadas como treliçadas de um sentido, pelo catálogo de REFERÊNCIA); reações de laje pelas charneiras de 14.7.6.1; vigas contínuas com as correções de 14.6.6.1; paredes do pavimento de cima nas vigas do de baixo e as do primeiro pavimento no baldrame; tensão do solo e revestimento de REFERÊNCIA até que a sondagem e a obra digam o contrário.");

        s = m.Secao("Lajes");
        s.Grade(new[] { "Laje (m)", "Tipo", "Espessura/altura", "Armadura", "Flecha / limite (mm)", "Resultado" },
            r.Lajes.Select(l =>
            {
                // A slab row takes one of three shapes. A slab with Trelicada set gets a precast
                // joist row, and this check comes first. A slab whose Resultado is null gets a
                // "not calculated" row. Any other slab gets a solid-slab row. The first return is
                // cast to IReadOnlyList<string> so that all three branches share one lambda return
                // type.
                if (l.Trelicada is { } t)
                    return (IReadOnlyList<string>)new[] { $"{N(l.Lx)} × {N(l.Ly)}", t.Tipo.Nome, $"{N(t.Tipo.AlturaTotalM * 100, 0)} cm",
                        $"treliça {t.Tipo.Trelica.Nome}" + (t.AdicionalBarras > 0 ? $" + {t.AdicionalBarras} ø{N(t.AdicionalMm)}" : "") + (t.AsNegativaCm2PorM > 0 ? $"; negativa {N(t.AsNegativaCm2PorM, 2)} cm²/m" : ""),
                        $"{N(t.FlechaM * 1000, 1)} / {N(t.FlechaLimiteM * 1000, 1)}", t.Passa ? "OK" : "NÃO PASSA" };
                var n = l.Resultado;
                if (n == null)
                    return new[] { $"{N(l.Lx)} × {N(l.Ly)}", "—", "—", string.Join("; ", l.Avisos), "—", "não calculada" };
                return new[] { $"{N(l.Lx)} × {N(l.Ly)}", "maciça", $"{N(n.H * 100, 0)} cm",
                    $"+X {n.PositivaX} +Y {n.PositivaY}" + (n.NegativaX != null ? $" −X {n.NegativaX}" : "") + (n.NegativaY != null ? $" −Y {n.NegativaY}" : ""),
                    $"{N(n.FlechaTotalM * 1000, 1)} / {N(n.FlechaLimiteM * 1000, 1)}", n.Passa ? "OK" : "NÃO PASSA" };
            }).ToList());

        s = m.Secao("Vigas e baldrames");
        // Beam rows are built as a list so that ground-beam rows can be added to the same table.
        // For ground beams, the floor column holds the literal "baldrame".
        var lv = r.Vigas.Select(v => (IReadOnlyList<string>)new[] { v.Pavimento, v.Nome, $"{N(v.ComprimentoTotalM)} m, {v.Vaos} vão(s)",
            $"{N(v.Bw * 100, 0)}×{N(v.H * 100, 0)} cm", $"{N(v.MomentoPositivoMaxKnM, 0)} / {N(v.MomentoNegativoMaxKnM, 0)}",
            $"{N(v.AsPositivaCm2)} / {N(v.AsNegativaCm2)}", N(v.AswCm2PorM), v.Passa ? "OK" : "NÃO PASSA" }).ToList();
        lv.AddRange(r.Baldrames.Select(b => (IReadOnlyList<string>)new[] { "baldrame", b.Nome, $"{N(b.ComprimentoM)} m, {b.Apoios} apoio(s)",
            $"{N(b.Bw * 100, 0)}×{N(b.H * 100, 0)} cm", $"{N(b.MomentoPositivoKnM, 0)} / {N(b.MomentoNegativoKnM, 0)}",
            $"{N(b.AsPositivaCm2)} / {N(b.AsNegativaCm2)}", N(b.AswCm2PorM), b.Passa ? "OK" : "NÃO PASSA" }));
        s.Grade(new[] { "Pav.", "Viga", "Comprimento", "Seção", "M+ / M− (kN·m)", "As+ / As− (cm²)", "Asw (cm²/m)", "Resultado" }, lv);

        s = m.Secao("Pilares e fundação");
        s.Grade(new[] { "Pav.", "Pilar", "Nd (kN)", "Seção", "Armadura", "Resultado" },
            r.Pilares.Select(p => (IReadOnlyList<string>)new[] { p.Pavimento, p.Nome, N(p.NdKn, 0), $"{N(p.B * 100, 0)}×{N(p.H * 100, 0)} cm", $"{p.Barras} {p.Bitola}", p.Passa ? "OK" : "NÃO PASSA" }).ToList());
        // A footing row appears even when no footing was found: Sapata is null, so the row shows
        // "sem solução" next to the Passa verdict.
        s.Grade(new[] { "Pilar", "N de serviço (kN)", "Sapata", "Resultado" },
            r.Sapatas.Select(x => (IReadOnlyList<string>)new[] { x.Pilar, N(x.NServicoKn, 0), x.Sapata is { } sd ? sd.Resumo : "sem solução", x.Passa ? "OK" : "NÃO PASSA" }).ToList());

        // The frame section is written only when a frame result exists and it has at least one
        // wind direction.
        if (r.Portico is { } pot && pot.Direcoes is { Count: > 0 })
        {
            s = m.Secao("Pórtico espacial e vento");
            s.Texto("Pórtico espacial com pilares e vigas de seção retangular e a laje como chapa no plano (NBR 6118:2026, 14.6.6.2 a 14.6.6.4); vento pela NBR 6123:2023 (C_a da Figura 4, excentricidade de 6.1.4); desaprumo de 11.3.3.4.1; estabilidade por α (15.5.2) e γz (15.5.3, indicativo abaixo de quatro andares); deslocamentos contra H/1700 e Hi/850 (13.3).");
            s.Valor("Andares / altura", $"{pot.Andares} / {N(pot.AlturaTotalM, 2)} m");
            s.Valor("Classificação", pot.NosFixos ? "nós fixos" : "NÓS MÓVEIS (forças × 0,95·γz)");
            s.Valor("α (X / Y)", $"{N(pot.AlfaX, 2)} / {N(pot.AlfaY, 2)}", $"limite α₁ = {N(pot.Alfa1, 2)}");
            s.Valor("γz (X / Y)", $"{N(pot.GamaZX, 3)} / {N(pot.GamaZY, 3)}");
            s.Valor("Deslocamento no topo", $"{N(pot.DeslocamentoNoTopoMm, 1)} mm", $"limite H/1700 = {N(pot.LimiteNoTopoMm, 1)} mm");
            s.Grade(new[] { "Direção", "C_a", "Vento (kN)", "M tombamento (kN·m)", "Desaprumo (kN·m)", "Regra" },
                pot.Direcoes.Select(d => (IReadOnlyList<string>)new[] { $"{(d.Sentido > 0 ? "+" : "−")}{d.Eixo}", N(d.Ca, 2), N(d.VentoKn, 1),
                    N(d.MomentoDoVentoKnM, 0), N(d.MomentoDoDesaprumoKnM, 0), d.RegraDoDesaprumo }).ToList());
        }

        // The steel section is always created. The per-diameter table needs r.Aco, but the total
        // line below uses Quantidades and is always written.
        s = m.Secao("Lista de aço");
        if (r.Aco is { } aco)
            s.Grade(new[] { "Bitola", "Aço", "Comprimento (m)", "Massa (kg)", "Composição do ERP" },
                aco.PorBitola().Select(b => (IReadOnlyList<string>)new[] { b.Rotulo, b.Aco, N(b.ComprimentoM), N(b.MassaKg), b.ComposicaoErp ?? (b.DiametroMm > 0 ? "sem composição" : "compra por metro") }).ToList());
        // The steel rate is steel mass divided by concrete volume, for example 1200 kg / 40 m³ =
        // 30 kg/m³. A concrete volume of zero shows 0 instead of dividing.
        s.Valor("Total", $"{N(r.Quantidades.AcoKg, 0)} kg", $"{N(r.Quantidades.ConcretoM3 > 0 ? r.Quantidades.AcoKg / r.Quantidades.ConcretoM3 : 0, 0)} kg/m³ de concreto");
        s.Texto("A lista segue as regras de contagem do programa (ancoragem pelo 8.4, gancho de 0,7·l_b, negativas em 0,25·ℓ, estribos ø5 com ganchos de 8 cm); o detalhamento de obra manda.");

        s = m.Secao("Quantitativo");
        // Takeoff items marked Referencia get a "REFERÊNCIA. " prefix in front of their note. An
        // item with no ERP composition shows "sem id".
        s.Grade(new[] { "Grupo", "Composição", "Descrição", "Un.", "Quantidade", "Nota" },
            QuantitativoDaEstrutura.Montar(r, modelo).Select(x => (IReadOnlyList<string>)new[]
            {
                x.Grupo, x.ComposicaoErp ?? "sem id", x.Descricao, x.Unidade, N(x.Quantidade), (x.Referencia ? "REFERÊNCIA. " : "") + x.Nota,
            }).ToList());

        // Global warnings come first, then those of beams, columns and footings. Each element's
        // warnings are prefixed with its floor and name. Distinct removes exact repeats and keeps
        // the first occurrence.
        var avisos = r.Avisos.Concat(r.Vigas.SelectMany(v => v.Avisos.Select(a => $"[{v.Pavimento}] viga {v.Nome}: {a}")))
            .Concat(r.Pilares.SelectMany(q => q.Avisos.Select(a => $"[{q.Pavimento}] {q.Nome}: {a}")))
            .Concat(r.Sapatas.SelectMany(q => q.Avisos.Select(a => $"{q.Pilar}: {a}"))).Distinct().ToList();
        // The warnings section exists only when the merged list is not empty.
        if (avisos.Count > 0)
        {
            s = m.Secao("Avisos");
            foreach (var a in avisos) s.Alertar(a);
        }
        return m;
    }
}
