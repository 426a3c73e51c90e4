using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Geometry3;

/// <summary>Uma letra da bússola já na tela, com a profundidade dela em relação ao olho.</summary>
public sealed record LetraDaBussola(string Rotulo, double X, double Y, bool Norte,
                                    double Profundidade);

/// <summary>O que um toque no cubo <b>faz</b> — e, para uma vista, em qual delas.</summary>
///
/// <param name="Vista">A vista pedida quando <paramref name="Acao"/> é <see cref="AcaoDoCubo.Vista"/>.</param>
public readonly record struct CliqueNoCubo(
    AcaoDoCubo Acao,
    Camera3.Vista? Vista = null);

/// <summary>
/// O cubo de orientação que vive num canto do desenho — escrito sem nenhuma dependência de
/// desenho, para que a geometria seja testável como o resto do núcleo.
/// </summary>
public static class CuboDeVistas
{
    /// <summary>Onde o anel da bússola assenta, em metades do cubo — fora da face, na aresta.</summary>
    public const double RaioDoAnel = 1.75;

    /// <summary>Projeta um ponto do espaço na tela à moda da <paramref name="c"/> (mesma <c>cx,cy</c> e <c>escala</c>), no plano dela.</summary>
    private static (double x, double y) NaTela(Camera3 c, Point3 p, double cx, double cy, double escala)
        => (cx + Point3.Escalar(p, c.Direita) * escala,
            cy - Point3.Escalar(p, c.Cima) * escala);

    /// <summary>Cada face do cubo, já em posição, do seu contorno na tela e de se, para o olho da <paramref name="c"/>, ela está virada para ele.</summary>
    ///
    /// <param name="cx">Centro do cubo na tela, em x.</param>
    /// <param name="cy">Centro do cubo na tela, em y (para baixo).</param>
    /// <param name="metade">Meia-aresta do cubo, na tela.</param>
    public static IReadOnlyList<FaceDoCubo> Faces(Camera3 c, double cx, double cy, double metade)
    {
        Point3 olho = c.DirecaoDoOlho;
        var lista = new List<FaceDoCubo>(6);

        foreach (var (vista, rotulo, centro, du, dv) in Definicao)
        {
            // Corners in this order walk the square's outline, which keeps the polygon simple for
            // the later point-in-polygon test.
            var quatro = new[] { (-1.0, -1.0), (1.0, -1.0), (1.0, 1.0), (-1.0, 1.0) };
            // Each corner is centre ± du ± dv, e.g. TOPO corner (-1,-1) is (-1,-1,1); the screen
            // scale is the half-edge, because the cube spans -1..1.
            var pontos = quatro.Select(k => NaTela(
                c,
                new Point3(centro.X + du.X * k.Item1 + dv.X * k.Item2,
                           centro.Y + du.Y * k.Item1 + dv.Y * k.Item2,
                           centro.Z + du.Z * k.Item1 + dv.Z * k.Item2),
                cx, cy, metade)).ToList();

            // Depth is the face centre projected on the eye direction; a face counts as visible
            // only above 1e-6, so a face seen exactly edge-on (depth 0) is never drawn or
            // clickable.
            double profundidade = Point3.Escalar(centro, olho);
            lista.Add(new FaceDoCubo(vista, rotulo, pontos,
                                     profundidade > 1e-6,
                                     profundidade));
        }

        return lista;
    }

    /// <summary>O anel da bússola no plano do chão, em <paramref name="segmentos"/> pontos já na tela.</summary>
    public static IReadOnlyList<(double x, double y)> Anel(Camera3 c, double cx, double cy,
                                                          double metade, int segmentos = 48)
    {
        var pontos = new List<(double x, double y)>(segmentos);
        for (int i = 0; i < segmentos; i++)
        {
            // The angle runs 0..2π with the end left out; the last point does not repeat the
            // first, so whoever draws it has to close the ring.
            double angulo = 2 * Math.PI * i / segmentos;
            // The ring lies in the z=0 plane with unit radius, scaled by RaioDoAnel on screen;
            // segmentos must be positive, and with 0 the list comes back empty.
            pontos.Add(NaTela(c, new Point3(Math.Cos(angulo), Math.Sin(angulo), 0),
                              cx, cy, metade * RaioDoAnel));
        }
        return pontos;
    }

