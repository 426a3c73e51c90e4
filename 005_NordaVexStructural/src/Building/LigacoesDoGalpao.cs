/*
 * Designs steel connections and their drawings. In free mode, supported nodes are grouped by
 * profile, base fixity and effective group. Each group gets a column base plate sized from the
 * worst ultimate reactions, then checked for plate prying, weld and anchor-bolt anchorage, and
 * optionally against its foundation. For trusses, each node where a chord meets bracing is
 * detailed either as a fitted node or as a regular node, and identical nodes are merged by
 * signature with the quantity multiplied by the number of frames. Small helpers give the centroid
 * offset of angle and cold-formed U sections, the factor from that offset, and the weaker of two
 * steels.
 */
namespace NordaVex.Structural.Building;

public static partial class LigacoesDoGalpao
{
#region Constantes de detalhe

    /// <summary>
    /// Grout layer thickness in metres; it is one of the terms added up for the total anchor bolt
    /// length in DaEstruturaLivre.
    /// </summary>
    internal const double Graute = 0.025;
    internal const double Folga = 0.020;

    private const double FolgaDaChapaDeFixacao = 0.08;
    private const double BordaDoChumbadorNaChapa = 0.05;

    private const double EspacamentoDeProjetoNaChapa = 0.10;
    internal const double RaioDaSuspensao = 0.10;
    private const double CobrimentoDaSuspensao = 0.05;

#endregion

#region Ligações do modo livre

