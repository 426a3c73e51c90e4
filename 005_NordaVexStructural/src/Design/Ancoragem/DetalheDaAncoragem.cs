using System.Globalization;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;

namespace NordaVex.Structural.Design.Ancoragem;

// ═════════════════════════════════════════════════════════════════════════════
// O detalhe da ancoragem — a vista do detalhe, montada pelo programa
// ─────────────────────────────────────────────────────────────────────────────
// O detalhe do engenheiro de estruturas: planta da chapa com os chumbadores e
// as cotas de posicionamento, cortes com o chumbador, o cone, a chapa, o graute
// e a armadura de suspensão, mais a lista dos materiais e as notas de execução.
// Mundo em milímetros, y para cima na planta (nos cortes, a segunda coordenada
// é a cota acima da face do concreto).
// ═════════════════════════════════════════════════════════════════════════════

/// <summary>O detalhe da ancoragem, já formado no mundo: vistas no mesmo molde do desenho da viga e as notas de obra.</summary>
public sealed class DetalheDaAncoragem
{
    public required VistaDoDetalhe Planta { get; init; }
    public required VistaDoDetalhe CorteX { get; init; }
    public required VistaDoDetalhe CorteY { get; init; }
    /// <summary>Materiais — [Item, Descrição, Qtd, Peso (kg)].</summary>
    public List<IReadOnlyList<string>> Materiais { get; } = new();
    /// <summary>O comprimento do chumbador, em mm (0 no pós-instalado).</summary>
    public double ComprimentoDoChumbador { get; init; }
    /// <summary>As notas de execução, na ordem da folha.</summary>
    public List<string> Notas { get; } = new();

    /// <summary>Cabeçalho da lista de materiais, na ordem das colunas.</summary>
    public static IReadOnlyList<string> CabecalhoDosMateriais { get; } = new[] { "Item", "Descrição", "Qtd", "Peso (kg)" };

