/*
 * Checks one cold-formed steel member against its design forces and stores each limit state in a
 * ResultadoDaVerificacao as a demand against a resistance, with a step-by-step calculation memory
 * passed as a delegate. Verificar is the only public entry point. It runs the tension,
 * compression, bending about each axis, shear and distortional checks only for forces that are not
 * near zero. The combined-force interaction runs last because it reads, by name, the resistances
 * that earlier checks already stored in the result. Effective widths, effective areas and
 * effective moduli feed the compression and bending resistances. Warnings go into the same result,
 * and the ones a check can raise twice are added only once.
 */
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using static NordaVex.Structural.Design.MemoriaDeCalculo;

namespace NordaVex.Structural.Design;

/// <summary>Verificação de barras de aço formado a frio pela ABNT NBR 14762:2010.</summary>
/// <remarks>
/// Cobre a resistência: tração; compressão, com a flambagem global e a local; flambagem
/// distorcional das seções Ue e Ze, em compressão e em flexão; flexão em torno de cada eixo, com a
/// flambagem lateral com torção; cortante; flexo-compressão e flexo-tração na seção.
/// Não verifica o estado-limite de serviço nem as ligações.
/// </remarks>
public static class Nbr14762Check
{
    /// <summary>
    /// Partial safety factors that divide the characteristic resistances: 1.1 for yielding, bending
    /// and shear, 1.2 for compression (global and distortional), and 1.65 for net-section rupture
    /// in tension.
    /// </summary>
    public const double GamaEscoamento = 1.1;
    public const double GamaCompressao = 1.2;
    public const double GamaRuptura = 1.65;

    /// <summary>Verificação de uma barra contra os esforços de cálculo.</summary>
    /// <param name="nomeDaPeca">Nome da peça no arquivo (ex.: "C5"); vai para os resultados.</param>
    public static ResultadoDaVerificacao Verificar(Barra barra, EsforcosDeCalculo esforcos, string nomeDaPeca = "")
    {
        var p = barra.Perfil;
        // When the given piece name is empty or whitespace, the piece label falls back to
        // barra.ToString().
        var resultado = new ResultadoDaVerificacao
        {
            Peca = string.IsNullOrWhiteSpace(nomeDaPeca) ? barra.ToString() : nomeDaPeca,
            Perfil = p.Nome
        };

        // Only profiles with a cold-formed shape are checked. Any other profile returns a result
        // with a single warning and no checks, so FlexaoComposta never runs for it.
        if (p.PecaDobrada is null)
        {
            resultado.Avisos.Add("O perfil não é formado a frio: a NBR 14762:2010 não se aplica.");
            return resultado;
        }

        // A force at or below 1e-9 counts as absent and its check is skipped. Moments and shear
        // enter by absolute value, so their sign never changes a resistance. Axial forces act only
        // when they are positive.
        if (esforcos.NtSd > 1e-9) Tracao(resultado, p, esforcos.NtSd);
        if (esforcos.NcSd > 1e-9)
        {
            Compressao(resultado, barra, esforcos.NcSd);
            // Compression and x bending also run the distortional check with the same force.
            // Distorcional itself returns early for families other than Ue and Ze.
            Distorcional(resultado, p, esforcos.NcSd, SolicitacaoDistorcional.Compressao);
        }
        if (Math.Abs(esforcos.MxSd) > 1e-9)
        {
            Flexao(resultado, barra, Math.Abs(esforcos.MxSd), esforcos.CbEfetivo);
            Distorcional(resultado, p, Math.Abs(esforcos.MxSd), SolicitacaoDistorcional.FlexaoX);
        }
        if (Math.Abs(esforcos.MySd) > 1e-9) FlexaoY(resultado, p, Math.Abs(esforcos.MySd));
        // The rotated-section flag changes both the height of the shear-resisting plate and the
        // number of such plates.
        if (Math.Abs(esforcos.VSd) > 1e-9) Cortante(resultado, p, Math.Abs(esforcos.VSd), barra.SecaoGirada);
        if (barra.SecaoGirada)
        {
            resultado.Avisos.Add("Banzo com a alma na horizontal (banzo em U deitado): no plano da tesoura "
                + "ele trabalha pelo eixo de MENOR inércia — flexão e flambagem no plano usam Iy e ry; "
                + "fora do plano, Ix e rx. O cortante do plano é resistido pelas mesas "
                + "(referência: h = largura da mesa − t).");
        }
        // This must come after every individual check, because it looks up the stored "Flexão",
        // "Flexão em y", "Compressão" and "Tração" entries and their distortional variants.
        FlexaoComposta(resultado, esforcos);
        return resultado;
    }

