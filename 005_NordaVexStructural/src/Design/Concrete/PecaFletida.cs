/*
 * Checks and sizes simply supported precast beams and slabs under self-weight, superimposed
 * permanent load and variable load, either reinforced with bottom bars or pretensioned with
 * straight strands. VerificarArmada and VerificarProtendida each fill a ResultadoDaVerificacao
 * with one entry per check, always passing the demand first and the limit second, and return it
 * with the designed piece. The sizing methods call them in loops over sections, bar sizes or
 * strand counts and keep the first result whose Passa holds, optionally filtered by a caller's
 * aceitar predicate. Stresses are in kN/m² and lengths in metres; MPa, cm and mm appear only in
 * the messages.
 */
namespace NordaVex.Structural.Design.Concrete;

using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Structural.Materials;

/// <summary>
/// Verificação e dimensionamento de peças pré-moldadas fletidas.
///
/// Vigas e lajes pré-moldadas bi-apoiadas sob peso próprio, permanentes e variáveis, em concreto armado ou protendido com cordoalhas retas.
/// </summary>
public static class PecaFletida
{
    public const double Cobrimento = 0.025;
    public const double CobrimentoDaProtendida = 0.025;
    public const double CobrimentoDaAlveolar = 0.02;                                  // cobrimento menos 5 mm nos alvéolos
    /// <summary>
    /// Load factors for ultimate moments and shears: self-weight, other permanent load and variable
    /// load, combined as (1,3·g₁ + 1,4·g₂ + 1,4·q) in VerificarArmada, VerificarProtendida and
    /// Cortante.
    /// </summary>
    public const double GamaPesoProprio = 1.3;
    public const double GamaG = 1.4;
    public const double GamaQ = 1.4;
    /// <summary>
    /// Bearing length at each end. It offsets the shear section from the member end in
    /// VerificarProtendida and is the stirrup spacing stored when VerificarArmada stops early.
    /// </summary>
    public const double ApoioNaPonta = 0.10;                                          // apoio do pré-moldado na ponta

    /// <summary>
    /// As seções alveolares de referência: altura, número de alvéolos e diâmetro dos alvéolos, em metros.
    /// </summary>
    public static IReadOnlyList<(double Altura, int Alveolos, double DiametroM)> AlveolaresDeReferencia { get; } =
    [
        (0.150, 7, 0.095),
        (0.200, 6, 0.140),
        (0.265, 5, 0.185),
    ];

    /// <summary>Estribos: ø6,3, ø8 e ø10</summary>
    static readonly RebarSize[] Estribos = [new(6.3), new(8), new(10)];

