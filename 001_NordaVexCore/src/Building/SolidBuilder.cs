using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;

namespace NordaVex.Core.Building;

/// <summary>
/// Extrusão paramétrica: modelo de casa → malha com faces classificadas.
/// </summary>
public static class SolidBuilder
{
    /// <summary>Espessura lógica das esquadrias, em metros (3 cm).</summary>
    private const double EspessuraDaEsquadria = 0.03;

    /// <summary>
    /// Builds one mesh for the whole model, level by level. Walls are emitted before the other
    /// elements of the same level, and terrain is added only when the option asks for it.
    /// </summary>
    public static Mesh3 Gerar(BuildingModel modelo, SolidOptions opcoes)
    {
        var malha = new Mesh3();
        var mpu = opcoes.MetrosPorUnidade;

        foreach (var pavimento in modelo.Pavimentos)
        {
            // The level's elements are materialised once, because they are walked twice: first for
            // the walls, then for everything else.
            var noPavimento = modelo.Do(pavimento).ToList();

            // Paredes saem amarradas nos cantos: uma só passada, com todas as
            // paredes do pavimento.
            var contornos = WallJoiner.Resolver(
                noPavimento.OfType<WallElement>().Where(w => w.Comprimento > 1e-9).ToList(),
                mpu);

            // Each outline already carries its joined corner ends. Openings and sills are cut
            // relative to that outline, not to the raw wall line.
            foreach (var contorno in contornos)
                Parede(malha, modelo, contorno, pavimento, opcoes);

            // Walls and openings are not matched here, so they fall through the switch and produce
            // nothing in this pass.
            foreach (var item in noPavimento)
            {
                switch (item)
                {
                    case ColumnElement p:     Pilar(malha, p, pavimento, mpu); break;
                    case BeamElement v:       Viga(malha, v, pavimento, mpu); break;
                    case AreaElement a:       Area(malha, a, pavimento, mpu); break;
                    case StairElement e:      Escada(malha, e, modelo, pavimento, mpu); break;
                    case TrussElement t:      Tesoura(malha, t, pavimento, mpu); break;
                    case PurlinElement c:     Terca(malha, c, pavimento, mpu); break;
                    case PileElement e:       Estaca(malha, e, pavimento, mpu); break;
                    case FurnitureElement m:  Movel(malha, m, pavimento, mpu); break;
                    case TerrainElement t:    if (opcoes.ComTerreno) Terreno(malha, t, pavimento, mpu); break;
                }
            }
        }
        return malha;
    }

    /// <summary>
    /// Draws one wall as straight prisms: the solid stretches between openings, then a sill and a
    /// lintel for each opening. Walls whose top is not flat are handed off to the sloped-top path.
    /// </summary>
    private static void Parede(Mesh3 malha, BuildingModel modelo, WallOutline contorno,
        Level pavimento, SolidOptions opcoes)
    {
        var parede = contorno.Parede;
        var mpu = opcoes.MetrosPorUnidade;

        // Base e topo não precisam ser paralelos: os vínculos podem arrastar
        // o topo.
        var perfil = VinculosDaParede.Perfil(modelo, parede, pavimento, mpu);

        // A non-flat profile cannot be drawn as prisms with a single top height, so it takes the
        // per-segment path.
        if (!perfil.Plano)
        {
            ParedeComTopoInclinado(malha, contorno, perfil, opcoes);
            return;
        }

        var inferior = perfil.BaseM;
        var espessura = perfil.AlturaPlanaM;
        // A zero or negative height draws nothing at all for the wall, including its openings and
        // frames.
        if (espessura <= 0) return;

        var superior = inferior + espessura;
        var comprimento = parede.Comprimento;

        // Opening intervals are along the wall in file units. Recortar returns the complement
        // within 0..length, so the solid parts never overlap an opening.
        var intervalos = PlanGenerator.IntervalosDosVaos(parede, mpu);

        // Miolo: os trechos da parede fora dos vãos.
        foreach (var (de, ate) in PlanGenerator.Recortar(0, comprimento, intervalos))
            malha.Prisma(Quad(contorno, de, ate, mpu), inferior, superior, parede.Id, FaceKind.Parede);

        foreach (var vao in parede.Vaos)
        {
            // Opening width is stored in metres, while position is in file units. For example, 0.9
            // m at 0.01 m per unit gives 90 units, so the opening spans Posicao ± 45.
            var largura = vao.LarguraEfetivaM / mpu;
            if (largura <= 0) continue;

            var posicaoEsq = vao.Posicao - largura / 2;
            var posicaoDir = vao.Posicao + largura / 2;
            var peitorilRelativo = inferior + vao.PeitorilM;
            // The effective opening height is computed against the wall height, so an opening can
            // be limited by the wall it sits in.
            var topoRelativo = peitorilRelativo + vao.AlturaEfetivaM(espessura);

            var contornoVao = Quad(contorno, posicaoEsq, posicaoDir, mpu);

            // Peitoril (parede sob o vão). Porta não tem.
            if (vao.PeitorilM > 1e-6)
                malha.Prisma(contornoVao, inferior, peitorilRelativo, parede.Id, FaceKind.Parede);

            // Verga (parede acima do vão).
            if (topoRelativo < superior - 1e-6)
                malha.Prisma(contornoVao, topoRelativo, superior, parede.Id, FaceKind.Parede);

            // The frame top is capped at the wall top, so an opening taller than the wall never
            // pokes out above it.
            if (opcoes.ComEsquadrias)
                Esquadria(malha, contorno, vao, posicaoEsq, posicaoDir,
                    peitorilRelativo, Math.Min(topoRelativo, superior), mpu);
        }
    }

