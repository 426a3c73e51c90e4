/*
 * Builds a three-dimensional model of a shed from an already computed plane frame. The plane nodes
 * and bars are copied into one frame per line along Y, with plane X and Y becoming 3D X and Z.
 * Purlins, knee braces, eave struts, gable columns, tension-only bracing crosses and optional roof
 * diagonals are then added between consecutive frames. Montar works in a fixed order because later
 * steps look up frame nodes through the plane index map and read the purlin and knee-brace
 * dictionaries filled earlier, and the out-of-plane restraint pass needs every bar in place.
 * Montarcargas then copies each plane load case with per-frame fractions, and VentoNasEmpenas adds
 * longitudinal wind on the two end frames.
 */
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// O galpão inteiro, em 3D: pórticos iguais repetidos, terças transversais, travamentos e cargas
/// com a área de influência de cada pórtico.
/// </summary>
public static class GalpaoEspacial
{
    /// <summary>
    /// These names become each bar's Grupo and the keys of the case-insensitive group dictionary;
    /// GrupoDaTelha is also compared by plain equality in Montarcargas to keep the diaphragm
    /// diagonals out of self-weight.
    /// </summary>
    public const string GrupoDasTercas = "Terças";
    public const string GrupoDaTelha = "Telha (diafragma)";
    public const string GrupoDoContraventamentoDaCobertura = "Contraventamento da cobertura";
    public const string GrupoDoContraventamentoDasParedes = "Contraventamento das paredes";
    public const string GrupoDasEscoras = "Escoras de beiral";
    public const string GrupoDasMaosFrancesas = "Mãos-francesas";
    public const string GrupoDosPilaresDeEmpena = "Pilares de empena";

    /// <summary>Perfil equivalente da telha como diafragma: só área, rigidez à flexão desprezível.</summary>
    internal static SteelProfile PerfilDaTelha(double area) => new()
    {
        Nome = "Telha (diafragma equivalente)",
        Familia = FamiliaDePerfil.BarraRedonda,
        Aco = SteelGrade.A36,
        P = new SectionProperties
        {
            A = area,
            Ix = 1e-12,
            Iy = 1e-12,
            J = 1e-12,
            Cw = 0,
            WxSup = 1e-9,
            WxInf = 1e-9,
            WyDir = 1e-9,
            WyEsq = 1e-9,
            Zx = 1e-9,
            Zy = 1e-9,
            Altura = 0.001,
            Largura = 0.001,
            Espessura = 0.001,
            Ysup = 0.0005,
            Yinf = 0.0005,
            Xdir = 0.0005,
            Xesq = 0.0005,
        },
    };

