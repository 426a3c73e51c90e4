/*
 * 2D editing goes through UndoStack. Builders such as trim, offset, hatch and divide only compute
 * new entities. The document changes when Do applies a command, so each step can be undone and
 * redone. Undo and redo restore both which entities are in the document and the coordinates of the
 * same entity objects. The other tests cover transactions, viewport grips, snaps and the audit,
 * which only reports.
 */
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using NordaVex.Core.Spatial;
using Xunit;

namespace NordaVex.Tests.Core;

/// <summary>Desenho e edição 2D pelo histórico de desfazer, como a sessão do editor faz.</summary>
public class EdicaoTests
{
    /// <summary>
    /// A single shared layer for every entity these tests build.
    /// </summary>
    private static readonly Layer Camada = new() { Name = "0" };

    private static LineEntity Linha(double x1, double y1, double x2, double y2) =>
        new() { Layer = Camada, Start = new Point2(x1, y1), End = new Point2(x2, y2) };

    [Fact]
    public void Desenhar_mover_aparar_offset_e_hachura_desfazem_e_refazem()
    {
        var doc = new Document();
        var pilha = new UndoStack();
        var horizontal = Linha(0, 0, 10, 0);
        var vertical = Linha(5, -5, 5, 5);
        pilha.Do(new AddEntitiesCommand([horizontal, vertical], "Linhas"), doc);

        // A move of (1, 0) takes the vertical line from x = 5 to x = 6, which is where the trim
        // below cuts.
        pilha.Do(TransformEntitiesCommand.Mover([vertical], 1, 0), doc);
        Assert.Equal(new Point2(6, -5), vertical.Start);

        // Aparar o lado direito da horizontal na vertical: sobra um pedaço de 0 a 6.
        var pedacos = TrimBuilder.Trim(horizontal, new Point2(9, 0), [vertical], out var motivo);
        Assert.Null(motivo);
        var sobra = Assert.IsType<LineEntity>(Assert.Single(pedacos!));
        Assert.Equal(6, sobra.Start.DistanceTo(sobra.End), 6);
        // The trim itself left the document alone. Replacing the original line with its pieces
        // here is what makes the trim undoable.
        pilha.Do(new ReplaceEntitiesCommand([horizontal], pedacos!, "Aparar"), doc);

        // The side point (3, 5) lies above the remaining piece, so the copy 2 units away runs
        // along y = 2.
        var paralela = Assert.IsType<LineEntity>(OffsetBuilder.Build(sobra, 2, new Point2(3, 5)));
        Assert.Equal(2, paralela.Start.Y, 6);
        pilha.Do(new AddEntitiesCommand([paralela], "Deslocar"), doc);

        var quadrado = new PolylineEntity { Layer = Camada, IsClosed = true };
        quadrado.Vertices.AddRange([new(new Point2(0, 0)), new(new Point2(4, 0)), new(new Point2(4, 4)), new(new Point2(0, 4))]);
        var hachura = HatchBuilder.Build([quadrado], Camada, solida: true);
        Assert.NotNull(hachura);
        pilha.Do(new AddEntitiesCommand([quadrado, hachura!], "Hachura"), doc);
        // Five entities: the vertical line, the trimmed piece, the offset copy, the square and the
        // hatch. The original horizontal line was replaced.
        Assert.Equal(5, doc.Entities.Count);

        while (pilha.CanUndo) pilha.Undo(doc);
        Assert.Empty(doc.Entities);
        // Undoing the move put the same object's coordinates back, not a copy's.
        Assert.Equal(new Point2(5, -5), vertical.Start);

        while (pilha.CanRedo) pilha.Redo(doc);
        Assert.Equal(5, doc.Entities.Count);
        Assert.DoesNotContain(horizontal, doc.Entities);
        // Redo puts back the same instances that were built above.
        Assert.Contains(sobra, doc.Entities);
    }