    /// <summary>
    /// Verifica uma peça armada com barras de tração inferiores numa ou duas camadas: flexão, ductilidade, armadura mínima, cortante,
    /// fissuração e flecha.
    /// </summary>
    public static (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado) VerificarArmada(string peca, SecaoPreMoldada s, CargasDaPeca c,
        ConcreteGrade concreto, RebarGrade aco, RebarSize phi, int barras, double idadeNoCarregamentoDias = 28, double cobrimento = Cobrimento)
    {
        var l = c.VaoM;
        var altura = s.Altura;
        var estribo = Estribos[0];
        // The width is taken 5 cm above the base, and the cover is measured to the bar face, so
        // stirrup diameter is added. Arranjo returns the layer count and the bar centroid height
        // from the bottom. For example, one layer of ø16 with cover 0,025 + 0,0063 puts the
        // centroid at 0,0393 m, so d = 0,4607 m for a 0,50 m section.
        var (camadas, cgBarras) = Arranjo(s.LarguraEm(0.05), phi, barras, cobrimento + estribo.Diametro);
        var d = altura - cgBarras;
        var asMed = barras * phi.Area;
        // Design yield stress is capped at 435 000 kN/m² (435 MPa) whatever the steel grade
        // reports. The same cap is repeated in Cortante.
        var fyd = Math.Min(aco.Fyd, 435000);
        // Uniform stress of the rectangular compression block, αc·ηc·fcd. It multiplies the block
        // area in every force balance below.
        var sc = concreto.AlfaC * concreto.EtaC * concreto.Fcd;
        var verificacao = new ResultadoDaVerificacao { Peca = peca, Perfil = $"{s.Nome} cm, {barras} {phi}" };
        // Zero layers means the bars fit neither in one nor in two layers. Only the arrangement
        // entry is recorded, and ArmarViga looks for that entry by name to move on to the next bar
        // size.
        if (camadas == 0)  // 18.3.2.2
        {
            verificacao.Acrescentar("Arranjo das barras", "NBR 6118:2014, 18.3.2.2", barras, 0, "barras",
                $"{barras} {phi} não cabem em duas camadas na largura de {s.LarguraEm(0.05) * 100:0} cm");
            return (Peca(s, l, phi, barras, null, [], null, estribo, ApoioNaPonta, 0) with { CobrimentoM = cobrimento }, verificacao);
        }

        var pesoPorMetro = s.PesoPorMetro;
        var g = pesoPorMetro + c.PermanenteKnM;
        var q = c.VariavelKnM;
        // Midspan moment of a simply supported span, wL²/8. With g₁ = 5, g₂ = 10 and q = 8 kN/m on
        // 8 m: (6,5 + 14 + 11,2)·64/8 = 253,6 kN·m.
        var md = (GamaPesoProprio * pesoPorMetro + GamaG * c.PermanenteKnM + GamaQ * q) * l * l / 8;
        var forca = asMed * fyd;
        // Finds the block depth whose concrete force equals As·fyd. Item1 of Bloco is used as the
        // compressed area and Item2 as its centroid depth from the top, which gives the lever arm
        // d − yc.
        var bloco = AlturaDoBloco(s, sc, forca);
        var ycBloco = s.Bloco(bloco).Item2;
        var mrd = forca * (d - ycBloco);
        // Neutral-axis depth is recovered from the block depth by dividing by λ, for the x/d ≤
        // 0,45 ductility check.
        var xx = bloco / concreto.Lambda;
        verificacao.Acrescentar("Flexão", "NBR 6118:2014, 17.2", md, mrd, "kN·m",
            $"Md = (1,3·g₁ + 1,4·g₂ + 1,4·q)·L²/8 = {md:0.#} kN·m; {barras} {phi} ({Unidades.ParaCm2(asMed):0.##} cm²), " +
            $"d = {d * 100:0.#} cm, bloco {bloco * 100:0.#} cm: MRd = As·fyd·(d − yc) = {mrd:0.#} kN·m");
        verificacao.Acrescentar("Ductilidade (x/d)", "NBR 6118:2014, 14.6.4.3",
            xx / d, 0.45, "—", $"x/d = {xx / d:0.###} ≤ 0,45");

        // Minimum moment 0,8·W₀·1,3·fctm. The 1,3 here is the value of GamaPesoProprio reused as
        // the fctk,sup factor.
        var mdMin = 0.8 * s.Winf * GamaPesoProprio * concreto.Fctm;                   // 17.3.5.2.1
        // Minimum steel is the larger of 0,15 % of the gross area and the steel that resists
        // Md,mín with a 0,9·d lever arm.
        var asMin = Math.Max(0.0015 * s.Area, mdMin / (fyd * 0.9 * d));
        verificacao.Acrescentar("Armadura mínima", "NBR 6118:2014, 17.3.5.2.1", asMin, asMed, "m²", $"Md,mín = 0,8·W₀·fctk,sup = {mdMin:0.#} kN·m → As,mín = {Unidades.ParaCm2(asMin):0.##} cm² (≥ 0,15% da seção)");

        // Passing ap = 0, m0 = 0 and no strand makes Cortante use plain Vc0 and skip the
        // support-tension check. The stirrup and spacing it returns go into the result.
        var (estr, sw) = Cortante(verificacao, s, c, concreto, aco, d, 0, 0, md, pesoPorMetro, null);

        // fissuração pela tabela 17.2, com a tensão da combinação frequente no estádio II (αe = 15)
        var larguraNoTopo = s.LarguraEm(altura - 0.001);
        var mFreq = (g + c.Psi1 * q) * l * l / 8;
        // αe·As/b with αe = 15 is the only ratio the cracked neutral axis depends on.
        var alfaEAsSobreB = 15 * asMed / larguraNoTopo;
        // Root of b·x²/2 = αe·As·(d − x), written as alfaEAsSobreB·(−1 + √(1 + 2d/alfaEAsSobreB)).
        var xII = alfaEAsSobreB * (-1 + Math.Sqrt(1 + 2 * d / alfaEAsSobreB));
        // Cracked (stage II) inertia about that axis: b·x³/3 for the compressed concrete plus
        // αe·As·(d − x)² for the steel.
        var iiEstadio = larguraNoTopo * xII * xII * xII / 3 + 15 * asMed * (d - xII) * (d - xII);
        // Steel stress in the frequent combination, αe·M·(d − x)/III, in kN/m². It is converted to
        // MPa for the table lookup.
        var sigmaServ = 15 * mFreq * (d - xII) / iiEstadio;
        var (phiMm, espacamento) = Tabela172(Unidades.ParaMPa(sigmaServ));
        // Bar spacing is computed with the same width and cover as the arrangement, so both agree
        // on how many bars share a layer.
        var s0 = EspacamentoDasBarras(s.LarguraEm(0.05), phi, barras, camadas, cobrimento + estribo.Diametro);
        // Passes only when the bar diameter is within the table maximum, the table spacing is
        // nonzero and the real centre spacing is within it. Tabela172 returns 0 cm spacing from
        // 360 MPa to 400 MPa and (0, 0) above that, so any stress over 360 MPa fails. The spacing
        // limit is converted from cm to m.
        var bitolaOk = phi.DiametroMm <= phiMm + 1e-9 && espacamento > 0 && s0 <= espacamento / 100 + 1e-9;
        // The outcome is recorded as a 0/1 flag against 0,5, so a failed rule counts as demand
        // above limit.
        verificacao.Acrescentar("Fissuração (sem calcular a abertura)", "NBR 6118:2014, 17.3.3.3",
            bitolaOk ? 0 : 1, 0.5, "—", $"combinação frequente: σs = {Unidades.ParaMPa(sigmaServ):0} MPa (estádio II, αe = 15) → tabela 17.2: φ ≤ {phiMm:0.#} mm e s ≤ {espacamento:0} cm; usados {phi} a {s0 * 100:0.#} cm");

        var ecs = concreto.Ecs;
        var ii = s.Inercia;
        var maQP = (g + c.Psi2 * q) * l * l / 8;                                      // quase permanente: g + ψ₂·q
        var mt = s.AlfaDeFissuracao * concreto.Fctm * ii / s.Yc;
        // Branson factor (Mr/Ma)³, capped at 1. When the quasi-permanent moment is zero it stays
        // 1, which keeps the gross inertia.
        var fatorIeq = maQP > 1e-12 ? Math.Min(1.0, Math.Pow(mt / maQP, 3)) : 1.0;
        // Ieq blends gross and cracked inertia and never exceeds the gross value.
        var ieq = Math.Min(ii, fatorIeq * ii + (1 - fatorIeq) * iiEstadio);
        var flecha = 5 * (g + c.Psi2 * q) * Math.Pow(l, 4) / (384 * ecs * ieq);
        // Long-term factor αf = ξ(∞) − ξ(t₀), with ξ(∞) = 2 and the loading age converted at 30
        // days per month. At 28 days ξ ≈ 0,663, so αf ≈ 1,337 and the total is about 2,34 times
        // the immediate deflection.
        var fatorTempo = 2.0 - Xi(idadeNoCarregamentoDias / 30);
        var flechaTotal = flecha * (1 + fatorTempo);
        verificacao.Acrescentar("Flecha", "NBR 6118:2014, 17.3.2.1 e tabela 13.3", flechaTotal, l / 250, "m", $"Branson: Mr = α·fctm·Ic/yt = {mt:0.#} kN·m, Ma (quase permanente) = {maQP:0.#} kN·m, Ieq = {ieq * 1e8:0} cm⁴; " +
            $"imediata {flecha * 1000:0.#} mm × (1 + αf = {fatorTempo:0.##}) = {flechaTotal * 1000:0.#} mm ≤ ℓ/250 = {l / 250 * 1000:0.#} mm");

        return (Peca(s, l, phi, barras, null, [], null, estr, sw, 0) with { CobrimentoM = cobrimento }, verificacao);
    }

