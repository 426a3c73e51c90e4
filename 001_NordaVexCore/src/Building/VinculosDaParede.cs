using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Traduz os vínculos de topo de uma parede no seu perfil real — "vai até o
/// pavimento de cima" e "segue o telhado".
/// </summary>
public static class VinculosDaParede
{
    /// <summary>
    /// O perfil da parede no pavimento: reto até a sua cota somada à altura
    /// efetiva. Os vínculos de topo substituem o perfil reto, que é devolvido,
    /// com a altura declarada, quando não há pavimento de cima ou telhado
    /// sobre a parede.
    /// </summary>
    public static PerfilDaParede Perfil(BuildingModel modelo, WallElement parede,
        Level pavimento, double metrosPorUnidade)
    {
        // The base is the level's elevation plus the wall's own base offset; every profile height
        // below is absolute, in metres.
        double baseM = pavimento.CotaM + parede.DeslocamentoDaBaseM;
        double comprimento = parede.Comprimento;
        double altura = parede.AlturaEfetivaM(pavimento.PeDireitoM);
        double topoSolto = baseM + altura;
        switch (parede.Topo)
        {
            case TopoDaParede.PavimentoDeCima:
                Level? acima = Acima(modelo, pavimento);
                if (acima is not null)
                {
                    return Reto(baseM, comprimento,
                        acima.CotaM + parede.DeslocamentoDoTopoM);
                }
                break;
            case TopoDaParede.Telhado:
                Telhado? tel = TelhadoSobre(modelo, parede, pavimento, metrosPorUnidade);
                if (tel is not null)
                {
                    return PeloTelhado(parede, baseM, topoSolto, tel, metrosPorUnidade);
                }
                break;
        }
        // Only this fallback records the declared height. The two tied profiles end at an
        // elevation that depends on something other than the wall.
        return Reto(baseM, comprimento, topoSolto)
            with { AlturaDeclaradaM = altura };
    }

    private static PerfilDaParede Reto(double baseM, double comprimento, double topoM)
    {
        return new PerfilDaParede(baseM, new[]
        {
            (0.0, topoM), (comprimento, topoM),
        });
    }

    /// <summary>O pavimento de cima, ou null no último.</summary>
    public static Level? Acima(BuildingModel modelo, Level pavimento)
    {
        // The 1e-6 margin keeps a level at the same elevation from counting as the one above. The
        // nearest higher level wins.
        return modelo.Pavimentos
            .Where(p => p.CotaM > pavimento.CotaM + 1e-6)
            .OrderBy(p => p.CotaM)
            .FirstOrDefault();
    }

    /// <summary>
    /// O telhado sobre a parede: entre as coberturas com água do pavimento e
    /// do de cima cujo contorno contém o meio da parede, a mais baixa nesse
    /// ponto. Null quando não há nenhuma.
    /// </summary>
    private static Telhado? TelhadoSobre(BuildingModel modelo, WallElement parede,
        Level pavimento, double m)
    {
        // Pelo meio da parede: as pontas podem cair fora do beiral.
        Point2 meio = parede.Inicio.MidPoint(parede.Fim);
        // Each candidate keeps its roof height at the wall's midpoint, so the lowest roof can be
        // picked afterwards.
        List<(Telhado Cobertura, double Sobre)> candidatos = [];
        foreach (Level? pav in new[] { pavimento, Acima(modelo, pavimento) })
        {
            if (pav is null)
            {
                continue;
            }
            foreach (AreaElement area in modelo.Do(pav).OfType<AreaElement>())
            {
                if (area.Tipo.Especie != ElementKind.Cobertura
                    || !area.TemAgua
                    || area.Contorno.Count < 3
                    || !GeometryUtils.PointInPolygon(meio, area.Contorno))
                {
                    continue;
                }
                // A roof sits on its level's top (elevation plus floor height), shifted by the
                // area's own offset.
                double baseZ = pav.CotaM + pav.PeDireitoM + area.DesnivelM;
                // The outline is scaled to metres here because the roof height function works in
                // metres.
                var telhado = new Telhado(
                    area.Contorno.Select(p => new Point2(p.X * m, p.Y * m)).ToList(),
                    area.InclinacoesEfetivas(),
                    baseZ,
                    parede.DeslocamentoDoTopoM);
                candidatos.Add((telhado, Altura(telhado, new Point2(meio.X * m, meio.Y * m))));
            }
        }
        // With several roofs over the midpoint, the lowest one there caps the wall.
        return candidatos.Count == 0
            ? null
            : candidatos.MinBy(c => c.Sobre).Cobertura;
    }

