using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Spatial;

namespace NordaVex.Core.Editing;

/// <summary>
/// Apanha objectos sobrepostos: duas linhas com os mesmos extremos, dois
/// segmentos um dentro do outro, dois círculos alinhados, dois arcos sobre o
/// mesmo percurso. Isto vem de inserções repetidas do mesmo elemento no mesmo
/// sítio ou de camadas a sobrepor-se.
///
/// <para>Não apaga nada: devolve as entidades marcadas, e a decisão de as
/// apagar fica para quem chama.</para>
///
/// <para>As coordenadas vêm do ficheiro e de cálculos, nunca são iguais ao bit —
/// é por isso que se compara dentro de uma tolerância e não por igualdade
/// exacta.</para>
/// </summary>
public static class DuplicateFinder
{
    /// <summary>
    /// Each entity is marked at most once and the list follows the order of the input. An entity
    /// that is already marked is never used again to mark others, so a chain of three near-equal
    /// lines marks two of them, not three.
    /// </summary>
    public static List<Entity> Encontrar(
        IEnumerable<Entity> candidatas, SpatialIndex indice, double tolerancia)
    {
        var apagadas = new HashSet<Entity>();   // para já não a usar como cabeça
        var marcadas = new List<Entity>();      // as para apagar, sem repetir
        var todas = candidatas.ToList();
        // Só entidades de topo, visíveis e desbloqueadas contam: uma que pertence a
        // um bloco chega do índice, mas não foi escolhida pelo utilizador.
        var candidatasSet = todas.ToHashSet();
        // An entity returned by the index still has to be one of the candidates. Without this
        // test, geometry inside blocks, hidden entities and entities on locked layers could be
        // marked.
        bool Elegivel(Entity t) => candidatasSet.Contains(t) && EhElegivel(t);

        foreach (Entity e in todas)
        {
            // The first survivor in input order acts as the head. Any later twin of it is marked
            // and then skipped here.
            if (apagadas.Contains(e) || !Elegivel(e)) continue;
            switch (e)
            {
                case LineEntity l:
                {
                    // Uma entidade de comprimento nulo pode sobrar de edições a arrastar;
                    // ela seria "cabeça" de si própria e a marcar todas as linhas que
                    // passam no ponto como duplicadas.
                    if (l.Start.DistanceTo(l.End) < tolerancia) { apagadas.Add(l); marcadas.Add(l); continue; }

                    // Vizinhança pela caixa da cabeça, alargada um pouco: basta para
                    // achar o que tem os extremos dentro de uma distância-tolerância.
                    foreach (Entity o in Vizinhas(indice, l, tolerancia))
                    {
                        if (ReferenceEquals(o, l) || apagadas.Contains(o) || !Elegivel(o)) continue;
                        // Duplicates are only looked for on the same layer. This is compared by
                        // reference, so two distinct layer objects with the same name never match.
                        if (o is not LineEntity outra || !ReferenceEquals(outra.Layer, l.Layer)) continue;

                        // Uma contida na outra, dentro da tolerância: a contida fica marcada.
                        if (Contida(outra, l, tolerancia)) { apagadas.Add(outra); marcadas.Add(outra); }
                        else if (Contida(l, outra, tolerancia)) { apagadas.Add(l); marcadas.Add(l); break; }
                    }

                    // This break leaves the switch. A head line that was itself marked as
                    // contained stops its scan early; whatever is left is judged when those
                    // entities come up later.
                    break;
                }

                case CircleEntity c:
                    foreach (Entity o in Vizinhas(indice, c, tolerancia))
                    {
                        if (ReferenceEquals(o, c) || apagadas.Contains(o) || !Elegivel(o)) continue;
                        if (o is not CircleEntity outro || !ReferenceEquals(outro.Layer, c.Layer)) continue;
                        // Both tests are strict, so a zero tolerance never matches anything, not
                        // even circles that are exactly the same.
                        if (outro.Center.DistanceTo(c.Center) < tolerancia
                            && Math.Abs(outro.Radius - c.Radius) < tolerancia)
                        {
                            apagadas.Add(outro);
                            marcadas.Add(outro);
                        }
                    }

                    break;

                case ArcEntity a:
                    foreach (Entity o in Vizinhas(indice, a, tolerancia))
                    {
                        if (ReferenceEquals(o, a) || apagadas.Contains(o) || !Elegivel(o)) continue;
                        if (o is not ArcEntity outro || !ReferenceEquals(outro.Layer, a.Layer)) continue;
                        if (outro.Center.DistanceTo(a.Center) >= tolerancia
                            || Math.Abs(outro.Radius - a.Radius) >= tolerancia) continue;

                        // Start is compared with start and end with end. Two arcs on the same path
                        // but with swapped ends are not treated as duplicates, and neither are
                        // arcs with different spans.
                        if (outro.StartPoint.DistanceTo(a.StartPoint) < tolerancia
                            && outro.EndPoint.DistanceTo(a.EndPoint) < tolerancia)
                        {
                            apagadas.Add(outro);
                            marcadas.Add(outro);
                        }
                    }

                    break;
            }
        }

        return marcadas;
    }

    /// <summary>Não é de um bloco nem está escondida nem numa camada bloqueada.</summary>
    private static bool EhElegivel(Entity e)
        => e.OwnerElement is null && e.Layer.IsVisible && !e.Layer.IsLocked;

    /// <summary>
    /// The two ends of menor must both lie within tolerance of the segment maior. Two identical
    /// lines pass in both directions; the first test in Encontrar wins, so the other one is marked.
    /// </summary>
    private static bool Contida(LineEntity menor, LineEntity maior, double tolerancia)
        => GeometryUtils.DistanceToSegment(menor.Start, maior.Start, maior.End) < tolerancia
           && GeometryUtils.DistanceToSegment(menor.End,   maior.Start, maior.End) < tolerancia;

    /// <summary>
    /// Entidades do índice que ficam dentro da caixa da `e`, alargada `folga`.
    /// Basta como filtro grosso: o teste exacto é em <see cref="Encontrar"/>.
    /// </summary>
    private static IEnumerable<Entity> Vizinhas(SpatialIndex indice, Entity e, double folga)
    {
        BoundingBox caixa = BoundingBox.Vazia;
        e.ExpandBounds(ref caixa);
        // An entity with an empty box produces no neighbours at all.
        if (!caixa.TemConteudo) return Array.Empty<Entity>();

        // Alarga nos dois sentidos: a caixa da entidade não basta, duas entidades quase
        // iguais têm caixas quase iguais e sem margem ficariam de fora.
        caixa.Incluir(new Point2(caixa.MinX - folga, caixa.MinY - folga));
        // The box grows by folga on every side. For example, (0,0)-(10,0) with folga 0.1 becomes
        // (-0.1,-0.1)-(10.1,0.1).
        caixa.Incluir(new Point2(caixa.MaxX + folga, caixa.MaxY + folga));
        // The query is copied into a list so that the caller reads a fixed set while it works.
        return indice.Query(caixa).ToList();
    }
}
