using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre;

/// <summary>
/// Uma barra do esboço, entre dois nós.
/// </summary>
/// <param name="A">O índice do primeiro nó.</param>
/// <param name="B">O índice do segundo nó.</param>
/// <remarks>
/// O esboço não conhece o perfil que vai na barra: quem o decide é o GrupoLivre da barra.
/// </remarks>
public sealed record BarraLivre(int A, int B)
{
    /// <summary>O índice do primeiro nó.</summary>
    public int A { get; init; } = A;

    /// <summary>O índice do segundo nó.</summary>
    public int B { get; init; } = B;

    /// <summary>O grupo da barra — "" é nenhum em especial.</summary>
    public string Grupo { get; init; } = "";

    /// <summary>O papel da barra.</summary>
    public PapelLivre Papel { get; init; }

    /// <summary>O giro do perfil, em graus.</summary>
    public double GiroGraus { get; init; }

    /// <summary>As liberações no início da barra.</summary>
    public Liberacao LiberacoesNoInicio { get; init; }

    /// <summary>As liberações no fim da barra.</summary>
    public Liberacao LiberacoesNoFim { get; init; }

    /// <summary>Se a barra só resiste por tração.</summary>
    public bool SoTracao { get; init; }

    /// <summary>O K do eixo forte, se dado.</summary>
    public double? KForte { get; init; }

    /// <summary>O K do eixo fraco, se dado.</summary>
    public double? KFraco { get; init; }

    /// <summary>O comprimento de flambagem no eixo forte, em metros, se dado.</summary>
    public double? LForteM { get; init; }

    /// <summary>O comprimento de flambagem no eixo fraco, em metros, se dado.</summary>
    public double? LFracoM { get; init; }

    /// <summary>O comprimento entre contenções do flambamento lateral, em metros, se dado.</summary>
    public double? LbM { get; init; }

    /// <summary>
    /// O divisor dos limites de flecha da barra — o vão dividido por este número. Sem ele, vale
    /// o padrão do papel da barra.
    /// </summary>
    public double? DivisorDaFlecha { get; init; }

    /// <summary>Liga as duas extremidades a esta barra — em qualquer sentido.</summary>
    public bool Liga(int i, int j) => A == i && B == j || A == j && B == i;

    /// <summary>Toca o nó em qualquer lado dela.</summary>
    public bool Toca(int i) => A == i || B == i;

    /// <summary>Articula as duas extremidades.</summary>
    public BarraLivre Rotulada() => this with
    {
        LiberacoesNoInicio = Liberacao.T | Liberacao.My | Liberacao.Mz,
        LiberacoesNoFim = Liberacao.Rotula
    };

    /// <summary>O divisor da flecha que vale, deixada a do papel quando estiver em branco.</summary>
    public double DivisorDaFlechaEfetivo => DivisorDaFlecha ?? PadraoDaFlecha(Papel);

    /// <summary>A flecha padrão de cada papel, em função do vão (L/250 ou L/180).</summary>
    public static double PadraoDaFlecha(PapelLivre papel) => papel switch
    {
        PapelLivre.Viga or PapelLivre.Terca or PapelLivre.Caibro or PapelLivre.Ripa => 250,
        PapelLivre.Travessa => 180, // travessa de pilar de fachada: L/180
        _ => 0 // sem limite — fica só na resistência
    };
}

/// <summary>Concreto de um grupo de barras, na moldagem da seção.</summary>
public sealed record ConcretoDoGrupo
{
    /// <summary>A classe de resistência — "C30", ou outra que tenha resistência e módulo conhecidos.</summary>
    public string Fck { get; init; } = "C30";

    /// <summary>A largura da seção, em metros; sem ela, a seção é escolhida no dimensionamento.</summary>
    public double? BM { get; init; }

    /// <summary>A altura da seção, em metros.</summary>
    public double? HM { get; init; }

    /// <summary>A classe de agressividade ambiental.</summary>
    public ClasseDeAgressividade Classe { get; init; } = ClasseDeAgressividade.II;

    /// <summary>Se o dimensionamento vai escolhendo a seção de cada passo.</summary>
    public bool SecaoAutomatica => BM is null || HM is null;

    /// <summary>O concreto da classe de resistência, ou o C30 se ela não for conhecida.</summary>
    public ConcreteGrade Material => ConcreteGrade.Buscar(Fck) ?? ConcreteGrade.C30;

    /// <summary>O cobrimento, em metros, pela classe de agressividade.</summary>
    public double CobrimentoM =>
        Durabilidade.Cobrimento(new DadosDeDurabilidade(Classe, ControleDoCobrimento.ObraCorrente, false), PecaDeConcreto.PilarOuViga, Material).Metros;
}

/// <summary>Como dimensionar um grupo de barras — o esboço só diz onde botar a barra.</summary>
public sealed record GrupoLivre(string Nome)
{
    /// <summary>O nome do grupo — o que se escreve na barra.</summary>
    public string Nome { get; init; } = Nome;

    /// <summary>
    /// O perfil fixo, na designação dele — "USD_LEVE_200_30_22_2_38", "W200x42", "TUB_150_5" —, sem
    /// dimensionamento; em branco, o passo escolhe a partir dos Tipos.
    /// </summary>
    public string? PerfilFixo { get; init; }

    /// <summary>Os tipos de perfil que o passo pode escolher.</summary>
    public TiposDePerfil Tipos { get; init; } = TiposPadrao(PapelLivre.Outro);

    /// <summary>Se a barra é uma barra redonda, em vez de um perfil.</summary>
    public bool BarraRedonda { get; init; }

    /// <summary>Se a peça é comprada pronta.</summary>
    public bool PecaComprada { get; init; }

    /// <summary>O concreto do grupo, no concreto armado — ou null.</summary>
    public ConcretoDoGrupo? Concreto { get; init; }

    /// <summary>Se é de concreto armado.</summary>
    public bool DeConcreto => Concreto is not null;

    /// <summary>Se o passo ainda vai escolher o perfil deste grupo.</summary>
    public bool Automatico => PerfilFixo is null && Concreto is null;

    /// <summary>Os tipos de perfil que valem para um papel.</summary>
    public static TiposDePerfil TiposPadrao(PapelLivre papel) => papel switch
    {
        PapelLivre.Pilar => TiposDePerfil.CaixaDeU | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI,
        PapelLivre.Viga or PapelLivre.Terca or PapelLivre.Caibro or PapelLivre.Travessa =>
            TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.TuboRetangular | TiposDePerfil.PerfilI,
        PapelLivre.Ripa => TiposDePerfil.USimples | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular,
        PapelLivre.Banzo or PapelLivre.Diagonal or PapelLivre.Montante =>
            TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.CaixaDeU | TiposDePerfil.DuplaCantoneira | TiposDePerfil.TuboRetangular,
        _ => TiposDePerfil.USimples | TiposDePerfil.Ue | TiposDePerfil.Cantoneira | TiposDePerfil.TuboRetangular
    };

    /// <summary>O grupo padrão de um papel — os tipos dele, e a barra redonda no cabo e na corrente.</summary>
    public static GrupoLivre PadraoDo(PapelLivre papel, string nome) =>
        new(nome) { Tipos = TiposPadrao(papel), BarraRedonda = papel is PapelLivre.Tirante };
}

/// <summary>Uma carga aplicada ao esboço.</summary>
public abstract record CargaLivre
{
}

/// <summary>Uma força e um momento, num nó.</summary>
public sealed record CargaNoNo(int No, Vetor3 Forca, Vetor3 Momento) : CargaLivre;