    /// <summary>
    /// Verifica uma peça protendida com cordoalhas retas na liberação da protensão, em serviço e no estado-limite último.
    /// </summary>
    public static (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado) VerificarProtendida(string peca, SecaoPreMoldada s, CargasDaPeca c,
        ConcreteGrade concreto, RebarGrade aco, OpcoesDaProtensao o, IReadOnlyList<CamadaDeCordoalhas> camadas, bool semEstribos = false)
    {
        var cd = o.Cordoalha;
        var aph = camadas.Sum(k => k.Quantidade);
        var aps = aph * cd.Area;
        // Weighted centroid height of all strands above the bottom. Math.Max(1, aph) keeps an
        // empty layer list from dividing by zero, which gives cgp = 0.
        var cgp = camadas.Sum(k => k.Quantidade * k.Y) / Math.Max(1, aph);
        var altura = s.Altura;
        var area = s.Area;
        var ii = s.Inercia;
        var yc = s.Yc;
        // Eccentricity is positive when the strands sit below the section centroid, because Yc and
        // the layer heights are both measured from the bottom.
        var epx = yc - cgp;
        var dp = altura - cgp;
        var l = c.VaoM;
        var pesoPorMetro = s.PesoPorMetro;
        var g = pesoPorMetro + c.PermanenteKnM;
        var q = c.VariavelKnM;
        // Self-weight moment at midspan, the only load present at release.
        var mg = pesoPorMetro * l * l / 8;
        var naLiberacao = o.NaLiberacao;
        var verificacao = new ResultadoDaVerificacao { Peca = peca, Perfil = $"{s.Nome} cm, {aph} {cd.Nome}" };
        // The first item of this coefficient is used as the creep coefficient φ, both in the
        // losses and in the deflection multiplier 1 + φ.
        var kPerda = PilarEsbelto.Coeficiente(concreto, o.UmidadePercentual, s.EspessuraFicticiaCm, o.DiasAteALiberacao).Item1;

        var perdas = Protensao.Calcular(aps, area, ii, epx, mg, naLiberacao, concreto, kPerda, o.ComprimentoDaPistaM,
            o.AcomodacaoMm, o.DiasAteALiberacao);
        // Force after immediate losses (p0) and after all losses (pInf). Each is the strand area
        // times the matching stress from the loss calculation.
        var p0 = aps * perdas.TensaoAposLiberacao;
        var pInf = aps * perdas.TensaoFinal;                                          // protensão com todas as perdas
        verificacao.Acrescentar("Tensão na saída do aparelho", "NBR 6118:2014, 9.6.1.2.1",
            perdas.TensaoInicial, Protensao.TensaoInicialMaxima, "kN/m²", $"σpi = {Unidades.ParaMPa(perdas.TensaoInicial):0} MPa ≤ mín(0,77·fptk; 0,85·fpyk) = {Unidades.ParaMPa(Protensao.TensaoInicialMaxima):0} MPa; " +
            $"perdas: acomodação {Unidades.ParaMPa(perdas.Acomodacao):0.#}, relaxação inicial {Unidades.ParaMPa(perdas.RelaxacaoInicial):0.#}, " +
            $"encurtamento {Unidades.ParaMPa(perdas.Encurtamento):0.#} MPa → σp0 = {Unidades.ParaMPa(perdas.TensaoAposLiberacao):0} MPa; " +
            $"progressivas {perdas.PercentualProgressivo:0.#}% (φ = {kPerda:0.##}, σc,p0g = {perdas.TensaoNoConcreto:0.##} MPa) → " +
            $"σp∞ = {Unidades.ParaMPa(perdas.TensaoFinal):0} MPa ({perdas.PercentualTotal:0.#}% no total)");

        var transferencia = Protensao.ComprimentoDeTransferencia(cd, naLiberacao, perdas.TensaoInicial, o.LiberacaoGradual);
        // Second critical section at the end of the transfer length, capped at midspan. The moment
        // there is w·x·(L − x)/2. For L = 10 m and ℓbpt = 0,8 m that is 3,68·w against 12,5·w at
        // midspan.
        var lH = Math.Min(l / 2, transferencia);
        var mh = pesoPorMetro * lH * (l - lH) / 2;
        // Prestress at release is increased by γp = 1,1 for the release checks only.
        var pLib = 1.1 * p0;                                                          // γp = 1,1

        var compMax = 0.0;
        var trMax = 0.0;
        var trTopo = 0.0;
        var sBaseNaTracaoDoTopo = 0.0;
        // Compression is positive. The top gets P/A − P·e/Wsup + M/Wsup and the bottom gets P/A +
        // P·e/Winf − M/Winf. Tensions are tracked as negated stresses, and the section with the
        // worst top tension also records its bottom stress for the tension-zone depth.
        foreach (var m in new[] { mg, mh })                                           // no meio do vão e no fim da transferência
        {
            var topo = pLib / area - pLib * epx / s.Wsup + m / s.Wsup;
            var sBase = pLib / area + pLib * epx / s.Winf - m / s.Winf;
            compMax = Math.Max(compMax, Math.Max(topo, sBase));
            trMax = Math.Max(trMax, Math.Max(-topo, -sBase));
            if (-topo > trTopo) { trTopo = -topo; sBaseNaTracaoDoTopo = sBase; }
        }

        // Release limits use the concrete strength at release: 0,70·fckj in compression and
        // 1,2·fctm,j in tension.
        verificacao.Acrescentar("Compressão na liberação", "NBR 6118:2014, 17.2.4.3.2", compMax, 0.7 * naLiberacao.Fck, "kN/m²",
            $"γp = 1,1 e γf = 1,0: σc,máx = {Unidades.ParaMPa(compMax):0.##} MPa ≤ 0,70·fckj = {Unidades.ParaMPa(0.7 * naLiberacao.Fck):0.##} MPa " +
            $"({naLiberacao.Nome} na liberação; no meio do vão e a ℓbpt = {transferencia * 100:0} cm da ponta)");
        verificacao.Acrescentar("Tração na liberação", "NBR 6118:2014, 17.2.4.3.2", trMax, 1.2 * naLiberacao.Fctm, "kN/m²",
            $"σt,máx = {Unidades.ParaMPa(trMax):0.##} MPa ≤ 1,2·fctm,j = {Unidades.ParaMPa(1.2 * naLiberacao.Fctm):0.##} MPa");

        // 17.2.4.3.2-c: armadura de topo para a resultante de tração, a 250 MPa
        var asTopo = 0;
        if (trTopo > 1e-9)
        {
            // Linear stress diagram: the tension zone depth is h·σt/(σt + σb), ignoring bottom
            // tension. With σt = 1000, σb = 9000 kN/m², h = 0,5 m and b = 0,3 m: yt = 0,05 m and
            // ft = 7,5 kN.
            var yt = altura * trTopo / (trTopo + Math.Max(0, sBaseNaTracaoDoTopo));
            var ft = 0.5 * trTopo * s.LarguraEm(altura - 0.001) * yt;
            // Area for the resultant at 250 MPa (250 000 kN/m²), rounded up to whole ø10 bars with
            // a minimum of two. The 7,5 kN example needs 0,30 cm², which gives 1 bar, raised to 2.
            var areaTopo = ft / 250000;
            var bitola = new RebarSize(10);
            asTopo = Math.Max(2, (int)Math.Ceiling(areaTopo / bitola.Area - 1e-9));
            verificacao.Avisos.Add($"Tração no topo na liberação: armadura de topo pela resultante ({ft:0.#} kN a 250 MPa) — {asTopo} ø10 mm (17.2.4.3.2-c).");
        }

        // 17.3.4: ELS-F e ELS-D conforme a classe de agressividade
        var fatorAlfa = s.AlfaDeFissuracao;
        var limiteTracao = fatorAlfa * concreto.FctkInf;
        var (rotulo, fq, rotuloDesc, fatorDesc, descLimite) = o.Classe switch
        {
            ClasseDeAgressividade.I => ("frequente", c.Psi1, (string?)null, 0.0, "nível 1 (CAA I) — verificado pelo ELS-F na frequente, mais exigente que wk ≤ 0,2 mm"),
            ClasseDeAgressividade.II => ("frequente", c.Psi1, "quase permanente", c.Psi2, "nível 2 (CAA II, protensão limitada)"),
            _ => ("rara", 1.0, "frequente", c.Psi1, "nível 3 (CAA III/IV, protensão completa)"),
        };

        double MomentoDeServico(double fatorQ) => (g + fatorQ * q) * l * l / 8;
        double SigmaInfNoConcreto(double m) => pInf / area + pInf * epx / s.Winf - m / s.Winf;

        // Decompression moment is the moment that brings the bottom stress to zero: P∞/A +
        // P∞·e/Winf − M/Winf = 0 gives M = P∞·(Winf/A + e). Adding α·fctk,inf·Winf gives the
        // cracking moment.
        var descompressao = pInf * (s.Winf / area + epx);                             // momento de descompressão
        var mFissuracao = descompressao + limiteTracao * s.Winf;
        var mFormacao = MomentoDeServico(fq);
        verificacao.Acrescentar("Formação de fissuras (ELS-F)", "NBR 6118:2014, 13.4.2 e 17.3.4", mFormacao, mFissuracao, "kN·m",
            $"{descLimite}; combinação {rotulo}: M = {mFormacao:0.#} kN·m, σinf = P∞/A + P∞·e/Winf − M/Winf = {Unidades.ParaMPa(SigmaInfNoConcreto(mFormacao)):0.##} MPa " +
            $"≥ −α·fctk,inf = −{Unidades.ParaMPa(limiteTracao):0.##} MPa (α = {fatorAlfa:0.0}) — momento de fissuração {mFissuracao:0.#} kN·m");

        if (rotuloDesc is not null)
        {
            var mDesc = MomentoDeServico(fatorDesc);
            verificacao.Acrescentar("Descompressão (ELS-D)", "NBR 6118:2014, 13.4.2 e 17.3.4", mDesc, descompressao, "kN·m", $"combinação {rotuloDesc}: M = {mDesc:0.#} kN·m, σinf = {Unidades.ParaMPa(SigmaInfNoConcreto(mDesc)):0.##} MPa ≥ 0 — momento de " +
                $"descompressão P∞·(Winf/A + e) = {descompressao:0.#} kN·m");
        }

        // ELU: cordoalhas abaixo do CG tracionadas, as de cima com a protensão final
        var sc = concreto.AlfaC * concreto.EtaC * concreto.Fcd;
        // The third item of the parabola-rectangle diagram is used as the ultimate concrete strain
        // εcu in the strand strain.
        var ecu = concreto.DiagramaParabolaRetangulo.Item3;
        // Strands at or below the centroid are treated as the tension steel whose stress depends
        // on x. Those above keep the final prestress force.
        var inferiores = camadas.Where(k => k.Y <= yc).ToList();
        var superiores = camadas.Where(k => k.Y > yc).ToList();
        var nInf = inferiores.Sum(k => k.Quantidade);
        var nSup = superiores.Sum(k => k.Quantidade);
        var apInf = nInf * cd.Area;
        var apSup = nSup * cd.Area;
        // Without lower strands, the overall strand depth dp is used so the later divisions stay
        // finite.
        var dpInf = nInf > 0 ? altura - inferiores.Sum(k => k.Quantidade * k.Y) / nInf : dp;
        var dSup = nSup > 0 ? altura - superiores.Sum(k => k.Quantidade * k.Y) / nSup : 0;
        var forcaSup = apSup * perdas.TensaoFinal;
        // Strand strain is the sum of three parts: the prestrain σp∞/Ep, the strain e2 from the
        // concrete compression at strand level being released, and the flexural strain.
        var e1 = perdas.TensaoFinal / Cordoalha.Ep;                                           // σp∞/Ep
        var yCabo = yc - (altura - dpInf);
        var e2 = (pInf / area + pInf * epx * yCabo / ii) / concreto.Ecs;              // descompressão do concreto junto às cordoalhas

        // The flexural part εcu·(dp − x)/x is capped at 1 % before the strand stress is looked up.
        double TensaoNaCordoalha(double xx) => Cordoalha.TensaoDeCalculo(e1 + e2 + Math.Min(0.01, ecu * (dpInf - xx) / xx));

        var xuIni = 1e-4;
        var xuFin = altura;
        // Bisection on x between 0,1 mm and h over 80 steps. When the concrete block force exceeds
        // the strand tension, x is too deep and the upper bound moves down.
        for (int i = 0; i < 80; i++)
        {
            var mid = (xuIni + xuFin) / 2;
            if (sc * s.Bloco(Math.Min(altura, concreto.Lambda * mid)).Item1 > apInf * TensaoNaCordoalha(mid) + forcaSup) xuFin = mid;
            else xuIni = mid;
        }
        var xu = (xuIni + xuFin) / 2;
        var sigmaPd = TensaoNaCordoalha(xu);
        var ycBloco = s.Bloco(Math.Min(altura, concreto.Lambda * xu)).Item2;
        var forcaTotal = apInf * sigmaPd + forcaSup;
        // Moments are taken about the top fibre: each tension force times its depth, minus the
        // total force times the block centroid depth.
        var mrdP = apInf * sigmaPd * dpInf + forcaSup * dSup - forcaTotal * ycBloco;
        var md = (GamaPesoProprio * pesoPorMetro + GamaG * c.PermanenteKnM + GamaQ * q) * l * l / 8;

        verificacao.Acrescentar("Flexão (ELU)", "NBR 6118:2014, 17.2 e figura 8.5", md, mrdP, "kN·m", $"Md = {md:0.#} kN·m; ε = σp∞/Ep + descompressão + flexão (≤ 1%) = {(e1 + e2 + Math.Min(0.01, ecu * (dpInf - xu) / xu)) * 1000:0.##}‰ → " +
            $"σpd = {Unidades.ParaMPa(sigmaPd):0} MPa; x = {xu * 100:0.#} cm: MRd = Ap·σpd·(dp − yc) = {mrdP:0.#} kN·m");
        verificacao.Acrescentar("Ductilidade (x/d)", "NBR 6118:2014, 14.6.4.3", xu / dpInf, 0.45, "—", $"x/dp = {xu / dpInf:0.###} ≤ 0,45");

        // Unlike the bar version, the minimum-reinforcement check compares Md,mín directly with
        // the prestressed resisting moment.
        var mdMin = 0.8 * s.Winf * GamaPesoProprio * concreto.Fctm;                   // 17.3.5.2.1
        verificacao.Acrescentar("Armadura mínima", "NBR 6118:2014, 17.3.5.2.1", mdMin, mrdP, "kN·m", $"Md,mín = 0,8·W₀·fctk,sup = {mdMin:0.#} kN·m");

        // cortante a d/2 da face do apoio, com a fração da protensão já transferida
        var distancia = ApoioNaPonta + dpInf / 2;
        var fracao = Math.Min(1, distancia / Math.Max(transferencia, 1e-9));
        RebarSize? estribo = null;
        var sEstribo = 0.0;
        // Members without stirrups get the slab shear check of 19.4.1 instead of Cortante, and no
        // stirrup is stored.
        if (semEstribos)
        {
            // Design shear at a distance dp/2 from the span end, which also defines the section of
            // this check.
            var vd = (GamaPesoProprio * pesoPorMetro + GamaG * c.PermanenteKnM + GamaQ * q) * (l / 2 - dpInf / 2);
            var fctd = concreto.FctkInf / 1.4;
            // k = 1,6 − d with d in metres, never below 1. ρ₁ is the lower strand ratio over bw·d,
            // capped at 2 %.
            var kk = Math.Max(1, 1.6 - dpInf);
            var rho1 = Math.Min(apInf / (s.Bw * dpInf), 0.02);
            var sigmaCp = 0.9 * pInf * fracao / area;
            var vRd1 = (0.25 * fctd * kk * (1.2 + 40 * rho1) + 0.15 * sigmaCp) * s.Bw * dpInf;
            verificacao.Acrescentar("Cortante sem estribo", "NBR 6118:2014, 19.4.1", vd, vRd1, "kN", $"a d/2 do apoio: Vd = {vd:0.#} kN; VRd1 = [τRd·k·(1,2 + 40ρ₁) + 0,15·σcp]·bw·d, bw = {s.Bw * 100:0.#} cm, " +
                $"k = {kk:0.##}, ρ₁ = {rho1:0.####}, σcp = 0,9·P∞/A = {Unidades.ParaMPa(sigmaCp):0.##} MPa " +
                $"({fracao:P0} da protensão no fim da transferência): {vRd1:0.#} kN");
        }
        else
        {
            // M₀ for Cortante is the decompression moment from 90 % of the prestress already
            // transferred at the shear section.
            var m0 = 0.9 * pInf * fracao * (s.Winf / area + epx);
            var (est, sw) = Cortante(verificacao, s, c, concreto, aco, dpInf, apInf, m0, md, pesoPorMetro, cd);
            estribo = est;
            sEstribo = sw;
        }

        // flecha no estádio I: peso menos contraflecha, com fluência, mais a variável quase permanente
        var ecs = concreto.Ecs;
        var flechaG = 5 * g * Math.Pow(l, 4) / (384 * ecs * ii);
        var flechaP = pInf * epx * l * l / (8 * ecs * ii);
        var flechaQ = 5 * c.Psi2 * q * Math.Pow(l, 4) / (384 * ecs * ii);
        // Only the load minus camber term is multiplied by 1 + φ; ψ₂·q is added without creep. A
        // negative result means upward, and the check uses its absolute value.
        var flecha = (flechaG - flechaP) * (1 + kPerda) + flechaQ;
        verificacao.Acrescentar("Flecha", "NBR 6118:2014, 17.3.2.1.3 e tabela 13.3", Math.Abs(flecha), l / 250, "m", $"estádio I: peso {flechaG * 1000:0.#} mm − contraflecha da protensão {flechaP * 1000:0.#} mm, × (1 + φ = {1 + kPerda:0.##}), " +
            $"+ ψ₂·q {flechaQ * 1000:0.#} mm = {flecha * 1000:0.#} mm (negativo: para cima) ≤ ℓ/250 = {l / 250 * 1000:0.#} mm");

        verificacao.Avisos.Add($"Comprimento de transferência ℓbpt = {transferencia * 100:0} cm e de ancoragem ℓbpd = " +
                               $"{Protensao.ComprimentoDeAncoragem(cd, naLiberacao, concreto, perdas.TensaoInicial, perdas.TensaoFinal, o.LiberacaoGradual) * 100:0} cm " +
                               $"(9.4.5; liberação {(o.LiberacaoGradual ? "gradual" : "brusca")}). Cordoalhas retas e aderentes de ponta a ponta.");
        // No bars are stored for a prestressed piece. The stirrup is null and its spacing 0 when
        // semEstribos is set, and asTopo counts the top ø10 bars found at release.
        return (new PecaFletidaDimensionada($"{peca} {s.Nome}", s, l, null, 0, cd, camadas, perdas, estribo, sEstribo, asTopo), verificacao);
    }

