namespace NordaVex.Structural.Model;

/// <summary>
/// Apoios dos nós — travamentos.
/// </summary>
/// <param name="X">Trava deslocamento em X.</param>
/// <param name="Y">Trava deslocamento em Y.</param>
/// <param name="Rz">Trava rotação.</param>
public readonly record struct Apoio(bool X, bool Y, bool Rz)
{
    public static readonly Apoio Livre = new(false, false, false);
    /// <summary>
    /// Pinned support: it restrains both translations but leaves rotation free, giving 2
    /// restraints. Movel restrains only Y and gives 1.
    /// </summary>
    public static readonly Apoio Fixo = new(true, true, false);
    public static readonly Apoio Movel = new(false, true, false);
    public static readonly Apoio Engaste = new(true, true, true);

    public int Travados => (X ? 1 : 0) + (Y ? 1 : 0) + (Rz ? 1 : 0);
    public bool AlgumTravado => X || Y || Rz;
}

/// <summary>Nó de um pórtico plano: X, Y, apoios.</summary>
public sealed class No
{
    public required int Id { get; init; }
    public required double X { get; init; }
    public required double Y { get; init; }
    public Apoio Apoio { get; set; } = Model.Apoio.Livre;

    /// <summary>Rótulo do usuário, se houver ("A"…).</summary>
    public string Rotulo { get; set; } = "";

    public double DistanciaAte(No outro)
        => Math.Sqrt((outro.X - X) * (outro.X - X) + (outro.Y - Y) * (outro.Y - Y));

    public override string ToString() => $"N{Id} ({X:0.###}, {Y:0.###})";
}

/// <summary>
/// Diz se a seção da barra pode ser girada (alma na horizontal), conforme o papel da barra e o perfil.
/// </summary>
public static class GiroDaSecao
{
    /// <summary>
    /// Only the chord roles accept any single U section. Diagonals and verticals also need
    /// Frio.Encaixe to be true, and every other role never allows the rotation.
    /// </summary>
    public static bool Vale(PapelDaBarra papel, Sections.SteelProfile perfil)
        => perfil != null && ((papel == PapelDaBarra.BanzoSuperior || papel == PapelDaBarra.BanzoInferior) ? perfil.EhUSimples
            : (papel == PapelDaBarra.Diagonal || papel == PapelDaBarra.Montante) ? perfil.EhUSimples && perfil.Frio?.Encaixe == true
            : false);
}

/// <summary>
/// Barra de pórtico plano: conecta dois nós, seção por perfil.
/// </summary>
public sealed class Barra
{
    public required int Id { get; init; }
    public required No Inicio { get; init; }
    public required No Fim { get; init; }
    public required Sections.SteelProfile Perfil { get; set; }
    public PapelDaBarra Papel { get; set; } = PapelDaBarra.Outro;

    /// <summary>Fatores K da barra — do usuário (K=1 biarticulada, 0,65 bi-engastada, etc).</summary>
    public double Kx { get; set; } = 1.0;
    public double Ky { get; set; } = 1.0;

    /// <summary>Alma na horizontal: com giro válido, a inércia no plano passa a ser Iy (a fraca).</summary>
    public bool AlmaNaHorizontal { get; set; } = false;
    /// <summary>
    /// The setting alone does not take effect. SecaoGirada also requires GiroDaSecao.Vale, so an
    /// invalid combination keeps Ix.
    /// </summary>
    public bool MomentosNosEixosDaSecao { get; set; } = false;

    /// <summary>Giro em vigor: alma na horizontal e giro válido para o papel e o perfil.</summary>
    public bool SecaoGirada => AlmaNaHorizontal && GiroDaSecao.Vale(Papel, Perfil);

    /// <summary>Eixo a ser usado na flexão no plano. Quando há giro, I = Iy.</summary>
    public double InerciaNoPlano => SecaoGirada ? Perfil.P.Iy : Perfil.P.Ix;

    /// <summary>Rótula (pino) na ponta.</summary>
    public bool RotulaNoInicio { get; set; } = false;
    public bool RotulaNoFim { get; set; } = false;

    /// <summary>Comprimentos destravados informados; zero usa o comprimento da barra.</summary>
    public double LxLivre { get; set; } = 0;
    public double LyLivre { get; set; } = 0;
    public double LbLivre { get; set; } = 0;

    /// <summary>Trecho de barras considerado na FLT.</summary>
    public IReadOnlyList<Barra>? TrechoDeFlt { get; set; }

    /// <summary>"Cb = 1" assumido pelo usuário.</summary>
    public bool CbUnitario { get; set; } = false;

