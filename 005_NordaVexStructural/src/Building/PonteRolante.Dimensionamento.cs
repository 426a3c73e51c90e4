using System.Globalization;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// A ponte rolante do galpão: as cargas das rodas e a viga de rolamento, biapoiada entre dois
/// pórticos.
///
/// <para><b>Rodas.</b> A reação máxima e a mínima por roda saem do peso da ponte, da capacidade
/// e do trole na aproximação do gancho; a horizontal transversal é dividida pelas rodas da
/// cabeceira e a longitudinal é uma fração da roda máxima.</para>
///
/// <para><b>Viga.</b> A de aço sai do catálogo de perfis I e dos perfis soldados, do mais leve
/// ao mais pesado, verificada à resistência, às flechas vertical e horizontal (tabela B.1) e à
/// fadiga (anexo K da NBR 8800); a de concreto usa o concreto e o aço do pilar.</para>
/// </summary>
public static class PonteRolante
{
    /// <summary>Perfis I soldados — vigas de rolamento padrão de galpão.</summary>
    private static readonly Lazy<IReadOnlyList<SteelProfile>> SoldadosDeRolamento = new(() =>
    {
        var nacionais = CultureInfo.GetCultureInfo("pt-BR");
        var perfis = new List<SteelProfile>();
        foreach (var altura in new double[] { 400, 500, 600, 700, 800, 900, 1000 })
        {
            // The web thickness steps up with the height: 8 for up to 500, 9.5 for up to 800, 12.5
            // above that.
            var espessura = altura <= 500 ? 8.0 : altura <= 800 ? 9.5 : 12.5;
            foreach (var largura in new double[] { 250, 300, 350, 400, 450 })
            {
                foreach (var chapas in new double[] { 12.5, 16, 19, 22.4, 25 })
                {
                    // This keeps flange slenderness b/(2·tf) within 13 and the flange no wider
                    // than the section is tall.
                    if (largura / (2 * chapas) > 13 || largura > altura) continue;
                    // The pt-BR culture writes a decimal comma, for example "PS 600x300x9,5x22,4".
                    string nome = $"PS {altura.ToString("0.##", nacionais)}x{largura.ToString("0.##", nacionais)}x{espessura.ToString("0.##", nacionais)}x{chapas.ToString("0.##", nacionais)}";
                    perfis.Add(SteelProfile.De(ISectionShape.Mm(nome, altura, largura, espessura, chapas) with { Soldado = true }, SteelGrade.A572_50));
                }
            }
        }
        return perfis;
    });

    /// <summary>As cargas por roda: a máxima, a mínima, a horizontal transversal e a longitudinal.</summary>
    public static CargasDeRoda Rodas(ProjetoDeGalpao p, DadosDaPonte d)
    {
        // This is the crane span between the rails, not the runway beam span, which is the frame
        // spacing.
        double vao = p.LarguraM - 2 * d.AfastamentoDoTrilhoM;
        // The hook approach is capped at half the crane span so that the maximum wheel is never
        // smaller than the minimum one.
        double a = Math.Clamp(d.AproximacaoDoGanchoM, 0, vao / 2);
        double q = d.CapacidadeKn + d.PesoDoTroleKn;
        // This guards the divisions below against zero or negative wheel counts.
        int rodas = Math.Max(1, d.RodasPorCabeceira);
        // With the trolley at a from one rail, that side takes q·(L − a)/L. For example, L = 20 m,
        // a = 1 m, q = 100 kN, a 40 kN bridge and 2 wheels give (20 + 95)/2 = 57.5 kN per wheel.
        double rm = (d.PesoDaPonteKn / 2 + q * (vao - a) / vao) / rodas;
        // The far side takes q·a/L. With the same numbers this is (20 + 5)/2 = 12.5 kN, so the two
        // sides add up to the bridge weight plus q.
        double rMin = (d.PesoDaPonteKn / 2 + q * a / vao) / rodas;
        double th = d.ForcaTransversalPorLadoKn / rodas;
        double tl = d.FracaoLongitudinal * rm;
        return new CargasDeRoda(vao, rm, rMin, th, tl, d.Impacto);
    }

