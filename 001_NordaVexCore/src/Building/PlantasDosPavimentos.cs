using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

public sealed class PlanOptions
{
    /// <summary>Em que unidade do desenho o quadro está (cm no .dwg de arquitetura).</summary>
    public DrawingUnit Unidade { get; init; } = DrawingUnit.Centimetro;
    /// <summary>Cada parede, azulejo e lastro viram um <c>HatchEntity</c> (área medida). Desligado por padrão.</summary>
    public bool HachurarParedes { get; init; }
    /// <summary>Desenha a folha e a abertura da porta.</summary>
    public bool DesenharFolhaDaPorta { get; init; } = true;
    /// <summary>Denominador da escala do plot (50 = 1:50). Diz a altura útil do texto e a folga da cota.</summary>
    public double DenominadorDaEscala { get; init; } = 50;
    public double MetrosPorUnidade => MeasurementUnits.MetrosPorUnidade(Unidade);

    public double TamanhoDoSimbolo => PlotScale.AlturaNoDesenho(4, Unidade, DenominadorDaEscala);

    /// <summary>A anotação para o plot nasce da altura útil da impressão (2 mm na escala do desenho).</summary>
    public double AlturaDaAnotacao => PlotScale.AlturaNoDesenho(2, Unidade, DenominadorDaEscala);
}

/// <summary>As Plantas dos pavimentos: um modelo por pavimento, disposto numa faixa, cada um com seu lugar no documento.</summary>
public static class PlantasDosPavimentos
{
    public const double FolgaMinimaM = 5.0;

    public static string TituloDe(Level pavimento) => $"PLANTA — {pavimento.Nome.ToUpperInvariant()}";

    public static BoundingBox CaixaDaPlanta(BuildingModel modelo, Level pavimento, Document documento, PlanOptions opcoes)
    {
        BoundingBox caixa = BoundingBox.Vazia;
        foreach (Entity e in PlanGenerator.Gerar(modelo, pavimento, documento, opcoes)) e.ExpandBounds(ref caixa);
        return caixa;
    }

    /// <summary>Os lugares da faixa, à direita do que já ocupa o documento.</summary>
    public static Faixa Montar(BuildingModel modelo, IReadOnlyList<Level> pavimentos, Document documento, PlanOptions opcoes, BoundingBox ocupado)
    {
        BoundingBox comum = BoundingBox.Vazia;
        foreach (Level pv in pavimentos)
        {
            BoundingBox caixa = CaixaDaPlanta(modelo, pv, documento, opcoes);
            if (!caixa.TemConteudo) continue;
            comum.Incluir(new Point2(caixa.MinX, caixa.MinY));
            comum.Incluir(new Point2(caixa.MaxX, caixa.MaxY));
        }

        // Guards against a zero or near-zero scale factor. It falls back to 0.01 m per unit, the
        // centimetre case, so the divisions below stay finite.
        double metrosPorUnidade = opcoes.MetrosPorUnidade > 1e-12 ? opcoes.MetrosPorUnidade : 0.01;
        // With no floor producing geometry, the common box becomes a 10 m square at the origin.
        // The width, gap and step then still come out positive.
        if (!comum.TemConteudo) { comum.Incluir(Point2.Origin); comum.Incluir(new Point2(10 / metrosPorUnidade, 10 / metrosPorUnidade)); }
        // The gap is the larger of 5 m in drawing units and a quarter of the common width. In cm
        // with a 2000-unit-wide box, 5/0.01 = 500 and 2000*0.25 = 500, so the gap is 500.
        double folga = Math.Max(FolgaMinimaM / metrosPorUnidade, comum.Largura * 0.25);
        // The strip starts past whichever is further right, the occupied area or the plans
        // themselves, so the new views never overlap either.
        double xDaFaixa = (ocupado.TemConteudo ? Math.Max(ocupado.MaxX, comum.MaxX) : comum.MaxX) + folga;
        double passo = comum.Largura + folga;
        var lugares = new List<LugarNaFaixa>();
        for (int i = 0; i < pavimentos.Count; i++)
            lugares.Add(new LugarNaFaixa(pavimentos[i].Id, new Point2(xDaFaixa - comum.MinX + i * passo, 0)));
        return new Faixa(comum, passo, lugares);
    }