    [Fact]
    public void Transacao_abortada_nao_deixa_rastro_e_comando_novo_apaga_o_refazer()
    {
        var doc = new Document();
        var pilha = new UndoStack();
        pilha.Do(new AddEntitiesCommand([Linha(0, 0, 1, 0)], "A"), doc);
        using (var t = pilha.Begin("Etapa"))
        {
            pilha.Do(new AddEntitiesCommand([Linha(0, 1, 1, 1)], "B"), doc);
            // Undo returns null here, not an entry.
            Assert.Null(pilha.Undo(doc)); // não desfaz no meio de uma transação
            // Abort needs the document so it can revert what was done inside the transaction.
            t.Abort(doc);
        }
        // Only "A" is left. The aborted step leaves no entity and no undo entry.
        Assert.Single(doc.Entities);

        pilha.Undo(doc);
        Assert.True(pilha.CanRedo);
        pilha.Do(new AddEntitiesCommand([Linha(0, 2, 1, 2)], "C"), doc);
        // Doing a new command after an undo drops the redo history.
        Assert.False(pilha.CanRedo);
    }

    [Fact]
    public void Aparar_sem_cruzamento_devolve_o_motivo()
    {
        // The two lines are parallel and never cross, so there are no pieces, only a reason.
        var pedacos = TrimBuilder.Trim(Linha(0, 0, 10, 0), new Point2(5, 0), [Linha(0, 5, 10, 5)], out var motivo);
        Assert.Null(pedacos);
        Assert.False(string.IsNullOrEmpty(motivo));
    }

    [Fact]
    public void Aparar_polilinha_fechada_tira_o_trecho_que_passa_pelo_primeiro_vertice()
    {
        var quadrado = new PolylineEntity { Layer = Camada, IsClosed = true };
        quadrado.Vertices.AddRange([new(new Point2(0, 0)), new(new Point2(10, 0)), new(new Point2(10, 10)), new(new Point2(0, 10))]);

        // The cut at x = 5 crosses the bottom edge at (5, 0) and the top edge at (5, 10). The pick
        // (2, 0) is on the stretch that goes through the first vertex (0, 0). That stretch, from
        // (5, 0) through (0, 0) and (0, 10) to (5, 10), is removed, and what is left starts at (5,
        // 0).
        var pedacos = TrimBuilder.Trim(quadrado, new Point2(2, 0), [Linha(5, -5, 5, 15)], out var motivo);
        var sobra = Assert.IsType<PolylineEntity>(Assert.Single(pedacos!));
        Assert.Equal([new(5, 0), new(10, 0), new(10, 10), new(5, 10)], sobra.Vertices.Select(v => v.Point));
    }

    [Fact]
    public void Dividir_circulo_marca_um_ponto_por_parte()
    {
        var circulo = new CircleEntity { Layer = Camada, Center = new Point2(0, 0), Radius = 10 };
        // A circle has no separate end point, so 4 parts give 4 marks and not 5.
        Assert.Equal(4, ModifyBuilders.Dividir(circulo, 4).Count);
    }

    [Fact]
    public void Alterar_linha_pela_paleta_desfaz()
    {
        var doc = new Document();
        var pilha = new UndoStack();
        var linha = Linha(0, 0, 3, 4);
        pilha.Do(new AddEntitiesCommand([linha], "Linha"), doc);
        // The 3-4-5 line points along (0.6, 0.8). Extending it by 5 makes it 10 long, so the end
        // moves to (6, 8).
        pilha.Do(new ModifyLineCommand(linha, linha.Start, ModifyLineCommand.Estendido(linha.Start, linha.End, 5)), doc);
        Assert.Equal(new Point2(6, 8), linha.End);
        pilha.Undo(doc);
        Assert.Equal(new Point2(3, 4), linha.End);
    }

