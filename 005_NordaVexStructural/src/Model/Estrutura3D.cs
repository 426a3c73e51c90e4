/*
 * Models a 3D frame: nodes with per-degree-of-freedom restraints and optional springs, bars
 * joining two nodes with stiffness, end releases and a local axis system, and nodal and
 * distributed loads attached to nodes and bars. Degrees of freedom are indexed 0 to 5 as Ux, Uy,
 * Uz, Rx, Ry, Rz in both Apoio3D.Trava and MolaDeApoio3D.De. A bar reads its nodes' positions to
 * derive its length and its local axes.
 */
using NordaVex.Structural.Loads;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Model;

//
// Analise de estrutura tridimensional
//
// 1) No e Barra3D: a malha. O apoio de cada no e um conjunto de seis
//    travamentos por grau de liberdade. Liberacoes por barra separam a
//    extremidade rotulada de uma barra continua.
//
// 2) RigidezDaBarra: o que representa a barra numa malha. EA, EI forte,
//    EI fraco e GJ.
//

public readonly record struct Apoio3D(bool Ux, bool Uy, bool Uz, bool Rx, bool Ry, bool Rz)
{
    public static readonly Apoio3D Livre  = new(false, false, false, false, false, false);
    /// <summary>
    /// Fixo restrains the three translations and leaves every rotation free.
    /// </summary>
    public static readonly Apoio3D Fixo   = new(true,  true,  true,  false, false, false);
    public static readonly Apoio3D Engaste = new(true,  true,  true,  true,  true,  true);

    public bool Ux { get; init; } = Ux;
    public bool Uy { get; init; } = Uy;
    public bool Uz { get; init; } = Uz;
    public bool Rx { get; init; } = Rx;
    public bool Ry { get; init; } = Ry;
    public bool Rz { get; init; } = Rz;

    /// <summary>
    /// Any index other than 0 to 4, including negatives or values above 5, falls through to Rz, so
    /// callers must pass 0 to 5.
    /// </summary>
    public bool Trava(int grau) => grau switch
    {
        0 => Ux, 
        1 => Uy, 
        2 => Uz,
        3 => Rx, 
        4 => Ry, 
        _ => Rz,
    };

    /// <summary>
    /// Counts restrained degrees, for example Fixo gives 3 and Engaste gives 6.
    /// </summary>
    public int Travados => (Ux ? 1 : 0) + (Uy ? 1 : 0) + (Uz ? 1 : 0) + (Rx ? 1 : 0) + (Ry ? 1 : 0) + (Rz ? 1 : 0);

    public bool AlgumTravado => Travados > 0;
}

public readonly record struct MolaDeApoio3D(double Kx, double Ky, double Kz, double Krx, double Kry, double Krz)
{
    public double Kx { get; init; } = Kx;
    public double Ky { get; init; } = Ky;
    public double Kz { get; init; } = Kz;
    public double Krx { get; init; } = Krx;
    public double Kry { get; init; } = Kry;
    public double Krz { get; init; } = Krz;

    public double De(int grau) => grau switch
    {
        0 => Kx, 
        1 => Ky, 
        2 => Kz,
        3 => Krx, 
        4 => Kry, 
        _ => Krz,
    };

    /// <summary>
    /// Only strictly positive stiffness counts here and in Graus; zero or negative values are still
    /// returned by De.
    /// </summary>
    public bool Alguma => Kx > 0 || Ky > 0 || Kz > 0 || Krx > 0 || Kry > 0 || Krz > 0;
    
    public int Graus => (Kx > 0 ? 1 : 0) + (Ky > 0 ? 1 : 0) + (Kz > 0 ? 1 : 0) + (Krx > 0 ? 1 : 0) + (Kry > 0 ? 1 : 0) + (Krz > 0 ? 1 : 0);
}

public sealed class No3D
{
    public required int Id    { get; init; }
    public required double X  { get; init; }
    public required double Y  { get; init; }
    public required double Z  { get; init; }

    public Apoio3D Apoio               { get; set; } = Apoio3D.Livre;
    /// <summary>
    /// Null means the node has no spring.
    /// </summary>
    public MolaDeApoio3D? Mola         { get; set; }
    public string Rotulo               { get; set; } = "";

    public Vetor3 Posicao => new(X, Y, Z);

    public double DistanciaAte(No3D o) => (o.Posicao - Posicao).Comprimento;

    public override string ToString() => $"N{Id} ({X:0.###}, {Y:0.###}, {Z:0.###})";
}

