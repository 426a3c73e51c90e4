/*
 * Runs the SOLORESIDENCIAL command, which asks in turn for the soil's allowable stress, the
 * footing depth, whether the frame rests on soil springs and, only if it does, the reaction
 * coefficient ks, then stores a new SoloDaResidencia through AlterarModelo. Any cancelled prompt
 * or rejected value ends the command with an empty result and leaves the model as it was.
 * DadosDaCasa turns that stored soil and the house wind into the input for the structural
 * calculation. The two keyboard handlers send typing to the command box and map the window's Esc,
 * function-key, arrow, Delete and Ctrl shortcuts. Numeric fields keep their own editing keys.
 */
using System.Globalization;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Quantities;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow
{
    /// <summary>Solo onde a residência sai fundada: tensão admissível, profundidade da sapata e rigidez.</summary>
    private void SoloResidencial() => ExecutarComandoInterativo("SOLORESIDENCIAL", async ctx =>
    {
        if (!PodeModelar()) return "";
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        var atual = Modelo.Solo;
        // With no soil stored, the value shown as current and kept on a blank answer is the
        // default held by a new DadosDaResidencia.
        var tensaoAtual = atual?.TensaoAdmissivelKpa ?? new NordaVex.Structural.Building.DadosDaResidencia().TensaoAdmissivelDoSoloKpa;

        var tensao = await ctx.GetStringAsync(new StringPromptOptions(
            "SOLORESIDENCIAL: tensão admissível do solo em kN/m² " +
            $"(atual: {tensaoAtual.ToString("0.#", pt)}{(atual == null ? ", REFERÊNCIA" : "")}; 0 remove)") { PermiteVazio = true });
        if (tensao.Status != PromptStatus.OK) return "";
        // Starting from the current value means a blank answer keeps it, and LerNumero is only
        // tried on non-blank text.
        double tensaoNova = tensaoAtual;
        if (tensao.Text.Trim().Length > 0 && !LerNumero(tensao.Text, out tensaoNova))
        {
            Registrar($"SOLORESIDENCIAL: \"{tensao.Text.Trim()}\" não é um número. Digite a tensão admissível em kN/m² (ex.: 150).");
            return "";
        }

        // Removal needs a typed zero, and it is checked before the range test, which would
        // otherwise reject 0.
        if (tensaoNova == 0 && tensao.Text.Trim().Length > 0)
        {
            AlterarModelo("Remover solo da residência", () => Modelo.Solo = null);
            return "Solo removido: a estrutura de concreto volta aos padrões de referência (150 kN/m², sapata a 1 m, pé do pilar engastado).";
        }
        // The limits are inclusive, so 30 and 1000 pass while 25 or 1200 end the command without
        // changing the model.
        if (tensaoNova < 30 || tensaoNova > 1000)
        {
            Registrar($"SOLORESIDENCIAL: {tensaoNova:0.#} kN/m² está fora do que uma sapata isolada comum usa (30 a 1000 kN/m²). Confira a sondagem.");
            return "";
        }

        // Without stored soil the depth falls back to 1.0 m, matching the reference footing depth
        // in the removal message.
        var profAtual = atual?.ProfundidadeM ?? 1.0;
        var prof = await ctx.GetStringAsync(new StringPromptOptions(
            $"Profundidade da base da sapata em metros (atual: {profAtual.ToString("0.##", pt)})") { PermiteVazio = true });
        if (prof.Status != PromptStatus.OK) return "";
        double profundidade = profAtual;
        // A text that fails to parse and a depth outside 0.3 to 6 m get the same rejection.
        if (prof.Text.Trim().Length > 0 && (!LerNumero(prof.Text, out profundidade) || profundidade < 0.3 || profundidade > 6))
        {
            Registrar($"SOLORESIDENCIAL: \"{prof.Text.Trim()}\" não serve como profundidade (entre 0,3 e 6 m).");
            return "";
        }

        var rigidez = await ctx.GetStringAsync(new StringPromptOptions(
            $"Apoiar o pórtico na rigidez do solo (molas sob as sapatas, em vez de pé de pilar engastado)? S ou N (atual: {((atual?.ComRigidezDoSolo ?? false) ? "S" : "N")})") { PermiteVazio = true });
        if (rigidez.Status != PromptStatus.OK) return "";
        // A blank answer keeps the stored choice. Any other text counts as yes only when it is S,
        // SIM, Y or YES, so "N" or "X" both turn the springs off.
        bool comRigidez = atual?.ComRigidezDoSolo ?? false;
        var r = rigidez.Text.Trim().ToUpperInvariant();
        if (r.Length > 0) comRigidez = r == "S" || r == "SIM" || r == "Y" || r == "YES";

        // The ks prompt is only shown when springs are on, so ks starts from the stored value and
        // a blank answer keeps it.
        double? ks = atual?.CoeficienteDeReacaoKnM3;
        if (comRigidez)
        {
            var respostaDoKs = await ctx.GetStringAsync(new StringPromptOptions(
                $"Coeficiente de reação vertical ks em kN/m³ (Enter = estimativa de referência de {(120 * tensaoNova).ToString("0", pt)}, 120·σadm; 0 = voltar à estimativa)") { PermiteVazio = true });
            if (respostaDoKs.Status != PromptStatus.OK) return "";
            if (respostaDoKs.Text.Trim().Length > 0)
            {
                // Accepted values are 0 or 1000 to 500000. A negative number or something like 500
                // is rejected.
                if (!LerNumero(respostaDoKs.Text, out var k) || k < 0 || (k > 0 && (k < 1000 || k > 500000)))
                {
                    Registrar($"SOLORESIDENCIAL: ks = \"{respostaDoKs.Text.Trim()}\" fora da faixa usual (1.000 a 500.000 kN/m³)."); return "";
                }
                // Zero is stored as null, which means the reference estimate is used instead of a
                // typed coefficient.
                ks = k == 0 ? null : k;
            }
        }
        else ks = null;

        var novo = new SoloDaResidencia(tensaoNova, profundidade, comRigidez, ks);
        AlterarModelo("Solo da residência", () => Modelo.Solo = novo);
        // The note about the reference estimate is only added when springs are on and no
        // coefficient was typed.
        return $"Solo da residência: {novo}." +
               (comRigidez
                    ? " O ESTRUTURARESIDENCIAL agora apoia o pórtico em molas do solo e redimensiona as sapatas em voltas." +
                      (ks is null ? " O ks é uma ESTIMATIVA DE REFERÊNCIA (a NBR 6122 não traz o coeficiente): use o da sondagem." : "")
                    : "");
    });

    /// <summary>
    /// A comma is turned into a dot and the text is read in the invariant culture, so "1,5" and
    /// "1.5" both give 1.5. Thousands grouping is not recognised.
    /// </summary>
    internal static bool LerNumero(string texto, out double valor) =>
        double.TryParse(texto.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor);

    /// <summary>Dados de uma residência com o vento da casa e, se houver, o solo informado.</summary>
    internal static NordaVex.Structural.Building.DadosDaResidencia DadosDaCasa(BuildingModel modelo)
    {
        // The wind is always set, whether or not soil was entered.
        var vento = VentoParaOCalculo(modelo);
        var solo = modelo.Solo;
        // Without soil only the wind is set, and every soil property keeps the default of
        // DadosDaResidencia.
        if (solo == null) return new NordaVex.Structural.Building.DadosDaResidencia { Vento = vento };
        return new NordaVex.Structural.Building.DadosDaResidencia
        {
            Vento = vento,
            TensaoAdmissivelDoSoloKpa = solo.TensaoAdmissivelKpa,
            ProfundidadeDaFundacaoM = solo.ProfundidadeM,
            ComRigidezDoSolo = solo.ComRigidezDoSolo,
            CoeficienteDeReacaoKnM3 = solo.CoeficienteDeReacaoKnM3,
        };
    }

    /// <summary>Digitação pelo teclado, sem ter que clicar na caixa de comando antes (fora dos
    /// campos numéricos).</summary>
    private void OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Typing already aimed at the command box goes through unchanged, and empty text is
        // ignored.
        if (CommandBox.IsKeyboardFocusWithin || string.IsNullOrEmpty(e.Text)) return;
        if (DigitandoNumCampo()) return;
        // Control characters, such as those from Enter or Backspace, are not redirected into the
        // box.
        if (char.IsControl(e.Text[0])) return;
        CommandBox.Focus();
        // The text is appended and the caret moved to the end, so each further keystroke adds
        // after the last one.
        CommandBox.Text += e.Text;
        CommandBox.CaretIndex = CommandBox.Text.Length;
        // Marking the event handled stops the character from also reaching the element that had
        // focus.
        e.Handled = true;
    }

    /// <summary>Atalhos de teclado da janela: Esc, teclas F, setas, Delete e os de Ctrl. Nos campos
    /// numéricos, as teclas de edição pertencem ao campo.</summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // When TeclaNoOQueFazer reports it took the key, none of the shortcuts below run.
        if (TeclaNoOQueFazer(e.Key)) { e.Handled = true; return; }
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // O Esc primeiro fecha a caixa da sobreposição; sem ela aberta, cancela tudo.
            if (CancelarCaixaDaSobreposicao()) { e.Handled = true; return; }
            CancelarTudo();
            e.Handled = true;
            return;
        }
        // Num campo numérico, as teclas de edição ficam com o campo.
        if (DigitandoNumCampo())
        {
            // Enter num campo de uma linha devolve o foco à tela de desenho.
            if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox caixa
                && !caixa.AcceptsReturn) { CanvasView.Focus(); e.Handled = true; return; }
            // These keys return without being handled, so the focused field receives them.
            // Function keys and Ctrl shortcuts fall through to the branches below, which means
            // Delete, Space and Enter never reach those branches while a field is being typed in.
            switch (e.Key)
            {
                case System.Windows.Input.Key.Enter: case System.Windows.Input.Key.Back:
                case System.Windows.Input.Key.Left:
                case System.Windows.Input.Key.Right: case System.Windows.Input.Key.Up:
                case System.Windows.Input.Key.Down: case System.Windows.Input.Key.Space:
                case System.Windows.Input.Key.Delete: case System.Windows.Input.Key.Home:
                case System.Windows.Input.Key.End: return;
            }
        }
        // Espaço ou Enter fora da caixa de comando entregam uma linha vazia ao comando.
        if ((e.Key == System.Windows.Input.Key.Space || e.Key == System.Windows.Input.Key.Enter) &&
            !CommandBox.IsKeyboardFocusWithin)
        {
            // Um pedido em curso pode tratar o Espaço por conta própria.
            if (e.Key == System.Windows.Input.Key.Space && (_contexto?.TratarEspaco() ?? false))
            {
                // The canvas is redrawn because the request's own Space handling may change what
                // it shows.
                CanvasView.InvalidateVisual();
                e.Handled = true; return;
            }
            // The empty line answers the pending prompt the same way a blank Enter in the command
            // box would.
            EntregarLinha(string.Empty);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F1)
        {
            // F1 abre o guia de uso do comando sob o mouse.
            GuiaDeUso.Mostrar(this, ComandoParaAjuda(System.Windows.Input.Mouse.DirectlyOver as System.Windows.DependencyObject));
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F2)
        {
            MostrarJanelaDeTexto();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F3)
        {
            DefinirEngatesLigados(!_ui.EngatesLigados);
            e.Handled = true;
        }
        // As setas empurram a seleção quando o foco não está na caixa de comando.
        else if (e.Key >= System.Windows.Input.Key.Left && e.Key <= System.Windows.Input.Key.Down &&
                 !CommandBox.IsKeyboardFocusWithin && _session?.Selection.Count > 0)
        {
            EmpurrarSelecao(e.Key);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F8)
        {
            // F8 switches between Orto and Livre; from Polar45 it goes to Orto.
            DefinirModoAngular(_ui.ModoAngular == AngleMode.Orto ? AngleMode.Livre : AngleMode.Orto);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F10)
        {
            // F10 works like F8 for Polar45, so from Orto it goes to Polar45.
            DefinirModoAngular(_ui.ModoAngular == AngleMode.Polar45 ? AngleMode.Livre : AngleMode.Polar45);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F4)
        {
            AlternarDuasOuTresDimensoes();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F7)
        {
            DefinirGrade(!_ui.MostrarGrade);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F9)
        {
            AlternarGradeMagnetica();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F11)
        {
            DefinirRastreio(!_ui.RastreioLigado);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F12)
        {
            DefinirEntradaDinamica(!_ui.EntradaDinamica);
            e.Handled = true;
        }
        // Tecla Delete apaga a seleção quando o foco não tá na caixa de comando.
        else if (e.Key == System.Windows.Input.Key.Delete && !CommandBox.IsKeyboardFocusWithin)
        {
            // The key is consumed even when no session is open.
            if (_session != null) ApagarSelecao();
            e.Handled = true;
        }
        // Ctrl+Tab passa para a próxima aba; Ctrl+Shift+Tab, para a anterior.
        else if (e.Key == System.Windows.Input.Key.Tab &&
                 (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
        {
            AlternarAba((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0 ? -1 : +1);
            e.Handled = true;
        }
        // Atalhos com Ctrl.
        else if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.PageUp: AlternarEspaco(-1); e.Handled = true; break;
                case System.Windows.Input.Key.PageDown: AlternarEspaco(+1); e.Handled = true; break;
                case System.Windows.Input.Key.M: DefinirMedicao(!_ui.Medindo, true); e.Handled = true; break;
                case System.Windows.Input.Key.O: AbrirClick(sender, e); e.Handled = true; break;
                case System.Windows.Input.Key.N: NovoDesenho(); e.Handled = true; break;
                case System.Windows.Input.Key.W:
                    // The key is marked handled even when no tab is open.
                    if (_aba != null) FecharAba(_aba); e.Handled = true; break;
                // With no source document, Salvar receives a null path.
                case System.Windows.Input.Key.S: Salvar(_source?.Caminho); e.Handled = true; break;
                case System.Windows.Input.Key.P: ImprimirClick(sender, e); e.Handled = true; break;
                case System.Windows.Input.Key.E: ZoomEstendido(); e.Handled = true; break;
                case System.Windows.Input.Key.A: SelecionarTudo(); e.Handled = true; break;
                // Ctrl+T selects everything, the same as Ctrl+A.
                case System.Windows.Input.Key.T: SelecionarTudo(); e.Handled = true; break;
                case System.Windows.Input.Key.D1: AlternarPainelDireito(); e.Handled = true; break;
                case System.Windows.Input.Key.C: CopiarParaPrancheta(false); e.Handled = true; break;
                case System.Windows.Input.Key.X: CopiarParaPrancheta(true); e.Handled = true; break;
                case System.Windows.Input.Key.V:
                    ColarDaPrancheta(); e.Handled = true; break;
                case System.Windows.Input.Key.Z:
                    // AposDesfazer runs after every undo so the window catches up with the
                    // restored model.
                    if (_session != null) { _session.Undoit(); AposDesfazer(); } e.Handled = true; break;
                case System.Windows.Input.Key.Y:
                    if (_session != null) { _session.Redoit(); AposDesfazer(); } e.Handled = true; break;
                case System.Windows.Input.Key.K:
                    AbrirOQueFazer(); e.Handled = true; break;
            }
        }
    }
}
