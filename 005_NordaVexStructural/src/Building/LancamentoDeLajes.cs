using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Building;

/// <summary>
/// O lançamento das lajes de um pavimento: cada laje retangular do desenho, com as bordas contínuas com a laje
/// vizinha engastadas e as outras apoiadas, dimensionada como maciça em duas direções (a espessura mais econômica,
/// NBR 6118) ou, quando o tipo é pré-moldado ou treliçado, como laje treliçada no vão menor. As lajes em balanço
/// (marquise, sacada) saem à parte, engastadas na borda que encosta numa laje do pavimento.
/// </summary>
public static class LancamentoDeLajes
{
    /// <summary>O retângulo da laje, em metros.</summary>
    public sealed record Retangulo(double X0, double Y0, double X1, double Y1);

    private const double Tolerancia = 0.02;

    /// <summary>O retângulo (em metros) da laje de contorno retangular alinhado aos eixos; null para outro contorno.</summary>
    public static Retangulo? Retangular(AreaElement laje, double m)
    {
        var c = laje.Contorno;
        if (c.Count < 4) return null;
        double x0 = c.Min(p => p.X) * m, x1 = c.Max(p => p.X) * m, y0 = c.Min(p => p.Y) * m, y1 = c.Max(p => p.Y) * m;
        if (x1 - x0 < 0.1 || y1 - y0 < 0.1) return null;
        bool NaBorda(Point2 p) => (Perto(p.X * m, x0) || Perto(p.X * m, x1)) && (Perto(p.Y * m, y0) || Perto(p.Y * m, y1));
        return c.All(NaBorda) ? new Retangulo(x0, y0, x1, y1) : null;
    }

    private static bool Perto(double a, double b) => Math.Abs(a - b) <= Tolerancia;
    private static bool Sobrepoe(double a0, double a1, double b0, double b1) => Math.Min(a1, b1) - Math.Max(a0, b0) > Tolerancia;

    /// <summary>Se alguma das outras lajes encosta em cada borda do retângulo, na ordem x = X0, x = X1, y = Y0 e y = Y1.</summary>
    private static bool[] Encostadas(Retangulo r, IReadOnlyList<Retangulo> outras) =>
    [
        outras.Any(o => Perto(o.X1, r.X0) && Sobrepoe(o.Y0, o.Y1, r.Y0, r.Y1)),
        outras.Any(o => Perto(o.X0, r.X1) && Sobrepoe(o.Y0, o.Y1, r.Y0, r.Y1)),
        outras.Any(o => Perto(o.Y1, r.Y0) && Sobrepoe(o.X0, o.X1, r.X0, r.X1)),
        outras.Any(o => Perto(o.Y0, r.Y1) && Sobrepoe(o.X0, o.X1, r.X0, r.X1)),
    ];

    private static bool EhBalanco(AreaElement a) =>
        a.Tipo.Id.StartsWith("LAJ-BAL", StringComparison.OrdinalIgnoreCase) || a.Tipo.Nome.Contains("balanço", StringComparison.OrdinalIgnoreCase);

    private static bool EhTrelicada(AreaElement a) =>
        a.Tipo.Id.StartsWith("LAJ-PRE", StringComparison.OrdinalIgnoreCase) || a.Tipo.Nome.Contains("pré-moldada", StringComparison.OrdinalIgnoreCase)
        || a.Tipo.Nome.Contains("treliç", StringComparison.OrdinalIgnoreCase);

    private static List<AreaElement> Lajes(BuildingModel modelo, Level nivel) =>
        modelo.Do(nivel).OfType<AreaElement>().Where(a => a.Tipo.Especie == ElementKind.Laje).ToList();

    /// <summary>Cobrimento nominal das lajes pela classe de agressividade (NBR 6118, tabela 7.2).</summary>
    private static double Cobrimento(int classe) =>
        Durabilidade.Tabela72((ClasseDeAgressividade)Math.Clamp(classe, 1, 4), PecaDeConcreto.Laje) / 1000;

