/*
 * Runs the editor's model through PortaoDoRaltaVik on a background thread, after a gate refusal
 * check and model validation. A generation counter marks each run, so a run whose counter was
 * overtaken while awaiting returns false without touching the window. Only the current run calls
 * TerminarCalculo and then adopts the result along with its elapsed time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NordaVex.App.Dialogs;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using NordaVex.App.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using Point = System.Windows.Point;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace NordaVex.App.Structural.Livre
{
    public partial class JanelaEstruturaLivre : Window
    {
        /// <summary>
        ///   Calcula o modelo com o PortaoDoRaltaVik.
        /// </summary>
        private async Task<bool> CalcularPeloRaltaVik()
        {
            // A non-null refusal message stops the run before any state or button changes.
            var recusa = PortaoDoRaltaVik.Recusa("calcular");
            if (recusa != null)
            {
                StatusText.Text = recusa;
                return false;
            }
            var problema = _editor.Modelo.Problema();
            if (problema != null)
            {
                StatusText.Text = problema;
                // Under tests the problem only reaches the status bar, so no modal dialog blocks
                // the run.
                if (!RodandoEmTeste)
                {
                    Dialogos.Alertar(this, problema, "RaltaVik");
                }
                return false;
            }

            // geração do cálculo: cada rodada nova a incrementa. Depois do await, se ela
            // mudou é porque alguma outra rodada já tomou posse dos campos.
            var geracao = ++_geracaoDoCalculo;
            var entrada = _editor.Modelo;
            _calculando = true;
            BotaoCalcular.Content = "Interromper  (F5)";
            StatusText.Text = "Calculando…";
            var cronometro = Stopwatch.StartNew();

            NordaVex.Structural.Livre.ModeloLivreCalculado calculado;
            try
            {
                // Task.Run keeps the UI thread responsive, and the await resumes on WPF's
                // dispatcher context, so the field reads that follow happen on the UI thread.
                calculado = await Task.Run(() => PortaoDoRaltaVik.Calcular(entrada));
            }
            catch (Exception ex)
            {
                if (geracao != _geracaoDoCalculo) return false;
                TerminarCalculo();
                // For an AggregateException the first inner message is preferred. An aggregate
                // with no inner exceptions yields null and falls back to ex.Message.
                var causa = ex is AggregateException agregada
                    ? agregada.InnerExceptions.FirstOrDefault()?.Message
                    : null;
                causa ??= ex.Message;

                StatusText.Text = "O cálculo falhou: " + causa;
                if (!RodandoEmTeste)
                {
                    Dialogos.Erro(this, causa, "RaltaVik");
                }

                return false;
            }

            // A newer run started during the await owns the fields now, so this stale result is
            // dropped.
            if (geracao != _geracaoDoCalculo) return false;
            TerminarCalculo();
            // The elapsed time is shown with one decimal, so 2.345 seconds becomes "2.3 s".
            AdotarCalculo(calculado, entrada, $"{cronometro.Elapsed.TotalSeconds:0.0} s");
            return true;
        }
    }
}