    /// <summary>Gera o modelo tridimensional do galpão a partir do cálculo plano.</summary>
    public static ModeloEspacial Montar(GalpaoCalculado c, OpcoesDoGalpaoEspacial? opcoes = null)
    {
        // Short aliases: p is the project data and m2 the plane model, whose frame is plano. g is
        // the truss geometry, whose node indices are separate and reach plane nodes through
        // m2.NoDaGeometria.
        var p = c.Projeto;
        var m2 = c.Modelo;
        var plano = m2.Portico;
        var g = m2.Geometria;
        // At least two frames are always built, so there is always at least one bay; a
        // NumeroDePorticos of 0 or 1 still gives two frames.
        var n = Math.Max(2, p.NumeroDePorticos);
        var espacamento = p.EspacamentoRealM;
        // Warnings from every step, including the load methods, collect here and are copied to the
        // result at the end.
        var avisos = new List<string>();

        var modelo = new Frame3D();
        var opts = opcoes ?? new OpcoesDoGalpaoEspacial();
        // Maps a plane node Id to its position in plano.Nos. Every frame copies plano.Nos in the
        // same order, so nos[frame][indiceDoNo[id]] is that node's copy in any frame.
        var indiceDoNo = new Dictionary<int, int>();
        for (var i = 0; i < plano.Nos.Count; i++)
            indiceDoNo[plano.Nos[i].Id] = i;
        var banzoInferior = NosDoBanzoInferiorTravados(p, g, m2);
        // Knee braces are keyed by braced bottom-chord node and point to the purlin node directly
        // above it (within 0.02 m in X and more than 0.05 m higher); chord nodes without such a
        // purlin stay out and are restrained later instead.
        var maoFrancesa = new Dictionary<int, int>();
        foreach (var bi in banzoInferior)
        {
            bool Fora(int t) => Math.Abs(g.Nos[t].X - g.Nos[bi].X) < 0.02
                && g.Nos[t].Y > g.Nos[bi].Y + 0.05;
            // DefaultIfEmpty(-1) makes -1 mean no match; when several single purlin nodes qualify,
            // the first in g.Tercas order is taken.
            var encosto = g.Tercas.Distinct().Where(Fora).DefaultIfEmpty(-1).First();
            // Fallback for purlin positions made of several nodes: a group qualifies when its
            // average X is within 0.02 m of the chord node, and its first node higher than the
            // chord is used.
            if (encosto < 0)
                encosto = GalpaoEstrutural.PosicoesDeTerca(g)
                    .Where(grupo => grupo.Count > 1
                        && Math.Abs(grupo.Average(t => g.Nos[t].X) - g.Nos[bi].X) < 0.02)
                    .SelectMany(grupo => grupo.Where(t => g.Nos[t].Y > g.Nos[bi].Y + 0.05).Take(1))
                    .DefaultIfEmpty(-1).First();
            if (encosto >= 0)
                maoFrancesa[bi] = encosto;
        }

        var nos = new List<IReadOnlyList<No3D>>(n);
        for (var p_ = 0; p_ < n; p_++)
        {
            // Frame p_ sits at y = p_ × spacing, e.g. 0, 6 and 12 m for a 6 m spacing; a plane
            // point (X, Y) becomes (X, y, Y).
            var y = p_ * espacamento;
            var naLinha = new List<No3D>(plano.Nos.Count);
            foreach (var no in plano.Nos)
            {
                var ponto = modelo.AcrescentarNo(no.X, y, no.Y, null, no.Rotulo);
                // Only plane nodes with some restraint become 3D supports. The plane X and Y flags
                // fill the first and third arguments, Rz fills the fourth and fifth, and the
                // second and sixth are true.
                if (no.Apoio.AlgumTravado)
                    ponto.Apoio = new Apoio3D(no.Apoio.X, true, no.Apoio.Y, no.Apoio.Rz, no.Apoio.Rz, true);
                naLinha.Add(ponto);
            }
            // Banzo inferior travado sem mão-francesa: fica travado fora do plano no modelo.
            foreach (var t in banzoInferior.Where(t => !maoFrancesa.ContainsKey(t)))
            {
                // Geometry index t goes to the plane node through NoDaGeometria, then to this
                // frame's copy through indiceDoNo; the with-expression builds a support value with
                // only Uy changed, which is stored back.
                var nt = naLinha[indiceDoNo[m2.NoDaGeometria[t].Id]];
                var ap = nt.Apoio;
                ap = ap with { Uy = true };
                nt.Apoio = ap;
            }
            nos.Add(naLinha);
        }
        if (maoFrancesa.Count > 0)
            avisos.Add($"Mãos-francesas: {maoFrancesa.Count} por tesoura, do banzo inferior às terças "
                + "(as mesmas que o comprimento de flambagem do plano usa), para os dois lados de cada pórtico.");
        // These are the chord nodes that received Uy above, e.g. 5 braced chord nodes with 3 knee
        // braces leave 2.
        var livres = banzoInferior.Count - maoFrancesa.Count;
        if (livres > 0)
            avisos.Add($"O banzo inferior é tratado como travado fora do plano em {livres} ponto(s) de cada tesoura "
                + "sem terça logo acima — esse travamento precisa existir na obra.");

        // Agrupar stamps the group name on the bar, which Montarcargas later reads, and appends
        // the bar to that group's list, creating the list on first use.
        var grupos = new Dictionary<string, List<Barra3D>>(StringComparer.OrdinalIgnoreCase);
        void Agrupar(string grupo, Barra3D bb) { bb.Grupo = grupo; if (!grupos.TryGetValue(grupo, out var l)) grupos[grupo] = l = []; l.Add(bb); }
        // Links each frame bar back to the plane bar it was copied from; exposed as BarraDoPlano.
        var porPlano = new Dictionary<Barra3D, Barra>();

        var barrasDosPorticos = new List<IReadOnlyList<Barra3D>>(n);
        for (var p_ = 0; p_ < n; p_++)
        {
            var daLinha = new List<Barra3D>(plano.Barras.Count);
            foreach (var b in plano.Barras)
            {
                // Each plane bar is copied into every frame between that frame's copies of its end
                // nodes, so barrasDosPorticos[frame][ib] lines up with plano.Barras[ib], which
                // Montarcargas relies on.
                var barra = modelo.AcrescentarBarra(nos[p_][indiceDoNo[b.Inicio.Id]],
                    nos[p_][indiceDoNo[b.Fim.Id]], b.Perfil, b.Papel);
                if (b.AlmaNaHorizontal)
                    barra.ReferenciaDaAlmaHorizontal = Vetor3.EixoY;
                // Both ends hinged use Rotular(); a single hinged end only sets that end's
                // releases.
                if (b.RotulaNoInicio && b.RotulaNoFim)
                    barra.Rotular();
                else
                {
                    if (b.RotulaNoInicio) barra.LiberacoesNoInicio = Liberacao.Rotula;
                    if (b.RotulaNoFim) barra.LiberacoesNoFim = Liberacao.Rotula;
                }
                // Every frame bar also gets the T flag added at its start, on top of any other
                // start releases.
                barra.LiberacoesNoInicio |= Liberacao.T;
                var grupo = m2.GrupoDe(b);
                // Unnamed plane bars fall back to "Pilares" only when they are columns; other
                // unnamed bars share the group with the empty name.
                if (grupo.Length == 0 && b.Papel == PapelDaBarra.Pilar) grupo = "Pilares";
                Agrupar(grupo, barra);
                porPlano[barra] = b;
                daLinha.Add(barra);
            }
            barrasDosPorticos.Add(daLinha);
        }
        // Outward roof normals keyed by geometry node; purlins at nodes without an entry use
        // global Z as their orientation reference.
        var normais = NormaisDasTercas(g, m2.Vento);
        // All bays' purlin bars per geometry position; later steps only ask whether a position has
        // a purlin.
        var terca = new Dictionary<int, List<Barra3D>>();
        // Key (purlin position, frame, side): +1 is the split node just after that frame and −1
        // the one just before it, so frame 0 only has +1 and the last frame only −1.
        var maoFrancesaDasLongarinas = new Dictionary<(int, int, int), No3D>();
        foreach (var pos in g.Tercas.Distinct())
        {
            var acima = indiceDoNo[m2.NoDaGeometria[pos].Id];
            var normalDoBanzo = normais.GetValueOrDefault(pos, Vetor3.EixoZ);
            var dobra = new List<Barra3D>();
            var deslocamento = 0d;
            // A knee brace ending at this purlin splits it at that distance from each frame: the
            // vertical gap to the chord node, clamped between 0.3 m and a third of the spacing.
            // With 6 m spacing a 1.2 m gap gives 1.2 m and a 2.5 m gap gives 2.0 m. If several
            // knee braces end at this purlin, the last one in the dictionary sets the value.
            foreach (var par in maoFrancesa)
                if (par.Value == pos)
                    deslocamento = Math.Clamp(g.Nos[pos].Y - g.Nos[par.Key].Y, 0.3, espacamento / 3);
            for (var pi = 0; pi + 1 < n; pi++)
            {
                // Node chain for one bay: the frame node, optionally the two split nodes, then the
                // next frame node, giving one or three purlin bars.
                var na = new List<No3D> { nos[pi][acima] };
                if (deslocamento > 0)
                {
                    var baixo = nos[pi][acima];
                    var pt0 = modelo.AcrescentarNo(baixo.X, baixo.Y + deslocamento, baixo.Z);
                    var pt1 = modelo.AcrescentarNo(baixo.X, baixo.Y + espacamento - deslocamento, baixo.Z);
                    maoFrancesaDasLongarinas[(pos, pi, +1)] = pt0;
                    maoFrancesaDasLongarinas[(pos, pi + 1, -1)] = pt1;
                    na.Add(pt0);
                    na.Add(pt1);
                }
                na.Add(nos[pi + 1][acima]);
                for (var k = 0; k + 1 < na.Count; k++)
                {
                    var t = modelo.AcrescentarBarra(na[k], na[k + 1], c.PerfilDaTerca,
                        PapelDaBarra.Terca, referencia: normalDoBanzo);
                    // Only the bay's first bar gets start releases and only its last bar gets end
                    // hinges. A split purlin therefore stays continuous across its inner nodes,
                    // and a non-continuous purlin spans simply between frames.
                    if (k == 0) t.LiberacoesNoInicio = p.TercaContinua ? Liberacao.T : Liberacao.T | Liberacao.My | Liberacao.Mz;
                    if (k + 2 == na.Count && !p.TercaContinua) t.LiberacoesNoFim = Liberacao.Rotula;
                    Agrupar(GrupoDasTercas, t);
                    dobra.Add(t);
                }
            }
            terca[pos] = dobra;
        }

        if (maoFrancesa.Count > 0)
        {
            // The first angle in catalog order whose Largura reaches 0.05 within a small
            // tolerance, otherwise the first angle of all.
            var perfil = ProfileCatalog.Candidatos(FamiliaDePerfil.Cantoneira)
                             .FirstOrDefault(candidato => candidato.P.Largura >= 0.049999999)
                         ?? ProfileCatalog.Candidatos(FamiliaDePerfil.Cantoneira).First();
            foreach (var par in maoFrancesa)
            {
                var (bi, encosto) = par;
                var abaixo = indiceDoNo[m2.NoDaGeometria[bi].Id];
                // One hinged brace per existing split node: end frames get one knee brace per
                // chord node and inner frames two, matching the keys stored with the purlins.
                for (var pi = 0; pi < n; pi++)
                    foreach (var fim in new[] { 1, -1 })
                        if (maoFrancesaDasLongarinas.TryGetValue((encosto, pi, fim), out var paraLa))
                            Agrupar(GrupoDasMaosFrancesas,
                                modelo.AcrescentarBarra(nos[pi][abaixo], paraLa,
                                        perfil, PapelDaBarra.Contraventamento).Rotular());
            }
        }

        var escoraPerfil = PerfilDePartidaDaEscora(c);
        var linhaDoApoio = new List<int>();
        foreach (var apoio in m2.Apoios)
        {
            // m2.Apoios are plane nodes; each support line is recorded so the top-chord end loop
            // below skips it.
            var bi = indiceDoNo[apoio.Id];
            linhaDoApoio.Add(bi);
            // With column tops restrained, Rz is set on that node in every frame and this support
            // line gets no strut.
            if (p.TopoDoPilarTravadoEmZ)
            {
                for (var py = 0; py < n; py++)
                {
                    var ponto = nos[py][bi];
                    var ap = nos[py][bi].Apoio;
                    ap = ap with { Rz = true };
                    ponto.Apoio = ap;
                }
                continue;
            }
            // Converts the plane support back to a geometry index (−1 if none). If a purlin
            // already runs along that line, no strut is added.
            var porLinha = m2.NoDaGeometria.ToList().FindIndex(x => x.Id == apoio.Id);
            if (porLinha >= 0 && terca.ContainsKey(porLinha))
                continue;
            // Otherwise n − 1 hinged struts link the support node of each frame to the next.
            for (var py = 0; py + 1 < n; py++)
                Agrupar(GrupoDasEscoras, modelo.AcrescentarBarra(nos[py][bi], nos[py + 1][bi], escoraPerfil, PapelDaBarra.Contraventamento).Rotular());
        }
        if (p.TopoDoPilarTravadoEmZ)
            avisos.Add("Topo dos pilares travado à rotação em Z (a parede sobe depois): a escora de beiral da linha do apoio não entra no cálculo, no desenho nem na lista. Vale só com a parede pronta e ligada ao pilar — até lá, o topo precisa de escoramento provisório.");

        // The top-chord end nodes, one or two; their lines also need a longitudinal member unless
        // covered by the checks below.
        var pontas = PontasDoBanzoSuperior(g);
        foreach (var pos in pontas)
        {
            if (terca.ContainsKey(pos)) continue;                        // já tem a viga
            var bi = indiceDoNo[m2.NoDaGeometria[pos].Id];
            if (linhaDoApoio.Contains(bi)) continue;                     // já tem a escora
            if (g.Nos[pos].X < g.Nos[g.Apoios[0]].X - 1e-6
                || g.Nos[pos].X > g.Nos[g.Apoios[^1]].X + 1e-6)
                continue;                                                // ponta em balanço do beiral
            for (var pi = 0; pi + 1 < n; pi++)
                Agrupar(GrupoDasEscoras, modelo.AcrescentarBarra(nos[pi][bi], nos[pi + 1][bi], escoraPerfil, PapelDaBarra.Contraventamento).Rotular());
        }

        // Pilares de empena: do chão ao banzo de cima das tesouras de ponta, rotulados nas duas
        // extremidades, com o perfil de partida da escora.
        var pilaresDeEmpena = new List<(int Portico, double X, Barra3D Barra)>();
        var posicoesDeEmpena = new List<double>();
        if (opts.PilaresDeEmpena)
        {
            // x0 and x1 are the X of the first and last entries of g.Apoios.
            var x0 = g.Nos[g.Apoios[0]].X;
            var x1 = g.Nos[g.Apoios[^1]].X;
            // Candidate tops sharing an X rounded to 0.01 m collapse to the highest node, and the
            // list is sorted by X.
            var apoiosX = g.Apoios.Select(a => g.Nos[a].X).ToList();
            // Posições ao longo do vão com terça ou ponta do banzo superior, a mais de 0,3 m
            // das extremidades e de cada apoio.
            var xs = g.Tercas.Concat(pontas).Distinct()
                .Where(gi => g.Nos[gi].X > x0 + 0.3 && g.Nos[gi].X < x1 - 0.3
                    && apoiosX.All(xa => Math.Abs(g.Nos[gi].X - xa) > 0.3))
                .GroupBy(gi => Math.Round(g.Nos[gi].X, 2))
                .Select(gr => gr.MaxBy(gi => g.Nos[gi].Y)).OrderBy(gi => g.Nos[gi].X).ToList();
            // Target largest spacing between gable columns, never below 1 m.
            var maximo = Math.Max(1.0, opts.EspacamentoMaximoDaEmpenaM);
            var topos = new List<int>();
            // Greedy placement per span between consecutive supports: from the last placed point,
            // take the farthest candidate within maximo, otherwise the nearest one beyond, until
            // the rest fits. Supports at 0 and 20 m, maximo 6 m and candidates every 2 m give
            // columns at 6, 12 and 18 m.
            for (var i = 0; i + 1 < apoiosX.Count; i++)
            {
                var ultimo = apoiosX[i];
                var fim = apoiosX[i + 1];
                var internos = xs.Where(gi => g.Nos[gi].X > ultimo + 1e-6 && g.Nos[gi].X < fim - 1e-6).ToList();
                while (fim - ultimo > maximo + 1e-9)
                {
                    var ate = internos
                            .Where(gi => g.Nos[gi].X > ultimo + 1e-6 && g.Nos[gi].X - ultimo <= maximo + 1e-9)
                            .Cast<int?>().LastOrDefault()
                        ?? internos.Where(gi => g.Nos[gi].X > ultimo + 1e-6).Cast<int?>().FirstOrDefault();
                    if (ate is not int proximo) break;   // sem onde encaixar pilar no vão
                    topos.Add(proximo);
                    ultimo = g.Nos[proximo].X;
                }
            }
            var perfilDaEmpena = PerfilDePartidaDaEscora(c);
            foreach (var xg in topos)
            {
                // Geometry node to plane index, so the same top node can be found in the end
                // frames.
                var b = indiceDoNo[m2.NoDaGeometria[xg].Id];
                posicoesDeEmpena.Add(g.Nos[xg].X);
                // As empenas são o primeiro e o último pórticos.
                foreach (var linha in n > 1 ? new[] { 0, n - 1 } : new[] { 0 })
                {
                    // Each gable column is added once per end frame, from a new foot node at Z = 0
                    // straight below the top node.
                    var aTerca = nos[linha][b];
                    var pe = modelo.AcrescentarNo(aTerca.X, aTerca.Y, 0, null, "oitão");   // pé no apoio, na parede
                    pe.Apoio = new Apoio3D(true, true, true, false, false, true);
                    var barra = modelo.AcrescentarBarra(pe, aTerca, perfilDaEmpena, PapelDaBarra.Pilar,
                        referencia: Vetor3.EixoY);
                    // Both ends release My and Mz, so the column is hinged; the start also
                    // releases T and the end N.
                    barra.LiberacoesNoInicio = Liberacao.T | Liberacao.My | Liberacao.Mz;
                    barra.LiberacoesNoFim = Liberacao.N | Liberacao.My | Liberacao.Mz;
                    Agrupar(GrupoDosPilaresDeEmpena, barra);
                    pilaresDeEmpena.Add((linha, pe.X, barra));
                }
            }
            // The pt-BR culture writes the listed X positions with a decimal comma.
            if (topos.Count > 0)
                avisos.Add($"Pilares de empena: {topos.Count} em cada empena (x = "
                    + string.Join("; ", topos.Select(gi => g.Nos[gi].X.ToString("0.##",
                        System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))))
                    + " m), rotulados, com o topo no banzo de cima da tesoura de ponta por furo "
                    + "oblongo (sem esforço normal). Travados no plano da parede pelas longarinas.");
        }

