using NordaVex.Structural.Materials;

namespace NordaVex.Structural.Design.Concrete;

/// <summary>
/// Durabilidade segundo a NBR 6118:2014 e a NBR 9062: a classe de concreto, a relação água-cimento e o cobrimento
/// exigidos pela classe de agressividade do ambiente.
/// </summary>
public static class Durabilidade
{
    /// <summary>
    /// O índice da coluna das tabelas para a classe de agressividade.
    /// </summary>
    private static int I(ClasseDeAgressividade c) => (int)c - 1;

    /// <summary>
    /// A classe de concreto mínima, na tabela sete vírgula um.
    /// </summary>
    public static double FckMinimoMpa(ClasseDeAgressividade c, bool protendido) =>
        protendido ? new[] { 25, 30, 35, 40 }[I(c)] : new[] { 20, 25, 30, 40 }[I(c)];

    /// <summary>
    /// A relação água-cimento máxima, na tabela sete vírgula um.
    /// </summary>
    public static double AguaCimentoMaxima(ClasseDeAgressividade c, bool protendido) =>
        protendido ? new[] { 0.60, 0.55, 0.50, 0.45 }[I(c)] : new[] { 0.65, 0.60, 0.55, 0.45 }[I(c)];

    /// <summary>
    /// Se a peça é protendida, para a escolha da coluna da tabela.
    /// </summary>
    public static bool Protendida(PecaDeConcreto p) => p is PecaDeConcreto.VigaProtendida
        or PecaDeConcreto.LajeProtendida or PecaDeConcreto.LajeAlveolar;

    /// <summary>
    /// O cobrimento nominal mínimo, na tabela sete vírgula dois, em milímetros.
    /// </summary>
    public static double Tabela72(ClasseDeAgressividade c, PecaDeConcreto p) => p switch
    {
        PecaDeConcreto.Laje => new double[] { 20, 25, 35, 45 }[I(c)],
        PecaDeConcreto.PilarOuViga => new double[] { 25, 30, 40, 50 }[I(c)],
        PecaDeConcreto.ContatoComOSolo => new double[] { 30, 30, 40, 50 }[I(c)],
        PecaDeConcreto.LajeProtendida or PecaDeConcreto.LajeAlveolar => new double[] { 25, 30, 40, 50 }[I(c)],
        _ => new double[] { 30, 35, 45, 55 }[I(c)],
    };

    /// <summary>
    /// O piso do cobrimento, em milímetros, abaixo do qual a redução pela qualidade do concreto não desce.
    /// </summary>
    public static double PisoDaFabrica(PecaDeConcreto p) => p switch
    {
        PecaDeConcreto.Laje => 15,
        PecaDeConcreto.LajeAlveolar => 20,
        PecaDeConcreto.VigaProtendida or PecaDeConcreto.LajeProtendida => 25,
        _ => 20,
    };

    /// <summary>
    /// O nome da peça na língua da tabela sete vírgula dois.
    /// </summary>
    public static string Nome(PecaDeConcreto p) => p switch
    {
        PecaDeConcreto.Laje => "laje / placa armada",
        PecaDeConcreto.ContatoComOSolo => "em contato com o solo",
        PecaDeConcreto.VigaProtendida => "viga protendida",
        PecaDeConcreto.LajeProtendida => "laje protendida",
        PecaDeConcreto.LajeAlveolar => "laje alveolar protendida",
        _ => "pilar / viga armado",
    };

    /// <summary>
    /// O cobrimento nominal exigido, com a conta explicada.
    /// </summary>
    /// <param name="aguaCimentoAte045">Se a relação água-cimento do traço não passa de 0,45. A redução pela qualidade do concreto (9.2.1.1.2 da NBR 9062)
    /// só é aplicada quando este informe é dado e o fck chega a 40 MPa.</param>
    /// <param name="fckMpa">O fck do traço, para a mesma exigência.</param>
    public static CobrimentoExigido Cobrimento(DadosDeDurabilidade d, PecaDeConcreto p,
        ConcreteGrade concreto) =>
        Cobrimento(d.Classe, p, d.Controle, d.AguaCimentoAte045, Unidades.ParaMPa(concreto.Fck));

