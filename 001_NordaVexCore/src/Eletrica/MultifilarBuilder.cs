/*
 * Builds the entities of a multi-wire diagram for a phase distribution, all on the given layer and
 * in its colour, with every size scaled from the text height h. It first draws the title, the
 * supply and the main breaker, and a surge-protector branch when EntradaDeEnergia.Dps reports one
 * is required. It then adds a phase-loading legend and a feeder down to the busbars. Circuits are
 * laid out in rows, each with its own busbars: one per supply phase, then N and PE. Each circuit
 * taps its phases into a breaker box, drops N and PE, and ends in a labelled outlet circle. The
 * local helpers all append to one list, which is returned in drawing order.
 */
namespace NordaVex.Core.Eletrica;

using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

/// <summary>
/// Multi-wire (line) diagram of a distribution. Each circuit gets one column: the phases it
/// connects to are tapped off the distribution busbars, a breaker per circuit, F/N/PE down to
/// the outlet box with the cable label alongside.
/// </summary>
public static class MultifilarBuilder
{
    /// <summary>
    /// Rows are counted by ceiling division, so 17 circuits give (17 + 7) / 8 = 3 rows, the last
    /// holding only one column.
    /// </summary>
    public const int CircuitosPorFileira = 8;

    /// <summary>Entities of the multi-wire diagram, anchored at the distribution board's tag.</summary>
    public static List<Entity> Build(DistribuicaoDeFases distribuicao, DadosDaEntrada entrada,
        Point2 origem, Layer camada, double alturaDoTexto, string estilo = "")
    {
        var saida = new List<Entity>();
        // An empty distribution yields no entities at all, not even the title.
        if (distribuicao.Circuitos.Count == 0) return saida;

        var h = alturaDoTexto;
        var espacoDoCircuito = h * 17;      // wide enough for F + N + PE labels between columns
        // Vertical step between rows of circuits; each row's busbars sit 42h below the previous
        // row's.
        var alturaDaFila = h * 42;
        var x0 = origem.X;
        var y0 = origem.Y;
        // Only the first entrada.Fases names become live busbars, and circuit phase names are
        // matched against them.
        var fases = new[] { "R", "S", "T" };
        var fn = entrada.Fases;

        void Linha(double x1, double y1, double x2, double y2) =>
            saida.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = new(x1, y1), End = new(x2, y2) });
        // Draws a rectangle centred on (cx, cy) as four separate lines.
        void Caixa(double cx, double cy, double largura, double altura)
        {
            var x1 = cx - largura / 2; var x2 = cx + largura / 2;
            var y1 = cy - altura / 2; var y2 = cy + altura / 2;
            Linha(x1, y1, x2, y1); Linha(x2, y1, x2, y2); Linha(x2, y2, x1, y2); Linha(x1, y2, x1, y1);
        }
        void Texto(string valor, double x, double y, double altura, bool centralizado = true)
        {
            // Width is estimated at 0.7 of the height per character and used only to centre text.
            // For example, "DPS" at 0.8h is 1.68h wide, so it starts 0.84h left of x.
            var largura = valor.Length * altura * 0.7;
            saida.Add(new TextEntity
            {
                Layer = camada, Color = camada.Color, Value = valor, Height = altura, StyleName = estilo,
                Position = new Point2(centralizado ? x - largura / 2 : x, y)
            });
        }
        // A small filled junction dot marking where a conductor taps a busbar.
        void No(double x, double y) =>
            saida.Add(new CircleEntity { Layer = camada, Color = camada.Color, Center = new(x, y), Radius = h * 0.25 });

        // Title block inside this sheet.
        Texto("DIAGRAMA MULTIFILAR", x0, y0, h * 1.3, false);
        // Any system other than single- or two-phase is labelled three-phase.
        var sistema = entrada.Sistema switch
        {
            SistemaDeFornecimento.Monofasico => "monofásico (F+N)",
            SistemaDeFornecimento.Bifasico => "bifásico (2F+N)",
            _ => "trifásico (3F+N)",
        };
        Texto($"Fornecimento {sistema}, {entrada.TensaoFaseNeutroV}/{entrada.TensaoEntreFasesV} V, esquema {entrada.Esquema}",
            x0, y0 - h * 2, h * 0.9, false);

        // Supply and main breaker.
        var alturaEntrada = EntradaDeEnergia.Dps(entrada);
        var ySupridoraEntrada = y0 - h * 5;
        var xFase = x0 + h * 3;
        saida.Add(new CircleEntity { Layer = camada, Color = camada.Color, Center = new(xFase, ySupridoraEntrada), Radius = h * 0.8 });
        Texto("ENTRADA", xFase + h * 1.5, ySupridoraEntrada - h * 0.4, h * 0.9, false);
        var yPrincipal = ySupridoraEntrada - h * 4;
        Linha(xFase, ySupridoraEntrada - h * 0.8, xFase, yPrincipal + h * 1.3);
        Caixa(xFase, yPrincipal, h * 6, h * 2.6);
        // Sums the VA of every phase load entry, labelled as a gross sum.
        var somaCargas = distribuicao.Cargas.Sum(c => c.VA);
        Texto(fn + "P GERAL", xFase, yPrincipal - h * 0.4, h * 0.9);
        Texto($"{somaCargas:N0} VA (soma bruta)", xFase + h * 4, yPrincipal - h * 0.4, h * 0.8, false);
        // When a surge protector is required, the main breaker's down-lead continues to yDps, 3h
        // lower, so the feeder to the busbars starts from there instead of the box bottom at 1.3h.
        if (alturaEntrada.Exigido)
        {
            var xDps = xFase + h * 9;
            var yDps = yPrincipal - h * 3;
            Linha(xFase, yPrincipal - h * 1.3, xFase, yDps);
            Linha(xFase, yDps, xDps - h * 1.5, yDps);
            Caixa(xDps, yDps, h * 3, h * 2.2);
            Texto("DPS", xDps, yDps - h * 0.35, h * 0.8);
            Linha(xDps, yDps - h * 1.1, xDps, yDps - h * 3);
            Texto("PE", xDps + h * 0.6, yDps - h * 3.2, h * 0.7, false);
            Texto(alturaEntrada.Resumo, xDps + h * 2.2, yDps - h * 0.35, h * 0.7, false);
        }

        // Legend of phase loading on the distribution board.
        var circuitos = distribuicao.Circuitos;
        var fileiras = (circuitos.Count + CircuitosPorFileira - 1) / CircuitosPorFileira;
        var yBarramentos = yPrincipal - h * 8;
        // The legend sits 2h above the first row's busbars.
        var yLegenda = yBarramentos + h * 2;
        var resumoFases = string.Join("   ", distribuicao.Cargas.Select(c => $"{c.Fase}: {c.VA:N0} VA"));
        Texto($"Cargas por fase — {resumoFases} — desequilíbrio {distribuicao.DesequilibrioPercentual:0}% (NBR 5410, 4.2.5.6)",
            x0, yLegenda, h * 0.8, false);

        // Feeder from the main breaker down to the busbars.
        Linha(xFase, yPrincipal - (alturaEntrada.Exigido ? h * 3 : h * 1.3), xFase, yBarramentos);

        // One column per circuit, in rows of CircuitosPorFileira.
        for (var fileira = 0; fileira < fileiras; fileira++)
        {
            var noFila = circuitos.Skip(fileira * CircuitosPorFileira).Take(CircuitosPorFileira).ToList();
            var yFila = yBarramentos - fileira * alturaDaFila;
            // Busbars of a row only reach past its own columns, so a short last row gets shorter
            // bars.
            var xExtremo = x0 + h * 4 + noFila.Count * espacoDoCircuito;

            // Busbars of the live phases, neutral and PE for this row.
            var barramentos = new List<(string Fase, double Y)>();
            var yAtual = yFila;
            // Busbars are spaced 0.9h apart. With three phases, R is at yFila, S at −0.9h, T at
            // −1.8h, N at −2.7h and PE at −3.6h.
            for (var i = 0; i < fn; i++)
            {
                barramentos.Add((fases[i], yAtual));
                yAtual -= h * 0.9;
            }
            barramentos.Add(("N", yAtual));
            yAtual -= h * 0.9;
            barramentos.Add(("PE", yAtual));

            // Busbars stretch just past the last column of the row.
            foreach (var (fase, y) in barramentos)
            {
                Linha(xFase, y, xExtremo, y);
                Texto(fase, xFase - h * 1.2, y - h * 0.3, h * 0.7);
            }

            // Breakers start 1.5h below the PE busbar, the lowest one in the row.
            var yBreakerTopo = barramentos[^1].Y - h * 1.5;
            for (var i = 0; i < noFila.Count; i++)
            {
                var id = noFila[i];
                var dim = id.Dimensionamento;
                var circuito = dim.Carga.Circuito;
                // This simplifies to xFase + 2.5h + i·espacoDoCircuito, because (i + 0.5)·e − e/2
                // = i·e.
                var x = xFase + h * 2.5 + (i + 0.5) * espacoDoCircuito - espacoDoCircuito / 2;

                // Taps from each of this circuit's phases down to the breaker.
                var fasesDoCircuito = id.Fases.Split('-');
                var phaseTap = fasesDoCircuito.Length;
                var tapX = x;
                foreach (var fase in fasesDoCircuito)
                {
                    // Each name from id.Fases (for example "R-S") must match a busbar of this row;
                    // First throws if none does.
                    var yBarra = barramentos.First(b => b.Fase == fase).Y;
                    No(tapX, yBarra);
                    Linha(tapX, yBarra, tapX, yBreakerTopo);
                    // Each further phase tap sits 1h to the right, so the pole count equals the
                    // number of phase names.
                    tapX += h * 1f;
                }

                // The breaker: one pole per live conductor the circuit taps.
                var polos = phaseTap;
                // Uses the circuit's own rating when positive, else the suggested rating, else 0,
                // which prints as "? A".
                var disjuntor = circuito.DisjuntorA > 0 ? circuito.DisjuntorA : dim.DisjuntorSugeridoA ?? 0;
                var yBreaker = yBreakerTopo - h * 1.4;
                var xBreaker = x + (polos - 1) * h * 0.5;
                // The box widens by h per pole and is centred over the taps. With 2 poles the taps
                // are at x and x + h, so the box centre is x + 0.5h and its width is 5h.
                Caixa(xBreaker, yBreaker, h * (3 + polos), h * 2.4);
                Texto(disjuntor > 0 ? $"{polos}P {disjuntor:0} A" : $"{polos}P ? A", xBreaker, yBreaker - h * 0.4, h * 0.8);

                // N and PE taps to the outlet.
                var xNeutro = xBreaker + h * (2.2 + polos * 0.5);
                // PE drops 1h to the right of the neutral, which is itself placed past the breaker
                // box.
                var xTerra = xNeutro + h;
                var yNeutroTopo = barramentos.First(b => b.Fase == "N").Y;
                var yTerraTopo = barramentos.First(b => b.Fase == "PE").Y;
                No(xNeutro, yNeutroTopo);
                No(xTerra, yTerraTopo);

                // The outlet circle is 6.5h below the breaker centre, and conductors stop 0.9h
                // above it, which is the circle's radius.
                var yTomada = yBreaker - h * 6.5;
                Linha(xNeutro, yNeutroTopo, xNeutro, yTomada + h * 0.9);
                Linha(xTerra, yTerraTopo, xTerra, yTomada + h * 0.9);

                // Line label: phases off the fed conductors; then the cable description.
                var yEtiquetaLd = yBreaker - h * 1.2;     // leg of the load side
                // Load-side legs start 1.2h below the breaker centre, the bottom edge of its
                // 2.4h-high box, one leg per pole at the tap spacing.
                for (var i2 = 0; i2 < polos; i2++)
                    Linha(x + i2 * h * 1, yEtiquetaLd, x + i2 * h * 1, yTomada + h * 0.9);
                var xTomada = (x + xTerra) / 2;
                // Joins the bottoms of the phase, N and PE legs where they meet the top of the
                // outlet circle.
                Linha(x, yTomada + h * 0.9, xTerra, yTomada + h * 0.9);
                saida.Add(new CircleEntity { Layer = camada, Color = camada.Color, Center = new(xTomada, yTomada), Radius = h * 0.9 });

                // Uses the circuit's own cross-section when positive, else the sizing minimum,
                // else 0, which prints "cabo ?". The PE size is derived from it by Nbr5410.
                var rotulo = circuito.SecaoMm2 > 0 ? circuito.SecaoMm2 : dim.SecaoMinimaMm2 ?? 0;
                var rotuloPe = rotulo > 0 ? Nbr5410.SecaoMinimaDoCondutorDeProtecaoMm2(rotulo) : 0;
                var yRotulo = yTomada - h * 2.2;
                // Names longer than 16 characters are cut to 15 plus an ellipsis, so a
                // 17-character name shows as 16 characters, while exactly 16 is kept.
                var descrCircuito = circuito.Nome.Length > 16 ? circuito.Nome[..15] + "…" : circuito.Nome;
                Texto($"{circuito.Etiqueta} · {id.Fases}", xTomada, yRotulo, h * 1.0);
                Texto(descrCircuito, xTomada, yRotulo - h * 1.4, h * 0.75);
                Texto($"{dim.Carga.PotenciaVA:N0} VA", xTomada, yRotulo - h * 2.4, h * 0.75);
                Texto(rotulo > 0 ? $"F/N {rotulo:0.#} · PE {rotuloPe:0.#} mm²" : "cabo ?", xTomada, yRotulo - h * 3.4, h * 0.7);
            }
        }

        return saida;
    }
}
