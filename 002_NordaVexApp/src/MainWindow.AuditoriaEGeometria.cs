using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    // ==========================================================
    // Recuperação do que ficou ruim num DWG
    // ==========================================================
    internal sealed record AchadosDaAuditoria(
        List<Entity> NaoFinitas, List<Entity> SemCamada, int TextosVazios, int LinhasNulas, List<string> ReferenciasPerdidas);

    internal static AchadosDaAuditoria AuditarDocumento(Document doc)
    {
        // Layer names are matched without regard to case.
        var camadas = new HashSet<string>(doc.Layers.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
        var naoFinitas = new List<Entity>();
        var semCamada = new List<Entity>();
        int vazios = 0, nulas = 0;
        foreach (var e in doc.ModelEntities)
        {
            // Arms not listed pass. Circles and arcs also need a positive radius, so zero or
            // negative counts as invalid.
            bool ok = e switch
            {
                LineEntity l => Finito(l.Start) && Finito(l.End),
                CircleEntity c => Finito(c.Center) && double.IsFinite(c.Radius) && c.Radius > 0,
                ArcEntity a => Finito(a.Center) && double.IsFinite(a.Radius) && a.Radius > 0
                    && double.IsFinite(a.StartAngle) && double.IsFinite(a.EndAngle),
                PolylineEntity p => p.Vertices.All(v => Finito(v.Point) && double.IsFinite(v.Bulge)),
                TextEntity t => Finito(t.Position) && double.IsFinite(t.Height) && double.IsFinite(t.Rotation),
                _ => true,
            };
            // An object with bad coordinates is not checked further, so it lands in only one list
            // and is never both removed and copied.
            if (!ok) naoFinitas.Add(e);
            else
            {
                if (e.Layer == null || !camadas.Contains(e.Layer.Name)) semCamada.Add(e);
                if (e is TextEntity t2 && t2.Value is { } v && v.Trim().Length == 0) vazios++;
                // Lines shorter than 1e-12 are only counted, never repaired.
                if (e is LineEntity l2 && l2.Start.DistanceTo(l2.End) < 1e-12) nulas++;
            }
        }
        var refs = new List<string>();
        foreach (var b in doc.Blocks.Values.Where(b => b.IsExternalReference))
        {
            var caminho = b.ResolvedPath;
            // A missing resolved path counts as lost the same way as a file that is not on disk.
            if (caminho == null || !File.Exists(caminho)) refs.Add("referência externa " + b.Name + ": " + b.ExternalReferencePath);
        }
        foreach (var d in doc.ImageDefinitions.Values.Where(d =>
        {
            var caminho = d.ResolvedPath;
            return caminho == null || !File.Exists(caminho);
        }))
            refs.Add($"{(d.IsPdf ? "PDF de fundo" : "imagem")} {d.Name}: {d.FilePath}");
        return new AchadosDaAuditoria(naoFinitas, semCamada, vazios, nulas, refs);
    }

    void Recuperar()
    {
        ExecutarComandoInterativo("RECUPERAR", async ctx =>
        {
            var a = AuditarDocumento(_session.Document);
            var partes = new List<string>
            {
                $"{a.NaoFinitas.Count} objeto(s) com coordenada inválida",
                $"{a.SemCamada.Count} objeto(s) em camada inexistente",
                $"{a.TextosVazios} texto(s) vazio(s)",
                $"{a.LinhasNulas} linha(s) de comprimento zero",
                $"{a.ReferenciasPerdidas.Count} referência(s)/imagem(ns) não achada(s)"
            };
            var relatorio = "RECUPERAR: " + string.Join("; ", partes) + "."
                + (a.ReferenciasPerdidas.Count > 0 ? " Perdidas: " + string.Join(" | ", a.ReferenciasPerdidas.Take(5)) + (a.ReferenciasPerdidas.Count > 5 ? " …" : "") : "");
            // Empty texts, zero-length lines and lost references are only reported. With nothing
            // to remove or relayer, the prompt is skipped.
            if (a.NaoFinitas.Count + a.SemCamada.Count == 0) return relatorio + " Nada a consertar.";
            var conserta = await ctx.GetStringAsync(new StringPromptOptions("Consertar (tirar o que tem coordenada inválida e levar o sem camada para a 0)? S ou N (padrão S)")
            { PermiteVazio = true });
            if (conserta.Status == PromptStatus.Cancel) return relatorio;
            var escolha = conserta.Text.Trim().ToUpperInvariant();
            // An empty answer means yes, since the prompt allows empty input.
            if (escolha is "N" or "NAO" or "NÃO") return relatorio;
            // Falls back to the first layer when "0" is absent. This assumes the document has at
            // least one layer.
            var zero = _session.Document.Layers.FirstOrDefault(l => l.Name == "0") ?? _session.Document.Layers.First();
            // O que não tem coordenada boa some; o que não tem camada válida vai, como cópia, para "0".
            var novosSemCamada = new List<Entity>();
            foreach (var e in a.SemCamada)
            {
                var c = e.CloneEntity();
                c.Layer = zero;
                novosSemCamada.Add(c);
            }
            // Both lists are replaced in one command. Invalid objects get no replacement, and the
            // rest get their relayered clones, so a single undo restores all of it.
            var resultados = a.NaoFinitas.Concat(a.SemCamada).ToList();
            _session.Run(new ReplaceEntitiesCommand(resultados, novosSemCamada, "Recuperar"));
            return relatorio + $" Consertado: {a.NaoFinitas.Count} removido(s), {a.SemCamada.Count} levado(s) para a camada {zero.Name}.";
        });
    }

    // Nome de papel pelo tamanho real (milímetros).
    internal static string NomeDoFormato(double largura, double altura)
    {
        // Orientation is ignored by comparing the long side and the short side. Matching allows 2
        // mm of slack, and anything else is printed as its rounded size.
        double g = System.Math.Max(largura, altura), p = System.Math.Min(largura, altura);
        foreach (var (nome, (w, h)) in new[] { ("A0", Layout.A0), ("A1", Layout.A1), ("A2", Layout.A2), ("A3", Layout.A3), ("A4", Layout.A4) })
            if (System.Math.Abs(g - w) <= 2 && System.Math.Abs(p - h) <= 2) return nome;
        return $"{g:0}×{p:0} mm";
    }

    internal static TableSpec ListaDePranchas(Document doc, DrawingUnit unidade, double alturaDoTexto)
    {
        var spec = new TableSpec { AlturaDoTexto = alturaDoTexto, AlturaDaLinha = alturaDoTexto * 2.2 };
        spec.Cabecalho.AddRange(new[] { "Nº", "PRANCHA", "FORMATO", "ESCALA" });
        int n = 1;
        foreach (var l in doc.Layouts.OrderBy(x => x.TabOrder))
        {
            // The scale comes from the first viewport in the layout. Layouts with no viewport, or
            // a non-positive denominator, show a dash.
            var clip = l.Entities.OfType<ViewportEntity>().Select(v => (double?)v.DenominadorDaEscala(unidade, l.MilimetrosPorUnidade)).FirstOrDefault();
            spec.Linhas.Add(new List<string>
            {
                n.ToString("00"), l.Name, NomeDoFormato(l.PaperWidth, l.PaperHeight),
                clip.HasValue && clip.Value > 0 ? $"1:{clip.Value:0.#}" : "—"
            });
            n++;
        }
        return spec;
    }

#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
    void ListaDePranchasNoDesenho() => ExecutarComandoInterativo("LISTADEPRANCHAS", async ctx =>
    {
        var spec = ListaDePranchas(_session.Document, _session.State.Grid.Unit, AlturaDeAnotacao());
        var pt = await ctx.GetPointAsync(new PointPromptOptions("Canto da tabela — ESC para não inserir"));
        if (pt.Status == PromptStatus.Cancel) return "LISTADEPRANCHAS: cancelado";
        foreach (var item in spec.Montar(pt.Point, _session.ActiveLayer)) _session.AddEntity(item);
        return $"LISTADEPRANCHAS: {spec.Linhas.Count} prancha(s).";
    });
#else
    void ListaDePranchasNoDesenho() => ExecutarComandoInterativo("LISTADEPRANCHAS", ExecutarListaDePranchasAsync);
#endif

    void PropriedadesRapidas()
    {
        _config.PropriedadesRapidas = !_config.PropriedadesRapidas;
        // The setting is not persisted while a script is running.
        if (!RodandoLinhas) _config.Salvar();
        Registrar(_config.PropriedadesRapidas
            ? "Propriedades rápidas LIGADAS: a paleta abre ao selecionar qualquer objeto."
            : "Propriedades rápidas DESLIGADAS: a paleta só abre sozinha para elementos do modelo.");
        AtualizarPaletaDePropriedades();
    }

#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
    void Mesclar() => ExecutarComandoInterativo("MESCLAR", async ctx =>
    {
        var alvoPick = await ctx.GetPointAsync(new PointPromptOptions("MESCLAR — objeto destino (mantém a camada/cor dele)"));
        if (alvoPick.Status == PromptStatus.Cancel) return "MESCLAR: cancelado";
        var alvo = TrimTool.ObjetoSobOCursor(_session, alvoPick.Point, MergeTool.PodeMesclar);
        if (alvo == null) return "MESCLAR: nada compatível sob o cursor (linha/arco no destino, linha/arco/polilinha na origem, mesmo plano).";
        var origemPick = await ctx.GetPointAsync(new PointPromptOptions("MESCLAR — objeto a absorver (será apagado)"));
        if (origemPick.Status == PromptStatus.Cancel) return "MESCLAR: cancelado";
        // The second pick leaves out the target, so a curve is never merged with itself.
        var origem = TrimTool.ObjetoSobOCursor(_session, origemPick.Point, e => !ReferenceEquals(e, alvo) && MergeTool.PodeMesclar(e));
        if (origem == null) return "MESCLAR: nada compatível sob o cursor no segundo clique.";
        var (resultado, relatorio) = MergeTool.Mesclar(alvo, origem);
        if (resultado == null) return "MESCLAR: " + (relatorio ?? "não foi possível.");
        // The source is removed and the merged result put in place as one undoable command.
        _session.Run(new TrimObjectsCommand(origem, resultado, "Mesclar"));
        return "MESCLAR: " + resultado.GetType().Name + (relatorio != null ? " — " + relatorio : "") + ".";
    });
#else
    void Mesclar() => ExecutarComandoInterativo("MESCLAR", ExecutarMesclarCurvasAssistidoAsync);
#endif

    // Repete o pedido de clique até achar um objeto que sirva; cancelar devolve null.
    async Task<(Entity objeto, Point2 clique)?> EscolherObjetoComPonto(CommandContext ctx, string pergunta, Func<Entity, bool> serve)
    {
        while (true)
        {
            var p = await ctx.GetPointAsync(new PointPromptOptions(pergunta));
            // Any status other than Ok ends the loop, not only Cancel.
            if (p.Status != PromptStatus.OK) return null;
            var e = TrimTool.ObjetoSobOCursor(_session, p.Point, serve);
            if (e != null) return (e, p.Point);
            InfoText.Text = "Não achei um objeto que sirva nesse ponto — clique em cima dele.";
        }
    }

    // Extremo da linha/arco/polilinha aberta mais perto do clique e a direção (unitária) para fora da curva.
    internal static (Point2 ponta, Point2 direcao)? PontaDaCurva(Entity e, Point2 clique)
    {
        Point2 Unit(double x, double y)
        {
            double s = System.Math.Sqrt(x * x + y * y);
            // A zero-length line has no direction, so it falls back to +X instead of dividing by
            // zero.
            return s < 1e-12 ? new Point2(1, 0) : new Point2(x / s, y / s);
        }
        switch (e)
        {
            case LineEntity l:
            {
                bool doInicio = clique.DistanceTo(l.Start) <= clique.DistanceTo(l.End);
                var ponta = doInicio ? l.Start : l.End;
                var outra = doInicio ? l.End : l.Start;
                return (ponta, Unit(ponta.X - outra.X, ponta.Y - outra.Y));
            }
            case ArcEntity a:
            {
                bool doInicio = clique.DistanceTo(a.StartPoint) <= clique.DistanceTo(a.EndPoint);
                double ang = doInicio ? a.StartAngle : a.EndAngle;
                // The CCW tangent at angle ang is (−sin, cos). At the start point it is negated so
                // that, like the end, it points out of the arc.
                var tangente = new Point2(-System.Math.Sin(ang), System.Math.Cos(ang));
                return (doInicio ? a.StartPoint : a.EndPoint, doInicio ? new Point2(-tangente.X, -tangente.Y) : tangente);
            }
            case PolylineEntity p when !p.IsClosed && p.Vertices.Count >= 2:
            {
                bool doInicio = clique.DistanceTo(p.Vertices[0].Point) <= clique.DistanceTo(p.Vertices[^1].Point);
                // k is the index of the first vertex of the end segment, and the bulge is read
                // from that vertex. The check for at least two vertices keeps k + 1 in range.
                int k = doInicio ? 0 : p.Vertices.Count - 2;
                var v0 = p.Vertices[k].Point;
                var v1 = p.Vertices[k + 1].Point;
                // Converts the bulge to the half-angle between the chord and the segment's tangent
                // at each end. For example, bulge 1 gives 2·atan(1) = π/2, which is a semicircle
                // leaving at 90° off the chord.
                double meioAngulo = 2 * System.Math.Atan(p.Vertices[k].Bulge);
                double corda = System.Math.Atan2(v1.Y - v0.Y, v1.X - v0.X);
                if (doInicio)
                {
                    // At the first vertex the tangent is the chord rotated back by the half-angle.
                    // It is then negated so the direction points outward, away from the rest of
                    // the polyline.
                    double saida = corda - meioAngulo;
                    return (v0, new Point2(-System.Math.Cos(saida), -System.Math.Sin(saida)));
                }
                // At the last vertex the tangent is the chord rotated forward by the half-angle.
                // It already points outward, past the end.
                double chegada = corda + meioAngulo;
                return (v1, new Point2(System.Math.Cos(chegada), System.Math.Sin(chegada)));
            }
            default:
                return null;
        }
    }

    // Curva de mistura (Bézier cúbica) de p0 a p3, saindo na direção d0 e chegando pela direção d3.
    internal static List<Point2>? CurvaDeMistura(Point2 p0, Point2 d0, Point2 p3, Point2 d3, int trechos = 32)
    {
        double distancia = p0.DistanceTo(p3);
        // Coincident ends give no blend, so the caller gets null.
        if (distancia < 1e-9) return null;
        // Control arms are a third of the chord. For example, ends 30 apart put c1 and c2 10 units
        // along d0 and d3. d0 and d3 are expected to be unit vectors for that spacing to hold.
        double braco = distancia / 3;
        var c1 = new Point2(p0.X + braco * d0.X, p0.Y + braco * d0.Y);
        // d3 is the outward direction at the end point, so the second control point sits outside
        // the target curve. The blend then arrives there heading against d3.
        var c2 = new Point2(p3.X + braco * d3.X, p3.Y + braco * d3.Y);
        var pontos = new List<Point2>(trechos + 1);
        // Gives trechos + 1 points including both ends. For example, the default 32 yields 33
        // points.
        for (int i = 0; i <= trechos; i++)
        {
            double t = (double)i / trechos, u = 1 - t;
            double x = u * u * u * p0.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * p3.X;
            double y = u * u * u * p0.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * p3.Y;
            pontos.Add(new Point2(x, y));
        }
        return pontos;
    }

    void CotaDeArco() => ExecutarComandoInterativo("COTAARCO", async ctx =>
    {
        var r = await EscolherObjeto(ctx, "COTAARCO: clique no arco a cotar", e => e is ArcEntity);
        if (r is not ArcEntity arco)
            return null;
        var p = await ctx.GetPointAsync(new PointPromptOptions("Por onde passa a cota (clique do lado de fora, ou de dentro)")
        { BasePoint = arco.Center });
        if (p.Status != PromptStatus.OK) return null;
        var d = arco.Center.DistanceTo(p.Point);   // raio da linha de cota
        // A radius of zero gives no usable side or position for the dimension arc.
        if (d < 1e-9) return "COTAARCO: o ponto da cota não pode ser o centro do arco.";
        var trio = MontarCotaDeArco(arco, d, AlturaDeAnotacao(), _session.ActiveLayer);
        _session.Run(new AddEntitiesCommand(trio.Select(x => _session.Estampar(x)).ToList(), "Cota de arco", false));
        return "Cota de arco: " + ComprimentoDoArco(arco).ToString("N2", Pt) + " un.";
    });

    internal static double ComprimentoDoArco(ArcEntity a)
    {
        double span = a.EndAngle - a.StartAngle;
        while (span <= 0) span += 2 * System.Math.PI;
        return a.Radius * span;
    }

    // Cota de arco: arco-guia na linha de cota (mesmo centro), duas linhas de chamada
    // e texto "⌒ <comprimento>".
    internal static System.Collections.Generic.List<Entity> MontarCotaDeArco(ArcEntity arco, double raioDaCota, double altura, Layer camada)
    {
        Point2 No(double m, double ang) => new(arco.Center.X + m * System.Math.Cos(ang), arco.Center.Y + m * System.Math.Sin(ang));
        double span = arco.EndAngle - arco.StartAngle; while (span <= 0) span += 2 * System.Math.PI;
        double mid = arco.StartAngle + span / 2;
        // lado is +1 when the dimension line is outside the arc and −1 inside. It flips the
        // offsets of the extension lines and the text to that side.
        double lado = raioDaCota >= arco.Radius ? 1 : -1;
        double gap = lado * altura * 0.6;
        var trio = new System.Collections.Generic.List<Entity>();
        trio.Add(new ArcEntity { Layer = camada, Color = camada.Color, Center = arco.Center, Radius = raioDaCota, StartAngle = arco.StartAngle, EndAngle = arco.EndAngle });
        // Extension lines start 0.3·height off the arc and run 0.6·height past the dimension arc,
        // both toward the same side.
        trio.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = No(arco.Radius + lado * altura * 0.3, arco.StartAngle), End = No(raioDaCota + gap, arco.StartAngle) });
        trio.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = No(arco.Radius + lado * altura * 0.3, arco.EndAngle), End = No(raioDaCota + gap, arco.EndAngle) });
        var comp = "⌒ " + MeasurementUnits.Formatar(arco.Radius * span);
        double orientacao = mid + System.Math.PI / 2;
        double larguraEstimada = comp.Length * altura * 0.7;
        var ponta = No(raioDaCota + lado * altura * 0.8, mid);
        double dx0 = System.Math.Cos(orientacao), dy0 = System.Math.Sin(orientacao);
        // Turns the text by π when its baseline would point left, or straight down, so it never
        // reads upside down. The 1e-9 band settles the vertical case by the sign of the sine.
        if (System.Math.Cos(orientacao) < -1e-9 || (System.Math.Abs(System.Math.Cos(orientacao)) <= 1e-9 && System.Math.Sin(orientacao) < 0))
        { orientacao += System.Math.PI; dx0 = -dx0; dy0 = -dy0; }
        // Moves the insertion point back half the estimated width, at 0.7·height per character, so
        // the text is centred on the mid-angle.
        var posicao = new Point2(ponta.X - dx0 * larguraEstimada / 2, ponta.Y - dy0 * larguraEstimada / 2);
        trio.Add(new TextEntity { Layer = camada, Color = camada.Color, Value = comp, Height = altura, Position = posicao, Rotation = orientacao });
        return trio;
    }

    void CotaDeOrdenada() => ExecutarComandoInterativo("COTAORDENADA", async ctx =>
    {
        var r = await EscolherObjetoComPonto(ctx, "COTAORDENADA: clique no objeto", _ => true);
        if (r is not (_, var pto)) return null;
        var p = await ctx.GetPointAsync(new PointPromptOptions("Por onde passa a cota (ele diz se é X ou Y e qual a distância da origem)")
        { BasePoint = new Point2(0, 0) });
        if (p.Status != PromptStatus.OK) return null;
        var trio = MontarCotaDeOrdenada(pto, p.Point, AlturaDeAnotacao(), _session.ActiveLayer, out bool ehX);
        _session.Run(new AddEntitiesCommand(trio.Select(x => _session.Estampar(x)).ToList(), ehX ? "Cota de ordenada X" : "Cota de ordenada Y"));
        return $"Cota de ordenada {(ehX ? "X" : "Y")}: {MeasurementUnits.Formatar(ehX ? pto.X : pto.Y)}.";

    });

    // Cota de ordenada: coordenada X (ou Y) de um ponto, medida pela origem. Linha de chamada
    // com cotovelo até o ponto da cota, onde fica o texto.
    internal static List<Entity> MontarCotaDeOrdenada(Point2 ponto, Point2 chamada, double altura, Layer camada, out bool ehX)
    {
        double dx = System.Math.Abs(chamada.X - ponto.X), dy = System.Math.Abs(chamada.Y - ponto.Y);
        // Dragging mostly vertically measures X, and mostly horizontally measures Y. A tie (dy ==
        // dx) picks X.
        ehX = dy >= dx;                                    // o eixo ao longo do ponto (eixo da cota)
        var cota = ehX ? new Point2(ponto.X, chamada.Y) : new Point2(chamada.X, ponto.Y);
        double direcao = ehX ? System.Math.Sign(chamada.Y - ponto.Y) : System.Math.Sign(chamada.X - ponto.X);
        // Sign gives 0 when the click is level with the point, so the leader defaults to the
        // positive direction.
        if (direcao == 0) direcao = 1;
        double comprimento = ponto.DistanceTo(cota);
        // The elbow sits between half and 0.8 of the leader length, ideally one text height short
        // of the end. For example, length 10 with height 2.5 gives min(8, max(7.5, 5)) = 7.5.
        double desvio = System.Math.Min(comprimento * 0.8, System.Math.Max(comprimento - altura, comprimento * 0.5));
        var cotovelo = ehX ? new Point2(ponto.X, ponto.Y + direcao * desvio) : new Point2(ponto.X + direcao * desvio, ponto.Y);
        var texto = ehX ? new Point2(ponto.X + altura * 0.5, cotovelo.Y + direcao * altura * 0.5) : new Point2(cotovelo.X + direcao * altura * 0.5, ponto.Y + altura * 0.5);
        var trio = new List<Entity>();
        trio.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = ponto, End = cotovelo });
        trio.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = cotovelo, End = texto });
        // When the jog ends exactly on the dimension point, the last segment is zero length rather
        // than pointing back.
        trio.Add(new LineEntity { Layer = camada, Color = camada.Color, Start = texto, End = cota.DistanceTo(texto) < 1e-9 ? texto : cota });
        string coordenada = MeasurementUnits.Formatar(ehX ? ponto.X : ponto.Y);
        trio.Add(!ehX
            ? new TextEntity { Layer = camada, Color = camada.Color, Value = coordenada, Height = altura, Position = new Point2(direcao > 0 ? cota.X + altura * 0.3 : cota.X - altura * 0.3 - coordenada.Length * altura * 0.7, cota.Y - altura * 0.4) }
            : new TextEntity { Layer = camada, Color = camada.Color, Value = coordenada, Height = altura, Position = new Point2(cota.X - altura * 0.4, cota.Y + (direcao > 0 ? altura * 0.3 : -altura * 0.3 - coordenada.Length * altura * 0.7)), Rotation = System.Math.PI / 2 });
        return trio;
    }

