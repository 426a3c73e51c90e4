/*
 * Saves the active tab's drawing as DWG or DXF, writes recovery copies, closes the window tab by
 * tab, and runs the concrete structure calculation on the building model. It also brings a
 * calculated shed from the calculation module through PonteComOCad into a new drawing, and sends
 * selected lines to that module as bars. Finally it rebuilds the ribbon's visible and contextual
 * tabs. Most methods read and update shared window state: _session, _source and _aba for the
 * current tab, _galpao and _perfisDoCalculo for the shed, and _abaContextual and _abaDaFaixa for
 * the ribbon. When RodandoLinhas is set, messages go to Registrar instead of dialogs.
 */
using ACadSharp;
using ACadSharp.Entities;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Building;
using NordaVex.Core.Licenca;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Structural.Loads;
using NordaVex.Io;
using NordaVex.App.Licenca;
using NordaVex.App.Dialogs;
using NordaVex.App.Palettes;
using NordaVex.App.Structural;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saves the current tab to caminho, or asks for a path when caminho is null. The steps run in
    /// this order: pick the path, confirm possible losses, back up the target, export, mark the
    /// undo history saved, drop the recovery copies, then repoint the tab at the new path.
    /// </summary>
    private void Salvar(string caminho)
    {
        if (_session == null || _source == null)
            return;

        // A tab that was never saved ignores the given path, so the user always chooses where its
        // first file goes.
        if (_aba.NuncaSalvo)
            caminho = null;

        // In read-only mode an overwrite is turned into a Save As, so the opened file is left
        // untouched.
        if (caminho != null && DireitosAtuais.SomenteLeitura)
        {
            Registrar("SALVAR: modo leitura — o desenho vai para uma cópia, com outro nome (Salvar como).");
            caminho = null;
        }

        if (caminho == null)
        {
            var dialogo = new SaveFileDialog
            {
                Filter = "Desenho DWG (*.dwg)|*.dwg|Desenho DXF (*.dxf)|*.dxf",
                Title = "Salvar desenho como",
                FileName = System.IO.Path.GetFileName(_source.Caminho),
                InitialDirectory = System.IO.Path.GetDirectoryName(_source.Caminho),
            };
            if (dialogo.ShowDialog(this) != true)
                return;
            caminho = dialogo.FileName;
            // Only a .dwg target asks for the file version; cancelling that prompt aborts the
            // save. A .dxf target skips the prompt.
            if (caminho.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) && !PerguntarVersaoDoDwg())
                return;
        }

        // The loss warning comes after the path is known, so cancelling it leaves the disk
        // unchanged.
        if (!AvisarSobrePerdas())
            return;

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The backup is made before the exporter overwrites the target, so the previous file
            // survives as .bak.
            CriarBackup(caminho);
            var resultado = new DwgExporter().Save(
                _session.Document, _source.Document, _source.HandlesImportados, caminho, _aba.VersaoDwg);
            // The history is marked saved only after Save returns. If the export throws, this line
            // is skipped and the tab keeps its unsaved changes.
            _session.Undo.MarkSaved();
            if (resultado.VersaoTrocada)
            {
                // The version the exporter fell back to is kept on the tab, so later saves and the
                // status text use what was really written.
                _aba.VersaoDwg = resultado.VersaoGravada;
                Dialogos.Avisar(this,
                    "A biblioteca de DWG não conseguiu gravar este desenho em " + DwgVersions.Nome(_aba.VersaoDwg) + "."
                    + Environment.NewLine + Environment.NewLine
                    + "Ele foi salvo em " + DwgVersions.Nome(resultado.VersaoGravada) + ".",
                    "Versão do arquivo");
            }
            // What the exporter could not write is told, so the user knows what the file lacks.
            if (resultado.Avisos.Count > 0)
                Dialogos.Avisar(this,
                    "O desenho foi salvo, mas:" + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, resultado.Avisos.Distinct().Select(a => "  • " + a)),
                    "Avisos ao salvar");
            // Both recovery copies are discarded, the one for the old path and the one for the new
            // path, because a Save As changes the path the tab tracks.
            AutoSave.Descartar(_source.Caminho);
            AutoSave.Descartar(caminho);
            // The source record is copied with the new path. GravarModelo and the title below then
            // use that path.
            _aba.Source = _source with { Caminho = caminho };
            _aba.NuncaSalvo = false;
            AtualizarBarraDeAbas();
            GravarModelo(_aba, caminho);
            InfoText.Text = $"Salvo em {System.IO.Path.GetFileName(caminho)} "
                + $"({DwgVersions.Nome(resultado.VersaoGravada)}) — {resultado.Adicionadas} incluído(s), "
                + $"{resultado.Alteradas} alterado(s), {resultado.Removidas} removido(s).";
            AtualizarTitulo();
        }
        catch (Exception ex)
        {
            // Any failure in the export or the steps after it ends up here. The tab stays marked
            // as changed, and a .bak made above is kept.
            Dialogos.Erro(this, "Não foi possível salvar:\n" + ex.Message, "NordaVex");
        }
        finally
        {
            // The wait cursor is cleared on success, on error and on the early return paths inside
            // the try.
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Returns true straight away when the source lists nothing that would be lost on save.
    /// Otherwise it lists each item by its friendly name and returns the user's answer to the
    /// report dialog.
    /// </summary>
    private bool AvisarSobrePerdas()
    {
        if (_source == null || _source.PerdasAoSalvar.Count == 0)
            return true;

        var texto = new StringBuilder();
        texto.AppendLine("Este desenho tem objetos que o NordaVex ainda não sabe regravar:");
        texto.AppendLine();
        foreach (string perda in _source.PerdasAoSalvar)
            texto.AppendLine($"  • {NomeAmigavel(perda)}");
        texto.AppendLine();
        texto.AppendLine("Se você salvar, esses objetos serão PERDIDOS no arquivo gravado.");
        texto.AppendLine("O original só é substituído se você salvar por cima dele.");
        texto.AppendLine();
        texto.AppendLine("Deseja salvar mesmo assim?");
        return Dialogos.Relatorio(this, "Atenção — risco de perda de dados", texto.ToString(),
            TomDoAviso.Atencao, true, "Salvar mesmo assim", "Cancelar");
    }

    /// <summary>
    /// Writes a recovery copy for every tab with unsaved changes, using the exporter with no
    /// version given. Nothing is written while a tool is active.
    /// </summary>
    private void GravarCopiaDeRecuperacao()
    {
        if (_tool != null)
            return;

        int gravadas = 0;
        foreach (var aba in _abas)
        {
            // Tabs with an open undo transaction are skipped because their document is in the
            // middle of an edit.
            if (!aba.TemAlteracoes || aba.Session.Undo.HasOpenTransaction)
                continue;
            try
            {
                string copia = AutoSave.CaminhoDaCopia(aba.Source.Caminho);
                new DwgExporter().Save(aba.Session.Document, aba.Source.Document, aba.Source.HandlesImportados, copia, null);
                gravadas++;
            }
            catch (Exception ex)
            {
                InfoText.Text = "Não foi possível gravar a cópia de recuperação "
                    + $"de {aba.Titulo}: {ex.Message}";
                // The first failure stops the loop, so later tabs get no copy and the success
                // message is not shown.
                return;
            }
        }
        // The time stamp is shown only when at least one copy was written.
        if (gravadas > 0)
            InfoText.Text = $"Cópia de recuperação gravada às {DateTime.Now:HH:mm}.";
    }

    /// <summary>
    /// Offers every version name taken from DwgVersions.Todas, with the tab's current version
    /// preselected. Returns false only on cancel. A name that PorNome does not resolve leaves the
    /// version unchanged but still returns true.
    /// </summary>
    private bool PerguntarVersaoDoDwg()
    {
        string atual = DwgVersions.Nome(_aba.VersaoDwg);
        string escolhida = PromptDialog.PerguntarEscolha(this, "Versão do arquivo",
            "Em que versão do AutoCAD gravar?\nVersões mais novas guardam mais coisas; as antigas abrem em mais computadores.",
            DwgVersions.Todas.Select(v => v.Item2), atual);
        if (escolhida == null)
            return false;
        if (DwgVersions.PorNome(escolhida) is { } versao)
            _aba.VersaoDwg = versao;
        return true;
    }

    /// <summary>
    /// Copies an existing target to the same name with a .bak extension, overwriting any older
    /// backup. IOException is swallowed so a failed backup does not stop the save. Other exceptions
    /// reach Salvar's handler.
    /// </summary>
    private static void CriarBackup(string caminho)
    {
        if (!File.Exists(caminho))
            return;
        try
        {
            File.Copy(caminho, System.IO.Path.ChangeExtension(caminho, ".bak"), true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Closes the tabs one by one through FecharAba, iterating a snapshot of _abas. If any tab
    /// refuses, the window close is cancelled and the settings are not stored. Tabs closed before
    /// the refusal stay closed.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e)
    {
        foreach (var aba in _abas.ToList())
        {
            if (!FecharAba(aba))
            {
                e.Cancel = true;
                return;
            }
        }
        GuardarConfiguracao();
        _doca?.FecharSoltas();
    }

    /// <summary>
    /// With no tab the title is just the program name, and the project shell is refreshed only when
    /// a tab exists.
    /// </summary>
    private void AtualizarTitulo()
    {
        if (_aba == null)
        {
            Title = NomeDoPrograma;
            return;
        }
        Title = NomeDoPrograma + " — " + _aba.TituloComMarca;
        AtualizarShellDoProjeto();
    }

    /// <summary>
    /// The calculation needs at least one area element of kind Laje and at least one column. Beams
    /// are not checked here. Errors from the calculator are reported and not rethrown.
    /// </summary>
    private void CalcularEstruturaDeConcreto()
    {
        if (!PodeModelar())
            return;

        var modelo = Modelo;
        bool temEstrutura = modelo != null
            && modelo.Elementos.Any(e => e is AreaElement area && area.Tipo.Especie == ElementKind.Laje)
            && modelo.Elementos.Any(e => e is ColumnElement);
        if (!temEstrutura)
        {
            const string falta = "Não há estrutura para calcular. Desenhe no modelo ao menos uma LAJE e os PILARES (e as VIGAS que fecham os painéis) e rode o comando de novo.";
            if (RodandoLinhas)
                Registrar("Estrutura de concreto: " + falta);
            else
                Dialogos.Avisar(this, falta, "Estrutura de concreto");
            return;
        }

        ResultadoDaResidencia resultado;
        try
        {
            // DadosDaCasa supplies the building data and _ultimaUnidade the drawing unit used to
            // read the model's coordinates.
            resultado = EstruturaDeConcreto.Calcular(modelo, _ultimaUnidade, DadosDaCasa(modelo));
        }
        catch (Exception ex)
        {
            if (RodandoLinhas)
                Registrar("Estrutura de concreto: não foi possível calcular — " + ex.Message);
            else
                Dialogos.Erro(this, "Não foi possível calcular a estrutura: " + ex.Message, "Estrutura de concreto");
            return;
        }

        // In line mode only a one-line summary with counts, pass or fail, concrete volume and the
        // frame summary is logged. Otherwise the full report dialog is shown.
        if (RodandoLinhas)
        {
            Registrar($"Estrutura de concreto: {resultado.Lajes.Count} laje(s), {resultado.Vigas.Count} viga(s), "
                + $"{resultado.Pilares.Count} pilar(es), {resultado.Sapatas.Count} sapata(s); "
                + $"{(resultado.Passa ? "tudo passou" : "HÁ ELEMENTOS QUE NÃO PASSARAM")}; "
                + $"concreto ≈ {resultado.Quantidades.ConcretoM3:0.0} m³."
                + ResumoDoPortico(resultado));
            return;
        }
        Dialogos.Relatorio(this, "Estrutura de concreto da residência", EstruturaDeConcreto.Relatorio(resultado),
            TomDoAviso.Informacao, false, "Continuar", "Cancelar");
    }

    /// <summary>
    /// Returns null when the model has no wind data. The stored category is clamped to 1..5 before
    /// the cast to CategoriaDeTerreno: 0 becomes 1 and 7 becomes 5. The neighbourhood flag is then
    /// copied onto the defaults.
    /// </summary>
    internal static DadosDoVentoDaResidencia VentoParaOCalculo(BuildingModel modelo)
    {
        var vento = modelo.Vento;
        if (vento == null)
            return null;
        return DadosDoVentoDaResidencia.Padrao(vento.V0, (CategoriaDeTerreno)Math.Clamp(vento.Categoria, 1, 5), vento.Cidade)
            with { ComEfeitoDeVizinhanca = vento.ComVizinhanca };
    }

    /// <summary>
    /// Returns an empty string when there is no frame result or it has no directions. Otherwise the
    /// text starts with a space so it can be appended to the summary. The larger of AlfaX and AlfaY
    /// is shown against Alfa1: with AlfaX 0.42 and AlfaY 0.55, 0.55 is shown.
    /// </summary>
    private static string ResumoDoPortico(ResultadoDaResidencia r)
    {
        var portico = r.Portico;
        if (portico == null || portico.Direcoes == null || portico.Direcoes.Count == 0)
            return "";
        return $" Pórtico espacial: {(portico.NosFixos ? "nós fixos" : "NÓS MÓVEIS")}, "
            + $"α {Math.Max(portico.AlfaX, portico.AlfaY):0.00}/{portico.Alfa1:0.00}, γz {portico.GamaZ:0.000}, "
            + $"deslocamento no topo {portico.DeslocamentoNoTopoMm:0.0} mm (limite {portico.LimiteNoTopoMm:0.0}).";
    }

    /// <summary>
    /// Internal hooks that expose the shed import, its parameters and its profiles to tests.
    /// </summary>
    internal bool TrazerDoRaltaVikDeTeste() => TrazerDoRaltaVik();

    internal GalpaoParametros GalpaoDeTeste => _galpao;

    internal PerfisCalculados? PerfisDoCalculoDeTeste => _perfisDoCalculo;

    /// <summary>
    /// Opens a new blank tab named after the generated drawing and draws its entities against that
    /// tab's document. They are added through one AddEntitiesCommand run by the session, and
    /// nothing is run when the list is empty. The panels, the zoom and the title are then
    /// refreshed.
    /// </summary>
    internal void AbrirDesenhoGerado(DesenhoGerado gerado)
    {
        var aba = NovaAbaEmBranco(gerado.Nome, gerado.Unidade);
        var entidades = gerado.Desenhar(aba.Session.Document);
        if (entidades.Count > 0)
            aba.Session.Run(new AddEntitiesCommand(entidades, System.IO.Path.GetFileNameWithoutExtension(gerado.Nome), false));
        AtualizarAbasDeLayout();
        AbrirNavegadorSeHouverPrancha();
        AtualizarPainelDeCamadas();
        ZoomEstendido();
        AtualizarTitulo();
        Registrar(gerado.Recado);
    }

    /// <summary>
    /// Returns false when there is no calculated shed, when its parameters report a problem, or
    /// when the builder creates nothing. The blank tab, named after the width and length (for
    /// example "Galpão 12 x 30 m.dwg"), is opened before validation, so an invalid shed still
    /// leaves that empty tab open.
    /// </summary>
    internal bool DesenharGalpaoCalculado()
    {
        if (PonteComOCad.DoCalculo() == null)
        {
            InfoText.Text = "Não há galpão calculado. Calcule no RaltaVik e clique em Desenhar no NordaVex.";
            return false;
        }
        CancelarTudo();
        TrazerDoRaltaVik();
        NovaAbaEmBranco($"Galpão {_galpao.LarguraM:0.##} x {_galpao.ComprimentoM:0.##} m.dwg", null);

        string problema = _galpao.Problema();
        if (problema != null)
        {
            Registrar("GALPÃO: " + problema);
            return false;
        }

        // The shed is placed with its corner at the origin of the new drawing, and the location
        // plan uses the same corner.
        var canto = new Point2(0, 0);
        GalpaoResultado feito = null;
        // The build runs inside AlterarModelo under one label. The result is captured from the
        // lambda, and a null result means nothing was built.
        AlterarModelo("Galpão calculado", () =>
        {
            var pavimento = Modelo.PavimentoAtual;
            feito = GalpaoBuilder.Montar(Modelo, pavimento, canto, _ultimaUnidade, _galpao);
            if (feito != null)
                GalpaoBuilder.SepararACobertura(Modelo, feito, pavimento);
        });
        if (feito == null)
        {
            Registrar("GALPÃO: nada foi criado.");
            return false;
        }

        if (_galpaoComLocacao)
            DesenharLocacao(canto);
        if (EhProjeto)
            EscolherDisciplina(Disciplina.Estrutura, false);
        AtualizarPainelDeCamadas();
        ZoomEstendido();
        AtualizarTitulo();
        Registrar($"Galpão calculado de {_galpao.LarguraM:0.##} × {_galpao.ComprimentoM:0.##} m desenhado num desenho novo: "
            + $"{feito.Porticos} pórticos, {feito.Tesouras} tesouras ({DescricaoDaTesoura()}), {feito.Tercas} terças."
            + ResumoDoCalculo()
            + " Use 3D para ver o volume e QUANTIMODELO para o orçamento.");
        return true;
    }

    private void AbrirOModuloDeCalculo()
    {
        App.AbrirModulo(ModuloDoPrograma.Calculo);
        InfoText.Text = PonteComOCad.TemGalpaoCalculado
            ? "RaltaVik aberto. Há um galpão calculado — no GALPAO, escolha Calculado para desenhá-lo."
            : "RaltaVik aberto.";
    }

    /// <summary>
    /// Copies every parameter of the calculated shed into _galpao, then the chord and purlin
    /// profiles with their masses. The full profile set is kept in _perfisDoCalculo for
    /// ResumoDoCalculo and MostrarPerfisDoCalculo. If nothing is calculated, _galpao is left
    /// unchanged.
    /// </summary>
    private bool TrazerDoRaltaVik()
    {
        var calculado = PonteComOCad.DoCalculo();
        if (calculado == null)
        {
            InfoText.Text = "Não há galpão calculado. Abra o RaltaVik (comando ESTRUTURAL), calcule, e volte aqui.";
            return false;
        }

        var (parametros, perfis) = calculado.Value;
        _galpao.LarguraM = parametros.LarguraM;
        _galpao.ComprimentoM = parametros.ComprimentoM;
        _galpao.PeDireitoM = parametros.PeDireitoM;
        _galpao.VaoEntrePorticosM = parametros.VaoEntrePorticosM;
        _galpao.Aguas = parametros.Aguas;
        _galpao.InclinacaoPercentual = parametros.InclinacaoPercentual;
        _galpao.EspacamentoDasTercasM = parametros.EspacamentoDasTercasM;
        _galpao.ComEstacas = parametros.ComEstacas;
        _galpao.Fundacao = parametros.Fundacao;
        _galpao.SecaoDoPilar = parametros.SecaoDoPilar;
        _galpao.Vaos = parametros.Vaos;
        _galpao.PlatibandaM = parametros.PlatibandaM;
        _galpao.Puxado = parametros.Puxado;
        _galpao.Tesoura = parametros.Tesoura;
        _galpao.TesouraPersonalizada = parametros.TesouraPersonalizada;
        _galpao.PerfisDaTesoura = parametros.PerfisDaTesoura;

        _galpao.PerfilDaTesoura = perfis.Banzo;
        _galpao.MassaDaTesouraKgM = perfis.MassaDoBanzoKgM;
        _galpao.PerfilDaTerca = perfis.Terca;
        _galpao.MassaDaTercaKgM = perfis.MassaDaTercaKgM;
        _perfisDoCalculo = perfis;
        return true;
    }

    /// <summary>
    /// A hand-drawn truss takes precedence. Any shape other than AlmaCheia also names the diagonal
    /// pattern, and adds the eave when it exceeds 1e-9 m, so a zero eave is left out.
    /// </summary>
    private string DescricaoDaTesoura()
    {
        if (_galpao.TesouraPersonalizada != null)
            return "desenhada à mão no RaltaVik";

        var tesoura = _galpao.ParametrosDaTesoura;
        if (tesoura.Forma != FormaDaTesoura.AlmaCheia)
            return TrussParameters.Nome(tesoura.Forma) + ", diagonais " + TrussParameters.Nome(tesoura.Padrao)
                + (tesoura.BeiralM > 1e-9 ? $", beiral de {tesoura.BeiralM:0.##} m" : "");
        return TrussParameters.Nome(tesoura.Forma);
    }

    /// <summary>
    /// Returns an empty string when no profiles were brought in. The text starts with a space so it
    /// can be appended to the drawing message.
    /// </summary>
    private string ResumoDoCalculo()
    {
        if (_perfisDoCalculo is not { } perfis)
            return "";

        var texto = new StringBuilder();
        texto.Append($" Perfis do RaltaVik: banzos {perfis.Banzo}, travas {perfis.Trava}, terças {perfis.Terca}; ");
        texto.Append($"{perfis.MassaTotalKg:N0} kg de aço");
        if (!perfis.Passa)
            texto.Append($" — ATENÇÃO: o cálculo NÃO passou (aproveitamento {perfis.Aproveitamento:P0})");
        texto.Append('.');
        return texto.ToString();
    }

    /// <summary>
    /// Lists the member groups when the calculation provides any. Otherwise it falls back to the
    /// chord and web profiles. Names are left-aligned in 22 characters so the profiles line up in a
    /// column.
    /// </summary>
    private void MostrarPerfisDoCalculo()
    {
        if (_perfisDoCalculo is not { } perfis)
            return;

        var texto = new StringBuilder();
        texto.AppendLine("GALPÃO DESENHADO COM A TESOURA E OS PERFIS DO RALTAVIK");
        texto.AppendLine();
        texto.AppendLine($"Tesoura: {DescricaoDaTesoura()}");
        texto.AppendLine();
        if (perfis.Grupos.Count > 0)
        {
            foreach (var grupo in perfis.Grupos)
                texto.AppendLine($"{grupo.Grupo,-22} {grupo.Perfil}  ({grupo.MassaKgM:0.00} kg/m)");
        }
        else
        {
            texto.AppendLine($"{"Banzos",-22} {perfis.Banzo}  ({perfis.MassaDoBanzoKgM:0.00} kg/m)");
            texto.AppendLine($"{"Montantes e diagonais",-22} {perfis.Trava}  ({perfis.MassaDaTravaKgM:0.00} kg/m)");
        }
        texto.AppendLine($"{"Terças",-22} {perfis.Terca}  ({perfis.MassaDaTercaKgM:0.00} kg/m)");
        texto.AppendLine();
        texto.AppendLine($"Massa total de aço . . {perfis.MassaTotalKg:N0} kg");
        texto.AppendLine($"Aproveitamento máximo  {perfis.Aproveitamento:P1}");
        texto.AppendLine();
        texto.AppendLine(perfis.Passa
            ? "Todas as verificações do cálculo foram atendidas."
            : "ATENÇÃO: o cálculo NÃO foi atendido. O desenho saiu assim mesmo, porque desenhar não é aprovar — mas NÃO leve este galpão para a obra antes de resolver o que o memorial aponta.");
        texto.AppendLine();
        texto.AppendLine("O memorial de cálculo sai em PDF pelo RaltaVik (comando ESTRUTURAL).");

        if (RodandoLinhas)
        {
            // In line mode the report is flattened to one log line by replacing the line breaks
            // with spaces.
            Registrar(texto.ToString().Replace(Environment.NewLine, " ").Trim());
            return;
        }
        Dialogos.Relatorio(this, "Galpão calculado", texto.ToString(), TomDoAviso.Informacao, false, "Continuar", "Cancelar");
    }

    /// <summary>
    /// Turns the selection into bar segments on the XY plane at z = 0, tagged with the layer name,
    /// or "0" when there is no layer. Each line gives one segment. A closed polyline with 4
    /// vertices gives 4 segments, the last one from vertex 3 back to vertex 0 through the modulo;
    /// open, it gives 3.
    /// </summary>
    private void MandarBarrasAoCalculo()
    {
        if (_session == null || _session.Selection.Count == 0)
        {
            InfoText.Text = "Selecione antes as linhas e polilinhas que são o eixo das barras, e rode BARRASPARACALCULO.";
            return;
        }

        var tracos = new List<TracoDeBarra>();
        int deFora = 0;
        foreach (var objeto in _session.Selection)
        {
            string camada = objeto.Layer?.Name ?? "0";
            switch (objeto)
            {
                case LineEntity linha:
                    tracos.Add(new TracoDeBarra(camada,
                        new Vetor3(linha.Start.X, linha.Start.Y, 0),
                        new Vetor3(linha.End.X, linha.End.Y, 0)));
                    break;
                case PolylineEntity polilinha when polilinha.Vertices.Count >= 2:
                {
                    int trechos = polilinha.IsClosed ? polilinha.Vertices.Count : polilinha.Vertices.Count - 1;
                    for (int i = 0; i < trechos; i++)
                    {
                        var inicio = polilinha.Vertices[i].Point;
                        var fim = polilinha.Vertices[(i + 1) % polilinha.Vertices.Count].Point;
                        tracos.Add(new TracoDeBarra(camada,
                            new Vetor3(inicio.X, inicio.Y, 0),
                            new Vetor3(fim.X, fim.Y, 0)));
                    }
                    break;
                }
                // Polylines with fewer than two vertices and every other entity type are only
                // counted, and the count is reported in the origin text.
                default:
                    deFora++;
                    break;
            }
        }

        if (tracos.Count == 0)
        {
            InfoText.Text = "Na seleção não há linha nem polilinha — só elas viram barras (bloco: EXPLODIR antes).";
            return;
        }

        // The unit-to-metre factor travels with the segments, so the receiver can read the drawing
        // coordinates in metres.
        double metrosPorUnidade = MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        string origem = $"seleção do NordaVex ({tracos.Count} traço(s)"
            + $"{(deFora > 0 ? $"; {deFora} objeto(s) que não são linha ficaram de fora" : "")})";

        // In line mode or without a WPF application, the segments are left in
        // PonteComOCad.TracosPendentes instead of opening the module window.
        if (RodandoLinhas || System.Windows.Application.Current == null)
        {
            PonteComOCad.TracosPendentes = new PonteComOCad.TracosDoCad(tracos, metrosPorUnidade, origem);
            return;
        }
        App.AbrirEstruturaLivre(null, new PonteComOCad.TracosDoCad(tracos, metrosPorUnidade, origem));
        InfoText.Text = $"{tracos.Count} traço(s) mandado(s) ao RaltaVik: confira a prévia e clique Aplicar lá.";
    }

    /// <summary>
    /// When the current wall type's Id does not start with PrefixoDeMuro, the catalog type
    /// "PAR-MURO-14" is adopted first. The ordinary wall command then draws with that type.
    /// </summary>
    private void DesenharMuro()
    {
        if (!TipoDe(ElementKind.Parede).Id.StartsWith(PrefixoDeMuro, StringComparison.OrdinalIgnoreCase))
            AdotarTipo(ElementKind.Parede, ElementTypeCatalog.Buscar("PAR-MURO-14"));
        DesenharParede();
    }

    /// <summary>
    /// Works like DesenharMuro for slabs: a type whose Id lacks PrefixoDeMuro's counterpart,
    /// PrefixoDeCalcada, is replaced by "PIS-CAL-BLQ", and the area is drawn with the CALCADA
    /// label.
    /// </summary>
    private void DesenharCalcada()
    {
        if (!TipoDe(ElementKind.Laje).Id.StartsWith(PrefixoDeCalcada, StringComparison.OrdinalIgnoreCase))
            AdotarTipo(ElementKind.Laje, ElementTypeCatalog.Buscar("PIS-CAL-BLQ"));
        DesenharAreaDe(ElementKind.Laje, "CALCADA");
    }

    /// <summary>
    /// Keeps only the permitted tabs. In project mode they are reordered into start, middle and end
    /// groups. The contextual tab is inserted after the leading run of tabs that
    /// AbaAntesDaContextual accepts.
    /// </summary>
    private void RecalcularAbasVisiveis()
    {
        var abas = FaixaDeOpcoes.Abas.Where(AbaPermitida).ToList();
        if (EhProjeto)
        {
            abas = abas.Where(AbaDoInicio)
                .Concat(abas.Where(AbaDoMeio))
                .Concat(abas.Where(AbaDoFim))
                .ToList();
        }
        if (EhProjeto && _abaContextual != null)
            abas.Insert(abas.TakeWhile(AbaAntesDaContextual).Count(), _abaContextual);
        AbasVisiveis = abas;
        // Cached tab widths belong to the old set of tabs, so they are cleared.
        _larguraDasAbas.Clear();
    }

    /// <summary>
    /// Rebuilds the contextual tab from the selection, and does nothing when the result equals the
    /// current one. The open tab is restored by title.
    /// </summary>
    private void AtualizarAbaContextual()
    {
        var nova = EhProjeto && _session != null ? AbaContextual.Para(ElementosDaSelecao()) : null;
        if (AbaContextual.Iguais(nova, _abaContextual))
            return;

        // The open tab's title, and whether it was the contextual tab, are read before
        // recomputation because the indices shift afterwards.
        bool estavaNaContextual = _abaDaFaixa >= 0 && _abaDaFaixa < AbasVisiveis.Count && AbasVisiveis[_abaDaFaixa].Contextual;
        string nomeAberta = _abaDaFaixa >= 0 && _abaDaFaixa < AbasVisiveis.Count ? AbasVisiveis[_abaDaFaixa].Titulo : "";
        _abaContextual = nova;
        RecalcularAbasVisiveis();

        int indice = AbasVisiveis.Select(a => a.Titulo).ToList().IndexOf(nomeAberta);
        // If the user was on the contextual tab and a new one exists, the ribbon moves to the new
        // contextual tab, for example when the selection changes from a slab to a column. A title
        // that is no longer found falls back to the initial tab.
        if (estavaNaContextual && nova != null)
            indice = AbasVisiveis.ToList().FindIndex(a => a.Contextual);
        _abaDaFaixa = indice >= 0 ? indice : AbaInicialDe(AbasVisiveis);
        MontarFaixa();
    }

    /// <summary>
    /// Test hooks for the contextual tab title, the ribbon mode, the open ribbon tab index and
    /// clearing the selection.
    /// </summary>
    internal string AbaContextualDeTeste => _abaContextual?.Titulo;

    internal void DefinirModoDaFaixaDeTeste(EstadoDaFaixa modo) => DefinirModoDaFaixa(modo);

    internal int AbaAbertaDeTeste => _abaDaFaixa;

    internal void LimparSelecaoDeTeste() => _session?.Selection.Clear();
}