    /// <summary>As quatro letras, em par: o rótulo e o eixo que ele nomeia, já reorientado para a tela.</summary>
    public static IReadOnlyList<LetraDaBussola> Letras(Camera3 c, double cx, double cy,
                                                       double metade)
    {
        Point3 olho = c.DirecaoDoOlho;
        double raio = metade * RaioDoAnel;

        var nomes = new (string rotulo, Point3 mapa)[]
        {
            ("N", new Point3(0, 1, 0)),
            ("L", new Point3(1, 0, 0)),
            ("S", new Point3(0, -1, 0)),
            ("O", new Point3(-1, 0, 0)),
        };

        return nomes.Select(p =>
        {
            var (tx, ty) = NaTela(c, p.mapa, cx, cy, raio);
            return new LetraDaBussola(
                p.rotulo, tx, ty,
                Norte: p.rotulo == "N",
                Profundidade: -Point3.Escalar(p.mapa, olho));
        }).ToList();
    }

    /// <summary>Onde cada botão fica, abaixo do cubo: giro à esquerda, à direita e a casa no meio.</summary>
    public static (double x, double y, double raio) Botao(AcaoDoCubo acao, double cx, double cy,
                                                          double metade)
    {
        // Buttons sit 2.5 half-edges below the centre, beyond the ring's 1.75, so they stay clear
        // of both cube and compass.
        double y = cy + metade * 2.5;
        double raio = metade * 0.34; // em metades do cubo: pequenos e separados do desenho.

        return acao switch
        {
            AcaoDoCubo.GirarEsquerda => (cx - metade * 1.0, y, raio),
            AcaoDoCubo.GirarDireita => (cx + metade * 1.0, y, raio),
            _ => (cx, y, raio),
        };
    }

    /// <summary>Se o ponto <c>(px,py)</c> cai dentro do polígono (contorno de uma face).</summary>
    private static bool Dentro(IReadOnlyList<(double x, double y)> poligono, double px, double py)
    {
        bool dentro = false;
        for (int i = 0, j = poligono.Count - 1; i < poligono.Count; j = i++)
        {
            var (xi, yi) = poligono[i];
            var (xj, yj) = poligono[j];
            // Even-odd rule: toggle once per edge the horizontal ray crosses. The strict
            // comparison on y skips horizontal edges, and the 1e-300 only keeps the division
            // finite.
            if ((yi > py) != (yj > py)
                && px < (xj - xi) * (py - yi) / (yj - yi + 1e-300) + xi)
                dentro = !dentro;
        }
        return dentro;
    }

    /// <summary>Interpreta um clique na área do cubo: um dos painéis, um botão de giro — ou nada.</summary>
    public static CliqueNoCubo Clicar(Camera3 c, double cx, double cy, double metade,
                                      double px, double py)
    {
        // With the default layout the three circles sit one half-edge apart with radius 0.34, so
        // they never overlap and the order decides nothing between them.
        foreach (var acao in new[] { AcaoDoCubo.GirarEsquerda, AcaoDoCubo.GirarDireita,
                                     AcaoDoCubo.Casa })
        {
            var (bx, by, raio) = Botao(acao, cx, cy, metade);
            // Buttons are tested before the faces, so a click that lands on both a button and a
            // face runs the button.
            if ((px - bx) * (px - bx) + (py - by) * (py - by) <= raio * raio)
                return new CliqueNoCubo(acao);
        }

        // Entre as faces que o clique acerta, a de frente vence — uma aresta nunca decide nada.
        var face = Faces(c, cx, cy, metade).Where(f => f.Visivel && Dentro(f.Pontos, px, py))
                                           .OrderByDescending(f => f.Peso).FirstOrDefault();
        return face is not null
            ? new CliqueNoCubo(AcaoDoCubo.Vista, face.Vista)
            : new CliqueNoCubo(AcaoDoCubo.Nenhuma);
    }

