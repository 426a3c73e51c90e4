namespace NordaVex.Structural.Design.Ancoragem;

using NordaVex.Structural.Design.Connections;

public sealed record AncoragemDimensionada(AncoragemVerificada Escolhida, bool Achou, int Tentativas, string Resumo);

public static class DimensionamentoDaAncoragem
{
    /// <summary>
    /// Builds a list of candidate anchors for the anchor family in the model, checks them in list
    /// order, and returns the first one whose steel and concrete checks both pass. The order of the
    /// list therefore decides which anchor is chosen.
    /// </summary>
    public static AncoragemDimensionada Dimensionar(LigacaoAcoConcreto modelo, IReadOnlyList<ProdutoDeAncoragem>? cadastro = null)
    {
        List<Chumbador> candidatos = [];

        Chumbador ch = modelo.Chumbador;
        if (ch.PosInstalado)
        {
            // Posterior (expansivo, químico): comparar os tamanhos da própria linha, do mais leve ao mais
            // pesado, parando no primeiro que passa.
            string linha = ch.Produto?.Linha ?? "";
            // Only sizes from the same product line and type are tried, and only those whose
            // Problema() is null. Sorting by diameter and then Hef puts the lighter sizes first.
            candidatos.AddRange((cadastro ?? CatalogoDeAncoragens.DeFabrica)
                .Where(p => p.Linha == linha && p.Tipo == ch.Tipo && p.Problema() is null)
                .OrderBy(p => p.Diametro).ThenBy(p => p.Hef)
                .Select(Chumbador.DoProduto));
        }
        else if (ch.PinoSoldado)
        {
            // Pino já de fábrica: cada diâmetro da tabela, com o comprimento por dentro do concreto até onde
            // der (no máximo 500 mm).
            double espessura = modelo.Concreto.Espessura;
            foreach ((double dNominal, double _, double _) in Chumbador.PinosIso13918)
            {
                double d = dNominal / 1000d;
                // This limit does not depend on the diameter, so every stud diameter gets the same
                // range of lengths. If the slab minus the tip cover is under 75 mm, the range is
                // empty and no studs are added.
                double hefMax = Math.Min(0.5, espessura - modelo.CobrimentoDaPonta);
                // The 1e-9 allowance keeps the last 25 mm step in the range even when repeatedly
                // adding 0.025 leaves a small floating-point error.
                for (double hef = 0.075; hef <= hefMax + 1e-9; hef += 0.025)
                    candidatos.Add(Chumbador.Pino(d, hef));
            }
        }
        else if (ch.BarraSoldada)
        {
            // Barra roscada sobre o inserto. Hef: de 8 diâmetros (no mínimo 100 mm) até o que entra na
            // espessura.
            double espessura = modelo.Concreto.Espessura;
            foreach (double d in Chumbador.DiametrosDaBarraSoldada)
            {
                double hefMax = Math.Min(1.5, espessura - modelo.CobrimentoDaPonta);
                // Rounds 8·d up to the next 25 mm, with a minimum of 100 mm. For d = 16 mm:
                // 8·0.016 / 0.025 = 5.12, which rounds up to 6, giving 0.150 m. The -1e-9 stops
                // exact multiples from rounding up a step, so d = 25 mm gives 0.200 m. If hefMin
                // is above hefMax, that diameter adds no candidates.
                double hefMin = Math.Max(0.1, Math.Ceiling(8d * d / 0.025 - 1e-9) * 0.025);
                for (double hef = hefMin; hef <= hefMax + 1e-9; hef += 0.025)
                    candidatos.Add(Chumbador.BarraDoInserto(d, hef));
            }
        }
        else
        {
            // Genéricos: cada diâmetro comercial, com Hef de 8 diâmetros (no mínimo 100 mm) em passos de 25 mm
            // até o que cabe na espessura, descontada a cabeça.
            double espessura = modelo.Concreto.Espessura;
            foreach (double d in Chumbador.DiametrosComerciais)
            {
                (_, double espessuraArruela) = Chumbador.ArruelaPadrao(d);
                // Only the headed bolt loses washer thickness from the usable depth. Hooked bars
                // use the full thickness.
                double cabeca = ch.Tipo == TipoDeChumbador.MoldadoComCabeca ? espessuraArruela : 0;
                double hefMax = Math.Min(1.5, espessura - cabeca - modelo.CobrimentoDaPonta);
                double hefMin = Math.Max(0.1, Math.Ceiling(8d * d / 0.025 - 1e-9) * 0.025);
                for (double hef = hefMin; hef <= hefMax + 1e-9; hef += 0.025)
                    candidatos.Add(ch.Tipo == TipoDeChumbador.MoldadoComCabeca
                        ? Chumbador.ComCabeca(d, ch.Aco ?? AcoDoChumbador.A36, hef, ch.Cabeca,
                            ch.Cabeca == CabecaDoChumbador.PlacaQuadrada ? Math.Max(ch.MedidaDaCabeca, 3d * d) : 0,
                            ch.Cabeca == CabecaDoChumbador.PlacaQuadrada ? Math.Max(ch.EspessuraDaCabeca, espessuraArruela) : 0)
                        : Chumbador.ComGancho(d, ch.Aco ?? AcoDoChumbador.A36, hef, ch.BarraNervurada));
            }
        }

        // If nothing could be generated, the anchor the user entered is checked as it stands, and
        // that counts as one attempt.
        if (candidatos.Count == 0)
        {
            AncoragemVerificada deste = VerificacaoDaAncoragem.Verificar(modelo);
            return new AncoragemDimensionada(deste, deste.Passa, 1, "Não há outro chumbador para tentar: ficou o informado.");
        }

        AncoragemVerificada? melhor = null;
        int tentativas = 0;
        foreach (Chumbador c in candidatos)
        {
            tentativas++;
            AncoragemVerificada v = VerificacaoDaAncoragem.Verificar(modelo with { Chumbador = c });
            // The plate does not take part in this test. A plate failure is handled afterwards by
            // thickening the plate, so it never rejects an anchor.
            if (ConcretoEAcoPassam(v))
            {
                AncoragemVerificada aSer = ComChapaQuePassa(v);
                return new AncoragemDimensionada(aSer, aSer.Passa,
                    tentativas,
                    aSer.Passa
                        ? $"{c.Nome} — passa em todos os modos ({aSer.Aproveitamento:P0} no que manda)."
                        : c.Nome + " — os chumbadores passam, mas a chapa não: " + aSer.Critico?.V.Nome + ".");
            }
            // If no candidate passes, the one kept is the one with the lowest governing
            // utilisation.
            if (melhor is null || v.Aproveitamento < melhor.Aproveitamento)
                melhor = v;
        }
        // This line is reached only when candidatos is not empty, so melhor was assigned at least
        // once.
        return new AncoragemDimensionada(melhor!, false, tentativas,
            $"Nenhum chumbador {(ch.PosInstalado ? "da linha " + ch.Produto?.Linha : "do comércio")} passa. O menos "
            + $"carregado ficou com {melhor!.Aproveitamento:P0} em \"{melhor.Critico?.V.Nome}\" — aumente o bloco, afaste "
            + "da borda, ponha armadura de suspensão ou mude o tipo de chumbador.");
    }

