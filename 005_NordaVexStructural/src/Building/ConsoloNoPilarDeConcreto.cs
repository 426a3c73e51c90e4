/*
 * Designs a steel I-profile bracket welded to a plate cast into the face of a concrete column, and
 * turns the result into a connection record with a detail drawing. Dimensionar picks light
 * profiles that fit the column width. For each one, Inserto builds four load cases and tries plate
 * sizes and stud grids, while Pinos chooses the stud diameter, embedment depth and plate
 * thickness. Avaliar turns the anchorage modes into a check result, dropping the concrete modes
 * that suspension stirrups replace when the concrete alone fails. Dimensionar returns the first
 * fully passing profile, else the one with the lowest utilization, and Ligacao consumes that
 * result.
 */
namespace NordaVex.Structural.Building;

using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Sections;

// Consolo metálico (perfil I) soldado numa chapa embutida na face de um pilar de concreto, ancorada por pinos com cabeça
// ISO 13918 e verificada pela EN 1992-4. Quando o concreto sozinho não segura o inserto, o aviso prescreve estribos
// adicionais de suspensão no pilar.
public static class ConsoloNoPilarDeConcreto
{
    const double FolgaDaChapa = 0.100; // acréscimo da chapa sobre a largura da aba do perfil

    /// <summary>
    /// Returns the first candidate whose bracket and insert checks all pass; otherwise it returns
    /// the candidate with the lowest combined utilization, with extra warnings.
    /// </summary>
    public static (ConsoloMetalicoNoConcreto Consolo, ResultadoDaVerificacao Resultado) Dimensionar(
        string nome, SecaoRetangular pilar, double alturaDoPilar, double cotaDoTopo, double braco, double larguraDaViga,
        double fd, double hd, double hl, SteelGrade acoDaChapa)
    {
        double comprimento = braco + larguraDaViga / 2 + 0.05; // braço, meia largura da viga e 5 cm
        // For a 30 cm column this leaves 0.26 m, so a profile fits only if its flange plus the
        // 0.100 plate allowance stays within it, i.e. Bf ≤ 0.16 m.
        double larguraLivre = pilar.B - 0.040; // largura do pilar menos 2 cm de cada lado
        // Sorting by mass and then by ordinal name keeps the order deterministic, so the lightest
        // profiles are tried first and ties always resolve the same way.
        var todos = ProfileCatalog.Candidatos(FamiliaDePerfil.PerfilI)
            .Where(p => p.I is { D: >= 0.150 - 1e-9, Bf: >= 0.100 - 1e-9 })
            .OrderBy(p => p.MassaPorMetro).ThenBy(p => p.Nome, StringComparer.Ordinal).ToList();
        var cabe = todos.Where(p => p.I.Bf + FolgaDaChapa <= larguraLivre + 1e-9).ToList();
        // If no profile fits the column width, the three narrowest profiles are tried instead. The
        // plate will then overhang the face, and a warning below says so.
        var opcoes = cabe.Count > 0 ? cabe : [.. todos.OrderBy(p => p.I.Bf).ThenBy(p => p.MassaPorMetro).Take(3)];
        // This pre-screen assumes a 16 mm plate; it keeps at most three of the lightest profiles
        // that pass before any insert is designed.
        var verificados = opcoes.Where(perfil => ConsoloMetalico.Verificar(perfil, comprimento, braco, 0.016, fd, hd,
            Eletrodo.E70, nome, "Solda do consolo na chapa do inserto").resultado.Passa).Take(3).ToList();
        // When nothing passes the pre-screen, only the last option is carried on: the heaviest
        // fitting profile, or the widest of the three narrow fallbacks.
        if (verificados.Count == 0) verificados = [opcoes[^1]];

        (ConsoloMetalicoNoConcreto Consolo, ResultadoDaVerificacao Resultado)? melhor = null;
        foreach (var perfil in verificados)
        {
            // The insert is designed first because the bracket check below needs the plate
            // thickness that Pinos actually chose.
            var (inserto, esforcos) = Inserto(nome, perfil, pilar, alturaDoPilar, cotaDoTopo, braco, fd, hd, hl, acoDaChapa);
            var verInserto = Avaliar(inserto, esforcos, nome, perfil.Nome, comAviso: true);
            var (consDim, verCons) = ConsoloMetalico.Verificar(perfil, comprimento, braco, inserto.Ligacao.Chapa.Espessura, fd, hd,
                Eletrodo.E70, nome, "Solda do consolo na chapa do inserto");
            var total = new ResultadoDaVerificacao { Peca = nome, Perfil = perfil.Nome };
            total.Verificacoes.AddRange(verCons.Verificacoes);
            // Insert checks are renamed with a prefix so they can be told apart from the bracket's
            // own weld and section checks in the combined result.
            foreach (var v in verInserto.Verificacoes) total.Acrescentar(v with { Nome = $"Inserto — {v.Nome}" });
            total.Avisos.AddRange(verCons.Avisos);
            total.Avisos.AddRange(verInserto.Avisos);
            total.Avisos.Add($"Consolo de {perfil.Nome} com {comprimento * 1000:0} mm soldado na chapa de {inserto.Ligacao.Chapa.Altura * 1000:0} × {inserto.Ligacao.Chapa.Largura * 1000:0} × {inserto.Ligacao.Chapa.Espessura * 1000:0.#} mm "
                + $"embutida na face do pilar, com {inserto.Ligacao.Posicoes.Count} pinos {inserto.Ligacao.Chumbador.Nome} (deixada na fábrica, "
                + "rente à fôrma). Enrijecedor de apoio no consolo sob a viga: prescrito, não verificado.");
            if (cabe.Count == 0) total.Avisos.Add($"O pilar de {pilar.B * 100:0} cm é estreito para a chapa do consolo: a chapa passa da face — aumente o pilar.");

            var consolo = new ConsoloMetalicoNoConcreto(consDim, inserto, cotaDoTopo, verInserto);
            // The pattern fails when melhor is still null, so the first candidate is always
            // stored, and later ones replace it only with a strictly lower utilization.
            if (melhor is not { Resultado.Aproveitamento: var a } || total.Aproveitamento < a) melhor = (consolo, total);
            if (total.Passa) return (consolo, total);
        }
        // verificados always holds at least one profile and each iteration stores or keeps melhor,
        // so the value is set here.
        var (dimSaida, verSaida) = melhor!.Value;
        // The failing-mode test matches on the check name, so it depends on the anchorage code
        // naming that mode with "Pryout".
        if (verSaida.Verificacoes.Any(v => !v.Passa && v.Nome.Contains("Pryout", StringComparison.Ordinal))) verSaida.Avisos.Add(
            $"A reação de {fd:0} kN é grande para uma chapa embutida na face de um pilar de {pilar.B * 100:0} cm: "
            + "o concreto atrás dos pinos não segura o cortante (pryout), mesmo com os estribos de suspensão. "
            + "Use o consolo de concreto (desmarque o consolo metálico) ou um pilar mais largo.");
        return (dimSaida, verSaida);
    }

