using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

/// <summary>
/// Converte uma <see cref="ModelView"/> em entidades de desenho 2D, em milímetros de papel,
/// a partir do ponto de inserção.
/// </summary>
/// <remarks>
/// Camadas oficiais do <see cref="LayerStandard"/>: FLEX-COTA (níveis), FLEX-TEXTO (título),
/// FLEX-HACHURA (hachuras das peças cortadas).
/// </remarks>
public static class ViewDrafter
{
    /// <summary>
    /// Line weight in paper millimetres, shared by cut outlines and the title rule so both read as
    /// the heaviest strokes on the sheet.
    /// </summary>
    private const double EspessuraDoCorte = 0.6; // mm — o que se corta mostra mais

    /// <summary>
    /// Returns entities only; layers are created in the document as a side effect through
    /// GarantirCamadaPorNome, so an empty view adds no layers at all.
    /// </summary>
    public static List<Entity> Desenhar(ModelView vista, Document documento, Point2 insercao,
        ViewOptions opcoes)
    {
        var saida = new List<Entity>();
        if (vista.Vazia)
        {
            return saida;
        }
        // One paper millimetre per drawing unit divided by m; with m = 0.05, a point 1 unit right
        // of the box minimum lands 20 mm right of the insertion point.
        double m = opcoes.MetrosPorUnidade;
        BoundingBox caixa = vista.Caixa;
        // The box minimum maps to the insertion point, so the drawing grows up and right from it.
        Point2 Papel(Point2 p) => new(
            insercao.X + (p.X - caixa.MinX) / m,
            insercao.Y + (p.Y - caixa.MinY) / m);

        // O visível: uma linha por aresta vista, na camada da ESPÉCIE que a emitiu — o
        // mobiliário na camada de mobiliário, o vidro junto com a esquadria.
        foreach (SegmentoVisivel seg in vista.Visiveis)
        {
            Layer camada = CamadaDe(documento, seg.Especie);
            saida.Add(new LineEntity
            {
                Layer = camada,
                Color = camada.Color,
                Start = Papel(seg.A),
                End = Papel(seg.B),
                // A identidade do elemento atravessa a projeção.
                OwnerElement = seg.Elemento == Guid.Empty ? null : seg.Elemento,
            });
        }

        // O que corta: o contorno forte na camada da espécie + uma hachura por baixo, na camada
        // de HACHURA.
        double escalaHachura = 0.03 / (3.175 * m);
        foreach (PecaCortada peca in vista.Cortes)
        {
            Layer camada = CamadaDe(documento, peca.Especie);
            // Projected once and reused by the outline and the hatch loop, so both share the same
            // vertices.
            List<Point2> papel = peca.Contorno.Select(Papel).ToList();
            var contorno = new PolylineEntity
            {
                Layer = camada,
                Color = camada.Color,
                IsClosed = true,
                LineWeightMm = EspessuraDoCorte,
                OwnerElement = peca.Elemento == Guid.Empty ? null : peca.Elemento,
            };
            foreach (Point2 v in papel)
            {
                contorno.Vertices.Add(new PolylineVertex(v));
            }
            saida.Add(contorno);

            // Only kinds with a pattern get a hatch, and the hatch layer is created only when a
            // hatch is actually drawn.
            if (opcoes.Hachurar && PadraoDe(peca.Especie) is { } padrao)
            {
                Layer camadaHachura = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-HACHURA");
                var hachura = new HatchEntity
                {
                    Layer = camadaHachura,
                    Color = camadaHachura.Color,
                    PatternName = padrao,
                    PatternScale = escalaHachura,
                    OwnerElement = contorno.OwnerElement,
                };
                hachura.Loops.Add(papel);
                saida.Add(hachura);
            }
        }

        // Level marks and title use the same box and mapping as the geometry, so they stay
        // registered with it.
        Niveis(vista, documento, opcoes, caixa, Papel, saida);
        Titulo(vista, documento, opcoes, caixa, insercao, saida);
        return saida;
    }