    /// <summary>
    /// Dimensiona a seção pré-moldada retangular de menor área para as cargas; uma seção é aceita quando passa em todas as verificações
    /// (armada, quando não se recebe protensão).
    /// </summary>
    public static (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado) DimensionarViga(string peca, CargasDaPeca c,
        ConcreteGrade concreto, RebarGrade aco, OpcoesDaProtensao? protensao, double idadeNoCarregamentoDias = 28,
        double cobrimento = Cobrimento,
        Func<PecaFletidaDimensionada, bool>? aceitar = null)
    {
        (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado)? aceita = null;
        (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado)? primeiraReprovada = null;
        (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado)? ultima = null;
        // Widths are tried in increasing order and heights from 0,30 m to 1,20 m in 5 cm steps.
        // Math.Round stops floating drift from skipping the last height.
        foreach (var l in new[] { 0.20, 0.25, 0.30, 0.40 })
            for (var h = 0.30; h <= 1.20 + 1e-9; h = Math.Round(h + 0.05, 2))
            {
                // Once a section is accepted, a width stops when l·h is not below the accepted
                // area, so later widths only try smaller sections. If 0,20×0,70 (0,14 m²) is
                // accepted, width 0,25 still tries up to 0,55 m.
                if (aceita is { } menor && l * h >= menor.Peca.Secao.Area - 1e-9)
                    break;
                var s = SecaoPreMoldada.Retangular(l, h);
                // Without prestress options the section is sized with bars, otherwise with
                // strands.
                var (p, r) = protensao is null
                    ? ArmarViga(peca, s, c, concreto, aco, idadeNoCarregamentoDias, cobrimento)
                    : ProtenderViga(peca, s, c, concreto, aco, protensao);
                ultima = (p, r);
                if (r.Passa)
                {
                    // A passing section that the caller's predicate rejects is kept only if it is
                    // the first such one, as a fallback.
                    if (aceitar is null || aceitar(p)) { aceita = (p, r); break; }
                    primeiraReprovada ??= (p, r);
                }
            }

        // Order of return: accepted section first, then the first passing-but-rejected one, then
        // the last tried with a warning inserted at the front. ultima is set on the first
        // iteration, so it is never null here.
        if (aceita is { } escolhida) return escolhida;
        if (primeiraReprovada is { } achada) return achada;
        var fim = ultima!.Value;
        fim.Resultado.Avisos.Insert(0, "Nenhuma seção até 40×120 cm passa como " + peca.ToLowerInvariant() + ": ficou a última, reprovada.");
        return fim;
    }

