using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Hidro;

/// <summary>
/// O <b>isométrico esquemático</b> da rede: a água fria e o esgoto em projeção isométrica, ponto a ponto, com a
/// <b>altura do ramal da água fria</b>, a <b>profundidade do esgoto</b> abaixo do piso, a declividade mínima de
/// cada trecho de esgoto e os aparelhos ligados ao traçado.
///
/// <para>Desenha-se a partir do canto mínimo da planta; o esquema do esgoto fica ao lado do da água fria. As
/// cotas dos ramais vêm de <see cref="DadosDoIsometrico"/> e são hipóteses de projeto.</para>
/// </summary>
public static class IsometricoHidro
{
    private static readonly double Cos30 = Math.Cos(Math.PI / 6.0);
    private static readonly double Sen30 = 0.5;

    /// <summary>A cota do aparelho no isométrico: a declarada, ou a do seu tipo.</summary>
    internal static double CotaDoAparelho(DeviceElement a) => a.AlturaDeMontagemM > 0 ? a.AlturaDeMontagemM : a.Tipo.AlturaM;

    /// <summary>
    /// O ponto mais perto da poligonal, se cair dentro do <paramref name="alcance"/>.
    /// </summary>
    internal static Point2? PontoMaisPerto(IReadOnlyList<Point2> caminho, Point2 p, double alcance)
    {
        Point2? melhor = null;
        double ate = alcance;
        for (int i = 0; i < caminho.Count - 1; i++)
        {
            Point2 a = caminho[i], b = caminho[i + 1];
            double dx = b.X - a.X, dy = b.Y - a.Y, lado2 = dx * dx + dy * dy;
            // The projection parameter is clamped to [0, 1] so the nearest point stays on the
            // segment; a segment shorter than about 1e-12 counts as a point, avoiding a division
            // by zero.
            double l = lado2 < 1e-24 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lado2, 0, 1);
            Point2 onde = new(a.X + l * dx, a.Y + l * dy);
            // The reach starts at alcance and shrinks with each hit, so a later segment wins only
            // when it is at least as near; with no segment in reach the result stays null.
            if (p.DistanceTo(onde) <= ate) { ate = p.DistanceTo(onde); melhor = onde; }
        }
        return melhor;
    }

    /// <summary>
    /// Lança o isométrico e devolve as entidades. <c>null</c> nos <paramref name="dados"/> usa as hipóteses
    /// padrão das cotas dos ramais. O <paramref name="pavimento"/>, se dado, restringe o desenho aos elementos
    /// desse pavimento.
    /// </summary>
    public static List<Entity> Build(BuildingModel modelo, DrawingUnit unidade, Point2 origem, Layer camada,
        double alturaDoTexto, string estilo = "", DadosDoIsometrico? dados = null, Level? pavimento = null)
    {
        var saida = new List<Entity>();
        void Linha(Point2 a, Point2 b) => saida.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = a, End = b });
        void Texto(string valor, Point2 onde, double altura) => saida.Add(new TextEntity { Layer = camada, Color = camada.Color, Value = valor, Height = altura, StyleName = estilo, Position = onde });

        double m = MeasurementUnits.MetrosPorUnidade(unidade);
        // The default assumptions: cold-water branch at 2.5 m above the floor, sewer at 0.25 m
        // below it.
        dados ??= new DadosDoIsometrico(2.5, 0.25);
        var tudo = (pavimento is null ? modelo.Elementos : modelo.Do(pavimento)).ToList();
        // Runs with fewer than two points draw no segment and are left out of the drawing and of
        // the extents.
        var caminhos = tudo.OfType<NetworkElement>().Where(t => t.Caminho.Count >= 2).ToList();
        var aguaFria = caminhos.Where(t => AparelhosDoCatalogo.SistemaDaRede(t.Tipo) is SistemaDeRede.AguaFria).ToList();
        var esgoto = caminhos.Where(t => AparelhosDoCatalogo.SistemaDaRede(t.Tipo) is SistemaDeRede.Esgoto).ToList();
        var aparelhos = tudo.OfType<DeviceElement>()
            .Where(a => AparelhosDoCatalogo.De(a.Tipo) is not null).ToList();
        var pontosDeEsgoto = tudo.OfType<DeviceElement>()
            .Where(a => AparelhosDoCatalogo.De(a.Tipo) is not null).ToList();
        // Stops before the extents, since Min and Max would throw on an empty set.
        if (aguaFria.Count == 0 && esgoto.Count == 0) return saida;

        // A origem do desenho é o canto mínimo da planta; a profundidade afasta o esquema do esgoto.
        var todos = caminhos.SelectMany(t => t.Caminho).Concat(aparelhos.Select(a => a.Posicao)).ToList();
        double
            x0 = todos.Min(p => p.X), y0 = todos.Min(p => p.Y),
            maxY = todos.Max(p => p.Y),
            profundidade = ((todos.Max(p => p.X) - x0) + (maxY - y0)) * Cos30;

        Point2 Tela(double x, double y, double zM, double deslocamento)
        {
            double px = x - x0, py = y - y0;
            // x - y spread along cos 30° and x + y rise along sin 30°; adding (maxY - y0)·cos30
            // keeps the leftmost corner, x = x0 at y = maxY, at the drawing origin, so no point
            // lands left of it. Height in metres is divided by m to reach drawing units.
            return new Point2(origem.X + deslocamento + (px - py) * Cos30 + (maxY - y0) * Cos30,
                              origem.Y + (px + py) * Sen30 + zM / m);
        }

        double h = alturaDoTexto;

        // O alcance do aparelho até o traçado: 0,30 m.
        double alcance = 0.30 / m;

        void TracarRamal(List<NetworkElement> rede, double zRede, bool agua, double deslocamento)
        {
            foreach (NetworkElement t in rede)
            {
                IReadOnlyList<Point2> origens = t.Caminho;
                var pontos = origens.Select(p => Tela(p.X, p.Y, zRede, deslocamento)).ToList();
                foreach ((Point2 p, Point2 proximo) in pontos.Zip(pontos.Skip(1))) Linha(p, proximo);
                // o diâmetro e o comprimento, a meio do traçado.
                Point2 marca = origens[origens.Count / 2 - (origens.Count % 2 == 0 ? 1 : 0)];
                // A pipe type with no catalogue diameter is labelled as 0.
                int bitola = AparelhosDoCatalogo.DiametroDoTubo(t.Tipo) ?? 0;
                string rotulo = agua
                    ? $"Ø{bitola} · {t.Comprimento * m:0.0} m"
                    : $"DN {bitola} · {t.Comprimento * m:0.0} m · i {Esgoto.DeclividadeMinima(bitola):P0}";
                Point2 mp = Tela(marca.X, marca.Y, zRede, deslocamento);
                Texto(rotulo, new Point2(mp.X + h * 0.3, mp.Y + h * 0.4), h * 0.8);
            }

            foreach (DeviceElement a in aparelhos)
            {
                // The first network in list order that has any point in reach is used, not the
                // nearest across networks.
                Point2? emRede = rede.Select(t => PontoMaisPerto(t.Caminho, a.Posicao, alcance)).FirstOrDefault(p => p is not null);
                if (emRede is not { } pe) continue;
                // Sewer stubs rise from the pipe depth up to the floor (zero); cold-water stubs
                // rise to the fixture's mounting height.
                double zAparelho = agua ? CotaDoAparelho(a) : 0;
                Point2 chao = Tela(pe.X, pe.Y, zRede, deslocamento), ponta = Tela(pe.X, pe.Y, zAparelho, deslocamento);
                Linha(chao, ponta);               // o ramalzinho em pé até a cota de montagem
                Texto(AparelhosDoCatalogo.Sigla(a.Tipo), new Point2(ponta.X + h * 0.3, ponta.Y - h * 0.9), h * 0.8);
            }
        }

        double
            delx0 = 0,
            deslEsg = profundidade + h * 12;

        if (aguaFria.Count > 0)
        {
            TracarRamal(aguaFria, dados.AlturaDoRamalDeAguaFriaM, agua: true, deslocamento: delx0);
            Texto($"ÁGUA FRIA — ramal a {dados.AlturaDoRamalDeAguaFriaM:0.00} m do piso (hipótese)",
                  new Point2(origem.X + delx0, origem.Y - h * 3), h);
        }

        if (esgoto.Count > 0)
        {
            TracarRamal(esgoto, -dados.ProfundidadeDoEsgotoM, agua: false, deslocamento: deslEsg);
            foreach (DeviceElement a in pontosDeEsgoto)
            {
                // Sewer points are boxed at their own plan position at pipe depth, whether or not
                // they lie near a sewer run; floor drains enter only here.
                Point2 chao = Tela(a.Posicao.X, a.Posicao.Y, -dados.ProfundidadeDoEsgotoM, deslEsg);
                double meio = h * 0.5;
                Linha(new Point2(chao.X - meio, chao.Y - meio), new Point2(chao.X + meio, chao.Y - meio));
                Linha(new Point2(chao.X + meio, chao.Y - meio), new Point2(chao.X + meio, chao.Y + meio));
                Linha(new Point2(chao.X + meio, chao.Y + meio), new Point2(chao.X - meio, chao.Y + meio));
                Linha(new Point2(chao.X - meio, chao.Y + meio), new Point2(chao.X - meio, chao.Y - meio));
                Texto(AparelhosDoCatalogo.Sigla(a.Tipo), new Point2(chao.X + meio * 1.3, chao.Y + meio * 0.2), h * 0.8);
            }
            Texto($"ESGOTO — ramal a {dados.ProfundidadeDoEsgotoM:0.00} m abaixo do piso (hipótese)",
                  new Point2(origem.X + deslEsg, origem.Y - h * 3), h);
        }

        Texto("ISOMÉTRICO ESQUEMÁTICO — NBR 5626:2020 / NBR 8160:1999. Cotas horizontais de hipótese; sem registros nem curvas de transposição.",
              new Point2(origem.X, origem.Y - h * 6), h * 0.8);

        return saida;
    }
}
