using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

/// <summary>
/// Compõe uma planta inteira a partir de um pedido de cômodos. A IA fala em áreas, vizinhanças e
/// acessos — este aqui traduz isso em paredes no eixo, portas nas divisas entre ambientes e
/// janelas nas paredes que têm exterior, tudo com a área pedida.
/// </summary>
public static class PlanComposer
{
    /// <summary>Um vão só faz sentido a partir dessa medida; abaixo disso a área aberta perdida come o cômodo.</summary>
    private const double MinimoParaVao = 1.2;

    /// <summary>Tolerância para "parede encostada na borda" — o que a compositora produz posiciona, não é medição de obra.</summary>
    private const double Folga = 1e-6;

    // ——— neutro ———

    /// <summary>
    /// Reparte os cômodos em retângulos justos que preenchem a pegada pedida, com área proporcional.
    ///
    /// Algoritmo clássico de faixas (squarified): coloca os maiores primeiro e, em cada passo,
    /// decide se melhora ou não a proporção média dos retângulos ao acrescentar o próximo — pára
    /// quando acrescentar piora. Melhor do que um fatiador ingênuo, que produz retângulos finíssimos.
    /// </summary>
    public static List<ComodoColocado> Repartir(PlanBrief pedido)
    {
        var saida = new List<ComodoColocado>();
        // Rooms with zero or negative area are dropped here, so they never get a rectangle, a wall
        // or a door.
        var comareas = pedido.Comodos.Where(c => c.AreaM2 > 0).ToList();
        // An empty list is the signal Montar reads as "the programme came in empty".
        if (comareas.Count == 0 || pedido.LarguraM <= 0 || pedido.ProfundidadeM <= 0) return saida;

        var total = comareas.Sum(c => c.AreaM2);
        var pegada = pedido.LarguraM * pedido.ProfundidadeM;
        // Área de cada um na escala da pegada.
        var pedacos = comareas
            .Select(c => (Comodo: c, Area: c.AreaM2 / total * pegada))
            .OrderByDescending(x => x.Area).ToList();

        Fatiar(pedacos, 0, 0, pedido.LarguraM, pedido.ProfundidadeM, saida);
        return saida;
    }