    /// <summary>Monta o detalhe a partir do cálculo já feito.</summary>
    /// <remarks>
    /// As cotas da planta são a posição de cada chumbador e a chapa; nos cortes, a profundidade de
    /// embutimento, a largura da chapa e a distância dos chumbadores às bordas do elemento.
    /// </remarks>
    public static DetalheDaAncoragem Montar(AncoragemVerificada a)
    {
        var lig = a.Ligacao;
        Chumbador ch = lig.Chumbador;
        ChapaDaAncoragem chapa = lig.Chapa;
        ElementoDeConcreto conc = lig.Concreto;
        var pts = lig.Posicoes.Select(p => (x: p.X * 1000, y: p.Y * 1000)).ToList();    // mm
        double B = chapa.Largura * 1000, e = chapa.Altura * 1000, t = chapa.Espessura * 1000;

        // ── planta ────────────────────────────────────────────────────────
        var planta = new VistaDoDetalhe { Titulo = "PLANTA" };
        // A área de concreto é genérica (bordas do elemento, x e y separados); quando uma direção
        // não tem borda, a vista é cortada a uma folga além da chapa.
        double folga = Math.Max(150, Math.Min(1.5 * ch.Hef * 1000, 0.6 * Math.Max(B, e)));
        double cx0 = Math.Max(-conc.BordaXNegativa * 1000, -B / 2 - folga);
        double cx1 = Math.Min(conc.BordaXPositiva * 1000, B / 2 + folga);
        double cy0 = Math.Max(-conc.BordaYNegativa * 1000, -e / 2 - folga);
        double cy1 = Math.Min(conc.BordaYPositiva * 1000, e / 2 + folga);
        // The concrete outline is clipped to the element edges or to the slack beyond the plate,
        // whichever is nearer; an infinite edge gives way to the slack. Example: B = 300, e = 200,
        // hef = 0.1 m gives folga = max(150, min(150, 180)) = 150, so with no edges the view spans
        // x from -300 to 300 and y from -250 to 250.
        planta.Retangulo(cx0, cy0, cx1, cy1, TracoDoDetalhe.Concreto);
        // Only a finite edge gets the edge stroke; an open side keeps the plain concrete outline
        // so it reads as a cut, not as a real face.
        if (double.IsFinite(conc.BordaXNegativa)) { planta.Linha(cx0, cy0, cx0, cy1, TracoDoDetalhe.Borda); }
        if (double.IsFinite(conc.BordaXPositiva)) { planta.Linha(cx1, cy0, cx1, cy1, TracoDoDetalhe.Borda); }
        if (double.IsFinite(conc.BordaYNegativa)) { planta.Linha(cx0, cy0, cx1, cy0, TracoDoDetalhe.Borda); }
        if (double.IsFinite(conc.BordaYPositiva)) { planta.Linha(cx0, cy1, cx1, cy1, TracoDoDetalhe.Borda); }
        planta.Retangulo(-B / 2, -e / 2, B / 2, e / 2, TracoDoDetalhe.Aco);
        // Num inserto de cantoneira, a aba exposta; numa chapa, a pegada da peça apoiada, tracejada.
        if (lig.Inserto is { Cantoneira: true })
        {
            // The exposed leg of an angle insert is drawn as a strip of plate thickness t along
            // the +y edge of the plate.
            planta.Retangulo(-B / 2, e / 2 - t, B / 2, e / 2, TracoDoDetalhe.Aco);
        }
        else
        {
            // The footprint of the supported member is optional; when Da returns null, only the
            // plate is drawn.
            PegadaDaPeca pegada = PegadaDaPeca.Da(chapa, null);
            if (pegada is not null)
            {
                foreach (ParedeDaPeca p in pegada.Paredes)
                {
                    planta.Retangulo(p.X0 * 1000, p.Y0 * 1000, p.X1 * 1000, p.Y1 * 1000, TracoDoDetalhe.Oculto);
                }
                // The ring gives two circles: the outer radius ar and the inner radius ar - ab, so
                // ab acts as the wall thickness.
                if (pegada.Anel is (var ax, var ay, var ar, var ab))
                {
                    planta.Circulos.Add(new CirculoDoDetalhe(new Point2(ax * 1000, ay * 1000), ar * 1000, TracoDoDetalhe.Oculto));
                    planta.Circulos.Add(new CirculoDoDetalhe(new Point2(ax * 1000, ay * 1000), (ar - ab) * 1000, TracoDoDetalhe.Oculto));
                }
            }
        }
        double dFuro = ch.FuroNaChapa * 1000;
        // num inserto a chapa não tem furo: o pino ou a barra é soldado nela
        bool embutida = lig.Inserto is not null;
        double d = ch.Diametro * 1000;
        double hef = ch.Hef * 1000, h = conc.Espessura * 1000;
        // An embedded insert sits flush with the concrete, so the plate runs from -t to 0.
        // Otherwise it sits on top of the grout, from g to g + t.
        double g = embutida ? 0 : chapa.Graute * 1000;                                 // sem graute num inserto
        double baseDaChapa = embutida ? -t : g, topoDaChapa = baseDaChapa + t;
        for (int i = 0; i < pts.Count; i++)
        {
            if (!embutida)
            {
                // The hole circle is drawn only for bolted plates, since an insert plate has no
                // hole.
                planta.Circulos.Add(new CirculoDoDetalhe(new Point2(pts[i].x, pts[i].y), dFuro / 2, TracoDoDetalhe.Aco));
            }
            planta.Circulos.Add(new CirculoDoDetalhe(new Point2(pts[i].x, pts[i].y), d / 2,
                embutida ? TracoDoDetalhe.Armadura : TracoDoDetalhe.Chumbador));
            if (ch.PinoSoldado)
            {
                planta.Circulos.Add(new CirculoDoDetalhe(new Point2(pts[i].x, pts[i].y),
                    ch.MedidaDaCabeca * 1000 / 2, TracoDoDetalhe.Oculto));   // cabeça do pino (diâmetro)
            }
            // The centre-line cross extends one hole diameter each side, and the anchor number is
            // offset diagonally by 0.7 of that. Both scale with the hole.
            planta.Linha(pts[i].x - dFuro, pts[i].y, pts[i].x + dFuro, pts[i].y, TracoDoDetalhe.Eixo);
            planta.Linha(pts[i].x, pts[i].y - dFuro, pts[i].x, pts[i].y + dFuro, TracoDoDetalhe.Eixo);
            planta.Textos.Add(new TextoDoDetalhe(new Point2(pts[i].x + dFuro * .7, pts[i].y + dFuro * .7), $"{i + 1}", 2));
        }
        // As áreas do cone do cálculo projetadas na planta, recortadas no concreto da vista.
        foreach (var area in a.Areas.Where(x => x.Rotulo == "cone"))
        {
            // Cone areas are clamped to the drawn concrete so a projected area never spills past
            // the element edge or the cut.
            planta.Retangulo(Math.Max(cx0, area.X0 * 1000), Math.Max(cy0, area.Y0 * 1000), Math.Min(cx1, area.X1 * 1000), Math.Min(cy1, area.Y1 * 1000), TracoDoDetalhe.Cone);
        }

        // ── armadura de suspensão: estribos junto aos chumbadores mais tracionados ──
        SuspensaoDaAncoragem sus = a.Suspensao;
        var comEstribo = new List<int>();                                              // índices dos chumbadores que têm estribo
        if (sus is not null && pts.Count > 0)
        {
            var ordem = Enumerable.Range(0, pts.Count).ToList();
            // pela tração de cada chumbador, quando a distribuição tem uma força por chumbador
            if (a.Distribuicao.Forcas.Count == pts.Count)
            {
                // Ordering by N is used only when there is exactly one force per anchor. Otherwise
                // index order is kept, so stirrups go to the first anchors as listed.
                ordem = ordem.OrderByDescending(i => a.Distribuicao.Forcas[i].N).ToList();
            }
            // Take is capped at the anchor count, so a stirrup count larger than the number of
            // anchors never indexes past pts.
            comEstribo = ordem.Take(Math.Min(sus.Estribos, pts.Count)).ToList();
        }
        var xs = pts.Select(p => p.x).Distinct().OrderBy(v => v).ToList();
        var ys = pts.Select(p => p.y).Distinct().OrderBy(v => v).ToList();
        // The dimension offset scales with the view, at 7% of its larger side with a 30 mm
        // minimum. Plate totals use twice this offset so they stack outside the partial
        // dimensions.
        double fOff = Math.Max(30, 0.07 * Math.Max(cx1 - cx0, cy1 - cy0));
        // cotas externas: da chapa
        planta.Cotas.Add(new CotaDaVista(new Point2(-B / 2, -e / 2), new Point2(B / 2, -e / 2), -fOff * 2, ""));
        planta.Cotas.Add(new CotaDaVista(new Point2(-B / 2, e / 2), new Point2(-B / 2, -e / 2), -fOff * 2, ""));
        // cotas parciais: da borda da chapa e entre chumbadores
        var pX = new List<double> { -B / 2 };
        pX.AddRange(xs);
        pX.Add(B / 2);
        for (int i = 0; i + 1 < pX.Count; i++)
        {
            // Gaps of 1 mm or less are skipped, which avoids a zero dimension when an anchor line
            // lies on the plate edge.
            if (pX[i + 1] - pX[i] > 1)
            {
                planta.Cotas.Add(new CotaDaVista(new Point2(pX[i], -e / 2), new Point2(pX[i + 1], -e / 2), -fOff, ""));
            }
        }
        var pY = new List<double> { -e / 2 };
        pY.AddRange(ys);
        pY.Add(e / 2);
        for (int i = 0; i + 1 < pY.Count; i++)
        {
            if (pY[i + 1] - pY[i] > 1)
            {
                planta.Cotas.Add(new CotaDaVista(new Point2(-B / 2, pY[i + 1]), new Point2(-B / 2, pY[i]), -fOff, ""));
            }
        }
        // bordas do elemento (só nas direções com limite)
        if (double.IsFinite(conc.BordaXNegativa) && xs.Count > 0)
        {
            // Edge-distance dimensions are measured from the outermost anchor row and set just
            // outside the plate, so they clear the plate dimensions. xs and ys have the same count
            // here, since both come from pts.
            planta.Cotas.Add(new CotaDaVista(new Point2(cx0, ys.Last()), new Point2(xs[0], ys.Last()), e / 2 - ys.Last() + fOff, ""));
        }
        if (double.IsFinite(conc.BordaXPositiva) && xs.Count > 0)
        {
            planta.Cotas.Add(new CotaDaVista(new Point2(xs[^1], ys.Last()), new Point2(cx1, ys.Last()), e / 2 - ys.Last() + fOff, ""));
        }
        if (double.IsFinite(conc.BordaYNegativa) && ys.Count > 0)
        {
            planta.Cotas.Add(new CotaDaVista(new Point2(xs[^1], ys[0]), new Point2(xs[^1], cy0), B / 2 - xs[^1] + fOff, ""));
        }
        if (double.IsFinite(conc.BordaYPositiva) && ys.Count > 0)
        {
            planta.Cotas.Add(new CotaDaVista(new Point2(xs[^1], cy1), new Point2(xs[^1], ys[^1]), B / 2 - xs[^1] + fOff, ""));
        }
        if (sus is not null)
        {
            foreach (int i in comEstribo)
            {
                planta.Circulos.Add(new CirculoDoDetalhe(new Point2(pts[i].x, pts[i].y), sus.Raio * 1000,
                    TracoDoDetalhe.Armadura));   // eixo dos ramos dos estribos de suspensão
            }
            if (comEstribo.Count > 0)
            {
                planta.Textos.Add(new TextoDoDetalhe(new Point2(cx0 + 10, cy0 + 12), $"círculo = estribos de suspensão ø{sus.Phi * 1000:0.#}", 2));
            }
        }

        // ── cortes: A-A ao longo de x, B-B ao longo de y ──
        double total = ComprimentoTotal(ch, chapa, a.Ligacao.Inserto is not null);
        VistaDoDetalhe corteX = GerarCorte("CORTE A-A", pts.Select(p => p.x).ToList(), cx0, cx1, B / 2, comEstribo.Select(i => pts[i].x).ToList());
        VistaDoDetalhe corteY = GerarCorte("CORTE B-B", pts.Select(p => p.y).ToList(), cy0, cy1, e / 2, comEstribo.Select(i => pts[i].y).ToList());

        var det = new DetalheDaAncoragem { Planta = planta, CorteX = corteX, CorteY = corteY, ComprimentoDoChumbador = total };
        // Suspension stirrups are appended after MontarMateriais, so their item number is Count +
        // 1 at that point.
        MontarMateriais(det, a, total);
        if (sus is not null)
        {
            double comp = ComprimentoDoEstriboDeSuspensao(sus, h);
            // The mass per metre is taken from the diameter in mm and multiplied by the length in
            // metres, which gives the weight of one stirrup.
            double pesoEstribo = RebarDetailing.MassaPorMetro(sus.Phi * 1000) * comp / 1000;   // kg/m × m
            det.Materiais.Add(new[] { (det.Materiais.Count + 1).ToString(), $"Estribo de suspensão ø{sus.Phi * 1000:0.#} mm CA-50, C = {comp:0} mm, em U com ganchos a 90°",
                sus.Estribos.ToString(), Formatar(pesoEstribo * sus.Estribos, "0.0") });
        }
        MontarNotas(det, a);
        return det;

        // Corte numa direção: concreto, graute, chapa, peça apoiada, chumbadores, cones, estribos e cotas.
        VistaDoDetalhe GerarCorte(string titulo, List<double> posicoes, double c0, double c1, double meio, IReadOnlyList<double> comEstriboNoEixo)
        {
            var v = new VistaDoDetalhe { Titulo = titulo };
            // o recorte vai além do cone, sem passar da espessura do concreto
            double yAlc = Math.Min(h, hef + Math.Max(150, 0.6 * hef));
            // The 1 mm tolerance treats a depth that reaches h as a full section, so the bottom
            // face is drawn with no break.
            bool cortado = yAlc < h - 1;
            v.Linha(c0, 0, c1, 0, TracoDoDetalhe.Concreto);                 // face do concreto (cota 0)
            // A side is drawn as a real edge only when it is finite and sits inside the slack
            // limit. When the clip came from the slack, it is a cut.
            v.Linha(c0, 0, c0, -yAlc,
                double.IsFinite(c0) && c0 > -meio - folga + 1 ? TracoDoDetalhe.Borda : TracoDoDetalhe.Concreto);   // borda do elemento ou recorte
            v.Linha(c1, 0, c1, -yAlc, double.IsFinite(c1) && c1 < meio + folga - 1 ? TracoDoDetalhe.Borda : TracoDoDetalhe.Concreto);
            if (cortado)
            {
                double xm = (c0 + c1) / 2, w = 12;   // onda do recorte, com a altura real do concreto
                v.Poligonos.Add(new PoligonoDoDetalhe(new[] { new Point2(c0, -yAlc), new Point2(xm - w, -yAlc), new Point2(xm - w / 2, -yAlc + w),
                    new Point2(xm + w / 2, -yAlc - w), new Point2(xm + w, -yAlc), new Point2(c1, -yAlc) }, TracoDoDetalhe.Concreto));
                v.Textos.Add(new TextoDoDetalhe(new Point2(c0 + 10, -yAlc + 15), $"h = {h:0} mm", 2));   // a altura real, além do recorte
            }
            else
            {
                v.Linha(c0, -h, c1, -h, TracoDoDetalhe.Concreto);           // fundo do elemento
            }
            // Grout is drawn only when it is thicker than 0.1 mm and the plate does not sit on
            // bare nuts. Otherwise the gap stays empty.
            if (g > 0.1 && !chapa.SobrePorcasSemGraute)
            {
                v.Retangulo(-meio, 0, meio, g, TracoDoDetalhe.Graute);      // espessura total do graute
            }
            v.Retangulo(-meio, baseDaChapa, meio, topoDaChapa, TracoDoDetalhe.Aco);
            // The A-A section is found by its title, so renaming the title would flip which plate
            // dimension each section shows.
            bool corteXx = titulo.Contains("A-A");  // eixo X = vista normal do inserto (o "meio" é a largura da chapa)
            if (lig.Inserto is { Cantoneira: true } ci)
            {
                double altura = ci.AbaExposta * 1000;
                if (!corteXx) { v.Retangulo(meio - t, 0, meio, altura, TracoDoDetalhe.Aco); }   // a aba exposta aparece de perfil no corte B-B
            }
            else
            {
                // a peça apoiada sobre a chapa, tracejada, centrada na posição dela
                double abaDePerfil = chapa.PecaLargura > 0 ? (corteXx ? (chapa.PecaGirada90 ? chapa.PecaAltura : chapa.PecaLargura)
                    : (chapa.PecaGirada90 ? chapa.PecaLargura : chapa.PecaAltura)) * 500 : 0;
                double centrada = (corteXx ? chapa.PecaX : chapa.PecaY) * 1000;
                if (abaDePerfil > 0) { v.Retangulo(centrada - abaDePerfil, topoDaChapa, centrada + abaDePerfil, topoDaChapa + Math.Min(150, 2 * abaDePerfil), TracoDoDetalhe.Oculto); }
            }
            // Distinct merges anchors that share a coordinate, since they overlap in section, so
            // each is drawn once.
            foreach (double p in posicoes.Distinct())
            {
                if (embutida)
                {
                    DesenharDoInserto(v, ch, p, d, hef, t);
                }
                else
                {
                    DesenharChumbador(v, ch, p, d, hef, g, t);
                }
                // The cone starts at the anchor tip. Below the face, an insert tip sits an extra t
                // lower because its plate is embedded.
                double yRef = embutida ? hef + t : hef;                           // fundo do cone, abaixo da face
                foreach (int sinal in new[] { -1, 1 })                            // as duas geratrizes do cone, recortadas na borda
                {
                    // Each cone line runs from the anchor surface out to 1.5·hef at the face,
                    // which gives the 35° breakout slope.
                    double xS = p + sinal * d / 2, xP = p + sinal * 1.5 * hef;
                    double edge = sinal < 0 ? c0 : c1, yTocaFace = 0;
                    // When the line would cross an element edge, it is cut there. Its height
                    // follows from similar triangles, so the line ends on the edge below the face
                    // instead of at the face.
                    if (sinal * (xP - edge) > 0) { yTocaFace = -yRef + (edge - xS) / (xP - xS) * yRef; xP = edge; }
                    v.Linhas.Add(new LinhaDoDetalhe(new Point2(xS, -yRef), new Point2(xP, yTocaFace), TracoDoDetalhe.Cone));
                }
            }
            if (sus is not null)
            {
                // os estribos da suspensão junto aos chumbadores mais tracionados
                DesenharEstribos(v, sus, comEstriboNoEixo.Distinct(), h, yAlc, cortado, c0, c1);
            }
            // The hef dimension is set at the anchor with the largest coordinate. With no anchors
            // it falls back to 0.
            double xRef = posicoes.Count > 0 ? posicoes.Max() : 0;
            // For an embedded plate, hef is measured from the bottom of the plate, not from the
            // concrete face.
            v.Cotas.Add(new CotaDaVista(new Point2(xRef, baseDaChapa < 0 ? baseDaChapa : 0),
                new Point2(xRef, (baseDaChapa < 0 ? baseDaChapa : 0) - hef), meio - xRef + 25, $"hef {hef:0}"));   // no chumbador de maior coordenada
            string rotChapa = embutida ? (lig.Inserto!.Cantoneira ? $"cantoneira {t:0.#} mm, aba de {lig.Inserto.AbaExposta * 1000:0} mm, embutida rente" : $"chapa {t:0.#} mm embutida rente ao concreto") :
                $"chapa {t:0.#} mm" + (g > 0.1 && !chapa.SobrePorcasSemGraute ? $" · graute {g:0} mm" : g > 0.1 ? $" · {g:0} mm sobre porcas" : "");
            v.Textos.Add(new TextoDoDetalhe(new Point2(c0 + 10, -yAlc + (cortado ? 40 : 15)), rotChapa, 2));
            v.Cotas.Add(new CotaDaVista(new Point2(-meio, topoDaChapa), new Point2(meio, topoDaChapa), 45, ""));
            // distância dos chumbadores às bordas do elemento, quando a borda está na vista
            if (double.IsFinite(c0) && c0 > -meio - folga + 1 && posicoes.Count > 0)
            {
                // The dimension offset lifts past the plate top, so it clears the plate and the
                // nuts.
                v.Cotas.Add(new CotaDaVista(new Point2(c0, 0), new Point2(posicoes.Min(), 0), 30 + Math.Max(0, topoDaChapa), ""));
            }
            if (double.IsFinite(c1) && c1 < meio + folga - 1 && posicoes.Count > 0)
            {
                v.Cotas.Add(new CotaDaVista(new Point2(posicoes.Max(), 0), new Point2(c1, 0), 30 + Math.Max(0, topoDaChapa), ""));
            }
            return v;
        }
    }