    /// <summary>Flambagem distorcional das seções Ue e Ze (NBR 14762:2010, itens 9.7.3 e 9.8.2.3).</summary>
    /// <remarks>
    /// σdist sai da curva de assinatura (faixas finitas) e χdist de λdist = √(fy/σdist): na compressão
    /// com a área bruta, na flexão com o menor módulo de resistência da seção. O 2Ue em caixa não tem
    /// distorcional; quando a curva não separa o modo, entra o aviso geométrico.
    /// </remarks>
    private static void Distorcional(ResultadoDaVerificacao r, SteelProfile p, double sd, SolicitacaoDistorcional solicitacao)
    {
        // Only Ue and Ze shapes have a distortional check here. A missing shape or any other
        // family leaves the result untouched.
        if (p.PecaDobrada is not { Familia: FamiliaFormadaAFrio.Ue or FamiliaFormadaAFrio.Ze }) return;

        var compressao = solicitacao == SolicitacaoDistorcional.Compressao;

        // No caixa 2Ue os enrijecedores de um perfil ficam presos à mesa do outro.
        if (p.Composto is { Tipo: TipoDeComposto.Caixa })
        {
            const string aviso = "Distorcional: não se aplica ao 2Ue em caixa — os enrijecedores de um perfil "
                + "ficam presos à mesa do outro, e a mesa não tem como girar.";
            // On the same member, Distorcional can run once for compression and once for bending.
            // The Contains test keeps the box warning from appearing twice.
            if (!r.Avisos.Contains(aviso)) r.Avisos.Add(aviso);
            return;
        }

        // When the signature curve gives no distinct distortional mode, no resistance is computed
        // and only the D/bf geometric warning is added.
        if (Distorcionais.DoPerfil(p.PecaDobrada, solicitacao) is not { Distinto: true } distorcional)
        {
            // A curva de assinatura não separou o modo distorcional.
            AvisoGeometrico(r, p.PecaDobrada);
            return;
        }

        var fy = p.Aco.Fy;
        // Slenderness is √(fy/σdist). For example, σdist equal to fy gives λdist = 1, and σdist =
        // fy/4 gives λdist = 2.
        var lambda = Math.Sqrt(fy / distorcional.TensaoCritica);

        if (compressao)
        {
            // The compression reduction is 1 up to λdist 0.561, and (1 − 0.25/λ^1.2)/λ^1.2 beyond
            // that. At λdist = 1 it gives 0.75. The formula and number strings test the same
            // threshold, so the memory matches the value.
            var chi = lambda <= 0.561
                ? 1d
                : (1d - 0.25 / Math.Pow(lambda, 1.2)) / Math.Pow(lambda, 1.2);
            var formula = lambda <= 0.561
                ? "1,0 (λdist ≤ 0,561)"
                : "(1 − 0,25/λdist^1,2)/λdist^1,2";
            var numeros = lambda <= 0.561
                ? ""
                : $"(1 − 0,25/{G(lambda)}^1,2)/{G(lambda)}^1,2";
            // Uses the gross area A, not an effective area. The literal 1.2 has the same value as
            // GamaCompressao, which the summary text and memory print.
            var rd = chi * p.P.A * fy / 1.2;
            const double gama = GamaCompressao;
            var sigma = distorcional.TensaoCritica;
            var meiaOnda = distorcional.MeiaOnda;
            // The memory goes in as a delegate, so its strings are built only when that delegate
            // is invoked.
            r.Acrescentar("Compressão — distorcional", "NBR 14762:2010, 9.7.3", sd, rd, "kN",
                $"σdist = {sigma / 1000d:0.#} MPa (faixas finitas, meia-onda {meiaOnda * 1000d:0} mm); "
                + $"λdist = √(fy/σdist) = {lambda:0.###}; χdist = {chi:0.###}; γ = {gama:0.00}",
                () => new MemoriaDeCalculo()
                    .Passo("σdist", "segundo mínimo da curva de assinatura (faixas finitas)",
                        $"meia-onda {G(meiaOnda * 100)} cm", $"{G(KnCm2(sigma))} kN/cm²")
                    .Passo("λdist", "√(fy/σdist)", $"√({G(KnCm2(fy))}/{G(KnCm2(sigma))})", G(lambda))
                    .Passo("χdist", formula, numeros, G(chi))
                    .Passo("Nc,Rd,dist", "χdist·A·fy/γ",
                        $"{G(chi)}·{G(Cm2(p.P.A))}·{G(KnCm2(fy))}/{N(gama, 2)}", G(rd) + " kN")
                    .Passos);
            return;
        }

        // Flexão (NBR 14762:2010, 9.8.2.3): resistência com o menor módulo de resistência da seção.
        var chiM = lambda <= 0.673 ? 1d : (1d - 0.22 / lambda) / lambda;
        // Takes the smaller of the top and bottom fibre moduli when either is positive. When
        // neither is positive it falls back to Wx.
        var es = System.Math.Max(p.P.WxSup, p.P.WxInf) > 0d
            ? Math.Min(p.P.WxSup, p.P.WxInf) : p.P.Wx;
        var mrd = chiM * es * fy / GamaEscoamento;
        var sigmaM = distorcional.TensaoCritica;
        var meiaOndaM = distorcional.MeiaOnda;
        r.Acrescentar("Flexão — distorcional", "NBR 14762:2010, 9.8.2.3", sd, mrd, "kN·m",
            $"σdist = {sigmaM / 1000d:0.#} MPa (faixas finitas, meia-onda {meiaOndaM * 1000d:0} mm); "
            + $"λdist = √(fy/σdist) = {lambda:0.###}; χdist = {chiM:0.###}; γ = {GamaEscoamento:0.00}",
            () => new MemoriaDeCalculo()
                .Passo("σdist", "segundo mínimo da curva de assinatura (faixas finitas)",
                    $"meia-onda {G(meiaOndaM * 100)} cm", $"{G(KnCm2(sigmaM))} kN/cm²")
                .Passo("λdist", "√(fy/σdist)", $"√({G(KnCm2(fy))}/{G(KnCm2(sigmaM))})", G(lambda))
                .Passo("χdist", lambda <= 0.673 ? "1,0 (λdist ≤ 0,673)" : "(1 − 0,22/λdist)/λdist",
                    lambda <= 0.673 ? "" : $"(1 − 0,22/{G(lambda)})/{G(lambda)}", G(chiM))
                .Passo("MRd,dist", "χdist·W·fy/γ",
                    $"{G(chiM)}·{G(Cm3(es))}·{G(KnCm2(fy))}/{N(GamaEscoamento, 2)}",
                    $"{G(KnCm(mrd))} kN·cm = {G(mrd)} kN·m")
                .Passos);
    }

