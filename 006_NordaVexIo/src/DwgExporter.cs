/*
 * Writes the editor's document back into an already loaded ACadSharp CadDocument and saves it as
 * DXF or DWG. Save first copies linked image files and syncs the layer, dimension style and named
 * view tables. It then runs GravarEspaco once for model space and once per layout, each pass
 * applying removals, then edits, then new objects. Editor entities are tied to library objects
 * through SourceHandle and SourceEntity, and a zero handle means the object has not been written
 * yet. Two static ConditionalWeakTable maps keyed by the CadDocument remember the handles written
 * here and each leader's companion text, and they live only as long as that document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using Entity = NordaVex.Core.Model.Entity;
using HatchPattern = ACadSharp.Entities.HatchPattern;
using ImageDefinition = NordaVex.Core.Model.ImageDefinition;
using Layer = ACadSharp.Tables.Layer;
using Layout = NordaVex.Core.Model.Layout;
using TextEntity = NordaVex.Core.Model.TextEntity;
using TextStyle = ACadSharp.Tables.TextStyle;

namespace NordaVex.Io;

public partial class DwgExporter
{
    /// <summary>
    /// Handles of the objects this exporter wrote into each library document. They count as the
    /// file's own, as the imported ones do, so erasing their entity removes them on the next save.
    /// </summary>
    private static readonly ConditionalWeakTable<CadDocument, HashSet<ulong>> Escritos = new();

    /// <summary>The text written beside each leader, by the leader's handle, in each library document.</summary>
    private static readonly ConditionalWeakTable<CadDocument, Dictionary<ulong, ACadSharp.Entities.Entity>> TextosDasChamadas = new();

    /// <summary>
    /// Writes the edited document back into the loaded CAD document and saves it. Order matters:
    /// images are copied and their paths rewritten first, then layers, dimension styles and named
    /// views are synced, so that entities created later find those tables already filled. Pending
    /// changes are cleared once they are in the loaded document, before the file is written: if
    /// writing throws, the loaded document still holds them and a later save writes them once.
    /// </summary>
    public ExportResult Save(Document doc, CadDocument origem,
        IReadOnlySet<ulong> handlesImportados, string caminho, ACadVersion? versao = null)
    {
        // Every step below adds its counts and warnings to this one result, which is returned
        // after the file is written.
        var resultado = new ExportResult();
        // Runs before any entity is created, so a new raster or PDF definition is built from the
        // rewritten relative FilePath.
        LevarImagensJunto(doc, caminho);

        SincronizarCamadas(doc, origem, resultado);
        SincronizarEstilosDeCota(doc, origem);
        SincronizarVistas(doc, origem);

        // Model space has no library layout, so null is passed and every new object, viewports
        // included, goes straight into the entity collection.
        GravarEspaco(doc, doc.ModelEntities, origem.Entities, null, origem, handlesImportados, resultado);

        foreach (var prancha in doc.Layouts)
        {
            // When no handle was imported the drawing is treated as new, and GarantirPrancha may
            // reuse a spare library layout instead of adding another.
            var pranchaDwg = GarantirPrancha(prancha, doc, origem, handlesImportados.Count == 0, resultado);
            // A layout that cannot be linked or created is skipped, and none of its entities are
            // written.
            if (pranchaDwg is null) continue;
            GravarEspaco(doc, prancha.Entities, pranchaDwg.Value.bloco.Entities, pranchaDwg.Value.layout,
                origem, handlesImportados, resultado);
        }

        // These loops cover model space and every layout, including any that GarantirPrancha
        // skipped above.
        foreach (var e in doc.ModelEntities) e.ClearPendingChanges();
        foreach (var prancha in doc.Layouts)
            foreach (var e in prancha.Entities) e.ClearPendingChanges();

        // May throw when no DWG version can be written. The pending changes have already been
        // cleared by then.
        Gravar(origem, caminho, resultado, versao);
        return resultado;
    }

    /// <summary>
    /// Copies every image file marked to travel with the drawing into the folder of the target
    /// file, and rewrites its definition to the bare file name. Example: a resolved "/img/a.png"
    /// saved to "/out/plan.dwg" is copied to "/out/a.png", and FilePath becomes "a.png".
    /// </summary>
    internal static void LevarImagensJunto(Document doc, string caminho)
    {
        string pastaDoArquivo;
        try
        {
            // GetFullPath throws on a malformed path. In that case no image is copied and no path
            // is changed.
            pastaDoArquivo = Path.GetDirectoryName(Path.GetFullPath(caminho)) ?? "";
        }
        catch (Exception)
        {
            return;
        }
        if (pastaDoArquivo.Length == 0) return;

        // Several entities can share one definition, and this set makes each definition get
        // handled only once.
        var vistas = new HashSet<ImageDefinition>();
        foreach (var img in doc.ModelEntities.OfType<ImageEntity>().Concat(
                     doc.Layouts.SelectMany(l => l.Entities.OfType<ImageEntity>())))
        {
            var def = img.Definition;
            if (!def.AcompanhaODesenho || !vistas.Add(def)) continue;
            var resolvido = def.ResolvedPath;
            // Definitions whose source file cannot be found keep their current FilePath.
            if (resolvido is null || !File.Exists(resolvido)) continue;

            var nome = Path.GetFileName(resolvido);
            var destino = Path.Combine(pastaDoArquivo, nome);
            try
            {
                // The comparison ignores case, so a source that already sits in the target folder
                // is not copied onto itself.
                if (!string.Equals(Path.GetFullPath(resolvido), destino, StringComparison.OrdinalIgnoreCase))
                    File.Copy(resolvido, destino, overwrite: true);
                // This runs after a successful copy or a skipped copy. If the copy throws, this
                // line is not reached and the old path stays.
                def.FilePath = nome;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Deletes views the editor removed, then updates or adds every view edited here. Only center,
    /// width and height are written.
    /// </summary>
    private static void SincronizarVistas(Document doc, CadDocument origem)
    {
        // Names are removed before edits are applied, so a view deleted and then recreated under
        // the same name ends up added again.
        foreach (var nome in doc.NamedViewsRemovidas)
            if (origem.Views.TryGetValue(nome, out var v))
                origem.Views.Remove(v.Name);

        foreach (var vista in doc.NamedViews.Where(v => v.AlteradaAqui))
        {
            if (origem.Views.TryGetValue(vista.Name, out var existente))
            {
                existente.Center = new CSMath.XY(vista.CenterX, vista.CenterY);
                existente.Width = vista.Width;
                existente.Height = vista.Height;
            }
            else
            {
                origem.Views.Add(new View(vista.Name)
                {
                    Center = new CSMath.XY(vista.CenterX, vista.CenterY),
                    Width = vista.Width,
                    Height = vista.Height,
                });
            }
            // The view now counts as present in the file and not pending, so a later save skips it
            // unless it is edited again.
            vista.VeioDoArquivo = true;
            vista.AlteradaAqui = false;
        }
        // The removal list is emptied so that the same names are not looked up again on the next
        // save.
        doc.NamedViewsRemovidas.Clear();
    }

    /// <summary>
    /// Edits run before new objects are added. New objects only get a nonzero SourceHandle inside
    /// AplicarInclusoes, so AplicarAlteracoes never sees them in the same pass.
    /// </summary>
    private static void GravarEspaco(Document doc, List<Entity> entidades,
        CadObjectCollection<ACadSharp.Entities.Entity> destino, ACadSharp.Objects.Layout? prancha, CadDocument origem,
        IReadOnlySet<ulong> handlesImportados, ExportResult resultado)
    {
        AplicarRemocoes(entidades, destino, handlesImportados, Escritos.GetOrCreateValue(origem),
            TextosDasChamadas.GetOrCreateValue(origem), resultado);
        AplicarAlteracoes(entidades, doc, origem, resultado);
        AplicarInclusoes(entidades, doc, destino, prancha, origem, resultado);
    }

    private static void AplicarRemocoes(List<Entity> entidades, CadObjectCollection<ACadSharp.Entities.Entity> destino,
        IReadOnlySet<ulong> handlesImportados, HashSet<ulong> escritos,
        Dictionary<ulong, ACadSharp.Entities.Entity> textosDasChamadas, ExportResult resultado)
    {
        // An entity of this space that was deleted in the editor is missing from this set. Its
        // handle is still among the imported or written ones, and that is what marks it for removal.
        var sobreviventes = entidades.Where(e => e.SourceHandle != 0UL).Select(e => e.SourceHandle).ToHashSet();
        // The collection is copied first because objects are removed from it inside the loop.
        foreach (var original in destino.ToList())
        {
            // Only objects that were imported or written here are ever removed. Objects in the
            // file that were never loaded stay untouched.
            if (!handlesImportados.Contains(original.Handle) && !escritos.Contains(original.Handle)
                || sobreviventes.Contains(original.Handle)) continue;
            destino.Remove(original);
            resultado.Removidas++;
            // A leader's text goes with it.
            if (textosDasChamadas.Remove(original.Handle, out var texto) && destino.Remove(texto)) resultado.Removidas++;
        }
    }

    /// <summary>
    /// For each linked entity flagged as modified, the method updates the layer, then color,
    /// lineweight and linetype, and then the geometry. The shape is rewritten in full when it
    /// changed, and otherwise the pending transform is applied.
    /// </summary>
    private static void AplicarAlteracoes(List<Entity> entidades, Document doc, CadDocument origem, ExportResult resultado)
    {
        foreach (var e in entidades)
        {
            if (e.SourceHandle == 0UL || !e.IsModified) continue;
            // SourceHandle is nonzero but no library entity is attached, so there is nothing to
            // change in place and a warning is added.
            if (e.SourceEntity is not ACadSharp.Entities.Entity original)
            {
                resultado.Avisos.Add($"Objeto alterado não encontrado no arquivo original (handle {e.SourceHandle}).");
                continue;
            }

            var mudou = false;
            // Layer names are compared without case. A library entity with no layer always counts
            // as different and gets the editor's layer, which is created if it is missing.
            if (!string.Equals(original.Layer?.Name, e.Layer.Name, StringComparison.OrdinalIgnoreCase))
            {
                original.Layer = GarantirCamada(origem, doc, e.Layer);
                mudou = true;
            }
            if (AplicarTracoAoAlterar(e, original, origem, doc)) mudou = true;
            if (e.GeometryChanged)
            {
                // Entities that were mirrored on reading are converted back to file coordinates on
                // a clone, so the editor's copy is left as it is.
                if (ReescreverGeometria(NoSistemaDoArquivo(e), original, origem)) mudou = true;
                else resultado.Avisos.Add($"Não foi possível gravar a nova forma de {original.GetType().Name}.");
            }
            else if (!e.PendingTransform.IsIdentity)
            {
                // An ApplyTransform failure becomes a warning. The entity still counts as altered
                // if its layer or line style changed above.
                try
                {
                    original.ApplyTransform(ParaTransformDaBiblioteca(NoSistemaDoArquivo(e.PendingTransform, e)));
                    mudou = true;
                }
                catch (Exception ex) { resultado.Avisos.Add($"Não foi possível aplicar a alteração em {original.GetType().Name}: {ex.Message}"); }
            }
            // Each entity counts once, however many of its properties changed.
            if (mudou) resultado.Alteradas++;
        }
    }

    /// <summary>
    /// Replaces every vertex with the editor's points at Z = 0, keeping the bulges and the closed
    /// flag. The new() constraint lets it build vertices of the polyline's own vertex type. It
    /// always reports success.
    /// </summary>
    private static bool ReescreverVertices<TVertex>(IReadOnlyList<PolylineVertex> novos, bool fechada,
        ACadSharp.Entities.Polyline<TVertex> original) where TVertex : ACadSharp.Entities.Vertex, new()
    {
        original.Vertices.Clear();
        foreach (var v in novos)
            original.Vertices.Add(new TVertex
            {
                Location = new CSMath.XYZ(v.Point.X, v.Point.Y, 0),
                Bulge = v.Bulge,
            });
        original.IsClosed = fechada;
        return true;
    }

    /// <summary>
    /// Writes the editor's points into the first leader root that has any points. This only works
    /// when the point count matches the stored one, or is one higher. Any other change in count
    /// returns false, and the multileader is left untouched.
    /// </summary>
    private static bool ReescreverMultiLeader(LeaderEntity chamada, ACadSharp.Entities.MultiLeader multi)
    {
        var contexto = multi.ContextData;
        if (contexto is null || chamada.Points.Count < 2) return false;
        var raiz = contexto.LeaderRoots.FirstOrDefault(r => r.Lines.Any(l => l.Points.Count > 0));
        if (raiz is null) return false;
        var antigos = raiz.Lines.Sum(l => l.Points.Count);
        var novos = chamada.Points.Count;
        // Example: 3 stored and 3 edited points gives 3 points copied. 2 stored and 3 edited gives
        // 2 copied, with the third point kept only as the connection point. 2 stored and 5 edited
        // gives -1, which means it gives up.
        var porEstenderOuEncurtar = antigos == novos ? novos : antigos == novos - 1 ? novos - 1 : -1;
        if (porEstenderOuEncurtar < 0) return false;

        var indice = 0;
        // The index carries on across the root's lines in order, so a root split into several
        // lines receives consecutive editor points. Each point keeps its old Z.
        foreach (var linha in raiz.Lines)
            for (var i = 0; i < linha.Points.Count && indice < porEstenderOuEncurtar; i++, indice++)
                linha.Points[i] = new CSMath.XYZ(chamada.Points[indice].X, chamada.Points[indice].Y, linha.Points[i].Z);

        var ultimo = chamada.Points[^1];
        // The connection point always follows the editor's last point, whether or not that point
        // was also copied into a line.
        raiz.ConnectionPoint = new CSMath.XYZ(ultimo.X, ultimo.Y, raiz.ConnectionPoint.Z);
        // An empty or null editor text leaves the stored label as it is.
        if (!string.IsNullOrEmpty(chamada.Text)) contexto.TextLabel = chamada.Text;
        return true;
    }

    /// <summary>
    /// Copies the placement, pixel size and display settings onto a raster image. The insert point
    /// keeps its existing Z, and the U and V vectors are flattened to Z = 0.
    /// </summary>
    private static void AplicarImagem(ImageEntity img, RasterImage imagem)
    {
        imagem.InsertPoint = new CSMath.XYZ(img.Position.X, img.Position.Y, imagem.InsertPoint.Z);
        imagem.UVector = new CSMath.XYZ(img.U.X, img.U.Y, 0);
        imagem.VVector = new CSMath.XYZ(img.V.X, img.V.Y, 0);
        imagem.Size = new CSMath.XY(img.PixelWidth, img.PixelHeight);
        imagem.ShowImage = img.ShowImage;
        imagem.Brightness = img.Brightness;
        imagem.Contrast = img.Contrast;
        imagem.Fade = img.Fade;
        imagem.ClippingState = img.IsClipped;
        AplicarRecorteDaImagem(img, imagem);
    }

    private static void AplicarPdf(ImageEntity img, PdfUnderlay pdf, CadDocument origem)
    {
        // Converts the value DwgImporter.UnidadesPorPolegada returns into units per PDF point by
        // dividing by 72. Example: 25.4 gives about 0.3528, so a U vector 3.528 long gives an
        // XScale of 10.
        var pontosPorUnidade = DwgImporter.UnidadesPorPolegada(origem) / 72.0;
        // A zero or negative value would make the scale divide by zero or flip its sign, so 1 is
        // used in its place.
        if (pontosPorUnidade <= 1e-12) pontosPorUnidade = 1;
        var escalaU = Math.Sqrt(img.U.X * img.U.X + img.U.Y * img.U.Y) / pontosPorUnidade;
        var escalaV = Math.Sqrt(img.V.X * img.V.X + img.V.Y * img.V.Y) / pontosPorUnidade;
        // A negative cross product means V lies clockwise from U, so the image is mirrored. That
        // is stored as a negative Y scale.
        var invertida = img.U.X * img.V.Y - img.U.Y * img.V.X < 0;
        if (invertida) escalaV = -escalaV;

        pdf.InsertPoint = new CSMath.XYZ(img.Position.X, img.Position.Y, pdf.InsertPoint.Z);
        // Rotation is taken from U's direction alone. Example: U = (0, 2) gives π/2.
        pdf.Rotation = Math.Atan2(img.U.Y, img.U.X);
        pdf.XScale = escalaU;
        pdf.YScale = escalaV;
        pdf.ZScale = 1;
        pdf.Contrast = img.Contrast;
        pdf.Fade = img.Fade;
        if (img.ShowImage) pdf.Flags |= UnderlayDisplayFlags.ShowUnderlay;
        else pdf.Flags &= ~UnderlayDisplayFlags.ShowUnderlay;
    }

    /// <summary>
    /// Definitions are matched by name. An existing one is reused as it is, so a different file or
    /// page under the same name is not written.
    /// </summary>
    private static ACadSharp.Objects.PdfUnderlayDefinition GarantirDefinicaoDePdf(CadDocument origem,
        ImageDefinition definicao)
    {
        if (origem.PdfDefinitions.TryGet(definicao.Name, out var existente)) return existente!;
        var nova = new ACadSharp.Objects.PdfUnderlayDefinition
        {
            Name = definicao.Name,
            File = definicao.FilePath,
            Page = definicao.PageNumber.ToString(CultureInfo.InvariantCulture),
        };
        origem.PdfDefinitions.Add(nova);
        return nova;
    }

    /// <summary>
    /// The editor's clip outline replaces the library's when it has at least two points. Otherwise
    /// an existing library outline with two or more points is kept. Only when neither exists is a
    /// full-image rectangle written.
    /// </summary>
    private static void AplicarRecorteDaImagem(ImageEntity img, RasterImage imagem)
    {
        if (img.ClipBoundary.Count >= 2)
        {
            imagem.ClipBoundaryVertices.Clear();
            foreach (var ponto in img.ClipBoundary) imagem.ClipBoundaryVertices.Add(new CSMath.XY(ponto.X, ponto.Y));
            return;
        }
        if (imagem.ClipBoundaryVertices.Count >= 2) return;
        imagem.ClipBoundaryVertices.Clear();
        // Example: a 100×50 pixel image gets corners (-0.5, -0.5) and (99.5, 49.5).
        imagem.ClipBoundaryVertices.Add(new CSMath.XY(-0.5, -0.5));
        imagem.ClipBoundaryVertices.Add(new CSMath.XY(img.PixelWidth - 0.5, img.PixelHeight - 0.5));
    }

    /// <summary>
    /// Writes the viewport's frozen layers, its frame on paper, its view and its on/off state.
    /// </summary>
    private static void AplicarJanela(ViewportEntity v, ACadSharp.Entities.Viewport janela, CadDocument origem)
    {
        AplicarCamadasCongeladas(v, janela, origem);

        janela.Center = new CSMath.XYZ(v.Center.X, v.Center.Y, 0);
        janela.Width = v.Width;
        janela.Height = v.Height;
        // The library keeps the view center relative to ViewTarget and turned by minus the twist
        // angle. Example: Giro = π/2, target (0,0) and editor center (10,0) give (0, -10).
        var dx = v.ViewCenter.X - janela.ViewTarget.X;
        var dy = v.ViewCenter.Y - janela.ViewTarget.Y;
        var cos = Math.Cos(-v.Giro);
        var sen = Math.Sin(-v.Giro);
        janela.ViewCenter = new CSMath.XY(dx * cos - dy * sen, dx * sen + dy * cos);
        janela.TwistAngle = v.Giro;
        janela.ViewHeight = v.ViewHeight;
        if (v.IsOn)
        {
            // Turning the viewport on also sets CurrentlyAlwaysEnabled, while turning it off only
            // sets ViewportOff.
            janela.Status &= ~ViewportStatusFlags.ViewportOff;
            janela.Status |= ViewportStatusFlags.CurrentlyAlwaysEnabled;
        }
        else
        {
            janela.Status |= ViewportStatusFlags.ViewportOff;
        }
    }

    /// <summary>
    /// The frozen list is rebuilt only when the set of names differs, compared without case. Names
    /// with no matching layer in the file are dropped.
    /// </summary>
    private static void AplicarCamadasCongeladas(ViewportEntity v, ACadSharp.Entities.Viewport janela, CadDocument origem)
    {
        var atual = janela.FrozenLayers;
        // Layers with no name are left out of the comparison, so they do not count as a
        // difference.
        var congelamentoMudou = !(atual ?? Enumerable.Empty<Layer>())
            .Where(l => !string.IsNullOrEmpty(l?.Name))
            .Select(l => l.Name!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase)
            .SetEquals(v.CamadasCongeladas);
        if (!congelamentoMudou) return;

        janela.FrozenLayers.Clear();
        foreach (var nome in v.CamadasCongeladas)
            if (origem.Layers.TryGetValue(nome, out var camada) && camada is not null)
                janela.FrozenLayers.Add(camada);
    }

    /// <summary>
    /// Returns the library layout and its paper space block for an editor layout. An already linked
    /// layout only gets its paper settings refreshed. In a new drawing, a spare library layout is
    /// renamed and reused. Otherwise a new layout is added. Null means the layout's entities cannot
    /// be written.
    /// </summary>
    private static (ACadSharp.Objects.Layout layout, ACadSharp.Tables.BlockRecord bloco)? GarantirPrancha(
        Layout prancha, Document doc, CadDocument origem, bool desenhoNovo, ExportResult resultado)
    {
        if (prancha.Source is ACadSharp.Objects.Layout vivo)
        {
            AplicarPapel(prancha, vivo);
            // A linked layout without a block is skipped, and no warning is added.
            return vivo.AssociatedBlock is { } blocoVivo ? (vivo, blocoVivo) : null;
        }

        ACadSharp.Objects.Layout? novo = null;
        if (desenhoNovo)
        {
            var vazia = PranchaVaziaDaBiblioteca(doc, origem);
            var blocoDaVazia = vazia?.AssociatedBlock;
            if (vazia is not null && blocoDaVazia is not null)
            {
                vazia.Name = prancha.Name;
                AplicarPapel(prancha, vazia);
                // Linking the source here keeps PranchaVaziaDaBiblioteca from handing the same
                // layout to the next editor layout.
                prancha.Source = vazia;
                return (vazia, blocoDaVazia);
            }
        }

        try
        {
            novo = new ACadSharp.Objects.Layout(prancha.Name);
            AplicarPapel(prancha, novo);
            origem.Layouts.Add(novo);
            // The block is read only after the layout has been added to the document. If it is
            // still missing, a warning is added and the layout stays unlinked.
            if (novo.AssociatedBlock is not { } bloco)
            {
                RegistrarAviso(resultado, $"A prancha \"{prancha.Name}\" não pôde ser criada no arquivo: a biblioteca de DWG não montou o espaço papel dela.");
                return null;
            }
            prancha.Source = novo;
            return (novo, bloco);
        }
        catch (Exception e)
        {
            RegistrarAviso(resultado, $"A prancha \"{prancha.Name}\" não pôde ser criada no arquivo: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// A spare layout is any layout other than Model whose block holds only viewports and that no
    /// editor layout already uses. An existing block with no entities also qualifies, because All
    /// is true on an empty set.
    /// </summary>
    private static ACadSharp.Objects.Layout? PranchaVaziaDaBiblioteca(Document doc, CadDocument origem) =>
        origem.Layouts.FirstOrDefault(l => !string.Equals(l.Name, "Model", StringComparison.OrdinalIgnoreCase)
                                           && l.AssociatedBlock?.Entities.All(e => e is ACadSharp.Entities.Viewport) == true
                                           && !doc.Layouts.Any(p => ReferenceEquals(p.Source, l)));

    private static void AplicarPapel(Layout prancha, ACadSharp.Objects.Layout destino)
    {
        // The library stores paper in portrait, with a rotation for landscape. Example: a 297×210
        // sheet at 1 mm per unit is landscape, so PaperWidth becomes 210, PaperHeight becomes 297,
        // and the rotation becomes 90°.
        var paisagem = prancha.PaperWidth > prancha.PaperHeight;
        var fator = prancha.MilimetrosPorUnidade;
        destino.PaperWidth = (paisagem ? prancha.PaperHeight : prancha.PaperWidth) * fator;
        destino.PaperHeight = (paisagem ? prancha.PaperWidth : prancha.PaperHeight) * fator;
        // Rotation changes only when its landscape state disagrees with the sheet, so an existing
        // 270° landscape is kept.
        if (destino.PaperRotation is (ACadSharp.Objects.PlotRotation.Degrees90 or ACadSharp.Objects.PlotRotation.Degrees270) != paisagem)
            destino.PaperRotation = paisagem ? ACadSharp.Objects.PlotRotation.Degrees90 : ACadSharp.Objects.PlotRotation.NoRotation;
        // More than 20 mm per unit is treated as inches. 25.4 is the usual case.
        destino.PaperUnits = prancha.MilimetrosPorUnidade > 20 ? PlotPaperUnits.Inches : PlotPaperUnits.Millimeters;
        // In landscape the four margins are passed to the library in a rotated order, to match the
        // portrait storage.
        destino.UnprintableMargin = paisagem
            ? new ACadSharp.Objects.PaperMargin(prancha.MarginTop * fator, prancha.MarginLeft * fator,
                prancha.MarginBottom * fator, prancha.MarginRight * fator)
            : new ACadSharp.Objects.PaperMargin(prancha.MarginLeft * fator, prancha.MarginBottom * fator,
                prancha.MarginRight * fator, prancha.MarginTop * fator);
        // A layout with no library source yet gets zero margins in the editor and in the library.
        // This overrides the margins just written.
        if (prancha.Source is null)
        {
            prancha.MarginLeft = prancha.MarginBottom = prancha.MarginRight = prancha.MarginTop = 0;
            destino.UnprintableMargin = new ACadSharp.Objects.PaperMargin(0, 0, 0, 0);
        }
        // Tab order is written only when the editor has a positive value that differs from the
        // stored one.
        if (prancha.TabOrder > 0 && destino.TabOrder != prancha.TabOrder) destino.TabOrder = prancha.TabOrder;
        if (prancha.PlotagemAlteradaAqui && prancha.Plotagem is { } plot) AplicarPlotagem(prancha, plot, destino);
    }

    private static void AplicarPlotagem(Layout prancha, NordaVex.Core.Output.PlotConfiguration plot, ACadSharp.Objects.Layout destino)
    {
        // A window plot area with no window falls back to plotting the layout.
        destino.PlotType = plot.Area switch
        {
            NordaVex.Core.Output.PlotAreaKind.Janela when plot.Janela is not null => PlotType.Window,
            NordaVex.Core.Output.PlotAreaKind.Extensao => PlotType.Extents,
            _ => PlotType.Layout,
        };
        if (plot.Area == NordaVex.Core.Output.PlotAreaKind.Janela && plot.Janela is { } window)
        {
            destino.WindowLowerLeftX = window.MinX;
            destino.WindowLowerLeftY = window.MinY;
            destino.WindowUpperLeftX = window.MaxX;
            destino.WindowUpperLeftY = window.MaxY;
        }

        var flags = destino.Flags;
        // A positive scale is written as 1:Escala with the standard scale flag cleared. Example:
        // Escala 50 gives 1/50. A missing or non-positive scale selects a standard scale with
        // scale-to-fit.
        if (plot.Escala is { } escala and > 0)
        {
            flags &= ~ACadSharp.Objects.PlotFlags.UseStandardScale;
            destino.NumeratorScale = 1;
            destino.DenominatorScale = escala;
        }
        else
        {
            flags |= ACadSharp.Objects.PlotFlags.UseStandardScale;
            destino.ScaledFit = ACadSharp.Objects.ScaledType.ScaleToFit;
        }

        flags = plot.Centralizar ? flags | ACadSharp.Objects.PlotFlags.PlotCentered : flags & ~ACadSharp.Objects.PlotFlags.PlotCentered;
        flags = plot.ImprimirEspessuras ? flags | ACadSharp.Objects.PlotFlags.PrintLineweights : flags & ~ACadSharp.Objects.PlotFlags.PrintLineweights;
        destino.Flags = flags;
        // The plot origin offsets are written only for an uncentered plot. A centered plot keeps
        // whatever origin is already stored.
        if (!plot.Centralizar)
        {
            destino.PlotOriginX = plot.DeslocamentoXMm;
            destino.PlotOriginY = plot.DeslocamentoYMm;
        }
        // The monochrome style sheet is set only when no style sheet is present, so a style sheet
        // already in the file is kept.
        if (plot.Cor == NordaVex.Core.Output.PlotColorMode.PretoEBranco && string.IsNullOrWhiteSpace(destino.StyleSheet))
            destino.StyleSheet = "monochrome.ctb";
    }

    /// <summary>
    /// Returns the entity itself when it was not mirrored on reading. Otherwise it returns a clone
    /// with the read mirror applied.
    /// </summary>
    private static Entity NoSistemaDoArquivo(Entity e)
    {
        if (!e.MirroredOnRead) return e;
        var copia = e.CloneEntity();
        copia.AplicarSistemaDoArquivo(Entity.EspelhoDeLeitura);
        return copia;
    }

    /// <summary>
    /// The edit is wrapped between two applications of the read mirror, so it acts in the file's
    /// coordinates.
    /// </summary>
    private static Transform2 NoSistemaDoArquivo(Transform2 t, Entity e) =>
        e.MirroredOnRead ? Entity.EspelhoDeLeitura.Then(t).Then(Entity.EspelhoDeLeitura) : t;

    /// <summary>
    /// The arguments put A, C and Tx in the first row and B, D and Ty in the second. Z passes
    /// through unchanged.
    /// </summary>
    private static CSMath.Transform ParaTransformDaBiblioteca(Transform2 t) =>
        new(new CSMath.Matrix4(t.A, t.C, 0, t.Tx, t.B, t.D, 0, t.Ty, 0, 0, 1, 0, 0, 0, 0, 1));

    private static void AplicarInclusoes(List<Entity> entidades, Document doc,
        CadObjectCollection<ACadSharp.Entities.Entity> destino, ACadSharp.Objects.Layout? prancha,
        CadDocument origem, ExportResult resultado)
    {
        // On a layout, viewports go through the layout's AddViewport. Every other object, and any
        // viewport in model space, is added straight to the space's collection.
        void Acrescentar(ACadSharp.Entities.Entity nova)
        {
            if (nova is ACadSharp.Entities.Viewport janela && prancha is not null)
                prancha.AddViewport(janela);
            else
                destino.Add(nova);
        }

        foreach (var e in entidades)
        {
            // Only entities never written before are handled here. Anything with a handle was
            // dealt with by the two earlier steps.
            if (e.SourceHandle != 0UL) continue;
            var nova = Criar(e, origem, doc);
            if (nova is null)
            {
                resultado.Avisos.Add($"Não foi possível gravar um objeto do tipo {e.GetType().Name}.");
                continue;
            }
            AplicarTracoAoCriar(e, nova, origem, doc);
            // RegistrarAviso drops repeats, so each pattern name is reported once per save.
            if (e is HatchEntity hachura && !hachura.IsSolid && hachura.PatternName is not null)
                RegistrarAviso(resultado, $"A hachura com padrão \"{hachura.PatternName}\" aparece certa na tela e no papel, mas a biblioteca de DWG ainda não grava o padrão: ao reabrir o arquivo ela virará preenchimento sólido.");
            Acrescentar(nova);
            // The handle is read after the object has been added to the space. Storing it makes
            // later saves treat the object as the file's own, so it can be edited or removed.
            e.SourceEntity = nova;
            e.SourceHandle = nova.Handle;
            Escritos.GetOrCreateValue(origem).Add(nova.Handle);
            resultado.Adicionadas++;

            // A leader is written as a plain leader plus a separate text object. The text is kept
            // by the leader's handle, so erasing the leader removes it too; editing the leader later
            // in the editor does not reach this text.
            if (e is LeaderEntity chamadaComTexto && !string.IsNullOrWhiteSpace(chamadaComTexto.Text))
            {
                // The text is always written with ByLayer color and the leader's layer, whatever
                // color the leader itself has.
                var ponto = chamadaComTexto.PontoDoTexto;
                var texto = new ACadSharp.Entities.TextEntity
                {
                    Value = chamadaComTexto.Text,
                    InsertPoint = new CSMath.XYZ(ponto.X, ponto.Y, 0),
                    Height = chamadaComTexto.TextHeight,
                    Layer = GarantirCamada(origem, doc, e.Layer),
                    Color = ACadSharp.Color.ByLayer,
                };
                Acrescentar(texto);
                TextosDasChamadas.GetOrCreateValue(origem)[nova.Handle] = texto;
                resultado.Adicionadas++;
            }
        }
    }

    private static ACadSharp.Entities.Entity? Criar(Entity e, CadDocument origem, Document doc)
    {
        // The layer is ensured before the type check, so it is added to the file even when the
        // entity type cannot be written.
        var camada = GarantirCamada(origem, doc, e.Layer);
        switch (e)
        {
            case LineEntity l:
                return new ACadSharp.Entities.Line(new CSMath.XYZ(l.Start.X, l.Start.Y, 0), new CSMath.XYZ(l.End.X, l.End.Y, 0))
                { Layer = camada, Color = Cor(e) };
            case CircleEntity c:
                return new ACadSharp.Entities.Circle { Center = new CSMath.XYZ(c.Center.X, c.Center.Y, 0), Radius = c.Radius, Layer = camada, Color = Cor(e) };
            case ArcEntity a:
                return new ACadSharp.Entities.Arc { Center = new CSMath.XYZ(a.Center.X, a.Center.Y, 0), Radius = a.Radius,
                    StartAngle = a.StartAngle, EndAngle = a.EndAngle, Layer = camada, Color = Cor(e) };
            case PolylineEntity p:
            {
                // Every polyline is written as a lightweight 2D polyline at Z = 0, with its bulges
                // kept.
                var leve = new ACadSharp.Entities.LwPolyline { IsClosed = p.IsClosed, Layer = camada, Color = Cor(e) };
                foreach (var v in p.Vertices)
                    leve.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(v.Point.X, v.Point.Y))
                    { Bulge = v.Bulge });
                return leve;
            }
            case TextEntity t:
            {
                var texto = new ACadSharp.Entities.TextEntity { Value = t.Value, InsertPoint = new CSMath.XYZ(t.Position.X, t.Position.Y, 0),
                    Height = t.Height, Rotation = t.Rotation, Layer = camada, Color = Cor(e) };
                // A style name that neither the file nor the editor knows leaves the library's
                // default style on the text.
                var estilo = EstiloDeTexto(origem, doc, t.StyleName);
                if (estilo is not null) texto.Style = estilo;
                return texto;
            }
            case PointEntity p:
                return new ACadSharp.Entities.Point { Location = new CSMath.XYZ(p.Position.X, p.Position.Y, 0), Layer = camada, Color = Cor(e) };
            case XLineEntity r:
                if (r.IsRay)
                    return new ACadSharp.Entities.Ray { StartPoint = new CSMath.XYZ(r.Origin.X, r.Origin.Y, 0),
                        Direction = new CSMath.XYZ(r.Direction.X, r.Direction.Y, 0), Layer = camada, Color = Cor(e) };
                return new ACadSharp.Entities.XLine { FirstPoint = new CSMath.XYZ(r.Origin.X, r.Origin.Y, 0),
                    Direction = new CSMath.XYZ(r.Direction.X, r.Direction.Y, 0), Layer = camada, Color = Cor(e) };
            case DimensionEntity cota:
                return CriarCota(cota, camada, origem, doc);
            case RadialDimensionEntity raio:
            {
                // For radius and diameter dimensions the point on the rim goes into AngleVertex
                // and the center into DefinitionPoint.
                var definicao = new CSMath.XYZ(raio.PontoNaBorda.X, raio.PontoNaBorda.Y, 0);
                var centro = new CSMath.XYZ(raio.Center.X, raio.Center.Y, 0);
                ACadSharp.Entities.Dimension cotaRaio = raio.IsDiameter
                    ? new ACadSharp.Entities.DimensionDiameter { AngleVertex = definicao }
                    : new ACadSharp.Entities.DimensionRadius { AngleVertex = definicao };
                cotaRaio.DefinitionPoint = centro;
                cotaRaio.TextMiddlePoint = new CSMath.XYZ(raio.PontoDoTexto.X, raio.PontoDoTexto.Y, 0);
                cotaRaio.Layer = camada;
                cotaRaio.Color = ACadSharp.Color.ByLayer;
                if (raio.OverrideText is not null) cotaRaio.Text = raio.OverrideText;
                // Without an editor style, a generated style is built from this dimension's own
                // text height, arrow size and number of decimals.
                if (raio.Style is null)
                    cotaRaio.Style = EstiloProprioDaCota(origem, raio.TextHeight, raio.ArrowSize,
                        CasasDoNumero(raio.DisplayText));
                else
                    AplicarEstiloDeCota(cotaRaio, origem, doc, raio.StyleName);
                return cotaRaio;
            }
            case AngularDimensionEntity angular:
            {
                var cota = new ACadSharp.Entities.DimensionAngular2Line
                {
                    AngleVertex = new CSMath.XYZ(angular.Vertex.X, angular.Vertex.Y, 0),
                    FirstPoint = new CSMath.XYZ(angular.First.X, angular.First.Y, 0),
                    SecondPoint = new CSMath.XYZ(angular.Second.X, angular.Second.Y, 0),
                    DefinitionPoint = new CSMath.XYZ(angular.PontoDoTexto.X, angular.PontoDoTexto.Y, 0),
                    TextMiddlePoint = new CSMath.XYZ(angular.PontoDoTexto.X, angular.PontoDoTexto.Y, 0),
                    Layer = camada,
                    Color = ACadSharp.Color.ByLayer,
                };
                if (angular.OverrideText is not null) cota.Text = angular.OverrideText;
                if (angular.Style is null)
                    cota.Style = EstiloProprioDaCota(origem, angular.TextHeight, angular.TextHeight * 0.6,
                        CasasDoNumero(angular.DisplayText));
                else
                    AplicarEstiloDeCota(cota, origem, doc, angular.StyleName);
                return cota;
            }
            // A leader with fewer than two points matches no case and returns null, which turns
            // into a warning.
            case LeaderEntity chamada when chamada.Points.Count >= 2:
            {
                var eixo = new ACadSharp.Entities.Leader { Layer = camada, Color = ACadSharp.Color.ByLayer };
                eixo.ArrowHeadEnabled = true;
                foreach (var p in chamada.Points) eixo.Vertices.Add(new CSMath.XYZ(p.X, p.Y, 0));
                return eixo;
            }
            case AttributeDefinitionEntity d:
            {
                var definicao = new ACadSharp.Entities.AttributeDefinition
                {
                    Tag = d.Tag,
                    Prompt = d.Prompt,
                    Value = d.DefaultValue,
                    InsertPoint = new CSMath.XYZ(d.Position.X, d.Position.Y, 0),
                    Height = d.Height,
                    Rotation = d.Rotation,
                    Flags = d.IsInvisible ? ACadSharp.Entities.AttributeFlags.Hidden : ACadSharp.Entities.AttributeFlags.None,
                    Layer = camada,
                    Color = Cor(e),
                };
                return definicao;
            }
            case InsertEntity ins:
            {
                // Null means the block could not be written, so the insert is dropped as well.
                var bloco = GarantirBloco(origem, doc, ins.Block);
                if (bloco is null) return null;
                var insercao = new ACadSharp.Entities.Insert(bloco)
                {
                    InsertPoint = new CSMath.XYZ(ins.Position.X, ins.Position.Y, 0),
                    XScale = ins.ScaleX,
                    YScale = ins.ScaleY,
                    ZScale = 1,
                    Rotation = ins.Rotation,
                    Layer = camada,
                    Color = Cor(e),
                };
                // Attributes are written as fixed values on the insert, taken from the block's
                // definitions.
                CriarCamposPreenchidos(ins, insercao, camada);
                return insercao;
            }
            case ViewportEntity v:
            {
                var janela = new ACadSharp.Entities.Viewport { Layer = camada, Color = Cor(e) };
                AplicarJanela(v, janela, origem);
                return janela;
            }
            case ImageEntity img:
                if (img.Definition.IsPdf)
                {
                    var pdf = new ACadSharp.Entities.PdfUnderlay(GarantirDefinicaoDePdf(origem, img.Definition))
                        { Layer = camada, Color = Cor(e) };
                    AplicarPdf(img, pdf, origem);
                    return pdf;
                }
                var imagem = new ACadSharp.Entities.RasterImage(GarantirDefinicaoDeImagem(origem, img.Definition))
                    { Layer = camada, Color = Cor(e) };
                AplicarImagem(img, imagem);
                return imagem;
            case HatchEntity h:
            {
                var hachura = new ACadSharp.Entities.Hatch { Layer = camada, Color = Cor(e) };
                hachura.PatternScale = h.PatternScale;
                hachura.PatternAngle = h.PatternAngle;
                // The pattern is built from the editor's pattern table only for non-solid hatches
                // that have a name.
                if (!h.IsSolid && h.PatternName is not null)
                    hachura.Pattern = MontarPadrao(doc, h.PatternName);
                hachura.IsSolid = h.IsSolid;
                foreach (var anel in h.Loops)
                {
                    // Loops with fewer than three points are skipped. A hatch left with no loop at
                    // all returns null.
                    if (anel.Count < 3) continue;
                    var limite = new ACadSharp.Entities.Hatch.BoundaryPath.Polyline(anel.Select(p => new CSMath.XYZ(p.X, p.Y, 0)), true);
                    hachura.Paths.Add(new ACadSharp.Entities.Hatch.BoundaryPath(new ACadSharp.Entities.Hatch.BoundaryPath.Edge[] { limite }));
                }
                return hachura.Paths.Count > 0 ? hachura : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Generated styles are shared by name. Example: height 2.5 and 2 decimals give "FLEX-H2_5-C2".
    /// An existing style with that name is reused, even if its arrow size differs.
    /// </summary>
    private static ACadSharp.Tables.DimensionStyle EstiloProprioDaCota(CadDocument origem, double altura, double seta, int casas)
    {
        var nome = $"FLEX-H{altura.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', '_')}-C{casas}";
        if (origem.DimensionStyles.TryGetValue(nome, out var existente)) return existente;
        var estilo = new ACadSharp.Tables.DimensionStyle(nome)
        {
            TextHeight = altura,
            ArrowSize = seta,
            ExtensionLineExtension = altura * 0.5,
            ExtensionLineOffset = altura * 0.25,
            DimensionLineGap = altura * 0.4,
            DecimalPlaces = (short)casas,
            LinearScaleFactor = 1,
            ScaleFactor = 1,
            TickSize = 0,
        };
        origem.DimensionStyles.Add(estilo);
        return estilo;
    }

    /// <summary>
    /// Counts the digits after the last comma or period, up to 8. Examples: "12,50 mm" gives 2,
    /// "R5" gives 0, and "1.234,5" gives 1, because only the last separator counts.
    /// </summary>
    internal static int CasasDoNumero(string texto)
    {
        var separador = texto.LastIndexOfAny(new[] { ',', '.' });
        if (separador < 0) return 0;
        var casas = 0;
        for (var i = separador + 1; i < texto.Length && char.IsDigit(texto[i]); i++) casas++;
        return Math.Clamp(casas, 0, 8);
    }

    /// <summary>
    /// Copies the editor's edits onto styles already in the file. Styles that are missing from the
    /// file are added only when a new dimension asks for them.
    /// </summary>
    private static void SincronizarEstilosDeCota(Document doc, CadDocument origem)
    {
        foreach (var estilo in doc.DimensionStyles.Todos.Where(e => e.AlteradoAqui))
        {
            if (!origem.DimensionStyles.TryGetValue(estilo.Name, out var destino)) continue;
            destino.TextHeight = estilo.TextHeight;
            destino.ArrowSize = estilo.ArrowSize;
            destino.ExtensionLineExtension = estilo.ExtensionLineExtension;
            destino.ExtensionLineOffset = estilo.ExtensionLineOffset;
            destino.DimensionLineGap = estilo.TextGap;
            destino.DecimalPlaces = (short)estilo.DecimalPlaces;
            destino.LinearScaleFactor = estilo.LinearScaleFactor;
            destino.ScaleFactor = estilo.ScaleFactor;
            // An oblique arrow is stored as a tick of the arrow's size. Any other arrow clears the
            // tick.
            destino.TickSize = estilo.Arrow == ArrowStyle.Obliquo ? estilo.ArrowSize : 0;
            // A null suffix leaves the stored suffix as it is, so it is never cleared from here.
            if (estilo.PostFix is not null) destino.PostFix = estilo.PostFix;
        }
    }

    /// <summary>
    /// Lookup order is the file's style, then a copy of the editor's style, then "Standard" if the
    /// file has it. If none of these exists, the dimension keeps the library default.
    /// </summary>
    private static void AplicarEstiloDeCota(ACadSharp.Entities.Dimension cota, CadDocument origem, Document doc, string? nome)
    {
        // A null name picks the editor's current style.
        var alvo = nome ?? doc.DimensionStyles.Current;
        if (origem.DimensionStyles.TryGetValue(alvo, out var existente))
        {
            cota.Style = existente;
            return;
        }
        if (doc.DimensionStyles.Contains(alvo))
        {
            var estilo = doc.DimensionStyles.Get(alvo);
            var dxf = new ACadSharp.Tables.DimensionStyle(estilo.Name)
            {
                TextHeight = estilo.TextHeight,
                ArrowSize = estilo.ArrowSize,
                ExtensionLineExtension = estilo.ExtensionLineExtension,
                ExtensionLineOffset = estilo.ExtensionLineOffset,
                DimensionLineGap = estilo.TextGap,
                DecimalPlaces = (short)estilo.DecimalPlaces,
                LinearScaleFactor = estilo.LinearScaleFactor,
                ScaleFactor = estilo.ScaleFactor,
                TickSize = estilo.Arrow == ArrowStyle.Obliquo ? estilo.ArrowSize : 0,
            };
            if (estilo.PostFix is not null) dxf.PostFix = estilo.PostFix;
            origem.DimensionStyles.Add(dxf);
            cota.Style = dxf;
            return;
        }
        if (origem.DimensionStyles.TryGetValue("Standard", out var padrao)) cota.Style = padrao;
    }

    /// <summary>
    /// Matched by name like PDF definitions, so an existing definition keeps its own file and size.
    /// </summary>
    private static ACadSharp.Objects.ImageDefinition GarantirDefinicaoDeImagem(CadDocument origem, ImageDefinition definicao)
    {
        if (origem.ImageDefinitions.TryGet(definicao.Name, out var existente)) return existente!;
        var nova = new ACadSharp.Objects.ImageDefinition
        {
            Name = definicao.Name,
            FileName = definicao.FilePath,
            Size = new CSMath.XY(definicao.PixelWidth, definicao.PixelHeight),
            IsLoaded = true,
        };
        origem.ImageDefinitions.Add(nova);
        return nova;
    }

    /// <summary>
    /// Used only on new objects. A lineweight that is not positive, or a linetype that cannot be
    /// found, leaves the library's defaults in place.
    /// </summary>
    private static void AplicarTracoAoCriar(Entity entidade, ACadSharp.Entities.Entity nova, CadDocument origem, Document doc)
    {
        if (entidade.LineWeightMm is { } espessura && espessura > 0)
            nova.LineWeight = EspessuraDwg(entidade.LineWeightMm);

        if (GarantirTipoDeLinha(origem, doc, entidade.LineTypeName) is { } tipo)
            nova.LineType = tipo;
    }

    /// <summary>
    /// An override becomes a true color. Without one the color is ByLayer, so ByBlock is never
    /// produced here.
    /// </summary>
    private static ACadSharp.Color Cor(Entity e) =>
        e.OverrideColor is { } c ? new ACadSharp.Color(c.R, c.G, c.B) : ACadSharp.Color.ByLayer;

    private static HatchPattern MontarPadrao(Document doc, string nome)
    {
        var definicao = doc.HatchPatterns.Get(nome);
        var padrao = new HatchPattern(nome);
        foreach (var linha in definicao.Lines)
        {
            // The editor stores the angle in degrees and the library expects radians. The offset
            // is built as (along the line, between lines).
            var l = new HatchPattern.Line
            {
                Angle = linha.AnguloGraus * Math.PI / 180.0,
                BasePoint = new CSMath.XY(linha.Origem.X, linha.Origem.Y),
                Offset = new CSMath.XY(linha.DeslocamentoAoLongo, linha.DeslocamentoEntre),
            };
            foreach (var t in linha.Tracejado) l.DashLengths.Add(t);
            padrao.Lines.Add(l);
        }
        return padrao;
    }

    /// <summary>
    /// Looks in the file first, then copies the editor's style into the file. Null means the caller
    /// keeps its default style.
    /// </summary>
    private static TextStyle? EstiloDeTexto(CadDocument origem, Document doc, string? nome)
    {
        if (nome is null) return null;
        if (origem.TextStyles.TryGetValue(nome, out var existente)) return existente;
        if (!doc.TextStyles.Contains(nome)) return null;

        var modelo = doc.TextStyles.Get(nome);
        var gravado = new TextStyle(modelo.Name)
        {
            Filename = modelo.FontName,
            Width = modelo.WidthFactor,
            ObliqueAngle = modelo.ObliqueAngle,
            Height = modelo.FixedHeight,
        };
        origem.TextStyles.Add(gravado);
        return gravado;
    }

    /// <summary>
    /// The value in millimetres times 100, rounded, becomes the enum value. Example: 0.25 gives 25
    /// and 0.35 gives 35. Null or values of zero and below give ByLayer.
    /// </summary>
    private static ACadSharp.LineWeightType EspessuraDwg(double? milimetros)
        => milimetros is null or <= 0 ? ACadSharp.LineWeightType.ByLayer : (ACadSharp.LineWeightType)(short)Math.Round((double)milimetros * 100);

    /// <summary>
    /// Two ByLayer colors match whatever RGB they carry, and so do two ByBlock colors. Only plain
    /// colors compare their R, G and B.
    /// </summary>
    private static bool MesmaCor(ACadSharp.Color a, ACadSharp.Color b)
        => a.IsByLayer == b.IsByLayer && a.IsByBlock == b.IsByBlock &&
           (a.IsByLayer || a.IsByBlock || (a.R == b.R && a.G == b.G && a.B == b.B));

    /// <summary>
    /// Used for edited entities. Each property is written only when it differs, and the method
    /// returns whether anything was written.
    /// </summary>
    private static bool AplicarTracoAoAlterar(Entity entidade, ACadSharp.Entities.Entity original,
        CadDocument origem, Document doc)
    {
        var mudou = false;
        var cor = Cor(entidade);
        if (!MesmaCor(original.Color, cor)) { original.Color = cor; mudou = true; }

        // Unlike new objects, a missing lineweight here resets the stored weight to ByLayer.
        var espessura = EspessuraDwg(entidade.LineWeightMm);
        if (original.LineWeight != espessura) { original.LineWeight = espessura; mudou = true; }

        var tipo = entidade.LineTypeName ?? "ByLayer";
        if (!string.Equals(original.LineType?.Name, tipo, StringComparison.OrdinalIgnoreCase))
        {
            // With no linetype name, the file's "ByLayer" entry is used. If neither that entry nor
            // the named type can be found, the linetype stays as it is.
            var novo = entidade.LineTypeName is null
                ? (origem.LineTypes.TryGetValue("ByLayer", out var vazio) ? vazio : null)
                : GarantirTipoDeLinha(origem, doc, entidade.LineTypeName);
            if (novo is not null) { original.LineType = novo; mudou = true; }
        }
        return mudou;
    }

    /// <summary>
    /// Writes one attribute per block definition, moved into world space by the insert. Height is
    /// scaled by |ScaleY| and rotation is added to the insert's rotation. Example: a height of 2
    /// with ScaleY -1.5 gives 3.
    /// </summary>
    private static void CriarCamposPreenchidos(InsertEntity ins, ACadSharp.Entities.Insert insercao, ACadSharp.Tables.Layer camada)
    {
        foreach (var definicao in ins.AttributeDefinitions)
        {
            var no = ins.BlocoParaMundo(definicao.Position);
            insercao.Attributes.Add(new ACadSharp.Entities.AttributeEntity
            {
                Tag = definicao.Tag,
                Value = ins.ValorDe(definicao),
                InsertPoint = new CSMath.XYZ(no.X, no.Y, 0),
                Height = definicao.Height * Math.Abs(ins.ScaleY),
                Rotation = definicao.Rotation + ins.Rotation,
                Flags = definicao.IsInvisible ? ACadSharp.Entities.AttributeFlags.Hidden : ACadSharp.Entities.AttributeFlags.None,
                Layer = camada,
                Color = ACadSharp.Color.ByLayer,
            });
        }
    }

    /// <summary>
    /// A block name already in the file is reused as it is.
    /// </summary>
    private static BlockRecord? GarantirBloco(CadDocument origem, Document doc, NordaVex.Core.Model.Block bloco)
    {
        var nome = bloco.Name;
        if (origem.BlockRecords.TryGetValue(nome, out var existente)) return existente;

        var registro = new BlockRecord(nome);
        registro.BlockEntity.BasePoint = new CSMath.XYZ(bloco.BasePoint.X, bloco.BasePoint.Y, 0);
        // The record is added before its contents are built. A nested insert of the same name then
        // finds this record by name instead of recursing without end.
        origem.BlockRecords.Add(registro);
        // External references keep only their path and xref flag, with overlay or attach chosen by
        // IsOverlay, and they hold no entities.
        if (bloco.IsExternalReference)
        {
            registro.BlockEntity.XRefPath = bloco.ExternalReferencePath;
            registro.Flags |= bloco.IsOverlay ? BlockTypeFlags.XRefOverlay : BlockTypeFlags.XRef;
            return registro;
        }
        foreach (var sub in bloco.Entities)
        {
            var nova = Criar(sub, origem, doc);
            if (nova is not null) registro.Entities.Add(nova);
        }
        // Null tells Criar to drop the insert when none of the block's entities could be written.
        return registro.Entities.Count > 0 ? registro : null;
    }

    private static LineType? GarantirTipoDeLinha(CadDocument origem, Document doc, string? nome)
    {
        if (nome is null) return null;
        if (origem.LineTypes.TryGetValue(nome, out var existente)) return existente;
        if (!doc.LineTypes.Contains(nome)) return null;

        var modelo = doc.LineTypes.Get(nome);
        var traco = new LineType(modelo.Name) { Description = modelo.Description };
        foreach (var comprimento in modelo.Pattern)
            traco.AddSegment(new LineType.Segment { Length = comprimento });
        origem.LineTypes.Add(traco);
        return traco;
    }

    /// <summary>
    /// An existing layer is returned unchanged, because SincronizarCamadas handles updating it.
    /// </summary>
    private static Layer GarantirCamada(CadDocument origem, Document doc, NordaVex.Core.Model.Layer camada)
    {
        if (origem.Layers.TryGetValue(camada.Name, out var existente)) return existente;

        var nova = new Layer(camada.Name)
        {
            Color = new ACadSharp.Color(camada.Color.R, camada.Color.G, camada.Color.B),
            LineWeight = EspessuraDwg(camada.LineWeightMm),
            PlotFlag = camada.IsPlottable,
            IsOn = camada.IsVisible,
        };
        if (camada.IsLocked) nova.Flags |= LayerFlags.Locked;
        // The linetype is set before the layer is added. A name that cannot be found leaves the
        // library default.
        if (GarantirTipoDeLinha(origem, doc, camada.LineTypeName) is { } traco) nova.LineType = traco;
        origem.Layers.Add(nova);
        return nova;
    }

    /// <summary>
    /// Layers already in the file are updated; a layer made in the editor is added, while an
    /// external reference's layers ("vizinho|LOTE") stay in the reference's own file. A layer is
    /// visible when it is on and not frozen. Hiding it only switches it off, while showing it also
    /// thaws it.
    /// </summary>
    private static void SincronizarCamadas(Document doc, CadDocument origem, ExportResult resultado)
    {
        foreach (var camada in doc.Layers)
        {
            if (!origem.Layers.TryGetValue(camada.Name, out var original))
            {
                // Names with '|' belong to an external reference and are not added.
                if (!camada.Name.Contains('|')) GarantirCamada(origem, doc, camada);
                continue;
            }
            var cor = new ACadSharp.Color(camada.Color.R, camada.Color.G, camada.Color.B);
            if (!MesmaCor(original.Color, cor)) original.Color = cor;
            var espessura = EspessuraDwg(camada.LineWeightMm);
            if (original.LineWeight != espessura) original.LineWeight = espessura;
            // The linetype is replaced only when the name differs and the new type can be found or
            // created.
            if (!string.Equals(original.LineType?.Name, camada.LineTypeName, StringComparison.OrdinalIgnoreCase)
                && GarantirTipoDeLinha(origem, doc, camada.LineTypeName) is { } traco) original.LineType = traco;
            if (original.PlotFlag != camada.IsPlottable) original.PlotFlag = camada.IsPlottable;
            if (original.Flags.HasFlag(LayerFlags.Locked) != camada.IsLocked)
            {
                if (camada.IsLocked) original.Flags |= LayerFlags.Locked;
                else original.Flags &= ~LayerFlags.Locked;
            }
            // Example: a layer that is on but frozen counts as hidden. If the editor shows it,
            // IsOn stays true and the layer is thawed. If the editor hides a layer that is on and
            // thawed, only IsOn is cleared.
            if ((original.IsOn && !original.Flags.HasFlag(LayerFlags.Frozen)) != camada.IsVisible)
            {
                original.IsOn = camada.IsVisible;
                if (camada.IsVisible) original.Flags &= ~LayerFlags.Frozen;
            }
        }
    }

    private static void Gravar(CadDocument origem, string caminho, ExportResult resultado, ACadVersion? pedida)
    {
        // DXF is chosen by file extension and written with the header's current version, with no
        // fallback to other versions.
        if (caminho.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            using var escritor = new ACadSharp.IO.DxfWriter(caminho, origem, false);
            escritor.OnNotification += (_, e) => RegistrarAviso(resultado, e.Message);
            escritor.Write();
            resultado.VersaoGravada = origem.Header.Version;
            return;
        }

        // The requested version is tried first, then every version in DwgVersions.Todas in its own
        // order, with duplicates skipped.
        var ordem = new List<ACadVersion>();
        if (pedida is { } p) ordem.Add(p);
        foreach (var (versao, _) in DwgVersions.Todas)
            if (!ordem.Contains(versao)) ordem.Add(versao);

        Exception? ultimoErro = null;
        foreach (var versao in ordem)
        {
            try
            {
                // The header version is set before each attempt, so after a failure it holds the
                // last version tried.
                origem.Header.Version = versao;
                using var escritor = new ACadSharp.IO.DwgWriter(caminho, origem);
                escritor.OnNotification += (_, e) => RegistrarAviso(resultado, e.Message);
                escritor.Write();
                resultado.VersaoGravada = versao;
                // Marks that the file went out in a version other than the one requested. It stays
                // false when no version was requested.
                resultado.VersaoTrocada = pedida is { } ped && ped != versao;
                return;
            }
            catch (Exception e) { ultimoErro = e; }
        }
        // This is reached only when every version threw. The last exception is kept as the inner
        // exception.
        throw new InvalidOperationException("Não foi possível gravar o arquivo em nenhuma versão de DWG. Último erro: " + ultimoErro?.Message, ultimoErro);
    }

    /// <summary>
    /// Messages added here are skipped once 50 are stored, and repeats are dropped. Lines that call
    /// Avisos.Add directly bypass both checks.
    /// </summary>
    private static void RegistrarAviso(ExportResult resultado, string mensagem)
    {
        if (resultado.Avisos.Count < 50 && !resultado.Avisos.Contains(mensagem)) resultado.Avisos.Add(mensagem);
    }
}