    // Estribos de suspensão no corte: dois ramos a ±raio do chumbador, ligados no topo sob o cobrimento;
    // no fundo, os ganchos a 90° para fora (só quando o corte mostra o fundo do elemento).
    private static void DesenharEstribos(VistaDoDetalhe v, SuspensaoDaAncoragem s, IEnumerable<double> posicoes, double h, double fundo, bool cortado, double c0, double c1)
    {
        double raio = s.Raio * 1000, cob = s.Cobrimento * 1000, phi = s.Phi * 1000;
        double yTopo = -cob;
        // When the view is cut, the legs stop at the cut line and the hooks are left out, because
        // the true bottom is not shown.
        double yFundo = cortado ? -fundo : -(h - cob);
        double ponta = RebarDetailing.PontaRetaDoGancho(phi, GanchoDaBarra.Reto90);
        foreach (double p in posicoes)
        {
            // Legs are kept 5 mm inside the drawn concrete, so a stirrup near an edge never draws
            // outside the element.
            double x0 = Math.Max(c0 + 5, p - raio);
            double x1 = Math.Min(c1 - 5, p + raio);
            v.Linha(x0, yTopo, x0, yFundo, TracoDoDetalhe.Armadura);
            v.Linha(x1, yTopo, x1, yFundo, TracoDoDetalhe.Armadura);
            v.Linha(x0, yTopo, x1, yTopo, TracoDoDetalhe.Armadura);
            if (!cortado)
            {
                v.Linha(x0, yFundo, Math.Max(c0 + 5, x0 - ponta), yFundo, TracoDoDetalhe.Armadura);
                v.Linha(x1, yFundo, Math.Min(c1 - 5, x1 + ponta), yFundo, TracoDoDetalhe.Armadura);
            }
        }
    }