        // Default braced bays are the first and last: n = 5 gives bays 0 and 3, n = 2 only bay 0.
        // Indices outside 0..n−2 are dropped and duplicates removed.
        var vaos = opts.VaosContraventados
            ?? (n - 1 > 1 ? new[] { 0, n - 2 } : new[] { 0 });
        vaos = vaos.Where(v => v >= 0 && v < n - 1).Distinct().OrderBy(v => v).ToList();

        // One round bar of the initial diameter is shared as the profile of every tension-only
        // diagonal.
        var tirante = SteelProfile.BarraRedonda(opts.BitolaInicialMm);
        // Adds both diagonals as hinged tension-only bars and pairs them; FormarPar reads par[0]
        // and par[1], and every caller passes exactly two diagonals.
        void Cruz(IReadOnlyList<(No3D A, No3D B)> diagonais, string grupo)
        {
            var par = new List<Barra3D>(2);
            foreach (var (a, b) in diagonais)
            {
                var barra = modelo.AcrescentarBarra(a, b, tirante, PapelDaBarra.Contraventamento).Rotular();
                barra.SoTracao = true;
                Agrupar(grupo, barra);
                par.Add(barra);
            }
            Barra3D.FormarPar(par[0], par[1]);
        }

        // O contraventamento da cobertura: um X de tirantes em cada vão contraventado, entre
        // nós consecutivos das terças e das pontas do banzo superior.
        var ordenados = g.Tercas.Concat(pontas).Distinct()
            .OrderBy(gi => g.Nos[gi].X).ThenBy(gi => g.Nos[gi].Y).ToList();
        // In each braced bay, a cross joins every two consecutive roof nodes in X order (ties by
        // Y); pairs mapping to the same plane node are skipped.
        foreach (var vao in vaos)
            for (var i = 0; i + 1 < ordenados.Count; i++)
            {
                var a = indiceDoNo[m2.NoDaGeometria[ordenados[i]].Id];
                var b = indiceDoNo[m2.NoDaGeometria[ordenados[i + 1]].Id];
                if (a == b) continue;
                Cruz([(nos[vao][a], nos[vao + 1][b]), (nos[vao][b], nos[vao + 1][a])], GrupoDoContraventamentoDaCobertura);
            }

