/*
 * Designs the steel column base connection and assembles the full list of designed connections,
 * with small geometry and formatting helpers shared by the other connection builders. Dimensionar
 * keeps only ultimate-limit-state results, calls each builder in a fixed order and merges the
 * shared warnings without duplicates. Base works through the base reactions in order: the column
 * weld, the plate thickness against prying, then either a shear key or anchor shear, the anchor
 * length, the drawing and the concrete check. The plate thickness chosen early feeds the anchor
 * length, the summary and the concrete check, and the drawn holes give the anchor positions to
 * that check. ConferirTabela18 then only adds warnings and changes no value.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>As ligações do galpão dimensionadas, na ordem do detalhe.</summary>
public static partial class LigacoesDoGalpao
{
    /// <summary>
    /// Returns null when the input has no base plate. Otherwise every ultimate result contributes
    /// the reactions at base nodes, and all checks and warnings go into this connection's own
    /// Verificacao rather than the shared avisos list.
    /// </summary>
    private static LigacaoProjetada? Base(Entrada e, OpcoesDasLigacoes o,
        List<ResultadoDaAnalise> ult, List<string> avisos)
    {
        var projeto = e.Projeto;
        var chapa = e.ChapaDeBase;
        if (chapa is null) return null;
        var modelo = e.Modelo;
        var perfil = modelo.PilarEsquerdo.Perfil;
        var aco = o.AcoDasChapas;
        var concreto = projeto.ConcretoDoPilar;
        // Ids of the base nodes, so that reactions at any other support are left out of every
        // envelope below.
        var bases = new HashSet<int>(modelo.Bases.Select(b => b.Id));
        var reacoes = ult.SelectMany(x => x.Reacoes)
            .Where(re => bases.Contains(re.No.Id)).ToList();
        // Largest absolute horizontal reaction over all combinations and bases; with no reactions
        // it is 0, so no shear key is added.
        var vMax = reacoes.Select(x => Math.Abs(x.Fx)).DefaultIfEmpty(0).Max();
        var ver = new ResultadoDaVerificacao
        {
            Peca = "Base do pilar metálico",
            Perfil = perfil.Nome
        };
        var lig = new LigacaoProjetada
        {
            Nome = "Base do pilar metálico",
            Tipo = TipoDeLigacao.BaseDoPilar,
            Quantidade = projeto.NumeroDePilares,
            Verificacao = ver
        };

        // Chapa de base.
        lig.Chapas.Add(new ChapaDaLigacao("Chapa de base", chapa.Espessura,
            DesenhoDaLigacao.Retangulo(-chapa.Comprimento / 2, -chapa.Largura / 2,
                                       chapa.Comprimento / 2, chapa.Largura / 2)));

        // A solda do pilar na chapa: a envoltória das reações (normal, cortante e,
        // com o N, o momento; em pórtico rígido o pilar engasta na base).
        var esf = ult.SelectMany(x => x.Reacoes)
            .Where(re => bases.Contains(re.No.Id))
            .Select(re => (Vn: -re.Fy, Vc: re.Fx, M: re.Mz))
            .ToList();
        // Each base reaction becomes a triple with normal -Fy, shear Fx and moment Mz, and the
        // whole list is passed so the weld sees every combination.
        SoldaDoPerfil("Solda do pilar na chapa de base", perfil, esf,
            chapa.Espessura, aco, o, ver, lig);

        var h1 = perfil.P.Altura;
        var h2 = perfil.P.Largura;
        var tf = perfil.I?.Tf ?? EspessuraDaPeca(perfil);
        var tw = perfil.I?.Tw ?? EspessuraDaPeca(perfil);
        // Anchors are split between two rows, one on each side of the profile, with at least one
        // per row; an odd count rounds down, so 5 gives 2.
        var nPorLado = Math.Max(1, chapa.Chumbadores / 2);
        // Example: PosicaoX 0.200 and depth 0.300 give 0.050 m. The 15 mm floor keeps the lever
        // arm positive when anchors sit at or inside the flange.
        var a = (chapa.PosicaoX - h1 / 2);                      // distância do chumbador à mesa
        a = Math.Max(a, 0.015);
        // Plate width shared by the anchors of one row, e.g. 0.400 m with 2 per side gives 0.200 m
        // each.
        var pFila = chapa.Largura / nPorLado;
        var trd = chapa.TracaoPorChumbador;
        // Contra a alavanca:
        var lnd = ElementosDeLigacao.EspessuraContraAlavanca(trd, a, pFila, aco);
        // The adopted thickness is never below the input plate thickness and is rounded to a
        // commercial size.
        var lndC = ElementosDeLigacao.EspessuraComercial(Math.Max(chapa.Espessura, lnd));
        ver.Acrescentar("Chapa de base contra a alavanca dos chumbadores",
            "NBR 8800:2008, 6.3.5.2-a", lnd, lndC, "m",
            $"T = {trd:0.##} kN por chumbador, b = {Mm(a)}, p = {Mm(pFila)}; " +
            (lndC > chapa.Espessura + 1e-9 ? $"a chapa sobe de {Mm(chapa.Espessura)} para {Mm(lndC)}" : $"chapa de {Mm(chapa.Espessura)}"));
        // Index 0 is the base plate added above; it is replaced so the listed plate carries the
        // adopted thickness.
        lig.Chapas[0] = lig.Chapas[0] with { Espessura = lndC };

        // Chave de cisalhamento: quando os chumbadores não dão conta do cortante na base.
        var chaveCor = Nbr8800Connections.CisalhamentoDoParafuso(
            chapa.DiametroDoChumbador, ClasseDeParafuso.ChumbadorA36, true);
        // A key is needed when the shear exceeds half the combined resistance of all anchors, e.g.
        // 4 anchors of 30 kN give a key above 60 kN.
        var precisaChave = vMax > 0.5 * chapa.Chumbadores * chaveCor;
        var temChave = false;
        if (precisaChave)
        {
            // Todo o cortante passa pela chave.
            var fcd = concreto.Fck / 1.4 / 1.4;                 // com compressão localizada (6.6.5.1.3)
            // Key width is 80% of the profile width, at least 100 mm, rounded up to 10 mm.
            var bC = Acima(Math.Max(h2 * 0.8, 0.100), 0.010);
            // Fck is in kN/m² here, as elsewhere it is divided by 1000 to give MPa. Only the depth
            // below the grout bears on concrete, so the needed bearing length is added to the
            // grout thickness, then rounded to 10 mm with a 100 mm floor.
            var hC = Acima(Graute + vMax / (bC * fcd), 0.010);
            hC = Math.Max(hC, 0.100);
            // Lever arm to the middle of the embedded part of the key.
            var braco = Graute + (hC - Graute) / 2;             // momento plástico, balanço
            var mChave = vMax * braco;
            // Solves the plastic moment of a b·t² / 4 · fy rectangle with factor 1.1 for t, the
            // same expression as the flexure resistance below, with a 12.5 mm minimum.
            var eChave = ElementosDeLigacao.EspessuraComercial(Math.Max(
                Math.Sqrt(4 * mChave * 1.1 / (bC * aco.Fy)), 0.0125));
            // Bearing stress over the embedded depth only, excluding the grout layer.
            var tauC = vMax / (bC * (hC - Graute));
            ver.Acrescentar("Chave de cisalhamento — contato", "NBR 8800:2008, 6.6.5",
                tauC, fcd, "kN/m²", $"chave {Mm(eChave)} × {Mm(bC)} × {Mm(hC)}, {Mm(Graute)} de graute; σ = V/(b·(h − graute))");
            ver.Acrescentar("Chave de cisalhamento — flexão", "NBR 8800:2008, 6.5 (balanço, momento plástico)",
                mChave, bC * eChave * eChave / 4 * aco.Fy / 1.1, "kN·m",
                $"M = V·(graute + (h − graute)/2), braço {Mm(braco)}");
            // Solda da chave na chapa: dois cordões ao longo da chave.
            var pernaC = ElementosDeLigacao.PernaAdotada(Math.Min(eChave, chapa.Espessura), eChave);
            var filC = Nbr8800Connections.FiletePorMetro(pernaC, o.Eletrodo, aco).PorMetro;
            ver.Acrescentar("Chave de cisalhamento — solda", "NBR 8800:2008, 6.2.5",
                ElementosDeLigacao.ForcaNoCordao(vMax, 0, mChave, bC, eChave + pernaC, 2), filC, "kN/m",
                $"dois cordões de {Mm(pernaC)} × {Mm(bC)}");
            lig.Chapas.Add(new ChapaDaLigacao("Chave de cisalhamento", eChave,
                DesenhoDaLigacao.Retangulo(0, 0, bC, hC)));
            // Weld length covers two cords along the key width.
            lig.Soldas.Add(new SoldaDaLigacao("Chave na chapa de base", pernaC, 2 * bC));
            temChave = true;
            ver.Avisos.Add("Com a chave de cisalhamento, o bloco precisa do rebaixo para ela — " +
                           "deixe o nicho na concretagem.");
        }
        else
        {
            // Without a key, the shear is shared equally by all anchors and compared with the
            // resistance of one anchor.
            ver.Acrescentar("Cortante nos chumbadores",
                Nbr8800Connections.ItemDoCisalhamento(ClasseDeParafuso.ChumbadorA36),
                vMax / chapa.Chumbadores, chaveCor, "kN",
                "sem chave: arruelas soldadas sobre o furo alargado (6.3.6.1)");
        }

        // Chumbador: comprimento total = embutimento no bloco + graute + chapa
        // + folga (1,2·d) + ressalto.
        var raz = Math.Clamp(chapa.TracaoPorChumbador /
            Math.Max(Nbr8800Connections.TracaoDoParafuso(chapa.DiametroDoChumbador,
                ClasseDeParafuso.ChumbadorA36), 1e-9), 0.30, 1.0);
        // Comprimento de ancoragem do gancho, NBR 6118:2014, 9.4.2 (barra lisa),
        // na proporção da tração solicitante sobre a resistente do chumbador.
        var hef = RebarDetailing.AncoragemNecessaria(
            chapa.DiametroDoChumbador * 1000, concreto.Fck / 1000,
            CategoriaDoVergalhao.CA25, true, raz, true, 1.4) / 1000;
        // Rounded up to 50 mm. The call converts diameter from m to mm and fck to MPa, and
        // converts the result back to m; raz is held between 0.30 and 1.0, and the 1e-9 floor
        // avoids division by zero.
        var hefC = Acima(hef, 0.050);
        // Lookup by diameter in mm; null means no row applies, and t18Exata tells whether the
        // diameter is itself a listed size.
        var t18 = Tabela18DaNbr8800.Para(chapa.DiametroDoChumbador * 1000, out var t18Exata);
        // H1 is in mm, so it is compared after dividing by 1000.
        if (t18 is not null && hefC < t18.H1 / 1000)   // a Tabela 18 manda: h1 é o embutimento
        {
            ver.Avisos.Add($"Embutimento do chumbador subiu de {hefC * 100:0} para {t18.H1 / 10:0} cm: " +
                           $"é o mínimo h1 da Tabela 18 (NBR 8800:2024) para a bitola de {t18.Polegada} pol.");
            hefC = t18.H1 / 1000;                               // mm → m
        }
        // Example: hefC 0.450, plate 0.025, d 0.019 give 0.450 + Graute + 0.025 + 0.0228 + 0.030.
        var lTotal = hefC + Graute + lndC + 1.2 * chapa.DiametroDoChumbador + 0.030;
        lig.Parafusos.Add(new ParafusosDaLigacao(ClasseDeParafuso.ChumbadorA36,
            chapa.DiametroDoChumbador, lTotal, chapa.Chumbadores));
        ver.Avisos.Add($"Chumbadores com gancho, ancorados {hefC * 100:0} cm no bloco " +
                       $"(NBR 6118:2014, 9.4.2, barra lisa) — comprimento total {lTotal * 100:0} cm; o bloco tem de ter essa altura.");
        lig.Resumo = $"chapa {lndC * 1000:0.##} × {chapa.Largura * 1000:0} × {chapa.Comprimento * 1000:0}; " +
                     $"{chapa.Chumbadores} chumbadores ø{chapa.DiametroDoChumbador * 1000:0} × {lTotal * 1000:0} mm" +
                     (temChave ? "; chave de cisalhamento" : "");

        // Desenho: chapa com o perfil, os furos e a cotagem.
        var dt = lig.Desenho;
        // Drawing coordinates are centered on the column axis, with plate length along X.
        dt.Chapas.Add(DesenhoDaLigacao.Retangulo(-chapa.Comprimento / 2, -chapa.Largura / 2,
            chapa.Comprimento / 2, chapa.Largura / 2));
        // These three rectangles are the two flanges and the web between them.
        dt.Pecas.Add(DesenhoDaLigacao.Retangulo(-h1 / 2, -h2 / 2, -h1 / 2 + tf, h2 / 2));
        dt.Pecas.Add(DesenhoDaLigacao.Retangulo(h1 / 2 - tf, -h2 / 2, h1 / 2, h2 / 2));
        dt.Pecas.Add(DesenhoDaLigacao.Retangulo(-h1 / 2 + tf, -tw / 2, h1 / 2 - tf, tw / 2));
        var px = chapa.PosicaoX;
        var py = chapa.PosicaoY;
        // Unlike nPorLado this is not floored at 1, so with fewer than two anchors no holes are
        // drawn.
        var por = chapa.Chumbadores / 2;
        for (var j = 0; j < por; j++)
        {
            // Holes are evenly spaced from -py to +py, e.g. 3 per side with py 0.150 gives -0.150,
            // 0, 0.150; a single hole sits on the axis.
            var yy = (por == 1) ? 0.0 : (-py + 2 * py * j / (por - 1));
            var fi = chapa.DiametroDoFuro;
            dt.Furos.Add((new Point2(-px, yy), fi));
            dt.Furos.Add((new Point2(px, yy), fi));
        }
        // The offsets -0.04 and 0.04 place the length dimension below the plate and the width
        // dimension to its right.
        dt.Cotas.Add(new CotaDoDetalhe(new Point2(-chapa.Comprimento / 2, -chapa.Largura / 2),
            new Point2(chapa.Comprimento / 2, -chapa.Largura / 2), -0.04));
        dt.Cotas.Add(new CotaDoDetalhe(new Point2(chapa.Comprimento / 2, -chapa.Largura / 2),
            new Point2(chapa.Comprimento / 2, chapa.Largura / 2), 0.04));
        dt.Textos.Add((new Point2(-chapa.Comprimento / 2, chapa.Largura / 2 + 0.030),
            $"Base {perfil.Nome}"));

        // O concreto do bloco: o da fundação dimensionada ou, sem ela, um bloco
        // longe das bordas com a altura do embutimento.
        var blocoFund = e.Fundacao?.Bloco;
        // Without a designed block, length and width are passed as 0 and height is embedment plus
        // 100 mm, as the comment above describes.
        ElementoDeConcreto bloco = blocoFund is { } b2
            ? ConcretoNaLigacao.Retangular(concreto.Fck, b2.Altura, b2.Comprimento, b2.Largura, true,
                                           ArmaduraDaBorda.Nenhuma)
            : ConcretoNaLigacao.Retangular(concreto.Fck, hefC + 0.100, 0, 0, true,
                                           ArmaduraDaBorda.Nenhuma);

        // Esforços no bloco: as reações ELU nas bases; com a chave, o cortante
        // não passa pelos chumbadores.
        var esforcos = ult.SelectMany(x => x.Reacoes)
            .Where(re => bases.Contains(re.No.Id))
            .Select(re => new EsforcosNaAncoragem(N: -re.Fy,
                                                  Vx: precisaChave ? 0 : -re.Fx,
                                                  Vy: 0, Mx: 0, My: re.Mz));
        // Anchor positions come from the drawn holes, so the drawing must be complete first; the
        // returned value goes to ChumbadorMaisFundo with the embedment.
        var phiFund = VerificarNaFundacao(lig, new LigacaoAcoConcreto
        {
            Concreto = bloco,
            Chapa = new ChapaDaAncoragem
            {
                Largura = chapa.Comprimento,
                Altura = chapa.Largura,
                Espessura = lndC,
                Aco = aco,
                Graute = Graute
            },
            Chumbador = Chumbador.ComGancho(chapa.DiametroDoChumbador,
                                            NordaVex.Structural.Design.Ancoragem.AcoDoChumbador.A36,
                                            hefC),
            Posicoes = PosicoesDoDesenho(dt)
        }, esforcos, "bloco");
        ChumbadorMaisFundo(lig, hefC, phiFund);

        if (blocoFund is null)
            ver.Avisos.Add($"Sem a fundação dimensionada (sondagem), o bloco não é conhecido: o concreto foi " +
                           $"conferido longe das bordas — o bloco tem de ter os chumbadores a pelo menos " +
                           $"{Mm(1.5 * hefC)} (1,5·hef) das faces e {Mm(hefC + 0.100)} de altura.");

        // Tabela 18 (NBR 8800:2024): disposições da chapa, das arruelas e do bloco.
        ConferirTabela18(lig, chapa, t18, t18Exata, concreto.Fck / 1000, blocoFund, px, py, por);
        return lig;
    }

    /// <summary>
    /// Only adds warnings and never changes the connection. It returns early when no table row
    /// applies. Lengths are converted to mm and compared with a 0.5 mm tolerance, and fck arrives
    /// in MPa.
    /// </summary>
    private static void ConferirTabela18(LigacaoProjetada lig, Nbr8800Connections.ChapaDeBase cb,
        LinhaDaTabela18? t, bool exata, double fck, BlocoDimensionado? bloco,
        double xc, double yc, int porLado)
    {
        var ver = lig.Verificacao;
        if (t is null)
        {
            ver.Avisos.Add($"Chumbador de ø{cb.DiametroDoChumbador * 1000:0} mm: acima da Tabela 18 (até 2 pol); as disposições são do projetista.");
            return;
        }
        if (!exata)
            ver.Avisos.Add($"Chumbador de ø{cb.DiametroDoChumbador * 1000:0} mm não é bitola da Tabela 18 " +
                           $"(3/4 a 2 pol): as disposições são as da bitola seguinte, {t.Polegada} pol ({t.DbMm:0} mm). " +
                           "Para seguir a tabela à risca, use chumbador de 3/4 pol (19 mm) ou maior.");
        // Edge distances from the anchor line, e.g. plate length 0.500 with xc 0.200 gives 50 mm.
        var bordaR = (cb.Comprimento / 2 - xc) * 1000;          // mm, da linha de chumbadores à borda
        var bordaL = (cb.Largura / 2 - yc) * 1000;
        if (Math.Min(bordaR, bordaL) < t.A1 - 0.5)
            ver.Avisos.Add($"Distância do chumbador à borda da chapa de {Math.Min(bordaR, bordaL):0} mm, abaixo do " +
                           $"a1 = {t.A1:0} mm da Tabela 18 — aumente a chapa (a nota f admite de 10 mm até esse " +
                           "valor só na base tipo 2).");
        if (porLado > 1)
        {
            // Spacing inside one row, e.g. yc 0.150 with 3 per side gives 150 mm.
            var espFila = 2 * yc * 1000 / (porLado - 1);         // mm, entre chumbadores da fila
            if (espFila < t.A2 - 0.5)
                ver.Avisos.Add($"Espaçamento de {espFila:0} mm entre chumbadores da mesma fila, abaixo do " +
                               $"a2 = {t.A2:0} mm da Tabela 18.");
        }
        ver.Avisos.Add($"Arruelas especiais (Tabela 18): {t.EspessuraDaArruela:0.#} mm de espessura, " +
                       $"{t.LadoDaArruela:0} × {t.LadoDaArruela:0} mm, aço de fy 345 MPa, " +
                       $"furo de ø{t.DbMm + 1.5:0.#} mm (nota c); furo da chapa de base ø{t.Df:0} mm; porca hexagonal pesada.");
        if (fck < t.FckMin - 1e-9)
            ver.Avisos.Add($"fck do bloco de {fck:0} MPa abaixo do mínimo de {t.FckMin:0} MPa da Tabela 18 para a região da porca de ancoragem.");

        // Bloco (nota e).
        var nb = Math.Max(t.NbMin, cb.Comprimento * 1000 + 2 * (t.A3 - t.A1));
        // Block height requirement; it only appears in the message given when no block is known.
        var ab = Math.Max(t.H1 + 150, nb);
        if (bloco is not null)
        {
            if (bloco.Comprimento * 1000 < nb - 0.5)
                ver.Avisos.Add($"Bloco com {bloco.Comprimento * 1000:0} mm no comprimento: a Tabela 18 pede Nb ≥ {nb:0} mm.");
            if (bloco.Altura * 1000 < t.H1 + 150 - 0.5)
                ver.Avisos.Add($"Bloco com {bloco.Altura * 1000:0} mm de altura: a Tabela 18 pede h1 + 150 = {t.H1 + 150:0} mm.");
        }
        else
            ver.Avisos.Add($"Bloco (Tabela 18, nota e): Nb ≥ {nb:0} mm, Bb ≥ {cb.Largura * 1000 + 2 * (t.A3 - t.A1):0} mm e Ab ≥ {ab:0} mm.");
        ver.Avisos.Add($"Armadura mínima do bloco (Tabela 18): estribos e barras de ø{t.EstriboFi:0.#} mm a cada {t.EstriboS:0} mm, " +
                       $"envolvendo os chumbadores (h2 = {t.H2:0} mm, r1 = {t.R1:0} mm, r2 = {t.R2:0} mm); confira contra a NBR 6118.");
    }

    /// <summary>Dimensiona as ligações dos nós do galpão.</summary>
    public static LigacoesProjetadas Dimensionar(Entrada e)
    {
        // Items keep this order: the ridge only with AlmaCheia, the base only for metallic
        // columns, and ApoioDaTerca always last. Distinct drops repeated warnings and keeps the
        // first occurrence order.
        var projeto = e.Projeto;
        var o = OpcoesDasLigacoes.Do(projeto);
        var itens = new List<LigacaoProjetada>();
        var avisos = new List<string>();
        // Every builder receives only the ultimate-limit-state results.
        var ult = e.Resultados.Where(x => x.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
        itens.AddRange(NosDaTesoura(e, o, ult, avisos));
        itens.AddRange(Emendas(e, o, ult, avisos));
        itens.AddRange(Apoios(e, o, ult, avisos));
        if (projeto.AlmaCheia)
        {
            var cum = Cumeeira(e, o, ult);
            if (cum is not null) itens.Add(cum);
        }
        if (projeto.TipoDePilar == TipoDePilar.Metalico)
        {
            var bas = Base(e, o, ult, avisos);
            if (bas is not null) itens.Add(bas);
        }
        itens.Add(ApoioDaTerca(e, o));
        var r = new LigacoesProjetadas { Itens = itens };
        r.Avisos.AddRange(avisos.Distinct());
        return r;
    }

    /// <summary>
    /// Returns the first section when n is the start node and the last otherwise, including when n
    /// is neither end.
    /// </summary>
    internal static SecaoDaBarra NaPonta(ResultadoDaAnalise r, Barra b, No n)
    {
        if (!ReferenceEquals(b.Inicio, n))
        {
            var pilha = r.Esforcos[b.Id].Secoes;
            return pilha[pilha.Count - 1];
        }
        return r.Esforcos[b.Id].Secoes[0];
    }

    /// <summary>
    /// Unit vector from n toward the other end; a zero-length bar gives (1, 0).
    /// </summary>
    internal static (double Ux, double Uy) Saida(Barra b, No n)
    {
        var f = ReferenceEquals(b.Inicio, n) ? b.Fim : b.Inicio;
        var dx = f.X - n.X;
        var dy = f.Y - n.Y;
        var comp = Math.Sqrt(dx * dx + dy * dy);
        return comp > 1e-12 ? (dx / comp, dy / comp) : (1.0, 0.0);
    }

    /// <summary>
    /// The first available width in this priority order, falling back to the section depth.
    /// </summary>
    internal static double FaceNaChapa(SteelProfile perfil) =>
        perfil.Angulo?.A1 ?? perfil.Composto?.Cantoneira?.A1
        ?? perfil.Composto?.Frio?.Bw ?? perfil.Frio?.Bw
        ?? perfil.Tubo?.D ?? perfil.I?.D ?? perfil.P.Altura;

    /// <summary>
    /// The first available thickness in this priority order, with a 2 mm floor on the final
    /// fallback.
    /// </summary>
    internal static double EspessuraDaPeca(SteelProfile perfil) =>
        perfil.Angulo?.T ?? perfil.Composto?.Cantoneira?.T ?? perfil.Composto?.Frio?.T
        ?? perfil.Frio?.T ?? perfil.Tubo?.T ?? perfil.I?.Tw ?? Math.Max(perfil.P.Espessura, 0.002);

    /// <summary>Casca convexa (monótona) dos pontos, em XY.</summary>
    internal static List<Point2> Casca(IEnumerable<Point2> pontos)
    {
        // Monotone-chain hull. Points are deduplicated and sorted by X, then Y, and fewer than
        // three are returned sorted as they are.
        var p = pontos.Distinct().OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        if (p.Count < 3) return p;
        static double Cruz(Point2 o, Point2 g, Point2 h) =>
            (g.X - o.X) * (h.Y - o.Y) - (g.Y - o.Y) * (h.X - o.X);
        var h = new List<Point2>();
        foreach (var q in p)
        {
            // A cross product not above 1e-12 is removed, so collinear points are dropped and the
            // hull turns counterclockwise.
            while (h.Count >= 2 && Cruz(h[h.Count - 2], h[h.Count - 1], q) <= 1e-12)
                h.RemoveAt(h.Count - 1);
            h.Add(q);
        }
        // Keeps the upper pass from removing points of the lower hull.
        var baixo = h.Count + 1;
        for (var i = p.Count - 2; i >= 0; i--)
        {
            while (h.Count >= baixo && Cruz(h[h.Count - 2], h[h.Count - 1], p[i]) <= 1e-12)
                h.RemoveAt(h.Count - 1);
            h.Add(p[i]);
        }
        // The last point repeats the first and is removed.
        h.RemoveAt(h.Count - 1);
        return h;
    }

    /// <summary>
    /// Example: Acima(0.432, 0.050) gives ceil(8.64) · 0.050 = 0.450. The 1e-9 keeps a quotient
    /// slightly above a whole number, from rounding error, from moving up a step.
    /// </summary>
    internal static double Acima(double v, double passo) => Math.Ceiling(v / passo - 1e-9) * passo;

    /// <summary>
    /// Example: Mm(0.0125) gives "12.5 mm".
    /// </summary>
    internal static string Mm(double m) => $"{m * 1000:0.#} mm";

    /// <summary>
    /// As opções da estrutura livre: os nós da tesoura escolhem entre
    /// parafuso e solda (<see cref="LigacoesProjetadas.Itens"/> e os detalhes);
    /// o que é fixo do jeito simples — emenda, apoio e a base do pilar —
    /// continua parafusado.
    /// </summary>
    public static OpcoesDasLigacoes OpcoesDaEstruturaLivre(NordaVex.Structural.Livre.ModeloLivre m) =>
        new()
        {
            Nos = m.Opcoes.LigacaoDosNos,
            Encaixe = false,
            Uniao = UniaoDasPecas.Parafusada
        };
}
