using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Loads;

namespace NordaVex.Structural.Building;

/// <summary>
/// Tudo o que o vento de um galpão precisa, já com os coeficientes prontos:
/// as faces que o vento pode varrer (duas paredes, as águas da cobertura e os
/// fechamentos), os casos de vento, os coeficientes de pressão de cada face em cada
/// caso (NBR 6123:1988, tabelas 4, 5 e 6 — reproduzidas no código e que
/// precisam de conferência contra a norma impressa), e a divisão da cobertura
/// em trechos de telha entre terças.
/// </summary>
public sealed class VentoDoGalpao
{
    /// <summary>
    /// O h/b da cobertura, guardado para o coeficiente por trecho da cobertura em arco.
    /// </summary>
    private double _alturaSobreLargura;

    /// <summary>
    /// A altura total do galpão: o pé-direito mais a altura da tesoura, ou a do
    /// pilar, a que for maior.
    /// </summary>
    public double AlturaTotalM { get; private init; }

    /// <summary>A altura do pilar.</summary>
    public double AlturaDasParedesM { get; private init; }

    /// <summary>As faces, na ordem em que aparecem nas tabelas.</summary>
    public required IReadOnlyList<FaceDoVento> Faces { get; init; }

    /// <summary>Os casos de vento, na ordem em que aparecem nas tabelas.</summary>
    public required IReadOnlyList<CasoDeVento> Casos { get; init; }

    /// <summary>Os trechos de telha e as terças de fechamento que eles assentam.</summary>
    public required IReadOnlyList<TrechoDeTelha> Trechos { get; init; }

    /// <summary>
    /// A pressão dinâmica já calculada, na altura total do galpão. Fica aqui para o
    /// relatório mostrar o mesmo número que entra na conta dos trechos e das terças.
    /// </summary>
    public required double Pressao { get; init; }

    /// <summary>
    /// Texto do programa, em português, para o relatório mostrar o que o consultor
    /// ainda tem de conferir.
    /// </summary>
    public required IReadOnlyList<string> Observacoes { get; init; }

    /// <summary>A chave do coeficiente de uma face em um caso — a que o projeto usa.</summary>
    public static string ChaveDe(CasoDeVento caso, FaceDoVento face) => caso.Chave + "|" + face.Chave;

    /// <summary>
    /// O coeficiente de uma face em um caso: o digitado, se houver, ou o padrão reproduzido
    /// da norma. É este o número que entra nos fechamentos, nas paredes e no relatório —
    /// um só lugar, então o que a tela mostra é o que fica gravado.
    /// </summary>
    public double Cpe(FaceDoVento face, CasoDeVento caso)
        => _editados.TryGetValue(ChaveDe(caso, face), out var v) ? v : CpePadrao(face, caso);

    /// <summary>O padrão da norma (direção da NBR 6123), para a tela mostrar junto do digitado.</summary>
    public double CpePadrao(FaceDoVento face, CasoDeVento caso)
        => _padrao.TryGetValue((face.Chave, caso.Chave), out var c) ? c : 0;

    public bool Editado(FaceDoVento face, CasoDeVento caso) => _editados.ContainsKey(ChaveDe(caso, face));

    /// <summary>
    /// O coeficiente de um trecho, no caso dele. Na cobertura em arco, com vento
    /// transversal e sem valor digitado, cada trecho toma o coeficiente da tabela 5
    /// pela sua inclinação local; nos demais casos vale o coeficiente da face.
    /// </summary>
    public double CpeDoTrecho(TrechoDeTelha trecho, CasoDeVento caso)
    {
        // A value typed for the face takes priority over the per-strip slope lookup, so an edited
        // arch face keeps one coefficient across all its strips.
        if (Editado(trecho.Face, caso))
            return Cpe(trecho.Face, caso);
        // Only the standard arch with transverse wind is looked up per strip; a hand-drawn truss,
        // any other form or longitudinal wind uses the face coefficient.
        if (_projeto.TesouraPersonalizada is not null
            || _projeto.Tesoura.Forma != FormaDaTesoura.Arco
            || caso.Direcao == DirecaoDoVento.Longitudinal)
            return Cpe(trecho.Face, caso);
        // Each strip uses its own local slope with the roof h/b, which Montar sets from the
        // largest span on twin sheds.
        var (barlavento, sotavento, _, _) =
            Nbr6123.CoeficientesDoTelhado(trecho.InclinacaoGraus, _alturaSobreLargura);
        var meio = MeioDoVao(_projeto, trecho.XMedio);
        // A strip exactly on the span axis counts as leeward for both wind directions, because
        // both comparisons are strict.
        var naFrente = caso.Direcao == DirecaoDoVento.DaEsquerda
            ? trecho.XMedio < meio
            : trecho.XMedio > meio;
        return naFrente ? barlavento : sotavento;
    }

