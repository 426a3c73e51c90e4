using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;

namespace NordaVex.Io;

/// <summary>Leitura do DWG com o ACadSharp: espaço do modelo + pranchas (layouts de folha).</summary>
public class DwgImporter
{
    private readonly Dictionary<string, NordaVex.Core.Model.Layer> _layers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ACadSharp.Tables.BlockRecord, NordaVex.Core.Model.Block> _blocks = new();
    private ImportResult _result = null!;
    private NordaVex.Core.Model.Layer _defaultLayer = null!;

    public const int ProfundidadeMaximaDeXref = 3;

    private int _profundidadeDeXref;

    /// <summary>
    /// One set per thread, so two documents opened on different threads do not see each other's
    /// chains of external references.
    /// </summary>
    [ThreadStatic]
    private static HashSet<string>? _emLeitura;

    /// <summary>
    /// A camada que estava ativa no AutoCAD quando o arquivo foi salvo, lida do cabeçalho
    /// (CLAYER). Nula quando o cabeçalho não a traz ou não pode ser lido.
    /// </summary>
    private static string? LerCamadaAtual(ACadSharp.CadDocument acadDoc)
    {
        try
        {
            string? atual = acadDoc.Header?.CurrentLayerName;
            return string.IsNullOrWhiteSpace(atual) ? null : atual;
        }
        catch
        {
            return null;
        }
    }

    public ImportResult Import(string path)
    {
        ACadSharp.CadDocument acadDoc = path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)
            ? ACadSharp.IO.DxfReader.Read(path)
            : ACadSharp.IO.DwgReader.Read(path);

        var doc = new NordaVex.Core.Model.Document { FilePath = path };
        _result = new ImportResult { Document = doc, Source = acadDoc };

        // Line types, text styles and dimension styles are read before any entity, because
        // conversion looks up dimension styles by name in the document.
        ImportarTiposDeLinha(acadDoc, doc);
        ImportarEstilosDeTexto(acadDoc, doc);
        ImportarEstilosDeCota(acadDoc, doc);

        foreach (ACadSharp.Tables.Layer acadLayer in acadDoc.Layers)
        {
            var layer = new NordaVex.Core.Model.Layer
            {
                Name = acadLayer.Name,
                Color = ResolveColor(acadLayer.Color, ColorRgb.Branco),
                IsVisible = acadLayer.IsOn && !acadLayer.Flags.HasFlag(ACadSharp.Tables.LayerFlags.Frozen),
                IsLocked = acadLayer.Flags.HasFlag(ACadSharp.Tables.LayerFlags.Locked),
                IsPlottable = acadLayer.PlotFlag,
                LineWeightMm = ConverterEspessura(acadLayer.LineWeight) ?? 0.25,
                LineTypeName = acadLayer.LineType?.Name ?? "Continuous",
            };
            _layers[layer.Name] = layer;
            doc.Layers.Add(layer);
        }
        // Layers are sorted by name ignoring case; the lookup dictionary is unaffected since it is
        // keyed by name.
        doc.Layers.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        doc.CamadaAtualDoArquivo = LerCamadaAtual(acadDoc);

        // As vistas nomeadas do arquivo que têm nome e área entram na lista, marcadas como
        // vindas do arquivo.
        foreach (ACadSharp.Tables.View namedView in acadDoc.Views)
        {
            if (namedView.Width <= 0 || namedView.Height <= 0 || string.IsNullOrWhiteSpace(namedView.Name))
            {
                continue;
            }
            doc.NamedViews.Add(new NamedView
            {
                Name = namedView.Name,
                CenterX = namedView.Center.X,
                CenterY = namedView.Center.Y,
                Width = namedView.Width,
                Height = namedView.Height,
                VeioDoArquivo = true,
            });
        }

        // Entities whose layer is missing fall back to layer "0"; when the file has no "0", the
        // first layer after sorting is used, and only a file with no layers at all gets a new "0".
        if (!_layers.TryGetValue("0", out NordaVex.Core.Model.Layer? zero))
        {
            zero = doc.Layers.FirstOrDefault() ?? RegistrarCamadaPadrao(doc);
        }
        // _defaultLayer must be set before any entity is converted, since LayerDe returns it for
        // unknown layer names.
        _defaultLayer = zero;

        foreach (ACadSharp.Entities.Entity acad in acadDoc.Entities)
        {
            NordaVex.Core.Model.Entity? converted = ConverterERegistrar(acad);
            if (converted is null)
            {
                continue;
            }
            doc.ModelEntities.Add(converted);
            _result.ImportedHandles.Add(acad.Handle);
        }

        ImportarLayouts(acadDoc, doc);

