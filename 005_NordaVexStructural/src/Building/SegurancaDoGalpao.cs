/*
 * Checks the precast and steel members of a shed for concrete cover (durability) and for fire
 * resistance, and gathers the results, warnings and pending items into verification records.
 * Durabilidade sends each member that is present through the cover check of the concrete design
 * code. Incendio gets the built area and floor level from Edificacao, sets the required fire
 * resistance time, and reduces the ultimate analysis results to fire forces through
 * EsforcosEmIncendio. A steel column is then checked by NBR 14323, with steel heating computed
 * with or without protection, and a precast column by the NBR 15200 analytical method. Every path
 * after the exemption test ends in Completar, which appends the pending notes for the mezzanine
 * and the roof.
 */
using NordaVex.Core;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>Verificações de durabilidade (cobrimentos) e de incêndio (NBR 15200, NBR 14323) das peças do galpão.</summary>
public static class SegurancaDoGalpao
{
    /// <summary>
    /// Each non-null member appends its check to the same result v, so the order of these blocks
    /// fixes the order of entries and warnings. Covers go in as millimetres (0.03 m × 1000 = 30
    /// mm), and a missing bar size is passed as diameter 0.
    /// </summary>
    public static ResultadoDaVerificacao Durabilidade(ProjetoDeGalpao p, SecaoRetangular? pilar, RebarSize? bitolaDoPilar,
        PlacaDimensionada? placa, VigaDeRolamento? rolamento, MezaninoCalculado? mezanino, bool comCalice)
    {
        DadosDeDurabilidade d = p.Durabilidade;
        // The label records the exposure class and the cover tolerance that follows from the
        // control type: 5 mm for factory control, 10 mm otherwise.
        ResultadoDaVerificacao v = new() { Peca = "Durabilidade", Perfil = $"CAA {d.Classe}, " + (d.Controle == ControleDoCobrimento.Fabrica
            ? "controle de fábrica (Δc = 5 mm)" : "obra corrente (Δc = 10 mm)") };
        if (pilar is not null)
        {
            NordaVex.Structural.Design.Concrete.Durabilidade.Verificar(v, "Pilar pré-moldado", PecaDeConcreto.PilarOuViga, d, pilar.Concreto,
                                   pilar.Cobrimento * 1000, bitolaDoPilar?.DiametroMm ?? 0);
            // Tabela 7.2: no trecho do pilar em contato com o solo o cobrimento mínimo é de 45 mm (nota d).
            // Dentro do cálice, envolto pelo graute, vale o do pilar.
            v.Avisos.Add("No trecho do pilar junto à fundação em contato com o solo a tabela 7.2 pede cobrimento ≥ 45 mm (nota d); " +
                "dentro do cálice, envolto pelo graute, vale o do pilar.");
        }
        if (comCalice)
        {
            // The nominal cover for ground contact is worked out here only to be quoted in the
            // warning below, and Verificar is given null where the other members pass a cover.
            CobrimentoExigido ocal = NordaVex.Structural.Design.Concrete.Durabilidade.Cobrimento(d, PecaDeConcreto.ContatoComOSolo, p.ConcretoDoPilar);
            NordaVex.Structural.Design.Concrete.Durabilidade.Verificar(v, "Cálice e bloco", PecaDeConcreto.ContatoComOSolo, d, p.ConcretoDoPilar, null);
            v.Avisos.Add($"Cálice e bloco (em contato com o solo): cobrimento nominal {ocal.Milimetros:0} mm — {ocal.Conta}.");
        }
        if (placa is not null)
        {
            // The plate has no cover of its own, so the required nominal cover is passed as its
            // cover. The plate is checked with the column concrete.
            CobrimentoExigido ocp = NordaVex.Structural.Design.Concrete.Durabilidade.Cobrimento(d, PecaDeConcreto.Laje, p.ConcretoDoPilar);
            NordaVex.Structural.Design.Concrete.Durabilidade.Verificar(v, "Placa de fechamento", PecaDeConcreto.Laje, d, p.ConcretoDoPilar, ocp.Milimetros, placa.Bitola.DiametroMm);
        }
        VigaDeConcretoDimensionada? vr = rolamento?.Concreto;
        if (vr is not null) NordaVex.Structural.Design.Concrete.Durabilidade.Verificar(v, "Viga de rolamento", PecaDeConcreto.PilarOuViga, d, p.ConcretoDoPilar,
                                                  vr.CobrimentoM * 1000, vr.Bitola.DiametroMm);
        if (mezanino is not null)
        {
            // The mezzanine uses its own durability data, built from the project and the mezzanine
            // data, and its own concrete grade, not the shed's column concrete.
            DadosDeDurabilidade dm = MezaninoDoGalpao.Durabilidade(p, mezanino.Dados);
            ConcreteGrade cm = mezanino.Dados.Concreto;
            // A hollow-core slab selects the hollow-core element type. Every other slab type is
            // checked as an ordinary slab, with the required cover passed as its cover.
            PecaDeConcreto c = mezanino.Dados.Laje == LajeDoMezanino.Alveolar ? PecaDeConcreto.LajeAlveolar : PecaDeConcreto.Laje;
            NordaVex.Structural.Design.Concrete.Durabilidade.Verificar(v, "Laje do mezanino", c, dm, cm, NordaVex.Structural.Design.Concrete.Durabilidade.Cobrimento(dm, c, cm).Milimetros);
            PecaFletidaDimensionada pm = mezanino.Viga;
            // A prestressed beam is checked at the required prestressed cover with no bar
            // diameter. Otherwise the beam's own cover and bar are used, with diameter 0 when it
            // has no bar.
            if (pm.Protendida)
                NordaVex.Structural.Design.Concrete.Durabilidade.Verificar(v, "Viga do mezanino", PecaDeConcreto.VigaProtendida, dm, cm,
                                       NordaVex.Structural.Design.Concrete.Durabilidade.Cobrimento(dm, PecaDeConcreto.VigaProtendida, cm).Milimetros);
            else NordaVex.Structural.Design.Concrete.Durabilidade.Verificar(v, "Viga do mezanino", PecaDeConcreto.PilarOuViga, dm, cm, pm.CobrimentoM * 1000, pm.Bitola?.DiametroMm ?? 0);
            NordaVex.Structural.Design.Concrete.Durabilidade.Verificar(v, "Pilar do mezanino", PecaDeConcreto.PilarOuViga, dm, cm, mezanino.Pilar.Cobrimento * 1000, mezanino.BitolaDoPilar.DiametroMm);
        }
        // This note is added last, and only under factory control, because the smaller 5 mm
        // tolerance has to be stated on the drawings.
        if (d.Controle == ControleDoCobrimento.Fabrica)
            v.Avisos.Add("Cobrimentos com Δc = 5 mm: o controle rigoroso de execução tem de estar escrito nos desenhos (NBR 6118:2014, 7.4.7.4) — as pranchas de fabricação o escrevem.");
        return v;
    }