// A rigidez que uma barra representa na malha: EA, EI forte, EI fraco, GJ.
public sealed record RigidezDaBarra(string Nome, double EA, double EIForte, double EIFraco, double GJ)
{
    // Secao retangular b x h. A torcao de Saint-Venant numa barra fina assim:
    // 0,4 x E x Idt.
    public static RigidezDaBarra Retangular(string nome, double e, double b, double h, double fatorDeRigidez = 1)
    {
        var menor = Math.Min(b, h);
        var maior = Math.Max(b, h);

        // Torsion factor from the short-to-long side ratio; a square gives 1/3 - 0.21 x (11/12) ≈
        // 0.141, and a very thin strip tends to 1/3.
        var fator = 1.0 / 3.0 - 0.21 * (menor / maior) * (1 - Math.Pow(menor / maior, 4) / 12);

        // Depends only on the short and long sides, so swapping b and h gives the same value.
        var idt = fator * maior * menor * menor * menor;

        // EIForte uses h cubed and EIFraco uses b cubed; fatorDeRigidez scales only these two
        // bending terms, and GJ takes G as 0.4 times E.
        return new RigidezDaBarra(nome,
            EA:      e * b * h,
            EIForte: fatorDeRigidez * e * b * h * h * h / 12.0,
            EIFraco: fatorDeRigidez * e * h * b * b * b / 12.0,
            GJ:      0.4 * e * idt);
    }
}

public sealed class Barra3D
{
    public required int Id { get; init; }
    public required No3D Inicio { get; init; }
    public required No3D Fim { get; init; }

    // A barra que forma par com esta.
    public Barra3D Par { get; private set; }

    /// <summary>
    /// Sets both links, so each bar of the pair points to the other.
    /// </summary>
    public static void FormarPar(Barra3D a, Barra3D b)
    {
        a.Par = b;
        b.Par = a;
    }

    public string Grupo { get; set; } = "";

    public PapelDaBarra Papel { get; set; } = PapelDaBarra.Outro;

    public SteelProfile Perfil { get; set; }
    
    public RigidezDaBarra Rigidez { get; set; }

    // Direcao de referencia para montar o sistema local da barra.
    public Vetor3? Referencia                { get; set; }
    
    public Vetor3? ReferenciaDaAlmaHorizontal { get; set; }
    
    /// <summary>
    /// The horizontal-web reference is used in Eixos only when it is set and GiroDaSecao.Vale
    /// accepts the role and profile; otherwise Referencia is used.
    /// </summary>
    public bool SecaoGirada => ReferenciaDaAlmaHorizontal is { } && GiroDaSecao.Vale(Papel, Perfil);

    public Liberacao LiberacoesNoInicio { get; set; }
    
    public Liberacao LiberacoesNoFim    { get; set; }

    public bool SoTracao { get; set; }

    public double Comprimento => Inicio.DistanciaAte(Fim);

    /// <summary>
    /// Adds torsion and both moment releases at the start and the Rotula flags at the end; |= keeps
    /// releases already set, and returning this allows chaining.
    /// </summary>
    public Barra3D Rotular()
    {
        LiberacoesNoInicio |= Liberacao.T | Liberacao.My | Liberacao.Mz;
        
        LiberacoesNoFim |= Liberacao.Rotula;
        
        return this;
    }

    public (Vetor3 x, Vetor3 y, Vetor3 z) Eixos()
    {
        Vetor3 ex;
        Vetor3 ey;
        Vetor3 ez;
        
        var d = Fim.Posicao - Inicio.Posicao;
        
        ex = d.Normalizado();

        var r = SecaoGirada ? ReferenciaDaAlmaHorizontal : Referencia;
        
        // With no reference, global Z is used unless the bar is nearly vertical, then global X, so
        // the default is never almost parallel to the bar.
        ey = r ?? (Math.Abs(ex.Z) > 0.999 ? Vetor3.EixoX : Vetor3.EixoZ);

        // Removes the component along the bar axis, leaving a vector perpendicular to it.
        ez = ey - ey.Ponto(ex) * ex;

        // A reference parallel to the bar projects to almost zero, so the automatic axis is
        // projected instead.
        if (ez.Comprimento < 1e-9)
        {
            var auxiliar = Math.Abs(ex.Z) > 0.999 ? Vetor3.EixoX : Vetor3.EixoZ;
            
            ez = auxiliar - auxiliar.Ponto(ex) * ex;
        }
        
        ez = ez.Normalizado();

        // The projected reference is returned as local y and local z is x cross y; a bar along
        // global X with no reference gives y = (0,0,1) and z = (0,-1,0).
        return (ex, ez, ex.Vetorial(ez));
    }

    public override string ToString() => $"B{Id}: N{Inicio.Id}→N{Fim.Id} ({Perfil.Nome})";
}

public readonly record struct CargaNodal3D(No3D No, Vetor3 Forca, Vetor3 Momento)
{
    public No3D No { get; init; } = No;
    
    public Vetor3 Forca { get; init; } = Forca;
    
    public Vetor3 Momento { get; init; } = Momento;
}

// Distribuida na barra. A ordenada vai de WInicio a WFim ao longo da barra.
public readonly record struct CargaDistribuida3D(Barra3D Barra, Vetor3 WInicio, Vetor3 WFim, ReferenciaDaCarga3D Referencia = ReferenciaDaCarga3D.GlobalNoComprimento)
{
    public Barra3D Barra { get; init; } = Barra;
    
    public Vetor3 WInicio { get; init; } = WInicio;
    
    public Vetor3 WFim { get; init; } = WFim;

    /// <summary>
    /// Defaults to GlobalNoComprimento when omitted.
    /// </summary>
    public ReferenciaDaCarga3D Referencia { get; init; } = Referencia;
}