        // Telha como diafragma: diagonais biarticuladas em cada pano, com área equivalente à
        // rigidez informada.
        if (opts.TelhaComoDiafragma && opts.RigidezDaTelhaKnPorM > 0)
        {
            // Diaphragm diagonals cover every bay, not only braced ones, and are neither
            // tension-only nor paired.
            for (var pi = 0; pi + 1 < n; pi++)
                for (var pk = 0; pk + 1 < ordenados.Count; pk++)
                {
                    var a = indiceDoNo[m2.NoDaGeometria[ordenados[pk]].Id];
                    var b = indiceDoNo[m2.NoDaGeometria[ordenados[pk + 1]].Id];
                    if (a == b) continue;
                    foreach (var (ini, fim) in new[] { (nos[pi][a], nos[pi + 1][b]), (nos[pi][b], nos[pi + 1][a]) })
                    {
                        var l = Math.Sqrt((fim.X - ini.X) * (fim.X - ini.X) + (fim.Y - ini.Y) * (fim.Y - ini.Y)
                             + (fim.Z - ini.Z) * (fim.Z - ini.Z));
                        // ct is the cosine between the diagonal and the Y axis; its square is
                        // floored at 0.05 below.
                        var ct = Math.Abs(fim.Y - ini.Y) / Math.Max(l, 1e-9);
                        // Rigidity 2000, a 6.5 m diagonal spanning 6 m in Y (ct² ≈ 0.852): 2000 ×
                        // 6.5 / (4·10⁸ × 0.852) ≈ 3.8·10⁻⁵. The floor caps the area of diagonals
                        // lying nearly across the length.
                        var ea = opts.RigidezDaTelhaKnPorM * l / (40_000.0 * 10_000 * Math.Max(ct * ct, 0.05));
                        var barra = modelo.AcrescentarBarra(ini, fim, PerfilDaTelha(ea),
                            PapelDaBarra.Contraventamento).Rotular();
                        Agrupar(GrupoDaTelha, barra);
                    }
                }
        }

        // Da ponta do banzo superior ao topo do pilar de cada lado, nos vãos contraventados.
        foreach (var vao in vaos)
            foreach (var lado in new[] { 0, m2.Apoios.Count - 1 }.Distinct().Take(pontas.Count))
            {
                // Side 0 pairs the first top-chord end with the first support, the other side the
                // last of each; with one support or one top-chord end only one side is built.
                var a = indiceDoNo[m2.NoDaGeometria[lado == 0 ? pontas[0] : pontas[^1]].Id];
                var b = indiceDoNo[m2.Apoios[lado].Id];
                if (a == b) continue;
                Cruz([(nos[vao][a], nos[vao + 1][b]), (nos[vao + 1][a], nos[vao][b])], GrupoDoContraventamentoDaCobertura);
            }

        // O contraventamento das paredes: um X entre a base e o topo do pilar de cada lado,
        // nos vãos contraventados.
        var paredesContraventadas = opts.ContraventamentoDasParedes
            ?? (p.TipoDePilar == TipoDePilar.Metalico || !p.BaseEngastada || p.ContraventamentoNasParedes);
        // Without an explicit option, walls are braced for steel columns, pinned bases or on
        // request; only fixed-base non-steel columns without the request stay unbraced.
        if (paredesContraventadas)
        {
            foreach (var vao in vaos)
                foreach (var pontaBarra in new[] { 0, m2.Bases.Count - 1 }.Distinct())
                {
                    // Base and support with the same index give each wall's cross between the
                    // column foot and top across the braced bay.
                    var bi = indiceDoNo[m2.Bases[pontaBarra].Id];
                    var ti = indiceDoNo[m2.Apoios[pontaBarra].Id];
                    Cruz([(nos[vao][bi], nos[vao + 1][ti]), (nos[vao + 1][bi], nos[vao][ti])], GrupoDoContraventamentoDasParedes);
                }
        }
        else
            avisos.Add("Sem contraventamento nas paredes: o vento longitudinal desce pelos pilares "
                + "engastados, em balanço na direção do comprimento do galpão.");

