using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;

namespace NordaVex.Core.Building;

/// <summary>
/// Refaz uma <see cref="ViewRecipe"/>.
///
/// <para>Gera o corte, a elevação ou a axonometria da casa a partir do <b>mesmo</b> sólido de
/// <see cref="SolidBuilder"/>. No corte, esse sólido é cortado pelo plano que a receita
/// descreve.</para>
/// </summary>
public static class SectionBuilder
{
    /// <summary>
    /// Reabre a receita escolhendo o construtor pela <b>espécie</b> gravada nela.
    /// <para>A profundidade é a da receita. As opções de <b>representação</b> (unidade,
    /// esquadrias, hachura e altura do texto) são as da chamada (<paramref name="opcoes"/>).</para>
    /// </summary>
    public static ModelView Refazer(BuildingModel modelo, ViewRecipe receita, ViewOptions opcoes)
    {
        // Only the depth comes from the recipe; unit, frames, hatching and text height follow the
        // caller, so the same recipe can be redrawn with other representation options.
        var opcoesDaReceita = new ViewOptions
        {
            Unidade = opcoes.Unidade,
            ProfundidadeM = receita.ProfundidadeM,
            ComEsquadrias = opcoes.ComEsquadrias,
            Hachurar = opcoes.Hachurar,
            AlturaDoTextoM = opcoes.AlturaDoTextoM,
        };

        // An unknown kind gives an empty view with the recipe's title rather than throwing.
        return receita.Especie switch
        {
            ViewKind.Corte => Corte(modelo, receita.De, receita.Ate, receita.LadoQueSeVe, receita.Titulo, opcoesDaReceita),
            ViewKind.Elevacao => Elevacao(modelo, receita.Direcao, receita.Titulo, opcoesDaReceita),
            ViewKind.Isometrica => Isometrica(modelo, receita.Titulo, opcoesDaReceita),
            _ => Vazia(receita.Especie, receita.Titulo),
        };
    }

    /// <summary>
    /// Um corte: recorta a casa <b>pela linha</b> de <paramref name="de"/> a <paramref name="ate"/>.
    ///
    /// <para>O plano de corte é vertical e contém a linha. A sua normal fica virada para o lado
    /// de <paramref name="ladoQueSeVe"/>. Uma linha de comprimento nulo dá uma vista vazia.</para>
    ///
    /// <para>O plano fica <b>em metros</b>, como cada peça do modelo.</para>
    ///
    /// <para>Ao corte acrescenta-se o perfil do terreno ao longo da linha.</para>
    /// </summary>
    public static ModelView Corte(BuildingModel modelo, Point2 de, Point2 ate, Point2 ladoQueSeVe,
        string titulo, ViewOptions opcoes)
    {
        // The line is given in drawing units, but the model pieces are in metres; the factor
        // converts the plane origin and the terrain points.
        double m = opcoes.MetrosPorUnidade;

        double dx = ate.X - de.X;
        double dy = ate.Y - de.Y;
        double comprimento = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length line has no direction, and the normal below would divide by zero.
        if (comprimento < 1e-9)
        {
            return Vazia(ViewKind.Corte, titulo);
        }

        // A normal à esquerda do sentido da linha, virada, se preciso, para o lado que se vê.
        var normal = new Point2(-dy / comprimento, dx / comprimento);
        // The sign of the dot product tells which side of the line the visible point lies on; a
        // point exactly on the line keeps the left normal.
        if ((ladoQueSeVe.X - de.X) * normal.X + (ladoQueSeVe.Y - de.Y) * normal.Y < 0)
        {
            normal = new Point2(-normal.X, -normal.Y);
        }

        // O plano de corte: vertical, com a origem no início da linha, em metros.
        var frente = new Point3(normal.X, normal.Y, 0d);
        // The plane origin sits at height 0; the plane is vertical, so only its horizontal
        // position matters.
        var origem = new Point3(de.X * m, de.Y * m, 0d);

        var vista = Montar(modelo, ViewBasis.De(frente, Point3.ParaCima),
            planoEm: origem, ViewKind.Corte, titulo, opcoes);

        // The terrain profile is added after assembly, so it is not capped, not hidden-line tested
        // and not counted toward the wireframe limit.
        AcrescentarLinhaDeTerra(modelo, vista, de, ate, m);
        return vista;
    }

