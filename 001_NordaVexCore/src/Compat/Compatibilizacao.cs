using NordaVex.Core.Building;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Compat;

/// <summary>
/// Compatibilização: os conflitos que o projetista precisa resolver antes de seguir. O motor vale
/// para o modelo inteiro ou para um pavimento, inclusive entre redes de disciplinas diferentes que
/// se cruzam. As posições estão em unidades de projeto; <c>metrosPorUnidade</c> converte para metros.
/// </summary>
public static class Compatibilizacao
{
    /// <summary>
    /// Tolerância de contato: o que cabe no nó da planta é silêncio.
    /// </summary>
    public const double ToleranciaM = 0.02;

    /// <summary>
    /// Cruzamento visado entre duas redes, em graus. Abaixo disso elas, em vez de cruzarem, <em>correm
    /// na mesma passagem</em> (cf. FuroEmViga.Avaliar).
    /// </summary>
    private const double AnguloDeCruzamento = 30.0;

    /// <summary>
    /// Número no padrão do texto da compatibilização (vírgula decimal, sem milhar — o mesmo que o
    /// resto do app usa para metros e milímetros).
    /// </summary>
    private static string N1(double v) => v.ToString("0.#", Pt);
    /// <summary>
    /// Two fixed decimals, used for run lengths in metres.
    /// </summary>
    private static string N2(double v) => v.ToString("0.00", Pt);