        // Nós que só têm barras rotuladas no plano e nenhuma barra ao longo do comprimento
        // recebem travamento fora do plano no modelo espacial.
        {
            // A node counts as held out of plane when some bar leaves it along Y or an in-plane
            // bar ends there without the My release. Other nodes not yet Uy-restrained get Uy.
            // This runs after every bar is added, so purlins, struts and braces count.
            var comAlmaNoPlano = new HashSet<No3D>();
            foreach (var b in modelo.Barras)
                if (Math.Abs(b.Fim.Y - b.Inicio.Y) > 1e-9) { comAlmaNoPlano.Add(b.Inicio); comAlmaNoPlano.Add(b.Fim); }
                else
                {
                    if (!b.LiberacoesNoInicio.HasFlag(Liberacao.My)) comAlmaNoPlano.Add(b.Inicio);
                    if (!b.LiberacoesNoFim.HasFlag(Liberacao.My)) comAlmaNoPlano.Add(b.Fim);
                }
            var soltos = 0;
            foreach (var no in modelo.Nos)
                if (!comAlmaNoPlano.Contains(no) && !no.Apoio.Uy)
                {
                    no.Apoio = no.Apoio with { Uy = true };
                    soltos++;
                }
            // The total is divided by n with integer division, e.g. 7 nodes over 3 frames reports
            // 2.
            if (soltos > 0)
                avisos.Add($"{soltos / n} nó(s) de cada tesoura só têm barras rotuladas no plano: são travados fora do plano "
                    + "no modelo (na obra, pela chapa de nó e pelo contraventamento).");
        }

        // Montarcargas fills this with each 3D case pointing to its plane case.
        var casoDoPlano = new Dictionary<CasoDeCarga, CasoDeCarga>();
        Montarcargas(modelo, c, nos, barrasDosPorticos, indiceDoNo, casoDoPlano, pontas,
            opts.PilaresDeEmpena ? pilaresDeEmpena : null, avisos);
        // Combinations come from the cases the 3D model offers for combining, with the precast
        // column flag passed on.
        var combinacoes = NordaVex.Structural.Model.Nbr8681.Gerar(modelo.CasosParaCombinar,
            p.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto);