    /// <summary>
    /// Acrescenta, como segmentos visíveis, o perfil de cada terreno do modelo ao longo da
    /// linha do corte.
    /// <para>Só entram os trechos cujo ponto médio tem cota na superfície do terreno. A cota
    /// de cada ponto soma-se à do pavimento do terreno.</para>
    /// </summary>
    private static void AcrescentarLinhaDeTerra(BuildingModel modelo, ModelView vista, Point2 de, Point2 ate, double m)
    {
        foreach (var terreno in modelo.Elementos.OfType<TerrainElement>())
        {
            // Names are matched ignoring case; a terrain whose floor is not found sits at height
            // 0.
            var piso = modelo.Pavimentos.FirstOrDefault(p =>
                string.Equals(p.Nome, terreno.Pavimento, StringComparison.OrdinalIgnoreCase));
            // Assigned only after the profile check; the local function Ponto reads it, so it must
            // be set before any point is built.
            double comprimento;
            double zBase = piso?.CotaM ?? 0;

            // Um ponto da linha, à distância e à cota dadas, levado ao plano da vista.
            Point2 Ponto(double distancia, double cota)
            {
                double f = distancia / comprimento;
                var ponto = new Point3((de.X + (ate.X - de.X) * f) * m,
                                       (de.Y + (ate.Y - de.Y) * f) * m, zBase + cota);
                return vista.Base.Plano(ponto);
            }

            var superficie = terreno.Superficie();
            // The profile distances are measured along the line in the same units as de and ate,
            // so f below is a fraction from 0 to 1.
            var perfil = superficie.Perfil(de, ate);
            if (perfil.Count < 2)
            {
                continue;
            }

            // Example: de (0,0), ate (3,4) gives 5; a profile point at distance 2.5 lands at f =
            // 0.5, the point (1.5, 2).
            comprimento = de.DistanceTo(ate);
            for (int i = 0; i + 1 < perfil.Count; i++)
            {
                // O ponto a meio do trecho.
                double f = (perfil[i].DistanciaM + perfil[i + 1].DistanciaM) / 2 / comprimento;
                var meio = new Point2(de.X + (ate.X - de.X) * f, de.Y + (ate.Y - de.Y) * f);
                // A stretch whose midpoint has no height lies outside the terrain surface, so it
                // is dropped even if its ends lie on it.
                if (superficie.Cota(meio) is null)
                {
                    continue;            // fora da superfície do terreno
                }

                vista.Visiveis.Add(new SegmentoVisivel(Ponto(perfil[i].DistanciaM, perfil[i].CotaM),
                    Ponto(perfil[i + 1].DistanciaM, perfil[i + 1].CotaM), terreno.Id, FaceKind.Terreno));
            }
        }
    }

    /// <summary>
    /// Uma elevação: a casa vista da <b>direcção</b> dada. Sem plano de corte nem profundidade.
    /// </summary>
    public static ModelView Elevacao(BuildingModel modelo, Point3 direcao, string titulo, ViewOptions opcoes)
        => Montar(modelo, ViewBasis.De(direcao, Point3.ParaCima), planoEm: null, ViewKind.Elevacao, titulo, opcoes);

    /// <summary>
    /// A axonometria isométrica — <see cref="ViewKind.Isometrica"/>: a casa vista de cima, na
    /// diagonal, com a inclinação cuja tangente é 1/√2. Sem plano de corte nem profundidade:
    /// é a casa inteira.
    /// </summary>
    public static ModelView Isometrica(BuildingModel modelo, string titulo, ViewOptions opcoes)
    {
        // Atan(1/√2) is about 35.26°, the tilt of the isometric view direction below the
        // horizontal.
        double anguloDeInclinacao = Math.Atan(1 / Math.Sqrt(2));
        // The azimuth −135° together with a negative Z gives a look downward along the diagonal
        // toward −X −Y.
        var direcao = new Point3(
            Math.Cos(anguloDeInclinacao) * Math.Cos(-3 * Math.PI / 4),
            Math.Cos(anguloDeInclinacao) * Math.Sin(-3 * Math.PI / 4),
            -Math.Sin(anguloDeInclinacao));

        return Montar(modelo, ViewBasis.De(direcao, Point3.ParaCima), planoEm: null,
            ViewKind.Isometrica, titulo, opcoes);
    }

    private static ModelView Vazia(ViewKind especie, string titulo)
        => new()
        {
            Especie = especie,
            Titulo = titulo,
            Base = ViewBasis.De(new Point3(0, 1, 0), Point3.ParaCima),
        };

