using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Edição da treliça como TRIANGULAÇÃO.
///
/// A tesoura é GENERALIZADA: o modelo guarda uma lista de nós e uma lista de barras (e as
/// terças). Editar é, portanto, mover ponto, criar nó (em cima de uma barra ou no ar),
/// apagar nó ou barra, e espelhar um telhado pela sua linha de simetria.
///
/// É deliberadamente PURA: cada operação devolve uma NOVA <see cref="TrussGeometry"/>, sem
/// tocar em janela, sem mouse, sem renderização. A tela de desenho traduz o mouse em chamadas
/// daqui. Assim a regra fica TESTÁVEL.
/// </summary>
public static class TrussEditor
{
    // ============================================================ achar o que está debaixo do cursor

    /// <summary>Índice do nó mais próximo de <paramref name="p"/>, dentro de <paramref name="raio"/> (m); ou −1.</summary>
    public static int NoMaisProximo(TrussGeometry g, Point2 p, double raio)
    {
        int melhor = -1;
        // The search radius shrinks to each accepted distance, so the closest node within raio
        // wins; on a tie the later index wins because the test is <=.
        double ate = raio;
        for (int i = 0; i < g.Nos.Count; i++)
        {
            double d = g.Nos[i].DistanceTo(p);
            if (d <= ate) { ate = d; melhor = i; }
        }
        return melhor;
    }

    /// <summary>Índice da barra mais próxima de <paramref name="p"/> (distância ao SEGMENTO, não à reta), dentro de <paramref name="raio"/>; ou −1.</summary>
    public static int BarraMaisProxima(TrussGeometry g, Point2 p, double raio)
    {
        int melhor = -1;
        double ate = raio;
        for (int i = 0; i < g.Barras.Count; i++)
        {
            double d = DistanciaAoSegmento(p, g.Nos[g.Barras[i].A], g.Nos[g.Barras[i].B]);
            if (d <= ate) { ate = d; melhor = i; }
        }
        return melhor;
    }

    /// <summary>Distância de <paramref name="p"/> ao segmento de reta entre <paramref name="a"/> e <paramref name="b"/>.</summary>
    public static double DistanciaAoSegmento(Point2 p, Point2 a, Point2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double comprimento2 = dx * dx + dy * dy;
        // A bar whose ends coincide (length squared below 1e-18) is treated as a point, which also
        // keeps the division below from dividing by zero.
        if (comprimento2 < 1e-18) return p.DistanceTo(a);
        // t is the projection of p onto the bar as a fraction of its length; clamping to 0..1
        // turns the distance to the line into the distance to the segment, so past an end the end
        // point is measured.
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / comprimento2;
        t = Math.Clamp(t, 0, 1);
        return p.DistanceTo(new Point2(a.X + dx * t, a.Y + dy * t));
    }

    /// <summary>
    /// Interseções estritas entre barras (cruzam-se no MEIO das duas, sem tocar em nó) —
    /// o cruzamento deliberado das diagonais do Pratt.
    /// </summary>
    public static List<(int barraA, int barraB, Point2 no)> Cruzamentos(TrussGeometry g)
    {
        var achados = new List<(int, int, Point2)>();
        for (int i = 0; i < g.Barras.Count; i++)
        {
            var A = g.Barras[i];
            var (pa1, pa2) = (g.Nos[A.A], g.Nos[A.B]);
            for (int j = i + 1; j < g.Barras.Count; j++)
            {
                var B = g.Barras[j];
                // Bars that share a node meet at that node, not in the middle, so they are never
                // reported as crossings.
                if (A.Toca(B.A) || A.Toca(B.B)) continue;
                var (pb1, pb2) = (g.Nos[B.A], g.Nos[B.B]);

                double rx = pa2.X - pa1.X, ry = pa2.Y - pa1.Y;
                double sx = pb2.X - pb1.X, sy = pb2.Y - pb1.Y;
                // 2D cross product of the two direction vectors; near zero means parallel or
                // collinear bars, which have no single crossing point.
                double denomin = rx * sy - ry * sx;
                if (Math.Abs(denomin) < 1e-12) continue;          // paralelas

                double t = ((pb1.X - pa1.X) * sy - (pb1.Y - pa1.Y) * sx) / denomin;
                double u = ((pb1.X - pa1.X) * ry - (pb1.Y - pa1.Y) * rx) / denomin;

                // estritamente no MEIO das duas barras (1 mm da extremidade, como toler. relativa)
                double lrel = 0.001 / Math.Max(Math.Sqrt(rx * rx + ry * ry), 1e-9);
                // The 1 mm margin is turned into a fraction of each bar's own length, e.g. a 2 m
                // bar gets 0.0005, so a crossing within 1 mm of an end is not counted.
                double lrel2 = 0.001 / Math.Max(Math.Sqrt(sx * sx + sy * sy), 1e-9);
                if (t <= lrel || t >= 1 - lrel || u <= lrel2 || u >= 1 - lrel2) continue;

                achados.Add((i, j, new Point2(pa1.X + rx * t, pa1.Y + ry * t)));
            }
        }
        return achados;
    }