    /// <summary>
    /// Aviso geométrico quando a curva de assinatura não separa o modo distorcional: dentro da faixa
    /// 0,15 ≤ D/bf ≤ 0,35 o distorcional é dispensado; fora dela, deve ser verificado à parte.
    /// </summary>
    private static void AvisoGeometrico(ResultadoDaVerificacao r, ColdFormedShape forma)
    {
        // For example, D = 20 mm and bf = 100 mm give 0.2, which is inside 0.15–0.35, so the check
        // is waived. A ratio of 0.4 produces the ATENÇÃO warning instead.
        var razao = forma.D / forma.Bf;
        var texto = razao >= 0.15 && razao <= 0.35
            ? $"Distorcional: a curva de assinatura não separa o modo distorcional do local. D/bf = {razao:0.###}, "
              + "dentro da faixa (0,15 a 0,35) em que ela não governa — dispensada por critério geométrico."
            : $"ATENÇÃO: a curva de assinatura não separa o modo distorcional do local, e D/bf = {razao:0.###} está "
              + "FORA da faixa de 0,15 a 0,35. Verifique a distorcional à parte (NBR 14762:2010, 9.7.3) antes de "
              + "adotar este perfil.";
        // Compression and bending can both reach here with the same shape, which gives identical
        // text. The Contains test suppresses the duplicate.
        if (!r.Avisos.Contains(texto)) r.Avisos.Add(texto);
    }

    /// <summary>Largura efetiva de um elemento de chapa (NBR 14762:2010, 9.7.2).</summary>
    private static double LarguraEfetiva(double b, double t, double k, double sigma)
    {
        // A non-positive width, thickness or stress returns the full width unreduced, which also
        // avoids dividing by zero below.
        if (b <= 0d || t <= 0d || sigma <= 0d) return b;
        const double e = Materials.SteelGrade.E; // kN/m²
        // Plate slenderness is λp = (b/t)/(0.95√(kE/σ)). Above 0.673 the width becomes b(1 −
        // 0.22/λp)/λp, clamped into 0..b. For example, λp = 1 keeps 78% of b.
        var lambdaP = b / t / (0.95 * Math.Sqrt(k * e / sigma));
        return lambdaP <= 0.673 ? b : Math.Clamp(b * (1d - 0.22 / lambdaP) / lambdaP, 0d, b);
    }

    /// <summary>Área efetiva da seção na tensão dada.</summary>
    /// <remarks>
    /// Caixa 2Ue: soma das perdas de largura efetiva de cada elemento, com piso de 20% da área bruta.
    /// Demais seções: a fração efetiva da área da peça.
    /// </remarks>
    private static double AreaEfetiva(SteelProfile p, double areaBruta, double sigma)
    {
        // The null-forgiving access relies on Verificar having already returned for profiles
        // without PecaDobrada.
        var forma = p.PecaDobrada!;
        if (p.Composto is { Tipo: TipoDeComposto.Caixa } && forma.Familia == FamiliaFormadaAFrio.Ue)
        {
            var t = forma.T;
            double faltam = 0d;
            // In a 2Ue box, the width each plate element loses at stress σ (gross width minus the
            // Winter effective width), times the thickness, is summed as removed area.
            foreach (var e in Elementos(p))
            {
                var be = SecaoEfetiva.Winter(e.LarguraPlana, t, KDo(e.Apoio), sigma);
                faltam += (e.LarguraPlana - be) * t;
            }

            // The removed area is capped so that at least 20% of the gross area remains. For
            // example, A = 10 cm² with 9 cm² of losses gives 2 cm², not 1 cm².
            return Math.Max(areaBruta * 0.2, areaBruta - faltam);
        }
        // Single pieces and non-box composites scale the given gross area by the effective-area
        // fraction of one piece at σ.
        return areaBruta * SecaoEfetiva.Compressao(forma, sigma).FracaoDaArea;
    }

    /// <summary>
    /// Buckling coefficient k: 4 for a plate supported on both edges, 0.43 for a plate with one
    /// free edge. Any other support value falls back to 4.
    /// </summary>
    private static double KDo(ApoioDoElemento apoio) => apoio switch
    {
        ApoioDoElemento.ApoiadoApoiado => 4d,
        ApoioDoElemento.ApoiadoLivre => 0.43,
        _ => 4d
    };

    /// <summary>
    /// Elementos de chapa da seção. No caixa 2Ue: as duas almas e as duas mesas duplas, todas
    /// apoiadas nas duas bordas; nos demais compostos, os elementos da peça duas vezes.
    /// </summary>
    internal static IReadOnlyList<ElementoDaSecao> Elementos(SteelProfile p)
    {
        var forma = p.PecaDobrada!;
        var comuns = forma.Elementos();
        // A single piece returns the shape's own element list unchanged.
        if (p.Composto is null) return comuns;

        if (p.Composto is { Tipo: TipoDeComposto.Caixa } && forma.Familia == FamiliaFormadaAFrio.Ue)
        {
            var t = forma.T;
            // The box webs have a flat height of Bw − 2t. Each flange pair is modelled as one
            // element of width 2(Bf − t), supported on both edges.
            return
            [
                new ElementoDaSecao(forma.Bw - 2 * t, ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Alma),
                new ElementoDaSecao(forma.Bw - 2 * t, ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Alma),
                new ElementoDaSecao(2 * (forma.Bf - t), ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Mesa),
                new ElementoDaSecao(2 * (forma.Bf - t), ApoioDoElemento.ApoiadoApoiado, PapelDoElemento.Mesa)
            ];
        }
        // Non-box composites list one piece's elements twice, once per piece.
        return [.. comuns, .. comuns];
    }

