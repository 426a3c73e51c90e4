using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NordaVex.App.Interop;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Sections;
using NordaVex.Structural.Design;
using NordaVex.Structural.Building;
using NordaVex.Core.Model;
using NordaVex.Structural.Fabricacao;
using Microsoft.Win32;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural : Window
{
    // --- As escolhas do modelo espacial ----------------------------------------------------------

    /// <summary>Os campos das escolhas do modelo espacial.</summary>
    private void MontarEscolhasDoEspaco()
    {
        Subtitulo("Escolhas do modelo espacial");
        Texto("Vãos contraventados",
            _opcoesDoEspaco.VaosContraventados is { } v ? string.Join(", ", v.Select(n => n + 1)) : "",
            texto =>
            {
                var digitado = LerVaos(texto);
                // Text that is not blank but reads as null is an error: the options are left as
                // they were and only the status explains it.
                if (texto.Trim().Length > 0 && digitado is null)
                {
                    StatusText.Text = "Vãos contraventados: escreva os números separados por vírgula (1 é o primeiro vão).";
                    return;
                }

                if (!MesmosVaos(digitado, _opcoesDoEspaco.VaosContraventados))
                {
                    AplicarOpcoesDoEspaco(_opcoesDoEspaco with { VaosContraventados = digitado });
                }
            }).ToolTip =
            "Em branco: o primeiro e o último vão (os de extremidade, onde o vento nas empenas chega).";

        var paredes = new ComboBox { MinWidth = 160 };
        paredes.Items.Add(new ComboBoxItem { Content = "Automático", Tag = (bool?)null });
        paredes.Items.Add(new ComboBoxItem { Content = "Sim", Tag = (bool?)true });
        paredes.Items.Add(new ComboBoxItem { Content = "Não", Tag = (bool?)false });
        paredes.SelectedIndex = _opcoesDoEspaco.ContraventamentoDasParedes is null
            ? 0
            : _opcoesDoEspaco.ContraventamentoDasParedes.Value ? 1 : 2;
        paredes.SelectionChanged += (_, _) =>
        {
            // The tag null stands for automatic; a missing selection also reads as automatic.
            var valor = (paredes.SelectedItem as ComboBoxItem)?.Tag is bool b ? (bool?)b : null;
            if (valor != _opcoesDoEspaco.ContraventamentoDasParedes)
                AplicarOpcoesDoEspaco(_opcoesDoEspaco with { ContraventamentoDasParedes = valor });
        };
        Linha("Contraventamento das paredes", paredes,
            "automático: sim no pilar metálico e na base rotulada; não no pré-moldado engastado, que segura o vento longitudinal pelo próprio pilar em balanço");

        Marcar("Pilares de empena (oitões)", _opcoesDoEspaco.PilaresDeEmpena,
            v => AplicarOpcoesDoEspaco(_opcoesDoEspaco with { PilaresDeEmpena = v }),
            "os pilares das paredes de frente e de fundo, que levam o vento da empena à cobertura e à fundação");
        if (_opcoesDoEspaco.PilaresDeEmpena)
        {
            Numero("Espaçamento máximo dos pilares de empena (m)", _opcoesDoEspaco.EspacamentoMaximoDaEmpenaM, v =>
            {
                // Values under 1 m are ignored and the field keeps its old option; the 1e-9
                // tolerance avoids a rebuild when the same number is entered again.
                if (v >= 1 && Math.Abs(v - _opcoesDoEspaco.EspacamentoMaximoDaEmpenaM) > 1e-9)
                    AplicarOpcoesDoEspaco(_opcoesDoEspaco with { EspacamentoMaximoDaEmpenaM = v });
            }, "os pilares caem nas linhas de terça; este é o maior vão entre eles (o das longarinas da empena)");
        }

        if (_projeto.FechamentoEmPlacas)
            Explicacao($"Paredes em placas de concreto de {_projeto.AlturaDaPlacaM:0.##} m (etapa Pilar e fundação): sem longarinas, " +
                       "o pilar de empena travado na altura de cada placa.");
        else
            Numero("Espaçamento das longarinas (m)", _opcoesDoEspaco.EspacamentoDasLongarinasM, v =>
            {
                // Rail spacing below 0.5 m is ignored, as are changes within 1e-9 of the current
                // value.
                if (v >= 0.5 && Math.Abs(v - _opcoesDoEspaco.EspacamentoDasLongarinasM) > 1e-9)
                    AplicarOpcoesDoEspaco(_opcoesDoEspaco with { EspacamentoDasLongarinasM = v });
            }, "na altura da parede; trava o pilar de empena no plano dela");

        Marcar("A telha trava a cobertura (diafragma)", _opcoesDoEspaco.TelhaComoDiafragma,
            v => AplicarOpcoesDoEspaco(_opcoesDoEspaco with { TelhaComoDiafragma = v }),
            "a telha parafusada nas terças segura a cobertura no plano dela; sem ela, só o contraventamento dos vãos de ponta trava a cobertura, e o banzo de cima acompanha a deformação de lado");
        if (_opcoesDoEspaco.TelhaComoDiafragma)
            Numero("Rigidez da telha ao cisalhamento, kN/m por painel", _opcoesDoEspaco.RigidezDaTelhaKnPorM, v =>
            {
                // Only a positive stiffness is accepted; zero or a negative value would leave the
                // diaphragm without stiffness while it is still switched on.
                if (v > 0 && Math.Abs(v - _opcoesDoEspaco.RigidezDaTelhaKnPorM) > 1e-9)
                    AplicarOpcoesDoEspaco(_opcoesDoEspaco with { RigidezDaTelhaKnPorM = v });
            }, "2.000 é o lado baixo da telha trapezoidal de aço parafusada em todas as ondas; o fabricante da telha dá o do produto");

        Marcar("Segunda ordem (P-Δ, NBR 8800:2008, 4.9.7)", _opcoesDoEspaco.SegundaOrdem,
            v => AplicarOpcoesDoEspaco(_opcoesDoEspaco with { SegundaOrdem = v }),
            "forças nocionais de 0,3% e rigidez a 80%; desligada, a análise é de primeira ordem e as barras do pórtico ficam com o K do plano");
    }

    /// <summary>O que o campo diz: os números inteiros separados por vírgula, ponto e vírgula ou espaço
    /// (o primeiro vão conta um). Null: não é uma lista de vãos — vazio ou número que não vale.</summary>
    private static IReadOnlyList<int> LerVaos(string texto)
    {
        // An empty field returns null, which means the default bays (the first and the last) and
        // not "no bays"; the caller tells it apart from a bad entry by checking the text.
        if (texto.Trim().Length == 0) return null;
        var vaos = new List<int>();
        foreach (var parte in texto.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Any part that is not an integer of 1 or more discards the whole list, so a typing
            // error never applies only part of it.
            if (!int.TryParse(parte, out var n) || n < 1) return null;
            // The user counts bays from 1 and the model from 0, so "1, 3" is stored as 0 and 2.
            vaos.Add(n - 1);
        }

        // Duplicates are removed and the list is sorted, so "3,1,3" and "1 3" become the same list
        // and MesmosVaos does not apply a change that has no effect.
        return vaos.Distinct().OrderBy(v => v).ToList();
    }

    private static bool MesmosVaos(IReadOnlyList<int> a, IReadOnlyList<int> b) =>
        (a is null && b is null) || (a is not null && b is not null && a.SequenceEqual(b));

    /// <summary>O resultado do espaço: se passa, o aproveitamento, o tempo da análise, a comparação com o
    /// plano, o fechamento, os deslocamentos e os avisos.</summary>
    private void MontarResultadoDoEspaco(GalpaoEspacialCalculado e)
    {
        var manchete = new TextBlock
        {
            Text = $"{(e.Passa ? "Passa" : "NÃO PASSA")}  ·  aproveitamento {e.Aproveitamento:P0}  ·  λcr {(double.IsFinite(e.FatorDeFlambagem) ? e.FatorDeFlambagem.ToString("0.0", Pt) : "—")}",
            FontFamily = (System.Windows.Media.FontFamily)FindResource("FonteDeTitulo"),
            FontSize = 22,
            Foreground = (Brush)FindResource("TextoDestaque"),
        };
        Formulario.Children.Add(manchete);
        Explicacao($"{e.Modelo.Porticos} pórticos, {e.Modelo.Modelo.Barras.Count:N0} barras, {e.Resultados.Count} combinações, " +
                   $"em {e.Tempo.TotalSeconds:0.0} s. Contraventamento e escoras: {e.MassaDoContraventamentoKg:N0} kg.");
        if (!e.Passa)
            Alerta("Há verificações não atendidas no espaço — as barras em vermelho no desenho.", true);
        if (_barra3DEscolhida is { } escolhida && e.Verificacoes.TryGetValue(escolhida, out var pecaDoEspaco))
            MontarBarraDoEspaco(pecaDoEspaco);

        Subtitulo("O plano ao lado do espaço");
        var comparacao = Grade(220);
        Coluna(comparacao, "Grupo", nameof(ComparacaoDoGrupo.Grupo), 210);
        Coluna(comparacao, "Pórtico plano", nameof(ComparacaoDoGrupo.Plano), 100);
        Coluna(comparacao, "Espaço", nameof(ComparacaoDoGrupo.Espaco), 90);
        comparacao.ItemsSource = e.Comparacao
            .Select(g => new
            {
                g.Grupo,
                Plano = g.Plano.ToString("P0", Pt),
                Espaco = g.Espaco.ToString("P0", Pt),
            })
            .ToList();
        Formulario.Children.Add(comparacao);
        Explicacao("O pior aproveitamento de cada grupo nos dois modelos. Uma diferença grande é o que o plano não estava vendo — " +
                   "a segunda ordem, a terça como escora do contraventamento, o vento ao longo do galpão.");

        Subtitulo("O que só o espaço dimensiona");
        foreach (var (grupo, perfil) in e.PerfisDoEspaco)
        {
            var pior = e.PiorPorGrupo.TryGetValue(grupo, out var v) ? $" — {v.Aproveitamento:P0}" : "";
            Explicacao($"{grupo}: {perfil.Nome}{pior}");
        }

        Subtitulo("Fechamento");
        foreach (var f in e.Longarinas)
            Explicacao($"{f.Nome}: {f.Perfil.Nome}, vão de {f.VaoM:0.##} m a cada {f.EspacamentoM:0.##} m — " +
                       $"{f.Verificacao.Aproveitamento:P0} {(f.Verificacao.Passa ? "OK" : "NÃO PASSA")}, {f.MassaKg:N0} kg");
        Explicacao($"Fechamento (pilares de empena e longarinas): {e.MassaDoFechamentoKg:N0} kg.");

        Subtitulo("Deslocamentos e estabilidade");
        foreach (var des in new[] { e.DeslocamentoTransversal, e.DeslocamentoLongitudinal })
            Explicacao($"{des.Nome}: {des.Detalhe} — {des.Aproveitamento:P0} {(des.Passa ? "OK" : "NÃO PASSA")}");
        // The critical load factor may not be finite when no buckling mode was found; then only
        // the headline shows a dash.
        if (double.IsFinite(e.FatorDeFlambagem))
            Explicacao($"Fator de carga crítica: {e.FatorDeFlambagem:0.0} ({e.CombinacaoDaFlambagem}), num modo dominado por {e.GrupoDaFlambagem.ToLowerInvariant()}.");

        // Warnings from the analysis and from the model builder can repeat, so they are merged and
        // shown once each.
        var avisos = e.Avisos.Concat(e.Modelo.Avisos).Distinct().ToList();
        if (avisos.Count > 0)
        {
            Subtitulo("Hipóteses e avisos");
            foreach (var aviso in avisos)
                Alerta("• " + aviso, false);
        }
    }

    /// <summary>A barra escolhida na vista 3D do espaço: peça, perfil, aproveitamento, cada verificação
    /// com o seu detalhe e os avisos.</summary>
    private void MontarBarraDoEspaco(ResultadoDaVerificacao v)
    {
        Subtitulo("Barra escolhida: " + v.Peca);
        Explicacao($"{v.Perfil} — {v.Aproveitamento:P0} {(v.Passa ? "OK" : "NÃO PASSA")}");
        foreach (var c in v.Verificacoes)
            Explicacao($"• {c.Nome} ({c.Item}): {c.Aproveitamento:P0} — {c.Detalhe}");
        foreach (var aviso in v.Avisos)
            Alerta("• " + aviso, false);
    }

    /// <summary>O galpão na vista 3D do espaço. Sem modelo, só o fundo e a legenda; fora da etapa Espaço,
    /// ou com o sólido ligado, o prédio sólido; senão, o arame com o aproveitamento de cada barra.</summary>
    private void DesenharEspaco(SKCanvas canvas, SKRect area)
    {
        // The 3D renderer takes its colours from the 2D renderer each frame, so a theme change
        // reaches both views.
        _renderer3D.Fundo = _renderer.Fundo;
        _renderer3D.Tinta = _renderer.Tinta;
        _renderer3D.Apagado = _renderer.Apagado;
        var modelo = ModeloEspacialNaTela();
        if (modelo is null)
        {
            canvas.Clear(_renderer.Fundo);
            LegendaDaVista.Text = _calculado is null ? "calcule (F5) para ver o galpão no espaço" : "";
            return;
        }

        _renderer3D.EnquadrarSeNovo(modelo);
        var espacial = EspacialAtual();
        // Without a spatial result the map stays null, and the wireframe is drawn without
        // utilisation colours.
        var aproveitamentoPorBarra = espacial?.Verificacoes.ToDictionary(kv => kv.Key, kv => kv.Value.Aproveitamento);
        var falta = _espacoEmCurso is not null ? "conferindo no espaço…" : espacial is null ? "modelo montado — clique em Conferir no espaço" : null;
        // Outside the Espaço step the 3D view shows only the building outline in colour, because
        // there is no per-bar result to draw.
        var foraDoEspaco = _etapa != EtapaDoCalculo.Espaco;
        if (_solido3D || foraDoEspaco)
        {
            canvas.Clear(_renderer.Fundo);
            canvas.Save();
            canvas.Translate(area.Left, area.Top);
            Galpao3DSolido.Desenhar(canvas, modelo, foraDoEspaco ? VistaColorida(modelo) : VistaSolida(modelo), _renderer3D.Camera,
                area.Width, area.Height, fundoClaro: _renderer.Fundo.Red + _renderer.Fundo.Green + _renderer.Fundo.Blue > 384);
            canvas.Restore();
        }
        else
            _renderer3D.Desenhar(canvas, area, modelo, aproveitamentoPorBarra, _barra3DEscolhida, falta, _pixelsPorDip);
        LegendaDaVista.Text = $"{modelo.Porticos} pórticos · {modelo.Modelo.Barras.Count:N0} barras" +
            (espacial is null ? "" : $" · aproveitamento máximo {espacial.Aproveitamento:P0}");
    }

    /// <summary>Clique na vista 3D do espaço: escolhe a barra mais próxima; na etapa Espaço a etapa é
    /// remontada, nas outras é escolhida a barra correspondente do pórtico.</summary>
    private void EscolherBarra3DEm(SKRect area, double x, double y)
    {
        var modelo = ModeloEspacialNaTela();
        if (modelo is null)
            return;
        _renderer3D.EnquadrarSeNovo(modelo);
        // The pick tolerance of 10 is in device-independent units, scaled to pixels so the reach
        // under the cursor is the same on any screen density.
        var barraDoEspaco = _renderer3D.BarraEm(modelo, area, x, y, 10f * _pixelsPorDip);
        _barra3DEscolhida = barraDoEspaco?.Id;
        Desenho.InvalidateVisual();
        if (_etapa == EtapaDoCalculo.Espaco)
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Espaco));
        else if (barraDoEspaco is not null && BarraDoPorticoNo3D(modelo, barraDoEspaco) is { } indice)
            EscolherBarra(indice);
    }

    /// <summary>Pressiona sobre a vista 3D do espaço: começa um possível giro de câmera.</summary>
    private bool PressionarNoEspaco(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!No3D) return false;
        _arrasto3D = e.GetPosition(Desenho);
        _arrastou3D = false;
        Desenho.CaptureMouse();
        e.Handled = true;
        return true;
    }

    /// <summary>Move sobre a vista 3D do espaço: arrastar gira o galpão (com Shift, move o olhar);
    /// só passar o mouse não faz nada.</summary>
    private bool MoverNoEspaco(System.Windows.Input.MouseEventArgs e)
    {
        if (!No3D || _arrasto3D is not { } origem) return false;
        var atual = e.GetPosition(Desenho);
        var dx = atual.X - origem.X;
        var dy = atual.Y - origem.Y;
        if (!_arrastou3D && Math.Abs(dx) + Math.Abs(dy) < 4)
            return true; // o clique, não um arrasto: nada se move e o clique escolhe a barra
        _arrastou3D = true;
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
            _renderer3D.Camera.Deslocar(dx * _pixelsPorDip, dy * _pixelsPorDip, Desenho.ActualHeight * _pixelsPorDip);
        else
            _renderer3D.Camera.Orbitar(-dx * 0.01, dy * 0.01);
        // The origin moves to the current point, so each move event applies only the increment
        // since the last one; keeping the first press point would compound the rotation.
        _arrasto3D = atual;
        Desenho.InvalidateVisual();
        return true;
    }

    /// <summary>Solta sobre a vista 3D do espaço: sem arrasto, é o clique que escolhe a barra.</summary>
    private bool SoltarNoEspaco(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!No3D || _arrasto3D is null) return false;
        // The drag state is cleared before picking, so a release is handled only once even if
        // picking raises new events.
        _arrasto3D = null;
        if (!_arrastou3D)
        {
            var p = e.GetPosition(Desenho);
            // The rectangle and the point are converted from device-independent units to pixels
            // with the same factor, so the pick hits the bar that the renderer drew in pixels.
            EscolherBarra3DEm(new SKRect(0, 0, (float)(Desenho.ActualWidth * _pixelsPorDip), (float)(Desenho.ActualHeight * _pixelsPorDip)),
                p.X * _pixelsPorDip, p.Y * _pixelsPorDip);
        }
        return true;
    }

    /// <summary>Roda do mouse: no editor da tesoura, amplia em volta do cursor; na vista 3D do espaço,
    /// aproxima ou afasta.</summary>
    private void AoRolarNoDesenho(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // In the truss editor the wheel zooms about the cursor, scaled to pixels; it is handled
        // there and never reaches the 3D camera.
        if (_etapa == EtapaDoCalculo.EditarTesoura && _editor is not null)
        {
            var cursor = e.GetPosition(Desenho);
            _editor.Livre.Vista.Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15, cursor.X * _pixelsPorDip, cursor.Y * _pixelsPorDip);
            Desenho.InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (!No3D) return;
        // Each wheel notch scales the distance by 1.15 or by its inverse, so zooming in and then
        // out returns to the same view.
        _renderer3D.Camera.Aproximar(e.Delta > 0 ? 1.15 : 1 / 1.15);
        Desenho.InvalidateVisual();
        e.Handled = true;
    }


    // --- Teste: a fábrica e as pranchas, com a tela --------------------------------------------

    /// <summary>A fábrica do cálculo em curso, para os testes.</summary>
    internal FabricacaoDoGalpao FabricacaoDeTeste => FabricacaoAtual();

    internal OpcoesDeFabricacao OpcoesDeFabricacaoDeTeste => _opcoesDeFabricacao;

    internal void MudarOpcoesDeFabricacaoDeTeste(Func<OpcoesDeFabricacao, OpcoesDeFabricacao> mudanca) =>
        AplicarOpcoesDeFabricacao(mudanca(_opcoesDeFabricacao));

    internal bool GravarArquivosDaFabricaDeTeste(string pasta) => GravarArquivosDaFabrica(pasta);

    internal DesenhoGerado PranchasParaONordaVexDeTeste() => PranchasParaONordaVex();

    internal bool AbrirPranchasNoNordaVexDeTeste() => AbrirPranchasNoNordaVex();

    /// <summary>As saídas da fábrica com o calculado em curso, para o teste.</summary>
    internal bool SaidasDeFabricacaoHabilitadasDeTeste => PodeMandarParaAFabrica();

    internal int FolhaNaPreviaDeTeste => _folhaNaPrevia;

    internal void EscolherFolhaDeTeste(int folha) => EscolherFolha(folha);

    /// <summary>A prévia da fábrica desenhada num bitmap, do mesmo jeito que sai na tela, para o teste.</summary>
    internal SKBitmap DesenharPreviaDaFabricacaoDeTeste(int largura = 800, int altura = 560)
    {
        var bitmap = new SKBitmap(largura, altura);
        using var canvas = new SKCanvas(bitmap);
        DesenharPreviaDaFabricacao(canvas, new SKRect(0, 0, largura, altura));
        return bitmap;
    }

    // --- A fábrica: as escolhas gravadas, a fabricação do cálculo e o pacote de produção --------

    /// <summary>O arquivo das escolhas da fábrica, na pasta das configurações.</summary>
    private static string CaminhoDaFabricacao => Path.Combine(AppSettings.Pasta, "fabricacao.json");

    /// <summary>As escolhas da fábrica gravadas; sem arquivo, ou com arquivo que não se lê, as padrão.</summary>
    internal static OpcoesDeFabricacao CarregarOpcoesDeFabricacao()
    {
        try
        {
            // A file that cannot be read or parsed falls back to the default options, so a damaged
            // file never stops the window from opening.
            return File.Exists(CaminhoDaFabricacao)
                ? OpcoesDeFabricacao.DeJson(File.ReadAllText(CaminhoDaFabricacao))
                : new OpcoesDeFabricacao();
        }
        catch (Exception)
        {
            return new OpcoesDeFabricacao();
        }
    }

    private void GravarOpcoesDeFabricacao()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Pasta);
            // The file is written in UTF-8 without a byte order mark.
            File.WriteAllText(CaminhoDaFabricacao, _opcoesDeFabricacao.ParaJson(), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para gravar as escolhas da fábrica: " + ex.Message;
        }
    }

    /// <summary>O pacote de produção do cálculo em curso. Null enquanto não dá para mandar à fábrica.</summary>
    internal PacoteDeProducao PacoteDeProducaoAtual()
    {
        // The package is offered only for a calculation that passes and is not out of date;
        // otherwise the result is null and nothing is sent.
        if (!PodeMandarParaAFabrica() || FabricacaoAtual() is not { } fabricacao)
            return null;
        // A blank job name falls back to NomeDaObra; the name is trimmed so that surrounding
        // spaces do not reach the package.
        return PacoteDeProducao.Montar(fabricacao, _obra.Trim().Length > 0 ? _obra.Trim() : NomeDaObra(),
            "RaltaVik " + NordaVex.Structural.Normas.VersaoDoPrograma, DateTime.Now);
    }

    /// <summary>Manda o pacote de produção ao sistema de gestão configurado.</summary>
    private async void MandarProducaoAoSite()
    {
        var pacote = PacoteDeProducaoAtual();
        if (pacote is null)
            return;
        var endereco = AppSettings.Carregar().UrlDoSistema;
        // With no system address configured, nothing is sent and the user is told which command
        // sets it.
        if (endereco.Length == 0)
        {
            Falhou("O endereço do sistema de gestão não está configurado: no NordaVex, use o comando SISTEMA.");
            return;
        }

        var resposta = await EnvioAoSite.ProducaoAsync(this, endereco, pacote.ParaJson());
        // A null reply leaves the status as it is; any text the sending returns is shown.
        if (resposta is not null)
            StatusText.Text = resposta;
    }

    /// <summary>A fabricação do cálculo em curso, montada uma vez por cálculo. Null sem cálculo ou se falhou.</summary>
    private FabricacaoDoGalpao FabricacaoAtual()
    {
        if (_calculado is null)
            return null;
        // Reuse is keyed on reference identity with the current calculation: a new calculation
        // object always rebuilds the fabrication, even if its contents are equal.
        if (_fabricacao is { } pronta && ReferenceEquals(pronta.Calculo, _calculado))
            return pronta;
        try
        {
            _fabricacao = NordaVex.Structural.Fabricacao.Fabricacao.Montar(_calculado, _opcoesDeFabricacao);
        }
        catch (Exception ex)
        {
            // On failure the field stays null, so the next call tries to build again and sets the
            // status text again; the caller sees null and the package is not offered.
            _fabricacao = null;
            StatusText.Text = "A fabricação falhou: " + ex.Message;
        }
        return _fabricacao;
    }

    /// <summary>Esquece a fabricação, as pranchas da prévia e a imagem da folha.</summary>
    private void EsquecerFabricacao()
    {
        _fabricacao = null;
        _pranchasDaPrevia = null;
        // The fifth item of the cached sheet image owns native memory and is disposed before the
        // reference is dropped; clearing it without Dispose would leak it.
        _imagemDaFolha?.Item5.Dispose();
        _imagemDaFolha = null;
    }

    private bool PodeMandarParaAFabrica() =>
        _calculado is { Passa: true } && !_desatualizado && FabricacaoAtual() is not null;

    /// <summary>Corrige, grava e aplica as escolhas da fábrica.</summary>
    private void AplicarOpcoesDeFabricacao(OpcoesDeFabricacao novas)
    {
        var corrigidas = novas.Corrigida();
        // Comparing the JSON of the corrected and the typed options detects any value that
        // Corrigida replaced, without listing the fields one by one.
        var mudou = corrigidas.ParaJson() != novas.ParaJson();
        _opcoesDeFabricacao = corrigidas;
        // The corrected options are written to disk, not the typed ones, so an out-of-range value
        // never reaches the file that the next session loads.
        GravarOpcoesDeFabricacao();
        // The cached fabrication was built with the old options, so it is dropped; FabricacaoAtual
        // rebuilds it on the next request.
        EsquecerFabricacao();
        if (mudou)
            StatusText.Text = "Um valor das escolhas da fábrica estava fora da faixa aceita e voltou ao padrão.";
        Desenho.InvalidateVisual();
        if (_etapa == EtapaDoCalculo.Fabricacao)
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Fabricacao));
    }
}
