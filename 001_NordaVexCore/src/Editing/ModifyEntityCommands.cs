using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Troca a geometria de uma entidade pelos valores digitados na paleta de propriedades: os de
/// antes são lidos na construção, e o Undo os devolve.</summary>
public abstract class ModifyEntityCommand<T> : DrawingCommand where T : Entity
{
    private readonly T _entidade;
    private readonly Action<T> _antes;
    private readonly Action<T> _depois;

    protected ModifyEntityCommand(T entidade, Action<T> antes, Action<T> depois)
    {
        _entidade = entidade;
        _antes = antes;
        _depois = depois;
    }

    public override void Execute(Document doc) => Aplicar(_depois);

    public override void Undo(Document doc) => Aplicar(_antes);

    private void Aplicar(Action<T> valores)
    {
        valores(_entidade);
        _entidade.MarcarFormaAlterada();
    }

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_entidade);
}

/// <summary>Muda o início e o fim de uma linha.</summary>
public sealed class ModifyLineCommand : ModifyEntityCommand<LineEntity>
{
    public ModifyLineCommand(LineEntity linha, Point2 inicio, Point2 fim)
        : base(linha, Valores(linha.Start, linha.End), Valores(inicio, fim)) { }

    private static Action<LineEntity> Valores(Point2 inicio, Point2 fim) => l => { l.Start = inicio; l.End = fim; };

    public override string Description => "Alterar linha";

    /// <summary>O fim levado <paramref name="acrescimo"/> adiante na direção da linha (negativo encurta).</summary>
    public static Point2 Estendido(Point2 inicio, Point2 fim, double acrescimo)
    {
        double comprimento = inicio.DistanceTo(fim);
        if (comprimento < GeometryUtils.Epsilon) return new Point2(fim.X + acrescimo, fim.Y);
        double k = (comprimento + acrescimo) / comprimento;
        return new Point2(inicio.X + (fim.X - inicio.X) * k, inicio.Y + (fim.Y - inicio.Y) * k);
    }

    /// <summary>O fim girado em torno do início até o ângulo dado (radianos), com o mesmo comprimento.</summary>
    public static Point2 ComAngulo(Point2 inicio, Point2 fim, double anguloRad)
        => GeometryUtils.PointOnCircle(inicio, inicio.DistanceTo(fim), anguloRad);
}

/// <summary>Muda o centro e o raio de um círculo.</summary>
public sealed class ModifyCircleCommand : ModifyEntityCommand<CircleEntity>
{
    public ModifyCircleCommand(CircleEntity circulo, Point2 centro, double raio)
        : base(circulo, Valores(circulo.Center, circulo.Radius), Valores(centro, raio)) { }

    private static Action<CircleEntity> Valores(Point2 centro, double raio) => c => { c.Center = centro; c.Radius = raio; };

    public override string Description => "Alterar círculo";
}

/// <summary>Muda o centro, o raio e os ângulos de um arco.</summary>
public sealed class ModifyArcCommand : ModifyEntityCommand<ArcEntity>
{
    public ModifyArcCommand(ArcEntity arco, Point2 centro, double raio, double anguloInicial, double anguloFinal)
        : base(arco, Valores(arco.Center, arco.Radius, arco.StartAngle, arco.EndAngle),
            Valores(centro, raio, anguloInicial, anguloFinal)) { }

    private static Action<ArcEntity> Valores(Point2 centro, double raio, double inicio, double fim)
        => a => { a.Center = centro; a.Radius = raio; a.StartAngle = inicio; a.EndAngle = fim; };

    public override string Description => "Alterar arco";
}

/// <summary>Muda o conteúdo, a posição, a altura e a rotação de um texto.</summary>
public sealed class ModifyTextCommand : ModifyEntityCommand<TextEntity>
{
    public ModifyTextCommand(TextEntity texto, string conteudo, Point2 posicao, double altura, double rotacao)
        : base(texto, Valores(texto.Value, texto.Position, texto.Height, texto.Rotation),
            Valores(conteudo, posicao, altura, rotacao)) { }

    private static Action<TextEntity> Valores(string conteudo, Point2 posicao, double altura, double rotacao)
        => t => { t.Value = conteudo; t.Position = posicao; t.Height = altura; t.Rotation = rotacao; };

    public override string Description => "Alterar texto";
}