    // Tenta as dimensões da chapa do inserto e, em cada uma, 2 ou 3 linhas verticais e de 2 a 6 linhas horizontais de
    // pinos; devolve a primeira ancoragem que passa ou, se nenhuma passar, a de menor aproveitamento.
    static (AncoragemVerificada Ancoragem, IReadOnlyList<EsforcosNaAncoragem> Esforcos) Inserto(string nome, SteelProfile perfil,
        SecaoRetangular pilar, double alturaDoPilar, double cotaDoTopo, double braco, double fd, double hd, double hl,
        SteelGrade aco)
    {
        var secao = perfil.I;
        // The plate is centred on the bracket axis, half a profile depth below the top elevation,
        // and the concrete edge distances are measured from this point.
        double cotaDaChapa = cotaDoTopo - secao.D / 2; // eixo do consolo
        var esforcos = new List<EsforcosNaAncoragem>();
        // Four load cases cover every sign pair of hd and hl. The vertical reaction is always -fd,
        // and the moments add arm and half-depth lever terms. For example, fd = 100, braco = 0.2,
        // hd = 10 and D = 0.3 give -21.5 for a positive hd and -18.5 for a negative one.
        foreach (double a in new[] { 1.0, -1.0 })
        foreach (double b in new[] { 1.0, -1.0 })
        {
            double tH = a * Math.Abs(hd), vionV = b * Math.Abs(hl);
            esforcos.Add(new EsforcosNaAncoragem(tH, -fd, vionV, vionV * secao.D / 2, -fd * braco - tH * secao.D / 2, vionV * braco));
        }

        // Chapa do inserto: altura do perfil + 20 cm e largura da aba + a folga, arredondadas para cima no cm e limitadas
        // à largura do pilar menos 4 cm; depois a chapa tão larga quanto o pilar deixa e, por fim, 20 cm mais alta.
        double larH = Math.Ceiling((secao.D + 0.200) * 100 - 1e-9) / 100;
        // Example: Bf = 0.15 on a 30 cm column gives min(0.25, 0.26) = 0.25, so the wider 0.26
        // option below is also added because it exceeds 0.25 by more than 5 mm.
        double larU = Math.Min(Math.Ceiling((secao.Bf + FolgaDaChapa) * 100 - 1e-9) / 100, pilar.B - 0.040);
        var larguras = new List<(double H, double U)> { (larH, larU) };
        if (pilar.B - 0.040 > larU + 0.005) larguras.Add((larH, pilar.B - 0.040));
        larguras.Add((larH + 0.200, Math.Max(larU, pilar.B - 0.040))); // última saída: chapa maior
        AncoragemVerificada? melhor = null;
        // The first tuple element, sized from the profile depth, becomes the plate Largura along
        // X, the column's axis, whose edges come from the column height. The second becomes Altura
        // across the face, whose edges are half the column width.
        foreach (var (largura, altura) in larguras)
        {
            var concreto = new ElementoDeConcreto
            {
                Fck = pilar.Concreto.Fck, Espessura = pilar.H,
                BordaXPositiva = Math.Max(alturaDoPilar - cotaDaChapa, largura / 2), BordaXNegativa = Math.Max(cotaDaChapa, largura / 2),
                BordaYNegativa = pilar.B / 2, BordaYPositiva = pilar.B / 2, Fissurado = true, ArmaduraDaBorda = ArmaduraDaBorda.BarraComEstribos
            };
            var chapa = new ChapaDaAncoragem
            {
                Largura = largura, Altura = altura, Espessura = 0.016, Aco = aco, Graute = 0,
                FormaDaPeca = FormaDaPeca.PerfilI, PecaLargura = secao.Bf, PecaAltura = secao.D, PecaEspessuraMesa = secao.Tf, PecaEspessuraAlma = secao.Tw, PecaGirada90 = true
            };
            // Studs stay 5 cm inside the plate edges. A third line across the face is tried only
            // when the plate is at least 0.30 m, so a 0.26 m plate gets only two.
            double meioHorizontal = largura / 2 - 0.05, meioVertical = altura / 2 - 0.05;
            foreach (int linhasVerticais in meioVertical >= 0.100 - 1e-9 ? new[] { 2, 3 } : new[] { 2 })
            foreach (int linhasHorizontais in new[] { 2, 3, 4, 5, 6 })
            {
                var posicoes = new List<PosicaoDoChumbador>();
                // Studs are spaced evenly from -meio to +meio in both directions, giving between 4
                // and 18 studs. Grids with fewer lines are tried first, so the first passing grid
                // is the sparsest in this order.
                for (int i = 0; i < linhasHorizontais; i++) { double x = -meioHorizontal + 2 * meioHorizontal * i / (linhasHorizontais - 1);
                    for (int j = 0; j < linhasVerticais; j++) posicoes.Add(new PosicaoDoChumbador(x, -meioVertical + 2 * meioVertical * j / (linhasVerticais - 1))); }
                // The 16 mm stud and its embedment capped by the column depth are only a template:
                // Pinos replaces the diameter, depth and plate thickness.
                var ancoragem = Pinos(new LigacaoAcoConcreto { Nome = nome, Concreto = concreto, Chapa = chapa, Chumbador = Chumbador.Pino(0.016, Math.Min(0.150, pilar.H - 0.050)),
                    Posicoes = posicoes, Inserto = new InsertoEmbutido { Forma = FormaDoInserto.ChapaEmbutida } }, esforcos, pilar.H);
                if (melhor is null || Aproveitamento(ancoragem, esforcos) < Aproveitamento(melhor, esforcos)) melhor = ancoragem;
                if (Passa(ancoragem, esforcos)) return (ancoragem, esforcos);
            }
        }
        return (melhor!, esforcos);
    }

