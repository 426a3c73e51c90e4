using System.Text.Json;
using System.Text.Json.Serialization;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Elemento gerado por um tipo: cada uma das ocorrências usadas em um desenho.
///
/// Propriedades comuns aqui — pavimento, altura, observação.
/// Propriedade específica fica na classe derivada.
/// </summary>
public abstract class BuildingElement
{
    private Guid _id = Guid.NewGuid();

    /// <summary>
    /// The init accessor lets deserialized data keep its stored id. Only CopiaComNovoId replaces it
    /// after construction.
    /// </summary>
    public Guid Id { get => _id; init => _id = value; }

    public required ElementType Tipo { get; set; }

    /// <summary>Pavimento ao qual pertence.</summary>
    public Guid PavimentoId { get; set; }

    public string Pavimento { get; set; } = "";

    public string Observacao { get; set; } = "";

    /// <summary>
    /// Altura própria desta ocorrência, em metros. 0 = a do tipo.
    /// </summary>
    public double AlturaM { get; set; }

    /// <summary>
    /// Campos do JSON que esta versão do programa não conhece, guardados
    /// para serem escritos de volta inalterados.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement>? CamposDesconhecidos { get; set; }

    /// <summary>
    /// Altura efetiva, em metros: a da ocorrência ou, sem ela, a do tipo;
    /// sem ambas, o pé-direito do pavimento.
    /// </summary>
    public double AlturaEfetivaM(double peDireitoDoPavimentoM) =>
        AlturaM > 0
            ? AlturaM
            : Tipo.AlturaM > 0
                ? Tipo.AlturaM
                : peDireitoDoPavimentoM;

    /// <summary>
    /// MemberwiseClone is shallow, so list properties would be shared between copies. Every
    /// subclass that owns lists overrides this to copy them.
    /// </summary>
    public virtual BuildingElement Clonar() => (BuildingElement)MemberwiseClone();

    public virtual BuildingElement CopiaComNovoId()
    {
        BuildingElement copia = Clonar();
        // Writes the field directly because Id is init-only.
        copia._id = Guid.NewGuid();
        return copia;
    }

    public abstract string Resumo(double metrosPorUnidade);
}

public sealed class WallElement : BuildingElement
{
    public Point2 Inicio { get; set; }
    public Point2 Fim { get; set; }

    /// <summary>Qual linha da parede o traço desenhado segue.</summary>
    public WallLocationLine Justificacao { get; set; }

    public double DeslocamentoM { get; set; }

    /// <summary>Altura da base acima da cota do nível, em metros.</summary>
    public double DeslocamentoDaBaseM { get; set; }

    public TopoDaParede Topo { get; set; }

    public double DeslocamentoDoTopoM { get; set; }

    public double Comprimento => Inicio.DistanceTo(Fim);

    public Point2 Direcao
    {
        get
        {
            double len = Comprimento;
            return len < 1e-9 ? new Point2(1, 0) : new Point2((Fim.X - Inicio.X) / len, (Fim.Y - Inicio.Y) / len);
        }
    }

    /// <summary>Normal à esquerda do sentido Inicio → Fim.</summary>
    public Point2 NormalEsquerda
    {
        get
        {
            Point2 d = Direcao;
            return new Point2(-d.Y, d.X);
        }
    }

    public List<OpeningElement> Vaos { get; private set; } = new();

    /// <summary>A linha que o traço segue, a partir do eixo, com a espessura do tipo desta parede.</summary>
    public (Point2 Inicio, Point2 Fim) LinhaDeLocacao(double metrosPorUnidade)
    {
        // The centre line, or a non-positive scale, returns the axis unchanged. This also avoids
        // dividing by zero.
        if (Justificacao == WallLocationLine.Eixo || metrosPorUnidade <= 0)
        {
            return (Inicio, Fim);
        }

        Point2 normal = NormalEsquerda;
        // Converts thickness to map units. For example, 0.20 m at 0.01 m per unit gives a half
        // thickness of 10 units.
        double meiaEspessura = Tipo.EspessuraM / metrosPorUnidade / 2;
        // The outer face lies on the left normal of Inicio to Fim, and the inner face on the
        // right.
        double deslocamento = Justificacao == WallLocationLine.FaceExterna ? meiaEspessura : -meiaEspessura;
        return (new Point2(Inicio.X + normal.X * deslocamento, Inicio.Y + normal.Y * deslocamento),
            new Point2(Fim.X + normal.X * deslocamento, Fim.Y + normal.Y * deslocamento));
    }