    /// <summary>
    /// Divide o retângulo restante em faixas: cada faixa vai na direção do lado menor do que sobrou,
    /// proporcional às áreas dos cômodos que entram nela, e o que sobra da faixa fica para a próxima.
    /// No fim de cada passo o retângulo que sobrou tem a mesma área dos cômodos ainda por colocar.
    /// </summary>
    private static void Fatiar(
        List<(ComodoPedido Comodo, double Area)> restantes,
        double x, double y, double largura, double profundidade,
        List<ComodoColocado> saida)
    {
        while (restantes.Count > 0)
        {
            // A single room, or a remainder collapsed to zero width or depth, ends the loop.
            // Whatever is left is stacked along the depth so no room is lost.
            if (restantes.Count == 1 || largura <= Folga || profundidade <= Folga)
            {
                // Sem o que dividir: os que sobraram repartem o que tem, empilhados na profundidade.
                var somaRestante = restantes.Sum(r => r.Area);
                var yRestante = y;
                foreach (var (c, area) in restantes)
                {
                    // If the remaining areas sum to about zero, every room gets the full depth
                    // instead of dividing by zero.
                    var frac = somaRestante > Folga ? profundidade * area / somaRestante : profundidade;
                    saida.Add(new ComodoColocado(c.Nome, c.Papel, x, yRestante, largura, frac));
                    yRestante += frac;
                }
                return;
            }

            // lado menor do retângulo restante — a faixa atravessa esse lado, com a área dos cômodos dela.
            var ladoMenorEhLargura = largura >= profundidade;
            var ladoDaFaixa = ladoMenorEhLargura ? profundidade : largura;

            // Acrescenta cômodos à fila até a proporção dos retângulos *piorar* — esse é o squarified
            // mesmo, aplicado de verdade e não só fatiando do maior pro menor, que gera retângulos finíssimos.
            var fila = new List<(ComodoPedido Comodo, double Area)> { restantes[0] };
            var areaDaFila = restantes[0].Area;
            var pior = PiorProporcao(fila, areaDaFila, ladoDaFaixa);
            for (var i = 1; i < restantes.Count; i++)
            {
                var teste = new List<(ComodoPedido Comodo, double Area)>(fila) { restantes[i] };
                var areaTeste = areaDaFila + restantes[i].Area;
                var piorTeste = PiorProporcao(teste, areaTeste, ladoDaFaixa);
                // The strict comparison means a tie still adds the room. The loop stops only when
                // the worst aspect ratio actually grows.
                if (piorTeste > pior) break;
                fila.Add(restantes[i]);
                areaDaFila = areaTeste;
                pior = piorTeste;
            }

            // A faixa tem um comprimento só — o necessário para caber a área da fila na largura dela —
            // e cada cômodo fatia só o lado perpendicular, na proporção da sua área.
            var comprimentoDaFaixa = ladoDaFaixa > Folga ? areaDaFila / ladoDaFaixa : 0;
            var posicaoNoLado = ladoMenorEhLargura ? y : x;
            foreach (var (c, area) in fila)
            {
                // Each room takes a share of the strip's side in proportion to its area. With 18
                // and 12 m² in a 30 m² strip on a 5 m side, they get 3 m and 2 m.
                var fracao = areaDaFila > Folga ? ladoDaFaixa * area / areaDaFila : ladoDaFaixa;
                if (ladoMenorEhLargura)
                {
                    saida.Add(new ComodoColocado(c.Nome, c.Papel, x, posicaoNoLado, comprimentoDaFaixa, fracao));
                }
                else
                {
                    saida.Add(new ComodoColocado(c.Nome, c.Papel, posicaoNoLado, y, fracao, comprimentoDaFaixa));
                }
                posicaoNoLado += fracao;
            }

            // Tira da lista o que entrou na fila e repete para o retângulo que sobrou.
            restantes = restantes.Skip(fila.Count).ToList();
            if (ladoMenorEhLargura)
            {
                x += comprimentoDaFaixa;
                largura -= comprimentoDaFaixa;
            }
            else
            {
                y += comprimentoDaFaixa;
                profundidade -= comprimentoDaFaixa;
            }
        }
    }

    /// <summary>
    /// A pior proporção (lado maior sobre menor) entre os retângulos se cada cômodo da fila ocupasse
    /// uma faixa de comprimento `areaDaFila/lado` e largura proporcional à sua área.
    /// </summary>
    private static double PiorProporcao(List<(ComodoPedido Comodo, double Area)> fila, double areaDaFila, double lado)
    {
        // Área ou lado zerado viraria NaN no meio do cálculo; sai com o pior possível.
        if (areaDaFila <= Folga || lado <= Folga) return double.MaxValue;

        var profundidadeDaFaixa = areaDaFila / lado;
        // Starting at 1 works because a long-over-short ratio is never below 1.
        var pior = 1d;
        foreach (var (_, area) in fila)
        {
            var largura = lado * area / areaDaFila;
            // A sliver of zero width is scored as the worst possible, so it is never chosen as an
            // improvement.
            if (largura <= Folga || profundidadeDaFaixa <= Folga) return double.MaxValue;
            // For a 3 m × 6 m piece the ratio is 2 whichever side is larger.
            var proporcao = Math.Max(largura / profundidadeDaFaixa, profundidadeDaFaixa / largura);
            pior = Math.Max(pior, proporcao);
        }
        return pior;
    }

    // ——— aplicação ———

    public sealed class PlanResult
    {
        public required BuildingModel Modelo { get; init; }
        public List<ComodoColocado> Comodos { get; } = new();
        public int Paredes { get; set; }
        public int Portas { get; set; }
        public int Janelas { get; set; }
        /// <summary>O que ficou fora do molde, em português.</summary>
        public string Aviso { get; set; } = "";
    }