    /// <summary>As ligações de uma estrutura montada à mão. A solicitação de cada base é a maior reação dos nós que a formam em alguma combinação última; apoios de mesmo perfil, mesma fixação e mesmo grupo viram uma linha só.</summary>
    public static IReadOnlyList<LigacaoProjetada> DaEstruturaLivre(
        NordaVex.Structural.Livre.ModeloLivreCalculado c, OpcoesDasLigacoes? opcoes = null,
        IReadOnlyList<FundacaoDoApoioLivre>? fundacoes = null)
    {
        // Options are optional; a null argument falls back to a fresh default instance.
        var o = opcoes ?? new OpcoesDasLigacoes();
        // Only ultimate-limit combinations feed the base design; service combinations are dropped
        // here.
        var ult = c.Resultados
            .Where(r => r.Combinacao.Estado == NordaVex.Structural.Model.EstadoLimite.Ultimo)
            .ToList();
        var itens = new List<LigacaoProjetada>();
        foreach (var b in ApoiosComBase(c))
        {
            // Fixed supports are skipped when the free-mode foundation type is PilarEmbutido, so
            // no plate line is produced for them.
            if (b.Engaste && c.Modelo.Opcoes.Fundacao.Tipo == TipoDeFundacaoLivre.PilarEmbutido)
            {
                continue;
            }

            var perfil = b.Perfil;
            // One entry per node and ultimate combination. H is the horizontal resultant of X and
            // Y. M is the resultant of the X and Y moments, but only for fixed bases; pinned bases
            // get 0.
            var cs = new List<(double ZParaCima, double H, double M)>();
            foreach (int no in b.Nos)
            {
                foreach (var r in ult)
                {
                    var res = c.Reacao(no, r);
                    // A node with no reaction in a combination adds nothing.
                    if (res is null)
                    {
                        continue;
                    }

                    var x = res.Value;
                    cs.Add((-x.Forca.Z, System.Math.Sqrt(x.Forca.X * x.Forca.X + x.Forca.Y * x.Forca.Y),
                        b.Engaste ? System.Math.Sqrt(x.Momento.X * x.Momento.X + x.Momento.Y * x.Momento.Y) : 0));
                }
            }

            // If no node of the group has any reaction, the group produces no connection.
            if (cs.Count == 0)
            {
                continue;
            }

            // A negative ZParaCima means compression on the base, so compression is the largest of
            // -Z and uplift is the largest of +Z. Each is floored at zero, which gives 0 when no
            // combination pulls that way.
            double arr = cs.Max(x => System.Math.Max(0, -x.ZParaCima));
            double tr = cs.Max(x => System.Math.Max(0, x.ZParaCima));
            // H and M are enveloped independently, so they may come from different combinations
            // than the governing axial force.
            double h = cs.Max(x => x.H);
            double m = cs.Max(x => x.M);
            string nome = b.Nome;
            // The plate is sized for the profile depth and width using the envelope values and
            // ChumbadorA36 anchors. It returns the plate and its checks, which are copied into
            // this connection's result.
            var (chapa, dimVer) = NordaVex.Structural.Design.Connections.Nbr8800Connections.DimensionarChapaDeBase(
                perfil.P.Altura, perfil.P.Largura, arr, tr, h, m,
                ConcretoDaFundacaoLivre, o.AcoDasChapas, NordaVex.Structural.Design.Connections.ClasseDeParafuso.ChumbadorA36, nome);
            var vb = new Design.ResultadoDaVerificacao { Peca = nome, Perfil = perfil.Nome };
            vb.Verificacoes.AddRange(dimVer.Verificacoes);
            vb.Avisos.AddRange(dimVer.Avisos);

            var l = new LigacaoProjetada
            {
                Nome = nome,
                Tipo = TipoDeLigacao.BaseDoPilar,
                Quantidade = b.Nos.Count,
                Verificacao = vb,
            };
            l.Chapas.Add(new ChapaDaLigacao("Chapa de base", chapa.Espessura,
                DesenhoDaLigacao.Retangulo(-chapa.Comprimento / 2, -chapa.Largura / 2, chapa.Comprimento / 2, chapa.Largura / 2)));
            // The weld gets the whole per-combination list rather than the envelope.
            SoldaDoPerfil("Solda do perfil na chapa de base", perfil, cs, chapa.Espessura, o.AcoDasChapas, o, vb, l);

            // espessura de verificação da chapa: contra a alavanca da raiz do perfil na chapa
            double ph = perfil.P.Altura, pb = perfil.P.Largura;
            // Bolts are split into two lines along X, so the row count is half the bolt count, at
            // least 1. For example, 6 bolts give 3 rows and 1 bolt gives 1 row.
            int linhas = System.Math.Max(1, chapa.Chumbadores / 2);
            // Lever arm from the profile face to the bolt line, never below 15 mm. For example,
            // PosicaoX 0.15 with a 0.20 deep profile gives 0.05.
            double braco = System.Math.Max(chapa.PosicaoX - ph / 2d, 0.015);
            // Plate width tributary to each row of bolts.
            double pa = chapa.Largura / linhas;
            double ech = NordaVex.Structural.Design.Connections.ElementosDeLigacao.EspessuraContraAlavanca(chapa.TracaoPorChumbador, braco, pa, o.AcoDasChapas);
            // The final thickness is the commercial size covering both the sizing thickness and
            // the prying thickness.
            double espc = NordaVex.Structural.Design.Connections.ElementosDeLigacao.EspessuraComercial(System.Math.Max(chapa.Espessura, ech));
            // The prying check is reported only when the bolts actually carry tension.
            if (chapa.TracaoPorChumbador > 1e-9)
            {
                vb.Acrescentar("Chapa de base contra a alavanca dos chumbadores", "NBR 8800:2008, 6.3.5.2-a", ech, espc, "m",
                    $"T = {chapa.TracaoPorChumbador:0.##} kN por chumbador, b = {Mm(braco)}, p = {Mm(pa)}", null);
            }

            // The base plate added above is always the first entry; it is replaced by a copy
            // carrying the final thickness.
            l.Chapas[0] = l.Chapas[0] with { Espessura = espc };

            // Ancoragem do chumbador com gancho (NBR 6118:2014): a parcela do esforço levada ao concreto é a
            // tração por chumbador dividida pela capacidade do parafuso à tração.
            double usoChumb = System.Math.Clamp(chapa.TracaoPorChumbador /
                System.Math.Max(NordaVex.Structural.Design.Connections.Nbr8800Connections.TracaoDoParafuso(chapa.DiametroDoChumbador,
                    NordaVex.Structural.Design.Connections.ClasseDeParafuso.ChumbadorA36), 1e-9), 0.30, 1.0);
            // The diameter goes in multiplied by 1000 and the result is divided by 1000, then
            // passed to Acima with 0.05. The anchorage is never shorter than the plate's own
            // ComprimentoDeAncoragem.
            double chumbComp = System.Math.Max(
                Acima(NordaVex.Core.Building.RebarDetailing.AncoragemNecessaria(chapa.DiametroDoChumbador * 1000,
                    ConcretoDaFundacaoLivre.Fck / 1000d, NordaVex.Core.Building.CategoriaDoVergalhao.CA25, true /* com gancho */, usoChumb,
                    true, 1.4) / 1000d, 0.05),
                chapa.ComprimentoDeAncoragem);

            // Total bolt length is anchorage + grout + plate + 1.2 diameters + 30 mm. For example,
            // 0.40 + 0.025 + 0.025 + 1.2×0.019 + 0.030 = 0.5028 m.
            double compv = chumbComp + Graute + espc + 1.2 * chapa.DiametroDoChumbador + 0.030;
            l.Parafusos.Add(new ParafusosDaLigacao(NordaVex.Structural.Design.Connections.ClasseDeParafuso.ChumbadorA36,
                chapa.DiametroDoChumbador, compv, chapa.Chumbadores));
            vb.Avisos.Add(
                $"Concreto do bloco tomado como {ConcretoDaFundacaoLivre.Nome} (referência): confira com o projeto de fundação. " +
                $"Chumbadores com gancho, ancorados {chumbComp * 100d:0} cm (NBR 6118:2014, 9.4.2).");
            l.Resumo = $"chapa {espc * 1000d:0.##} × {chapa.Largura * 1000d:0} × {chapa.Comprimento * 1000d:0}; {chapa.Chumbadores} chumbadores " +
                       $"ø{chapa.DiametroDoChumbador * 1000d:0} × {compv * 1000d:0} mm";

            // The drawing is in plan, centred on the column axis, with the plate and the profile
            // outline as rectangles.
            var dd = l.Desenho;
            dd.Chapas.Add(DesenhoDaLigacao.Retangulo(-chapa.Comprimento / 2, -chapa.Largura / 2, chapa.Comprimento / 2, chapa.Largura / 2));
            dd.Pecas.Add(DesenhoDaLigacao.Retangulo(-ph / 2, -pb / 2, ph / 2, pb / 2));

            double xf = chapa.PosicaoX;
            double yf = chapa.PosicaoY;
            for (int i = 0; i < linhas; i++)
            {
                // Rows are evenly spaced from -PosicaoY to +PosicaoY, with a single row at y = 0.
                // For example, 3 rows with PosicaoY 0.10 sit at -0.10, 0 and 0.10. Each row has
                // one hole at -PosicaoX and one at +PosicaoX.
                double y = linhas == 1 ? 0 : -yf + 2d * yf * i / (linhas - 1);
                dd.Furos.Add((new NordaVex.Core.Geometry.Point2(-xf, y), chapa.DiametroDoFuro));
                dd.Furos.Add((new NordaVex.Core.Geometry.Point2(xf, y), chapa.DiametroDoFuro));
            }

            // Dimension lines along the lower edge and the right edge, drawn with opposite-signed
            // offsets.
            dd.Cotas.Add(new CotaDoDetalhe(new NordaVex.Core.Geometry.Point2(-chapa.Comprimento / 2, -chapa.Largura / 2),
                new NordaVex.Core.Geometry.Point2(chapa.Comprimento / 2, -chapa.Largura / 2), -0.04));
            dd.Cotas.Add(new CotaDoDetalhe(new NordaVex.Core.Geometry.Point2(chapa.Comprimento / 2, -chapa.Largura / 2),
                new NordaVex.Core.Geometry.Point2(chapa.Comprimento / 2, chapa.Largura / 2), 0.04));
            dd.Textos.Add((new NordaVex.Core.Geometry.Point2(-chapa.Comprimento / 2, chapa.Largura / 2 + 0.03), "Base " + perfil.Nome));

            if (fundacoes is not null)
            {
                // The foundation is matched by base name; if none matches, null is passed on.
                VerificarNaFundacaoLivre(c, b, l, chapa, espc, chumbComp, cs, fundacoes.FirstOrDefault(f => f.Base == b.Nome), o.AcoDasChapas);
            }

            itens.Add(l);
        }

        return itens;
    }