    private static void Tracao(ResultadoDaVerificacao r, SteelProfile p, double ntSd)
    {
        var escoamento = p.P.A * p.Aco.Fy / GamaEscoamento;
        // 0.765 is the product 0.9·0.85 (Ct and An/A) printed in the memory, so rupture uses 76.5%
        // of the gross area. For example, A = 10 cm² and fu = 40 kN/cm² give 0.765·10·40/1.65 ≈
        // 185.5 kN.
        var ruptura = 0.765 * p.P.A * p.Aco.Fu / GamaRuptura;
        // The tension resistance is whichever of gross yielding and net rupture is smaller.
        var rd = Math.Min(escoamento, ruptura);
        r.Acrescentar("Tração", "NBR 14762:2010, 9.6.2", ntSd, rd, "kN",
            $"escoamento = {escoamento:0.#} kN; ruptura (Ct = {0.9:0.00}) = {ruptura:0.#} kN",
            () => new MemoriaDeCalculo()
                .Passo("Nt,Rd (escoamento)", "A·fy/γ",
                    $"{G(Cm2(p.P.A))}·{G(KnCm2(p.Aco.Fy))}/{N(GamaEscoamento, 2)}", G(escoamento) + " kN")
                .Passo("Nt,Rd (ruptura)", "Ct·An·fu/γ",
                    $"{N(0.9, 2)}·{N(0.85, 2)}·{G(Cm2(p.P.A))}·{G(KnCm2(p.Aco.Fu))}/{N(GamaRuptura, 2)}",
                    G(ruptura) + " kN")
                .Nota($"An = {N(0.85, 2)}·A e Ct = {N(0.9, 2)}: hipótese de anteprojeto, "
                    + "sem o detalhe da ligação.")
                .Passo("Nt,Rd", "o menor dos dois", "", G(rd) + " kN")
                .Passos);
    }