    // Comprimento do estribo U (mm): dois ramos pela espessura menos os cobrimentos, a ligação entre
    // eles (2·raio) e os ganchos a 90° nas pontas.
    public static double ComprimentoDoEstriboDeSuspensao(SuspensaoDaAncoragem s, double espessuraMm)
    {
        double phiMm = s.Phi * 1000;
        double raioMm = s.Raio * 1000;
        // The leg is the thickness minus cover top and bottom, and it never goes below zero.
        // Example: h = 400, cover 30 mm gives 340 per leg.
        double ramo = Math.Max(0, espessuraMm - 2 * s.Cobrimento * 1000);
        return RebarDetailing.ArredondarCm(2 * ramo + 2 * raioMm + 2 * RebarDetailing.AcrescimoDoGancho(phiMm, CategoriaDoVergalhao.CA50, GanchoDaBarra.Reto90));
    }

    // porca (0,8·d) e sobra da rosca (1/4 do diâmetro, mínimo 1 cm), em mm
    private static double Porca(double d) => 0.8 * d;
    private static double Sobra(double d) => Math.Max(10, 0.25 * d);
    /// <summary>
    /// This is the anchor bar length in mm, rounded by ArredondarCm. It is 0 for post-installed
    /// anchors, because those are bought as a set.
    /// </summary>
    public static double ComprimentoTotal(Chumbador ch, ChapaDaAncoragem chapa, bool embutida = false)
    {
        double dMm = ch.Diametro * 1000;
        if (ch.PinoSoldado)
        {
            // A welded stud uses its catalogue length. It is checked first, so it wins over the
            // insert and bar branches.
            return Math.Round(ch.ComprimentoDoPino * 1000);
        }
        // Inserto de barra: hef mais o gancho de 90° na ponta embutida.
        if (embutida || ch.BarraSoldada)
        {
            return ch.PosInstalado ? 0 : RebarDetailing.ArredondarCm(ch.Hef * 1000 + RebarDetailing.AcrescimoDoGancho(dMm, CategoriaDoVergalhao.CA50, GanchoDaBarra.Reto90));
        }
        // The washer is at least 6.3 mm thick, or d/4 when larger. Example: d = 24 gives 6.3, and
        // d = 32 gives 8.
        double quinaMm = Math.Max(0.0063, ch.Diametro / 4) * 1000;
        // The thread above the face covers grout, plate, washer, nut and the thread projection.
        // With no grout, a second nut for levelling is added.
        double rosca = chapa.Graute * 1000 + chapa.Espessura * 1000 + quinaMm + Porca(dMm) + Sobra(dMm)
            + (chapa.SobrePorcasSemGraute ? Porca(dMm) : 0);
        double embutimento;
        switch (ch.Tipo)
        {
            case TipoDeChumbador.MoldadoComCabeca:                                      // hef, cabeça, porca e sobra
                embutimento = ch.Hef * 1000 + ch.EspessuraDaCabeca * 1000 + Porca(dMm) + Sobra(dMm);
                break;
            case TipoDeChumbador.MoldadoComGancho:                                      // gancho na ponta de baixo
                embutimento = ch.Hef * 1000 + RebarDetailing.AcrescimoDoGancho(dMm, ch.BarraNervurada ? CategoriaDoVergalhao.CA50 : CategoriaDoVergalhao.CA25, ch.BarraNervurada ? GanchoDaBarra.Reto90 : GanchoDaBarra.Agudo45);
                break;
            default:                                                                    // só a parte acima da face
                embutimento = 0;
                break;
        }
        // O chumbador pós-instalado é comprado pronto (fabricante + tamanho da tabela do produto):
        // a lista de materiais e as notas vêm do produto.
        return ch.PosInstalado ? 0 : RebarDetailing.ArredondarCm(rosca + embutimento);
    }