    /// <summary>
    /// Parede cujo topo não é uma cota só: desce ou sobe ao longo do
    /// comprimento, seguindo o perfil.
    /// </summary>
    private static void ParedeComTopoInclinado(Mesh3 malha, WallOutline contorno,
        PerfilDaParede perfil, SolidOptions opcoes)
    {
        var parede = contorno.Parede;
        var mpu = opcoes.MetrosPorUnidade;
        var baseZ = perfil.BaseM;
        var comprimento = parede.Comprimento;

        // As quinas da inclinação também são ponto de quebra.
        var quebras = perfil.Topo.Select(p => p.Item1).ToArray();

        // Fills one span of the wall from a fixed bottom up to the sloped top. The span is split
        // at every slope break so that each prism has a linear top.
        void Trecho(double de, double ate, double fundo, Guid dono, FaceKind especie)
        {
            var pontos = new List<double> { de };
            pontos.AddRange(quebras.Where(t => t > de + 1e-9 && t < ate - 1e-9));
            pontos.Add(ate);

            for (var i = 1; i < pontos.Count; i++)
            {
                var t0 = pontos[i - 1];
                var t1 = pontos[i];
                var z0 = perfil.TopoEm(t0);
                var z1 = perfil.TopoEm(t1);
                // Pieces whose whole top is at or below the bottom are skipped. This avoids
                // inverted or zero-height prisms, for example when a lintel would sit above the
                // sloped top.
                if (z0 - fundo < 1e-9 && z1 - fundo < 1e-9) continue;

                // The four top heights follow the order of the Quad corners: left start, left end,
                // right end, right start. That is why the pattern reads z0, z1, z1, z0.
                malha.PrismaComTopo(Quad(contorno, t0, t1, mpu), fundo, new[] { z0, z1, z1, z0 },
                    dono, especie);
            }
        }

        // Miolo: do rodapé até o topo em cada ponto.
        var intervalos = PlanGenerator.IntervalosDosVaos(parede, mpu);
        foreach (var (de, ate) in PlanGenerator.Recortar(0, comprimento, intervalos))
            Trecho(de, ate, baseZ, parede.Id, FaceKind.Parede);

        foreach (var vao in parede.Vaos)
        {
            var largura = vao.LarguraEfetivaM / mpu;
            if (largura <= 0) continue;

            var t0 = vao.Posicao - largura / 2;
            var t1 = vao.Posicao + largura / 2;

            // A altura do vão é medida com o topo na posição do vão.
            var alturaNaPosicao = perfil.TopoEm(vao.Posicao) - baseZ;
            var peitoril = baseZ + vao.PeitorilM;
            var verga = peitoril + vao.AlturaEfetivaM(alturaNaPosicao);

            // Peitoril sob o vão.
            if (vao.PeitorilM > 1e-6)
                malha.Prisma(Quad(contorno, t0, t1, mpu), baseZ, peitoril, parede.Id, FaceKind.Parede);

            // Verga: do topo do vão até o topo inclinado.
            Trecho(t0, t1, verga, parede.Id, FaceKind.Parede);

            if (opcoes.ComEsquadrias)
                Esquadria(malha, contorno, vao, t0, t1, peitoril,
                    Math.Min(verga, perfil.TopoEm(vao.Posicao)), mpu);
        }
    }

