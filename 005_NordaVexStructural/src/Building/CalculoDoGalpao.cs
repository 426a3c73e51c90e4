using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// O cálculo do galpão de pórtico plano: a terça, o pórtico (montado por <see cref="GalpaoEstrutural.Montar"/>,
/// resolvido em todas as combinações da NBR 8681 e com cada grupo de perfis dimensionado pelas verificações de aço,
/// até os perfis pararem de mudar), o pilar de concreto e o cálice ou a chapa de base do pilar de aço, a fundação,
/// as ligações, o mezanino, a durabilidade, o incêndio e a lista de material.
/// </summary>
public static class CalculoDoGalpao
{
    /// <summary>Voltas de análise e dimensionamento dos grupos, no máximo.</summary>
    private const int Voltas = 6;

    /// <summary>
    /// Com a terça a cada quantos nós e os painéis por água no automático, a tesoura de perfil é calculada com a terça
    /// a cada 1, 2 e 3 nós (os painéis que o espaçamento das terças pede, vezes esse número) e fica a mais leve que
    /// passa; a escolha abre <see cref="GalpaoCalculado.EscolhasDaTesoura"/> e o projeto calculado leva esse número.
    /// </summary>
    public static GalpaoCalculado Calcular(ProjetoDeGalpao p)
    {
        if (p.AlmaCheia || p.TesouraPersonalizada is not null || p.Tesoura.TercasACadaNos != 0 || p.Tesoura.PaineisPorAgua != 0)
            return CalcularUm(p);
        double Massa(GalpaoCalculado c) =>
            c.ListaDeMaterial.Where(i => i.TipoDePeca == TipoDePeca.Tesoura).Sum(i => i.MassaTotal) / p.NumeroDePorticos;
        var projetos = new[] { 1, 2, 3 }.Select(n => p with { Tesoura = p.Tesoura with { TercasACadaNos = n } }).ToList();
        var independentes = DimensionarIndependentes(projetos[0], GalpaoEstrutural.Montar(projetos[0]));
        var tentativas = projetos.Select(q => CalcularUm(q, independentes)).ToList();
        var melhor = tentativas.OrderBy(c => !c.Passa).ThenBy(Massa).First();
        melhor.EscolhasDaTesoura =
        [
            $"Terça a cada {melhor.Projeto.Tesoura.TercasACadaNos} {(melhor.Projeto.Tesoura.TercasACadaNos == 1 ? "nó" : "nós")}: a tesoura mais leve {(melhor.Passa ? "que passa" : "(nenhuma passa)")}, " +
            $"{Massa(melhor):0} kg por pórtico (a cada 1, 2 e 3 nós: " +
            string.Join("; ", tentativas.Select(c => $"{Massa(c):0} kg{(c.Passa ? "" : ", não passa")}")) + ")",
            .. melhor.EscolhasDaTesoura,
        ];
        return melhor;
    }

    private static GalpaoCalculado CalcularUm(ProjetoDeGalpao p, IndependenteDaTesoura? independentes = null)
    {
        var avisos = new List<string>();
        string? encaixe = null;
        bool pilarDeConcreto = p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto;

        // — Terça: o primeiro candidato, do mais leve, que passa no ELU e na flecha —
        var vento = GalpaoEstrutural.Montar(p).Vento;
        var (terca, verTerca, flechaTerca, modeloDaTerca, resTerca) = DimensionarTerca(p, vento, avisos);

        // — Pórtico: analisa, redimensiona os grupos e volta até os perfis pararem de mudar —
        var escolhidos = new Dictionary<string, SteelProfile>();
        var modelo = GalpaoEstrutural.Montar(p, escolhidos, terca);
        var resultados = StiffnessSolver.ResolverTodas(modelo.Portico, modelo.Combinacoes);
        for (int volta = 0; volta < Voltas; volta++)
        {
            foreach (var (grupo, barras) in modelo.Grupos)
            {
                if (barras.Count == 0 || p.PerfilFixoDo(grupo) is not null || (pilarDeConcreto && grupo == "Pilares")) continue;
                var candidatos = GalpaoEstrutural.Candidatos(p, grupo);
                var atual = barras[0].Perfil;
                var novo = SteelCheck.DimensionarGrupo(barras, resultados, candidatos);
                if (novo is null)
                {
                    avisos.Add($"{grupo}: nenhum perfil da lista passa; fica o mais pesado ({(candidatos.Count > 0 ? candidatos[^1].Nome : atual.Nome)}).");
                    novo = candidatos.Count > 0 ? candidatos[^1] : atual;
                }
                escolhidos[grupo] = novo;
            }
            if (p.EncaixeNoBanzo) encaixe = Encaixar(p, modelo, resultados, escolhidos);
            if (escolhidos.All(kv => kv.Value.Nome == modelo.Grupos[kv.Key][0].Perfil.Nome)) break;
            modelo = GalpaoEstrutural.Montar(p, escolhidos, terca);
            resultados = StiffnessSolver.ResolverTodas(modelo.Portico, modelo.Combinacoes);
        }
        var perfisPorGrupo = modelo.Grupos.Where(g => g.Value.Count > 0).ToDictionary(g => g.Key, g => g.Value[0].Perfil);
        var pilares = new HashSet<int>(modelo.Pilares.Select(b => b.Id));
        var verificacoes = SteelCheck.VerificarTudo(modelo.Portico, resultados)
            .Where(kv => !(pilarDeConcreto && pilares.Contains(kv.Key)))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        // — Serviço: deslocamento do topo e flecha da tesoura —
        var topo = SteelCheck.VerificarDeslocamentoHorizontal(resultados, p.PeDireitoM, p.DivisorDoDeslocamentoEfetivo);
        double flecha = 0;
        var nosDaTesoura = new HashSet<int>(modelo.Tesoura.SelectMany(b => new[] { b.Inicio.Id, b.Fim.Id }));
        foreach (var r in resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Servico))
            foreach (var (id, d) in r.Deslocamentos)
                if (nosDaTesoura.Contains(id)) flecha = Math.Max(flecha, Math.Abs(d.Uy));
        double limite = p.MaiorVaoM / 250;
        var flechaDaTesoura = new Verificacao("Flecha da tesoura", "NBR 8800:2024, tabela C.1", flecha, limite, "m",
            $"L/250 = {limite * 1000:0.#} mm; flecha = {flecha * 1000:0.#} mm");