    /// <summary>O eixo de simetria do vão que contém x; fora de todos, o do meio do galpão.</summary>
    internal static double MeioDoVao(ProjetoDeGalpao p, double x)
    {
        var inicio = 0.0;
        foreach (var v in p.VaosEfetivos)
        {
            // The 1e-9 tolerance makes an x that falls exactly on a span boundary belong to the
            // left span, so a point on a shared column takes that span's axis.
            if (x <= inicio + v + 1e-9) return inicio + v / 2;
            inicio += v;
        }
        // An x past the sum of all effective spans falls back to the middle of the whole shed
        // width.
        return p.LarguraM / 2;
    }

    public static VentoDoGalpao Montar(ProjetoDeGalpao p, TrussGeometry g)
    {
        // A altura total: pé-direito mais o ponto mais alto da tesoura, ou a do pilar.
        var alturaTotalM = Math.Max(p.PeDireitoM + (g.EhVazia ? 0 : Math.Max(0, g.MaxY)),
            p.AlturaDoPilarM);
        // h/b pela altura do pilar sobre a largura; no geminado, a do cobertura
        // sai pelo maior vão.
        var alturaDoPilarM = p.AlturaDoPilarM;
        // A zero or near-zero width gives h/b = 0 instead of dividing by zero.
        var hOverB = p.LarguraM > 1e-9 ? alturaDoPilarM / p.LarguraM : 0;
        // Only twin sheds take h/b from the largest span; a single shed reuses the whole-shed
        // ratio. For example, a 6 m column over a 20 m largest span gives 0.3.
        var hOverBMaiorVao = p.Geminado && p.MaiorVaoM > 1e-9 ? alturaDoPilarM / p.MaiorVaoM : hOverB;
        // A pressão dinâmica é a da altura total do galpão.
        var q = Nbr6123.PressaoDinamica(
            p.Vento with { AlturaDeReferencia = alturaTotalM });
        // Chains come from the geometry alone, so TrechosDeTelha rebuilds the same chains later
        // and its strips line up with these faces.
        var cadeias = CadeiasDeTelha(g);

        var faces = new List<FaceDoVento>
        {
            new() { Chave = "parede-esq", Nome = "Parede esquerda",
                Tipo = TipoDeFace.ParedeEsquerda, NormalX = -1 },
            new() { Chave = "parede-dir", Nome = "Parede direita",
                Tipo = TipoDeFace.ParedeDireita, NormalX = +1 }
        };
        // Single-slope is recognised only for these standard truss forms; any hand-drawn truss is
        // treated as two-slope.
        var umaAgua = p.TesouraPersonalizada is null && p.Aguas == 1
            && p.Tesoura.Forma is FormaDaTesoura.Triangular or FormaDaTesoura.Trapezoidal;
        var duasMetades = p.TesouraPersonalizada is null && p.Tesoura.Forma == FormaDaTesoura.Plana;
        var aguas = new List<(double XInicio, double XFim, bool SobeParaADireita, double Inclinacao,
                List<int> Barras)>();
        foreach (var cadeia in cadeias)
            aguas.AddRange(AguasDaCadeia(g, cadeia));
        // Da esquerda para a direita, pelo início de cada água.
        aguas.Sort((a, b) => a.XInicio.CompareTo(b.XInicio));
        // Uma água só, de uma água ou reta: divide-se no meio do galpão, cada metade
        // com o seu coeficiente.
        if ((umaAgua || duasMetades) && aguas.Count == 1)
        {
            var u = aguas[0];
            var meio = p.LarguraM / 2;
            // Bars are assigned by their midpoint X, so a bar crossing mid-width goes wholly to
            // one half.
            var eEsq = u.Barras.Where(b => MeioDaBarra(g, b) < meio).ToList();
            var eDir = u.Barras.Where(b => MeioDaBarra(g, b) >= meio).ToList();
            if (eEsq.Count > 0 && eDir.Count > 0)
                aguas = new List<(double, double, bool, double, List<int>)>
                {
                    (u.XInicio, meio, u.SobeParaADireita, u.Inclinacao, eEsq),
                    (meio, u.XFim, u.SobeParaADireita, u.Inclinacao, eDir)
                };
        }
        for (var i = 0; i < aguas.Count; i++)
        {
            var a = aguas[i];
            // The left and right suffixes are added only when there are exactly two roof faces.
            var sufixo = aguas.Count == 2 ? (i == 0 ? " (esquerda)" : " (direita)") : "";
            var nomeCobertura = (umaAgua || duasMetades) && aguas.Count == 2
                ? i == 0 ? "Cobertura — metade esquerda" : "Cobertura — metade direita"
                : $"Água {i + 1}{sufixo}";
            faces.Add(new FaceDoVento
            {
                Chave = $"cob-{i + 1}",
                Nome = nomeCobertura,
                Tipo = TipoDeFace.Cobertura,
                InclinacaoGraus = a.Inclinacao,
                XInicio = a.XInicio,
                XFim = a.XFim,
                SobeParaADireita = a.SobeParaADireita,
                Barras = a.Barras
            });
        }
        // Cada barra de envoltória que não é de telha vira uma face de fechamento,
        // voltada para o lado de fora.
        var n = 0;
        // Face keys fech-1, fech-2 and so on number the closures in bar order, so reordering the
        // bars renames them.
        foreach (var (b, i) in g.Barras.Select((b, i) => (b, i)))
        {
            if (!b.Envoltoria || BarraDeTelha(g, b)) continue;
            var a = g.Nos[b.A];
            var c = g.Nos[b.B];
            var xMeio = (a.X + c.X) / 2;
            // LadoDeFora returns only -1 or +1, so each closure faces either left or right.
            var ladoDeFora = LadoDeFora(g, i, xMeio);
            // No shed, os fechamentos são os vidros.
            var vidroDoShed = p.TesouraPersonalizada is null
                && p.Tesoura.Forma == FormaDaTesoura.Shed;
            n++;
            faces.Add(new FaceDoVento
            {
                Chave = $"fech-{n}",
                Nome = vidroDoShed ? $"Vidro {n}" : $"Fechamento {n} ({(ladoDeFora < 0 ? "à esquerda" : "à direita")})",
                Tipo = TipoDeFace.Fechamento,
                XInicio = Math.Min(a.X, c.X), XFim = Math.Max(a.X, c.X),
                NormalX = ladoDeFora,
                Barras = [i]
            });
        }
        var (cpi0, cpiLimite) = Nbr6123.CoeficientesInternos(
            p.Vento.Permeabilidade);
        // A symmetric truss gives the same result for wind from the right as from the left, so
        // that case is left out.
        var simetrica = g.EhSimetrica(0.001);
        var casos = new List<CasoDeVento>();
        // Com o portão aberto, cada sentido traz uma pressão interna diferente
        // (NBR 6123:1988, §9.2.2.2).
        if (Nbr6123.CpiComPortao(p.Vento, alturaDoPilarM, p.LarguraM, p.ComprimentoM) is
            ({ } cpiBarlavento, { } cpiSotavento))
        {
            // Distinct keeps equal coefficients from creating duplicate cases, whose keys would
            // clash in the dictionaries.
            foreach (var cpi in cpiBarlavento.Distinct())
            {
                casos.Add(new CasoDeVento(DirecaoDoVento.DaEsquerda, cpi));
                if (!simetrica) casos.Add(new CasoDeVento(DirecaoDoVento.DaDireita, cpi));
            }
            foreach (var cpi in cpiSotavento.Distinct())
                casos.Add(new CasoDeVento(DirecaoDoVento.Longitudinal, cpi));
        }
        else
        {
            // Without a door, every direction is run with both internal coefficients, giving up to
            // six cases.
            foreach (var cpi in new[] { cpi0, cpiLimite })
            {
                casos.Add(new CasoDeVento(DirecaoDoVento.DaEsquerda, cpi));
                if (!simetrica) casos.Add(new CasoDeVento(DirecaoDoVento.DaDireita, cpi));
                casos.Add(new CasoDeVento(DirecaoDoVento.Longitudinal, cpi));
            }
        }

        var v = new VentoDoGalpao
        {
            Faces = faces,
            Casos = casos,
            Trechos = TrechosDeTelha(g, faces),
            Pressao = q,
            Observacoes = ObservacoesDo(p, simetrica),
            AlturaTotalM = alturaTotalM,
            AlturaDasParedesM = alturaDoPilarM
        };
        // O que o consultor digitou a mão vale onde houver; o padrão da norma, onde não houver.
        v._projeto = p;
        // The edits are kept by reference, so Cpe reads whatever the project dictionary holds when
        // it is called.
        v._editados = p.CpeEditados;
        // O h/b da cobertura é o do maior vão; as paredes usam o do galpão (hOverB).
        v._alturaSobreLargura = hOverBMaiorVao;
        // Every face and case pair is filled here, so CpePadrao returns 0 only for pairs that were
        // never built.
        foreach (var face in faces)
            foreach (var caso in casos)
                v._padrao[(face.Chave, caso.Chave)]
                    = Padrao(p, faces, face, caso, umaAgua, hOverB, hOverBMaiorVao);
        return v;
    }

