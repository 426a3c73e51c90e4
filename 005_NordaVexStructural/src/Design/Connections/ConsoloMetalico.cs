using System;
using System.Linq;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Design.Connections;

/// <summary>
/// O CONSOLO METÁLICO do pilar metálico: um Perfil I soldado em volta na face do pilar, carregado pela viga de rolamento.
/// O perfil é verificado como barra (NBR 8800:2008) sob o momento <c>Md = Fd·a</c>, a força horizontal <c>Hd</c> e o
/// cortante <c>Fd</c>; a solda em volta do perfil é verificada pelo método das linhas (NBR 8800:2008, 6.2.5).
/// </summary>
public static class ConsoloMetalico
{
    /// <summary>As pernas de filete adotadas (metros), da mais leve à mais pesada.</summary>
    private static readonly double[] Pernas = { 0.005, 0.006, 0.008, 0.010, 0.012 };

    /// <summary><b>O DIMENSIONAMENTO — o MAIS LEVE Perfil I do catálogo cujo consolo passa</b>: só perfis com
    /// <c>d ≥ 20 cm</c> e <c>bf ≥ 10 cm</c>, em ordem de massa por metro. A carga fica a <c>a</c> da face do pilar
    /// (no mínimo 50 mm) e o consolo se estende meia largura da viga mais 50 mm além dela. Se nenhum perfil passa,
    /// fica o mais pesado, reprovado, com o aviso.</summary>
    public static (ConsoloMetalicoDimensionado dimensionado, ResultadoDaVerificacao resultado)
        Dimensionar(double alturaDoPilar, double espessuraDoPilar, double afastamentoDoTrilho, double larguraDaViga,
                    double fd, double hd, Eletrodo eletrodo)
    {
        // The load sits this far from the column face, measured from the column centreline; it is
        // clamped to at least 50 mm, so a rail close to the column still gives a lever arm and a
        // nonzero moment.
        var a = Math.Max(0.050, afastamentoDoTrilho - alturaDoPilar / 2d);
        // Example: a = 0.30 m and a 0.20 m wide beam give 0.30 + 0.10 + 0.05 = 0.45 m of bracket.
        var comprimento = a + larguraDaViga / 2d + 0.05;
        var candidatos = ProfileCatalog.Candidatos(FamiliaDePerfil.PerfilI)
                                       .Where(p => p.I is not null && p.I.D >= 0.200 - 1e-9 && p.I.Bf >= 0.100 - 1e-9)
                                       .OrderBy(p => p.MassaPorMetro).ThenBy(p => p.Nome, StringComparer.Ordinal).ToList();
        (ConsoloMetalicoDimensionado Dimensionado, ResultadoDaVerificacao Resultado)? ultimo = null;
        // The candidates are ordered by mass, so the first one that passes is the lightest. If the
        // filter leaves no profile, ultimo stays null and the later .Value throws.
        foreach (var perfil in candidatos)
        {
            var (dim, res) = Verificar(perfil, comprimento, a, espessuraDoPilar, fd, hd, eletrodo);
            // Each result is kept so that the heaviest one checked can be returned when none
            // passes.
            ultimo = (dim, res);
            if (res.Passa) return (dim, res);
        }
        var (ultimoDim, ultimoRes) = ultimo!.Value;
        // The warning is inserted at index 0, so it appears before the per-check warnings that
        // Verificar added.
        ultimoRes.Avisos.Insert(0, "Nenhum perfil I do catálogo passa como consolo: ficou o mais pesado, reprovado.");
        return (ultimoDim, ultimoRes);
    }