    /// <summary>
    /// Planta o projeto inteiro: cômodos repartidos no terreno, paredes de contorno, paredes
    /// internas nas fronteiras, portas nos acessos e janelas nas fachadas. Tudo em uma operação.
    /// </summary>
    public static PlanResult Montar(PlanBrief pedido, BuildingModel? modelo = null)
    {
        var resultado = new PlanResult { Modelo = modelo ?? new BuildingModel() };
        // The brief works in metres and the model stores drawing units. Every coordinate that goes
        // into the model is divided by this factor.
        var metrosPorUnidade = MeasurementUnits.MetrosPorUnidade(pedido.Unidade);

        var comodos = Repartir(pedido);
        resultado.Comodos.AddRange(comodos);
        if (comodos.Count == 0)
        {
            resultado.Aviso = "O programa de necessidades veio vazio.";
            return resultado;
        }

        resultado.Modelo.PavimentoAtual.PeDireitoM = pedido.PeDireitoM;

        // Fallback order: the type requested in the brief, then the catalogue code, then the
        // default for the kind.
        var paredeExterna = pedido.ParedeExterna
            ?? ElementTypeCatalog.Buscar("PAR-ALV-14")
            ?? ElementTypeCatalog.PadraoDe(ElementKind.Parede);
        var paredeInterna = pedido.ParedeInterna
            ?? ElementTypeCatalog.Buscar("PAR-ALV-9")
            ?? ElementTypeCatalog.PadraoDe(ElementKind.Parede);
        var portaTipo = pedido.Porta ?? ElementTypeCatalog.PadraoDe(ElementKind.Esquadria);
        var janelaTipo = pedido.Janela
            ?? ElementTypeCatalog.Buscar("JAN-120X120")
            ?? portaTipo;

        var paredes = new List<WallElement>();
        foreach (var (inicio, fim, externa) in Eixos(comodos, pedido))
        {
            var parede = new WallElement
            {
                Tipo = externa ? paredeExterna : paredeInterna,
                Inicio = new NordaVex.Core.Geometry.Point2(inicio.X / metrosPorUnidade, inicio.Y / metrosPorUnidade),
                Fim = new NordaVex.Core.Geometry.Point2(fim.X / metrosPorUnidade, fim.Y / metrosPorUnidade),
            };
            paredes.Add(parede);
            resultado.Modelo.Acrescentar(parede);
        }
        resultado.Paredes = paredes.Count;

        // Doors and windows search the same wall list. Doors come first.
        AbrirPortas(comodos, paredes, portaTipo, pedido, metrosPorUnidade, resultado);
        AbrirJanelas(comodos, paredes, janelaTipo, pedido, metrosPorUnidade, resultado);
        return resultado;
    }

    /// <summary>Todos os eixos do projeto, em metros: contorno e cada divisa interna uma vez só.</summary>
    private static IEnumerable<(NordaVex.Core.Geometry.Point2 Inicio, NordaVex.Core.Geometry.Point2 Fim, bool Externa)> Eixos(List<ComodoColocado> comodos, PlanBrief pedido)
    {
        // Cada eixo vertical do reticulado junta os cômodos que o compartilham.
        var verticais = new Dictionary<long, List<(double, double)>>();
        var horizontais = new Dictionary<long, List<(double, double)>>();
        void Acumular(Dictionary<long, List<(double, double)>> onde, double linha, double a, double b)
        {
            // The axis is keyed to 0.1 mm. Room edges that differ only by floating-point noise
            // then fall on the same wall line instead of producing doubled walls.
            var k = (long)Math.Round(linha * 10000);
            if (!onde.TryGetValue(k, out var l)) onde[k] = l = new();
            l.Add((Math.Min(a, b), Math.Max(a, b)));
        }

        foreach (var c in comodos)
        {
            Acumular(verticais, c.X, c.Y, c.MaxY);
            Acumular(verticais, c.MaxX, c.Y, c.MaxY);
            Acumular(horizontais, c.Y, c.X, c.MaxX);
            Acumular(horizontais, c.MaxY, c.X, c.MaxX);
        }

        foreach (var (k, trechos) in verticais)
        {
            // The coordinate is rebuilt from the rounded key, so every segment on the same axis
            // shares exactly the same x.
            var x = k / 10000d;
            // A line is exterior only when it falls on the edge of the lot, within 0.1 mm. Every
            // other shared line gets the interior wall type.
            var externa = Perto(x, 0) || Perto(x, pedido.LarguraM);
            foreach (var (a, b) in Unir(trechos))
                yield return (new(x, a), new(x, b), externa);
        }
        foreach (var (k, trechos) in horizontais)
        {
            var y = k / 10000d;
            var externa = Perto(y, 0) || Perto(y, pedido.ProfundidadeM);
            foreach (var (a, b) in Unir(trechos))
                yield return (new(a, y), new(b, y), externa);
        }
    }

