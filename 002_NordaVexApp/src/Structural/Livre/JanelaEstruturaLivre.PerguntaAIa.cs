using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.Structural.Livre;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre : Window
{
    /// <summary>Confirma o número de um campo opcional ao sair dele ou com Enter: vazio limpa,
    /// o que não for um número positivo volta ao último aceito.</summary>
    private sealed class ConfirmacaoDeCampo(TextBox caixa, string aceito, Action<double?> aplicar)
    {
        /// <summary>
        /// Compares the trimmed text with the last accepted text, so leaving a field unchanged
        /// never reapplies it; a number that is accepted is stored back in its formatted form.
        /// </summary>
        public void Confirmar()
        {
            var texto = caixa.Text.Trim();
            // Without this early return, every focus loss would call aplicar again even when
            // nothing changed.
            if (texto == aceito) return;
            if (texto.Length == 0)
            {
                aceito = "";
                aplicar(null);
                return;
            }
            // Zero and negatives go the same way as text that is not a number: the box shows the
            // last accepted value again and nothing is applied.
            if (!LerNumero(texto, out var valor) || valor <= 0)
            {
                caixa.Text = aceito;
                return;
            }
            aceito = Fmt(valor);
            aplicar(valor);
        }

        public void OnPerdeuFoco(object sender, RoutedEventArgs e) => Confirmar();

        /// <summary>
        /// Enter confirms like leaving the field; marking it handled keeps the key from reaching
        /// other handlers.
        /// </summary>
        public void OnTecla(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Confirmar();
                e.Handled = true;
            }
        }
    }

    /// <summary>O cálculo do modelo, para rodar fora da tela.</summary>
    private static Func<ModeloLivreCalculado> CalculoDe(ModeloLivre entrada) => () => CalculoLivre.Calcular(entrada);

    // ------------------------------------------------------------------ pergunta à IA

    private void GuardarRascunhoDaPergunta(TextBox caixa) => _rascunhoDaPergunta = caixa.Text;

    /// <summary>Ctrl+Enter envia a pergunta.</summary>
    private void OnTeclaNaPergunta(object sender, KeyEventArgs e)
    {
        // Plain Enter is not handled here, so it stays free for new lines; only with Control held
        // does it send.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            e.Handled = true;
            EnviarPergunta();
        }
    }

    private void CancelarPerguntaAIa() => _cancelarIaLivre?.Cancel(); // destrava a chamada longa à IA

    /// <summary>Envia o rascunho; só com imagens anexadas, pede a estrutura da imagem.</summary>
    private void EnviarPergunta()
    {
        // With only images attached, a fixed request takes the place of the empty text; with
        // neither text nor images, nothing is sent and the draft is kept.
        var pergunta = _rascunhoDaPergunta.Trim();
        if (pergunta.Length == 0 && _anexos.Count > 0)
            pergunta = "Monte a estrutura desta imagem.";
        if (pergunta.Length == 0) return;
        // The draft is cleared before the call, so a second send during the wait does not repeat
        // the same question.
        _rascunhoDaPergunta = "";
        PerguntarAIa(pergunta);
    }
}
