using System;
using System.Collections.Generic;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;

namespace NordaVex.Core.Model;

/// <summary>
/// Viewport (VIEWPORT) — a "janela" que mostra o desenho (model space) dentro
/// de um layout de papel, como as viewports do AutoCAD.
///
/// No layout de papel o desenho aparece numa área definida por um CENTRO
/// (em coordenadas de papel) e uma LARGURA/ALTURA. Arrastar o miolo da viewport
/// move esse centro, e arrastar os cantos redimensiona a área, mantendo a
/// ESCALA do desenho dentro dela (quantas unidades de papel cabem em cada
/// unidade de modelo).
///
/// É a altura da visão (<see cref="ViewHeight"/>) que decide o quanto do
/// model space se vê: quanto MENOR ela for, mais perto o desenho aparece
/// (escala maior); quanto MAIOR, mais longe (escala menor). Mover o centro da
/// visão (<see cref="ViewCenter"/>) desloca o que aparece dentro da viewport.
/// </summary>
public sealed class ViewportEntity : Entity
{
    /// <summary>Centro da viewport no papel (em coordenadas de prancha).</summary>
    public Point2 Center { get; set; }

    /// <summary>Largura da área de papel que a viewport ocupa.</summary>
    public double Width { get; set; } = 180;

    /// <summary>Altura da área de papel que a viewport ocupa.</summary>
    public double Height { get; set; } = 120;

    /// <summary>
    /// Centro da visão no model space: o ponto do desenho que fica no centro
    /// da viewport.
    /// </summary>
    public Point2 ViewCenter { get; set; }

    /// <summary>
    /// Altura da visão no model space (quantas unidades verticais do desenho
    /// são mostradas dentro da viewport). Quanto menor, mais "zoom" do desenho.
    /// </summary>
    public double ViewHeight { get; set; } = 1000.0;

    /// <summary>
    /// Ângulo de giro da visão no model space, em radianos,
    /// em torno de <see cref="ViewCenter"/> — a "view twist" da viewport.
    /// </summary>
    public double Giro { get; set; }