    // ── inserto embutido: chapa/cantoneira com um pino com cabeça ou uma barra dobrada por ponto,
    //    soldado na face de baixo da peça.
    private static void DesenharDoInserto(VistaDoDetalhe v, Chumbador ch, double p, double d, double hef, double t)
    {
        // Here dMm holds the radius, not a diameter in mm.
        double dMm = d / 2, yFace = -t;                                     // dMm: raio da barra; yFace: cota da face de baixo da peça
        v.Linha(p, yFace + 10, p, yFace - hef - 30, TracoDoDetalhe.Eixo);   // eixo do elemento
        if (ch.PinoSoldado)
        {
            double hCab = ch.EspessuraDaCabeca * 1000, bCab = ch.MedidaDaCabeca * 1000;
            v.Retangulo(p - dMm, yFace - hef, p + dMm, yFace, TracoDoDetalhe.Chumbador);          // o pino de ø d
            v.Retangulo(p - bCab / 2, yFace - hef - hCab, p + bCab / 2, yFace - hef, TracoDoDetalhe.Chumbador);   // a cabeça, na ponta embutida
            v.Poligonos.Add(new PoligonoDoDetalhe(new[] {
                new Point2(p - dMm - 2, yFace), new Point2(p - dMm, yFace - 3),
                new Point2(p + dMm, yFace - 3), new Point2(p + dMm + 2, yFace) }, TracoDoDetalhe.Chumbador, true));   // o cordão de solda
            return;
        }
        // Barra com dobra a 90° na ponta embutida
        v.Linha(p - dMm, yFace, p - dMm, yFace - hef, TracoDoDetalhe.Chumbador);
        v.Linha(p + dMm, yFace, p + dMm, yFace - hef, TracoDoDetalhe.Chumbador);
        // The bend radius is measured to the bar axis, as half the mandrel diameter plus half the
        // bar.
        double rDobMm = RebarDetailing.DiametroDeDobra(d, CategoriaDoVergalhao.CA50, false) / 2 + dMm;   // do eixo da barra
        double pontaMm = RebarDetailing.PontaRetaDoGancho(d, GanchoDaBarra.Reto90);
        var meia = new List<Point2>();
        for (int i = 0; i <= 8; i++)                                                      // a dobra de 90°
        {
            // Angles run from π to 3π/2, which sweeps the quarter bend from the leg down to
            // horizontal, pointing in +x.
            double a = Math.PI + i * Math.PI / 2 / 8;
            meia.Add(new Point2(p + rDobMm + rDobMm * Math.Cos(a), yFace - hef + rDobMm * Math.Sin(a)));
        }
        meia.Add(new Point2(p + rDobMm + pontaMm, yFace - hef - rDobMm));                 // a ponta reta
        v.Poligonos.Add(new PoligonoDoDetalhe(meia, TracoDoDetalhe.Chumbador));
        v.Poligonos.Add(new PoligonoDoDetalhe(new[] {
            new Point2(p - dMm - 4, yFace), new Point2(p - dMm, yFace - 4) }, TracoDoDetalhe.Chumbador));   // filete de solda, de cada lado
        v.Poligonos.Add(new PoligonoDoDetalhe(new[] {
            new Point2(p + dMm + 4, yFace), new Point2(p + dMm, yFace - 4) }, TracoDoDetalhe.Chumbador));
    }

