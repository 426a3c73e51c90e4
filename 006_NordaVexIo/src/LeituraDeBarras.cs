using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Types.Units;

namespace NordaVex.Io;

// Lê um DWG (ou DXF) de uma planta de barras e reduz o desenho a traços
// retos por camada: linhas e cada segmento de polilinha (2D, 3D e leve)
// viram um traço com as duas pontas em coordenadas do mundo. As demais
// entidades são contadas por tipo e ignoradas; os segmentos com bulge
// são contados como curvos. A escala vem do $INSUNITS do desenho.
public static class LeitorDeBarras
{
    /// <summary>
    /// Only a ".dxf" extension (any case) goes to the DXF reader; every other path is read as DWG.
    /// </summary>
    public static LeituraDeBarras Ler(string caminho) =>
        Ler(caminho switch
        {
            _ when caminho.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase) => DxfReader.Read(caminho, notification: null),
            _ => DwgReader.Read(caminho, notification: null)
        });

    public static LeituraDeBarras Ler(CadDocument doc)
    {
        var tracos = new List<TracoDoDesenho>();
        var ignorados = new Dictionary<string, int>();

        // Counts per label. For example, two circles and one arc give { "círculo": 2, "arco": 1 }.
        void Ignorar(string tipo) => ignorados[tipo] = ignorados.GetValueOrDefault(tipo) + 1;
        void Traco(string camada, CSMath.XYZ a, CSMath.XYZ b) => tracos.Add(new(camada, a.X, a.Y, a.Z, b.X, b.Y, b.Z));

        int curvos = 0;

        // Only top-level entities are read; INSERTs are counted, not exploded, so lines inside
        // blocks produce no strokes.
        foreach (var entidade in doc.Entities)
        {
            // An entity with no layer is filed under "0".
            var camada = entidade.Layer?.Name ?? "0";
            switch (entidade)
            {
                case Line l:
                    Traco(camada, l.StartPoint, l.EndPoint);
                    break;
                case LwPolyline lw:
                {
                    var vertices = lw.Vertices.ToList();
                    // A polyline with fewer than two vertices yields nothing.
                    if (vertices.Count < 2) break;
                    // A closed polyline gets one extra segment from the last vertex back to the
                    // first. Four vertices give 4 segments when closed and 3 when open.
                    int n = lw.IsClosed ? vertices.Count : vertices.Count - 1;
                    for (int i = 0; i < n; i++)
                    {
                        var a = vertices[i];
                        var b = vertices[(i + 1) % vertices.Count];
                        // A bulged segment is still emitted as its straight chord; it is only
                        // counted in curvos.
                        if (Math.Abs(a.Bulge) > 1e-9) curvos++;
                        // Os vértices estão no sistema da entidade (OCS),
                        // na elevação dela; leva as pontas para o mundo.
                        var p1 = DoSistemaDaEntidade(new(a.Location.X, a.Location.Y, lw.Elevation), lw.Normal);
                        var p2 = DoSistemaDaEntidade(new(b.Location.X, b.Location.Y, lw.Elevation), lw.Normal);
                        Traco(camada, p1, p2);
                    }
                    break;
                }
                case Polyline3D p3:
                {
                    // Os vértices já estão em coordenadas do mundo.
                    var verts = p3.Vertices.Select(v => v.Location).ToList();
                    // Closed and open polylines follow the same rule as the lightweight case
                    // above.
                    if (verts.Count < 2) break;
                    int n = p3.IsClosed ? verts.Count : verts.Count - 1;
                    for (int i = 0; i < n; i++)
                    {
                        Traco(camada, verts[i], verts[(i + 1) % verts.Count]);
                    }
                    break;
                }
                case Polyline2D p2:
                {
                    var verts = p2.Vertices.ToList();
                    if (verts.Count < 2) break;
                    int n = p2.IsClosed ? verts.Count : verts.Count - 1;
                    for (int i = 0; i < n; i++)
                    {
                        var a = verts[i];
                        var b = verts[(i + 1) % verts.Count];
                        // As in the lightweight case, the bulge is counted and the chord is kept.
                        if (Math.Abs(a.Bulge) > 1e-9) curvos++;
                        Traco(camada, DoSistemaDaEntidade(new(a.Location.X, a.Location.Y, p2.Elevation), p2.Normal), DoSistemaDaEntidade(new(b.Location.X, b.Location.Y, p2.Elevation), p2.Normal));
                    }
                    break;
                }
                case Insert:
                    Ignorar("bloco");
                    break;
                case Arc:
                    Ignorar("arco");
                    break;
                case Circle:
                    Ignorar("círculo");
                    break;
                case Dimension:
                    Ignorar("cota");
                    break;
                case TextEntity or MText:
                    Ignorar("texto");
                    break;
                default:
                    Ignorar("outro");
                    break;
            }
        }

        // Scale is null when $INSUNITS is not one of the mapped units, and the coordinates are
        // then left unscaled.
        return new(tracos, ignorados, TrechosCurvos: curvos, MetrosPorUnidade(doc));
    }

    // Converte um ponto do sistema da entidade (OCS) para o do mundo
    // (WCS) pelo algoritmo do eixo arbitrário: se a normal está quase
    // alinhada com Z, o eixo x sai de Y × normal; senão, de Z × normal.
    // Com a normal igual a +Z o ponto volta como está.
    public static CSMath.XYZ DoSistemaDaEntidade(CSMath.XYZ p, CSMath.XYZ normal)
    {
        double nn = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        // A zero-length normal cannot define a frame, so the point is returned unchanged.
        if (nn < 1e-12) return p;
        var n = new CSMath.XYZ(normal.X / nn, normal.Y / nn, normal.Z / nn);
        // An exact +Z normal skips the arithmetic and avoids rounding in the common case.
        if (Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12 && n.Z > 0) return p;
        // The 1/64 threshold picks Y as the helper axis when the normal is near Z, so the cross
        // product never collapses. For example, with normal (0,0,-1), x is (-1,0,0), y is (0,1,0),
        // and the point (2,3,5) maps to (-2,3,-5).
        var x = Math.Abs(n.X) < 1.0 / 64.0 && Math.Abs(n.Y) < 1.0 / 64.0
            ? Vetorial(new(0, 1, 0), n)
            : Vetorial(new(0, 0, 1), n);
        double xn = Math.Sqrt(x.X * x.X + x.Y * x.Y + x.Z * x.Z);
        // xn is nonzero here because the chosen helper axis is never parallel to n.
        x = new(x.X / xn, x.Y / xn, x.Z / xn);
        var y = Vetorial(n, x);
        return new(p.X * x.X + p.Y * y.X + p.Z * n.X,
                   p.X * x.Y + p.Y * y.Y + p.Z * n.Y,
                   p.X * x.Z + p.Y * y.Z + p.Z * n.Z);
    }

    private static CSMath.XYZ Vetorial(CSMath.XYZ a, CSMath.XYZ b) =>
        new(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

    // Quantos metros representa uma unidade do desenho, segundo o
    // $INSUNITS do arquivo; nulo quando a unidade não é conhecida.
    public static double? MetrosPorUnidade(CadDocument doc) => doc.Header.InsUnits switch
    {
        UnitsType.Millimeters => 0.001,
        UnitsType.Centimeters => 0.01,
        UnitsType.Decimeters => 0.1,
        UnitsType.Meters => 1.0,
        UnitsType.Inches => 0.0254,
        UnitsType.Feet => 0.3048,
        _ => null
    };
}

// Um traço reto do desenho, com a camada e as duas pontas em
// coordenadas do mundo.
public sealed record TracoDoDesenho(
    string Camada,
    double X1, double Y1, double Z1,
    double X2, double Y2, double Z2);

// Resultado da leitura: os traços, a contagem por tipo das entidades
// ignoradas, quantos segmentos curvos foram tratados como retos e a
// escala do desenho em metros por unidade.
public sealed record LeituraDeBarras(
    IReadOnlyList<TracoDoDesenho> Tracos,
    IReadOnlyDictionary<string, int> Ignorados,
    int TrechosCurvos,
    double? MetrosPorUnidade);
