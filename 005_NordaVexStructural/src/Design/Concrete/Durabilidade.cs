namespace NordaVex.Structural.Design.Concrete;

/// <summary>Dados do projeto que fixam os cobrimentos de durabilidade (NBR 6118 7.4).</summary>
/// <param name="Classe">Classe de agressividade ambiental, NBR 6118 Tabela 6.1.</param>
/// <param name="Controle">Controle de execução do cobrimento (tolerância Δc).</param>
/// <param name="AguaCimentoAte045">Relação água/cimento ≤ 0,45.</param>
public sealed record DadosDeDurabilidade(
    ClasseDeAgressividade Classe = ClasseDeAgressividade.II,
    ControleDoCobrimento Controle = ControleDoCobrimento.Fabrica,
    bool AguaCimentoAte045 = true);

/// <summary>Cobrimento exigido pela norma e a conta de onde saiu.</summary>
public readonly record struct CobrimentoExigido(double Milimetros, string Conta)
{
    /// <summary>
    /// Covers are kept in millimetres; this converts them to the metres used by the section
    /// geometry.
    /// </summary>
    public double Metros => Milimetros / 1000.0;
}