    // Verificação do inserto: se os modos do concreto passam, todos os modos entram; senão, os modos que a armadura de
    // suspensão substitui saem e os estribos adicionais do pilar são prescritos no aviso. Com semChapa, os modos da chapa
    // não entram.
    static ResultadoDaVerificacao Avaliar(AncoragemVerificada a, IReadOnlyList<EsforcosNaAncoragem> esforcos,
        string nome = "", string perfil = "", bool comAviso = false, bool semChapa = false)
    {
        var total = new ResultadoDaVerificacao { Peca = nome, Perfil = perfil };

        // When no concrete-family mode exists, All returns true, so every mode is kept and no
        // stirrup warning is produced.
        bool concretoSo = a.Modos.Where(m => m.Familia == FamiliaDoModo.Concreto).All(m => m.V.Passa);
        // Plate modes are left out only when semChapa is set, which lets Pinos size studs and
        // depth before it chooses the plate thickness.
        foreach (var m in a.Modos.Where(m => (concretoSo || !LigacoesDoGalpao.SubstituidoPelaArmadura(m)) && (!semChapa || m.Familia != FamiliaDoModo.Chapa))) total.Acrescentar(m.V);
        if (comAviso) total.Avisos.AddRange(a.Resultado.Avisos);
        if (concretoSo) return total;

        var ligacao = a.Ligacao;
        // The suspension stirrups are sized from the largest group tension and the largest shear
        // across all four load cases, not from the governing case alone.
        double tracao = ConcretoNaLigacao.MaiorTracaoDoGrupo(ligacao, esforcos);
        double maiorCortante = esforcos.Max(e => e.V);
        string sugestao = LigacoesDoGalpao.ArmaduraDeSuspensao(total, tracao, maiorCortante, ligacao.Chumbador.Hef, ligacao.Concreto.Espessura, ligacao.Concreto.Fck,
            ligacao.Posicoes.Count, "pilar", "estribos horizontais adicionais do pilar");
        if (comAviso) total.Avisos.Add("O concreto do pilar sozinho não segura o inserto do consolo: ponha ESTRIBOS ADICIONAIS no pilar na região do inserto — "
            + $"{sugestao} (hipótese do programa: a armadura de suspensão da EN 1992-4, 7.2.1.9 e 7.2.2.6, não conferida no texto; "
            + "contas pela NBR 6118). Sem eles, a EN 1992-4 daria: " + string.Join("; ", a.Modos.Where(LigacoesDoGalpao.SubstituidoPelaArmadura)
                .Where(m => m.Familia == FamiliaDoModo.Concreto).Select(m => $"{m.V.Nome} {m.V.Aproveitamento:P0}")) + ".");
        return total;
    }