    // ============================================================ espelhar

    /// <summary>
    /// Índice do nó que é a IMAGEM de <paramref name="no"/> no espelho em torno da linha de
    /// simetria (a vertical na METADE DO VÃO). −1 se não houver nó espelhado (quem está no
    /// centro devolve o próprio índice).
    /// </summary>
    public static int Espelho(TrussGeometry g, int no)
    {
        if (no < 0 || no >= g.Nos.Count) return -1;
        // Mirror across x = VaoM/2: x becomes VaoM − x, y stays. With VaoM = 10, a node at x = 3
        // maps to x = 7.
        var espelhado = new Point2(g.VaoM - g.Nos[no].X, g.Nos[no].Y);
        // A 1 mm radius matches only a node lying at the mirrored spot; a node on the axis finds
        // itself.
        return NoMaisProximo(g, espelhado, 0.001);
    }

    /// <summary>
    /// Índice da barra que é a imagem de <paramref name="barra"/> no espelho — os dois nós dela
    /// são espelhados e procura-se a barra que os une. −1 se algum nó não teve imagem.
    /// </summary>
    public static int BarraEspelho(TrussGeometry g, int barra)
    {
        if (barra < 0 || barra >= g.Barras.Count) return -1;
        var b = g.Barras[barra];
        int espA = Espelho(g, b.A), espB = Espelho(g, b.B);
        if (espA < 0 || espB < 0) return -1;
        for (int i = 0; i < g.Barras.Count; i++)
            if (g.Barras[i].Liga(espA, espB)) return i;
        return -1;
    }

    // ============================================================ mover

    /// <summary>
    /// Move o nó <paramref name="no"/> para <paramref name="destino"/>; se
    /// <paramref name="simetrico"/>, leva a imagem dele no espelho junto (ela fica à mesma
    /// distância do eixo, do outro lado). Um nó em cima do eixo de simetria (x = VaoM/2) não
    /// tem imagem — move só na vertical, ficando no eixo.
    /// </summary>
    public static TrussGeometry MoverNo(TrussGeometry g,
        int no, Point2 destino, bool simetrico)
    {
        if (no < 0 || no >= g.Nos.Count) return g;
        var nos = g.Nos.ToList();
        if (simetrico)
        {
            int esp = Espelho(g, no);
            // A node on the axis is its own image; forcing x to VaoM/2 keeps it on the axis
            // whatever x the cursor has.
            if (esp == no)
            {
                // em cima da linha de simetria: segue o cursor em Y, fica no eixo em X
                destino = new Point2(g.VaoM / 2, destino.Y);
            }
            else if (esp >= 0)
            {
                // The image is computed from the destination, not from its old position, so both
                // halves stay symmetric even if they were slightly off before.
                nos[esp] = new Point2(g.VaoM - destino.X, destino.Y);
            }
        }
        nos[no] = destino;
        // Only the node list changes; bars refer to nodes by index, so they follow the moved
        // nodes.
        return g with { Nos = nos };
    }