    /// <summary>Junta os trechos do mesmo eixo que se encostam ou sobrepõem.</summary>
    private static List<(double, double)> Unir(List<(double De, double Ate)> trechos)
    {
        var saida = new List<(double, double)>();
        // The merge below depends on this ordering. The list is never empty, because a key is only
        // created together with its first segment.
        trechos.Sort((a, b) => a.De.CompareTo(b.De));
        var (de, ate) = trechos[0];
        foreach (var (proximoDe, proximoAte) in trechos.Skip(1))
        {
            // Segments that touch within the tolerance are joined. A run of rooms along one line
            // becomes a single continuous wall.
            if (proximoDe <= ate + Folga) ate = Math.Max(ate, proximoAte);
            else { saida.Add((de, ate)); (de, ate) = (proximoDe, proximoAte); }
        }
        saida.Add((de, ate));
        return saida;
    }

    private static bool Perto(double a, double b) => Math.Abs(a - b) < 1e-4;

    /// <summary>
    /// Liga os cômodos por portas a partir do acesso principal, em largura: cada cômodo ainda não
    /// alcançado recebe uma porta na divisa com o cômodo que o alcançou, se a divisa comportar um vão.
    /// Por fim, a porta à rua no acesso principal.
    /// </summary>
    private static void AbrirPortas(List<ComodoColocado> comodos, List<WallElement> paredes, ElementType tipo, PlanBrief pedido, double metrosPorUnidade, PlanResult resultado)
    {
        // O acesso principal: a maior circulação, ou — se não houver — a maior sala de estar.
        var origem = comodos.Where(c => c.Papel == RoomRole.Circulacao).OrderByDescending(c => c.AreaM2).FirstOrDefault()
            ?? comodos.Where(c => c.Papel == RoomRole.Social).OrderByDescending(c => c.AreaM2).FirstOrDefault()
            ?? comodos.OrderByDescending(c => c.AreaM2).First();
        // Rooms are identified by instance. Two rooms with the same name still count as two for
        // connectivity.
        var alcancados = new HashSet<ComodoColocado>(ReferenceEqualityComparer.Instance) { origem };
        var fila = new Queue<ComodoColocado>();
        fila.Enqueue(origem);
        while (fila.Count > 0)
        {
            var atual = fila.Dequeue();
            // ToList takes a snapshot of the neighbours before anything in this round is marked as
            // reached. Neighbours are tried from the longest border down.
            foreach (var (comodo, fronteira) in comodos.Where(c => !alcancados.Contains(c))
                .Select(c => (c, Fronteira(atual, c)))
                .Where(x => x.Item2 is not null)
                .OrderByDescending(x => x.Item2!.Value.Comprimento)
                .ToList())
            {
                // This guards against a room that was already marked earlier in this same
                // snapshot.
                if (alcancados.Contains(comodo)) continue;
                var (meio, comprimento) = fronteira!.Value;
                // A border too short for an opening is skipped here. The room can still be reached
                // later through another neighbour.
                if (comprimento < MinimoParaVao) continue;
                // The room counts as reached even if no wall accepts the door, so the door count
                // can be lower than the number of connections.
                if (Hospedar(paredes, meio, tipo, metrosPorUnidade, 0)) resultado.Portas++;
                alcancados.Add(comodo);
                fila.Enqueue(comodo);
            }
        }
        // This warning is only about rooms left unreached. Doors that failed to fit are not
        // reported here.
        if (alcancados.Count < comodos.Count)
            resultado.Aviso = string.Join(" ", resultado.Aviso,
                "Nem todos os cômodos ficaram ligados por porta — a fronteira entre alguns é menor que 1,20 m. Confira a planta antes de usá-la.").Trim();

        // E a porta à rua, na parede externa do acesso principal.
        var entrada = ParedeExternaDe(origem, pedido);
        // The street door uses the same rule as windows, the longest side on the lot edge, but in
        // the middle of the wall.
        if (entrada.HasValue && Hospedar(paredes, entrada.Value, tipo, metrosPorUnidade, 0))
            resultado.Portas++;
    }