    private static void Compressao(ResultadoDaVerificacao r, Barra barra, double ncSd)
    {
        var p = barra.Perfil;
        var s = p.P;
        var fy = p.Aco.Fy;
        const double e = Materials.SteelGrade.E; // kN/m²
        // g is the shear modulus in kN/m². Only the torsional buckling term uses it.
        const double g = 7.7e7; // kN/m²
        const double limite = 200d;
        // Eixos locais ↔ eixos do perfil: achatada (SecaoGirada) os pares se trocam.
        var lex = barra.SecaoGirada ? barra.Ley : barra.Lex;
        var ley = barra.SecaoGirada ? barra.Lex : barra.Ley;
        var lz = barra.Ley;

        double ne;
        string modo;
        Func<IEnumerable<PassoDeCalculo>> passosDoNe;

        // Angles that Nbr8800Check.CantoneiraDeTrelica flags take the effective-slenderness route.
        // Their slenderness entry is checked against the 200 limit.
        if (Nbr8800Check.CantoneiraDeTrelica(barra))
        {
            // Cantoneira ligada somente por uma das abas: esbeltez efetiva do anexo E da NBR 8800.
            var (efetiva, geometrica) = Nbr8800Check.EsbeltezDeCantoneiraLigadaPorUmaAba(barra);
            r.Acrescentar("Esbeltez", "NBR 8800:2008, E.1.4 (cantoneira ligada por uma aba)", efetiva, limite, "—",
                $"L/r = {geometrica:0.#}; esbeltez efetiva = {efetiva:0.#}");
            // Ne = π²EA/λ² uses the effective slenderness directly. The memory rebuilds λ as 72 +
            // 0.75·L/r up to L/r = 80 and as 32 + 1.25·L/r above it. For example, L/r = 60 gives
            // 117.
            ne = Math.PI * Math.PI * e * s.A / (efetiva * efetiva);
            modo = "flexão (esbeltez efetiva)";
            var neCantoneira = ne;
            passosDoNe = () => new[]
            {
                new PassoDeCalculo("λ (cantoneira ligada por uma aba)",
                    geometrica <= 80d ? "72 + 0,75·L/r" : "32 + 1,25·L/r",
                    geometrica <= 80d ? $"72 + 0,75·{G(geometrica)}" : $"32 + 1,25·{G(geometrica)}",
                    G(efetiva)),
                new PassoDeCalculo("Ne", "π²·E·A/λ²",
                    $"π²·{MemoriaDeCalculo.E}·{G(Cm2(s.A))}/{G(efetiva)}²",
                    G(neCantoneira) + " kN")
            };
        }
        else
        {
            // A radius of gyration near zero makes that slenderness infinite instead of dividing
            // by zero.
            var lambdaX = s.Rx > 1e-12 ? lex / s.Rx : double.PositiveInfinity;
            var lambdaY = s.Ry > 1e-12 ? ley / s.Ry : double.PositiveInfinity;
            r.Acrescentar("Esbeltez", "NBR 14762:2010, 9.7.1", Math.Max(lambdaX, lambdaY), limite, "—",
                $"λx = {lambdaX:0.#}, λy = {lambdaY:0.#}");

            var nex = Math.PI * Math.PI * e * s.Ix / (lex * lex);
            var ney = Math.PI * Math.PI * e * s.Iy / (ley * ley);
            var r0 = s.R0;
            // Torsional buckling uses Nez = (π²·E·Cw/lz² + G·J)/r0². When r0 is near zero, Nez is
            // infinite, so it cannot govern.
            var nez = r0 > 1e-12
                ? (Math.PI * Math.PI * e * s.Cw / (lz * lz) + g * s.J) / (r0 * r0)
                : double.PositiveInfinity;

            (ne, modo) = Nbr8800Check.ForcaDeFlambagem(s, nex, ney, nez);
            var neGlobal = ne;
            var modoGlobal = modo;
            passosDoNe = () => Nbr8800Check.MemoriaDaFlambagemGlobal(s, lex, ley, lz, nex, ney, nez, neGlobal, modoGlobal);

            // Double-angle composites also get the spacer-plate check, using the larger of the two
            // slendernesses.
            if (p.Composto is { Tipo: TipoDeComposto.DuplaCantoneira }) Nbr8800Check.ChapasEspacadoras(r, barra, Math.Max(lambdaX, lambdaY));
        }

        // When Ne is near zero, λ₀ is infinite, and χ below then becomes 0.
        var lambda0 = ne > 1e-12 ? Math.Sqrt(s.A * fy / ne) : double.PositiveInfinity;
        // χ = 0.658^(λ₀²) up to λ₀ = 1.5, and 0.877/λ₀² beyond that. λ₀ = 1 gives 0.658 and λ₀ = 2
        // gives 0.219.
        var chi = lambda0 <= 1.5 ? Math.Pow(0.658, lambda0 * lambda0) : 0.877 / (lambda0 * lambda0);

        // Aef calculada na tensão χ·fy (item 9.7.2), com piso de 0,05·fy.
        var aef = AreaEfetiva(p, s.A, Math.Max(chi * fy, 0.05 * fy));

        // For example, χ = 0.658, Aef = 8 cm² and fy = 35 kN/cm² give 0.658·8·35/1.2 ≈ 153.5 kN.
        var ncRd = chi * aef * fy / GamaCompressao;
        var neFinal = ne;
        r.Acrescentar("Compressão", "NBR 14762:2010, 9.7.2", ncSd, ncRd, "kN",
            $"Ne = {ne:0.#} kN ({modo}); λ₀ = √(A·fy/Ne) = {lambda0:0.###}; χ = {chi:0.###}; "
            + $"Aef/A = {aef / s.A:0.###} ({Unidades.ParaCm2(aef):0.##} cm², σ = χ·fy); γ = {GamaCompressao:0.00}",
            () =>
            {
                // The memory recomputes the same floored stress used for aef, so the printed σ
                // matches the area it reports.
                var sigma = Math.Max(chi * fy, 0.05 * fy);
                // Non-composite profiles show the effective-section summary at that stress. Every
                // composite shows a fixed text instead.
                var sec = p.Composto is null
                    ? SecaoEfetiva.Compressao(p.PecaDobrada!, sigma).Resumo
                    : "composto: a fração efetiva da peça aplicada ao conjunto";
                var md = new MemoriaDeCalculo();
                foreach (var passo in passosDoNe()) md.Passo(passo.Grandeza, passo.Formula, passo.Numeros, passo.Resultado);
                return md
                    .Passo("λ₀", "√(A·fy/Ne)", $"√({G(Cm2(s.A))}·{G(KnCm2(fy))}/{G(neFinal)})", G(lambda0))
                    .Passo("χ", lambda0 <= 1.5 ? "0,658^(λ₀²)" : "0,877/λ₀²",
                        lambda0 <= 1.5 ? $"0,658^({G(lambda0)}²)" : $"0,877/{G(lambda0)}²", G(chi))
                    .Passo("Aef", "larguras efetivas com σ = χ·fy",
                        $"σ = {G(KnCm2(sigma))} kN/cm²; {sec}", G(Cm2(aef)) + " cm²")
                    .Passo("Nc,Rd", "χ·Aef·fy/γ",
                        $"{G(chi)}·{G(Cm2(aef))}·{G(KnCm2(fy))}/{N(GamaCompressao, 2)}", G(ncRd) + " kN")
                    .Passos;
            });

        // Warns whenever local buckling removes more than 0.1% of the gross area.
        if (aef < 0.999 * s.A)
            r.Avisos.Add($"A flambagem local reduz a seção a {aef / s.A:P0} da área bruta — "
                + "é o comportamento típico de perfil de chapa fina.");
    }

