/*
 * Draws the plan, side elevation, cross section and front elevation of a shed on one A1 sheet at a
 * common scale, followed by general notes. Dimensions come from the computed model in
 * `fab.Calculo`: frame nodes and bars, supports, bases and purlin nodes, converted from metres to
 * millimetres. The scale is chosen before the sheet `f` is opened, and every later position
 * depends on it. Each view has a local function that maps model coordinates onto its own origin,
 * and all drawing goes through the shared layers `_forma`, `_eixo` and `_estrutura`.
 */
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using P = NordaVex.Structural.Sections.SteelProfile;

namespace NordaVex.Structural.Fabricacao;

public static partial class DesenhosDeFabricacao
{
    private sealed partial class Desenhista
    {
        /// <summary>Planta, elevação lateral, corte transversal e elevação frontal do galpão numa folha A1, todos na mesma escala: planta no alto à esquerda com a elevação lateral embaixo; corte à direita com a elevação frontal embaixo.</summary>
        public void Vistas(FabricacaoDoGalpao fab)
        {
            GalpaoCalculado c = fab.Calculo;
            ProjetoDeGalpao p = c.Projeto;
            IReadOnlyList<No> nos = c.Modelo.Portico.Nos;
            // With no frame nodes the method returns before opening a sheet, so nothing is drawn;
            // when there are nodes, at least one support is required by the next line.
            if (nos.Count == 0) { return; }

            No apoio0 = c.Modelo.Apoios[0];
            // Every height is measured from the lowest base, or from 0 when the model has no
            // bases.
            double baseY = c.Modelo.Bases.Count > 0 ? c.Modelo.Bases.Min(b => b.Y) : 0;
            double xMin = nos.Min(n => n.X), xMax = nos.Max(n => n.X), yTop = nos.Max(n => n.Y);

            double comprimento = p.ComprimentoM * 1000.0, espacamento = p.EspacamentoRealM * 1000.0;
            int porticos = p.NumeroDePorticos;
            // Column height runs from the lowest base up to the first support; total height runs
            // up to the highest node.
            double alturaPilar = (apoio0.Y - baseY) * 1000.0;
            double alturaTotal = (yTop - baseY) * 1000.0;
            double larguraDoCorte = (xMax - xMin) * 1000.0;
            const double folgaX = 150, folgaY = 130;

            // A primeira escala da lista em que as vistas cabem na folha; se nenhuma couber, a última.
            double[] escalas = Escalas;
            // Width must hold the plan length plus the section width, and height must hold the
            // plan depth plus the total height. Example: with length 30000, width 12000 and height
            // 8000, e = 50 gives 840 > 691 and fails, while e = 100 gives 420 ≤ 691 and 200 ≤ 389
            // and passes.
            double escala = escalas.FirstOrDefault(e => (comprimento + larguraDoCorte) / e <= 841 - folgaX && (larguraDoCorte + alturaTotal) / e <= 594 - 75 - folgaY,
                escalas[^1]);
            Folha f = Abrir("Planta, corte e elevações", PaperSize.A1, escala);
            const double meio = 45;
            const double xEixos = 70;
            // The section sits to the right of the plan's scaled length, leaving a 70 gap.
            double xCorte = xEixos + comprimento / escala + 70;

            Texto(f, "VISTAS GERAIS — PLANTA BAIXA, CORTE E ELEVAÇÕES — ESC 1:" + N(escala, "0"), f.P(meio, 570 - 6), 5, 0);

            // === Planta: eixos dos pórticos e das linhas de pilares, pilares e cotas ===
            double yEixo = 519 - larguraDoCorte / escala;
            var o = f.P(xEixos, yEixo);
            // Adds millimetre offsets to the plan origin: x runs along the length and y across the
            // width.
            Point2 Pl(double x, double y) => new Point2(o.X + x, o.Y + y);
            // Cross offsets are measured from the first support, so that column line falls at 0. A
            // roof edge 0.5 m outside it gives w01 = -500.
            double w01 = (xMin - apoio0.X) * 1000.0, w09 = (xMax - apoio0.X) * 1000.0;
            Texto(f, "PLANTA BAIXA", new Point2(o.X, Pl(0, w09).Y + f.U(9)), 3.5, 0);
            Retangulo(_forma, Pl(0, w01).X, Pl(0, w01).Y, Pl(comprimento, w09).X, Pl(comprimento, w09).Y);   // contorno da cobertura, visto de cima
            var apoiosX = c.Modelo.Apoios.Select(a => (a.X - apoio0.X) * 1000.0).ToList();
            double bw = p.PilarBM * 1000.0, ba = p.PilarHM * 1000.0;
            // Metal columns take the width and height of the "Pilares" profile; other columns keep
            // the design dimensions. `bw` runs along the length and `ba` across it.
            if (p.TipoDePilar == TipoDePilar.Metalico && c.PerfisPorGrupo.TryGetValue("Pilares", out P? pr)) { (bw, ba) = (pr.P.Largura * 1000.0, pr.P.Altura * 1000.0); }
            for (int i = 0; i < porticos; i++)
            {
                double x = i * espacamento;
                Linha(_eixo, Pl(x, w01 - f.U(6)), Pl(x, w09 + f.U(6)));
                Circulo(_eixo, Pl(x, w09 + f.U(11)), f.U(4));
                TextoCentrado(f, N(i + 1, "0"), Pl(x, w09 + f.U(11)), 3);
                // Draws one column rectangle at every support line of this frame.
                foreach (double w in apoiosX) { Retangulo(_estrutura, o.X + x - bw / 2, o.Y + w - ba / 2, o.X + x + bw / 2, o.Y + w + ba / 2); }
            }
            // Column lines are lettered from 'A' in the order of the supports.
            foreach (var (w, i) in apoiosX.Select((w, i) => (w, i)))
            {
                Linha(_eixo, Pl(-f.U(8), w), Pl(comprimento + f.U(8), w));        // eixo da linha de pilares
                Circulo(_eixo, Pl(-f.U(13), w), f.U(4));
                TextoCentrado(f, ((char)('A' + i)).ToString(), Pl(-f.U(13), w), 3);
            }
            // Chains the bays between consecutive frames; the total length is dimensioned further
            // out on the next line.
            for (int i = 1; i < porticos; i++) { Cota(f, Pl((i - 1) * espacamento, w01), Pl(i * espacamento, w01), new Point2(0, o.Y + w01 - f.U(10)), 0); }
            Cota(f, Pl(0, w01), Pl(comprimento, w01), new Point2(0, o.Y + w01 - f.U(20)), 0);
            // Vertical dimensions between consecutive column lines, rotated a quarter turn.
            for (int i = 1; i < apoiosX.Count; i++) { Cota(f, Pl(0, apoiosX[i - 1]), Pl(0, apoiosX[i]), new Point2(o.X - f.U(24), 0), Math.PI / 2); }
            // The tolerance keeps a zero or rounding-sized overhang from being labelled.
            if (p.Tesoura.BeiralM > 0.000001) { Texto(f, $"beiral de {N(p.Tesoura.BeiralM * 1000.0, "0")} mm", Pl(comprimento + f.U(4), w09 - f.U(2)), 2.5, 0); }
            if (p.FechamentoEmPlacas) { Texto(f, $"Fechamento em placas de {N(p.AlturaDaPlacaM, "0.##")} m de altura entre os pilares.", Pl(0, w01 - f.U(32)), 2.5, 0); }

            // === Elevação lateral: pilares de cada pórtico, contorno da cobertura e linha das placas ===
            var oL = f.P(xEixos, yEixo - 75 - alturaTotal / escala);
            Point2 El(double x, double y) => new Point2(oL.X + x, oL.Y + y);
            Texto(f, "ELEVAÇÃO LATERAL", new Point2(oL.X, El(0, alturaTotal).Y + f.U(9)), 3.5, 0);
            Linha(_estrutura, El(-f.U(10), 0), El(comprimento + f.U(10), 0));   // terreno
            double placa = p.FechamentoEmPlacas ? p.AlturaDaPlacaM * 1000.0 : 0;
            for (int i = 0; i < porticos; i++)
            {
                double x = i * espacamento;
                // Uses the same width along the length as `bw` in the plan.
                double larguraDoPilar = (p.TipoDePilar == TipoDePilar.Metalico && c.PerfisPorGrupo.TryGetValue("Pilares", out P? perfilLateral) ? perfilLateral.P.Largura : p.PilarBM) * 1000.0;
                Retangulo(_estrutura, oL.X + x - larguraDoPilar / 2, oL.Y, oL.X + x + larguraDoPilar / 2, oL.Y + alturaPilar);
                Linha(_eixo, El(x, -f.U(6)), El(x, alturaTotal + f.U(6)));
                Circulo(_eixo, El(x, -f.U(11)), f.U(4));
                TextoCentrado(f, N(i + 1, "0"), El(x, -f.U(11)), 3);
            }
            // These four lines outline the roof band between column top and ridge height.
            Linha(_estrutura, El(0, alturaPilar), El(comprimento, alturaPilar));
            Linha(_estrutura, El(0, alturaTotal), El(comprimento, alturaTotal));
            Linha(_estrutura, El(0, alturaPilar), El(0, alturaTotal));
            Linha(_estrutura, El(comprimento, alturaPilar), El(comprimento, alturaTotal));
            // `placa` is 0 without panel cladding, so the panel line is skipped.
            if (placa > 0) { Linha(_forma, El(0, placa), El(comprimento, placa)); }
            for (int i = 1; i < porticos; i++) { Cota(f, El((i - 1) * espacamento, 0), El(i * espacamento, 0), new Point2(0, oL.Y - f.U(18)), 0); }
            Cota(f, El(0, 0), El(comprimento, 0), new Point2(0, oL.Y - f.U(28)), 0);
            // Stacks two vertical dimensions on the right: column height, then roof rise.
            Cota(f, El(comprimento, 0), El(comprimento, alturaPilar), new Point2(oL.X + comprimento + f.U(14), 0), Math.PI / 2);
            Cota(f, El(comprimento, alturaPilar), El(comprimento, alturaTotal), new Point2(oL.X + comprimento + f.U(14), 0), Math.PI / 2);

            // === Corte transversal: barras do pórtico e perfis das terças, com o topo alinhado ao da planta ===
            var o2 = f.P(xCorte, yEixo);
            Texto(f, "CORTE TRANSVERSAL", new Point2(o2.X, o2.Y + larguraDoCorte + f.U(9)), 3.5, 0);
            var baseDoCorte = new Point2(o2.X, o2.Y);
            // Lifts the section so its top lands at `o2.Y + larguraDoCorte`, level with the plan
            // top. Example: width 12000 and height 8000 give 4000, so the ground sits 4000 up and
            // the ridge 12000 up.
            double sobe = larguraDoCorte - alturaTotal;
            // Converts a node's metres to millimetres relative to `xMin` and the lowest base, then
            // adds the lift.
            Point2 NoCorte(No n) => new Point2(baseDoCorte.X + (n.X - xMin) * 1000.0, baseDoCorte.Y + sobe + (n.Y - baseY) * 1000.0);
            Linha(_estrutura, new Point2(baseDoCorte.X - f.U(10), baseDoCorte.Y + sobe), new Point2(baseDoCorte.X + larguraDoCorte + f.U(10), baseDoCorte.Y + sobe));   // terreno
            foreach (Barra b in c.Modelo.Portico.Barras)
            {
                Linha(_estrutura, NoCorte(b.Inicio), NoCorte(b.Fim));
            }
            double hT = c.PerfilDaTerca.P.Altura * 1000.0, bwT = c.PerfilDaTerca.P.Largura * 1000.0;
            // The purlin rectangle is centred on the node with its bottom edge on it.
            foreach (No t in c.Modelo.NosDeTerca) { var pt = NoCorte(t); Retangulo(_estrutura, pt.X - bwT / 2, pt.Y, pt.X + bwT / 2, pt.Y + hT); }   // o perfil da terça no nó onde ela se apoia
            No apoioE = c.Modelo.Apoios[0], apoioD = c.Modelo.Apoios[^1];
            Cota(f, NoCorte(apoioE), NoCorte(apoioD), new Point2(0, baseDoCorte.Y + sobe - f.U(14)), 0);
            // These temporary nodes with negative Ids only carry coordinates through `NoCorte`;
            // they are not added to the model.
            Cota(f, NoCorte(new No { Id = -1, X = xMin, Y = baseY }), NoCorte(new No { Id = -2, X = xMax, Y = baseY }), new Point2(0, baseDoCorte.Y + sobe - f.U(24)), 0);
            Cota(f, NoCorte(new No { Id = -3, X = apoioE.X, Y = baseY }), NoCorte(apoioE), new Point2(baseDoCorte.X - f.U(14), 0), Math.PI / 2);
            Cota(f, NoCorte(new No { Id = -4, X = xMax, Y = baseY }), NoCorte(new No { Id = -5, X = xMax, Y = yTop }), new Point2(baseDoCorte.X + larguraDoCorte + f.U(14), 0), Math.PI / 2);
            Texto(f, $"inclinação {N(p.InclinacaoPercentual, "0.##")}%  ·  {p.Aguas} água(s)", new Point2(baseDoCorte.X, baseDoCorte.Y + sobe - f.U(36)), 2.5, 0);

            // === Elevação frontal (abaixo do corte): pilares na linha dos apoios, banzos e vigas, e a linha das placas ===
            var o3 = f.P(xCorte, yEixo - 75 - alturaTotal / escala);
            // Unlike the section, this view has no lift: its ground lies at the origin.
            Point2 Fr(double x, double y) => new Point2(o3.X + (x - xMin) * 1000.0, o3.Y + (y - baseY) * 1000.0);
            Texto(f, "ELEVAÇÃO FRONTAL", new Point2(o3.X, o3.Y + alturaTotal + f.U(9)), 3.5, 0);
            Linha(_estrutura, new Point2(o3.X - f.U(10), o3.Y), new Point2(o3.X + larguraDoCorte + f.U(10), o3.Y));   // terreno

            // Seen from the front, the column shows its cross dimension, which is the profile
            // height used as `ba` in the plan.
            double hP = (p.TipoDePilar == TipoDePilar.Metalico && c.PerfisPorGrupo.TryGetValue("Pilares", out P? pf) ? pf.P.Altura : p.PilarHM) * 1000.0;
            foreach (No a in c.Modelo.Apoios) { var pt = Fr(a.X, baseY); Retangulo(_estrutura, pt.X - hP / 2, pt.Y, pt.X + hP / 2, pt.Y + alturaPilar); }
            // Only chords and beams are drawn; other bar roles are left out of this view.
            foreach (Barra b in c.Modelo.Portico.Barras.Where(b => b.Papel is PapelDaBarra.BanzoSuperior or PapelDaBarra.BanzoInferior or PapelDaBarra.Viga))
            {
                Linha(_estrutura, Fr(b.Inicio.X, b.Inicio.Y), Fr(b.Fim.X, b.Fim.Y));
            }
            if (p.FechamentoEmPlacas)
            {
                double alturaDaPlaca = p.AlturaDaPlacaM;
                // `Fr` works in model metres, so the panel height is added to `baseY` without
                // conversion.
                Linha(_forma, Fr(xMin, baseY + alturaDaPlaca), Fr(xMax, baseY + alturaDaPlaca));
            }
            Cota(f, Fr(c.Modelo.Apoios[0].X, baseY), Fr(c.Modelo.Apoios[^1].X, baseY), new Point2(0, o3.Y - f.U(14)), 0);
            Cota(f, Fr(xMax, baseY), Fr(xMax, yTop), new Point2(o3.X + larguraDoCorte + f.U(14), 0), Math.PI / 2);

            // The notes sit low on the left of the sheet, 700 wide, and restate frame count,
            // spacing and column height in millimetres.
            Notas(f, f.P(xEixos, 40), new[]
            {
                $"Cotas em milímetros. {porticos} pórticos a cada {N(espacamento, "0")} mm; pé-direito de {N(alturaPilar, "0")} mm até a base da tesoura.",
                "O fechamento (alvenaria, telha de parede, esquadrias) não faz parte deste desenho: só a estrutura e a cobertura.",
            }, 700);
        }
    }
}