    /// <summary>
    /// O EIXO que corresponde a desenhar o traço pela linha escolhida, somado
    /// o deslocamento da parede.
    /// </summary>
    public static (Point2 Inicio, Point2 Fim) EixoDaLocacao(
        Point2 a, Point2 b, WallLocationLine justificacao, double deslocamentoM, double espessuraM, double metrosPorUnidade)
    {
        double length = a.DistanceTo(b);
        if (length < 1e-9 || metrosPorUnidade <= 0)
        {
            return (a, b);
        }

        Point2 normal = new(-(b.Y - a.Y) / length, (b.X - a.X) / length);
        double meiaEspessura = espessuraM / metrosPorUnidade / 2;
        // Opposite sign to LinhaDeLocacao, so the traced line maps back to the axis. The wall
        // offset is added on top, along the same left normal.
        double deslocamento = deslocamentoM / metrosPorUnidade
            + (justificacao == WallLocationLine.FaceExterna ? -meiaEspessura
                : justificacao == WallLocationLine.FaceInterna ? meiaEspessura : 0);
        return (new Point2(a.X + normal.X * deslocamento, a.Y + normal.Y * deslocamento),
            new Point2(b.X + normal.X * deslocamento, b.Y + normal.Y * deslocamento));
    }

    public override string Resumo(double metrosPorUnidade) =>
        $"{Tipo.Nome} — {Comprimento * metrosPorUnidade:0.00} m" +
        (Vaos.Count > 0 ? $", {Vaos.Count} vão(s)" : "");

    // Os vãos vão junto: sem eles a cópia ficaria sem um único buraco.
    public override BuildingElement Clonar()
    {
        WallElement copia = (WallElement)base.Clonar();
        // Openings are copied too. Clonar keeps their ids, while CopiaComNovoId gives each opening
        // a new id.
        copia.Vaos = Vaos.Select(v => (OpeningElement)v.Clonar()).ToList();
        return copia;
    }

    public override BuildingElement CopiaComNovoId()
    {
        WallElement copia = (WallElement)base.CopiaComNovoId();
        copia.Vaos = Vaos.Select(v => (OpeningElement)v.CopiaComNovoId()).ToList();
        return copia;
    }
}

public sealed class OpeningElement : BuildingElement
{
    /// <summary>Fração, ao longo da parede, onde o vão está centrado (0 a 1).</summary>
    public double Posicao { get; set; }
    public double LarguraM { get; set; }

    /// <summary>0 = porta; maior que zero = janela, altura do peitoril.</summary>
    public double PeitorilM { get; set; }

    /// <summary>Para que lado a porta abre.</summary>
    public bool AbreParaEsquerda { get; set; } = true;
    public bool DobradicaNoInicio { get; set; } = true;

    /// <summary>Passa para a próxima das quatro posições da porta.</summary>
    public void GirarPosicao()
    {
        // Cycles through four states. Each call flips the opening side, and the hinge flips every
        // other call: left/start, right/start, left/end, right/end, and back.
        if (!AbreParaEsquerda)
        {
            DobradicaNoInicio = !DobradicaNoInicio;
        }
        AbreParaEsquerda = !AbreParaEsquerda;
    }

    public string NomeDaPosicao =>
        $"dobradiça {(DobradicaNoInicio ? "no início" : "no fim")}, " +
        $"abre para a {(AbreParaEsquerda ? "esquerda" : "direita")}";

    public double LarguraEfetivaM => LarguraM > 0 ? LarguraM : Tipo.LarguraM;

    /// <summary>Porta é o vão que chega ao chão.</summary>
    public bool EhPorta => PeitorilM <= 1e-6;

    /// <summary>
    /// Passing 0 as the level height means an opening with no height of its own or from its type
    /// has area 0.
    /// </summary>
    public double AreaM2 => LarguraEfetivaM * AlturaEfetivaM(0);