    /// <summary>
    /// Cria um nó no ponto <paramref name="p"/>: se já houver nó ali, devolve esse; se cair
    /// SOBRE uma barra, ela é quebrada em duas e o nó entra na quebra (a barra continua a mesma
    /// reta); se cair no ar, o nó fica avulso. Se <paramref name="simetrico"/>, o nó novo vai
    /// AO ESPELHO TAMBÉM (a outra metade da tesoura), se lá ainda não houver nó.
    /// Devolve a nova geometria e o índice do nó criado.
    /// </summary>
    public static (TrussGeometry geometria, int no) NovoNo(TrussGeometry g,
        Point2 p, double raio, bool simetrico = false)
    {
        int noSob = NoMaisProximo(g, p, raio);
        // An existing node has priority over the bar beneath it, so clicking a joint never splits
        // a bar at it.
        if (noSob >= 0) return (g, noSob);                         // já há um nó ali: o clique seleciona

        int barraSob = BarraMaisProxima(g, p, raio);
        if (barraSob >= 0)
            return PartirBarra(g, barraSob, p, simetrico);

        var nos = g.Nos.ToList();
        nos.Add(p);
        int novo = nos.Count - 1;
        if (simetrico)
        {
            var esp = new Point2(g.VaoM - p.X, p.Y);
            // The mirror node is skipped when p is within 1 mm of the axis or when a node already
            // stands at the image; the returned index is always the clicked node.
            if (esp.DistanceTo(p) > 0.001 && NoMaisProximo(g, esp, 0.001) < 0)
                nos.Add(esp);                                      // o espelho, se já não tem nó
        }
        return (g with { Nos = nos }, novo);
    }

    /// <summary>
    /// Quebra a barra <paramref name="barra"/> no ponto mais próximo de <paramref name="p"/>.
    /// Se <paramref name="simetrico"/>, quebra TAMBÉM a barra que estiver no ponto espelhado,
    /// a não ser que o nó esteja no eixo, que já haja nó ali ou que ali não haja barra.
    /// </summary>
    public static (TrussGeometry geometria, int no) PartirBarra(TrussGeometry g,
        int barra, Point2 p, bool simetrico = false)
    {
        var (geom, no) = PartirUma(g, barra, p);
        if (!simetrico || no < 0) return (geom, no);

        // o espelho: projeta o ponto do nó novo do outro lado do eixo
        var pontoDoNo = geom.Nos[no];
        var espelhado = new Point2(g.VaoM - pontoDoNo.X, pontoDoNo.Y);
        const double raio = 0.001;

        // The image check uses geom, which already holds the new node, so the clicked node itself
        // can block a second split on the axis.
        if (espelhado.DistanceTo(pontoDoNo) <= raio) return (geom, no); // no eixo: ele é a própria imagem
        if (NoMaisProximo(geom, espelhado, raio) >= 0) return (geom, no); // já há nó ali

        // 1 cm tolerance to find the mirrored bar, wider than the 1 mm node match, so a slightly
        // asymmetric bar is still split.
        int barraEspelho = BarraMaisProxima(geom, espelhado, 0.01);
        if (barraEspelho < 0) return (geom, no);                   // sem barra ali: fica só o nó clicado

        var espelhada = PartirUma(geom, barraEspelho, espelhado);
        return (espelhada.geometria, no);                          // o nó é o de quem você clicou;
                                                                   // o da imagem é só o apoio do outro lado
    }

