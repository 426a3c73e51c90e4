using NordaVex.Core.Geometry;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Connections;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>Os auxiliares das ligações chamados pelas outras partes da classe.</summary>
public static partial class LigacoesDoGalpao
{
    private sealed partial class TracaoNaChapaDeTopo
    {
        public List<(double N, double V, double M)> esforcos = null!;
        public bool comMomento;
        public double hb;
    }

    /// <summary>A maior tração num dos quatro parafusos da chapa de topo: a normal dividida por quatro e, com momento,
    /// o binário no braço hb + 2·pf tomado por dois parafusos.</summary>
    private static double TracaoPorParafuso(List<(double N, double V, double M)> esforcos, bool comMomento, double hb, double pf)
        => new TracaoNaChapaDeTopo { esforcos = esforcos, comMomento = comMomento, hb = hb }.MaiorTracao(pf);

    /// <summary>Modo da ancoragem que não passa.</summary>
    private static bool Reprovado(ModoVerificado m) => !m.V.Passa;

    /// <summary>Chapa de topo de perfil I com momento: na emenda, contra a chapa igual do outro lado; no apoio,
    /// contra a mesa da peça que recebe.</summary>
    private static LigacaoProjetada ChapaDeTopo(string nome, TipoDeLigacao tipo, SteelProfile perfil,
        List<(double N, double V, double M)> esforcos, OpcoesDasLigacoes o, SteelProfile? recebe, List<string> avisos)
    {
        var lig = ChapaDeTopoDoBanzo(nome, perfil, esforcos, o, recebe ?? perfil, true, tipo);
        if (!lig.Passa) avisos.Add($"{nome}: a chapa de topo não passa ({lig.Aproveitamento:P0}); aumente o perfil ou a bitola.");
        return lig;
    }

    /// <summary>A cumeeira da viga de alma cheia: as duas vigas unidas por chapas de topo no nó mais alto.</summary>
    private static LigacaoProjetada? Cumeeira(Entrada e, OpcoesDasLigacoes o, List<ResultadoDaAnalise> ult)
    {
        var vigas = e.Modelo.Tesoura.ToList();
        // A cumeeira é o nó onde duas vigas descem, cada uma para um lado; a de uma água não tem.
        No Outra(Barra b, No n) => ReferenceEquals(b.Inicio, n) ? b.Fim : b.Inicio;
        var topo = vigas.SelectMany(b => new[] { b.Inicio, b.Fim }).Distinct()
            .Where(n => vigas.Where(b => b.Inicio == n || b.Fim == n).ToList() is { Count: 2 } par
                && par.All(b => Outra(b, n).Y < n.Y - 1e-6) && (Outra(par[0], n).X - n.X) * (Outra(par[1], n).X - n.X) < 0)
            .OrderByDescending(n => n.Y).FirstOrDefault();
        // Quando a emenda de transporte cai na cumeeira, a chapa de topo dela já é a ligação do nó.
        if (topo is null || Fabricacao.Fabricacao.PontosDeEmenda(e.Modelo, null).Any(pe => ReferenceEquals(pe.No, topo))) return null;
        var par = vigas.Where(b => b.Inicio == topo || b.Fim == topo).ToList();
        var esforcos = ult.Select(r =>
        {
            SecaoDaBarra a = NaPonta(r, par[0], topo), b = NaPonta(r, par[1], topo);
            return (Math.Abs(a.N) >= Math.Abs(b.N) ? a.N : b.N, Math.Max(Math.Abs(a.V), Math.Abs(b.V)), Math.Max(Math.Abs(a.M), Math.Abs(b.M)));
        }).ToList();
        var avisos = new List<string>();
        var lig = ChapaDeTopo("Cumeeira", TipoDeLigacao.Cumeeira, par[0].Perfil, esforcos, o, null, avisos);
        lig.Verificacao.Avisos.AddRange(avisos);
        return Agrupar([lig], e.Projeto.NumeroDePorticos)[0];
    }