    /// <summary>O fator da reação de apoio: a soma das linhas de influência das rodas, cada roda a mais afastada da anterior pela distância entre rodas.</summary>
    public static double FatorDaReacao(double vao, double distancia, int rodas)
    {
        double soma = 0;
        // Each wheel adds the ordinate of the support reaction influence line, and wheels beyond
        // the span add zero. For example, L = 6 m, d = 3.5 m and 2 wheels give 1 + 0.417 = 1.417.
        for (int i = 0; i < Math.Max(1, rodas); i++) soma += Math.Max(0, 1 - i * distancia / vao);
        return soma;
    }

    /// <summary>
    /// O maior momento do vão: o da roda no meio (P·L/4), ou, com mais de uma roda e distância
    /// entre rodas menor que o vão, o das rodas conjugadas: <c>P/(2·L)·(L − d/2)²</c>; vale o maior.
    /// </summary>
    public static double MomentoMaximo(double p, double vao, double d, int rodas)
    {
        double simples = p * vao / 4;
        if (rodas <= 1 || d >= vao) return simples;
        // For example, P = 100 kN, L = 6 m and d = 3.5 m give 100/12·4.25² = 150.5 kN·m against
        // 150 for the single wheel. With d ≥ 0.586·L the single wheel governs.
        double conjugadas = p / (2 * vao) * Math.Pow(vao - d / 2, 2);
        return Math.Max(simples, conjugadas);
    }

    /// <summary>
    /// A maior flecha do vão: a da roda no meio (P·L³/48EI), ou, com mais de uma roda e distância
    /// entre rodas menor que o vão, a das duas rodas simétricas em relação ao meio; vale a maior.
    /// </summary>
    public static double FlechaMaxima(double p, double vao, double d, int rodas, double ei)
    {
        double simples = p * Math.Pow(vao, 3) / (48 * ei);
        if (rodas <= 1 || d >= vao) return simples;
        double a = (vao - d) / 2;
        // This is the midspan deflection of two loads P placed a from each support.
        double conjugadas = p * a * (3 * vao * vao - 4 * a * a) / (24 * ei);
        return Math.Max(simples, conjugadas);
    }

    /// <summary>
    /// A constante Cf e o limite ΔσTH (em MPa) da <see cref="CategoriaDeFadiga"/>, conforme o
    /// anexo K da NBR 8800.
    /// </summary>
    public static (double Cf, double LimiteDeFadiga) Fadiga(CategoriaDeFadiga c) => c switch
    {
        CategoriaDeFadiga.A => (2.5e10, 165),
        CategoriaDeFadiga.B => (1.2e10, 110),
        CategoriaDeFadiga.Blinha => (6.1e9, 83),
        CategoriaDeFadiga.C => (4.4e9, 69),
        CategoriaDeFadiga.D => (2.2e9, 48),
        CategoriaDeFadiga.E => (1.1e9, 31),
        _ => (3.9e8, 18),
    };

    /// <summary>
    /// A faixa de tensão admissível (σSR) da categoria: mais alta quanto menos ciclos na vida
    /// útil, nunca abaixo do limite ΔσTH.
    /// </summary>
    public static double FaixaAdmissivelMpa(CategoriaDeFadiga c, double ciclos)
    {
        var (cf, limite) = Fadiga(c);
        // The count is floored at 1 to avoid dividing by zero. For example, category C (Cf =
        // 4.4e9) with N = 2·10⁶ gives (327·4.4e9/2e6)^(1/3) ≈ 89.6 MPa, above the 69 MPa floor.
        return Math.Max(Math.Pow(327.0 * cf / Math.Max(ciclos, 1), 1.0 / 3.0), limite);
    }

    /// <summary>Dimensiona a viga de rolamento da ponte em função do vão entre pórticos e do material da viga (aço ou concreto).</summary>
    public static VigaDeRolamento Dimensionar(ProjetoDeGalpao p, DadosDaPonte d)
    {
        CargasDeRoda rodas = Rodas(p, d);
        // The runway beam spans between frames, simply supported.
        double vao = p.EspacamentoRealM;
        if (d.MaterialDaViga == MaterialDaVigaDeRolamento.Concreto) return DimensionarDeConcreto(p, d, rodas, vao);
        var soldados = SoldadosDeRolamento.Value;
        // Sorting by mass, with name as an ordinal tiebreak, makes the first passing section the
        // lightest one and keeps the result the same on every run.
        var candidatos = ProfileCatalog.Candidatos(FamiliaDePerfil.PerfilI).Concat(soldados).OrderBy(x => x.MassaPorMetro).ThenBy(x => x.Nome, StringComparer.Ordinal).ToList();
        VigaDeRolamento? ultima = null;
        foreach (var perfil in candidatos)
        {
            var viga = Verificar(p, d, rodas, vao, perfil);
            ultima = viga;
            if (viga.Verificacao.Passa) return viga;
        }
        // The welded list always holds sections, since 400x250 with 12.5 flanges passes the
        // filter, so the loop runs at least once and ultima is set.
        ultima!.Verificacao.Avisos.Insert(0, "Nenhum perfil I do catálogo passa como viga de rolamento: ficou o mais pesado, reprovado. Reduza o vão entre pórticos ou use viga composta.");
        return ultima;
    }