    /// <summary>O X do meio de uma barra.</summary>
    private static double MeioDaBarra(TrussGeometry g, int b)
        => (g.Nos[g.Barras[b].A].X + g.Nos[g.Barras[b].B].X) / 2;

    /// <summary>
    /// O coeficiente padrão de uma face em um caso: paredes pela tabela 4,
    /// fechamentos pela regra do programa e cobertura pelas tabelas 5 e 6.
    /// </summary>
    private static double Padrao(ProjetoDeGalpao p, IReadOnlyList<FaceDoVento> faces, FaceDoVento face,
        CasoDeVento caso, bool umaAgua, double hb, double hbDaCobertura)
    {
        // The first argument is hb times the width, which is the column height itself.
        var a1 = hb * p.LarguraM;
        var (to, tb, _) = Nbr6123.CoeficientesDasParedes(a1, p.LarguraM, p.ComprimentoM, true);
        // Only the third value of the non-transverse call is used, as the coefficient for
        // longitudinal wind.
        var to2 = Nbr6123.CoeficientesDasParedes(a1, p.LarguraM, p.ComprimentoM, false).Item3;
        var frontal = caso.Direcao == DirecaoDoVento.Longitudinal;
        var daEsquerda = caso.Direcao == DirecaoDoVento.DaEsquerda;
        switch (face.Tipo)
        {
            case TipoDeFace.ParedeEsquerda or TipoDeFace.ParedeDireita:
                if (frontal) return to2;
                // A parede do lado de onde vem o vento é a de barlavento; a outra, a de sotavento.
                bool aBarlavento = face.Tipo == TipoDeFace.ParedeEsquerda ? daEsquerda : !daEsquerda;
                return aBarlavento ? to : tb;
            case TipoDeFace.Fechamento:
                if (frontal) return to2;
                var sentidoDoVento = daEsquerda ? +1.0 : -1.0;
                // A closure facing along the wind, or with a zero normal, is leeward at -0.5.
                if (face.NormalX * sentidoDoVento >= 0) return -0.5; // a sotavento
                // Dos fechamentos voltados para o vento, só o mais exposto leva o
                // coeficiente de barlavento; os demais ficam a -0,3.
                var folhas = faces.Where(f => f.Tipo == TipoDeFace.Fechamento
                    && f.NormalX * sentidoDoVento < 0).ToList();
                // The exposed one is the closure furthest upwind: the smallest mid X for wind from
                // the left, the largest for wind from the right.
                var maisExposta = daEsquerda ? folhas.MinBy(f => f.XMedio) : folhas.MaxBy(f => f.XMedio);
                // The match is by reference, so it only works when this face instance is the same
                // one held in the faces list.
                return ReferenceEquals(maisExposta, face) ? to : -0.3;
        }
        // Cobertura.
        var (tgTel, tbTel, tgTel2, _) = Nbr6123.CoeficientesDoTelhado(face.InclinacaoGraus, hbDaCobertura);
        if (frontal) return tgTel2;
        if (umaAgua)
        {
            // Uma água: tabela 6, com o sentido do vento em relação à falda.
            var inversa = !daEsquerda;
            var (barlCpe, soCpe) = Nbr6123.CoeficientesDeUmaAgua(face.InclinacaoGraus, inversa);
            var meio = MeioDoVao(p, face.XMedio);
            // Here a face whose midpoint sits on the axis counts as windward for wind from the
            // right, unlike the strict comparison used for two slopes.
            var naFalda = daEsquerda ? face.XMedio < meio : face.XMedio >= meio;
            return naFalda ? barlCpe : soCpe;
        }
        // Shed: a primeira água de frente para o vento é a de barlavento; as outras, na esteira.
        if (p.TesouraPersonalizada is null && p.Tesoura.Forma == FormaDaTesoura.Shed)
        {
            // With wind from the right, every shed slope takes the leeward coefficient.
            if (!daEsquerda) return tbTel;
            // With wind from the left, only the leftmost roof face is windward.
            return faces.Where(f => f.Tipo == TipoDeFace.Cobertura).MinBy(f => f.XInicio) == face
                ? tgTel : tbTel;
        }
        // Duas águas: a metade do vão do lado de onde vem o vento é a de barlavento.
        var meioDoVao = MeioDoVao(p, face.XMedio);
        var naFrente = daEsquerda ? face.XMedio < meioDoVao : face.XMedio > meioDoVao;
        return naFrente ? tgTel : tbTel;
    }

