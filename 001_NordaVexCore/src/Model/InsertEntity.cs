using System.Collections;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>Definição de bloco: conjunto de entidades; coordenadas relativas a um ponto base.</summary>
public sealed class Block
{
    public required string Name { get; init; }
    public List<Entity> Entities { get; } = new();
    public Point2 BasePoint { get; set; }

    /// <summary>
    /// Caminho do arquivo DWG a que este bloco se refere (referência externa); null para blocos comuns.
    /// </summary>
    public string? ExternalReferencePath { get; set; }

    public bool IsExternalReference => ExternalReferencePath is not null;
    public string? ResolvedPath { get; set; }

    /// <summary>Verdadeiro quando a referência externa é sobreposta (OVERLAY); falso para os demais modos.</summary>
    public bool IsOverlay { get; set; }

    /// <summary>
    /// Verdadeiro quando o bloco é referência externa e as entidades do arquivo já foram carregadas.
    /// </summary>
    public bool ReferenciaCarregada => IsExternalReference && Entities.Count > 0;
}

/// <summary>INSERT: instância de bloco com posição, escala e rotação.</summary>
public sealed class InsertEntity : Entity
{
    public required Block Block { get; init; }
    public Point2 Position { get; set; }
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double Rotation { get; set; }

    /// <summary>Definições de atributo (ATTDEF) do bloco: o que a instância <see cref="AttributeValues"/> preenche.</summary>
    public IEnumerable<AttributeDefinitionEntity> AttributeDefinitions => Block.Entities.OfType<AttributeDefinitionEntity>();

    /// <summary>Valor a mostrar/gerar: o da instância ou, se vazio, o padrão da definição.</summary>
    public string ValorDe(AttributeDefinitionEntity definicao) =>
        AttributeValues.TryGetValue(definicao.Tag, out var valor) && valor.Length > 0 ? valor : definicao.DefaultValue;

    // Valores por tag de atributo, os da instância. Vazio para o que não tem atributo.
    public Dictionary<string, string> AttributeValues { get; } = new(StringComparer.OrdinalIgnoreCase);

    public override void ExpandBounds(ref BoundingBox box)
    {
        // Block content is measured in block coordinates and only its four corners are mapped, so
        // under rotation the world box encloses the rotated rectangle and can be larger than the
        // real content.
        var caixa = BoundingBox.Vazia;
        foreach (var e in Block.Entities) e.ExpandBounds(ref caixa);
        // An empty block, such as an external reference not yet loaded, contributes only its
        // insertion point.
        if (!caixa.TemConteudo) { box.Incluir(Position); return; }
        Point2[] cantos =
        {
            new(caixa.MinX, caixa.MinY), new(caixa.MaxX, caixa.MinY),
            new(caixa.MaxX, caixa.MaxY), new(caixa.MinX, caixa.MaxY)
        };
        foreach (var c in cantos) box.Incluir(BlocoParaMundo(c));
    }

    protected override void TransformCore(Transform2 t)
    {
        Position = t.Apply(Position);
        Rotation = RotacionarDirecao(Rotation, t);
        // Only the average scale is applied to both axes, so a non-uniform transform does not keep
        // its aspect on the instance.
        var media = t.AverageScale;
        ScaleX *= media;
        ScaleY *= media;
        // A negative determinant means a mirror: negating ScaleX and adding half a turn keeps the
        // block's own X axis pointing where the transform sent it.
        if (t.Determinant < 0) // espelho inverte o bloco: ScaleX negativo + rotação 180° para manter direção
        {
            ScaleX = -ScaleX;
            Rotation += Math.PI;
        }
    }

    public override double DistanceTo(Point2 p)
    {
        // An empty block is picked by its insertion point alone.
        if (Block.Entities.Count == 0) return p.DistanceTo(Position);
        // The pick point is moved into block space so each child entity can measure in its own
        // coordinates.
        var local = MundoParaBloco(p);
        var melhor = double.MaxValue;
        foreach (var e in Block.Entities)
        {
            var d = e.DistanceTo(local);
            if (d < melhor) melhor = d;
        }
        // Distances found in block space are scaled back by the mean absolute scale; this is exact
        // only for uniform scale. Scales 2 and 4 give a factor of 3.
        var media = (Math.Abs(ScaleX) + Math.Abs(ScaleY)) / 2;
        return melhor * (media > 1e-9 ? media : 1);
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        yield return new SnapPoint(Position, SnapKind.Insertion);
        foreach (var e in Block.Entities)
            foreach (var s in e.GetSnapPoints())
                yield return s with { Point = BlocoParaMundo(s.Point) };
    }