    /// <summary>
    /// Janelas: cada cômodo que encosta na fachada recebe uma, na sua parede externa mais longa,
    /// fora do meio. Nunca na circulação.
    /// </summary>
    private static void AbrirJanelas(List<ComodoColocado> comodos, List<WallElement> paredes, ElementType tipo, PlanBrief pedido, double metrosPorUnidade, PlanResult resultado)
    {
        foreach (var comodo in comodos)
        {
            if (comodo.Papel == RoomRole.Circulacao) continue;
            var parede = ParedeExternaDe(comodo, pedido, evitarOMeio: true);
            // Windows go in with a 1.1 m sill. Doors use a sill of 0.
            if (parede.HasValue && Hospedar(paredes, parede.Value, tipo, metrosPorUnidade, 1.1))
                resultado.Janelas++;
        }
    }

    /// <summary>
    /// O trecho comum de dois cômodos que se encostam (em metros), ou null se não se tocam.
    /// Na compositora os cômodos dividem exatamente os limites do desenho, então a fronteira sai
    /// de interseção exata de intervalo.
    /// </summary>
    private readonly record struct Divisa(NordaVex.Core.Geometry.Point2 Meio, double Comprimento);

    private static Divisa? Fronteira(ComodoColocado a, ComodoColocado b)
    {
        // The rooms touch along a vertical line. The shared length is the overlap of their y
        // ranges.
        if (Perto(a.MaxX, b.X) || Perto(b.MaxX, a.X))
        {
            var x = Perto(a.MaxX, b.X) ? a.MaxX : b.MaxX;
            var y1 = Math.Max(a.Y, b.Y);
            var y2 = Math.Min(a.MaxY, b.MaxY);
            if (y2 - y1 > Folga) return new Divisa(new NordaVex.Core.Geometry.Point2(x, (y1 + y2) / 2), y2 - y1);
        }
        // This is only checked when there is no vertical contact of positive length. A vertical
        // border always takes precedence.
        if (Perto(a.MaxY, b.Y) || Perto(b.MaxY, a.Y))
        {
            var y = Perto(a.MaxY, b.Y) ? a.MaxY : b.MaxY;
            var x1 = Math.Max(a.X, b.X);
            var x2 = Math.Min(a.MaxX, b.MaxX);
            if (x2 - x1 > Folga) return new Divisa(new NordaVex.Core.Geometry.Point2((x1 + x2) / 2, y), x2 - x1);
        }
        return null;
    }