    /// <summary>
    /// Procura a bitola e o número de barras com que a seção armada passa em todas as verificações.
    /// </summary>
    static (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado) ArmarViga(string peca, SecaoPreMoldada s, CargasDaPeca c, ConcreteGrade concreto, RebarGrade aco, double idade, double cobrimento)
    {
        (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado)? ultima = null;
        // Bar sizes grow from ø12,5 to ø25 and bar counts from 2 to 12 within each size. The first
        // passing combination is returned.
        foreach (var bitola in new[] { new RebarSize(12.5), new RebarSize(16), new RebarSize(20), new RebarSize(25) })
            for (var n = 2; n <= 12; n++)
            {
                var (p, r) = VerificarArmada(peca, s, c, concreto, aco, bitola, n, idade, cobrimento);
                ultima = (p, r);
                if (r.Passa) return (p, r);
                // The arrangement entry appears only when the bars do not fit, and more bars of
                // the same size cannot fit either, so the search moves to the next size.
                if (r.Verificacoes.Any(v => v.Nome == "Arranjo das barras")) break;  // barras demais para a largura
                // When no failing check is among flexure, minimum steel, cracking or deflection,
                // the count loop returns this result at once instead of adding bars.
                if (r.Verificacoes.Where(v => !v.Passa).All(v => v.Nome is not ("Flexão" or "Armadura mínima" or "Fissuração (sem calcular a abertura)" or "Flecha"))) return (p, r);
            }
        return ultima!.Value;
    }