    /// <summary>O que a tela mostra como observação do vento de um galpão.</summary>
    private static List<string> ObservacoesDo(ProjetoDeGalpao p, bool simetrica)
    {
        var obs = new List<string>
        {
            "Paredes: tabela 4; duas águas: tabela 5; uma água: tabela 6 da NBR 6123:1988. Os valores estão reproduzidos no programa e precisam ser conferidos contra a norma impressa.",
            "Vento longitudinal: a zona de barlavento da cobertura (EG) e a sucção lateral das paredes valem para todos os pórticos — é o pórtico perto da empena, e fica a favor da segurança nos internos."
        };
        if (p.Geminado)
        {
            obs.Add($"Galpão geminado ({p.Vaos.Count} vãos): cada vão recebe os coeficientes da cobertura como um galpão " +
                    "de duas águas isolado (tabela 5, com o h/b do maior vão), por analogia — a NBR 6123 tem valores próprios para coberturas múltiplas, que o programa não reproduz. Fica do lado da segurança nos vãos de dentro (que, na realidade, ficam na esteira do primeiro); confira e, se preciso, digite os coeficientes por face.");
        }
        if (p.TesouraPersonalizada is not null)
            obs.Add("Tesoura desenhada à mão: os coeficientes da cobertura são os da tabela 5 aplicados a cada água, por analogia. Confira e, se preciso, digite os valores.");
        else if (p.Tesoura.Forma == FormaDaTesoura.Arco)
            obs.Add("Cobertura em arco: cada trecho recebe o coeficiente da tabela 5 pela inclinação local — aproximação. A NBR 6123:1988 tem valores próprios para coberturas curvas; confira e, se preciso, digite os valores por face.");
        else if (p.Tesoura.Forma == FormaDaTesoura.Shed)
            obs.Add("Shed: coeficientes por analogia (a primeira água de frente para o vento como barlavento, as outras na esteira; o vidro mais exposto como parede). A NBR 6123:1988 tem tabela própria para telhados múltiplos; confira e, se preciso, digite.");
        else if (p.Tesoura.Forma == FormaDaTesoura.Lanternim)
            obs.Add("Lanternim: a cobertura dele recebe o coeficiente da água do mesmo lado, e a lateral voltada para o vento é tratada como parede. Aproximação — confira.");
        if (!simetrica)
            obs.Add("A tesoura não é simétrica: o vento da direita (180°) foi calculado à parte.");
        return obs;
    }

