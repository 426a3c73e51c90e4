namespace NordaVex.Core.Building;

using NordaVex.Core.Geometry;

/// <summary>
/// Resolve a montagem de paredes que se encontram. Partindo da linha que o
/// usuário desenhou, calcula o contorno real que cada parede deve ter no layout —
/// as duas faces, com os cantos casados.
///
/// <para>
/// Duas pontas de parede que caem no mesmo ponto são esquadradas: as faces de uma
/// são cortadas no encontro com as faces da outra. Uma ponta solta que cai no meio
/// de outra parede tem as faces cortadas na face dessa parede.
/// </para>
///
/// <para>
/// É geométrica, de propósito: cada parede resolve o próprio encontro a partir
/// apenas das coordenadas e espessuras do desenho.
/// </para>
/// </summary>
public static class WallJoiner
{
    /// <summary>
    /// Identifies one end of one wall: the index into the wall list and which end it is.
    /// </summary>
    private readonly record struct Ponta(int Parede, bool NoInicio);

    /// <summary>
    /// Recuo máximo de uma extremidade de face, em espessuras. Passado disso as duas
    /// linhas são praticamente paralelas e o encontro não é aplicado.
    /// </summary>
    private const double LimiteDeExtensao = 8.0;

    /// <summary>Seno abaixo do qual não há encontro confiável: paredes quase
    /// coincidentes não se esquadram.</summary>
    private const double SenoMinimo = 0.09;

    /// <summary>
    /// Resolve as paredes do pavimento, devolvendo um contorno por parede — na mesma
    /// ordem. As paredes sem encontro saem iguais às do desenho.
    /// </summary>
    public static List<WallOutline> Resolver(IReadOnlyList<WallElement> paredes, double metrosPorUnidade)
    {
        // Clamping the scale keeps a zero or negative value from dividing by zero; thickness is
        // then in drawing units, e.g. 0.15 m at 0.01 m per unit gives 15.
        double u = Math.Max(metrosPorUnidade, 1e-12);
        var contornos = new List<WallOutline>(paredes.Count);
        foreach (WallElement p in paredes)
        {
            contornos.Add(new WallOutline(p, p.Tipo.EspessuraM / u));
        }

        // Só entram nos encontros as paredes com comprimento.
        var validas = new List<int>();
        for (int i = 0; i < paredes.Count; i++)
            if (paredes[i].Comprimento > 1e-9) validas.Add(i);

        // Groups are built once and shared by both passes, so corners and tee joints see the same
        // grouping.
        var grupos = AgruparPontas(paredes, contornos, validas);

        foreach (List<Ponta> grupo in grupos)
        {
            // Only exact pairs are squared; three or more ends at one point are left as drawn.
            if (grupo.Count != 2) continue;
            Esquadrar(paredes, contornos, grupo[0], grupo[1]);
        }

        // Parede que termina no meio de outra: as faces entram pelo lado.
        foreach (List<Ponta> grupo in grupos)
        {
            // Squared corners run first, so a lone end that also lies inside another wall is
            // trimmed after them and overwrites its own face limits.
            if (grupo.Count != 1) continue;
            Encostar(paredes, contornos, grupo[0], validas);
        }

        return contornos;
    }

    private static Point2 PontoDe(IReadOnlyList<WallElement> paredes, Ponta p)
        => p.NoInicio ? paredes[p.Parede].Inicio : paredes[p.Parede].Fim;

    /// <summary>
    /// Junta as extremidades das paredes em pontos de trabalho, pela distância
    /// entre elas — nunca por igualdade exata. A tolerância é metade da maior
    /// espessura das duas paredes envolvidas.
    /// </summary>
    private static List<List<Ponta>> AgruparPontas(
        IReadOnlyList<WallElement> paredes, List<WallOutline> contornos, List<int> validas)
    {
        // Every valid wall contributes its start and end, so a wall's own two ends can fall in one
        // group when it is shorter than its half thickness.
        var pontas = new List<Ponta>();
        foreach (int i in validas)
        {
            pontas.Add(new Ponta(i, true));
            pontas.Add(new Ponta(i, false));
        }

        var grupos = new List<List<Ponta>>();
        var usado = new bool[pontas.Count];
        for (int i = 0; i < pontas.Count; i++)
        {
            if (usado[i]) continue;

            var grupo = new List<Ponta> { pontas[i] };
            usado[i] = true;
            Point2 pi = PontoDe(paredes, pontas[i]);
            for (int j = i + 1; j < pontas.Count; j++)
            {
                if (usado[j]) continue;
                // Tolerance is measured against the group's first end only, so grouping is not
                // transitive and depends on list order.
                double tol = Math.Max(contornos[pontas[i].Parede].Espessura,
                                      contornos[pontas[j].Parede].Espessura) * 0.5;
                // The 1e-9 floor keeps zero-thickness walls grouping ends that coincide exactly.
                if (pi.DistanceTo(PontoDe(paredes, pontas[j])) > Math.Max(tol, 1e-9))
                    continue;
                grupo.Add(pontas[j]);
                usado[j] = true;
            }
            grupos.Add(grupo);
        }
        return grupos;
    }