    private static void Flexao(ResultadoDaVerificacao r, Barra barra, double mSd, double cb)
    {
        var p = barra.Perfil;
        var s = p.P;
        var fy = p.Aco.Fy;
        const double e = Materials.SteelGrade.E; // kN/m²
        const double g = 7.7e7; // kN/m²

        // Seção efetiva no escoamento.
        var (wef, secaoDoEscoamento) = ModuloEfetivoEmX(p, fy, comprimidaApenas: false);
        // Yielding resistance uses the weaker of the two bending senses at σ = fy, with effective
        // widths.
        var mrdEscoamento = wef * fy / GamaEscoamento;

        var lb = barra.Lb;
        var mrd = mrdEscoamento;
        Action<MemoriaDeCalculo>? passosDaFlt = null;
        string informado;

        // Lateral-torsional buckling (FLT) is checked only when Cw, Iy and the unbraced length are
        // all positive. Otherwise, double-angle T-sections use the NBR 8800 critical moment, and
        // any other section keeps the yielding resistance.
        if (s.Cw > 1e-18 && s.Iy > 1e-18 && lb > 1e-9)
        {
            // Flambagem lateral com torção — momento crítico elástico.
            var piParaFlt = Math.PI / lb * Math.Sqrt(e * s.Iy * g * s.J
                + Math.Pow(Math.PI, 2) * e * e * s.Iy * s.Cw / (lb * lb));

            // Z e W: metade do momento crítico.
            var pontoSimetrico = p.PecaDobrada?.Familia is FamiliaFormadaAFrio.Z or FamiliaFormadaAFrio.Ze;
            // Cb scales the elastic critical moment, and the code halves it for Z and Ze shapes.
            var me = cb * piParaFlt * (pontoSimetrico ? 0.5 : 1d);

            var wc = Math.Max(s.WxSup, s.WxInf);
            // λ₀ uses the larger of the two fibre moduli. A critical moment near zero makes λ₀
            // infinite, which gives χFLT = 0.
            var lambda0 = me > 1e-12 ? Math.Sqrt(wc * fy / me) : double.PositiveInfinity;
            // χFLT = 1 up to λ₀ = 0.6, then 1.11(1 − 0.278λ₀²) below 1.336, then 1/λ₀². λ₀ = 1
            // gives 0.801. The last two branches nearly meet at 1.336 (0.559 and 0.560), and the
            // clamp keeps χFLT in 0..1.
            var chiFlt = lambda0 <= 0.6 ? 1d
                : lambda0 < 1.336 ? 1.11 * (1d - 0.278 * lambda0 * lambda0)
                : 1d / (lambda0 * lambda0);
            chiFlt = Math.Clamp(chiFlt, 0d, 1d);

            // Módulo efetivo da fibra comprimida na tensão χFLT·fy.
            var (wcef, _) = ModuloEfetivoEmX(p, Math.Max(chiFlt * fy, 0.05 * fy), comprimidaApenas: true);
            var mrdFlt = chiFlt * wcef * fy / GamaEscoamento;
            mrd = Math.Min(mrdEscoamento, mrdFlt);

            // The FLT steps are stored as an action and inserted into the memory between the
            // yielding steps and the final minimum.
            passosDaFlt = md => md
                .Passo("Cb", "12,5·Mmáx/(2,5·Mmáx + 3·MA + 4·MB + 3·MC)",
                    "diagrama do trecho destravado", N(cb, 2))
                .Passo("Me", (pontoSimetrico ? "0,5·" : "") + "Cb·(π/Lb)·√(E·Iy·G·J + π²·E²·Iy·Cw/Lb²)",
                    (pontoSimetrico ? "0,5·" : "")
                        + $"{N(cb, 2)}·(π/{G(Cm(lb))})·√({E}·{G(Cm4(s.Iy))}·{Gc}·{G(Cm4(s.J))} "
                        + $"+ π²·{E}²·{G(Cm4(s.Iy))}·{G(Cm6(s.Cw))}/{G(Cm(lb))}²)",
                    G(KnCm(me)) + " kN·cm")
                .Passo("λ₀", "√(Wc·fy/Me)",
                    $"√({G(Cm3(wc))}·{G(KnCm2(fy))}/{G(KnCm(me))})", G(lambda0))
                .Passo("χFLT", lambda0 <= 0.6 ? "1,0 (λ₀ ≤ 0,6)" : lambda0 < 1.336 ? "1,11·(1 − 0,278·λ₀²)" : "1/λ₀²",
                    lambda0 <= 0.6 ? "" : lambda0 < 1.336 ? $"1,11·(1 − 0,278·{G(lambda0)}²)" : $"1/{G(lambda0)}²",
                    G(chiFlt))
                .Passo("Wc,ef", "larguras efetivas com σ = χFLT·fy", "", G(Cm3(wcef)) + " cm³")
                .Passo("MRd (FLT)", "χFLT·Wc,ef·fy/γ",
                    $"{G(chiFlt)}·{G(Cm3(wcef))}·{G(KnCm2(fy))}/{N(GamaEscoamento, 2)}",
                    $"{G(KnCm(mrdFlt))} kN·cm = {G(mrdFlt)} kN·m");

            informado = $"Cb = {cb:0.##}; Me = {me:0.##} kN·m{(pontoSimetrico ? " (Z: metade)" : "")}; "
                + $"λ₀ = √(Wc·fy/Me) = {lambda0:0.###}; χFLT = {chiFlt:0.###}; "
                + $"Wc,ef = {Unidades.ParaCm3(wcef):0.##} cm³; MRd,FLT = {mrdFlt:0.##} kN·m";
        }
        else if (p.Composto is { Tipo: TipoDeComposto.DuplaCantoneira } && lb > 1e-9)
        {
            // FLT de seção T: momento crítico pela NBR 8800.
            var mcr = Nbr8800Check.MomentoCriticoDeT(s, lb, s.Wx * fy);
            // For double angles, the T-section critical moment divided by 1.1 competes with
            // yielding, and no FLT memory steps are added.
            mrd = Math.Min(mcr / GamaEscoamento, mrdEscoamento);
            informado = $"FLT de seção T (alma comprimida): Mcr = {mcr:0.##} kN·m";
        }
        else
        {
            informado = "sem FLT (seção fechada ou barra travada)";
        }

        r.Acrescentar("Flexão", "NBR 14762:2010, 9.8.2", mSd, mrd, "kN·m",
            $"Wef = {Unidades.ParaCm3(wef):0.##} cm³ (W = {Unidades.ParaCm3(s.Wx):0.##} cm³); "
            + $"MRd,esc = {mrdEscoamento:0.##} kN·m; Lb = {lb:0.##} m; {informado}",
            () =>
            {
                var md = new MemoriaDeCalculo()
                    .Passo("Wef", "larguras efetivas com σ = fy na fibra que escoa",
                        secaoDoEscoamento.Resumo, G(Cm3(wef)) + " cm³")
                    .Passo("MRd (escoamento)", "Wef·fy/γ",
                        $"{G(Cm3(wef))}·{G(KnCm2(fy))}/{N(GamaEscoamento, 2)}",
                        $"{G(KnCm(mrdEscoamento))} kN·cm = {G(mrdEscoamento)} kN·m");
                passosDaFlt?.Invoke(md);
                return md
                    .Passo("MRd", "o menor", "", G(mrd) + " kN·m")
                    .Passos;
            });
    }