    [Fact]
    public void Esticar_a_janela_girada_mantem_o_canto_oposto_no_mesmo_ponto_do_modelo()
    {
        // Rotated 90°, centered at (100, 100), 200 × 100 on paper. Its corners are (0, 50), (200,
        // 50), (200, 150) and (0, 150).
        var janela = new ViewportEntity { Layer = Camada, Center = new Point2(100, 100), Width = 200, Height = 100,
            ViewCenter = new Point2(5000, 3000), ViewHeight = 1000, Giro = Math.PI / 2 };
        var fixo = janela.PapelParaModelo(janela.Cantos[2]);

        // The opposite corner stays at (200, 150) on paper. The view has to shift so that corner
        // still shows the same model point after the rotation.
        janela.MoveGrip(0, new Point2(-50, 20));

        Assert.Equal(new Point2(200, 150), janela.Cantos[2]);
        Assert.True(janela.PapelParaModelo(janela.Cantos[2]).DistanceTo(fixo) < 1e-6);
    }

    [Fact]
    public void Engate_acha_a_ponta_antes_do_ponto_proximo()
    {
        var doc = new Document();
        doc.Entities.Add(Linha(0, 0, 10, 0));
        doc.Entities.Add(Linha(0, 0, 0, 10));
        var indice = new SpatialIndex();
        indice.Rebuild(doc);
        var motor = new SnapEngine();

        // The point is within 0.5 of the end (10, 0). The end is chosen over the closest point on
        // the line.
        var ponta = motor.Find(new Point2(9.8, 0.1), 0.5, indice);
        Assert.Equal(SnapKind.Endpoint, ponta!.Value.Kind);
        Assert.Equal(new Point2(10, 0), ponta.Value.Point);

        var meio = motor.Find(new Point2(5.1, 0.2), 0.5, indice);
        Assert.Equal(new SnapPoint(new Point2(5, 0), SnapKind.Midpoint), meio);

        // With every mode off, nothing snaps, not even a point this close to an end.
        motor.Modes = SnapModes.None;
        Assert.Null(motor.Find(new Point2(9.8, 0.1), 0.5, indice));
    }

    [Fact]
    public void Engate_de_intersecao_nao_pega_a_emenda_das_cordas_do_circulo()
    {
        var doc = new Document();
        doc.Entities.Add(new CircleEntity { Layer = Camada, Center = new Point2(0, 0), Radius = 10 });
        var indice = new SpatialIndex();
        indice.Rebuild(doc);
        var motor = new SnapEngine { Modes = SnapModes.Intersection };

        // Only Intersection is on and the circle is the only entity, so any hit here would have to
        // come from the circle meeting itself.
        Assert.Null(motor.Find(GeometryUtils.PointOnCircle(new Point2(0, 0), 10, Math.PI / 18), 0.5, indice));
    }

    [Fact]
    public void Auditoria_aponta_duplicada_comprimento_zero_e_texto_sem_altura()
    {
        var doc = new Document();
        // Two identical lines, one zero-length line at (50, 50) and one normal line. The text
        // added next has height 0.
        doc.Entities.AddRange([Linha(0, 0, 100, 0), Linha(0, 0, 100, 0), Linha(50, 50, 50, 50), Linha(0, 0, 0, 100)]);
        doc.Entities.Add(new TextEntity { Layer = Camada, Value = "NOTA", Position = new Point2(10, 10), Height = 0 });
        var indice = new SpatialIndex();
        indice.Rebuild(doc);

        var achados = DrawingAudit.Auditar(doc, indice, 0.5);
        // Order() sorts the categories, so the comparison does not depend on the order the audit
        // finds them in.
        Assert.Equal(["Comprimento zero", "Duplicados", "Texto fora de escala"], achados.Select(a => a.Categoria).Order());
        Assert.Equal(new Point2(50, 50), achados.Single(a => a.Categoria == "Comprimento zero").Onde);
        Assert.Equal(5, doc.Entities.Count); // só olha: nada sai do desenho
    }
}
