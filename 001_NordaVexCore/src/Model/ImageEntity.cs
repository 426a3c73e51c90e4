using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Model;

/// <summary>
/// Raster placed in the drawing: Position is the outer corner of pixel (0,0), U and V are the world
/// step of one pixel along width and height, and PixelWidth/PixelHeight are the pixel counts.
/// </summary>
public sealed class ImageEntity : Entity
{
    public required ImageDefinition Definition { get; set; }
    public Point2 Position { get; set; }
    public Point2 U { get; set; } = new(1, 0);
    public Point2 V { get; set; } = new(0, 1);
    public double PixelWidth { get; set; } = 1;
    public double PixelHeight { get; set; } = 1;
    public bool ShowImage { get; set; } = true;
    public byte Brightness { get; set; } = 50;
    public byte Contrast { get; set; } = 50;
    public byte Fade { get; set; }
    public bool IsClipped { get; set; }
    public List<Point2> ClipBoundary { get; } = new();

    public double Largura => System.Math.Sqrt(U.X * U.X + U.Y * U.Y) * PixelWidth;
    public double Altura => System.Math.Sqrt(V.X * V.X + V.Y * V.Y) * PixelHeight;
    public Point2 LadoLargura => new(U.X * PixelWidth, U.Y * PixelWidth);
    public Point2 LadoAltura => new(V.X * PixelHeight, V.Y * PixelHeight);
    public Point2[] Cantos => new[]
    {
        Position,
        new Point2(Position.X + LadoLargura.X, Position.Y + LadoLargura.Y),
        new Point2(Position.X + LadoLargura.X + LadoAltura.X, Position.Y + LadoLargura.Y + LadoAltura.Y),
        new Point2(Position.X + LadoAltura.X, Position.Y + LadoAltura.Y)
    };
    public Point2 Centro => new((Cantos[0].X + Cantos[2].X) / 2, (Cantos[0].Y + Cantos[2].Y) / 2);

    public Point2 PixelParaMundo(Point2 pixel)
    {
        // Pixel centres sit on integers, so adding 0.5 moves from the pixel's centre to the far
        // edge measured from Position; pixel (0,0) maps to Position + (U+V)/2.
        var u = pixel.X + 0.5;
        var v = pixel.Y + 0.5;
        return new Point2(Position.X + U.X * u + V.X * v, Position.Y + U.Y * u + V.Y * v);
    }

    public Point2 MundoParaPixel(Point2 mundo)
    {
        var a = mundo.X - Position.X;
        var b = mundo.Y - Position.Y;
        // Solves Position + U·u + V·v = mundo by Cramer's rule; det is the signed area of one
        // pixel.
        var det = U.X * V.Y - U.Y * V.X;
        // Zero-size or collinear U and V have no inverse, so any world point maps to pixel (0,0)
        // instead of dividing by zero.
        if (System.Math.Abs(det) < 1e-18)
            return new Point2(0, 0);

        var u = (a * V.Y - b * V.X) / det;
        var v = (U.X * b - U.Y * a) / det;
        // Undoes the half-pixel shift of PixelParaMundo, so a round trip returns the same pixel.
        return new Point2(u - 0.5, v - 0.5);
    }

    public void DefinirRecorte(IEnumerable<Point2> pixels, bool ligado)
    {
        var ponto = pixels.ToArray();
        ClipBoundary.Clear();
        // Two points are read as opposite corners of a rectangle and three or more as a polygon;
        // fewer cannot enclose anything.
        if (ponto.Length >= 2)
        {
            ClipBoundary.AddRange(ponto);
        }
        else
        {
            // Recorte inválido desliga e volta a mostrar a imagem inteira,
            // em vez de sumir de repente.
            ClipBoundary.Add(new Point2(-0.5, -0.5));
            // Edges sit half a pixel outside the first and last pixel centres, so this rectangle
            // covers the whole image.
            ClipBoundary.Add(new Point2(PixelWidth - 0.5, PixelHeight - 0.5));
            ligado = false;
        }

        IsClipped = ligado;
        MarcarFormaAlterada();
    }

    public List<Point2> ContornoDoRecorte()
    {
        var saida = new List<Point2>();
        // A two-point boundary is expanded into four corners in order a, (b.X,a.Y), b, (a.X,b.Y)
        // so the outline closes like a polygon.
        if (ClipBoundary.Count == 2)
        {
            var a = ClipBoundary[0];
            var b = ClipBoundary[1];
            saida.Add(PixelParaMundo(a));
            saida.Add(PixelParaMundo(new Point2(b.X, a.Y)));
            saida.Add(PixelParaMundo(b));
            saida.Add(PixelParaMundo(new Point2(a.X, b.Y)));
            return saida;
        }

        foreach (var ponto in ClipBoundary)
            saida.Add(PixelParaMundo(ponto));

        return saida;
    }

    public override void ExpandBounds(ref BoundingBox box)
    {
        foreach (var canto in Cantos)
            box.Incluir(canto);
    }