    /// <summary>Área total (galpão mais mezanino), cota do piso do mezanino e se a edificação é térrea.</summary>
    public static (double Area, double CotaDoPiso, bool Simples) Edificacao(ProjetoDeGalpao p)
    {
        // Without a mezzanine the area is width × length at floor level 0 and the building counts
        // as single-storey. With one, depth × length is added; for example 20×50 + 10×50 = 1500
        // m², at the mezzanine floor level.
        DadosDoMezanino? m = p.Mezanino;
        return m is null ? (p.LarguraM * p.ComprimentoM, 0, true)
                         : (p.LarguraM * p.ComprimentoM + m.ProfundidadeM * p.ComprimentoM, m.CotaDoPisoM, false);
    }

    /// <summary>Maiores compressão e momento nos pilares, × 0,7, nas combinações últimas com carga de sobrecarga ou de uso.</summary>
    public static List<(string Combinacao, double Compressao, double Momento)> EsforcosEmIncendio(
        GalpaoEstrutural.ModeloDoGalpao m, IReadOnlyList<ResultadoDaAnalise> r)
    {
        List<(string Combinacao, double Compressao, double Momento)> linhas = [];
        foreach (ResultadoDaAnalise resultado in r)
        {
            // Only ultimate combinations that carry a positive factor on roof or floor live load
            // are kept. Wind-only or dead-load-only combinations give no row.
            if (resultado.Combinacao.Estado != EstadoLimite.Ultimo) continue;
            if (!resultado.Combinacao.Fatores.Any(kv => kv.Value > 0 && kv.Key.Tipo is TipoDeCarga.Sobrecarga or TipoDeCarga.SobrecargaDePiso)) continue;
            // Both maxima start at 0, so negative values never show. Columns missing from a result
            // are skipped, and a combination with no column forces still yields a row of zeros.
            double nEncurto = 0, mMaximo = 0;
            foreach (Barra b in m.Pilares)
            {
                if (!resultado.Esforcos.TryGetValue(b.Id, out EsforcosDaBarra? e)) continue;
                nEncurto = Math.Max(nEncurto, e.CompressaoMaxima);
                mMaximo = Math.Max(mMaximo, e.MomentoMaximo);
            }
            // Forces are scaled by 0.7 for the fire situation. For example, 500 kN and 80 kN·m
            // become 350 kN and 56 kN·m.
            linhas.Add((resultado.Combinacao.Nome, 0.7 * nEncurto, 0.7 * mMaximo));
        }
        return linhas;
    }