    /// <summary>
    /// These helpers call Avaliar without warnings, so ranking and pass/fail also drop the modes
    /// the stirrups replace when the concrete fails.
    /// </summary>
    static double Aproveitamento(AncoragemVerificada a, IReadOnlyList<EsforcosNaAncoragem> esforcos) => Avaliar(a, esforcos).Aproveitamento;
    static bool Passa(AncoragemVerificada a, IReadOnlyList<EsforcosNaAncoragem> esforcos) => Avaliar(a, esforcos).Passa;

    // Pinos da ligação: para cada diâmetro da ISO 13918, em ordem, verifica com o maior embutimento que cabe no pilar; no
    // primeiro que passa (sem contar a chapa), busca a menor profundidade que passa e depois a chapa mais fina que basta.
    static AncoragemVerificada Pinos(LigacaoAcoConcreto modelo, IReadOnlyList<EsforcosNaAncoragem> esforcos, double profundidade)
    {
        bool PassaSemChapa(AncoragemVerificada v) => Avaliar(v, esforcos, semChapa: true).Passa;

        // Depths run from 75 mm in 25 mm steps up to this limit, rounded to the millimetre to
        // absorb floating-point drift. If the limit is below 75 mm, a single depth of at least 50
        // mm is used.
        double hefMax = Math.Min(0.50, profundidade - modelo.CobrimentoDaPonta - 0.015);
        var passosHef = new List<double>();
        for (double x = 0.075; x <= hefMax + 1e-9; x += 0.025) passosHef.Add(Math.Round(x, 3));
        if (passosHef.Count == 0) passosHef.Add(Math.Max(0.050, hefMax));

        AncoragemVerificada? maisProximo = null;
        foreach (var (diametroMm, _, _) in Chumbador.PinosIso13918)
        {
            double dia = diametroMm / 1000;
            // Each load case is verified separately, and the one with the highest utilization
            // stands for the whole anchorage.
            AncoragemVerificada Com(LigacaoAcoConcreto l) => esforcos
                .Select(e => VerificacaoDaAncoragem.Verificar(l with { Esforcos = e })).MaxBy(v => Aproveitamento(v, esforcos))!;
            var passo = Com(modelo with { Chumbador = Chumbador.Pino(dia, passosHef[^1]) });
            if (maisProximo is null || Aproveitamento(passo, esforcos) < Aproveitamento(maisProximo, esforcos)) maisProximo = passo;
            // A diameter that fails even at the deepest embedment is skipped. Only the first
            // diameter that passes there is refined, and its result is returned.
            if (!PassaSemChapa(passo)) continue;

            // Menor profundidade que passa.
            int baixo = 0, alto = passosHef.Count - 1;
            var maisRasa = passo;
            // The binary search assumes that passing is monotonic in depth: alto always points at
            // a passing depth, starting from the deepest, and the loop ends at the shallowest one.
            while (baixo < alto)
            {
                int meio = (baixo + alto) / 2;
                var a = Com(modelo with { Chumbador = Chumbador.Pino(dia, passosHef[meio]) });
                if (PassaSemChapa(a)) { alto = meio; maisRasa = a; } else baixo = meio + 1;
            }

            // Chapa mais fina que bastar, de 8 mm para cima.
            var l = maisRasa.Ligacao;
            var original = maisRasa;
            foreach (double espessura in ElementosDeLigacao.EspessurasComerciais.Where(t => t >= 0.008 - 1e-9))
            {
                // The thickness already used by the search reuses its result instead of verifying
                // it again.
                var a = espessura == l.Chapa.Espessura ? original : Com(l with { Chapa = l.Chapa with { Espessura = espessura } });
                if (Passa(a, esforcos)) return a;
                // Once a thickness fails even without plate modes, thicker plates are not tried.
                // The last plate that passed without plate modes is returned instead.
                if (!PassaSemChapa(a)) break;
                maisRasa = a;
            }
            return maisRasa;
        }
        // Reached only when no diameter passes at its deepest embedment; the least utilized
        // deepest-embedment result is returned.
        return maisProximo!;
    }