    private static (double, SecaoEfetivaCalculada) ModuloEfetivoEmX(SteelProfile p, double sigma, bool comprimidaApenas)
    {
        // comprimidaApenas picks the compressed-fibre modulus (for the FLT path) or the overall
        // effective modulus (for yielding).
        double Valor(SecaoEfetivaCalculada x) => comprimidaApenas ? x.WcEf : x.WEf;

        var forma = p.PecaDobrada!;
        // Both senses of x bending are evaluated, because the effective modulus can differ with
        // the compressed side. The smaller value wins.
        var positivoComprimido = SecaoEfetiva.Flexao(forma, sigma, EixoDeFlexao.X, true);

        // Vence a seção efetiva de menor módulo entre as duas hipóteses.
        var negativoComprimido = SecaoEfetiva.Flexao(forma, sigma, EixoDeFlexao.X, false);
        var secaoMaisFraca = Valor(negativoComprimido) < Valor(positivoComprimido) ? negativoComprimido : positivoComprimido;

        if (p.Composto is null) return (Valor(secaoMaisFraca), secaoMaisFraca);

        // Composto: a fração efetiva da peça aplicada ao módulo do conjunto.
        var inteira = SecaoEfetiva.Flexao(forma, 1e-9, EixoDeFlexao.X, secaoMaisFraca == positivoComprimido);
        var fracao = Valor(inteira) > 1e-15 ? Valor(secaoMaisFraca) / Valor(inteira) : 1d;
        return (p.P.Wx * Math.Min(1d, fracao), secaoMaisFraca);
    }

    private static void FlexaoY(ResultadoDaVerificacao r, SteelProfile p, double mySd)
    {
        var s = p.P;
        double wef;
        Func<string> resumo;
        if (p.Composto is null)
        {
            // A single piece takes the effective modulus of the worse sense of y bending at σ =
            // fy. Minor-axis bending has no FLT reduction here.
            var pior = SecaoEfetiva.FlexaoNoPiorSentido(p.PecaDobrada!, p.Aco.Fy, EixoDeFlexao.Y);
            wef = pior.WEf;
            resumo = () => pior.Resumo;
        }
        else
        {
            // Composto na flexão em Y: fração efetiva da peça comprimida aplicada ao módulo do conjunto.
            var fracao = SecaoEfetiva.Compressao(p.PecaDobrada!, p.Aco.Fy).FracaoDaArea;
            // A composite scales Wy by the square root of one piece's area fraction, clamped to
            // 0.2..1. A fraction of 0.64 gives 0.8·Wy, and a fraction of 0.1 is raised to 0.2,
            // which gives about 0.447·Wy.
            wef = s.Wy * Math.Sqrt(Math.Clamp(fracao, 0.2, 1d));
            resumo = () => "composto: módulo efetivo aproximado";
        }

        var mrd = wef * p.Aco.Fy / GamaEscoamento;
        r.Acrescentar("Flexão em y", "NBR 14762:2010, 9.8.2", mySd, mrd, "kN·m",
            $"Wy,ef = {Unidades.ParaCm3(wef):0.##} cm³ (Wy = {Unidades.ParaCm3(s.Wy):0.##} cm³)",
            () => new MemoriaDeCalculo()
                .Passo("Wy,ef", "larguras efetivas com σ = fy, no pior sentido",
                    resumo(), G(Cm3(wef)) + " cm³")
                .Passo("My,Rd", "Wy,ef·fy/γ",
                    $"{G(Cm3(wef))}·{G(KnCm2(p.Aco.Fy))}/{N(GamaEscoamento, 2)}", G(mrd) + " kN·m")
                .Passos);
    }