    /// <summary>Barra de telha: barra de envoltória da cobertura que não é vertical.</summary>
    public static bool BarraDeTelha(TrussGeometry g, TrussBar b)
        => b.Envoltoria && b.Especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.Montante or EspecieDeBarra.Viga
            && Math.Abs(g.Nos[b.A].X - g.Nos[b.B].X) > 1e-6;

    /// <summary>
    /// Barras de telha agrupadas em cadeias contínuas, cada uma orientada da
    /// esquerda para a direita.
    /// </summary>
    internal static List<List<int>> CadeiasDeTelha(TrussGeometry g)
    {
        var candidatas = Enumerable.Range(0, g.Barras.Count).Where(i => BarraDeTelha(g, g.Barras[i])).ToList();
        var porNo = new Dictionary<int, List<int>>();
        foreach (var i in candidatas)
            foreach (var n in new[] { g.Barras[i].A, g.Barras[i].B })
                (porNo.TryGetValue(n, out var lista) ? lista : porNo[n] = []).Add(i);

        var usadas = new HashSet<int>();
        var cadeias = new List<List<int>>();
        // End and branch nodes are tried first, so open chains start at an end; then all nodes are
        // tried so closed loops still get walked.
        foreach (var inicio in porNo.Where(kv => kv.Value.Count != 2).Select(kv => kv.Key)
                     .OrderBy(n => g.Nos[n].X).Concat(porNo.Keys.OrderBy(n => g.Nos[n].X)))
        {
            foreach (var barra in porNo[inicio])
            {
                if (usadas.Contains(barra)) continue;
                var cadeia = new List<int>();
                var noAtras = inicio;
                var atual = barra;
                for (;;)
                {
                    usadas.Add(atual);
                    cadeia.Add(atual);
                    var noFrente = g.Barras[atual].A == noAtras ? g.Barras[atual].B : g.Barras[atual].A;
                    // A node shared by anything other than exactly two tile bars stops the chain,
                    // so a ridge with a branch splits into separate chains.
                    if (porNo[noFrente].Count != 2) break; // ponta ou bifurcação
                    var proxima = porNo[noFrente].First(x => x != atual);
                    // This stops a closed loop from walking around forever.
                    if (usadas.Contains(proxima)) break;
                    noAtras = noFrente;
                    atual = proxima;
                }

                // Da esquerda para a direita.
                if (g.Nos[NoInicial(g, cadeia)].X > g.Nos[NoFinal(g, cadeia)].X) cadeia.Reverse();
                cadeias.Add(cadeia);
            }
        }

        return cadeias;
    }