    /// <summary>
    /// Builds the record for a bracket from Dimensionar: the insert checks and warnings, the plate,
    /// the studs listed as bolts, a summary and the plan drawing.
    /// </summary>
    public static LigacaoProjetada Ligacao(ConsoloMetalicoNoConcreto d, string nome, int quantidade)
    {
        var a = d.Inserto;
        var verificacao = new ResultadoDaVerificacao { Peca = nome, Perfil = d.Consolo.Perfil.Nome };
        verificacao.Verificacoes.AddRange(d.VerificacaoDoInserto.Verificacoes);
        verificacao.Avisos.AddRange(d.VerificacaoDoInserto.Avisos);

        var ligacao = new LigacaoProjetada { Nome = nome, Tipo = TipoDeLigacao.ConsoloNoPilarDeConcreto, Quantidade = quantidade, Verificacao = verificacao, Ancoragem = a };
        var ch = d.Chapa;
        ligacao.Chapas.Add(new ChapaDaLigacao("Chapa do inserto do consolo", ch.Espessura,
            DesenhoDaLigacao.Retangulo(-ch.Largura / 2, -ch.Altura / 2, ch.Largura / 2, ch.Altura / 2)));
        var chumbador = d.Pino;
        ligacao.Parafusos.Add(new ParafusosDaLigacao(new ClasseDeParafuso("pino com cabeça ISO 13918", chumbador.Fuk),
            chumbador.Diametro, DetalheDaAncoragem.ComprimentoTotal(chumbador, ch, true) / 1000, d.Pinos, ""));
        ligacao.Resumo = $"chapa {ch.Espessura * 1000:0.#} × {ch.Altura * 1000:0} × {ch.Largura * 1000:0} embutida; {d.Pinos} × {chumbador.Nome}";

        var desenho = ligacao.Desenho;
        desenho.Chapas.Add(DesenhoDaLigacao.Retangulo(-ch.Largura / 2, -ch.Altura / 2, ch.Largura / 2, ch.Altura / 2));
        var s = d.Consolo.Perfil.I;
        // The profile is drawn with its depth along X, matching the rotated piece on the plate:
        // two flange rectangles at ±D/2 and the web between them.
        desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(-s.D / 2, -s.Bf / 2, -s.D / 2 + s.Tf, s.Bf / 2));
        desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(s.D / 2 - s.Tf, -s.Bf / 2, s.D / 2, s.Bf / 2));
        desenho.Pecas.Add(DesenhoDaLigacao.Retangulo(-s.D / 2 + s.Tf, -s.Tw / 2, s.D / 2 - s.Tf, s.Tw / 2));
        foreach (var p in a.Ligacao.Posicoes) desenho.Furos.Add((new Core.Geometry.Point2(p.X, p.Y), chumbador.Diametro));
        // The dimension line spans the plate's lower edge and is drawn 4 cm outside it; the label
        // sits 3 cm above the upper edge.
        desenho.Cotas.Add(new CotaDoDetalhe(new Core.Geometry.Point2(-ch.Largura / 2, -ch.Altura / 2), new Core.Geometry.Point2(ch.Largura / 2, -ch.Altura / 2), -0.04));
        desenho.Textos.Add((new Core.Geometry.Point2(-ch.Largura / 2, ch.Altura / 2 + 0.03), $"Inserto do consolo {d.Consolo.Perfil.Nome}"));
        return ligacao;
    }
}