    /// <summary>
    /// Fixed pt-BR culture, so the decimal comma does not depend on the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Todos os conflitos do modelo — por pavimento, ou, com <paramref name="pavimento"/> nulo, do
    /// modelo inteiro. Graves primeiro, depois por tipo e pela posição (para o resultado não mudar
    /// entre execuções e o relatório sair na mesma ordem).
    /// </summary>
    public static List<Conflito> Detectar(BuildingModel modelo, double metrosPorUnidade, Level? pavimento = null)
    {
        double m = metrosPorUnidade;
        List<Conflito> conflitos = new();

        void Reportar(TipoDeConflito tipo, BuildingElement a, BuildingElement b, Point2 onde,
                      string descricao, string? norma, bool grave, string? variante = null)
        {
            // Acceptance is matched only through the key, so anything that changes Chave's inputs
            // or format turns every stored accepted clash back to open.
            string chave = Chave(tipo, a.Id, b.Id, onde, m) + variante;
            conflitos.Add(new Conflito(chave, tipo, a.Id, b.Id, onde, descricao, norma, grave,
                                       modelo.ConflitosAceitos.Contains(chave) ? EstadoDoConflito.Aceito
                                                                               : EstadoDoConflito.Aberto));
        }

        // O conjunto examinado: o modelo inteiro — ou, com pavimento, só o que é do pavimento.
        List<BuildingElement> conjunto = pavimento == null ? modelo.Elementos : modelo.Do(pavimento).ToList();
        // Each column's footprint is computed once and reused for networks, devices, furniture and
        // beam supports.
        var pilares = conjunto.OfType<ColumnElement>()
                              .Select(p => (Pilar: p, Pegada: PegadaDoPilar(p, m)))
                              .ToList();
        // Zero-length beams and walls are dropped here, which keeps Faixa and the beam axis from
        // dividing by zero.
        var vigas = conjunto.OfType<BeamElement>().Where(v => v.Comprimento > 1e-9).ToList();
        var paredes = conjunto.OfType<WallElement>().Where(p => p.Comprimento > 1e-9).ToList();
        // Os furos feitos por rede em cada viga, para checar depois o afastamento entre eles.
        var furos = new Dictionary<Guid, List<(double Posicao, double Diametro, Guid Rede, Point2 Onde)>>();

        foreach (var rede in conjunto.OfType<NetworkElement>())
        {
            for (int i = 0; i + 1 < rede.Caminho.Count; i++)
            {
                Point2 a0 = rede.Caminho[i], a1 = rede.Caminho[i + 1];

                // rede que atravessa pilar (cf. NBR 6118:2026, 13.2.6 (c))
                foreach (var (pilar, pegada) in pilares)
                {
                    var r = Recortar(a0, a1, pegada);
                    if (r is null)
                        continue;
                    (double t0, double t1) = r.Value;
                    // Length of the part inside the footprint, in metres: the parameter span times
                    // the segment length times m. Example: span 0.01 on a 2000-unit segment with m
                    // = 0.001 gives 0.02 m, which is reported. A run of 5 mm or less is treated as
                    // touching.
                    if ((t1 - t0) * a0.DistanceTo(a1) * m <= 0.005) // < 5 mm de trecho dentro
                        continue;
                    Point2 onde = Ponto(a0, a1, (t0 + t1) / 2);
                    Reportar(TipoDeConflito.RedeNoPilar, rede, pilar, onde,
                        $"{rede.Tipo.Nome} atravessa o pilar ({pilar.Tipo.Nome}).",
                        "NBR 6118:2026, 13.2.6 (c): canalização embutida em pilar de concreto, sem abertura para drenagem, não é permitida; passe a rede por fora do pilar.",
                        grave: true);
                }

                // rede que corre ao longo de / cai dentro de viga (cf. NBR 6118:2026, 13.2.5 e 13.2.5.1)
                foreach (var viga in vigas)
                {
                    var r = Recortar(a0, a1, PegadaDaViga(viga, m));
                    if (r is null)
                        continue;
                    (double t0, double t1) = r.Value;
                    if ((t1 - t0) * a0.DistanceTo(a1) * m <= 0.005)
                        continue;
                    Point2 onde = Ponto(a0, a1, (t0 + t1) / 2);
                    // Ângulo entre os dois: acima do de cruzamento, a rede cruza a viga (um furo);
                    // abaixo, corre ao longo dela.
                    double angulo = AnguloEntre(a0, a1, viga.Inicio, viga.Fim);
                    // A type with no width is assessed as 0.3 m wide.
                    double larguraViga = viga.Tipo.LarguraM > 0 ? viga.Tipo.LarguraM : 0.3;
                    // Below 30° the segment is taken as running along the beam and is always
                    // serious. At 30° or more it is a single hole, judged by the exemption rule.
                    if (angulo < AnguloDeCruzamento)
                    {
                        Reportar(TipoDeConflito.RedeNaViga, rede, viga, onde,
                            $"{rede.Tipo.Nome} corre ao longo da viga ({viga.Tipo.Nome}) por {N2((t1 - t0) * a0.DistanceTo(a1) * m)} m — " +
                            "se ela passa na altura da viga, fica embutida nela.",
                            "NBR 6118:2026, 13.2.5: furo ou canalização em viga deve ter o efeito verificado; não é furo na largura.",
                            grave: true);
                    }
                    else
                    {
                        // Furo em viga, com a regra de dispensa: posição do furo ao longo da viga e
                        // as distâncias às faces dos apoios. O que o desenho não diz segue como
                        // pendência na mensagem.
                        double posicaoNaViga = Projecao(viga.Inicio, viga.Fim, onde) * m;
                        double comprimento = viga.Comprimento * m;
                        // The network type's thickness stands in as the hole diameter, both for
                        // the exemption check and for the spacing check below.
                        double espessura = rede.Tipo.EspessuraM;
                        double distInicio = FaceDoApoio(viga, inicio: true, pilares, m);
                        double distFim = FaceDoApoio(viga, inicio: false, pilares, m);
                        // Distances are measured from the support faces, not the beam ends.
                        // Example: a hole at 1.5 m on a 6 m beam, with a 0.2 m half-column at each
                        // end, passes 1.3 m and 4.3 m. With no column at an end the distance runs
                        // to the beam end. The 0.03 is passed through unchanged.
                        AvaliacaoDoFuro av = FuroEmViga.Avaliar(larguraViga, espessura,
                            distanciaAoApoioEsquerdoM: posicaoNaViga - distInicio,
                            distanciaAoApoioDireitoM: comprimento - posicaoNaViga - distFim, 0.03);
                        // Every crossing hole is collected per beam, whether exempt or not, so the
                        // spacing check sees them all.
                        if (!furos.TryGetValue(viga.Id, out List<(double, double, Guid, Point2)>? doFuro))
                            furos[viga.Id] = doFuro = new List<(double, double, Guid, Point2)>();
                        doFuro.Add((posicaoNaViga, espessura, rede.Id, onde));

                        string msg = av.Dispensa
                            ? $"{rede.Tipo.Nome} fura a viga ({viga.Tipo.Nome}): atende as condições de dispensa de verificação que o desenho permite conferir. " +
                              string.Join(" ", av.Notas.Select(n => $"Falta {n}"))
                            : $"{rede.Tipo.Nome} fura a viga ({viga.Tipo.Nome}) e NÃO dispensa verificação: {string.Join(" ", av.Motivos)}";
                        Reportar(TipoDeConflito.RedeNaViga, rede, viga, onde, msg,
                                 "NBR 6118:2026, 13.2.5.1", grave: !av.Dispensa);
                    }
                }
            }
        }

        // Furos em seguida na mesma viga: a dispensa vale furo a furo; furos próximos demais
        // formam uma abertura.
        foreach (var (idViga, itens) in furos)
        {
            // Holes keyed by an id that no longer resolves to a beam are skipped.
            if (modelo.Buscar(idViga) is not BeamElement viga)
                continue;
            // This fallback width must match the one used when the hole was assessed, or the 2h
            // minimum would differ from the exemption check.
            double largura = viga.Tipo.LarguraM > 0 ? viga.Tipo.LarguraM : 0.3;
            List<(double Posicao, double Diametro, Guid Rede, Point2 Onde)> ordenados
                = itens.OrderBy(f => f.Posicao).ToList();
            // Holes are compared only with their next neighbour along the beam after sorting.
            // Three holes produce at most two spacing clashes.
            for (int i = 0; i + 1 < ordenados.Count; i++)
            {
                (double p0, double d0, Guid r0, Point2 onde0) = ordenados[i];
                (double p1, double d1, Guid r1, Point2 onde1) = ordenados[i + 1];
                if (FuroEmViga.EspacamentoDispensa(largura, p0, d0, p1, d1, out double sobra))
                    continue;
                // O conflito é do furo de trás: o de frente não tem outro furo antes dele.
                if (modelo.Buscar(r1) is not BuildingElement de)
                    continue;
                // The clash is reported on the later hole's network and location, so its key stays
                // tied to that hole, with a suffix that keeps it apart from the hole's own clash.
                Reportar(TipoDeConflito.RedeNaViga, de, viga, onde1,
                    $"furos próximos na mesma viga ({viga.Tipo.Nome}): {N1(sobra * 100)} cm entre faces; o mínimo é 2h = {N1(2 * largura * 100)} cm " +
                    "para dispensar a verificação — um conjunto de furos muito próximos deve ser tratado como abertura.",
                    "NBR 6118:2026, 13.2.5.1 (c) e 13.2.5", grave: true, variante: "|espacamento");
            }
        }

        // rede que cruza outra de disciplina diferente na planta (redes da mesma disciplina que
        // se cruzam não são reportadas aqui).
        var redes = conjunto.OfType<NetworkElement>().Where(r => r.Caminho.Count >= 2).ToList();
        // Tolerance converted to project units. Example: 0.02 m with m = 0.001 gives 20 units.
        double tolerancia = ToleranciaM / m;
        var caixas = redes.Select(r => (MinX: r.Caminho.Min(p => p.X), MaxX: r.Caminho.Max(p => p.X),
                                        MinY: r.Caminho.Min(p => p.Y), MaxY: r.Caminho.Max(p => p.Y))).ToArray();
        var disciplinas = redes.Select(r => Disciplinas.DoTipo(r.Tipo)).ToArray();
        for (int i = 0; i < redes.Count; i++)
        {
            for (int j = i + 1; j < redes.Count; j++)
            {
                // Pairs of the same discipline are never compared.
                if (disciplinas[i] == disciplinas[j])
                    continue;
                var bb = caixas[i];
                var bb2 = caixas[j];
                // Bounding-box rejection. Boxes that do not overlap cannot have intersecting
                // segments, which saves the segment-by-segment loop.
                if (bb.MaxX < bb2.MinX || bb2.MaxX < bb.MinX || bb.MaxY < bb2.MinY || bb2.MaxY < bb.MinY)
                    continue;
                NetworkElement ri = redes[i], rj = redes[j];
                for (int a = 0; a + 1 < ri.Caminho.Count; a++)
                {
                    for (int b = 0; b + 1 < rj.Caminho.Count; b++)
                    {
                        Point2? cruz = GeometryUtils.SegmentIntersection(ri.Caminho[a], ri.Caminho[a + 1],
                            rj.Caminho[b], rj.Caminho[b + 1]);
                        if (cruz is not Point2 p)
                            continue;
                        // o que cabe na tolerância do nó (o vértice final de um, o inicial do outro) não entra
                        if (p.DistanceTo(ri.Caminho[a]) < tolerancia || p.DistanceTo(ri.Caminho[a + 1]) < tolerancia
                            || p.DistanceTo(rj.Caminho[b]) < tolerancia || p.DistanceTo(rj.Caminho[b + 1]) < tolerancia)
                            continue;
                        Reportar(TipoDeConflito.RedeCruzaRede, ri, rj, p,
                            $"{ri.Tipo.Nome} ({Disciplinas.Nome(disciplinas[i])}) cruza {rj.Tipo.Nome} ({Disciplinas.Nome(disciplinas[j])}) na planta — " +
                            "o modelo não guarda a cota de passagem das redes; confira se passam em alturas diferentes.",
                            norma: null, grave: false);
                    }
                }
            }
        }

        // dispositivo que cai dentro de pilar; móvel que invade parede ou pilar
        foreach (DeviceElement dispositivo in conjunto.OfType<DeviceElement>())
        {
            foreach (var (pilar, pegada) in pilares)
            {
                if (GeometryUtils.PointInPolygon(dispositivo.Posicao, pegada))
                    Reportar(TipoDeConflito.PontoNoPilar, dispositivo, pilar, dispositivo.Posicao,
                        $"{dispositivo.Tipo.Nome} cai dentro do pilar ({pilar.Tipo.Nome}).", null, grave: true);
            }
        }
        // The same 2 cm tolerance in project units, here used as the minimum penetration depth for
        // furniture.
        double mTotal = ToleranciaM / m;
        foreach (FurnitureElement movel in conjunto.OfType<FurnitureElement>())
        {
            Point2[] retangulo = movel.Cantos(m);
            foreach (WallElement parede in paredes)
            {
                double p = Penetracao(retangulo, PegadaDaParede(parede, m));
                // p is in project units. The message shows it in centimetres: p · m · 100.
                // Example: 15 units at m = 0.001 is 1.5 cm.
                if (p > mTotal)
                    Reportar(TipoDeConflito.MovelNaParede, movel, parede, movel.Posicao,
                        $"{movel.Tipo.Nome} invade a parede ({parede.Tipo.Nome}) em {N1(p * m * 100)} cm.", null, grave: false);
            }
            foreach (var (pilar, pegada) in pilares)
            {
                double p = Penetracao(retangulo, pegada);
                if (p > mTotal)
                    Reportar(TipoDeConflito.MovelNoPilar, movel, pilar, movel.Posicao,
                        $"{movel.Tipo.Nome} invade o pilar ({pilar.Tipo.Nome}) em {N1(p * m * 100)} cm.", null, grave: false);
            }
        }

        // Sorting descending on a bool puts serious clashes first. The later keys make the order
        // repeatable for identical input.
        return conflitos.OrderByDescending(c => c.Grave).ThenBy(c => c.Tipo).ThenBy(c => c.Onde.X).ThenBy(c => c.Onde.Y).ToList();
    }

