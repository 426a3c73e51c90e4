using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// Modelo estrutural do galpão: pórtico, pilares, cargas e combinações.
/// </summary>
/// <remarks>
/// Cada pilar é uma barra do quadro com o peso do seu perfil (ou do concreto, no pilar
/// pré-moldado), pelo mesmo caminho da tesoura.
/// </remarks>
public static class GalpaoEstrutural
{
    /// <summary>Peso do concreto armado, kN/m³ — do pilar pré-moldado.</summary>
    private const double PesoDoConcreto = 25;
    /// <summary>
    /// O pórtico do galpão: pilares nos apoios, tesoura no vão — e o que lhe cabe em carga.
    /// </summary>
    public static ModeloDoGalpao Montar(ProjetoDeGalpao p,
        IReadOnlyDictionary<string, SteelProfile>? perfis = null, SteelProfile? terca = null)
    {
        var evento = p.Problema();
        if (evento is not null) throw new ArgumentException(evento, nameof(p));

        var g = p.GeometriaDaTesoura;
        if (g.Problema() is { } ruim)
            throw new ArgumentException($"A tesoura não fecha: {ruim}", nameof(p));
        perfis ??= new Dictionary<string, SteelProfile>();
        var avisos = new List<string>(g.Avisos);

        var m = new Frame2D();
        var h = p.PeDireitoM;

        // Nós da tesoura, sobre o pé direito.
        var noDe = new List<No>(g.Nos.Count);
        // Truss nodes are raised by the clear height, so the geometry's y = 0 sits at the column
        // top. The index in noDe matches the index in the geometry.
        foreach (var v in g.Nos) noDe.Add(m.AcrescentarNo(v.X, h + v.Y, null, ""));

        // Apoios: o primeiro é o esquerdo (lado 0), o último o direito (lado 1), os do meio centrais (lado -1).
        var apoios = g.Apoios.Select((apoio, k) => (apoio, rotulo: k == 0 ? "esq." : k == g.Apoios.Count - 1 ? "dir." : $"central {k}", lado: k == 0 ? 0 : k == g.Apoios.Count - 1 ? 1 : -1)).ToList();
        foreach (var (apoio, rotulo, _) in apoios) noDe[apoio].Rotulo = $"Apoio {rotulo}";


        var ligacao = p.LigacaoEfetiva;
        // Pórtico de alma cheia sobre pilar pré-moldado: a ligação rígida viga–pilar de concreto
        // não está detalhada nem verificada.
        if (p.AlmaCheia && p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto)
            avisos.Add("Pórtico de alma cheia sobre pilar pré-moldado: a ligação rígida viga–pilar de concreto pede detalhe próprio (consolo, chumbação). Confira a ligação.");
        var engasteDaBase = p.BaseEngastada ? Apoio.Engaste : Apoio.Fixo;
        var perfilDosPilares = p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto ? PilarDeConcretoComoBarra(p) : PerfilDe("Pilares");

        var barrasDosPilares = new List<Barra>();
        var bases = new List<No>();
        var consolos = new List<No>();                    // os da ponte; o do mezanino à parte
        var barrasDaTesouraNaoLigadasNaPilar = new HashSet<int>();
        DadosDaPonte? ponte = p.Ponte;
        var viga = ponte is null ? null : PonteRolante.Dimensionar(p, ponte);
        No? noDoMezanino = null;
        No? noDoPuxado = null;

        foreach (var (apoio, rotulo, lado) in apoios)
        {
            var noTeso = noDe[apoio];

            var noBase = m.AcrescentarNo(noTeso.X, 0, engasteDaBase, $"Base {rotulo}");
            bases.Add(noBase);

            // Os andares — o consolo da ponte, o do mezanino, o apoio do puxado — são nós do
            // pilar abaixo do nó da tesoura: a barra corta neles, de baixo para cima.
            var paradas = new List<(double cota, int papel)>();
            // Central supports (side −1) never get a crane bracket.
            if (ponte is not null && lado >= 0) paradas.Add((ponte.CotaDoApoioM, 0));
            if (p.Mezanino is { } mz && mz.IndiceDoLado == lado) paradas.Add((mz.CotaDoPisoM, 1));
            if (p.Puxado is { } pux && pux.Lado == lado)
            {
                // The lean-to becomes a column stop only when it sits clearly below the clear
                // height. Otherwise its beam attaches directly at the truss support node.
                if (pux.CotaEfetivaM(p) < h - 1e-6) paradas.Add((pux.CotaEfetivaM(p), 2));
                else noDoPuxado = noTeso; // o puxado na altura do galpão apoia no nó da tesoura
            }

            var no = noBase;
            // Stops are sorted by height so that the column segments chain from the base upward
            // without overlap.
            foreach (var (cota, parada) in paradas.OrderBy(c => c.cota))
            {
                var nomeDaParada = parada == 0 ? $"Consolo {rotulo}" : parada == 1 ? $"Mezanino {rotulo}" : $"Puxado {rotulo}";
                var nosDaParada = m.AcrescentarNo(noTeso.X, cota, null, nomeDaParada);
                if (parada == 0) consolos.Add(nosDaParada);
                else if (parada == 1) noDoMezanino = nosDaParada;
                else noDoPuxado = nosDaParada;
                barrasDosPilares.Add(m.AcrescentarBarra(no, nosDaParada, perfilDosPilares, PapelDaBarra.Pilar));
                no = nosDaParada;
            }
            // A barra que vai até o nó da tesoura no apoio.
            var pilar = m.AcrescentarBarra(no, noTeso, perfilDosPilares, PapelDaBarra.Pilar);
            barrasDosPilares.Add(pilar);
            // With a simply supported connection the hinge is placed at the top of the uppermost
            // column segment. Platibandas may later move it onto the truss bars.
            if (ligacao == LigacaoTesouraPilar.Rotulada)
                pilar.RotulaNoFim = true;

            // Rígida, sem alma cheia: o pilar segue até o nó acima do apoio, e a barra da tesoura
            // entre os dois sai do modelo.
            if (ligacao == LigacaoTesouraPilar.Rigida && !p.AlmaCheia)
            {
                var no2 = NoAcimaDoApoio(g, apoio);
                if (no2 is { } a2)
                {
                    if (IndiceDaBarra(g, apoio, a2) is var ib && ib >= 0) barrasDaTesouraNaoLigadasNaPilar.Add(ib);
                    barrasDosPilares.Add(m.AcrescentarBarra(noTeso, noDe[a2], perfilDosPilares, PapelDaBarra.Pilar));
                }
                else avisos.Add("A tesoura não tem altura no apoio: o engaste no pilar fica só no banzo inferior, e o joelho é pouco rígido. Prefira altura no apoio.");
            }
        }

        // Tesoura: mantém os índices da geometria.
        var grupos = new Dictionary<string, List<Barra>>(StringComparer.OrdinalIgnoreCase);
        var barraDaGeometria = new Dictionary<int, int>();   // id da barra no quadro → índice na geometria
        for (var i = 0; i < g.Barras.Count; i++)
        {
            // Skipped bars get no entry in barraDaGeometria, so later lookups treat them as
            // absent.
            if (barrasDaTesouraNaoLigadasNaPilar.Contains(i)) continue;     // substituída pelo trecho de pilar
            var eb = g.Barras[i];
            var nome = eb.GrupoEfetivo;
            // Grupo Mísula sem perfil dado: o da viga com mísula.
            var sp = nome.StartsWith("Mísula", System.StringComparison.OrdinalIgnoreCase) && p.PerfilFixoDo(nome) == null && !perfis.ContainsKey(nome)
                ? PerfilDaMisula(PerfilDe("Viga")) : PerfilDe(nome);
            var bf = m.AcrescentarBarra(noDe[eb.A], noDe[eb.B], sp, Papel(eb.Especie));
            bf.RotulaNoInicio = eb.RotulaNoInicio;
            bf.RotulaNoFim = eb.RotulaNoFim;
            bf.AlmaNaHorizontal = p.BanzoComAlmaHorizontal &&
                                  eb.Especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.BanzoInferior
                                      or EspecieDeBarra.Montante or EspecieDeBarra.Diagonal;
            if (!grupos.TryGetValue(nome, out var lg)) grupos[nome] = lg = new List<Barra>();
            lg.Add(bf);
            // The map is keyed by frame bar id. Bracing and loads recover the geometric bar
            // through it.
            barraDaGeometria[bf.Id] = i;
        }

        // Platibandas: um trecho de pilar sobre cada apoio das pontas.
        var platibandas = Platibandas(p, m, noDe,
            apoios.Where(l => l.lado >= 0).Select(l => l.apoio), barrasDosPilares, perfilDosPilares, ligacao, avisos);

        // O puxado: pilar de fora engastado na base, viga rotulada entre o pilar do galpão e ele.
        var barrasDoPuxado = new List<Barra>();
        No? baseDoPuxado = null;
        if (p.Puxado is { } puxado && noDoPuxado is { } topoDoPilar)
        {
            var (trechos, base_) = MontarPuxado(p, puxado, m, topoDoPilar, PerfilDe, grupos);
            barrasDoPuxado = trechos;
            baseDoPuxado = base_;
        }

        // Bracing must run after the truss bars and their map exist, and before the column
        // buckling step, which reads the groups.
        AplicarTravamentos(p, g, m, noDe, barraDaGeometria);
        // The Pilares group is filled only for the default column type; precast columns are left
        // out of steel sizing.
        if (p.TipoDePilar == default)
            grupos["Pilares"] = barrasDosPilares.ToList();       // dimensionamento e verificação
        ComprimentoDeFlambagemDosPilares(p, g, barrasDosPilares, grupos, ligacao, avisos);

        // Parapets are cantilevers: K = 2 over their own length. This runs after the column
        // buckling step, which would otherwise overwrite these values, because the parapet
        // segments were added to the column list.
        foreach (var trecho in platibandas)                       // a platibanda é um balanço
        {
            trecho.Kx = 2; trecho.LxLivre = trecho.Comprimento;
            trecho.Ky = 2; trecho.LyLivre = trecho.Comprimento;
            trecho.LbLivre = trecho.Comprimento;
        }

        var vento = VentoDoGalpao.Montar(p, g);
        // Parapet bars are passed in so that the façade wind skips them.
        AplicarCargas(m, p, g, noDe, barrasDosPilares, vento, barraDaGeometria, avisos,
            terca ?? p.PerfilDaTerca, new HashSet<Barra>(platibandas));
        if (p.Platibanda is { } pb && platibandas.Count > 0) AplicarPlatibanda(m, p, pb, platibandas, vento);
        if (p.Puxado is { } puxa && barrasDoPuxado.Count > 0) AplicarPuxado(m, p, puxa, barrasDoPuxado[0], vento, avisos);
        if (p.Ponte is { } pontePl && viga is not null) AplicarPonte(m, p, pontePl, viga, consolos, avisos);
        if (p.Mezanino is { } mezPl && noDoMezanino is { } consoloDoMez) AplicarMezanino(m, p, mezPl, consoloDoMez, avisos);

        // The flag tells the combinations whether columns are precast concrete.
        var combinacoes = Nbr8681.Gerar(m.Casos, p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto);
        var modelo = new ModeloDoGalpao
        {
            Portico = m,
            Pilares = barrasDosPilares,
            Grupos = grupos.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<Barra>)kv.Value, StringComparer.OrdinalIgnoreCase),
            NosDeTerca = g.Tercas.Select(i => noDe[i]).OrderBy(n => n.X).ToList(),
            Apoios = g.Apoios.Select(i => noDe[i]).ToList(),
            Bases = bases,
            Combinacoes = combinacoes,
            Projeto = p,
            Geometria = g,
            Vento = vento,
            BarraDaGeometria = barraDaGeometria,
            NoDaGeometria = noDe,
            VigaDeRolamento = viga,
            Consolos = consolos,
            ConsoloDoMezanino = noDoMezanino,
            Platibandas = platibandas,
            BarrasDoPuxado = barrasDoPuxado,
            BaseDoPuxado = baseDoPuxado,
        };
        modelo.Avisos.AddRange(avisos);
        return modelo;

        // Perfil do grupo: o fixado no projeto, o já escolhido ou o de partida.
        SteelProfile PerfilDe(string grupo) =>
            p.PerfilFixoDo(grupo) ?? (perfis.TryGetValue(grupo, out var escolhido) ? escolhido : PerfilDePartida(p, grupo, perfis));
    }

    /// <summary>Papel estrutural de uma peça da tesoura pelo tipo geométrico.</summary>
    private static PapelDaBarra Papel(EspecieDeBarra e) => e switch
    {
        EspecieDeBarra.BanzoSuperior => PapelDaBarra.BanzoSuperior,
        EspecieDeBarra.BanzoInferior => PapelDaBarra.BanzoInferior,
        EspecieDeBarra.Montante => PapelDaBarra.Montante,
        EspecieDeBarra.Diagonal => PapelDaBarra.Diagonal,
        EspecieDeBarra.Viga => PapelDaBarra.Viga,
        _ => PapelDaBarra.Outro,
    };

    /// Nó ligado ao apoio, na mesma abscissa e mais alto que ele — ou null se não há.
    private static int? NoAcimaDoApoio(TrussGeometry g, int apoio)
    {
        var p = g.Nos[apoio];
        foreach (var b in g.Barras)
        {
            if (!b.Toca(apoio)) continue;
            var o = b.A == apoio ? b.B : b.A;
            var q = g.Nos[o];
            // Only a node directly above the support (same x within 1e-6) counts, not any higher
            // neighbour.
            if (Math.Abs(q.X - p.X) < 1e-6 && q.Y > p.Y + 1e-6) return o;
        }
        return null;
    }

    /// Índice, na geometria da tesoura, da barra que liga os nós a e b (-1 se não há).
    private static int IndiceDaBarra(TrussGeometry g, int a, int b)
    {
        for (var i = 0; i < g.Barras.Count; i++)
            if (g.Barras[i].Liga(a, b)) return i;
        return -1;
    }

    /// <summary>Nós de terça agrupados da esquerda para a direita: nós a menos de 0,5 m um do
    /// outro formam uma só posição.</summary>
    internal static List<List<int>> PosicoesDeTerca(TrussGeometry g)
    {
        var posicoes = new List<List<int>>();
        foreach (var ni in g.Tercas.Distinct().OrderBy(i => g.Nos[i].X))
        {
            // Grouping compares each node with the last node of the current group, so a chain of
            // nodes each under 0.5 m apart merges even if its ends are farther apart.
            if (posicoes.Count > 0 && g.Nos[ni].X - g.Nos[posicoes[^1][^1]].X < 0.5)
            {
                posicoes[^1].Add(ni);
                continue;
            }
            posicoes.Add(new List<int> { ni });
        }
        return posicoes;
    }

    /// <summary>Comprimentos destravados das barras da tesoura: o banzo superior trava nas terças,
    /// o inferior nos apoios e nas mãos-francesas, a viga nos apoios e nas terças com mão-francesa.</summary>
    private static void AplicarTravamentos(ProjetoDeGalpao p, TrussGeometry g, Frame2D m, List<No> noDe,
        Dictionary<int, int> barraDaGeometria)
    {
        var travadosNoBanzoSuperior = new HashSet<int>(g.Tercas);
        // A negative spacing is treated as zero, meaning no knee braces.
        var aCada = Math.Max(0, p.MaosFrancesasACadaTercas);
        var posicoes = PosicoesDeTerca(g);
        var abscissasTravadas = g.Apoios.Select(i => g.Nos[i].X).ToList();
        // Every aCada-th purlin position, starting with the first, braces the bottom chord and the
        // beam. Both the mean x and each node's own x are kept so that close nodes all match.
        if (aCada > 0)
            for (var j = 0; j < posicoes.Count; j += aCada)
            {
                abscissasTravadas.Add(posicoes[j].Average(i => g.Nos[i].X));
                abscissasTravadas.AddRange(posicoes[j].Select(i => g.Nos[i].X));
            }

        var travadosNoBanzoInferior = new HashSet<int>();
        for (var i = 0; i < g.Nos.Count; i++)
            if (g.Barras.Any(b => b.Toca(i) && b.Especie == EspecieDeBarra.BanzoInferior) &&
                abscissasTravadas.Any(x => Math.Abs(x - g.Nos[i].X) < 0.02))
                travadosNoBanzoInferior.Add(i);

        var travadosNaViga = new HashSet<int>(g.Apoios);
        if (aCada > 0)
            for (var j = 0; j < posicoes.Count; j += aCada)
                travadosNaViga.UnionWith(posicoes[j]);

        var barraDoPortico = new Dictionary<int, Barra>();
        foreach (var b in m.Barras)
            if (barraDaGeometria.TryGetValue(b.Id, out var ig)) barraDoPortico[ig] = b;

        foreach (var b in m.Barras)
        {
            if (!barraDaGeometria.TryGetValue(b.Id, out var ig)) continue;
            var (livre, trechos, pontaLivre) = g.Barras[ig].Especie switch
            {
                EspecieDeBarra.BanzoSuperior => EntreTravados(g, ig, travadosNoBanzoSuperior, EspecieDeBarra.BanzoSuperior),
                EspecieDeBarra.BanzoInferior => EntreTravados(g, ig, travadosNoBanzoInferior, EspecieDeBarra.BanzoInferior),
                EspecieDeBarra.Viga => EntreTravados(g, ig, travadosNaViga, EspecieDeBarra.Viga),
                _ => (b.Comprimento, new List<int> { ig }, false),
            };
            b.LyLivre = livre;
            b.LbLivre = livre;
            var barras = trechos.Select(i => barraDoPortico.GetValueOrDefault(i)).ToList();
            var todas = barras.All(x => x is not null);
            // The lateral-torsional buckling segment is kept only when it spans several bars and
            // all of them exist in the frame. A segment that reaches a removed bar falls back to
            // Cb = 1.
            b.TrechoDeFlt = todas && barras.Count > 1 ? barras.Select(x => x!).ToList() : null;
            // Cb is set to 1 when an end is not braced or the chain is incomplete.
            b.CbUnitario = pontaLivre || !todas;
        }
    }

    /// <summary>Trecho entre travamentos que contém a barra: percorre, a partir de cada ponta,
    /// as barras da mesma espécie até um nó travado. Devolve o comprimento, as barras em ordem
    /// e se alguma das pontas não chega a um nó travado.</summary>
    private static (double volta, List<int> trechos, bool pontaLivre) EntreTravados(
        TrussGeometry g, int barra, HashSet<int> travados, EspecieDeBarra especie)
    {
            var a = g.Barras[barra];
            var de1 = For(a.A, barra);
            var de2 = For(a.B, barra);
            var ordem = new List<int>(de1.trechos.Count + de2.trechos.Count + 1);
            // The first side is reversed so the list runs continuously from one end to the other
            // through the bar.
            for (var i = de1.trechos.Count - 1; i >= 0; i--) ordem.Add(de1.trechos[i]);
            ordem.Add(barra);
            ordem.AddRange(de2.trechos);
            return (g.Comprimento(a) + de1.volta + de2.volta, ordem, !de1.travado || !de2.travado);

        (double volta, List<int> trechos, bool travado) For(int deNo, int vindoDaBarra)
        {
            double volta = 0;
            var sub = new List<int>();
            var no = deNo;
            var n = vindoDaBarra;
            // The 500-step cap stops the walk on a closed loop of unbraced bars.
            for (var passo = 0; !travados.Contains(no) && passo++ < 500;)
            {
                // A barra seguinte é a de maior cosseno com a anterior: a mais alinhada.
                var melhor = -1;
                var melhorCos = double.NegativeInfinity;
                var barraAnterior = g.Barras[n];
                var pAnterior = g.Nos[barraAnterior.A == no ? barraAnterior.B : barraAnterior.A];
                var pNo = g.Nos[no];
                for (var k = 0; k < g.Barras.Count; k++)
                {
                    if (k == n) continue;
                    var b = g.Barras[k];
                    if (b.Especie != especie || !b.Toca(no)) continue;
                    var pOutro = g.Nos[b.A == no ? b.B : b.A];
                    var cos = Cosseno(pAnterior, pNo, pOutro);
                    if (cos > melhorCos) { melhorCos = cos; melhor = k; }
                }
                // A dead end with no bar of the same kind means that end is free.
                if (melhor < 0) return (volta, sub, false); // o caminho termina em ponta seca

                volta += g.Comprimento(g.Barras[melhor]);
                sub.Add(melhor);
                var noOposto = g.Barras[melhor].A == no ? g.Barras[melhor].B : g.Barras[melhor].A;
                no = noOposto;
                n = melhor;
            }
            return (volta, sub, travados.Contains(no));
        }
    }

    private static double Cosseno(Point2 a, Point2 b, Point2 c)
    {
        double ux = b.X - a.X, uy = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
        var lu = Math.Sqrt(ux * ux + uy * uy);
        var lv = Math.Sqrt(vx * vx + vy * vy);
        // A zero-length vector returns −1, the least aligned value, so it never wins the choice.
        return lu < 1e-12 || lv < 1e-12 ? -1 : (ux * vx + uy * vy) / (lu * lv);
    }


    /// <summary>
    /// Comprimentos de flambagem dos pilares: K do pórtico deslocável quando a ligação é rígida,
    /// 2 quando não é; Ly pelo travamento do pilar ou pelo pé-direito.
    /// </summary>
    private static void ComprimentoDeFlambagemDosPilares(ProjetoDeGalpao p, TrussGeometry g,
        List<Barra> pilares, Dictionary<string, List<Barra>> grupos,
        LigacaoTesouraPilar ligacao, List<string> avisos)
    {
        var hp = p.PeDireitoM;
        var kDoPilar = 2.0;

        if (ligacao == LigacaoTesouraPilar.Rigida)
        {
            // A fixed base takes G = 1 and a pinned base G = 10, the usual practical values for
            // the alignment chart.
            var ge = p.BaseEngastada ? 1.0 : 10;
            // The column stiffness is taken from the first column's section over the full clear
            // height, so every column is assumed to share that profile.
            var gg = pilares[0].Perfil.P.Ix / hp;
            double gv;
            if (p.AlmaCheia && grupos.TryGetValue("Viga", out var lvig) && lvig.Count > 0)
            {
                // Alma cheia: a rigidez da viga pelo comprimento das vigas e mísulas dentro do vão.
                var luzes = grupos
                    .Where(kv => kv.Key.StartsWith("Viga", StringComparison.OrdinalIgnoreCase) || kv.Key.StartsWith("Mísula", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(kv => kv.Value)
                    .Where(b => b.Inicio.X >= -1e-6 && b.Fim.X <= p.LarguraM + 1e-6).Sum(b => b.Comprimento);
                gv = lvig[0].Perfil.P.Ix / Math.Max(luzes, 1e-3);
            }
            else
            {
                // Treliça: a inércia equivalente dos dois banzos afastados da altura no apoio.
                var y = g.Nos.Where(n => Math.Abs(n.X) < 1e-6).Select(n => n.Y).DefaultIfEmpty(0).Max();
                double Ia = grupos.TryGetValue("Banzo superior", out var banzo) && banzo.Count > 0 ? banzo[0].Perfil.P.A : 0;
                double Ib = grupos.TryGetValue("Banzo inferior", out var banzoB) && banzoB.Count > 0 ? banzoB[0].Perfil.P.A : 0;
                // Two chords of areas Ia and Ib at a distance y act as an equivalent inertia
                // Ia·Ib/(Ia+Ib)·y². For example, Ia = Ib = 10 cm² and y = 1 m give 5 cm²·m². With
                // no chord group the inertia is zero, and G at the top goes to 50.
                gv = (Ia + Ib > 0 ? Ia * Ib / (Ia + Ib) * y * y : 0) / Math.Max(p.LarguraM, 1e-3);
            }
            // G at the top is clamped to [0.05, 50] so that a very stiff or vanishing beam cannot
            // push the bisection out of its bracket; a null beam stiffness gives the flexible
            // limit 50.
            var gTopo = gv > 1e-18 ? Math.Clamp(gg / gv, 0.05, 50) : 50;
            kDoPilar = KDePorticoDeslocavel(gTopo, ge);
        }

        // Ly pelo travamento informado do pilar ou, sem ele, pelo pé-direito.
        var lyDosPilares = p.TravamentoDoPilarM > 1e-6 ? p.TravamentoDoPilarM : hp;
        foreach (var b in pilares)
        {
            // Only the segment that starts at the base (y ≈ 0) buckles in the sway mode over the
            // full clear height; the upper segments, above a bracket, take K = 1 with LxLivre = 0.
            var engastadoNaBase = b.Inicio.Y < 1e-9;
            b.Kx = engastadoNaBase ? kDoPilar : 1.0;
            b.LxLivre = engastadoNaBase ? hp : 0;
            b.Ky = 1.0;
            // Ly never exceeds the segment itself, so a segment between brackets that is shorter
            // than the bracing spacing uses its own length.
            b.LyLivre = Math.Min(lyDosPilares, b.Comprimento);
            b.LbLivre = Math.Min(lyDosPilares, b.Comprimento);
        }
    }

    /// <summary>K do pilar de pórtico deslocável pela equação de estabilidade
    /// [gTopo·gBase·(π/K)² − 36]/[6(gTopo+gBase)] = (π/K)·cot(π/K), resolvida por bissecção
    /// entre K = 1 e K = 20.</summary>
    public static double KDePorticoDeslocavel(double gTopo, double gBase)
    {
        double F(double kk)
        {
            var theta = Math.PI / kk;
            // θ = π/K runs from about π down to π/20; tan(θ) is near zero just below π, which is
            // why the lower end is 1.0001 and not exactly 1.
            return (gTopo * gBase * theta * theta - 36) / (6 * (gTopo + gBase)) - theta / Math.Tan(theta);
        }
        var lo = 1.0001; // K = 1
        var hi = 20.0;   // K = 20
        var flo = F(lo);
        var fhi = F(hi);
        // If F has the same sign at both ends there is no root in the bracket; the fallback is 2.0
        // for flexible joints (sum of G above 20) and 1.2 otherwise.
        if (flo * fhi > 0) return gTopo + gBase > 20 ? 2.0 : 1.2;
        // Eighty halvings of the 19-wide bracket shrink it far below any useful tolerance, so no
        // convergence test is needed.
        for (var i = 0; i < 80; i++)
        {
            var mid = (lo + hi) / 2;
            var fm = F(mid);
            if (flo * fm <= 0) { hi = mid; fhi = fm; } else { lo = mid; flo = fm; }
        }
        return (lo + hi) / 2;
    }

    /// <summary>
    /// Reações da terça sobre os pórticos, em vãos de carga. Contínua, como viga de vãos iguais
    /// pela equação dos três momentos; biapoiada, [½, 1, …, 1, ½].
    /// </summary>
    public static double[] ReacoesDaTerca(ProjetoDeGalpao p)
    {
        var nb = p.NumeroDeBaias;
        var q = new double[nb + 1];
        // With a simply supported purlin, or a single bay, every inner frame takes one span of
        // load and each end frame half a span.
        if (!p.TercaContinua || nb < 2)
        {
            for (var i = 0; i <= nb; i++) q[i] = i == 0 || i == nb ? 0.5 : 1;
            return q;
        }
        // Três momentos com vãos iguais: sistema tridiagonal nos momentos internos,
        // e a reação é a soma dos cortantes dos dois vãos vizinhos.
        var n = nb - 1;                       // momentos internos (M0 = Mn = 0)
        var diag = new double[n];
        var rhs = new double[n];
        for (var k = 0; k < n; k++) { diag[k] = 4; rhs[k] = -0.5; }
        // Thomas elimination: the sub- and super-diagonals are 1, so only the pivot and the
        // right-hand side are updated.
        for (var k = 1; k < n; k++)           // eliminação da tridiagonal
        {
            var w = 1 / diag[k - 1];
            diag[k] -= w;
            rhs[k] -= w * rhs[k - 1];
        }
        var mo = new double[nb + 1];
        for (var k = n - 1; k >= 0; k--)      // substituição — mo[0] e mo[nb] ficam 0
            mo[k + 1] = (rhs[k] - (k + 1 < n ? mo[k + 2] : 0)) / diag[k];
        for (var k = 0; k <= nb; k++)
        {
            // The reaction from each adjacent span is ½ plus the moment difference over L. For two
            // spans: M1 = −1/8, and the middle reaction is 2·(½ + 1/8) = 1.25, against 0.375 at
            // each end.
            if (k > 0) q[k] += 0.5 + (mo[k - 1] - mo[k]);
            if (k < nb) q[k] += 0.5 + (mo[k + 1] - mo[k]);
        }
        return q;
    }

    /// <summary>Fator da carga de terça sobre o pórtico calculado — a maior reação.</summary>
    public static double FatorDaTerca(ProjetoDeGalpao p) => ReacoesDaTerca(p).Max();

    // Cargas do pórtico: peso próprio, cobertura e sobrecarga repartidas pelos trechos de telha
    // aos nós, forro, carga pendurada e os casos de vento na cobertura e nas fachadas.
    private static void AplicarCargas(Frame2D m, ProjetoDeGalpao p, TrussGeometry g,
        List<No> noDe, List<Barra> pilares, VentoDoGalpao vento,
        Dictionary<int, int> barraDaGeometria, List<string> avisos, SteelProfile terca,
        HashSet<Barra> platibandas)
    {
        var a = p.EspacamentoRealM;                 // m por pórtico
        var fator = FatorDaTerca(p);
        // Roof loads use the largest purlin reaction, so the frame analysed is the most loaded
        // one; 1.25 spans at 6 m gives 7.5 m of influence.
        var influencia = a * fator;                // o pórtico recebe a reação da terça mais carregada
        // The note appears only when continuity raises the reaction above one span.
        if (fator > 1 + 1e-9)
            avisos.Add($"A cobertura chega ao pórtico pelas terças contínuas: o pórtico calculado é o mais carregado, que " +
                       $"recebe {fator:0.000} vãos de carga (a reação da viga contínua de {p.NumeroDeBaias} vãos iguais). " +
                       "O espaço dá a cada pórtico a reação dele.");

        // PP — peso próprio dos perfis (o pilar de concreto pelo peso específico).
        var pp = m.Caso(TipoDeCarga.PesoProprio, "PP");
        foreach (var b in m.Barras)
        {
            // Concrete columns are weighted by their gross b·h section times 25 kN/m³. The
            // homogenised section area would understate their weight.
            var qb = b.Perfil.Familia == FamiliaDePerfil.ConcretoEquivalente
                ? p.PilarBM * p.PilarHM * PesoDoConcreto
                : b.PesoPorMetro;
            pp.Uniforme(b, -qb, ReferenciaDaCarga.GlobalNoComprimento, true);
        }
        if (terca is not null)
            foreach (var ni in g.Tercas)
                pp.Nodal(noDe[ni], 0, -terca.PesoPorMetro * influencia, 0);

        // G — cobertura e painéis pelo comprimento do trecho; Q — sobrecarga pela projeção.
        var cobertura = m.Caso(TipoDeCarga.Permanente, "G (cobertura)");
        var q = m.Caso(TipoDeCarga.Sobrecarga, "Q (sobrecarga)");
        var qg = p.PesoDaCoberturaKnM2 + p.PaineisSolaresKnM2;
        var qGpor = new Dictionary<int, double>();      // G por nó
        var qQpor = new Dictionary<int, double>();      // Q por nó
        foreach (var t in vento.Trechos)
        {
            // Dead load acts on the sloped length of each segment and live load on its horizontal
            // projection. ParaA/ParaB split each segment between its two end nodes.
            var wg = qg * influencia * t.Comprimento;
            var wq = p.SobrecargaKnM2 * influencia * t.Projecao;
            Somar(qGpor, t.NoA, wg * t.ParaA); Somar(qGpor, t.NoB, wg * t.ParaB);
            Somar(qQpor, t.NoA, wq * t.ParaA); Somar(qQpor, t.NoB, wq * t.ParaB);
        }
        foreach (var (no, f) in qGpor) cobertura.Nodal(noDe[no], 0, -f, 0);
        foreach (var (no, f) in qQpor) q.Nodal(noDe[no], 0, -f, 0);

        if (p.ForroKnM2 > 1e-9)
        {
            var gf = m.Caso(TipoDeCarga.Permanente, "G (forro)");
            // The ceiling load hangs on the bottom chord when the truss has one, and otherwise on
            // the beam. Only bars within the span width are loaded.
            var especieAlvo = g.Barras.Any(b => b.Especie == EspecieDeBarra.BanzoInferior) ? EspecieDeBarra.BanzoInferior : EspecieDeBarra.Viga;
            foreach (var br in m.Barras)
                if (barraDaGeometria.TryGetValue(br.Id, out var idg) && g.Barras[idg].Especie == especieAlvo &&
                    br.Inicio.X >= -1e-6 && br.Fim.X <= p.LarguraM + 1e-6)
                    gf.Uniforme(br, -p.ForroKnM2 * a, ReferenciaDaCarga.GlobalProjetada, true);
        }

        if (p.CargaPenduradaKn > 1e-9)
        {
            var qq = m.Caso(TipoDeCarga.VariavelEspecial, "Q (carga pendurada)");
            // The hanging load goes to the nearest node that touches a bottom chord or a beam. If
            // none exists it falls back to the first support.
            var noProximo = g.Nos.Select((_, i) => i).Where(i =>
                    g.Barras.Any(b => b.Toca(i) && b.Especie is EspecieDeBarra.BanzoInferior or EspecieDeBarra.Viga))
                .DefaultIfEmpty(g.Apoios[0])
                .MinBy(i => Math.Abs(g.Nos[i].X - p.PosicaoDaCargaPenduradaM));
            qq.Nodal(noDe[noProximo], 0, -p.CargaPenduradaKn, 0);
            // A note is added when that node lies more than 5 cm from the requested position.
            if (Math.Abs(g.Nos[noProximo].X - p.PosicaoDaCargaPenduradaM) > 0.05)
                avisos.Add($"A carga pendurada foi para o nó do banzo mais próximo, a {g.Nos[noProximo].X:0.##} m do apoio (pedido: {p.PosicaoDaCargaPenduradaM:0.##} m).");
        }

        // V — vento: cada trecho da cobertura com o Cpe da sua face menos o Cpi do caso,
        // na direção da normal para fora; as fachadas e os fechamentos como carga nas barras.
        foreach (var c in vento.Casos)
        {
            var vx = new Dictionary<int, double>();
            var vy = new Dictionary<int, double>();
            foreach (var t in vento.Trechos)
            {
                var pt = vento.CpeDoTrecho(t, c);
                // The pressure is the net Cpe − Cpi. The minus sign together with the outward
                // normal makes positive suction pull the node outward.
                var f = -(pt - c.Cpi) * vento.Pressao * influencia * t.Comprimento;
                Somar(vx, t.NoA, f * t.NormalParaFora.X * t.ParaA); Somar(vy, t.NoA, f * t.NormalParaFora.Y * t.ParaA);
                Somar(vx, t.NoB, f * t.NormalParaFora.X * t.ParaB); Somar(vy, t.NoB, f * t.NormalParaFora.Y * t.ParaB);
            }
            var wv = m.Caso(c.Tipo, c.Nome);
            // A node may have only one of the two components, so the keys of both dictionaries are
            // joined.
            foreach (var no in vx.Keys.Union(vy.Keys))
                wv.Nodal(noDe[no], vx.GetValueOrDefault(no), vy.GetValueOrDefault(no), 0);

            // Fachadas: as barras verticais na linha dos apoios das pontas recebem o vento da parede.
            var faceLado = vento.Faces.First(f => f.Tipo == TipoDeFace.ParedeEsquerda);
            var faceDir = vento.Faces.First(f => f.Tipo == TipoDeFace.ParedeDireita);
            foreach (var br in m.Barras)
            {
                // Parapet segments stand on the wall line but get their own wind by force
                // coefficient, so they are skipped here to avoid loading them twice.
                if (platibandas.Contains(br)) continue; // platibandas: AplicarPlatibanda
                // Fachada da esquerda — trecho vertical na linha do apoio esquerdo.
                var naFachadaEsq = Math.Abs(br.Inicio.X - g.Nos[g.Apoios[0]].X) < 1e-6
                               && Math.Abs(br.Fim.X - br.Inicio.X) < 1e-6;
                // Fachada da direita.
                var naFachadaDir = Math.Abs(br.Inicio.X - g.Nos[g.Apoios[^1]].X) < 1e-6
                                && Math.Abs(br.Fim.X - br.Inicio.X) < 1e-6;

                double cargaDoVento;
                if (naFachadaEsq || naFachadaDir)
                {
                    var ff = naFachadaEsq ? faceLado : faceDir;
                    cargaDoVento = -(vento.Cpe(ff, c) - c.Cpi) * vento.Pressao * a;
                    CargaPerpendicular(wv, br, cargaDoVento, ff.NormalX, 0);
                }
                else if (barraDaGeometria.TryGetValue(br.Id, out var idg)) // barras de fechamento da tesoura
                {
                    // Cladding faces are matched by geometry index. Bars with no such face receive
                    // no wind here.
                    var ff = vento.Faces.FirstOrDefault(f => f.Tipo == TipoDeFace.Fechamento && f.Barras.Contains(idg));
                    if (ff is not null)
                    {
                        cargaDoVento = -(vento.Cpe(ff, c) - c.Cpi) * vento.Pressao * a;
                        CargaPerpendicular(wv, br, cargaDoVento, ff.NormalX, 0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ponte rolante nos consolos: o peso da viga de rolamento e quatro posições da ponte
    /// (roda máxima de cada lado, transversal para cada sentido), com a excentricidade do trilho.
    /// </summary>
    private static void AplicarPonte(Frame2D m, ProjetoDeGalpao p, DadosDaPonte d, VigaDeRolamento viga,
        List<No> consolos, List<string> avisos)
    {
        // The crane needs both brackets; with fewer, no crane load is applied.
        if (consolos.Count < 2) return;
        var rodas = viga.Rodas;
        var a = p.EspacamentoRealM;
        var fatorDaReacao = PonteRolante.FatorDaReacao(a, d.DistanciaEntreRodasM, d.RodasPorCabeceira);
        var afastamento = d.AfastamentoDoTrilhoM;
        // The rail offset changes sign between sides so that the bracket moment always points
        // inward.
        double Excentricidade(int lado) => lado == 0 ? afastamento : -afastamento;
        var alturaAteOTrilho = viga.AlturaAteOTrilhoM;

        var pesoDaViga = m.Caso(TipoDeCarga.Permanente, "G (viga de rolamento)");
        var pv = viga.PesoPorMetroKn(d) * a;
        for (var i = 0; i < 2; i++)
            pesoDaViga.Nodal(consolos[i], 0, -pv, -Excentricidade(i) * pv);

        foreach (var ladoMaximo in new[] { 0, 1 })
            foreach (var sentido in new[] { 1, -1 })
            {
                var caso = m.Caso(TipoDeCarga.PonteRolante,
                    $"Ponte (roda máx. à {(ladoMaximo == 0 ? "esq." : "dir.")}, transversal para a {(sentido > 0 ? "direita" : "esquerda")})");
                for (var lado = 0; lado < 2; lado++)
                {
                    var vertical = (lado == ladoMaximo ? rodas.RodaMaximaComImpacto : rodas.RodaMinimaComImpacto) * fatorDaReacao;
                    var horizontal = sentido * rodas.RodaHorizontal * fatorDaReacao;
                    // The moment adds the vertical load times the rail offset and the lateral load
                    // times the height to the rail.
                    caso.Nodal(consolos[lado], horizontal, -vertical, -Excentricidade(lado) * vertical - alturaAteOTrilho * horizontal);
                }
            }

        avisos.Add($"Ponte rolante de {d.CapacidadeKn:0.#} kN: viga de rolamento {viga.Nome} biapoiada entre " +
                   $"pórticos, trilho a {afastamento:0.##} m do eixo do pilar, apoio a {d.CotaDoApoioM:0.##} m. Quatro posições " +
                   $"da ponte, uma por combinação (γ = {1.5:0.0#}, ψ₀ = {0.7:0.0#} para " +
                   "pilares que suportam viga de rolamento). A frenagem longitudinal vai ao contraventamento — conferida na análise espacial.");
    }

    /// <summary>
    /// Mezanino: as reações permanente e de sobrecarga das vigas do piso no consolo do pilar,
    /// com a excentricidade do apoio.
    /// </summary>
    private static void AplicarMezanino(Frame2D m, ProjetoDeGalpao p, DadosDoMezanino d, No consolo,
        List<string> avisos)
    {
        var (_, _, _, _, permanente, sobrecarga) = MezaninoDoGalpao.LajeEVigas(p, d);
        var excentricidade = MezaninoDoGalpao.Excentricidade(p.PilarHM);
        // The eccentricity changes sign with the mezzanine side, as it does for the crane.
        var e = d.IndiceDoLado == 0 ? excentricidade : -excentricidade;
        m.Caso(TipoDeCarga.Permanente, "G (mezanino)").Nodal(consolo, 0, -permanente, -e * permanente);
        var q = m.Caso(TipoDeCarga.SobrecargaDePiso, "Q (mezanino)");
        q.Coeficientes = d.Psi;
        q.Nodal(consolo, 0, -sobrecarga, -e * sobrecarga);
        avisos.Add($"Mezanino de {d.ProfundidadeM:0.##} m no lado {(d.IndiceDoLado == 0 ? "esquerdo" : "direito")}, piso a {d.CotaDoPisoM:0.##} m: cada pilar interno recebe {permanente:0.#} kN permanentes e {sobrecarga:0.#} kN de sobrecarga " +
                   $"({DadosDoMezanino.Nome(d.Uso)}, ψ₀ = {d.Psi.Psi0:0.0}) a {excentricidade:0.##} m do eixo.");
    }

    /// <summary>
    /// Puxado: um pilar de fora engastado na base, na largura do puxado a partir do pilar do
    /// galpão, e uma viga rotulada nas duas pontas entre o apoio no pilar do galpão e o topo
    /// do pilar de fora.
    /// </summary>
    private static (List<Barra> trechos, No baseDeFora) MontarPuxado(ProjetoDeGalpao p, DadosDoPuxado d, Frame2D m,
        No apoioNoPilar, Func<string, SteelProfile> perfilDo, Dictionary<string, List<Barra>> grupos)
    {
        // The lean-to extends outward: to negative x on the left, positive x on the right.
        var sinal = d.Lado == 0 ? -1 : 1;
        var xBase = apoioNoPilar.X + sinal * d.LarguraM;
        var hp = d.AlturaDoPilarDeForaM(p);
        var noBase = m.AcrescentarNo(xBase, 0, Apoio.Engaste, "Base do puxado");
        var noTopo = m.AcrescentarNo(xBase, hp, null, "Topo do puxado");
        var pilarDeFora = m.AcrescentarBarra(noBase, noTopo, perfilDo("Puxado — pilar"), PapelDaBarra.Pilar);
        pilarDeFora.Kx = 2; pilarDeFora.LxLivre = hp;               // engastado embaixo, livre em cima
        pilarDeFora.Ky = 2; pilarDeFora.LyLivre = hp; pilarDeFora.LbLivre = hp;
        var viga = m.AcrescentarBarra(apoioNoPilar, noTopo, perfilDo("Puxado — viga"), PapelDaBarra.Viga);
        viga.RotulaNoInicio = true; viga.RotulaNoFim = true;
        viga.LyLivre = viga.Comprimento; viga.LbLivre = viga.Comprimento; viga.CbUnitario = true;
        grupos["Puxado — viga"] = new List<Barra> { viga };
        grupos["Puxado — pilar"] = new List<Barra> { pilarDeFora };
        return ([viga, pilarDeFora], noBase);
    }

    /// <summary>
    /// Platibandas: sobre cada apoio das pontas o pilar continua acima, em balanço, até a altura
    /// da platibanda, com o perfil do pilar.
    /// </summary>
    private static List<Barra> Platibandas(ProjetoDeGalpao p, Frame2D m, List<No> noDe,
        IEnumerable<int> apoiosDasPontas, List<Barra> pilares, SteelProfile perfilDoPilar,
        LigacaoTesouraPilar ligacao, List<string> avisos)
    {
        var barras = new List<Barra>();
        if (p.Platibanda is not { } d) return barras;
        var cotaTopo = p.PeDireitoM + d.AlturaM;
        foreach (var apoio in apoiosDasPontas)
        {
            var topo = noDe[apoio];
            // A platibanda sai do nó mais alto dos pilares nesta linha.
            var noNoPilar = pilares.Where(b => Math.Abs(b.Fim.X - topo.X) < 1e-6).Select(b => b.Fim).MaxBy(n => n.Y) ?? topo;
            if (cotaTopo <= noNoPilar.Y + 0.05)
            {
                avisos.Add($"A platibanda ({d.AlturaM:0.##} m) não passa do pilar na linha x = {topo.X:0.##} m: " +
                           "nesta linha ela é só fechamento, sem trecho de pilar acima.");
                continue;
            }
            var extra = m.AcrescentarNo(topo.X, cotaTopo, null, "Platibanda");
            var trecho = m.AcrescentarBarra(noNoPilar, extra, perfilDoPilar, PapelDaBarra.Pilar);
            // When the parapet rises from a hinged support node, the column is made continuous
            // into the parapet and the hinges move to the truss bars at that node.
            if (ligacao == LigacaoTesouraPilar.Rotulada && ReferenceEquals(noNoPilar, topo))
            {
                var pilarAbaixo = pilares.FirstOrDefault(b => ReferenceEquals(b.Fim, topo));
                if (pilarAbaixo is not null) pilarAbaixo.RotulaNoFim = false;
                // O pilar segue contínuo: a rótula passa às barras da tesoura neste nó.
                foreach (var op in m.Barras)
                    if (op.Papel != PapelDaBarra.Pilar)
                    {
                        if (ReferenceEquals(op.Inicio, topo)) op.RotulaNoInicio = true;
                        if (ReferenceEquals(op.Fim, topo)) op.RotulaNoFim = true;
                    }
            }
            pilares.Add(trecho);
            barras.Add(trecho);
        }
        if (barras.Count > 0)
            avisos.Add($"Platibanda de {d.AlturaM:0.##} m nas duas laterais: o pilar continua acima do apoio da tesoura, em balanço, " +
                       $"com o fechamento ({d.PesoKnM2:0.##} kN/m²) e o vento com coeficiente de força {d.CoeficienteDeForca:0.##} " +
                       "(REFERÊNCIA a conferir na NBR 6123). A platibanda das empenas não é modelada.");
        return barras;
    }

    /// <summary>Cargas da platibanda: o peso do fechamento ao longo dos trechos e o vento
    /// lateral pelo coeficiente de força, no sentido do vento.</summary>
    private static void AplicarPlatibanda(Frame2D m, ProjetoDeGalpao p, DadosDaPlatibanda d,
        List<Barra> trechos, VentoDoGalpao vento)
    {
        var a = p.EspacamentoRealM;
        if (d.PesoKnM2 > 1e-9)
        {
            var g = m.Caso(TipoDeCarga.Permanente, "G (platibanda)");
            foreach (var b in trechos) g.Uniforme(b, -d.PesoKnM2 * a, ReferenciaDaCarga.GlobalNoComprimento, true);
        }
        foreach (var c in vento.Casos)
        {
            // Only winds blowing from the left or from the right load the parapet; the other
            // directions give sign 0.
            var sinal = c.Direcao switch { DirecaoDoVento.DaEsquerda => +1, DirecaoDoVento.DaDireita => -1, _ => 0 };
            if (sinal == 0) continue;           // só os ventos transversais
            var caso = m.Caso(c.Tipo, c.Nome);
            var w = sinal * d.CoeficienteDeForca * vento.Pressao * a;   // kN/m
            foreach (var b in trechos) caso.Uniforme(b, w, ReferenciaDaCarga.GlobalNoComprimento, false);
        }
    }

    private static void AplicarPuxado(Frame2D m, ProjetoDeGalpao p, DadosDoPuxado d, Barra viga,
        VentoDoGalpao vento, List<string> avisos)
    {
        // Cobertura e sobrecarga na viga, pela largura de influência do pórtico calculado.
        var a = p.EspacamentoRealM * FatorDaTerca(p);
        var qg = p.PesoDaCoberturaKnM2 + p.PaineisSolaresKnM2;
        m.Caso(TipoDeCarga.Permanente, "G (cobertura)").Uniforme(viga, -qg * a, ReferenciaDaCarga.GlobalNoComprimento, true);
        m.Caso(TipoDeCarga.Sobrecarga, "Q (sobrecarga)").Uniforme(viga, -p.SobrecargaKnM2 * a, ReferenciaDaCarga.GlobalProjetada, true);

        var dx = viga.Fim.X - viga.Inicio.X;
        var dy = viga.Fim.Y - viga.Inicio.Y;
        var comp = Math.Sqrt(dx * dx + dy * dy);
        var nx = -dy / comp;                   // normal ao eixo da barra
        var ny = dx / comp;
        // The normal is turned upward so that suction (a negative Cp, presumably) lifts the beam.
        if (ny < 0) { nx = -nx; ny = -ny; }    // sempre para cima

        // Sucção em todos os casos de vento, como cobertura isolada.
        foreach (var c in vento.Casos)
            CargaPerpendicular(m.Caso(c.Tipo, c.Nome), viga, d.CpSuccao * vento.Pressao * a, nx, ny);

        // Pressão num caso à parte.
        if (d.CpPressao > 1e-9)
            CargaPerpendicular(m.Caso(TipoDeCarga.Vento0, "Vento (puxado em pressão)"), viga, -d.CpPressao * vento.Pressao * a, nx, ny);

        avisos.Add($"Puxado de {d.LarguraM:0.##} m do lado {(d.Lado == 0 ? "esquerdo" : "direito")}, apoiado a {d.CotaEfetivaM(p):0.##} m no pilar do galpão: viga rotulada nas duas pontas e pilar de fora engastado " +
                   $"({d.AlturaDoPilarDeForaM(p):0.##} m). Vento como cobertura isolada (NBR 6123:2023, tabela 24, uniforme " +
                   $"equivalente), sucção {d.CpSuccao:0.##} e pressão {d.CpPressao:0.##}" +
                   (d.AvisoDoVento is { } aviso ? " — ATENÇÃO: " + aviso : "") +
                   ". A base do pilar de fora não entra no quadro de cargas na fundação nem nas ligações detalhadas.");
    }

    private static void Somar(Dictionary<int, double> d, int no, double f) =>
        d[no] = d.GetValueOrDefault(no) + f;

    /// <summary>Carga distribuída perpendicular ao eixo da barra: a componente da direção
    /// (nx, ny) sobre a normal da barra.</summary>
    private static void CargaPerpendicular(CasoDeCarga caso, Barra b, double w, double nx, double ny)
    {
        var dx = b.Fim.X - b.Inicio.X;
        var dy = b.Fim.Y - b.Inicio.Y;
        var comp = Math.Sqrt(dx * dx + dy * dy);
        if (comp < 1e-12) return;
        var tx = -dy / comp;
        var ty = dx / comp;
        // CargaPerpendicular projects the direction onto the bar normal. A bar of zero length
        // receives nothing.
        var wAlong = nx * tx + ny * ty;
        caso.Uniforme(b, w * wAlong, ReferenciaDaCarga.Local, true);
    }

    /// <summary>
    /// Modelo da terça: viga de até três vãos (contínua) ou de um vão, oito barras por vão, com
    /// peso próprio, telha e sobrecarga decompostos pela inclinação do telhado, e o vento pela
    /// pior sucção e pela pior pressão da cobertura.
    /// </summary>
    public static ModeloDaTerca MontarTerca(ProjetoDeGalpao p, SteelProfile perfil, VentoDoGalpao vento)
    {
        var m = new Frame2D();
        // A continuous purlin is modelled with at most three spans; more adds little to the
        // extreme moments.
        var nbaias = p.TercaContinua ? Math.Min(3, Math.Max(1, p.NumeroDeBaias)) : 1;
        var esp = p.EspacamentoRealM;
        var barras = new List<Barra>();
        // 8 trechos por vão; apoio móvel no fim de cada vão.
        var atual = m.AcrescentarNo(0, 0, Apoio.Fixo, "P1");
        for (var i = 0; i < nbaias; i++)
            for (var s = 1; s <= 8; s++)
            {
                var x = esp * i + esp * s / 8.0;
                var no = m.AcrescentarNo(x, 0, s == 8 ? Apoio.Movel : null, s == 8 ? $"P{i + 2}" : "");
                barras.Add(m.AcrescentarBarra(atual, no, perfil, PapelDaBarra.Terca));
                atual = no;
            }
        var bracos = p.LinhasDeCorrenteEfetivas;
        // Sag rods split each span; two rods over a 6 m span leave 2 m unbraced.
        var espUv = esp / (bracos + 1);
        foreach (var b in barras) { b.LyLivre = espUv; b.LbLivre = espUv; }

        // Largura da faixa de telhado da terça mais carregada.
        var inclinacao = MaiorFaixaDeTerca(p, vento);
        // A maior inclinação das faces de cobertura (ou a do projeto, se não há).
        var anguloCobertura = vento.Faces.Where(f => f.Tipo == TipoDeFace.Cobertura)
            .Select(f => f.InclinacaoGraus).DefaultIfEmpty(p.InclinacaoGraus).Max();
        var cos = Math.Cos(anguloCobertura * Math.PI / 180.0);
        var sin = Math.Sin(anguloCobertura * Math.PI / 180.0);
        var tg = new Dictionary<CasoDeCarga, double>();

        var pp = m.Caso(TipoDeCarga.PesoProprio, "PP");
        foreach (var b in barras) pp.Uniforme(b, -b.PesoPorMetro * cos, ReferenciaDaCarga.GlobalNoComprimento, true);
        tg[pp] = perfil.PesoPorMetro * sin;
        var pg = p.PesoDaCoberturaKnM2 + p.PaineisSolaresKnM2;
        var tt = m.Caso(TipoDeCarga.Permanente, "G (telha)");
        foreach (var b in barras) tt.Uniforme(b, -pg * inclinacao * cos, ReferenciaDaCarga.GlobalNoComprimento, true);
        tg[tt] = pg * inclinacao * sin;
        var tq = m.Caso(TipoDeCarga.Sobrecarga, "Q (sobrecarga)");
        // Live load on the projection counts cos twice: once for the projection and once for the
        // normal component.
        foreach (var b in barras)
            tq.Uniforme(b, -p.SobrecargaKnM2 * inclinacao * cos * cos, ReferenciaDaCarga.GlobalNoComprimento, true);
        tg[tq] = p.SobrecargaKnM2 * inclinacao * sin * cos;

        // Vento: a pior sucção e a pior pressão (Cpe − Cpi) entre todos os casos e faces de
        // cobertura, cada uma num caso.
        var succ = 0.0;
        var pres = 0.0;
        foreach (var c in vento.Casos)
            foreach (var f in vento.Faces.Where(f => f.Tipo == TipoDeFace.Cobertura))
            {
                var cpe = vento.Cpe(f, c) - c.Cpi;
                succ = Math.Min(succ, cpe);
                pres = Math.Max(pres, cpe);
            }
        if (succ < -1e-9)
        {
            var tv0 = m.Caso(TipoDeCarga.Vento0, "V (sucção)");
            foreach (var b in barras) tv0.Uniforme(b, -succ * vento.Pressao * inclinacao, ReferenciaDaCarga.GlobalNoComprimento, true);
            tg[tv0] = 0;
        }
        if (pres > 1e-9)
        {
            var tv90 = m.Caso(TipoDeCarga.Vento90, "V (pressão)");
            foreach (var b in barras) tv90.Uniforme(b, -pres * vento.Pressao * inclinacao, ReferenciaDaCarga.GlobalNoComprimento, true);
            tg[tv90] = 0;
        }

        return new ModeloDaTerca
        {
            Modelo = m,
            Barras = barras,
            Combinacoes = Nbr8681.Gerar(m.Casos, false),
            Tangencial = tg,
            VaoFraco = espUv,
            InclinacaoGraus = anguloCobertura,
            Influencia = inclinacao,
        };
    }

    /// <summary>Largura da faixa de telhado do nó mais carregado — a que a terça recebe.</summary>
    public static double MaiorFaixaDeTerca(ProjetoDeGalpao p, VentoDoGalpao vento)
    {
        var faixa = new Dictionary<int, double>();
        foreach (var t in vento.Trechos)
        {
            Somar(faixa, t.NoA, t.Comprimento * t.ParaA);
            Somar(faixa, t.NoB, t.Comprimento * t.ParaB);
        }
        // Without roof segments the purlin spacing is used as the strip width.
        return faixa.Count > 0 ? faixa.Values.Max() : p.EspacamentoDeTercasM;
    }

    /// <summary>Perfil inicial de um grupo: o candidato a um terço da lista, do mais leve ao
    /// mais pesado.</summary>
    private static SteelProfile PerfilDePartida(ProjetoDeGalpao p, string grupo,
        IReadOnlyDictionary<string, SteelProfile> jaEscolhidos)
    {
        var lista = Candidatos(p, grupo);
        if (lista.Count == 0)
            lista = ProfileCatalog.Candidatos(new FamiliaDePerfil[] { default }); // sem candidatos: o catálogo da primeira família
        // The start is at one third of the list, clamped to the last index; a list of three gives
        // index 1.
        return lista[Math.Min(lista.Count - 1, lista.Count / 3)];
    }

    /// <summary>Candidatos de um grupo — os perfis permitidos ou, sem lista, o catálogo dos
    /// tipos do grupo que atendem à espessura mínima; do mais leve ao mais pesado.</summary>
    public static IReadOnlyList<SteelProfile> Candidatos(ProjetoDeGalpao p, string grupo) =>
        (p.PerfisPermitidosDo(grupo) is { } lista
            ? lista.Select(ProfileCatalog.Buscar).OfType<SteelProfile>()
            : ProfileCatalog.DosTipos(p.TiposDo(grupo)).Where(c => ProfileCatalog.AtendeEspessuraMinima(c, ProjetoDeGalpao.GrupoPrincipal(grupo))))
        .DistinctBy(c => c.Nome).Select(c => c.FormadoAFrio ? c.ComAco(p.AcoDosPerfis) : c).OrderBy(c => c.MassaPorMetro)
        .ThenBy(c => c.Nome, StringComparer.Ordinal).ToList();

    /// <summary>Tipos de perfil do grupo: os dos perfis permitidos ou, sem lista, os do projeto.</summary>
    public static TiposDePerfil TiposDaLista(ProjetoDeGalpao p, string grupo) =>
        p.PerfisPermitidosDo(grupo) is { } lista
            ? lista.Select(ProfileCatalog.Buscar).OfType<SteelProfile>()
                .Aggregate(TiposDePerfil.Nenhum, (t, c) => t | c.Tipo)
            : p.TiposDo(grupo);

    /// <summary>Perfil da mísula: o da viga, soldado, com altura 50% maior.</summary>
    public static SteelProfile PerfilDaMisula(SteelProfile viga)
    {
        ISectionShape? sh = viga.I;
        if (sh is null) return viga;
        // Only shapes that have an I-section description get a haunch; any other profile is
        // returned unchanged.
        return SteelProfile.De(sh with { Nome = sh.Nome + " + mísula", D = sh.D * 1.5, Soldado = true }, viga.Aco);
    }

    /// <summary>O pilar pré-moldado do projeto como barra do modelo, com a inércia reduzida a 70%
    /// pela fissuração.</summary>
    internal static SteelProfile PilarDeConcretoComoBarra(ProjetoDeGalpao p) =>
        PilarDeConcretoComoBarra(p.PilarBM, p.PilarHM, p.ConcretoDoPilar, 0.7, "Pilar pré-moldado");

    /// <summary>Pilar de concreto retangular como barra do modelo: a seção homogeneizada no aço
    /// pela razão entre os módulos de elasticidade.</summary>
    internal static SteelProfile PilarDeConcretoComoBarra(double b, double h, ConcreteGrade concreto,
        double fatorDeFissuracao, string nome)
    {
        // Ecs / 200e6 assumes Ecs in kPa, the same unit as steel E = 200 GPa, so the ratio
        // converts the section into steel.
        var k = concreto.Ecs / 200e6;       // razão entre os módulos do concreto e do aço
        var areaEquivalente = b * h * k;
        var i = b * h * h * h / 12.0 * k * fatorDeFissuracao;
        var iy = h * b * b * b / 12.0 * k * fatorDeFissuracao;
        var sec = new SectionProperties
        {
            A = areaEquivalente, Ix = i, Iy = iy,
            // Seção retangular, simétrica nos dois eixos.
            WxSup = i / (h / 2.0), WxInf = i / (h / 2.0), WyDir = iy / (b / 2.0), WyEsq = iy / (b / 2.0),
            J = 0.2 * b * h * h * h * k, Cw = 0,
            Altura = h, Largura = b, Espessura = b, Ysup = h / 2.0, Yinf = h / 2.0, Xdir = b / 2.0, Xesq = b / 2.0, Aw = b * h,
        };
        return new SteelProfile
        {
            Nome = $"{nome} {b * 100:0}×{h * 100:0} cm",
            Familia = FamiliaDePerfil.ConcretoEquivalente,
            P = sec,
            Aco = SteelGrade.A572_50,
        };
    }

    /// <summary>O modelo do galpão: o pórtico, os grupos de barras, as cargas e as combinações.</summary>
    public sealed class ModeloDoGalpao
    {
        public required Frame2D Portico { get; init; }

        /// <summary>Os pilares do pórtico, um trecho por barra.</summary>
        public required IReadOnlyList<Barra> Pilares { get; init; }

        /// <summary>Grupos de barras por nome, para o dimensionamento e os relatórios.</summary>
        public required IReadOnlyDictionary<string, IReadOnlyList<Barra>> Grupos { get; init; }

        /// <summary>Nós das terças, da esquerda para a direita.</summary>
        public required IReadOnlyList<No> NosDeTerca { get; init; }

        public required IReadOnlyList<No> Apoios { get; init; }

        /// <summary>Bases dos pilares, na ordem dos apoios.</summary>
        public required IReadOnlyList<No> Bases { get; init; }

        public required IReadOnlyList<Combinacao> Combinacoes { get; init; }
        public string GrupoDe(Barra b) =>
            Grupos.FirstOrDefault(kv => kv.Value.Contains(b)).Key ?? "";

        /// <summary>Avisos do lançamento.</summary>
        public List<string> Avisos { get; } = new List<string>();

        /// <summary>Consolos da ponte rolante, um por lado; vazio sem ponte.</summary>
        public IReadOnlyList<No> Consolos { get; init; } = Array.Empty<No>();
        public required ProjetoDeGalpao Projeto { get; init; }
        public required TrussGeometry Geometria { get; init; }
        public required VentoDoGalpao Vento { get; init; }

        /// <summary>id da barra no quadro → índice da geometria da tesoura.</summary>
        public required IReadOnlyDictionary<int, int> BarraDaGeometria { get; init; }

        /// <summary>nó na posição de cada nó da geometria da tesoura (mesmos índices).</summary>
        public required IReadOnlyList<No> NoDaGeometria { get; init; }

        public VigaDeRolamento? VigaDeRolamento { get; init; }

        public No? ConsoloDoMezanino { get; init; }

        /// <summary>Platibandas — um trecho de pilar acima de cada apoio das pontas.</summary>
        public IReadOnlyList<Barra> Platibandas { get; init; } = Array.Empty<Barra>();

        /// <summary>Barras do puxado (viga e pilar de fora); vazio sem puxado.</summary>
        public IReadOnlyList<Barra> BarrasDoPuxado { get; init; } = Array.Empty<Barra>();

        public No? BaseDoPuxado { get; init; }

        /// <summary>Pilar que nasce na primeira base.</summary>
        public Barra PilarEsquerdo => Pilares.First(b => ReferenceEquals(b.Inicio, Bases[0]));

        /// <summary>Pilar que nasce na última base.</summary>
        public Barra PilarDireito => Pilares.First(b => ReferenceEquals(b.Inicio, Bases[^1]));

        /// <summary>
        /// As barras da tesoura: tudo que não é pilar nem puxado.
        /// </summary>
        public IEnumerable<Barra> Tesoura => Portico.Barras.Where(b =>
            b.Papel != PapelDaBarra.Pilar && !BarrasDoPuxado.Contains(b));

        /// <summary>Banzos superior e inferior e vigas da tesoura.</summary>
        public IReadOnlyList<Barra> Banzos => Tesoura
            .Where(b => b.Papel is PapelDaBarra.BanzoSuperior or PapelDaBarra.BanzoInferior or PapelDaBarra.Viga)
            .ToList();

        /// <summary>Montantes e diagonais da tesoura.</summary>
        public IReadOnlyList<Barra> Travas => Tesoura
            .Where(b => b.Papel is PapelDaBarra.Montante or PapelDaBarra.Diagonal).ToList();
    }

    /// <summary>Modelo da terça como viga, com seus casos e combinações.</summary>
    public sealed class ModeloDaTerca
    {
        public required Frame2D Modelo { get; init; }
        public required IReadOnlyList<Barra> Barras { get; init; }
        public required IReadOnlyList<Combinacao> Combinacoes { get; init; }

        /// <summary>
        /// Carga tangencial ao telhado (kN/m) de cada caso: a componente pelo seno da inclinação;
        /// nula nos casos de vento.
        /// </summary>
        public required IReadOnlyDictionary<CasoDeCarga, double> Tangencial { get; init; }

        /// <summary>Vão destravado da terça entre linhas de corrente, m.</summary>
        public required double VaoFraco { get; init; }

        /// <summary>Inclinação do telhado, em graus.</summary>
        public required double InclinacaoGraus { get; init; }

        /// <summary>Largura da faixa de telhado que carrega a terça, m.</summary>
        public required double Influencia { get; init; }
    }

}