    private static double Altura(Telhado t, Point2 pM)
    {
        return t.BaseZ + RoofBuilder.Altura(t.ContornoM, t.Inclinacoes, pM)
            + t.DeslocamentoM;
    }

    /// <summary>
    /// O topo da parede acompanhando o telhado, amostrado ao longo dela por
    /// subdivisão. Fora do contorno do telhado, além de uma pequena tolerância,
    /// o topo é o solto. Os pontos intermediários alinhados com os vizinhos
    /// são descartados.
    /// </summary>
    private static PerfilDaParede PeloTelhado(WallElement parede, double baseM,
        double topoSolto, Telhado telhado, double m)
    {
        double comprimento = parede.Comprimento;
        Point2 d = parede.Direcao;
        // The wall runs in drawing units, so the outline is scaled back for the inside test.
        var contornoUnidades = telhado.ContornoM
            .Select(p => new Point2(p.X / m, p.Y / m)).ToList();
        var pontos = new List<(double Frente, double Topo)>
        {
            (0, Estimado(0)),
        };
        // Subdivision stops below 1/1000 of the length. On a 10-unit wall that is 0.01 units.
        double minimo = comprimento / 1000;
        // The quarter points seed the sampling. A symmetric gable has equal heights at both ends,
        // and its midpoint alone might not show the ridge.
        double[] pass = [0, comprimento / 4, comprimento / 2,
            3 * comprimento / 4, comprimento];
        for (int i = 1; i < pass.Length; i++)
        {
            Serie(pass[i - 1], Estimado(pass[i - 1]), pass[i], Estimado(pass[i]), 0);
        }
        // Descarta os pontos que ficam na reta entre o último mantido e o seguinte.
        var corte = new List<(double Frente, double Topo)> { pontos[0] };
        for (int i = 1; i < pontos.Count - 1; i++)
        {
            (double qd, double qz) = corte[^1];
            (double pf, double pz) = pontos[i];
            (double df_, double dz) = pontos[i + 1];
            // Two points at nearly the same distance along the wall would divide by zero, so the
            // last kept height stands in for the expected value.
            double esperado = df_ - qd < 1e-12
                ? qz
                : qz + (dz - qz) * (pf - qd) / (df_ - qd);
            // A point is kept only when it leaves the straight line by more than 1e-7 m.
            if (Math.Abs(esperado - pz) > 1e-7)
            {
                corte.Add((pf, pz));
            }
        }
        // The first and last samples are always kept, so the profile spans the whole wall.
        corte.Add(pontos[^1]);
        return new PerfilDaParede(baseM, corte);

        double Estimado(double t)
        {
            var p = new Point2(parede.Inicio.X + d.X * t, parede.Inicio.Y + d.Y * t);
            // Uma pequena tolerância, proporcional ao comprimento, ainda conta
            // como dentro do telhado.
            bool fora = !GeometryUtils.PointInPolygon(p, contornoUnidades)
                && DistanciaAoContorno(p, contornoUnidades) >= 1e-6 * Math.Max(comprimento, 1);
            // Heights inside the roof are taken from the roof at the point converted to metres.
            // Points outside take the straight top.
            return fora ? topoSolto : Altura(telhado, new Point2(p.X * m, p.Y * m));
        }

        // Subdivide o trecho enquanto o meio não estiver na reta entre as
        // pontas, até 20 níveis ou o comprimento mínimo.
        void Serie(double t0, double z0, double t1, double z1, int fundo)
        {
            double tm = (t0 + t1) / 2;
            double zm = Estimado(tm);
            // A midpoint within 1e-9 of the chord's mean counts as straight, and the segment needs
            // no split.
            bool reta = Math.Abs(zm - (z0 + z1) / 2) < 1e-9;
            if (!reta && fundo < 20 && t1 - t0 > minimo)
            {
                Serie(t0, z0, tm, zm, fundo + 1);
                Serie(tm, zm, t1, z1, fundo + 1);
            }
            else
            {
                // When depth or length runs out on a bent segment, its midpoint is still recorded
                // so the bend is not lost.
                if (!reta)
                {
                    pontos.Add((tm, zm));
                }
                pontos.Add((t1, z1));
            }
        }
    }

    /// <summary>A menor distância do ponto às arestas do polígono.</summary>
    private static double DistanciaAoContorno(Point2 p, IReadOnlyList<Point2> poligono)
    {
        double d = double.MaxValue;
        for (int i = 0; i < poligono.Count; i++)
        {
            d = Math.Min(d, GeometryUtils.DistanceToSegment(p, poligono[i],
                poligono[(i + 1) % poligono.Count]));
        }
        return d;
    }

    private sealed record Telhado(List<Point2> ContornoM, List<double> Inclinacoes,
        double BaseZ, double DeslocamentoM);
}