    /// <summary>Converte um ponto em coordenadas do bloco para coordenadas do mundo.</summary>
    public Point2 BlocoParaMundo(Point2 p)
    {
        // The base point is subtracted first, so it lands on Position.
        var lx = (p.X - Block.BasePoint.X) * ScaleX;
        var ly = (p.Y - Block.BasePoint.Y) * ScaleY;
        var cos = Math.Cos(Rotation);
        var sin = Math.Sin(Rotation);
        return new Point2(Position.X + lx * cos - ly * sin, Position.Y + lx * sin + ly * cos);
    }

    private Point2 MundoParaBloco(Point2 p)
    {
        // inverso de BlocoParaMundo
        var dx = p.X - Position.X;
        var dy = p.Y - Position.Y;
        var cos = Math.Cos(-Rotation);
        var sin = Math.Sin(-Rotation);
        var lx = dx * cos - dy * sin;
        var ly = dx * sin + dy * cos;
        // Near-zero scales are treated as 1 to avoid dividing by zero, so the inverse is then only
        // approximate.
        var sx = Math.Abs(ScaleX) > 1e-9 ? ScaleX : 1;
        var sy = Math.Abs(ScaleY) > 1e-9 ? ScaleY : 1;
        return new Point2(lx / sx + Block.BasePoint.X, ly / sy + Block.BasePoint.Y);
    }

    public override Entity CloneEntity()
    {
        // Block é compartilhado (define a tabela de blocos): a instância copiada referencia o MESMO bloco.
        var copia = new InsertEntity
        {
            Layer = Layer, Block = Block, Position = Position,
            ScaleX = ScaleX, ScaleY = ScaleY, Rotation = Rotation
        };
        // Attribute values are copied into the clone's own dictionary, so editing the copy leaves
        // the original's values unchanged.
        foreach (var (tag, valor) in AttributeValues) copia.AttributeValues[tag] = valor;
        return CopyBaseTo(copia);
    }
}

/// <summary>Traçado hachura em forma paramétrica: pertence a um padrão organizado de linhas paralelas.</summary>
public readonly record struct HatchLine(
    double AnguloGraus,
    Point2 Origem,
    double DeslocamentoAoLongo,
    double DeslocamentoEntre,
    IReadOnlyList<double> Tracejado)
{
    /// <summary>
    /// Short form: continuous lines with no shift along the line, only the spacing between lines.
    /// </summary>
    public HatchLine(double anguloGraus, Point2 origem, double deslocamentoEntre)
        : this(anguloGraus, origem, 0, deslocamentoEntre, Array.Empty<double>())
    {
    }
}

/// <summary>Padrão de preenchimento de uma HATCH: nome e as hachuras (PAT).</summary>
public class HatchPattern
{
    public required string Name { get; init; }
    public string Description { get; set; } = "";
    public List<HatchLine> Lines { get; } = new();

    /// <summary>Verdadeiro para o padrão "SOLID" (preenchimento cheio).</summary>
    public bool IsSolid => Name.Equals("SOLID", StringComparison.OrdinalIgnoreCase);
}

public class HatchPatternTable
{
    public const string Solido = "SOLID";
    public const string Ansi31 = "ANSI31";

    private readonly Dictionary<string, HatchPattern> _padroes = new(StringComparer.OrdinalIgnoreCase);