    /// <summary>
    /// Camadas CONGELADAS só nesta viewport — como no AutoCAD ("Congelar na
    /// janela atual"). Vazia é o padrão: nada congelado. Guardada pelos nomes
    /// das camadas, sem diferenciar maiúsculas.
    /// </summary>
    public HashSet<string> CamadasCongeladas { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Viewport ligada.</summary>
    public bool IsOn { get; set; } = true;

    /// <summary>Escala da visão em relação ao papel (>1 = ampliado).</summary>
    public double Escala => ViewHeight > 1e-12 ? Height / ViewHeight : 1.0;

    public double MinX => Center.X - Width / 2;
    public double MaxX => Center.X + Width / 2;
    public double MinY => Center.Y - Height / 2;
    public double MaxY => Center.Y + Height / 2;

    public Point2[] Cantos => new[]
    {
        new Point2(MinX, MinY), new Point2(MaxX, MinY),
        new Point2(MaxX, MaxY), new Point2(MinX, MaxY)
    };

    /// <summary>
    /// Converte um ponto do model space para a posição correspondente no papel
    /// (aplicando giro e escala).
    /// </summary>
    public Point2 ModeloParaPapel(Point2 p)
    {
        // Turns by minus the twist so the twisted view sits upright on paper; PapelParaModelo
        // turns back by +Giro.
        var (gx, gy) = Girar(p.X - ViewCenter.X, p.Y - ViewCenter.Y, -Giro);
        double x = Center.X + gx * Escala;
        double y = Center.Y + gy * Escala;
        return new Point2(x, y);
    }

    /// <summary>Converte um ponto do papel para o model space (inverso do anterior).</summary>
    public Point2 PapelParaModelo(Point2 p)
    {
        double e = Escala;
        // A zero scale has no inverse, so every paper point maps to the view centre.
        if (Math.Abs(e) < 1e-12) return ViewCenter;
        var (gx, gy) = Girar((p.X - Center.X) / e, (p.Y - Center.Y) / e, Giro);
        double x = ViewCenter.X + gx;
        double y = ViewCenter.Y + gy;
        return new Point2(x, y);
    }

    private static (double X, double Y) Girar(double x, double y, double angulo)
    {
        if (angulo == 0) return (x, y);
        var cos = Math.Cos(angulo);
        var sin = Math.Sin(angulo);
        return (x * cos - y * sin, x * sin + y * cos);
    }

    // O trecho do desenho que a janela mostra — o do quadro dela, girada
    // ou não —, em coordenadas de DESENHO.
    public BoundingBox TrechoDoModelo
    {
        get
        {
            var caixa = BoundingBox.Vazia;
            // With a twist the four corners land on a rotated quadrilateral, so the box encloses
            // all of them and can be larger than the viewport area.
            foreach (var canto in Cantos)
                caixa.Incluir(PapelParaModelo(canto));
            return caixa;
        }
    }

    /// <summary>
    /// Ajusta a escala para um valor "1:N".
    /// Define a altura da visão de modo que a escala resultante fique exatamente
    /// em 1:<paramref name="denominador"/>.
    /// <para>
    /// <paramref name="milimetrosPorUnidadeDePapel"/> é o MilimetrosPorUnidade do layout que contém esta
    /// janela.
    /// </para>
    /// </summary>
    public void DefinirEscala(DrawingUnit unidade, double denominador,
        double milimetrosPorUnidadeDePapel = 1)
    {
        if (denominador <= 0 || milimetrosPorUnidadeDePapel <= 0) return;

        // Unidades de papel por unidade de desenho para esta escala e o fator
        // do layout; a altura da visão é a altura da viewport dividida por isso.
        var milimetrosPorUnidadeDeDesenho = PlotScale.MilimetrosPorUnidade(unidade) / denominador;
        var unidadesDeDesenhoPorMilimetroDePapel
            = milimetrosPorUnidadeDeDesenho / milimetrosPorUnidadeDePapel;
        if (unidadesDeDesenhoPorMilimetroDePapel <= 1e-12) return; // escala degenerada

        ViewHeight = Height / unidadesDeDesenhoPorMilimetroDePapel;
        MarcarFormaAlterada();
    }

    /// <summary>
    /// Denominador da escala de impressão atual — o "N" de 1:N.
    /// <paramref name="milimetrosPorUnidadeDePapel"/> é o MilimetrosPorUnidade do layout deste viewport.
    /// </summary>
    public double DenominadorDaEscala(DrawingUnit unidade,
        double milimetrosPorUnidadeDePapel = 1)
    {
        var unidadesDeDesenhoPorMilimetroDePapel = Escala * milimetrosPorUnidadeDePapel;
        // Written negated so a NaN also returns 0 rather than a meaningless denominator.
        if (!(unidadesDeDesenhoPorMilimetroDePapel > 1e-12)) return 0;
        return PlotScale.MilimetrosPorUnidade(unidade) / unidadesDeDesenhoPorMilimetroDePapel;
    }

    /// <summary>Posiciona a visão no model space (centro e altura da janela).</summary>
    public void DefinirVista(Point2 centro, double alturaVista)
    {
        ViewCenter = centro;
        ViewHeight = alturaVista;
        MarcarFormaAlterada();
    }

    /// <summary>
    /// Define quais camadas ficam congeladas SÓ nesta janela.
    /// </summary>
    public void DefinirCamadasCongeladas(IEnumerable<string> nomes)
    {
        // Builds the new set first so a sequence that reads CamadasCongeladas itself is fully read
        // before Clear empties it.
        var conjunto = new HashSet<string>(nomes, StringComparer.OrdinalIgnoreCase);
        CamadasCongeladas.Clear();
        CamadasCongeladas.UnionWith(conjunto);
        MarcarFormaAlterada();
    }

    /// <summary>
    /// Enquadra a visão num trecho do model space (ZOOM EXTENTS), com 5% de
    /// folga e respeitando a proporção da viewport.
    /// </summary>
    public void Enquadrar(BoundingBox trecho)
    {
        if (!trecho.TemConteudo) return; // nada para enquadrar: deixa a visão como está

        ViewCenter = trecho.Centro;
        // The drawing height that would fill the viewport's width. The larger of the two heights
        // makes both dimensions fit, and 1.05 adds the 5% margin.
        double proporcao = Math.Max(trecho.Largura, 1e-9) * Height
            / Math.Max(Width, 1e-9); // altura que caberia aqui só pela largura
        ViewHeight = Math.Max(Math.Max(trecho.Altura, 1e-9), proporcao) * 1.05;
        MarcarFormaAlterada();
    }

    public override void ExpandBounds(ref BoundingBox box)
    {
        box.Incluir(new Point2(MinX, MinY));
        box.Incluir(new Point2(MaxX, MaxY));
    }

    protected override void TransformCore(Transform2 t)
    {
        Center = t.Apply(Center);
        // Takes one average factor because the viewport stays an upright rectangle, and scales
        // ViewHeight with it so Escala stays unchanged.
        var k = t.AverageScale;
        Width *= k;
        Height *= k;
        ViewHeight *= k;
        MarcarFormaAlterada();
    }

    public override double DistanceTo(Point2 p)
    {
        // A viewport seleciona pelo quadro do contorno, não pelo miolo dela.
        var c = Cantos;
        var d = double.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            var dist = GeometryUtils.DistanceToSegment(p, c[i], c[(i + 1) % 4]);
            if (dist < d) d = dist;
        }
        return d;
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        foreach (var c in Cantos)
            yield return new SnapPoint(c, SnapKind.Endpoint);
        yield return new SnapPoint(Center, SnapKind.Center);
    }

