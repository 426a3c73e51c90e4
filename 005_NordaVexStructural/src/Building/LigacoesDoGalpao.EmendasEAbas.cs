using NordaVex.Core.Geometry;
using NordaVex.Structural.Sections;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Connections;

namespace NordaVex.Structural.Building;

/// <summary>
/// O detalhe das ligações do galpão: as chapas, os parafusos, as soldas e o desenho de cada
/// uma, com a verificação pela NBR 8800:2008.
/// </summary>
public static partial class LigacoesDoGalpao
{
    /// <summary>
    /// A emenda de uma peça: na fábrica, de solda de penetração total; a de transporte,
    /// parafusada com talas ou, com a união soldada, soldada na obra.
    /// </summary>
    /// <remarks>
    /// A solda de penetração total resiste como o metal-base, então a emenda soldada vale o
    /// perfil. A emenda soldada na obra leva a ressalva de soldador e de inspeção.
    /// </remarks>
    internal static LigacaoProjetada EmendaDePeca(SteelProfile perfil, string grupo, bool deTransporte,
        List<(double Nt, double Vy, double Mz)> esforcos, OpcoesDasLigacoes o, string? nomeDado = null)
    {
        double tm = EspessuraDaPeca(perfil);
        // d is the largest tension (positive Nt) and dt the largest compression magnitude over all
        // load cases. An empty list gives 0 for both, so f is 0.
        double d = esforcos.Select(x => Math.Max(0d, x.Nt)).DefaultIfEmpty(0d).Max();
        double dt = esforcos.Select(x => Math.Max(0d, -x.Nt)).DefaultIfEmpty(0d).Max();
        // One bolt group carries both senses, so it is sized for the larger of the two.
        double f = Math.Max(d, dt);
        // Only a transport splice with a welded union is welded in the field. A shop splice is
        // always welded; a transport splice otherwise takes bolted splice plates.
        bool deCampo = deTransporte && o.Uniao == UniaoDasPecas.Soldada;
        string nome = nomeDado ?? $"Emenda do {grupo.ToLowerInvariant()} ({(deTransporte ? deCampo ? "de transporte, soldada na obra" : "de transporte" : "na fábrica")})";
        var ver = new ResultadoDaVerificacao { Peca = nome, Perfil = perfil.Nome };
        var lig = new LigacaoProjetada { Nome = nome, Tipo = TipoDeLigacao.EmendaDoBanzo, Quantidade = 1, Verificacao = ver };
        double ix = FaceNaChapa(perfil);
        int pecas = perfil.Pecas;
        // Shop splices and field-welded splices both take the full-penetration weld path and
        // return here. Only bolted transport splices go on to the splice-plate design.
        if (!deTransporte || deCampo)
        {
            if (deCampo)
            {
                ver.Avisos.Add("Emenda soldada na obra: a solda de penetração total pede soldador qualificado e inspeção (ensaio visual e, nos banzos tracionados, ultrassom ou líquido penetrante).");
            }
            // The resistance is the lesser of gross-area yield (÷1.1) and gross-area fracture
            // (÷1.35), the same as the member itself.
            ver.Acrescentar("Solda de penetração total", "NBR 8800:2008, 6.2.5.1 e Tabela 8",
                f, Math.Min(perfil.P.A * perfil.Aco.Fy / 1.1, perfil.P.A * perfil.Aco.Fu / 1.35),
                "kN", "a solda de penetração total resiste como o metal-base: a emenda vale o perfil");
            // The weld length is pecas × (height + width) of the section, counted once per piece.
            lig.Soldas.Add(new SoldaDaLigacao("Penetração total", tm, pecas * (perfil.P.Altura + perfil.P.Largura)));
            lig.Resumo = deCampo ? "solda de penetração total na obra" : "solda de penetração total";
            var desenho = lig.Desenho;
            desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(-0.3, -perfil.P.Altura / 2, -0.001, perfil.P.Altura / 2));  // parte de uma junta
            desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(0.001, -perfil.P.Altura / 2, 0.3, perfil.P.Altura / 2));    // e a outra
            desenho.Soldas.Add((new Point2(0, -perfil.P.Altura / 2), new Point2(0, perfil.P.Altura / 2)));             // o cordão de topo
            desenho.Eixos.Add((new Point2(-0.35, 0), new Point2(0.35, 0)));
            desenho.Textos.Add((new Point2(-0.3, perfil.P.Altura / 2 + 0.03), grupo + " " + perfil.Nome));
            return lig;
        }
        SteelGrade acoChapa = o.AcoDasChapas;
        BitolaDeParafuso? escolhida = o.Bitola;
        // With no gauge chosen, every catalogue gauge from P16 up is tried in catalogue order. The
        // 1e-9 keeps P16 itself despite rounding.
        IEnumerable<BitolaDeParafuso> candidatas = escolhida is null
            ? BitolaDeParafuso.Catalogo.Where(b => b.Diametro >= BitolaDeParafuso.P16.Diametro - 1e-9)
            : [escolhida];
        BitolaDeParafuso bitola = BitolaDeParafuso.P16;
        double db = 0d, q = 0d, dh = 0d, de = 0, sp = 0, ro = 0, tala = 0, fv = 0;
        int linhas = 1;
        // A resistência dos parafusos de um lado: cisalhamento e pressão de contato na tala e na peça.
        double Contato(double lf) => Math.Min(Nbr8800Connections.PressaoDeContato(db, tala, lf, acoChapa),
                                              Nbr8800Connections.PressaoDeContato(db, tm, lf, perfil.Aco));
        // Per line and per piece, the end bolt is limited by bearing over the edge clearance (de −
        // dh/2) and each inner bolt by the clear spacing (sp − dh). cb / linhas is integer
        // division. For example, cb = 6 with 2 lines gives 3 bolts per line: 1 end bolt and 2
        // inner ones.
        double Resistencia(int cb) => pecas * linhas * (Math.Min(fv, Contato(de - dh / 2))
                                                        + (cb / linhas - 1) * Math.Min(fv, Contato(sp - dh)));
        int cx = 1;
        foreach (var cand in candidatas)
        {
            bitola = cand;
            db = cand.Diametro;
            q = ElementosDeLigacao.FuroNaAreaLiquida(db); dh = ElementosDeLigacao.FuroPadrao(db);
            de = ElementosDeLigacao.DistanciaABordaPadrao(db); sp = ElementosDeLigacao.EspacamentoPadrao(db);
            // Two lines need the face to hold an edge distance on each side plus one spacing, 2·de
            // + sp.
            linhas = ix >= 2 * de + sp ? 2 : 1;                     // duas linhas quando a face comporta
            // The plate is at least the face width. For one line it is 2·de; for two lines it is
            // 4·de − (2·de − sp) = 2·de + sp.
            ro = Math.Max(ix, linhas * 2 * de - (linhas - 1) * (2 * de - sp));
            // The starting thickness is the member thickness or the thickness at which the plate's
            // gross yield over width ro carries f, whichever is larger.
            tala = ElementosDeLigacao.EspessuraComercial(Math.Max(tm, f / pecas / (ro * acoChapa.Fy / 1.1)));
            fv = Nbr8800Connections.CisalhamentoDoParafuso(db, o.Classe, true);
            int rep = 8;
            // At most 8 bolts per line are tried. If none is enough, cx stays at 8·linhas and the
            // check reports the shortfall.
            for (int n = 1; n <= rep; n++)
            {
                cx = n * linhas;
                if (Resistencia(cx) >= f) break;
            }
            // The first gauge that carries f wins. Otherwise the last gauge tried is kept with the
            // largest count.
            if (Resistencia(cx) >= f) break;
        }
        int tx = cx / linhas;
        // A tala engrossa até vencer a tração, a compressão e o rasgamento.
        int re = 8;
        // The plate is thickened by at most 8 commercial steps. If it still fails, the checks
        // below show the shortfall rather than throwing.
        for (int n = 0; n < re; n++)
        {
            double liq = (ro - linhas * q) * tala;
            double tr_ = pecas * ElementosDeLigacao.TracaoNaChapa(ro * tala, liq, acoChapa, emendaParafusada: true);
            double co = pecas * ElementosDeLigacao.CompressaoNaChapa(ro * tala, tala, 0.65 * (2 * de + 0.01), acoChapa).Item1;
            // Block shear: two shear planes along the bolt rows, each de + (tx − 1)·sp long. The
            // net area removes tx − 0.5 holes per plane. The tension area exists only between two
            // lines.
            double p_ = 2 * (de + (tx - 1) * sp) * tala;
            double r_ = p_ - 2 * (tx - 0.5) * q * tala;
            double v_ = linhas > 1 ? (sp - q) * tala : 0;
            double ra = pecas * ElementosDeLigacao.Rasgamento(p_, r_, v_, acoChapa, 1.0);
            // Tension is checked against d and compression against dt separately; only block shear
            // takes f.
            if (tr_ >= d && co >= dt && ra >= f) break;
            tala = ElementosDeLigacao.EspessuraComercial(tala + 0.001);
        }
        // The plate spans both sides: 2·de + (tx − 1)·sp per side, plus a 10 mm gap between the
        // member ends. The drawing offsets each hole by 0.005 to match that gap.
        double L = 2 * (2 * de + (tx - 1) * sp) + 0.01;
        double Vg = (ro - linhas * q) * tala;

        ver.Acrescentar("Parafusos de cada lado", Nbr8800Connections.ItemDoCisalhamento(o.Classe) + " e 6.3.3.3",
            f, Resistencia(cx), "kN",
            $"{cx} × ø{bitola.Nome} {o.Classe.Nome} por peça e lado, em {linhas} linha(s); e = {Mm(de)}, s = {Mm(sp)}");
        if (d > 1e-9)
        {
            ver.Acrescentar("Tala tracionada", "NBR 8800:2008, 6.5.3", d,
                pecas * ElementosDeLigacao.TracaoNaChapa(ro * tala, Vg, acoChapa, emendaParafusada: true), "kN",
                $"{pecas} tala(s) {Mm(tala)} × {Mm(ro)}; Ae = An ≤ 0,85·Ag (emenda parafusada)");
        }
        if (dt > 1e-9)
        {
            var (Nct, rc, _) = ElementosDeLigacao.CompressaoNaChapa(ro * tala, tala, 0.65 * (2 * de + 0.01), acoChapa);
            ver.Acrescentar("Tala comprimida", "NBR 8800:2008, 6.5.4", dt,
                pecas * Nct, "kN", $"KL/r = {rc:0.#} (K = 0,65 entre os parafusos)");
        }
        // These are the same block-shear areas as in the loop, recomputed with the final thickness
        // so the reported value matches the one that stopped the loop.
        double p = 2 * (de + (tx - 1) * sp) * tala;
        double vg_ = p - 2 * (tx - 0.5) * q * tala;
        double ve = linhas > 1 ? (sp - q) * tala : 0;
        ver.Acrescentar("Rasgamento da tala", "NBR 8800:2008, 6.5.6", f,
            pecas * ElementosDeLigacao.Rasgamento(p, vg_, ve, acoChapa, 1.0), "kN",
            linhas > 1 ? "bloco entre as duas linhas de furos (Cts = 1,0)" : "duas linhas de cisalhamento pelos furos");

        var shape = DesenhoDaLigacao.Retangulo(-L / 2, -ro / 2, L / 2, ro / 2);
        lig.Chapas.Add(new ChapaDaLigacao("Tala", tala, shape, pecas));
        double pega = tala + tm;
        // cx counts bolts on one side of one piece, so the total is doubled for both sides and
        // multiplied by pecas.
        lig.Parafusos.Add(new ParafusosDaLigacao(o.Classe, db, ElementosDeLigacao.ComprimentoDoParafuso(db, pega), 2 * cx * pecas, bitola.Nome));
        lig.Resumo = $"{pecas} tala(s) {tala * 1000:0.##} × {ro * 1000:0} × {L * 1000:0}; {2 * cx * pecas} parafusos ø{bitola.Nome}";
        var de_ = lig.Desenho;          // No desenho: a barra e as talas de cada lado
        de_.Pecas.Add(DesenhoDaLigacao.Retangulo(-L / 2 - 0.15, -ix / 2, -0.005, ix / 2));
        de_.Pecas.Add(DesenhoDaLigacao.Retangulo(0.005, -ix / 2, L / 2 + 0.15, ix / 2));
        de_.Chapas.Add(shape);
        for (int s = -1; s <= 1; s += 2)
            for (int n = 0; n < tx; n++)
                for (int j = 0; j < linhas; j++)
                {
                    // Two lines sit at ±sp/2 about the axis, and one line sits on it.
                    double x = s * (0.005 + de + n * sp), y = linhas == 1 ? 0 : (j == 0 ? -sp / 2 : sp / 2);
                    de_.Furos.Add((new Point2(x, y), dh));
                }
        de_.Eixos.Add((new Point2(-L / 2 - 0.2, 0), new Point2(L / 2 + 0.2, 0)));
        de_.Cotas.Add(new CotaDoDetalhe(new Point2(-L / 2, ro / 2), new Point2(L / 2, ro / 2), 0.03, ""));
        de_.Textos.Add((new Point2(-L / 2 - 0.15, ix / 2 + 0.03), grupo + " " + perfil.Nome));
        return lig;
    }

    /// <summary>
    /// O apoio da terça no banzo: uma aba dobrada que recebe a alma da terça pelos parafusos.
    /// </summary>
    private static LigacaoProjetada ApoioDaTerca(LigacoesDoGalpao.Entrada e, OpcoesDasLigacoes o)
    {
        var (rw, rf) = e.ReacaoDaTerca;
        return Aba("Apoio da terça no banzo", e.PerfilDaTerca, Math.Max(rw, rf), e.TangencialDaTerca,
            e.Modelo.NosDeTerca.Count * e.Projeto.NumeroDePorticos, o, TipoDeLigacao.Terca, "terça", "banzo");
    }

    /// <summary>
    /// A aba dobrada que recebe uma peça apoiada (a terça) e é soldada na peça que a recebe
    /// (o banzo): os parafusos levam a resultante da reação com a componente ao longo da
    /// água, a flexão da aba fora do plano engrossa a chapa até o esforço caber no momento
    /// plástico, e os dois cordões de filete ligam a aba à peça que a recebe.
    /// <paramref name="tipo"/>, <paramref name="peca"/> e <paramref name="recebe"/> trocam a
    /// peça apoiada e a que a recebe na verificação e no desenho.
    /// </summary>
    internal static LigacaoProjetada Aba(
        string nome, SteelProfile terca, double perpendicular, double tangencial, int quantidade,
        OpcoesDasLigacoes o, TipoDeLigacao tipo, string peca, string recebe)
    {
        double hb = terca.P.Altura, tt = EspessuraDaPeca(terca);
        // The bolts take the vector sum of the reaction and the component along the slope.
        double r = Math.Sqrt(perpendicular * perpendicular + tangencial * tangencial);
        ClasseDeParafuso classe = ClasseDeParafuso.A307;
        BitolaDeParafuso bitola = BitolaDeParafuso.P12;
        SteelGrade acoAba = o.AcoDasChapas;
        double db = bitola.Diametro, dh = ElementosDeLigacao.FuroPadrao(db), ed = ElementosDeLigacao.DistanciaABordaPadrao(db);
        double P(ClasseDeParafuso c, double tf_, int n) => n * Math.Min(
            Nbr8800Connections.CisalhamentoDoParafuso(db, c, true),
            Math.Min(Nbr8800Connections.PressaoDeContato(db, tt, ed - dh / 2, terca.Aco),
                     Nbr8800Connections.PressaoDeContato(db, tf_, ed - dh / 2, acoAba)));
        // The bolt spacing is at least half the supported member's height, which spreads the bolts
        // over the web.
        double sp = Math.Max(ElementosDeLigacao.EspacamentoPadrao(db), hb / 2);
        double comprimentoAba = Acima(Math.Max(2 * ed + sp, hb * 0.75), 0.01);
        double tf = 0.0063;
        int fila = 2;
        // A307 is kept unless two bolts fail; only then is A325 used. The count goes from 2 to 4
        // and no further, so it can still fall short and the check will show it.
        if (P(classe, tf, fila) < r) classe = ClasseDeParafuso.A325;
        while (P(classe, tf, fila) < r && fila < 4) fila += 2;
        var ver = new ResultadoDaVerificacao { Peca = nome, Perfil = terca.Nome };
        ver.Acrescentar($"Parafusos da {peca}", Nbr8800Connections.ItemDoCisalhamento(classe) + " e 6.3.3.3",
            r, P(classe, tf, fila), "kN", $"{fila} × ø{bitola.Nome} {classe.Nome}; a resultante da reação ({perpendicular:0.##} kN) com a componente ao longo da água ({tangencial:0.##} kN); contato na alma da {peca} ({Mm(tt)})");
        if (tt < 0.003)
        {
            ver.Avisos.Add($"A alma da {peca} tem {Mm(tt)}: a pressão de contato em chapa fina é da NBR 14762, que este programa não confere — a conta usa a 6.3.3.3 da NBR 8800.");
        }
        double ad = ed + sp / 2 + 0.01;
        // a largura da aba: o braço da reação e a área à flexão
        double alarg = Acima(Math.Max(0.1, fila > 2 ? sp + 2 * ed : 0), 0.01);
        // The plastic moment of the plate out of plane is b·t²/4·Fy/1.1. The component along the
        // slope acts on the arm ad. The thickness rises by at most 4 commercial steps.
        for (int n = 0; n < 4 && tangencial * ad > alarg * tf * tf / 4 * acoAba.Fy / 1.1; n++)
            tf = ElementosDeLigacao.EspessuraComercial(tf + 0.001);
        double md = alarg * tf * tf / 4 * acoAba.Fy / 1.1;
        ver.Acrescentar("Flexão da aba", "NBR 8800:2008, 6.5 (aba em balanço fora do plano, momento plástico)",
            tangencial * ad, md, "kN·m", $"aba de {Mm(tf)} × {Mm(alarg)}; a componente ao longo da água no braço de {Mm(ad)}");

        // A aba na peça que a recebe: dois cordões de filete.
        double perna = ElementosDeLigacao.PernaAdotada(tf, tf);
        double cw = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, acoAba).Item1;
        double fAba = ElementosDeLigacao.ForcaNoCordao(perpendicular, tangencial, tangencial * ad, alarg, tf + perna);
        ver.Acrescentar($"Solda da aba no {recebe}", "NBR 8800:2008, 6.2.5", fAba, cw, "kN/m",
            $"dois cordões de {Mm(perna)} × {Mm(alarg)}");

        var lig = new LigacaoProjetada { Nome = nome, Tipo = tipo, Quantidade = quantidade, Verificacao = ver };
        var shape = DesenhoDaLigacao.Retangulo(0, 0, alarg, comprimentoAba);   // a aba plana: encostada na alma da peça apoiada, virada ao esquadro
        lig.Chapas.Add(new ChapaDaLigacao($"Aba da {peca} (cantoneira dobrada)", tf, DesenhoDaLigacao.Retangulo(0, 0, alarg, comprimentoAba + 0.05), 1));
        lig.Parafusos.Add(new ParafusosDaLigacao(classe, db, ElementosDeLigacao.ComprimentoDoParafuso(db, tf + tt), fila, bitola.Nome));
        lig.Soldas.Add(new SoldaDaLigacao($"Aba no {recebe}", perna, 2 * alarg));
        lig.Resumo = $"aba {tf * 1000:0.#} × {comprimentoAba * 1000:0} mm; {fila} parafusos ø{bitola.Nome} {classe.Nome}";
        var de = lig.Desenho;      // No desenho: a peça que a recebe, embaixo da aba
        de.Pecas.Add(DesenhoDaLigacao.Retangulo(-0.1, -0.05, alarg + 0.1, 0));
        de.Chapas.Add(shape);
        de.Pecas.Add(DesenhoDaLigacao.Retangulo(alarg + 0.001, 0, alarg + 0.001 + tt * 4, hb));  // e a alma da peça apoiada
        // fila is 2 or 4, so there are 1 or 2 columns of two holes each, stacked at ed and ed +
        // sp.
        int colunas = fila / 2;
        for (int n = 0; n < colunas; n++)
            for (int j = 0; j < 2; j++)
                de.Furos.Add((new Point2(alarg / 2 + (colunas == 2 ? (n == 0 ? -sp / 2 : sp / 2) : 0), ed + j * sp), dh));
        de.Soldas.Add((new Point2(0, 0), new Point2(alarg, 0)));
        de.Textos.Add((new Point2(alarg + Folga, hb + Folga), char.ToUpper(peca[0]) + peca[1..] + " " + terca.Nome));
        de.Textos.Add((new Point2(0, comprimentoAba + Folga), $"Aba {tf * 1000:0.#} mm"));
        de.Cotas.Add(new CotaDoDetalhe(new Point2(0, 0), new Point2(0, comprimentoAba), -0.03, ""));
        return lig;
    }

    /// <summary>
    /// A orelha do contraventamento: uma chapa soldada na peça, com um furo que recebe a
    /// ponta da barra do X, dimensionada pela resistência da barra à tração.
    /// </summary>
    public static LigacaoProjetada Contraventamento(string grupo, SteelProfile barra,
        int barras, OpcoesDasLigacoes o)
    {
        SteelGrade acoChapa = o.AcoDasChapas;
        double hl = barra.P.Altura;
        double area = barra.P.A;
        // A resistência da barra em tração é o que a orelha recebe da barra (NBR 8800:2008, 5.2).
        double Nbarra = Math.Min(area * barra.Aco.Fy / 1.1,
            0.75 * area * barra.Aco.Fu / 1.35);
        double dh = ElementosDeLigacao.FuroPadrao(hl);          // furo para a ponta da barra
        double D = 2.2 * hl;                   // diâmetro da arruela
        double ed = ElementosDeLigacao.DistanciaABordaPadrao(hl);
        double ad = Acima(Math.Max(2 * ed, D + Folga), 0.01);
        double e = ed + 0.01;                  // braço do furo até o traço da solda
        // The thickness solves Nbarra·e = ad·t²/4·Fy/1.1 for t at the starting width, with a 6.3
        // mm minimum. Widening ad afterwards only raises the bending resistance, so the thickness
        // is not recomputed.
        double tf = ElementosDeLigacao.EspessuraComercial(Math.Max(Math.Sqrt(4 * Nbarra * e * 1.1 / (ad * acoChapa.Fy)), 0.0063));
        double perna = ElementosDeLigacao.PernaAdotada(tf, tf);
        double cw = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, acoChapa).Item1;
        // A orelha alarga até os cordões levarem a força.
        double fAba = ElementosDeLigacao.ForcaNoCordao(0, Nbarra, Nbarra * e, ad, tf + perna);
        // The width grows in 10 mm steps up to 0.4 m. Beyond that, the weld check reports any
        // excess.
        while (fAba > cw && ad < 0.4) { ad += 0.01; fAba = ElementosDeLigacao.ForcaNoCordao(0, Nbarra, Nbarra * e, ad, tf + perna); }
        string nome = "Ponta do " + grupo.ToLowerInvariant();
        var ver = new ResultadoDaVerificacao { Peca = nome, Perfil = barra.Nome };
        ver.Acrescentar("Flexão da orelha", "NBR 8800:2008, 6.5 (balanço fora do plano, momento plástico)",
            Nbarra * e, ad * tf * tf / 4 * acoChapa.Fy / 1.1, "kN·m", $"a resistência da barra ({Nbarra:0.##} kN) no braço de {Mm(e)}; orelha {Mm(tf)} × {Mm(ad)}");
        ver.Acrescentar("Punção da arruela", "NBR 8800:2008, 6.5.5",
            Nbarra, ElementosDeLigacao.CisalhamentoNaChapa(Math.PI * D * tf, Math.PI * D * tf, acoChapa), "kN",
            "arruela de " + Mm(D) + ": área π·D·t");
        ver.Acrescentar("Solda da orelha", "NBR 8800:2008, 6.2.5", fAba, cw, "kN/m",
            "dois cordões de " + Mm(perna) + " × " + Mm(ad));
        ver.Avisos.Add("Furo de " + Mm(dh) + " na orelha; esticador no meio da barra para tensionar o X.");
        // Each bar has a clip at both ends, hence 2 × barras.
        LigacaoProjetada lig = new LigacaoProjetada { Nome = nome, Tipo = TipoDeLigacao.Contraventamento, Quantidade = 2 * barras, Verificacao = ver };
        // The height covers the hole's arm, half the washer and 10 mm, rounded up to the next 10
        // mm.
        double altura = Acima(e + D / 2 + 0.01, 0.01);
        var shape = DesenhoDaLigacao.Retangulo(-ad / 2, 0, ad / 2, altura);
        lig.Chapas.Add(new ChapaDaLigacao("Orelha do contraventamento", tf, shape, 1));
        lig.Soldas.Add(new SoldaDaLigacao("Orelha na peça", perna, 2 * ad));
        lig.Resumo = $"orelha {tf * 1000:0.##} × {ad * 1000:0} × {altura * 1000:0}, furo {dh * 1000:0.#} mm";
        var de = lig.Desenho;
        de.Chapas.Add(shape);
        de.Furos.Add((new Point2(0, e), dh));
        de.Pecas.Add(DesenhoDaLigacao.Retangulo(-ad / 2 - 0.05, -0.05, ad / 2 + 0.05, 0));
        de.Soldas.Add((new Point2(-ad / 2, 0), new Point2(ad / 2, 0)));
        de.Textos.Add((new Point2(-ad / 2, altura + Folga), $"{barra.Nome}: orelha {tf * 1000:0.##} mm"));
        return lig;
    }
}
