using System;
using System.Linq;
using System.Windows;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace NordaVex.App;

public partial class MainWindow
{
    private (double X, double Y) MundoParaTela(Point2 p)
    {
        SKPoint pt = _viewport.Matrix.MapPoint((float)p.X, (float)p.Y);
        return (pt.X, pt.Y);
    }

    private double UnidadesPorMilimetroNaTela(DrawingTab aba)
    {
        // A escala se mede pela aba, não pela tela — é ela que gruda as grossuras.
        if (!_ui.MostrarEspessura) return 0;
        // 96 DIPs per inch divided by 25.4 mm gives 3.7795 DIPs per millimetre; multiplying by the
        // device pixel ratio gives screen pixels per millimetre.
        double milimetrosNaTela = 3.7795275590551185 * _pixelsPorDip;
        // The scale is stamped on the tab when the scene is drawn, so RegravarSeOZoomMudouMuito
        // can compare the live zoom against it later.
        aba.EscalaDaCena = aba.Viewport.Scale;
        // The floor of 1e-12 avoids dividing by zero at a degenerate scale. Example: 3.78 px/mm at
        // scale 2 gives 1.89 world units per screen millimetre.
        return milimetrosNaTela / Math.Max(aba.Viewport.Scale, 1e-12);
    }

    /// <summary>
    /// As grossuras são gravadas pela espessura em *tela* do momento em que a cena
    /// foi desenhada. Se o usuário afasta ou aproxima bastante do que estava
    /// quando a cena foi gravada, regrava.
    /// </summary>
    private void RegravarSeOZoomMudouMuito()
    {
        // Zero or a negative EscalaDaCena means no scene has been recorded with thicknesses, so
        // there is nothing to compare against.
        if (!_ui.MostrarEspessura || _aba == null || _aba.EscalaDaCena <= 0) return;
        double razao = _aba.Viewport.Scale / _aba.EscalaDaCena;
        // The band is asymmetric. Zooming in up to 1.4× or out to 0.7× keeps the recorded scene;
        // for example, a scale going from 10 to 15 gives 1.5 and triggers a re-record.
        if (razao <= 1.4 && razao >= 0.7) return; // zoom parecido: o desenho que sai é o mesmo
        AgendarReconstrucao(_aba);
    }

    private void AgendarReconstrucao()
    {
        if (_aba != null) AgendarReconstrucao(_aba);
    }

    /// <summary>
    /// Reconstrói a cena — na aba *certa*. O trabalho pode terminar depois de o usuário
    /// já ter ido mexer em outra: recorde a aba de quem pediu.
    /// </summary>
    private void AgendarReconstrucao(DrawingTab aba)
    {
        // Toda mudança feita direto no Document chama isto: a cena inteira
        // é marcada para ser gravada de novo.
        aba.Session.MarcarCenaInteira();
        // Scene creation and completion both capture the requesting tab, not _aba, so a late
        // finish still lands on the tab that asked.
        AgendarReconstrucaoDaSessao(aba);
    }

    private void AgendarReconstrucaoDaSessao(DrawingTab aba)
    {
        aba.AgendarReconstrucao(
            alvo => DesenharCena(alvo),
            () =>
            {
                // Only the tab currently shown repaints the canvas and title; a background tab
                // just refreshes the tab bar.
                if (ReferenceEquals(_aba, aba))
                {
                    CanvasView.InvalidateVisual();
                    AtualizarTitulo();
                }
                AtualizarBarraDeAbas();
            });
    }

    private SKPicture DesenharCena(DrawingTab aba) =>
        DocumentRenderer.RecordEmBlocos(aba.Session.Document, _ui.FundoClaro, UnidadesPorMilimetroNaTela(aba), _ui.RealcarModelo,
            ApagadaNaDisciplina(aba), aba.Blocos, aba.Session.ConsumirMudancasDaCena());

    /// <summary>
    /// Liga/desliga o realce laranja do desenho de elemento. Tira a pergunta
    /// "isso começou como desenho comum ou foi o programa marcando?". Não muda o projeto:
    /// reconstrói só a tela.
    /// </summary>
    private void DefinirRealceDoModelo(bool ligado)
    {
        _ui.RealcarModelo = ligado;
        SincronizarInterruptores();
        AgendarReconstrucao();
        Registrar(ligado
            ? "Realce do modelo ligado: o que está em laranja veio de PAREDE, PILAR, LAJE… o resto é desenho comum. Não sai na impressão."
            : "Realce do modelo desligado.");
    }

    private void AlternarRealceDoModelo() => DefinirRealceDoModelo(!_ui.RealcarModelo);

    private void Inverter()
        => PedirSelecaoEntao("INVERTER", () =>
        {
            // Da seleção atual, linhas ou polilinhas. O comando mexe só no que
            // tem sentido — o resto fica intacto, e NO MESMO PASSO, para um único
            // Desfazer voltar tudo.
            var comando = new ReverseEntitiesCommand(_session.Selection);
            // Zero means nothing in the selection has a direction, so nothing runs and the undo
            // stack stays untouched.
            if (comando.Quantas == 0)
            {
                Registrar("INVERTER: escolha linhas ou polilinhas — os outros objetos não têm sentido a inverter.");
                return;
            }

            _session.Run(comando);
            // This assumes Run leaves the selection unchanged; the count is everything selected
            // minus what the command actually reversed.
            int ignoradas = _session.Selection.Count - comando.Quantas;
            Registrar(
                $"{comando.Quantas} objeto(s) com o sentido invertido" +
                (ignoradas > 0 ? $"; {ignoradas} pulado(s) por não terem sentido." : "."));
            AtualizarTitulo();
        });
}