    /// <summary>O meio da parede externa mais longa do cômodo (só se ele encostar na borda do lote), deslocado um quarto quando precisa fugir do meio.</summary>
    private static NordaVex.Core.Geometry.Point2? ParedeExternaDe(ComodoColocado comodo, PlanBrief pedido, bool evitarOMeio = false)
    {
        // (ponto de um lado encostado na borda, comprimento do lado)
        var candidatos = new List<(NordaVex.Core.Geometry.Point2 Ponto, double Comprimento)>();
        if (Perto(comodo.Y, 0)) candidatos.Add((new(comodo.X + comodo.Largura / 2, comodo.Y), comodo.Largura));
        if (Perto(comodo.MaxY, pedido.ProfundidadeM)) candidatos.Add((new(comodo.X + comodo.Largura / 2, comodo.MaxY), comodo.Largura));
        if (Perto(comodo.X, 0)) candidatos.Add((new(comodo.X, comodo.Y + comodo.Profundidade / 2), comodo.Profundidade));
        if (Perto(comodo.MaxX, pedido.LarguraM)) candidatos.Add((new(comodo.MaxX, comodo.Y + comodo.Profundidade / 2), comodo.Profundidade));

        // Only sides of at least 1.2 m are eligible. The cast to a nullable tuple makes
        // FirstOrDefault return null when there are none, rather than a zero tuple.
        var escolhido = candidatos.Where(c => c.Comprimento >= MinimoParaVao).OrderByDescending(c => c.Comprimento)
            .Cast<(NordaVex.Core.Geometry.Point2 Ponto, double Comprimento)?>().FirstOrDefault();
        if (escolhido is not { } melhor) return null;
        if (!evitarOMeio) return melhor.Ponto;

        // Janela não fica no meio da parede: empurra um quarto do comprimento do lado ao longo dela.
        var quarto = melhor.Comprimento / 4;
        // A point on the bottom or top side moves along x. A point on a side wall moves along y.
        // On a 4 m wall that is 1 m away from the middle.
        return Perto(melhor.Ponto.Y, comodo.Y) || Perto(melhor.Ponto.Y, comodo.MaxY)
            ? new NordaVex.Core.Geometry.Point2(melhor.Ponto.X + quarto, melhor.Ponto.Y)
            : new NordaVex.Core.Geometry.Point2(melhor.Ponto.X, melhor.Ponto.Y + quarto);
    }

    /// <summary>
    /// Acrescenta o vão do `tipo` na parede mais próxima do ponto pedido (em metros). Posição em
    /// unidades do desenho — a mesma escala em que a parede está guardada. Devolve <c>false</c> se
    /// nenhuma parede estiver perto o bastante ou se o vão não couber nela.
    /// </summary>
    private static bool Hospedar(List<WallElement> paredes, NordaVex.Core.Geometry.Point2 pontoEmMetros, ElementType tipo, double metrosPorUnidade, double peitoril)
    {
        // The point is converted to drawing units so it can be measured against walls in the same
        // scale.
        var p = new NordaVex.Core.Geometry.Point2(pontoEmMetros.X / metrosPorUnidade, pontoEmMetros.Y / metrosPorUnidade);

        // Escolhe a parede de MENOR distância antes de hospedar.
        WallElement? melhor = null;
        var melhorDistancia = double.MaxValue;
        foreach (var parede in paredes)
        {
            var d = NordaVex.Core.Geometry.GeometryUtils.DistanceToSegment(p, parede.Inicio, parede.Fim);
            if (d < melhorDistancia)
            {
                melhorDistancia = d;
                melhor = parede;
            }
        }
        // The nearest wall is accepted only within 5 cm, measured in metres before conversion.
        if (melhor is null || melhorDistancia > 0.05 / metrosPorUnidade) return false;

        // An opening type with no width is treated as 0.8 m.
        var metade = (tipo.LarguraM > 0 ? tipo.LarguraM : 0.8) / 2 / metrosPorUnidade;
        var direcao = melhor.Direcao;
        // This projects the point onto the wall's direction, giving the distance from the start of
        // the wall.
        var posicao = (p.X - melhor.Inicio.X) * direcao.X + (p.Y - melhor.Inicio.Y) * direcao.Y;
        // There is 15 cm of wall on each side of the opening. A 0.8 m opening needs a wall longer
        // than 2 × (0.4 + 0.15) = 1.1 m.
        var margem = metade + 0.15 / metrosPorUnidade;
        var comprimento = melhor.Comprimento;
        // Parede curta demais para o vão com as duas margens: não há onde hospedar.
        if (comprimento - margem <= margem) return false;
        // The opening is pulled back inside the margins instead of being rejected when the point
        // falls near the ends.
        var ponto = Math.Clamp(posicao, margem, comprimento - margem);
        // Um vão que invadiria outro já hospedado nessa parede não cabe.
        if (melhor.Vaos.Any(v => Math.Abs(v.Posicao - ponto) < metade + (v.Tipo.LarguraM > 0 ? v.Tipo.LarguraM : 0.8) / 2 / metrosPorUnidade))
            return false;
        melhor.Vaos.Add(new OpeningElement { Tipo = tipo, Pavimento = melhor.Pavimento, Posicao = ponto, PeitorilM = peitoril });
        return true;
    }
}