    /// <summary>Verificação em incêndio: do pilar metálico (com ou sem proteção) ou do pilar de concreto.</summary>
    public static IncendioDoGalpao Incendio(ProjetoDeGalpao p, GalpaoEstrutural.ModeloDoGalpao m,
        IReadOnlyList<ResultadoDaAnalise> r, SecaoRetangular? pilar, RebarSize? bitola, int barras,
        double? aproveitamentoDoPilar = null)
    {
        // When no fire data is given, the default values of DadosDeIncendio apply.
        DadosDeIncendio d = p.Incendio ?? new();
        (double area, double cota, bool simples) = Edificacao(p);
        TrrfDoGalpao trrf = Trrf.Determinar(d, area, cota, simples);
        var resultado = new IncendioDoGalpao { Trrf = trrf };
        // An exempt building returns here with only the required time set, without the pending
        // notes that Completar would add.
        if (trrf.Isento) return resultado;
        var esforcos = EsforcosEmIncendio(m, r);
        // A zero-force placeholder row keeps the checks below running when no combination
        // qualifies.
        if (esforcos.Count == 0) esforcos.Add(("—", 0, 0));
        // The column whose lower end is lowest supplies the profile and buckling lengths for the
        // steel check. First throws when the model has no columns.
        Barra baixo = m.Pilares.OrderBy(b => Math.Min(b.Inicio.Y, b.Fim.Y)).First();     // pilar com a base mais baixa

        if (pilar is null) // pilar metálico: verificação pela NBR 14323
        {
            SteelProfile perfil = baixo.Perfil;
            // Checks every force row at the given steel temperature and returns the one with the
            // highest utilisation; on a tie the earlier row is kept. esforcos is never empty at
            // this point, so pior is always set.
            ResultadoDaVerificacao Conferir(double temperatura)
            {
                ResultadoDaVerificacao? pior = null;
                foreach ((string comb, double n, double mf) in esforcos)
                {
                    ResultadoDaVerificacao ver = Nbr14323.Verificar("Pilar metálico em incêndio", perfil, n, mf,
                                                                   baixo.Lex, baixo.Ley, baixo.Lb, temperatura);
                    ver.Avisos.Add("Combinação: " + comb + ", sem vento, esforços × 0,7.");
                    if (pior is null || ver.Aproveitamento > pior.Aproveitamento) pior = ver;
                }
                return pior!;
            }

            (double uPorA, double uPorAEmCaixa) = Nbr14323.Massividade(perfil);
            if (d.Protecao == MaterialDeProtecao.Nenhum)
            {
                // sem proteção
                double ts = AquecimentoDoAco.SemProtecao(trrf.Minutos, uPorA, Nbr14323.Ksh(perfil));
                ResultadoDaVerificacao cev = Conferir(ts);
                cev.Avisos.Insert(0, $"TRRF {trrf.Minutos} min, sem proteção: u/A = {uPorA:0} m⁻¹, ksh = {Nbr14323.Ksh(perfil):0.##} " +
                                 $"→ θa = {ts:0} °C.");
                // Inserted at index 0 after the temperature note, so the failure message ends up
                // first in the list.
                if (!cev.Passa) cev.Avisos.Insert(0, "O pilar não resiste ao TRRF sem proteção: escolha um material de proteção na etapa Incêndio (o programa acha a espessura).");
                return Metalico(new IncendioDoGalpao { Trrf = trrf, Pilar = cev, TemperaturaDoAco = ts }, p);
            }

            // a espessura informada ou, sem ela, a mais fina da lista que passa
            PropriedadesDaProtecao prot = Trrf.Propriedades(d.Protecao);
            // Box-type protection uses the box massivity, and contour protection uses the
            // profile's own u/A.
            double uPorADaProtecao = prot.EmCaixa ? uPorAEmCaixa : uPorA;
            // A thickness given by the user is the only candidate. Otherwise Espessuras is tried
            // in ascending order, mm converted to m, stopping at the first that passes. If none
            // passes, the last one tried (60 mm) is kept together with its temperature.
            double[] cand = d.EspessuraDaProtecaoMm is { } fixa ? [fixa] : Espessuras;
            ResultadoDaVerificacao? escolhido = null;
            double tempEsc = 0, espEsc = 0;
            foreach (double e in cand)
            {
                double ts = AquecimentoDoAco.ComProtecao(trrf.Minutos, uPorADaProtecao, prot, e / 1000);
                escolhido = Conferir(ts);
                tempEsc = ts; espEsc = e;
                if (escolhido.Passa) break;
            }
            escolhido!.Avisos.Insert(0, $"TRRF {trrf.Minutos} min, {prot.Nome} de {espEsc:0} mm " +
                                  $"({(d.EspessuraDaProtecaoMm is null ? "a menor que passa" : "informada")}): " +
                                  $"um/A = {uPorADaProtecao:0} m⁻¹ → θa = {tempEsc:0} °C. Propriedades de referência " +
                                  "(ρ, λ, c da literatura): confira com as do fabricante.");
            // This warning appears only when the automatic search fails. A user thickness that
            // fails gets no extra note.
            if (!escolhido.Passa && d.EspessuraDaProtecaoMm is null)
                escolhido.Avisos.Insert(0, $"Nem {Espessuras[^1]:0} mm de {prot.Nome} bastam: aumente o perfil ou mude a proteção.");
            return Metalico(new IncendioDoGalpao { Trrf = trrf, Pilar = escolhido, TemperaturaDoAco = tempEsc, Protecao = prot, EspessuraDaProtecaoMm = espEsc }, p);
        }
        // pilar de concreto pré-moldado (NBR 15200, método analítico)
        double altura = Math.Min(2 * p.AlturaDoPilarM, p.ContraventamentoNasParedes ? p.PeDireitoM : 2 * p.AlturaDoPilarM);
        // The eccentricity is the largest M/N among rows with real compression, and 0 if there are
        // none. For example, 40 kN·m / 400 kN = 0.1 m.
        double epsR = esforcos.Where(x => x.Compressao > 1e-6).Select(x => x.Momento / x.Compressao).DefaultIfEmpty(0).Max();
        // When no bar size is given, a 12.5 mm bar is assumed.
        PilarDeConcretoEmIncendio eno = Nbr15200.Pilar(pilar, bitola?.Diametro ?? 0.0125, barras, altura, epsR, aproveitamentoDoPilar);
        // When the method applies, a new result replaces the bare one and compares the required
        // minutes with the computed resistance time. Otherwise the reasons it falls outside the
        // limits are listed as pending.
        if (eno.Aplicavel)
        {
            var pr = new ResultadoDaVerificacao { Peca = "Pilar pré-moldado em incêndio", Perfil = $"{pilar.B * 100:0}×{pilar.H * 100:0} cm" };
            pr.Acrescentar("Resistência ao fogo (TRF)", "NBR 15200:2012, método analítico", trrf.Minutos, eno.Tempo, "min", eno.Conta);
            resultado = new IncendioDoGalpao { Trrf = trrf, Pilar = pr };
        }
        else resultado.Pendencias.Add("Pilar pré-moldado: fora dos limites do método analítico da NBR 15200 (" +
            string.Join("; ", eno.ForaDosLimites) + "). O programa não verifica — fica com o projetista (método avançado ou proteção).");
        return Completar(resultado, p, trrf);
    }