    /// <summary>Os apoios da tesoura nos pilares: no pilar de concreto, chapa chumbada; no pilar de aço rotulado,
    /// chapa de topo aparafusada. No pilar de aço rígido o nó é o da tesoura.</summary>
    private static IEnumerable<LigacaoProjetada> Apoios(Entrada e, OpcoesDasLigacoes o, List<ResultadoDaAnalise> ult, List<string> avisos)
    {
        var p = e.Projeto;
        var mod = e.Modelo;
        var itens = new List<LigacaoProjetada>();
        bool concreto = p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto;
        if (!concreto && p.LigacaoEfetiva == LigacaoTesouraPilar.Rigida) return itens;
        for (int i = 0; i < mod.Apoios.Count; i++)
        {
            var n = mod.Apoios[i];
            var pilar = mod.Pilares.FirstOrDefault(b => b.Inicio == n || b.Fim == n);
            if (pilar is null) continue;
            // Nos apoios: N positiva arranca a tesoura do pilar; Vt é o cortante no plano do pórtico.
            var esforcos = ult.Select(r => { var s = NaPonta(r, pilar, n); return (s.N, s.V, 0.0); }).ToList();
            string nome = $"Apoio da tesoura no pilar {(i == 0 ? "esquerdo" : i == mod.Apoios.Count - 1 ? "direito" : "central")}";
            if (concreto)
            {
                double largura = mod.Banzos.Where(b => b.Inicio == n || b.Fim == n).Select(b => b.Perfil.P.Largura).DefaultIfEmpty(0.1).Max();
                itens.Add(ApoioNoConcreto(nome, esforcos, largura, e, o, avisos));
            }
            else itens.Add(ApoioNoMetalico(nome, esforcos, pilar.Perfil, o));
        }
        return Agrupar(itens, p.NumeroDePorticos);
    }

    /// <summary>Quanto a peça segue pelo nó: a que passa vem antes da que termina nele, e a mais alta antes.</summary>
    private static double Sai(FabricacaoLivre.TopologiaLivre top, int peca, int no)
        => (top.PassaPor(peca, no) ? 10 : 0) + top.Altura(peca);

    /// <summary>
    /// Solda direta da ponta de uma peça na que a recebe: filete em volta do contorno do perfil (NBR 8800:2008,
    /// 6.2.5), com a normal e os dois momentos tomados pelo módulo do cordão como linha e o cortante pelo comprimento.
    /// </summary>
    private static LigacaoProjetada SoldaDireta(SteelProfile perfil, SteelProfile recebe, string papel, string recebidaDe,
        List<(double N, double V, double Mz, double My)> esforcos, OpcoesDasLigacoes o, bool passa)
    {
        string nome = $"{Maiuscula(papel)} {perfil.Nome} soldad{Final(papel)} {Artigo(recebidaDe)} {recebidaDe} {recebe.Nome}";
        var r = new ResultadoDaVerificacao { Peca = nome, Perfil = perfil.Nome };
        var lig = new LigacaoProjetada { Nome = nome, Tipo = TipoDeLigacao.SoldaDireta, Quantidade = 1, Verificacao = r };
        double h = perfil.P.Altura, b = perfil.P.Largura, comprimento = 2 * (h + b);
        double wz = b * h + h * h / 3, wy = h * b + b * b / 3;
        double forca = esforcos.Select(x => Math.Sqrt(Math.Pow(Math.Abs(x.N) / comprimento + Math.Abs(x.Mz) / wz + Math.Abs(x.My) / wy, 2)
            + Math.Pow(Math.Abs(x.V) / comprimento, 2))).DefaultIfEmpty(0).Max();
        var aco = MaisFraco(perfil.Aco, recebe.Aco);
        double tMin = Math.Min(EspessuraDaPeca(perfil), EspessuraDaPeca(recebe));
        double perna = ElementosDeLigacao.PernaMinima(tMin), maxima = Math.Max(perna, ElementosDeLigacao.PernaMaxima(EspessuraDaPeca(perfil)));
        var (porMetro, criterio) = Nbr8800Connections.FiletePorMetro(perna, o.Eletrodo, aco);
        while (porMetro < forca && perna + 0.001 <= maxima + 1e-9)
            (porMetro, criterio) = Nbr8800Connections.FiletePorMetro(perna += 0.001, o.Eletrodo, aco);
        if (porMetro < forca)
        {
            // O filete não basta: a solda do perfil em volta da peça que recebe, que passa à penetração total
            // nas mesas; no filete os dois momentos entram como o da altura que dá ao cordão a mesma tensão, na
            // penetração total cada um contra o Mpl,Rd do seu eixo.
            SoldaDoPerfil(nome, perfil, esforcos.Select(x => (x.N, x.V, Math.Abs(x.Mz) + Math.Abs(x.My) * wz / wy)).ToList(),
                EspessuraDaPeca(recebe), recebe.Aco, o, r, lig, esforcos.Select(x => (x.Mz, x.My)).ToList());
            lig.Resumo = $"solda direta do {perfil.Nome}, " + (lig.Soldas.Count > 1 ? "penetração total nas mesas" : $"filete {Mm(lig.Soldas[0].Perna)} em volta");
            return lig;
        }
        r.Acrescentar("Filete em volta do perfil", "NBR 8800:2008, 6.2.5", forca, porMetro, "kN/m",
            $"perna {Mm(perna)} em {comprimento * 1000:0} mm; {criterio}");
        lig.Soldas.Add(new SoldaDaLigacao(passa ? "Peça na que passa" : "Ponta na peça", perna, comprimento));
        lig.Resumo = $"solda direta, filete {Mm(perna)} em volta do {perfil.Nome}";
        return lig;
    }