    private static void Esquadrar(
        IReadOnlyList<WallElement> paredes, List<WallOutline> contornos, Ponta a, Ponta b)
    {
        // A wall whose two ends were grouped together is never squared against itself.
        if (a.Parede == b.Parede) return;
        WallElement pa = paredes[a.Parede];
        WallElement pb = paredes[b.Parede];

        // Cada parede sai pela ponta. Em paredes quase na mesma reta não há encontro
        // a definir.
        Point2 sa = Saindo(pa, a.NoInicio);
        Point2 sb = Saindo(pb, b.NoInicio);
        // Cross product of the two outgoing unit directions, i.e. the sine of the angle between
        // them; below 0.09 (about 5 degrees) the walls are treated as collinear.
        double o = sa.X * sb.Y - sa.Y * sb.X;
        if (Math.Abs(o) < SenoMinimo) return;

        // Do sinal disto sai de que lado fica o corte de cada uma.
        Point2 na = pa.NormalEsquerda;
        Point2 nb = pb.NormalEsquerda;
        // Tells whether B leaves toward A's left side; together with sinalB it decides which face
        // of B meets each face of A.
        int sinalA = na.X * sb.X + na.Y * sb.Y >= 0 ? 1 : -1;
        int sinalB = nb.X * sa.X + nb.Y * sa.Y >= 0 ? 1 : -1;

        // Cada face de A é casada com a face correspondente de B; o encontro só vale
        // se ficar perto das pontas das duas.
        foreach (int xa in new[] { 1, -1 })
        {
            // Pairs inner face with inner face and outer with outer: xb flips when the two sides
            // disagree.
            int xb = sinalB * (xa * sinalA);
            Point2? encontro = GeometryUtils.LineIntersection(
                PontoDaFace(contornos[a.Parede], xa), pa.Direcao,
                PontoDaFace(contornos[b.Parede], xb), pb.Direcao);
            if (encontro is null) continue;

            double tA = Projetar(pa, encontro.Value);
            double tB = Projetar(pb, encontro.Value);
            double limite = Math.Max(contornos[a.Parede].Espessura,
                                     contornos[b.Parede].Espessura) * LimiteDeExtensao;
            // Rejects meeting points more than eight thicknesses from the wall end; a 15-unit wall
            // tolerates up to 120 units of extension or cut-back.
            if (Math.Abs(tA - (a.NoInicio ? 0 : pa.Comprimento)) > limite) continue;
            if (Math.Abs(tB - (b.NoInicio ? 0 : pb.Comprimento)) > limite) continue;

            // Each face is trimmed independently, so one face can be set while the other is
            // skipped.
            Definir(contornos[a.Parede], xa, a.NoInicio, tA);
            Definir(contornos[b.Parede], xb, b.NoInicio, tB);
        }
    }

    /// <summary>
    /// Parede que termina no meio de outra: as faces da que termina são cortadas na
    /// face da outra voltada para ela. Toca só na junção: a outra parede fica inteira.
    /// </summary>
    private static void Encostar(
        IReadOnlyList<WallElement> paredes, List<WallOutline> contornos, Ponta ponta,
        List<int> validas)
    {
        WallElement mae = paredes[ponta.Parede];
        Point2 pj = PontoDe(paredes, ponta);

        foreach (int m in validas)
        {
            if (m == ponta.Parede) continue;
            WallElement alvo = paredes[m];
            // Distance along the target wall from its start to the projected end point.
            double ta = Projetar(alvo, pj);

            // Tem que cair no meio da outra, longe das pontas dela; o limite é a
            // espessura da parede encostada.
            double espessura = contornos[m].Espessura;
            // The end must land at least one target thickness away from both ends of the target,
            // otherwise it is left for corner handling.
            if (ta <= espessura || ta >= alvo.Comprimento - espessura) continue;

            double d = GeometryUtils.DistanceToSegment(pj, alvo.Inicio, alvo.Fim);
            // Perpendicular distance to the target's centreline must be within one target
            // thickness.
            if (d > contornos[m].Espessura) continue;

            Point2 sai = Saindo(mae, ponta.NoInicio);
            Point2 visada = alvo.Direcao;
            double seno = visada.X * sai.Y - visada.Y * sai.X;
            if (Math.Abs(seno) < SenoMinimo) continue;

            // A face da outra parede que é usada depende do lado de onde esta chega.
            int lado = seno >= 0 ? 1 : -1;
            Point2 alba = PontoDaFace(contornos[m], lado);

            foreach (int xa in new[] { 1, -1 })
            {
                Point2? entrada = GeometryUtils.LineIntersection(
                    PontoDaFace(contornos[ponta.Parede], xa), mae.Direcao, alba, visada);
                if (entrada is null) continue;

                Definir(contornos[ponta.Parede], xa, ponta.NoInicio,
                        Projetar(mae, entrada.Value));
            }
            // Only the first matching target in list order is used, even when no face intersection
            // was found.
            return;
        }
    }

    private static Point2 Saindo(WallElement parede, bool doInicio)
    {
        Point2 d = parede.Direcao;
        // Direction pointing away from the wall at the chosen end: along the wall from the start,
        // reversed from the end.
        return doInicio ? d : new Point2(-d.X, -d.Y);
    }

    private static Point2 PontoDaFace(WallOutline contorno, int lado)
        => lado > 0 ? contorno.NaEsquerda(0) : contorno.NaDireita(0);

    private static double Projetar(WallElement parede, Point2 p)
    {
        Point2 d = parede.Direcao;
        // Signed distance along the wall's direction from its start; negative values lie before
        // the start.
        return ((p.X - parede.Inicio.X) * d.X) + ((p.Y - parede.Inicio.Y) * d.Y);
    }

    private static void Definir(WallOutline contorno, int lado, bool noInicio, double t)
    {
        if (lado > 0)
        {
            if (noInicio) contorno.EsquerdaDe = t; else contorno.EsquerdaAte = t;
        }
        else
        {
            if (noInicio) contorno.DireitaDe = t; else contorno.DireitaAte = t;
        }

        // Counts how many faces were trimmed at each end; both passes can add to the same end.
        if (noInicio) contorno.FacesNoInicio++; else contorno.FacesNoFim++;
    }
}
