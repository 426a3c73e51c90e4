using System.Globalization;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Building;

/// <summary>
/// Modelar: o desenho 2D selecionado vira elementos do modelo. Duas linhas paralelas viram uma parede
/// com a espessura medida entre elas; uma linha ou polilinha aberta vira parede com a espessura do tipo;
/// uma polilinha fechada de quatro cantos e pequena vira pilar; as demais polilinhas fechadas, laje.
/// O <see cref="ModoDeReconhecimento"/> força um destino só. O que não se encaixa fica como está.
/// </summary>
public static class GeometryToModel
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Desvio máximo entre duas linhas para contarem como paralelas, em radianos (1°).</summary>
    private const double AnguloDeParalelas = Math.PI / 180;

    public static ReconhecimentoDeModelo Reconhecer(IReadOnlyList<Entity> selecao, OpcoesDeReconhecimento opcoes)
    {
        double m = opcoes.MetrosPorUnidade;
        var elementos = new List<BuildingElement>();
        var consumidas = new List<Entity>();
        var tiposNovos = new Dictionary<string, ElementType>();
        int paredes = 0, pilares = 0, areas = 0;

        var linhas = selecao.OfType<LineEntity>().Where(l => l.Start.DistanceTo(l.End) > GeometryUtils.Epsilon).ToList();
        var usadas = new HashSet<LineEntity>();

        // Paredes de linha dupla, só no modo automático ou de parede.
        if (opcoes.Modo is ModoDeReconhecimento.Automatico or ModoDeReconhecimento.Parede)
        {
            foreach (var a in linhas)
            {
                if (usadas.Contains(a)) continue;
                LineEntity? par = null;
                double melhor = double.MaxValue;
                foreach (var b in linhas)
                {
                    if (ReferenceEquals(a, b) || usadas.Contains(b)) continue;
                    double? d = DistanciaDeParalelas(a, b, opcoes);
                    if (d is { } dist && dist < melhor) { melhor = dist; par = b; }
                }
                if (par is null) continue;
                usadas.Add(a);
                usadas.Add(par);
                var tipo = TipoComEspessura(opcoes.TipoDeParede, melhor * m, tiposNovos);
                elementos.Add(Eixo(a, par, tipo));
                consumidas.Add(a);
                consumidas.Add(par);
                paredes++;
            }
        }

        foreach (var e in selecao)
        {
            if (e is LineEntity l && usadas.Contains(l)) continue;
            var segmentos = Segmentos(e, out bool fechada);
            if (segmentos is null) continue;
            var pontos = segmentos.Select(s => s.De).ToList();
            var destino = opcoes.Modo switch
            {
                ModoDeReconhecimento.Parede => ModoDeReconhecimento.Parede,
                ModoDeReconhecimento.Pilar => fechada ? ModoDeReconhecimento.Pilar : (ModoDeReconhecimento?)null,
                ModoDeReconhecimento.Area => fechada ? ModoDeReconhecimento.Area : null,
                _ => !fechada ? ModoDeReconhecimento.Parede
                    : pontos.Count == 4 && Retangulo(pontos, out double lado1, out double lado2)
                        && Math.Max(lado1, lado2) * m <= opcoes.MaiorPilarM ? ModoDeReconhecimento.Pilar
                    : ModoDeReconhecimento.Area,
            };
            if (destino is null || (destino != ModoDeReconhecimento.Parede && pontos.Count < 3)) continue;

            switch (destino)
            {
                case ModoDeReconhecimento.Parede:
                    foreach (var (de, ate) in segmentos)
                    {
                        elementos.Add(ParedeDaLinha(de, ate, opcoes));
                        paredes++;
                    }
                    break;
                case ModoDeReconhecimento.Pilar:
                    elementos.Add(Pilar(pontos, opcoes, tiposNovos));
                    pilares++;
                    break;
                default:
                    var laje = new AreaElement { Tipo = opcoes.TipoDeArea };
                    laje.Contorno.AddRange(pontos);
                    elementos.Add(laje);
                    areas++;
                    break;
            }
            consumidas.Add(e);
        }

        var naoReconhecidas = selecao.Where(e => !consumidas.Contains(e)).ToList();
        string relato = $"{paredes} parede(s), {pilares} pilar(es) e {areas} laje(s) a partir de {consumidas.Count} objeto(s) do desenho."
            + (tiposNovos.Count > 0 ? $" Tipos novos pela espessura medida: {string.Join(", ", tiposNovos.Values.Select(t => t.Nome))}." : "")
            + (naoReconhecidas.Count > 0 ? $" {naoReconhecidas.Count} objeto(s) ficaram como estavam." : "");
        return new ReconhecimentoDeModelo(elementos, consumidas, naoReconhecidas, [.. tiposNovos.Values], relato);
    }

    /// <summary>A distância entre duas linhas que formam as faces de uma parede, ou null se não formam.</summary>
    private static double? DistanciaDeParalelas(LineEntity a, LineEntity b, OpcoesDeReconhecimento opcoes)
    {
        double angA = Math.Atan2(a.End.Y - a.Start.Y, a.End.X - a.Start.X);
        double angB = Math.Atan2(b.End.Y - b.Start.Y, b.End.X - b.Start.X);
        double desvio = Math.Abs(Math.IEEERemainder(angA - angB, Math.PI));
        if (desvio > AnguloDeParalelas) return null;

        double comprimento = a.Start.DistanceTo(a.End);
        var u = new Point2((a.End.X - a.Start.X) / comprimento, (a.End.Y - a.Start.Y) / comprimento);
        double dist = Math.Abs((b.Start.X - a.Start.X) * -u.Y + (b.Start.Y - a.Start.Y) * u.X);
        double metros = dist * opcoes.MetrosPorUnidade;
        if (metros < opcoes.EspessuraMinimaM || metros > opcoes.EspessuraMaximaM) return null;

        // A sobreposição das duas, medida ao longo de a, contra a menor das duas.
        double T(Point2 p) => (p.X - a.Start.X) * u.X + (p.Y - a.Start.Y) * u.Y;
        double b0 = Math.Min(T(b.Start), T(b.End)), b1 = Math.Max(T(b.Start), T(b.End));
        double sobreposicao = Math.Min(comprimento, b1) - Math.Max(0, b0);
        double menor = Math.Min(comprimento, b1 - b0);
        return sobreposicao >= opcoes.SobreposicaoMinima * menor ? dist : null;
    }

    /// <summary>O eixo entre as duas faces: a linha do meio, das médias das pontas de cada uma.</summary>
    private static WallElement Eixo(LineEntity a, LineEntity b, ElementType tipo)
    {
        double comprimento = a.Start.DistanceTo(a.End);
        var u = new Point2((a.End.X - a.Start.X) / comprimento, (a.End.Y - a.Start.Y) / comprimento);
        double T(Point2 p) => (p.X - a.Start.X) * u.X + (p.Y - a.Start.Y) * u.Y;
        double t0 = (0 + Math.Min(T(b.Start), T(b.End))) / 2;
        double t1 = (comprimento + Math.Max(T(b.Start), T(b.End))) / 2;
        // O meio das duas linhas, na normal: metade da distância com sinal.
        double n = ((b.Start.X - a.Start.X) * -u.Y + (b.Start.Y - a.Start.Y) * u.X) / 2;
        Point2 P(double t) => new(a.Start.X + u.X * t - u.Y * n, a.Start.Y + u.Y * t + u.X * n);
        return new WallElement { Tipo = tipo, Inicio = P(t0), Fim = P(t1), Justificacao = WallLocationLine.Eixo };
    }

    /// <summary>Parede de uma linha só: a linha é o traço pela linha de locação escolhida; o eixo sai dela.</summary>
    private static WallElement ParedeDaLinha(Point2 de, Point2 ate, OpcoesDeReconhecimento opcoes)
    {
        var parede = new WallElement { Tipo = opcoes.TipoDeParede, Inicio = de, Fim = ate, Justificacao = opcoes.Locacao };
        var (tracoDe, tracoAte) = parede.LinhaDeLocacao(opcoes.MetrosPorUnidade);
        parede.Inicio = new Point2(2 * de.X - tracoDe.X, 2 * de.Y - tracoDe.Y);
        parede.Fim = new Point2(2 * ate.X - tracoAte.X, 2 * ate.Y - tracoAte.Y);
        return parede;
    }

    private static ColumnElement Pilar(List<Point2> cantos, OpcoesDeReconhecimento opcoes, Dictionary<string, ElementType> tiposNovos)
    {
        double m = opcoes.MetrosPorUnidade;
        double lado1 = cantos[0].DistanceTo(cantos[1]), lado2 = cantos[1].DistanceTo(cantos[2]);
        // O lado maior dá a rotação (a largura corre no eixo local x); o menor é a espessura.
        var (a, b) = lado1 >= lado2 ? (cantos[0], cantos[1]) : (cantos[1], cantos[2]);
        double largura = Math.Max(lado1, lado2) * m, espessura = Math.Min(lado1, lado2) * m;
        var tipo = opcoes.TipoDePilar;
        double larguraDoTipo = tipo.LarguraM > 0 ? tipo.LarguraM : tipo.EspessuraM;
        if (Math.Abs(tipo.EspessuraM - espessura) > 0.005 || Math.Abs(larguraDoTipo - largura) > 0.005)
        {
            string id = $"{tipo.Id}-{espessura * 100:0}X{largura * 100:0}";
            if (!tiposNovos.TryGetValue(id, out var novo))
                tiposNovos[id] = novo = Copia(tipo, id, $"{tipo.Nome} {espessura * 100:0}×{largura * 100:0} cm", espessura, largura);
            tipo = novo;
        }
        var centro = new Point2(cantos.Average(p => p.X), cantos.Average(p => p.Y));
        return new ColumnElement { Tipo = tipo, Centro = centro, Rotacao = Math.Atan2(b.Y - a.Y, b.X - a.X) };
    }

    /// <summary>O tipo de parede com a espessura medida: o próprio, se ela confere (5 mm de folga); senão uma cópia nova.</summary>
    private static ElementType TipoComEspessura(ElementType tipo, double espessuraM, Dictionary<string, ElementType> tiposNovos)
    {
        if (Math.Abs(tipo.EspessuraM - espessuraM) <= 0.005) return tipo;
        string id = $"{tipo.Id}-E{espessuraM * 100:0}";
        if (!tiposNovos.TryGetValue(id, out var novo))
            tiposNovos[id] = novo = Copia(tipo, id, $"{tipo.Nome} — {(espessuraM * 100).ToString("0.#", PtBr)} cm", espessuraM, tipo.LarguraM);
        return novo;
    }

    private static ElementType Copia(ElementType t, string id, string nome, double espessuraM, double larguraM) => new()
    {
        Id = id, Nome = nome, Especie = t.Especie, EspessuraM = espessuraM, AlturaM = t.AlturaM, LarguraM = larguraM,
        FolgaDeApoioM = t.FolgaDeApoioM, Camadas = [.. t.Camadas], CamadaPropria = t.CamadaPropria, Simbolo = t.Simbolo,
    };

    /// <summary>Os trechos retos de uma linha ou polilinha; null para o que não é reta.</summary>
    private static List<(Point2 De, Point2 Ate)>? Segmentos(Entity e, out bool fechada)
    {
        fechada = false;
        switch (e)
        {
            case LineEntity l when l.Start.DistanceTo(l.End) > GeometryUtils.Epsilon:
                return [(l.Start, l.End)];
            case PolylineEntity p when p.Vertices.Count >= 2:
                var pontos = p.Vertices.Select(v => v.Point).ToList();
                fechada = p.IsClosed || (pontos.Count > 3 && pontos[0].DistanceTo(pontos[^1]) <= GeometryUtils.Epsilon);
                if (fechada && pontos[0].DistanceTo(pontos[^1]) <= GeometryUtils.Epsilon) pontos.RemoveAt(pontos.Count - 1);
                int n = fechada ? pontos.Count : pontos.Count - 1;
                return Enumerable.Range(0, n).Select(i => (pontos[i], pontos[(i + 1) % pontos.Count]))
                    .Where(s => s.Item1.DistanceTo(s.Item2) > GeometryUtils.Epsilon).ToList();
            default:
                return null;
        }
    }

    /// <summary>Se os quatro cantos formam um retângulo (ângulos retos, 1 % de folga), com os dois lados.</summary>
    private static bool Retangulo(List<Point2> c, out double lado1, out double lado2)
    {
        lado1 = c[0].DistanceTo(c[1]);
        lado2 = c[1].DistanceTo(c[2]);
        double diag = Math.Sqrt(lado1 * lado1 + lado2 * lado2);
        return Math.Abs(c[0].DistanceTo(c[2]) - diag) <= 0.01 * diag && Math.Abs(c[1].DistanceTo(c[3]) - diag) <= 0.01 * diag
            && Math.Abs(c[2].DistanceTo(c[3]) - lado1) <= 0.01 * lado1;
    }
}