    /// <summary>Os apoios com base sob o pilar, desde que a barra tenha perfil de aço verificado.</summary>
    public static IReadOnlyList<ApoiosDaBase> ApoiosComBase(NordaVex.Structural.Livre.ModeloLivreCalculado c) => Apoios(c, false);

    /// <summary>
    /// Same support search as ApoiosComBase, but over concrete bars.
    /// </summary>
    public static IReadOnlyList<ApoiosDaBase> ApoiosComBaseDeConcreto(NordaVex.Structural.Livre.ModeloLivreCalculado c) => Apoios(c, true);

    private static IReadOnlyList<ApoiosDaBase> Apoios(NordaVex.Structural.Livre.ModeloLivreCalculado c, bool deConcreto)
    {
        var modelo = c.Modelo;
        // deConcreto: as barras de concreto em vez das de aço.
        var perfilDaBarra = c.Barras.Where(b => deConcreto ? b.DeConcreto : !b.ForaDoAco).ToDictionary(b => b.Barra, b => b.Perfil);
        var cs = new List<(int No, int Barra, NordaVex.Structural.Sections.SteelProfile Perfil, bool Fixo)>();
        for (int n = 0; n < modelo.Nos.Count; n++)
        {
            var no = modelo.Nos[n];
            if (!no.Apoio.Uz || no.SemBase || no.Fixacao is not null)
            {
                continue; // sem apoio vertical, sem base ou com fixação própria
            }

            // a barra com eixo mais vertical que chega
            int b = -1;
            double vert = -1;
            for (int i = 0; i < modelo.Barras.Count; i++)
            {
                if (!modelo.Barras[i].Toca(n) || !perfilDaBarra.ContainsKey(i))
                {
                    continue;
                }

                var d = (modelo.Nos[modelo.Barras[i].B].Posicao - modelo.Nos[modelo.Barras[i].A].Posicao).Normalizado();
                double v = System.Math.Abs(d.Z);
                if (v > vert)
                {
                    vert = v;
                    b = i;
                }
            }

            // A node with no eligible bar touching it gets no base.
            if (b >= 0)
            {
                // A base counts as fixed when either rotation, Rx or Ry, is restrained.
                cs.Add((n, b, perfilDaBarra[b], no.Apoio.Rx || no.Apoio.Ry));
            }
        }

        // Nodes with the same profile name, fixity and effective group form one entry, represented
        // by the first node's profile.
        return cs.GroupBy(x => (x.Perfil.Nome, x.Fixo, Grupo: NordaVex.Structural.Livre.ModeloLivre.GrupoEfetivo(modelo.Barras[x.Barra])))
            .Select(g => new ApoiosDaBase(g.Key.Grupo, g.First().Perfil, g.Key.Fixo, g.Select(x => x.No).ToList())).ToList();
    }

#endregion

#region Nós da tesoura