    // ---------------------------------------------------------------- as duas faixas da decisão ---- //
    // Chumbador e concreto: tentar um a um enquanto estes dois não passam. Passam os dois, fica o primeiro
    // da lista. Se nenhum passa, fica o menos carregado, que é o mais perto de passar.
    private static bool ConcretoEAcoPassam(AncoragemVerificada v) =>
        v.Modos.Where(m => m.Familia != FamiliaDoModo.Chapa).All(m => m.V.Passa);

    // E a chapa? Ela não decide entre chumbadores — o primeiro que passa já foi escolhido —, mas se só ela
    // falha, vale aumentar a espessura dela em vez de dar o modelo por perdido.
    private static AncoragemVerificada ComChapaQuePassa(AncoragemVerificada v)
    {
        if (v.Passa) return v;

        AncoragemVerificada melhor = v;
        // Tries the commercial plate thicknesses above the current one, in list order. The 1e-9
        // allowance skips the thickness already in use.
        foreach (double e in ElementosDeLigacao.EspessurasComerciais.Where(t => t > v.Ligacao.Chapa.Espessura + 1e-9))
        {
            AncoragemVerificada testada = VerificacaoDaAncoragem.Verificar(v.Ligacao with { Chapa = v.Ligacao.Chapa with { Espessura = e } });
            if (testada.Passa) return testada;
            // A thicker plate changes the anchor and concrete checks. Once those fail, thickening
            // further no longer helps, so the last plate-only failure is kept.
            if (!ConcretoEAcoPassam(testada)) return melhor; // aqui o problema já não é a chapa
            melhor = testada;
        }
        return melhor;
    }
}
