using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Io;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    private void CamadaAtualClick(object sender, RoutedEventArgs e)
    {
        if (_session is null) { return; }
        var menu = new ContextMenu { PlacementTarget = CamadaAtualBotao, MaxHeight = 460, };
        foreach (var layer in _layers)                                       // Todas as camadas, uma por item do menu.
        {
            var camada = layer.Camada;
            var item = new MenuItem { Header = camada.Name, IsCheckable = true, IsChecked = ReferenceEquals(camada, _session.ActiveLayer), };
            item.Icon = new System.Windows.Shapes.Rectangle { Width = 12, Height = 10, RadiusX = 2, RadiusY = 2, Fill = PincelDaCamada(camada), };
            item.Click += (_, _) => DefinirCamadaAtual(camada);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var gerenciador = new MenuItem { Header = "Gerenciador de camadas…", };
        gerenciador.Click += (_, _) => ExecutarComando(AppCommand.GerenciadorDeCamadas);
        menu.Items.Add(gerenciador);
        menu.IsOpen = true;
    }


    private void EscalaEUnidadeClick(object sender, RoutedEventArgs e)
    {
        if (_session is null) { return; }
        var menu = new ContextMenu { PlacementTarget = EscalaBotao, };
        foreach (var denominador in new[] { 1, 5, 10, 20, 25, 50, 75, 100, 200, 500, })
        {
            var item = new MenuItem
            {
                Header = $"1:{denominador}",
                IsCheckable = true,
                IsChecked = Math.Abs(denominador - DenominadorDaEscala) < 1e-9,
            };
            item.Click += (_, _) =>
            {
                AplicarEscalaDoDesenho(denominador);
                Registrar($"Escala do desenho: 1:{denominador}. " +
                                              "Cota, texto e símbolos saem no tamanho certo para o papel.");
                AtualizarControlesDePropriedades();
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        foreach (var (rotulo, unidade) in new[]
                 { ("Desenho em milímetros", DrawingUnit.Milimetro),
                   ("Desenho em centímetros", DrawingUnit.Centimetro),
                   ("Desenho em metros", DrawingUnit.Metro), })
        {
            // A separate copy is made for the lambda. The foreach variable would already give a
            // fresh capture for each item.
            var escolhida = unidade;
            var item = new MenuItem { Header = rotulo, IsCheckable = true, IsChecked = escolhida == _ultimaUnidade, };
            item.Click += (_, _) => TrocarUnidadeDoDesenho(escolhida);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>Troca a unidade do desenho aberto, reaplica a escala atual e atualiza os controles e o título.</summary>
    private void TrocarUnidadeDoDesenho(DrawingUnit unidade)
    {
        // Choosing the current unit again does nothing, so the scale is not reapplied and nothing
        // is logged twice.
        if (_aba is null || unidade == _ultimaUnidade) { return; }
        _ultimaUnidade = unidade;
        // The scale is applied again because the same 1:N ratio depends on the unit the drawing
        // uses.
        AplicarEscalaDoDesenho(DenominadorDaEscala);
        AtualizarControlesDePropriedades();
        AtualizarTitulo();
        Registrar("Este desenho passou a medir em " + MeasurementUnits.Sigla(unidade) + $". O quantitativo, o modelo e as anotações seguem esta unidade.");
    }

    private void EngateBotaoDireito(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled means this menu is the only one shown for the right-click.
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = EngateBotao, };
        foreach (var (nome, qual) in new[]
                 { ("Extremidade", SnapModes.Endpoint),
                   ("Ponto médio", SnapModes.Midpoint),
                   ("Centro", SnapModes.Center),
                   ("Interseção", SnapModes.Intersection),
                   ("Quadrante", SnapModes.Quadrant),
                   ("Perpendicular", SnapModes.Perpendicular),
                   ("Tangente", SnapModes.Tangent),
                   ("Próximo", SnapModes.Nearest),
                   ("Nó (ponto)", SnapModes.Node),
                   ("Inserção", SnapModes.Insertion), })
        {
            var item = new MenuItem { Header = nome, IsCheckable = true, IsChecked = _ui.Engates.HasFlag(qual), };
            item.Click += (_, _) =>
            {
                ToggleEngate(qual);
                PintarEngatesERodapeDeCoordenada();
                // The message checks for None after the toggle, so turning off the last snap
                // reports that snaps are off.
                Registrar(_ui.Engates == SnapModes.None
                              ? "Engates desligados."
                              : "Engates: " + ResumirEngates(_ui.Engates) + ".");
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var janela = new MenuItem { Header = "Engates e precisão… (ENGATES)", };
        janela.Click += (_, _) => AbrirJanelaDeEngates();
        menu.Items.Add(janela);
        menu.IsOpen = true;
    }


    private void PolarBotaoDireito(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = PolarBotao, };
        foreach (var passo in new[] { 15.0, 22.5, 30.0, 45.0, 90.0, })
        {
            var item = new MenuItem
            {
                Header = $"A cada {passo:0.##}°",
                IsCheckable = true,
                IsChecked = Math.Abs(_ui.IncrementoPolar - passo) < 1e-9 && _ui.ModoAngular == AngleMode.Polar45,
            };
            item.Click += (_, _) =>
            {
                _ui.IncrementoPolar = passo;
                // Choosing a step also switches to polar increment mode, so the step takes effect
                // straight away.
                DefinirModoAngular(AngleMode.Polar45);
                Registrar($"Polar travando de {passo:0.##} em {passo:0.##} graus.");
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }



    private void Empacotar()
    {
        ExecutarComandoInterativo("ETRANSMIT", async ctx =>
        {
            var dwg = _source?.Caminho;
            // ETRANSMIT packages the saved file, so a drawing that has never been saved, or whose
            // file is gone, cannot be packed.
            if (string.IsNullOrEmpty(dwg) || !File.Exists(dwg))
            {
                return "ETRANSMIT: grave o desenho antes (o pacote leva o arquivo gravado).";
            }
            var padrao = Path.Combine(Path.GetDirectoryName(dwg)!, Path.GetFileNameWithoutExtension(dwg) + "-etransmit.zip");
            var destinoRes = await ctx.GetStringAsync(new StringPromptOptions("ETRANSMIT: caminho do pacote .zip (Enter = " + Path.GetFileName(padrao) + " ao lado do desenho)") { PermiteVazio = true, });
            if (destinoRes.Status == PromptStatus.Cancel) { return null; }
            // Quotes around a pasted path are removed. An empty answer uses the default path next
            // to the drawing.
            var destino = string.IsNullOrWhiteSpace(destinoRes.Text) ? padrao : destinoRes.Text.Trim().Trim('"');
            // A missing .zip extension is added, so "pacote" becomes "pacote.zip". Any other
            // extension is kept, and ".zip" is added after it.
            if (!destino.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) { destino += ".zip"; }
            var itens = ItensDoPacote(_session.Document);
            try
            {
                var aviso = GravarPacote(dwg, destino, itens, _session.Undo.HasUnsavedChanges);
                // The count covers only files that were found. Missing ones are counted separately
                // and described in LEIAME.
                return $"ETRANSMIT: {Path.GetFileName(destino)} com o desenho e {itens.Count(i => i.ArquivoAchado is not null)} arquivo(s) de apoio" +
                       (itens.Any(i => i.ArquivoAchado is null) ? $"; {itens.Count(i => i.ArquivoAchado is null)} NÃO achado(s) (ver o LEIAME dentro)." : ".") + aviso;
            }
            catch (IOException ex) { return "ETRANSMIT: não consegui gravar o pacote — " + ex.Message; }
            catch (UnauthorizedAccessException ex) { return "ETRANSMIT: sem permissão para gravar o pacote — " + ex.Message; }
        });
    }

    /// <summary>Os arquivos de apoio de um desenho: as referências externas dos blocos (a <see cref="Block.ExternalReferencePath"/>)
    ///     e os fundos PDF/imagem (a <see cref="ImageDefinition.FilePath"/>), cada um com o caminho como está no desenho e,
    ///     se existir em disco, o caminho achado. Ordem: referências primeiro, fundos em seguida.</summary>
    internal static List<ItemDoPacote> ItensDoPacote(Document doc)
    {
        var itens = new List<ItemDoPacote>();
        foreach (var bloco in doc.Blocks.Values.Where(b => b.IsExternalReference))
        {
            // An entry is kept even when its file is missing. ArquivoAchado is null only when
            // there is no resolved path or the file is not on disk.
            itens.Add(new ItemDoPacote("referência externa", bloco.ExternalReferencePath, bloco.ResolvedPath is { } r && File.Exists(r) ? r : null));
        }
        foreach (var imagem in doc.ImageDefinitions.Values)
        {
            itens.Add(new ItemDoPacote(imagem.IsPdf ? "PDF de fundo" : "imagem", imagem.FilePath, imagem.ResolvedPath is { } r && File.Exists(r) ? r : null));
        }
        return itens;
    }

    /// <summary>Grava o pacote: o desenho (o arquivo gravado, do jeito que está em disco) na raiz, cada arquivo de apoio
    ///     (os achados, com o nome dele; se dois caminhos colidem no nome, o segundo leva um número) na pasta <c>apoio</c>,
    ///     e um LEIAME.txt que diz o caminho gravado em cada um e, se não achou, que não achou. Devolve o aviso para o
    ///     fim do resumo do ETRANSMIT: o pacote leva o que está em disco, então as alterações não salvas ficam de fora.</summary>
    internal static string GravarPacote(string dwg, string destino, IReadOnlyList<ItemDoPacote> itens, bool temAlteracaoNaoSalva)
    {
        // The zip is opened in Create mode, which needs a new file. Without this delete, an
        // existing package would make the open fail.
        if (File.Exists(destino))
        {
            File.Delete(destino);                                         // Sobrescreve um pacote antigo.
        }
        var leiame = new StringBuilder();
        leiame.AppendLine($"Pacote de {Path.GetFileName(dwg)} — gerado pelo NordaVex em {DateTime.Now:dd/MM/yyyy HH:mm}.");
        leiame.AppendLine();
        leiame.AppendLine("O desenho foi levado como está gravado: os caminhos dentro dele NÃO foram reescritos.");
        leiame.AppendLine("Para o outro lado: ponha os arquivos de apoio onde o desenho espera (o caminho gravado aparece abaixo) ou");
        leiame.AppendLine("aponte as referências de novo.");
        leiame.AppendLine();
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var zip = System.IO.Compression.ZipFile.Open(destino, System.IO.Compression.ZipArchiveMode.Create))
        {
            // The drawing is taken from disk as it is. Any unsaved changes are reported only
            // through the return value below.
            zip.CreateEntryFromFile(dwg, Path.GetFileName(dwg));
            leiame.AppendLine("Desenho: " + Path.GetFileName(dwg));
            foreach (var item in itens)
            {
                // Files not found still get a LEIAME line with the path recorded in the drawing,
                // so the receiver can see what is missing.
                if (item.ArquivoAchado is null)
                {
                    leiame.AppendLine($"NÃO ACHADO — {item.Tipo}: {item.ComoEstaNoDesenho}");
                    continue;
                }
                var nome = Path.GetFileName(item.ArquivoAchado);
                var dentro = nome;
                // Names are compared ignoring case. usados does not hold the drawing's name or
                // LEIAME.txt, but those sit at the root, not under "apoio/", so they cannot clash.
                // For example, a.png, A.png and a.png become a.png, A-2.png and a-3.png.
                for (var n = 2; !usados.Add(dentro); n++)                  // Dois arquivos com o mesmo nome de caminhos diferentes: o segundo leva "-2" (antes da extensão).
                {
                    dentro = $"{Path.GetFileNameWithoutExtension(nome)}-{n}{Path.GetExtension(nome)}";
                }
                zip.CreateEntryFromFile(item.ArquivoAchado, "apoio/" + dentro);
                leiame.AppendLine($"apoio/{dentro} — {item.Tipo}, gravado no desenho como: {item.ComoEstaNoDesenho}");
            }
            // LEIAME is written last because it lists every support file and every file not found,
            // and those are known only after the loop.
            using var entrada = zip.CreateEntry("LEIAME.txt").Open();
            using var texto = new StreamWriter(entrada, new UTF8Encoding(true));      // UTF-8 com BOM: lê certo no bloco de notas do Windows.
            texto.Write(leiame.ToString());
        }
        return temAlteracaoNaoSalva ? " Atenção: há alterações NÃO salvas — o pacote leva o arquivo gravado." : "";
    }

    // ======================= COMPARAR =======================
    /// <summary>Compara o desenho aberto com outro desenho: as entidades só no desenho aberto e as só no outro, por
    ///     conteúdo (<see cref="AssinaturaDaEntidade"/>) — e, salvo um N, marca as diferenças no desenho aberto com
    ///     cópias das duas em camadas COMPARA-… (cor forte).</summary>
    private void Comparar()
    {
        ExecutarComandoInterativo("COMPARAR", async ctx =>
        {
            var caminho = await ctx.GetStringAsync(new StringPromptOptions("COMPARAR: caminho do desenho a comparar com este"));
            if (caminho.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(caminho.Text)) { return null; }
            var outro = caminho.Text.Trim().Trim('"');
            if (!File.Exists(outro)) { return $"COMPARAR: não achei \"{outro}\"."; }
            Document doc2;
            // Only read and format errors become a message. Any other exception is not caught
            // here.
            try { doc2 = new DwgImporter().Import(outro).Document; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or ArgumentException)
            { return "COMPARAR: não consegui ler o desenho — " + ex.Message; }
            var (removidas, novas) = DiferencasEntre(_session.Document.ModelEntities, doc2.ModelEntities);
            // The "equal" count is the entities of the open drawing minus the removed ones.
            // Because of the multiset match, it is also the number of pairs that cancelled.
            var resumo = $"COMPARAR: {removidas.Count} objeto(s) só neste desenho, {novas.Count} só em {Path.GetFileName(outro)}; " +
                         $"{_session.Document.ModelEntities.Count - removidas.Count} iguais.";
            // The counts compare signatures, not objects, so "same content" means the same
            // multiset of signatures.
            if (removidas.Count + novas.Count == 0) { return resumo + " Os dois desenhos têm o mesmo conteúdo."; }
            var marcar = await ctx.GetStringAsync(new StringPromptOptions("Marcar a diferença no desenho (cópias coloridas em camadas COMPARA-…)? S ou N (padrão S)") { PermiteVazio = true, });
            if (marcar.Status == PromptStatus.Cancel) { return resumo; }
            // An empty answer is not in this list, so Enter means yes, which matches the "(padrão
            // S)" in the prompt.
            if (marcar.Text.Trim().ToUpperInvariant() is "N" or "NAO" or "NÃO") { return resumo; }
            var camadaNova = CamadaDeComparacao("COMPARA-NOVO", new ColorRgb(0, 190, 70));
            var camadaRemovida = CamadaDeComparacao("COMPARA-REMOVIDO", new ColorRgb(230, 30, 30));
            var marcadas = new List<Entity>();
            // New entities are copied from the other document into the open drawing. Marcada
            // clones each one, so the other document's entities are never inserted directly.
            foreach (var e in novas) { marcadas.Add(Marcada(e, camadaNova)); }
            foreach (var e in removidas) { marcadas.Add(Marcada(e, camadaRemovida)); }
            // The copies are added through the session so a single undo removes them. The new
            // layers are added directly to the document, so undo does not remove them.
            _session.Run(new AddEntitiesCommand(marcadas, "Comparar", false));        // Pela sessão: entra no desfaz/refaz.
            return resumo + $" Marcadas {marcadas.Count} cópia(s) nas camadas COMPARA-NOVO (verde) e COMPARA-REMOVIDO (vermelho).";
        });
    }

    private Layer CamadaDeComparacao(string nome, ColorRgb cor)
    {
        var existente = _session.Document.Layers.FirstOrDefault(l => l.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
        // The lookup ignores case, so a layer the user already has named "compara-novo" is reused
        // with its own colour, not the one passed in.
        if (existente is not null) { return existente; }
        var c = new Layer { Name = nome, Color = cor, };
        _session.Document.Layers.Add(c);
        AtualizarPainelDeCamadas();
        return c;
    }

    private static Entity Marcada(Entity e, Layer camada)
    {
        var c = e.CloneEntity();
        c.Layer = camada;
        // Marcada takes the colour from the layer it is given. With a reused layer, that may not
        // be the green or red named in the summary.
        c.DefinirCor(camada.Color);                                       // Cor própria igual à da camada de comparação.
        return c;
    }

    /// <summary>A assinatura de uma entidade para a comparação por conteúdo: o tipo, a camada e a geometria que a
    ///     define (numa linha, os dois extremos em ordem fixa, para que o sentido não conte). Entidades de tipo
    ///     sem geometria conhecida aqui usam só o nome do tipo.</summary>
    internal static string AssinaturaDaEntidade(Entity e)
    {
        // Only these types have their defining geometry in the signature. Any other type yields
        // just its type name, so two such entities on the same layer always match, whatever their
        // content. Coordinates go through Fmt, so matching depends on the precision Fmt keeps.
        var geometria = e switch
        {
            LineEntity l => string.Join("|", new[] { Fmt(l.Start), Fmt(l.End), }.OrderBy(x => x, StringComparer.Ordinal)),
            CircleEntity c => $"{Fmt(c.Center)}|{Fmt(c.Radius)}",
            ArcEntity a => $"{Fmt(a.Center)}|{Fmt(a.Radius)}|{Fmt(a.StartAngle)}|{Fmt(a.EndAngle)}",
            PolylineEntity p => (p.IsClosed ? "F" : "A") + string.Join(";", p.Vertices.Select(v => Fmt(v.Point) + "/" + Fmt(v.Bulge))),
            TextEntity t => $"{Fmt(t.Position)}|{Fmt(t.Height)}|{t.Value}",
            HatchEntity h => $"{h.PatternName}|{h.IsSolid}|" + string.Join(";", h.Loops.Select(l => string.Join(",", l.Select(Fmt)))),
            _ => e.GetType().Name ?? "",
        };
        // The layer name is part of the signature, so the same geometry on another layer counts as
        // removed on one side and new on the other.
        return $"{e.GetType().Name}|{e.Layer.Name}|{geometria}";
    }

    /// <summary>O que há de diferente entre dois conjuntos de entidades: as de <paramref name="antes"/> que não aparecem em
    ///     <paramref name="depois"/> e as de <paramref name="depois"/> que não aparecem em <paramref name="antes"/>, por
    ///     <see cref="AssinaturaDaEntidade"/>, contando repetições: uma entidade igual num lado e duas no outro deixa uma de sobra.</summary>
    internal static (List<Entity> Removidas, List<Entity> Novas) DiferencasEntre(IEnumerable<Entity> antes, IEnumerable<Entity> depois)
    {
        // This is a multiset. Each signature keeps a list of entities, so duplicates cancel one
        // for one. With three equal entities before and one after, two are left as removed.
        var porAssinatura = new Dictionary<string, List<Entity>>(StringComparer.Ordinal);
        foreach (var e in antes)
        {
            var a = AssinaturaDaEntidade(e);
            if (!porAssinatura.TryGetValue(a, out var lista))
            {
                porAssinatura[a] = lista = new List<Entity>();
            }
            lista.Add(e);
        }
        var novas = new List<Entity>();
        foreach (var e in depois)
        {
            var a = AssinaturaDaEntidade(e);
            if (porAssinatura.TryGetValue(a, out var lista) && lista.Count > 0)
            {
                // The last one is removed, so when one side has extras of the same signature, the
                // earlier entities from "antes" are the ones left over.
                lista.RemoveAt(lista.Count - 1);                          // Igual ao do lado: o par se cancela.
            }
            else
            {
                novas.Add(e);                                             // Só do lado do outro desenho.
            }
        }
        // Whatever is left in the lists had no partner in "depois". These come out grouped by
        // signature in the dictionary's order, not in the drawing's order.
        return (porAssinatura.Values.SelectMany(l => l).ToList(), novas);
    }

    /// <summary>Verdadeiro se as duas coordenadas do ponto são finitas.</summary>
    private static bool Finito(Point2 p) => double.IsFinite(p.X) && double.IsFinite(p.Y);

    /// <summary>Um arquivo de apoio do pacote: o tipo, o caminho como está no desenho e o caminho achado em disco
    ///     (<c>null</c> se não foi achado).</summary>
    internal sealed record ItemDoPacote(string Tipo, string ComoEstaNoDesenho, string? ArquivoAchado);
}