    /// <summary>Quebra UMA barra em duas no ponto mais próximo de <paramref name="p"/>.</summary>
    private static (TrussGeometry geometria, int no) PartirUma(TrussGeometry g,
        int barra, Point2 p)
    {
        if (barra < 0 || barra >= g.Barras.Count) return (g, -1);
        var b = g.Barras[barra];
        var pa = g.Nos[b.A];
        var pb = g.Nos[b.B];

        // projeção do ponto na reta da barra, com um afastamento mínimo das extremidades — o nó
        // novo NÃO pode cair em cima de uma das pontas, senão nasceria uma barra de comprimento zero
        double dx = pb.X - pa.X, dy = pb.Y - pa.Y;
        double comprimento2 = dx * dx + dy * dy;
        if (comprimento2 < 1e-18) return (g, -1);
        double t = ((p.X - pa.X) * dx + (p.Y - pa.Y) * dy) / comprimento2;
        // Clamping to 2%–98% keeps the new node off the ends; a click past an end still splits at
        // 2% or 98% of the length.
        t = Math.Clamp(t, 0.02, 0.98);
        var novo = new Point2(pa.X + dx * t, pa.Y + dy * t);

        var nos = g.Nos.ToList();
        nos.Add(novo);
        int indiceNovoNo = nos.Count - 1;

        // a barra vira DUAS, cada uma de uma extremidade ao nó novo, com a mesma espécie e
        // o mesmo grupo
        var barras = g.Barras.ToList();
        // The new halves are appended, so the indices of every bar after the removed one shift
        // down by one.
        barras.RemoveAt(barra);
        // Only the inner ends lose their hinge; each outer end keeps the hinge it had on the
        // original bar.
        barras.Add(b with { B = indiceNovoNo, RotulaNoFim = false });
        barras.Add(b with { A = indiceNovoNo, RotulaNoInicio = false });

        // se a barra quebrada é da envoltória e é banzo superior ou viga, o nó novo recebe terça
        var tercas = g.Tercas.ToList();
        if (b.Envoltoria && (b.Especie == EspecieDeBarra.BanzoSuperior || b.Especie == EspecieDeBarra.Viga))
            tercas.Add(indiceNovoNo);

        return (g with { Nos = nos, Barras = barras, Tercas = tercas }, indiceNovoNo);
    }

    // ============================================================ apagar

    /// <summary>
    /// Apaga o nó <paramref name="no"/> e, com ele, todas as barras que tocam
    /// nele. Um APOIO não se apaga — devolve a geometria sem mudança e a mensagem do porquê.
    /// Se <paramref name="simetrico"/>, o nó do espelho vai junto (se não for apoio).
    /// </summary>
    public static (TrussGeometry geometria, string mensagem) ApagarNo(TrussGeometry g,
        int no, bool simetrico = false)
    {
        // An invalid index returns a null message, as does a successful delete; only a refused
        // support returns text.
        if (no < 0 || no >= g.Nos.Count) return (g, null!);
        if (g.Apoios.Contains(no))
            return (g, "Um apoio não se apaga: a tesoura precisa dele para sentar no pilar. Mova-o.");

        // o espelho vai junto, salvo se for o próprio nó ou um apoio
        int esp = simetrico ? Espelho(g, no) : -1;
        if (esp < 0 || esp == no || g.Apoios.Contains(esp))
            return (ApagarUm(g, no), null);

        // The higher index is deleted first so the lower one keeps its position; deleting the
        // lower first would shift the other.
        return (ApagarUm(ApagarUm(g, Math.Max(no, esp)), Math.Min(no, esp)), null);
    }

    private static TrussGeometry ApagarUm(TrussGeometry g, int no)
    {
        var nos = g.Nos.ToList();
        nos.RemoveAt(no);

        // as barras do nó somem junto; as que vêm depois sobem índice
        var barras = g.Barras
            .Where(b => !b.Toca(no))
            .Select(b => b with { A = Indice(b.A), B = Indice(b.B) })
            .ToList();
        return g with
        {
            Nos = nos,
            Barras = barras,
            Apoios = g.Apoios.Where(i => i != no).Select(Indice).ToList(),
            Tercas = g.Tercas.Where(i => i != no).Select(Indice).ToList(),
        };

        // Indices above the deleted node move down by one; the deleted index itself was already
        // filtered out of every list.
        int Indice(int i) => i <= no ? i : i - 1;
    }

    // ============================================================ terças nos nós