    /// <summary>Os nós da tesoura onde banzos e travas se encontram.</summary>
    private static IEnumerable<LigacaoProjetada> NosDaTesoura(Entrada e, OpcoesDasLigacoes o, List<NordaVex.Structural.Analysis.ResultadoDaAnalise> ult, List<string> avisos)
    {
        var p = e.Projeto;
        var mod = e.Modelo;
        if (p.AlmaCheia)
        {
            // sem trelicas, nao ha nos a detalhar.
            return [];
        }

        var banzos = mod.Banzos;
        var travas = mod.Travas;
        // Only brace endpoints that are also chord endpoints count. They are ordered by X then Y
        // so the list order is repeatable.
        var nos = travas.SelectMany(b => new[] { b.Inicio, b.Fim }).Distinct()
            .Where(nn => banzos.Any(b => b.Inicio == nn || b.Fim == nn)).OrderBy(nn => nn.X).ThenBy(nn => nn.Y).ToList();
        var itens = new List<LigacaoProjetada>();
        foreach (var n in nos)
        {
            var nosBanzos = banzos.Where(b => b.Inicio == n || b.Fim == n).ToList();
            var ts = travas.Where(b => b.Inicio == n || b.Fim == n).ToList();
            // A node is rigid only when the truss-to-column connection is Rigida and a column also
            // ends there.
            bool rigida = p.LigacaoEfetiva == LigacaoTesouraPilar.Rigida
                          && mod.Pilares.Any(b => b.Inicio == n || b.Fim == n);
            // The fitted detail needs encaixe enabled, welded nodes, a non-rigid node and at least
            // one brace. Every chord and brace must also qualify, and every brace must fit every
            // chord.
            bool encaixe = o.Encaixe && o.Nos == LigacaoDosNos.Soldada && !rigida && ts.Count > 0
                           && nosBanzos.All(b => EncaixeNaTesoura.EhBanzoDeEncaixe(b.Perfil))
                           && ts.All(t => EncaixeNaTesoura.EhAlmaDeEncaixe(t.Perfil) && nosBanzos.All(b => EncaixeNaTesoura.Encaixa(b.Perfil, t.Perfil)));
            itens.Add(encaixe ? NoEncaixado(n, nosBanzos, ts, o, ult) : No(n, nosBanzos, ts, rigida, p, o, ult, avisos));
        }

        // Identical nodes are merged, with quantities multiplied by the number of frames.
        return Agrupar(itens, p.NumeroDePorticos);
    }

#endregion

#region Agrupar e copiar

