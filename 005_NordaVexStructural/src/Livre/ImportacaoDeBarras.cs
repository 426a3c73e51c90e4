/*
 * Builds a free-form structural model from the line segments of a 2D drawing. Montar keeps the
 * segments of the chosen layers, scales them, places them on the drawing plane and can shift them
 * to the lowest corner. It then drops short segments, merges nearby endpoints through a spatial
 * grid, removes duplicate bars and snaps endpoints that sit on the middle of another bar. Each
 * layer becomes a group whose role comes from its name, or else from bar direction, and the lowest
 * nodes may receive supports. Counts and warnings are returned in ImportacaoFeita.
 */
using System.Text;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

public static class ImportacaoDeBarras
{
    public static PapelLivre? PapelPeloNome(string camada)
    {
        var nome = SemAcento(camada).ToUpperInvariant();
        // The first matching substring wins, so order matters: "VIGA CONTRAVENTAMENTO" becomes a
        // brace because "CONTRAV" is tested before "VIGA". Accents are stripped first, so "terça"
        // matches "TERCA".
        foreach (var (pred, papel) in new (string, PapelLivre)[]
        {
            ("CONTRAV", PapelLivre.Contraventamento), ("BRACE", PapelLivre.Contraventamento),
            ("TIRANTE", PapelLivre.Tirante), ("CORRENTE", PapelLivre.Tirante),
            ("PILAR", PapelLivre.Pilar), ("COLUNA", PapelLivre.Pilar), ("COLUMN", PapelLivre.Pilar),
            ("BANZO", PapelLivre.Banzo), ("CHORD", PapelLivre.Banzo),
            ("DIAGONAL", PapelLivre.Diagonal), ("DIAG", PapelLivre.Diagonal),
            ("MONTANTE", PapelLivre.Montante),
            ("TERCA", PapelLivre.Terca), ("PURLIN", PapelLivre.Terca),
            ("CAIBRO", PapelLivre.Caibro), ("RIPA", PapelLivre.Ripa),
            ("TRAVESSA", PapelLivre.Travessa), ("LONGARINA", PapelLivre.Travessa),
            ("VIGA", PapelLivre.Viga), ("BEAM", PapelLivre.Viga),
        })
            if (nome.Contains(pred)) return papel;
        // Null means the name gave no clue, and Montar then picks a role from each bar's
        // direction.
        return null;
    }

    // Camada que só carrega cotas, textos, eixos e hachuras não é estrutura.
    public static bool EhCamadaDeAnotacao(string camada)
    {
        var c = SemAcento(camada).ToUpperInvariant();
        // Matching is by substring on the accent-free upper-case name, so any layer whose name
        // contains one of these words counts.
        return new[] {"COTA", "DIM", "TEXT", "EIXO", "HACH", "CARIMBO", "MOLDURA", "LEGENDA", "DEFPOINTS", "NOTA"}
            .Any(p => c.Contains(p));
    }

    static PapelLivre PapelPelaDirecao(Vetor3 d, PlanoDoDesenho plano)
    {
        var L = d.Comprimento;
        // Zero-length bars and every bar of a plan drawing, where all z are 0, are taken as beams.
        if (L < 1e-12 || plano == PlanoDoDesenho.Planta) return PapelLivre.Viga;
        // This is the cosine of the angle to the vertical. For d = (3, 0, 1) it is 1/3.162 ≈ 0.32,
        // between 0.2 and 0.95, so the bar is a diagonal.
        var eixo = Math.Abs(d.Z) / L;
        if (eixo > 0.95) return PapelLivre.Pilar;
        if (eixo < 0.2)  return PapelLivre.Viga;
        return PapelLivre.Diagonal;
    }

