using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Building;

namespace NordaVex.Structural.Fabricacao;

public static partial class DesenhosDeFabricacao
{
    private sealed partial class Desenhista
    {
        /// <summary>A folha da viga de rolamento: elevação de pórtico a pórtico, seção a 1:10 e as cargas de roda.</summary>
        public void Rolamento(FabricacaoDoGalpao fab)
        {
            VigaDeRolamento v = fab.Calculo.VigaDeRolamento!;
            double vao = v.VaoM * 1000, h = v.AlturaM * 1000;
            // Folha multiplies paper millimetres by the scale, so a larger value draws smaller;
            // taking the maximum keeps the span within 640 and the height within 120 paper
            // millimetres at once.
            double escala = Math.Max(EscalaQueCabe(vao, 640), EscalaQueCabe(h, 120));
            Folha f = Abrir("Viga de rolamento — fabricação", PaperSize.A1, escala);
            // Spans per rail are frames minus one, e.g. 6 frames give 5 spans.
            Texto(f, $"VIGA DE ROLAMENTO {v.Nome} — {fab.Calculo.Projeto.NumeroDePorticos - 1} VÃOS POR TRILHO — ELEVAÇÃO — ESC 1:{N(escala)}", f.P(40, 564), 5);

            var o = f.P(40, 440);
            Retangulo(v.DeConcreto ? _forma : _estrutura, o.X, o.Y, o.X + vao, o.Y + h);
            // The rail axis sits 1 paper mm above the top face and overhangs 4 paper mm at each
            // end.
            Linha(_eixo, new Point2(o.X - f.U(4), o.Y + h + f.U(1)), new Point2(o.X + vao + f.U(4), o.Y + h + f.U(1)));
            TextoCentrado(f, "TRILHO", new Point2(o.X + vao / 2, o.Y + h + f.U(5)), 2.5);
            // Frame axes at both supports, x = 0 and x = span.
            foreach (double x in new[] { 0.0, vao })
                Linha(_eixo, new Point2(o.X + x, o.Y - f.U(6)), new Point2(o.X + x, o.Y + h + f.U(8)));
            Cota(f, o, new Point2(o.X + vao, o.Y), new Point2(0, o.Y - f.U(12)), 0, null);
            Cota(f, o, new Point2(o.X, o.Y + h), new Point2(o.X - f.U(10), 0), Math.PI / 2, null);

            // Seção a 1:10: o perfil I pelas chapas, ou o retângulo de concreto com as barras.
            double ampliacao = escala / 10;
            var s = f.P(60, 300);
            // Section points are real millimetres times escala/10, so one real millimetre becomes
            // a tenth of a paper millimetre; with escala 50, a 300 mm flange spans 1500 model
            // units, i.e. 30 paper mm.
            Point2 NaSecao(double x, double y) => new(s.X + x * ampliacao, s.Y + y * ampliacao);
            if (v.Perfil?.I is { } i)
            {
                double d = i.D * 1000, bf = i.Bf * 1000, tf = i.Tf * 1000, tw = i.Tw * 1000;
                // Bottom flange from 0 to tf and top flange from d − tf to d; the web between them
                // is centred in bf, and only the X of its second corner is used.
                Retangulo(_estrutura, NaSecao(0, 0).X, NaSecao(0, 0).Y, NaSecao(bf, tf).X, NaSecao(bf, tf).Y);
                Retangulo(_estrutura, NaSecao(0, d - tf).X, NaSecao(0, d - tf).Y, NaSecao(bf, d).X, NaSecao(bf, d).Y);
                Retangulo(_estrutura, NaSecao((bf - tw) / 2, tf).X, NaSecao(0, tf).Y, NaSecao((bf + tw) / 2, 0).X, NaSecao(0, d - tf).Y);
                Cota(f, NaSecao(0, 0), NaSecao(bf, 0), new Point2(0, s.Y - f.U(8)), 0, N(bf));
                Cota(f, NaSecao(0, 0), NaSecao(0, d), new Point2(s.X - f.U(8), 0), Math.PI / 2, N(d));
            }
            else if (v.Concreto is { } c)
            {
                double b = c.LarguraM * 1000, hc = c.AlturaM * 1000, cob = c.CobrimentoM * 1000;
                Retangulo(_forma, s.X, s.Y, NaSecao(b, hc).X, NaSecao(b, hc).Y);
                Retangulo(_armacao, NaSecao(cob, cob).X, NaSecao(cob, cob).Y, NaSecao(b - cob, hc - cob).X, NaSecao(b - cob, hc - cob).Y);
                // Bar centres spread evenly from cob plus stirrup diameter to b minus the same, at
                // height cob + stirrup + bar radius (diameter × 500 is the radius in mm); with b
                // 300, cob 30, an 8 mm stirrup and 3 bars the centres fall at 38, 150 and 262, and
                // a single bar sits at 150.
                for (int k = 0; k < c.Barras; k++)
                    Circulo(_armacao, NaSecao(cob + c.Estribo.Diametro * 1000 + (b - 2 * cob - 2 * c.Estribo.Diametro * 1000) * (c.Barras > 1 ? k / (double)(c.Barras - 1) : 0.5),
                        cob + c.Estribo.Diametro * 1000 + c.Bitola.Diametro * 500), c.Bitola.Diametro * 500 * ampliacao);
                Cota(f, s, NaSecao(b, 0), new Point2(0, s.Y - f.U(8)), 0, N(b));
                Cota(f, s, NaSecao(0, hc), new Point2(s.X - f.U(8), 0), Math.PI / 2, N(hc));
            }
            Texto(f, "SEÇÃO — ESC 1:10", new Point2(s.X, NaSecao(0, h).Y + f.U(6)), 3);

            // The fourth note follows DeConcreto, so Concreto must be set whenever it is true.
            var r = v.Rodas;
            Notas(f, f.P(330, 300), new List<string>
            {
                $"1. {v.Nome}, vão de {N(vao)} mm entre pórticos, simplesmente apoiada; medidas em milímetros.",
                $"2. Cargas de roda (características): vertical máxima {N(r.RodaMaxima, "0.0")} kN e mínima {N(r.RodaMinima, "0.0")} kN, " +
                $"impacto {N(r.Impacto * 100, "0")}%; horizontal transversal {N(r.RodaHorizontal, "0.0")} kN e longitudinal {N(r.RodaLongitudinal, "0.0")} kN.",
                $"3. Verificação: aproveitamento {N(v.Verificacao.Aproveitamento * 100, "0")}% — {(v.Verificacao.Passa ? "atende" : "NÃO ATENDE")}.",
                v.DeConcreto
                    ? $"4. Concreto armado: {v.Concreto!.Barras} ø{N(v.Concreto.Bitola.Diametro * 1000, "0.#")} embaixo, {v.Concreto.BarrasDeCima} ø{N(v.Concreto.BitolaDeCima.Diametro * 1000, "0.#")} em cima, estribos ø{N(v.Concreto.Estribo.Diametro * 1000, "0.#")} c/ {N(v.Concreto.EspacamentoDosEstribosM * 100, "0")} cm."
                    : "4. Trilho fixado por grampos na mesa superior; enrijecedores de apoio sobre os consolos.",
            }, 400);
        }
    }

    /// <summary>Escala e canto de um papel.</summary>
    private sealed class Folha
    {
        /// <summary>
        /// The corner is the paper origin in model space, and the scale is model millimetres per
        /// paper millimetre.
        /// </summary>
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
        /// With scale 50 and corner (0, 0), P(40, 440) gives (2000, 22000).
        /// </summary>
        public Point2 P(double xMm, double yMm) => new(Canto.X + xMm * Escala, Canto.Y + yMm * Escala);

        /// <summary>
        /// Converts a paper length alone, for offsets such as dimension gaps.
        /// </summary>
        public double U(double mmDePapel) => mmDePapel * Escala;
    }
}

public sealed record PranchaDeFabricacao(string Titulo, PaperSize Papel, double Escala, Point2 Canto);

public sealed record JogoDePranchas(List<Entity> Entidades, IReadOnlyList<PranchaDeFabricacao> Pranchas);

/// <summary>
/// A titled view with its projection from 3D vectors to 2D points; both flags default to true.
/// </summary>
public sealed record VistaDeFabricacao(string Titulo, Func<Vetor3, Point2> Projetar, bool Cotada = true, bool Elevacao = true);
