/*
 * Converts truss settings, and an optional hand-edited geometry, to and from plain objects that a
 * project stores as JSON. DeParametros and DeGeometria build those objects from TrussParameters
 * and TrussGeometry without checking them. Parametros, Perfis and Geometria go the other way:
 * out-of-range values fall back to defaults, and invalid entries are dropped. Enums are written as
 * lowercase names and read back case-insensitively. ParaTexto and DeTexto turn only the geometry
 * object into text and back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>Memória de estado da fase E: os parâmetros da tesoura e, se foi editada à mão, a própria geometria.</summary>
public sealed class TesouraJson
{
    [JsonPropertyName("forma")]          public string Forma { get; set; } = "trapezoidal";
    [JsonPropertyName("padrao")]         public string Padrao { get; set; } = "howe";
    [JsonPropertyName("aguas")]          public int Aguas { get; set; } = 2;
    /// <summary>
    /// Holds a percentage, copied straight to and from InclinacaoPercentual; it is the only numeric
    /// setting that Parametros passes through without clamping or a fallback.
    /// </summary>
    [JsonPropertyName("inclinacao")]     public double Inclinacao { get; set; } = 10;
    [JsonPropertyName("altura_no_apoio")] public double AlturaNoApoio { get; set; } = 0.2;
    /// <summary>
    /// Zero is the stored default. On load, zero or a negative value means the TrussParameters
    /// default is used instead.
    /// </summary>
    [JsonPropertyName("altura_da_trelica")] public double AlturaDaTrelica { get; set; }
    [JsonPropertyName("flecha_do_arco")] public double FlechaDoArco { get; set; }
    [JsonPropertyName("banzo_inferior_curvo")] public bool BanzoInferiorCurvo { get; set; }
    [JsonPropertyName("espacamento")]    public double Espacamento { get; set; } = 2;
    [JsonPropertyName("beiral")]         public double Beiral { get; set; }
    /// <summary>
    /// As with AlturaDaTrelica, zero or below is replaced on load by the TrussParameters default.
    /// </summary>
    [JsonPropertyName("dentes_do_shed")] public int DentesDoShed { get; set; }
    [JsonPropertyName("paineis_por_agua")] public int PaineisPorAgua { get; set; }
    [JsonPropertyName("terca_dupla_cumeeira")] public bool TercaDuplaNaCumeeira { get; set; } = true;
    [JsonPropertyName("tercas_a_cada_nos")] public int TercasACadaNos { get; set; } = 1;
    /// <summary>
    /// DeParametros writes null instead of an empty list, so an empty selection and a missing field
    /// load the same way.
    /// </summary>
    [JsonPropertyName("diagonais_invertidas")] public List<int>? DiagonaisInvertidas { get; set; }
    [JsonPropertyName("cocho_largura")]  public double CochoLargura { get; set; }
    [JsonPropertyName("cocho_altura")]   public double CochoAltura { get; set; }
    [JsonPropertyName("cocho_lados")]    public string? CochoLados { get; set; }
    [JsonPropertyName("inclinacao_do_vidro")] public double InclinacaoDoVidro { get; set; }
    [JsonPropertyName("largura_do_lanternim")] public double LarguraDoLanternim { get; set; }
    [JsonPropertyName("altura_do_lanternim")] public double AlturaDoLanternim { get; set; }
    [JsonPropertyName("misula")]         public double Misula { get; set; }
    [JsonPropertyName("misula_da_cumeeira")] public double MisulaDaCumeeira { get; set; }
    [JsonPropertyName("personalizada")]  public GeometriaDaTesouraJson? Personalizada { get; set; }
    // Escolhas de perfil por grupo de barras.
    [JsonPropertyName("perfis")]         public List<PerfilDoGrupoJson>? Perfis { get; set; }
}

/// <summary>A forma de uma tesoura personalizada: nós, barras, quem é apoio e onde vão as tercas.</summary>
public sealed class GeometriaDaTesouraJson
{
    [JsonPropertyName("vao")]   public double Vao { get; set; }
    /// <summary>
    /// Each entry should be [x, y]. An entry with fewer than two numbers loads as the origin
    /// instead of being removed.
    /// </summary>
    [JsonPropertyName("nos")]   public List<double[]> Nos { get; set; } = new();        // [[x, y], ...] em metros
    [JsonPropertyName("barras")] public List<BarraDaTesouraJson> Barras { get; set; } = new();
    /// <summary>
    /// On load, indices outside the node list are discarded.
    /// </summary>
    [JsonPropertyName("apoios")] public List<int> Apoios { get; set; } = new();         // índices dos nós de apoio
    [JsonPropertyName("tercas")] public List<int> Tercas { get; set; } = new();         // índices dos nós de terça
}

public sealed class BarraDaTesouraJson
{
    [JsonPropertyName("a")] public int A { get; set; }
    [JsonPropertyName("b")] public int B { get; set; }
    /// <summary>
    /// Defaults to "diagonal". Unknown names also load as Diagonal.
    /// </summary>
    [JsonPropertyName("especie")] public string Especie { get; set; } = EspecieDeBarra.Diagonal.ToString().ToLowerInvariant();
    [JsonPropertyName("grupo")] public string? Grupo { get; set; }
    [JsonPropertyName("rotula_inicio")] public bool RotulaNoInicio { get; set; }
    [JsonPropertyName("rotula_fim")] public bool RotulaNoFim { get; set; }
    [JsonPropertyName("envoltoria")] public bool Envoltoria { get; set; }
}

public sealed class PerfilDoGrupoJson
{
    /// <summary>
    /// An entry whose group is empty is skipped by TrussJson.Perfis.
    /// </summary>
    [JsonPropertyName("grupo")] public string Grupo { get; set; } = "";
    [JsonPropertyName("perfil")] public string Perfil { get; set; } = "";
    [JsonPropertyName("massa")] public double Massa { get; set; }
    [JsonPropertyName("largura")] public double Largura { get; set; }
    [JsonPropertyName("altura")] public double Altura { get; set; }
}

/// <summary>Converte entre os parâmetros declarados, a geometria, e o JSON que o projeto guarda.</summary>
public static class TrussJson
{
    /// <summary>
    /// Output is indented and omits null properties. Only ParaTexto uses these options; DeTexto
    /// uses the defaults, so property names must match the JsonPropertyName attributes exactly.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// VaoM is not stored, because the span comes from the project when reading back. When perfis
    /// is null, Perfis stays null.
    /// </summary>
    public static TesouraJson DeParametros(TrussParameters p, TrussGeometry? personalizada = null,
        IEnumerable<PerfilDoGrupo>? perfis = null) => new()
    {
        Forma = TrussParameters.Chave(p.Forma),
        Padrao = TrussParameters.Chave(p.Padrao),
        Aguas = p.Aguas,
        Inclinacao = p.InclinacaoPercentual,
        AlturaNoApoio = p.AlturaNoApoioM,
        AlturaDaTrelica = p.AlturaDaTrelicaM,
        FlechaDoArco = p.FlechaDoArcoM,
        BanzoInferiorCurvo = p.BanzoInferiorCurvo,
        Espacamento = p.EspacamentoDosNosM,
        Beiral = p.BeiralM,
        DentesDoShed = p.DentesDoShed,
        PaineisPorAgua = p.PaineisPorAgua,
        TercasACadaNos = p.TercasACadaNos,
        DiagonaisInvertidas = p.DiagonaisInvertidas.Count > 0 ? p.DiagonaisInvertidas.ToList() : null,
        CochoLargura = p.CochoLarguraM,
        CochoAltura = p.CochoAlturaM,
        CochoLados = p.CochoLados.ToString().ToLowerInvariant(),
        InclinacaoDoVidro = p.InclinacaoDoVidroGraus,
        LarguraDoLanternim = p.LarguraDoLanternimM,
        AlturaDoLanternim = p.AlturaDoLanternimM,
        Misula = p.ComprimentoDaMisulaM,
        MisulaDaCumeeira = p.ComprimentoDaMisulaDaCumeeiraM,
        TercaDuplaNaCumeeira = p.TercaDuplaNaCumeeira,
        Personalizada = personalizada is null ? null : DeGeometria(personalizada),
        Perfis = perfis?.Select(x => new PerfilDoGrupoJson
            { Grupo = x.Grupo, Perfil = x.Perfil, Massa = x.MassaKgM, Largura = x.LarguraM, Altura = x.AlturaM }).ToList(),
    };

    /// <summary>Aplica uma memória de estado aos parâmetros da tesoura. O vão fica por conta do projeto.</summary>
    public static TrussParameters Parametros(TesouraJson d, double vaoM = 15)
    {
        // Provides the fallbacks for fields stored as zero or negative, so that meaning "unset"
        // becomes the normal default.
        TrussParameters defaults = new();
        // Worked examples: Aguas 3 becomes 2; Espacamento -1 becomes 2; PaineisPorAgua 75 becomes
        // 60; DiagonaisInvertidas [3, -1, 3, 0] becomes [0, 3]. For CochoLados, Enum.IsDefined
        // rejects numeric text such as "7", which TryParse would otherwise accept; rejected or
        // unknown values become Ambos.
        var p = new TrussParameters
        {
            Forma = TrussParameters.FormaDe(d.Forma),
            Padrao = TrussParameters.PadraoDe(d.Padrao),
            VaoM = vaoM,
            Aguas = d.Aguas is 1 or 2 ? d.Aguas : 2,
            InclinacaoPercentual = d.Inclinacao,
            AlturaNoApoioM = Math.Max(0, d.AlturaNoApoio),
            AlturaDaTrelicaM = d.AlturaDaTrelica > 0 ? d.AlturaDaTrelica : defaults.AlturaDaTrelicaM,
            FlechaDoArcoM = Math.Max(0, d.FlechaDoArco),
            BanzoInferiorCurvo = d.BanzoInferiorCurvo,
            EspacamentoDosNosM = d.Espacamento > 0 ? d.Espacamento : 2,
            BeiralM = Math.Max(0, d.Beiral),
            DentesDoShed = d.DentesDoShed > 0 ? d.DentesDoShed : defaults.DentesDoShed,
            PaineisPorAgua = Math.Clamp(d.PaineisPorAgua, 0, 60),
            TercasACadaNos = Math.Clamp(d.TercasACadaNos, 0, 10),
            DiagonaisInvertidas = d.DiagonaisInvertidas?.Where(i => i >= 0).Distinct().Order().ToList() ?? new(),
            CochoLarguraM = Math.Max(0, d.CochoLargura),
            CochoAlturaM = d.CochoAltura > 0 ? d.CochoAltura : defaults.CochoAlturaM,
            CochoLados = Enum.TryParse(d.CochoLados, true, out LadoDoCocho lado) && Enum.IsDefined(lado) ? lado : LadoDoCocho.Ambos,
            InclinacaoDoVidroGraus = d.InclinacaoDoVidro > 0 ? d.InclinacaoDoVidro : 90,
            LarguraDoLanternimM = Math.Max(0, d.LarguraDoLanternim),
            AlturaDoLanternimM = d.AlturaDoLanternim > 0 ? d.AlturaDoLanternim : defaults.AlturaDoLanternimM,
            ComprimentoDaMisulaM = Math.Max(0, d.Misula),
            ComprimentoDaMisulaDaCumeeiraM = Math.Max(0, d.MisulaDaCumeeira),
            TercaDuplaNaCumeeira = d.TercaDuplaNaCumeeira,
        };
        return p;
    }

    /// <summary>As escolhas de perfil guardadas no projeto, na ordem em que foram gravadas.</summary>
    public static List<PerfilDoGrupo> Perfis(TesouraJson d) =>
        d.Perfis?.Where(x => x.Grupo.Length > 0)
            .Select(x => new PerfilDoGrupo(x.Grupo, x.Perfil, x.Massa, x.Largura, x.Altura)).ToList() ?? new();

    /// <summary>
    /// Copies nodes, bars and index lists exactly as given. Bar ends and index lists are not
    /// checked here; Geometria does the checking on load.
    /// </summary>
    public static GeometriaDaTesouraJson DeGeometria(TrussGeometry g) => new()
    {
        Vao = g.VaoM,
        Nos = g.Nos.Select(n => new[] { n.X, n.Y }).ToList(),
        Barras = g.Barras.Select(b => new BarraDaTesouraJson
        {
            A = b.A,
            B = b.B,
            Especie = b.Especie.ToString().ToLowerInvariant(),
            Grupo = b.Grupo,
            RotulaNoInicio = b.RotulaNoInicio,
            RotulaNoFim = b.RotulaNoFim,
            Envoltoria = b.Envoltoria,
        }).ToList(),
        Apoios = g.Apoios.ToList(),
        Tercas = g.Tercas.ToList(),
    };

    /// <summary>Volta à geometria que o projeto guardou. Nós ou barras inválidos são descartados.</summary>
    public static TrussGeometry? Geometria(GeometriaDaTesouraJson? d)
    {
        // A null result means there is no usable custom geometry.
        if (d is null || d.Nos.Count < 2)
            return null;
        // Malformed nodes are kept as the origin rather than removed. Removing them would shift
        // the indices that the stored bars, supports and purlins refer to.
        var nos = d.Nos.Select(n => n.Length >= 2 ? new Point2(n[0], n[1]) : new Point2(0, 0)).ToList();
        var barras = new List<TrussBar>();
        foreach (BarraDaTesouraJson b in d.Barras)
        {
            // Skips bars that point outside the node list or join a node to itself. Nodes left
            // without bars are kept.
            if (b.A < 0 || b.B < 0 || b.A >= nos.Count || b.B >= nos.Count || b.A == b.B)
                continue;
            // The same lenient enum parsing as CochoLados: unknown or numeric names become
            // Diagonal.
            var especie = Enum.TryParse(b.Especie, true, out EspecieDeBarra e) && Enum.IsDefined(e)
                ? e : EspecieDeBarra.Diagonal;
            barras.Add(new TrussBar(b.A, b.B, especie) { Grupo = b.Grupo ?? "", RotulaNoInicio = b.RotulaNoInicio, RotulaNoFim = b.RotulaNoFim, Envoltoria = b.Envoltoria });
        }
        // If every stored bar was rejected, the geometry is treated as absent, even when it has
        // nodes.
        if (barras.Count == 0)
            return null;
        return new TrussGeometry
        {
            Nos = nos,
            Barras = barras,
            Apoios = d.Apoios.Where(i => i >= 0 && i < nos.Count).ToList(),
            Tercas = d.Tercas.Where(i => i >= 0 && i < nos.Count).ToList(),
            VaoM = d.Vao > 0 ? d.Vao : nos.Max(n => n.X) - nos.Min(n => n.X),
        };
    }

    /// <summary>
    /// Nulls are omitted from the output. The list properties are initialized to empty lists, so
    /// they are written as arrays rather than left out.
    /// </summary>
    public static string ParaTexto(GeometriaDaTesouraJson g) => JsonSerializer.Serialize(g, Opcoes);

    public static GeometriaDaTesouraJson? DeTexto(string json)
    {
        try
        {
            // Only JsonException is turned into null. Text that is the JSON literal null also
            // gives null. Missing list fields keep their empty initial lists.
            return JsonSerializer.Deserialize<GeometriaDaTesouraJson>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
