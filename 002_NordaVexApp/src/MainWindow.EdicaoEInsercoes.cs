/*
 * Implements the window's editing and insertion commands, which work in two ways. Prompt-driven
 * ones run inside ExecutarComandoInterativo: they ask for values through the prompt context and
 * keep each answer in a field as the next default. They then hand a configured tool to
 * EntregarAoMotor; returning null ends quietly, and returning a string ends with that text
 * instead. Direct commands act on the current selection through _session.Run, then log with
 * Registrar and refresh the title. Block import and purging edit the document's block and layer
 * collections directly. Script running feeds lines one at a time to EntregarLinha, yielding to the
 * dispatcher between them.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NordaVex.Core.Editing;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Io;
using Microsoft.Win32;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    private void IniciarPoligono()
    {
        ExecutarComandoInterativo("POLÍGONO", async ctx =>
        {
            var lados = await PerguntarMedida(ctx,
                "POLÍGONO: quantos lados (3 = triângulo, 6 = hexágono)", _ultimosLados, true);
            // A cancelled or empty answer is not a double, so the command ends with no message.
            if (lados is not double n) return null;
            // The check uses the raw answer before rounding, so 2.9 is rejected although it would
            // round to 3, while 3.4 passes and is stored as 3.
            if (n < 3) return "O polígono precisa de pelo menos 3 lados.";
            _ultimosLados = Math.Round(n);

            var opcoes = new StringPromptOptions("O tamanho clicado vai até onde?")
            {
                Palavras = new KeywordCollection(new[]
                {
                    new Keyword("Cantos", "C"),
                    new Keyword("Lados", "L")
                }),
                Padrao = "Cantos"
            };
            var resposta = await ctx.GetStringAsync(opcoes);
            if (resposta.Status == PromptStatus.Cancel) return null;

            // Only an explicit "Lados" answer switches to measuring to the sides; the default
            // "Cantos", or any other reply, measures to the corners.
            var pelosCantos = resposta.Keyword != "Lados";
            return await EntregarAoMotor(ctx, new PolygonTool(_session, (int)_ultimosLados, pelosCantos));
        });
    }

    private void Explodir()
    {
        // Selected objects that ExplodeBuilder cannot break apart are left out and stay in the
        // drawing untouched.
        var alvos = _session.Selection.Where(ExplodeBuilder.PodeExplodir).ToList();
        if (alvos.Count == 0)
        {
            InfoText.Text = "EXPLODIR: selecione blocos ou polilinhas para desmontar.";
            return;
        }

        // All pieces are gathered before the document changes, so if every target yields nothing
        // the drawing and selection stay as they were.
        var pecas = new List<Entity>();
        foreach (var alvo in alvos)
            pecas.AddRange(ExplodeBuilder.Explodir(alvo));

        if (pecas.Count == 0)
        {
            InfoText.Text = "EXPLODIR: não havia nada dentro desses objetos.";
            return;
        }

        // The selection is cleared before the replacement so it never keeps the originals being
        // removed; afterwards it holds the new pieces.
        _session.Selection.Clear();
        // Originals and pieces are swapped in one command, with a label in singular or plural
        // form, e.g. "Explodir 3 objetos".
        _session.Run(new ReplaceEntitiesCommand(alvos, pecas,
            alvos.Count == 1 ? "Explodir 1 objeto" : $"Explodir {alvos.Count} objetos"));
        _session.Selection.AddRange(pecas);
        Registrar($"{alvos.Count} objeto(s) desmontado(s) em {pecas.Count} peça(s).");
        AtualizarTitulo();
    }

    private void JuntarEmPolilinha()
    {
        if (_session.Selection.Count < 2)
        {
            InfoText.Text = "JUNTAR: selecione as linhas e arcos que formam o caminho.";
            return;
        }

        // A floor of 1e-6 keeps endpoint matching possible when the click tolerance is zero, so
        // tiny floating-point gaps still count as touching.
        var tolerancia = Math.Max(_session.ToleranciaDeClique, 1e-6);
        var pecas = _session.Selection.ToList();
        var polilinha = PolylineEditor.Juntar(pecas, tolerancia, _session.ActiveLayer);
        // Juntar returns null when the selected pieces do not chain end to end, and in that case
        // nothing is replaced.
        if (polilinha is null)
        {
            InfoText.Text = "JUNTAR: as peças não formam um caminho contínuo — confira se as pontas se encostam.";
            return;
        }

        // The joined polyline takes the active layer's color rather than the colors of the pieces.
        polilinha.Color = _session.ActiveLayer.Color;
        _session.Selection.Clear();
        _session.Run(new ReplaceEntitiesCommand(pecas, new[] { polilinha }, "Juntar em polilinha"));
        _session.Selection.Add(polilinha);
        Registrar($"{pecas.Count} peça(s) unida(s) numa polilinha" + (polilinha.IsClosed ? " fechada." : " aberta."));
        AtualizarTitulo();
    }

    private void IniciarChanfro()
    {
        ExecutarComandoInterativo("CHANFRO", async ctx =>
        {
            var medida = await PerguntarMedida(ctx,
                "CHANFRO: quanto cortar de cada lado do canto", _ultimoChanfro, true);
            if (medida is not double corte) return null;
            _ultimoChanfro = corte;
            // The chamfer reuses the fillet tool, passing 0 as the first value and the remembered
            // cut distance as the second.
            return await EntregarAoMotor(ctx, new FilletTool(_session, 0, corte));
        });
    }

    private void CopiarFormatacao()
    {
        if (_session.Selection.Count < 2)
        {
            InfoText.Text = "PINCEL: selecione primeiro o objeto modelo e depois os que devem ficar iguais a ele.";
            return;
        }

        // Selection order matters: the first selected object is the model, and every later one
        // receives its layer, line weight and line type.
        var modelo = _session.Selection[0];
        var destinos = _session.Selection.Skip(1).ToList();
        _session.Run(new MatchPropertiesCommand(modelo, destinos));
        AgendarReconstrucao();
        Registrar($"Formatação de {NomeDeTipo(modelo.GetType().Name)} aplicada a {destinos.Count} objeto(s): " +
                  $"camada {modelo.Layer.Name}, {modelo.EspessuraEfetiva:0.##} mm, {modelo.TipoDeLinhaEfetivo}.");
        AtualizarTitulo();
    }

    /// <summary>
    /// Dialog-based height prompt with a minimum of 1e-9; only a confirmed answer replaces the
    /// remembered height used as the next default.
    /// </summary>
    private double? PerguntarAlturaDaCota(string titulo)
    {
        var altura = PromptDialog.PerguntarNumero(this, titulo,
            "Altura dos números (nas unidades do desenho):", _ultimaAlturaCota, 1e-9);
        if (altura.HasValue) _ultimaAlturaCota = altura.Value;
        return altura;
    }

    private void IniciarCotaRadial(bool diametro)
    {
        ExecutarComandoInterativo(diametro ? "DIÂMETRO" : "RAIO", async ctx =>
        {
            // If the height prompt is cancelled the command ends before any tool is created.
            if (await PerguntarAlturaDeCota(ctx) is not double altura) return null;
            return await EntregarAoMotor(ctx, new RadialDimensionTool(_session, diametro, altura));
        });
    }

    private void IniciarCotaAngular()
    {
        ExecutarComandoInterativo("ÂNGULO", async ctx =>
        {
            if (await PerguntarAlturaDeCota(ctx) is not double altura) return null;
            return await EntregarAoMotor(ctx, new AngularDimensionTool(_session, altura));
        });
    }

    private void IniciarChamada()
    {
        ExecutarComandoInterativo("CHAMADA", async ctx =>
        {
            var texto = await ctx.GetStringAsync(new StringPromptOptions("CHAMADA: o que escrever"));
            // A cancelled prompt or blank text ends the leader command before the height is asked
            // for.
            if (texto.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(texto.Text)) return null;
            if (await PerguntarAlturaDeCota(ctx) is not double altura) return null;
            return await EntregarAoMotor(ctx, new LeaderTool(_session, texto.Text, altura));
        });
    }

    private void InserirBlocoDeArquivo()
    {
        var dialogo = new OpenFileDialog
        {
            Filter = "Desenhos CAD (*.dwg;*.dxf)|*.dwg;*.dxf",
            Title = "Escolha o arquivo que tem o bloco"
        };
        if (dialogo.ShowDialog(this) != true) return;

        // The wait cursor covers only the import, and the finally block restores it even when
        // reading fails.
        Mouse.OverrideCursor = Cursors.Wait;
        Document origem;
        try
        {
            origem = new DwgImporter().Import(dialogo.FileName).Document;
        }
        catch (Exception ex)
        {
            Dialogos.Erro(this, "Não foi possível ler o arquivo:\n" + ex.Message, "NordaVex");
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Blocos anônimos (*U, *D...) não interessam ao usuário.
        var nomes = origem.Blocks.Keys.Where(n => !n.StartsWith('*')).OrderBy(n => n).ToList();
        // If the file has only anonymous blocks, nothing is imported.
        if (nomes.Count == 0)
        {
            Dialogos.Avisar(this, "Esse arquivo não tem blocos nomeados.", "NordaVex");
            return;
        }

        var arquivo = Path.GetFileName(dialogo.FileName);
        var escolhido = PromptDialog.PerguntarEscolha(this, "Biblioteca de blocos",
            $"Blocos em {arquivo} ({nomes.Count}):", nomes, nomes[0]);
        if (escolhido == null) return;

        var original = origem.Blocks[escolhido];
        var nomeLocal = escolhido;
        // On a name clash, suffixes are tried from 2 upward: with "Porta" and "Porta-2" already
        // present, the imported block becomes "Porta-3".
        if (_session.Document.Blocks.ContainsKey(nomeLocal))
        {
            var sufixo = 2;
            while (_session.Document.Blocks.ContainsKey($"{escolhido}-{sufixo}")) sufixo++;
            nomeLocal = $"{escolhido}-{sufixo}";
            Dialogos.Avisar(this,
                $"Já existe um bloco \"{escolhido}\" neste desenho.\n\n" +
                $"O bloco de fora entrará como \"{nomeLocal}\", para não substituir o seu.",
                "Biblioteca de blocos");
        }

        // The copy goes straight into the block dictionary and is logged before the scale prompt,
        // so cancelling the scale still leaves the block in the drawing.
        var copia = CopiarBlocoParaODesenho(original, nomeLocal);
        _session.Document.Blocks[nomeLocal] = copia;
        Registrar($"Bloco \"{nomeLocal}\" trazido de {arquivo}.");

        var escala = PromptDialog.PerguntarNumero(this, "Inserir bloco", "Escala (1 = tamanho original):", 1, 1e-9);
        if (!escala.HasValue) return;
        IniciarFerramenta(new InsertBlockTool(_session, copia, escala.Value, 0, null));
    }

    /// <summary>
    /// Clones each entity of the external block and repoints it to a layer of this drawing, so no
    /// copied entity keeps a layer of the other document; the base point is carried over.
    /// </summary>
    private Block CopiarBlocoParaODesenho(Block original, string nome)
    {
        var copia = new Block { Name = nome, BasePoint = original.BasePoint };
        foreach (var entidade in original.Entities)
        {
            var clone = entidade.CloneEntity();
            clone.Layer = GarantirCamadaLocal(entidade.Layer);
            copia.Entities.Add(clone);
        }
        return copia;
    }

    /// <summary>
    /// Layers are matched by name without regard to case, so an existing local layer wins and keeps
    /// its own color and line settings.
    /// </summary>
    private Layer GarantirCamadaLocal(Layer camadaDeFora)
    {
        var existente = _session.Document.Layers.FirstOrDefault(
            l => l.Name.Equals(camadaDeFora.Name, StringComparison.OrdinalIgnoreCase));
        if (existente is not null) return existente;

        var nova = new Layer
        {
            Name = camadaDeFora.Name,
            Color = camadaDeFora.Color,
            LineWeightMm = camadaDeFora.LineWeightMm,
            LineTypeName = camadaDeFora.LineTypeName
        };
        _session.Document.Layers.Add(nova);
        // After a new layer is added, the list is re-sorted by name without regard to case, and
        // the layer panel is refreshed to show it.
        _session.Document.Layers.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        AtualizarPainelDeCamadas();
        return nova;
    }

    /// <summary>
    /// Reads the chosen file and runs ScriptValidator over its lines. If problems are found, the
    /// report lets the user run anyway or cancel; a read failure is shown and stops here.
    /// </summary>
    private async void RodarScript()
    {
        var dialogo = new OpenFileDialog
        {
            Filter = "Script do CAD (*.scr)|*.scr|Texto (*.txt)|*.txt|Todos os arquivos (*.*)|*.*",
            Title = "Rodar script"
        };
        if (dialogo.ShowDialog(this) != true) return;

        string[] linhas;
        try
        {
            linhas = File.ReadAllLines(dialogo.FileName);
        }
        catch (Exception ex)
        {
            Dialogos.Erro(this, "Não foi possível ler o script:\n" + ex.Message, "Script");
            return;
        }

        var problemas = ScriptValidator.Conferir(linhas);
        if (problemas.Count > 0 &&
            !Dialogos.Relatorio(this, "Conferência do script", ScriptValidator.Relatorio(problemas, linhas.Length),
                TomDoAviso.Atencao, true, "Rodar assim mesmo", "Cancelar"))
            return;

        Registrar($"Script {Path.GetFileName(dialogo.FileName)}: {linhas.Length} linha(s).");
        var entregues = await RodarLinhas(linhas);
        Registrar($"Script terminado: {entregues} linha(s) entregues.");
    }

    /// <summary>
    /// Feeds lines one at a time and returns how many were delivered. Lines starting with ';' are
    /// never counted, and a blank line counts only while a command is running. For example,
    /// [";nota", "", "LINHA"] with no command running returns 1.
    /// </summary>
    internal async Task<int> RodarLinhas(IReadOnlyList<string> linhas)
    {
        // The cancel flag is cleared first so a cancel left over from an earlier run cannot stop
        // this one at once.
        _scriptCancelado = false;
        RodandoLinhas = true;
        var executadas = 0;
        try
        {
            foreach (var bruta in linhas)
            {
                var linha = bruta.Trim();
                // ';' começa comentário; linha vazia só conta como Enter dentro de um comando.
                if (linha.StartsWith(';')) continue;
                if (linha.Length == 0 && !_comandoRodando) continue;

                EntregarLinha(linha);
                executadas++;
                // Yielding at Background priority lets the window process the command started by
                // this line before the next line arrives, and gives a cancel request a chance to
                // set the flag.
                await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.Background);
                if (_scriptCancelado) break;
            }
        }
        finally
        {
            // RodandoLinhas goes back to false in finally, even if delivering a line throws.
            RodandoLinhas = false;
        }

        // Cleared again so a cancel that arrives as the loop ends does not carry over into the
        // next run.
        _scriptCancelado = false;
        return executadas;
    }

    /// <summary>
    /// True only while RodarLinhas is delivering lines.
    /// </summary>
    internal bool RodandoLinhas { get; set; }

    private void InserirTabela()
    {
        // The example serves both as the hint in the prompt and as the pre-filled answer.
        const string exemplo = "AMBIENTE;ÁREA (m²) / SALA;18,50 / QUARTO;12,00";
        var texto = PromptDialog.PerguntarTexto(this, "Tabela",
            "Digite o quadro com ponto e vírgula entre as colunas e barra entre as linhas.\n" +
            "A primeira linha é o cabeçalho.\n\nExemplo:  " + exemplo,
            exemplo);
        if (string.IsNullOrWhiteSpace(texto)) return;

        var spec = new TableSpec();
        // '/' separates rows and ';' separates cells, with each cell trimmed; the example gives
        // the header [AMBIENTE, ÁREA (m²)] and the rows [SALA, 18,50] and [QUARTO, 12,00]. Empty
        // cells inside a row are kept.
        var linhas = texto.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < linhas.Length; i++)
        {
            var celulas = linhas[i].Split(';').Select(c => c.Trim()).ToList();
            if (i == 0) spec.Cabecalho.AddRange(celulas);
            else spec.Linhas.Add(celulas);
        }

        if (spec.Colunas == 0)
        {
            InfoText.Text = "TABELA: não deu para entender o conteúdo.";
            return;
        }

        // Row height defaults to 2.2 times the text height, e.g. 2.5 gives 5.5; column width may
        // be 0.
        var medidas = PromptDialog.PerguntarNumeros(this, "Tabela", new (string, double, double)[]
        {
            ("Altura das letras:", _ultimaAlturaTexto, 1e-9),
            ("Altura de cada linha:", _ultimaAlturaTexto * 2.2, 1e-9),
            ("Largura de cada coluna (0 = automática):", _ultimaLarguraColunaTabela, 0)
        });
        if (medidas == null) return;

        _ultimaAlturaTexto = medidas[0];
        spec.AlturaDoTexto = medidas[0];
        spec.AlturaDaLinha = medidas[1];
        _ultimaLarguraColunaTabela = medidas[2];
        // A width above 1e-9 is applied equally to every column; otherwise Larguras stays empty,
        // which the prompt calls automatic width.
        if (medidas[2] > 1e-9)
        {
            for (var c = 0; c < spec.Colunas; c++) spec.Larguras.Add(medidas[2]);
        }

        IniciarFerramenta(new TableTool(_session, spec));
    }

    private void IniciarNuvemDeRevisao()
    {
        ExecutarComandoInterativo("NUVEM", async ctx =>
        {
            var medida = await PerguntarMedida(ctx, "NUVEM: tamanho de cada arco", _ultimoArcoDaNuvem, true);
            if (medida is not double arco) return null;
            // A zero or negative arc size is rejected and the remembered size is left unchanged.
            if (arco <= 0) return "O arco precisa ser maior que zero.";
            _ultimoArcoDaNuvem = arco;
            return await EntregarAoMotor(ctx, new RevisionCloudTool(_session, arco));
        });
    }

    private void LimparNaoUsados()
    {
        // Nothing to purge when no source document is loaded.
        if (_source is null) return;

        Mouse.OverrideCursor = Cursors.Wait;
        PurgeReport relatorio;
        try
        {
            relatorio = DwgPurge.Analisar(_source.Document);
            // The file as last opened or saved lacks what the tab drew since: a layer the tab draws
            // on or one of its objects uses, and a block one of them inserts, is not offered.
            var entidades = TodasAsEntidades().Concat(_session.Document.Blocks.Values.SelectMany(b => b.Entities)).ToList();
            // The active layer is always kept, even when no object uses it.
            var usadas = entidades.Select(e => e.Layer.Name).Append(_session.ActiveLayer.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Matching is by name without regard to case, against the set built from the tab's
            // objects.
            relatorio.Camadas.RemoveAll(usadas.Contains);
            var inseridos = entidades.OfType<InsertEntity>().Select(i => i.Block.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            relatorio.Blocos.RemoveAll(inseridos.Contains);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        if (relatorio.Vazio)
        {
            InfoText.Text = "LIMPAR: não há blocos nem camadas sobrando neste desenho.";
            return;
        }

        var texto = new StringBuilder();
        texto.AppendLine("Estes itens não são usados por nenhum objeto do desenho:");
        texto.AppendLine();
        if (relatorio.Blocos.Count > 0)
            texto.AppendLine($"  • {relatorio.Blocos.Count} bloco(s): {Amostra(relatorio.Blocos)}");
        if (relatorio.Camadas.Count > 0)
            texto.AppendLine($"  • {relatorio.Camadas.Count} camada(s): {Amostra(relatorio.Camadas)}");
        texto.AppendLine();
        texto.AppendLine("Remover? A limpeza só vai para o arquivo quando você salvar,");
        texto.AppendLine("e o desfazer não a alcança.");

        if (!Dialogos.Relatorio(this, "Limpar não usados", texto.ToString(),
                TomDoAviso.Pergunta, true, "Remover", "Cancelar"))
            return;

        // Removal is applied first to the source document and then mirrored by name into the
        // session document, so both drop the same layers and blocks.
        var removidos = DwgPurge.Aplicar(_source.Document, relatorio);
        foreach (var nome in relatorio.Camadas)
            _session.Document.Layers.RemoveAll(l => l.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
        foreach (var bloco in relatorio.Blocos)
            _session.Document.Blocks.Remove(bloco);

        // The purge does not go through an undo command, so the drawing is marked as changed
        // explicitly.
        _session.Undo.MarcarSujo();
        AtualizarPainelDeCamadas();
        AtualizarTitulo();
        Registrar($"LIMPAR: {removidos} item(ns) removido(s) — {relatorio.Blocos.Count} bloco(s) e " +
                  $"{relatorio.Camadas.Count} camada(s). Salve para valer no arquivo.");
    }

    /// <summary>
    /// Lists up to four names in full; above that, the rest become a count, e.g. six names give "A,
    /// B, C, D e mais 2".
    /// </summary>
    private static string Amostra(List<string> nomes)
    {
        if (nomes.Count > 4)
            return string.Join(", ", nomes.Take(4)) + $" e mais {nomes.Count - 4}";
        return string.Join(", ", nomes);
    }

    private void AnexarImagem()
    {
        var dialogo = new OpenFileDialog
        {
            Filter = "Imagens e PDF (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.pdf)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.pdf|Todos os arquivos (*.*)|*.*",
            Title = "Imagem ou PDF para anexar"
        };
        if (dialogo.ShowDialog(this) != true) return;

        var ehPdf = PdfRaster.EhPdf(dialogo.FileName);
        Mouse.OverrideCursor = Cursors.Wait;
        (double Largura, double Altura, int Paginas) medida;
        try
        {
            medida = MedirArquivoDeFundo(dialogo.FileName);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Zero width or height is how MedirArquivoDeFundo signals an unreadable file.
        if (medida.Largura <= 0 || medida.Altura <= 0)
        {
            Dialogos.Alertar(this, ehPdf
                    ? "Não foi possível ler esse PDF. Ele pode estar protegido por senha ou danificado."
                    : "Não foi possível ler essa imagem. Formatos aceitos: PNG, JPG, BMP, GIF e WEBP.",
                "Anexar fundo");
            return;
        }

        var pagina = 1;
        if (ehPdf && medida.Paginas > 1)
        {
            var resposta = PromptDialog.PerguntarNumero(this, "Anexar PDF",
                $"O arquivo tem {medida.Paginas} páginas.\n\nQual delas?", 1, 1);
            if (resposta is not double escolhida) return;
            // The chosen page is rounded and clamped to the page count: 7.6 in a 5-page file gives
            // page 5.
            pagina = (int)Math.Clamp(Math.Round(escolhida), 1d, medida.Paginas);
            if (pagina != 1)
            {
                // Other pages can differ in size, so the page is measured again; if that
                // measurement is not valid, the first page's size is kept.
                var tamanho = PdfRaster.Medir(dialogo.FileName, pagina);
                if (tamanho.Valido)
                    medida = (tamanho.LarguraEmPontos, tamanho.AlturaEmPontos, tamanho.Paginas);
            }
        }

        var descricao = ehPdf
            ? $"A página mede {medida.Largura / 72 * 25.4:0.#} × {medida.Altura / 72 * 25.4:0.#} mm."
            : $"A imagem tem {medida.Largura:0} × {medida.Altura:0} pixels.";
        var largura = PromptDialog.PerguntarNumero(this, "Anexar fundo",
            descricao + "\n\nQue largura ela deve ter, nas unidades do desenho?", _ultimaLarguraDeImagem, 1e-9);
        if (largura is not double larguraNoDesenho) return;

        _ultimaLarguraDeImagem = larguraNoDesenho;
        // An existing definition for the same file and page is reused instead of adding a
        // duplicate.
        var definicao = GarantirDefinicaoDeImagem(dialogo.FileName, medida.Largura, medida.Altura, ehPdf, pagina);
        Registrar($"\"{definicao}\" anexado por referência: o arquivo precisa " +
                  "continuar acessível para aparecer no desenho.");
        IniciarFerramenta(new ImageTool(_session, definicao, larguraNoDesenho));
    }

    /// <summary>Largura e altura (pixels, ou pontos no PDF) e número de páginas; zeros se não der para ler.</summary>
    private static (double Largura, double Altura, int Paginas) MedirArquivoDeFundo(string caminho)
    {
        // PDFs are measured on page 1, and the page count reported is at least 1.
        if (PdfRaster.EhPdf(caminho))
        {
            var tamanho = PdfRaster.Medir(caminho, 1);
            return (tamanho.LarguraEmPontos, tamanho.AlturaEmPontos, Math.Max(tamanho.Paginas, 1));
        }

        try
        {
            // SKCodec reads only enough of the file to get its dimensions; any failure while
            // opening or decoding falls through to the zero result.
            using var arquivo = File.OpenRead(caminho);
            using var codec = SKCodec.Create(arquivo);
            if (codec != null)
                return (codec.Info.Width, codec.Info.Height, 1);
        }
        catch (Exception)
        {
        }

        return (0, 0, 0);
    }

    /// <summary>
    /// Returns an existing definition when both the resolved path (compared without regard to case)
    /// and the page match. Otherwise it adds one under a unique name: page 3 of "planta" is named
    /// "planta#3", and if that exists, "planta#3-2", "planta#3-3" and so on.
    /// </summary>
    private ImageDefinition GarantirDefinicaoDeImagem(string caminho, double largura, double altura,
        bool ehPdf = false, int pagina = 1)
    {
        var definicoes = _session.Document.ImageDefinitions;
        foreach (var existente in definicoes.Values)
        {
            if (string.Equals(existente.ResolvedPath, caminho, StringComparison.OrdinalIgnoreCase) &&
                existente.PageNumber == pagina)
                return existente;
        }

        var baseDoNome = Path.GetFileNameWithoutExtension(caminho);
        // Falls back to a generic base name when the file name without its extension is empty.
        if (baseDoNome.Length == 0) baseDoNome = ehPdf ? "pdf" : "imagem";
        if (pagina > 1) baseDoNome = $"{baseDoNome}#{pagina}";

        var nome = baseDoNome;
        var sufixo = 2;
        while (definicoes.ContainsKey(nome)) nome = $"{baseDoNome}-{sufixo++}";

        var nova = new ImageDefinition
        {
            Name = nome,
            FilePath = CaminhoRelativoAoDesenho(caminho),
            ResolvedPath = caminho,
            PixelWidth = largura,
            PixelHeight = altura,
            IsPdf = ehPdf,
            PageNumber = pagina
        };
        definicoes[nome] = nova;
        return nova;
    }

    /// <summary>
    /// Caminho da imagem relativo à pasta do desenho, se ela estiver lá dentro
    /// ou no máximo um nível acima; senão, o caminho completo.
    /// </summary>
    private string CaminhoRelativoAoDesenho(string caminhoDaImagem)
    {
        // Uses the loaded source's path, or else the document's, and returns the image path
        // unchanged when neither exists.
        var desenho = _source?.Caminho ?? _session?.Document.FilePath;
        if (desenho == null) return caminhoDaImagem;

        try
        {
            var pasta = Path.GetDirectoryName(Path.GetFullPath(desenho)) ?? "";
            if (pasta.Length == 0) return caminhoDaImagem;

            var relativo = Path.GetRelativePath(pasta, caminhoDaImagem);
            // With a drawing in C:\obra, "C:\obra\img\a.png" gives "img\a.png" and
            // "C:\fotos\a.png" gives "..\fotos\a.png", while two or more ".." segments return the
            // full path. On another drive, GetRelativePath returns the absolute path, which passes
            // the first test.
            return !relativo.StartsWith("..", StringComparison.Ordinal) ||
                   relativo.Split(Path.DirectorySeparatorChar).Count(p => p == "..") <= 1
                ? relativo
                : caminhoDaImagem;
        }
        catch (Exception)
        {
            // Any failure while resolving the folders keeps the image's full path.
            return caminhoDaImagem;
        }
    }
}
