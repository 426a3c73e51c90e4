using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>
/// Geometry is changed through ApplyTransform, which updates the points and also accumulates
/// PendingTransform for the exporter. Grip edits and inversions instead set GeometryChanged.
/// </summary>
public abstract class Entity
{
    public required Layer Layer { get; set; }
    public ColorRgb Color { get; set; }

    /// <summary>
    /// Cor própria desta entidade (ByEntity), ou null se herda a da camada.
    /// </summary>
    public ColorRgb? OverrideColor { get; set; }

    // Aplica uma escolha ByEntity e recalcula Color, pra UI/export
    // enxergarem a cor efetiva sem precisar saber da regra byLayer.
    public void DefinirCor(ColorRgb? cor)
    {
        OverrideColor = cor;
        // The effective Color is recalculated here from the layer, so a later change to
        // Layer.Color does not reach entities until DefinirCor is called again.
        Color = cor ?? Layer.Color;
        IsModified = true;
    }

    /// <summary>
    /// Espessura de linha própria desta entidade, em mm. Null = byLayer.
    /// </summary>
    public double? LineWeightMm { get; set; }

    /// <summary>
    /// Tipo de linha próprio (tracejado), ou null se herda o da camada.
    /// </summary>
    public string? LineTypeName { get; set; }

    /// <summary>
    /// Espessura efetiva desta entidade. Null herda da camada.
    /// </summary>
    public double EspessuraEfetiva
    {
        get
        {
            // An entity weight of zero is kept as its own value; only null falls back to the layer
            // weight.
            if (LineWeightMm == null) return Layer.LineWeightMm;
            return LineWeightMm.Value;
        }
    }

    /// <summary>Tipo de linha efetivo (próprio ou da camada).</summary>
    public string TipoDeLinhaEfetivo => LineTypeName ?? Layer.LineTypeName;

    /// <summary>
    /// Identificador da entidade no arquivo de origem (handle). Guardado pra
    /// que edições feitas pelo usuário possam regravar a entidade correta.
    /// </summary>
    public ulong SourceHandle { get; set; }

    /// <summary>Entidade de origem lida do arquivo, ou null.</summary>
    public object? SourceEntity { get; set; }

    /// <summary>
    /// Editada desde a leitura.
    /// </summary>
    public bool IsModified { get; set; }

    /// <summary>
    /// Identificador do elemento a que esta geometria pertence (cota, bloco), ou null.
    /// </summary>
    public Guid? OwnerElement { get; set; }

    /// <summary>
    /// Geometria derivada de um elemento do arquivo (montagem de bloco, projeção num
    /// layout): não está no arquivo por si só e é regenerada a partir do elemento.
    /// </summary>
    public bool Derivada { get; set; }

    /// <summary>
    /// Identificador do elemento de que esta geometria derivada foi gerada, ou null
    /// quando o dono não é conhecido.
    /// </summary>
    public Guid? DonoDerivado { get; set; }

    /// <summary>
    /// Transforma pontos no lugar e acumula a matriz em cima da transformação pendente,
    /// para o exportador aplicar igual no arquivo de origem.
    /// </summary>
    public void ApplyTransform(Geometry.Transform2 transformacao)
    {
        // The points are transformed before the matrix is recorded, and Then appends the new step
        // after the earlier ones, so the pending matrix replays the edits in the order they
        // happened.
        TransformCore(transformacao);
        PendingTransform = PendingTransform.Then(transformacao);
        IsModified = true;
    }

    /// <summary>
    /// Indica se a entidade foi espelhada pelo leitor ao ser carregada.
    /// </summary>
    public bool MirroredOnRead { get; set; }

    /// <summary>
    /// Inverso do espelhamento que o leitor aplica na chegada.
    /// </summary>
    public static readonly Transform2 EspelhoDeLeitura =
        Transform2.Mirror(Point2.Origin, new Point2(0, 1));

    /// <summary>
    /// Moving goes through ApplyTransform, so it is recorded in PendingTransform and marks the
    /// entity as modified.
    /// </summary>
    public void Translate(double dx, double dy) => ApplyTransform(Transform2.Translation(dx, dy));

    /// <summary>
    /// Transforma a geometria de volta para o sistema de coordenadas do arquivo de
    /// origem (o inverso do que o leitor aplica ao importar), sem registrar na
    /// transformação pendente — é um alinhamento interno, por isso nem marca como
    /// modificada.
    /// </summary>
    public void AplicarSistemaDoArquivo(Transform2 t) => TransformCore(t);