    /// <summary>
    /// Procura o número de cordoalhas, numa ou duas fileiras inferiores e com ou sem duas no topo, com que a seção protendida passa.
    /// </summary>
    static (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado) ProtenderViga(string peca, SecaoPreMoldada s, CargasDaPeca c, ConcreteGrade concreto, RebarGrade aco, OpcoesDaProtensao o)
    {
        var diametro = o.Cordoalha.Diametro;
        // Centre height of the bottom strand row above the base: cover (0,025 when none is given),
        // ø6,3 stirrup and half a strand.
        var b = (o.CobrimentoM ?? 0.025) + Estribos[0].Diametro + diametro / 2;      // centro da fileira inferior
        // Clear spacing is the largest of 2φ, 2 cm and 1,2·19 mm.
        var passo = Math.Max(Math.Max(2 * diametro, 0.02), 1.2 * 0.019);
        // Strands per row across the width at that height. For a 0,30 m width and φ 12,7 mm: (0,30
        // − 0,0626 + 0,0254)/0,0381 ≈ 6,9, so 6 fit.
        var cabem = (int)Math.Floor((s.LarguraEm(b) - 2 * (b - diametro / 2) + passo) / (diametro + passo) + 1e-9);
        (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado)? ultima = null;
        // When fewer than two strands fit, a single check with two strands at the row height is
        // returned.
        if (cabem < 2)
            return VerificarProtendida(peca, s, c, concreto, aco, o, [new(2, b)], semEstribos: false);
        // Every count is tried first without top strands, then with two strands at h − b.
        foreach (var noTopo in new[] { 0, 2 })
        {
            for (int n = 2; n <= 2 * cabem; n++)
            {
                // Counts above one row's capacity fill the bottom row and put the rest in a second
                // row one clear spacing plus a diameter higher.
                var camadas = n <= cabem
                    ? new List<CamadaDeCordoalhas> { new(n, b) }
                    : [new(cabem, b), new(n - cabem, b + passo + diametro)];
                if (noTopo > 0) camadas.Add(new(noTopo, s.Altura - b));
                var (p, r) = VerificarProtendida(peca, s, c, concreto, aco, o, camadas);
                ultima = (p, r);
                if (r.Passa) return (p, r);
                // Any failing check whose name ends with "na liberação" ends the count loop for
                // this top arrangement.
                if (r.Verificacoes.Any(v => !v.Passa && v.Nome.EndsWith("na liberação", StringComparison.Ordinal))) break;
            }
        }
        return ultima!.Value;
    }