    /// <summary>Planta de um trecho, na espessura toda, em ordem para a tampa.</summary>
    private static List<Point2> Quad(WallOutline contorno, double de, double ate, double metrosPorUnidade)
    {
        var comprimento = contorno.Parede.Comprimento;
        // Only a segment that touches a wall end takes the joined corner positions. Inner cuts
        // stay square across the thickness.
        var naPonta1 = de <= 1e-9;
        var naPonta2 = ate >= comprimento - 1e-9;

        var esq0 = naPonta1 ? contorno.EsquerdaDe : de;
        var esq1 = naPonta2 ? contorno.EsquerdaAte : ate;
        var dir0 = naPonta1 ? contorno.DireitaDe : de;
        var dir1 = naPonta2 ? contorno.DireitaAte : ate;

        return new List<Point2>
        {
            Em(contorno.NaEsquerda(esq0), metrosPorUnidade),
            Em(contorno.NaEsquerda(esq1), metrosPorUnidade),
            Em(contorno.NaDireita(dir1), metrosPorUnidade),
            Em(contorno.NaDireita(dir0), metrosPorUnidade),
        };
    }

    /// <summary>
    /// Esquadria embutida na espessura da parede — placa fina centrada no
    /// eixo da parede. Não retira nada da parede.
    /// </summary>
    private static void Esquadria(Mesh3 malha, WallOutline contorno, OpeningElement vao,
        double t0, double t1, double z0, double z1, double metrosPorUnidade)
    {
        if (z1 - z0 < 1e-6) return;

        // Half of the 3 cm frame thickness, converted to file units because it is offset from
        // points that are still in file units.
        var meia = EspessuraDaEsquadria / 2 / metrosPorUnidade;
        var normal = contorno.Parede.NormalEsquerda;

        // Gives a point on the wall axis at t, pushed to one side of the centre line along the
        // wall's left normal (lado = +1 or -1).
        Point2 No(double t, int lado)
        {
            var a = contorno.NaEsquerda(t);
            var b = contorno.NaDireita(t);
            var re = new Point2((a.X + b.X) / 2 + normal.X * meia * lado,
                                (a.Y + b.Y) / 2 + normal.Y * meia * lado);
            return Em(re, metrosPorUnidade);
        }

        var poligono = new List<Point2> { No(t0, 1), No(t1, 1), No(t1, -1), No(t0, -1) };
        malha.Prisma(poligono, z0, z1, vao.Id, vao.EhPorta ? FaceKind.Esquadria : FaceKind.Vidro);
    }

    private static void Pilar(Mesh3 malha, ColumnElement pilar, Level pavimento, double m)
    {
        // The level's floor-to-ceiling height is passed in so the column can take its height from
        // the level when it has none of its own.
        var altura = pilar.AlturaEfetivaM(pavimento.PeDireitoM);
        if (altura <= 0) return;

        var pe = pavimento.CotaM;
        var topo = pe + altura;
        var metadeY = pilar.Tipo.EspessuraM / 2;
        // A column type with no width is drawn square, using its thickness for both sides.
        var metadeX = (pilar.Tipo.LarguraM > 0 ? pilar.Tipo.LarguraM : pilar.Tipo.EspessuraM) / 2;
        var cos = Math.Cos(pilar.Rotacao);
        var sen = Math.Sin(pilar.Rotacao);
        var centro = Em(pilar.Centro, m);

        Point2 Canto(double dx, double dy) =>
            new(centro.X + dx * cos - dy * sen, centro.Y + dx * sen + dy * cos);

        malha.Prisma(new List<Point2>
        {
            Canto(-metadeX, -metadeY), Canto(metadeX, -metadeY),
            Canto(metadeX, metadeY),   Canto(-metadeX, metadeY),
        }, pe, topo, pilar.Id, FaceKind.Estrutura);
    }