    /// <summary>Uma receita de Planta para o pavimento seguinte: à direita da última da faixa, com folga contada da largura dela.</summary>
    public static ViewRecipe ProximaReceita(IReadOnlyList<ViewRecipe> daFaixa, Level pavimento, double metrosPorUnidade)
    {
        // daFaixa must hold at least one recipe; the rightmost one by offset is the reference.
        ViewRecipe ultima = daFaixa.MaxBy(r => r.Onde.X)!;
        double largura = Math.Abs(ultima.Ate.X - ultima.De.X);
        // This value is the full step, width plus gap, computed the same way as passo in Montar.
        // That keeps appended floors on the same spacing.
        double folga = largura + Math.Max(FolgaMinimaM / (metrosPorUnidade > 1e-12 ? metrosPorUnidade : 0.01), largura * 0.25);
        return Receita(pavimento, ultima.De, ultima.Ate, new Point2(ultima.Onde.X + folga, ultima.Onde.Y));
    }

    public static ViewRecipe Receita(Level pavimento, Point2 de, Point2 ate, Point2 deslocamento) => new()
    { Especie = ViewKind.Planta, Titulo = TituloDe(pavimento), PavimentoId = pavimento.Id, De = de, Ate = ate, Onde = deslocamento };

    /// <summary>A Planta de um pavimento no lugar que a receita diz: o plano inteiro deslocado, o título e o traço
    /// sob ele. As entidades saem marcadas <see cref="Entity.Derivada"/>.</summary>
    public static List<Entity> Gerar(BuildingModel modelo, Level pavimento, Document documento, PlanOptions opcoes, ViewRecipe receita)
    {
        List<Entity> entidades = PlanGenerator.Gerar(modelo, pavimento, documento, opcoes);
        Transform2 mundo = Transform2.Translation(receita.Onde.X, receita.Onde.Y);
        // Each entity is translated first; then its owner moves to DonoDerivado and OwnerElement
        // is cleared. An entity with no owner counts as always appearing when layers are chosen
        // for freezing.
        foreach (Entity e in entidades) { e.AplicarSistemaDoArquivo(mundo); e.DonoDerivado = e.OwnerElement; e.OwnerElement = null; e.Derivada = true; }

        Layer camada = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-TEXTO");
        double alturaDoTitulo = PlotScale.AlturaNoDesenho(5, opcoes.Unidade, opcoes.DenominadorDaEscala);
        // Bottom-left corner of the recipe window in world coordinates, whichever of De/Ate is
        // smaller on each axis.
        var canto = new Point2(Math.Min(receita.De.X, receita.Ate.X) + receita.Onde.X, Math.Min(receita.De.Y, receita.Ate.Y) + receita.Onde.Y);
        double largura = Math.Abs(receita.Ate.X - receita.De.X);
        // The title baseline sits 2.2 title heights below the window.
        entidades.Add(new TextEntity { Layer = camada, Color = camada.Color, Value = TituloDe(pavimento), Position = new Point2(canto.X, canto.Y - alturaDoTitulo * 2.2), Height = alturaDoTitulo, Derivada = true });
        // The underline at 2.8 heights spans the window width. Enquadramento reserves 3.5 heights,
        // which covers both title and line.
        entidades.Add(new LineEntity { Layer = camada, Color = camada.Color, LineWeightMm = 0.5, Start = new Point2(canto.X, canto.Y - alturaDoTitulo * 2.8), End = new Point2(canto.X + largura, canto.Y - alturaDoTitulo * 2.8), Derivada = true });
        return entidades;
    }

    /// <summary>A janela da receita, com o espaço do título abaixo dela.</summary>
    public static BoundingBox Enquadramento(ViewRecipe receita, double alturaDoTitulo)
    {
        var b = BoundingBox.Vazia;
        // Only the lower edge is pushed down for the title; the window's other sides stay as the
        // recipe gives them.
        b.Incluir(new Point2(receita.De.X + receita.Onde.X, receita.De.Y + receita.Onde.Y - alturaDoTitulo * 3.5));
        b.Incluir(new Point2(receita.Ate.X + receita.Onde.X, receita.Ate.Y + receita.Onde.Y));
        return b;
    }

