/*
 * Designs a truss node where each web member is slotted into the chord and fillet-welded straight
 * to it, with no gusset plate. For each web member it checks the weld and the shear in the chord
 * flanges, records the weld, and adds a line to a summary. It also draws the member in
 * node-centred coordinates, with the node at the origin. After the loop it draws the chord and
 * sets the summary text on the returned connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// As ligações do galpão, uma a uma — classificadas pela NBR 8800, com o esforço, a verificação e o desenho de cada uma.
/// </summary>
public static partial class LigacoesDoGalpao
{
    /// <summary>
    /// O nó em que as barras chegam encaixadas no banzo e soldadas diretamente, sem chapa: para cada barra,
    /// a solda de filete nos dois lados e o cisalhamento das mesas do banzo.
    /// </summary>
    private static LigacaoProjetada NoEncaixado(No n, List<Barra> banzos, List<Barra> travas, OpcoesDasLigacoes o, List<ResultadoDaAnalise> ult)
    {
        string nome = $"Nó encaixado em x = {n.X:0.00} m, y = {n.Y:0.00} m";
        var verificacao = new ResultadoDaVerificacao { Peca = nome, Perfil = "" };
        var ligacao = new LigacaoProjetada { Nome = nome, Tipo = TipoDeLigacao.NoDaTesoura, Quantidade = 1, Verificacao = verificacao };
        DesenhoDaLigacao desenho = ligacao.Desenho;

        // Only the first chord member sets the chord section, steel and direction; any other
        // entries in banzos are not read.
        Barra banzo = banzos[0];
        ColdFormedShape perfilDoBanzo = banzo.Perfil.Frio;
        var (bx, by) = Saida(banzo, n);
        // Flipping the direction so bx is never negative makes the chord drawing and its label
        // come out the same way, whichever end the chord leaves from.
        if (bx < 0d)
        {
            bx = -bx;
            by = -by;
        }

        // Chord flange width less its thickness; this is the length of flange edge the weld runs
        // along on each side.
        double alturaDaMesa = perfilDoBanzo.Bf - perfilDoBanzo.T;
        var resumo = new List<string>();

        foreach (Barra b in travas)
        {
            ColdFormedShape perfil = b.Perfil.Frio;
            var (sx, sy) = Saida(b, n);
            // The magnitude of the 2D cross product of the member and chord directions stands for
            // sin θ. The 0.2 floor caps the weld-length growth at 5×: a member at 5° (about 0.087)
            // is taken as 0.2.
            double seno = Math.Max(Math.Abs(sx * by - sy * bx), 0.2);
            double perna = ElementosDeLigacao.PernaAdotada(Math.Min(perfil.T, perfilDoBanzo.T), perfilDoBanzo.T);
            // Both weld segments grow by 1/sin θ because the member crosses the chord at a slant.
            // For example, bf = 50 mm, chord flange 60 mm with t = 2 mm, and sin θ = 0.5 give (50
            // + 58)/0.5 = 216 mm per side, so Lw = 432 mm.
            double comprimentoPorLado = perfil.Bf / seno + alturaDaMesa / seno;
            double lw = 2d * comprimentoPorLado;
            double resistenciaPorMetro = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, MaisFraco(b.Perfil.Aco, banzo.Perfil.Aco)).Item1;
            // The demand is the largest absolute mean axial force over all ultimate combinations,
            // or 0 when there are none.
            double solicitante = ult.Select(x => Math.Abs(x.Esforcos[b.Id].NormalMedio)).DefaultIfEmpty(0d).Max();
            string papel = b.Papel == PapelDaBarra.Montante ? "Montante" : "Diagonal";
            double naPonta = perfil.Bf / seno;
            double naBorda = alturaDaMesa / seno;

            // The calculation memo is passed as a lambda, so it is built only when it is needed.
            // Its Lw step multiplies back by sin θ to show the unslanted widths.
            verificacao.Acrescentar(
                $"Solda — {papel.ToLowerInvariant()} {b.Perfil.Nome} no banzo",
                "NBR 8800:2008, 6.2.5",
                solicitante,
                resistenciaPorMetro * lw,
                "kN",
                $"dois lados × ({Mm(naPonta)} na ponta da mesa + {Mm(naBorda)} na borda da alma), cordão de {Mm(perna)}",
                () => new MemoriaDeCalculo()
                    .Passo("sen θ", "o ângulo da barra com o banzo", "", MemoriaDeCalculo.N(seno, 3))
                    .Passo("Lw", "2·(bf,alma + hmesa,banzo)/sen θ",
                        $"2·({MemoriaDeCalculo.N(MemoriaDeCalculo.Cm(naPonta * seno), 2)} + {MemoriaDeCalculo.N(MemoriaDeCalculo.Cm(naBorda * seno), 2)})/{MemoriaDeCalculo.N(seno, 3)}",
                        MemoriaDeCalculo.N(MemoriaDeCalculo.Cm(lw), 2) + " cm")
                    .Passo("Fw,Rd", "fw,Rd·Lw (fw,Rd por metro do filete de dw)",
                        "dw = " + MemoriaDeCalculo.N(perna * 1000d, 1) + " mm",
                        MemoriaDeCalculo.G(resistenciaPorMetro * lw) + " kN")
                    .Passos);

            // Both chord flanges resist shear over the same slanted length that one weld side
            // runs.
            double areaDasMesas = 2d * perfilDoBanzo.T * comprimentoPorLado;
            verificacao.Acrescentar(
                "Cisalhamento das mesas do banzo (" + papel.ToLowerInvariant() + ")",
                "NBR 8800:2008, 6.5.5",
                solicitante,
                ElementosDeLigacao.CisalhamentoNaChapa(areaDasMesas, areaDasMesas, banzo.Perfil.Aco),
                "kN",
                "as duas mesas, " + Mm(perfilDoBanzo.T) + " × " + Mm(comprimentoPorLado),
                null);

            ligacao.Soldas.Add(new SoldaDaLigacao(papel + " no banzo (encaixe)", perna, lw));
            resumo.Add($"{papel.ToLowerInvariant()} {b.Perfil.Nome}: filete {perna * 1000d:0.#} mm × {lw * 1000d:0} mm");

            // (nx, ny) is the member direction turned 90°, which gives the member its width across
            // its axis in the drawing.
            double meiaAltura = perfil.Bw / 2d;
            double nx = -sy;
            double ny = sx;
            double alcance = 0.35;
            desenho.Pecas.Add(new Point2[]
            {
                new Point2(-meiaAltura * nx, -meiaAltura * ny),
                new Point2(alcance * sx - meiaAltura * nx, alcance * sy - meiaAltura * ny),
                new Point2(alcance * sx + meiaAltura * nx, alcance * sy + meiaAltura * ny),
                new Point2(meiaAltura * nx, meiaAltura * ny),
            });
            desenho.Eixos.Add((new Point2(0d, 0d), new Point2(alcance * sx, alcance * sy)));
            // The weld mark is placed where the member axis crosses the chord edge: half the chord
            // depth, measured along the slanted member.
            double ateABorda = perfilDoBanzo.Bw / 2d / seno;
            desenho.Soldas.Add((
                new Point2(ateABorda * sx - meiaAltura * nx, ateABorda * sy - meiaAltura * ny),
                new Point2(ateABorda * sx + meiaAltura * nx, ateABorda * sy + meiaAltura * ny)));
            desenho.Textos.Add((new Point2(alcance * sx, alcance * sy + Folga), papel + " " + b.Perfil.Nome));
        }

        // The chord is drawn 0.4 m to each side of the node, using (-by, bx) as its normal. The
        // axis line reaches 0.45 m, so it sticks out past the drawn chord.
        double meiaAlturaDoBanzo = perfilDoBanzo.Bw / 2d;
        desenho.Pecas.Add(new Point2[]
        {
            new Point2(-0.4 * bx - meiaAlturaDoBanzo * -by, -0.4 * by - meiaAlturaDoBanzo * bx),
            new Point2(0.4 * bx - meiaAlturaDoBanzo * -by, 0.4 * by - meiaAlturaDoBanzo * bx),
            new Point2(0.4 * bx + meiaAlturaDoBanzo * -by, 0.4 * by + meiaAlturaDoBanzo * bx),
            new Point2(-0.4 * bx + meiaAlturaDoBanzo * -by, -0.4 * by + meiaAlturaDoBanzo * bx),
        });
        desenho.Eixos.Add((new Point2(-0.45 * bx, -0.45 * by), new Point2(0.45 * bx, 0.45 * by)));
        desenho.Textos.Add((new Point2(-0.4 * bx, -0.4 * by + meiaAlturaDoBanzo + 0.03), "Banzo " + banzo.Perfil.Nome + " — alma encaixada e soldada, sem chapa"));

        // The summary holds one entry per web member, in the order of travas, joined with
        // semicolons.
        ligacao.Resumo = "encaixado, sem chapa — " + string.Join("; ", resumo);
        return ligacao;
    }
}