    /// <summary>O nó de treliça da estrutura livre: as barras que chegam soldadas direto no banzo que passa, cada
    /// uma pelo seu filete. Null quando o banzo não é perfil.</summary>
    private static LigacaoProjetada? NoDeTrelica(ModeloLivreCalculado c, FabricacaoLivre.TopologiaLivre top,
        List<ResultadoDaAnalise3D> ult, int no, int banzo, List<int> pecas, List<int> armada, OpcoesDasLigacoes o, List<string> avisos)
    {
        var pb = top.Perfil[top.BarraNoNo(banzo, no)];
        if (pb is null || pb.Familia == FamiliaDePerfil.BarraRedonda) return null;
        var n = c.Modelo.Nos[no];
        string nome = $"Nó de treliça {Artigo(Singular(top.Papel(banzo)))} {Singular(top.Papel(banzo))} {pb.Nome} ({n.X:0.##}; {n.Y:0.##}; {n.Z:0.##})";
        var r = new ResultadoDaVerificacao { Peca = nome, Perfil = pb.Nome };
        var lig = new LigacaoProjetada { Nome = nome, Tipo = TipoDeLigacao.NoDaTesoura, Quantidade = 1, Verificacao = r };
        foreach (var k in armada)
        {
            var ik = top.BarraNoNo(k, no);
            var pk = top.Perfil[ik];
            if (pk is null) continue;
            var solda = SoldaDireta(pk, pb, Singular(top.Papel(k)), Singular(top.Papel(banzo)), EsforcosPorEixo(c, ult, ik, no), o, false);
            r.Verificacoes.AddRange(solda.Verificacao.Verificacoes);
            lig.Soldas.AddRange(solda.Soldas);
        }
        if (r.Verificacoes.Count == 0) return null;
        if (!r.Passa) avisos.Add($"{nome}: a solda das barras no banzo não passa ({r.Aproveitamento:P0}).");
        lig.Resumo = $"{armada.Count} barra(s) soldadas no banzo {pb.Nome}";
        return lig;
    }