    /// <summary>
    /// Liga ou desliga a TERÇA neste nó. Com <paramref name="simetrico"/>, o nó do espelho
    /// fica igual.
    /// </summary>
    public static TrussGeometry AlternarTerca(TrussGeometry g,
        int no, bool simetrico = false)
    {
        if (no < 0 || no >= g.Nos.Count) return g;
        // The on/off state of the clicked node decides for both sides, so the mirror is set to
        // match, not toggled independently.
        bool ligar = !g.Tercas.Contains(no);
        var tercas = g.Tercas.ToList();

        void Por(int i)
        {
            // RemoveAll before Add keeps a node from appearing twice in the purlin list.
            tercas.RemoveAll(t => t == i);
            if (ligar) tercas.Add(i);
        }

        Por(no);
        if (simetrico)
        {
            int esp = Espelho(g, no);
            if (esp >= 0 && esp != no) Por(esp);
        }
        return g with { Tercas = tercas };
    }

    // ============================================================ barras

    /// <summary>
    /// Faz uma barra de <paramref name="especie"/> LIGANDO os nós
    /// <paramref name="a"/> e <paramref name="b"/>, no <paramref name="grupo"/> dela.
    /// Se já existe uma barra ligando esses dois nós, devolve a geometria como está. As rótulas
    /// nascem de casa: BIARTICULADAS em montantes e diagonais, rígidas nos outros. Com
    /// <paramref name="simetrico"/>, a imagem dela no espelho também, se os dois nós tiverem imagem.
    /// </summary>
    public static TrussGeometry NovaBarra(TrussGeometry g,
        int a, int b, EspecieDeBarra especie, string grupo = "", bool? envoltoria = null,
        bool simetrico = false)
    {
        var geom = NovaBarraSo(g, a, b, especie, grupo, envoltoria);
        if (!simetrico) return geom;

        // a imagem só entra se os dois nós tiverem espelho
        int espA = Espelho(g, a), espB = Espelho(g, b);
        return espA >= 0 && espB >= 0 ? NovaBarraSo(geom, espA, espB, especie, grupo, envoltoria) : geom;
    }

    private static TrussGeometry NovaBarraSo(TrussGeometry g,
        int a, int b, EspecieDeBarra especie, string grupo, bool? envoltoria)
    {
        if (a == b || a < 0 || b < 0 || a >= g.Nos.Count || b >= g.Nos.Count) return g;
        // Liga is checked in both node orders by name, so a bar from a to b and one from b to a
        // count as the same bar.
        if (g.Barras.Any(x => x.Liga(a, b))) return g;
        // Diagonals and verticals start pinned at both ends; every other kind starts rigid.
        bool contravento = especie == EspecieDeBarra.Diagonal || especie == EspecieDeBarra.Montante;
        var barras = g.Barras.ToList();
        var nova = new TrussBar(a, b, especie)
        {
            Grupo = grupo,
            RotulaNoInicio = contravento,                 // contraventamento: biarticulado
            RotulaNoFim = contravento,
            Envoltoria = envoltoria ?? (especie == EspecieDeBarra.BanzoSuperior || especie == EspecieDeBarra.Viga)
        };
        barras.Add(nova);
        return g with { Barras = barras };
    }

    /// <summary>
    /// Apaga a barra <paramref name="barra"/>. Com <paramref name="simetrico"/>, a imagem dela
    /// no espelho vai junto. Devolve a geometria sem mudança se o índice for inválido — o
    /// chamador checa antes com <see cref="BarraMaisProxima"/>.
    /// </summary>
    public static TrussGeometry ApagarBarra(TrussGeometry g, int barra, bool simetrico = false)
    {
        if (barra < 0 || barra >= g.Barras.Count) return g;
        int esp = simetrico ? BarraEspelho(g, barra) : -1;
        var barras = g.Barras.ToList();
        // Removal runs from the highest index down so removing one bar does not shift the other;
        // Distinct covers a bar that is its own image.
        foreach (int i in new[] { barra, esp }.Where(i => i >= 0).Distinct().OrderByDescending(i => i))
            barras.RemoveAt(i);
        return g with { Barras = barras };
    }

