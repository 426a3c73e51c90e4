using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Fabricacao;

public static partial class DesenhosDeFabricacao
{
    private sealed partial class Desenhista
    {
    }

    /// <summary>Escala e canto de um papel.</summary>
    private sealed class Folha
    {
        public Folha(Point2 canto, double escala, PaperSize papel)
        {
            Canto = canto;
            Escala = escala;
            Papel = papel;
        }

        public Point2 Canto { get; }

        public double Escala { get; }

        public PaperSize Papel { get; }

        /// <summary>
        /// Maps a point given in paper millimetres to drawing units: scaled by Escala and offset
        /// from Canto. With Escala 50 and Canto (1000, 0), paper (10, 4) lands at (1500, 200).
        /// </summary>
        public Point2 P(double xMm, double yMm) => new(Canto.X + xMm * Escala, Canto.Y + yMm * Escala);

        /// <summary>
        /// Scales a paper length only, with no offset, so it suits text heights and gaps rather
        /// than positions.
        /// </summary>
        public double U(double mmDePapel) => mmDePapel * Escala;
    }
}

public sealed record PranchaDeFabricacao(string Titulo, PaperSize Papel, double Escala, Point2 Canto);

public sealed record JogoDePranchas(List<Entity> Entidades, IReadOnlyList<PranchaDeFabricacao> Pranchas);

/// <summary>
/// Projetar turns a model point into a point on the sheet.
/// </summary>
public sealed record VistaDeFabricacao(string Titulo, Func<Vetor3, Point2> Projetar, bool Cotada, bool Elevacao);