    private static void DesenharChumbador(VistaDoDetalhe v, Chumbador ch, double p, double d, double hef, double g, double t)
    {
        double dMm = d / 2;
        // Drawn with the same 6.3 mm and 0.8·d rules as ComprimentoTotal, so the drawing matches
        // the listed length.
        double quinaMm = Math.Max(6.3, d / 4), hPorca = Porca(d);            // espessura da arruela e altura da porca
        double yFace = g + t;                                               // topo da chapa (y = 0 é a superfície do concreto)
        if (ch.PosInstalado)
        {
            // Pós-instalado: o furo da broca, a haste e, sobre a chapa, arruela e porca (químico) ou a cabeça (mecânico).
            ProdutoDeAncoragem prod = ch.Produto;
            // The drill hole is drawn at least as wide as the bar and as deep as hef, even if the
            // product data is smaller.
            double broca = Math.Max(prod.DiametroDaBroca * 1000, d), prof = Math.Max(prod.ProfundidadeDoFuro * 1000, hef);
            v.Retangulo(p - broca / 2, -prof, p + broca / 2, 0, TracoDoDetalhe.Oculto);                 // o furo da broca
            // A chemical rod shows a full nut above the plate. A mechanical anchor shows only a
            // short head, taken as 0.2 of the nut height.
            v.Retangulo(p - dMm, -hef, p + dMm, yFace + quinaMm + hPorca * (ch.Tipo == TipoDeChumbador.Quimico ? 1 : .2),
                TracoDoDetalhe.Chumbador);                                                              // a haste
            if (ch.Tipo == TipoDeChumbador.Quimico)
            {
                v.Retangulo(p - 1.5 * dMm - .5, yFace, p + 1.5 * dMm + .5, yFace + quinaMm, TracoDoDetalhe.Chumbador);   // a arruela, sobre a chapa
                v.Retangulo(p - .9 * d, yFace + quinaMm, p + .9 * d, yFace + quinaMm + hPorca, TracoDoDetalhe.Chumbador); // a porca
            }
            else                                                                                        // mecânico: a cabeça sobre a chapa
            {
                v.Retangulo(p - d, yFace, p + d, yFace + Math.Max(4, .5 * d), TracoDoDetalhe.Chumbador);
            }
            v.Linha(p, -prof - 10, p, yFace + 10 + quinaMm + hPorca, TracoDoDetalhe.Eixo);              // eixo do chumbador acabado
            return;
        }
        double sobra = Sobra(d);                                            // 1/4 d de sobra (mín. 1 cm)
        double yTop = yFace + quinaMm + hPorca + sobra;                     // topo da sobra
        v.Linha(p - dMm, -hef, p - dMm, yTop, TracoDoDetalhe.Chumbador);    // corpo rosqueado (∅ d) até o topo
        v.Linha(p + dMm, -hef, p + dMm, yTop, TracoDoDetalhe.Chumbador);
        v.Linha(p - dMm, yTop, p + dMm, yTop, TracoDoDetalhe.Chumbador);
        v.Linha(p, -hef - 20, p, yTop + 10, TracoDoDetalhe.Eixo);           // eixo do chumbador
        v.Retangulo(p - 1.5 * d, yFace, p + 1.5 * d, yFace + quinaMm, TracoDoDetalhe.Chumbador);    // arruela sobre a chapa
        v.Retangulo(p - .9 * d, yFace + quinaMm, p + .9 * d, yFace + quinaMm + hPorca, TracoDoDetalhe.Chumbador);   // porca com a chapa
        // A levelling nut is drawn only when the grout gap holds a nut plus 2 mm. The nut count in
        // MontarMateriais uses the same threshold.
        if (g >= hPorca + 2)                                                // porca de nivelamento sob a chapa
        {
            v.Retangulo(p - .9 * d, g - hPorca, p + .9 * d, g, TracoDoDetalhe.Chumbador);
        }
        if (ch.Tipo == TipoDeChumbador.MoldadoComCabeca)                    // a cabeça na ponta embutida, presa por porca
        {
            double hCab = ch.EspessuraDaCabeca * 1000, bCab = ch.MedidaDaCabeca * 1000;
            v.Retangulo(p - bCab / 2, -hef - hCab, p + bCab / 2, -hef, TracoDoDetalhe.Chumbador);   // a placa
            v.Retangulo(p - .9 * d, -hef - hCab - hPorca, p + .9 * d, -hef - hCab, TracoDoDetalhe.Chumbador);
            v.Linha(p - dMm, -hef - hCab - hPorca - sobra, p - dMm, -hef - hCab, TracoDoDetalhe.Chumbador);
            v.Linha(p + dMm, -hef - hCab - hPorca - sobra, p + dMm, -hef - hCab, TracoDoDetalhe.Chumbador);
        }
        else if (ch.BarraNervurada)                                         // barra nervurada: gancho de 90° na ponta de baixo
        {
            double xN = RebarDetailing.DiametroDeDobra(d, CategoriaDoVergalhao.CA50, false) / 2 + dMm;   // do eixo da barra
            double pontaN = RebarDetailing.PontaRetaDoGancho(d, GanchoDaBarra.Reto90);
            var meia = new List<Point2>();
            for (int i = 0; i <= 8; i++)                                                  // a dobra de 90°
            {
                double a = Math.PI + i * Math.PI / 2 / 8;
                meia.Add(new Point2(p + xN + xN * Math.Cos(a), -hef + xN * Math.Sin(a)));
            }
            meia.Add(new Point2(p + xN + pontaN, -hef - xN));
            v.Poligonos.Add(new PoligonoDoDetalhe(meia, TracoDoDetalhe.Chumbador));
        }
        else                                                                            // barra lisa CA-25: gancho em meia volta
        {
            double xN = RebarDetailing.DiametroDeDobra(d, CategoriaDoVergalhao.CA25, false) / 2 + dMm;   // do eixo da barra
            double pontaN = RebarDetailing.PontaRetaDoGancho(d, GanchoDaBarra.Agudo45);
            var meia = new List<Point2>();
            for (int i = 0; i <= 12; i++)                                                 // meia volta ↓ → ↑
            {
                // Angles go from π to 0 with the y term negated, so the half turn passes below the
                // tip and comes back up on the +x side.
                double a = Math.PI - i * Math.PI / 12;
                meia.Add(new Point2(p + xN + xN * Math.Cos(a), -hef - xN * Math.Sin(a)));
            }
            meia.Add(new Point2(p + 2 * xN, -hef + pontaN));                              // a ponta reta volta para o topo
            v.Poligonos.Add(new PoligonoDoDetalhe(meia, TracoDoDetalhe.Chumbador));
        }
    }

