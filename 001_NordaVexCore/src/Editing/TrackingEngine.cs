using NordaVex.Core.Geometry;

namespace NordaVex.Core.Editing;

/// <summary>
/// Controlador de rastreio polar para o desenho livre. Cada ponto fixado emite raios em
/// múltiplos do incremento polar (padrão 90°). Limita-se a DOIS pontos fixados
/// (<see cref="Maximo"/>); os encontros entre raios de fixados diferentes também são oferecidos.
/// </summary>
public sealed class TrackingEngine
{
    public const int Maximo = 2;
    private const double Mesmo = 1e-9;
    private readonly List<Point2> _fixados = new();

    public IReadOnlyList<Point2> Fixados => _fixados;
    public bool Vazio => _fixados.Count == 0;

    /// <summary>Fixa o ponto se ainda não houver um igual dentro da tolerância — caso contrário
    /// solta (é um interruptor). Com <see cref="Maximo"/> já atingido o mais antigo cai.
    /// Devolve se o ponto ficou fixado.</summary>
    public bool Alternar(Point2 ponto, double tolerancia)
    {
        // A tolerance below 1e-9 is raised to 1e-9, so clicking the same point again always unpins
        // it.
        int indice = _fixados.FindIndex(p => p.DistanceTo(ponto) <= Math.Max(tolerancia, Mesmo));
        if (indice >= 0) { _fixados.RemoveAt(indice); return false; }

        _fixados.Add(ponto);
        while (_fixados.Count > Maximo) _fixados.RemoveAt(0);
        return true;
    }

    public void Limpar() => _fixados.Clear();

    /// <summary>Encontro de raios de dois fixados perto do cursor ou, sem encontro, a projeção
    /// mais próxima do cursor num raio. Null fora da tolerância.</summary>
    public TrackingResult? Resolver(Point2 cursor, double tolerancia, double incrementoGraus = 90d)
    {
        if (_fixados.Count == 0 || tolerancia <= 0) return null;

        double incremento = Math.Max(incrementoGraus, 1d) * Math.PI / 180d;
        // The ray count is the rounded number of increments in a full turn, e.g. 90° gives 4 and
        // 7° gives 51. Increments below 1° are treated as 1°.
        int quantidade = Math.Max(1, (int)Math.Round(2 * Math.PI / incremento));

        // Candidatos: projeção do cursor em cada raio de cada fixado, só à frente da origem e
        // dentro da tolerância.
        var candidatos = new List<(Point2 Ponto, int Fixado, double Angulo, double Distancia)>();
        for (int i = 0; i < _fixados.Count; i++)
            for (int j = 0; j < quantidade; j++)
            {
                double angulo = j * incremento;
                var ponto = ProjetarNoRaio(_fixados[i], angulo, cursor);
                double longe = (cursor.X - _fixados[i].X) * Math.Cos(angulo) + (cursor.Y - _fixados[i].Y) * Math.Sin(angulo);
                // longe is the signed distance along the ray, so points behind the pinned point or
                // level with it are skipped. Each ray then points only one way.
                if (longe <= 0) continue;
                double distancia = ponto.DistanceTo(cursor);
                if (distancia <= tolerancia) candidatos.Add((ponto, i, angulo, distancia));
            }
        if (candidatos.Count == 0) return null;

        for (int i = 0; i < candidatos.Count; i++)
            for (int j = i + 1; j < candidatos.Count; j++)
            {
                // Only rays from different pinned points are intersected, because rays from the
                // same point meet only at that point.
                if (candidatos[i].Fixado == candidatos[j].Fixado) continue;
                var intersecao = GeometryUtils.LineIntersection(
                    _fixados[candidatos[i].Fixado], Direcao(candidatos[i].Angulo),
                    _fixados[candidatos[j].Fixado], Direcao(candidatos[j].Angulo));
                // A crossing may lie up to twice the tolerance from the cursor. The first pair
                // found wins, not the nearest.
                if (intersecao == null || intersecao.Value.DistanceTo(cursor) > tolerancia * 2) continue;

                var origemA = _fixados[candidatos[i].Fixado];
                var origemB = _fixados[candidatos[j].Fixado];
                // The distance and angle reported belong to whichever pinned point is closer to
                // the crossing; on a tie the first candidate's is used.
                bool aMaisPerto = origemA.DistanceTo(intersecao.Value) <= origemB.DistanceTo(intersecao.Value);
                var origem = aMaisPerto ? origemA : origemB;
                double angulo = aMaisPerto ? candidatos[i].Angulo : candidatos[j].Angulo;
                return new TrackingResult(
                    intersecao.Value,
                    new[] { (origemA, intersecao.Value), (origemB, intersecao.Value) },
                    "Rastreio: " + Graus(candidatos[i].Angulo) + " e " + Graus(candidatos[j].Angulo),
                    origem,
                    origem.DistanceTo(intersecao.Value),
                    GeometryUtils.NormalizeAngle(angulo) * 180d / Math.PI);
            }

        // With no crossing in reach, the projection closest to the cursor is offered.
        var melhor = candidatos.OrderBy(c => c.Distancia).First();
        return new TrackingResult(
            melhor.Ponto,
            new[] { (_fixados[melhor.Fixado], melhor.Ponto) },
            "Rastreio: " + Graus(melhor.Angulo),
            _fixados[melhor.Fixado],
            _fixados[melhor.Fixado].DistanceTo(melhor.Ponto),
            GeometryUtils.NormalizeAngle(melhor.Angulo) * 180d / Math.PI);
    }

    private static Point2 Direcao(double angulo) => new(Math.Cos(angulo), Math.Sin(angulo));

    private static Point2 ProjetarNoRaio(Point2 origem, double angulo, Point2 cursor)
    {
        double ux = Math.Cos(angulo), uy = Math.Sin(angulo);
        double longe = (cursor.X - origem.X) * ux + (cursor.Y - origem.Y) * uy;
        return new Point2(origem.X + ux * longe, origem.Y + uy * longe);
    }

    private static string Graus(double radianos)
    {
        double graus = GeometryUtils.NormalizeAngle(radianos) * 180d / Math.PI;
        return $"{graus:0.##}°";
    }
}

public readonly record struct TrackingResult(
    Point2 Ponto,
    IReadOnlyList<(Point2 De, Point2 Ate)> Guias,
    string Descricao,
    Point2 Origem = default,
    double Distancia = 0,
    double AnguloGraus = 0);