    /// <summary>Agrupa as ligações de mesma assinatura, ficando com a mais aproveitada; a quantidade conta os pórticos.</summary>
    internal static List<LigacaoProjetada> Agrupar(List<LigacaoProjetada> itens, int porticos)
    {
        var saida = new List<LigacaoProjetada>();
        foreach (var g in itens.GroupBy(Assinatura))
        {
            // Within a group, the item with the highest Aproveitamento represents all of them, so
            // its checks are the governing ones.
            var item = g.MaxBy(i => i.Aproveitamento)!;
            var agrupada = new LigacaoProjetada
            {
                Nome = g.Count() == 1 ? item.Nome : $"{item.Nome} (e {g.Count() - 1} iguais)",
                Tipo = item.Tipo,
                Quantidade = g.Count() * porticos,
                Verificacao = item.Verificacao,
                Resumo = item.Resumo,
                Ancoragem = item.Ancoragem,
            };
            agrupada.Chapas.AddRange(item.Chapas);
            agrupada.Parafusos.AddRange(item.Parafusos);
            agrupada.Soldas.AddRange(item.Soldas);
            Copiar(item.Desenho, agrupada.Desenho);
            saida.Add(agrupada);
        }

        return saida;
    }

    /// <summary>
    /// Sizes are scaled and rounded to whole numbers so that near-equal values share a key.
    /// Thickness is rounded to 0.1 mm and lengths to 1 mm; for example, a 0.0125 m plate writes
    /// "125".
    /// </summary>
    private static string Assinatura(LigacaoProjetada l) =>
        $"{l.Tipo}|{l.Resumo}|" +
        string.Join(";", l.Chapas.Select(c => $"{c.Espessura * 1e4:0}:{c.Area * 1e5:0}:{c.PorLigacao}")) + "|" +
        string.Join(";", l.Parafusos.Select(x => $"{x.Diametro * 1e4:0}:{x.Comprimento * 1e3:0}:{x.PorLigacao}")) + "|" +
        string.Join(";", l.Soldas.Select(x => $"{x.Perna * 1e4:0}:{x.Comprimento * 1e3:0}"));

