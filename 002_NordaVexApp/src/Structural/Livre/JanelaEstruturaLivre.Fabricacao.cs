/*
 * Builds the window's fabrication step and writes its fabrication outputs. The outputs are drawing
 * sheets opened in a new drawing or saved as PDF, a folder of NC1 files with two CSV spreadsheets,
 * a PNG render, a PDF summary and an IFC model. Each output path here passes through
 * PodeMandarParaAFabrica and then reads CalculoEmDia or FabricacaoAtual. The file also holds thin
 * form helpers over CamposDoFormulario that write into Destino. Recolhivel temporarily points
 * Destino at a collapsible body, so nested builders land inside it. The rest are drawing-import
 * entry points: reading DWG/DXF bars, or taking traces handed over from the CAD side, deferred
 * until the window has loaded.
 */
using NordaVex.App.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.Structural.Livre;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre : Window
{
    // === Etapa de fabricação ===============================================
    // As barras do modelo viram peças (marcadas como no estrutural); as saídas
    // da fábrica (pranchas, NC1, planilhas, imagem, resumo e IFC) saem daqui.
    private void MontarFabricacao()
    {
        // The heading is written first so it shows even when the step stops early just below.
        Titulo("Fabricação");

        // A null CalculoEmDia sends the user to F5; whether _calculado is null only decides which
        // of the two messages appears.
        ModeloLivreCalculado? calculoEmDia = CalculoEmDia;
        if (calculoEmDia is null)
        {
            Explicacao(_calculado is null
                ? "Calcule antes (F5): as peças saem com os perfis do cálculo."
                : "A estrutura mudou depois do cálculo — calcule de novo (F5).");
            return;
        }

        // When FabricacaoAtual gives null the step ends with just the heading on screen.
        NordaVex.Structural.Fabricacao.FabricacaoDaEstruturaLivre? fabricacao = FabricacaoAtual();
        if (fabricacao is null)
        {
            return;
        }

        Explicacao("As barras do modelo que seguem retas, do mesmo grupo e perfil e sem rótula entre elas, "
            + "são uma peça só; peças iguais têm a mesma marca. O comprimento de corte desconta a folga da "
            + "solda (e a meia altura da peça que recebe, se o encaixe da fábrica for na face); o ângulo é "
            + "entre o eixo e o corte (90° = esquadro). As escolhas da fábrica são as da etapa Fabricação do galpão.");

        // A failing structure still lists its pieces and cut plan; only the output buttons further
        // down are switched off.
        if (!calculoEmDia.Passa)
        {
            Alerta(
                "A estrutura não passa: as peças aparecem para conferência, mas as pranchas e os arquivos da fábrica ficam bloqueados.");
        }

        WrapPanel fila = Fila();
        // The lambda discards the bool that AbrirPranchasNoNordaVex returns; the button only needs
        // the action.
        Botao("Desenhar as pranchas no NordaVex", () => AbrirPranchasNoNordaVex(),
            "As vistas cotadas com as marcas e a lista de peças com o plano de corte, num desenho novo em milímetros", fila);
        // EscolherArquivo takes the dialog filter, a suffix that becomes both the end of the file
        // name and the default extension, and a writer that reports success.
        Botao("Pranchas em PDF para imprimir…", () => EscolherArquivo(
                "PDF (*.pdf)|*.pdf", "Pranchas de fabricação.pdf", c => GravarPdfDasPranchas(c)),
            "Uma página por folha, no papel dela e na escala do carimbo, em preto e branco — pronto para a plotadora", fila);
        // Passed as a method group because the folder output asks for a folder, not a file, and
        // has its own dialog.
        Botao("Arquivos para a fábrica (NC1 e planilhas)…", EscolherPastaDaFabrica,
            "Um NC1 por marca e as planilhas de peças e de corte", fila);
        // The render size is fixed at 2400 × 1500 pixels.
        Botao("Imagem 3D para a proposta…",
            () => EscolherArquivo("Imagem PNG (*.png)|*.png", "3D.png", c => GravarImagem3D(c, 2400, 1500)),
            "A estrutura com os perfis de verdade, em fundo branco, como PNG", fila);
        Botao("Resumo para a proposta (PDF)…",
            () => EscolherArquivo("PDF (*.pdf)|*.pdf", "Resumo.pdf", c => GravarResumo(c)),
            "A estrutura, os perfis, as bases e o custo direto — o documento que acompanha a proposta", fila);
        Botao("Modelo IFC (BIM)…",
            () => EscolherArquivo("Modelo IFC (*.ifc)|*.ifc", "estrutura.ifc", c => GravarIfc(c)),
            "Cada barra como peça, com a seção, o perfil, o grupo e a massa — para o Revit, o Tekla e os visualizadores", fila);

        // Every button in the row gets the same enabled state, with PodeMandarParaAFabrica
        // evaluated once per button; the output methods check it again when they run.
        foreach (UIElement item in fila.Children.OfType<Button>())
        {
            item.IsEnabled = PodeMandarParaAFabrica();
        }

        // Count is the number of marks and the sum of Quantidade the number of physical pieces, so
        // marks with quantities 2, 4 and 1 read "3 marcas, 7 peças".
        Subtitulo($"Peças — {fabricacao.Pecas.Count} marcas, {fabricacao.Pecas.Sum(p => p.Quantidade)} peças, {fabricacao.MassaDasMarcasKg:N1} kg");
        foreach (NordaVex.Structural.Fabricacao.PecaDeFabricacao p in fabricacao.Pecas)
        {
            // Lengths are kept in metres and shown in whole millimetres, so 5.2346 m prints as
            // 5235; "0.#" turns an angle of 90 into "90" and 45.27 into "45.3".
            Explicacao($"{p.Marca}  ·  {p.Descricao}  ·  {p.PerfilNome}  ·  {p.Quantidade} × {p.ComprimentoDeCorteM * 1000:0} mm "
                + $"(nó a nó {p.ComprimentoTeoricoM * 1000:0})  ·  corte {p.AnguloInicioGraus:0.#}° / {p.AnguloFimGraus:0.#}°  ·  "
                + $"{p.MassaTotalKg:N1} kg");
        }

        Subtitulo("Plano de corte");
        foreach (NordaVex.Structural.Fabricacao.PlanoDoPerfil p in fabricacao.PlanoDeCorte.Perfis)
        {
            // Retalho is a fraction formatted as a percentage with one decimal, so 0.042 shows as
            // 4.2 %.
            Explicacao($"{p.Perfil}: {NordaVex.Structural.Fabricacao.SaidasDeFabricacao.Compra(p)}  ·  comprado {p.CompradoKg:N1} kg, ao estoque {p.EstoqueKg:N1} kg, " +
                $"retalho {p.Retalho:P1}");
        }

        // Warnings are shown as non-severe alerts after both lists.
        foreach (string aviso in fabricacao.Avisos)
        {
            Alerta(aviso, grave: false);
        }
    }

    // === Pranchas de fabricação ============================================
    // As pranchas no papel: numa folha nova, em milímetros, com o carimbo com
    // a obra, o cliente e o responsável do formulário.
    internal bool GravarPdfDasPranchas(string caminho)
    {
        // A null drawing means the outputs are blocked now, and the method returns false without
        // any message of its own.
        DesenhoGerado? desenho = PranchasParaONordaVex();
        if (desenho is null)
        {
            return false;
        }
        try
        {
            // GravarPdf returns the page count, which only feeds the status line.
            int paginas = PranchasEmArquivo.GravarPdf(desenho, caminho);
            StatusText.Text = $"Pranchas gravadas em {caminho} ({paginas} páginas).";
            return true;
        }
        catch (Exception ex)
        {
            Dialogos.Erro(this, "Não deu para gravar o PDF das pranchas: " + ex.Message);
            return false;
        }
    }

    // O diálogo único das saídas da etapa Fabricação.
    private void EscolherArquivo(string filtro, string sufixo, Func<string, bool> gravar)
    {
        // Checked before the dialog so the user is never asked for a file name while the outputs
        // are blocked.
        if (!PodeMandarParaAFabrica())
        {
            return;
        }
        // The suggested name joins the job name and the suffix, so "Resumo.pdf" becomes "<obra> -
        // Resumo.pdf", and GetExtension of the suffix gives ".pdf" as the default extension.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = filtro,
            FileName = $"{NomeDaObra()} - {sufixo}",
            DefaultExt = System.IO.Path.GetExtension(sufixo),
        };
        // Cancelling the dialog writes nothing.
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        // The conditions short-circuit in order: no prompt when writing failed, and none under
        // test, so tests never block on a dialog.
        if (gravar(dlg.FileName) && !RodandoEmTeste && Dialogos.Confirmar(this, "Arquivo gravado. Abrir agora?", "RaltaVik", "Sim", "Não"))
        {
            // UseShellExecute hands the file to whatever program the system associates with its
            // extension.
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
    }

    // === Imagem 3D para a proposta =========================================
    internal static void DesenharSolido(
        ModeloLivreCalculado c, SkiaSharp.SKCanvas canvas, float largura, float altura)
    {
        // The mesh comes from the analysed bars, so the render shows the sections from the
        // calculation.
        NordaVex.Core.Geometry3.Mesh3 malha = Galpao3DSolido.MontarBarras(c.Analise.Barras);

        // A fixed orthographic camera gives every exported image the same viewing direction.
        NordaVex.Core.Geometry3.Camera3 camera = new()
        {
            Azimute = -2.2,
            Elevacao = 0.45,
            Perspectiva = false,
        };
        // The framing box starts empty and grows with each model node, so the view fits the node
        // positions rather than the mesh.
        NordaVex.Core.Geometry3.BoundingBox3 limites = NordaVex.Core.Geometry3.BoundingBox3.Vazia;
        foreach (NordaVex.Structural.Livre.NoLivre no in c.Modelo.Nos)
        {
            limites.Incluir(new NordaVex.Core.Geometry3.Point3(no.X, no.Y, no.Z));
        }
        // Enquadrar fits the camera to those bounds before anything is drawn.
        camera.Enquadrar(limites);

        // Draws in shaded mode with the solid's face and edge colours from Galpao3DSolido.
        NordaVex.App.Rendering3.SceneRenderer3.Desenhar(
            canvas, malha, camera, largura, altura,
            NordaVex.App.Rendering3.Modo3D.Sombreado, true, false, null,
            Galpao3DSolido.Cor, Galpao3DSolido.CorDaAresta, true);
    }

    private bool GravarImagem3D(string caminho, int largura, int altura)
    {
        if (!PodeMandarParaAFabrica())
        {
            return false;
        }
        try
        {
            // The bitmap and everything made from it are disposed when the method leaves, on
            // success or failure.
            using var bitmap = new SkiaSharp.SKBitmap(largura, altura, false);
            // The canvas is closed in its own block so drawing is finished before the bitmap is
            // encoded.
            using (var canvas = new SkiaSharp.SKCanvas(bitmap))
            {
                // Cleared to white first, because the drawing only covers the structure and the
                // image promises a white background.
                canvas.Clear(SkiaSharp.SKColors.White);
                // The null-forgiving operator assumes that passing PodeMandarParaAFabrica above
                // means a current calculation exists.
                DesenharSolido(CalculoEmDia!, canvas, largura, altura);
            }
            using SkiaSharp.SKData png = SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Png, 95)!;
            using var saida = System.IO.File.Create(caminho);
            png.SaveTo(saida);
            StatusText.Text = "Imagem gravada: " + caminho;
            return true;
        }
        catch (Exception ex)
        {
            // The message always goes to the status line; the error dialog is left out under test.
            StatusText.Text = "Não deu para gravar a imagem: " + ex.Message;
            if (!RodandoEmTeste)
            {
                Dialogos.Erro(this, StatusText.Text);
            }
            return false;
        }
    }

    // === Resumo para a proposta ============================================
    // O PDF curto que segue com a proposta, com a estrutura na capa.
    private bool GravarResumo(string caminho)
    {
        if (!PodeMandarParaAFabrica())
        {
            return false;
        }
        // Taken once, so the memorial and the figure callback both work from the same calculation
        // object.
        ModeloLivreCalculado c = CalculoEmDia!;
        try
        {
            // The memorial combines the calculation, the cost table from JanelaEstrutural, the job
            // name and the client, responsible and description fields.
            NordaVex.Structural.Reporting.Memorial m = NordaVex.Structural.Custos.PropostaDaEstruturaLivre.Montar(
                c, JanelaEstrutural.CarregarCustos(), NomeDaObra(), _cliente, _responsavel, _descricao);
            // The cover figure is named by key; MemorialPdf passes keys like this one to the
            // figuras callback, which hands them to DesenharFigura.
            m.FiguraDaCapa = "livre-solido";
            MemorialPdf.Gravar(
                m, caminho,
                figuras: (canvas, area, chave) => DesenharFigura(c, canvas, area, chave));
            StatusText.Text = "Resumo gravado em " + caminho;
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para gravar o resumo: " + ex.Message;
            if (!RodandoEmTeste)
            {
                Dialogos.Erro(this, StatusText.Text);
            }
            return false;
        }
    }

    // Nulo: não dá para mandar para a fábrica agora.
    private DesenhoGerado? PranchasParaONordaVex()
    {
        if (!PodeMandarParaAFabrica())
        {
            return null;
        }
        // The null-forgiving operator assumes the guard above means fabrication data exists.
        NordaVex.Structural.Fabricacao.FabricacaoDaEstruturaLivre fabricacao = FabricacaoAtual()!;
        // The title block gets the trimmed client and responsible names and today's date as
        // dd/MM/yyyy, passed through Escritorio.NoCarimbo.
        NordaVex.Core.Output.TitleBlockData carimbo = Escritorio.NoCarimbo(new NordaVex.Core.Output.TitleBlockData
        {
            Obra = NomeDaObra(),
            Cliente = _cliente.Trim(),
            Responsavel = _responsavel.Trim(),
            Data = DateTime.Now.ToString("dd/MM/yyyy"),
        });
        // Two fixed sheets plus one per 16 connections, rounded up by integer division: 0
        // connections give 2 sheets, 16 give 3, 17 give 4; the count only appears in the
        // description text.
        int folhas = 2 + (fabricacao.Ligacoes.Count + 16 - 1) / 16;
        // The drawing is described now but built later: the callback runs against the target
        // document and uses the fabrication data and title block captured at this moment.
        return new DesenhoGerado(
            $"Fabricação — {NomeDaObra()}.dwg",
            NordaVex.Core.Output.DrawingUnit.Milimetro,
            documento =>
            {
                NordaVex.Structural.Fabricacao.JogoDePranchas pranchas =
                    NordaVex.Structural.Fabricacao.DesenhosDeFabricacao.DesenharLivre(fabricacao, documento, carimbo);
                // Uma prancha por folha do bloco, com a sua página no papel.
                NordaVex.Structural.Fabricacao.DesenhosDeFabricacao.FolhasNoPapel(documento, pranchas);
                // Only the entities from the sheet set are returned; the sheet-to-paper layout has
                // already been written into the document.
                return pranchas.Entidades;
            },
            $"Pranchas de fabricação da estrutura livre: {folhas} folhas lado a lado no modelo, em milímetros, " +
                $"{fabricacao.Pecas.Count} marcas. " +
                "Cada folha tem a sua prancha no Navegador (FAB-01…): aberta ela, IMPRIMIR e PDF saem no papel dela, na escala do carimbo.");
    }

    // Abre o desenho das pranchas no NordaVex: na janela já carregada, ou
    // pendente para a que o módulo Projeto abrir.
    private bool AbrirPranchasNoNordaVex()
    {
        DesenhoGerado? desenho = PranchasParaONordaVex();
        if (desenho is null)
        {
            return false;
        }
        // Looks for an application window of type MainWindow that has already loaded.
        MainWindow? janela = System.Windows.Application.Current.Windows
            .OfType<MainWindow>()
            .FirstOrDefault(w => w.IsLoaded);
        if (janela is null)
        {
            // The pending drawing is stored before the module opens, so the window that opens can
            // find it.
            PonteComOCad.DesenhoPendente = desenho;
            App.AbrirModulo(Dialogs.ModuloDoPrograma.Projeto);
        }
        else
        {
            // With a loaded window the module is brought up first and the drawing is handed to
            // that window directly.
            App.AbrirModulo(Dialogs.ModuloDoPrograma.Projeto);
            janela.AbrirDesenhoGerado(desenho);
        }
        // The same status is shown whichever branch ran.
        StatusText.Text = "As pranchas de fabricação foram abertas num desenho novo do NordaVex.";
        return true;
    }

    private void EscolherPastaDaFabrica()
    {
        if (!PodeMandarParaAFabrica())
        {
            return;
        }
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pasta para os arquivos da fábrica (NC1 e planilhas)",
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        // Same pattern as EscolherArquivo: the prompt to open the folder comes only after a
        // successful write and never under test.
        if (GravarArquivosDaFabrica(dlg.FolderName) && !RodandoEmTeste && Dialogos.Confirmar(this, "Arquivos gravados. Abrir a pasta?", "RaltaVik", "Sim", "Não"))
        {
            Process.Start(new ProcessStartInfo(dlg.FolderName) { UseShellExecute = true });
        }
    }

    // A pasta: o NC1 de cada marca (e só das marcas desta estrutura — arquivo
    // que ficou de um pedido anterior na pasta confunde a máquina) e as duas
    // planilhas.
    private bool GravarArquivosDaFabrica(string pasta)
    {
        if (!PodeMandarParaAFabrica())
        {
            return false;
        }
        NordaVex.Structural.Fabricacao.FabricacaoDaEstruturaLivre fabricacao = FabricacaoAtual()!;
        try
        {
            // NC1 files go in a subfolder; CreateDirectory does nothing when it already exists.
            string nc1 = System.IO.Path.Combine(pasta, "NC1");
            System.IO.Directory.CreateDirectory(nc1);
            // The old files are listed before any new file is written, so only leftovers from
            // before are counted and deleted.
            var antigos = System.IO.Directory.GetFiles(nc1, "*.nc1").ToList();
            // Under test the prompt is skipped and the old files are deleted without asking;
            // declining returns false before anything is deleted or written.
            if (antigos.Count > 0 && !RodandoEmTeste &&
                !Dialogos.Confirmar(this,
                    $"A pasta NC1 já tem {antigos.Count} arquivo(s) de outra exportação. Substituí-los pelos desta estrutura? " +
                    "Os antigos são apagados, para nenhuma peça velha ir para a máquina.", "RaltaVik", "Sim", "Não", true))
            {
                return false;
            }
            // An exception after this point leaves whatever was already deleted or written in
            // place.
            foreach (string antigo in antigos)
            {
                System.IO.File.Delete(antigo);
            }
            foreach (NordaVex.Structural.Fabricacao.PecaDeFabricacao peca in fabricacao.Pecas)
            {
                // One ASCII file per mark, named by Dstv.NomeDoArquivo, with the job name and the
                // fixed "FAB-01" and "1" values passed to the generator.
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(nc1, NordaVex.Structural.Fabricacao.Dstv.NomeDoArquivo(peca)),
                    NordaVex.Structural.Fabricacao.Dstv.Nc1(peca, NomeDaObra(), "FAB-01", "1"),
                    System.Text.Encoding.ASCII);
            }

            // UTF8Encoding(true) writes a byte-order mark at the start of each CSV.
            var utf8 = new System.Text.UTF8Encoding(true);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(pasta, "Peças.csv"),
                NordaVex.Structural.Fabricacao.SaidasDeFabricacao.PecasCsv(fabricacao.Pecas), utf8);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(pasta, "Plano de corte.csv"),
                NordaVex.Structural.Fabricacao.SaidasDeFabricacao.PlanoDeCorteCsv(fabricacao.PlanoDeCorte, fabricacao.Opcoes), utf8);

            // For example, 5 marks replacing 3 old files read "5 arquivos NC1 e 2 planilhas
            // gravados em … (3 NC1 antigos substituídos)."
            StatusText.Text = $"{fabricacao.Pecas.Count} arquivos NC1 e 2 planilhas gravados em {pasta}"
                + (antigos.Count > 0 ? $" ({antigos.Count} NC1 antigos substituídos)." : ".");
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para gravar os arquivos da fábrica: " + ex.Message;
            if (!RodandoEmTeste)
            {
                Dialogos.Erro(this, StatusText.Text);
            }
            return false;
        }
    }

    /// <summary>Fixação em concreto que segura o N do retorno de um pilar seu.</summary>
    private void MontarFixacaoEmConcreto(ModeloLivre m, List<int> nos)
    {
        // Comum reduces the per-node flags to one bool?; the section starts open only when that is
        // true, and the checkbox receives the same value.
        bool? fixado = Comum(nos.Select(v => m.Nos[v].Fixacao is not null));
        Recolhivel("Fixação em concreto existente", fixado == true, () =>
        {
            Explicacao("Por chumbador químico ou mecânico, num concreto que já existe (viga, laje, parede ou bloco): "
                + "a fixação segura a tração que volta do pilar. Marque — ou desmarque — nó a nó; o desenho mostra o que ficou marcado.");
            // Marking keeps a node's existing fixation or gives it a new default one; unmarking
            // sets it to null; both go through the editor for every selected node.
            Marcar("Fixado em concreto existente", fixado, v =>
                _editor.Aplicar(EditorLivre.AlterarNos(_editor.Modelo, nos, n => n with { Fixacao = v ? n.Fixacao ?? new FixacaoEmConcreto() : null })));
            // The face choice appears only when fixado is true and shows the first node's face; a
            // pick is written to all selected nodes, creating a default fixation where one is
            // missing.
            if (fixado == true && m.Nos[nos[0]].Fixacao is { } f)
                Escolha("Face do concreto", Enum.GetValues<FaceDoConcreto>(), f.Face, NomeDaFace,
                    face => _editor.Aplicar(EditorLivre.AlterarNos(_editor.Modelo, nos, n => n with { Fixacao = (n.Fixacao ?? new FixacaoEmConcreto()) with { Face = face } })));
        });
    }

    // Texto curto de cada face do concreto.
    private static string NomeDaFace(FaceDoConcreto f) => f switch
    {
        FaceDoConcreto.PelaBarra => "Pela barra que chega",
        FaceDoConcreto.XPositivo => "Parede voltada para +X",
        FaceDoConcreto.XNegativo => "Parede voltada para −X",
        FaceDoConcreto.YPositivo => "Parede voltada para +Y",
        FaceDoConcreto.YNegativo => "Parede voltada para −Y",
        FaceDoConcreto.ZPositivo => "Em cima de laje ou bloco",
        _ => "Embaixo de laje",
    };

    // === Campos da entrada =================================================
    // O CamposDoFormulario monta as linhas do formulário no Destino.
    private Formularios.CamposDoFormulario Campos =>
        _campos ??= new Formularios.CamposDoFormulario(() => Destino);

    // Uma cópia só na camada compartilhada.
    private static string Fmt(double v) => Formularios.CamposDoFormulario.Fmt(v);

    /// <summary>
    /// Exposed as internal static so the same number parsing can be used outside this window.
    /// </summary>
    internal static bool LerNumero(string? texto, out double valor) =>
        Formularios.CamposDoFormulario.LerNumero(texto, out valor);

    private void Titulo(string texto, Panel? onde = null) => Campos.Titulo(texto, onde);

    private void Subtitulo(string texto) => Campos.Subtitulo(texto);

    private TextBlock Explicacao(string texto, Panel? onde = null) => Campos.Explicacao(texto, onde);

    private TextBlock Alerta(string texto, bool grave = true, Panel? onde = null) =>
        Campos.Alerta(texto, grave, onde);

    /// <summary>
    /// Adapts the Action into a function that always returns null, the callback shape
    /// CamposDoFormulario.Numero takes.
    /// </summary>
    private TextBox Numero(string rotulo, double? valor, Action<double?> aplicar,
        string dica = "", Panel? onde = null, double largura = 110, bool aceitaVazio = false,
        double? padrao = null) => Campos.Numero(rotulo, valor,
            n => { aplicar(n); return null; }, dica, onde, largura, aceitaVazio, padrao);

    /// <summary>
    /// Always passes true as the final argument to the shared Escolha.
    /// </summary>
    private ComboBox Escolha<T>(string rotulo, IReadOnlyList<T> opcoes, object? atual,
        Func<T, string> nome, Action<T> aplicar, string dica = "", double largura = 220, Panel? onde = null)
        => Campos.Escolha(rotulo, opcoes, atual, nome, aplicar, dica, largura, onde, true);

    private CheckBox Marcar(string rotulo, bool? valor, Action<bool> aplicar, string dica = "", Panel? onde = null)
        => Campos.Marcar(rotulo, valor, aplicar, dica, onde);

    private TextBox Texto(string rotulo, string valor, Action<string> aplicar, Panel? onde = null, double largura = 280)
        => Campos.Texto(rotulo, valor, aplicar, onde, largura);

    private StackPanel Linha(string rotulo, FrameworkElement campo, string dica = "", Panel? onde = null)
        => Campos.Linha(rotulo, campo, dica, onde);

    private Button Botao(string rotulo, Action acao, string dica = "", Panel? onde = null)
        => Campos.Botao(rotulo, acao, dica, onde);

    // Uma fila de botões lado a lado no destino atual.
    private WrapPanel Fila()
    {
        // Added to the current Destino, so a row made inside Recolhivel lands in that section's
        // body.
        var fila = new WrapPanel();
        Destino.Children.Add(fila);
        return fila;
    }

    // Recolhido na entrada em camadas: o trecho em edição fica aberto e os
    // outros recolhem, com o cabeçalho (que diz o que tem dentro) para reabrir.
    /// <summary>Painel onde os rótulos, campos, botões e desenhos entram.</summary>
    private Panel Destino => _destino ?? Formulario;

    /// <summary>
    /// The body is filled even when it starts collapsed, so opening it later needs no rebuild.
    /// </summary>
    private void Recolhivel(string titulo, bool abertoPorPadrao, Action montar, string? chave = null)
    {
        // Chave estável (reabrir o formulário recria os cabeçalhos, então o
        // estado em objeto não sobrevivia ao Atualizar). Sem chave, vale o título.
        chave ??= titulo;
        // On the first build the default applies; once the header has been clicked, the stored
        // value wins over abertoPorPadrao on every rebuild.
        bool aberto = _trechosAbertos.GetValueOrDefault(chave, abertoPorPadrao);

        var cabecalho = new TextBlock
        {
            Text = (aberto ? "▾  " : "▸  ") + titulo,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 4),
            Cursor = Cursors.Hand,
            ToolTip = "Clique para abrir ou fechar",
        };
        // A resource reference follows later changes to TextoDestaque, where CampoPequeno's
        // FindResource reads the brush once.
        cabecalho.SetResourceReference(TextBlock.ForegroundProperty, "TextoDestaque");

        var corpo = new StackPanel
        {
            Margin = new Thickness(14, 0, 0, 0),
            Visibility = aberto ? Visibility.Visible : Visibility.Collapsed,
        };
        // The click toggles from the body's current visibility, stores the result under the key
        // and updates the arrow.
        cabecalho.MouseLeftButtonUp += (_, _) =>
        {
            bool abertoAgora = corpo.Visibility != Visibility.Visible;
            _trechosAbertos[chave] = abertoAgora;
            corpo.Visibility = abertoAgora ? Visibility.Visible : Visibility.Collapsed;
            cabecalho.Text = (abertoAgora ? "▾  " : "▸  ") + titulo;
        };

        // Header and body go into the outer destination before Destino is redirected.
        Destino.Children.Add(cabecalho);
        Destino.Children.Add(corpo);
        // The previous destination is saved and restored in finally, so nested sections unwind
        // like a stack and an exception in montar does not leave later fields inside this body; a
        // null previous value restores Formulario.
        Panel? anterior = _destino;
        _destino = corpo;
        try { montar(); }
        finally { _destino = anterior; }
    }

    // Para o teste: abre (ou fecha) o trecho pela chave.
    internal void AbrirTrechoDeTeste(string titulo, bool aberto = true) =>
        _trechosAbertos[titulo] = aberto;

    // Números pequenos em linha (coordenada de nó na geometria).
    private TextBox CampoPequeno(string rotulo, double valor, Panel onde, double largura = 70)
    {
        // Label stacked above a narrow text box, added straight to the given panel rather than to
        // Destino.
        var painel = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
        painel.Children.Add(new TextBlock { Text = rotulo, Foreground = (Brush)FindResource("TextoNormal") });
        var tb = new TextBox { Text = Fmt(valor), Width = largura };
        painel.Children.Add(tb);
        onde.Children.Add(painel);
        return tb;
    }

    /// <summary>
    /// Text that does not parse yields padrao, which is 0 unless given.
    /// </summary>
    private static double Ler(TextBox caixa, double padrao = 0) =>
        LerNumero(caixa.Text, out double valor) ? valor : padrao;

    // === DXF/DWG em mãos =====================================================
    internal NordaVex.Structural.Livre.ImportacaoFeita? ImportacaoDeTeste => _importacao;

    /// <summary>
    /// Test hook that runs the same reading path as the file dialog, without the dialog.
    /// </summary>
    internal void LerDesenhoDeTeste(string caminho) => LerDesenho(caminho);

    // Troca uma opção do eixo e refaz a conta e o desenho (teste e o que o
    // formulário vier a ler depois da chamada).
    internal void OpcoesDaImportacaoDeTeste(Func<OpcoesDaImportacao, OpcoesDaImportacao> mudar)
    {
        // The caller returns a changed copy of the options; the import is then recomputed with it.
        _opcoesDaImportacao = mudar(_opcoesDaImportacao);
        RefazerImportacao();
    }

    /// <summary>
    /// Test hook that applies the current import and returns AplicarImportacao's result.
    /// </summary>
    internal bool AplicarImportacaoDeTeste() => AplicarImportacao();

    /// <summary>
    /// Setter-only test hook; each assignment recomputes the import.
    /// </summary>
    internal bool InserirNaEstruturaDeTeste
    {
        set
        {
            _inserirNaEstrutura = value;
            RefazerImportacao();
        }
    }

    // Os traços do CAD entram como o "importar do desenho"; antes da janela
    // carregar, ficam guardados para o primeiro mostrar.
    internal void ReceberTracos(PonteComOCad.TracosDoCad tracos)
    {
        // Before load the traces are only stored, and a second call before load replaces the
        // first.
        if (!IsLoaded)
        {
            _tracosAReceber = tracos;
            return;
        }
        // Loaded with the origin from the handoff and an empty warning text, unlike LerDesenho,
        // which passes its joined warnings.
        CarregarTracos(tracos.Tracos, tracos.MetrosPorUnidade, tracos.Origem, "");
        // The list selection and the shown step both move to the import step.
        _lista.Selecionar(EtapaLivre.Importar);
        MostrarEtapa(EtapaLivre.Importar);
    }

    // Nomes de leitura: o técnico escolhe no plano a olho, e "planta (x e y)" é
    // mais amigo que "PlanoXY".
    private static string NomeDoPlano(NordaVex.Structural.Livre.PlanoDoDesenho p) => p switch
    {
        NordaVex.Structural.Livre.PlanoDoDesenho.Frente => "frente (x e altura)",
        NordaVex.Structural.Livre.PlanoDoDesenho.Lateral => "lateral (y e altura)",
        NordaVex.Structural.Livre.PlanoDoDesenho.Planta => "planta (x e y, tudo na cota zero)",
        _ => "3D (as coordenadas como estão)",
    };

    private void EscolherDesenho()
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Desenho (*.dwg;*.dxf)|*.dwg;*.dxf",
            Title = "Trazer barras de um desenho",
        };
        // Cancelling leaves the current import untouched.
        if (dialogo.ShowDialog(this) != true)
        {
            return;
        }
        LerDesenho(dialogo.FileName);
    }

    private void LerDesenho(string caminho)
    {
        NordaVex.Io.LeituraDeBarras leitura;
        try
        {
            // Any reading error is reported and stops here, so nothing from a broken file is
            // loaded.
            leitura = NordaVex.Io.LeitorDeBarras.Ler(caminho);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para ler o desenho: " + ex.Message;
            if (!RodandoEmTeste)
            {
                Dialogos.Erro(this, "Não deu para ler o desenho:\n" + ex.Message);
            }
            return;
        }

        // Each read segment becomes a TracoDeBarra with its layer and both endpoints, still in
        // drawing units; the scale travels separately as MetrosPorUnidade.
        var tracos = leitura.Tracos.Select(t => new TracoDeBarra(
            t.Camada, new NordaVex.Structural.Model.Vetor3(t.X1, t.Y1, t.Z1), new NordaVex.Structural.Model.Vetor3(t.X2, t.Y2, t.Z2))).ToList();
        // Each ignored entry prints as count then key, so a value of 3 under key "ARC" reads "3
        // ARC(s)".
        var avisos = leitura.Ignorados.Select(x => $"{x.Value} {x.Key}(s)").ToList();
        if (leitura.TrechosCurvos > 0)
        {
            // Curved polyline stretches are counted and reported because they were turned into
            // straight segments.
            avisos.Add($"{leitura.TrechosCurvos} trecho(s) curvo(s) de polilinha viraram reta");
        }

        // Only the file name, not the full path, is kept as the origin, and the warnings are
        // joined with commas.
        CarregarTracos(tracos, leitura.MetrosPorUnidade, System.IO.Path.GetFileName(caminho), string.Join(", ", avisos));
    }
}