        var ultimos = resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
        var servicos = resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Servico).ToList();
        var bases = new HashSet<int>(modelo.Bases.Select(b => b.Id));
        IEnumerable<Reacao> NasBases(ResultadoDaAnalise r) => r.Reacoes.Where(x => bases.Contains(x.No.Id));

        // — Pilar de concreto (NBR 6118 e 9062): armadura, fases transitórias e cálice —
        SecaoRetangular? secao = null;
        RebarSize? bitola = null;
        int barrasDoPilar = 0;
        ResultadoDaVerificacao? verPilar = null, fases = null, verCalice = null;
        Nbr9062Precast.Calice? calice = null;
        if (pilarDeConcreto)
        {
            var pilar = modelo.PilarEsquerdo;
            var combinacoes = ultimos.Select(r =>
            {
                var s = r.Esforcos[pilar.Id].Secoes;
                return new EsforcosDoPilar(Math.Max(0, -s[0].N), s[^1].M, s[0].M);
            }).ToList();
            // Engastado no cálice e livre no topo: ℓe = 2·H no plano do pórtico; na direção do comprimento, pelo lado b, H com
            // as paredes contraventadas e 2·H sem elas. A fluência (15.8.4) vem da combinação quase permanente, com o φ
            // do projeto ou o da tabela 8.2 pela espessura fictícia 2·Ac/u.
            double le = 2 * p.AlturaDoPilarM;
            var fraca = new DirecaoFraca((p.ContraventamentoNasParedes ? 1 : 2) * p.AlturaDoPilarM);
            double phi = p.CoeficienteDeFluencia ?? PilarEsbelto.Coeficiente(p.ConcretoDoPilar, p.UmidadeRelativaPercentual,
                2 * p.PilarBM * p.PilarHM / (2 * (p.PilarBM + p.PilarHM)) * 100, p.IdadeNoCarregamentoDias).phi;
            var qp = servicos.FirstOrDefault(r => r.Combinacao.Nome == "ELS QP")?.Esforcos[pilar.Id].Secoes;
            var fluencia = qp is null ? null : new DadosDeFluencia(Math.Max(0, -qp[0].N), Math.Max(Math.Abs(qp[0].M), Math.Abs(qp[^1].M)), phi);
            var bruta = new SecaoRetangular { B = p.PilarBM, H = p.PilarHM, Concreto = p.ConcretoDoPilar, Aco = p.AcoDaArmadura };
            if (Nbr6118Column.ArmarParaTodas(bruta, combinacoes, le, false, fluencia, fraca) is { } armada)
                (secao, bitola, barrasDoPilar) = armada;
            else
            {
                avisos.Add("O pilar de concreto não passa nem com 4% de armadura: aumente a seção.");
                secao = bruta.ComArmaduraSimetrica(0.04 * bruta.Ac);
            }
            verPilar = Nbr6118Column.VerificarTodas(secao, combinacoes, le, false, "Pilar pré-moldado", fluencia, fraca);
            verPilar.Avisos.Add($"ℓe = 2·H = {le:0.##} m no plano do pórtico e {fraca.ComprimentoEfetivo:0.##} m na direção do comprimento " +
                $"({(p.ContraventamentoNasParedes ? "paredes contraventadas" : "pilar em balanço")}); fluência (15.8.4) pela combinação quase " +
                (fluencia is null ? "permanente: não há" : $"permanente, Nsg = {fluencia.Nsg:0.#} kN, Msg = {fluencia.Msg:0.#} kN·m e " +
                $"φ = {phi:0.##} ({(p.CoeficienteDeFluencia is null ? "tabela 8.2" : "do projeto")})") + ".");
            fases = Nbr9062Precast.VerificarFasesTransitorias(secao, p.AlturaDoPilarM, p.ConcretoNaIdadeDeIcamento);
            if (p.BaseEngastada)
            {
                double vd = ultimos.SelectMany(NasBases).Select(x => Math.Abs(x.Fx)).DefaultIfEmpty(0).Max();
                (calice, verCalice) = Nbr9062Precast.DimensionarCalice(secao, combinacoes, vd, p.ConcretoDoPilar, p.AcoDaArmadura,
                    p.InterfaceDoCalice, p.LigacaoEfetiva == LigacaoTesouraPilar.Rotulada);
            }
        }

        // — Chapa de base do pilar de aço (NBR 8800) —
        Nbr8800Connections.ChapaDeBase? chapa = null;
        ResultadoDaVerificacao? verChapa = null;
        if (!pilarDeConcreto)
        {
            var perfil = modelo.PilarEsquerdo.Perfil;
            var reacoes = ultimos.SelectMany(NasBases).ToList();
            (chapa, verChapa) = Nbr8800Connections.DimensionarChapaDeBase(perfil.P.Altura, perfil.P.Largura,
                reacoes.Select(x => Math.Max(0, x.Fy)).DefaultIfEmpty(0).Max(), reacoes.Select(x => Math.Max(0, -x.Fy)).DefaultIfEmpty(0).Max(),
                reacoes.Select(x => Math.Abs(x.Fx)).DefaultIfEmpty(0).Max(), reacoes.Select(x => Math.Abs(x.Mz)).DefaultIfEmpty(0).Max(),
                p.ConcretoDoPilar, OpcoesDasLigacoes.Do(p).AcoDasChapas, ClasseDeParafuso.ChumbadorA36, "Chapa de base");
        }

        // — Fundação em estacas, pelas reações de serviço e últimas de cada base —
        FundacaoProjetada? fundacao = null;
        if (p.ComEstacas)
        {
            List<(double N, double Vento)> Cargas(List<ResultadoDaAnalise> rs) =>
                rs.SelectMany(r => NasBases(r).Select(x => (x.Fy, Math.Abs(x.Mz)))).ToList();
            double ap = secao?.H ?? chapa?.Comprimento ?? p.PilarHM, bp = secao?.B ?? chapa?.Largura ?? p.PilarBM;
            fundacao = FundacaoDoGalpao.Dimensionar(p, Cargas(servicos), Cargas(ultimos), ap, bp);
        }

        // — Ligações —
        var reacoesDaTerca = resTerca.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
        // A maior componente das cargas no plano do telhado, por metro de terça, nas combinações últimas.
        double tangencialPorMetro = reacoesDaTerca.Select(r => modeloDaTerca.Tangencial.Sum(kv => r.Combinacao.Fator(kv.Key) * kv.Value))
            .Select(Math.Abs).DefaultIfEmpty(0).Max();
        double tangencial = tangencialPorMetro * p.EspacamentoRealM;
        var ligacoes = LigacoesDoGalpao.Dimensionar(new LigacoesDoGalpao.Entrada
        {
            Projeto = p, Modelo = modelo, Resultados = resultados, ChapaDeBase = chapa, SecaoDoPilar = secao,
            PerfilDaTerca = terca, Fundacao = fundacao,
            ReacaoDaTerca = (reacoesDaTerca.SelectMany(r => r.Reacoes).Select(x => Math.Abs(x.Fy)).DefaultIfEmpty(0).Max(), tangencial / 2),
            TangencialDaTerca = tangencial,
        });

        // Estaca sem sondagem: a resistência estrutural do fuste contra a maior reação (NBR 6122, 7.5).
        ResultadoDaVerificacao? estaca = p.ComEstacas && fundacao is null
            ? Nbr9062Precast.VerificarEstaca(p.DiametroDaEstacaM, p.ProfundidadeDaEstacaM, p.ConcretoDoPilar,
                ultimos.SelectMany(NasBases).Select(x => x.Fy).DefaultIfEmpty(0).Max(), p.CargaAdmissivelDaEstacaKn)
            : null;

        // — Consolos: o da viga de rolamento no pilar de aço aqui, pelo perfil do pilar; os do pilar de concreto e o
        // mezanino, que não dependem da tesoura, vêm de DimensionarIndependentes —
        var fixos = independentes ?? DimensionarIndependentes(p, modelo);
        ResultadoDaVerificacao? verConsolo = fixos.Consolo, verConsoloDoMezanino = fixos.ConsoloDoMezanino;
        ConsoloDimensionado? consolo = fixos.DadosDoConsolo, consoloDoMezanino = fixos.DadosDoConsoloDoMezanino;
        ConsoloMetalicoDimensionado? consoloMetalico = null;
        ConsoloMetalicoNoConcreto? consoloNoConcreto = fixos.ConsoloNoConcreto, consoloDoMezaninoNoConcreto = fixos.ConsoloDoMezaninoNoConcreto;
        var mezanino = fixos.Mezanino;
        if (!pilarDeConcreto && p.Ponte is { } ponte && modelo.VigaDeRolamento is { } rolamento && modelo.Consolos.Count > 0)
        {
            var (fd, hd) = modelo.Consolos.Select(n => CargasNoNo(modelo, n)).MaxBy(x => x.Fd);
            var perfil = modelo.PilarEsquerdo.Perfil;
            (consoloMetalico, verConsolo) = ConsoloMetalico.Dimensionar(perfil.P.Altura, perfil.I?.Tf ?? perfil.P.Espessura,
                ponte.AfastamentoDoTrilhoM, rolamento.Perfil?.P.Largura ?? rolamento.Concreto!.LarguraM, fd, hd, OpcoesDasLigacoes.Do(p).Eletrodo);
        }
        // O consolo metálico chumbado no pilar entra na lista das ligações, um por pilar que o recebe.
        foreach (var (consoloMetalicoNoPilar, nome, quantidade) in new[] {
            (consoloNoConcreto, "Consolo metálico da viga de rolamento", 2 * p.NumeroDePorticos),
            (consoloDoMezaninoNoConcreto, "Consolo metálico do mezanino", p.NumeroDePorticos) })
        {
            if (consoloMetalicoNoPilar is null) continue;
            var comConsolo = new LigacoesProjetadas { Itens = [.. ligacoes.Itens,
                ConsoloNoPilarDeConcreto.Ligacao(consoloMetalicoNoPilar, nome, quantidade)] };
            comConsolo.Avisos.AddRange(ligacoes.Avisos);
            ligacoes = comConsolo;
        }

        // — Placas de fechamento entre os pilares: o vento da pior face de parede (Cpe − Cpi) —
        PlacaDimensionada? placa = null;
        ResultadoDaVerificacao? verPlaca = null;
        if (p.FechamentoEmPlacas)
        {
            var v = modelo.Vento;
            double cp = v.Casos.SelectMany(k => v.Faces.Where(f => f.Tipo != TipoDeFace.Cobertura).Select(f => Math.Abs(v.Cpe(f, k) - k.Cpi)))
                .DefaultIfEmpty(1).Max();
            (placa, verPlaca) = PlacaDeFechamento.Dimensionar(p.EspacamentoRealM, p.AlturaDaPlacaM, cp * v.Pressao, p.ConcretoDoPilar,
                p.ConcretoNaIdadeDeIcamento, p.AcoDaArmadura, p.EspessuraDaPlacaM);
        }

        // — Linhas de corrente: a componente das cargas no plano do telhado, somada das terças de uma água, em cada linha —
        ResultadoDaVerificacao? corrente = null;
        double diametroDaCorrente = 0;
        if (p.LinhasDeCorrenteEfetivas > 0)
        {
            int tercasPorAgua = Math.Max(1, modelo.NosDeTerca.Count / Math.Max(1, p.Aguas));
            double trecho = p.EspacamentoRealM / (p.LinhasDeCorrenteEfetivas + 1);
            double nt = tangencialPorMetro * trecho * tercasPorAgua;
            var esforco = new NordaVex.Structural.Design.EsforcosDeCalculo(nt, 0, 0, 0, 0);
            diametroDaCorrente = SteelProfile.BitolasDeBarraRedonda.FirstOrDefault(d =>
                SteelCheck.VerificarTirante(SteelProfile.BarraRedonda(d), esforco, "Corrente").Passa, SteelProfile.BitolasDeBarraRedonda[^1]);
            corrente = SteelCheck.VerificarTirante(SteelProfile.BarraRedonda(diametroDaCorrente), esforco, "Linha de corrente");
        }

        // — Durabilidade e incêndio —
        ResultadoDaVerificacao? durabilidade = pilarDeConcreto || mezanino is not null || modelo.VigaDeRolamento is not null || placa is not null
            ? SegurancaDoGalpao.Durabilidade(p, secao, bitola, placa, modelo.VigaDeRolamento, mezanino, calice is not null)
            : null;
        var incendio = p.Incendio is not null
            ? SegurancaDoGalpao.Incendio(p, modelo, resultados, secao, bitola, barrasDoPilar,
                pilarDeConcreto ? verPilar?.Aproveitamento : modelo.Pilares.Select(b => verificacoes.GetValueOrDefault(b.Id)?.Aproveitamento ?? 0).DefaultIfEmpty(0).Max())
            : null;

        return new GalpaoCalculado
        {
            Projeto = p, Modelo = modelo, Resultados = resultados,
            VerificacoesDoPortico = verificacoes, PerfisPorGrupo = perfisPorGrupo,
            PerfilDaTerca = terca, Terca = verTerca, FlechaDaTerca = flechaTerca,
            DeslocamentoDoTopo = topo, FlechaDaTesoura = flechaDaTesoura,
            Pilar = verPilar, FasesTransitorias = fases, Calice = verCalice, DadosDoCalice = calice,
            ChapaDeBase = verChapa, Estaca = estaca, Fundacao = fundacao, Ligacoes = ligacoes, Mezanino = mezanino,
            Consolo = verConsolo, DadosDoConsolo = consolo, DadosDoConsoloMetalico = consoloMetalico, ConsoloNoConcreto = consoloNoConcreto,
            ConsoloDoMezanino = verConsoloDoMezanino, DadosDoConsoloDoMezanino = consoloDoMezanino,
            ConsoloDoMezaninoNoConcreto = consoloDoMezaninoNoConcreto,
            Placa = placa, VerificacaoDaPlaca = verPlaca, Corrente = corrente, DiametroDaCorrenteMm = diametroDaCorrente,
            Durabilidade = durabilidade, Incendio = incendio,
            SecaoDoPilar = secao, BitolaDoPilar = bitola, BarrasDoPilar = barrasDoPilar,
            ListaDeMaterial = ListaDeMaterial(p, modelo, terca, ligacoes, pilarDeConcreto),
            AvisosDoCalculo = modelo.Avisos.Concat(avisos).ToList(),
            EscolhasDaTesoura = encaixe is null ? [] : [encaixe],
        };
    }

    /// <summary>
    /// O encaixe das almas no banzo: as almas em U de encaixe vão todas para a série que
    /// <see cref="EncaixeNaTesoura.SerieExigida"/> pede e o banzo em U que não a recebe sobe para o que a recebe com até
    /// <see cref="EncaixeNaTesoura.FolgaMaximaM"/> de folga; cada grupo automático fica com o mais leve desses que passa.
    /// Devolve a escolha, ou null sem alma de encaixe ou com banzo que não é U.
    /// </summary>
    private static string? Encaixar(ProjetoDeGalpao p, GalpaoEstrutural.ModeloDoGalpao modelo,
        IReadOnlyList<ResultadoDaAnalise> resultados, Dictionary<string, SteelProfile> escolhidos)
    {
        SteelProfile Perfil(string g) => escolhidos.GetValueOrDefault(g) ?? modelo.Grupos[g][0].Perfil;
        bool EhU(SteelProfile b) => b.Frio is { Encaixe: false, Familia: FamiliaFormadaAFrio.U or FamiliaFormadaAFrio.Ue };
        var grupos = modelo.Grupos.Where(g => g.Value.Count > 0).Select(g => g.Key).ToList();
        var almas = grupos.Where(g => EncaixeNaTesoura.GrupoDeAlma(p, g) && EncaixeNaTesoura.EhAlmaDeEncaixe(Perfil(g))).ToList();
        var banzos = grupos.Where(EncaixeNaTesoura.GrupoDeBanzo).ToList();
        if (almas.Count == 0 || banzos.Count == 0 || !banzos.All(b => EhU(Perfil(b)))) return null;
        if (EncaixeNaTesoura.SerieExigida(banzos.Select(Perfil), almas.Select(Perfil)) is not { } serie)
            return $"Encaixe: nenhuma série de alma de encaixe cabe no banzo {string.Join(", ", banzos.Select(b => Perfil(b).Nome))}.";
        void Trocar(string g, Func<SteelProfile, bool> serve)
        {
            if (p.PerfilFixoDo(g) is not null || serve(Perfil(g))) return;
            var lista = GalpaoEstrutural.Candidatos(p, g).Where(serve).ToList();
            if (lista.Count > 0) escolhidos[g] = SteelCheck.DimensionarGrupo(modelo.Grupos[g], resultados, lista) ?? lista[^1];
        }
        foreach (var a in almas) Trocar(a, c => EncaixeNaTesoura.EhAlmaDeEncaixe(c) && Math.Abs(c.Frio!.Bw - serie) < 1e-6);
        var alma = almas.Select(Perfil).MaxBy(a => a.Frio!.Bw)!;
        foreach (var b in banzos) Trocar(b, c => EhU(c) && EncaixeNaTesoura.Encaixa(c, alma));
        bool encaixa = almas.All(a => banzos.All(b => EncaixeNaTesoura.Encaixa(Perfil(b), Perfil(a))));
        string vaos = string.Join(" e ", banzos.Select(b => $"{Perfil(b).Frio!.VaoInterno * 1000:0.#}").Distinct());
        return $"Encaixe: {string.Join(", ", almas)} na série {serie * 1000:0} mm, " + (encaixa
            ? $"dentro do vão interno de {vaos} mm do banzo"
            : $"que não entra no vão interno de {vaos} mm do banzo: confira os perfis fixos e as listas");
    }

    /// <summary>
    /// O que o cálculo do galpão faz igual com qualquer tesoura: o mezanino e, no pilar de concreto, os consolos da viga de
    /// rolamento e do mezanino, pelas cargas que a ponte e o mezanino põem nos nós do pilar e pela seção bruta dele.
    /// </summary>
    private sealed record IndependenteDaTesoura(MezaninoCalculado? Mezanino,
        ResultadoDaVerificacao? Consolo, ConsoloDimensionado? DadosDoConsolo, ConsoloMetalicoNoConcreto? ConsoloNoConcreto,
        ResultadoDaVerificacao? ConsoloDoMezanino, ConsoloDimensionado? DadosDoConsoloDoMezanino, ConsoloMetalicoNoConcreto? ConsoloDoMezaninoNoConcreto);

    private static IndependenteDaTesoura DimensionarIndependentes(ProjetoDeGalpao p, GalpaoEstrutural.ModeloDoGalpao modelo)
    {
        var mezanino = p.Mezanino is { } dm ? MezaninoDoGalpao.Dimensionar(p, dm) : null;
        if (p.TipoDePilar != TipoDePilar.PreMoldadoDeConcreto) return new(mezanino, null, null, null, null, null, null);
        var secao = new SecaoRetangular { B = p.PilarBM, H = p.PilarHM, Concreto = p.ConcretoDoPilar, Aco = p.AcoDaArmadura };
        ResultadoDaVerificacao? verConsolo = null, verConsoloDoMezanino = null;
        ConsoloDimensionado? consolo = null, consoloDoMezanino = null;
        ConsoloMetalicoNoConcreto? consoloNoConcreto = null, consoloDoMezaninoNoConcreto = null;
        if (p.Ponte is { } ponte && modelo.VigaDeRolamento is { } rolamento && modelo.Consolos.Count > 0)
        {
            var (fd, hd) = modelo.Consolos.Select(n => CargasNoNo(modelo, n)).MaxBy(x => x.Fd);
            double larguraDaViga = rolamento.Perfil?.P.Largura ?? rolamento.Concreto!.LarguraM;
            if (ponte.ConsoloMetalico)
            {
                double hl = ponte.FracaoLongitudinal * rolamento.Rodas.RodaMaxima * Math.Max(1, ponte.RodasPorCabeceira);
                (consoloNoConcreto, verConsolo) = ConsoloNoPilarDeConcreto.Dimensionar("Consolo metálico da viga de rolamento", secao,
                    p.AlturaDoPilarM, ponte.CotaDoApoioM, Math.Max(0.05, ponte.AfastamentoDoTrilhoM - p.PilarHM / 2), larguraDaViga,
                    fd, hd, hl, OpcoesDasLigacoes.Do(p).AcoDasChapas);
            }
            else
                (consolo, verConsolo) = Consolo.Dimensionar(p.PilarBM, Math.Max(0.05, ponte.AfastamentoDoTrilhoM - p.PilarHM / 2),
                    fd, hd, p.ConcretoDoPilar, p.AcoDaArmadura);
        }
        if (mezanino is not null && modelo.ConsoloDoMezanino is { } noDoMezanino)
        {
            // O apoio das vigas do mezanino, na cota do piso, a ApoioAlemDaFace da face do pilar.
            var (fd, hd) = CargasNoNo(modelo, noDoMezanino);
            if (mezanino.Dados.ConsoloMetalico)
                (consoloDoMezaninoNoConcreto, verConsoloDoMezanino) = ConsoloNoPilarDeConcreto.Dimensionar("Consolo metálico do mezanino", secao,
                    p.AlturaDoPilarM, mezanino.Dados.CotaDoPisoM, MezaninoDoGalpao.ApoioAlemDaFace, mezanino.Viga.Secao.Largura,
                    fd, hd, 0, OpcoesDasLigacoes.Do(p).AcoDasChapas);
            else
                (consoloDoMezanino, verConsoloDoMezanino) = Consolo.Dimensionar(p.PilarBM, MezaninoDoGalpao.ApoioAlemDaFace, fd, hd,
                    p.ConcretoDoPilar, p.AcoDaArmadura, nome: "Consolo do mezanino");
        }
        return new(mezanino, verConsolo, consolo, consoloNoConcreto, verConsoloDoMezanino, consoloDoMezanino, consoloDoMezaninoNoConcreto);
    }

    /// <summary>As cargas de cálculo que o pórtico põe num nó, nas combinações últimas: a maior vertical para baixo e a
    /// maior horizontal (Fd, Hd).</summary>
    private static (double Fd, double Hd) CargasNoNo(GalpaoEstrutural.ModeloDoGalpao m, No no)
    {
        var ultimas = m.Combinacoes.Where(c => c.Estado == EstadoLimite.Ultimo).ToList();
        return (ultimas.Select(c => -Nodais(m, no, c).Fy).DefaultIfEmpty(0).Max(),
            ultimas.Select(c => Math.Abs(Nodais(m, no, c).Fx)).DefaultIfEmpty(0).Max());
    }

    /// <summary>A força das cargas nodais da combinação num nó do pórtico (Fx, Fy).</summary>
    private static (double Fx, double Fy) Nodais(GalpaoEstrutural.ModeloDoGalpao m, No no, Combinacao c)
    {
        double fx = 0, fy = 0;
        foreach (var caso in m.Portico.Casos)
            foreach (var n in caso.Nodais.Where(n => ReferenceEquals(n.No, no)))
            { fx += c.Fator(caso) * n.Fx; fy += c.Fator(caso) * n.Fy; }
        return (fx, fy);
    }

    private static (SteelProfile, ResultadoDaVerificacao, Verificacao, GalpaoEstrutural.ModeloDaTerca, IReadOnlyList<ResultadoDaAnalise>)
        DimensionarTerca(ProjetoDeGalpao p, VentoDoGalpao vento, List<string> avisos)
    {
        var candidatos = p.PerfilDaTerca is { } fixo ? [fixo] : GalpaoEstrutural.Candidatos(p, GalpaoEspacial.GrupoDasTercas);
        (SteelProfile, ResultadoDaVerificacao, Verificacao, GalpaoEstrutural.ModeloDaTerca, IReadOnlyList<ResultadoDaAnalise>)? ultima = null;
        foreach (var perfil in candidatos)
        {
            var m = GalpaoEstrutural.MontarTerca(p, perfil, vento);
            var res = StiffnessSolver.ResolverTodas(m.Modelo, m.Combinacoes);
            // Flexão oblíqua: a componente das cargas ao longo da água flete o eixo fraco entre as linhas de corrente,
            // como viga biapoiada no vão entre elas (MySd = q·a²/8); ela também dá a flecha no plano do telhado.
            double AoLongoDaAgua(Combinacao c) => Math.Abs(m.Tangencial.Sum(kv => c.Fator(kv.Key) * kv.Value));
            var pior = m.Barras.SelectMany(b => res.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo).Select(r =>
            {
                var v = SteelCheck.Verificar(b, SteelCheck.EsforcosDe(b, r) with { MySd = AoLongoDaAgua(r.Combinacao) * m.VaoFraco * m.VaoFraco / 8 }, "Terça");
                v.Avisos.Insert(0, $"Combinação crítica: {r.Combinacao.Nome} ({r.Combinacao.Expressao}).");
                return v;
            })).MaxBy(v => v.Aproveitamento)!;
            double qs = res.Where(r => r.Combinacao.Estado == EstadoLimite.Servico).Select(r => AoLongoDaAgua(r.Combinacao)).DefaultIfEmpty(0).Max();
            double noPlano = 5 * qs * Math.Pow(m.VaoFraco, 4) / (384 * SteelGrade.E * perfil.P.Iy), limiteNoPlano = m.VaoFraco / p.DivisorDaFlechaDaTerca;
            pior.Acrescentar("Flecha no plano do telhado", "NBR 8800:2024, tabela C.1", noPlano, limiteNoPlano, "m",
                $"L/{p.DivisorDaFlechaDaTerca:0} = {limiteNoPlano * 1000:0.#} mm entre as linhas de corrente; {qs:0.###} kN/m ao longo da água: " +
                $"5·q·L⁴/(384·E·Iy) = {noPlano * 1000:0.#} mm");
            // A flecha da terça é o maior deslocamento vertical dos nós dela nas combinações de serviço, contra o vão
            // entre pórticos (a barra é partida em oito trechos por vão).
            double limite = p.EspacamentoRealM / p.DivisorDaFlechaDaTerca;
            var (d, caso) = res.Where(r => r.Combinacao.Estado == EstadoLimite.Servico)
                .Select(r => (r.DeslocamentoVerticalMaximo, r.Combinacao.Nome)).DefaultIfEmpty((0, "")).MaxBy(x => x.Item1);
            var flecha = new Verificacao("Flecha", "NBR 8800:2024, tabela C.1", d, limite, "m",
                $"L/{p.DivisorDaFlechaDaTerca:0} = {limite * 1000:0.#} mm; flecha = {d * 1000:0.#} mm" + (caso.Length > 0 ? $" ({caso})" : ""));
            ultima = (perfil, pior, flecha, m, res);
            if (pior.Passa && flecha.Passa) return ultima.Value;
        }
        if (ultima is null) throw new InvalidOperationException("Não há perfil candidato para as terças.");
        avisos.Add($"Terças: nenhum perfil da lista passa; fica o mais pesado ({ultima.Value.Item1.Nome}).");
        return ultima.Value;
    }

    /// <summary>A lista de material: os perfis de cada grupo em todos os pórticos, as terças ao longo do galpão e
    /// as chapas, os parafusos e os chumbadores das ligações.</summary>
    private static List<ItemDeMaterial> ListaDeMaterial(ProjetoDeGalpao p, GalpaoEstrutural.ModeloDoGalpao modelo,
        SteelProfile terca, LigacoesProjetadas ligacoes, bool pilarDeConcreto)
    {
        var itens = new List<ItemDeMaterial>();
        int porticos = p.NumeroDePorticos;
        foreach (var (grupo, barras) in modelo.Grupos)
        {
            if (barras.Count == 0 || (pilarDeConcreto && grupo == "Pilares")) continue;
            foreach (var g in barras.GroupBy(b => b.Perfil.Nome))
            {
                var perfil = g.First().Perfil;
                double comprimento = g.Sum(b => b.Comprimento) * porticos;
                itens.Add(new ItemDeMaterial(grupo, perfil.Nome, g.Count() * porticos, comprimento, comprimento * perfil.MassaPorMetro)
                {
                    AreaDePinturaM2 = comprimento * PinturaPorMetro(perfil),
                    Categoria = CategoriaDe(perfil),
                    TipoDePeca = grupo == "Pilares" ? TipoDePeca.PilarMetalico : p.AlmaCheia ? TipoDePeca.VigaDeAlmaCheia : TipoDePeca.Tesoura,
                });
            }
        }
        int linhas = modelo.NosDeTerca.Count;
        double lTerca = linhas * p.ComprimentoM;
        itens.Add(new ItemDeMaterial(GalpaoEspacial.GrupoDasTercas, terca.Nome, linhas, lTerca, lTerca * terca.MassaPorMetro)
        { AreaDePinturaM2 = lTerca * PinturaPorMetro(terca), Categoria = CategoriaDe(terca), TipoDePeca = TipoDePeca.Terca });
        if (ligacoes.MassaDeChapasKg > 0)
            itens.Add(new ItemDeMaterial("Chapas das ligações", "chapa", 0, 0, ligacoes.MassaDeChapasKg)
            { AreaDePinturaM2 = ligacoes.AreaDePinturaM2, Categoria = CategoriaDoAco.ChapaDeLigacao, TipoDePeca = TipoDePeca.Ligacoes });
        if (ligacoes.MassaDeParafusosKg > 0)
            itens.Add(new ItemDeMaterial("Parafusos", "", ligacoes.Parafusos, 0, ligacoes.MassaDeParafusosKg)
            { Categoria = CategoriaDoAco.Parafuso, TipoDePeca = TipoDePeca.Ligacoes });
        if (ligacoes.MassaDeChumbadoresKg > 0)
            itens.Add(new ItemDeMaterial("Chumbador", "", ligacoes.Chumbadores, 0, ligacoes.MassaDeChumbadoresKg)
            { Categoria = CategoriaDoAco.Chumbador, TipoDePeca = TipoDePeca.Ligacoes });
        return itens;
    }

    /// <summary>A categoria de preço do aço do perfil: dobrado (com ou sem enrijecedor), laminado, soldado, tubo ou
    /// barra redonda.</summary>
    public static CategoriaDoAco CategoriaDe(SteelProfile perfil) => perfil.Familia switch
    {
        FamiliaDePerfil.FormadoAFrio => perfil.Frio?.Familia is FamiliaFormadaAFrio.Ue or FamiliaFormadaAFrio.Ze or FamiliaFormadaAFrio.Cartola
            ? CategoriaDoAco.DobradoEnrijecido : CategoriaDoAco.Dobrado,
        FamiliaDePerfil.PerfilI => perfil.I?.Soldado == true ? CategoriaDoAco.Soldado : CategoriaDoAco.Laminado,
        FamiliaDePerfil.Tubular => CategoriaDoAco.Tubular,
        FamiliaDePerfil.BarraRedonda => CategoriaDoAco.BarraRedonda,
        FamiliaDePerfil.Composto => perfil.Composto?.Tipo == TipoDeComposto.DuplaCantoneira ? CategoriaDoAco.Laminado : CategoriaDoAco.Dobrado,
        _ => CategoriaDoAco.Laminado,
    };

    /// <summary>A área a pintar por metro de barra, m²/m: o perímetro exposto da massividade Am/V da NBR 14323 (o contorno
    /// do perfil I, o lado de fora do tubo e da caixa, as duas faces das chapas dos perfis de parede fina e das cantoneiras)
    /// vezes a área, e o contorno da barra redonda.</summary>
    public static double PinturaPorMetro(SteelProfile perfil) => perfil.Familia switch
    {
        FamiliaDePerfil.BarraRedonda => Math.PI * perfil.P.Altura,
        FamiliaDePerfil.ConcretoEquivalente => 0,
        _ => Nbr14323.Massividade(perfil).AmV * perfil.P.A,
    };
}