    /// <summary>
    /// The solid is rebuilt on every call from the model; nothing is cached between views.
    /// </summary>
    private static ModelView Montar(
        BuildingModel modelo, ViewBasis base3, Point3? planoEm,
        ViewKind especie, string titulo, ViewOptions opcoes)
    {
        var vista = new ModelView { Especie = especie, Titulo = titulo, Base = base3 };
        var casa = SolidBuilder.Gerar(modelo, new SolidOptions
        {
            Unidade = opcoes.Unidade,
            ComEsquadrias = opcoes.ComEsquadrias,
        });
        if (casa.Faces.Count == 0)
        {
            return vista;
        }

        // Tolerância relativa ao tamanho da casa.
        var casaScale = casa.Caixa();
        // Example: a house with radius 20 m gives a tolerance of 2e-5 m; radii below 1 m use 1 m,
        // so the tolerance never drops below 1e-6.
        double permissao = Math.Max(casaScale.Raio, 1.0) * 1e-6;

        // Corta-se primeiro pela profundidade, se houver, e depois pelo plano de corte;
        // os retalhos deste último encadeiam-se nas peças cortadas.
        if (planoEm is { } origem)
        {
            // The depth cut keeps what lies within that depth in front of the plane; its normal
            // points back, toward the section plane.
            if (opcoes.ProfundidadeM > 1e-6)
            {
                casa = MeshCutter.Recortar(casa, origem + base3.Frente * opcoes.ProfundidadeM,
                    -base3.Frente, out _);
            }

            // The cut outlines are collected only from this cut, not from the depth cut, so the
            // far face is never capped.
            casa = MeshCutter.Recortar(casa, origem, base3.Frente, out var costas);

            foreach (var (contorno, elemento, tipo) in MeshCutter.Encadear(costas, permissao))
            {
                vista.Cortes.Add(new PecaCortada(
                    contorno.Select(base3.Plano).ToList(), elemento, tipo));
            }
        }

        // Só o original — as tampas acrescentadas não merecem traço de contorno…
        int desenhadas = casa.Faces.Count;

        // Elevations and the axonometric view have no cuts, so the zero depth here is never used
        // for a cap.
        double profundidadeDoPlano = planoEm is { } origem2 ? base3.Profundidade(origem2) : 0;

        // As peças cortadas fecham-se com tampas no plano do corte.
        foreach (var (contorno, elemento, tipo) in TamparCortes(vista, profundidadeDoPlano))
        {
            // Cap vertices are appended after the original faces, so the edge count captured above
            // excludes them.
            int[] tapa = new int[contorno.Count];
            for (int i = 0; i < contorno.Count; i++)
            {
                tapa[i] = casa.Acrescentar(contorno[i]);
            }

            casa.Acrescentar(new Face3(tapa, elemento, tipo, DoisLados: true));
        }

        // Acima de 40 000 faces, a vista vai em arame.
        vista.EmArame = casa.Faces.Count > 40_000;

        // Only the first 'desenhadas' faces get outline edges; caps are still used for hiding.
        vista.Visiveis.AddRange(NordaVex.Core.Geometry3.HiddenLineView.Arestas(casa, base3, desenhadas));

        if (especie != ViewKind.Isometrica)
        {
            Niveis(modelo, vista);        // as cotas de nível não vão na axonometria
        }
        return vista;
    }

    /// <summary>
    /// Cada peça cortada da vista, levada de volta ao espaço, à profundidade do plano de corte,
    /// para fechar a casa cortada com uma tampa.
    /// </summary>
    private static IEnumerable<(List<Point3> Contorno, Guid Elemento, FaceKind Especie)> TamparCortes(
        ModelView vista, double profundidade)
    {
        ViewBasis v = vista.Base;
        foreach (var corte in vista.Cortes)
        {
            var contorno = new List<Point3>(corte.Contorno.Count);
            foreach (var p in corte.Contorno)
            {
                contorno.Add(v.Direita * p.X + v.Cima * p.Y + v.Frente * profundidade);
            }

            yield return (contorno, corte.Elemento, corte.Especie);
        }
    }

    private static void Niveis(BuildingModel modelo, ModelView vista)
    {
        // The sorted set removes duplicates: a ceiling that equals the next floor's level gets a
        // single mark, and marks come out in ascending order.
        var cotas = new SortedSet<double>();
        foreach (var nivel in modelo.Pavimentos)
        {
            cotas.Add(nivel.CotaM);                    // piso …
            cotas.Add(nivel.CotaM + nivel.PeDireitoM); // … e tecto
        }

        foreach (double c in cotas)
        {
            vista.Niveis.Add(new MarcaDeNivel(c, Texto(c)));
        }
    }

    private static string Texto(double metros)
    {
        // Values that would round to 0.00 are shown as ±0,00 instead of +0,00 or -0,00.
        if (Math.Abs(metros) < 0.005)
        {
            return "±0,00";
        }

        // Sempre com sinal e vírgula decimal, independentemente da cultura local.
        return metros.ToString("+0.00;-0.00", System.Globalization.CultureInfo.InvariantCulture)
            .Replace('.', ',');
    }
}