    public override string Resumo(double metrosPorUnidade) =>
        $"{Tipo.Nome} — {LarguraEfetivaM:0.00} × {AlturaEfetivaM(0):0.00} m";
}

public sealed class ColumnElement : BuildingElement
{
    /// <summary>Centro do retângulo da seção, em coordenadas de mapa.</summary>
    public Point2 Centro { get; set; }

    /// <summary>Ângulo do eixo do retângulo, em radianos.</summary>
    public double Rotacao { get; set; }

    public override string Resumo(double metrosPorUnidade) =>
        $"{Tipo.Nome} — {Tipo.EspessuraM:0.00} × {Tipo.LarguraM:0.00} m";
}

public sealed class BeamElement : BuildingElement
{
    /// <summary>Eixo da viga no plano do piso, em coordenadas de mapa.</summary>
    public Point2 Inicio { get; set; }
    public Point2 Fim { get; set; }

    public double Comprimento => Inicio.DistanceTo(Fim);

    public override string Resumo(double metrosPorUnidade) =>
        $"{Tipo.Nome} — {Comprimento * metrosPorUnidade:0.00} m";
}

/// <summary>
/// Escada ou rampa reta, projetada no plano do pavimento.
/// </summary>
public sealed class StairElement : BuildingElement
{
    public Point2 Inicio { get; set; }
    public Point2 Fim { get; set; }

    /// <summary>
    /// Largura útil desta ocorrência. Herda a do tipo quando ausente.
    /// </summary>
    public double LarguraM { get; set; }

    public double LarguraEfetivaM => LarguraM > 0 ? LarguraM : Tipo.LarguraM;
    public double Comprimento => Inicio.DistanceTo(Fim);

    /// <summary>Cota em que o pé da escada assenta.</summary>
    public double CotaDoPeM { get; set; }

    public int EspelhosFixos { get; set; }

    public bool EhRampa => Tipo.Especie == ElementKind.Rampa;

    public override string Resumo(double metrosPorUnidade) =>
        $"{Tipo.Nome} — {Comprimento * metrosPorUnidade:0.00} m de comprimento, {LarguraEfetivaM:0.00} m de largura";
}

public sealed class RoomElement : BuildingElement
{
    /// <summary>Nome e número que aparecem na planta e na tabela.</summary>
    public string Nome { get; set; } = "";
    public string Numero { get; set; } = "";

    /// <summary>Uso do ambiente.</summary>
    public string Uso { get; set; } = "";

    /// <summary>A semente do reconhecimento: onde o clique caiu.</summary>
    public Point2 Semente { get; set; }

    /// <summary>O contorno foi fixado pelo usuário.</summary>
    public bool ContornoFixo { get; set; }

    /// <summary>O ambiente não fecha numa região desenhada.</summary>
    public bool Aberto { get; set; }

    /// <summary>Área líquida, em unidades do mapa (multiplicar por MetrosPorUnidade² para m²).</summary>
    public double Area => Contorno.Count >= 3 ? System.Math.Abs(AreaComSinal()) : 0;

    public double Perimetro
    {
        get
        {
            double soma = 0;
            for (int i = 0; i < Contorno.Count; i++)
            {
                Point2 a = Contorno[i];
                Point2 b = Contorno[(i + 1) % Contorno.Count];
                soma += System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }
            return soma;
        }
    }

