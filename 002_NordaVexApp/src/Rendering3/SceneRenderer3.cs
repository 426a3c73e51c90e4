using NordaVex.Core.Geometry3;
using SkiaSharp;

namespace NordaVex.App.Rendering3;

/// <summary>
/// Desenha uma malha 3D vista pela câmera. Os vértices são projetados na tela; faces com algum vértice
/// atrás da câmera ficam de fora e, fora do modo arame, também as de costas para o olho (a menos que
/// tenham dois lados). As faces restantes são ordenadas da mais distante para a mais próxima (algoritmo
/// do pintor) e pintadas conforme o modo: sombreado com cor e luz, linha oculta com a cor do fundo,
/// arame só com as arestas.
/// </summary>
public static class SceneRenderer3
{
    /// <summary>
    /// Acima desse número de faces, no modo sombreado e durante um desenho rápido
    /// (<c>rapido</c> = verdadeiro), as arestas não são desenhadas.
    /// </summary>
    private const int LimiteDeArestasNaOrbita = 4000;

    /// <summary>
    /// Pinta a cena num canvas de <paramref name="larguraPx"/> por <paramref name="alturaPx"/>. As faces dos
    /// elementos em <paramref name="realce"/> saem destacadas; <paramref name="cor"/> pode dar a cor de uma
    /// face no modo sombreado e <paramref name="corDaArestaPedida"/> a cor das arestas.
    /// </summary>
    public static void Desenhar(SKCanvas canvas, Mesh3 malha, Camera3 camera, float larguraPx, float alturaPx, Modo3D modo, bool fundoClaro, bool rapido = false, IReadOnlySet<Guid>? realce = null, Func<Face3, SKColor?>? cor = null, SKColor? corDaArestaPedida = null, bool arestas = true)
    {
        // Nothing is drawn for an empty mesh or a canvas under two pixels on either side; the
        // projection is never prepared in those cases.
        if (malha.Faces.Count == 0 || larguraPx < 2 || alturaPx < 2)
        {
            return;
        }

        Camera3.Projecao projecao = camera.Preparar(larguraPx, alturaPx);
        Point3 olho = camera.Olho;

        // Every vertex is projected once up front and shared by all faces that index it, so face
        // indices must stay below the vertex count.
        PontoNaTela[] tela = new PontoNaTela[malha.Vertices.Count];
        for (int i = 0; i < tela.Length; i++)
        {
            tela[i] = projecao.Projetar(malha.Vertices[i]);
        }

        List<(Face3 Face, double ProfundidadeMedia, Point3 Normal)> faces = new(malha.Faces.Count);
        foreach (Face3 face in malha.Faces)
        {
            bool detras = false;
            foreach (int indice in face.Indices)
            {
                // A vertex with depth under 1e-6 is at or behind the eye; its screen coordinates
                // are not meaningful, so the whole face is dropped rather than clipped.
                if (tela[indice].Profundidade < 1e-6)
                {
                    detras = true;   // a camera encostou no objeto e tudo ficou atras dela
                    break;
                }
            }
            if (detras)
            {
                continue;
            }
            Point3 normal = malha.Normal(face);
            Point3 centro = malha.Centro(face);
            // Positive when the eye is on the side the normal points to, measured from the face
            // centre rather than a vertex.
            double voltada = Point3.Escalar(normal, olho - centro);
            // Wireframe keeps every face, including back faces, because edges behind the object
            // are still wanted; two-sided faces are kept in every mode.
            if (modo == Modo3D.Arame || face.DoisLados || voltada > 0)
            {
                if (voltada < 0)
                {
                    // Flipping keeps the lighting dot product positive for a back face seen from
                    // behind, so it is lit instead of falling to the ambient floor.
                    normal = -normal;   // face vista por trás: a normal passa a apontar para o olho
                }
                // The sort key is the camera-space depth of the centre only, so large or
                // intersecting faces can still overlap in the wrong order.
                faces.Add((face, projecao.ParaCamera(centro).Z, normal));
            }
        }

        // Distantes primeiro: as mais próximas são pintadas por último, por cima das outras.
        faces.Sort((a, b) => b.ProfundidadeMedia.CompareTo(a.ProfundidadeMedia));

        // Edges are skipped only when all three hold: shaded mode, a quick redraw, and more than
        // 4000 surviving faces; the other modes always keep their edges.
        bool desenharArestas = arestas && (modo != Modo3D.Sombreado || !rapido || faces.Count <= LimiteDeArestasNaOrbita);
        SKColor fundo = fundoClaro ? SKColors.White : new SKColor(26, 31, 46);
        SKColor aresta = corDaArestaPedida ?? (fundoClaro ? new SKColor(34, 38, 51) : new SKColor(216, 220, 230));

        using SKPaint preenchimento = new() { Style = SKPaintStyle.Fill, IsAntialias = true };
        using SKPaint contorno = new() { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true, Color = aresta };

        const double x = 0.7, y = 0.55;
        // The light comes from above, slightly to the left and from in front of the viewer, and is
        // tied to the camera axes so it moves with the view.
        Point3 direcao = camera.Cima * x - camera.Direita * 0.4 - camera.Frente * y;
        Point3 luz = direcao.Normalizado;

        foreach ((Face3 face, _, Point3 normal) in faces)
        {
            using SKPath caminho = Caminho(face, tela);
            byte transparencia = 255;

            if (modo == Modo3D.Sombreado)
            {
                bool realcado = realce?.Contains(face.Elemento) == true;
                // A highlighted face ignores the caller's colour callback and always takes the
                // fixed highlight colour.
                SKColor cheio = (realcado ? null : cor?.Invoke(face)) ?? CorDaFace(face.Especie, realcado);
                // The face alpha is carried over to its edges below, so translucent faces such as
                // glass do not get fully opaque outlines.
                transparencia = cheio.Alpha;
                preenchimento.Color = Iluminar(cheio, Point3.Escalar(normal, luz));
                canvas.DrawPath(caminho, preenchimento);
            }
            else if (modo == Modo3D.LinhaOculta)
            {
                // Hidden-line mode paints faces in the background colour so nearer faces cover the
                // edges behind them; the painter order does the hiding.
                preenchimento.Color = fundo;
                canvas.DrawPath(caminho, preenchimento);
            }

            if (desenharArestas)
            {
                // Highlighted edges take a fixed orange regardless of mode or the requested edge
                // colour.
                contorno.Color = realce?.Contains(face.Elemento) == true
                    ? new SKColor(232, 80, 10)
                    : transparencia == 255 ? aresta : aresta.WithAlpha(transparencia);
                canvas.DrawPath(caminho, contorno);
            }
        }
    }