    /// <summary>
    /// Dimensiona uma laje protendida de referência, alveolar ou duplo T, para o vão e as cargas por metro quadrado.
    /// </summary>
    public static (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado) DimensionarLaje(bool alveolar, double vao,
        double permanenteKnM2, double variavelKnM2, double psi1, double psi2,
        ConcreteGrade concreto, RebarGrade aco, OpcoesDaProtensao o,
        Func<PecaFletidaDimensionada, bool>? aceitar = null)
    {
        (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado)? primeiraReprovada = null;
        (PecaFletidaDimensionada Peca, ResultadoDaVerificacao Resultado)? ultima = null;
        if (alveolar)
        {
            // A hollow-core panel is 1,25 m wide, so loads per m² are multiplied by 1,25 to get
            // loads per metre.
            var c = new CargasDaPeca(vao, permanenteKnM2 * 1.25, variavelKnM2 * 1.25, psi1, psi2);
            foreach (var (h, alveolos, diametro) in AlveolaresDeReferencia)
            {
                var s = SecaoPreMoldada.Alveolar(1.25, h, alveolos, diametro);
                // Single strand row at cover (0,02 m when none is given) plus half a strand
                // diameter.
                var yCg = (o.CobrimentoM ?? CobrimentoDaAlveolar) + o.Cordoalha.Diametro / 2;
                // Strand counts run from 3 up to one more than the number of voids. A passing
                // count ends the search for that depth, whether or not the predicate accepts it.
                for (int camadas = 3; camadas <= alveolos + 1; camadas++)
                {
                    var (p, r) = VerificarProtendida("Laje alveolar", s, c, concreto, aco, o, [new(camadas, yCg)], semEstribos: true);
                    ultima = (p, r);
                    if (r.Passa)
                    {
                        if (aceitar is null || aceitar(p)) return (p, r);
                        primeiraReprovada ??= (p, r);
                        break;
                    }
                    if (r.Verificacoes.Any(v => !v.Passa && v.Nome.EndsWith("na liberação", StringComparison.Ordinal))) break;
                }
            }
        }
        else
        {
            // Double-T slabs are taken 2,5 m wide, so the area loads are multiplied by 2,5.
            var c = new CargasDaPeca(vao, permanenteKnM2 * 2.5, variavelKnM2 * 2.5, psi1, psi2);
            foreach (var dw in new[] { 0.30, 0.40, 0.50, 0.60, 0.70 })                    // largura da alma
            {
                var s = SecaoPreMoldada.DuploT(2.5, 0.05, 0.12, dw, 2);
                var cd = o.Cordoalha;
                var b = (o.CobrimentoM ?? 0.025) + Estribos[0].Diametro + cd.Diametro / 2;
                // Vertical centre-to-centre pitch between rows: clear spacing (largest of 2φ and 2
                // cm) plus one diameter.
                var passo = Math.Max(2 * cd.Diametro, 0.02) + cd.Diametro;
                for (int n = 1; n <= 4; n++)
                {
                    // n rows of two strands each, stacked upward from the bottom row.
                    var camadas = Enumerable.Range(0, n).Select(i => new CamadaDeCordoalhas(2, b + i * passo)).ToList();
                    var (p, r) = VerificarProtendida("Laje duplo T", s, c, concreto, aco, o, camadas);
                    ultima = (p, r);
                    if (r.Passa)
                    {
                        if (aceitar is null || aceitar(p)) return (p, r);
                        primeiraReprovada ??= (p, r);
                        break;
                    }
                    if (r.Verificacoes.Any(v => !v.Passa && v.Nome.EndsWith("na liberação", StringComparison.Ordinal))) break;
                }
            }
        }

        // Any accepted slab has already returned inside the loops, so only the fallbacks remain:
        // the first passing-but-rejected slab, else the last one tried with a warning.
        if (primeiraReprovada is { } achada) return achada;
        var fim = (Peca: ultima!.Value.Peca, Resultado: ultima!.Value.Resultado);
        fim.Resultado.Avisos.Insert(0, $"Nenhuma laje {(alveolar ? "alveolar" : "duplo T")} de referência passa no vão de {vao:0.##} m: ficou a última, reprovada.");
        return fim;
    }

    /// <summary>Coeficiente ξ em função do tempo em meses, para a flecha diferida: 2 acima de 70 meses</summary>
    public static double Xi(double meses)
    {
        // Continuous at 70 months: 0,68·0,996⁷⁰·70^0,32 ≈ 0,68·0,755·3,894 ≈ 2,0.
        if (meses <= 70) return 0.68 * Math.Pow(0.996, meses) * Math.Pow(meses, 0.32);
        return 2;
    }

    /// <summary>Tabela 17.2: bitola máxima (mm) e espaçamento máximo (cm) para a tensão na armadura em MPa; (0, 0) acima de 400 MPa</summary>
    public static (double PhiMaxMm, double EspacamentoMaxCm) Tabela172(double sigmaMpa)
    {
        // Rows are ordered by stress, and the first row whose stress is not below the input is
        // used. For 250 MPa that is the 280 MPa row, giving φ ≤ 16 mm and s ≤ 15 cm.
        foreach (var (sigma, phiMax, espacamentoMax) in new[]
                 {
                     (160.0, 32.0, 30.0), (200.0, 25.0, 25.0), (240.0, 20.0, 20.0), (280.0, 16.0, 15.0),
                     (320.0, 12.5, 10.0), (360.0, 10.0, 5.0), (400.0, 8.0, 0.0),
                 })
            if (sigmaMpa <= sigma + 1e-9) return (phiMax, espacamentoMax);
        return (0, 0);
    }

    /// <summary>Altura do bloco comprimido que equilibra a força de tração, por bisseção</summary>
    static double AlturaDoBloco(SecaoPreMoldada s, double sc, double forca)
    {
        // 60 halvings of [0, h] give about h/2⁶⁰ precision. A force larger than the full-section
        // capacity converges to the full height.
        var ini = 0.0;
        var fin = s.Altura;
        for (int i = 0; i < 60; i++)
        {
            var mid = (ini + fin) / 2;
            if (sc * s.Bloco(mid).Item1 > forca) fin = mid;
            else ini = mid;
        }
        return (ini + fin) / 2;
    }