    public HatchPatternTable()
    {
        Add(new HatchPattern { Name = Solido, Description = "Preenchimento cheio" });
        // Both defaults are registered first, so the fallback lookups in Get always find them.
        Simples(Ansi31, "Hachura a 45° (corte)", 45, 3.175);

        // --- hachuras de material (espaçamentos em mm aprox. dos originais em polegadas) ---

        // ANSI32 (Steel): hachura dupla, em degrau, do original .pat.
        var ansi32 = new HatchPattern { Name = "ANSI32", Description = "Aço" };
        // 9.525 mm is 3/8 inch; the second family, offset along X, sits between the first to give
        // the paired lines.
        ansi32.Lines.Add(new HatchLine(45, Point2.Origin, 9.525));
        ansi32.Lines.Add(new HatchLine(45, new Point2(4.4979, 0), 9.525));
        Add(ansi32);

        // ANSI37 (Lead/cross): malha cruzada 45°/135°.
        var ansi37 = new HatchPattern { Name = "ANSI37", Description = "Malha cruzada" };
        ansi37.Lines.Add(new HatchLine(45, Point2.Origin, 3.175));
        ansi37.Lines.Add(new HatchLine(135, Point2.Origin, 3.175));
        Add(ansi37);

        // NET (Net): malha quadrada 0°/90°.
        var net = new HatchPattern { Name = "NET", Description = "Malha quadrada" };
        net.Lines.Add(new HatchLine(0, Point2.Origin, 3.175));
        net.Lines.Add(new HatchLine(90, Point2.Origin, 3.175));
        Add(net);

        Simples("LINE", "Riscos horizontais", 0, 3.175);
        Simples("ANSI33", "Bronze e latão", 45, 6.35);

        // AR-CONC: concreto, grade tracejada a 1" com diagonais a 45°.
        const double polegada = 25.4;
        var arConc = new HatchPattern { Name = "AR-CONC", Description = "Concreto" };
        // Dash lists alternate positive drawn lengths and negative gaps, so this gives 1 inch on
        // and 1 inch off.
        arConc.Lines.Add(new HatchLine(0, Point2.Origin, 0, polegada, new[] { polegada, -polegada }));
        arConc.Lines.Add(new HatchLine(90, Point2.Origin, 0, polegada, new[] { polegada, -polegada }));
        arConc.Lines.Add(new HatchLine(45, Point2.Origin, 0, 35.9, new[] { 0.5 * polegada, -polegada }));
        Add(arConc);

        // AR-SAND: areia em pontos esparsos (3 passadas a 60° entre si).
        var arSand = new HatchPattern { Name = "AR-SAND", Description = "Areia" };
        arSand.Lines.Add(new HatchLine(0, Point2.Origin, 0, 0.125 * polegada, new[] { 0.5, -6.0 }));
        arSand.Lines.Add(new HatchLine(60, new Point2(1.5, 0), 0, 0.125 * polegada, new[] { 0.5, -6.0 }));
        arSand.Lines.Add(new HatchLine(120, new Point2(3.0, 0), 0, 0.125 * polegada, new[] { 0.5, -6.0 }));
        Add(arSand);

        // AR-B816: alvenaria de tijolo (fiadadas horizontais + juntas verticais staggered).
        var arB816 = new HatchPattern { Name = "AR-B816", Description = "Alvenaria de tijolo" };
        arB816.Lines.Add(new HatchLine(0, Point2.Origin, 0, 8 * polegada, Array.Empty<double>()));
        // The vertical joints are shifted 8 inches along the line, so each course breaks between
        // the joints of the next.
        arB816.Lines.Add(new HatchLine(90, Point2.Origin, 8 * polegada, 8 * polegada, new[] { 8 * polegada, -8 * polegada }));
        Add(arB816);

        // EARTH: terra (6,35 mm de espaçamento, ângulo 0).
        Simples("EARTH", "Terra", 0, 6.35);

        // GRAVEL: brita, 4,7625 mm de espaçamento, ângulo 45.
        Simples("GRAVEL", "Brita", 45, 4.7625);
    }

    private void Simples(string nome, string descricao, double angulo, double espacamento)
    {
        var padrao = new HatchPattern { Name = nome, Description = descricao };
        padrao.Lines.Add(new HatchLine(angulo, Point2.Origin, espacamento));
        Add(padrao);
    }

    /// <summary>
    /// Adding a pattern under an existing name (case-insensitive) replaces it.
    /// </summary>
    public void Add(HatchPattern padrao) => _padroes[padrao.Name] = padrao;

    /// <summary>Padrões disponíveis (para a paleta de hachura).</summary>
    public IEnumerable<HatchPattern> Todos => _padroes.Values;

    /// <summary>True se o padrão já está definido (para não redefinir ao reler o desenho).</summary>
    public bool Contains(string nome) => _padroes.ContainsKey(nome);

    /// <summary>
    /// A null name gives SOLID; an unknown name gives ANSI31 instead of throwing.
    /// </summary>
    public HatchPattern Get(string? nome) =>
        nome is not null && _padroes.TryGetValue(nome, out var p) ? p
            : nome is null ? _padroes[Solido] : _padroes[Ansi31];
}