    /// <summary>Os nós da cadeia na ordem do percurso (n+1 nós para n barras, do sentido certo).</summary>
    internal static List<int> NosDaCadeia(TrussGeometry g, List<int> cadeia)
    {
        var nos = new List<int>();
        if (cadeia.Count == 0) return nos;
        var primeira = g.Barras[cadeia[0]];
        // With a single bar, the left node is the start; with more bars, the start is the end of
        // the first bar that the second bar does not touch.
        var comeco = cadeia.Count == 1
            ? (g.Nos[primeira.A].X <= g.Nos[primeira.B].X ? primeira.A : primeira.B)
            : (g.Barras[cadeia[1]].Toca(primeira.A) ? primeira.B : primeira.A);
        nos.Add(comeco);
        foreach (var i in cadeia)
        {
            var b = g.Barras[i];
            comeco = b.A == comeco ? b.B : b.A;
            nos.Add(comeco);
        }

        return nos;
    }

    private static int NoInicial(TrussGeometry g, List<int> cadeia) => NosDaCadeia(g, cadeia)[0];

    private static int NoFinal(TrussGeometry g, List<int> cadeia)
    {
        var nos = NosDaCadeia(g, cadeia);
        return nos[^1];
    }

    /// <summary>
    /// Divide uma cadeia de telha em águas: uma nova água começa onde o sentido da
    /// inclinação se inverte.
    /// </summary>
    private static List<(double XInicio, double XFim, bool SobeParaADireita, double Inclinacao, List<int> Barras)>
        AguasDaCadeia(TrussGeometry g, List<int> cadeia)
    {
        var aguas = new List<(double, double, bool, double, List<int>)>();
        var nos = NosDaCadeia(g, cadeia);
        var ini = 0;
        int? sentidoAnterior = null;
        for (var i = 0; i < cadeia.Count; i++)
        {
            var a = g.Nos[nos[i]];
            var b = g.Nos[nos[i + 1]];
            var dy = b.Y - a.Y;
            var dx = b.X - a.X;
            // Abaixo de meio grau a barra conta como plana e não muda o sentido.
            var sentido = Math.Abs(dy) < Math.Abs(dx) * Math.Tan(0.5 * Math.PI / 180)
                ? 0
                : Math.Sign(dy * Math.Sign(dx));
            // A split happens only between two non-flat bars with opposite senses. For example,
            // the senses +1, 0, -1 split before the -1 bar.
            if (sentido != 0 && sentidoAnterior is { } s
                && s != 0 && sentido != s)
            {
                Agua(i);
                ini = i;
            }

            if (sentido != 0) sentidoAnterior = sentido;
        }

        Agua(cadeia.Count);
        return aguas;

        void Agua(int fim)
        {
            if (fim <= ini)
                return;
            var barras = cadeia.Skip(ini).Take(fim - ini).ToList();
            var inicial = g.Nos[nos[ini]];
            var final = g.Nos[nos[fim]];
            var dx = final.X - inicial.X;
            var dy = final.Y - inicial.Y;
            // A inclinação é a do trecho: o horizontal das barras sobre o comprimento
            // delas, assim uma água em curva dá a inclinação média.
            var comprimentoReal = barras.Sum(i => g.Comprimento(g.Barras[i]));
            var horizontal = barras.Sum(i => Math.Abs(g.Nos[g.Barras[i].B].X - g.Nos[g.Barras[i].A].X));
            // The angle is acos of the horizontal length over the true length. For example, 8 m
            // horizontal over 10 m gives about 36.9°.
            var inclinacao = comprimentoReal > 1e-9
                ? Math.Acos(Math.Clamp(horizontal / comprimentoReal, 0, 1)) * 180 / Math.PI
                : 0;
            // It rises to the right when dx and dy share a sign; a flat slope gives false.
            aguas.Add((Math.Min(inicial.X, final.X), Math.Max(inicial.X, final.X), dx * dy > 0,
                inclinacao, barras));
        }
    }

