/*
 * Round-trip tests for DWG and DXF. Each test builds a Document alongside an ACadSharp
 * CadDocument, saves it with DwgExporter, reads it back with DwgImporter and compares the two.
 * Re-saving an imported drawing passes the importer's Source and ImportedHandles back to the
 * exporter. That lets it change, remove or add entities in the existing file and report counts for
 * each. Purge, the bar reader and external references are tested on files built the same way.
 * Every test instance gets its own temporary folder, deleted with its contents in Dispose.
 */
using ACadSharp;
using ACadSharp.Types.Units;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Io;
using Xunit;
using Block = NordaVex.Core.Model.Block;
using Layer = NordaVex.Core.Model.Layer;
using Layout = NordaVex.Core.Model.Layout;

namespace NordaVex.Tests.Io;

/// <summary>Gravar e abrir DWG/DXF, limpar o desenho, ler barras e referências externas, como o programa faz.</summary>
public sealed class TrocaDeArquivosTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes into its own folder and file
    /// names can repeat across tests.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("nordavex-io-").FullName;

    /// <summary>
    /// The recursive delete removes every file a test wrote, including files it created or edited.
    /// </summary>
    public void Dispose() => Directory.Delete(_pasta, true);

    private string Caminho(string nome) => Path.Combine(_pasta, nome);

    /// <summary>Um desenho novo com as camadas de um documento em branco da biblioteca, como o programa monta.</summary>
    private static (Document Doc, CadDocument Cad) DesenhoNovo(string caminho)
    {
        // A new CadDocument already holds the library's default layers. They are mirrored as white
        // layers so the Document and the CadDocument start with matching layer names.
        var cad = new CadDocument();
        var doc = new Document { FilePath = caminho };
        foreach (ACadSharp.Tables.Layer camada in cad.Layers)
            doc.Layers.Add(new Layer { Name = camada.Name, Color = new ColorRgb(255, 255, 255) });
        return (doc, cad);
    }

    private static Layer Camada(Document doc, string nome, ColorRgb cor)
    {
        // Only PAREDE is locked, so the round trip can check that the lock flag survives on one
        // layer.
        var camada = new Layer { Name = nome, Color = cor, IsLocked = nome == "PAREDE" };
        doc.Layers.Add(camada);
        return camada;
    }

    /// <summary>A primeira gravação de um desenho novo: nada no arquivo é de antes.</summary>
    private static ExportResult Gravar(Document doc, CadDocument cad, string caminho) =>
        new DwgExporter().Save(doc, cad, new HashSet<ulong>(), caminho);

    [Theory]
    [InlineData("planta.dxf")]
    [InlineData("planta.dwg")]
    public void Gravar_e_abrir_devolve_o_mesmo_desenho(string nome)
    {
        // The theory runs the same drawing through both DXF and DWG.
        string caminho = Caminho(nome);
        var (doc, cad) = DesenhoNovo(caminho);
        var parede = Camada(doc, "PAREDE", new ColorRgb(255, 0, 0));
        var cotas = Camada(doc, "COTAS", new ColorRgb(0, 128, 255));
        // The custom dimension style with oblique ticks checks that the style name and arrow type
        // survive.
        var tique = new DimensionStyle { Name = "TIQUE", Arrow = ArrowStyle.Obliquo, ArrowSize = 1.5 };
        doc.DimensionStyles.Add(tique);
        // The block holds a line and an attribute definition. The insert rotates it by 90° and
        // sets CODIGO to P1, overriding the default "P?".
        var bloco = new Block { Name = "PORTA", BasePoint = new Point2(0, 0) };
        bloco.Entities.Add(new LineEntity { Layer = parede, Start = new Point2(0, 0), End = new Point2(0, 80) });
        bloco.Entities.Add(new AttributeDefinitionEntity { Layer = parede, Tag = "CODIGO", DefaultValue = "P?", Position = new Point2(5, 5), Height = 10 });
        var porta = new InsertEntity { Layer = parede, Block = bloco, Position = new Point2(300, 0), Rotation = Math.PI / 2 };
        porta.AttributeValues["CODIGO"] = "P1";
        doc.ModelEntities.AddRange(new Entity[]
        {
            new LineEntity { Layer = parede, Start = new Point2(0, 0), End = new Point2(500, 0) },
            new ArcEntity { Layer = parede, Center = new Point2(100, 100), Radius = 50, StartAngle = 0, EndAngle = Math.PI / 2 },
            new CircleEntity { Layer = parede, Center = new Point2(-50, 20), Radius = 12, OverrideColor = new ColorRgb(10, 200, 30) },
            new PolylineEntity { Layer = parede, IsClosed = true, Vertices = { new(new Point2(0, 200), 0), new(new Point2(100, 200), 0.5), new(new Point2(100, 300), 0) } },
            new TextEntity { Layer = cotas, Value = "SALA\nESTAR", Position = new Point2(40, 40), Height = 20, Rotation = 0.3 },
            new DimensionEntity { Layer = cotas, First = new Point2(0, 0), Second = new Point2(500, 0), LinePosition = new Point2(250, -60), Style = tique, TextHeight = 2.5 },
            new HatchEntity { Layer = parede, IsSolid = true, Loops = { new() { new(0, 0), new(50, 0), new(50, 50), new(0, 50) } } },
            porta,
        });
        // The layout's plot settings are overridden to plot the extents, and flagged as changed on
        // this layout, so the per-layout override must come back.
        var prancha = new Layout { Name = "Prancha 1", PaperWidth = 420, PaperHeight = 297, TabOrder = 1 };
        prancha.Plotagem = prancha.PlotagemEfetiva with { Area = PlotAreaKind.Extensao };
        prancha.PlotagemAlteradaAqui = true;
        prancha.Entities.Add(new ViewportEntity { Layer = cotas, Center = new Point2(210, 148), Width = 380, Height = 250, ViewCenter = new Point2(250, 100), ViewHeight = 400 });
        prancha.Entities.Add(new TextEntity { Layer = cotas, Value = "CARIMBO", Position = new Point2(300, 20), Height = 5 });
        doc.Layouts.Add(prancha);

        var gravado = Gravar(doc, cad, caminho);
        var lido = new DwgImporter().Import(caminho);

        // 10 entities were added: the 8 model entities plus the layout's viewport and text.
        Assert.Equal(10, gravado.Adicionadas);
        var d = lido.Document;
        Assert.Equal(8, d.ModelEntities.Count);
        // Every model entity read back carries a source handle listed in ImportedHandles. A later
        // save needs these to recognise entities that came from the file.
        Assert.Equal(8, lido.ImportedHandles.Count(h => d.ModelEntities.Any(e => e.SourceHandle == h)));
        var linha = Assert.Single(d.ModelEntities.OfType<LineEntity>());
        Assert.Equal((new Point2(0, 0), new Point2(500, 0), "PAREDE"), (linha.Start, linha.End, linha.Layer.Name));
        var arco = Assert.Single(d.ModelEntities.OfType<ArcEntity>());
        Assert.Equal(Math.PI / 2, arco.EndAngle, 9);
        var circulo = Assert.Single(d.ModelEntities.OfType<CircleEntity>());
        Assert.Equal((12.0, new ColorRgb(10, 200, 30)), (circulo.Radius, circulo.OverrideColor!.Value));
        // Only the polyline with three vertices is selected, and its second vertex keeps the 0.5
        // bulge.
        var poli = Assert.Single(d.ModelEntities.OfType<PolylineEntity>(), p => p.Vertices.Count == 3);
        Assert.True(poli.IsClosed);
        Assert.Equal(0.5, poli.Vertices[1].Bulge);
        var texto = Assert.Single(d.ModelEntities.OfType<TextEntity>());
        // The rotation is rounded to 9 places to absorb floating error from the file format.
        Assert.Equal(("SALA\nESTAR", 0.3), (texto.Value, Math.Round(texto.Rotation, 9)));
        var cota = Assert.Single(d.ModelEntities.OfType<DimensionEntity>());
        // The measurement 500 is the distance from (0,0) to (500,0). It is computed on reading,
        // not stored in the test.
        Assert.Equal((500.0, "TIQUE", ArrowStyle.Obliquo), (cota.Measurement, cota.Style.Name, cota.Arrow));
        Assert.Equal(4, Assert.Single(d.ModelEntities.OfType<HatchEntity>()).Loops[0].Count);
        var insercao = Assert.Single(d.ModelEntities.OfType<InsertEntity>());
        // The block comes back with both of its entities, the line and the attribute definition.
        Assert.Equal(("PORTA", "P1", 2), (insercao.Block.Name, insercao.AttributeValues["CODIGO"], insercao.Block.Entities.Count));
        Assert.Equal(Math.PI / 2, insercao.Rotation, 9);

        var camada = Assert.Single(d.Layers, c => c.Name == "PAREDE");
        Assert.Equal((new ColorRgb(255, 0, 0), true), (camada.Color, camada.IsLocked));
        Assert.Contains(d.Layers, c => c.Name == "COTAS" && c.Color == new ColorRgb(0, 128, 255));

        var folha = Assert.Single(d.Layouts);
        Assert.Equal(("Prancha 1", 420.0, 297.0), (folha.Name, folha.PaperWidth, folha.PaperHeight));
        Assert.Equal(PlotAreaKind.Extensao, folha.Plotagem!.Area);
        var janela = Assert.Single(folha.Viewports);
        Assert.Equal((new Point2(250, 100), 400.0), (janela.ViewCenter, janela.ViewHeight));
        Assert.Single(folha.Entities.OfType<TextEntity>(), t => t.Value == "CARIMBO");
    }

    [Fact]
    public void Salvar_de_novo_altera_remove_e_inclui_sem_duplicar()
    {
        // The first save writes two lines and a circle from scratch.
        string caminho = Caminho("obra.dxf");
        var (doc, cad) = DesenhoNovo(caminho);
        var camada = doc.Layers[0];
        doc.ModelEntities.Add(new LineEntity { Layer = camada, Start = new Point2(0, 0), End = new Point2(10, 0) });
        doc.ModelEntities.Add(new CircleEntity { Layer = camada, Center = new Point2(5, 5), Radius = 2 });
        doc.ModelEntities.Add(new LineEntity { Layer = camada, Start = new Point2(0, 10), End = new Point2(10, 10) });
        Gravar(doc, cad, caminho);

        var lido = new DwgImporter().Import(caminho);
        var d = lido.Document;
        // The first line moves up by 100, becoming (0,100)–(10,100). Grip 2 of the last line moves
        // to (20,10), which sets its end point. That gives the (Start.Y, End.X) pairs (100,10) and
        // (10,20) checked later.
        d.ModelEntities.OfType<LineEntity>().First().ApplyTransform(Transform2.Translation(0, 100));
        d.ModelEntities.OfType<LineEntity>().Last().MoveGrip(2, new Point2(20, 10));
        // One entity is removed from the file, two are added and a new layer is added. The same
        // handle set is reused for both saves below.
        d.ModelEntities.Remove(d.ModelEntities.OfType<CircleEntity>().Single());
        var ponto = new PointEntity { Layer = d.Layers[0], Position = new Point2(7, 7) };
        var chamada = new LeaderEntity { Layer = d.Layers[0], Points = { new(0, 0), new(50, 50) }, Text = "PILAR P1" };
        d.ModelEntities.AddRange([ponto, chamada]);
        d.Layers.Add(new Layer { Name = "ESTRUTURA" });

        var primeira = new DwgExporter().Save(d, lido.Source!, lido.ImportedHandles, caminho);
        // O ponto e a chamada gravados pelo salvar anterior são do arquivo: apagados, saem dele, a chamada com o seu texto.
        d.ModelEntities.RemoveAll(e => e == ponto || e == chamada);
        var segunda = new DwgExporter().Save(d, lido.Source!, lido.ImportedHandles, caminho);

        // The first save alters 2 entities, the two moved lines, and removes 1, the circle.
        Assert.Equal((3, 2, 1), (primeira.Adicionadas, primeira.Alteradas, primeira.Removidas));
        Assert.Equal((0, 0, 3), (segunda.Adicionadas, segunda.Alteradas, segunda.Removidas));
        var relidoDoc = new DwgImporter().Import(caminho).Document;
        var relido = relidoDoc.ModelEntities;
        Assert.Contains(relidoDoc.Layers, c => c.Name == "ESTRUTURA");
        // Only the two edited lines remain. The point, the leader and the circle are all gone from
        // the file.
        Assert.Equal(2, relido.Count);
        Assert.Empty(relido.OfType<PointEntity>());
        Assert.Empty(relido.OfType<CircleEntity>());
        Assert.Equal(new[] { (10.0, 20.0), (100.0, 10.0) }, relido.OfType<LineEntity>().Select(l => (l.Start.Y, l.End.X)).Order());
        // Distinct handles show that no entity was written twice across the two saves.
        Assert.Equal(relido.Count, relido.Select(e => e.SourceHandle).Distinct().Count());
    }

    [Fact]
    public void Salvar_que_falha_deixa_a_alteracao_para_o_salvar_seguinte_uma_vez_so()
    {
        string caminho = Caminho("obra.dxf");
        var (doc, cad) = DesenhoNovo(caminho);
        doc.ModelEntities.Add(new LineEntity { Layer = doc.Layers[0], Start = new Point2(0, 0), End = new Point2(10, 0) });
        Gravar(doc, cad, caminho);
        var lido = new DwgImporter().Import(caminho);
        // The line moves up by 1000, so a save that applies the change is easy to detect.
        lido.Document.ModelEntities[0].ApplyTransform(Transform2.Translation(0, 1000));

        // Saving into a folder that does not exist fails with an IOException.
        Assert.ThrowsAny<IOException>(() => new DwgExporter().Save(lido.Document, lido.Source!, lido.ImportedHandles, Caminho("falta/obra.dxf")));
        // The same document and handle set are saved again to the real path after the failure.
        new DwgExporter().Save(lido.Document, lido.Source!, lido.ImportedHandles, caminho);

        // Exactly one line comes back, at y=1000. The change from the failed save was applied
        // once, neither lost nor doubled.
        Assert.Equal(1000, Assert.Single(new DwgImporter().Import(caminho).Document.ModelEntities.OfType<LineEntity>()).Start.Y);
    }

    [Fact]
    public void Abrir_traz_os_blocos_nomeados_que_nada_insere_e_nao_as_referencias()
    {
        string caminho = Caminho("biblioteca.dxf");
        var (doc, cad) = DesenhoNovo(caminho);
        // These blocks are created directly in the ACadSharp document. PORTA holds one line and is
        // never inserted. VIZINHO is flagged as an external reference and points at no file.
        var porta = new ACadSharp.Tables.BlockRecord("PORTA");
        porta.Entities.Add(new ACadSharp.Entities.Line(new(0, 0, 0), new(0, 80, 0)));
        cad.BlockRecords.Add(porta);
        cad.BlockRecords.Add(new ACadSharp.Tables.BlockRecord("VIZINHO") { Flags = ACadSharp.Blocks.BlockTypeFlags.XRef });
        Gravar(doc, cad, caminho);

        var blocos = new DwgImporter().Import(caminho).Document.Blocks;

        // Only the named block is imported. The unused block is kept, and the external reference
        // is left out.
        Assert.Equal(["PORTA"], blocos.Keys);
        Assert.Single(blocos["PORTA"].Entities);
    }

    [Fact]
    public void Abrir_le_spline_e_texto_formatado_de_outro_programa()
    {
        string caminho = Caminho("outro.dxf");
        var (doc, cad) = DesenhoNovo(caminho);
        // Nós em unidades do desenho, como outros programas de CAD gravam.
        var spline = new ACadSharp.Entities.Spline { Degree = 3 };
        spline.Knots.AddRange([0, 0, 0, 0, 20000, 20000, 20000, 20000]);
        spline.ControlPoints.AddRange([new(0, 0, 0), new(5000, 8000, 0), new(15000, 8000, 0), new(20000, 0, 0)]);
        cad.Entities.Add(spline);
        // The MText carries inline paragraph formatting and a paragraph break.
        cad.Entities.Add(new ACadSharp.Entities.MText { Value = "{\\pxqc;PLANTA BAIXA}\\P\\pi-3,l3;1:50", Height = 250 });
        Gravar(doc, cad, caminho);

        var lidos = new DwgImporter().Import(caminho).Document.ModelEntities;

        // The spline comes back as a polyline. Its first vertex is the first control point, and
        // its last vertex is within 1e-6 of the last control point.
        var curva = Assert.Single(lidos.OfType<PolylineEntity>());
        Assert.Equal(new Point2(0, 0), curva.Vertices[0].Point);
        Assert.True(curva.Vertices[^1].Point.DistanceTo(new Point2(20000, 0)) < 1e-6);
        // The formatting codes are stripped, and the paragraph break becomes "\n".
        Assert.Equal("PLANTA BAIXA\n1:50", Assert.Single(lidos.OfType<TextEntity>()).Value);
    }

    [Fact]
    public void Limpar_tira_camada_e_bloco_sem_uso_e_guarda_os_usados()
    {
        // The layer USADA is used by an insert of the block USADO. The layer SOBRA and the block
        // SOBRA_B are used by nothing.
        var cad = new CadDocument();
        var usada = new ACadSharp.Tables.Layer("USADA");
        cad.Layers.Add(usada);
        cad.Layers.Add(new ACadSharp.Tables.Layer("SOBRA"));
        var usado = new ACadSharp.Tables.BlockRecord("USADO");
        var sobra = new ACadSharp.Tables.BlockRecord("SOBRA_B");
        cad.BlockRecords.Add(usado);
        cad.BlockRecords.Add(sobra);
        usado.Entities.Add(new ACadSharp.Entities.Line(new(0, 0, 0), new(1, 0, 0)));
        sobra.Entities.Add(new ACadSharp.Entities.Line(new(0, 0, 0), new(1, 0, 0)));
        cad.Entities.Add(new ACadSharp.Entities.Insert(usado) { Layer = usada });

        var relatorio = DwgPurge.Analisar(cad);
        Assert.Equal(["SOBRA_B"], relatorio.Blocos);
        Assert.Equal(["SOBRA"], relatorio.Camadas);
        // Applying the report removes 2 items, one block and one layer, and keeps the remaining
        // layers in their order.
        Assert.Equal(2, DwgPurge.Aplicar(cad, relatorio));
        Assert.Equal(["0", "USADA"], cad.Layers.Select(c => c.Name));
        Assert.True(cad.BlockRecords.TryGetValue("USADO", out _));
        Assert.False(cad.BlockRecords.TryGetValue("SOBRA_B", out _));
    }

    [Fact]
    public void Leitor_de_barras_le_os_tracos_por_camada_na_escala_do_desenho()
    {
        string caminho = Caminho("barras.dxf");
        var (doc, cad) = DesenhoNovo(caminho);
        // Declaring millimetres as the drawing unit makes the reader report 0.001 metres per unit.
        cad.Header.InsUnits = UnitsType.Millimeters;
        var banzo = Camada(doc, "BANZO", new ColorRgb(255, 255, 0));
        // The line on BANZO is 6000 units long. The closed polyline has four segments, one of them
        // curved by a 0.2 bulge. The circle is not a bar.
        doc.ModelEntities.Add(new LineEntity { Layer = banzo, Start = new Point2(0, 0), End = new Point2(6000, 0) });
        doc.ModelEntities.Add(new PolylineEntity { Layer = doc.Layers[0], IsClosed = true,
            Vertices = { new(new Point2(0, 0), 0), new(new Point2(1000, 0), 0.2), new(new Point2(1000, 1000), 0), new(new Point2(0, 1000), 0) } });
        doc.ModelEntities.Add(new CircleEntity { Layer = banzo, Center = new Point2(0, 0), Radius = 50 });
        Gravar(doc, cad, caminho);
        // Outros programas de CAD abrem o arquivo, e às vezes o meio dele, com pares de comentário 999.
        var linhas = File.ReadAllLines(caminho).ToList();
        // A 999 comment pair is inserted right after the ENTITIES marker, and another at the very
        // start of the file. The reader must skip both.
        linhas.InsertRange(linhas.IndexOf("ENTITIES") + 1, ["999", "barras do banzo"]);
        File.WriteAllLines(caminho, ["999", "outro programa de CAD", .. linhas]);

        var leitura = LeitorDeBarras.Ler(caminho);

        // There are 5 traces: 1 for the line and 4 for the closed polyline's segments. The bulged
        // segment counts as the 1 curved stretch, and the circle is recorded once under the
        // ignored kinds.
        Assert.Equal(5, leitura.Tracos.Count);
        // The BANZO line keeps its coordinates in drawing units (6000, not 6), while the metre
        // factor is reported separately.
        Assert.Equal(new TracoDoDesenho("BANZO", 0, 0, 0, 6000, 0, 0), leitura.Tracos.Single(t => t.Camada == "BANZO"));
        Assert.Equal((1, 0.001, KeyValuePair.Create("círculo", 1)), (leitura.TrechosCurvos, leitura.MetrosPorUnidade, leitura.Ignorados.Single()));
    }

    [Fact]
    public void Referencia_externa_carrega_e_a_que_falta_e_avisada()
    {
        // The referenced drawing is written first, so its file exists when the host drawing is
        // read.
        var (referencia, cadDaReferencia) = DesenhoNovo(Caminho("estrutura.dxf"));
        var pilar = Camada(referencia, "PILAR", new ColorRgb(0, 255, 0));
        referencia.ModelEntities.Add(new LineEntity { Layer = pilar, Start = new Point2(0, 0), End = new Point2(0, 300) });
        Gravar(referencia, cadDaReferencia, Caminho("estrutura.dxf"));

        string caminho = Caminho("arquitetura.dxf");
        var (doc, cad) = DesenhoNovo(caminho);
        // Two inserts point at external files, but only estrutura.dxf is ever written.
        foreach (var (nome, arquivo) in new[] { ("EST", "estrutura.dxf"), ("HIDRO", "hidraulica.dxf") })
            doc.ModelEntities.Add(new InsertEntity { Layer = doc.Layers[0], Block = new Block { Name = nome, ExternalReferencePath = arquivo } });
        Gravar(doc, cad, caminho);

        var lido = new DwgImporter().Import(caminho);

        // The missing reference is reported by its block name, HIDRO, not by its file name.
        Assert.Equal(["HIDRO"], lido.ReferenciasNaoEncontradas);
        var carregada = Assert.Single(lido.Document.Blocks["EST"].Entities);
        // A loaded entity's layer is prefixed with the block name and "|".
        Assert.Equal("EST|PILAR", carregada.Layer.Name);
        // The missing reference still exists as a block, just with no entities.
        Assert.Empty(lido.Document.Blocks["HIDRO"].Entities);
    }
}