    /// <summary>
    /// Adds the mezzanine note when a mezzanine exists and the roof note when the roof is not
    /// exempt, then returns the same object.
    /// </summary>
    private static IncendioDoGalpao Completar(IncendioDoGalpao r, ProjetoDeGalpao p, TrrfDoGalpao trrf)
    {
        if (p.Mezanino is not null)
            r.Pendencias.Add("Laje, vigas e pilares do mezanino: a verificação em incêndio pelas tabelas da NBR 15200 (e da NBR 14861 para a alveolar) não é feita pelo programa.");
        if (!trrf.CoberturaIsenta) r.Pendencias.Add("A cobertura foi declarada NÃO isenta (A.2.4): tesouras, terças e contraventamento em incêndio não são verificados pelo programa.");
        return r;
    }

    /// <summary>
    /// Adds the note on column connections and then completes with the required time already stored
    /// in r.
    /// </summary>
    private static IncendioDoGalpao Metalico(IncendioDoGalpao r, ProjetoDeGalpao p)
    {
        r.Pendencias.Add("Ligações do pilar: dispensadas da verificação se protegidas com a maior espessura das peças ligadas (NBR 14323:2013, 6.7.6) — senão, ficam com o projetista.");
        return Completar(r, p, r.Trrf);
    }

    /// <summary>Espessuras da proteção testadas na escolha automática (mm).</summary>
    public static readonly double[] Espessuras = [6, 8, 10, 12, 15, 20, 25, 30, 35, 40, 45, 50, 60];
}