        var resultado = new ModeloEspacial
        {
            Modelo = modelo,
            Plano = c,
            Nos = nos,
            BarrasDosPorticos = barrasDosPorticos,
            Grupos = grupos.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<Barra3D>)kv.Value, StringComparer.OrdinalIgnoreCase),
            Combinacoes = combinacoes,
            VaosContraventados = vaos,
            ComContraventamentoDasParedes = paredesContraventadas,
            CasoDoPlano = casoDoPlano,
            BarraDoPlano = porPlano,
            PosicoesDaEmpena = posicoesDeEmpena,
        };
        // The result's own warning list starts empty, so it holds exactly the collected warnings.
        resultado.Avisos.AddRange(avisos);
        return resultado;
    }

    /// <summary>
    /// Distribui os carregamentos do plano pelos pórticos: o peso próprio sai das barras do modelo
    /// espacial, a ponte rolante vai ao pórtico do meio e as demais cargas são repartidas pela
    /// fração de cada pórtico (metade nas empenas).
    /// </summary>
    private static void Montarcargas(Frame3D f, GalpaoCalculado c, List<IReadOnlyList<No3D>> nos,
        List<IReadOnlyList<Barra3D>> barrasDosPorticos,
        Dictionary<int, int> indiceDoNo, Dictionary<CasoDeCarga, CasoDeCarga> casoDoPlano, List<int> pontasDeCima,
        List<(int Portico, double X, Barra3D Barra)>? oitoes, List<string> avisos)
    {
        var p = c.Projeto;
        var m2 = c.Modelo;
        var plano = m2.Portico;
        var n = nos.Count;

        // One reaction per frame index; dividing by the largest turns them into fractions of the
        // heaviest frame.
        var reacoes = GalpaoEstrutural.ReacoesDaTerca(p);
        var fatorDoPlano = reacoes.Max();

        double Fracao(int pi) => pi == 0 || pi == n - 1 ? 0.5 : 1.0;
        // Plane Ids of purlin nodes, whose nodal loads are spread by purlin reactions instead of
        // plain fractions.
        var naTerca = new HashSet<int>(m2.NosDeTerca.Select(x => x.Id));
        // Reactions [0.4, 1.1, 1.0] give 0.36, 1.0 and 0.91 for frames 0 to 2; frames past the
        // array use the plain fraction.
        double FracaoDaTerca(int pi) => pi < reacoes.Length ? reacoes[pi] / fatorDoPlano : Fracao(pi);

        foreach (var caso in plano.Casos)
        {
            // Each plane case gets a 3D case of the same type and name with the same coefficients.
            var copia = f.Caso(caso.Tipo, caso.Nome);
            copia.Caso.Coeficientes = caso.Coeficientes;
            casoDoPlano[copia.Caso] = caso;

            // Permanent cases only get self-weight computed from the 3D bars; the plane case's own
            // loads are not copied.
            if (caso.Tipo is TipoDeCarga.Permanente)
            {
                foreach (var b in f.Barras)
                {
                    if (b.Grupo == GrupoDaTelha) continue;   // modelo auxiliar (rigidez); peso já no da tesoura
                    if (b.Papel == PapelDaBarra.Terca)
                    {
                        // Purlin weight goes to both ends as half of weight per metre times
                        // length.
                        var cargaTerca = new Vetor3(0, 0, -b.Perfil.PesoPorMetro * b.Comprimento / 2);
                        copia.Nodal(b.Inicio, cargaTerca);
                        copia.Nodal(b.Fim, cargaTerca);
                    }
                    else
                    {
                        double cv;
                        if (b.Perfil.Familia == FamiliaDePerfil.ConcretoEquivalente)
                            cv = p.PilarBM * p.PilarHM * 25;  // kN/m³
                        else cv = b.Perfil.PesoPorMetro;
                        copia.Uniforme(b, new Vetor3(0, 0, -cv), ReferenciaDaCarga3D.GlobalNoComprimento);
                    }
                }
                continue;
            }

            // Special variable cases go at full value into every frame.
            var variavel = caso.Tipo == TipoDeCarga.VariavelEspecial;
            if (caso.Tipo == TipoDeCarga.PonteRolante)
            {
                // A ponte rolante vai inteira ao pórtico do meio.
                var portico = n / 2;
                foreach (var nd in caso.Nodais)
                    copia.Nodal(nos[portico][indiceDoNo[nd.No.Id]], new Vetor3(nd.Fx, 0, nd.Fy), new Vetor3(0, -nd.Mz, 0));

                // Frenagem longitudinal nos dois consolos do mesmo pórtico.
                if (p.Ponte is { } pontes && m2.VigaDeRolamento is { } viga && m2.Consolos.Count == 2)
                {
                    // Braking: longitudinal fraction × largest wheel load × wheels per end
                    // carriage (at least one), along +Y at each of the two corbels; only applied
                    // when there are exactly two corbels.
                    var nasRodas = Math.Max(1, pontes.RodasPorCabeceira);
                    var esforco = pontes.FracaoLongitudinal * viga.Rodas.RodaMaxima * nasRodas;
                    for (var i = 0; i < 2; i++)
                        copia.Nodal(nos[portico][indiceDoNo[m2.Consolos[i].Id]], new Vetor3(0, esforco, 0));
                }

                continue;
            }

            foreach (var nd in caso.Nodais)
            {
                var igual = indiceDoNo[nd.No.Id];
                var forca = new Vetor3(nd.Fx, 0, nd.Fy);
                var temTerca = naTerca.Contains(nd.No.Id) && caso.Tipo != TipoDeCarga.Permanente;
                for (var pi = 0; pi < n; pi++)
                {
                    // Purlin nodes take the purlin-reaction fraction, other nodes the plain one.
                    var fra = variavel ? 1.0 : (temTerca ? FracaoDaTerca(pi) : Fracao(pi));
                    copia.Nodal(nos[pi][igual], fra * forca, new Vetor3(0, -fra * nd.Mz, 0));
                }
            }
            for (var ib = 0; ib < plano.Barras.Count; ib++)
            {
                var pl = plano.Barras[ib];
                // The plane bar angle gives 3D axes with plane Y on Z: axial (cos, 0, sin),
                // transversal (−sin, 0, cos).
                var ct = Math.Cos(pl.Angulo);
                var st = Math.Sin(pl.Angulo);

                foreach (var cd in caso.Distribuidas.Where(x => x.Barra == pl))
                {
                    var vetorialDoNo = cd.Referencia == ReferenciaDaCarga.Local
                        ? (cd.Transversal ? new Vetor3(-st, 0, ct) : new Vetor3(ct, 0, st))
                        : (cd.Transversal ? Vetor3.EixoZ : Vetor3.EixoX);
                    var referencia = cd.Referencia == ReferenciaDaCarga.Local
                        ? ReferenciaDaCarga3D.Local : ReferenciaDaCarga3D.GlobalNoComprimento;
                    // Distributed loads use the plain fraction on the frame-pi copy of this plane
                    // bar.
                    for (var pi = 0; pi < n; pi++)
                    {
                        var fra = variavel ? 1.0 : Fracao(pi);
                        copia.Trapezoidal(barrasDosPorticos[pi][ib], fra * cd.WInicio * vetorialDoNo,
                            fra * cd.WFim * vetorialDoNo, referencia);
                    }
                }

                foreach (var cd in caso.Concentradas.Where(x => x.Barra == pl))
                {
                    var vetorialDoNo = cd.Referencia == ReferenciaDaCarga.Local
                        ? (cd.Transversal ? new Vetor3(-st, 0, ct) : new Vetor3(ct, 0, st))
                        : (cd.Transversal ? Vetor3.EixoZ : Vetor3.EixoX);
                    for (var pi = 0; pi < n; pi++)
                    {
                        var fra = variavel ? 1.0 : Fracao(pi);
                        // Concentrated loads always use the global reference, with the direction
                        // vector already resolved into global axes.
                        copia.Concentrada(barrasDosPorticos[pi][ib], cd.Distancia,
                            fra * cd.P * vetorialDoNo, ReferenciaDaCarga3D.GlobalNoComprimento);
                    }
                }
            }
            // Only the longitudinal wind case adds loads on the end frames.
            if (caso.Tipo == TipoDeCarga.Vento90)
                VentoNasEmpenas(copia, c, nos, barrasDosPorticos, indiceDoNo, pontasDeCima, oitoes, caso, avisos);
        }
    }

    /// <summary>
    /// Vento longitudinal do galpão: as empenas recebem a pressão da tabela 4 da NBR 6123:1988,
    /// barlavento na da frente e sotavento na de trás. Com pilares de empena, cada pilar recebe a
    /// distribuída da sua faixa vertical e o que passa dela vai ao topo; sem eles, a área de cada
    /// faixa vai ao nó do banzo superior da tesoura de ponta.
    /// </summary>
    private static void VentoNasEmpenas(
        CasoDeCarga3D c3, GalpaoCalculado c, List<IReadOnlyList<No3D>> nos,
        List<IReadOnlyList<Barra3D>> barrasDosPorticos,
        Dictionary<int, int> indiceDoNo, List<int> pontasDeCima, List<(int Portico, double X, Barra3D Barra)>? oitoes,
        CasoDeCarga caso, List<string> avisos)
    {
        var p = c.Projeto;
        var m2 = c.Modelo;
        var d = m2.Vento;
        var g = m2.Geometria;
        // cpe holds the Cpi of the wind case named like this plane case, or 0 when none matches.
        var cpe = d.Casos.FirstOrDefault(x => x.Nome == caso.Nome)?.Cpi ?? 0;
        var (cpeI, cpeJ, _) = NordaVex.Structural.Loads.Nbr6123.CoeficientesDasParedes(
            d.AlturaDasParedesM, p.LarguraM, p.ComprimentoM, false);
        // Front net pressure (cpeI − Cpi)·q acts along +Y; the rear value −(cpeJ − Cpi)·q is also
        // +Y when cpeJ is below Cpi. With cpeI 0.8, cpeJ −0.4, Cpi 0 and q 0.5 this gives 0.4 and
        // 0.2.
        var barlaventoX2 = (cpeI - cpe) * d.Pressao;
        var sotaventoX2 = -(cpeJ - cpe) * d.Pressao;
        int linhas = nos.Count;
        var alinhamentosDeCima = g.Tercas.Concat(pontasDeCima).Distinct().OrderBy(gi => g.Nos[gi].X).ToList();
        if (alinhamentosDeCima.Count == 0) return;
        // Roof outline from purlin and top-chord end nodes in X order, raised by the eave height.
        var contorno = alinhamentosDeCima.Select(gi => (g.Nos[gi].X, p.PeDireitoM + g.Nos[gi].Y)).ToList();

        // Column strips are used only with gable columns and at least two bases.
        if (oitoes is not null && m2.Bases.Count >= 2)
        {
            var plano = m2.Portico;
            // Each base's X and the plano.Barras index of the first column starting there, so the
            // same column is found in any frame.
            var baseDo = m2.Bases.Select(b => (X: b.X, Portico: plano.Barras.IndexOf(
                m2.Pilares.First(pl => pl.Inicio == b)))).ToList();
            var pressoes = new[] { (Portico: 0, qx2: barlaventoX2),
                (Portico: linhas - 1, qx2: sotaventoX2) };
            // With a single frame only the windward load is applied.
            if (linhas <= 1)
                pressoes = [(0, barlaventoX2)];
            foreach (var (linha, qx2) in pressoes)
            {
                var pilares = baseDo.Select(pp => (X: pp.X, Barra: barrasDosPorticos[linha][pp.Portico])).ToList();
                pilares.AddRange(oitoes.Where(o => o.Portico == linha).Select(o => (o.X, o.Barra)));
                pilares.Sort((a, b) => a.X.CompareTo(b.X));
                for (var i = 0; i < pilares.Count; i++)
                {
                    // Strip edges are midpoints between neighbouring columns; the outer edges
                    // reach the outline's ends when those lie beyond the columns.
                    var xe = i == 0 ? Math.Min(pilares[i].X, contorno[0].X)
                        : (pilares[i - 1].X + pilares[i].X) / 2;
                    var xd = i == pilares.Count - 1
                        ? Math.Max(pilares[i].X, contorno[^1].X) : (pilares[i].X + pilares[i + 1].X) / 2;
                    var compartilhado = xd - xe;
                    if (compartilhado <= 1e-9) continue;
                    var barra = pilares[i].Barra;
                    var L = barra.Comprimento;
                    // largura holds the strip area under the outline, not a width.
                    var largura = AreaSobOContorno(contorno, xe, xd);
                    // Strip 3 m wide, column 6 m long, area 20.25 m²: the column takes 3·q per
                    // metre and 2.25·q at its top. If the area is under width × length, all of it
                    // is spread along the column.
                    var acima = largura - compartilhado * L;
                    if (acima >= 0)
                    {
                        c3.Uniforme(barra, new Vetor3(0, qx2 * compartilhado, 0), ReferenciaDaCarga3D.GlobalNoComprimento);
                        if (acima > 1e-12)
                            c3.Nodal(barra.Fim, new Vetor3(0, qx2 * acima, 0));
                    }
                    else
                        c3.Uniforme(barra, new Vetor3(0, qx2 * largura / L, 0),
                            ReferenciaDaCarga3D.GlobalNoComprimento);
                }
            }
            if (!avisos.Any(a => a.StartsWith("Empenas:", StringComparison.Ordinal)))
                avisos.Add($"Empenas: vento longitudinal com Cpe +{cpeI:0.0#} na da frente e {cpeJ:0.0#} na de trás "
                    + "(NBR 6123:1988, tabela 4), em faixas verticais: cada pilar (os do pórtico e os de empena) recebe a sua distribuída na altura; "
                    + "o triângulo sob a cobertura vai ao topo dele.");
            return;
        }

        // Without gable columns, each roof node takes the strip between midpoints to its
        // neighbours, extended to 0 and the shed width at the ends, loaded in the first and last
        // frame.
        for (var i = 0; i < alinhamentosDeCima.Count; i++)
        {
            var raiz = alinhamentosDeCima[i];
            var x = g.Nos[raiz].X;
            // Largura = do meio do caminho ao vizinho de cada lado (ou até a borda, nas pontas).
            var esquerda = i == 0 ? Math.Min(x, 0) : (g.Nos[alinhamentosDeCima[i - 1]].X + x) / 2;
            var direita = i == alinhamentosDeCima.Count - 1 ? Math.Max(x, p.LarguraM) : (x + g.Nos[alinhamentosDeCima[i + 1]].X) / 2;
            var largura = Math.Max(0, direita - esquerda);
            var peDireitoNaLinha = p.PeDireitoM + g.Nos[raiz].Y;
            // Half of width × height, e.g. 3 m × 7 m gives 10.5 m².
            var area = largura * peDireitoNaLinha / 2;
            var noDaLinha = indiceDoNo[m2.NoDaGeometria[raiz].Id];
            // Barlavento na frente, sotavento na de trás.
            c3.Nodal(nos[0][noDaLinha], new Vetor3(0, barlaventoX2 * area, 0));
            c3.Nodal(nos[linhas - 1][noDaLinha], new Vetor3(0, sotaventoX2 * area, 0));
        }

        // Both branches add their warning only if none starting with "Empenas:" exists yet, so
        // repeated wind cases add no more.
        if (!avisos.Any(a => a.StartsWith("Empenas:", StringComparison.Ordinal)))
            avisos.Add($"Empenas: vento longitudinal com Cpe +{cpeI:0.0#} na da frente e {cpeJ:0.0#} na de trás "
                + "(NBR 6123:1988, tabela 4); sem pilares de empena, metade de cada faixa vai à base e metade ao banzo de cima da tesoura de ponta.");
    }

    // ----- geometria das faixas de vento longitudinal -----

    /// <summary>
    /// Área delimitada por um contorno poligonal, o eixo de baixo e as duas verticais. Dentro de
    /// cada faixa as arestas do contorno são retas entre os extremos, então a área vem do trapézio
    /// de cada um dos pedaços — os limites das faixas marcam as quinas, o resto só interpola.
    /// </summary>
    internal static double AreaSobOContorno(IReadOnlyList<(double X, double Y)> contorno, double xe, double xd)
    {
        // Altura do contorno em x, interpolada entre os vizinhos.
        double Y(double x)
        {
            // Outside the outline the height stays at the nearest end value.
            if (x <= contorno[0].X) return contorno[0].Y;
            for (var i = 1; i < contorno.Count; i++)
                if (x <= contorno[i].X)
                {
                    // Linear interpolation between points i−1 and i; the 1e-12 floor avoids
                    // division by zero when two points share an X.
                    var t = (x - contorno[i - 1].X) / Math.Max(contorno[i].X - contorno[i - 1].X, 1e-12);
                    return contorno[i - 1].Y + t * (contorno[i].Y - contorno[i - 1].Y);
                }
            return contorno[^1].Y;
        }

        // Breakpoints are the strip edges plus outline points strictly inside, so each piece is
        // straight and the trapezoid rule is exact. Outline (0, 6), (10, 8) with xe 0 and xd 5:
        // Y(5) = 7, area 5 × (6 + 7) / 2 = 32.5.
        var fronteiras = new List<double> { xe, xd };
        fronteiras.AddRange(contorno.Select(c => c.X).Where(x => x > xe && x < xd));
        // Sorting also keeps the area positive when xe is greater than xd.
        fronteiras.Sort();
        var area = 0.0;
        for (var i = 1; i < fronteiras.Count; i++)
            area += (fronteiras[i] - fronteiras[i - 1]) * (Y(fronteiras[i - 1]) + Y(fronteiras[i])) / 2;
        return area;
    }

    /// <summary>
    /// Normal para fora da cobertura em cada nó de terça, no plano XZ: a soma das normais dos
    /// trechos de telha que chegam no nó, normalizada; vertical quando degenerada ou voltada
    /// para baixo.
    /// </summary>
    private static Dictionary<int, Vetor3> NormaisDasTercas(TrussGeometry g, VentoDoGalpao vento)
    {
        var normais = new Dictionary<int, Vetor3>();
        foreach (var tr in vento.Trechos)
        {
            // Each roof segment adds its outward normal, plane (X, Y) mapped to (X, 0, Z), to both
            // of its end nodes.
            var parcial = new Vetor3(tr.NormalParaFora.X, 0, tr.NormalParaFora.Y);
            normais[tr.NoA] = normais.GetValueOrDefault(tr.NoA) + parcial;
            normais[tr.NoB] = normais.GetValueOrDefault(tr.NoB) + parcial;
        }

        var resultado = new Dictionary<int, Vetor3>();
        foreach (var (pos, soma) in normais)
        {
            // At a ridge opposite slopes cancel horizontally and leave a vertical sum; a result
            // shorter than 0.5 or pointing down becomes global Z.
            var v = soma.Normalizado();
            if (v.Comprimento < 0.5 || v.Z < 0) v = Vetor3.EixoZ;
            resultado[pos] = v;
        }
        return resultado;
    }

    // ----- geometria do vão lateral -----

    /// <summary>
    /// Área da empena: sob o contorno formado pelos nós das terças e das pontas do banzo
    /// superior, somados ao pé-direito; sem nós suficientes, largura vezes pé-direito.
    /// </summary>
    internal static double AreaDaEmpena(ProjetoDeGalpao p, TrussGeometry g)
    {
        var nosDasFaixas = g.Tercas.Concat(PontasDoBanzoSuperior(g)).Distinct()
            .OrderBy(gi => g.Nos[gi].X).ToList();
        // Fewer than two nodes give no outline, so width × eave height is returned.
        if (nosDasFaixas.Count < 2)
            return p.LarguraM * p.PeDireitoM;
        var contorno = nosDasFaixas
            .Select(gi => (X: g.Nos[gi].X, Y: p.PeDireitoM + g.Nos[gi].Y)).ToList();
        // Integrated from the outline's first to last X.
        return AreaSobOContorno(contorno, contorno[0].X, contorno[^1].X);
    }

    /// <summary>Nós do banzo superior das duas pontas do pano (uma para telhado de uma água só).</summary>
    private static List<int> PontasDoBanzoSuperior(TrussGeometry g)
    {
        // Top-chord nodes are those touched by any top-chord bar.
        bool DeCima(int i) => g.Barras.Any(b => b.Toca(i) && b.Especie is EspecieDeBarra.BanzoSuperior);
        var topos = Enumerable.Range(0, g.Nos.Count).Where(DeCima).ToList();
        if (topos.Count == 0) return [];
        // Leftmost by X and rightmost by X, each tie going to the higher node.
        var esquerda = topos.MinBy(i => (g.Nos[i].X, -g.Nos[i].Y));
        var direita = topos.MaxBy(i => (g.Nos[i].X, g.Nos[i].Y));
        return esquerda == direita ? [esquerda] : [esquerda, direita];
    }

    /// <summary>
    /// Nós do banzo inferior travados fora do plano: os que ficam na vertical dos apoios ou, a
    /// cada tantas posições de terça, na vertical delas — fora os próprios apoios.
    /// </summary>
    private static HashSet<int> NosDoBanzoInferiorTravados(ProjetoDeGalpao p, TrussGeometry g, GalpaoEstrutural.ModeloDoGalpao m2)
    {
        // A negative value counts as zero, leaving only the support verticals.
        var pas = Math.Max(0, p.MaosFrancesasACadaTercas);
        var posicoes = GalpaoEstrutural.PosicoesDeTerca(g);
        var xs = g.Apoios.Select(i => g.Nos[i].X).ToList();
        // Every pas-th purlin position from the first: pas 2 with 7 positions takes 0, 2, 4 and 6,
        // adding the group's average X and each member's X.
        if (pas > 0)
            for (var i = 0; i < posicoes.Count; i += pas)
            {
                xs.Add(posicoes[i].Average(t => g.Nos[t].X));
                xs.AddRange(posicoes[i].Select(t => g.Nos[t].X));
            }
        var inferiores = new HashSet<int>();
        for (var i = 0; i < g.Nos.Count; i++)
        {
            var naTesoura = g.Barras.Any(b => b.Toca(i) && b.Especie == EspecieDeBarra.BanzoInferior);
            // Kept when the node touches a bottom-chord bar and lies within 0.02 m in X of any
            // collected X.
            if (naTesoura && xs.Any(x => Math.Abs(x - g.Nos[i].X) < 0.02))
                inferiores.Add(i);
        }
        // The support nodes themselves are removed last.
        inferiores.ExceptWith(g.Apoios);
        return inferiores;
    }

    /// <summary>Perfil de partida das escoras de beiral e dos pilares de empena: o da terça.</summary>
    private static SteelProfile PerfilDePartidaDaEscora(GalpaoCalculado c) => c.PerfilDaTerca;

    /// <summary>Modelo tridimensional produzido por <see cref="Montar"/>.</summary>
    public sealed class ModeloEspacial
    {
        /// <summary>O quadro 3D completo (todos os pórticos, terças, travamentos e cargas).</summary>
        public required Frame3D Modelo { get; init; }
        /// <summary>O cálculo plano a que o modelo espacial atende.</summary>
        public required GalpaoCalculado Plano { get; init; }
        /// <summary>Nós de cada pórtico, agrupados por posição no galpão.</summary>
        public required IReadOnlyList<IReadOnlyList<No3D>> Nos { get; init; }
        /// <summary>Barras de cada pórtico, na mesma ordem de <see cref="Nos"/>.</summary>
        public required IReadOnlyList<IReadOnlyList<Barra3D>> BarrasDosPorticos { get; init; }
        /// <summary>Barras por grupo (pilares, tesoura, terças, ...).</summary>
        public required IReadOnlyDictionary<string, IReadOnlyList<Barra3D>> Grupos { get; init; }
        /// <summary>Combinações da NBR 8681 montadas a partir dos casos do modelo.</summary>
        public required IReadOnlyList<Combinacao> Combinacoes { get; init; }
        /// <summary>Vãos entre pórticos consecutivos que recebem contraventamento.</summary>
        public required IReadOnlyList<int> VaosContraventados { get; init; }
        /// <summary>Se as paredes são contraventadas.</summary>
        public required bool ComContraventamentoDasParedes { get; init; }
        /// <summary>Caso do plano correspondente a cada caso do modelo 3D.</summary>
        public required IReadOnlyDictionary<CasoDeCarga, CasoDeCarga> CasoDoPlano { get; init; }
        /// <summary>Barra do pórtico plano de que cada barra 3D dos pórticos veio.</summary>
        public required IReadOnlyDictionary<Barra3D, Barra> BarraDoPlano { get; init; }
        /// <summary>Eixo dos pilares de empena, ao longo do vão (vazio sem eles).</summary>
        public required IReadOnlyList<double> PosicoesDaEmpena { get; init; }

        /// <summary>Maior distância, na empena, entre apoios, pilares de empena e as bordas.</summary>
        public double VaoDaEmpenaM
        {
            get
            {
                // Support and gable positions are measured from the first support's X, while 0 and
                // the width stay as is. Width 20, supports at 0 and 20 and gable columns at 6 and
                // 13 give gaps 6, 7 and 7, so 7.
                var fronteiras = new List<double> { 0, Plano.Projeto.LarguraM };
                var x0 = Plano.Modelo.Apoios[0].X;
                fronteiras.AddRange(Plano.Modelo.Apoios.Select(a => a.X - x0));
                fronteiras.AddRange(PosicoesDaEmpena.Select(x => x - x0));
                fronteiras.Sort();
                var maximo = 0.0;
                for (var i = 1; i < fronteiras.Count; i++)
                    maximo = Math.Max(maximo, fronteiras[i] - fronteiras[i - 1]);
                return maximo;
            }
        }
        /// <summary>Quantidade de pórticos do galpão.</summary>
        public int Porticos => Nos.Count;
        /// <summary>Avisos do modelo.</summary>
        public List<string> Avisos { get; } = [];
    }
}
