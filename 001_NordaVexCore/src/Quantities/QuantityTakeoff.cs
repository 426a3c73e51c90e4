using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.Core.Quantities;

/// <summary>
/// Levantamento de quantidades por camada e por tipo de objeto — comprimentos, áreas, hachuras, blocos; alimenta a
/// exportação de quantitativos.
/// </summary>
/// <remarks>
/// Decisões de escopo:
/// - Entidades <see cref="LayoutEntity.Derivada"/> não contam: a quantidade é a do modelo, não a do intermediário.
/// - Texto, cota, dimensão e linha de chamada são anotação, não material: não entram.
/// - A área das hachuras desconta as ilhas; a área das polilinhas fechadas ignora o bulge das arestas.
/// </remarks>
public static class QuantityTakeoff
{
    public static List<QuantityItem> Levantar(IEnumerable<Entity> entidades, DrawingUnit unidade, TakeoffGrouping agrupamento = TakeoffGrouping.Camada, bool somenteVisiveis = true)
    {
        // Entries are keyed on group, description and unit, and each accumulates a total and an
        // object count.
        var acumulado = new Dictionary<(string Grupo, string Descricao, QuantityUnit Unidade), (double Quantidade, int Objetos)>();
        void Somar(string grupo, string descricao, QuantityUnit un, double quantidade)
        {
            // Zero, negative, NaN and infinite amounts are dropped without counting an object. A
            // zero-length line therefore adds neither length nor a count.
            if (quantidade <= 0 || double.IsNaN(quantidade) || double.IsInfinity(quantidade)) return;
            var chave = (grupo, descricao, un);
            acumulado.TryGetValue(chave, out var atual);
            acumulado[chave] = (atual.Quantidade + quantidade, atual.Objetos + 1);
        }

        foreach (var entidade in entidades)
        {
            if (somenteVisiveis && !entidade.Layer.IsVisible) continue;
            if (entidade.Derivada) continue;
            // Grouping by layer uses the layer name as is, so names differing only in case make
            // separate groups. Sorting ignores case.
            var grupo = agrupamento == TakeoffGrouping.Camada ? entidade.Layer.Name : TipoDe(entidade);

            switch (entidade)
            {
                case LineEntity l:
                    Somar(grupo, "Comprimento", QuantityUnit.Metro, MeasurementUnits.ParaMetros(l.Start.DistanceTo(l.End), unidade));
                    break;
                case ArcEntity a:
                    Somar(grupo, "Comprimento", QuantityUnit.Metro, MeasurementUnits.ParaMetros(ComprimentoDoArco(a), unidade));
                    break;
                case CircleEntity c:
                    Somar(grupo, "Perímetro", QuantityUnit.Metro, MeasurementUnits.ParaMetros(2 * Math.PI * c.Radius, unidade));
                    // A circle counts twice, as perimeter and as area, so its key is bumped twice
                    // with one object each.
                    Somar(grupo, "Área", QuantityUnit.MetroQuadrado, MeasurementUnits.ParaMetrosQuadrados(Math.PI * c.Radius * c.Radius, unidade));
                    break;
                case PolylineEntity p:
                    // This continue skips the whole entity, which is the same as break here.
                    if (p.Vertices.Count < 2) continue;
                    var pontos = p.Vertices.Select(v => v.Point).ToList();
                    var extensao = ComprimentoDaPolilinha(p);
                    Somar(grupo, p.IsClosed ? "Perímetro" : "Comprimento", QuantityUnit.Metro, MeasurementUnits.ParaMetros(extensao, unidade));
                    // Area uses the straight vertices only. A closed polyline with bulges gets arc
                    // length in its perimeter but chord area.
                    if (p.IsClosed && pontos.Count >= 3)
                        Somar(grupo, "Área", QuantityUnit.MetroQuadrado, MeasurementUnits.ParaMetrosQuadrados(GeometryUtils.PolygonArea(pontos), unidade));
                    break;
                case HatchEntity h:
                    var cheio = AreaDaHachura(h);
                    // A pattern name takes precedence; otherwise the description depends only on
                    // IsSolid. Each name is its own line item.
                    var nome = h.PatternName ?? (h.IsSolid ? "sólida" : "leve");
                    Somar(grupo, $"Hachura {nome}", QuantityUnit.MetroQuadrado, MeasurementUnits.ParaMetrosQuadrados(cheio, unidade));
                    break;
                case InsertEntity i:
                    Somar(grupo, $"Bloco {i.Block.Name}", QuantityUnit.Unidade, 1);
                    break;
                case PointEntity:
                    Somar(grupo, "Ponto", QuantityUnit.Unidade, 1);
                    break;
            }
        }

        return acumulado
            .Select(par => new QuantityItem(par.Key.Grupo, par.Key.Descricao, par.Key.Unidade, par.Value.Quantidade, par.Value.Objetos))
            .OrderBy(i => i.Grupo, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Descricao, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Acrescenta os ambientes como área, do maior para o menor, no grupo "Ambientes"; um ambiente sem nome entra como
    /// "(sem nome)".
    /// </summary>
    public static List<QuantityItem> ComAmbientes(List<QuantityItem> itens, IEnumerable<Room> ambientes, DrawingUnit unidade)
    {
        // Rooms are appended after the sorted takeoff, so "Ambientes" is not placed in
        // alphabetical order.
        foreach (var ambiente in ambientes.OrderByDescending(r => r.Area))
            itens.Add(new QuantityItem("Ambientes", string.IsNullOrWhiteSpace(ambiente.Nome) ? "(sem nome)" : ambiente.Nome!,
                QuantityUnit.MetroQuadrado, MeasurementUnits.ParaMetrosQuadrados(ambiente.Area, unidade), 1));
        return itens;
    }

    /// <summary>
    /// O mesmo levantamento em forma de tabela: cabeçalho e uma linha por item, com o grupo escrito só na primeira linha
    /// de cada grupo.
    /// </summary>
    public static TableSpec ParaTabela(IReadOnlyList<QuantityItem> itens, double alturaDoTexto = 2.5)
    {
        var tabela = new TableSpec
        {
            AlturaDoTexto = alturaDoTexto,
            AlturaDaLinha = alturaDoTexto * 2.2,
        };
        tabela.Cabecalho.AddRange(["GRUPO", "ITEM", "UN", "QTD", "OBJ"]);
        string? grupoDaLinha = null;
        foreach (var item in itens)
        {
            // Blanking relies on the items arriving sorted by group, as Levantar returns them. The
            // comparison is ordinal and case-sensitive.
            var grupo = item.Grupo == grupoDaLinha ? "" : item.Grupo; // só na primeira linha de cada grupo
            grupoDaLinha = item.Grupo;
            tabela.Linhas.Add([grupo, item.Descricao, item.Sigla, MeasurementUnits.Formatar(item.Quantidade), item.Objetos.ToString()]);
        }
        return tabela;
    }

    /// <summary>CSV separado por <c>;</c>, uma linha por item, depois do cabeçalho.</summary>
    public static string ParaCsv(IReadOnlyList<QuantityItem> itens)
    {
        var linhas = new List<string> { "Grupo;Item;Unidade;Quantidade;Objetos;ComposicaoId" };
        foreach (var item in itens)
            linhas.Add(string.Join(';', Escapar(item.Grupo), Escapar(item.Descricao), item.Sigla, MeasurementUnits.Formatar(item.Quantidade), item.Objetos, item.ComposicaoId));
        // Line endings follow the platform, unlike PlanilhaDePrecos, which always writes CRLF.
        return string.Join(Environment.NewLine, linhas);
    }

    private static string Escapar(string texto) =>
        texto.Contains(';') || texto.Contains('"') ? "\"" + texto.Replace("\"", "\"\"") + "\"" : texto;

    private static string TipoDe(Entity e) => e switch
    {
        LineEntity => "Linhas",
        ArcEntity => "Arcos",
        CircleEntity => "Círculos",
        PolylineEntity => "Polilinhas",
        HatchEntity => "Hachuras",
        InsertEntity => "Blocos",
        PointEntity => "Pontos",
        _ => "Outros",
    };

    private static double ComprimentoDoArco(ArcEntity a)
    {
        var varrido = GeometryUtils.NormalizeAngle(a.EndAngle - a.StartAngle);
        // A start equal to the end means a full circle, not an empty arc. For example, radius 2
        // with 0→0 gives 4π ≈ 12.57.
        if (varrido < 1e-12) varrido = 2 * Math.PI; // igual a zero significa uma volta inteira
        return a.Radius * varrido;
    }

    private static double ComprimentoDaPolilinha(PolylineEntity p)
    {
        double extensao = 0;
        // A closed polyline adds the edge from the last vertex back to the first, through the
        // modulo on the next line.
        var arestas = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1;
        for (int i = 0; i < arestas; i++)
        {
            var inicio = p.Vertices[i];
            var fim = p.Vertices[(i + 1) % p.Vertices.Count].Point;
            // The bulge belongs to the start vertex of the edge. On a closed polyline the last
            // vertex's bulge shapes the closing edge.
            if (Math.Abs(inicio.Bulge) > 1e-9)
            {
                // Bulge: a aresta é um arco.
                var arco = BulgeArc.From(inicio.Point, fim, inicio.Bulge);
                extensao += arco.Radius * Math.Abs(arco.SweepAngle);
            }
            else
                extensao += inicio.Point.DistanceTo(fim);
        }
        return extensao;
    }

    /// <summary>
    /// Área líquida da hachura: o contorno de maior área é o externo e soma; cada um dos demais é uma ilha e subtrai.
    /// Nunca fica negativa.
    /// </summary>
    private static double AreaDaHachura(HatchEntity h)
    {
        if (h.Loops.Count == 0) return 0;
        var maior = 0d;
        var ilhas = 0d;
        foreach (var contorno in h.Loops)
        {
            var area = GeometryUtils.PolygonArea(contorno);
            // The largest loop is taken as the outer boundary no matter the order of loops. When a
            // bigger loop turns up, the previous maximum is demoted to an island. For loops of
            // 100, 10 and 5, the result is 100 − 15 = 85.
            if (area > maior)
            {
                ilhas += maior;
                maior = area;
            }
            else
                ilhas += area;
        }
        return Math.Max(0, maior - ilhas);
    }
}

/// <summary>
/// Uma linha do quantitativo: o que é, onde (camada ou tipo), em que unidade e quanto.
/// </summary>
public sealed record QuantityItem(string Grupo, string Descricao, QuantityUnit Unidade, double Quantidade, int Objetos)
{
    /// <summary>A sigla que aparece na tabela, na coluna UN.</summary>
    public string Sigla => Unidade switch
    {
        QuantityUnit.Metro => "m",
        QuantityUnit.MetroQuadrado => "m²",
        QuantityUnit.MetroCubico => "m³",
        _ => "un",
    };

    /// <summary>Elo com a biblioteca de composições; vazio por padrão.</summary>
    public string ComposicaoId { get; init; } = "";
}
