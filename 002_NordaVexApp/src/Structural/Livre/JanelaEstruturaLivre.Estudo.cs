/*
 * Handles several tasks of the free-structure window. It switches a bar group between a steel
 * profile and a reinforced-concrete column. It runs a popup beside the mouse where the user types
 * the editor's pending distance. It also runs a parameter study: the source model is varied on a
 * background task, and any passing result can be adopted without recalculating. Finally, it builds
 * the fabrication data for the current calculation, caching it per calculation. The internal
 * members ending in "DeTeste" expose these paths to tests, bypassing the UI.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Fabricacao;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using NordaVex.Structural.Sections;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre
{
    /// <summary>A escolha do material de um grupo: aço (perfil) ou concreto armado, este só para
    /// grupos de barras verticais.</summary>
    private void MontarMaterialDoGrupo(ModeloLivre m, GrupoLivre g, List<int> barras)
    {
        // This test only picks which explanatory text is handed to Escolha; the selection callback
        // below still receives every choice.
        var todasVerticais = barras.All(i => PilarDeConcretoLivre.EhVertical(m, m.Barras[i]));
        // The shown value comes from g.DeConcreto, and the chosen label is reduced to a bool
        // before reaching EscolherMaterial.
        Escolha(
            "Material", Materiais, g.DeConcreto ? MaterialConcreto : MaterialAco, x => x,
            material => EscolherMaterial(barras, material == MaterialConcreto),
            todasVerticais
                ? "concreto armado: as barras do grupo viram pilares de concreto, dimensionados e armados pela NBR 6118"
                : "só um grupo de barras verticais pode ser de concreto",
            240);
        // Concrete input fields appear only once the group is already concrete.
        if (g.DeConcreto)
        {
            CamposDoConcreto(g, g.Nome);
        }
    }

    internal void EscolherMaterial(IReadOnlyList<int> barras, bool concreto)
    {
        // Both branches return the edit plus the resulting group name. The concrete branch starts
        // from a fresh ConcretoDoGrupo rather than any previous concrete settings.
        var (edicao, grupo) = concreto
            ? EditorLivre.PilarDeConcretoDasBarras(_editor.Modelo, barras, new ConcretoDoGrupo())
            : EditorLivre.PerfilDasBarras(_editor.Modelo, barras, null, false);
        // The status message changes only when the editor accepts the edit; a rejected edit leaves
        // it unchanged.
        if (_editor.Aplicar(edicao))
        {
            StatusText.Text = concreto
                ? $"{barras.Count} barra(s) agora são pilar de concreto (grupo “{grupo}”): calcule (F5) para a seção e a armadura."
                : $"{barras.Count} barra(s) voltaram ao aço (grupo “{grupo}”, perfil automático).";
        }
    }

    private SectionProperties? SecaoCalculada(string grupo)
    {
        // A missing or outdated calculation makes CalculoEmDia null, so the result is null. It is
        // also null when the group has no profile or the profile is not concrete.
        var perfil = CalculoEmDia?.Perfis.GetValueOrDefault(grupo);
        if (perfil is null || !PilarDeConcretoLivre.EhDeConcreto(perfil))
        {
            return null;
        }
        return perfil.P;
    }

    /// <summary>A caixinha junto do mouse onde se digita a distância pendente do editor.</summary>
    private void AbrirCaixaDaDistancia()
    {
        // Without a pending distance in the editor, there is nothing to type, so the box stays
        // closed.
        if (_editor.Pendente is not { } pendente)
        {
            return;
        }
        // The popup is built once, on first use, and then reused; later openings only refresh the
        // label, the text and the position.
        if (_caixaDaDistancia is null)
        {
            _rotuloDaDistancia = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
            _rotuloDaDistancia.SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
            _campoDaDistancia = new TextBox { Width = 110 };
            var ok = new Button
            {
                Content = "OK",
                Padding = new Thickness(10, 1, 10, 1),
                Margin = new Thickness(6, 0, 0, 0),
            };
            ok.Click += (_, _) => ConfirmarCaixaDaDistancia();
            var dica = new TextBlock
            {
                Text = "Enter confirma · Esc desiste",
                FontSize = 10,
                Margin = new Thickness(0, 4, 0, 0),
            };
            dica.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            var linha = new StackPanel { Orientation = Orientation.Horizontal };
            linha.Children.Add(_campoDaDistancia);
            linha.Children.Add(ok);
            var pilha = new StackPanel();
            pilha.Children.Add(_rotuloDaDistancia);
            pilha.Children.Add(linha);
            pilha.Children.Add(dica);
            var borda = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                BorderThickness = new Thickness(1),
                Child = pilha,
            };
            borda.SetResourceReference(Border.BackgroundProperty, "FundoDoPainel");
            borda.SetResourceReference(Border.BorderBrushProperty, "Destaque");
            // Relative placement measures the offsets from Desenho's top-left corner. Because
            // StaysOpen is true, clicking elsewhere does not close the box; only OK, Enter, Esc or
            // FecharCaixaDaDistancia do.
            _caixaDaDistancia = new Popup
            {
                Child = borda,
                PlacementTarget = Desenho,
                Placement = PlacementMode.Relative,
                StaysOpen = true,
                AllowsTransparency = true,
            };
            // Marking Enter and Esc as handled stops them from reaching further routed key
            // handlers.
            _campoDaDistancia.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    ConfirmarCaixaDaDistancia();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    FecharCaixaDaDistancia(true);
                    e.Handled = true;
                }
            };
        }
        var (sentido, distancia) = pendente;
        _rotuloDaDistancia.Text = "Distância no sentido " + sentido + " (m):";
        // The "0.###" format drops trailing zeros and keeps at most three decimals, using Pt's
        // separator: 2.5 appears as 2,5 or 2.5 depending on Pt, never as 2.500.
        _campoDaDistancia.Text = distancia.ToString("0.###", Pt);
        // The box sits 16 units right of and below the last recorded mouse position, so it does
        // not cover the cursor.
        _caixaDaDistancia.HorizontalOffset = _ultimoMouse.X + 16;
        _caixaDaDistancia.VerticalOffset = _ultimoMouse.Y + 16;
        _caixaDaDistancia.IsOpen = true;
        _campoDaDistancia.Focus();
        // Focus() sets logical focus, while Keyboard.Focus moves keyboard input into the field.
        // SelectAll then lets the first keystroke replace the suggested value.
        Keyboard.Focus(_campoDaDistancia);
        _campoDaDistancia.SelectAll();
    }

    private void ConfirmarCaixaDaDistancia()
    {
        // This guards calls made before the popup has ever been built.
        if (_campoDaDistancia is null)
        {
            return;
        }
        // Unreadable text keeps the box open and leaves the pending distance untouched, so the
        // user can simply retype.
        if (!LerNumero(_campoDaDistancia.Text, out var distancia))
        {
            StatusText.Text = "Digite a distância em metros (ex.: 2,5; negativo vai para o sentido contrário).";
            _campoDaDistancia.SelectAll();
            return;
        }
        // Passing false only hides the box and does not cancel; ConfirmarPendente then consumes
        // the pending distance.
        FecharCaixaDaDistancia(false);
        _editor.ConfirmarPendente(distancia);
    }

    /// <summary>
    /// Cancelling, as with Esc or a null test answer, also discards the editor's pending step. In
    /// every case focus returns to Desenho.
    /// </summary>
    private void FecharCaixaDaDistancia(bool cancelar)
    {
        if (_caixaDaDistancia is not null)
        {
            _caixaDaDistancia.IsOpen = false;
        }
        if (cancelar)
        {
            _editor.CancelarPendente();
        }
        Desenho.Focus();
    }

    /// <summary>
    /// Null means no box is showing; otherwise this is the field's current text.
    /// </summary>
    internal string? CaixaDaDistanciaDeTeste =>
        _caixaDaDistancia is { IsOpen: true } ? _campoDaDistancia?.Text : null;

    /// <summary>
    /// A null answer behaves like Esc; any other text is typed in and confirmed as if OK were
    /// pressed, including the invalid-number path.
    /// </summary>
    internal void ResponderCaixaDaDistanciaDeTeste(string? texto)
    {
        if (texto is null)
        {
            FecharCaixaDaDistancia(true);
            return;
        }
        _campoDaDistancia.Text = texto;
        ConfirmarCaixaDaDistancia();
    }

    internal IReadOnlyList<AlternativaLivre>? EstudoDeTeste => _estudo;

    /// <summary>
    /// This writes to the same dictionary that the parameter fields fill.
    /// </summary>
    internal void ValoresDoEstudoDeTeste(string chave, string valores) => _valoresDoEstudo[chave] = valores;

    internal Task EstudarDeTeste() => Estudar();

    internal void UsarAlternativaDeTeste(AlternativaLivre alternativa) => UsarAlternativa(alternativa);

    private void MontarEstudo()
    {
        Titulo("Estudo de alternativas");
        var modelo = ModeloDeOrigem;
        // A hand-drawn structure has no source model, so there are no parameters to vary.
        if (modelo is null)
        {
            Explicacao("O estudo varia os parâmetros de um modelo pronto — esta estrutura foi desenhada à mão.");
            return;
        }
        // The study regenerates the structure from parameters, so manual edits would be lost; it
        // is refused instead.
        if (EditadaAMao)
        {
            Explicacao(
                "A estrutura foi editada à mão depois de gerada: o estudo refaria a estrutura pelos " +
                "parâmetros e perderia as edições. Volte ao gerado (etapa Modelos prontos) para estudar.");
            return;
        }

        Explicacao(
            "Escreva os valores a testar de cada parâmetro (separados por ponto e vírgula, ex.: 0,4; 0,5; 0,6). " +
            "Cada combinação é gerada, calculada de verdade e orçada; as que passam saem ordenadas pelo custo, a mais " +
            "barata primeiro, e a estrutura de agora entra como referência. Até 200 combinações.");
        // Each parameter gets one text field, and its tooltip lists the options or the allowed
        // range. Typed text is kept in _valoresDoEstudo by key, so it survives each rebuild of the
        // panel.
        foreach (var parametro in modelo.Parametros)
        {
            var chave = parametro.Chave;
            var faixa = parametro.Opcoes is { Count: > 0 } opcoes
                ? "opções: " + string.Join(", ", opcoes.Select(o => $"{o.Valor:0.##} = {o.Rotulo}"))
                : $"de {parametro.Minimo:0.##} a {parametro.Maximo:0.##}";
            var campo = Texto(
                parametro.Rotulo, _valoresDoEstudo.GetValueOrDefault(chave, ""),
                t => _valoresDoEstudo[chave] = t, null, 200);
            campo.ToolTip = faixa;
        }

        var fila = Fila();
        // A single button toggles the study: when idle it starts Estudar without awaiting it, and
        // while running it cancels the token.
        Botao(
            _estudoRodando is null ? "Estudar" : "Interromper",
            () => { if (_estudoRodando is null) _ = Estudar(); else _estudoRodando.Cancel(); },
            "Calcula e orça cada combinação", fila);

        if (_estudo is not { Count: > 0 } resultados)
        {
            return;
        }
        // The current structure's row is the reference for the cost differences shown below.
        var feito = resultados.FirstOrDefault(a => a.EhOProjeto);
        Subtitulo($"{resultados.Count(a => a.Passa)} de {resultados.Count} passam");
        // Only the first 20 alternatives are listed.
        foreach (var alternativa in resultados.Take(20))
        {
            // The sign and the absolute value are formatted separately. For example, cost 1200
            // against a reference of 1500 shows "(−R$ 300.00)" in the current number format. No
            // difference is shown when either row fails or the row is the reference itself.
            var diferenca = feito is not null && alternativa.Passa && feito.Passa && !alternativa.EhOProjeto
                ? $"  ({(alternativa.Custo - feito.Custo >= 0 ? "+" : "−")}R$ {Math.Abs(alternativa.Custo - feito.Custo):N2})"
                : "";
            var texto = alternativa.Passa
                ? $"{alternativa.Descricao}: R$ {alternativa.Custo:N2}, {alternativa.MassaKg:N1} kg{diferenca}"
                : alternativa.Descricao + ": NÃO PASSA" + (alternativa.Erro is null ? "" : " — " + alternativa.Erro);
            var linha = Fila();
            var aviso = Explicacao(texto, linha);
            aviso.FontWeight = alternativa.EhOProjeto ? FontWeights.SemiBold : FontWeights.Normal;
            // Only passing alternatives other than the reference can be adopted.
            if (alternativa.Passa && !alternativa.EhOProjeto)
            {
                Botao("Usar esta", () => UsarAlternativa(alternativa),
                    "Refaz a estrutura com estes parâmetros, já calculada", linha);
            }
        }
    }

    private async Task Estudar()
    {
        // The _estudoRodando check prevents a second study from starting while one is running.
        if (ModeloDeOrigem is not { } modelo || EditadaAMao || _estudoRodando is not null)
        {
            return;
        }

        // Only parameters whose text yields at least one value are varied; empty or unreadable
        // fields are skipped.
        var variacoes = new Dictionary<string, IReadOnlyList<double>>();
        foreach (var (chave, texto) in _valoresDoEstudo)
        {
            var valores = EstudoDaEstruturaLivre.LerValores(texto);
            if (valores.Count > 0)
            {
                variacoes[chave] = valores;
            }
        }
        // With nothing to vary, no study is started.
        if (variacoes.Count == 0)
        {
            StatusText.Text = "Escreva os valores a testar de pelo menos um parâmetro.";
            return;
        }

        // The model is captured before the background work, so the study compares against the
        // structure as it was at this moment.
        var partida = _editor.Modelo;
        var custos = JanelaEstrutural.CarregarCustos();
        // The count is used only for the progress message.
        var total = EstudoDaEstruturaLivre.Variantes(modelo, partida.ParametrosDaOrigem, variacoes).Count;

        // The token is set before the rebuild, so the button shows "Interromper".
        _estudoRodando = new CancellationTokenSource();
        var cancelar = _estudoRodando.Token;
        AgendarRemontar();
        // Progress<T> created on the UI thread posts its callbacks back to that thread, so
        // updating StatusText here is allowed.
        var progresso = new Progress<int>(n => StatusText.Text = $"Estudo: {n} de {total} combinações calculadas…");
        try
        {
            // The work runs on the thread pool. On any exception, cancellation included, _estudo
            // keeps its previous list and only the status reports the failure.
            _estudo = await Task.Run(() => EstudoDaEstruturaLivre.Comparar(
                modelo, partida, variacoes, custos, progresso, cancelar));
            StatusText.Text = $"Estudo pronto: {_estudo.Count(a => a.Passa)} de {_estudo.Count} combinações passam.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "O estudo falhou: " + ex.Message;
        }
        finally
        {
            // Clearing the token before the rebuild returns the button to "Estudar" and allows a
            // new study.
            _estudoRodando = null;
            AgendarRemontar();
        }
    }

    /// <summary>Refaz a estrutura com os parâmetros de uma alternativa do estudo — já calculada: a
    /// do estudo foi calculada sobre exatamente esta estrutura, então a tela cola esse cálculo e
    /// pinta os resultados em vez de pedir ao motor outra vez.</summary>
    private void UsarAlternativa(AlternativaLivre alternativa)
    {
        if (ModeloDeOrigem is not { } modelo || alternativa.Calculado is not { } calculado)
        {
            return;
        }
        // The structure is rebuilt from the alternative's parameters; this replaces the current
        // structure even if the comparison below fails.
        Regerar(modelo, alternativa.Parametros, false);
        // The stored calculation is reused only when the regenerated model serializes to exactly
        // the same JSON as the calculated one; otherwise the user must recalculate.
        if (JsonDoModelo(_editor.Modelo) == JsonDoModelo(calculado.Modelo))
        {
            _calculado = calculado;
            // This records which model JSON the adopted result belongs to.
            _calculadoDe = JsonDoModelo(_editor.Modelo);
            AtualizarCoresDoResultado();
            StatusText.Text = $"Alternativa adotada: {alternativa.Descricao} — R$ {alternativa.Custo:N2}.";
        }
        else
        {
            StatusText.Text = "Alternativa adotada — calcule de novo (F5).";
        }
        AgendarRemontar();
    }

    internal FabricacaoDaEstruturaLivre? FabricacaoDeTeste => FabricacaoAtual();

    internal bool PodeMandarParaAFabricaDeTeste => PodeMandarParaAFabrica();

    internal bool GravarArquivosDaFabricaDeTeste(string pasta) => GravarArquivosDaFabrica(pasta);

    internal DesenhoGerado PranchasParaONordaVexDeTeste() => PranchasParaONordaVex();

    internal bool GravarImagem3DDeTeste(string caminho) => GravarImagem3D(caminho, 1600, 1000);

    internal bool GravarResumoDeTeste(string caminho) => GravarResumo(caminho);

    /// <summary>A fabricação da estrutura calculada, montada uma vez por cálculo e guardada; nula sem
    /// cálculo em dia ou quando a montagem falha.</summary>
    private FabricacaoDaEstruturaLivre? FabricacaoAtual()
    {
        if (CalculoEmDia is not { } calculo)
        {
            return null;
        }
        // The cached fabrication is reused only while it was built from an equal calculation; a
        // new calculation forces a rebuild.
        if (_fabricacao is { } pronta && pronta.Calculo == calculo)
        {
            return pronta;
        }
        try
        {
            // After a failure the cache is null, so the next call tries again.
            _fabricacao = FabricacaoLivre.Montar(calculo, JanelaEstrutural.CarregarOpcoesDeFabricacao());
        }
        catch (Exception ex)
        {
            _fabricacao = null;
            StatusText.Text = "A fabricação falhou: " + ex.Message;
        }
        return _fabricacao;
    }

    /// <summary>Há o que mandar para a fabricação: a estrutura passou e monta sem erro.</summary>
    private bool PodeMandarParaAFabrica() =>
        CalculoEmDia is { Passa: true } && FabricacaoAtual() is not null;

    private string NomeDaObra()
    {
        // A blank or whitespace-only name falls back to the file name without its extension, for
        // example "ponte.json" gives "ponte", and without a file to "Estrutura livre".
        if (_obra.Trim().Length > 0)
        {
            return _obra.Trim();
        }
        return _caminho is null ? "Estrutura livre" : Path.GetFileNameWithoutExtension(_caminho);
    }
}