    /// <summary>Chapas chumbadas nos nós fixados em concreto existente (<see cref="NoLivre.Fixacao"/>): uma chapa
    /// quadrada do maior perfil que chega mais 8 cm de cada lado, a grade de chumbadores da fixação e os esforços
    /// do aço levados ao centro da chapa. A fixação com dado que impede a conta fica sem chapa, com o problema nos avisos.</summary>
    private static IReadOnlyList<LigacaoProjetada> FixacoesEmConcreto(ModeloLivreCalculado c, OpcoesDasLigacoes op, List<string> avisos)
    {
        var m = c.Modelo;
        var ultimos = c.Resultados.Where(r => r.Combinacao.Estado == EstadoLimite.Ultimo).ToList();
        var ligacoes = new List<LigacaoProjetada>();
        for (int no = 0; no < m.Nos.Count; no++)
        {
            if (m.Nos[no].Fixacao is not { } f) continue;
            string nome = "Fixação em concreto — " + (m.Nos[no].Rotulo.Length > 0 ? m.Nos[no].Rotulo : $"nó {no + 1}");
            if (f.Problema() is { } problema) { avisos.Add($"{nome}: {problema}"); continue; }
            var barras = Enumerable.Range(0, m.Barras.Count).Where(b => m.Barras[b].Toca(no) && !c.Barras[b].ForaDoAco).ToList();
            if (barras.Count == 0) continue;
            var direcoes = barras.Select(b =>
            {
                int outro = m.Barras[b].A == no ? m.Barras[b].B : m.Barras[b].A;
                return (m.Nos[outro].Posicao - m.Nos[no].Posicao).Normalizado();
            }).ToList();
            var normal = NormalDaFace(f.Face, direcoes);
            var (eixoA, eixoB) = EixosDaChapa(normal);
            var esforcos = new List<EsforcosNaAncoragem>();
            foreach (var r in ultimos)
            {
                var acao = AcaoNoNo.Zero;
                foreach (int b in barras)
                    if (AcaoDaBarraNoNo(c, r, b, no) is { } a) acao += a;
                esforcos.Add(new EsforcosNaAncoragem(acao.Forca.Ponto(normal), acao.Forca.Ponto(eixoA), acao.Forca.Ponto(eixoB),
                    acao.Momento.Ponto(eixoA), acao.Momento.Ponto(eixoB), acao.Momento.Ponto(normal)));
            }
            var perfil = barras.Select(b => c.Barras[b].Perfil).MaxBy(p => Math.Max(p.P.Altura, p.P.Largura))!;
            double lado = Math.Max(Acima(Math.Max(perfil.P.Altura, perfil.P.Largura) + 0.16, 0.01), 0.12);
            double meio = Math.Max(lado / 2 - 0.05, 0.03);
            var posicoes = new List<PosicaoDoChumbador>();
            for (int i = 0; i < f.ChumbadoresEmX; i++)
                for (int j = 0; j < f.ChumbadoresEmY; j++)
                    posicoes.Add(new PosicaoDoChumbador(-meio + 2 * meio * i / (f.ChumbadoresEmX - 1), -meio + 2 * meio * j / (f.ChumbadoresEmY - 1)));
            ligacoes.Add(LigacaoDaFixacao(DimensionarParaTodas(new LigacaoAcoConcreto
            {
                Nome = nome,
                Concreto = new ElementoDeConcreto
                {
                    Fck = f.FckMPa * 1000,
                    Espessura = f.EspessuraM,
                    BordaXPositiva = f.BordaAcimaM ?? double.PositiveInfinity,
                    BordaXNegativa = f.BordaAbaixoM ?? double.PositiveInfinity,
                    BordaYPositiva = f.BordaLateralM ?? double.PositiveInfinity,
                    BordaYNegativa = f.BordaLateralM ?? double.PositiveInfinity,
                    Fissurado = f.Fissurado,
                },
                Chapa = new ChapaDaAncoragem
                {
                    Largura = lado, Altura = lado, Espessura = 0.0125, Aco = op.AcoDasChapas, Graute = 0,
                    PecaLargura = perfil.P.Largura, PecaAltura = perfil.P.Altura,
                },
                Chumbador = Chumbador.DoProduto(f.ProdutoDePartida),
                Posicoes = posicoes,
            }, esforcos), nome, perfil, lado));
        }
        return Agrupar(ligacoes, 1);
    }

    /// <summary>A distância do nó, ao longo do pilar de concreto, até a ponta dele no sentido dado (+1 ao longo do
    /// eixo, −1 contra): as barras de concreto colineares em sequência; infinita quando o pilar chega a um apoio.</summary>
    private static double DistanciaAteAPontaDoPilar(ModeloLivreCalculado c, int no, Vetor3 eixo, int sentido)
    {
        var m = c.Modelo;
        var direcao = sentido * eixo;
        double total = 0;
        int atual = no;
        var vistas = new HashSet<int>();
        while (true)
        {
            int proxima = -1, outro = -1;
            for (int b = 0; b < m.Barras.Count && proxima < 0; b++)
            {
                if (vistas.Contains(b) || !m.Barras[b].Toca(atual) || c.Barras[b].Armadura is null) continue;
                int o = m.Barras[b].A == atual ? m.Barras[b].B : m.Barras[b].A;
                if ((m.Nos[o].Posicao - m.Nos[atual].Posicao).Normalizado().Ponto(direcao) > 0.98) { proxima = b; outro = o; }
            }
            if (proxima < 0) return atual != no && m.Nos[atual].Apoio.Uz ? double.PositiveInfinity : total;
            vistas.Add(proxima);
            total += m.Comprimento(proxima);
            atual = outro;
        }
    }
}