    private static void Cortante(ResultadoDaVerificacao r, SteelProfile p, double vSd, bool secaoGirada = false)
    {
        var forma = p.PecaDobrada!;
        var fy = p.Aco.Fy;
        const double e = Materials.SteelGrade.E; // kN/m²
        var t = forma.T;
        // Seção girada (banzo em U deitado): o cortante é resistido pelas duas mesas, com
        // h = largura da mesa − t.
        var h = secaoGirada ? forma.Bf - t
            : forma.Familia == FamiliaFormadaAFrio.Cantoneira ? forma.Bw - t
            : forma.Bw - 2 * t;
        var lambda = h / t;
        // A rotated section counts two flanges regardless of Pecas. Otherwise there is one web per
        // piece.
        var vistas = secaoGirada ? 2 : p.Pecas;
        var vpl = 0.6 * fy * h * t * vistas;

        const double kv = 5d;
        // With kv = 5, both limits scale √(kv·E/fy). For example, if that root is 60, then λp =
        // 64.8 and λr = 84.
        var lp = 1.08 * Math.Sqrt(kv * e / fy);
        var lr = 1.40 * Math.Sqrt(kv * e / fy);

        double vrd;
        string regime;
        // Up to λp the web yields. Between λp and λr the plastic value is scaled by λp/λ. Above λr
        // the elastic 0.905·E·kv·t³/h applies per plate. Every regime divides by 1.1.
        if (lambda <= lp) { vrd = vpl / GamaEscoamento; regime = "escoamento"; }
        else if (lambda <= lr) { vrd = lp / lambda * vpl / GamaEscoamento; regime = "inelástico"; }
        else { vrd = 0.905 * e * kv * t * t * t / h * vistas / GamaEscoamento; regime = "elástico"; }

        r.Acrescentar("Cortante", "NBR 14762:2010, 9.9", vSd, vrd, "kN",
            $"h/t = {lambda:0.#} ({regime}); Vpl = {vpl:0.#} kN",
            () => new MemoriaDeCalculo()
                .Passo("h/t", "", G(Cm(h)) + "/" + G(Cm(t)), G(lambda))
                .Passo("λp", "1,08·√(kv·E/fy)", $"1,08·√({N(kv, 2)}·{E}/{G(KnCm2(fy))})", G(lp))
                .Passo("λr", "1,40·√(kv·E/fy)", $"1,40·√({N(kv, 2)}·{E}/{G(KnCm2(fy))})", G(lr))
                .Passo("VRd", regime == "escoamento" ? "0,6·fy·h·t/γ"
                        : regime == "inelástico" ? "(λp/λ)·0,6·fy·h·t/γ" : "0,905·E·kv·t³/h/γ",
                    N(vistas, 0) + " alma(s), regime " + regime, G(vrd) + " kN")
                .Passos);
    }

    /// <summary>Interação de flexo-compressão/tração na seção (item 9.10).</summary>
    private static void FlexaoComposta(ResultadoDaVerificacao r, EsforcosDeCalculo esf)
    {
        // With no moment in either axis, no interaction entry is added at all.
        if (Math.Abs(esf.MxSd) <= 1e-9 && Math.Abs(esf.MySd) <= 1e-9) return;

        // Resistência de um esforço: a menor entre a verificação e a sua distorcional.
        double Resistencia(string nome) => r.Verificacoes
            .Where(v => v.Nome == nome || v.Nome == nome + " — distorcional")
            .Select(v => v.Resistente)
            .DefaultIfEmpty(0d)
            .Min();

        var flex = r.Verificacoes.FirstOrDefault(v => v.Nome == "Flexão");
        var flexy = r.Verificacoes.FirstOrDefault(v => v.Nome == "Flexão em y");
        var wcrdX = Resistencia("Flexão");
        // Each bending ratio is 0 when its check is absent or its resistance is near zero, so that
        // axis drops out of the sum.
        var razaoMx = flex is not null && wcrdX > 1e-12 ? Math.Abs(esf.MxSd) / wcrdX : 0d;
        var razaoMy = flexy is not null && flexy.Resistente > 1e-12 ? Math.Abs(esf.MySd) / flexy.Resistente : 0d;

        Verificacao? pior = null;

        // There are three candidates: compression with bending, tension with bending, and bending
        // alone (the empty name). Only the one with the highest utilization is stored, as a single
        // "Flexão composta" entry.
        foreach (var (nome, n) in new[] { ("Compressão", esf.NcSd), ("Tração", esf.NtSd), ("", 0d) })
        {
            var rn = 0d;
            if (nome.Length > 0)
            {
                // An axial candidate is skipped when its force is below 1e-9 or its check is
                // absent. A near-zero axial resistance makes its ratio infinite.
                if (n < 1e-9 || r.Verificacoes.FirstOrDefault(v => v.Nome == nome) is null) continue;
                var nrd = Resistencia(nome);
                rn = nrd > 1e-12 ? n / nrd : double.PositiveInfinity;
            }
            else if (razaoMy < 1e-12 || razaoMx < 1e-12) continue;

            // A linear sum compared with 1. For example, 0.40 + 0.35 + 0.20 = 0.95.
            var interacao = rn + razaoMx + razaoMy;
            var v = new Verificacao("Flexão composta", "NBR 14762:2010, 9.10", interacao, 1d, "—",
                (nome.Length > 0 ? $"N/NRd ({nome.ToLowerInvariant()}) = {rn:0.###} + " : "")
                + $"Mx/MxRd = {razaoMx:0.###} + My/MyRd = {razaoMy:0.###}")
            {
                Memoria = () => new MemoriaDeCalculo()
                    .Passo("Interação", "NSd/NRd + Mx,Sd/Mx,Rd + My,Sd/My,Rd",
                        $"{G(rn)} + {G(razaoMx)} + {G(razaoMy)}", G(interacao) + " ≤ 1,0")
                    .Passos
            };
            if (pior is null || v.Aproveitamento > pior.Aproveitamento) pior = v;
        }

        if (pior is not null) r.Acrescentar(pior);
    }
}