    /// <summary>As lajes apoiadas do pavimento, dimensionadas.</summary>
    public static List<LajeLancada> Lancar(BuildingModel modelo, DrawingUnit unidade, DadosDasLajes dados, Level nivel)
    {
        double m = MeasurementUnits.MetrosPorUnidade(unidade);
        var concreto = ConcreteGrade.De(dados.FckMpa, AgregadoGraudo.Granito);
        var lajes = Lajes(modelo, nivel).Where(a => !EhBalanco(a)).ToList();
        var rets = lajes.Select(a => Retangular(a, m)).ToList();
        var lista = new List<LajeLancada>();
        for (int i = 0; i < lajes.Count; i++)
        {
            var a = lajes[i];
            if (rets[i] is not { } r)
            {
                lista.Add(new LajeLancada(a, 0, 0, BordaDaPlaca.Apoiada, BordaDaPlaca.Apoiada, BordaDaPlaca.Apoiada, BordaDaPlaca.Apoiada, null,
                    ["contorno não retangular: a laje não foi calculada; lance-a como retângulos."]));
                continue;
            }
            var outras = rets.Where((o, j) => j != i && o is not null).Select(o => o!).ToList();
            var encosta = Encostadas(r, outras);
            BordaDaPlaca Borda(int lado) => encosta[lado] ? BordaDaPlaca.Engastada : BordaDaPlaca.Apoiada;
            var (x0, xL, y0, yL) = (Borda(0), Borda(1), Borda(2), Borda(3));
            double lx = r.X1 - r.X0, ly = r.Y1 - r.Y0;
            var avisos = new List<string>();
            if (EhTrelicada(a))
            {
                // As vigotas vencem o vão menor; continuidade pelas bordas que o limitam.
                bool emX = lx <= ly;
                var t = LajeTrelicada.Escolher(Math.Min(lx, ly), (emX ? x0 : y0) == BordaDaPlaca.Engastada, (emX ? xL : yL) == BordaDaPlaca.Engastada,
                    dados.CargaPermanenteExtraKnM2, dados.SobrecargaKnM2, concreto, dados.ClasseDeAgressividade);
                lista.Add(new LajeLancada(a, lx, ly, x0, xL, y0, yL, null, avisos) { Trelicada = t });
                continue;
            }
            double c = Cobrimento(dados.ClasseDeAgressividade);
            var res = LajeDuasDirecoes.EspessuraEconomica(lx, ly, x0, xL, y0, yL, dados.CargaPermanenteExtraKnM2, dados.SobrecargaKnM2,
                dados.Uso, concreto, RebarGrade.Ca50, dados.ClasseDeAgressividade, c);
            if (res is null)
            {
                avisos.Add("nenhuma espessura até 30 cm atende: divida a laje ou acrescente vigas.");
                res = LajeDuasDirecoes.Dimensionar(lx, ly, x0, xL, y0, yL, dados.CargaPermanenteExtraKnM2, dados.SobrecargaKnM2, 0.30,
                    dados.Uso, concreto, RebarGrade.Ca50, dados.ClasseDeAgressividade, c);
            }
            lista.Add(new LajeLancada(a, lx, ly, x0, xL, y0, yL, res, avisos));
        }
        return lista;
    }

    /// <summary>As lajes em balanço do pavimento: engastadas na borda que encosta numa laje apoiada (ou, sem vizinha,
    /// na maior borda), com o balanço medido na perpendicular.</summary>
    public static List<BalancoLancado> LancarBalancos(BuildingModel modelo, DrawingUnit unidade, DadosDasLajes dados, Level nivel)
    {
        double m = MeasurementUnits.MetrosPorUnidade(unidade);
        var concreto = ConcreteGrade.De(dados.FckMpa, AgregadoGraudo.Granito);
        var todas = Lajes(modelo, nivel);
        var apoiadas = todas.Where(a => !EhBalanco(a)).Select(a => Retangular(a, m)).OfType<Retangulo>().ToList();
        var lista = new List<BalancoLancado>();
        foreach (var a in todas.Where(EhBalanco))
        {
            if (Retangular(a, m) is not { } r)
            {
                lista.Add(new BalancoLancado(a, default, default, default, 0, null, ["contorno não retangular: o balanço não foi calculado."]));
                continue;
            }
            // As quatro bordas: os extremos, a normal para fora do apoio e o balanço.
            var encosta = Encostadas(r, apoiadas);
            var bordas = new[]
            {
                (A: new Point2(r.X0, r.Y0), B: new Point2(r.X0, r.Y1), N: new Point2(1, 0), L: r.X1 - r.X0, Encosta: encosta[0]),
                (A: new Point2(r.X1, r.Y0), B: new Point2(r.X1, r.Y1), N: new Point2(-1, 0), L: r.X1 - r.X0, Encosta: encosta[1]),
                (A: new Point2(r.X0, r.Y0), B: new Point2(r.X1, r.Y0), N: new Point2(0, 1), L: r.Y1 - r.Y0, Encosta: encosta[2]),
                (A: new Point2(r.X0, r.Y1), B: new Point2(r.X1, r.Y1), N: new Point2(0, -1), L: r.Y1 - r.Y0, Encosta: encosta[3]),
            };
            var avisos = new List<string>();
            var apoio = bordas.Where(b => b.Encosta).OrderByDescending(b => b.A.DistanceTo(b.B)).FirstOrDefault();
            if (!apoio.Encosta)
            {
                apoio = bordas.OrderByDescending(b => b.A.DistanceTo(b.B)).First();
                avisos.Add("o balanço não encosta em laje apoiada: engastado na maior borda — confira a viga que o segura.");
            }
            var resultado = LajeEmBalanco.Dimensionar(apoio.L, new CargasDoBalanco(dados.CargaPermanenteExtraKnM2, dados.SobrecargaKnM2),
                concreto, RebarGrade.Ca50, Cobrimento(dados.ClasseDeAgressividade));
            lista.Add(new BalancoLancado(a, apoio.A, apoio.B, apoio.N, apoio.L, resultado, avisos));
        }
        return lista;
    }
}