    /// <summary>
    /// Chave estável do conflito: o tipo, os dois elementos e <paramref name="onde"/> discretizado em
    /// células de 5 cm — assim o aceite continua valendo quando o mesmo conflito é detectado de novo.
    /// </summary>
    public static string Chave(TipoDeConflito tipo, Guid a, Guid b, Point2 onde, double metrosPorUnidade)
    {
        double m = metrosPorUnidade;
        // Cells are 5 cm in metres. Example: onde.X = 1234 units with m = 0.001 gives 1.234 m /
        // 0.05 = 24.68, so cx = 25. Math.Round rounds a .5 to the even neighbour, and a clash
        // drifting across a cell edge gets a new key, so its acceptance no longer matches.
        long cx = (long)Math.Round(onde.X * m / 0.05);
        long cy = (long)Math.Round(onde.Y * m / 0.05);
        // The element order is part of the key. Swapping a and b yields a different key, so
        // callers must keep passing the pair in the same order for an accepted clash to stay
        // accepted.
        return $"{tipo}|{a:N}|{b:N}|{cx}|{cy}";
    }

    // ----- geometria -----------------------------------------------------------------------------

    /// <summary>
    /// Pegada do pilar, em unidades de projeto: retângulo largura × espessura (sem largura, vale a
    /// espessura), centrado em <see cref="ColumnElement.Centro"/> e girado por
    /// <see cref="ColumnElement.Rotacao"/>.
    /// </summary>
    private static Point2[] PegadaDoPilar(ColumnElement p, double m)
    {
        // Half-sizes in project units. With no width the footprint is square, thickness ×
        // thickness.
        double hx = (p.Tipo.LarguraM > 0 ? p.Tipo.LarguraM : p.Tipo.EspessuraM) / 2 / m;
        double hy = p.Tipo.EspessuraM / 2 / m;
        double c = Math.Cos(p.Rotacao), s = Math.Sin(p.Rotacao);
        // Each corner is the local offset (±hx, ±hy) rotated by Rotacao and moved to the centre,
        // listed in order around the rectangle so the clipping and SAT code see a convex polygon.
        Point2 c1 = new(p.Centro.X + (-hx) * c - (-hy) * s, p.Centro.Y + (-hx) * s + (-hy) * c);
        Point2 c2 = new(p.Centro.X + hx * c - (-hy) * s, p.Centro.Y + hx * s + (-hy) * c);
        Point2 c3 = new(p.Centro.X + hx * c - hy * s, p.Centro.Y + hx * s + hy * c);
        Point2 c4 = new(p.Centro.X + (-hx) * c - hy * s, p.Centro.Y + (-hx) * s + hy * c);
        return new[] { c1, c2, c3, c4 };
    }