    /// <summary>Verifica uma seção de viga de rolamento em aço contra as cargas das rodas: resistência, flechas e fadiga.</summary>
    public static VigaDeRolamento Verificar(ProjetoDeGalpao p, DadosDaPonte d, CargasDeRoda r, double vao, SteelProfile perfil)
    {
        int rodas = Math.Max(1, d.RodasPorCabeceira);
        double dRodas = d.DistanciaEntreRodasM;
        double pv = perfil.PesoPorMetro + d.PesoDoTrilhoKnM;
        // Self weight plus rail weight, as qL²/8, is factored by 1.25, and the wheel moment with
        // impact by 1.5.
        double md = 1.25 * pv * vao * vao / 8 + 1.5 * MomentoMaximo(r.RodaMaximaComImpacto, vao, dRodas, rodas);
        double mh = 1.5 * MomentoMaximo(r.RodaHorizontal, vao, dRodas, rodas);
        // The shear takes the support reaction of the wheel group, found with the influence line
        // factor.
        double vd = 1.25 * pv * vao / 2 + 1.5 * r.RodaMaximaComImpacto * FatorDaReacao(vao, dRodas, rodas);
        var element = new Barra
        {
            Id = -1,
            Inicio = new No { Id = -1, X = 0, Y = 0 },
            Fim = new No { Id = -2, X = vao, Y = 0 },
            Perfil = perfil,
            Papel = PapelDaBarra.Outro,
            LyLivre = vao,
            LbLivre = vao,
        };
        // The horizontal moment is doubled, in line with the lateral stiffness taken below as half
        // of Iy. The note describes this as the top flange carrying it alone. Cb = 1 with the full
        // span unbraced is the conservative case for lateral-torsional buckling.
        var v = SteelCheck.Verificar(element, new EsforcosDeCalculo(0, 0, md, 2 * mh, vd) { Cb = 1.0 }, "Viga de rolamento");
        // E = 2e8 kN/m², which is 200 GPa. Half of Iy stands for the top flange alone.
        double ei = 2e8 * perfil.P.Ix, eiz = 2e8 * perfil.P.Iy / 2;

        // The vertical deflection uses the wheel without impact, as the note states.
        double delta = FlechaMaxima(r.RodaMaxima, vao, dRodas, rodas, ei);
        double limite = vao / d.DivisorDaFlechaVertical;
        v.Acrescentar("Flecha vertical", "NBR 8800:2024, tabela B.1", delta, limite, "m",
            $"L/{d.DivisorDaFlechaVertical:0} (regime {d.RegimePorExtenso}) = {limite * 1000:0.#} mm; rodas sem impacto: {delta * 1000:0.#} mm");
        double deltaH = FlechaMaxima(r.RodaHorizontal, vao, dRodas, rodas, eiz);
        v.Acrescentar("Flecha horizontal", "NBR 8800:2024, tabela B.1", deltaH, vao / d.DivisorDaFlechaHorizontal, "m",
            $"L/{d.DivisorDaFlechaHorizontal:0} = {vao / d.DivisorDaFlechaHorizontal * 1000:0.#} mm; a mesa de cima sozinha: {deltaH * 1000:0.#} mm");

        // When the top and bottom moduli are not both available, the symmetric Wx is used. The
        // smaller one gives the larger stress range.
        double w = Math.Min(perfil.P.WxSup, perfil.P.WxInf) > 0 ? Math.Min(perfil.P.WxSup, perfil.P.WxInf) : perfil.P.Wx;
        // The stress range uses the unfactored wheel without impact. Dividing by 1000 turns kN/m²
        // into MPa.
        double sigma = MomentoMaximo(r.RodaMaxima, vao, dRodas, rodas) / w / 1000;
        double sigmaR = FaixaAdmissivelMpa(d.Detalhe, d.CiclosDeFadiga);
        var (cf, limiteFadiga) = Fadiga(d.Detalhe);
        v.Acrescentar("Fadiga", "NBR 8800:2008, anexo K", sigma, sigmaR, "MPa",
            $"categoria {Nome(d.Detalhe)} (Cf = {cf:0.##E+0}, σTH = {limiteFadiga:0} MPa), N = {d.CiclosDeFadiga:N0} ciclos: " +
            $"σSR = (327·Cf/N)^(1/3) = {sigmaR:0.#} MPa; faixa da ponte = {sigma:0.#} MPa");

        v.Avisos.Add(
            $"Vão de {vao:0.##} m (biapoiada entre pórticos), {rodas} roda(s) por cabeceira a {dRodas:0.##} m; " +
            $"roda máxima {r.RodaMaxima:0.#} kN (com impacto de {d.Impacto:P0}: {r.RodaMaximaComImpacto:0.#} kN), " +
            $"transversal {r.RodaHorizontal:0.##} kN por roda; a flambagem lateral com torção pelo vão inteiro.");
        return new VigaDeRolamento { Perfil = perfil, VaoM = vao, Rodas = r, Verificacao = v };
    }