    private static void Niveis(ModelView vista, Document documento, ViewOptions opcoes,
        BoundingBox caixa, Func<Point2, Point2> papel, List<Entity> saida)
    {
        if (vista.Niveis.Count == 0)
        {
            return;
        }
        Layer camada = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-COTA");
        double m = opcoes.MetrosPorUnidade;
        double alturaDoTexto = opcoes.AlturaDoTextoM / m;
        // Text height and margin both come from AlturaDoTextoM / m; the line starts three margins
        // left of the box and ends one margin right.
        double margem = alturaDoTexto; // a margem acompanha a altura do texto, em milímetros de papel

        foreach (MarcaDeNivel nivel in vista.Niveis)
        {
            // Levels outside the box's vertical range, beyond a 1e-6 slack, are skipped rather
            // than clamped.
            if (nivel.Altura < caixa.MinY - 1e-6 || nivel.Altura > caixa.MaxY + 1e-6)
            {
                continue; // o nível passa longe daqui
            }
            Point2 esq = papel(new Point2(caixa.MinX, nivel.Altura));
            Point2 dir = papel(new Point2(caixa.MaxX, nivel.Altura));
            saida.Add(new LineEntity
            {
                Layer = camada,
                Color = camada.Color,
                Start = new Point2(esq.X - margem * 3, esq.Y),
                End = new Point2(dir.X + margem, dir.Y),
                LineTypeName = "TracoPonto",
            });
            saida.Add(new TextEntity
            {
                Layer = camada,
                Color = camada.Color,
                Value = nivel.Texto,
                Position = new Point2(esq.X - margem * 3, esq.Y + margem * 0.3),
                Height = alturaDoTexto,
            });
        }
    }

    private static void Titulo(ModelView vista, Document documento, ViewOptions opcoes,
        BoundingBox caixa, Point2 insercao, List<Entity> saida)
    {
        // An empty title draws neither the text nor the rule, and creates no FLEX-TEXTO layer.
        if (vista.Titulo.Length == 0)
        {
            return;
        }
        Layer camada = LayerStandard.GarantirCamadaPorNome(documento, "FLEX-TEXTO");
        double m = opcoes.MetrosPorUnidade;
        // With AlturaDoTextoM = 0.25 and m = 0.05 the title is 8 mm high, sitting 17.6 mm below
        // the insertion point, with the rule at 22.4 mm.
        double altura = opcoes.AlturaDoTextoM * 1.6 / m; // o título é o maior do papel

        saida.Add(new TextEntity
        {
            Layer = camada,
            Color = camada.Color,
            Value = vista.Titulo,
            Position = new Point2(insercao.X, insercao.Y - altura * 2.2),
            Height = altura,
        });
        // A linha que o separa do desenho, com a espessura do corte.
        saida.Add(new LineEntity
        {
            Layer = camada,
            Color = camada.Color,
            LineWeightMm = EspessuraDoCorte,
            Start = new Point2(insercao.X, insercao.Y - altura * 2.8),
            End = new Point2(insercao.X + caixa.Largura / m, insercao.Y - altura * 2.8),
        });
    }

    /// <summary>
    /// Leva cada espécie de face à camada oficial dela; o que não tem camada própria vai para
    /// FLEX-PAREDE.
    /// </summary>
    public static Layer CamadaDe(Document documento, FaceKind especie) =>
        LayerStandard.GarantirCamadaPorNome(documento, especie switch
        {
            FaceKind.Estrutura => "FLEX-ESTRUTURA",
            FaceKind.Esquadria or FaceKind.Vidro => "FLEX-ESQUADRIA",
            FaceKind.Piso => "FLEX-PISO",
            FaceKind.Cobertura => "FLEX-COBERTURA",
            FaceKind.Terreno => "FLEX-TERRENO",
            FaceKind.Mobiliario => "FLEX-MOBILIARIO",
            _ => "FLEX-PAREDE",
        });

    /// <summary>
    /// A null result means no hatch; Esquadria, Vidro and Mobiliario fall here.
    /// </summary>
    public static string? PadraoDe(FaceKind especie) => especie switch
    {
        FaceKind.Parede => "ANSI31",
        FaceKind.Estrutura => "AR-CONC",
        FaceKind.Piso or FaceKind.Cobertura => "ANSI31",
        FaceKind.Terreno => "EARTH",
        _ => null, // vidro e outros: só o contorno de 0.6 mm.
    };
}