    /// <summary>
    /// Faixa da viga: a reta entre <see cref="BeamElement.Inicio"/> e <see cref="BeamElement.Fim"/>
    /// com a espessura do tipo em torno dela, convertida para unidades de projeto por <paramref name="m"/>.
    /// </summary>
    private static Point2[] PegadaDaViga(BeamElement v, double m) => Faixa(v.Inicio, v.Fim, v.Tipo.EspessuraM / m);

    /// <summary>
    /// Pegada da parede: a reta <see cref="WallElement.Inicio"/>–<see cref="WallElement.Fim"/> com a
    /// espessura do tipo em torno dela, em unidades de projeto por <paramref name="m"/>.
    /// </summary>
    private static Point2[] PegadaDaParede(WallElement w, double m) => Faixa(w.Inicio, w.Fim, w.Tipo.EspessuraM / m);

    /// <summary>
    /// Retângulo em torno do segmento <paramref name="a"/>–<paramref name="b"/>, deslocado metade de
    /// <paramref name="espessura"/> para cada lado.
    /// </summary>
    private static Point2[] Faixa(Point2 a, Point2 b, double espessura)
    {
        double comprimento = a.DistanceTo(b);
        // Unit normal to the segment. It requires a ≠ b, which the length filters above ensure for
        // beams and walls.
        double nx = -(b.Y - a.Y) / comprimento, ny = (b.X - a.X) / comprimento;
        double off = espessura / 2;
        return new[]
        {
            new Point2(a.X - nx * off, a.Y - ny * off), new Point2(b.X - nx * off, b.Y - ny * off),
            new Point2(b.X + nx * off, b.Y + ny * off), new Point2(a.X + nx * off, a.Y + ny * off),
        };
    }

