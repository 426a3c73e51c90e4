using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Eletrica;

/// <summary>
/// Monta o <b>diagrama unifilar</b> como entidades de desenho (linhas, círculos e textos na camada recebida).
///
/// Layout (o sistema geral desce até os circuitos):
/// <list type="bullet">
///   <item><description>No topo, a <b>entrada de energia</b> e o <b>Disjuntor Geral</b>, que alimenta o barramento;</description></item>
///   <item><description>Abaixo do barramento, uma <b>fileira por circuito</b>: disjuntor, DR quando exigido, condutor (seção + PE), <i>símbolo</i> da carga, identificação e potência;</description></item>
///   <item><description>Fileiras com mais de <c>CircuitosPorFileira</c> circuitos quebram linha.</description></item>
/// </list>
/// </summary>
public static class UnifilarBuilder
{
    /// <summary>Quantos circuitos cabem em cada fileira antes de quebrar linha.</summary>
    public const int CircuitosPorFileira = 8;

    /// <summary>Monta as entidades de um unifilar a partir dos circuitos dimensionados.</summary>
    /// <param name="dims">um dimensionamento por circuito, na ordem em que devem aparecer nas fileiras.</param>
    /// <param name="origem">canto superior esquerdo do desenho no mundo.</param>
    /// <param name="camada">camada onde tudo é desenhado.</param>
    /// <param name="alturaDoTexto">altura do texto (m) — o passo entre fileiras deriva daqui.</param>
    public static List<Entity> Build(IReadOnlyList<DimensionamentoDoCircuito> dims, Point2 origem, Layer camada,
        double alturaDoTexto, string estilo = "", string titulo = "DIAGRAMA UNIFILAR", DpsDaInstalacao? dps = null)
    {
        var saida = new List<Entity>();
        // With no circuits nothing at all is drawn, not even the title or the incoming supply.
        if (dims.Count == 0) return saida;

        var h = alturaDoTexto;
        // o passo entre circuitos deriva da ALTURA DO TEXTO (nunca de numero magico)
        var passoHoriz = h * 15.0;
        var passoVert = h * 26.0;

        var x0 = origem.X;
        var y = origem.Y;

        // título
        Txt(titulo, x0, y, h * 1.3, centralizado: false);
        var xEntr = x0 + h * 4;
        var yBarr = y - h * 3;

        // entrada de energia + geral
        Txt("ENTRADA DE ENERGIA", xEntr + h * 1.5, yBarr - h * 0.4, h * 0.9, centralizado: false);
        saida.Add(new CircleEntity { Layer = camada, Color = camada.Color, Center = new Point2(xEntr, yBarr), Radius = h * 0.8 });

        var cargaTotal = dims.Sum(d => d.Carga.PotenciaVA);
        // tensão pelo 1º circuito (127 V quando não informada)
        var tensao = dims[0].Carga.Circuito.TensaoV > 0 ? dims[0].Carga.Circuito.TensaoV : 127;
        // This is the raw sum of circuit loads divided by a single voltage, with no demand factor;
        // the label says "soma bruta" for that reason.
        var ibTotal = cargaTotal / tensao;

        var yGeralDs = yBarr - h * 5;
        Link(xEntr, yBarr - h * 0.8, xEntr, yGeralDs + h * 1.3);
        Disputo(xEntr, yGeralDs, h * 5, h * 2.6);
        Txt("GERAL", xEntr, yGeralDs - h * 0.4, h * 0.9, centralizado: true);
        Txt($"{cargaTotal:N0} VA · IB {ibTotal:0.0} A (soma bruta)", xEntr + h * 3.5, yGeralDs - h * 0.4, h * 0.8, centralizado: false);

        // DPS, quando a instalação o exige — sai do trecho do geral, com ligação ao PE.
        if (dps is { Exigido: true })
        {
            var xDps = xEntr + h * 9;
            var yDps = yGeralDs - h * 2.2;
            Link(xEntr, yDps, xDps - h * 1.5, yDps); // ramo horizontal saindo do geral
            Disputo(xDps, yDps, h * 3.0, h * 1.8);
            Txt("DPS", xDps, yDps - h * 0.3, h * 0.7, centralizado: true);
            Link(xDps, yDps - h * 0.9, xDps, yDps - h * 1.9); // ao PE
            Txt("PE", xDps + h * 0.5, yDps - h * 2.0, h * 0.6, centralizado: false);
            Txt(dps.Resumo, xDps + h * 2.2, yDps - h * 0.3, h * 0.6, centralizado: false);
        }

        // circuitos — quebra em fileiras de CircuitosPorFileira
        int fileiras = (dims.Count + CircuitosPorFileira - 1) / CircuitosPorFileira;
        double yBarramento = yGeralDs - h * 4;
        // yLinha is the top of the last row. The vertical trunk runs down to it so that every
        // row's busbar hangs from one line.
        double yLinha = yBarramento - (fileiras - 1) * passoVert;
        double xBarramento = xEntr;

        // The trunk starts at the bottom edge of the main breaker box: it is centered at yGeralDs
        // with height 2.6h, so the edge is at yGeralDs − 1.3h.
        Link(xEntr, yGeralDs - h * 1.3, xEntr, yLinha);

        for (int f = 0; f < fileiras; f++)
        {
            var fatia = dims.Skip(f * CircuitosPorFileira).Take(CircuitosPorFileira).ToList();
            var yF = yBarramento - f * passoVert;
            var larguraF = fatia.Count * passoHoriz;

            Link(xBarramento, yF, xBarramento + larguraF, yF);
            Link(xBarramento, yF - h * 0.25, xBarramento + larguraF, yF - h * 0.25); // barramento = linha dupla

            for (int i = 0; i < fatia.Count; i++)
            {
                var dim = fatia[i];
                var c = dim.Carga.Circuito;
                // Each circuit is centered in its own slot of width passoHoriz: (i + 0.5) × 15h.
                var x = xBarramento + (i + 0.5) * passoHoriz;
                var yT = yF - h * 0.25;

                // A breaker set on the circuit wins over the suggested one. When neither is known
                // the label shows "? A".
                var amp = c.DisjuntorA > 0 ? c.DisjuntorA : dim.DisjuntorSugeridoA ?? 0;
                var yD = yT - h * 2.2;
                // The link stops at the top edge of the breaker box drawn next, which has height
                // 2.4h and so a half-height of 1.2h.
                Link(x, yT, x, yD + h * 1.2);
                Disputo(x, yD, h * 4, h * 2.4);
                Txt(amp > 0 ? $"{amp:0} A" : "? A", x, yD - h * 0.4, h * 0.9, centralizado: true);

                // DR (disjuntor diferencial residual), quando o circuito o exige — fica entre o disjuntor e a saída do circuito.
                var yVerDepois = yD - h * 1.2;
                if (dim.ExigeDr)
                {
                    var yDr = yVerDepois - h * 1.6;
                    Link(x, yVerDepois, x, yDr + h * 1.0);
                    Disputo(x, yDr, h * 6.0, h * 2.0);
                    Txt("DR 30 mA", x, yDr - h * 0.35, h * 0.8, centralizado: true);
                    // After a DR, the next segment starts below the DR box, so the load symbol is
                    // pushed down by 3.6h.
                    yVerDepois = yDr - h * 1.0;
                }

                // símbolo da carga
                var ySim = yVerDepois - h * 2;
                Link(x, yVerDepois, x, ySim + h * 0.9);
                saida.Add(new CircleEntity { Layer = camada, Color = camada.Color, Center = new Point2(x, ySim), Radius = h * 0.9 });

                // identificação e dimensão
                var yTexto = ySim - h * 2;
                // Names over 16 characters are cut to 15 plus "…", so they fit within about one
                // slot width.
                var nome = c.Nome.Length > 16 ? c.Nome[..15] + "…" : c.Nome;
                // As with the breaker, a cross-section set on the circuit wins over the computed
                // minimum. The PE size is derived from whichever is used.
                var sec = c.SecaoMm2 > 0 ? c.SecaoMm2 : dim.SecaoMinimaMm2 ?? 0;
                Txt(c.Etiqueta, x, yTexto, h * 1.1, centralizado: true);
                Txt(nome, x, yTexto - h * 1.5, h * 0.8, centralizado: true);
                Txt($"{dim.Carga.PotenciaVA:N0} VA", x, yTexto - h * 2.6, h * 0.8, centralizado: true);
                Txt(sec > 0 ? $"2×{sec:0.#} + T {Nbr5410.SecaoMinimaDoCondutorDeProtecaoMm2(sec):0.#} mm²" : "cabo ?", x, yTexto - h * 3.7, h * 0.7, centralizado: true);
            }
        }

        return saida;

        // The local helpers append to saida and capture camada and estilo, so every entity shares
        // the layer and its color.
        void Link(double x1, double y1, double x2, double y2)
            => saida.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = new Point2(x1, y1), End = new Point2(x2, y2) });

        void Disputo(double cx, double cy, double largura, double altura)
        {
            var x0 = cx - largura / 2; var x1 = cx + largura / 2;
            var y0 = cy - altura / 2; var y1 = cy + altura / 2;
            Link(x0, y0, x1, y0); Link(x1, y0, x1, y1); Link(x1, y1, x0, y1); Link(x0, y1, x0, y0);
        }

        // Texto, opcionalmente centralizado — a largura estimada evita depender do motor de medição.
        void Txt(string valor, double x, double y, double altura, bool centralizado = true)
        {
            // Width is estimated at 0.7 × height per character, so centering is only approximate
            // for proportional fonts.
            var largura = valor.Length * altura * 0.7;
            saida.Add(new TextEntity
            {
                Layer = camada,
                Color = camada.Color,
                Value = valor,
                Height = altura,
                StyleName = estilo,
                Position = new Point2(centralizado ? x - largura / 2 : x, y)
            });
        }
    }
}