    /// <summary>Se duas listas de entidades têm a mesma impressão, uma a uma. Entidade sem impressão não é igual a nada.</summary>
    public static bool MesmaGeometria(IReadOnlyList<Entity> a, IReadOnlyList<Entity> b)
    {
        // Comparison is positional, so the same entities in a different order count as different.
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            // A null fingerprint means an unsupported entity type. It fails the match even against
            // another null.
            string? ea = Impressao(a[i]), eb = Impressao(b[i]);
            if (ea is null || eb is null || ea != eb) return false;
        }
        return true;
    }

    /// <summary>A impressão textual da entidade: tipo, camada, cor, cor de override, espessura, tipo de linha e cada
    /// coordenada. Classes sem impressão saem <c>null</c>.</summary>
    public static string? Impressao(Entity e)
    {
        var s = new System.Text.StringBuilder(96);
        // Doubles use the "R" format with the invariant culture so the text round-trips. Equal
        // strings then mean bit-equal values whatever the machine locale.
        s.Append(e.GetType().Name).Append('|').Append(e.Layer.Name).Append('|')
         .Append(e.Color.ToString()).Append('|').Append(e.OverrideColor?.ToString() ?? "-").Append('|')
         .Append(N(e.LineWeightMm)).Append('|').Append(e.LineTypeName ?? "-").Append('|');
        switch (e)
        {
            case LineEntity l: P(s, l.Start); P(s, l.End); break;
            case CircleEntity ci: P(s, ci.Center); s.Append(N(ci.Radius)); break;
            case ArcEntity a: P(s, a.Center); s.Append(N(a.Radius)).Append(',').Append(N(a.StartAngle)).Append(',').Append(N(a.EndAngle)); break;
            case PolylineEntity p:
                s.Append(p.IsClosed ? 'F' : 'A');
                foreach (PolylineVertex v in p.Vertices) { P(s, v.Point); s.Append(N(v.Bulge)).Append(';'); }
                break;
            case TextEntity t:
                // A missing style name is fingerprinted as "Standard", and names are upper-cased,
                // so style case does not cause a mismatch.
                P(s, t.Position); s.Append(N(t.Height)).Append(',').Append(N(t.Rotation)).Append(',').Append((t.StyleName ?? "Standard").ToUpperInvariant()).Append(',').Append(t.Value); break;
            case HatchEntity h:
                s.Append(h.IsSolid).Append(',').Append(h.PatternName ?? "-").Append(',').Append(N(h.PatternScale)).Append(',')
                 .Append(N(h.PatternAngle)).Append(',').Append(h.LinhasDoArquivo?.Count ?? -1);
                foreach (List<Point2> alca in h.Loops) { s.Append('['); foreach (Point2 q in alca) P(s, q); s.Append(']'); }
                break;
            case DimensionEntity d:
                P(s, d.First); P(s, d.Second); P(s, d.LinePosition); s.Append(N(d.MeasurementAngle)).Append(',').Append(N(d.TextHeight))
                 .Append(',').Append(d.OverrideText ?? "-").Append(',').Append(d.StyleName ?? "-").Append(',');
                // The manual text position is appended only when set; the trailing comma before it
                // keeps the earlier fields delimited either way.
                if (d.TextoManual is { } tm) P(s, tm);
                break;
            default: return null;
        }
        return s.ToString();
    }

    private static void P(System.Text.StringBuilder s, Point2 p) => s.Append(N(p.X)).Append(',').Append(N(p.Y)).Append(';');
    private static string N(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    private static string N(double? v) => v is { } x ? N(x) : "-";
}

/// <summary>Onde cada pavimento fica na faixa.</summary>
public readonly record struct LugarNaFaixa(Guid PavimentoId, Point2 Deslocamento);

public sealed record Faixa(BoundingBox Comum, double Passo, IReadOnlyList<LugarNaFaixa> Lugares);
