/*
 * Classifies bars of the free model as concrete columns by their inclination and turns each
 * rectangular side pair into an equivalent profile for the section library. The chosen profile
 * converts back into a reinforced rectangular section through SecaoDe. The class also derives the
 * anchorage and lap length of the starter bars with a text trace, totals concrete, formwork and
 * steel over the calculated bars that carry reinforcement, and holds the caveat texts of the
 * method.
 */
using NordaVex.Structural.Building;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre;

/// <summary>
/// Os pilares de concreto do modelo livre: a barra vertical, o perfil equivalente de concreto, a biblioteca de seções, a
/// ancoragem do arranque e as quantidades.
/// </summary>
public static class PilarDeConcretoLivre
{
    /// <summary>
    /// Side lengths in metres; Candidatos pairs every value with every value, giving 81 sections.
    /// </summary>
    public static readonly double[] Lados = [0.20, 0.25, 0.30, 0.35, 0.40, 0.50, 0.60, 0.70, 0.80];

    /// <summary>
    /// tan 15° ≈ 0.2679.
    /// </summary>
    public const double TangenteMaximaDaInclinacao = 0.2679; // 15º em relação à vertical: acima disso a barra vira viga

    /// <summary>
    /// Compares horizontal run to vertical rise, so the direction from A to B does not matter; for
    /// example dx = 0.5 and dz = 3 gives 0.167, which is vertical.
    /// </summary>
    public static bool EhVertical(ModeloLivre m, BarraLivre b)
    {
        var d = m.Nos[b.B].Posicao - m.Nos[b.A].Posicao;
        double plano = Math.Abs(d.Z);
        // A rise under 0.1 mm is treated as horizontal before the division.
        if (plano < 1e-4) return false;
        return Math.Sqrt(d.X * d.X + d.Y * d.Y) / plano <= TangenteMaximaDaInclinacao;
    }

    /// <summary>
    /// Passes 1.0 as the fourth argument when segundaOrdem is set and 0.8 otherwise.
    /// </summary>
    public static SteelProfile Equivalente(ConcretoDoGrupo c, double b, double h, bool segundaOrdem)
        => GalpaoEstrutural.PilarDeConcretoComoBarra(b, h, c.Material, segundaOrdem ? 1.0 : 0.8, "Pilar de concreto");

    /// <summary>A biblioteca é feita de pilares de concreto: a sugestão do lado mínimo é por área.</summary>
    public static IReadOnlyList<SteelProfile> Candidatos(ConcretoDoGrupo c, bool segundaOrdem)
        => Lados.SelectMany(b => Lados, (b, h) => (b, h))
            .OrderBy(a => a.b * a.h).ThenBy(a => -(a.b * a.h * a.h * a.h)).ThenBy(a => a.h)
            .Select(a => Equivalente(c, a.b, a.h, segundaOrdem)).ToList();

    public static bool EhDeConcreto(SteelProfile p) => p.Familia == FamiliaDePerfil.ConcretoEquivalente;

    /// <summary>
    /// Equivalent concrete profiles weigh area × 25, so a 0.20 × 0.40 section gives 2.0; other
    /// profiles keep their own weight.
    /// </summary>
    public static double PesoPorMetro(SteelProfile p) =>
        EhDeConcreto(p) ? p.P.Altura * p.P.Largura * 25.0 * 1.0 : p.PesoPorMetro;

    /// <summary>
    /// A ancoragem da barra do arranque na sapata ou no bloco (9.4.2) e o traspasse da barra à espera do pilar, da fundação até o
    /// pavimento 1 (9.5.2.3, compressão). Barra reta, aderência boa, φcob = 1.
    /// </summary>
    public static AncoragemDoArranque Ancoragem(RebarSize bitola, ConcreteGrade concretoDaSapata, RebarGrade aco)
    {
        // Diameter in metres; stresses below are in kPa, as the /1000 to MPa in the trace shows.
        double phi = bitola.Diametro;
        double eta1 = aco.Nervurado ? 2.25 : 1.0;
        double eta2 = 1.0;
        // Bars of 32 mm and above are reduced by (132 − φ)/100.
        double eta3 = bitola.DiametroMm < 32 ? 1.0 : (132 - bitola.DiametroMm) / 100;
        double fbd = eta1 * eta2 * eta3 * (concretoDaSapata.FctkInf / 1.4);
        // fyd is capped at 435e3 kPa (435 MPa).
        double fyd = Math.Min(aco.Fyd, 435e3);

        // With φ = 0.0125, fyd = 435e3 and fbd = 2.89e3, lb = 0.003125 × 150.5 ≈ 0.47 m, above 25φ
        // = 0.31 m.
        double lb = Math.Max(phi / 4 * fyd / fbd, 25 * phi);
        double lbMinimo = Math.Max(Math.Max(0.3 * lb, 10 * phi), 0.10);
        const double alfa = 1.0;                                  // barra reta
        const double asRelacao = 1.0;
        // With alfa and the As ratio both 1, lbNec equals lb unless lb falls under the 0.10 m
        // floor.
        double lbNec = Math.Max(alfa * lb * asRelacao, lbMinimo);

        double lbtMinimo = Math.Max(Math.Max(0.6 * lb, 15 * phi), 0.20);
        // The compression lap is the larger of lbNec and its own minimum, so the 0.47 m example
        // gives l0 = 0.47 m.
        double l0 = Math.Max(lbNec, lbtMinimo);

        // Lengths are shown in cm and stresses in MPa; the literal 1,0 stands in the trace for
        // eta2.
        string conta = $"fbd = η1·η2·η3·fctd = {eta1:0.##}·1,0·{eta3:0.##}·{concretoDaSapata.FctkInf / 1.4 / 1000:0.##} = {fbd / 1000:0.##} MPa; " +
                       $"lb = (ø/4)·fyd/fbd = {phi / 4 * fyd / fbd * 100:0} cm (mínimo 25ø = {25 * phi * 100:0} cm) → {lb * 100:0} cm; " +
                       $"lb,mín = {lbMinimo * 100:0} cm; lb,nec = {lbNec * 100:0} cm (barra reta, As,calc/As,ef = 1); " +
                       $"traspasse l0c = {l0 * 100:0} cm";

        return new AncoragemDoArranque(lb, lbNec, l0, conta);
    }