    private static void Viga(Mesh3 malha, BeamElement viga, Level pavimento, double m)
    {
        // A beam with zero length would give a zero length below and divide by zero when computing
        // the direction.
        if (viga.Comprimento < 1e-9) return;

        // Beams hang from the level's ceiling down by their width, which falls back to 0.3 m.
        // Their plan width comes from the type's thickness.
        var espessura = viga.Tipo.LarguraM > 0 ? viga.Tipo.LarguraM : 0.3;
        var topo = pavimento.CotaM + pavimento.PeDireitoM;
        var baixo = topo - espessura;

        var inicio = Em(viga.Inicio, m);
        var fim = Em(viga.Fim, m);
        var comprimento = inicio.DistanceTo(fim);
        var ux = (fim.X - inicio.X) / comprimento;
        var uy = (fim.Y - inicio.Y) / comprimento;
        var nx = -uy;
        var ny = ux;
        var largura = viga.Tipo.EspessuraM / 2d;

        Point2 Canto(Point2 origem, int lado) =>
            new(origem.X + nx * largura * lado, origem.Y + ny * largura * lado);

        malha.Prisma(new List<Point2>
        {
            Canto(inicio, 1), Canto(fim, 1), Canto(fim, -1), Canto(inicio, -1),
        }, baixo, topo, viga.Id, FaceKind.Estrutura);
    }

    private static void Escada(Mesh3 malha, StairElement escada, BuildingModel modelo,
        Level pavimento, double m)
    {
        var g = StairBuilder.Calcular(modelo, escada, m);
        // A stair with no plan length would make the direction divide by zero further down.
        if (g.ComprimentoEmPlantaM < 1e-6) return;

        var inicio = Em(escada.Inicio, m);
        var fim = Em(escada.Fim, m);
        var pe = pavimento.CotaM + escada.CotaDoPeM;

        if (g.Rampa)
        {
            // Rampa: uma barra inclinada só, na espessura da laje.
            var espRampa = g.EspessuraDaLajeM;
            malha.Barra(
                new Point3(inicio.X, inicio.Y, (pe - espRampa / 2d)),
                new Point3(fim.X, fim.Y, (pe + g.AlturaVencidaM - espRampa / 2d)),
                g.LarguraM,
                espRampa,
                escada.Id,
                FaceKind.Estrutura);
            return;
        }

        var comprimento = inicio.DistanceTo(fim);
        var ux = (fim.X - inicio.X) / comprimento;
        var uy = (fim.Y - inicio.Y) / comprimento;
        var nx = -uy;
        var ny = ux;
        var meiaLargura = g.LarguraM / 2d;

        Point2 Pt(double distancia, int lado)
            => new(inicio.X + ux * distancia + nx * meiaLargura * lado,
                   inicio.Y + uy * distancia + ny * meiaLargura * lado);

        // There is one fewer tread than risers, because the last riser lands on the upper floor.
        var degraus = g.Espelhos - 1;
        var espelho = g.EspelhoM;
        var piso = g.PisoM;

        // Laje inclinada sob os degraus; na vertical, a laje mede laje/cos(θ).
        var espLaje = g.EspessuraDaLajeM;
        var inclinacao = Math.Atan2(espelho, piso);
        // Converts the slab's normal thickness into a vertical one. For example, a 0.17 m riser on
        // a 0.28 m tread gives θ≈31.3°, so a 0.10 m slab spans about 0.117 m vertically.
        var distanciaEixo = espLaje / Math.Cos(inclinacao);
        malha.Barra(
            new Point3(inicio.X, inicio.Y, pe + distanciaEixo / 2d),
            new Point3(fim.X, fim.Y, pe + g.AlturaVencidaM - distanciaEixo / 2d),
            g.LarguraM,
            g.EspessuraDaLajeM,
            escada.Id,
            FaceKind.Estrutura);

        // Degraus empilhados.
        for (var i = 1; i <= degraus; i++)
        {
            var degrauInicio = (i - 1) * piso;
            var degrauFim = i * piso;
            var degrauBaixo = pe + (i - 1) * espelho;
            var degrauTopo = pe + i * espelho;

            malha.Prisma(new List<Point2>
            {
                Pt(degrauInicio, 1), Pt(degrauFim, 1), Pt(degrauFim, -1), Pt(degrauInicio, -1),
            }, degrauBaixo, degrauTopo, escada.Id, FaceKind.Estrutura);
        }
    }

