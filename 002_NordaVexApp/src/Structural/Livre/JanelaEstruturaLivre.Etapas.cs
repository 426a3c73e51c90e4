using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaVex.App.Dialogs;
using NordaVex.App.Structural.Formularios;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Reporting;
using Microsoft.Win32;
using SkiaSharp;
namespace NordaVex.App.Structural.Livre;

/// <summary>
/// A janela da calculadora da estrutura livre: o desenho, as etapas e o cálculo.
/// </summary>
public partial class JanelaEstruturaLivre
{
    /// <summary>
    /// O sinal de cada etapa na lista, com a dica que o explica.
    /// </summary>
    private (SinalDaEtapa, string?) SinalDa(EtapaLivre etapa)
    {
        var calculado = CalculoEmDia;
        switch (etapa)
        {
            case EtapaLivre.Modelo:
                string? falta = _editor.Modelo.Problema();
                return falta is null ? (SinalDaEtapa.Nenhum, null) : (SinalDaEtapa.Reprova, falta);
            case EtapaLivre.Resultados:
                if (_calculado is null) return (SinalDaEtapa.Nenhum, "Ainda não calculado (F5)");
                // A result exists but was made from an earlier model, so it is only a warning and
                // not a failure.
                if (calculado is null) return (SinalDaEtapa.Aviso, "O modelo mudou depois do cálculo");
                return calculado.Passa ? (SinalDaEtapa.Ok, "Todas as verificações atendidas") : (SinalDaEtapa.Reprova, "Há verificações não atendidas");
            case EtapaLivre.LigacoesEFundacao:
                if (calculado is null) return (SinalDaEtapa.Nenhum, null);
                // Both the connections and every foundation must pass. An empty foundation list
                // counts as passing, because All is true on an empty sequence.
                bool passa = LigacoesDoGalpao.TodasDaEstruturaLivre(calculado).Passa
                    && FundacaoDaEstruturaLivre.Dimensionar(calculado).All(f => f.Passa);
                return passa ? (SinalDaEtapa.Ok, "Ligações e fundação atendidas") : (SinalDaEtapa.Reprova, "Há ligação ou fundação que não passa");
            case EtapaLivre.Revisar:
                // The diagnosis counts only if it was taken of the model now on screen, compared
                // by the same fingerprint as the calculation.
                if (_diagnostico is null || _diagnosticoDe != JsonDoModelo(_editor.Modelo)) return (SinalDaEtapa.Nenhum, null);
                bool temErro = _diagnostico.Any(p => p.Gravidade == GravidadeDoProblema.Erro);
                return temErro ? (SinalDaEtapa.Reprova, "O diagnóstico achou erro no modelo")
                     : _diagnostico.Count > 0 ? (SinalDaEtapa.Aviso, "O diagnóstico tem avisos")
                     : (SinalDaEtapa.Ok, "Nada a apontar");
            case EtapaLivre.ListaDeMaterial:
            case EtapaLivre.Fabricacao:
                // These steps show no verdict of their own, only whether a current calculation
                // exists.
                return (calculado is null ? (SinalDaEtapa.Nenhum, (string?)null) : (SinalDaEtapa.Ok, (string?)null));
            default:
                return (SinalDaEtapa.Nenhum, null);
        }
    }