    /// <inheritdoc cref="Cobrimento(DadosDeDurabilidade, PecaDeConcreto, ConcreteGrade)"/>
    public static CobrimentoExigido Cobrimento(ClasseDeAgressividade classe, PecaDeConcreto p,
        ControleDoCobrimento controle, bool aguaCimentoAte045, double fckMpa)
    {
        // The tables are indexed by (int)classe - 1, so the enum must start at 1 for CAA I; a
        // value outside 1..4 throws IndexOutOfRangeException.
        double nominal = Tabela72(classe, p);
        string conta = $"tabela 7.2 (CAA {classe}, {Nome(p)}): {nominal:0} mm";
        // Site execution keeps the full table value, which already carries the 10 mm tolerance;
        // only factory control earns the reductions below.
        if (controle == ControleDoCobrimento.ObraCorrente)
            return new CobrimentoExigido(nominal, conta + " (Δc = 10 mm, obra corrente)");

        // Factory control takes 5 mm off the table value. For example, a beam in CAA II goes from
        // 30 to 25 mm.
        nominal -= 5;
        conta += $" − 5 (Δc = 5 mm, controle de fábrica: 7.4.7.4 e NBR 9062, 9.2.1.1.1) = {nominal:0} mm";

        // A redução por fck ≥ 40 e a/c ≤ 0,45 (9.2.1.1.2) não vale para lajes protendidas e alveolares em CAA III e IV (9.2.1.1.3).
        bool classeQuatro = p is PecaDeConcreto.LajeProtendida or PecaDeConcreto.LajeAlveolar
            && classe >= ClasseDeAgressividade.III;
        // The 1e-9 slack lets an fck converted to exactly 40 MPa pass despite rounding. Both
        // conditions are needed, and prestressed or hollow-core slabs in CAA III and IV are
        // excluded.
        if (aguaCimentoAte045 && fckMpa >= 40 - 1e-9 && !classeQuatro)
        {
            double comRedução = Math.Max(nominal - 5, PisoDaFabrica(p));
            // The text is extended only when the floor still allows a real reduction, so the
            // explanation never shows a "− 0" step.
            if (comRedução < nominal - 1e-9)
            {
                conta += $"; fck ≥ 40 e a/c ≤ 0,45 (9.2.1.1.2): − {nominal - comRedução:0} = {comRedução:0} mm"
                       + $" (piso {PisoDaFabrica(p):0})";
                nominal = comRedução;
            }
        }
        else if (aguaCimentoAte045 && fckMpa >= 40 - 1e-9 && classeQuatro)
            conta += "; a redução de 9.2.1.1.2 não vale para esta peça em CAA III e IV (9.2.1.1.3)";

        // Milimetros is the required minimum, and Conta is the readable chain of steps that led to
        // it.
        return new CobrimentoExigido(nominal, conta);
    }

    /// <summary>
    /// Verifica um pilar, uma viga ou uma laje contra a agressividade do ambiente do edifício — a classe de concreto, a relação
    /// água-cimento e o cobrimento —, em um único lugar do programa.
    /// </summary>
    /// <param name="peca">O nome da peça, para o relato.</param>
    /// <param name="p">O tipo da peça na tabela sete vírgula dois.</param>
    /// <param name="d">A classe de agressividade do edifício e o controle do cobrimento.</param>
    /// <param name="concreto">O traço escolhido para a peça.</param>
    /// <param name="cobrimentoUsadoMm">O cobrimento efetivamente posto; nulo quando ele não é verificado aqui.</param>
    /// <param name="maiorBarraMm">A maior bitola, para a exigência de cobrimentoNominal igual ou superior a um diâmetro.</param>
    public static void Verificar(ResultadoDaVerificacao r, string peca, PecaDeConcreto p,
        DadosDeDurabilidade d, ConcreteGrade concreto, double? cobrimentoUsadoMm,
        double maiorBarraMm = 0)
    {
        // Prestressed pieces, including hollow-core slabs, use the stricter prestressed column of
        // table 7.1.
        bool protendido = Protendida(p);
        double fckMinimo = FckMinimoMpa(d.Classe, protendido);
        // Only fck is compared with a number. The water-cement limit is only reported, because the
        // mix's ratio is not an input here.
        r.Acrescentar(peca + ": concreto mínimo", "NBR 6118:2014, tabela 7.1",
            fckMinimo, Unidades.ParaMPa(concreto.Fck), "MPa",
            $"CAA {d.Classe}, {(protendido ? "protendido" : "armado")}: fck ≥ {fckMinimo:0} MPa" +
            $" e a/c ≤ {AguaCimentoMaxima(d.Classe, protendido):0.00} (a relação água/cimento é da dosagem da fábrica); usado {concreto.Nome}");

        CobrimentoExigido cobrimento = Cobrimento(d, p, concreto);
        // A null cover skips this check and also the bar-diameter check below.
        if (cobrimentoUsadoMm is { } usado)
            r.Acrescentar(peca + ": cobrimento", "NBR 6118:2014, 7.4.7 e NBR 9062:2017, 9.2.1.1",
                cobrimento.Milimetros, usado, "mm",
                $"{cobrimento.Conta}; usado {usado:0} mm");
        // A zero or negative bar size skips the check that the cover is at least one bar diameter.
        if (maiorBarraMm > 0 && cobrimentoUsadoMm is { } cob)
            r.Acrescentar(peca + ": cobrimento × barra", "NBR 6118:2014, 7.4.7.5 a)", maiorBarraMm, cob, "mm",
                $"cnom ≥ φ da barra: {cob:0} mm ≥ {maiorBarraMm:0.#} mm");
    }
}
