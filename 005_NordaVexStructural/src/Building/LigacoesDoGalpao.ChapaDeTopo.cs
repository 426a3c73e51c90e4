using NordaVex.Core.Geometry;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// Ligações do galpão: a solda de um perfil em volta de uma chapa e a chapa de topo do banzo
/// presa à mesa do pilar. É por `Quantidade` das ligações que se conta o aço — por isso elas têm
/// de sair completas.
/// </summary>
public static partial class LigacoesDoGalpao
{
    // Solda de um perfil em volta de uma chapa: 2 mesas de largura c-tw (2 cordões cada) + 2 almas de
    // altura b-2tf. Filete contínuo em volta; se não couber, penetração total nas mesas. Com os momentos
    // dos dois eixos, cada um vai, na penetração total, contra o Mpl,Rd do seu eixo
    private static void SoldaDoPerfil(string nome, SteelProfile perfil, List<(double N, double V, double M)> esforcos, double tChapa, SteelGrade acoChapa,
        OpcoesDasLigacoes o, ResultadoDaVerificacao r, LigacaoProjetada lig, List<(double Mz, double My)>? momentos = null)
    {
        double b = perfil.P.Altura, c = perfil.P.Largura;
        double tf = perfil.I?.Tf ?? EspessuraDaPeca(perfil), tw = perfil.I?.Tw ?? EspessuraDaPeca(perfil);
        // The flange length is 2·(2c − tw), so c = 0.100 and tw = 0.006 give 0.388 m. The web runs
        // never drop below Folga, which keeps the shear division below away from zero.
        double lMesas = 2 * (2 * c - tw), lAlma = 2 * Math.Max(b - 2 * tf, Folga), comprimento = lMesas + lAlma;
        // The flange runs are treated as lines at d/2 and the two web runs as lines of height b −
        // 2tf. Dividing by d/2 gives the weld section modulus per unit thickness.
        double iw = lMesas * (b / 2) * (b / 2) + 2 * Math.Pow(Math.Max(b - 2 * tf, Folga), 3) / 12d, ww = iw / (b / 2);
        // With no load cases the force is 0, so the smallest leg passes.
        double forca = esforcos.Select(x =>
        {
            // Axial force and moment are spread over the whole weld, while shear is carried by the
            // web runs alone.
            double normal = Math.Abs(x.N) / comprimento + Math.Abs(x.M) / ww, corte = Math.Abs(x.V) / lAlma;
            return Math.Sqrt(normal * normal + corte * corte);
        }).DefaultIfEmpty(0d).Max();
        // A solda casa a perna com a peça mais fina e resiste pelo material mais fraco
        var material = MaisFraco(perfil.Aco, acoChapa);
        double perna = ElementosDeLigacao.PernaMinima(Math.Min(tf, tChapa));
        // A perna cresce dentro do que cabe; se nem a maior resistir, a junta é de penetração total
        double maximo = Math.Min(0.75 * tf, ElementosDeLigacao.PernaMaxima(tf));
        double resistente = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, material).PorMetro;
        // The leg grows in 1 mm steps up to the maximum. The 1e-9 tolerance stops floating-point
        // drift from skipping the last allowed step.
        while (resistente < forca && perna + 0.001 <= maximo + 1e-9) { perna += 0.001; resistente = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, material).PorMetro; }
        if (resistente >= forca)
        {
            // The lambda reads this copy when the memo is built later.
            double porAqui = perna;
            r.Acrescentar(nome, "NBR 8800:2008, 6.2.5", forca, resistente, "kN/m",
                $"filete {Mm(perna)} em volta do perfil (mesas {Mm(lMesas)}, alma {Mm(lAlma)}); σ = N/ΣL + M/W, a alma no cortante",
                () => new MemoriaDeCalculo().Passo("W", "Σ cordões das mesas·(d/2)² + alma, ÷ d/2", "", MemoriaDeCalculo.G(ww) + " m").Passo("f", "√((N/ΣL + M/W)² + (V/L_alma)²), a pior combinação", "", MemoriaDeCalculo.G(forca) + " kN/m").Passo("fw,Rd", "0,60·(0,707·dw)·fw/γw2 e 0,60·dw·fu/γa2, o menor", $"dw = {MemoriaDeCalculo.N(porAqui * 1000, 1)} mm", MemoriaDeCalculo.G(resistente) + " kN/m").Passos);

            // O filete em volta percorre o perímetro todo
            lig.Soldas.Add(new SoldaDaLigacao(nome.Replace("Solda d", "D").Replace("Solda ", ""), perna, comprimento));
            return;
        }

        // Penetração total nas mesas: a solda resiste como o perfil
        double nRd = perfil.P.A * perfil.Aco.Fy / 1.1, mRd = Math.Max(perfil.P.Zx, perfil.P.Wx) * perfil.Aco.Fy / 1.1;
        double mRdY = Math.Max(perfil.P.Zy, perfil.P.Wy) * perfil.Aco.Fy / 1.1;
        // This is an interaction ratio for the worst case, checked against a capacity of 1.
        double usoDeCalculo = esforcos.Select((x, i) => Math.Abs(x.N) / nRd + (momentos is null ? Math.Abs(x.M) / mRd
            : Math.Abs(momentos[i].Mz) / mRd + Math.Abs(momentos[i].My) / mRdY)).DefaultIfEmpty(0d).Max();
        r.Acrescentar(nome + " (penetração total nas mesas)", "NBR 8800:2008, Tabela 8 e 5.5",
            usoDeCalculo, 1d, "—", $"o filete passaria de {Mm(maximo)}: penetração total nas mesas e filete {Mm(ElementosDeLigacao.PernaMinima(Math.Min(tw, tChapa)))} " + "na alma — a solda resiste como o perfil; "
            + (momentos is null ? "N/NRd + M/Mpl,Rd" : "N/NRd + Mx/Mpl,x,Rd + My/Mpl,y,Rd"));
        // In the full-penetration case the flange weld size is tf itself, over both flange widths.
        lig.Soldas.Add(new SoldaDaLigacao("Mesas (penetração total)", tf, 2 * c));
        lig.Soldas.Add(new SoldaDaLigacao("Alma", ElementosDeLigacao.PernaMinima(Math.Min(tw, tChapa)), lAlma));
    }

    /// <summary>
    /// Chapa de topo do banzo presa à mesa do pilar por quatro parafusos, uma linha de cada lado do
    /// banzo: tração com alavanca e cortante nos parafusos, espessura da chapa e da mesa do pilar
    /// (com contrachapa se faltar) e o filete do banzo em volta, na chapa.
    /// </summary>
    internal static LigacaoProjetada ChapaDeTopoDoBanzo(string nome, SteelProfile banzo, List<(double N, double V, double M)> esforcos, OpcoesDasLigacoes o, SteelProfile pilar, bool comMomento = false, TipoDeLigacao tipo = TipoDeLigacao.BanzoNoPilar, bool banzoGirado = false)
    {
        var acoChapa = o.AcoDasChapas;
        double largura = banzoGirado ? banzo.P.Altura : banzo.P.Largura;
        double hb = banzoGirado ? banzo.P.Largura : banzo.P.Altura;
        var d = new ResultadoDaVerificacao { Peca = nome, Perfil = banzo.Nome };
        // Steel is counted by Quantidade, so every connection built here leaves as a single
        // complete unit.
        var lig = new LigacaoProjetada { Nome = nome, Tipo = tipo, Quantidade = 1, Verificacao = d };
        // Only tension counts here. Compression is taken separately, as maiorHorizontal, and enters only the
        // weld check.
        double forca = esforcos.Select(x => Math.Max(0d, x.N)).DefaultIfEmpty(0d).Max();

        double maiorHorizontal = esforcos.Select(x => Math.Max(0d, -x.N)).DefaultIfEmpty(0d).Max();
        double maiorVertical = esforcos.Select(x => Math.Abs(x.V)).DefaultIfEmpty(0d).Max();
        // A primeira bitola (do catálogo, ou só a escolhida) que resiste à tração com alavanca
        // combinada ao cortante; se nenhuma resistir, fica a última
        IReadOnlyList<BitolaDeParafuso> bitolas = o.Bitola is null ? BitolaDeParafuso.Catalogo : [o.Bitola];
        // The loop stops at the first size that passes. If none passes, the value left is the last
        // size in the list.
        BitolaDeParafuso bitola = bitolas.Last();
        double borda = 0, afastamento = 0, gabarito = 0, larguraDaChapa = 0, tracao = 0, cortante = 0;
        foreach (var b0 in bitolas)
        {
            double db = b0.Diametro;
            borda = ElementosDeLigacao.DistanciaABordaPadrao(db);
            // The end distance is never smaller than the distance from the bolt to the chord face.
            afastamento = Acima(db + 0.015, 0.005); borda = Math.Max(borda, afastamento);
            gabarito = Acima(Math.Max(largura + Folga, ElementosDeLigacao.EspacamentoPadrao(db)), 0.010);
            larguraDaChapa = gabarito + 2 * borda;
            tracao = TracaoPorParafuso(esforcos, comMomento, hb, afastamento);
            // Shear is split equally among the four bolts.
            cortante = maiorVertical / 4;
            bitola = b0;
            // The 0.67 factor is the 33% reduction for prying reported in the bolt tension check.
            double tracaoRd = 0.67 * Nbr8800Connections.TracaoDoParafuso(db, o.Classe);
            double cortanteRd = Nbr8800Connections.CisalhamentoDoParafuso(db, o.Classe, true, 1);
            if (Math.Pow(tracao / tracaoRd, 2) + Math.Pow(cortante / cortanteRd, 2) <= 1d)
                break;
        }
        double diametro = bitola.Diametro;
        double furo = ElementosDeLigacao.FuroPadrao(diametro);
        double tracaoResistente = 0.67 * Nbr8800Connections.TracaoDoParafuso(diametro, o.Classe);
        double cortanteResistente = Nbr8800Connections.CisalhamentoDoParafuso(diametro, o.Classe, true, 1);
        // A alavanca: b do parafuso à face do banzo e p a largura que cada parafuso governa
        double bAlavanca = afastamento;
        double pAlavanca = ElementosDeLigacao.LarguraDeInfluencia(borda, gabarito / 2, bAlavanca, diametro);
        double tNecessaria = ElementosDeLigacao.EspessuraContraAlavanca(tracao, bAlavanca, pAlavanca, acoChapa);
        // The plate is never thinner than 9.5 mm before rounding to a commercial thickness.
        double tChapa = ElementosDeLigacao.EspessuraComercial(Math.Max(tNecessaria, 0.0095));
        double altura = hb + 2 * (afastamento + borda);
        d.Acrescentar("Tração no parafuso (com alavanca)", "NBR 8800:2008, 6.3.3.1 e 6.3.5.2-a",
            tracao, tracaoResistente, "kN", $"4 × ø{bitola.Nome} {o.Classe.Nome}; " + (comMomento ? "Nt/4 + M/(2·(h + 2·pf))" : "Nt/4") + ", tração resistente reduzida em 33%");
        d.Acrescentar("Tração + cisalhamento", "NBR 8800:2008, 6.3.3.4",
            Math.Pow(tracao / tracaoResistente, 2) + Math.Pow(cortante / cortanteResistente, 2), 1d, "—",
            "a pior combinação de tração com o maior cortante");
        d.Acrescentar("Espessura da chapa de topo (alavanca)", "NBR 8800:2008, 6.3.5.2-a",
            tNecessaria, tChapa, "m", $"b = {Mm(bAlavanca)}, p = {Mm(pAlavanca)}; adotada {Mm(tChapa)}");

        // A mesa do pilar também sofre a alavanca; o que faltar vem de uma contrachapa
        double mesaDoPilar = pilar.I?.Tf ?? EspessuraDaPeca(pilar);
        double mesaNecessaria = ElementosDeLigacao.EspessuraContraAlavanca(tracao, Math.Max(gabarito / 2 - (pilar.I?.Tw ?? 0.006) / 2 - 0.008, 0.01), pAlavanca, pilar.Aco);
        // The flange and the backing plate are combined as √(tf² + tc²), so only the square-root
        // difference is added. For example, 20 mm needed against a 16 mm flange gives √(400 − 256)
        // = 12 mm before rounding to a commercial size.
        double contrachapa = mesaDoPilar >= mesaNecessaria ? 0d : ElementosDeLigacao.EspessuraComercial(Math.Sqrt(mesaNecessaria * mesaNecessaria - mesaDoPilar * mesaDoPilar));
        d.Acrescentar("Mesa do pilar (alavanca)", "NBR 8800:2008, 6.3.5.2-a",
            mesaNecessaria, Math.Sqrt(mesaDoPilar * mesaDoPilar + contrachapa * contrachapa), "m", contrachapa > 0 ? "contrachapa de " + Mm(contrachapa) : "mesa de " + Mm(mesaDoPilar));

        // O banzo é soldado na chapa pelo perímetro
        double perimetro = 2 * (largura + hb);
        double perna = ElementosDeLigacao.PernaAdotada(Math.Min(EspessuraDaPeca(banzo), tChapa), EspessuraDaPeca(banzo));
        double porMetro = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, MaisFraco(banzo.Aco, acoChapa)).PorMetro;
        double momento = comMomento ? esforcos.Select(x => Math.Abs(x.M)).DefaultIfEmpty(0d).Max() : 0d;
        d.Acrescentar("Solda do banzo na chapa", "NBR 8800:2008, 6.2.5",
            Math.Max(forca, maiorHorizontal) + maiorVertical + 2 * momento / hb, porMetro * perimetro, "kN",
            $"filete {Mm(perna)} em volta do {(comMomento ? "perfil" : "banzo")} ({Mm(perimetro)})" + (comMomento ? "; o momento como binário nas faces, 2·M/h somado à força" : ""));

        lig.Chapas.Add(new ChapaDaLigacao("Chapa de topo do banzo", tChapa, DesenhoDaLigacao.Retangulo(-larguraDaChapa / 2, -altura / 2, larguraDaChapa / 2, altura / 2), 1));
        if (contrachapa > 0)
            lig.Chapas.Add(new ChapaDaLigacao("Contrachapa da mesa do pilar", contrachapa, DesenhoDaLigacao.Retangulo(-larguraDaChapa / 2, -altura / 2, larguraDaChapa / 2, altura / 2), 1));
        lig.Parafusos.Add(new ParafusosDaLigacao(o.Classe, diametro, ElementosDeLigacao.ComprimentoDoParafuso(diametro, tChapa + mesaDoPilar + contrachapa), 4, bitola.Nome));
        lig.Soldas.Add(new SoldaDaLigacao("Banzo na chapa", perna, perimetro));
        lig.Resumo = $"chapa de topo {tChapa * 1000:0.##} × {larguraDaChapa * 1000:0} × {altura * 1000:0}; 4 parafusos ø{bitola.Nome}";

        // Desenho: a chapa, o banzo saindo dela, a mesa do pilar atrás, os furos e a solda
        var desenho = lig.Desenho;
        desenho.Chapas.Add(DesenhoDaLigacao.Retangulo(0, -altura / 2, tChapa, altura / 2));
        desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(tChapa, -hb / 2, tChapa + 0.4, hb / 2));
        // The column flange is drawn 1 mm behind the plate and 0.1 m past it at each end.
        desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(-mesaDoPilar - 0.001, -altura / 2 - 0.1, -0.001, altura / 2 + 0.1));
        foreach (double yFuro in new[] { -hb / 2 - afastamento, hb / 2 + afastamento })
            desenho.Furos.Add((new Point2(tChapa / 2, yFuro), furo));
        desenho.Soldas.Add((new Point2(tChapa, -hb / 2), new Point2(tChapa, hb / 2)));
        desenho.Eixos.Add((new Point2(-0.15, 0), new Point2(tChapa + 0.45, 0)));
        desenho.Textos.Add((new Point2(tChapa + 0.05, hb / 2 + 0.03), banzo.Nome));
        desenho.Cotas.Add(new CotaDoDetalhe(new Point2(0, -altura / 2), new Point2(0, altura / 2), -0.05, ""));
        return lig;
    }

    /// <summary>
    /// Below 4 diameters this returns zero. From 4 to 7 it rises linearly in three pieces: 4 gives
    /// 0.70, 5 gives 0.75, 6 gives 0.80 and 7 gives 0.90. Past 7 it jumps straight to 1. For
    /// example, 6.5 diameters gives 0.8 + 0.5·0.1 = 0.85.
    /// </summary>
    public static double GamaM1(double emDiametros) =>
        emDiametros > 7 ? 1d
        : emDiametros >= 6 ? 0.8 + (emDiametros - 6) * 0.1
        : emDiametros >= 5 ? 0.75 + (emDiametros - 5) * 0.05
        : emDiametros >= 4 ? 0.7 + (emDiametros - 4) * 0.05
        : 0d;

    /// <summary>
    /// Below 4 diameters this returns zero, 4 diameters gives 0.70, and it climbs by Folga per
    /// diameter. Anything above 14 diameters returns 1.
    /// </summary>
    public static double GamaM2(double emDiametros) =>
        emDiametros > 14 ? 1d
        : emDiametros >= 4 ? 0.7 + (emDiametros - 4) * Folga
        : 0d;
}