    public sealed record AncoragemDoArranque(double LbM, double LbNecM, double TraspasseM, string Conta);

    /// <summary>
    /// Width maps to B and height to H; steel is always CA-50 and the cover comes from the group.
    /// </summary>
    public static SecaoRetangular SecaoDe(SteelProfile p, ConcretoDoGrupo c)
        => new() { B = p.P.Largura, H = p.P.Altura, Concreto = c.Material, Aco = RebarGrade.Ca50, Cobrimento = c.CobrimentoM };

    /// <summary>Concreto em m³, fôrma em m² e armadura em kg (longitudinal + estribo, pela densidade 7850 kg/m³).</summary>
    public static (double Volume, double Forma, double AcoKg) Quantidades(ModeloLivreCalculado c)
    {
        double v = 0, f = 0, a = 0;
        // Only bars with reinforcement are counted.
        foreach (var e in c.Barras.Where(x => x.Armadura is not null))
        {
            var ar = e.Armadura!;
            double comp = c.Modelo.Comprimento(e.Barra);
            v += ar.Secao.B * ar.Secao.H * comp;
            // Formwork covers the four side faces only, with no end faces.
            f += 2 * (ar.Secao.B + ar.Secao.H) * comp;
            // When no bar size passed, concrete and formwork still count but no steel is added.
            if (ar.Bitola is { } b)
            {
                a += ar.Barras * b.Area * comp * 7850.0;
                // Perimeter inside the cover plus 0.10 m; 0.20 × 0.40 with 0.025 cover gives 2 ×
                // 0.5 + 0.1 = 1.1 m.
                double perimetroEstribo = 2 * (ar.Secao.B + ar.Secao.H - 4 * ar.Secao.Cobrimento) + 0.10;
                // The 0.05 m floor keeps a zero spacing from dividing by zero; 3.0 m at 0.15 gives
                // 20 + 1 = 21 stirrups.
                int estribos = (int)Math.Ceiling(comp / Math.Max(ar.EspacamentoM, 0.05)) + 1;
                a += estribos * perimetroEstribo * Math.PI * ar.EstriboM * ar.EstriboM / 4 * 7850.0;
            }
        }
        return (v, f, a);
    }

    /// <summary>
    /// Fixed caveat texts naming the code clauses and simplifications behind the design checks.
    /// </summary>
    public static IReadOnlyList<string> Ressalvas { get; } =
    [
        "Flexocompressão e segunda ordem local (NBR 6118:2014, 15.8): pilar-padrão com curvatura aproximada até λ = 90 e M-N-1/r com " +
        "fluência acima, com o comprimento efetivo K·L da estrutura livre. A fluência usa toda a carga de cálculo como permanente " +
        "(lado seguro), por falta da combinação quase permanente separada.",
        "Cortante pelo modelo de cálculo I (17.4.2.2): biela, Vc da flexocompressão (M0 com a normal de cálculo dividida por 1,4) e " +
        "estribo fechado de dois ramos, no mínimo o de 17.4.1.1.1 e de 18.4.3; estribos suplementares das seções largas e a torção " +
        "não são considerados.",
        "Estabilidade global: a razão entre a segunda ordem (P-Δ, rigidez dos pilares a 80% — 15.7.3) e a primeira, com o desaprumo θ1 " +
        "de 11.3.3.4.1 como força horizontal. É o que o γz (15.5.3) aproxima, mas o γz vale só para edifícios de quatro andares ou " +
        "mais; aqui a razão é medida direto, em qualquer geometria. Até 1,1 a estrutura é de nós fixos; de 1,1 a 1,3, de nós móveis " +
        "(o cálculo passa sozinho à segunda ordem); acima de 1,3 reprova. A rigidez de 80% vale para o pilar; o aço entra sem redução " +
        "na medida de 1ª ordem.",
        "Fundação: a sapata ou o bloco saem pela seção do pilar; a altura da sapata acomoda a ancoragem reta do arranque (9.4.2) e o " +
        "traspasse da armadura de barras comprimidas (9.5.2.3) sai na fundação. O traspasse de barra TRACIONADA (9.5.2.2) não é " +
        "calculado.",
        "Ligação do aço no pilar: chapa chumbada (EN 1992-4, concreto fissurado) com os esforços do aço no nó, na face de topo (viga " +
        "apoiada, pilar de aço que nasce nele) ou na lateral (viga que chega de lado). A armadura de suspensão, o confinamento pela " +
        "armadura do pilar e o consolo de concreto não são considerados; chumbador pós-instalado. Pilar pequeno ou ligação engastada " +
        "podem reprovar: aumente o pilar ou rotule a ponta da viga.",
        "Cobrimento pela tabela 7.2 da NBR 6118:2014 (Δc = 10 mm, obra corrente); armadura em CA-50; E igual ao módulo secante do " +
        "concreto.",
    ];
}