    /// <summary>Centróide do polígono (fórmula usual em coordenadas xi,yi).</summary>
    public Point2 Centro
    {
        get
        {
            double area = Contorno.Count < 3 ? 0 : AreaComSinal();
            // A degenerate outline falls back to the click seed, which avoids dividing by zero
            // area.
            if (System.Math.Abs(area) < 1e-12)
            {
                return Semente;
            }
            double cx = 0, cy = 0;
            for (int i = 0; i < Contorno.Count; i++)
            {
                Point2 a = Contorno[i];
                Point2 b = Contorno[(i + 1) % Contorno.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            // Using the signed area cancels the winding sign, so clockwise and counter-clockwise
            // outlines give the same centroid.
            return new Point2(cx / (6 * area), cy / (6 * area));
        }
    }

    public List<Point2> Contorno { get; private set; } = new();

    private double AreaComSinal()
    {
        double soma = 0;
        for (int i = 0; i < Contorno.Count; i++)
        {
            Point2 a = Contorno[i];
            Point2 b = Contorno[(i + 1) % Contorno.Count];
            soma += a.X * b.Y - b.X * a.Y;
        }
        return soma / 2;
    }

    public override BuildingElement Clonar()
    {
        RoomElement copia = (RoomElement)base.Clonar();
        // CopiaComNovoId calls this through the virtual Clonar, so the new copy also gets its own
        // outline.
        copia.Contorno = new List<Point2>(Contorno);
        return copia;
    }

    public override string Resumo(double metrosPorUnidade) =>
        $"{(Nome.Length > 0 ? Nome : Tipo.Nome)} — {Area * metrosPorUnidade * metrosPorUnidade:0.00} m²";
}

/// <summary>
/// Mobiliário ou elemento que não recorta a parede, com geometria de caixa:
/// cadeira, mesa, sofá, lâmpada.
/// </summary>
public sealed class FurnitureElement : BuildingElement
{
    /// <summary>Centro do mobiliário em planta.</summary>
    public Point2 Posicao { get; set; }

    /// <summary>Ângulo do eixo X local, em radianos.</summary>
    public double Rotacao { get; set; }

    /// <summary>Largura do retângulo em planta, em metros (eixo local X).</summary>
    public double LarguraEmM => Tipo.LarguraM;

    /// <summary>Profundidade, em planta, em metros (eixo local Y).</summary>
    public double ProfundidadeEmM => Tipo.EspessuraM;

    /// <summary>Os quatro cantos do retângulo em planta, já girados, em coordenadas de mapa.</summary>
    public Point2[] Cantos(double metrosPorUnidade)
    {
        // Metres are converted to map units, so the scale must be positive. With zero, the corners
        // become infinite.
        double meiaLarguraEmMApa = LarguraEmM / metrosPorUnidade / 2;
        double meiaProfundidadeEmMApa = ProfundidadeEmM / metrosPorUnidade / 2;
        double cosseno = Math.Cos(Rotacao);
        double seno = Math.Sin(Rotacao);

        // Rotates the local offset by Rotacao around the centre: x' = x cos − y sin, y' = x sin +
        // y cos.
        Point2 Gira(double x, double y) =>
            new(Posicao.X + x * cosseno - y * seno, Posicao.Y + x * seno + y * cosseno);

        return new[]
        {
            Gira(-meiaLarguraEmMApa, -meiaProfundidadeEmMApa),
            Gira(meiaLarguraEmMApa, -meiaProfundidadeEmMApa),
            Gira(meiaLarguraEmMApa, meiaProfundidadeEmMApa),
            Gira(-meiaLarguraEmMApa, meiaProfundidadeEmMApa),
        };
    }

    /// <summary>Ponto local (xM, yM) com origem no centro do mobiliário, já girado, em coordenadas de mapa.</summary>
    public Point2 PontoLocal(double xM, double yM, double metrosPorUnidade)
    {
        double x = xM / metrosPorUnidade;
        double y = yM / metrosPorUnidade;
        double cosseno = Math.Cos(Rotacao);
        double seno = Math.Sin(Rotacao);
        return new Point2(Posicao.X + x * cosseno - y * seno, Posicao.Y + x * seno + y * cosseno);
    }

    public override string Resumo(double metrosPorUnidade) =>
        $"{Tipo.Nome} — {LarguraEmM:0.00} × {ProfundidadeEmM:0.00} m";
}

/// <summary>
/// Terreno como malha de pontos cotados: posição em planta, cota à parte.
/// </summary>
public sealed class TerrainElement : BuildingElement
{
    /// <summary>Pontos em coordenadas de mapa, na ordem em que foram colocados.</summary>
    public List<PontoCotado> Pontos { get; private set; } = new();

    /// <summary>Equidistância das curvas de nível, em metros.</summary>
    public double EquidistanciaM { get; set; } = 0.5;

    /// <summary>Contorno da plataforma nivelada, em coordenadas de mapa.</summary>
    public List<Point2> Plataforma { get; private set; } = new();

    /// <summary>Cota da plataforma, em metros.</summary>
    public double NivelDaPlataformaM { get; set; }

    public bool TemPlataforma => Plataforma.Count >= 3;

    /// <summary>A superfície que os pontos descrevem.</summary>
    public TerrainSurface Superficie() => new(Pontos);

    public override BuildingElement Clonar()
    {
        TerrainElement copia = (TerrainElement)base.Clonar();
        // Only the lists are new. Each PontoCotado is copied only if it is a value type.
        copia.Pontos = new List<PontoCotado>(Pontos);
        copia.Plataforma = new List<Point2>(Plataforma);
        return copia;
    }

    public override string Resumo(double metrosPorUnidade) =>
        $"{Tipo.Nome} — {Pontos.Count} ponto(s) cotado(s)" +
        (TemPlataforma ? $", plataforma a {NivelDaPlataformaM:+0.00;-0.00;0.00} m" : "");
}

/// <summary>
/// Área de laje, forro, cobertura ou piso: a espécie do tipo decide o que ela é.
/// </summary>
public sealed class AreaElement : BuildingElement
{
    /// <summary>Vértices do contorno externo, em ordem.</summary>
    public List<Point2> Contorno { get; private set; } = new();

    /// <summary>Furos: cada lista é mais um contorno.</summary>
    public List<List<Point2>> Furos { get; private set; } = new();

    /// <summary>Inclinação total em %. 0 = plana.</summary>
    public double InclinacaoPercentual { get; set; }

    /// <summary>
    /// A inclinação de cada aresta, na ordem do contorno.
    /// Vazia, vale a inclinação total.
    /// </summary>
    public List<double> InclinacoesPorAresta { get; private set; } = new();

    /// <summary>Desnível, em metros.</summary>
    public double DesnivelM { get; set; }

    /// <summary>
    /// Inclinação que conta em CADA aresta: a própria, ou — sem ela — a
    /// inclinação total.
    /// </summary>
    public List<double> InclinacoesEfetivas()
    {
        List<double> resultado = new(Contorno.Count);
        for (int i = 0; i < Contorno.Count; i++)
        {
            // An edge without its own slope, beyond the end of the per-edge list, takes the total
            // slope.
            resultado.Add(i < InclinacoesPorAresta.Count ? InclinacoesPorAresta[i] : InclinacaoPercentual);
        }
        return resultado;
    }

    /// <summary>A água desta empreita: alguma aresta dela desce.</summary>
    public bool TemAgua => InclinacoesEfetivas().Any(i => i > 1e-6);

    /// <summary>Área em planta, em unidades do mapa², já descontados os furos.</summary>
    public double AreaEmPlanta
    {
        get
        {
            double soma = GeometryUtils.PolygonArea(Contorno);
            foreach (List<Point2> furo in Furos)
            {
                soma -= GeometryUtils.PolygonArea(furo);
            }
            // Holes larger than the outline are clamped to 0 and never produce a negative area.
            return Math.Max(0, soma);
        }
    }

    /// <summary>Multiplicador de área — área da superfície sobre área em planta.</summary>
    public double FatorDeInclinacao
    {
        get
        {
            if (!TemAgua)
            {
                return 1;
            }
            // With fewer than three vertices, the total slope alone is used. For example, 100%
            // gives √2 ≈ 1.414.
            return Contorno.Count < 3
                ? Math.Sqrt(1 + Math.Pow(InclinacaoPercentual / 100.0, 2))
                : RoofBuilder.FatorDeArea(Contorno, InclinacoesEfetivas());
        }
    }

    public override string Resumo(double metrosPorUnidade) =>
        $"{Tipo.Nome} — {AreaEmPlanta * metrosPorUnidade * metrosPorUnidade:0.00} m²";

    public override BuildingElement Clonar()
    {
        AreaElement copia = (AreaElement)base.Clonar();
        copia.Contorno = new List<Point2>(Contorno);
        // Each hole is copied, so editing the copy's holes leaves the original's unchanged.
        copia.Furos = Furos.Select(f => new List<Point2>(f)).ToList();
        copia.InclinacoesPorAresta = new List<double>(InclinacoesPorAresta);
        return copia;
    }
}