    // ── lista de materiais: haste, porcas, arruelas (sobre a chapa), cabeça e a chapa, com a
    //    quantidade de chumbadores. Pesos pela massa do aço (7850 kg/m³).
    private static void MontarMateriais(DetalheDaAncoragem det, AncoragemVerificada a, double comprimento)
    {
        LigacaoAcoConcreto lig = a.Ligacao;
        Chumbador ch = lig.Chumbador;
        int n = lig.Posicoes.Count;
        double dMm = ch.Diametro * 1000;
        InsertoEmbutido? inserto = lig.Inserto;
        if (inserto is not null)
        {
            // Inserto: pinos com cabeça ou barras soldados na peça embutida, que não tem furo.
            ChapaDaAncoragem insChapa = lig.Chapa;
            if (ch.PinoSoldado)
            {
                // The weight is a solid cylinder in metres times 7850 kg/m³, so the head is not
                // counted.
                double acoPino = (Math.PI / 4) * ch.Diametro * ch.Diametro * ch.ComprimentoDoPino * 7850;    // m²·m·kg/m³
                det.Materiais.Add(new[] { "1", $"Pino com cabeça ø{Formatar(dMm, "0.#")} × {Formatar(comprimento, "0")} mm, cabeça ø{Formatar(ch.MedidaDaCabeca * 1000, "0")} × {Formatar(ch.EspessuraDaCabeca * 1000, "0")}, {ch.Aco?.Nome}, soldado por arco", Formatar(n, "0"), Formatar(acoPino * n, "0.0") });
            }
            else
            {
                double acoBarra = RebarDetailing.MassaPorMetro(dMm) * comprimento / 1000;                   // kg/m × m
                det.Materiais.Add(new[] { "1", $"Barra ø{Formatar(dMm, "0.#")} mm CA-50 soldável, L = {Formatar(comprimento, "0")} mm, com dobra a 90° — filete de {Formatar(a.PernaDaSoldaDaBarra * 1000, "0")} mm em volta", Formatar(n, "0"), Formatar(acoBarra * n, "0.0") });
            }
            // An angle adds its exposed leg, width × leg × thickness, to the embedded leg weight.
            // The corner is counted twice.
            double acoPeca2 = insChapa.Largura * insChapa.Altura * insChapa.Espessura * 7850;
            if (inserto.Cantoneira)
            {
                double acoCan = insChapa.Largura * inserto.AbaExposta * insChapa.Espessura * 7850;   // a aba vertical que aparece
                det.Materiais.Add(new[] { "2", $"Cantoneira L {Formatar(inserto.AbaExposta * 1000, "0")} × {Formatar(insChapa.Altura * 1000, "0")} × {Formatar(insChapa.Espessura * 1000, "0.#")} mm, comprimento {Formatar(insChapa.Largura * 1000, "0")} mm, {insChapa.Aco.Nome} (a aba de {Formatar(insChapa.Altura * 1000, "0")} embutida)", "1", Formatar(acoPeca2 + acoCan, "0.0") });
            }
            else
            {
                det.Materiais.Add(new[] { "2", $"Chapa embutida {Formatar(insChapa.Espessura * 1000, "0.#")} × {Formatar(insChapa.Largura * 1000, "0")} × {Formatar(insChapa.Altura * 1000, "0")} mm, {insChapa.Aco.Nome}, sem furo", "1", Formatar(acoPeca2, "0.0") });   // sem furo: cada pino é soldado no ponto dele
            }
            // Insert lists end here, with no bored plate or grout line.
            return;
        }
        if (ch.PosInstalado)
        {
            ProdutoDeAncoragem prod = ch.Produto;
            det.Materiais.Add(new[] { "1", $"{prod.Fabricante} {prod.Nome} — broca ø{Formatar(prod.DiametroDaBroca * 1000, "0.#")}, furo de {Formatar(prod.ProfundidadeDoFuro * 1000, "0")} mm",
                Formatar(n, "0"), "" });                                                 // conjunto do fabricante, sem peso
            if (prod.Tipo == TipoDeChumbador.Quimico)
            {
                det.Materiais.Add(new[] { "2", "Adesivo " + prod.Linha + " (pelo volume do furo, da ficha)", "", "" });
            }
        }
        else
        {
            double acoChumb = RebarDetailing.MassaPorMetro(dMm) * comprimento / 1000;        // kg/m × m
            string rotChumb = ch.Tipo == TipoDeChumbador.MoldadoComCabeca ? "rosca nas duas pontas" : "rosca em cima, gancho embaixo";
            det.Materiais.Add(new[] { "1", $"Chumbador ø{Formatar(dMm, "0.##")} mm {ch.Aco?.Nome}, L = {Formatar(comprimento, "0")} mm, {rotChumb}", Formatar(n, "0"), Formatar(acoChumb * n, "0.0") });   // as porcas vão na linha da porca
            // porca sobre a chapa, a de nivelamento (quando cabe sob a chapa) e a da cabeça
            int porcasPorChumb = n * ((lig.Chapa.SobrePorcasSemGraute || lig.Chapa.Graute * 1000 >= Porca(dMm) + 2 ? 2 : 1) + (ch.Tipo == TipoDeChumbador.MoldadoComCabeca ? 1 : 0));
            det.Materiais.Add(new[] { "2", $"Porca sextavada ø{Formatar(dMm, "0.##")} mm", Formatar(porcasPorChumb, "0"), "" });
            det.Materiais.Add(new[] { "3", $"Arruela lisa ø{Formatar(dMm, "0.##")} mm (sobre a chapa)", Formatar(n, "0"), "" });
            if (ch.Tipo == TipoDeChumbador.MoldadoComCabeca)
            {
                string rotCab = ch.Cabeca == CabecaDoChumbador.PlacaQuadrada
                    ? $"Placa {Formatar(ch.MedidaDaCabeca * 1000, "0")} × {Formatar(ch.MedidaDaCabeca * 1000, "0")} × {Formatar(ch.EspessuraDaCabeca * 1000, "0.#")} mm, furo ø{Formatar(dMm + 2, "0")}"
                    : $"Arruela de ancoragem ø{Formatar(ch.MedidaDaCabeca * 1000, "0")} × {Formatar(ch.EspessuraDaCabeca * 1000, "0.#")} mm, furo ø{Formatar(dMm + 2, "0")}";
                det.Materiais.Add(new[] { "4", rotCab + " (a cabeça, na ponta embutida)", Formatar(n, "0"), "" });
            }
        }
        ChapaDaAncoragem chapa = lig.Chapa;
        // Steel volume minus n round holes of hole diameter, times 7850. Example: 300×300×20 mm
        // with four 26 mm holes weighs 14.13 − 0.33 ≈ 13.8 kg.
        double acoChapa = chapa.Largura * chapa.Altura * chapa.Espessura * 7850 - n * (Math.PI / 4) * Math.Pow(ch.FuroNaChapa, 2) * chapa.Espessura * 7850;   // m³ → ×7850; furos descontados
        det.Materiais.Add(new[] { (det.Materiais.Count + 1).ToString(), $"Chapa {Formatar(chapa.Espessura * 1000, "0.#")} × {Formatar(chapa.Largura * 1000, "0")} × {Formatar(chapa.Altura * 1000, "0")} mm, {chapa.Aco.Nome}, {n} furos ø{Formatar(ch.FuroNaChapa * 1000, "0.#")}", "1", Formatar(acoChapa, "0.0") });
        if (chapa.Graute > 0 && !chapa.SobrePorcasSemGraute)
        {
            det.Materiais.Add(new[] { (det.Materiais.Count + 1).ToString(), $"Graute sem retração, fck ≥ 30 MPa, {Formatar(chapa.Graute * 1000, "0")} mm", "", "" });
        }
    }

    // ── notas de execução/fabricação: o concreto, o tipo de ancoragem (inserto, pós-instalado ou
    //    moldado no local), a armadura de suspensão e o cone do cálculo.
    private static void MontarNotas(DetalheDaAncoragem det, AncoragemVerificada a)
    {
        LigacaoAcoConcreto lig = a.Ligacao;
        Chumbador ch = lig.Chumbador;
        // The first note always carries units and the concrete strength. Uncracked concrete is
        // flagged for confirmation.
        det.Notas.Add("Cotas em milímetros. Concreto do elemento com fck = " + FormatarNota(lig.Concreto.FckMPa, "0") + " MPa" + (lig.Concreto.Fissurado ? " (calculado como fissurado)." : " (calculado como NÃO fissurado — confirmar)."));
        InsertoEmbutido? inserto = lig.Inserto;
        if (inserto is not null)
        {
            // O que é a peça e como apoia: chapa plana rente, cantoneira (uma aba vertical rente)
            det.Notas.Add((inserto.Cantoneira ? "Cantoneira" : "Chapa") + " embutida rente à face do concreto, presa na fôrma (gabarito) antes da concretagem; conferir prumo, nível e a posição antes de concretar, e vibrar bem sob a chapa para não deixar vazio.");
            // a solda da ligação ao pino/barra
            if (ch.PinoSoldado)
            {
                det.Notas.Add("Pinos soldados por arco (ISO 14555 / AWS D1.1) com o procedimento do fornecedor; ensaio de dobramento a 30° em um pino de cada inserto, no início da produção. Chapa com espessura de no mínimo d/2,5 sob o pino.");
            }
            else
            {
                det.Notas.Add("Barras CA-50 soldáveis (NBR 7480) — o CA-50 comum perde resistência no calor da solda —, soldadas com filete de " + FormatarNota(a.PernaDaSoldaDaBarra * 1000, "0") + " mm em toda a volta, eletrodo E70XX.");
            }
            det.Notas.Add("Cobrimento sob a cabeça do pino ou a dobra da barra de no mínimo " + FormatarNota(lig.CobrimentoDaPonta * 1000, "0") + " mm; o pino não pode cortar a armadura da peça — ajustar a armadura em volta antes de concretar.");
            det.Notas.Add("Face exposta protegida contra corrosão (galvanização a fogo ou pintura) antes da montagem; a solda da peça na chapa é feita depois da cura, com cuidado com o calor junto ao concreto.");
        }
        else if (ch.PosInstalado)
        {
            ProdutoDeAncoragem prod = ch.Produto;
            det.Notas.Add("Furo com broca de ø" + FormatarNota(prod.DiametroDaBroca * 1000, "0.#") + " mm" + $" até {FormatarNota(prod.ProfundidadeDoFuro * 1000, "0")} mm, perpendicular à superfície; " +
                "limpar o furo (sopro e escova) antes de instalar.");
            if (prod.TorqueNm > 0)
            {
                det.Notas.Add($"Torque de instalação: {FormatarNota(prod.TorqueNm, "0")} N·m{(prod.Chave.Length > 0 ? " (chave " + prod.Chave + ")" : "")}. Usar torquímetro.");
            }
            if (prod.Tipo == TipoDeChumbador.Quimico)
            {
                det.Notas.Add("Respeitar o tempo de cura do adesivo pela temperatura do concreto, da ficha do fabricante, antes de carregar.");
            }
            det.Notas.Add($"Distância mínima à borda {FormatarNota(prod.BordaMinima * 1000, "0")} mm e entre chumbadores {FormatarNota(prod.EspacamentoMinimo * 1000, "0")} mm (ficha). " +
                         "Não furar em juntas nem sobre a armadura: localizar as barras antes.");
            if (!string.IsNullOrWhiteSpace(prod.Observacao))
            {
                det.Notas.Add(prod.Observacao!);
            }
        }
        else
        {
            det.Notas.Add("Chumbadores posicionados com gabarito de chapa (os furos da chapa definitiva) preso na fôrma antes da concretagem; conferir prumo e a altura da rosca acima do concreto.");
            det.Notas.Add("Cobrimento sob a cabeça embutida de no mínimo " + FormatarNota(lig.CobrimentoDaPonta * 1000, "0") + " mm.");
            if (lig.Chapa.Graute > 0 && !lig.Chapa.SobrePorcasSemGraute)
            {
                det.Notas.Add("Nivelar a chapa pelas porcas e grautear com graute sem retração de fck ≥ 30 MPa, preenchendo toda a área sob a chapa.");
            }
        }
        SuspensaoDaAncoragem? sus = a.Suspensao;
        if (sus is not null)
        {
            // Radius and cover are printed in cm, using ×100 from metres, while diameters are in
            // mm.
            det.Notas.Add($"Armadura de suspensão (o cone de concreto sozinho não segura a tração): {sus.Ramos} ramos ø{FormatarNota(sus.Phi * 1000, "0.#")} CA-50 em {sus.Estribos} estribo(s) em U, de pernas verticais a {FormatarNota(sus.Raio * 100, "0")} cm do eixo dos chumbadores mais tracionados (o círculo da planta), " +
                          $"ligados no topo a {FormatarNota(sus.Cobrimento * 100, "0")} cm da face e com gancho a 90° no fundo, além do cone; amarrar na armadura do elemento. " +
                          "Hipótese do programa: a 7.2.1.9 da EN 1992-4 não foi conferida, as contas são da NBR 6118 — conferir com o projetista do concreto.");
        }
        det.Notas.Add("O cone e as áreas projetadas tracejados na planta são os do cálculo (EN 1992-4): não deixar furo, eletroduto ou junta dentro deles sem refazer a conta.");
    }

    // números no formato brasileiro (vírgula decimal), na lista de materiais e nas notas
    internal static string Formatar(double v, string f = "0") => v.ToString(f, CultureInfo.GetCultureInfo("pt-BR"));
    internal static string FormatarNota(double v, string f = "0") => v.ToString(f, CultureInfo.GetCultureInfo("pt-BR"));
}