    private void AcrescentarProximoPasso(EtapaLivre etapa)
    {
        var anterior = new DockPanel
        {
            Margin = new Thickness(0, 22, 0, 8),
            LastChildFill = false,
        };
        // Calcular direto da etapa onde esta, enquanto se monta a estrutura.
        if ((_lista.FaseDe(etapa) is "Dados" or "Estrutura") && CalculoEmDia is null && etapa != EtapaLivre.Inicio)
        {
            var calcular = new Button { Content = "Calcular  (F5)", Padding = new Thickness(14, 5, 14, 5), FontWeight = FontWeights.SemiBold };
            calcular.Click += (_, _) => PedirCalculo();
            DockPanel.SetDock(calcular, Dock.Right);
            anterior.Children.Add(calcular);
        }
        // On the last step there is no next step and no button.
        if (_lista.Seguinte(etapa) is { } seguinte)
        {
            var botao = new Button { Content = $"Próximo: {NomeDaEtapa(seguinte)}  →", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
            botao.Click += (_, _) => MostrarEtapa(seguinte);
            DockPanel.SetDock(botao, Dock.Right);
            anterior.Children.Add(botao);
        }
        var divisoria = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 10, 0, 0), Margin = new Thickness(0, 10, 0, 0), Child = anterior };
        divisoria.SetResourceReference(Border.BorderBrushProperty, "LinhaDivisoria");
        Formulario.Children.Add(divisoria);
    }

    private void MostrarEtapa(EtapaLivre etapa)
    {
        _etapa = etapa;
        _lista.Selecionar(etapa);
        // The panel is emptied before each step builds its controls, and the footer is added after
        // them, so the footer always stays last.
        Formulario.Children.Clear();
        switch (etapa)
        {
            case EtapaLivre.Inicio: MontarInicio(); break;
            case EtapaLivre.Projeto: MontarProjeto(); break;
            case EtapaLivre.ModelosProntos: MontarModelosProntos(); break;
            case EtapaLivre.Assistente: MontarAssistente(); break;
            case EtapaLivre.Importar: MontarImportar(); break;
            case EtapaLivre.Modelo: MontarModelo(); break;
            case EtapaLivre.Perfis: MontarPerfis(); break;
            case EtapaLivre.Cargas: MontarCargas(); break;
            case EtapaLivre.Resultados: MontarResultados(); break;
            case EtapaLivre.Revisar: MontarRevisar(); break;
            case EtapaLivre.LigacoesEFundacao: MontarLigacoesEFundacao(); break;
            case EtapaLivre.ListaDeMaterial: MontarListaDeMaterial(); break;
            case EtapaLivre.Fabricacao: MontarFabricacao(); break;
        }
        AcrescentarProximoPasso(etapa);
        Desenho.InvalidateVisual();
    }

    /// <summary>
    /// Agenda uma so remontagem do painel da etapa atual, por mais mudancas que cheguem antes dela.
    /// </summary>
    private void AgendarRemontar()
    {
        // The flag collapses any number of change notifications into one rebuild at Background
        // priority, after the pending input and render work.
        if (_remontarAgendado) return;
        _remontarAgendado = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before the rebuild, so a change made while the panel is rebuilt
            // schedules a new rebuild instead of being lost.
            _remontarAgendado = false;
            MostrarEtapa(_etapa);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Troca o modelo inteiro e refaz o que e do modelo.
    /// </summary>
    private void MudarModelo(Func<ModeloLivre, ModeloLivre> mudanca)
    {
        var novo = mudanca(_editor.Modelo);
        _editor.Substituir(novo);
    }

    private void AoCalcular(object sender, RoutedEventArgs e) => PedirCalculo();

    internal bool CalculandoDeTeste => _calculando;
    internal Task<bool> CalcularEmSegundoPlanoDeTeste() => CalcularPeloRaltaVik();

    /// <summary>
    /// O botão do cálculo: calcula, ou corta o cálculo que está rodando — o corte descarta o que ele entregar depois.
    /// </summary>
    private void PedirCalculo()
    {
        if (_calculando)
        {
            // Raising the generation makes the running background calculation's result be ignored
            // when it arrives, so a cut calculation never overwrites the screen.
            _geracaoDoCalculo++;
            // The button is reset here and not when the background task ends, because after a cut
            // that task may still be running.
            TerminarCalculo();
            StatusText.Text = "Cálculo interrompido.";
            return;
        }
        _ = CalcularPeloRaltaVik();
    }

    /// <summary>
    /// O calculo terminou: o botao volta a calcular.
    /// </summary>
    private void TerminarCalculo()
    {
        _calculando = false;
        BotaoCalcular.Content = "Calcular  (F5)";
    }

    private void AdotarCalculo(ModeloLivreCalculado c, ModeloLivre entrada, string? tempo = null)
    {
        _calculado = c;
        // The fingerprint is taken from the model that went into the calculation, not the current
        // one. Edits made while it ran therefore show as out of date right after.
        _calculadoDe = JsonDoModelo(entrada);
        string no = tempo is null ? "" : $" em {tempo}";
        StatusText.Text = c.Passa
            ? $"Cálculo concluído{no}: todas as verificações foram atendidas."
            : $"Cálculo concluído{no}: HÁ VERIFICAÇÕES NÃO ATENDIDAS — veja os Resultados.";
        // This is true when the model on screen no longer matches the fingerprint of the
        // calculation's input.
        if (Desatualizado) StatusText.Text += " O modelo mudou durante o cálculo: calcule de novo (F5).";
        AtualizarCoresDoResultado();
        _lista.Atualizar();
        // The list selection and the panel are set to the results step, whatever step was open
        // before the calculation.
        _lista.Selecionar(EtapaLivre.Resultados);
        MostrarEtapa(EtapaLivre.Resultados);
    }

    /// <summary>
    /// Se o modelo já mudou desde o cálculo que está na tela.
    /// </summary>
    private bool Desatualizado => _calculado is not null && JsonDoModelo(_editor.Modelo) != _calculadoDe;

    /// <summary>
    /// O resultado que ainda corresponde ao modelo que está na tela — null se não foi calculado ou se mudaram o modelo.
    /// </summary>
    private ModeloLivreCalculado? CalculoEmDia => _calculado is null || Desatualizado ? null : _calculado;

    /// <summary>
    /// Calcula o modelo que está na tela e mostra os resultados.
    /// </summary>
    internal bool Calcular()
    {
        if (PortaoDoRaltaVik.Recusa("calcular") is { } recusa)
        {
            StatusText.Text = recusa;
            return false;
        }
        if (_editor.Modelo.Problema() is { } problema)
        {
            StatusText.Text = problema;
            // In tests the message goes only to the status bar, so no modal dialog blocks the run.
            if (!RodandoEmTeste) Dialogos.Alertar(this, problema, "RaltaVik");
            return false;
        }
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            ModeloLivre modelo = _editor.Modelo;
            // The same captured model is used for the calculation and the fingerprint, so both
            // describe the same input.
            AdotarCalculo(CalculoLivre.Calcular(modelo), modelo);
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "O cálculo falhou: " + ex.Message;
            if (!RodandoEmTeste) Dialogos.Erro(this, ex.Message, "RaltaVik");
            return false;
        }
        finally
        {
            // The wait cursor is cleared even when the calculation throws.
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Leva o resultado em dia para o desenho, os perfis dos grupos e o resumo.
    /// </summary>
    private void AtualizarCoresDoResultado()
    {
        ModeloLivreCalculado? calculado = CalculoEmDia;
        // The utilizations are applied to bars by position. If the counts differ, the result is
        // not used, so values never land on the wrong bars.
        bool valido = calculado is not null && calculado.Barras.Count == _editor.Modelo.Barras.Count;
        // Utilization colours appear only when a current result exists and the display option is
        // on; otherwise the list is null.
        _editor.Aproveitamentos = valido && _mostrarAproveitamento ? calculado!.Barras.Select(b => b.Aproveitamento).ToList() : null;
        _editor.Calculado = valido ? calculado : null;
        PreencherCombinacoes(valido ? calculado : null);
        BotaoMemorial.IsEnabled = valido;
        // Group names are matched ignoring case.
        var perfis = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (GrupoLivre grupo in _editor.Modelo.GruposEmUso())
        {
            // A group's fixed profile takes precedence over the one chosen by the calculation.
            if (grupo.PerfilFixo is { } fixo) perfis[grupo.Nome] = fixo;
            else if (calculado?.Perfis.GetValueOrDefault(grupo.Nome) is { } perfil) perfis[grupo.Nome] = perfil.Nome;
        }
        _editor.PerfisDosGrupos = perfis;
        ResumoText.Text = calculado is not null
            ? $"{calculado.MassaKg:N0} kg de aço  ·  {calculado.Barras.Count} barras  ·  aproveitamento {calculado.Barras.Select(b => b.Aproveitamento).DefaultIfEmpty(0.0).Max():P0}"
              + (calculado.Passa ? "" : "  ·  NÃO PASSA")
            : Desatualizado ? "resultado desatualizado — calcule de novo (F5)" : "";
        Desenho.InvalidateVisual();
    }

    /// <summary>
    /// O modelo no formato em que se compara se ele mudou, sem os dados da obra.
    /// </summary>
    private static string JsonDoModelo(ModeloLivre m) => ArquivoLivre.ParaJson(new EstruturaGravada(m, "", "", ""));

    /// <summary>
    /// O documento inteiro, como seria gravado.
    /// </summary>
    private string JsonCompleto() => ArquivoLivre.ParaJson(new EstruturaGravada(_editor.Modelo, _obra, _cliente, _responsavel) { Descricao = _descricao });

    /// <summary>
    /// Se ha alteracoes desde a ultima gravacao.
    /// </summary>
    bool Sujo => JsonCompleto() != _salvo;

    /// <summary>
    /// O nome da estrutura aberta.
    /// </summary>
    private void AtualizarTitulo()
    {
        string nome = _caminho is null ? "estrutura nova" : Path.GetFileNameWithoutExtension(_caminho);
        bool sujo = Sujo;
        Title = $"RaltaVik — {nome}{(sujo ? " *" : "")}";
        NomeDoArquivo.Text = _caminho is null ? (sujo ? "estrutura nova (não salva)" : "estrutura nova") : Path.GetFileName(_caminho) + (sujo ? "  — alterada" : "");
    }

    /// <summary>
    /// O Novo na barra: uma estrutura nova, esquecendo o arquivo de antes.
    /// </summary>
    private void AoNovo(object sender, RoutedEventArgs e) => Novo();

    /// <summary>
    /// O Abrir na barra: confirma o que não foi salvo e lê o arquivo.
    /// </summary>
    private void AoAbrir(object sender, RoutedEventArgs e) => Abrir();

    /// <summary>
    /// O Salvar na barra: no mesmo arquivo, ou pergunta o nome na primeira vez.
    /// </summary>
    private void AoSalvar(object sender, RoutedEventArgs e) => Salvar();

    /// <summary>
    /// Abre o calculo do galpao.
    /// </summary>
    private void AoAbrirGalpao(object sender, RoutedEventArgs e) => App.AbrirModulo(ModuloDoPrograma.Calculo);

    /// <summary>
    /// Abre a calculadora da ligacao aco × concreto.
    /// </summary>
    private void AoLigacaoAcoConcreto(object sender, RoutedEventArgs e) => App.AbrirLigacaoAcoConcreto();

    /// <summary>
    /// O PDF do calculo: a memoria mais as figuras.
    /// </summary>
    private void AoGerarMemorial(object sender, RoutedEventArgs e)
    {
        // Without a current result there is nothing to report, so the dialog never opens.
        if (CalculoEmDia is null) return;
        var dialogo = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = string.IsNullOrWhiteSpace(_obra) ? "Memorial de cálculo.pdf" : $"Memorial — {_obra}.pdf",
            DefaultExt = ".pdf",
        };
        if (dialogo.ShowDialog(this) != true) return;
        // The file is offered for opening only when it was written and the app is not under test.
        if (GravarMemorial(dialogo.FileName) && !RodandoEmTeste
            && Dialogos.Confirmar(this, "Memorial gravado. Abrir agora?", "RaltaVik"))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialogo.FileName) { UseShellExecute = true });
    }

    /// <summary>
    /// Grava o memorial do calculo que esta em dia.
    /// </summary>
    internal bool GravarMemorial(string caminho)
    {
        ModeloLivreCalculado? c = CalculoEmDia;
        // The report uses only a result that still matches the model on screen.
        if (c is null) return false;
        try
        {
            Memorial memorial = MemorialDaEstruturaLivre.Montar(c, _obra, _cliente, _responsavel, _descricao);
            // The cover uses the solid figure, which DesenharFigura draws separately.
            memorial.FiguraDaCapa = "livre-solido";
            MemorialPdf.Gravar(memorial, caminho,
                figuras: (canvas, area, chave) => DesenharFigura(c, canvas, area, chave));
            StatusText.Text = $"Memorial gravado em {caminho}";
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para gravar o memorial: " + ex.Message;
            if (!RodandoEmTeste) Dialogos.Erro(this, StatusText.Text, "RaltaVik");
            return false;
        }
    }

    /// <summary>
    /// Desenha a figura do memorial que a chave pede.
    /// </summary>
    internal static void DesenharFigura(ModeloLivreCalculado c, SKCanvas canvas, SKRect area, string chave)
    {
        // Any other key draws through a new editor off screen, not the one in the window. An
        // unknown key falls through to the strong-axis moment view.
        if (chave == "livre-solido") { DesenharSolido(c, canvas, area.Width, area.Height); return; }
        var editor = new EditorLivreNaTela(c.Modelo)
        {
            Calculado = c,
            MostrarCargas = false,
        };
        // The view is given its size before Enquadrar, so the framing fits the report area.
        editor.Vista.Preparar(area.Width, area.Height);
        editor.Vista.Modo = ModoDaVista.TresD;
        editor.Vista.Enquadrar(c.Modelo);
        editor.PerfisDosGrupos = c.Perfis.ToDictionary(p => p.Key, p => p.Value.Nome);
        editor.Aproveitamentos = c.Barras.Select(b => b.Aproveitamento).ToList();
        (ResultadoNoDesenho resultado, bool numeros, bool perfis) = chave switch
        {
            "livre-modelo" => (ResultadoNoDesenho.Nenhum, true, false),
            "livre-aproveitamento" => (ResultadoNoDesenho.Aproveitamento, false, false),
            "livre-deformada" => (ResultadoNoDesenho.Deformada, false, false),
            _ => (ResultadoNoDesenho.MomentoForte, false, false),
        };
        editor.Resultado = resultado;
        editor.MostrarNumeros = numeros;
        editor.MostrarPerfis = perfis;
        var cores = new CoresDoEditor(
            SKColors.White, new SKColor(0x22, 0x26, 0x33), new SKColor(0x99, 0x9F, 0xB0), new SKColor(0xE8, 0x50, 0x0A));
        editor.Desenhar(canvas, area.Width, area.Height, cores);
    }

    /// <summary>
    /// O "sair sem salvar" normal do Windows.
    /// </summary>
    private bool PodeDescartar()
    {
        // Under test, unsaved changes are always discarded without asking.
        if (!Sujo || RodandoEmTeste) return true;
        var resposta = Dialogos.PerguntarTresSaidas(this,
            "A estrutura tem alterações que não foram salvas. Salvar antes?", "RaltaVik",
            "Salvar", "Não salvar", "Cancelar");
        // Salvar returns false if the user cancels the name dialog or the write fails, so closing
        // or replacing the structure is then cancelled.
        return resposta switch
        {
            RespostaTripla.Sim => Salvar(),
            RespostaTripla.Nao => true,
            _ => false,
        };
    }

    /// <summary>
    /// Uma estrutura nova, sem o que havia antes.
    /// </summary>
    private void Novo()
    {
        if (!PodeDescartar()) return;
        _obra = _cliente = _responsavel = _descricao = "";
        _caminho = null;
        // The old result is dropped, so it is never shown against the new model.
        _calculado = null;
        _editor.Recomecar(ModeloInicial());
        _editor.Vista.IrPara(ModoDaVista.Frente, Vetor3.Zero, _editor.Modelo);
        _editor.CasoAtivo = _editor.Modelo.Casos.FirstOrDefault()?.Nome;
        // The saved baseline is taken after the new model is in place, so a fresh structure does
        // not count as changed.
        _salvo = JsonCompleto();
        AtualizarCoresDoResultado();
        AtualizarTitulo();
        StatusText.Text = "Estrutura nova.";
        MostrarEtapa(_etapa);
    }

    /// <summary>
    /// Lê um arquivo do RaltaVik para a tela.
    /// </summary>
    private void Abrir()
    {
        if (!PodeDescartar()) return;
        var dialogo = new OpenFileDialog
        {
            Filter = "Cálculo do RaltaVik (*.raltavik)|*.raltavik",
            DefaultExt = ".raltavik",
        };
        if (dialogo.ShowDialog(this) != true) return;
        AbrirArquivo(dialogo.FileName);
    }

    /// <summary>
    /// Abre um arquivo; os de outra calculadora vao para a janela dela.
    /// </summary>
    private bool AbrirArquivo(string caminho)
    {
        try
        {
            string conteudo = File.ReadAllText(caminho);
            string tipo = ArquivoLivre.TipoDoArquivo(conteudo);
            // Files of another calculator are handed to their own window and return false, since
            // nothing was loaded here.
            if (tipo == "ancoragem")
            {
                if (!RodandoEmTeste) App.AbrirLigacaoAcoConcreto(caminho);
                StatusText.Text = "O arquivo é de uma ligação aço × concreto: ele foi aberto na calculadora dela.";
                return false;
            }
            // Anything that is neither "livre" nor "ancoragem" is treated as a shed file.
            if (tipo != "livre")
            {
                App.AbrirCalculoDeGalpao(caminho);
                StatusText.Text = "O arquivo é de um galpão: ele foi aberto na janela do galpão.";
                return false;
            }
            var entrada = ArquivoLivre.DeJson(conteudo);
            _obra = entrada.Obra;
            _cliente = entrada.Cliente;
            _responsavel = entrada.Responsavel;
            _descricao = entrada.Descricao;
            _caminho = caminho;
            // A result from the previous structure is discarded before the new model is loaded.
            _calculado = null;
            _editor.Recomecar(entrada.Modelo);
            _editor.Vista.Modo = ModoDaVista.TresD;
            _editor.Vista.Enquadrar(entrada.Modelo);
            _editor.CasoAtivo = entrada.Modelo.Casos.FirstOrDefault()?.Nome;
            // The baseline comes from the loaded document as the program would write it, so an
            // unchanged file does not count as changed.
            _salvo = JsonCompleto();
            AtualizarCoresDoResultado();
            AtualizarTitulo();
            AtualizarBarraDaVista();
            StatusText.Text = "Aberto: " + caminho;
            AnotarRecente(caminho);
            MostrarEtapa(_etapa);
            return true;
        }
        catch (Exception ex)
        {
            // The newer-version error already has a full message, so it is shown without the
            // generic prefix.
            string texto = ex is CalculoDeVersaoFuturaException ? ex.Message : "Não deu para abrir: " + ex.Message;
            StatusText.Text = texto;
            if (!RodandoEmTeste) Dialogos.Erro(this, texto, "RaltaVik");
            return false;
        }
    }

    /// <summary>
    /// Grava o arquivo no mesmo nome, ou pergunta o nome.
    /// </summary>
    private bool Salvar(bool comOutroNome = false)
    {
        if (PortaoDoRaltaVik.Recusa("salvar") is { } recusa)
        {
            StatusText.Text = recusa;
            return false;
        }
        string? caminho = _caminho;
        // With comOutroNome, the name is always asked, even when the file already has a path.
        if (caminho is null || comOutroNome)
        {
            var dialogo = new SaveFileDialog
            {
                Filter = "Cálculo do RaltaVik (*.raltavik)|*.raltavik",
                DefaultExt = ".raltavik",
                FileName = string.IsNullOrWhiteSpace(_obra) ? "Estrutura" : _obra,
            };
            // If the user cancels, nothing is written and the current path is kept.
            if (dialogo.ShowDialog(this) != true) return false;
            caminho = dialogo.FileName;
        }
        return GravarEm(caminho);
    }

    /// <summary>
    /// Grava o documento no caminho dado e passa a trabalhar nele.
    /// </summary>
    private bool GravarEm(string caminho)
    {
        try
        {
            ArquivoLivre.Gravar(caminho, new EstruturaGravada(_editor.Modelo, _obra, _cliente, _responsavel) { Descricao = _descricao });
            // The path and baseline change only after a successful write, so a failed save leaves
            // the old file as the current one.
            _caminho = caminho;
            _salvo = JsonCompleto();
            AtualizarTitulo();
            StatusText.Text = "Salvo em " + caminho;
            AnotarRecente(caminho);
            return true;
        }
        catch (Exception ex)
        {
            string texto = "Não deu para salvar: " + ex.Message;
            StatusText.Text = texto;
            if (!RodandoEmTeste) Dialogos.Erro(this, texto, "RaltaVik");
            return false;
        }
    }

    /// <summary>
    /// Fechar a janela pergunta pelo que nao foi salvo.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e)
    {
        if (RodandoEmTeste) return;
        // Cancelling the close event keeps the window open when the user cancels or the save
        // fails.
        if (!PodeDescartar()) e.Cancel = true;
    }
}