    /// <summary>
    /// O lado para onde um fechamento olha: o lado em que o telhado das outras
    /// barras de telha, logo ao lado dele, é mais baixo (-1 esquerda, +1 direita).
    /// </summary>
    private static double LadoDeFora(TrussGeometry g, int barra, double x)
    {
        double AlturaDoTelhadoEm(double xx)
        {
            var melhor = double.NegativeInfinity;
            for (var i = 0; i < g.Barras.Count; i++)
            {
                if (i == barra || !BarraDeTelha(g, g.Barras[i])) continue;
                var a = g.Nos[g.Barras[i].A];
                var b = g.Nos[g.Barras[i].B];
                var xMin = Math.Min(a.X, b.X);
                var xMax = Math.Max(a.X, b.X);
                // Vertical bars are skipped because the interpolation would divide by zero.
                if (xx < xMin || xx > xMax || xMax - xMin < 1e-9) continue;
                var y = a.Y + (b.Y - a.Y) * (xx - a.X) / (b.X - a.X);
                melhor = Math.Max(melhor, y);
            }

            return melhor;
        }

        // The roof height is sampled 5 cm to each side of the closure's midpoint.
        var esquerda = AlturaDoTelhadoEm(x - 0.05);
        var direita = AlturaDoTelhadoEm(x + 0.05);
        // With no roof on the left, the closure faces left; with no roof on either side, it also
        // gets -1.
        if (double.IsNegativeInfinity(esquerda)) return -1;
        if (double.IsNegativeInfinity(direita)) return +1;
        // When the heights are equal, the closure faces left.
        return direita < esquerda ? +1 : -1;
    }