    protected override void TransformCore(Transform2 t)
    {
        Position = t.Apply(Position);
        // Directions only, so a translation moves Position but leaves the pixel steps unchanged.
        U = t.ApplyDirection(U);
        V = t.ApplyDirection(V);
    }

    public override double DistanceTo(Point2 p)
    {
        // Só o contorno seleciona.
        // Clicar no meio de uma imagem grande não a apanha por engano.
        var cantos = Cantos;
        var melhor = double.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            // (i + 1) % 4 closes the loop with the edge from the last corner back to Cantos[0].
            var d = GeometryUtils.DistanceToSegment(p, cantos[i], cantos[(i + 1) % 4]);
            if (d < melhor)
                melhor = d;
        }

        return melhor;
    }

    public override IEnumerable<SnapPoint> GetSnapPoints()
    {
        var cantos = Cantos;
        foreach (var canto in cantos)
            yield return new SnapPoint(canto, SnapKind.Endpoint);

        for (int i = 0; i < 4; i++)
            yield return new SnapPoint(cantos[i].MidPoint(cantos[(i + 1) % 4]), SnapKind.Midpoint);

        yield return new SnapPoint(Position, SnapKind.Insertion);
    }

    // Os cantos esticam; o meio move.
    public override IEnumerable<GripPoint> GetGrips()
    {
        var cantos = Cantos;
        for (int i = 0; i < 4; i++)
            yield return new GripPoint(cantos[i], i, GripKind.Esticar);

        yield return new GripPoint(Centro, 4, GripKind.Mover);
    }

    // Ao arrastar um canto, o canto oposto fica parado e a imagem
    // cresce ou encolhe por igual nas duas direções.
    public override void MoveGrip(int indice, Point2 destino)
    {
        // Grips 0..3 are the corners and 4 is the centre; any other index is ignored.
        if (indice < 0 || indice > 4)
            return;

        if (indice == 4)
        {
            base.MoveGrip(indice, destino);
            return;
        }

        var cantos = Cantos;
        var ancora = cantos[(indice + 2) % 4];   // o oposto, que fica parado
        var arrastado = cantos[indice];

        // A proporção entre a distância até o destino e a distância até o
        // canto arrastado é o quanto toda a base cresceu ou encolheu.
        var antes = ancora.DistanceTo(arrastado);
        var depois = ancora.DistanceTo(destino);
        // A zero distance would give a ratio of zero or infinity and collapse the image, so the
        // drag is ignored.
        if (antes < 1e-12 || depois < 1e-12)
            return;

        // Uniform scaling keeps the aspect ratio: dragging a corner from 10 to 15 units away from
        // the anchor gives 1.5, and U and V both grow by 1.5.
        var proporcao = depois / antes;
        U = new Point2(U.X * proporcao, U.Y * proporcao);
        V = new Point2(V.X * proporcao, V.Y * proporcao);

        // A posição é o canto de origem; a âncora tem de voltar ao seu lugar.
        var sw = Cantos[(indice + 2) % 4];
        Position = new Point2(Position.X + (ancora.X - sw.X), Position.Y + (ancora.Y - sw.Y));
        MarcarFormaAlterada();
    }

    public override Entity CloneEntity()
    {
        var lugar = new ImageEntity
        {
            Layer = Layer, Definition = Definition, Position = Position,
            U = U, V = V, PixelWidth = PixelWidth, PixelHeight = PixelHeight,
            ShowImage = ShowImage, Brightness = Brightness, Contrast = Contrast,
            Fade = Fade, IsClipped = IsClipped
        };
        // Copies the points into the clone's own list so clipping one image does not change the
        // other.
        lugar.ClipBoundary.AddRange(ClipBoundary);
        return CopyBaseTo(lugar);
    }

    // Insere o raster com a largura pedida: o passo de cada pixel é a
    // largura dividida pelo número de pixels.
    public static ImageEntity Nova(ImageDefinition definicao, Layer camada, Point2 canto, double largura)
    {
        // A count of zero or less would make the step infinite, so 1 pixel is used instead.
        var pixelW = definicao.PixelWidth > 0 ? definicao.PixelWidth : 1;
        var pixelH = definicao.PixelHeight > 0 ? definicao.PixelHeight : 1;
        // The same step is used for V, so pixels are square: a 200-pixel-wide image inserted 50
        // units wide gives 0.25 per pixel both ways.
        var passo = largura / pixelW;

        var imagem = new ImageEntity
        {
            Layer = camada, Color = camada.Color, Definition = definicao,
            Position = canto, U = new Point2(passo, 0), V = new Point2(0, passo),
            PixelWidth = pixelW, PixelHeight = pixelH,
        };

        // PDF definitions get no default clip and start with an empty boundary.
        if (!definicao.IsPdf)
        {
            // O recorte padrão cobre a imagem inteira: os pixels têm o centro
            // nos inteiros, e as bordas ficam meio pixel para fora.
            imagem.ClipBoundary.Add(new Point2(-0.5, -0.5));
            imagem.ClipBoundary.Add(new Point2(pixelW - 0.5, pixelH - 0.5));
        }

        return imagem;
    }
}
