/*
 * Builders for a shed, a truss, a stair, roof planes, a plan composed from a brief and a roof's
 * solid are checked against counts, heights and symmetry worked out from the inputs.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using Xunit;

namespace NordaVex.Tests.Core;

/// <summary>Galpão, tesoura, escada e telhado.</summary>
public class ObraTests
{
    [Fact]
    public void Galpao_monta_porticos_tesouras_e_a_locacao()
    {
        var modelo = new BuildingModel();
        var terreo = modelo.GarantirPavimento("Térreo");
        // 20 m with a frame every 5 m gives 4 bays and 5 frames. There is one truss per frame and
        // 10 columns, two per frame. 10 × 20 gives 200 m² of floor.
        var p = new GalpaoParametros { LarguraM = 10, ComprimentoM = 20, VaoEntrePorticosM = 5 };
        var feito = GalpaoBuilder.Montar(modelo, terreo, new Point2(0, 0), DrawingUnit.Centimetro, p);

        Assert.Equal(5, feito.Porticos);
        Assert.Equal(5, feito.Tesouras);
        Assert.Equal(10, feito.Pilares);
        Assert.Equal(5, modelo.Elementos.OfType<TrussElement>().Count());
        Assert.InRange(feito.AreaEmPlantaM2, 199.9, 200.1);
        Assert.True(feito.AreaDeCoberturaM2 > feito.AreaEmPlantaM2); // medida na inclinação

        var doc = new Document();
        var locacao = GalpaoBuilder.Locacao(doc, new Point2(0, 0), p, DrawingUnit.Centimetro, 20);
        Assert.NotEmpty(locacao);
        // Drawing the setting-out adds the FLEX-EIXO layer to the document.
        Assert.Contains(doc.Layers, l => l.Name == "FLEX-EIXO");
    }

    [Fact]
    public void Tesoura_de_duas_aguas_sobe_ate_a_cumeeira_e_e_simetrica()
    {
        var g = TrussBuilder.Gerar(new TrussParameters
        {
            Forma = FormaDaTesoura.Trapezoidal, Padrao = PadraoDeDiagonais.Howe, VaoM = 12, Aguas = 2,
            InclinacaoPercentual = 10, AlturaNoApoioM = 0.5, EspacamentoDosNosM = 1.5,
        });
        Assert.False(g.EhVazia);
        // The top must reach the same height AlturaMaxima gives for the same span, number of
        // slopes, pitch and height at the supports.
        Assert.Equal(TrussBuilder.AlturaMaxima(12, 2, 10, 0.5), g.MaxY, 3);
        Assert.Equal(12, g.MaxX - g.MinX, 3);
        Assert.Contains(g.Barras, b => b.Especie == EspecieDeBarra.BanzoSuperior);
        Assert.Contains(g.Barras, b => b.Especie == EspecieDeBarra.BanzoInferior);
        // For a point at x, its mirror is at MinX + MaxX − x, at the same height.
        foreach (var no in g.Nos) // cada nó tem o seu espelho do outro lado do vão
            Assert.Contains(g.Nos, o => Math.Abs(o.X - (g.MinX + g.MaxX - no.X)) < 1e-3 && Math.Abs(o.Y - no.Y) < 1e-3);

        // A 0.05 m span produces no truss.
        Assert.True(TrussBuilder.Gerar(new TrussParameters { VaoM = 0.05 }).EhVazia);
    }

    [Fact]
    public void Escada_divide_o_desnivel_em_espelhos_dentro_da_norma()
    {
        var escada = new StairElement
        {
            Tipo = ElementTypeCatalog.PadraoDe(ElementKind.Escada), Inicio = new Point2(0, 0), Fim = new Point2(450, 0), LarguraM = 1.2,
        };
        // A 2.8 m rise at 0.01 m per unit is split into 16 risers of 0.175 m each.
        var g = StairBuilder.Calcular(escada, 2.8, 0.01);
        Assert.Equal(16, g.Espelhos);
        Assert.Equal(2.8, g.Espelhos * g.EspelhoM, 6);
        Assert.InRange(g.EspelhoM, StairBuilder.EspelhoMinimoM, StairBuilder.EspelhoMaximoM);
        Assert.Equal(17, StairBuilder.EspelhosParaOdesnivel(3.0)); // 3,0/17 = 0,176 m
    }

    [Fact]
    public void Telhado_de_quatro_aguas_e_de_duas_aguas()
    {
        Point2[] quadrado = [new(0, 0), new(10, 0), new(10, 10), new(0, 10)];
        // Four 30 % planes on a 10 × 10 square meet over the centre, 5 m from each edge, at 5 ×
        // 0.30 = 1.5 m.
        Assert.Equal(4, RoofBuilder.Aguas(quadrado, [30, 30, 30, 30]).Count);
        Assert.Equal(1.5, RoofBuilder.Altura(quadrado, [30, 30, 30, 30], new Point2(5, 5)), 6);

        // Edges 1 and 3 at 0 % become gable ends, which leaves two planes at 30 %.
        var duas = RoofBuilder.Aguas(quadrado, [30, 0, 30, 0]);
        Assert.Equal(2, duas.Count);
        Assert.All(duas, a => Assert.Equal(30, a.InclinacaoPercentual));
        // With every slope at zero there are no planes at all.
        Assert.Empty(RoofBuilder.Aguas(quadrado, [0, 0, 0, 0]));
    }

    [Fact]
    public void Planta_do_pedido_abre_porta_em_cada_comodo_e_nao_sobrepoe_vaos()
    {
        var pedido = new PlanBrief();
        pedido.Comodos.AddRange([new("SALA", 40, RoomRole.Social), new("QUARTO", 20, RoomRole.Intimo), new("QUARTO", 20, RoomRole.Intimo)]);
        var planta = PlanComposer.Montar(pedido);
        // An empty Aviso means every room fitted.
        Assert.Equal("", planta.Aviso);
        Assert.Equal(3, planta.Portas); // uma por quarto e a da rua

        var saleta = new PlanBrief { LarguraM = 3, ProfundidadeM = 3 };
        saleta.Comodos.Add(new("SALA", 9, RoomRole.Social));
        // A single 3 × 3 m room, with every opening listed next to the wall it belongs to.
        var vaos = PlanComposer.Montar(saleta).Modelo.Elementos.OfType<WallElement>().SelectMany(p => p.Vaos.Select(v => (p, v))).ToList();
        // For each pair of openings on the same wall, the centre distance in cm times 0.01 must be
        // at least half the sum of their widths, so no two openings overlap.
        Assert.All(vaos, a => Assert.All(vaos.Where(b => b.p == a.p && b.v != a.v), b =>
            Assert.True(Math.Abs(a.v.Posicao - b.v.Posicao) * 0.01 >= (a.v.LarguraEfetivaM + b.v.LarguraEfetivaM) / 2)));
    }

    [Fact]
    public void Telhado_desenhado_no_sentido_horario_sobe_cada_agua_pela_sua_aresta()
    {
        var modelo = new BuildingModel();
        modelo.GarantirPavimento("Térreo", 0, 2.8);
        var telhado = new AreaElement { Tipo = ElementTypeCatalog.Buscar("COB-CER")! };
        // The corners go round clockwise. Edge 1 runs along x = 0 and edge 3 along x = 1000.
        telhado.Contorno.AddRange([new(0, 0), new(0, 1000), new(1000, 1000), new(1000, 0)]);
        // Only edges 1 and 3 slope, at 30 % and 60 %. The other two are gable ends.
        telhado.InclinacoesPorAresta.AddRange([30, 0, 60, 0]);
        modelo.Acrescentar(telhado);

        // As águas de 30 % e 60 % se encontram a 6,67 m da primeira aresta, 2 m acima do apoio.
        Assert.Equal(2.8 + 2.0, SolidBuilder.Gerar(modelo, new SolidOptions()).Caixa().MaxZ, 6);
    }
}