    /// <summary>
    /// Muda uma barra: a nova versão vem de <paramref name="mudanca"/> (espécie, grupo,
    /// envoltória ou rótula). Com <paramref name="simetrico"/>, os mesmos ajustes na imagem
    /// dela do espelho.
    /// </summary>
    public static TrussGeometry AlterarBarra(TrussGeometry g,
        int barra, Func<TrussBar, TrussBar> mudanca, bool simetrico = false)
    {
        if (barra < 0 || barra >= g.Barras.Count) return g;
        var barras = g.Barras.ToList();
        var antes = barras[barra];
        var depois = mudanca(antes);
        barras[barra] = depois;

        int esp = simetrico ? BarraEspelho(g, barra) : -1;
        if (esp >= 0 && esp != barra)
        {
            var outra = barras[esp];
            // The image bar may run in the opposite direction; then start and end hinges are
            // swapped so each hinge stays at the mirrored joint.
            bool sobre = outra.A == Espelho(g, antes.A);     // mesma orientação dos nós
            barras[esp] = outra with
            {
                Especie = depois.Especie,
                Grupo = depois.Grupo,
                Envoltoria = depois.Envoltoria,
                RotulaNoInicio = sobre ? depois.RotulaNoInicio : depois.RotulaNoFim,
                RotulaNoFim = sobre ? depois.RotulaNoFim : depois.RotulaNoInicio,
            };
        }
        return g with { Barras = barras };
    }

    /// <summary>
    /// Troca a espécie da barra (e refaz suas rótulas e a envoltória conforme a espécie).
    /// Com <paramref name="simetrico"/>, troca também a imagem dela no espelho.
    /// </summary>
    public static TrussGeometry TrocarEspecie(TrussGeometry g,
        int barra, EspecieDeBarra especie, bool simetrico = false)
        => AlterarBarra(g, barra, b =>
        {
            bool cont = especie == EspecieDeBarra.Diagonal || especie == EspecieDeBarra.Montante;
            return b with { Especie = especie, RotulaNoInicio = cont, RotulaNoFim = cont,
                            Envoltoria = especie == EspecieDeBarra.BanzoSuperior || especie == EspecieDeBarra.Viga };
        }, simetrico);

    // ============================================================ espelho

    /// <summary>
    /// Apaga a metade DIREITA da tesoura e refaz o que faltar espelhando a metade ESQUERDA:
    /// na prática o usuário desenha/ajusta SÓ UMA METADE e pede o espelho da outra.
    /// A linha de simetria é o eixo da TESOURA (a metade do vão). Os apoios da direita
    /// voltam espelhados.
    /// </summary>
    public static TrussGeometry EspelharLadoEsquerdo(TrussGeometry g)
    {
        double eixo = g.VaoM / 2;
        var nos = new List<Point2>();
        var mapa = new Dictionary<int, int>();
        for (int i = 0; i < g.Nos.Count; i++)
        {
            // Nodes up to 1e-6 past the axis count as left, so nodes on the axis are kept and
            // later shared by both halves.
            if (g.Nos[i].X <= eixo + 1e-6)                     // left point (inclusive on the axis)
                mapa[i] = AcharOuAdicionar(g.Nos[i]);
        }

        var barras = new List<TrussBar>();
        foreach (var b in g.Barras)
            if (mapa.ContainsKey(b.A) && mapa.ContainsKey(b.B))
                barras.Add(b with { A = mapa[b.A], B = mapa[b.B] });
        // Only the bars copied from the left are mirrored; bars added in this loop are not
        // mirrored again.
        int originais = barras.Count;
        for (int i = 0; i < originais; i++)
        {
            var b = barras[i];
            // AcharOuAdicionar reuses any node within 1 mm, so axis nodes map to themselves and a
            // bar lying on the axis is skipped by the suaA != suaB test.
            int suaA = AcharOuAdicionar(new Point2(g.VaoM - nos[b.A].X, nos[b.A].Y));
            int suaB = AcharOuAdicionar(new Point2(g.VaoM - nos[b.B].X, nos[b.B].Y));
            if (suaA != suaB && !barras.Any(x => x.Liga(suaA, suaB)))
                barras.Add(b with { A = suaA, B = suaB });
        }

        var tercas = new List<int>();
        foreach (var t in g.Tercas)
        {
            if (!mapa.TryGetValue(t, out int suaT)) continue;
            tercas.Add(suaT);
            tercas.Add(AcharOuAdicionar(new Point2(g.VaoM - nos[suaT].X, nos[suaT].Y)));
        }

        var apoios = new List<int>();
        foreach (var a in g.Apoios)
        {
            if (!mapa.TryGetValue(a, out int suaA)) continue;
            apoios.Add(suaA);
            apoios.Add(AcharOuAdicionar(new Point2(g.VaoM - nos[suaA].X, nos[suaA].Y)));
        }

        var geom = new TrussGeometry
        {
            Nos = nos,
            Barras = barras,
            Apoios = apoios.Distinct().OrderBy(i => nos[i].X).ToList(),
            Tercas = tercas.Distinct().ToList(),
            VaoM = g.VaoM,
        };
        return geom.Normalizada();

        int AcharOuAdicionar(Point2 p)
        {
            for (int i = 0; i < nos.Count; i++)
                if (nos[i].DistanceTo(p) <= 0.001) return i;
            nos.Add(p);
            return nos.Count - 1;
        }
    }

