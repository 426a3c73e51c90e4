/*
 * Exercises the core outside the building model's editing: clash detection between networks and
 * structure, quantity takeoff from a model and from raw entities, room finding from lines, the
 * project tree, sheet building and plot fitting, reading a SINAPI price spreadsheet, IFC export
 * and KML reading. Each test builds its input in memory, or in a uniquely named temporary file
 * that a finally block deletes, and calls one static entry point. Several tests reuse
 * ModeloTests.Sala() as a ready model. Hand-built drawing entities all share the single layer
 * below, and no test changes it.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Compat;
using NordaVex.Core.Geo;
using NordaVex.Core.Geometry;
using NordaVex.Core.Ifc;
using NordaVex.Core.Model;
using NordaVex.Core.Navigation;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using Xunit;

namespace NordaVex.Tests.Core;

/// <summary>Compatibilização, quantitativo, ambientes, árvore do projeto, prancha e plotagem, IFC e KML.</summary>
public class ProjetoESaidaTests
{
    /// <summary>
    /// Hand-built entities only need some layer to belong to, so every test shares this one and
    /// none depends on its properties.
    /// </summary>
    private static readonly Layer Camada = new() { Name = "0" };

    [Fact]
    public void Compatibilizacao_acha_a_rede_que_atravessa_o_pilar_e_respeita_o_aceito()
    {
        // The pillar sits at x=500 on the x axis, so the pipe from (0,0) to (1000,0) runs straight
        // through it. The second pipe runs parallel at y=300, and the Single assertion shows it
        // produces no conflict.
        var modelo = new BuildingModel();
        var pilar = modelo.Acrescentar(new ColumnElement { Tipo = ElementTypeCatalog.PadraoDe(ElementKind.Pilar), Centro = new Point2(500, 0) });
        var tubo = new NetworkElement { Tipo = ElementTypeCatalog.Buscar("GAS-TUBO-CU22")! };
        tubo.Caminho.AddRange([new(0, 0), new(1000, 0)]);
        modelo.Acrescentar(tubo);
        var longe = new NetworkElement { Tipo = ElementTypeCatalog.Buscar("GAS-TUBO-CU22")! };
        longe.Caminho.AddRange([new(0, 300), new(1000, 300)]);
        modelo.Acrescentar(longe);

        // The conflict pairs the pipe as A and the pillar as B. The test depends on that order as
        // well as on the kind and severity.
        var conflito = Assert.Single(Compatibilizacao.Detectar(modelo, 0.01));
        Assert.Equal(TipoDeConflito.RedeNoPilar, conflito.Tipo);
        Assert.Equal((tubo.Id, pilar.Id), (conflito.A, conflito.B));
        Assert.True(conflito.Grave);
        Assert.Equal(EstadoDoConflito.Aberto, conflito.Estado);

        // Adding the conflict's key to ConflitosAceitos does not drop it from detection. The same
        // conflict is still listed, now marked accepted, which is why indexing [0] works.
        modelo.ConflitosAceitos.Add(conflito.Chave);
        Assert.Equal(EstadoDoConflito.Aceito, Compatibilizacao.Detectar(modelo, 0.01)[0].Estado);
    }

    [Fact]
    public void Furos_proximos_na_viga_ficam_abertos_quando_o_furo_e_aceito()
    {
        var modelo = new BuildingModel();
        // The beam runs from x=0 to x=600. Two pipes cross it vertically at x=200 and x=220, only
        // 20 units apart.
        modelo.Acrescentar(new BeamElement { Tipo = ElementTypeCatalog.Buscar("VIG-IL-12X30")!, Inicio = new(0, 0), Fim = new(600, 0) });
        foreach (var x in new[] { 200.0, 220.0 })
        {
            var tubo = new NetworkElement { Tipo = ElementTypeCatalog.Buscar("GAS-TUBO-CU22")! };
            tubo.Caminho.AddRange([new(x, -100), new(x, 100)]);
            modelo.Acrescentar(tubo);
        }

        // This accepts every conflict except the one whose description starts with "furos
        // próximos". The match uses that exact Portuguese prefix, so rewording the description
        // breaks the test.
        foreach (var furo in Compatibilizacao.Detectar(modelo, 0.01).Where(c => !c.Descricao.StartsWith("furos próximos")))
            modelo.ConflitosAceitos.Add(furo.Chave);
        // Accepting each hole on its own must not accept the proximity conflict between them. It
        // stays open.
        var proximos = Compatibilizacao.Detectar(modelo, 0.01).Single(c => c.Descricao.StartsWith("furos próximos"));
        Assert.Equal(EstadoDoConflito.Aberto, proximos.Estado);
    }

    [Fact]
    public void Quantitativo_do_modelo_e_do_desenho_em_metros()
    {
        // Taking off the Sala model in centimetres must give only positive quantities. At least
        // one item must be in square metres and carry a composition id.
        var itens = ModelTakeoff.Levantar(ModeloTests.Sala(), DrawingUnit.Centimetro);
        Assert.NotEmpty(itens);
        Assert.All(itens, i => Assert.True(i.Quantidade > 0));
        Assert.Contains(itens, i => i.Unidade == QuantityUnit.MetroQuadrado && i.ComposicaoId.Length > 0);

        var desenho = new List<Entity>
        {
            new LineEntity { Layer = Camada, Start = new Point2(0, 0), End = new Point2(300, 400) },
            new CircleEntity { Layer = Camada, Center = new Point2(0, 0), Radius = 100 },
        };
        // The line from (0,0) to (300,400) is 500 cm long, which is 5 m. The circle has a 100 cm
        // radius, which is 1 m, so its area is π m². The drawing takeoff must convert both to
        // metres.
        var linhas = QuantityTakeoff.Levantar(desenho, DrawingUnit.Centimetro);
        Assert.Equal(5, linhas.Single(i => i.Descricao == "Comprimento").Quantidade, 6);
        Assert.Equal(Math.PI, linhas.Single(i => i.Descricao == "Área").Quantidade, 6);
        // The CSV starts with a semicolon-separated header of these four columns.
        Assert.StartsWith("Grupo;Item;Unidade;Quantidade", QuantityTakeoff.ParaCsv(linhas));
    }

    [Fact]
    public void Verga_da_porta_soma_a_folga_de_apoio_dos_dois_lados()
    {
        var modelo = ModeloTests.Sala();
        var porta = ElementTypeCatalog.Buscar("POR-80")!;
        // A POR-80 door is placed at position 250 on the first wall of the model.
        modelo.Elementos.OfType<WallElement>().First().Vaos.Add(new OpeningElement { Tipo = porta, Posicao = 250 });

        // The lintel is found by its composition id "93197". Its length is the 0.8 m opening plus
        // the type's support allowance on each side. For example, an allowance of 0.2 m would give
        // 0.8 + 0.4 = 1.2 m.
        var verga = ModelTakeoff.Levantar(modelo, DrawingUnit.Centimetro).Single(i => i.ComposicaoId == "93197");
        Assert.Equal(0.8 + 2 * porta.FolgaDeApoioM, verga.Quantidade, 6);
    }

    [Fact]
    public void Ambiente_e_achado_pelo_clique_dentro_das_linhas()
    {
        var linhas = new List<Entity>();
        // The four corners form a 400 × 300 rectangle. The (i + 1) % 4 index joins the last corner
        // back to the first, closing the loop.
        Point2[] cantos = [new(0, 0), new(400, 0), new(400, 300), new(0, 300)];
        for (int i = 0; i < 4; i++)
            linhas.Add(new LineEntity { Layer = Camada, Start = cantos[i], End = cantos[(i + 1) % 4] });

        // A click at (200,150) falls inside the rectangle. The area is 400 × 300 = 120000 and the
        // perimeter is 2 × (400 + 300) = 1400.
        var sala = RoomFinder.Achar(new Point2(200, 150), linhas, 1000);
        Assert.NotNull(sala);
        Assert.Equal(120000, sala!.Area, 3);
        Assert.Equal(1400, sala.Perimetro, 3);
        Assert.True(sala.Contem(new Point2(10, 10)));
        Assert.Null(RoomFinder.Achar(new Point2(900, 900), linhas, 50)); // fora de tudo: nada fecha
    }

    [Fact]
    public void Ambiente_ao_lado_de_outro_e_achado_sozinho_com_as_linhas_no_sentido_horario()
    {
        // The outer rectangle is 800 × 300, and a shared line at x=400 splits it into two 400 ×
        // 300 rooms. The corners are listed up, across and down, in clockwise order.
        var linhas = new List<Entity> { new LineEntity { Layer = Camada, Start = new Point2(400, 0), End = new Point2(400, 300) } };
        Point2[] cantos = [new(0, 0), new(0, 300), new(800, 300), new(800, 0)];
        for (int i = 0; i < 4; i++)
            linhas.Add(new LineEntity { Layer = Camada, Start = cantos[i], End = cantos[(i + 1) % 4] });

        // The click at (600,150) is in the right-hand room. The area must be 120000, for that room
        // alone, not 240000 for the whole outline.
        Assert.Equal(120000, RoomFinder.Achar(new Point2(600, 150), linhas, 1000)!.Area, 3);
    }

    [Fact]
    public void Arvore_do_projeto_lista_pavimentos_3d_vistas_e_pranchas()
    {
        var doc = new Document();
        doc.Layouts.Add(new Layout { Name = "Prancha 01" });
        // The tree is built from Sala, a document with one layout, one generated view "CORTE A"
        // with empty bounds, and a focus that names the storey "Térreo".
        var arvore = ProjectTree.Montar(ModeloTests.Sala(), doc, [new ProjectTree.VistaGerada("CORTE A", BoundingBox.Vazia)],
            new ProjectTree.Foco(false, null, "Térreo"));

        // The first three top-level nodes come in this fixed order, and the fourth holds the
        // sheets.
        Assert.Equal(["Plantas", "3D", "Cortes e fachadas"], arvore.Take(3).Select(n => n.Rotulo));
        var terreo = Assert.Single(arvore[0].Filhos);
        // The only storey is flagged as current because the focus names it.
        Assert.True(terreo.Atual);
        Assert.Equal(ProjectNodeKind.TresDimensoes, arvore[1].Filhos[0].Especie);
        Assert.Equal("CORTE A", arvore[2].Filhos[0].Rotulo);
        Assert.Contains(arvore[3].Filhos, n => n.Especie == ProjectNodeKind.Prancha && n.Rotulo == "Prancha 01");

        // With no model, no document and no views, the plans branch holds a warning node instead
        // of storeys.
        var vazio = ProjectTree.Montar(null, null, [], new ProjectTree.Foco(false, null, null));
        Assert.Contains(vazio[0].Filhos, n => n.Especie == ProjectNodeKind.Aviso);
    }

    [Fact]
    public void Prancha_em_escala_com_carimbo_e_encaixe_na_folha()
    {
        // This builds an A3 sheet at 1:50 for a drawing in centimetres, placed at the origin, with
        // a title block.
        var prancha = SheetBuilder.Build(PaperSize.A3, 50, DrawingUnit.Centimetro, new Point2(0, 0), Camada,
            new TitleBlockData { Obra = "Casa Silva", Prancha = "01/03" });
        Assert.Equal(420 * 5, prancha.LarguraDesenho, 6); // 1:50 em centímetros: 5 unidades por mm
        Assert.Equal(297 * 5, prancha.AlturaDesenho, 6);
        Assert.NotEmpty(prancha.Entidades);
        // Exactly one insert refers to the sheet's title block. Its OBRA attribute carries the
        // value passed in TitleBlockData, and the block defines that tag.
        var carimbo = Assert.Single(prancha.Entidades.OfType<InsertEntity>(), i => i.Block == prancha.Carimbo);
        Assert.Equal("Casa Silva", carimbo.AttributeValues["OBRA"]);
        Assert.Contains(carimbo.AttributeDefinitions, a => a.Tag == "OBRA");

        // The area to plot spans 2000 × 1000 drawing units.
        var area = BoundingBox.Vazia;
        area.Incluir(new Point2(0, 0));
        area.Incluir(new Point2(2000, 1000));
        // With the default configuration, the 2000-unit width comes out at 400 mm, filling the
        // width left inside the margins.
        var encaixe = PlotPlacement.Calcular(new PlotConfiguration(), area, PlotScale.MilimetrosPorUnidade(DrawingUnit.Centimetro));
        Assert.Equal((420.0, 297.0), (encaixe.LarguraFolhaMm, encaixe.AlturaFolhaMm)); // mais larga que alta: paisagem
        Assert.Equal(400, encaixe.LarguraNoPapelMm, 6);                                 // 10 mm de margem de cada lado
        Assert.True(encaixe.Cabe);

        // Scale 20 with 10 mm per unit gives 2000 × 10 / 20 = 1000 mm. That is wider than the
        // sheet, so the placement reports that it does not fit.
        var grande = PlotPlacement.Calcular(new PlotConfiguration { Escala = 20 }, area, 10);
        Assert.Equal(1000, grande.LarguraNoPapelMm, 6);
        Assert.False(grande.Cabe);
        // 100 cm is 1000 mm, and at 1:50 that becomes 1000 / 50 = 20 mm on paper.
        Assert.Equal(20, PlotScale.MilimetrosNoPapel(100, DrawingUnit.Centimetro, 50));
        // A zero second argument is rejected with an exception rather than producing a factor.
        Assert.Throws<ArgumentOutOfRangeException>(() => PlotScale.Fator(DrawingUnit.Metro, 0, 1));
    }

    [Fact]
    public void Sinapi_usa_a_coluna_do_estado_e_sem_ela_avisa()
    {
        // Aba CSD com os preços de AC e AL; a linha do código traz "CUSTO" em cima de cada estado.
        var caminho = Path.Combine(Path.GetTempPath(), $"nordavex-{Guid.NewGuid():N}.xlsx");
        // This builds one cell holding an inline string, the form the reader must accept for text
        // cells.
        string Celula(string r, string v) => $"<c r=\"{r}\" t=\"inlineStr\"><is><t>{v}</t></is></c>";
        try
        {
            // The using block closes the archive before the reader opens the file, so every entry
            // is fully written by then.
            using (var zip = System.IO.Compression.ZipFile.Open(caminho, System.IO.Compression.ZipArchiveMode.Create))
            {
                // Each entry's writer is disposed before the next entry is created, so the entries
                // are written one at a time.
                void Gravar(string nome, string xml)
                {
                    using var w = new StreamWriter(zip.CreateEntry(nome).Open());
                    w.Write(xml);
                }
                Gravar("xl/workbook.xml", "<workbook><sheets><sheet name=\"CSD\"/></sheets></workbook>");
                // Row 1 puts the state codes AC and AL above columns D and E. Row 2 repeats the
                // "CUSTO (R$)" header under both. Row 3 holds code 87292, with numeric prices 500
                // for AC and 450 for AL.
                Gravar("xl/worksheets/sheet1.xml", "<worksheet><sheetData>"
                    + "<row r=\"1\">" + Celula("D1", "AC") + Celula("E1", "AL") + "</row>"
                    + "<row r=\"2\">" + Celula("A2", "CODIGO") + Celula("B2", "DESCRICAO") + Celula("C2", "UNIDADE")
                    + Celula("D2", "CUSTO (R$)") + Celula("E2", "CUSTO (R$)") + "</row>"
                    + "<row r=\"3\">" + Celula("A3", "87292") + Celula("B3", "Argamassa") + Celula("C3", "M3")
                    + "<c r=\"D3\"><v>500</v></c><c r=\"E3\"><v>450</v></c></row>"
                    + "</sheetData></worksheet>");
            }

            // Asking for AL selects column E, so item 87292 is priced at 450, not 500.
            Assert.Equal(450, BaseSinapi.Ler(caminho, "AL").Base!.Buscar("87292")!.Preco);
            // MS has no column in the sheet, so the reader returns no base and an error message
            // instead of throwing.
            var (semEstado, erro) = BaseSinapi.Ler(caminho, "MS");
            Assert.Null(semEstado);
            Assert.Equal("A planilha não tem a coluna do estado MS.", erro);
        }
        finally { File.Delete(caminho); }
    }

    [Fact]
    public void Ifc_grava_um_arquivo_step_com_as_paredes_e_o_pavimento()
    {
        var caminho = Path.Combine(Path.GetTempPath(), $"nordavex-{Guid.NewGuid():N}.ifc");
        try
        {
            // Exporting Sala must report 4 products and 1 storey, and the file must name the
            // project.
            var resultado = IfcExporter.Gravar(ModeloTests.Sala(), caminho, new IfcOptions { Projeto = "Casa Silva" });
            Assert.NotNull(resultado);
            Assert.Equal(4, resultado!.Produtos);
            Assert.Equal(1, resultado.Pavimentos);
            var texto = File.ReadAllText(caminho);
            // The output is checked as a STEP file: the standard header at the start and the
            // closing marker at the end.
            Assert.StartsWith("ISO-10303-21;", texto);
            Assert.Contains("IFCWALL", texto);
            Assert.Contains("IFCBUILDINGSTOREY", texto);
            Assert.Contains("'Casa Silva'", texto);
            Assert.EndsWith("END-ISO-10303-21;", texto.TrimEnd());
        }
        finally { File.Delete(caminho); }
    }

    [Fact]
    public void Kml_le_ponto_linha_e_poligono_e_projeta_em_metros()
    {
        // Coordinates are longitude, latitude and an optional altitude. The polygon's ring repeats
        // its first point to close.
        const string kml = """
            <kml xmlns="http://www.opengis.net/kml/2.2"><Document>
              <Placemark><name>Poste</name><Point><coordinates>-46.6,-23.5,0</coordinates></Point></Placemark>
              <Placemark><name>Divisa</name><LineString><coordinates>-46.6,-23.5 -46.599,-23.5</coordinates></LineString></Placemark>
              <Placemark><name>Lote</name><Polygon><outerBoundaryIs><LinearRing><coordinates>
                -46.6,-23.5 -46.599,-23.5 -46.599,-23.499 -46.6,-23.5</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
            </Document></kml>
            """;
        var feicoes = KmlReader.Ler(kml);
        // The features come back in file order, each typed by its geometry element.
        Assert.Equal([GeoFeatureKind.Ponto, GeoFeatureKind.Linha, GeoFeatureKind.Poligono], feicoes.Select(f => f.Especie));
        Assert.Equal("Lote", feicoes[2].Nome);
        // The second value in each coordinate tuple is read as latitude.
        Assert.Equal(-23.5, feicoes[0].Pontos[0].Latitude);

        // The projection is centred on the point feature, so distances are measured in metres from
        // it.
        var projecao = new GeoProjection(feicoes[0].Pontos[0]);
        var fim = projecao.EmMetros(feicoes[1].Pontos[1]);
        Assert.InRange(fim.X, 101, 103); // 0,001° de longitude a 23,5° S ≈ 102 m
        // Malformed XML yields an empty list rather than an exception.
        Assert.Empty(KmlReader.Ler("<kml><não fecha"));
    }
}
