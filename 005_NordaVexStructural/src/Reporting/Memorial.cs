using System.Text.RegularExpressions;
using NordaVex.Structural.Design;

namespace NordaVex.Structural.Reporting;

/// <summary>O quadro de conferência NBR 8800: o padrão, como calculado, o máximo admissível e o resultado.</summary>
public sealed record Conferencia(string Peca, string Perfil, IReadOnlyList<Verificacao> Itens) : BlocoDoMemorial;

/// <summary>Uma nota ao memorial. Grave: destaca em vermelho.</summary>
public sealed record Aviso(string Texto, bool Grave = false) : BlocoDoMemorial;

/// <summary>Um desenho — a chave (ChaveSchema) de um isométrico ou de um corte.</summary>
public sealed record Figura(string Titulo, string Chave, float AlturaPt = 230) : BlocoDoMemorial;

/// <summary>
/// Uma seção numerada. |Secao| já entrega o título com o número: só basta chamar |Texto|, |Valor|,
/// |Grade| ou |Verificar|.
/// </summary>
public sealed class SecaoDoMemorial
{
    /// <summary>O título — em geral com o número à frente, como |"1. Dados de projeto"|.</summary>
    public required string Titulo { get; init; }

    /// <summary>
    /// Blocos keeps the order of the calls, which is the order the section is written in; every
    /// builder method returns this so calls can be chained.
    /// </summary>
    public List<BlocoDoMemorial> Blocos { get; } = [];

    /// <summary>Um parágrafo.</summary>
    public SecaoDoMemorial Texto(string t, bool destaque = false)
    { Blocos.Add(new Paragrafo(t, destaque)); return this; }

    /// <summary>Um rótulo, um valor e a observação — uma linha de dado do projeto.</summary>
    public SecaoDoMemorial Valor(string rotulo, string valor, string obs = "")
    { Blocos.Add(new Dado(rotulo, valor, obs)); return this; }

    /// <summary>Uma tabela — a grade de cálculo carregada num determinante ou num feixe.</summary>
    public SecaoDoMemorial Grade(IReadOnlyList<string> cabecalho, IReadOnlyList<IReadOnlyList<string>> linhas)
    { Blocos.Add(new Tabela(cabecalho, linhas)); return this; }

    /// <summary>O quadro de conferência do perfil, seguido dos avisos da verificação.</summary>
    public SecaoDoMemorial Verificar(ResultadoDaVerificacao r)
    {
        // The check table goes in before its notes, so the notes read right after the table they
        // belong to; the table holds the same list as r.Verificacoes, so Memorial.Aproveitamento
        // and Memorial.Passa count these items.
        Blocos.Add(new Conferencia(r.Peca, r.Perfil, r.Verificacoes));
        // Notes from the check are added with Grave left false, so they never show in red; a grave
        // note has to go through Alertar.
        foreach (var a in r.Avisos) Blocos.Add(new Aviso(a));
        return this;
    }

    /// <summary>Uma nota ao memorial — em vermelho, se for grave.</summary>
    public SecaoDoMemorial Alertar(string texto, bool grave = false)
    { Blocos.Add(new Aviso(texto, grave)); return this; }

    /// <summary>Um desenho — a chave (ChaveSchema) de um isométrico ou de um corte.</summary>
    public SecaoDoMemorial Desenho(string titulo, string chave, float alturaPt = 230)
    { Blocos.Add(new Figura(titulo, chave, alturaPt)); return this; }
}

/// <summary>
/// O memorial de cálculo — o documento que a norma pede que exista. Lista soltas de avisos não
/// bastam: a conferência NBR 8800 tem que produzir um documento assinável.
/// </summary>
public sealed class Memorial
{
    /// <summary>O texto padrão da declaração de responsabilidade técnica.</summary>
    public const string Responsabilidade =
        "Este memorial foi gerado pelo RaltaVik. A responsabilidade técnica pelo projeto, pela " +
        "adequação das hipóteses e pela conferência dos resultados é do profissional habilitado que " +
        "o assina.";

    public required string Titulo { get; init; }
    public string Obra { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string Responsavel { get; set; } = "";
    /// <summary>
    /// DateTime.Now is the local clock at the moment the memorial object is built, not when the
    /// file is written; set it to fix the date of a revision.
    /// </summary>
    public DateTime Data { get; set; } = DateTime.Now;
    /// <summary>
    /// Defaults to the program version in Normas, so a memorial rebuilt by a newer program reports
    /// the newer version unless this is set.
    /// </summary>
    public string VersaoDoPrograma { get; set; } = Normas.VersaoDoPrograma;
    /// <summary>
    /// The order of this list is the section order and the source of each section's number.
    /// </summary>
    public List<SecaoDoMemorial> Secoes { get; } = [];

    /// <summary>
    /// A revisão deste documento — /A, /B, … Como o arquiteto de uma etapa carrega este documento no
    /// DOCX de outra, a revisão viaja junto e, num sistema com gerenciamento eletrônico de documentos,
    /// alimenta a conferência do documento.
    /// </summary>
    public string Revisao { get; set; } = "";

    /// <summary>
    /// A cronologia das mudanças do cálculo — como a análise avançada anexa à conferência: para cada
    /// revisão, os resultados de antes e depois. Vai no memorial (ou num anexo) do projeto.
    /// </summary>
    public List<RevisaoDoCalculo> Revisoes { get; } = [];

    /// <summary>
    /// A declaração em destaque na página de responsabilidade técnica — o papel da ferramenta e o
    /// papel do profissional: a ferramenta calcula, o profissional habilitado assina.
    /// </summary>
    public string AvisoDeResponsabilidade { get; set; } =
        "Este memorial foi gerado pelo RaltaVik. A responsabilidade técnica pelo projeto, pela " +
        "adequação das hipóteses e pela conferência dos resultados é do profissional habilitado que " +
        "o assina.";

    /// <summary>A figura da capa — o oblíquo estereométrico ou uma planta.</summary>
    public string? FiguraDaCapa { get; set; }

    /// <summary>
    /// Uma seção numerada a partir do título. Se o título já vier numerado (`"1. Dados de projeto"`),
    /// o número dado é descartado e a seção recebe o número da sua posição no memorial.
    /// </summary>
    public SecaoDoMemorial Secao(string titulo)
    {
        // Tira o número do título — a numeração segue a ordem das seções.
        var limpo = Regex.Replace(titulo, @"^\d+\.\s*", "");
        // Numbering comes from the position in Secoes, so a section added third is titled "3. …"
        // even if called as "7. Cargas"; sections are never removed here, so numbers stay in
        // sequence. A title with two prefixes, like "1. 2. X", loses only the first one.
        var s = new SecaoDoMemorial { Titulo = $"{Secoes.Count + 1}. {limpo}" };
        Secoes.Add(s);
        return s;
    }

    /// <summary>Um número no padrão brasileiro.</summary>
    public static string Numero(double v, int casas = 2) =>
        v.ToString($"N{casas}", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>As verificações de todas as peças — das conferências.</summary>
    public IEnumerable<Verificacao> TodasAsVerificacoes =>
        Secoes.SelectMany(s => s.Blocos).OfType<Conferencia>().SelectMany(c => c.Itens);

    /// <summary>O aproveitamento do pior membro do documento.</summary>
    public double Aproveitamento => TodasAsVerificacoes.Select(v => v.Aproveitamento).DefaultIfEmpty(0).Max();

    /// <summary>O selo — se todo o documento passa.</summary>
    public bool Passa => TodasAsVerificacoes.All(v => v.Passa);
}
