using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Building;

/// <summary>
/// Uma cota do desenho de uma ligação: de A a B, com o afastamento da linha de cota e o texto.
/// </summary>
public readonly record struct CotaDoDetalhe(Point2 A, Point2 B, double Afastamento, string Texto = "");

/// <summary>O desenho de uma ligação, em milímetros.</summary>
public sealed class DesenhoDaLigacao
{
    /// <summary>Pontos extremos de tudo o que será desenhado.</summary>
    public IEnumerable<Point2> Pontos =>
        Pecas.SelectMany(p => p).Concat(Chapas.SelectMany(p => p))
             .Concat(Furos.Select(f => f.Centro))
             .Concat(Soldas.SelectMany(s => new[] { s.De, s.Ate }))
             .Concat(Eixos.SelectMany(s => new[] { s.De, s.Ate }));

    /// <summary>As peças, no ponto de encontro das linhas; cada peça, poligonal em mm.</summary>
    public List<IReadOnlyList<Point2>> Pecas { get; } = [];

    /// <summary>As chapas, como contornos.</summary>
    public List<IReadOnlyList<Point2>> Chapas { get; } = [];

    /// <summary>Os furos: o centro e a cota de diâmetro.</summary>
    public List<(Point2 Centro, double ØMm)> Furos { get; } = [];

    /// <summary>As soldas, de um ponto a outro.</summary>
    public List<(Point2 De, Point2 Ate)> Soldas { get; } = [];

    /// <summary>Os eixos de referência, que andam com as coordenadas das peças.</summary>
    public List<(Point2 De, Point2 Ate)> Eixos { get; } = [];
    /// <summary>
    /// The corners follow the order (x0,y0), (x1,y0), (x1,y1), (x0,y1). The coordinates are not
    /// reordered, so swapped bounds give the same rectangle traced the other way round.
    /// </summary>
    public static IReadOnlyList<Point2> Retangulo(double x0, double y0, double x1, double y1) =>
        [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];
    /// <summary>Os textos da planta (nome da peça, o aparelho dos furos etc.).</summary>
    public List<(Point2 Onde, string Texto)> Textos { get; } = [];
    /// <summary>As cotas: uma distância entre dois pontos, com a linha de cota e os traços.</summary>
    public List<CotaDoDetalhe> Cotas { get; } = [];
}

/// <summary>Uma ligação dimensionada: as peças, as chapas, os parafusos ou as soldas; a massa de aço; a massa de parafuso e de chumbador; e o estado.</summary>
public sealed class LigacaoProjetada
{
    /// <summary>O nome com que aparece na planilha.</summary>
    public required string Nome { get; init; }
    /// <summary>
    /// Tipo decides, through EntraNoConcreto, whether this connection's bolts count as anchor bolts
    /// or as ordinary bolts. It is also the grouping key for Criticas.
    /// </summary>
    public required TipoDeLigacao Tipo { get; init; }
    /// <summary>Quantas vezes esta ligação se repete no galpão.</summary>
    public required int Quantidade { get; init; }
    /// <summary>
    /// Passa and Aproveitamento just read this result, so Criticas ranks connections by it.
    /// </summary>
    public required ResultadoDaVerificacao Verificacao { get; init; }

    /// <summary>A massa de aço das chapas de uma ligação.</summary>
    public double MassaDeChapaKg => Chapas.Sum(c => c.MassaKg * c.PorLigacao);
    /// <summary>A massa de parafuso de uma ligação.</summary>
    public double MassaDeParafusoKg => Parafusos.Sum(p => p.MassaKg * p.PorLigacao);

    /// <summary>
    /// This one count feeds either Parafusos or Chumbadores of LigacoesProjetadas, depending on
    /// Tipo. It is never counted in both.
    /// </summary>
    public int ParafusosPorLigacao => Parafusos.Sum(p => p.PorLigacao);
    /// <summary>Passou o mais exigido?</summary>
    public bool Passa => Verificacao.Passa;
    /// <summary>O que falta, em números: o desempenho do pior item.</summary>
    public double Aproveitamento => Verificacao.Aproveitamento;

    /// <summary>
    /// Each plate's MassaKg and Area are multiplied by PorLigacao here, then by Quantidade in the
    /// totals. The paint area takes both faces: Area 0.05 m², PorLigacao 2 and Quantidade 10 give 2
    /// × 0.05 × 2 × 10 = 2 m².
    /// </summary>
    public List<ChapaDaLigacao> Chapas { get; } = [];
    /// <summary>
    /// These masses go to MassaDeParafusosKg or to MassaDeChumbadoresKg according to Tipo, never to
    /// both.
    /// </summary>
    public List<ParafusosDaLigacao> Parafusos { get; } = [];
    public List<SoldaDaLigacao> Soldas { get; } = [];
    /// <summary>O desenho da ligação (planta de oficina e croqui), vetorial, em milímetros.</summary>
    public DesenhoDaLigacao Desenho { get; } = new();
    /// <summary>O cálculo dela: as peças, as chapas e os parafusos lado a lado.</summary>
    public string Resumo { get; set; } = "";
    /// <summary>A verificação da ancoragem do chumbador.</summary>
    public NordaVex.Structural.Design.Ancoragem.AncoragemVerificada? Ancoragem { get; set; }
}