    /// <summary><b>A verificação de um PERFIL I dado como consolo</b> — o perfil como barra sob <c>Md = Fd·a</c>, e a
    /// solda em volta do perfil pelo método das linhas:
    /// fM = Md/Sw, fN = |Hd|/Lw, fV = Fd/(2·hw), f = √((fM + fN)² + fV²) ≤ resistência do filete por metro.
    /// A perna é a menor das <see cref="Pernas"/> entre a mínima e a máxima da chapa mais fina que resiste a f; se
    /// nenhuma resiste, fica a maior admissível.</summary>
    public static (ConsoloMetalicoDimensionado dimensionado, ResultadoDaVerificacao resultado)
        Verificar(SteelProfile perfil, double comprimento, double a, double espessuraDoPilar,
                  double fd, double hd, Eletrodo eletrodo, string nome = "Consolo do pilar metálico",
                  string ondeSolda = "Solda no pilar", bool avisoDoPilarMetalico = true)
    {
        var i = perfil.I!;
        var md = fd * a;
        // The bracket is checked as a bar with negative ids, so it cannot collide with bars of the
        // model. The unbraced lengths Lx and Ly are twice the length, the cantilever value; Lb is
        // the length itself and Cb is 1.
        var prova = SteelCheck.Verificar(
            new Barra
            {
                Id = -1,
                Inicio = new No { Id = -1, X = 0, Y = 0 },
                Fim = new No { Id = -2, X = comprimento, Y = 0 },
                Perfil = perfil, Papel = PapelDaBarra.Outro,
                LxLivre = 2d * comprimento, LyLivre = 2d * comprimento, LbLivre = comprimento
            },
            new EsforcosDeCalculo(0d, Math.Abs(hd), md, 0d, fd) { Cb = 1 }, nome);
        var d = i.D;
        var bf = i.Bf;
        var tw = i.Tw;
        var tf = i.Tf;
        // Clear web height between the flanges; the weld along each side of the web runs this
        // length.
        var hw = d - 2d * tf;
        // O cordão em volta do perfil: as mesas por fora e por dentro (descontada a alma) e os dois lados da alma.
        var comprimentoDasMesas = 2d * (2d * bf - tw);
        var comprimentoDaAlma = 2d * hw;
        var comprimentoTotal = comprimentoDasMesas + comprimentoDaAlma;
        // A inércia do cordão tratado como linha: as mesas a d/2 do centro + os dois filetes da alma:
        var iw = comprimentoDasMesas * (d / 2d) * (d / 2d) + 2d * hw * hw * hw / 12d;
        var wEq = iw / (d / 2d);                  // módulo equivalente do cordão (m²)
        var fM = md / wEq;                        // tensão normal (kN/m)
        var fN = Math.Abs(hd) / comprimentoTotal; // tensão da força horizontal (kN/m)
        // Only the web lines are taken to carry the vertical shear.
        var fV = fd / (2d * hw);                  // tensão do cisalhamento (2 linhas de solda, kN/m)
        // fM and fN act in the same direction and add before combining with fV, which is
        // conservative.
        var fS = Math.Sqrt((fM + fN) * (fM + fN) + fV * fV);
        // A perna do filete: entre a mínima e a máxima da chapa mais fina, a menor que resiste a f.
        var tMaisFina = Math.Min(Math.Min(tf, tw), espessuraDoPilar);
        // The minimum leg comes from the thinnest of flange, web and column wall. These thresholds
        // have no 1e-9 tolerance, unlike PernaMinima.
        var minima = tMaisFina <= 0.00635 ? 0.003
                   : tMaisFina <= 0.0127 ? 0.005
                   : tMaisFina <= 0.019 ? 0.006 : 0.008;
        var maxima = tMaisFina > 0.00635 ? tMaisFina - 0.0016 : tMaisFina;
        // FirstOrDefault returns 0 when no leg in the list fits the limits and resists fS, and the
        // next branch tests for that 0.
        var perna = Pernas.FirstOrDefault(p => p >= minima - 1e-9 && p <= maxima + 1e-9
                                               && Nbr8800Connections.FiletePorMetro(p, eletrodo, perfil.Aco).Item1 >= fS);
        if (perna == 0d)
        {
            // Fallback: the largest allowed leg. If even the smallest leg in the list exceeds the
            // maximum, 5 mm is used anyway.
            perna = Pernas.Where(p => p <= maxima + 1e-9).DefaultIfEmpty(Pernas[0]).Max();
        }
        // The strength is recomputed for the adopted leg, so a fallback leg is reported as failing
        // rather than as passing.
        var (resistencia, eq) = Nbr8800Connections.FiletePorMetro(perna, eletrodo, perfil.Aco);
        prova.Acrescentar(
            ondeSolda, "NBR 8800:2008, 6.2.5", fS, resistencia, "kN/m",
            $"filete de {perna * 1000:0} mm, {eletrodo.Nome}, em volta do perfil ({comprimentoTotal * 1000:0} mm de cordão); " +
            $"pelo método das linhas: fM = Md/Sw = {fM:0.#}, fN = {fN:0.#}, fV = V/(2·hw) = {fV:0.#} kN/m; " +
            $"f = √((fM + fN)² + fV²) = {fS:0.#} kN/m ≤ {resistencia:0.#} kN/m ({eq})",
            () => new MemoriaDeCalculo()
                .Passo("Md", "Fd·a", $"{MemoriaDeCalculo.G(fd)}·{MemoriaDeCalculo.G(a * 100)}", $"{MemoriaDeCalculo.G(md * 100)} kN·cm")
                .Passo("Iw", "Lmesas·(d/2)² + 2·hw³/12", "", $"{MemoriaDeCalculo.G(iw * 1000000)} cm³ (linha)")
                .Passo("fM", "Md/(Iw/(d/2))", "", $"{MemoriaDeCalculo.G(fM / 100)} kN/cm")
                .Passo("fV", "Vd/(2·hw)", $"{MemoriaDeCalculo.G(fd)}/(2·{MemoriaDeCalculo.G(hw * 100)})", $"{MemoriaDeCalculo.G(fV / 100)} kN/cm")
                .Passo("f", "√((fM + fN)² + fV²)", "", $"{MemoriaDeCalculo.G(fS / 100)} kN/cm")
                .Passos);
        // Callers that reuse this check for other brackets can turn off this column-specific
        // warning.
        if (avisoDoPilarMetalico)
        {
            prova.Avisos.Add($"Consolo de {perfil.Nome} com {comprimento * 1000:0} mm, carga a {a * 1000:0} mm da face do pilar " +
                             $"(Fd = {fd:0.#} kN, Hd = {Math.Abs(hd):0.#} kN). Enrijecedores no pilar alinhados às mesas do consolo e um " +
                             "enrijecedor de apoio sob a viga de rolamento: prescritos, não verificados; a chapa de apoio e o batente seguem o detalhe da fábrica.");
        }
        return (new ConsoloMetalicoDimensionado(perfil, comprimento, a, perna, comprimentoTotal), prova);
    }
}