    private static void Terreno(Mesh3 malha, TerrainElement terreno, Level pavimento, double m)
    {
        var superficie = terreno.Superficie();
        var cotaDoPavimento = pavimento.CotaM;

        foreach (var (a, b, c) in superficie.Triangulos)
        {
            var cantos = new[] { superficie.Pontos[a], superficie.Pontos[b], superficie.Pontos[c] };
            var idxs = new int[3];
            for (var i = 0; i < 3; i++)
            {
                var p = Em(cantos[i].Posicao, m);
                idxs[i] = malha.Acrescentar(new Point3(p.X, p.Y, cotaDoPavimento + cantos[i].CotaM));
            }
            // Terrain triangles are open on the underside, so no closing bottom is generated
            // beneath the ground surface.
            malha.Acrescentar(new Face3(idxs, terreno.Id, FaceKind.Terreno, DoisLados: true));
        }
    }

    private static void Movel(Mesh3 malha, FurnitureElement movel, Level pavimento, double m)
    {
        // Furniture height does not depend on the level, which is why a zero default is passed.
        var altura = movel.AlturaEfetivaM(0);
        if (altura <= 0 || movel.LarguraEmM <= 0 || movel.ProfundidadeEmM <= 0) return;

        var contorno = movel.Cantos(m).Select(p => Em(p, m)).ToList();
        var pe = pavimento.CotaM;
        malha.Prisma(contorno, pe, pe + altura, movel.Id, FaceKind.Mobiliario);
    }

    private static void Area(Mesh3 malha, AreaElement area, Level pavimento, double m)
    {
        // Fewer than three vertices cannot enclose an area.
        if (area.Contorno.Count < 3) return;

        var contornoEmMetros = area.Contorno.Select(p => Em(p, m)).ToList();
        var pe = pavimento.CotaM;
        // There is a minimum thickness of 2 cm, so a type with zero thickness still produces a
        // visible solid.
        var topoLajeOuFundacao = Math.Max(area.Tipo.EspessuraM, 0.02);

        // Desnível com sinal: positivo sobe (varanda, piso elevado),
        // negativo desce (rebaixo de banheiro).
        var desnivelM = area.DesnivelM;

        switch (area.Tipo.Especie)
        {
            case ElementKind.Cobertura:
                {
                    var cotaAltaNaParede = pe + pavimento.PeDireitoM + desnivelM;
                    if (area.TemAgua)
                    {
                        Telhado(malha, area, contornoEmMetros, cotaAltaNaParede, m);
                    }
                    else
                    {
                        malha.Prisma(contornoEmMetros,
                            cotaAltaNaParede, cotaAltaNaParede + topoLajeOuFundacao,
                            area.Id, FaceKind.Cobertura);
                    }
                }
                break;
            case ElementKind.Laje:
                {
                    var cotaAltaNaParede = pe + pavimento.PeDireitoM + desnivelM;
                    malha.Prisma(contornoEmMetros,
                        cotaAltaNaParede, cotaAltaNaParede + topoLajeOuFundacao,
                        area.Id, FaceKind.Estrutura);
                }
                break;
            case ElementKind.Fundacao:
                {
                    // Foundations and plain floors hang downward from their reference height,
                    // while slabs and flat roofs rise upward from the ceiling.
                    var cotaAltaNaParede = pe + desnivelM;
                    malha.Prisma(contornoEmMetros,
                        cotaAltaNaParede - topoLajeOuFundacao, cotaAltaNaParede,
                        area.Id, FaceKind.Estrutura);
                }
                break;
            case ElementKind.Forro:
                {
                    // The ceiling lining hangs below the ceiling height, so its underside is the
                    // visible ceiling.
                    var cotaTopoDoPe = pe + pavimento.PeDireitoM + desnivelM;
                    malha.Prisma(contornoEmMetros,
                        cotaTopoDoPe - topoLajeOuFundacao, cotaTopoDoPe,
                        area.Id, FaceKind.Piso);
                }
                break;
            default:
                {
                    var cotaAltaNaParede = pe + desnivelM;
                    malha.Prisma(contornoEmMetros,
                        cotaAltaNaParede - topoLajeOuFundacao, cotaAltaNaParede,
                        area.Id, FaceKind.Piso);
                }
                break;
        }
    }