        // Named blocks that nothing places belong to the file too: a block library holds only those.
        foreach (ACadSharp.Tables.BlockRecord registro in acadDoc.BlockRecords)
        {
            if (!registro.Name.StartsWith('*') && !EhReferenciaExterna(registro))
            {
                ConverterBloco(registro);
            }
        }
        return _result;
    }

    private void ImportarLayouts(ACadSharp.CadDocument acadDoc, NordaVex.Core.Model.Document doc)
    {
        foreach (ACadSharp.Objects.Layout acadLayout in acadDoc.Layouts)
        {
            if (!acadLayout.IsPaperSpace)
            {
                continue;
            }

            if (acadLayout.AssociatedBlock is null)
            {
                _result.PranchasNaoLidas.Add(acadLayout.Name);
                continue;
            }

            var prancha = new NordaVex.Core.Model.Layout
            {
                Name = acadLayout.Name,
                TabOrder = acadLayout.TabOrder,
                Source = acadLayout,
                // Os números de papel do AutoCAD vêm em "unidades de plotagem" só na
                // aparência — um arquivo metric grava A4 como 210 × 297 mesmo. É o
                // UNITS da prancha que diz para quanto de milímetro cada uma vale.
                MilimetrosPorUnidade = MilimetrosPorUnidadeDePapel(acadLayout.PaperUnits),
            };

            AplicarTamanhoDoPapel(acadLayout, prancha);
            prancha.Plotagem = LerPlotagem(acadLayout, prancha);

            foreach (ACadSharp.Entities.Entity acad in acadLayout.AssociatedBlock.Entities)
            {
                // The paper-space viewport that stands for the sheet itself is skipped; only the
                // real viewports into the model become entities.
                if (acad is ACadSharp.Entities.Viewport { RepresentsPaper: true })
                {
                    continue;
                }
                NordaVex.Core.Model.Entity? converted = acad is ACadSharp.Entities.Viewport jan
                    ? ConverterJanela(jan)
                    : ConverterERegistrar(acad);
                if (converted is not null)
                {
                    prancha.Entities.Add(converted);
                    _result.ImportedHandles.Add(acad.Handle);
                }
            }

            doc.Layouts.Add(prancha);
        }
        // Sheets end up in tab order whatever order the file lists them in.
        doc.Layouts.Sort((a, b) => a.TabOrder.CompareTo(b.TabOrder));
    }

    private static void AplicarTamanhoDoPapel(ACadSharp.Objects.Layout acadLayout, Layout prancha)
    {
        // The floor of 1e-9 keeps the division finite when the unit factor is zero.
        double mmPorUnidade = Math.Max(prancha.MilimetrosPorUnidade, 1e-9);
        double largura = acadLayout.PaperWidth / mmPorUnidade;
        double altura = acadLayout.PaperHeight / mmPorUnidade;
        // Papel zerado (ou sem unidade reconhecível) daria uma prancha impossível de
        // enxergar: cai para o A4 e segue adiante.
        if (largura * mmPorUnidade < 1 || altura * mmPorUnidade < 1)
        {
            prancha.MilimetrosPorUnidade = 1;
            largura = Layout.A4.Item1;
            altura = Layout.A4.Item2;
        }

        bool girado = acadLayout.PaperRotation == ACadSharp.Objects.PlotRotation.Degrees90
            || acadLayout.PaperRotation == ACadSharp.Objects.PlotRotation.Degrees270;
        // For a sheet rotated 90° or 270° the stored width and height are swapped; for example a
        // 297 × 210 landscape setting rotated 90° becomes a 210 × 297 sheet.
        prancha.PaperWidth = girado ? altura : largura;
        prancha.PaperHeight = girado ? largura : altura;

        // O "unprintable margin" do AutoCAD são as quatro beiradas que a impressora não
        // cobre, no sistema do papel; com o papel girado, elas giram junto.
        ACadSharp.Objects.PaperMargin margens = acadLayout.UnprintableMargin;
        // Read again because the A4 fallback above may have reset the unit factor to 1.
        mmPorUnidade = Math.Max(prancha.MilimetrosPorUnidade, 1e-9);
        // The margins rotate with the paper: after a 90° turn the bottom margin becomes the left
        // one, the right becomes the bottom, and so on.
        prancha.MarginLeft = (girado ? margens.Bottom : margens.Left) / mmPorUnidade;
        prancha.MarginBottom = (girado ? margens.Right : margens.Bottom) / mmPorUnidade;
        prancha.MarginRight = (girado ? margens.Top : margens.Right) / mmPorUnidade;
        prancha.MarginTop = (girado ? margens.Left : margens.Top) / mmPorUnidade;

        // Há arquivos com os LIMMIN/LIMMAX da aba zerados, mas o tamanho certinho no
        // "paper size". Quando os limites não batem com o papel, a origem sai das margens.
        double larguraDoLimite = acadLayout.MaxLimits.X - acadLayout.MinLimits.X;
        double alturaDoLimite = acadLayout.MaxLimits.Y - acadLayout.MinLimits.Y;
        // Limits count as matching when both sides agree with the paper within 1 unit; then the
        // lower-left limit is the origin, otherwise the origin is set back by the left and bottom
        // margins.
        prancha.OrigemDoPapel = Math.Abs(larguraDoLimite - prancha.PaperWidth) < 1
                             && Math.Abs(alturaDoLimite - prancha.PaperHeight) < 1
            ? new Point2(acadLayout.MinLimits.X, acadLayout.MinLimits.Y)
            : new Point2(-prancha.MarginLeft, -prancha.MarginBottom);
    }

    /// <summary>
    /// A "Page Setup" gravada na aba, convertida para os campos da plotagem. O que o
    /// arquivo não disser, fica o que a prancha já traz. Também serve para reler o Plot
    /// de uma prancha em memória, por isso é público.
    /// </summary>
    public static PlotConfiguration? LerPlotagem(ACadSharp.Objects.Layout acadLayout, Layout prancha)
    {
        try
        {
            // The result starts from the sheet's current effective setup, so fields not written
            // here keep their values.
            PlotConfiguration configuracao = prancha.PlotagemEfetiva;
            ACadSharp.Objects.PlotFlags flags = acadLayout.Flags;

            // An extents plot maps to the extents area; every other plot type, including view and
            // display, is treated as the whole layout.
            PlotAreaKind area = acadLayout.PlotType switch
            {
                ACadSharp.Objects.PlotType.Window => PlotAreaKind.Janela,
                ACadSharp.Objects.PlotType.Extents => PlotAreaKind.Extensao,
                _ => PlotAreaKind.Prancha,
            };

            BoundingBox? janela = null;
            if (area == PlotAreaKind.Janela)
            {
                // Uma janela sem área não dá para traçar: cai para o tamanho do papel.
                var jan = BoundingBox.Vazia;
                jan.Incluir(new Point2(acadLayout.WindowLowerLeftX, acadLayout.WindowLowerLeftY));
                // The second corner is read from the upper-left fields; the box takes whatever the
                // two points span.
                jan.Incluir(new Point2(acadLayout.WindowUpperLeftX, acadLayout.WindowUpperLeftY));
                if (jan.TemConteudo && jan.Largura > 1e-6 && jan.Altura > 1e-6)
                {
                    janela = jan;
                }
                else
                {
                    area = PlotAreaKind.Prancha;
                }
            }

            // A escala da prancha no papel, como fator do que é plotado — só quando a
            // escala manda nas opções (FIT não guarda) e ela vale de verdade.
            double? escala = null;
            // A scale is kept unless the layout uses a standard scale set to fit the paper, where
            // the stored ratio is not what gets plotted.
            if (!flags.HasFlag(ACadSharp.Objects.PlotFlags.UseStandardScale) || acadLayout.ScaledFit != ACadSharp.Objects.ScaledType.ScaleToFit)
            {
                if (acadLayout.NumeratorScale > 1e-9 && acadLayout.DenominatorScale > 1e-9)
                {
                    // The factor is denominator over numerator; for example 1 mm on paper to 50
                    // drawing units gives 50. Factors outside 1e-4 to 1e5 are dropped as not
                    // usable.
                    double fator = acadLayout.DenominatorScale / acadLayout.NumeratorScale;
                    if (fator > 1e-4 && fator < 1e5)
                    {
                        escala = fator;
                    }
                }
            }

            string? estilo = string.IsNullOrWhiteSpace(acadLayout.StyleSheet) ? null : acadLayout.StyleSheet;
            // Colour mode is guessed from the style sheet name: "monochrome" wins over "gray", and
            // no name keeps the file's colours.
            PlotColorMode cor = estilo is not null && estilo.Contains("monochrome", StringComparison.OrdinalIgnoreCase) ? PlotColorMode.PretoEBranco
                              : estilo is not null && estilo.Contains("gray", StringComparison.OrdinalIgnoreCase) ? PlotColorMode.TonsDeCinza
                              : PlotColorMode.Cores;

            return configuracao with
            {
                Area = area,
                Janela = janela,
                Escala = escala,
                Centralizar = flags.HasFlag(ACadSharp.Objects.PlotFlags.PlotCentered),
                DeslocamentoXMm = acadLayout.PlotOriginX,
                DeslocamentoYMm = acadLayout.PlotOriginY,
                ImprimirEspessuras = flags.HasFlag(ACadSharp.Objects.PlotFlags.PrintLineweights) || !flags.HasFlag(ACadSharp.Objects.PlotFlags.PlotPlotStyles),
                EstiloDePlotagem = estilo,
                Cor = cor,
            };
        }
        catch
        {
            // Uma propriedade ruim não pode derrubar a abertura do arquivo.
            return null;
        }
    }

    /// <summary>
    /// O <c>LUNITS</c> de uma prancha: quanto as unidades de plotagem do papel valem
    /// em milímetro. "Inches" (0) é o único caso diferente.
    /// </summary>
    private static double MilimetrosPorUnidadeDePapel(ACadSharp.Objects.PlotPaperUnits unidades)
        => unidades == ACadSharp.Objects.PlotPaperUnits.Inches ? 25.4 : 1.0;

    private Entity? ConverterJanela(ACadSharp.Entities.Viewport janela)
    {
        // A viewport with no size or no view height cannot be shown and is dropped without being
        // counted as ignored.
        if (janela.Width < 1e-9 || janela.Height < 1e-9 || janela.ViewHeight < 1e-12)
        {
            return null;
        }

        NordaVex.Core.Model.Layer layer = LayerDe(janela);
        var entidade = new ViewportEntity
        {
            Layer = layer,
            Color = ResolveColor(janela.Color, layer.Color),
            Center = P(janela.Center),
            Width = janela.Width,
            Height = janela.Height,
            ViewCenter = CentroDaVistaNoModelo(janela),
            Giro = janela.TwistAngle,
            ViewHeight = janela.ViewHeight,
            IsOn = !janela.Status.HasFlag(ACadSharp.Entities.ViewportStatusFlags.ViewportOff),
            SourceHandle = janela.Handle,
            SourceEntity = janela,
            OverrideColor = CorPropria(janela.Color),
        };
        // A null frozen-layer list is read as empty, and unnamed entries are skipped.
        foreach (ACadSharp.Tables.Layer? congelada in janela.FrozenLayers ?? System.Linq.Enumerable.Empty<ACadSharp.Tables.Layer>())
        {
            if (!string.IsNullOrEmpty(congelada?.Name))
            {
                entidade.CamadasCongeladas.Add(congelada.Name);
            }
        }

        return entidade;
    }

    /// <summary>
    /// Onde mira a câmera dessa janela, no sistema do desenho: o centro da vista girado
    /// pelo giro da janela e somado ao alvo dela.
    /// </summary>
    internal static NordaVex.Core.Geometry.Point2 CentroDaVistaNoModelo(ACadSharp.Entities.Viewport janela)
    {
        double cos = Math.Cos(janela.TwistAngle);
        double sen = Math.Sin(janela.TwistAngle);
        double x = janela.ViewCenter.X, y = janela.ViewCenter.Y;
        // The view centre is rotated by the twist and then moved by the target; with twist 0,
        // target (100, 50) and view centre (10, 0) the camera aims at (110, 50).
        return new NordaVex.Core.Geometry.Point2(
            janela.ViewTarget.X + x * cos - y * sen,
            janela.ViewTarget.Y + x * sen + y * cos);
    }

    private NordaVex.Core.Model.Layer RegistrarCamadaPadrao(NordaVex.Core.Model.Document doc)
    {
        var layer = new NordaVex.Core.Model.Layer { Name = "0" };
        _layers["0"] = layer;
        doc.Layers.Add(layer);
        return layer;
    }

    private Entity? ConverterERegistrar(ACadSharp.Entities.Entity acad)
    {
        // Returns null both for entities counted as ignored and for those Converter drops; callers
        // must not add a null.
        Entity? converted = Converter(acad);
        if (converted is null)
        {
            return null;
        }

        // O sistema do arquivo fica guardado para a gravação: a cena entra como leitura e
        // coisas demais contam com ela (arco e círculo sem o Z tendo de ser relidos do OCS,
        // o espelho de leitura e o que vier depois). Dono da decisão:
        // Entity.AplicarSistemaDoArquivo.
        converted.SourceHandle = acad.Handle;
        converted.SourceEntity = acad;
        // A mirrored coordinate system is applied after conversion, so every converted shape gets
        // the same mirroring.
        if (SistemaInvertido(acad))
        {
            converted.AplicarSistemaDoArquivo(Entity.EspelhoDeLeitura);
            converted.MirroredOnRead = true;
        }

        converted.OverrideColor = CorPropria(acad.Color);
        // Null here means the entity follows its layer or block, or has no weight of its own.
        converted.LineWeightMm = ConverterEspessura(acad.LineWeight);

        string? tipoNome = acad.LineType?.Name;
        // ByLayer and ByBlock leave LineTypeName unset so the entity follows its layer.
        if (tipoNome is not null
            && !tipoNome.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
            && !tipoNome.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
        {
            converted.LineTypeName = tipoNome;
        }
        return converted;
    }

    private static bool SistemaInvertido(ACadSharp.Entities.Entity acad)
    {
        CSMath.XYZ? extrusao = acad switch
        {
            ACadSharp.Entities.Insert ins => ins.Normal,
            ACadSharp.Entities.Arc arc => arc.Normal,
            ACadSharp.Entities.Circle circ => circ.Normal,
            ACadSharp.Entities.LwPolyline lw => lw.Normal,
            ACadSharp.Entities.Polyline2D poly => poly.Normal,
            ACadSharp.Entities.Ellipse elipse => elipse.Normal,
            ACadSharp.Entities.Hatch hatch => hatch.Normal,
            ACadSharp.Entities.Point ponto => ponto.Normal,
            ACadSharp.Entities.Solid solid => solid.Normal,
            ACadSharp.Entities.PdfUnderlay pdf => pdf.Normal,
            ACadSharp.Entities.AttributeDefinition atd => atd.Normal,
            ACadSharp.Entities.TextEntity text => text.Normal,
            ACadSharp.Entities.MText mtext => mtext.Normal,
            _ => null,
        };
        // Only an extrusion pointing straight down, (0, 0, -1) within 1e-6, counts as inverted;
        // tilted extrusions are left as they are.
        return extrusao is { Z: < 0, X: var x } && Math.Abs(x) < 1e-6 && Math.Abs(extrusao.Value.Y) < 1e-6;
    }

    private Entity? Converter(ACadSharp.Entities.Entity acad)
    {
        NordaVex.Core.Model.Layer layer = LayerDe(acad);
        ColorRgb cor = ResolveColor(acad.Color, layer.Color);

        // Case order matters: Ellipse, Arc and the specific Dimension types come before more
        // general ones, and a Dimension with a block is taken as an insert of that block before
        // its own kind is looked at.
        switch (acad)
        {
            case ACadSharp.Entities.Line line:
                return new LineEntity { Layer = layer, Color = cor, Start = P(line.StartPoint), End = P(line.EndPoint) };

            case ACadSharp.Entities.Arc arc:
                return new ArcEntity
                {
                    Layer = layer, Color = cor,
                    Center = P(arc.Center),
                    Radius = arc.Radius,
                    StartAngle = arc.StartAngle,
                    EndAngle = arc.EndAngle,
                };

            case ACadSharp.Entities.Circle circle:
                return new CircleEntity { Layer = layer, Color = cor, Center = P(circle.Center), Radius = circle.Radius };

            case ACadSharp.Entities.LwPolyline lw:
            {
                var poly = new PolylineEntity { Layer = layer, Color = cor, IsClosed = lw.IsClosed };
                foreach (ACadSharp.Entities.LwPolyline.Vertex v in lw.Vertices)
                {
                    poly.Vertices.Add(new PolylineVertex(new Point2(v.Location.X, v.Location.Y), v.Bulge));
                }
                return poly;
            }

            case ACadSharp.Entities.Polyline2D p2d:
            {
                var poly = new PolylineEntity { Layer = layer, Color = cor, IsClosed = p2d.IsClosed };
                foreach (ACadSharp.Entities.Vertex2D v in p2d.Vertices)
                {
                    poly.Vertices.Add(new PolylineVertex(new Point2(v.Location.X, v.Location.Y), v.Bulge));
                }
                return poly;
            }

            case ACadSharp.Entities.Polyline3D p3d:
            {
                var poly = new PolylineEntity { Layer = layer, Color = cor, IsClosed = p3d.IsClosed };
                foreach (ACadSharp.Entities.Vertex3D v in p3d.Vertices)
                {
                    // A 3D polyline keeps only X and Y, with no bulges.
                    poly.Vertices.Add(new PolylineVertex(new Point2(v.Location.X, v.Location.Y), 0));
                }
                return poly;
            }

            case ACadSharp.Entities.Spline spline:
                return ConverterSpline(spline, layer, cor) ?? (Entity?)Ignorar(acad);

            case ACadSharp.Entities.Ellipse elipse:
                return ConverterElipse(elipse, layer, cor);

            case ACadSharp.Entities.Hatch hatch:
                return ConverterHachura(hatch, layer, cor);

            case ACadSharp.Entities.RasterImage imagem:
                return ConverterImagem(imagem, layer, cor) ?? (Entity?)Ignorar(acad);

            case ACadSharp.Entities.PdfUnderlay pdf:
                return ConverterPdf(pdf, layer, cor) ?? (Entity?)Ignorar(acad);

            case ACadSharp.Entities.AttributeDefinition atd:
                return new AttributeDefinitionEntity
                {
                    Layer = layer, Color = cor,
                    Tag = atd.Tag ?? "CAMPO",
                    Prompt = atd.Prompt ?? "",
                    DefaultValue = atd.Value ?? "",
                    Position = P(atd.InsertPoint),
                    Height = atd.Height > 0 ? atd.Height : 2.5,
                    Rotation = atd.Rotation,
                    IsInvisible = atd.Flags.HasFlag(ACadSharp.Entities.AttributeFlags.Hidden),
                };

            case ACadSharp.Entities.TextEntity text:
                return new NordaVex.Core.Model.TextEntity
                {
                    Layer = layer, Color = cor,
                    Value = text.Value,
                    Position = P(text.InsertPoint),
                    Height = text.Height > 0 ? text.Height : 2.5,
                    Rotation = text.Rotation,
                    StyleName = text.Style?.Name,
                };

            case ACadSharp.Entities.MText mtext:
                return new NordaVex.Core.Model.TextEntity
                {
                    Layer = layer, Color = cor,
                    Value = LimparFormatacaoMText(mtext.Value),
                    Position = P(mtext.InsertPoint),
                    Height = mtext.Height > 0 ? mtext.Height : 2.5,
                    Rotation = RotacaoDoMText(mtext),
                    StyleName = mtext.Style?.Name,
                };

            case ACadSharp.Entities.Point point:
                return new PointEntity { Layer = layer, Color = cor, Position = P(point.Location) };

            case ACadSharp.Entities.XLine linha:
                return new XLineEntity
                {
                    Layer = layer, Color = cor,
                    Origin = P(linha.FirstPoint),
                    Direction = XLineEntity.Unitaria(P(linha.Direction)),
                    IsRay = false,
                };

            case ACadSharp.Entities.Ray raio:
                return new XLineEntity
                {
                    Layer = layer, Color = cor,
                    Origin = P(raio.StartPoint),
                    Direction = XLineEntity.Unitaria(P(raio.Direction)),
                    IsRay = true,
                };

            case ACadSharp.Entities.Solid solid:
            {
                // The third and fourth corners are swapped so the polyline follows the solid's
                // outline and does not cross itself.
                var poly = new PolylineEntity { Layer = layer, Color = cor, IsClosed = true };
                poly.Vertices.Add(new PolylineVertex(P(solid.FirstCorner), 0));
                poly.Vertices.Add(new PolylineVertex(P(solid.SecondCorner), 0));
                poly.Vertices.Add(new PolylineVertex(P(solid.FourthCorner), 0));
                poly.Vertices.Add(new PolylineVertex(P(solid.ThirdCorner), 0));
                return poly;
            }

            case ACadSharp.Entities.Face3D face:
            {
                var poly = new PolylineEntity { Layer = layer, Color = cor, IsClosed = true };
                poly.Vertices.Add(new PolylineVertex(P(face.FirstCorner), 0));
                poly.Vertices.Add(new PolylineVertex(P(face.SecondCorner), 0));
                poly.Vertices.Add(new PolylineVertex(P(face.ThirdCorner), 0));
                poly.Vertices.Add(new PolylineVertex(P(face.FourthCorner), 0));
                return poly;
            }

            case ACadSharp.Entities.Insert insert when insert.Block is not null:
            {
                var inserido = new InsertEntity
                {
                    Layer = layer, Color = cor,
                    Block = ConverterBloco(insert.Block),
                    Position = P(insert.InsertPoint),
                    ScaleX = insert.XScale,
                    ScaleY = insert.YScale,
                    Rotation = insert.Rotation,
                };
                foreach (ACadSharp.Entities.AttributeEntity atributo in insert.Attributes)
                {
                    if (!string.IsNullOrEmpty(atributo.Tag))
                    {
                        // Duplicate tags keep the last value; untagged attributes are dropped.
                        inserido.AttributeValues[atributo.Tag] = atributo.Value ?? "";
                    }
                }
                return inserido;
            }

            // This guard catches every dimension with a block, so the radial, angular and aligned
            // cases below only ever see dimensions without one.
            case ACadSharp.Entities.Dimension cota when cota.Block is not null:
                {
                    // The dimension block is drawn at the origin because its geometry is already
                    // in drawing coordinates.
                    var geometria = new InsertEntity { Layer = layer, Color = cor, Block = ConverterBloco(cota.Block), Position = Point2.Origin };
                    return geometria;
                }

            case ACadSharp.Entities.DimensionRadius raio:
                {
                    Point2 centro = P(raio.DefinitionPoint);
                    return new RadialDimensionEntity
                    {
                        Layer = layer, Color = cor,
                        Center = centro,
                        Radius = centro.DistanceTo(P(raio.AngleVertex)),
                        Angle = Math.Atan2(raio.AngleVertex.Y - raio.DefinitionPoint.Y, raio.AngleVertex.X - raio.DefinitionPoint.X),
                        IsDiameter = false,
                        TextHeight = AlturaDaCota(raio),
                        ArrowSize = SetaDaCota(raio, AlturaDaCota(raio)),
                        Style = EstiloDaCota(raio),
                        OverrideText = string.IsNullOrWhiteSpace(raio.Text) ? null : raio.Text,
                    };
                }

            case ACadSharp.Entities.DimensionDiameter diametro:
                {
                    Point2 centro = P(diametro.DefinitionPoint);
                    return new RadialDimensionEntity
                    {
                        Layer = layer, Color = cor,
                        Center = centro,
                        Radius = centro.DistanceTo(P(diametro.AngleVertex)),
                        Angle = Math.Atan2(diametro.AngleVertex.Y - diametro.DefinitionPoint.Y, diametro.AngleVertex.X - diametro.DefinitionPoint.X),
                        IsDiameter = true,
                        TextHeight = AlturaDaCota(diametro),
                        ArrowSize = SetaDaCota(diametro, AlturaDaCota(diametro)),
                        Style = EstiloDaCota(diametro),
                        OverrideText = string.IsNullOrWhiteSpace(diametro.Text) ? null : diametro.Text,
                    };
                }

            case ACadSharp.Entities.DimensionAngular2Line angular:
                {
                    Point2 vertice = P(angular.AngleVertex);
                    Point2 ponta1 = P(angular.FirstPoint);
                    Point2 ponta2 = P(angular.SecondPoint);
                    return new AngularDimensionEntity
                    {
                        Layer = layer, Color = cor,
                        Vertex = vertice,
                        First = ponta1,
                        Second = ponta2,
                        // O raio do arco da medida não vem do arquivo: fica a 60% do menor dos lados.
                        ArcRadius = Math.Min(vertice.DistanceTo(ponta1), vertice.DistanceTo(ponta2)) * 0.6,
                        TextHeight = AlturaDaCota(angular),
                        Style = EstiloDaCota(angular),
                        OverrideText = string.IsNullOrWhiteSpace(angular.Text) ? null : angular.Text,
                    };
                }

            case ACadSharp.Entities.MultiLeader multiEntity:
                return ConverterMultiLeader(multiEntity, layer, cor) ?? (Entity?)Ignorar(acad);

            // A leader with fewer than two vertices falls through to Ignorar and is counted.
            case ACadSharp.Entities.Leader leader when leader.Vertices.Count >= 2:
                {
                    var linhaChamada = new LeaderEntity { Layer = layer, Color = cor };
                    foreach (CSMath.XYZ vertice in leader.Vertices)
                    {
                        linhaChamada.Points.Add(P(vertice));
                    }
                    return linhaChamada;
                }

            // DimensionLinear is matched here too, and its own rotation is used as the measuring
            // direction.
            case ACadSharp.Entities.DimensionAligned alinhada:
                return ConverterCota(alinhada, layer, cor);
        }
        return Ignorar(acad);
    }

    private NordaVex.Core.Model.DimensionStyle? EstiloDaCota(ACadSharp.Entities.Dimension cota)
    {
        string? nome = cota.Style?.Name;
        // Only styles already loaded by ImportarEstilosDeCota are found, so dimensions read before
        // that step would get null.
        return nome is not null && _result.Document.DimensionStyles.Contains(nome)
            ? _result.Document.DimensionStyles.Get(nome)
            : null;
    }

    private double AlturaDaCota(ACadSharp.Entities.Dimension cota)
        => EstiloDaCota(cota)?.AlturaDoTexto ?? 25.0;

    private double SetaDaCota(ACadSharp.Entities.Dimension cota, double altura)
        => EstiloDaCota(cota)?.TamanhoDaSeta ?? altura * 0.6;

    private NordaVex.Core.Model.Entity ConverterCota(ACadSharp.Entities.DimensionAligned cota, NordaVex.Core.Model.Layer layer, ColorRgb cor)
    {
        // A direção da medida: a cota linear traz a rotação dela; a alinhada mede na
        // direção do primeiro ponto até o segundo.
        Point2 ponto1 = P(cota.FirstPoint);
        Point2 ponto2 = P(cota.SecondPoint);
        double medicao = cota is ACadSharp.Entities.DimensionLinear linear
            ? linear.Rotation
            : Math.Atan2(ponto2.Y - ponto1.Y, ponto2.X - ponto1.X);

        double altura = AlturaDaCota(cota);

        return new DimensionEntity
        {
            Layer = layer,
            Color = cor,
            First = ponto1,
            Second = ponto2,
            LinePosition = P(cota.DefinitionPoint),
            MeasurementAngle = medicao,
            TextHeight = altura,
            ArrowSize = SetaDaCota(cota, altura),
            Style = EstiloDaCota(cota),
            OverrideText = string.IsNullOrWhiteSpace(cota.Text) ? null : cota.Text,
            TextoManual = cota.IsTextUserDefinedLocation ? P(cota.TextMiddlePoint) : null,
        };
    }

    private NordaVex.Core.Model.Entity ConverterElipse(ACadSharp.Entities.Ellipse elipse, NordaVex.Core.Model.Layer layer, ColorRgb cor)
    {
        CSMath.XYZ maior = elipse.MajorAxisEndPoint;
        double raioX = Math.Sqrt(maior.X * maior.X + maior.Y * maior.Y);
        // The minor radius is the major radius times the ratio: a major axis end at (3, 4) gives
        // radius 5, and a ratio of 0.4 gives 2.
        double raioY = raioX * elipse.RadiusRatio;
        double angulo = Math.Atan2(maior.Y, maior.X);

        double inicio = elipse.StartParameter;
        double fim = elipse.EndParameter;
        // An end parameter at or before the start is moved forward one full turn so that the sweep
        // is always positive.
        if (fim <= inicio)
        {
            fim += Math.PI * 2;
        }

        var poly = new PolylineEntity
        {
            Layer = layer, Color = cor,
            IsClosed = Math.Abs(fim - inicio - Math.PI * 2) < 1e-9,
        };

        // Always 65 vertices, 64 segments, whatever the ellipse's size.
        const int segmentos = 64;
        for (int i = 0; i <= segmentos; i++)
        {
            double parametro = inicio + (fim - inicio) * i / segmentos;
            double x = Math.Cos(parametro) * raioX;
            double y = Math.Sin(parametro) * raioY;
            poly.Vertices.Add(new PolylineVertex(new Point2(
                elipse.Center.X + (x * Math.Cos(angulo) - y * Math.Sin(angulo)),
                elipse.Center.Y + (x * Math.Sin(angulo) + y * Math.Cos(angulo))), 0));
        }
        return poly;
    }

    private NordaVex.Core.Model.Entity? ConverterImagem(ACadSharp.Entities.RasterImage imagem, NordaVex.Core.Model.Layer layer, ColorRgb cor)
    {
        ACadSharp.Objects.ImageDefinition? origem = imagem.Definition;
        if (origem is null)
        {
            return null;
        }

        // O tamanho que vale é o que está na entidade; na falta dele, o da definição.
        double pixeisX = imagem.Size.X > 0 ? imagem.Size.X : origem.Size.X;
        double pixeisY = imagem.Size.Y > 0 ? imagem.Size.Y : origem.Size.Y;
        if (pixeisX <= 0 || pixeisY <= 0)
        {
            return null;
        }

        var entidade = new ImageEntity
        {
            Layer = layer, Color = cor,
            Definition = ObterDefinicaoDeImagem(origem),
            Position = P(imagem.InsertPoint),
            U = new Point2(imagem.UVector.X, imagem.UVector.Y),
            V = new Point2(imagem.VVector.X, imagem.VVector.Y),
            PixelWidth = pixeisX,
            PixelHeight = pixeisY,
            ShowImage = imagem.ShowImage,
            Brightness = imagem.Brightness,
            Contrast = imagem.Contrast,
            Fade = imagem.Fade,
            IsClipped = imagem.ClippingState,
        };

        foreach (CSMath.XY vertice in imagem.ClipBoundaryVertices)
        {
            entidade.ClipBoundary.Add(new Point2(vertice.X, vertice.Y));
        }
        return entidade;
    }

    /// <summary>
    /// A função que mede a página de um PDF em pontos, dado o caminho do arquivo e o número
    /// da página. Sem ela (ou quando ela não dá uma medida), a página vale como um A4.
    /// </summary>
    public static Func<string, int, (double Width, double Height)>? MedirPaginaDePdf { get; set; }

    private static readonly (double Largura, double Altura) A4EmPontos = (595.28, 841.89);

    private NordaVex.Core.Model.Entity? ConverterPdf(ACadSharp.Entities.PdfUnderlay pdf, NordaVex.Core.Model.Layer layer, ColorRgb cor)
    {
        ACadSharp.Objects.PdfUnderlayDefinition? origem = pdf.Definition;
        if (origem is null)
        {
            return null;
        }

        // The page size must be set on the definition, which is shared by every underlay of the
        // same file and page, before U and V are worked out.
        ImageDefinition definicao = ObterDefinicaoDePdf(origem);
        (double pixeisX, double pixeisY) = definicao.Encontrada && MedirPaginaDePdf is not null
            ? MedirPaginaDePdf(definicao.ResolvedPath!, definicao.PageNumber)
            : (0, 0);
        if (pixeisX <= 0 || pixeisY <= 0)
        {
            (pixeisX, pixeisY) = A4EmPontos;
        }
        definicao.PixelWidth = pixeisX;
        definicao.PixelHeight = pixeisY;

        // Ponto → unidade do desenho (pelo $INSUNITS): uma polegada tem 72 pontos. Escala e
        // rotação entram nos vetores U e V.
        double mmPorPonto = UnidadesPorPolegada(_result.Source!) / 72.0;
        double cos = Math.Cos(pdf.Rotation);
        double sen = Math.Sin(pdf.Rotation);

        var entidade = new ImageEntity
        {
            Layer = layer,
            Color = cor,
            Definition = definicao,
            Position = P(pdf.InsertPoint),
            U = new Point2(cos * pdf.XScale * mmPorPonto, sen * pdf.XScale * mmPorPonto),
            V = new Point2(-sen * pdf.YScale * mmPorPonto, cos * pdf.YScale * mmPorPonto),
            PixelWidth = pixeisX,
            PixelHeight = pixeisY,
            ShowImage = pdf.Flags.HasFlag(ACadSharp.Entities.UnderlayDisplayFlags.ShowUnderlay),
            Contrast = pdf.Contrast,
            Fade = pdf.Fade,
            IsClipped = false,
        };
        return entidade;
    }

    /// <summary>
    /// Quantas unidades de desenho cabem em uma polegada, a partir do <c>$INSUNITS</c> do
    /// cabeçalho. Unidade desconhecida (ou nenhuma) vale como polegada.
    /// </summary>
    public static double UnidadesPorPolegada(ACadSharp.CadDocument acadDoc)
        => acadDoc.Header.InsUnits switch
        {
            ACadSharp.Types.Units.UnitsType.Millimeters => 25.4,
            ACadSharp.Types.Units.UnitsType.Centimeters => 2.54,
            ACadSharp.Types.Units.UnitsType.Decimeters => 0.254,
            ACadSharp.Types.Units.UnitsType.Meters => 0.0254,
            ACadSharp.Types.Units.UnitsType.Kilometers => 0.0000254,
            ACadSharp.Types.Units.UnitsType.Feet => 1.0 / 12,
            ACadSharp.Types.Units.UnitsType.Yards => 1.0 / 36,
            _ => 1.0,
        };

    private NordaVex.Core.Model.ImageDefinition ObterDefinicaoDePdf(ACadSharp.Objects.PdfUnderlayDefinition origem)
    {
        string caminho = origem.File ?? "";
        int pagina = 1;
        // A page that is missing, not a number, zero or negative becomes page 1.
        bool temPagina = int.TryParse(origem.Page, out int lida);
        if (temPagina && lida > 0)
        {
            pagina = lida;
        }
        string nomeDoArquivo = System.IO.Path.GetFileName(caminho);
        string baseDoNome = !string.IsNullOrWhiteSpace(origem.Name) ? origem.Name : (nomeDoArquivo.Length > 0 ? nomeDoArquivo : "pdf");

        // Uma definição por página do arquivo: o mesmo PDF com páginas distintas cai em
        // chaves distintas.
        string chave = pagina > 1 ? $"{baseDoNome}#{pagina}" : baseDoNome;

        Dictionary<string, NordaVex.Core.Model.ImageDefinition> definicoes = _result.Document.ImageDefinitions;
        if (definicoes.TryGetValue(chave, out NordaVex.Core.Model.ImageDefinition? existente))
        {
            return existente;
        }

        var definicao = new NordaVex.Core.Model.ImageDefinition
        {
            Name = chave,
            FilePath = caminho,
            ResolvedPath = LocalizarImagem(caminho, _result.Document.FilePath),
            IsPdf = true,
            PageNumber = pagina,
        };
        definicoes[chave] = definicao;
        return definicao;
    }

    private NordaVex.Core.Model.ImageDefinition ObterDefinicaoDeImagem(ACadSharp.Objects.ImageDefinition origem)
    {
        string caminho = origem.FileName ?? "";
        string nomeDoArquivo = System.IO.Path.GetFileName(caminho);
        // Images are shared by name: two definitions with the same name, or with no name and the
        // same file name, become one definition.
        string chave = !string.IsNullOrWhiteSpace(origem.Name) ? origem.Name
            : (nomeDoArquivo.Length > 0 ? nomeDoArquivo : "imagem");

        Dictionary<string, NordaVex.Core.Model.ImageDefinition> definicoes = _result.Document.ImageDefinitions;
        if (definicoes.TryGetValue(chave, out NordaVex.Core.Model.ImageDefinition? existente))
        {
            return existente;
        }

        var definicao = new NordaVex.Core.Model.ImageDefinition
        {
            Name = chave,
            FilePath = caminho,
            ResolvedPath = LocalizarImagem(caminho, _result.Document.FilePath),
            PixelWidth = origem.Size.X > 0 ? origem.Size.X : 1,
            PixelHeight = origem.Size.Y > 0 ? origem.Size.Y : 1,
        };
        definicoes[chave] = definicao;
        return definicao;
    }

    /// <summary>
    /// Onde, de fato, está um arquivo mencionado por um desenho. O caminho gravado é o da
    /// máquina de quem fez o desenho. Em ordem, procura-se: o caminho como está gravado (ele
    /// pode ser absoluto e certo); esse caminho a partir da pasta do desenho; o nome do arquivo
    /// na pasta do desenho; e o nome nas pastas de imagem mais usuais. <c>null</c> quando
    /// nenhum existe.
    /// </summary>
    public static string? LocalizarImagem(string? caminhoGravado, string? caminhoDoDesenho)
    {
        if (string.IsNullOrWhiteSpace(caminhoGravado))
        {
            return null;
        }
        // With no drawing path there is no folder, so only the stored path itself is tried.
        string pasta = caminhoDoDesenho is null
            ? "" : System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(caminhoDoDesenho)) ?? "";

        foreach (string candidato in Candidatos(caminhoGravado, pasta))
        {
            try
            {
                if (candidato.Length > 0 && System.IO.File.Exists(candidato))
                {
                    return System.IO.Path.GetFullPath(candidato);
                }
            }
            catch (Exception)
            {
                // Caminho inválido nesse sistema não pode derrubar a abertura do arquivo.
            }
        }
        return null;
    }

    private static IEnumerable<string> Candidatos(string caminhoGravado, string pasta)
    {
        yield return caminhoGravado;
        // Without the drawing's folder no relative candidates can be built.
        if (pasta.Length == 0)
        {
            yield break;
        }
        yield return System.IO.Path.Combine(pasta, caminhoGravado);
        string soONome = System.IO.Path.GetFileName(caminhoGravado);
        if (soONome.Length > 0)
        {
            yield return System.IO.Path.Combine(pasta, soONome);
            // Pastas comuns nas quais o arquivo ainda pode estar.
            yield return System.IO.Path.Combine(pasta, "Imagens", soONome);
            yield return System.IO.Path.Combine(pasta, "Images", soONome);
        }
    }

    private static NordaVex.Core.Model.Entity? ConverterMultiLeader(ACadSharp.Entities.MultiLeader multi, NordaVex.Core.Model.Layer layer, ColorRgb cor)
    {
        ACadSharp.Objects.MultiLeaderObjectContextData? contexto = multi.ContextData;
        if (contexto is null)
        {
            return null;
        }

        // Os pontos da primeira raiz que traga ao menos dois: os vértices das linhas de
        // chamada e, por fim, o ponto em que a chamada encontra o texto.
        var pontos = new List<Point2>();
        // Points are gathered per root and cleared between roots, so points from different roots
        // are never joined.
        foreach (ACadSharp.Objects.MultiLeaderObjectContextData.LeaderRoot raiz in contexto.LeaderRoots)
        {
            foreach (ACadSharp.Objects.MultiLeaderObjectContextData.LeaderLine linha in raiz.Lines)
            {
                foreach (CSMath.XYZ vertice in linha.Points)
                {
                    // Repeated points closer than 1e-9 collapse into one, so a root needs two
                    // distinct points to count.
                    AcrescentarPonto(pontos, P(vertice));
                }
            }
            AcrescentarPonto(pontos, P(raiz.ConnectionPoint));

            if (pontos.Count >= 2)
            {
                break;
            }
            // Clearing here also discards the last root's points when it fails, leaving the list
            // empty for the check below.
            pontos.Clear();
        }
        if (pontos.Count < 2)
        {
            return null;
        }

        var entidade = new LeaderEntity
        {
            Layer = layer,
            Color = cor,
            Text = contexto.TextLabel ?? "",
            TextHeight = contexto.TextHeight > 0 ? contexto.TextHeight : 2.5,
        };
        entidade.Points.AddRange(pontos);
        return entidade;
    }

    private static NordaVex.Core.Model.Entity? ConverterSpline(ACadSharp.Entities.Spline spline, NordaVex.Core.Model.Layer layer, ColorRgb cor)
    {
        // NURBS de verdade, tesselada aqui na leitura.
        var pontosDeControle = spline.ControlPoints.Select(P).ToList();
        // Spline definida por pontos de ajuste em vez de por controle: os pontos de ajuste
        // ligados por retas.
        if (pontosDeControle.Count < 2)
        {
            var pontosDeAjuste = spline.FitPoints.Select(P).ToList();
            if (pontosDeAjuste.Count < 2)
            {
                return null;
            }
            var polylinha = new PolylineEntity { Layer = layer, Color = cor };
            foreach (Point2 ponto in pontosDeAjuste)
            {
                polylinha.Vertices.Add(new PolylineVertex(ponto, 0));
            }
            return polylinha;
        }

        // Each span is split into 16 pieces when tessellated.
        System.Collections.Generic.IList<Point2> pontos = NurbsCurve.Tesselar(
            pontosDeControle, spline.Degree, spline.Knots, spline.Weights, spline.IsClosed, 16);
        if (pontos.Count < 2)
        {
            return null;
        }

        var poly = new PolylineEntity { Layer = layer, Color = cor, IsClosed = spline.IsClosed };
        foreach (Point2 ponto in pontos)
        {
            poly.Vertices.Add(new PolylineVertex(ponto, 0));
        }
        return poly;
    }

    private NordaVex.Core.Model.Entity? ConverterHachura(ACadSharp.Entities.Hatch hachura, NordaVex.Core.Model.Layer layer, ColorRgb cor)
    {
        // O padrão do arquivo vem junto (nome, escala, ângulo e as famílias de linha), para
        // a hachura sair do mesmo jeito que entrou. Cada caminho do limite vira um laço de
        // vértices.
        var entidade = new HatchEntity
        {
            Layer = layer,
            Color = cor,
            IsSolid = hachura.IsSolid,
            PatternName = hachura.IsSolid ? null : hachura.Pattern?.Name,
            PatternScale = hachura.PatternScale > 1e-9 ? hachura.PatternScale : 1,
            PatternAngle = hachura.PatternAngle,
            LinhasDoArquivo = hachura.IsSolid ? null : LinhasDoPadrao(hachura.Pattern),
        };
        foreach (ACadSharp.Entities.Hatch.BoundaryPath path in hachura.Paths)
        {
            var alca = new List<Point2>();
            foreach (ACadSharp.Entities.Hatch.BoundaryPath.Edge aresta in path.Edges)
            {
                AcrescentarAresta(alca, aresta);
            }
            // Paths with fewer than three distinct points cannot enclose an area and are left out;
            // a hatch with no loops left is counted as ignored.
            if (alca.Count >= 3)
            {
                entidade.Loops.Add(alca);
            }
        }
        return entidade.Loops.Count > 0 ? entidade : Ignorar(hachura);
    }

    /// <summary>
    /// As famílias de linha de um padrão, no formato do programa: ângulo em graus, ponto
    /// base, deslocamento ao longo da linha, afastamento entre as linhas e os traços.
    /// </summary>
    private static System.Collections.Generic.List<HatchLine>? LinhasDoPadrao(ACadSharp.Entities.HatchPattern? padrao)
    {
        if (padrao is null || padrao.Lines.Count == 0)
        {
            return null;
        }
        var linhas = new System.Collections.Generic.List<HatchLine>(padrao.Lines.Count);
        foreach (ACadSharp.Entities.HatchPattern.Line familia in padrao.Lines)
        {
            // O deslocamento do arquivo vem no sistema do desenho; aqui ele é decomposto ao
            // longo da linha e na perpendicular dela.
            double cos = Math.Cos(familia.Angle);
            double sen = Math.Sin(familia.Angle);
            // The offset is turned into the line's own frame: along the line and across it; a 45°
            // family with offset (0, 1) gives about 0.707 each way.
            double deslocamento = familia.Offset.X * cos + familia.Offset.Y * sen;
            double normal = -familia.Offset.X * sen + familia.Offset.Y * cos;
            if (Math.Abs(normal) < 1e-12)
            {
                continue;   // sem afastamento entre as linhas, a família não se traça
            }
            linhas.Add(new HatchLine(
                familia.Angle * 180 / Math.PI, new Point2(familia.BasePoint.X, familia.BasePoint.Y),
                deslocamento, normal, familia.DashLengths.ToArray()));
        }
        return linhas.Count > 0 ? linhas : null;
    }

    /// <summary>Uma aresta do limite da hachura, achatada num caminho de vértices.</summary>
    private static void AcrescentarAresta(System.Collections.Generic.List<Point2> pontos, ACadSharp.Entities.Hatch.BoundaryPath.Edge aresta)
    {
        switch (aresta)
        {
            case ACadSharp.Entities.Hatch.BoundaryPath.Line reta:
                AcrescentarPonto(pontos, P(reta.Start));
                AcrescentarPonto(pontos, P(reta.End));
                break;

            case ACadSharp.Entities.Hatch.BoundaryPath.Arc arco:
                TesselarArco(pontos, P(arco.Center), arco.Radius, arco.StartAngle, arco.EndAngle, arco.CounterClockWise);
                break;

            case ACadSharp.Entities.Hatch.BoundaryPath.Ellipse elipse:
            {
                CSMath.XY maior = elipse.MajorAxisEndPoint;
                double raioX = Math.Sqrt(maior.X * maior.X + maior.Y * maior.Y);
                double angulo = Math.Atan2(maior.Y, maior.X);
                double inicio = elipse.StartAngle;
                double fim = elipse.EndAngle;
                if (fim <= inicio)
                {
                    fim += Math.PI * 2;
                }
                const int segmentos = 32;
                for (int i = 0; i <= segmentos; i++)
                {
                    double parametro = inicio + (fim - inicio) * i / segmentos;
                    double x = Math.Cos(parametro) * raioX;
                    double y = Math.Sin(parametro) * raioX * elipse.RadiusRatio;
                    AcrescentarPonto(pontos, new Point2(
                        elipse.Center.X + x * Math.Cos(angulo) - y * Math.Sin(angulo),
                        elipse.Center.Y + x * Math.Sin(angulo) + y * Math.Cos(angulo)));
                }
                break;
            }

            case ACadSharp.Entities.Hatch.BoundaryPath.Polyline poli:
            {
                double[] bulges = poli.Bulges.ToArray();
                for (int i = 0; i < poli.Vertices.Count; i++)
                {
                    Point2 vertice = P(poli.Vertices[i]);
                    AcrescentarPonto(pontos, vertice);
                    double bulge = i < bulges.Length ? bulges[i] : 0;
                    // An open polyline's last vertex has no following segment, so its bulge is not
                    // used.
                    bool ultimoDaAberta = i == poli.Vertices.Count - 1 && !poli.IsClosed;
                    if (Math.Abs(bulge) < 1e-12 || ultimoDaAberta)
                    {
                        continue;
                    }
                    // The modulo closes a closed path back to its first vertex.
                    Point2 seguinte = P(poli.Vertices[(i + 1) % poli.Vertices.Count]);
                    BulgeArc arcoDoBulge = BulgeArc.From(vertice, seguinte, bulge);
                    // A positive sweep is counterclockwise; the arc repeats the vertex already
                    // added, which AcrescentarPonto merges.
                    TesselarArco(pontos, arcoDoBulge.Center, arcoDoBulge.Radius, arcoDoBulge.StartAngle, arcoDoBulge.StartAngle + arcoDoBulge.SweepAngle, arcoDoBulge.SweepAngle >= 0);
                }
                break;
            }

            case ACadSharp.Entities.Hatch.BoundaryPath.Spline spline:
            {
                // O contorno de uma hachura só precisa dos vértices por onde ele passa; quando a
                // spline veio definida por pontos de controle, são eles que sobram.
                var pontosDaSpline = spline.FitPoints.Count > 0
                    ? spline.FitPoints.Select(p => new Point2(p.X, p.Y))
                    : spline.ControlPoints.Select(p => new Point2(p.X, p.Y));
                foreach (Point2 ponto in pontosDaSpline)
                {
                    AcrescentarPonto(pontos, ponto);
                }
                break;
            }
        }
    }

    private static void TesselarArco(System.Collections.Generic.List<Point2> pontos, Point2 centro, double raio, double anguloInicial, double anguloFinal, bool antiHorario)
    {
        double delta = anguloFinal - anguloInicial;
        if (antiHorario)
        {
            // The sweep is forced into the requested direction; equal start and end angles become
            // a full turn.
            while (delta <= 0)
            {
                delta += Math.PI * 2;
            }
        }
        else
        {
            while (delta >= 0)
            {
                delta -= Math.PI * 2;
            }
        }

        // For example a 90° sweep gives 9 segments; small arcs still get 2 and a full turn gets
        // 36.
        int segmentos = (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 18)); // 10° por segmento, pelo menos 2, no máximo 180.
        segmentos = Math.Clamp(segmentos, 2, 180);

        for (int i = 0; i <= segmentos; i++)
        {
            double angulo = anguloInicial + delta * i / segmentos;
            AcrescentarPonto(pontos, new Point2(centro.X + Math.Cos(angulo) * raio, centro.Y + Math.Sin(angulo) * raio));
        }
    }

    private static void AcrescentarPonto(System.Collections.Generic.List<Point2> pontos, Point2 p)
    {
        // Points closer than 1e-9 to the last one are dropped, so edges that join end to start add
        // no duplicate vertex.
        if (pontos.Count > 0 && pontos[^1].DistanceTo(p) < 1e-9)
        {
            return;
        }
        pontos.Add(p);
    }

    private NordaVex.Core.Model.Block ConverterBloco(ACadSharp.Tables.BlockRecord registro)
    {
        if (_blocks.TryGetValue(registro, out NordaVex.Core.Model.Block? existing))
        {
            return existing;
        }

        var block = new NordaVex.Core.Model.Block
        {
            Name = registro.Name,
            BasePoint = P(registro.BlockEntity.BasePoint),
        };
        // The block is registered before its entities are converted, so an insert of this same
        // block nested inside it finds the entry and does not recurse forever.
        _blocks[registro] = block;
        // Blocks are keyed by name in the document; a later record with the same name replaces the
        // earlier entry there while _blocks still maps each record to its own block.
        _result.Document.Blocks[block.Name] = block;

        if (EhReferenciaExterna(registro))
        {
            block.ExternalReferencePath = registro.BlockEntity.XRefPath ?? "";
            block.IsOverlay = registro.Flags.HasFlag(ACadSharp.Blocks.BlockTypeFlags.XRefOverlay);
            CarregarReferenciaExterna(_result.Document, block, _result.ReferenciasNaoEncontradas, _profundidadeDeXref);
            return block;
        }

        foreach (ACadSharp.Entities.Entity acad in registro.Entities)
        {
            NordaVex.Core.Model.Entity? converted = ConverterERegistrar(acad);
            if (converted is not null)
            {
                block.Entities.Add(converted);
            }
        }
        return block;
    }

    private static bool EhReferenciaExterna(ACadSharp.Tables.BlockRecord registro)
        => registro.Flags.HasFlag(ACadSharp.Blocks.BlockTypeFlags.XRefOverlay)
        || registro.Flags.HasFlag(ACadSharp.Blocks.BlockTypeFlags.XRef);

    /// <summary>
    /// Carrega o desenho de uma referência externa para dentro do bloco: cada entidade dela
    /// é convertida e ganha uma camada que carrega o nome da referência (<c>REFERENCIA|Camada</c>),
    /// porque nomes iguais de desenhos diferentes não podem brigar e porque é assim que o
    /// AutoCAD mostra. Sem caminho que abra (ou com dois desenhos a apontar um para o outro)
    /// o bloco fica vazio — e
    /// <paramref name="naoEncontradas"/>, quando vier, anota o nome para o relatório.
    /// </summary>
    public static bool CarregarReferenciaExterna(NordaVex.Core.Model.Document destino, NordaVex.Core.Model.Block bloco, System.Collections.Generic.IList<string>? naoEncontradas = null, int profundidade = 0)
    {
        // The block is emptied first so that reloading a reference never doubles its entities, and
        // a failed load always leaves it empty.
        bloco.Entities.Clear();
        if (!bloco.IsExternalReference)
        {
            return false;
        }

        bloco.ResolvedPath = LocalizarImagem(bloco.ExternalReferencePath, destino.FilePath);
        string? aberto = bloco.ResolvedPath;
        if (aberto is null)
        {
            naoEncontradas?.Add(bloco.Name);
            return false;
        }

        // Uma cadeia de referências dentro de referências para num limite de profundidade.
        if (profundidade >= ProfundidadeMaximaDeXref)
        {
            naoEncontradas?.Add(bloco.Name + " (cadeia de referências longa demais)");
            return false;
        }
        // Um desenho que já está sendo lido mais acima na cadeia (uma referência que aponta
        // para si mesma, ou duas que se apontam) não é lido de novo.
        System.Collections.Generic.HashSet<string> emLeitura = _emLeitura ??= new(StringComparer.OrdinalIgnoreCase);
        if (!emLeitura.Add(aberto))
        {
            return false;
        }

        try
        {
            // The nested importer gets depth plus one; at ProfundidadeMaximaDeXref (3) the next
            // reference is reported instead of read, so at most three levels of references below
            // the opened drawing are loaded.
            var importador = new DwgImporter { _profundidadeDeXref = profundidade + 1 };
            ImportResult referencia = importador.Import(aberto);
            foreach (NordaVex.Core.Model.Entity entidade in referencia.Document.ModelEntities)
            {
                // Entities are cloned so the block owns its own copies; the handle and source
                // entity are cleared because they point into the referenced file, not into the
                // drawing being saved.
                NordaVex.Core.Model.Entity copia = entidade.CloneEntity();
                copia.Layer = CamadaDeReferencia(destino, bloco.Name, entidade.Layer);
                // The colour is resolved again against the new prefixed layer, keeping an entity's
                // own colour when it has one.
                copia.Color = copia.OverrideColor ?? copia.Layer.Color;
                copia.SourceHandle = 0;
                copia.SourceEntity = null;
                copia.ClearPendingChanges();
                bloco.Entities.Add(copia);
            }
            return bloco.Entities.Count > 0;
        }
        catch (Exception)
        {
            // Um arquivo impossível de ler derruba a referência, não a abertura do desenho que a convocou.
            naoEncontradas?.Add(bloco.Name + " (não foi possível ler)");
            return false;
        }
        finally
        {
            // Removing the path here, rather than only on success, lets the same reference appear
            // again in a sibling branch; only a file still open higher up the chain is refused.
            emLeitura.Remove(aberto);
        }
    }

    /// <summary>Uma camada por camada da referência externa, com o nome da referência na frente.</summary>
    private static NordaVex.Core.Model.Layer CamadaDeReferencia(NordaVex.Core.Model.Document destino, string nomeDoXref, NordaVex.Core.Model.Layer original)
    {
        // The prefixed name is matched ignoring case, so each layer of a reference appears once
        // however many entities use it.
        string nome = nomeDoXref + "|" + original.Name;
        NordaVex.Core.Model.Layer? existente = destino.Layers.FirstOrDefault(l => l.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
        if (existente is not null)
        {
            return existente;
        }

        var camada = new NordaVex.Core.Model.Layer
        {
            Name = nome,
            Color = original.Color,
            LineWeightMm = original.LineWeightMm,
            LineTypeName = original.LineTypeName,
            IsVisible = original.IsVisible,
            IsLocked = true,   // uma referência externa não se edita no desenho que a convocou
        };
        destino.Layers.Add(camada);
        // The layer list is sorted again so it stays in name order after each new reference layer.
        destino.Layers.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return camada;
    }

    private NordaVex.Core.Model.Entity? Ignorar(ACadSharp.Entities.Entity acad)
    {
        // Counts are keyed by the full type name of the entity from the file.
        string nome = acad.GetType().FullName ?? acad.GetType().Name;
        _result.IgnoredByType[nome] = _result.IgnoredByType.GetValueOrDefault(nome) + 1;
        return null;
    }

    private NordaVex.Core.Model.Layer LayerDe(ACadSharp.Entities.Entity acad)
    {
        // An entity with no layer is treated as being on "0", and any unknown name falls back to
        // the default layer.
        string nomeCamada = acad.Layer?.Name ?? "0";
        return _layers.TryGetValue(nomeCamada, out NordaVex.Core.Model.Layer? layer) ? layer : _defaultLayer;
    }

    private static void ImportarTiposDeLinha(ACadSharp.CadDocument acadDoc, NordaVex.Core.Model.Document doc)
    {
        foreach (ACadSharp.Tables.LineType acadLineType in acadDoc.LineTypes)
        {
            // An existing name keeps the line type already in the document; the file's copy is
            // skipped.
            if (doc.LineTypes.Contains(acadLineType.Name))
            {
                continue;
            }
            var lineType = new NordaVex.Core.Model.LineTypeDef
            {
                Name = acadLineType.Name,
                Description = acadLineType.Description ?? "",
            };
            foreach (ACadSharp.Tables.LineType.Segment segment in acadLineType.Segments)
            {
                lineType.Pattern.Add(segment.Length);
            }
            doc.LineTypes.Add(lineType);
        }
    }

    private static void ImportarEstilosDeCota(ACadSharp.CadDocument acadDoc, NordaVex.Core.Model.Document doc)
    {
        // Os dimstyles do arquivo entram no repertório; para ponto de partida serve aquele
        // que as cotas do próprio desenho mais usam.
        ACadSharp.Tables.DimensionStyle? maisUsado = null;
        int usos = 0;
        var contagem = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (ACadSharp.Tables.DimensionStyle estilo in acadDoc.DimensionStyles)
        {
            doc.DimensionStyles.Add(new NordaVex.Core.Model.DimensionStyle
            {
                Name = estilo.Name,
                TextHeight = estilo.TextHeight > 1e-9 ? estilo.TextHeight : 2.5,
                ArrowSize = estilo.ArrowSize > 1e-9 ? estilo.ArrowSize : 2.5,
                ExtensionLineExtension = estilo.ExtensionLineExtension,
                ExtensionLineOffset = estilo.ExtensionLineOffset,
                TextGap = estilo.DimensionLineGap,
                DecimalPlaces = (int)estilo.DecimalPlaces,
                LinearScaleFactor = estilo.LinearScaleFactor,
                ScaleFactor = estilo.ScaleFactor,
                PostFix = string.IsNullOrEmpty(estilo.PostFix) ? null : estilo.PostFix,
                TextStyleName = estilo.Style?.Name,
                Arrow = MarcaDaPonta(estilo),
            });
        }

        // Only model-space dimensions are counted. A tie keeps the style that reached the top
        // count first, because the count must be strictly higher to take over.
        foreach (ACadSharp.Entities.Entity entidade in acadDoc.Entities)
        {
            if (entidade is ACadSharp.Entities.Dimension cota && cota.Style is not null)
            {
                int total = contagem.GetValueOrDefault(cota.Style.Name) + 1;
                contagem[cota.Style.Name] = total;
                if (total > usos)
                {
                    usos = total;
                    maisUsado = cota.Style;
                }
            }
        }

        // A most-used style missing from the loaded list leaves the current style as it was.
        if (maisUsado is not null && doc.DimensionStyles.Contains(maisUsado.Name))
        {
            doc.DimensionStyles.Current = maisUsado.Name;
        }
    }

    /// <summary>
    /// A "ponta" de um estilo: o traço oblíquo quando o estilo traz tamanho de traço
    /// (<c>DIMTSZ</c>), senão a que o nome do bloco de seta indicar, e a flecha nos demais
    /// casos.
    /// </summary>
    private static NordaVex.Core.Model.ArrowStyle MarcaDaPonta(ACadSharp.Tables.DimensionStyle estilo)
    {
        // A tick size above zero takes precedence over any arrow block name.
        if (estilo.TickSize > 1e-9)
        {
            return NordaVex.Core.Model.ArrowStyle.Obliquo;
        }
        return PelaNomeDoBloco(estilo.ArrowBlock?.Name) ?? NordaVex.Core.Model.ArrowStyle.Fechada;
    }

    /// <summary>
    /// A ponta que um bloco de seta nomeado representa, julgada pelo nome dos blocos de seta
    /// do AutoCAD. Nome desconhecido (ou nenhum) dá nulo.
    /// </summary>
    private static NordaVex.Core.Model.ArrowStyle? PelaNomeDoBloco(string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome))
        {
            return null;
        }
        // Leading underscores are removed and case ignored, so "_ArchTick" and "ARCHTICK" are the
        // same.
        string normalizado = nome.TrimStart('_').ToUpperInvariant();
        return normalizado switch
        {
            "OBLIQUE" or "ARCHTICK" => NordaVex.Core.Model.ArrowStyle.Obliquo,
            "DOT" or "DOTSMALL" or "DOTBLANK" => NordaVex.Core.Model.ArrowStyle.Ponto,
            "NONE" => NordaVex.Core.Model.ArrowStyle.Nenhuma,
            _ => null,
        };
    }

    /// <summary>
    /// Os estilos de texto do arquivo vão para o repertório com a fonte já traduzida para a
    /// do programa. O estilo que os textos do espaço do modelo mais usam vira o corrente.
    /// Empate de contagem vence o que vem primeiro.
    /// </summary>
    private static void ImportarEstilosDeTexto(ACadSharp.CadDocument acadDoc, NordaVex.Core.Model.Document doc)
    {
        foreach (ACadSharp.Tables.TextStyle acadStyle in acadDoc.TextStyles)
        {
            if (doc.TextStyles.Contains(acadStyle.Name))
            {
                continue;
            }
            string fonte = acadStyle.Filename ?? "";
            doc.TextStyles.Add(new NordaVex.Core.Model.TextStyle
            {
                Name = acadStyle.Name,
                FontName = fonte,
                RenderFontName = NordaVex.Core.Model.TextStyleTable.TraduzirFonte(fonte),
                WidthFactor = acadStyle.Width > 0 ? acadStyle.Width : 1,
                ObliqueAngle = acadStyle.ObliqueAngle,
                FixedHeight = acadStyle.Height,
            });
        }

        var usados = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        string? maisUsado = null;
        int quantidade = 0;
        foreach (ACadSharp.Entities.Entity entidade in acadDoc.Entities)
        {
            string? estilo = entidade switch
            {
                ACadSharp.Entities.MText mtexto => mtexto.Style?.Name,
                ACadSharp.Entities.TextEntity texto => texto.Style?.Name,
                _ => null,
            };
            if (estilo is null)
            {
                continue;
            }
            int contagem = usados.GetValueOrDefault(estilo) + 1;
            usados[estilo] = contagem;
            if (contagem > quantidade)
            {
                quantidade = contagem;
                maisUsado = estilo;
            }
        }

        if (maisUsado is not null && doc.TextStyles.Contains(maisUsado))
        {
            doc.TextStyles.Current = maisUsado;
        }
    }

    /// <summary>
    /// A espessura do AutoCAD, em centésimos de milímetro, para milímetro. Os valores
    /// especiais (<c>ByLayer</c>, <c>ByBlock</c>, negativos) e o zero dão nulo.
    /// </summary>
    private static double? ConverterEspessura(ACadSharp.LineWeightType espessura)
    {
        // For example 25 becomes 0.25 mm; ByLayer, ByBlock and default are stored as negative
        // values and so give null.
        short centesimos = (short)espessura;
        return centesimos <= 0 ? null : centesimos / 100.0;
    }

    /// <summary>
    /// Ângulo, em radiano, do texto de um MText: pela direção do eixo X gravada
    /// (<c>AlignmentPoint</c>) quando ela existe; senão a rotação do registro.
    /// </summary>
    private static double RotacaoDoMText(ACadSharp.Entities.MText mtexto)
    {
        var alinhador = mtexto.AlignmentPoint;
        // A direction vector of zero length falls back to the stored rotation.
        return Math.Abs(alinhador.X) > 1e-9 || Math.Abs(alinhador.Y) > 1e-9
            ? Math.Atan2(alinhador.Y, alinhador.X)
            : mtexto.Rotation;
    }

    /// <summary>
    /// A cor própria da entidade, quando ela tem uma; <c>ByLayer</c> e <c>ByBlock</c> não
    /// têm.
    /// </summary>
    private static ColorRgb? CorPropria(ACadSharp.Color cor)
    {
        if (cor.IsByLayer || cor.IsByBlock)
        {
            return null;
        }
        return new ColorRgb(cor.R, cor.G, cor.B);
    }

    private static ColorRgb ResolveColor(ACadSharp.Color cor, ColorRgb corDaCamada)
    {
        if (cor.IsByLayer || cor.IsByBlock)
        {
            return corDaCamada;
        }
        return new ColorRgb(cor.R, cor.G, cor.B);
    }

    private static Point2 P(CSMath.XYZ p) => new(p.X, p.Y);
    private static Point2 P(CSMath.XY p) => new(p.X, p.Y);

    /// <summary>
    /// Tira do texto de um MText os códigos de formatação: <c>\P</c> vira quebra de linha,
    /// <c>\~</c> vira espaço, as chaves escapadas ficam, os códigos com argumento até o
    /// <c>;</c> (<c>\A1;</c>, <c>\H0.5x;</c>, <c>\W0.8;</c>, <c>\f...;</c> e afins), as demais
    /// letras de controle e as chaves de grupo somem.
    /// </summary>
    public static string LimparFormatacaoMText(string valor)
    {
        if (string.IsNullOrEmpty(valor))
        {
            return "";
        }
        string limpo = valor.Replace("\\P", "\n").Replace("\\~", " ")
                            .Replace("\\{", "\u0001").Replace("\\}", "\u0002");
        // Codes that take an argument, up to their semicolon, must go before bare codes are
        // removed, or only the letter would go and its argument would stay in the text.
        limpo = System.Text.RegularExpressions.Regex.Replace(limpo, @"\\[ACcFfHhTtQqWwp][^;]*;", "");
        // Any other backslash and letter pair is dropped.
        limpo = System.Text.RegularExpressions.Regex.Replace(limpo, @"\\[A-Za-z]", "");
        limpo = limpo.Replace("{", "").Replace("}", "");
        var texto = new System.Text.StringBuilder(limpo.Length);
        foreach (char letra in limpo)
        {
            texto.Append(letra switch { '\u0001' => '{', '\u0002' => '}', _ => letra });
        }
        return texto.ToString();
    }
}