    /// <summary>
    /// Para o <paramref name="inicio">início</paramref> ou o fim da viga que cai dentro de um pilar
    /// (com folga de 5 cm), a distância do centro do pilar à sua face, medida no eixo da viga, em
    /// metros. Sem pilar no apoio, vale 0.
    /// </summary>
    private static double FaceDoApoio(BeamElement viga, bool inicio, List<(ColumnElement Pilar, Point2[] Pegada)> pilares, double m)
    {
        Point2 extremidade = inicio ? viga.Inicio : viga.Fim;
        foreach ((ColumnElement pilar, Point2[] pegada) in pilares)
        {
            // folga de 5 cm, em unidades de projeto
            if (GeometryUtils.PointInPolygon(extremidade, Expandir(pegada, 0.05 / m)))
            {
                double comprimento = viga.Comprimento;
                // Unit vector along the beam, in project units.
                Point2 eixo = new((viga.Fim.X - viga.Inicio.X) / comprimento, (viga.Fim.Y - viga.Inicio.Y) / comprimento);
                // a maior projeção de um canto no eixo da viga é a meia-dimensão do pilar nesse eixo
                double maiorProj = pegada.Max(p => Math.Abs((p.X - pilar.Centro.X) * eixo.X + (p.Y - pilar.Centro.Y) * eixo.Y));
                // Converted back to metres so it can be subtracted from the metre positions along
                // the beam.
                return maiorProj * m;
            }
        }
        return 0;
    }