    /// <summary>
    /// Verificação do cortante pelo modelo I da NBR 6118:2014: biela comprimida, estribos e, nas protendidas, a armadura de tração no apoio
    /// </summary>
    static (RebarSize Estribo, double Sw) Cortante(ResultadoDaVerificacao r, SecaoPreMoldada s, CargasDaPeca c, ConcreteGrade concreto, RebarGrade aco, double d, double ap, double m0, double md, double g1, Cordoalha? cd)
    {
        var l = c.VaoM;
        // Design load per metre with the same factors as Md. Vd is taken at the end of the span
        // and again at d/2 from it.
        var ed = GamaPesoProprio * g1 + GamaG * c.PermanenteKnM + GamaQ * c.VariavelKnM;
        var vd = ed * l / 2;
        var vdApoio = ed * (l / 2 - d / 2);
        var fcd = concreto.Fcd;
        // αv2 = 1 − fck/250 with fck in MPa; fck = 40 MPa gives 0,84.
        var av = 1 - Unidades.ParaMPa(concreto.Fck) / 250;                         // αv2 = 1 − fck (MPa)/250
        var bw = s.Bw;
        var vRd2 = 0.27 * av * fcd * bw * d;
        r.Acrescentar("Biela comprimida", "NBR 6118:2014, 17.4.2.2", vd, vRd2, "kN", $"Vd no apoio = {vd:0.#} kN ≤ VRd2 = 0,27·αv2·fcd·bw·d = {vRd2:0.#} kN (bw = {bw * 100:0.#} cm)");

        var fctd = concreto.FctkInf / 1.4;
        var vc0 = 0.6 * fctd * bw * d;
        // With M₀ > 0, Vc0 is raised by 1 + M₀/Md, up to 2·Vc0. The 1e-9 floor guards a zero Md.
        var vc = m0 > 0 ? Math.Min(2 * vc0, vc0 * (1 + m0 / Math.Max(md, 1e-9))) : vc0;
        var fyd = Math.Min(aco.Fyd, 435000);
        // Required stirrup area per metre is zero when concrete alone carries the shear. It is
        // then raised to the minimum 0,2·fctm/fyk·bw and split between two legs.
        var aswS = Math.Max(0.0, vdApoio - vc) / (0.9 * d * fyd);
        var aswMin = 0.2 * concreto.Fctm / aco.Fyk * bw;
        var porRamo = Math.Max(aswS, aswMin) / 2;                                     // dois ramos
        // Maximum spacing is 0,6·d (≤ 30 cm) when Vd ≤ 0,67·VRd2, else 0,3·d (≤ 20 cm).
        var sMax = vdApoio <= 0.67 * vRd2 ? Math.Min(0.6 * d, 0.3) : Math.Min(0.3 * d, 0.2);

        var estribo = Estribos[0];
        var espacamento = 0.0;
        // Stirrup sizes are tried from smallest to largest, with spacing floored to whole cm and
        // capped at sMax. The first size allowing at least 7 cm is kept, else ø10 stays. For 2
        // cm²/m per leg, ø6,3 gives 0,3117/2 = 0,156 m, so 15 cm.
        foreach (var bitola in Estribos)
        {
            estribo = bitola;
            espacamento = Math.Min(sMax, Math.Floor(bitola.Area / porRamo * 100 + 1e-9) / 100);
            if (espacamento >= 0.07) break;
        }

        // Below 5 cm the provided capacity is recorded as zero, so the check fails; the returned
        // spacing is still raised to 5 cm.
        r.Acrescentar("Estribos", "NBR 6118:2014, 17.4.2.2", porRamo, espacamento >= 0.05 ? estribo.Area / espacamento : 0, "m²/m",
            $"a d/2 do apoio Vd = {vdApoio:0.#} kN; Vc = {(m0 > 0 ? $"Vc0·(1 + M₀/MSd,máx) ≤ 2Vc0, M₀ = 0,9·P·(Winf/A + e) = {m0:0.#} kN·m: " : "Vc0 = 0,6·fctd·bw·d = ")}{vc:0.#} kN; " +
            $"Asw/s = (Vd − Vc)/(0,9·d·fywd) = {Unidades.ParaCm2(aswS):0.##} cm²/m, mínima {Unidades.ParaCm2(aswMin):0.##} cm²/m → {estribo} c/ {espacamento * 100:0} cm (dois ramos)");
        // Only prestressed calls get this check: the lower strand area times fpyd must carry the
        // support shear.
        if (cd is not null)
        {
            var fpyd = Cordoalha.Fpyd;
            r.Acrescentar("Armadura de tração no apoio", "NBR 6118:2014, 17.4.1.2.2", vd, ap * fpyd, "kN", $"Ap·fpyd = {ap * fpyd:0.#} kN ≥ VSd (o efeito favorável da protensão exige a armadura junto à face tracionada)");
        }

        return (estribo, Math.Max(espacamento, 0.05));
    }

    /// <summary>
    /// Arranja as barras na largura: uma camada quando cabem, senão duas; nenhuma quando não cabem (espaçamento livre de 18.3.2.2)
    /// </summary>
    static (int Camadas, double CgBarras) Arranjo(double b, RebarSize phi, int n, double cobrimentoAteABarra)
    {
        // Clear spacing between bars is the largest of 2 cm, φ and 1,2·19 mm.
        var afastamento = Math.Max(Math.Max(0.02, phi.Diametro), 1.2 * 0.019);
        // For 0,30 m, ø16 and 0,0313 m to the bar face: (0,30 − 0,0626 + 0,0228)/0,0388 ≈ 6,7, so
        // 6 bars fit per layer.
        var cabem = (int)Math.Floor((b - 2 * cobrimentoAteABarra + afastamento) / (phi.Diametro + afastamento) + 1e-9);
        if (cabem < 2) return (0, 0);
        var y1 = cobrimentoAteABarra + phi.Diametro / 2;
        if (n <= cabem) return (1, y1);
        // More than two full layers returns zero layers, the same signal as a width too narrow for
        // two bars.
        if (n > 2 * cabem) return (0, 0);
        var passo = Math.Max(0.02, phi.Diametro) + phi.Diametro;
        // The second layer sits max(2 cm, φ) + φ above the first, and the centroid is weighted by
        // bar counts. For eight ø16 bars: 0,0393 + 0,036·2/8 = 0,0483 m.
        return (2, y1 + passo * (n - cabem) / n);
    }

    /// <summary>Espaçamento entre eixos das barras de uma camada, em metros</summary>
    static double EspacamentoDasBarras(double b, RebarSize phi, int n, int camadas, double cobrimentoAteABarra)
    {
        // With two layers the bottom one holds the larger half, ceil(n/2). The distance between
        // outer bar centres is split into equal gaps; 0,2214 m over four bars gives 0,0738 m.
        var porCamada = camadas == 1 ? n : (int)Math.Ceiling(n / 2.0);
        var vao = b - 2 * cobrimentoAteABarra - phi.Diametro;
        return porCamada > 1 ? vao / (porCamada - 1) : vao;
    }

    /// <summary>
    /// Builds the result record for bar-reinforced pieces, using an empty name when the section has
    /// none.
    /// </summary>
    static PecaFletidaDimensionada Peca(SecaoPreMoldada s, double l, RebarSize phi, int barras, Cordoalha? cd, IReadOnlyList<CamadaDeCordoalhas> cam, PerdasDeProtensao? p, RebarSize est, double sEst, int topo) =>
        new(s.Nome ?? "", s, l, phi, barras, cd, cam, p, est, sEst, topo);
}