    /// <summary>
    /// Cobertura com águas: cada água é uma superfície plana que sobe a partir
    /// da sua aresta, para o lado de dentro do contorno, na inclinação da água.
    /// </summary>
    /// <param name="malha">Destino da geometria.</param>
    /// <param name="area">A cobertura; os declives saem de
    /// <see cref="AreaElement.InclinacoesEfetivas"/>.</param>
    /// <param name="contornoEmMetros">Vértices em metros, indexados igual a
    /// <see cref="AreaElement.Contorno"/>.</param>
    /// <param name="baseZ">Cota da aresta de cada água, de onde o plano sobe.</param>
    /// <param name="metrosPorUnidade">Escala do arquivo.</param>
    private static void Telhado(Mesh3 malha, AreaElement area, List<Point2> contornoEmMetros,
        double baseZ, double metrosPorUnidade)
    {
        var declives = area.InclinacoesEfetivas();
        // The left normal points inward only on a counter-clockwise outline; a clockwise one turns it.
        var lado = GeometryUtils.SignedPolygonArea(contornoEmMetros) < 0 ? -1.0 : 1.0;

        foreach (var agua in RoofBuilder.Aguas(contornoEmMetros, declives))
        {
            // The slope is a percentage. For example, 30 % means the surface rises 0.30 m for each
            // metre inward from the eave edge.
            var declive = agua.InclinacaoPercentual / 100.0;

            // Aresta da água: o plano sobe pela sua normal esquerda.
            var p0 = contornoEmMetros[agua.Aresta];
            // The modulo closes the outline, so the last edge runs from the last vertex back to
            // the first.
            var p1 = contornoEmMetros[(agua.Aresta + 1) % contornoEmMetros.Count];
            var dx = p1.X - p0.X;
            var dy = p1.Y - p0.Y;
            var comprimento = Math.Sqrt(dx * dx + dy * dy);
            if (comprimento < 1e-12) continue;

            var nx = -dy / comprimento * lado;
            var ny = dx / comprimento * lado;
            malha.Superficie(agua.Contorno,
                ponto => baseZ +
                         Math.Max((ponto.X - p0.X) * nx + (ponto.Y - p0.Y) * ny, 0) * declive,
                area.Id, FaceKind.Cobertura);
        }
    }

    /// <summary>
    /// Tesoura espacial, barra por barra — cada banzo, montante e diagonal vira
    /// um prisma, na secção de <see cref="SecaoParaDesenho"/>.
    /// </summary>
    private static void Tesoura(Mesh3 malha, TrussElement tesoura, Level pavimento, double m)
    {
        // Vão minúsculo não desenha.
        if (tesoura.Vao * m < 0.1) return;

        var apoio = pavimento.CotaM + tesoura.AlturaEfetivaM(pavimento.PeDireitoM);
        var origem = Em(tesoura.Inicio, m);
        var direcao = tesoura.Direcao;

        // Local X runs along the truss direction and local Y is the height above the support, so
        // each node is mapped into world coordinates from the truss origin.
        Point3 NoEspaco(Point2 local) =>
            new(origem.X + direcao.X * local.X, origem.Y + direcao.Y * local.X, apoio + local.Y);

        var geometria = tesoura.Geometria(m);

        foreach (var barra in geometria.Barras)
        {
            var (largura, altura) = SecaoParaDesenho(tesoura, barra);
            malha.Barra(NoEspaco(geometria.Nos[barra.A]), NoEspaco(geometria.Nos[barra.B]), largura, altura,
                tesoura.Id, FaceKind.Estrutura);
        }
    }

