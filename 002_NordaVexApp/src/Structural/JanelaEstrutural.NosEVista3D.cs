/*
 * Builds the left-hand panels of the truss editor (selected node, node table, truss library) and
 * the 3D "space" tab, and keeps the spatial model, solid view and check result that the 3D preview
 * draws from. Node edits are sent to EditorDeTesoura through MoverNoPara, AlternarTerca and Unir,
 * directly or via RodarEdicao and Adiar, and errors it returns go to the status bar. All spatial
 * state is matched to the current plane calculation by reference: a result or preview model whose
 * Plano is not the same object as _calculado is ignored. EsquecerEspaco and AplicarOpcoesDoEspaco
 * clear that state, and AdotarEspacial accepts a finished check only while its plane calculation
 * is still current. Several internal members exist only so automated tests can drive the window
 * without clicks.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NordaVex.App.Dialogs;
using NordaVex.App.Structural.Formularios;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry3;
using NordaVex.Structural.Building;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Reporting;
using SkiaSharp;
using Point2 = NordaVex.Core.Geometry.Point2;

namespace NordaVex.App.Structural;

/// <summary>
/// A janela de cálculo de um galpão em pórticos. O lado esquerdo é o editor passo
/// a passo (fase por fase, com o que já está feito em "Concluídos" e os botões de
/// voltar em cada uma); o direito é a prévia do modelo, em que basta clicar numa
/// barra para ver a sua verificação.
/// </summary>
public partial class JanelaEstrutural : Window
{
    /// <summary>O nome de uma espécie de barra como aparece no memorial e na prévia.</summary>
    internal static string NomeDaEspecie(EspecieDeBarra e) => e switch
    {
        EspecieDeBarra.BanzoSuperior => "Banzo superior",
        EspecieDeBarra.BanzoInferior => "Banzo inferior",
        EspecieDeBarra.Montante => "Montante",
        EspecieDeBarra.Diagonal => "Diagonal",
        EspecieDeBarra.Viga => "Viga",
        _ => e.ToString(),
    };

    // ---- O editor da tesoura -----------------------------------------------

    /// <summary>O painel do nó escolhido no editor da tesoura: onde ele está, se
    /// leva terça e, quando dá, unir as duas barras que chegam nele.</summary>
    private void MontarNoEscolhido(EditorDeTesoura editor)
    {
        // The position is captured once when the panel is built; the field handlers compare typed
        // values against this snapshot, not against the node's live position.
        TrussGeometry g = editor.Geometria;
        int no = editor.NoSelecionado;
        Point2 p = g.Nos[no];
        Subtitulo($"Nó {no + 1}");

        // A support gets only its explanation: no coordinate fields, no purlin toggle and no merge
        // button.
        if (g.Apoios.Contains(no))
        {
            Explicacao($"Apoio: o nó que senta no topo do pilar, em x = {p.X:0.###} m. Ele não se move — o vão é a " +
                $"largura do galpão.");
            return;
        }

        // Espelho gives the mirrored node's index; -1 stands for symmetry off, and a node on the
        // axis can map to itself, so the note appears only for a different node.
        int par = editor.Simetria ? TrussEditor.Espelho(g, no) : -1;
        if (par >= 0 && par != no)
        {
            Explicacao($"Com a simetria ligada, o nó {par + 1} acompanha este no espelho.");
        }

        // Onde o nó está. Enter confirma.
        WrapPanel linha = new();
        TextBox cx = CampoDeNo("x, m", p.X, linha);
        TextBox cy = CampoDeNo("y, m", p.Y, linha);
        // Commits x when the field loses focus; unparsable text or a change under 1e-9 (for
        // example "2.5" retyped over 2.5) does nothing, and y is read from g.Nos at commit time
        // rather than from the snapshot.
        cx.LostFocus += (_, _) =>
        {
            if (!LerNumero(cx.Text, out double novoX) || Math.Abs(novoX - p.X) < 1e-9)
            {
                return;
            }
            // MoverNoPara returns null when the move is accepted and a message otherwise; only a
            // message changes the status bar.
            string? erro = editor.MoverNoPara(no, new Point2(novoX, g.Nos[no].Y));
            if (erro is not null) StatusText.Text = erro;
        };
        cy.LostFocus += (_, _) =>
        {
            if (!LerNumero(cy.Text, out double novoY) || Math.Abs(novoY - p.Y) < 1e-9)
            {
                return;
            }
            // Same rule as for x: the unchanged x is read from g.Nos when the move is committed.
            string? erro = editor.MoverNoPara(no, new Point2(g.Nos[no].X, novoY));
            if (erro is not null) StatusText.Text = erro;
        };
        // Enter in x only moves focus to y, and that LostFocus is what commits x. Enter in y moves
        // focus to the drawing through FocarNoDesenho rather than cycling back to x.
        cx.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) cy.Focus(); };
        cy.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) FocarNoDesenho(linha); };
        Formulario.Children.Add(linha);

        CheckBox terca = new()
        {
            Content = "Terça neste nó",
            IsChecked = g.Tercas.Contains(no),
            Margin = new Thickness(0, 4, 0, 4),
            ToolTip = "A telha apoia na terça, e a terça apoia no nó: é onde a carga da cobertura chega.",
        };
        // The toggle runs through RodarEdicao, the same path the merge button uses for editor
        // changes.
        terca.Click += (_, _) => RodarEdicao(() => editor.AlternarTerca(no));
        Formulario.Children.Add(terca);
        // Counts every bar with either end at this node; the same count decides below whether
        // merging is offered.
        Explicacao($"{g.Barras.Count(b => b.A == no || b.B == no)} barra(s) chegam neste nó.");

        // Dois nós seguidos em linha, no mesmo grupo, podem ser unidos.
        if (g.Barras.Count(b => b.A == no || b.B == no) == 2 && !g.Apoios.Contains(no))
        {
            WrapPanel botoes = new();
            Botao("Unir as duas barras (tirar o nó)", () => RodarEdicao(() => editor.Unir(no)),
                "Só quando as duas estão em linha e no mesmo grupo", botoes);
            Formulario.Children.Add(botoes);
        }
    }

    /// <summary>
    /// Adds a labelled text box to the given panel, showing the value with up to three decimals in
    /// the Pt culture, and returns the box so the caller can attach its handlers.
    /// </summary>
    private TextBox CampoDeNo(string rotulo, double valor, Panel onde)
    {
        StackPanel caixa = new() { Margin = new Thickness(0, 0, 12, 6) };
        caixa.Children.Add(new TextBlock { Text = rotulo, Foreground = (System.Windows.Media.Brush)FindResource("TextoNormal") });
        TextBox campo = new() { Text = valor.ToString("0.###", Pt), Width = 90 };
        caixa.Children.Add(campo);
        onde.Children.Add(caixa);
        return campo;
    }

    /// <summary>
    /// A biblioteca de tesouras: escolher entre as guardadas, guardar a que está na
    /// tela, e tirar uma da lista. A escolhida é esticada ao vão do galpão.
    /// </summary>
    private void MontarBibliotecaDeTesouras(EditorDeTesoura editor)
    {
        Subtitulo("Biblioteca de tesouras");
        Explicacao("Guarde a tesoura para usá-la em outro galpão. Ao abrir num vão diferente, ela é esticada até o vão novo (o beiral não estica).");

        WrapPanel acoes = new();
        Botao("Guardar esta tesoura…", () => GuardarNaBiblioteca(editor), "", acoes);
        Formulario.Children.Add(acoes);

        // The library is read again each time this panel is built, so additions and removals show
        // after MostrarEtapa rebuilds the step; with nothing stored only the save button appears.
        List<BibliotecaDeTesouras.TesouraGuardada> guardadas = BibliotecaDeTesouras.Ler();
        if (guardadas.Count == 0)
        {
            return;
        }

        ComboBox lista = new() { Width = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (BibliotecaDeTesouras.TesouraGuardada t in guardadas)
        {
            // Each item carries the stored truss in Tag, and both buttons below recover it from
            // the current selection instead of from an index.
            lista.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = t.Nome, Tag = t });
        }
        lista.SelectedIndex = 0;
        Linha("Tesouras guardadas", lista);

        WrapPanel escolha = new();
        Botao("Usar a escolhida", () =>
        {
            // Does nothing when no item is selected or the tag is not a stored truss.
            if (lista.SelectedItem is not System.Windows.Controls.ComboBoxItem item
                || item.Tag is not BibliotecaDeTesouras.TesouraGuardada t)
            {
                return;
            }
            UsarDaBiblioteca(editor, t.Geometria);
            StatusText.Text = "Tesoura \"" + t.Nome + "\" aberta da biblioteca.";
        }, "", escolha);
        Botao("Tirar da biblioteca", () =>
        {
            if (lista.SelectedItem is not System.Windows.Controls.ComboBoxItem item
                || item.Tag is not BibliotecaDeTesouras.TesouraGuardada t)
            {
                return;
            }
            // The confirmation dialog is skipped when RodandoEmTeste is set, so tests can remove
            // entries without a modal window.
            if (!RodandoEmTeste && !Dialogos.Confirmar(this, "Tirar \"" + t.Nome + "\" da biblioteca?", "RaltaVik"))
            {
                return;
            }
            BibliotecaDeTesouras.Remover(t.Nome);
            // Rebuilding the truss-editing step refreshes the combo box so the removed entry
            // disappears.
            MostrarEtapa(EtapaDoCalculo.EditarTesoura);
        }, "", escolha);
        Formulario.Children.Add(escolha);
    }

    private void GuardarNaBiblioteca(EditorDeTesoura editor)
    {
        // The suggested name is the work name when one is set, otherwise "Tesoura"; cancelling or
        // entering only whitespace saves nothing.
        string? nome = PromptDialog.PerguntarTexto(this, "Guardar tesoura",
            "Nome da tesoura na biblioteca:", string.IsNullOrWhiteSpace(_obra) ? "Tesoura" : _obra!);
        if (string.IsNullOrWhiteSpace(nome))
        {
            return;
        }
        // Guardar reports success as a bool; the message echoes the trimmed name.
        StatusText.Text = BibliotecaDeTesouras.Guardar(nome, editor.Geometria)
            ? "Tesoura \"" + nome.Trim() + "\" guardada na biblioteca."
            : "Não deu para gravar a biblioteca de tesouras.";
        MostrarEtapa(EtapaDoCalculo.EditarTesoura);
    }

    /// <summary>
    /// A tesoura da biblioteca é esticada ao vão deste galpão e entra no editor,
    /// substituindo o que havia.
    /// </summary>
    private void UsarDaBiblioteca(EditorDeTesoura editor, TrussGeometry guardada)
    {
        // The stored geometry is stretched to this building's width (_projeto.LarguraM) before it
        // replaces the editor's contents.
        editor.Substituir(guardada.Esticar(_projeto.LarguraM));
    }

    /// <summary>O de dentro do gesto da biblioteca, para o teste automatizado —
    /// o clique na escolha não tem alvo numa janela sem interface.</summary>
    internal void UsarDaBibliotecaDeTeste(TrussGeometry g)
    {
        // When GarantirEditor yields no editor the call is silently ignored.
        if (GarantirEditor() is { } ed)
        {
            UsarDaBiblioteca(ed, g);
        }
    }

    /// <summary>
    /// Os nós da tesoura em tabela: número, x, y e o papel do nó (apoio ou terça).
    /// Editar uma célula de x ou de y desloca o nó.
    /// </summary>
    private void MontarTabelaDeNos(EditorDeTesoura editor)
    {
        Subtitulo("Nós");
        TrussGeometry g = editor.Geometria;

        // Rows cannot be added or deleted here; the grid only edits coordinates of existing nodes.
        DataGrid grade = new()
        {
            AutoGenerateColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            MaxHeight = 300,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
        };
        grade.Columns.Add(new DataGridTextColumn { Header = "Nó", Binding = new System.Windows.Data.Binding("Numero"), IsReadOnly = true, Width = 44 });
        grade.Columns.Add(new DataGridTextColumn { Header = "x (m)", Binding = new System.Windows.Data.Binding("X"), Width = 80 });
        grade.Columns.Add(new DataGridTextColumn { Header = "y (m)", Binding = new System.Windows.Data.Binding("Y"), Width = 80 });
        grade.Columns.Add(new DataGridTextColumn { Header = "", Binding = new System.Windows.Data.Binding("Papel"), IsReadOnly = true, Width = 110 });

        // Indice keeps the zero-based node index used by the editor, while Numero is the one-based
        // label shown to the user; a node that is both support and purlin is labelled "apoio".
        List<LinhaDeNo> linhas = g.Nos.Select((p, i) => new LinhaDeNo
        {
            Indice = i,
            Numero = i + 1,
            X = p.X.ToString("0.###", Pt),
            Y = p.Y.ToString("0.###", Pt),
            Papel = g.Apoios.Contains(i) ? "apoio" : g.Tercas.Contains(i) ? "terça" : "",
        }).ToList();
        grade.ItemsSource = linhas;

        grade.CellEditEnding += (_, e) =>
        {
            // Only committed edits made in a text box with a parsable number are applied; a
            // cancelled edit or bad text leaves the node where it was.
            if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not LinhaDeNo l
                || e.EditingElement is not TextBox caixa
                || !LerNumero(caixa.Text, out double novo))
            {
                return;
            }
            Point2 atual = editor.Geometria.Nos[l.Indice];
            // The edited coordinate is chosen by the column header text, so the header "x (m)"
            // must stay identical to the string here, or x edits would move y.
            Point2 destino = (string?)e.Column.Header == "x (m)"
                ? new Point2(novo, atual.Y) : new Point2(atual.X, novo);
            // An edit that moves the node by less than 1e-9 is dropped, so confirming an unchanged
            // cell does nothing.
            if (destino.DistanceTo(atual) < 1e-9)
            {
                return;
            }
            // The index and target are copied into locals and the move is handed to Adiar instead
            // of being run inside the grid's CellEditEnding handler.
            int idn = l.Indice;
            Adiar(() =>
            {
                string? erro = editor.MoverNoPara(idn, destino);
                if (erro is not null) StatusText.Text = erro;
            });
        };

        grade.SelectionChanged += (_, _) =>
        {
            // Selecting a row selects the same node in the editor; the call is skipped when the
            // editor already has that node selected.
            if (grade.SelectedItem is LinhaDeNo l && l.Indice != editor.NoSelecionado)
            {
                editor.SelecionarNo(l.Indice);
            }
        };

        Formulario.Children.Add(grade);
    }

    // ---- A vista 3D interativa ---------------------------------------------

    /// <summary>A vista sólida do modelo, guardada enquanto o modelo e a escolha
    /// da telha não mudam.</summary>
    private Galpao3DSolido.Vista VistaSolida(GalpaoEspacial.ModeloEspacial m)
    {
        // The cached solid view is reused only for the very same model object and the same
        // roof-sheet flag; toggling the sheet, or a newly built model, makes the next call build
        // and store a new view.
        if (_malha3D is { } guardada && ReferenceEquals(guardada.Item1, m) && guardada.Item2 == _telha3D)
        {
            return guardada.Item3;
        }
        Galpao3DSolido.Vista vista = Galpao3DSolido.MontarVista(m, _telha3D, null);
        _malha3D = (m, _telha3D, vista);
        return vista;
    }

    private void SalvarImagem3D()
    {
        // Without a spatial model there is nothing to draw, so the command returns before any
        // dialog opens.
        GalpaoEspacial.ModeloEspacial? modelo = ModeloEspacialNaTela();
        if (modelo is null)
        {
            return;
        }
        SaveFileDialog dialogo = new()
        {
            Filter = "Imagem PNG (*.png)|*.png",
            DefaultExt = ".png",
            FileName = string.IsNullOrWhiteSpace(_obra) ? "galpao-3d.png" : _obra + " - 3D.png",
        };
        if (dialogo.ShowDialog(this) != true)
        {
            return;
        }
        // The proposal image is rendered at 2400 × 1500 pixels, independent of the on-screen size.
        GravarImagem3D(modelo, dialogo.FileName, 2400, 1500);
        StatusText.Text = "Imagem gravada: " + dialogo.FileName;
    }

    internal bool GravarImagem3DDeTeste(string caminho, bool telha, int largura = 1600, int altura = 1000)
    {
        GalpaoEspacial.ModeloEspacial? modelo = ModeloEspacialNaTela();
        if (modelo is null)
        {
            return false;
        }
        // Sets the roof-sheet flag and frames the camera on the model before rendering, as the
        // on-screen view would.
        _telha3D = telha;
        _renderer3D.EnquadrarSeNovo(modelo);
        GravarImagem3D(modelo, caminho, largura, altura);
        return File.Exists(caminho);
    }

    /// <summary>Grava a vista sólida de agora como PNG, com fundo branco.</summary>
    internal void GravarImagem3D(GalpaoEspacial.ModeloEspacial m, string caminho, int largura, int altura)
    {
        using SKBitmap bitmap = new(largura, altura, false);
        using SKCanvas canvas = new(bitmap);
        // The canvas is cleared to white first so the PNG has an opaque background.
        canvas.Clear(SKColors.White);
        Galpao3DSolido.Desenhar(canvas, m, VistaSolida(m), _renderer3D.Camera, largura, altura, true);
        using SKImage imagem = SKImage.FromBitmap(bitmap);
        using SKData dados = imagem.Encode(SKEncodedImageFormat.Png, 95);
        using FileStream arquivo = File.Create(caminho);
        dados.SaveTo(arquivo);
    }

    internal GalpaoEspacialCalculado? EspacialDeTeste => _espacial;

    internal int? Barra3DEscolhidaDeTeste => _barra3DEscolhida;

    internal void MudarOpcoesDoEspacoDeTeste(OpcoesDoGalpaoEspacial o)
    {
        AplicarOpcoesDoEspaco(o);
    }

    internal bool ConferirNoEspacoDeTeste()
    {
        if (_calculado is null)
        {
            return false;
        }
        // Runs the spatial check synchronously and passes the result through AdotarEspacial, the
        // same place a background check delivers its result.
        GalpaoEspacialCalculado e = CalculoEspacial.Calcular(_calculado, _opcoesDoEspaco, default);
        AdotarEspacial(_calculado, e);
        return true;
    }

    internal void ClicarNo3DDeTeste(float x, float y, float largura = 900f, float altura = 600f)
    {
        EscolherBarra3DEm(new SKRect(0, 0, largura, altura), x, y);
    }

    /// <summary>O meio de uma barra na tela, para o teste clicar nela.</summary>
    internal SKPoint? PontoDaBarra3DDeTeste(int idDaBarra, float largura = 900f, float altura = 600f)
    {
        GalpaoEspacial.ModeloEspacial? modelo = ModeloEspacialNaTela();
        // Finds the bar by its Id; either a missing model or an unknown Id yields null.
        NordaVex.Structural.Model.Barra3D? barra = modelo?.Modelo.Barras.FirstOrDefault(x => x.Id == idDaBarra);
        if (modelo is null || barra is null)
        {
            return null;
        }
        _renderer3D.EnquadrarSeNovo(modelo);
        Camera3.Projecao projecao = _renderer3D.Camera.Preparar(largura, altura);
        PontoNaTela inicio = projecao.Projetar(new Point3(barra.Inicio.X, barra.Inicio.Y, barra.Inicio.Z));
        PontoNaTela fim = projecao.Projetar(new Point3(barra.Fim.X, barra.Fim.Y, barra.Fim.Z));
        // Returns the midpoint of the two projected endpoints in screen pixels, for the size
        // passed in.
        return new SKPoint((float)(inicio.X + fim.X) / 2f, (float)(inicio.Y + fim.Y) / 2f);
    }

    internal SKBitmap DesenharEspacoDeTeste(int largura = 900, int altura = 600)
    {
        SKBitmap bitmap = new(largura, altura, false);
        using (SKCanvas canvas = new(bitmap))
        {
            DesenharEspaco(canvas, new SKRect(0, 0, largura, altura));
        }
        return bitmap;
    }

    /// <summary>O resultado da conferência no espaço, quando é deste cálculo e
    /// nada mudou depois; senão, nulo.</summary>
    private GalpaoEspacialCalculado? EspacialAtual()
    {
        GalpaoEspacialCalculado? e = _espacial;
        // A result counts as current only if it exists, a plane calculation exists, the result was
        // built from that same calculation object, and nothing has changed since.
        if (e is null || _calculado is null || !ReferenceEquals(e.Modelo.Plano, _calculado) || _desatualizado)
        {
            return null;
        }
        return e;
    }

    private void EsquecerEspaco()
    {
        // Cancels a check still running before dropping the result, the preview model and the
        // selected bar, so a late result has nothing stale to mix with.
        _espacoEmCurso?.Cancel();
        _espacoEmCurso = null;
        _espacial = null;
        _modeloEspacialDaPrevia = null;
        _barra3DEscolhida = null;
    }

    private void AplicarOpcoesDoEspaco(OpcoesDoGalpaoEspacial novas)
    {
        _opcoesDoEspaco = novas;
        // Read before EsquecerEspaco clears _espacial, so the warning to recheck appears only when
        // a check had actually been shown.
        bool haviaConferencia = _espacial is not null;
        EsquecerEspaco();
        if (_calculado is not null)
        {
            // The memorial is rebuilt without the spatial part, since the old check no longer
            // matches the new options.
            _memorial = MemorialDoGalpao.Montar(_calculado, _obra, _cliente, _responsavel, (GalpaoEspacialCalculado?)null);
        }
        if (haviaConferencia)
        {
            StatusText.Text = "As escolhas do espaço mudaram: confira no espaço de novo.";
        }
        Desenho.InvalidateVisual();
        if (_etapa == EtapaDoCalculo.Espaco)
        {
            // When the space tab is open it is rebuilt through Adiar so the panels show the new
            // options.
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Espaco));
        }
    }

    private void AdotarEspacial(GalpaoCalculado de, GalpaoEspacialCalculado e)
    {
        // A result whose plane calculation has since been replaced is discarded, for example when
        // the user recalculated while the check was running.
        if (!ReferenceEquals(de, _calculado))
        {
            return;
        }
        _espacial = e;
        _barra3DEscolhida = null;
        // The memorial is rebuilt with the spatial result and the selected bar is cleared, since
        // bar choices from an earlier model may not apply.
        _memorial = MemorialDoGalpao.Montar(_calculado, _obra, _cliente, _responsavel, e);
        StatusText.Text = e.Passa
            ? $"Conferência espacial concluída em {e.Tempo.TotalSeconds:0.0} s: todas as verificações atendidas."
            : $"Conferência espacial concluída em {e.Tempo.TotalSeconds:0.0} s: HÁ VERIFICAÇÕES NÃO ATENDIDAS.";
        Desenho.InvalidateVisual();
        _lista.Atualizar();
        if (_etapa == EtapaDoCalculo.Espaco)
        {
            MostrarEtapa(EtapaDoCalculo.Espaco);
        }
    }

    /// <summary>O modelo espacial do galpão para a vista em 3D: o da conferência,
    /// quando é deste cálculo; senão, o montado para a prévia. Nulo quando ainda
    /// não daria para montar.</summary>
    private NordaVex.Structural.Building.GalpaoEspacial.ModeloEspacial? ModeloEspacialNaTela()
    {
        // Preference order: the model from a check of this calculation, then the cached preview
        // model of this calculation, then a freshly built preview.
        if (_espacial is not null && _calculado is not null && ReferenceEquals(_espacial.Modelo.Plano, _calculado))
        {
            return _espacial.Modelo;
        }
        if (_calculado is null)
        {
            return null;
        }
        GalpaoEspacial.ModeloEspacial? previo = _modeloEspacialDaPrevia;
        if (previo is not null && ReferenceEquals(previo.Plano, _calculado))
        {
            return previo;
        }
        // If building fails the error goes to the status bar and null is returned; nothing is
        // cached, so the next call tries to build again.
        try
        {
            _modeloEspacialDaPrevia = GalpaoEspacial.Montar(_calculado, _opcoesDoEspaco);
        }
        catch (Exception e)
        {
            _modeloEspacialDaPrevia = null;
            StatusText.Text = "O modelo espacial não montou: " + e.Message;
        }
        return _modeloEspacialDaPrevia;
    }

    // ---- A aba do espaço ---------------------------------------------------

    private void MontarEspaco()
    {
        Titulo("Galpão em 3D");
        if (_calculado is null)
        {
            Explicacao("O pórtico plano dimensiona; o espaço confere. Aqui o galpão inteiro é montado — todos os " +
                "pórticos, as terças, as mãos-francesas, o contraventamento em X e as escoras de beiral — e " +
                "resolvido em segunda ordem. É onde o contraventamento sai dimensionado e onde aparece o que o " +
                "plano não vê: o vento ao longo do galpão. Clique em Calcular (F5) primeiro.");
            return;
        }
        // With an outdated result the tab still opens, but the check button below stays disabled
        // until the user recalculates.
        if (_desatualizado)
        {
            Alerta("O resultado na tela é de antes da última mudança. Calcule de novo (F5) antes de conferir no espaço.");
        }

        Explicacao("O pórtico plano dimensiona; o espaço confere o galpão inteiro — todos os pórticos, as terças, " +
            "as mãos-francesas, o contraventamento em X e as escoras de beiral —, em segunda ordem, com o vento nas " +
            "empenas. Arraste o desenho para girar, Shift+arraste para deslocar, a roda aproxima, e um clique numa " +
            "barra mostra a verificação dela.");

        Subtitulo("Vista");
        // Turning the solid view on or off rebuilds the tab, because the roof-sheet toggle and the
        // image button appear only while the solid view is on.
        Marcar("Mostrar os perfis reais (vista sólida)", _solido3D, v =>
        {
            _solido3D = v;
            Desenho.InvalidateVisual();
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Espaco));
        }, "cada barra com o desenho da seção dela, sombreada — para ver e para a proposta do cliente; o mapa de aproveitamento fica na vista em traços");
        if (_solido3D)
        {
            Marcar("Com a telha", _telha3D, v => { _telha3D = v; Desenho.InvalidateVisual(); });
            Botao("Salvar imagem para a proposta…", SalvarImagem3D, "grava a vista de agora como PNG, com fundo branco");
        }

        MontarEscolhasDoEspaco();

        WrapPanel acoes = new();
        // A check is in progress whenever _espacoEmCurso holds a cancellation source; that decides
        // the button states and the early return below.
        bool calculando = _espacoEmCurso is not null;
        Button conferir = Botao(_espacial is null ? "Conferir no espaço" : "Conferir de novo",
            () => ConferirNoEspaco(), "monta o galpão inteiro e o resolve em todas as combinações — leva alguns segundos", acoes);
        // Checking is blocked while one is running and while the plane result is outdated.
        conferir.IsEnabled = !calculando && !_desatualizado;
        if (calculando)
        {
            Botao("Interromper", () => _espacoEmCurso?.Cancel(),
                "para a conferência no meio", acoes);
        }
        Formulario.Children.Add(acoes);

        if (calculando)
        {
            Explicacao("Conferindo… (o desenho ao lado é o modelo montado, ainda sem resultado)");
            return;
        }
        // Without a current result the tab shows a summary of the assembled model, with braced bay
        // indices shifted to one-based numbers.
        GalpaoEspacialCalculado? e = EspacialAtual();
        if (e is null)
        {
            if (ModeloEspacialNaTela() is { } montado)
            {
                Explicacao($"Modelo montado: {montado.Porticos} pórticos, {montado.Modelo.Nos.Count:N0} nós e " +
                    $"{montado.Modelo.Barras.Count:N0} " +
                    $"barras. Vãos contraventados: {string.Join(", ", montado.VaosContraventados.Select(v => v + 1))}.");
            }
            return;
        }

        MontarResultadoDoEspaco(e);
    }

}