    /// <summary>Dimensiona a viga de rolamento em concreto, com o concreto e a armadura do pilar e o cobrimento de durabilidade de pilar ou viga.</summary>
    public static VigaDeRolamento DimensionarDeConcreto(ProjetoDeGalpao p, DadosDaPonte d, CargasDeRoda r, double vao)
    {
        int rodas = Math.Max(1, d.RodasPorCabeceira);
        double dRodas = d.DistanciaEntreRodasM;
        var (viga, v) = VigaDeRolamentoDeConcreto.Dimensionar(new VigaDeRolamentoDeConcreto.Cargas(
            vao, d.PesoDoTrilhoKnM, MomentoMaximo(r.RodaMaxima, vao, dRodas, rodas), d.Impacto, r.RodaMaxima * FatorDaReacao(vao, dRodas, rodas),
            MomentoMaximo(r.RodaHorizontal, vao, dRodas, rodas), r.RodaHorizontal * FatorDaReacao(vao, dRodas, rodas),
            FlechaMaxima(r.RodaMaxima, vao, dRodas, rodas, 1), d.DivisorDaFlechaVertical, d.CiclosDeFadiga, 1.5),
            p.ConcretoDoPilar, p.AcoDaArmadura, Durabilidade.Cobrimento(p.Durabilidade, PecaDeConcreto.PilarOuViga, p.ConcretoDoPilar).Metros);
        v.Avisos.Add(
            $"Rodas: máxima {r.RodaMaxima:0.#} kN (com impacto de {d.Impacto:P0}: {r.RodaMaximaComImpacto:0.#} kN), " +
            $"transversal {r.RodaHorizontal:0.##} kN por roda; concreto {p.ConcretoDoPilar.Nome} e aço {p.AcoDaArmadura.Nome}, os do pilar.");
        return new VigaDeRolamento { Concreto = viga, VaoM = vao, Rodas = r, Verificacao = v };
    }

    /// <summary>O nome do comando (botoeira pendente, controle remoto ou cabine).</summary>
    public static string Nome(ComandoDaPonte c) => c switch { ComandoDaPonte.ControleRemoto => "controle remoto", ComandoDaPonte.Cabine => "cabine", _ => "botoeira pendente" };
    /// <summary>O nome da categoria de fadiga do anexo K da NBR 8800.</summary>
    public static string Nome(CategoriaDeFadiga c) => c == CategoriaDeFadiga.Blinha ? "B'" : c == CategoriaDeFadiga.Elinha ? "E'" : c.ToString();
}

/// <summary>Um vão de viga entregue ao pórtico: o trecho entre T0 e T1, as cargas permanente e variável e as torções distribuídas.</summary>
public sealed record VaoParaPortico(double T0, double T1, double GKnM, double QKnM, double TGKnMPorM = 0, double TQKnMPorM = 0);

/// <summary>Uma viga entregue ao pórtico: o pavimento, os extremos, a seção e os vãos.</summary>
public sealed record VigaParaPortico(string Pavimento, NordaVex.Core.Geometry.Point2 A, NordaVex.Core.Geometry.Point2 B, double BwM, double HM, IReadOnlyList<VaoParaPortico> Vaos);