    /// <summary>
    /// Secção <c>(largura, altura)</c> com que a barra vira prisma.
    /// </summary>
    /// <remarks>
    /// O perfil do grupo da barra ganha quando tem as duas medidas. Uma viga sem
    /// ele usa o perfil do grupo "Viga", ou 15 × 30 cm na falta; no grupo
    /// "Mísula" a altura dobra. As demais barras usam a secção estimada da espécie.
    /// </remarks>
    internal static (double LarguraM, double AlturaM) SecaoParaDesenho(TrussElement tesoura, TrussBar barra)
    {
        // The effective group name decides the section, and a lookup by name finds its profile.
        var perfil = tesoura.PerfilDo(barra.GrupoEfetivo);

        // Secção própria do grupo ganha: banzo, montante ou viga, num só lugar.
        if (perfil is { LarguraM: > 0, AlturaM: > 0 })
            return (perfil.LarguraM, perfil.AlturaM);

        if (barra.Especie == EspecieDeBarra.Viga)
        {
            var perfilDaViga = tesoura.PerfilDo("Viga");
            var alturaDoNervo = perfilDaViga is { AlturaM: > 0 } ? perfilDaViga.AlturaM : 0.3;
            var largura = perfilDaViga is { LarguraM: > 0 } ? perfilDaViga.LarguraM : 0.15;
            // Any group name that starts with "Mísula", ignoring case, counts as a haunch and
            // doubles the beam depth.
            var misula = barra.GrupoEfetivo.StartsWith("Mísula", StringComparison.OrdinalIgnoreCase);
            return (largura, misula ? 2 * alturaDoNervo : alturaDoNervo);
        }

        var estimada = TrussBuilder.SecaoDe(barra.Especie);
        return (estimada, estimada);
    }

    /// <summary>
    /// Terça: barra horizontal na sua cota, com largura e espessura do
    /// <see cref="PurlinElement.Tipo"/> (5 × 10 cm na falta).
    /// </summary>
    private static void Terca(Mesh3 malha, PurlinElement terca, Level pavimento, double m)
    {
        // A purlin with zero length is skipped, so no bar is built between two identical points.
        if (terca.Comprimento < 1e-9) return;

        var inicio = Em(terca.Inicio, m);
        var fim = Em(terca.Fim, m);
        var cota = pavimento.CotaM + terca.CotaM;
        var largura = terca.Tipo.LarguraM > 0 ? terca.Tipo.LarguraM : 0.05;
        var espessura = terca.Tipo.EspessuraM > 0 ? terca.Tipo.EspessuraM : 0.10;

        malha.Barra(new Point3(inicio.X, inicio.Y, cota),
            new Point3(fim.X, fim.Y, cota),
            largura, espessura, terca.Id, FaceKind.Estrutura);
    }

    /// <summary>
    /// Estaca cravada: um prisma de seção aproximadamente circular (12
    /// faces), do topo (cota do pavimento) até a profundidade da cravação.
    /// </summary>
    private static void Estaca(Mesh3 malha, PileElement estaca, Level pavimento, double m)
    {
        // Diameter and depth are in metres, and so is the centre after Em, so the 12 vertices are
        // laid out in metres.
        var raio = estaca.DiametroM / 2;
        var profundidade = estaca.ProfundidadeM;
        if (raio <= 0 || profundidade <= 0) return;

        var centro = Em(estaca.Centro, m);
        const int lados = 12;
        var contorno = new List<Point2>();
        for (var i = 0; i < lados; i++)
        {
            var angulo = 2 * Math.PI * i / lados;
            contorno.Add(new Point2(centro.X + raio * Math.Cos(angulo),
                                    centro.Y + raio * Math.Sin(angulo)));
        }

        malha.Prisma(contorno, pavimento.CotaM - profundidade, pavimento.CotaM,
            estaca.Id, FaceKind.Estrutura);
    }

    /// <summary>
    /// Converts from file units to metres. Every mesh coordinate goes through this conversion.
    /// </summary>
    private static Point2 Em(Point2 p, double metrosPorUnidade) =>
        new(p.X * metrosPorUnidade, p.Y * metrosPorUnidade);
}