    static string SemAcento(string s)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter plus a combining mark, which the
        // loop drops: "ç" becomes "c".
        var d = s.Normalize(NormalizationForm.FormD);
        foreach (var ch in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>Monta o modelo a partir dos traços lidos de um desenho 2D (DXF ou CAD).</summary>
    public static ImportacaoFeita Montar(IReadOnlyList<TracoDeBarra> tracos, OpcoesDaImportacao o)
    {
        var avisos = new List<string>();
        // The tolerance is floored at 1e-6 so the grid cell size used as a divisor is never zero.
        var tol = Math.Max(1e-6, o.ToleranciaM);

        // 1. posiciona cada traço no plano do modelo
        var escalaUnidade = o.MetrosPorUnidade > 0 && double.IsFinite(o.MetrosPorUnidade) ? o.MetrosPorUnidade : 1.0;
        var traços = new List<(string camada, Vetor3 a, Vetor3 b)>();
        foreach (var t in tracos)
        {
            // A null layer filter keeps every layer.
            if (o.Camadas is not null && !o.Camadas.Contains(t.Camada)) continue;
            // Segments with NaN or infinite coordinates are dropped without being counted
            // anywhere.
            if (!Finito(t.A) || !Finito(t.B)) continue;
            traços.Add((t.Camada, NoPlano(escalaUnidade * t.A, o.Plano), NoPlano(escalaUnidade * t.B, o.Plano)));
        }

        // 2. leva ao canto inferior (menor x, y, z do conjunto) se pedido
        if (o.LevarAOrigem && traços.Count > 0)
        {
            // The corner takes the minimum on each axis separately, so it need not be one of the
            // points.
            var canto = new Vetor3(traços.Min(t => Math.Min(t.a.X, t.b.X)),
                                   traços.Min(t => Math.Min(t.a.Y, t.b.Y)),
                                   traços.Min(t => Math.Min(t.a.Z, t.b.Z)));
            traços = traços.Select(t => (t.camada, t.a - canto, t.b - canto)).ToList();
        }

        // 3. some, funde quase coincidentes, corrige tê
        var curtos = traços.RemoveAll(t => (t.b - t.a).Comprimento < tol);

        var nos   = new List<Vetor3>();
        // Maps a cubic cell of side tol to the node indices inside it. Any node within tol of a
        // point lies in one of the 27 cells around it.
        var grade = new Dictionary<(long, long, long), List<int>>();
        int pontas = 0;

        (long, long, long) Celula(Vetor3 p) =>
            ((long)Math.Floor(p.X / tol), (long)Math.Floor(p.Y / tol), (long)Math.Floor(p.Z / tol));

        // Returns the nearest node within tol, or else adds the point as a new node. A merged node
        // keeps the position of its first endpoint, with no averaging.
        int Achar(Vetor3 p)
        {
            // This counts every endpoint lookup, so pontas minus the node count later gives the
            // number of merges.
            pontas++;
            var (ix, iy, iz) = Celula(p);
            // The search starts at tol, so only nodes at most tol away qualify. On equal distance,
            // the later one found wins.
            var melhor = -1; var dmelhor = tol;
            for (long a = -1; a <= 1; a++)
            for (long b = -1; b <= 1; b++)
            for (long c = -1; c <= 1; c++)
            {
                if (!grade.TryGetValue((ix + a, iy + b, iz + c), out var lista)) continue;
                foreach (var i in lista)
                {
                    var d = (nos[i] - p).Comprimento;
                    if (d <= dmelhor) { dmelhor = d; melhor = i; }
                }
            }
            if (melhor >= 0) return melhor;
            nos.Add(p);
            var celula = (ix, iy, iz);
            if (!grade.TryGetValue(celula, out var l)) grade[celula] = l = new List<int>();
            l.Add(nos.Count - 1);
            return nos.Count - 1;
        }

        var barrasIx = new List<(int a, int b, string camada)>();
        var vistas = new HashSet<(int, int)>();
        foreach (var t in traços)
        {
            var a = Achar(t.a); var b = Achar(t.b);
            // Both ends can merge into one node, and such a segment counts as short.
            if (a == b) { curtos++; continue; }
            // The ordered key makes A→B and B→A the same bar. The first segment's layer is kept.
            var chave = (Math.Min(a, b), Math.Max(a, b));
            if (!vistas.Add(chave)) continue;          // duplicado exato
            barrasIx.Add((a, b, t.camada));
        }

        // For example, 10 segments give 20 lookups, and with 12 nodes created, 8 endpoints were
        // merged.
        var fundidos = pontas - nos.Count;

        // Corrige "tê": extremo de um traço passa por cima do meio de outro.
        int partidos = 0;
        foreach (var p in new HashSet<int>(barrasIx.SelectMany(b => new[] { b.a, b.b })))
        {
            Vetor3 ponto = nos[p];
            foreach (var (a, b, _) in barrasIx)
            {
                if (a == p || b == p) continue;
                Vetor3 A = nos[a], B = nos[b];
                var u = B - A; var L = u.Ponto(u);
                if (L < 1e-12) continue;
                // t is the projection of the node along bar A→B, where 0 is A and 1 is B.
                var t = (ponto - A).Ponto(u) / L;
                var raiz = Math.Sqrt(L);
                // t times the length is the distance along the bar from A. Positions within tol of
                // either end, or beyond them, where t is below 0 or above 1, are skipped.
                if (t * raiz <= tol || (1 - t) * raiz <= tol) continue; // é um extremo
                var q = A + t * u;
                var gap = ponto - q;
                var d = gap.Comprimento;
                // Only gaps from 5e-5 up to tol are closed, so closer points are left as they are.
                if (d > tol || d < 5e-5) continue;
                // The node is moved onto the bar's line. The bar itself is not split, and later
                // checks see the moved position.
                nos[p] = q;
                partidos++;
                // Each node moves at most once, onto the first bar that qualifies.
                break;
            }
        }

        // 5. grupos e papéis
        var grupos      = new List<(string nome, int qtd, PapelLivre papel)>();
        var gruposLivre = new List<GrupoLivre>();
        var barras      = new List<BarraLivre>();
        foreach (var g in barrasIx.GroupBy(b => b.camada))
        {
            var papelDoNome = PapelPeloNome(g.Key);
            var papeis = new List<PapelLivre>();
            foreach (var (a, b, camada) in g)
            {
                // A role found from the name applies to every bar of the layer. Otherwise each bar
                // gets its own role from its direction.
                var papel = papelDoNome ?? PapelPelaDirecao(nos[b] - nos[a], o.Plano);
                papeis.Add(papel);
                barras.Add(new BarraLivre(a, b) { Grupo = g.Key, Papel = papel });
            }
            // The group takes its most frequent role. Ties go to the role seen first, since
            // GroupBy keeps order and the sort is stable.
            var papelDoGrupo = papeis.GroupBy(p => p).OrderByDescending(x => x.Count()).First().Key;
            gruposLivre.Add(GrupoLivre.PadraoDo(papelDoGrupo, g.Key));
            grupos.Add((g.Key, g.Count(), papelDoGrupo));
        }

        // The list can hold nodes no bar uses, such as those from collapsed segments, so supports
        // are chosen only among the used ones.
        var listaDeNos = nos.Select(NoLivre.Em).ToList();

        // 6. nós de apoio: os do nível mais baixo, se o usuário tiver pedido
        if (o.Apoio != ApoioDaImportacao.Nenhum && barras.Count > 0)
        {
            var usados = new HashSet<int>(barras.SelectMany(b => new[] { b.A, b.B }));
            var apoio = o.Apoio == ApoioDaImportacao.Engaste ? Apoio3D.Engaste : Apoio3D.Fixo;
            if (o.Plano == PlanoDoDesenho.Planta)
                avisos.Add("Num desenho em planta todos os nós estão na mesma cota: nenhum apoio foi posto — escolha os nós de apoio no desenho.");
            else
            {
                // Every used node within tol above the lowest z gets the support.
                var zMin = usados.Min(i => listaDeNos[i].Z);
                foreach (var i in usados.Where(i => listaDeNos[i].Z <= zMin + tol))
                    listaDeNos[i] = listaDeNos[i] with { Apoio = apoio };
            }
        }

        var modelo = new ModeloLivre
        {
            Nos    = listaDeNos,
            Barras = barras,
            Grupos = gruposLivre,
            Casos  =
            [
                new("Peso próprio",  TipoDeCarga.PesoProprio),
                new("Permanente",    TipoDeCarga.Permanente),
                new("Sobrecarga",    TipoDeCarga.Sobrecarga),
            ],
        };
        // Only the model from the returned tuple is kept.
        if (modelo.Barras.Count > 0) modelo = modelo.Normalizado().Item1;

        if (curtos > 0) avisos.Add($"{curtos} traço(s) mais curto(s) que a tolerância ficaram de fora.");
        if (modelo.Barras.Count == 0) avisos.Add("Nada virou barra: confira as camadas escolhidas e a unidade.");

        // The segment count is taken after the short segments were removed.
        return new ImportacaoFeita(modelo, traços.Count, fundidos, curtos, partidos, grupos, avisos);
    }

    /// <summary>
    /// Front view puts drawing y on z, and side view puts drawing x on y and drawing y on z. Any
    /// other plane keeps the point unchanged.
    /// </summary>
    static Vetor3 NoPlano(Vetor3 p, PlanoDoDesenho plano) => plano switch
    {
        PlanoDoDesenho.Planta    => new(p.X, p.Y, 0),
        PlanoDoDesenho.Frente    => new(p.X, 0, p.Y),      // DXF: y do desenho vira z
        PlanoDoDesenho.Lateral   => new(0,   p.X, p.Y),
        _                        => p,
    };

    static bool Finito(Vetor3 v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
}