    /// <summary>Aplica o clique a uma câmera, e devolve se ele pediu alguma coisa.</summary>
    public static bool Aplicar(Camera3 c, CliqueNoCubo clique)
    {
        switch (clique.Acao)
        {
            // A Vista action with no view falls to default and returns false, the same as Nenhuma.
            case AcaoDoCubo.Vista when clique.Vista is { } v:
                c.PorEm(v);
                return true;
            case AcaoDoCubo.GirarEsquerda:
                // Left passes +1 and right -1; the direction of each step is whatever
                // GirarEmPassos gives the sign.
                c.GirarEmPassos(1);
                return true;
            case AcaoDoCubo.GirarDireita:
                c.GirarEmPassos(-1);
                return true;
            case AcaoDoCubo.Casa:
                // Home is always the isometric view.
                c.PorEm(Camera3.Vista.Isometrica);
                return true;
            default:
                return false;
        }
    }

    /// <summary>As seis faces: a vista, o rótulo, o centro e os dois eixos que abrem a face.</summary>
    private static readonly (Camera3.Vista vista, string rotulo, Point3 centro, Point3 du, Point3 dv)[] Definicao =
    {
        (Camera3.Vista.Topo, "TOPO", new Point3(0, 0, 1), new Point3(1, 0, 0), new Point3(0, 1, 0)),
        (Camera3.Vista.Base, "BASE", new Point3(0, 0, -1), new Point3(1, 0, 0), new Point3(0, 1, 0)),
        (Camera3.Vista.Frente, "FRENTE", new Point3(0, -1, 0), new Point3(1, 0, 0), new Point3(0, 0, 1)),
        (Camera3.Vista.Fundo, "FUNDO", new Point3(0, 1, 0), new Point3(1, 0, 0), new Point3(0, 0, 1)),
        (Camera3.Vista.Esquerda, "ESQ.", new Point3(-1, 0, 0), new Point3(0, 1, 0), new Point3(0, 0, 1)),
        (Camera3.Vista.Direita, "DIR.", new Point3(1, 0, 0), new Point3(0, 1, 0), new Point3(0, 0, 1)),
    };
}

/// <summary>Uma base ortonormal — as duas direções do quadro e o olho.</summary>
public readonly record struct ViewBasis(Point3 Direita, Point3 Cima, Point3 Frente)
{
    /// <summary>Monta uma base com esse olho, sendo <paramref name="cima"/> o que o quadro entende por cima.</summary>
    public static ViewBasis De(Point3 direcao, Point3 cima)
    {
        Point3 frente = direcao.Normalizado;
        Point3 up = cima.Normalizado;

        // Quando o olho corre ao longo do cima, a direita colapsa — e ela é refeita a partir
        // do eixo Y, ou, em último caso, vira o eixo X.
        Point3 direita = Point3.Vetorial(frente, up).Normalizado;
        // A cross product of parallel vectors is zero, and normalising it leaves a length near 0,
        // which is why the check sits here after normalising.
        if (direita.Comprimento < 1e-9)
        {
            // Fallback to Y; if the eye also runs along Y, the X axis is used, so the right is
            // never zero.
            direita = Point3.Vetorial(frente, new Point3(0, 1, 0)).Normalizado;
            if (direita.Comprimento < 1e-9)
                direita = new Point3(1, 0, 0);
        }
        // Rebuilding the up from right × front makes it orthogonal to both even when the given up
        // was tilted, so the basis stays orthonormal.
        Point3 quadroCima = Point3.Vetorial(direita, frente).Normalizado;

        return new ViewBasis(direita, quadroCima, frente);
    }

    /// <summary>A projeção ortogonal de um ponto no plano do quadro.</summary>
    public Point2 Plano(Point3 p) => new(Point3.Escalar(p, Direita), Point3.Escalar(p, Cima));

    /// <summary>A profundidade de um ponto — maior, mais perto do olho.</summary>
    public double Profundidade(Point3 p) => Point3.Escalar(p, Frente);
}

/// <summary>
/// Um segmento já no plano do desenho (nunca mais 3D), com o elemento de onde veio e a
/// espécie da face a que pertence.
/// </summary>
public sealed record SegmentoVisivel(Point2 A, Point2 B, Guid Elemento, FaceKind Especie);