    /// <summary>
    /// Pontos de grip desta entidade, para edição por arrasto na viewport. O padrão é um
    /// único MOVER no centro da caixa envolvente; entidades com vértices (linha, polilinha)
    /// ou com raio próprio (círculo, arco) expõem mais granularidade.
    /// <example>
    /// foreach (GripPoint g in entidade.GetGrips())
    ///     Console.WriteLine($"grip {g.Index} ({g.Kind}) em {g.Point}");
    /// </example>
    /// </summary>
    public virtual IEnumerable<GripPoint> GetGrips()
    {
        // An entity with empty bounds, for example a polyline with no vertices, has no grips at
        // all.
        var bounds = BoundingBox.Vazia;
        ExpandBounds(ref bounds);
        if (bounds.TemConteudo)
            yield return new GripPoint(bounds.Centro, 0, GripKind.Mover);
    }

    /// <summary>
    /// Move o grip de índice <paramref name="indice"/> para <paramref name="destino"/>.
    /// O padrão desloca a entidade inteira; linha e polilinha movem só o vértice,
    /// círculo e arco ajustam raio ou ângulos.
    /// <example>
    /// entidade.MoveGrip(0, pontoNoCursor); // segura o primeiro grip e arrasta até o cursor
    /// </example>
    /// </summary>
    public virtual void MoveGrip(int indice, Point2 destino)
    {
        // The grip list is rebuilt from the current geometry on every call. If no grip has that
        // index, nothing moves.
        var grip = GetGrips().Where(g => g.Index == indice).Cast<GripPoint?>().FirstOrDefault();
        if (grip != null)
            Translate(destino.X - grip.Value.Point.X, destino.Y - grip.Value.Point.Y);
    }

    /// <summary>
    /// A forma mudou (vértice movido, inversão) sem passar por ApplyTransform.
    /// </summary>
    public bool GeometryChanged { get; protected set; }

    /// <summary>
    /// This is used for edits that cannot be expressed as one matrix, so the exporter knows to
    /// rewrite the shape rather than replay PendingTransform.
    /// </summary>
    protected internal void MarcarFormaAlterada()
    {
        GeometryChanged = true;
        IsModified = true;
    }

    /// <summary>
    /// O arquivo já incorpora o que foi editado: chamado a cada salvamento para um
    /// segundo Ctrl+S não reescrever em cima do primeiro.
    /// </summary>
    public void ClearPendingChanges()
    {
        // All three flags are reset together. Leaving one set would make the next save apply the
        // same edit a second time.
        PendingTransform = Transform2.Identity;
        IsModified = false;
        GeometryChanged = false;
    }

    /// <summary>
    /// Transformação acumulada desde a leitura, ainda não aplicada ao arquivo de origem.
    /// </summary>
    public Transform2 PendingTransform { get; private set; } = Transform2.Identity;

    // Cor efetiva, espessura, tipo de linha e o estado "editado" são copiados para o
    // clone.
    protected T CopyBaseTo<T>(T destino) where T : Entity
    {
        // The clone does not copy SourceHandle, SourceEntity or PendingTransform. It is marked
        // modified, so it is saved as a new entity rather than as an edit of the source.
        destino.Color = Color;
        destino.OverrideColor = OverrideColor;
        destino.LineWeightMm = LineWeightMm;
        destino.LineTypeName = LineTypeName;
        destino.IsModified = true;
        return destino;
    }

    public abstract void ExpandBounds(ref BoundingBox box);

    // TransformCore aplica a transformação sem registrar na PendingTransform.
    // ApplyTransform é a versão pública que faz os dois e é quem o resto do código usa.
    protected abstract void TransformCore(Transform2 t);

    // Rotaciona o ângulo de uma direção (vetor) pela transformação.
    protected static double RotacionarDirecao(double anguloAtual, Transform2 t)
    {
        // ApplyDirection is used so that translation does not move the direction. Under a mirror
        // the angle comes back reflected; for example, a mirror about the Y axis turns 0 into π.
        var d = t.ApplyDirection(new Point2(Math.Cos(anguloAtual), Math.Sin(anguloAtual)));
        return Math.Atan2(d.Y, d.X);
    }
    public abstract double DistanceTo(Point2 p);
    public abstract IEnumerable<SnapPoint> GetSnapPoints();
    public abstract Entity CloneEntity();
}