    /// <summary>
    /// A pegada com cada canto empurrado para fora do centroide por <paramref name="folga"/> unidades.
    /// </summary>
    private static Point2[] Expandir(Point2[] pegada, double folga)
    {
        double cx = pegada.Average(p => p.X), cy = pegada.Average(p => p.Y);
        return pegada.Select(p =>
        {
            double dx = p.X - cx, dy = p.Y - cy;
            double norm = Math.Sqrt(dx * dx + dy * dy);
            // A corner lying on the centroid has no outward direction and is left in place.
            return norm < 1e-12 ? p : new Point2(p.X + dx / norm * folga, p.Y + dy / norm * folga);
        }).ToArray();
    }

    /// <summary>
    /// Ponto de <paramref name="a"/>–<paramref name="b"/> no parâmetro <paramref name="t"/> (de 0 a 1).
    /// </summary>
    private static Point2 Ponto(Point2 a, Point2 b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// A posição do ponto <paramref name="p"/> ao longo do segmento <paramref name="a"/>–<paramref name="b"/>,
    /// em unidades de projeto a partir de <paramref name="a"/> — o eixo do furo (cf. FuroEmViga).
    /// </summary>
    private static double Projecao(Point2 a, Point2 b, Point2 p)
    {
        double comprimento = a.DistanceTo(b);
        // The dot product divided by the length gives the distance from a along the axis in
        // project units. It is not clamped, so a point past either end gives a value below 0 or
        // above the length.
        return ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / comprimento;
    }

    /// <summary>
    /// O menor ângulo entre os dois segmentos, em graus (0–90; paralelos ou antiparalelos são o
    /// mesmo ângulo) — a leitura entre "corre ao longo" e "atravessa" (cf. FuroEmViga).
    /// </summary>
    private static double AnguloEntre(Point2 a0, Point2 a1, Point2 b0, Point2 b1)
    {
        double ax = a1.X - a0.X, ay = a1.Y - a0.Y;
        double bx = b1.X - b0.X, by = b1.Y - b0.Y;
        // The absolute value folds antiparallel segments onto parallel ones, so the result stays
        // within 0–90°.
        double cos = Math.Abs(ax * bx + ay * by) / (Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by));
        // The clamp keeps Acos defined when rounding pushes the cosine slightly above 1.
        return Math.Acos(Math.Clamp(cos, 0, 1)) * 180 / Math.PI;
    }