    /// <summary>
    /// A mesma projecao do desenho, ao contrario: em que elemento o ponto tocado na tela aterrissaria,
    /// para um clique selecionar. Entre as faces que contem o ponto vence a de <i>menor</i> profundidade;
    /// faces com vertice atras da camera e faces de costas (sem dois lados) nao contam.
    /// </summary>
    public static Guid? ElementoEm(Mesh3 malha, Camera3 camera, float larguraPx, float alturaPx, double x, double y)
    {
        if (malha.Faces.Count == 0 || larguraPx < 2 || alturaPx < 2)
        {
            return null;
        }

        Camera3.Projecao projecao = camera.Preparar(larguraPx, alturaPx);
        Point3 olho = camera.Olho;

        PontoNaTela[] tela = new PontoNaTela[malha.Vertices.Count];
        for (int i = 0; i < tela.Length; i++)
        {
            tela[i] = projecao.Projetar(malha.Vertices[i]);
        }

        // Null is returned when no eligible face contains the point.
        Guid? maisProximo = null;
        double menorProfundidade = double.MaxValue;
        foreach (Face3 face in malha.Faces)
        {
            bool detras = false;
            foreach (int indice in face.Indices)
            {
                if (tela[indice].Profundidade < 1e-6)
                {
                    detras = true;
                    break;
                }
            }
            if (detras)
            {
                continue;
            }
            Point3 centro = malha.Centro(face);
            // Unlike drawing, the face mode does not matter here: back faces are never pickable,
            // even in wireframe.
            if (!face.DoisLados && Point3.Escalar(malha.Normal(face), olho - centro) <= 0)
                continue;   // a face de costas para o ponto de vista nao pode ser tocada
            double profundidade = projecao.ParaCamera(centro).Z;
            // Checking depth first skips the polygon test for faces already farther than the
            // current best; on equal depth the earlier face wins.
            if (profundidade >= menorProfundidade || !ContemNaTela(face, tela, x, y))
            {
                continue;
            }
            menorProfundidade = profundidade;
            maisProximo = face.Elemento;
        }

        return maisProximo;
    }

    /// <summary>
    /// O ponto tocado esta dentro do poligono da face no plano da tela (teste do raio: cada lado cruzado
    /// alterna dentro e fora).
    /// </summary>
    private static bool ContemNaTela(Face3 face, PontoNaTela[] tela, double x, double y)
    {
        bool dentro = false;
        int n = face.Indices.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            PontoNaTela pi = tela[face.Indices[i]];
            PontoNaTela pj = tela[face.Indices[j]];
            // The strict comparisons on Y mean an edge is counted only when it actually straddles
            // the horizontal line, so horizontal edges never divide by zero.
            if ((pi.Y > y) != (pj.Y > y) && x < (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X)
            {
                dentro = !dentro;
            }
        }
        return dentro;
    }

    private static SKPath Caminho(Face3 face, PontoNaTela[] tela)
    {
        SKPathBuilder builder = new();
        // Assumes at least one index; an empty face would throw here.
        builder.MoveTo((float)tela[face.Indices[0]].X, (float)tela[face.Indices[0]].Y);
        for (int i = 1; i < face.Indices.Length; i++)
        {
            builder.LineTo((float)tela[face.Indices[i]].X, (float)tela[face.Indices[i]].Y);
        }
        builder.Close();
        return builder.Detach();
    }

    private static SKColor CorDaFace(FaceKind especie, bool realcado) => realcado
        ? new SKColor(242, 138, 76)
        : especie switch
        {
            FaceKind.Parede => new SKColor(228, 221, 208),
            FaceKind.Cobertura => new SKColor(168, 168, 164),
            FaceKind.Estrutura => new SKColor(139, 94, 60),
            FaceKind.Vidro => new SKColor(156, 196, 216),
            FaceKind.Piso => new SKColor(201, 190, 172),
            FaceKind.Esquadria => new SKColor(176, 90, 58),
            FaceKind.Mobiliario => new SKColor(200, 169, 126),
            _ => new SKColor(154, 168, 134),
        };

    private static SKColor Iluminar(SKColor cor, double cosseno)
    {
        // An ambient floor of 0.42 keeps faces turned away from the light visible; e.g. a cosine
        // of 0.5 gives a factor of 0.71, so a red of 200 becomes 142.
        double fator = 0.42 + 0.58 * Math.Max(0, cosseno);
        return new SKColor(
            (byte)Math.Clamp(cor.Red * fator, 0, 255),
            (byte)Math.Clamp(cor.Green * fator, 0, 255),
            (byte)Math.Clamp(cor.Blue * fator, 0, 255),
            cor.Alpha);
    }
}
