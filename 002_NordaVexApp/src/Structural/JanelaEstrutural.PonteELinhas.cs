/*
 * Holds the crane inputs and the row types behind this window's tables and setup assistant. Each
 * crane setter hands MudarPonte a lambda that copies the crane value with one property replaced.
 * Only the fatigue-detail setter also calls ProjetoMudou afterwards. TextoComOrigem turns a value
 * with its source into display text.
 */
using System.Windows;
using NordaVex.Structural.Design;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Reporting;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural : Window
{
    // ---- Ponte rolante ----

    private void AlterarAfastamentoDoTrilho(double n)
    {
        MudarPonte(x => x with { AfastamentoDoTrilhoM = n });
    }

    private void AlterarPesoDoTrilho(double n)
    {
        MudarPonte(x => x with { PesoDoTrilhoKnM = n });
    }

    private void AlterarFracaoLongitudinal(double n)
    {
        MudarPonte(x => x with { FracaoLongitudinal = n });
    }

    private void AlterarCiclosDeFadiga(double n)
    {
        MudarPonte(x => x with { CiclosDeFadiga = n });
    }

    /// <summary>
    /// Unlike the numeric setters above, this one follows the MudarPonte call with ProjetoMudou, in
    /// that order.
    /// </summary>
    private void AlterarDetalheDeFadiga(CategoriaDeFadiga c)
    {
        MudarPonte(x => x with { Detalhe = c });
        ProjetoMudou();
    }

    internal static string TextoComOrigem((double Valor, string Origem) x, string unidade)
    {
        // The negated comparison sends zero, negatives, tiny values and NaN to the dash. For
        // example, (3.14159, "tabela") with "kN" gives "3.14 kN (tabela)", since the format keeps
        // at most two decimals.
        if (!(x.Valor > 1e-06))
            return "—";
        return $"{x.Valor:0.##} {unidade} ({x.Origem})";
    }

    internal sealed record LinhaDoEstudo(
        Alternativa Alternativa,
        string Posicao,
        string Descricao,
        string Custo,
        string Diferenca,
        string PorM2,
        string Aco,
        string Aproveitamento);

    private sealed class LinhaDeNo
    {
        public int Indice { get; init; }
        public int Numero { get; init; }
        /// <summary>
        /// X and Y have setters while the other members are init-only, so only the coordinates can
        /// change after the row is built.
        /// </summary>
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string Papel { get; init; } = "";
    }

    public sealed class LinhaDeSondagem
    {
        public double Profundidade { get; set; }
        public int N { get; set; }
        /// <summary>
        /// The soil starts as the display name EstacaPeloSpt gives for clay.
        /// </summary>
        public string Solo { get; set; } = EstacaPeloSpt.Nome(TipoDeSolo.Argila);
    }

    private sealed class RespostasDoAssistente
    {
        public int Telha;
        /// <summary>
        /// Each default constructs its own ProjetoDeGalpao and copies one property, so the answers
        /// start from that project's defaults.
        /// </summary>
        public double Largura = new ProjetoDeGalpao().LarguraM;
        public double Comprimento = new ProjetoDeGalpao().ComprimentoM;
        public double PeDireito = new ProjetoDeGalpao().PeDireitoM;
        public CidadeDoVento Cidade = IsopletasDasCidades.Buscar("Naviraí");
        public TipoDePilar Pilar = new ProjetoDeGalpao().TipoDePilar;
    }

    private sealed class LinhaDeBarra
    {
        public int Id { get; init; }
        public double Taxa { get; init; }
        public string Grupo { get; init; } = "";
        public string Perfil { get; init; } = "";
        public string L { get; init; } = "";
        public string Tracao { get; init; } = "";
        public string Compressao { get; init; } = "";
        public string Aproveitamento { get; init; } = "";
        public string Critica { get; set; } = "";
    }
}