    public override IEnumerable<GripPoint> GetGrips()
    {
        // Quatro cantos (redimensionam): índice 0..3.
        var c = Cantos;
        for (int i = 0; i < 4; i++)
            yield return new GripPoint(c[i], i, GripKind.Esticar);

        // Centro (move a viewport inteira): índice 4.
        yield return new GripPoint(Center, 4, GripKind.Mover);
    }

    public override void MoveGrip(int indice, Point2 destino)
    {
        if (indice < 0 || indice > 4) return;

        // Centro: reaproveita o comportamento padrão (Entity.MoveGrip).
        if (indice == 4) { base.MoveGrip(indice, destino); return; }

        // Canto oposto ao arrastado fica fixo (se você pega o canto 0
        // [MinX,MinY], o canto 2 [MaxX,MaxY] é a âncora que nunca se move).
        var ancora = Cantos[(indice + 2) % 4];
        var ancoraModelo = PapelParaModelo(ancora);
        var escalaAtual = Escala;

        // Abs lets the drag cross the anchor; the rectangle is rebuilt from its corners, so the
        // grip indices can change after such a drag.
        double novaLargura = Math.Abs(destino.X - ancora.X);
        double novaAltura = Math.Abs(destino.Y - ancora.Y);

        // Evita tamanho degenerado.
        if (novaLargura < 1e-6 || novaAltura < 1e-6) return;

        Width = novaLargura;
        Height = novaAltura;
        Center = new Point2((ancora.X + destino.X) / 2, (ancora.Y + destino.Y) / 2);

        // Mantém a escala da visão: a altura da visão acompanha a nova altura,
        // então Escala = Height/ViewHeight segue igual.
        ViewHeight = escalaAtual > 1e-12 ? (Height / escalaAtual) : ViewHeight;

        // O canto fixo continua mostrando o mesmo ponto do modelo.
        var (dx, dy) = Girar((ancora.X - Center.X) / Escala, (ancora.Y - Center.Y) / Escala, Giro);
        ViewCenter = new Point2(ancoraModelo.X - dx, ancoraModelo.Y - dy);

        MarcarFormaAlterada();
    }

    /// <summary>
    /// The clone gets its own copy of the frozen-layer names, not a shared set.
    /// </summary>
    public override Entity CloneEntity() => CopyBaseTo(new ViewportEntity
    {
        Layer = Layer, Center = Center, Width = Width, Height = Height,
        ViewCenter = ViewCenter, ViewHeight = ViewHeight, IsOn = IsOn, Giro = Giro
    }.ComCamadasCongeladas(CamadasCongeladas));

    // Um método que devolve o próprio objeto, para o inicializador
    // acima não precisar de uma variável no caminho.
    private ViewportEntity ComCamadasCongeladas(IEnumerable<string> nomes)
    {
        CamadasCongeladas.UnionWith(nomes);
        return this;
    }
}