    // ============================================================ imantar

    /// <summary>
    /// Encontra onde o cursor de fato engata, na ordem de prioridade: nó perto → prumo/nível
    /// de um nó → grade. Devolve o ponto onde o nó cairá e o NOME do que engatou (para a tela
    /// marcar qual guia acendeu). Ponto solto, sem nada perto e sem grade: devolve o próprio
    /// cursor e nome nulo.
    /// <paramref name="ignorar"/> é o nó (índice) que está sendo ARRASTADO — não se imanta a si
    /// mesmo; assim o nó não pula de volta para a própria casa a cada amostra do mouse.
    /// </summary>
    public static (Point2 ponto, string? engate) Engatar(TrussGeometry g, Point2 cursor, double raio, double grade, int ignorar = -1)
    {
        // a ordem faz a regra de prioridade: nó > prumo/nível > grade

        // 1) num NÓ — liga a barra nele
        for (int i = 0; i < g.Nos.Count; i++)
            if (i != ignorar && g.Nos[i].DistanceTo(cursor) <= raio)
                return (g.Nos[i], "nó");

        // 2) no prumo/nível dos nós
        double x = cursor.X, y = cursor.Y;
        string? lado = null;
        double melhorX = raio, melhorY = raio;
        for (int i = 0; i < g.Nos.Count; i++)
        {
            if (i == ignorar) continue;
            var p = g.Nos[i];
            // Each axis keeps its own closest node within raio; x and y may snap to different
            // nodes.
            if (Math.Abs(p.X - cursor.X) < melhorX) { melhorX = Math.Abs(p.X - cursor.X); x = p.X; lado = "prumo"; }
            // A vertical match found first yields "prumo e nível"; a later vertical match can
            // overwrite the label back to "prumo".
            if (Math.Abs(p.Y - cursor.Y) < melhorY) { melhorY = Math.Abs(p.Y - cursor.Y); y = p.Y; lado = lado is null ? "nível" : "prumo e nível"; }
        }

        // 3) na grade — por eixo que ainda não engatou
        if (grade > 1e-9)
        {
            // The grid only rounds an axis that did not snap to a node; melhorX still equal to
            // raio means no match on x.
            if (melhorX >= raio) x = Math.Round(cursor.X / grade) * grade;
            if (melhorY >= raio) y = Math.Round(cursor.Y / grade) * grade;
            // The grid name is used only when no guide caught; with grade at zero or below, a free
            // cursor returns a null name.
            lado ??= "grade";
        }

        return (new Point2(x, y), lado);
    }
}