    /// <summary>
    /// Recorte de Cyrus–Beck: a parte (paramétrica em <c>[0, 1]</c>) do segmento
    /// <paramref name="p0"/>–<paramref name="p1"/> que está dentro do polígono convexo
    /// <paramref name="poligono"/> (o sentido do polígono é lido pela área com sinal), ou <c>null</c>
    /// se não cruza.
    /// </summary>
    private static (double T0, double T1)? Recortar(Point2 p0, Point2 p1, Point2[] poligono)
    {
        // The signed area fixes the orientation, so the edge normals below always point inward
        // whatever the winding.
        double sinal = GeometryUtils.SignedPolygonArea(poligono) >= 0 ? 1 : -1;
        double t0 = 0, t1 = 1;
        double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
        for (int i = 0; i < poligono.Length; i++)
        {
            Point2 a = poligono[i], b = poligono[(i + 1) % poligono.Length];
            // normal interior da aresta a-b (para dentro do polígono, seja o sentido horário ou anti-horário)
            double nx = -(b.Y - a.Y) * sinal, ny = (b.X - a.X) * sinal;
            double den = nx * dx + ny * dy;
            double num = nx * (p0.X - a.X) + ny * (p0.Y - a.Y);
            if (Math.Abs(den) < 1e-15)
            {
                // segmento paralelo à aresta: ou está todo dentro (num >= 0), ou está fora e não cruza (num < 0)
                if (num < 0)
                    return null;
                continue;
            }
            // Parameter where the segment crosses this edge's line. den > 0 means the segment is
            // entering the polygon there, otherwise it is leaving.
            double tAresta = -num / den;
            if (den > 0)
                t0 = Math.Max(t0, tAresta); // começa de dentro a partir de tAresta
            else
                t1 = Math.Min(t1, tAresta); // termina de dentro até tAresta
            // Once the entry parameter passes the exit parameter, the visible part is empty.
            if (t0 > t1)
                return null;
        }
        // Both values lie within [0, 1]; the caller turns the span into a length.
        return (t0, t1);
    }

    /// <summary>
    /// Penetração (teorema dos eixos separadores) entre dois polígonos convexos: a menor
    /// sobreposição nos eixos das normais de suas arestas, em unidades de projeto, ou 0 se eles não
    /// se intersectam.
    /// </summary>
    private static double Penetracao(Point2[] a, Point2[] b)
    {
        // Separating-axis test. Any axis with no overlap means the polygons are apart and returns
        // 0 at once. Otherwise the smallest overlap across all axes is the penetration depth.
        double menorSobreposicao = double.MaxValue;
        foreach (Point2[] poligono in new[] { a, b })
        {
            for (int i = 0; i < poligono.Length; i++)
            {
                Point2 p = poligono[i], q = poligono[(i + 1) % poligono.Length];
                // normal de aresta (rotacionada em 90°), normalizada
                double ex = -(q.Y - p.Y), ey = q.X - p.X;
                double comprimento = Math.Sqrt(ex * ex + ey * ey);
                if (comprimento < 1e-15)
                    continue;
                ex /= comprimento;
                ey /= comprimento;
                (double minA, double maxA) = Intervalo(a, ex, ey);
                (double minB, double maxB) = Intervalo(b, ex, ey);
                double sobreposicao = Math.Min(maxA, maxB) - Math.Max(minA, minB);
                if (sobreposicao <= 0)
                    return 0;
                menorSobreposicao = Math.Min(menorSobreposicao, sobreposicao);
            }
        }
        // If every edge is degenerate, no axis was tested and the result is 0.
        return menorSobreposicao == double.MaxValue ? 0 : menorSobreposicao;
    }

    /// <summary>
    /// Projeção do polígono no eixo (<paramref name="nx"/>, <paramref name="ny"/>): o intervalo
    /// <c>[mínimo, máximo]</c> do produto interno de cada canto com o eixo.
    /// </summary>
    private static (double Min, double Max) Intervalo(Point2[] poligono, double nx, double ny)
    {
        // Start from the extremes so the first corner sets both bounds.
        double min = double.MaxValue, max = double.MinValue;
        foreach (Point2 p in poligono)
        {
            double proj = p.X * nx + p.Y * ny;
            min = Math.Min(min, proj);
            max = Math.Max(max, proj);
        }
        return (min, max);
    }
}
