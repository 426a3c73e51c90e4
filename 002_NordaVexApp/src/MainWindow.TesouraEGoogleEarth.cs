/*
 * Interactive drawing commands for trusses, purlins and piles, plus import of Google Earth KML/KMZ
 * drawings and rescaling of a background image by a known measurement. Each drawing command loops
 * inside ExecutarComandoInterativo. Keyword answers change settings kept in MainWindow fields such
 * as _tesouraForma, _tesouraAguas and _tercaCota, so the settings carry over to the next run. Each
 * completed pick adds one element through AlterarModelo, and any other prompt status ends the loop
 * with a count message. The truss preview and the stored truss both take their parameters from
 * ParametrosDaTesouraAvulsa, so the preview ticks follow the same rules. Import reads the file,
 * projects degree coordinates to metres around the centre of the data, asks for confirmation on a
 * summary, then runs every new entity through one AddEntitiesCommand.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SkiaSharp;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    #region Comandos — agrupo dos comandos restantes

    /// <summary>
    /// Truss command: the loop lets several trusses be placed in one run, and it returns
    /// TesourasCriadas(feitas) when the user leaves either support prompt; it returns "" when
    /// PodeModelar refuses.
    /// </summary>
    private void DesenharTesoura()
    {
        ExecutarComandoInterativo("TESOURA", async ctx =>
        {
            if (!PodeModelar()) 
                return "";
            int feitas = 0;
            while (true)
            {
                var palavras = new KeywordCollection(
                    new Keyword("Aguas", "A"),
                    new Keyword("Inclinacao", "I"),
                    new Keyword("Forma", "F"),
                    new Keyword("Diagonais", "D"));
                // Recomputed on every pass so the prompt shows a setting changed by a keyword on
                // the previous pass; the solid-web form shows no diagonal pattern name.
                string nomeDaForma = _tesouraForma == FormaDaTesoura.AlmaCheia ? "alma cheia" : TrussParameters.Nome(_tesouraForma).ToLowerInvariant() + " " + TrussParameters.Nome(_tesouraPadrao);

                var ponto1 = await ctx.GetPointAsync(new PointPromptOptions(
                        $"TESOURA ({nomeDaForma}, {_tesouraAguas} água(s) a {_tesouraInclinacao:0.#}%): primeiro apoio")
                    {
                        Palavras = palavras
                    });
                // A keyword answer changes one setting, then continue restarts at the
                // first-support prompt, so nothing picked so far is kept.
                if (ponto1.Status == PromptStatus.Keyword)
                {
                    switch (ponto1.Keyword)
                    {
                        case "Aguas":
                            // Toggles the slope count: 2 becomes 1, and any other value becomes 2.
                            _tesouraAguas = _tesouraAguas == 2 ? 1 : 2;
                            break;
                        case "Forma":
                            // A null answer, meaning the sub-prompt was left, keeps the previous
                            // form; the same holds for the diagonals and the slope below.
                            var forma = await PerguntarFormaDaTesoura(ctx, _tesouraForma);
                            if (forma is { } f) 
                                _tesouraForma = f;
                            break;
                        case "Diagonais":
                            var padrao = await PerguntarDiagonais(ctx, _tesouraPadrao);
                            if (padrao is { } p) 
                                _tesouraPadrao = p;
                            break;
                        // Any keyword not matched above lands here; the value is a percentage,
                        // e.g. 10 for a 10% slope.
                        default: // Inclinacao
                            if (await Medida(ctx, "Inclinação, em %", _tesouraInclinacao) is { } inc) 
                                _tesouraInclinacao = inc;
                            break;
                    }
                    continue;
                }
                // Any status other than OK or Keyword, such as a cancel, ends the command with the
                // count so far.
                if (ponto1.Status != PromptStatus.OK)
                    return TesourasCriadas(feitas);

                // The preview lambda captures ponto1, so the ticks are measured from the first
                // support as the cursor moves.
                var ponto2 = await ctx.GetPointAsync(new PointPromptOptions("TESOURA: segundo apoio")
                {
                    BasePoint = ponto1.Point,
                    Previa = (canvas, traco, cursor) => PreviaDaTesoura(canvas, traco, ponto1.Point, cursor)
                });
                if (ponto2.Status != PromptStatus.OK)
                    return TesourasCriadas(feitas);

                // Span in metres is the drawing distance times metres per unit of _ultimaUnidade;
                // e.g. a distance of 600 at 0.01 m per unit gives 6 m.
                var vaoM = ponto1.Point.DistanceTo(ponto2.Point) * MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
                // Curta demais para caber treliça nenhuma — quase sempre é o segundo
                // clique que errou; refaz o laço em vez de deixar uma linha solta.
                if (vaoM < 0.5)
                    continue;

                // The solid-web form always uses PorticoDeAlmaCheia; every other form picks a
                // catalogue truss type from the span in metres.
                AlterarModelo("Tesoura", () => Modelo.Acrescentar(new TrussElement
                {
                    Tipo = _tesouraForma == FormaDaTesoura.AlmaCheia
                        ? ElementTypeCatalog.PorticoDeAlmaCheia
                        : ElementTypeCatalog.TesouraParaVao(vaoM),
                    Inicio = ponto1.Point,
                    Fim = ponto2.Point,
                    Parametros = ParametrosDaTesouraAvulsa(vaoM)
                }));
                // Counted only after the element was passed to AlterarModelo, so the final message
                // reports trusses actually added.
                feitas++;
            }
        });
    }

    /// <summary>
    /// Parâmetros para a prévia e o commit avulsos: forma, padrão, águas e inclinação
    /// escolhidos no comando. Quando o padrão de diagonais não serve à forma e às águas,
    /// vale o padrão que a forma aceita.
    /// </summary>
    private TrussParameters ParametrosDaTesouraAvulsa(double vaoM) => new TrussParameters()
    {
        Forma = _tesouraForma, Padrao = _tesouraPadrao, VaoM = vaoM,
        Aguas = _tesouraAguas, InclinacaoPercentual = _tesouraInclinacao,
        AlturaNoApoioM = 0.2, EspacamentoDosNosM = 2
    } is var p && !TrussParameters.PadraoServe(p.Forma, p.Padrao, p.AguasEfetivas) && p.Forma != FormaDaTesoura.AlmaCheia
        ? p with { Padrao = p.Forma == FormaDaTesoura.BanzosParalelos ? PadraoDeDiagonais.Howe : PadraoDeDiagonais.Pratt }
        : p;

    /// <summary>
    /// Comando TERCA — uma peça por trecho, entre dois pontos, na cota sobre o piso
    /// escolhida no próprio comando.
    /// </summary>
    private void DesenharTerca()
    {
        // Purlin command: the same loop shape as the truss command, with only the height above
        // floor as a setting.
        ExecutarComandoInterativo("TERCA", async ctx =>
        {
            if (!PodeModelar()) 
                return "";
            int feitas = 0;
            while (true)
            {
                var ponto1 = await ctx.GetPointAsync(new PointPromptOptions(
                        $"TERÇA (cota {_tercaCota:0.00} m): início"
                    )
                {
                    Palavras = new KeywordCollection(
                        new Keyword("Cota", "C"))
                });
                if (ponto1.Status == PromptStatus.Keyword)
                {
                    // Cota is the only keyword, so any keyword answer leads to the height prompt;
                    // a null answer keeps _tercaCota.
                    if (await Medida(ctx, "Cota da terça sobre o piso, em metros", _tercaCota) is
                        { } c) _tercaCota = c;
                    continue;
                }
                if (ponto1.Status != PromptStatus.OK)
                    return feitas > 0
                        ? $"{feitas} terça(s) criada(s)."
                        : "Nenhuma terça criada.";

                var ponto2 = await ctx.GetPointAsync(new PointPromptOptions("TERÇA: fim"
                ){
                    BasePoint = ponto1.Point,
                    Previa = (canvas, traco, cursor) => 
                        canvas.DrawLine((float)ponto1.Point.X, (float)ponto1.Point.Y, (float)cursor.X, (float)cursor.Y, traco)
                });
                if (ponto2.Status != PromptStatus.OK)
                    return feitas > 0
                        ? $"{feitas} terça(s) criada(s)." : "Nenhuma terça criada.";
                // Coincident picks (within 1e-9 drawing units, not metres) restart the loop
                // without adding a zero-length purlin.
                if (ponto1.Point.DistanceTo(ponto2.Point) < 1e-9)
                    continue;

                // Every purlin gets the fixed catalogue type TER-MET-C and the height that is
                // current at the moment of the pick.
                AlterarModelo("Terça", () => Modelo.Acrescentar(new PurlinElement
                {
                    Tipo = ElementTypeCatalog.Buscar("TER-MET-C"),
                    Inicio = ponto1.Point,
                    Fim = ponto2.Point,
                    CotaM = _tercaCota
                }));
                feitas++;
            }
        });
    }

    /// <summary>
    /// Pile command: one pick per pile, no keywords, and the loop ends on the first non-OK status.
    /// </summary>
    private void DesenharEstaca()
    {
        ExecutarComandoInterativo("ESTACA", async ctx =>
        {
            if (!PodeModelar()) 
                return "";
            // The type is looked up once before the loop, so every pile in a run shares it, and
            // the preview and prompt use its name and thickness.
            ElementType tipo = ElementTypeCatalog.Buscar("EST-D50");
            int feitas = 0;
            while (true)
            {
                var ponto = await ctx.GetPointAsync(new PointPromptOptions(
                        "ESTACA (" + tipo.Nome + "): centro"
                    )
                {
                    Previa = (canvas, traco, cursor) => 
                        canvas.DrawCircle(
                            (float)cursor.X,
                            (float)cursor.Y,
                            (float)(tipo.EspessuraM / 2 * UnidadesPorMetro),
                            traco)
                });
                if (ponto.Status != PromptStatus.OK)
                    return feitas > 0 ? $"{feitas} estaca(s) criada(s)." : "Nenhuma estaca criada.";

                AlterarModelo("Estaca", () => Modelo.Acrescentar(new PileElement
                {
                    Tipo = tipo, Centro = ponto.Point
                }));
                feitas++;
            }
        });
    }

    /// <summary>Prévia de uma tesoura no cursor: o vão e um traço em cada ponto de terça,
    /// pelo mesmo cálculo do que será desenhado — sem isso a treliça só apareceria depois
    /// do segundo clique.</summary>
    private void PreviaDaTesoura(SKCanvas canvas, SKPaint traco, Point2 de, Point2 ate)
    {
        // The span line is drawn before the length check, so even a span too short for a truss
        // still shows a line.
        canvas.DrawLine((float)de.X, (float)de.Y, (float)ate.X, (float)ate.Y, traco);
        double porMetro = UnidadesPorMetro;
        // Span in metres from drawing units via UnidadesPorMetro; e.g. 800 units at 100 units per
        // metre is 8 m.
        double vaoM = de.DistanceTo(ate) / porMetro;
        // Below 0.5 m no truss is generated and only the line stays visible.
        if (vaoM < 0.5) 
            return;
        // Unit direction vector: vaoM * porMetro is the drawing-unit length, so (dirX, dirY) has
        // length 1.
        double dirX = (ate.X - de.X) / (vaoM * porMetro);
        double dirY = (ate.Y - de.Y) / (vaoM * porMetro);
        // Tick half-length is 0.2 m expressed in drawing units, so each tick is 0.4 m long
        // overall.
        double espessura = 0.1 * porMetro * 2;
        // Builds the same truss that would be stored, with the current settings, and takes its
        // purlin points; no.X is read as metres from the first support along the span.
        foreach (Point2 no in TrussBuilder.Gerar(ParametrosDaTesouraAvulsa(vaoM)).PontosDeTerca())
        {   // Traço perpendicular ao vão, na posição de cada terça.
            // Converts the distance along the span into drawing units before stepping along the
            // direction vector.
            double esquerda = no.X * porMetro;
            float xq = (float)(de.X + dirX * esquerda);
            float yq = (float)(de.Y + dirY * esquerda);
            // (-dirY, dirX) is perpendicular to the span; for a span along +X the tick runs
            // vertically from (xq, yq+e) to (xq, yq-e).
            canvas.DrawLine((float)(xq - dirY * espessura), (float)(yq + dirX * espessura),
                (float)(xq + dirY * espessura), (float)(yq - dirX * espessura), traco);
        }
    }

    #endregion

    #region Google Earth — importar e calibrar

    /// <summary>
    /// O comando IMAGEM abre um arquivo de IMAGEM — o do Google Earth é um desenho de
    /// VETOR com coordenadas em graus, e
    /// não tem imagem dentro. Este lê o KML ou KMZ e desenha contornos, caminhos e
    /// marcadores na camada FLEX-TERRENO.
    /// </summary>
    private void ImportarGoogleEarth()
    {
        // Without an open session there is no document to draw into, so nothing happens.
        if (_session == null) return;
        var dlg = new OpenFileDialog
        {
            Title = "Arquivo do Google Earth",
            Filter = "Google Earth (*.kml;*.kmz)|*.kml;*.kmz|Todos os arquivos (*.*)|*.*"
        };
        // ShowDialog returns bool?, and only an explicit true goes on; closing the dialog counts
        // as cancel.
        if (dlg.ShowDialog(this) != true) 
            return;

        List<NordaVex.Core.Geo.GeoFeature> feicoes;
        try
        {
            // Any exception from reading or parsing shows the message and stops before any layer
            // or entity is created.
            feicoes = NordaVex.Core.Geo.KmlReader.Ler(LerKmlOuKmz(dlg.FileName));
        }
        catch (Exception ex)
        {
            Dialogos.Erro(this, "Não consegui ler esse arquivo.\n\n" + ex.Message, "Google Earth");
            return;
        }

        // An empty feature list shows how to export a drawing from Google Earth and draws nothing.
        if (feicoes.Count == 0)
        {
            Dialogos.Alertar(this,
                "Esse arquivo não tem nenhum desenho dentro.\n\n" +
                "No Google Earth, desenhe o lote com a ferramenta de polígono (ou o caminho " +
                "com a régua), clique com o botão direito no item e escolha \"Salvar lugar " +
                "como…\", no formato KML ou KMZ.\n\n" +
                "Se o que você quer é a IMAGEM de satélite para decalcar, use o comando IMAGEM " +
                "com uma captura de tela — e depois CALIBRAR para pô-la em escala.",
                "Google Earth");
            return;
        }

        // A origem do desenho passa a ser o CENTRO do que veio no arquivo — ali o erro de
        // projetar plano num elipsoide é o menor possível.
        var projecao = NordaVex.Core.Geo.GeoProjection.Centrada(feicoes.SelectMany(f => f.Pontos));
        // Drawing units per metre, the inverse of metres per unit; the 1e-12 floor avoids dividing
        // by zero. E.g. 0.001 m per unit gives 1000 units per metre.
        double porMetro = 1.0 / Math.Max(MeasurementUnits.MetrosPorUnidade(_ultimaUnidade), 1e-12);

        // Nothing is created unless the user picks Desenhar on the summary; only then are the
        // layers ensured.
        if (!Dialogos.Relatorio(this, "Importar do Google Earth",
                ResumoDaImportacao(dlg.FileName, feicoes, projecao),
                TomDoAviso.Informacao, true, "Desenhar", "Cancelar"))
            return;

        var criados = new List<Entity>();
        // Layers are looked up or created by name, so repeated imports reuse the same two layers.
        var camadaDoTerreno = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-TERRENO");
        var camadaDoTexto  = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-TEXTO");
        // Desenhar appends into criados; polygons and lines always add a polyline, but a point
        // feature with no coordinates adds nothing.
        foreach (var feicao in feicoes)
            Desenhar(feicao, projecao, porMetro, camadaDoTerreno, camadaDoTexto, criados);

        // When nothing was appended, the document is left unchanged.
        if (criados.Count == 0)
        {
            Registrar("Nada a desenhar: as feições do arquivo estão vazias.");
            return;
        }
        // All entities go through one command run rather than one run per feature.
        _session.Run(new AddEntitiesCommand(criados, "Importar do Google Earth"));
        AtualizarPainelDeCamadas();
        ZoomEstendido();
        Registrar($"{criados.Count} objeto(s) do Google Earth desenhados em FLEX-TERRENO. " +
                  "Trave a camada (painel de Camadas) para desenhar por cima sem esbarrar nela.");
    }

    /// <summary>O quadro de honestidade que precede toda importação: quanto veio, em que
    /// região, e — principalmente — a ressalva que o usuário precisa ouvir ANTES, não
    /// depois de ler a área errada no memorial.</summary>
    private string ResumoDaImportacao(
        string caminho, List<NordaVex.Core.Geo.GeoFeature> feicoes,
        NordaVex.Core.Geo.GeoProjection projecao)
    {
        // Summary text shown before drawing: file name, features per kind with their measurements,
        // the projection origin, the drawing unit and the closing caveat.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Arquivo: {Path.GetFileName(caminho)}");
        sb.AppendLine();

        sb.AppendLine($"{feicoes.Count} desenho(s) encontrado(s):");
        sb.AppendLine();
        // Grouped by kind, with up to 8 names listed per group; e.g. 11 polygons list 8 names and
        // then "… e mais 3".
        foreach (var grupo in feicoes.GroupBy(f => f.Especie))
        {
            sb.AppendLine($"  {grupo.Count()} {NomeDaEspecie(grupo.Key)}");
            foreach (var f in grupo.Take(8))
                sb.AppendLine($"      {(f.Nome.Length > 0 ? f.Nome : "(sem nome)")}{MedidaDe(f, projecao)}");
            if (grupo.Count() > 8) sb.AppendLine($"      … e mais {grupo.Count() - 8}");
            sb.AppendLine();
        }

        var origem = projecao.Origem;
        // Origin printed with six decimal places of latitude and longitude.
        sb.AppendLine($"Origem do desenho = {origem.Latitude:0.000000}, {origem.Longitude:0.000000} " +
                      "(o centro do que veio no arquivo).");
        sb.AppendLine("Unidade do desenho: " + MeasurementUnits.Sigla(_ultimaUnidade) +
                      ". Se estiver errada, tudo isto entra na medida errada.");
        sb.AppendLine();

        // A ressalva, de propósito por último mas por escrito: isto é o que separa um
        // decalque de uma promessa jurídica, e precisa ser lido SEMPRE — não só da
        // primeira vez.
        sb.AppendLine("As medidas servem para implantação — recuos, forma do lote, área aproximada. " +
                      "NÃO servem para memorial descritivo de registro de imóveis: a própria imagem " +
                      "do Google Earth tem erro de posição de metros, e nenhuma conta aqui conserta isso.");
        return sb.ToString();
    }

    /// <summary>KML puro, ou KMZ — que é só um ZIP com o KML dentro (normalmente
    /// <c>doc.kml</c>), e pode trazer fotos de milhares de pontos junto, que a gente
    /// ignora.</summary>
    private static string LerKmlOuKmz(string caminho)
    {
        // The extension check ignores case, and any file not ending in .kmz, whatever its
        // extension, is read whole as text.
        if (!caminho.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))
            return File.ReadAllText(caminho);

        using var zip = System.IO.Compression.ZipFile.OpenRead(caminho);
        // Prefers an entry whose file name is doc.kml in any folder of the archive, and otherwise
        // takes the first entry ending in .kml.
        var entrada = zip.Entries.FirstOrDefault(e =>
                          e.Name.Equals("doc.kml", StringComparison.OrdinalIgnoreCase))
                      ?? zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".kml", StringComparison.OrdinalIgnoreCase));
        // An archive with no .kml entry yields an empty string instead of an exception.
        if (entrada == null) 
            return "";
        // Only the chosen entry is opened and read; other entries in the archive are never read.
        using var fluxo = entrada.Open();
        using var leitor = new StreamReader(fluxo);
        return leitor.ReadToEnd();
    }

    /// <summary>
    /// Every kind other than line and polygon, point included, is labelled as a marker.
    /// </summary>
    private static string NomeDaEspecie(NordaVex.Core.Geo.GeoFeatureKind especie) => especie switch
    {
        NordaVex.Core.Geo.GeoFeatureKind.Linha => "caminho(s) — a régua e as linhas do Google Earth",
        NordaVex.Core.Geo.GeoFeatureKind.Poligono => "contorno(s) fechado(s) — lote, quadra, área construída",
        _ => "marcador(es)",
    };

    /// <summary>Área (polígono) ou comprimento (linha), em metros — a
    /// confirmação de que a escala veio certa. Marcador não mede nada.</summary>
    private static string MedidaDe(
        NordaVex.Core.Geo.GeoFeature f, NordaVex.Core.Geo.GeoProjection projecao)
    {
        // Projected to metres without porMetro, so these figures stay in metres whatever the
        // drawing unit is.
        var m = f.Pontos.Select(projecao.EmMetros).ToList();
        switch (f.Especie)
        {
            case NordaVex.Core.Geo.GeoFeatureKind.Poligono:
                return $"  —  {NordaVex.Core.Geometry.GeometryUtils.PolygonArea(m):N2} m², " +
                       $"perímetro {NordaVex.Core.Geometry.GeometryUtils.PolygonPerimeter(m):N2} m";
            case NordaVex.Core.Geo.GeoFeatureKind.Linha:
                return $"  —  {Comprimento(m):N2} m";
            default:
                return "";
        }
    }

    /// <summary>
    /// Sum of consecutive segment lengths, giving zero for zero or one point; e.g. (0,0), (3,4),
    /// (3,10) gives 5 + 6 = 11.
    /// </summary>
    private static double Comprimento(List<Point2> pontos)
    {
        double total = 0;
        for (int i = 1; i < pontos.Count; i++)
            total += pontos[i - 1].DistanceTo(pontos[i]);
        return total;
    }

    private void Desenhar(NordaVex.Core.Geo.GeoFeature f, NordaVex.Core.Geo.GeoProjection projecao,
        double porMetro, Layer terreno, Layer camadaDeTexto, List<Entity> saida)
    {
        switch (f.Especie)
        {
            case NordaVex.Core.Geo.GeoFeatureKind.Poligono:
            {
                // The outer contour becomes a closed polyline, and each hole becomes its own
                // closed polyline on the same terrain layer.
                var contorno = pontos(f.Pontos);
                saida.Add(Polilinha(terreno, contorno, fechada: true));
                foreach (var furo in f.Furos)   // ilha no meio do lote
                    saida.Add(Polilinha(terreno, pontos(furo), fechada: true));
                // Only named polygons get a label, placed at the centroid of the outer contour on
                // the text layer.
                if (f.Nome.Length > 0)
                    saida.Add(Rotulo(camadaDeTexto,
                        NordaVex.Core.Geometry.GeometryUtils.PolygonCentroid(contorno), f.Nome));
                break;
            }
            case NordaVex.Core.Geo.GeoFeatureKind.Linha:
                // A path stays open, because IsClosed is false.
                saida.Add(Polilinha(terreno, pontos(f.Pontos), fechada: false));
                break;
            case NordaVex.Core.Geo.GeoFeatureKind.Ponto:
            {
                var p = pontos(f.Pontos);
                // A marker with no coordinates adds nothing, and only the first coordinate is
                // used.
                if (p.Count == 0) break;
                saida.Add(new PointEntity { Layer = terreno, Color = terreno.Color, Position = p[0] });
                if (f.Nome.Length > 0)
                    saida.Add(Rotulo(camadaDeTexto, p[0], f.Nome));
                break;
            }
        }

        // Local function: lon/lat to metres through the projection, then to drawing units; e.g.
        // 12.5 m east at 1000 units per metre gives X = 12500.
        List<Point2> pontos(List<NordaVex.Core.Geo.GeoPoint> lonLat) => 
            lonLat.Select(projecao.EmMetros).Select(m => new Point2(m.X * porMetro, m.Y * porMetro)).ToList();
    }

    private static PolylineEntity Polilinha(Layer camada, IEnumerable<Point2> pontos, bool fechada)
    {
        // The entity takes its layer's colour, and vertices are appended in input order.
        var e = new PolylineEntity { Layer = camada, Color = camada.Color, IsClosed = fechada };
        foreach (var p in pontos)
            e.Vertices.Add(new PolylineVertex(p));
        return e;
    }

    /// <summary>Nome da área, na mesma altura do texto mais recente do desenho — a que o
    /// usuário acabou de ver funcionar numa cota ou etiqueta.</summary>
    private TextEntity Rotulo(Layer camada, Point2 onde, string conteudo) =>
        new() { Layer = camada, Color = camada.Color, Position = onde, Height = _ultimaAlturaTexto, Value = conteudo };

    /// <summary>
    /// Põe uma medida conhecida sobre a imagem de fundo e a escala por ela — depois disso,
    /// o que se decalca por cima sai na medida certa.
    /// </summary>
    private void CalibrarImagem()
    {
        ExecutarComandoInterativo("CALIBRAR", async ctx =>
        {
            // Without a session the command ends with an empty message.
            if (_session == null) return "";
            // Every ImageEntity in the document is a candidate, and the target is chosen after the
            // measurement.
            var imagens = _session.Document.Entities.OfType<ImageEntity>().ToList();
            if (imagens.Count == 0)
            {
                Dialogos.Avisar(this,
                    "Não há imagem de fundo neste espaço.\n\n" +
                    "Anexe uma com IMAGEM (serve captura de tela do Google Earth, foto ou PDF) e " +
                    "depois calibre.",
                    "Calibrar imagem");
                return "";
            }

            var de = await ctx.GetPointAsync(new PointPromptOptions(
                "CALIBRAR: primeiro ponto de medida conhecida sobre a imagem"));
            // Leaving either point prompt ends the command with null instead of a message.
            if (de.Status != PromptStatus.OK) return null;

            var ate = await ctx.GetPointAsync(new PointPromptOptions("CALIBRAR: segundo ponto")
            {
                BasePoint = de.Point,
                Previa = (canvas, traco, cursor) =>
                    canvas.DrawLine((float)de.Point.X, (float)de.Point.Y,
                        (float)cursor.X, (float)cursor.Y, traco)
            });
            if (ate.Status != PromptStatus.OK) return null;

            double medidoAgora = de.Point.DistanceTo(ate.Point);
            // A zero-length pick cannot give a ratio, so the command stops here instead of
            // dividing by zero.
            if (medidoAgora < 1e-9) return "Os dois pontos coincidem — não há o que medir.";

            string sigla = MeasurementUnits.Sigla(_ultimaUnidade);
            // The prompt is pre-filled with the current length, so accepting it unchanged gives a
            // factor of 1.
            var quanto = await ctx.GetDistanceAsync(new DistancePromptOptions(
                $"Quanto mede de verdade, em {sigla}? (agora está com {MeasurementUnits.Formatar(medidoAgora)})")
            {
                BasePoint = de.Point,
                Sugestao = medidoAgora
            });
            // A cancelled answer, or a length at or below 1e-9, ends the command without scaling.
            if (quanto.Status != PromptStatus.OK || quanto.Value <= 1e-9) return null;

            // Ratio of real to measured length; e.g. a measured 250 and an entered 500 give a
            // factor of 2.
            double fator = quanto.Value / medidoAgora;
            // Com uma só imagem, é ela; com mais de uma, a mais próxima do primeiro ponto
            // de medida — a que o usuário está olhando.
            ImageEntity alvo = imagens.Count == 1
                ? imagens[0]
                : imagens.OrderBy(i => i.DistanceTo(de.Point)).First();
            // Uniform scaling about the first picked point keeps that point fixed on the image, so
            // after scaling the two picks are the entered distance apart.
            _session.Run(new TransformEntitiesCommand(
                new[] { alvo }, Transform2.Scaling(de.Point, fator, fator), "Calibrar imagem"));
            AgendarReconstrucao();
            return $"Imagem calibrada ({fator:0.###}×). Agora {MeasurementUnits.Formatar(quanto.Value)} {sigla} na " +
                   $"imagem valem o mesmo no desenho — pode desenhar por cima.";
        });
    }

    #endregion

    /// <summary>
    /// Thin wrapper: places an APARELHO point of kind Ponto with the SimbolosHidro symbols through
    /// LancarPonto, passing comComando false.
    /// </summary>
    private void LancarAparelho()
    {
        LancarPonto("APARELHO", ElementKind.Ponto, SimbolosHidro, comComando: false);
    }
}