#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
    void Tolerancia() => ExecutarComandoInterativo("TOLERANCIA", async ctx =>
    {
        var lin = await ctx.GetStringAsync(new StringPromptOptions("Desvio linear (m; padrão 0,0100)") { PermiteVazio = true });
        if (lin.Status == PromptStatus.Cancel) return null;
        var ang = await ctx.GetStringAsync(new StringPromptOptions("Desvio angular (graus; padrão 0,50)") { PermiteVazio = true });
        if (ang.Status == PromptStatus.Cancel) return null;
        ModelEdit.ToleranciaLinear = lin.Text.Trim().Length == 0 ? 0.01 : MeasurementUnits.Converter(lin.Text, _session.State.Grid.Unit);
        ModelEdit.ToleranciaAngularRad = (ang.Text.Trim().Length == 0 ? 0.5 : MeasurementUnits.DoCanon(ang.Text, AngleUnit.Decimal)) * System.Math.PI / 180;
        // Collects everything that SaoUnidos accepts when paired with a blank line, so the group
        // count shown uses the new tolerances.
        var planta = _session.Document.ModelEntities.Where(e => ModelEdit.SaoUnidos(e, new LineEntity())).ToList();
        return $"TOLERANCIA: {MeasurementUnits.Formatar(ModelEdit.ToleranciaLinear)} · {ModelEdit.ToleranciaAngularRad * 180 / System.Math.PI:0.##}° (a planta atual liga {ModelEdit.MembrosConectados(planta).Count(c => c.Count > 1)} grupo(s)).";
    });
#else
    void Tolerancia() => ExecutarComandoInterativo("TOLERANCIA", ExecutarToleranciaAsync);
#endif
}