    public double Comprimento => Inicio.DistanciaAte(Fim);
    public double Angulo => Math.Atan2(Fim.Y - Inicio.Y, Fim.X - Inicio.X);
    /// <summary>
    /// A free length of 1e-9 or less counts as "not given" and falls back to the member length.
    /// With Kx = 0.65 on a 4 m member, Lex is 2.6.
    /// </summary>
    public double Lex => Kx * (LxLivre > 1e-9 ? LxLivre : Comprimento);
    public double Ley => Ky * (LyLivre > 1e-9 ? LyLivre : Comprimento);
    /// <summary>
    /// Lb has no K factor, unlike Lex and Ley.
    /// </summary>
    public double Lb => LbLivre > 1e-9 ? LbLivre : Comprimento;

    public double PesoPorMetro => Perfil.PesoPorMetro;

    public override string ToString() => $"B{Id}: N{Inicio.Id}→N{Fim.Id} ({Perfil.Nome})";
}

/// <summary>Pórtico plano: nós, barras e casos de carga.</summary>
public sealed class Frame2D
{
    public List<No> Nos { get; } = new();
    public List<Barra> Barras { get; } = new();
    public List<CasoDeCarga> Casos { get; } = new();

    /// <summary>
    /// Ids start at 1, only ever increase, and are never reused. Removing entries from Nos or
    /// Barras directly leaves gaps in the numbering.
    /// </summary>
    private int _proximoNo = 1;
    private int _proximaBarra = 1;

    public No AcrescentarNo(double x, double y, Apoio? apoio = null, string rotulo = "")
    {
        var no = new No { Id = _proximoNo++, X = x, Y = y, Rotulo = rotulo };
        if (apoio.HasValue) no.Apoio = apoio.Value;
        Nos.Add(no);
        return no;
    }

    /// <summary>Nó já existente na posição (dentro da tolerância) ou um novo nó ali.</summary>
    public No NoEm(double x, double y, double tolerancia = 1e-6)
    {
        // The first node within the tolerance on both axes wins, so the tolerance is per axis (a
        // box, not a circle).
        foreach (var no in Nos)
            if (Math.Abs(no.X - x) < tolerancia && Math.Abs(no.Y - y) < tolerancia) return no;
        return AcrescentarNo(x, y);
    }

    public Barra AcrescentarBarra(No a, No b, Sections.SteelProfile perfil, PapelDaBarra papel = PapelDaBarra.Outro)
    {
        var barra = new Barra { Id = _proximaBarra++, Inicio = a, Fim = b, Perfil = perfil, Papel = papel };
        Barras.Add(barra);
        return barra;
    }

    /// <summary>Caso de carga com esse nome; se não houver, cria um.</summary>
    public CasoDeCarga Caso(TipoDeCarga tipo, string nome)
    {
        // Lookup is by name only. If the name already exists, the case is returned with its
        // original type, and the "tipo" argument is ignored.
        var existente = Casos.FirstOrDefault(c => c.Nome == nome);
        if (existente != null) return existente;
        var novo = new CasoDeCarga { Tipo = tipo, Nome = nome };
        Casos.Add(novo);
        return novo;
    }

    /// <summary>
    /// Three degrees of freedom per node in a plane frame: ux, uy and rotation.
    /// </summary>
    public int GrausDeLiberdade => Nos.Count * 3;

    /// <summary>Descrição do primeiro problema do modelo, ou null se ele estiver pronto para o cálculo.</summary>
    public string? Problema()
    {
        if (Nos.Count < 2) return "O modelo precisa de pelo menos dois nós.";
        if (Barras.Count < 1) return "O modelo não tem barra nenhuma.";

        int vinculos = Nos.Sum(n => n.Apoio.Travados);
        if (vinculos == 0) return "A estrutura não tem apoio nenhum — ela flutuaria.";
        // Three restraints is only a count. The checks stop at the first problem and do not verify
        // that the restraints are independent, so three parallel roller restraints would still
        // pass this check.
        if (vinculos < 3) return "A estrutura tem menos de três vínculos: ela ainda pode transladar ou girar como um corpo rígido.";

        foreach (var barra in Barras)
        {
            // Zero length is tested before identical nodes, so a member whose start and end are
            // the same node reports the zero-length message.
            if (barra.Comprimento < 1e-9) return $"A barra {barra.Id} tem comprimento nulo (os dois nós estão no mesmo ponto).";
            if (ReferenceEquals(barra.Inicio, barra.Fim)) return $"A barra {barra.Id} começa e termina no mesmo nó.";
        }

        // Membership is tracked by Id. Nodes with duplicate ids would mask each other here.
        var usados = new HashSet<int>();
        foreach (var barra in Barras)
        {
            usados.Add(barra.Inicio.Id);
            usados.Add(barra.Fim.Id);
        }
        foreach (var no in Nos)
            if (!usados.Contains(no.Id)) return $"O nó {no.Id} não pertence a barra nenhuma.";

        return null;
    }
}