    private static void Copiar(DesenhoDaLigacao de, DesenhoDaLigacao para)
    {
        // Every drawing list is appended, so the grouped item carries the representative's full
        // drawing.
        para.Pecas.AddRange(de.Pecas);
        para.Chapas.AddRange(de.Chapas);
        para.Furos.AddRange(de.Furos);
        para.Soldas.AddRange(de.Soldas);
        para.Eixos.AddRange(de.Eixos);
        para.Textos.AddRange(de.Textos);
        para.Cotas.AddRange(de.Cotas);
    }

#endregion

    internal static double Excentricidade(NordaVex.Structural.Sections.SteelProfile perfil)
    {
        // Checks run in order: single angle, box (zero), double angle, built-up cold-formed,
        // single cold-formed, otherwise zero. A null profile also yields zero.
        return perfil?.Angulo is { } g
            ? ExcentricidadeDaCantoneira(g)
            : perfil?.Composto is { Tipo: NordaVex.Structural.Sections.TipoDeComposto.Caixa } ? 0d
            : perfil?.Composto is { Tipo: NordaVex.Structural.Sections.TipoDeComposto.DuplaCantoneira, Cantoneira: { } dc }
                ? ExcentricidadeDaCantoneira(dc)
                : perfil?.Composto?.Frio is { } cf ? ExcentricidadeDoU(cf)
                : perfil?.Frio is { } f ? ExcentricidadeDoU(f) : 0d;

        double ExcentricidadeDaCantoneira(NordaVex.Structural.Sections.AngleShape g)
        {
            // Centroid distance from the back of one leg. For example, an equal 50×5 mm angle
            // gives (6.25e-7 + 6.1875e-6) / 4.75e-4 ≈ 0.0143 m.
            double a = g.A1 + g.A2 - g.T, t = g.T;
            return ((g.A1 * t * t / 2.0) + ((g.A2 - t) * t * (t + ((g.A2 - t) / 2.0)))) / (a * t);
        }

        double ExcentricidadeDoU(NordaVex.Structural.Sections.ColdFormedShape i)
        {
            // The web centroid sits at t/2, each flange at Bf/2, and each lip at Bf from the web
            // back, all weighted by area.
            double t = i.T, area = ((i.Bw + (2 * i.Bf) + (2 * i.D)) * t);
            return ((i.Bw * t * t / 2.0) + (2 * i.Bf * t * (i.Bf / 2.0)) + (2 * i.D * t * i.Bf)) / area;
        }
    }

    internal static double Ct(double ec, double lc)
    {
        // No offset returns 1; a zero length with a nonzero offset returns 0.
        if (ec <= 1e-9)
        {
            return 1.0;
        }

        if (lc <= 1e-9)
        {
            return 0.0;
        }

        // For example, ec 0.014 with lc 0.10 gives 0.86, while lc 0.20 gives 0.93, which is capped
        // to 0.9.
        return System.Math.Min(0.9, 1.0 - (ec / lc));
    }

    /// <summary>O aço mais fraco rege: a menor Fu entre os dois.</summary>
    private static NordaVex.Structural.Materials.SteelGrade MaisFraco(NordaVex.Structural.Materials.SteelGrade a, NordaVex.Structural.Materials.SteelGrade b) => a.Fu <= b.Fu ? a : b;
}
