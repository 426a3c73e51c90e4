/*
 * The building model is built from walls and saved to a file beside the drawing. A file from a
 * newer format version is rejected. The walls are drawn as a plan and cut into a section, and
 * drawing geometry is recognized as walls, columns and slabs. Sala gives these tests a 5 × 4 m
 * room in centimetres on a 2.8 m storey.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using Xunit;

namespace NordaVex.Tests.Core;

/// <summary>O modelo da edificação: o arquivo, a planta e o corte que saem das paredes.</summary>
public class ModeloTests
{
    /// <summary>Uma sala de 5 × 4 m, em centímetros, no pavimento térreo.</summary>
    internal static BuildingModel Sala()
    {
        var modelo = new BuildingModel();
        // The 2.8 here is what the section later labels as +2,80.
        modelo.GarantirPavimento("Térreo", 0, 2.8);
        var tipo = ElementTypeCatalog.PadraoDe(ElementKind.Parede);
        Point2[] cantos = [new(0, 0), new(500, 0), new(500, 400), new(0, 400)];
        for (int i = 0; i < 4; i++)
            modelo.Acrescentar(new WallElement { Tipo = tipo, Inicio = cantos[i], Fim = cantos[(i + 1) % 4], AlturaM = 2.8 });
        return modelo;
    }

    [Fact]
    public void Modelo_grava_e_le_de_volta_pelo_arquivo_ao_lado_do_desenho()
    {
        // A fresh temporary folder, deleted in the finally block even when an assert fails.
        var pasta = Directory.CreateTempSubdirectory("nordavex-modelo").FullName;
        try
        {
            var desenho = Path.Combine(pasta, "casa.dwg");
            var modelo = Sala();
            // Gravar returns false and gives an error message, which becomes the assert message.
            Assert.True(ModelStore.Gravar(modelo, desenho, DrawingUnit.Centimetro, out var erro), erro);
            // The model file takes the drawing's name with ModelStore.Extensao in place of .dwg,
            // in the same folder.
            Assert.True(File.Exists(Path.Combine(pasta, "casa" + ModelStore.Extensao)));

            // Ler is given the drawing's path, not the model file's, and finds the file beside it.
            var lido = ModelStore.Ler(desenho, out var aviso);
            Assert.Null(aviso);
            Assert.Equal(DrawingUnit.Centimetro, ModelStore.LerUnidade(desenho));
            var paredes = lido.Elementos.OfType<WallElement>().ToList();
            Assert.Equal(4, paredes.Count);
            // The ids come back unchanged and in the same order.
            Assert.Equal(modelo.Elementos.Select(e => e.Id), paredes.Select(p => p.Id));
            Assert.Equal(new Point2(500, 400), paredes[2].Inicio);
            Assert.Equal("Térreo", lido.PavimentoDe(paredes[0])!.Nome);
        }
        finally { Directory.Delete(pasta, true); }
    }

    [Fact]
    public void Arquivo_de_versao_futura_e_recusado_com_a_versao_no_erro()
    {
        // This relies on the saved text containing "versao": 1 with exactly this spacing. If it
        // doesn't, nothing is replaced and no exception is thrown.
        var json = ModelStore.ParaJson(Sala()).Replace("\"versao\": 1", "\"versao\": 99");
        var erro = Assert.Throws<ModelStore.ModeloDeVersaoFuturaException>(() => ModelStore.DeJson(json));
        Assert.Equal(99, erro.Versao);
        Assert.Equal(ModelStore.VersaoAtual, erro.Suportada);
    }

    [Fact]
    public void Paredes_viram_planta_e_corte()
    {
        var modelo = Sala();
        var doc = new Document();
        var planta = PlanGenerator.Gerar(modelo, modelo.Pavimentos[0], doc, new PlanOptions());
        // Quatro paredes de 14 cm: duas faces cada, a 7 cm dos eixos; por fora, 500 + 14.
        Assert.Equal(8, planta.OfType<LineEntity>().Count(l => l.Layer.Name == "FLEX-PAREDE"));
        var caixa = BoundingBox.Vazia;
        foreach (var e in planta) e.ExpandBounds(ref caixa);
        // 500 between wall axes, plus 7 on each side, gives 514.
        Assert.Equal(514, caixa.Largura, 6);

        var opcoes = new ViewOptions();
        var corte = SectionBuilder.Corte(modelo, new Point2(250, -100), new Point2(250, 500), new Point2(600, 200), "CORTE A", opcoes);
        // A linha x = 250 corta as paredes de y = 0 e y = 400: duas peças de 14 × 280 cm.
        Assert.Equal(2, corte.Cortes.Count);
        // The section is drawn into the document with (0, 2000) as its origin.
        var desenho = ViewDrafter.Desenhar(corte, doc, new Point2(0, 2000), opcoes);
        var pecas = desenho.OfType<PolylineEntity>().Select(p =>
        {
            var c = BoundingBox.Vazia;
            p.ExpandBounds(ref c);
            // Rounding to 6 places keeps floating-point noise out of the tuple comparison.
            return (Math.Round(c.Largura, 6), Math.Round(c.Altura, 6));
        });
        Assert.Equal([(14.0, 280.0), (14.0, 280.0)], pecas);
        // Level marks at the floor and at the 2.8 m height, then the title.
        Assert.Equal(["±0,00", "+2,80", "CORTE A"], desenho.OfType<TextEntity>().Select(t => t.Value));
    }

    [Fact]
    public void Modelar_transforma_linhas_duplas_retangulo_pequeno_e_contorno_em_parede_pilar_e_laje()
    {
        var camada = new Layer { Name = "0" };
        PolylineEntity Fechada(params Point2[] p)
        {
            var pl = new PolylineEntity { Layer = camada, IsClosed = true };
            pl.Vertices.AddRange(p.Select(x => new PolylineVertex(x)));
            return pl;
        }
        var face1 = new LineEntity { Layer = camada, Start = new Point2(0, 0), End = new Point2(500, 0) };
        var face2 = new LineEntity { Layer = camada, Start = new Point2(0, 20), End = new Point2(500, 20) };
        var pilar = Fechada(new(600, 0), new(620, 0), new(620, 40), new(600, 40));
        var laje = Fechada(new(0, 100), new(500, 100), new(500, 500), new(0, 500));
        var circulo = new CircleEntity { Layer = camada, Center = new Point2(0, 0), Radius = 10 };
        var opcoes = new OpcoesDeReconhecimento
        {
            TipoDeParede = ElementTypeCatalog.PadraoDe(ElementKind.Parede),
            TipoDePilar = ElementTypeCatalog.PadraoDe(ElementKind.Pilar),
            TipoDeArea = ElementTypeCatalog.PadraoDe(ElementKind.Laje),
            MetrosPorUnidade = 0.01,
        };

        // The faces are 20 units apart, which at 0.01 m per unit gives a 0.20 m wall on the middle
        // line y = 10. The 20 × 40 rectangle becomes a 0.20 × 0.40 m column centred at (610, 20).
        // The large outline becomes a slab.
        var r = GeometryToModel.Reconhecer([face1, face2, pilar, laje, circulo], opcoes);
        var parede = Assert.Single(r.Elementos.OfType<WallElement>());
        Assert.Equal(new Point2(0, 10), parede.Inicio);
        Assert.Equal(new Point2(500, 10), parede.Fim);
        Assert.Equal(0.20, parede.Tipo.EspessuraM, 6);
        var col = Assert.Single(r.Elementos.OfType<ColumnElement>());
        Assert.Equal(new Point2(610, 20), col.Centro);
        Assert.Equal((0.20, 0.40), (Math.Round(col.Tipo.EspessuraM, 6), Math.Round(col.Tipo.LarguraM, 6)));
        Assert.Single(r.Elementos.OfType<AreaElement>());
        Assert.Equal([circulo], r.NaoReconhecidas);
        // The two faces, the column outline and the slab outline are consumed. The circle is not.
        Assert.Equal(4, r.Consumidas.Count);

        // Forçado a laje, a linha solta não vira nada.
        var soLaje = GeometryToModel.Reconhecer([face1, pilar], new OpcoesDeReconhecimento
        {
            TipoDeParede = opcoes.TipoDeParede, TipoDePilar = opcoes.TipoDePilar, TipoDeArea = opcoes.TipoDeArea,
            MetrosPorUnidade = 0.01, Modo = ModoDeReconhecimento.Area,
        });
        // In Area mode the column rectangle becomes an area too, and the single line is left
        // unrecognized.
        Assert.IsType<AreaElement>(Assert.Single(soLaje.Elementos));
        Assert.Equal([face1], soLaje.NaoReconhecidas);
    }
}