/// <summary>
/// As opções com que o galpão é calculado, na ordem em que se escolhe: as ligações dos nós, os parafusos, o aço das chapas, como
/// as peças se unem, se há encaixe no banzo.
/// </summary>
public sealed record OpcoesDasLigacoes
{
    public LigacaoDosNos Nos { get; init; }
    /// <summary>
    /// This default is also the fallback in Do when the project's class name is not in the
    /// catalogue.
    /// </summary>
    public ClasseDeParafuso Classe { get; init; } = ClasseDeParafuso.A325;
    public BitolaDeParafuso Bitola { get; init; }
    /// <summary>
    /// This default is also the fallback in Do when the project's electrode name is not in the
    /// catalogue.
    /// </summary>
    public Eletrodo Eletrodo { get; init; } = Eletrodo.E70;
    public SteelGrade AcoDasChapas { get; init; } = SteelGrade.A36;
    public UniaoDasPecas Uniao { get; init; }
    /// <summary>
    /// Do always overwrites this with the project's EncaixeNoBanzo, so the default only holds for
    /// instances built directly.
    /// </summary>
    public bool Encaixe { get; init; } = true;

    /// <summary>As opções a partir do que está no projeto.</summary>
    public static OpcoesDasLigacoes Do(ProjetoDeGalpao p) => new()
    {
        Nos = p.LigacaoDosNos, Uniao = p.UniaoDasPecas, Encaixe = p.EncaixeNoBanzo,
        Classe = ClasseDeParafuso.Catalogo.FirstOrDefault(c => c.Nome == p.ClasseDoParafuso) ?? ClasseDeParafuso.A325,
        Bitola = BitolaDeParafuso.DoDiametroMm(p.DiametroDoParafusoMm),
        Eletrodo = Eletrodo.Catalogo.FirstOrDefault(e => e.Nome == p.Eletrodo) ?? Eletrodo.E70
    };
}

/// <summary>O resultado do galpão: as ligações dimensionadas e os totais.</summary>
public sealed class LigacoesProjetadas
{
    /// <summary>
    /// An empty list makes Passa true and Criticas empty. Criticas keeps, for each Tipo, the item
    /// with the highest Aproveitamento. A group is never empty, so MaxBy always finds one.
    /// </summary>
    public required IReadOnlyList<LigacaoProjetada> Itens { get; init; }
    /// <summary>Todas as ligações passam?</summary>
    public bool Passa => Itens.All(i => i.Passa);
    /// <summary>As ligações que clamam pela revisão, uma de cada tipo.</summary>
    public IEnumerable<LigacaoProjetada> Criticas => Itens.GroupBy(i => i.Tipo).Select(g => g.MaxBy(i => i.Aproveitamento)!);

    /// <summary>O que não teve jeito e teve de ir nas contas: o porquê, uma linha por peça (o mínimo do regulamento de um perfil, outro profissional depois da ligação…)</summary>
    public List<string> Avisos { get; } = [];

    /// <summary>A massa de aço de todas as chapas do galpão.</summary>
    public double MassaDeChapasKg => Itens.Sum(i => i.MassaDeChapaKg * i.Quantidade);
    /// <summary>A massa de aço de todos os parafusos do galpão.</summary>
    public double MassaDeParafusosKg => Itens.Where(i => !EntraNoConcreto(i.Tipo)).Sum(i => i.MassaDeParafusoKg * i.Quantidade);
    /// <summary>A massa do conjunto chumbador e contraporca dos apoios em concreto.</summary>
    public double MassaDeChumbadoresKg => Itens.Where(i => EntraNoConcreto(i.Tipo)).Sum(i => i.MassaDeParafusoKg * i.Quantidade);
    /// <summary>A quantidade de parafusos do galpão.</summary>
    public int Parafusos => Itens.Where(i => !EntraNoConcreto(i.Tipo)).Sum(i => i.ParafusosPorLigacao * i.Quantidade);
    /// <summary>A quantidade de chumbadores (e contraporcas) dos apoios em concreto.</summary>
    public int Chumbadores => Itens.Where(i => EntraNoConcreto(i.Tipo)).Sum(i => i.ParafusosPorLigacao * i.Quantidade);

    /// <summary>A ligação que ancora no concreto pede chumbador e contraporca.</summary>
    public static bool EntraNoConcreto(TipoDeLigacao t) => t is TipoDeLigacao.ApoioNoPilarDeConcreto or TipoDeLigacao.BaseDoPilar
        or TipoDeLigacao.FixacaoEmConcreto;

    /// <summary>Área de pintura (as duas faces de cada chapa) de todas as ligações.</summary>
    public double AreaDePinturaM2 => Itens.Sum(i => i.Chapas.Sum(c => 2 * c.Area * c.PorLigacao) * i.Quantidade);
}