    /// <summary>
    /// Cada barra de telha vira um trecho, com a parte da carga que vai a cada uma
    /// das terças que delimitam o bloco em que ela está. A face sai da água que
    /// contém a barra.
    /// </summary>
    internal static List<TrechoDeTelha> TrechosDeTelha(TrussGeometry g, IReadOnlyList<FaceDoVento> faces)
    {
        FaceDoVento FaceDaBarra(int b)
            => faces.FirstOrDefault(f => f.Tipo == TipoDeFace.Cobertura && f.Barras.Contains(b))
               ?? faces.First(f => f.Tipo == TipoDeFace.Cobertura);

        var noDeTerca = new HashSet<int>(g.Tercas);
        var trechos = new List<TrechoDeTelha>();
        foreach (var cadeia in CadeiasDeTelha(g))
        {
            var nos = NosDaCadeia(g, cadeia);
            // Divide a cadeia de telha nos nós com terça; sem nenhuma, nas pontas.
            var divisoes = new List<int>();
            for (var i = 0; i < nos.Count; i++)
                if (noDeTerca.Contains(nos[i])) divisoes.Add(i);
            if (divisoes.Count == 0)
            {
                // With no purlin nodes, the whole chain is one bay between its two ends.
                divisoes.Add(0);
                divisoes.Add(nos.Count - 1);
            }

            // Os balanços antes da primeira e depois da última terça vão inteiros para ela.
            var partes = new List<(int IIni, int IFim, double InicioInteiro, double FimInteiro)>();
            // In the overhang before the first purlin, the start weight is 0 and the end weight is
            // 1, so all the load goes to that purlin.
            if (divisoes[0] > 0)
                partes.Add((0, divisoes[0], 0, 1));
            for (var k = 0; k < divisoes.Count - 1; k++)
                partes.Add((divisoes[k], divisoes[k + 1], 0.5, 0.5));

            if (divisoes[^1] < nos.Count - 1)
                partes.Add((divisoes[^1], nos.Count - 1, 1, 0));

            foreach (var (iIni, iFim, inicioInteiro, fimInteiro) in partes)
            {
                var nBarras = iFim - iIni;
                if (nBarras <= 0) continue;
                // Comprimento ao longo da telha.
                var corda = 0.0;
                for (var k = iIni; k < iFim; k++) corda += g.Comprimento(g.Barras[cadeia[k]]);
                if (corda < 1e-9) continue;
                for (var k = iIni; k < iFim; k++)
                {
                    var a = g.Nos[nos[k]];
                    var b = g.Nos[nos[k + 1]];
                    var comprimento = a.DistanceTo(b);
                    if (comprimento < 1e-9) continue; // nós coincidentes não assentam telha
                    var dx = b.X - a.X;
                    var dy = b.Y - a.Y;
                    var sentido = dx >= 0 ? 1.0 : -1.0;
                    // The left-hand normal of the left-to-right direction always points up,
                    // whichever way the bar was walked.
                    var normal = new Point2(-dy * sentido / comprimento, dx * sentido / comprimento);
                    // Posição pela corda, não pelo X: é ela que reparte a carga entre as terças.
                    var corda0 = 0.0;
                    for (var t = iIni; t < k; t++) corda0 += g.Comprimento(g.Barras[cadeia[t]]);
                    var posCorda = (corda0 + comprimento / 2) / corda;
                    // In an inner bay, the start purlin takes 1 - pos and the end purlin takes
                    // pos. For example, a strip centred at 0.25 of a 4 m bay gives 0.75 and 0.25.
                    var peso = inicioInteiro + fimInteiro > 0
                        ? inicioInteiro > 0 && fimInteiro > 0 ? 1 - posCorda : inicioInteiro
                        : 0;
                    var cpi = inicioInteiro > 0 && fimInteiro > 0 ? posCorda : fimInteiro;
                    trechos.Add(new TrechoDeTelha(
                        nos[iIni], nos[iFim], peso, cpi, comprimento, Math.Abs(dx), normal,
                        Math.Atan2(Math.Abs(dy), Math.Abs(dx)) * 180 / Math.PI,
                        (a.X + b.X) / 2, FaceDaBarra(cadeia[k])));
                }
            }
        }

        return trechos;
    }

    // As chaves são (chave da face, chave do caso).
    private readonly Dictionary<(string, string), double> _padrao = new();
    private IReadOnlyDictionary<string, double> _editados = new Dictionary<string, double>();
    private ProjetoDeGalpao _projeto = new();
}
