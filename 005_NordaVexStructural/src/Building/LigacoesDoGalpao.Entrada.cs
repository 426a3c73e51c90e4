using NordaVex.Core.Geometry;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using System.Collections.Generic;
using static NordaVex.Structural.Design.MemoriaDeCalculo;
using static NordaVex.Structural.Model.Nbr8681;

namespace NordaVex.Structural.Building;

/// <summary>
/// As ligações do galpão e o seu detalhe, calculados com o mesmo modelo que a estrutura
/// usa. A memória DENTRO do detalhe é a mesma que o cliente coleta: vem do mesmo
/// <c>MemoriaDeCalculo</c> das verificações (KISS), sem cálculo paralelo.
/// </summary>
public static partial class LigacoesDoGalpao
{
    public sealed partial record Entrada
    {
        public required ProjetoDeGalpao Projeto { get; init; }
        public required GalpaoEstrutural.ModeloDoGalpao Modelo { get; init; }
        public required IReadOnlyList<ResultadoDaAnalise> Resultados { get; init; }
        /// <summary>
        /// Optional members stay null when that part of the shed is not designed.
        /// </summary>
        public Nbr8800Connections.ChapaDeBase? ChapaDeBase { get; init; }
        public SecaoRetangular? SecaoDoPilar { get; init; }
        public required SteelProfile PerfilDaTerca { get; init; }
        public FundacaoProjetada? Fundacao { get; init; }
        public (double Vertical, double Lateral) ReacaoDaTerca { get; init; }
        public double TangencialDaTerca { get; init; }
    }

    /// <summary>
    /// Os solicitantes do nó vistos de longe: a resultante no baricentro do feixe e o
    /// momento dela nos eixos locais (theory.md).
    /// </summary>
    internal readonly record struct AcaoNoNo(Vetor3 Forca, Vetor3 Momento)
    {
        /// <summary>
        /// Identity for the + operator, so actions can be summed from zero.
        /// </summary>
        public static AcaoNoNo Zero => new(Vetor3.Zero, Vetor3.Zero);

        /// <summary>
        /// Sums force and moment component by component; valid only when both actions refer to the
        /// same centroid and local axes.
        /// </summary>
        public static AcaoNoNo operator +(AcaoNoNo a, AcaoNoNo b) =>
            new(a.Forca + b.Forca, a.Momento + b.Momento);
    }
}
