/*
 * Turns line traces read from a drawing into a structural model, writes the current results to CSV
 * and IFC, builds the start page, and keeps the recent-calculation list and the library of saved
 * user models. Import data flows one way: CarregarTracos keeps the traces and derives
 * OpcoesDaImportacao, RefazerImportacao rebuilds _importacao from _tracos and those options,
 * MudarImportacao swaps the options and rebuilds, and AplicarImportacao then hands the result to
 * _editor before DescartarImportacao clears both fields. Most actions report through StatusText
 * and end with AgendarRemontar so the visible step is rebuilt. Recents live in AppSettings, capped
 * at TetoDosRecentes, and saved models are .raltavik files under AppSettings.Pasta.
 */
using Microsoft.Win32;
using NordaVex.App.Dialogs;
using NordaVex.App.Structural.Formularios;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;
using NordaVex.Ai;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using WpfFontStyle = System.Windows.FontStyle;
using Modelos = NordaVex.Structural.Livre.Modelos;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre : Window
{
    /// <summary>Os traços lidos de um desenho ficam na tela, em prévia, prontos para virar o modelo ao clicar Aplicar.</summary>
    private void CarregarTracos(IReadOnlyList<TracoDeBarra> tracos, double? metros, string origem, string fora)
    {
        _tracos = tracos;
        (_origemDosTracos, _foraDosTracos) = (origem, fora);
        _metrosDoArquivo = metros;
        // Each new load starts in replace mode, so AplicarImportacao overwrites the structure
        // unless something sets this flag again.
        _inserirNaEstrutura = false;
        // With no traces both ends are 0, so the difference is 0 and an empty load counts as a
        // flat drawing.
        double zMin = tracos.Count == 0 ? 0 : tracos.Min(t => Math.Min(t.A.Z, t.B.Z));
        double zMax = tracos.Count == 0 ? 0 : tracos.Max(t => Math.Max(t.A.Z, t.B.Z));
        _desenho2D = zMax - zMin < 1e-9;                  // nada em Z: o desenho cabe todo num plano
        // Size is the larger of the X and Y spans; Z is ignored. Example: X from 0 to 6000 and Y
        // from 0 to 3000 gives 6000, which is above 2000, so 0.001 m per unit and a 6 m drawing.
        double tamanho = tracos.Count == 0 ? 0 : Math.Max(
            tracos.Max(t => Math.Max(t.A.X, t.B.X)) - tracos.Min(t => Math.Min(t.A.X, t.B.X)),
            tracos.Max(t => Math.Max(t.A.Y, t.B.Y)) - tracos.Min(t => Math.Min(t.A.Y, t.B.Y)));
        // Sem unidade declarada no arquivo: acima de 2000 unidades o desenho está em milímetros, acima de 200 em
        // centímetros; menor que isso, em metros.
        double escalaSeguintePorFaixa = tamanho > 2000 ? 0.001 : tamanho > 200 ? 0.01 : 1;

        // As anotações — cota, legenda, croqui de referência posto por cima — não são estrutura: saem da importação.
        var camadasDoDesenho = tracos.Select(t => t.Camada).ToHashSet();
        // Example: if only one of two layers is marked as annotation by EhCamadaDeAnotacao, the
        // other layer alone is kept. If no layer is marked, or every layer is, the set ends up
        // null and the import keeps all layers.
        var daEstrutura = camadasDoDesenho.Where(c => !ImportacaoDeBarras.EhCamadaDeAnotacao(c)).ToHashSet();
        // Sem camada de anotação, ou só com elas, nenhuma camada é filtrada.
        _opcoesDaImportacao = new OpcoesDaImportacao
        {
            MetrosPorUnidade = metros ?? escalaSeguintePorFaixa,
            Plano = _desenho2D ? PlanoDoDesenho.Planta : PlanoDoDesenho.Espaco,
            Camadas = daEstrutura.Count == 0 || daEstrutura.SetEquals(camadasDoDesenho) ? null : daEstrutura,
        };
        // This must come after the options are set, because the rebuild reads _opcoesDaImportacao.
        // A unit declared in the file always wins over the size-based guess.
        RefazerImportacao();

        StatusText.Text = $"{tracos.Count} traço(s) lido(s) de {origem}: confira a prévia tracejada e clique Aplicar.";
        AgendarRemontar();
    }

    /// <summary>Os botões da importação põem aqui a mudança: a importação refaz-se a partir dos traços, mais nada.</summary>
    private void MudarImportacao(Func<OpcoesDaImportacao, OpcoesDaImportacao> mudar)
    {
        // The function gets the current options and returns new ones. The traces are never
        // changed, so each change rebuilds from the original lines and repeated clicks do not
        // stack.
        _opcoesDaImportacao = mudar(_opcoesDaImportacao);
        RefazerImportacao();
        AgendarRemontar();
    }

    private void RefazerImportacao()
    {
        // The import is null whenever the traces are gone, for example after DescartarImportacao,
        // so the proposal shown on screen follows this field.
        _importacao = _tracos == null ? null : ImportacaoDeBarras.Montar(_tracos, _opcoesDaImportacao);
        AtualizarProposta();
    }

    /// Sim, aplicou; não, desenho vazio ou inserção recusada (a importação continua na tela).
    private bool AplicarImportacao()
    {
        // Returns false when there is no import, no model, or a model with zero bars. Nothing is
        // cleared in that case, so the preview stays up.
        if (_importacao?.Modelo?.Barras is not { Count: > 0 }) return false;
        ModeloLivre modelo = _importacao.Modelo;
        ModeloLivre novo;
        // "Inserir": o traço entra na estrutura desenhada; senão, ele a substitui, com as opções de cálculo de agora.
        if (_inserirNaEstrutura && _editor.Modelo.Barras.Count > 0)
        {
            // Inserting happens only when the flag is set and the current structure already has
            // bars. The imported model goes in at the zero vector.
            EdicaoLivre e = EditorLivre.Inserir(_editor.Modelo, modelo, Vetor3.Zero, 0.0);
            // A refusal is shown in the status bar and returns false, leaving the import on screen
            // so it can be adjusted.
            if (e.Recusa != null) { StatusText.Text = e.Recusa; return false; }
            novo = e.Modelo;
        }
        else
        {
            // The replacing model takes the editor's current calculation options instead of the
            // import's own.
            novo = modelo with { Opcoes = _editor.Modelo.Opcoes };
        }
        _editor.Substituir(novo);                // Ctrl+Z desfaz
        // Discarding only after Substituir keeps the preview until the new model is in the editor.
        DescartarImportacao();
        _editor.Vista.Enquadrar(_editor.Modelo);
        // The count comes from the imported model, not from the merged result, so after an
        // insertion it reports only the bars that came in.
        StatusText.Text = $"{modelo.Barras.Count} barra(s) trazida(s) do desenho (Ctrl+Z volta). Confira os apoios e as cargas, e calcule (F5).";
        // The list selection and the shown step are changed together so they stay in step with
        // each other.
        _lista.Selecionar(EtapaLivre.Modelo);
        MostrarEtapa(EtapaLivre.Modelo);
        return true;
    }

    /// Sai da importação: solta os traços e a importação feita, e remonta a etapa.
    private void DescartarImportacao()
    {
        _tracos = null;
        _importacao = null;
        AtualizarProposta();
        AgendarRemontar();
    }

    /// <summary>
    /// Test entry points that write straight to a path and skip the save dialog.
    /// </summary>
    internal bool GravarIfcDeTeste(string caminho) => GravarIfc(caminho);

    internal bool GravarPlanilhaDeTeste(string caminho) => GravarPlanilha(caminho);

    /// <summary>Etapa Resultados: a planilha dos nós e barras, em CSV, que o Excel e o LibreOffice abrem.</summary>
    private void EscolherPlanilha()
    {
        var janela = new SaveFileDialog
        {
            Filter = "Planilha (*.csv)|*.csv",
            FileName = NomeDaObra() + " - nós e barras.csv",
            DefaultExt = ".csv",
        };
        // ShowDialog returns a nullable bool, so both cancel and null stop here.
        if (janela.ShowDialog(this) is not true) return;
        // The file is opened only when the write worked, outside tests, and after the user
        // confirms. UseShellExecute lets the system open the CSV in its associated program.
        if (GravarPlanilha(janela.FileName) && !RodandoEmTeste
            && Dialogos.Confirmar(this, "Planilha gravada. Abrir agora?", "RaltaVik", "Sim", "Não"))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(janela.FileName) { UseShellExecute = true });
    }

    private bool GravarPlanilha(string caminho)
    {
        try
        {
            // The CSV is built from the current model and CalculoEmDia. The node and bar counts in
            // the status come from the model.
            SaidasDaEstruturaLivre.GravarPlanilha(caminho, _editor.Modelo, CalculoEmDia);
            StatusText.Text = $"Planilha gravada: {_editor.Modelo.Nos.Count} nó(s), {_editor.Modelo.Barras.Count} barra(s).";
            return true;
        }
        catch (Exception ex)
        {
            // Any exception becomes a status message and false, so the caller never offers to open
            // a file that failed.
            StatusText.Text = "Não deu para gravar a planilha: " + ex.Message;
            return false;
        }
    }

    /// <summary>Etapa Resultados: a estrutura calculada gravada num arquivo IFC.</summary>
    private bool GravarIfc(string caminho)
    {
        ModeloLivreCalculado calculado = CalculoEmDia;
        // Without a current calculation the IFC is not written. This returns false and leaves no
        // status message.
        if (calculado == null) return false;
        try
        {
            var ifc = SaidasDaEstruturaLivre.Ifc(calculado, NomeDaObra(), _responsavel, "", Escritorio.Atual.Nome);
            // WriteAllText overwrites an existing file at that path.
            File.WriteAllText(caminho, ifc.Texto);
            // The catalogue-piece note is added only when at least one such piece was written as
            // generic.
            StatusText.Text = $"IFC gravado: {ifc.Barras} peça(s), {ifc.MassaKg:N0} kg de aço"
                + (ifc.PecasDeCatalogo > 0 ? $" ({ifc.PecasDeCatalogo} peça(s) de catálogo como genéricas)" : "") + ".";
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para gravar o IFC: " + ex.Message;
            return false;
        }
    }

    private void MontarInicio()
    {
        Titulo("O que você vai calcular?");
        Explicacao("Escolha um ponto de partida: um modelo pronto (ele monta a estrutura inteira, com as cargas típicas, e tudo "
            + "continua editável), um modelo seu, ou o desenho do zero.");

        // Keys placed under a subject are recorded here, so the "Outros" group gets only the
        // catalogue entries no subject claimed.
        var usados = new HashSet<string>();
        foreach (var (assunto, chaves) in Assuntos)
        {
            // OfType drops keys whose lookup returns null or another type, and a subject with none
            // left gets no heading.
            var doAssunto = chaves.Select(Modelos.CatalogoDeModelos.Buscar).OfType<Modelos.ModeloPronto>().ToList();
            if (doAssunto.Count == 0) continue;
            Subtitulo(assunto);
            var l = new WrapPanel();
            foreach (Modelos.ModeloPronto mp in doAssunto)
            {
                usados.Add(mp.Chave);
                // Each button's lambda captures its own mp, because the foreach variable is fresh
                // on each pass.
                Botao(mp.Nome, () => { UsarModelo(mp); MostrarEtapa(EtapaLivre.ModelosProntos); }, mp.Descricao, l);
            }
            Destino.Children.Add(l);
        }
        // Any catalogue model whose key was not placed under a subject still gets a button here.
        List<Modelos.ModeloPronto> resto = Modelos.CatalogoDeModelos.Todos.Where(m => !usados.Contains(m.Chave)).ToList();
        if (resto.Count > 0)
        {
            Subtitulo("Outros");
            var l = new WrapPanel();
            foreach (Modelos.ModeloPronto mp in resto)
                Botao(mp.Nome, () => { UsarModelo(mp); MostrarEtapa(EtapaLivre.ModelosProntos); }, mp.Descricao, l);
            Destino.Children.Add(l);
        }

        Subtitulo("Do zero, ou um arquivo");
        var mais = new WrapPanel();
        Botao("Desenhar do zero", () => MostrarEtapa(EtapaLivre.Modelo), "Uma estrutura em branco, na etapa Modelo", mais);
        Botao("Abrir um cálculo…", Abrir, "Ctrl+O", mais);
        Destino.Children.Add(mais);

        // Os modelos que o utilizador guardou.
        List<(string Nome, string Caminho)> meus = ModelosMeus();
        // The "Modelos meus" heading appears only when the folder holds at least one saved model.
        if (meus.Count > 0)
        {
            Subtitulo("Modelos meus");
            var l = new WrapPanel();
            foreach ((string nome, string caminho) in meus)
                Botao(nome, () => { UsarModeloMeu(caminho); MostrarEtapa(EtapaLivre.Modelo); },
                    "Monta a estrutura deste modelo seu", l);
            Destino.Children.Add(l);
        }

        // Os abertos por último — só os da própria prancheta.
        List<string> recentes = RecentesDaLivre();
        if (recentes.Count > 0)
        {
            Subtitulo("Abertos por último");
            foreach (string caminho in recentes)
            {
                // Each recent file gets its own panel, so they stack one per line. The tooltip
                // shows the full path.
                var l = new WrapPanel();
                Botao(System.IO.Path.GetFileNameWithoutExtension(caminho), () => AbrirArquivo(caminho), caminho, l);
                Destino.Children.Add(l);
            }
        }
    }

    /// Os cálculos recentes desta prancheta, só os que ainda existem, no máximo oito.
    private List<string> RecentesDaLivre()
    {
        // Tests get an empty list, so the user's settings are never read.
        if (RodandoEmTeste) return new List<string>();
        var itens = new List<string>();
        // Missing files are skipped. Each remaining file is read in full to check its type.
        foreach (string caminho in AppSettings.Carregar().CalculosRecentes.Where(File.Exists))
        {
            try
            {
                // A file of any other type is left out but does not count toward the cap.
                if (ArquivoLivre.TipoDoArquivo(File.ReadAllText(caminho)) != "livre")
                    continue;            // blocos ou vão: cada aparelho mostra só o seu

                itens.Add(caminho);
            }
            catch { /* ilegível: some da lista sem reclamar */ }
            // The cap is checked after each file, so it limits kept entries, not the files read.
            if (itens.Count >= TetoDosRecentes) break;
        }
        return itens;
    }

    private void AnotarRecente(string caminho)
    {
        // Tests never write to the settings.
        if (RodandoEmTeste) return;
        try
        {
            var ajustes = AppSettings.Carregar();
            // Case-insensitive removal then insertion at the front keeps one entry per path, most
            // recent first. Example: [b, a] and opening A gives [A, b].
            ajustes.CalculosRecentes.RemoveAll(c => string.Equals(c, caminho, StringComparison.OrdinalIgnoreCase));
            ajustes.CalculosRecentes.Insert(0, caminho);
            // Entries past the cap are cut from the end, so the oldest ones drop off.
            if (ajustes.CalculosRecentes.Count > TetoDosRecentes)
                ajustes.CalculosRecentes.RemoveRange(TetoDosRecentes, ajustes.CalculosRecentes.Count - TetoDosRecentes);
            ajustes.Salvar();
        }
        catch { /* a lista é conveniência, não merece derrubar o cálculo */ }
    }

    /// A pasta dos modelos do utilizador, junto dos ajustes.
    internal static string PastaDosModelosMeus => Path.Combine(AppSettings.Pasta, "modelos-livres");

    /// Os modelos que o utilizador guardou, ordenados pelo nome do arquivo.
    internal static List<(string Nome, string Caminho)> ModelosMeus()
    {
        try
        {
            // A missing folder means no saved models yet, so an empty list is returned rather than
            // an error.
            if (!Directory.Exists(PastaDosModelosMeus)) return new List<(string Nome, string Caminho)>();
            // Only files directly in the folder with the .raltavik extension are listed, sorted by
            // name in the current culture, ignoring case.
            return Directory.GetFiles(PastaDosModelosMeus, "*.raltavik")
                .Select(c => (Nome: Path.GetFileNameWithoutExtension(c), Caminho: c))
                .OrderBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch { return new List<(string Nome, string Caminho)>(); }
    }

    /// Guarda um modelo reaproveitável: o que estiver selecionado (ou a estrutura inteira), sem a origem nem os
    /// parâmetros dela.
    internal bool GuardarEmModelosMeus(bool soOEscolhido, string nome = null)
    {
        ModeloLivre atual = _editor.Modelo;
        // Saving everything uses a selection of the whole model, so the emptiness check below
        // covers both modes.
        Selecao escolha = soOEscolhido ? _editor.Selecao : EditorLivre.Tudo(atual);
        if (escolha.EhVazia || atual.Barras.Count == 0)
        {
            StatusText.Text = soOEscolhido ? "Escolha antes o que vai guardar." : "A estrutura está vazia.";
            return false;
        }
        // The extracted piece loses its origin and origin parameters, so it is stored as plain
        // geometry.
        ModeloLivre modelo = EditorLivre.Extrair(atual, escolha) with
        {
            Origem = "",
            ParametrosDaOrigem = new Dictionary<string, double>(),
        };
        // A selection of nodes alone extracts no bars and is refused.
        if (modelo.Barras.Count == 0)
        {
            StatusText.Text = "Escolha barras (não só nós): é delas que o modelo é feito.";
            return false;
        }

        // Tests use a fixed name. Otherwise the prompt suggests the project name, or "Meu modelo"
        // when there is none.
        if (nome == null)
            nome = RodandoEmTeste
                ? "Modelo"
                : PromptDialog.PerguntarTexto(this, "Guardar em modelos meus", "Nome do modelo:",
                    string.IsNullOrWhiteSpace(_obra) ? "Meu modelo" : _obra);
        // A cancelled or blank prompt stops here without a message.
        if (string.IsNullOrWhiteSpace(nome)) return false;
        // No nome do arquivo não cabe barra nem caractere inválido.
        string arquivo = string.Concat(nome.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        try
        {
            // CreateDirectory does nothing if the folder already exists, so the first save creates
            // it.
            Directory.CreateDirectory(PastaDosModelosMeus);
            string caminho = Path.Combine(PastaDosModelosMeus, arquivo + ".raltavik");
            // An existing name asks before overwriting. Tests overwrite without asking.
            if (File.Exists(caminho) && !RodandoEmTeste
                && !Dialogos.Confirmar(this, $"Já há um modelo “{arquivo}”. Substituir?", "RaltaVik", "Sim", "Não"))
                return false;
            ArquivoLivre.Gravar(caminho, new EstruturaGravada(modelo, arquivo, "", ""));
            StatusText.Text = $"Guardado em modelos meus: {arquivo} ({modelo.Barras.Count} barras). Ele aparece em Modelos prontos e no Início.";
            // Only the steps that list saved models need rebuilding to show the new one.
            if (_etapa is EtapaLivre.Inicio or EtapaLivre.ModelosProntos)
                AgendarRemontar();
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não deu para guardar o modelo: " + ex.Message;
            // Outside tests the failure also gets an error dialog, not just the status text.
            if (!RodandoEmTeste) Dialogos.Erro(this, StatusText.Text, "RaltaVik");
            return false;
        }
    }

    /// Lê um modelo guardado; se o arquivo não abrir, volta nulo.
    private static ModeloLivre LerModeloMeu(string caminho)
    {
        // Any failure, such as a missing file or bad JSON, gives null, which the callers turn into
        // "Esse modelo não abre."
        try { return ArquivoLivre.DeJson(File.ReadAllText(caminho)).Modelo; }
        catch { return null; }
    }

    /// Usar: monta no lugar da estrutura de hoje (Ctrl+Z desfaz). Pergunta antes, se a estrutura não estiver vazia.
    private void UsarModeloMeu(string caminho)
    {
        ModeloLivre modelo = LerModeloMeu(caminho);
        if (modelo == null) { StatusText.Text = "Esse modelo não abre."; return; }
        // Confirmation is asked only when the current structure is not empty.
        if (!_editor.Modelo.EhVazio && !RodandoEmTeste
            && !Dialogos.Confirmar(this, "Montar este modelo no lugar da estrutura de agora? (Ctrl+Z desfaz)", "RaltaVik", "Sim", "Não"))
            return;
        // Selection is cleared and the current calculation options are kept over the saved ones.
        _editor.Substituir(modelo with { Opcoes = _editor.Modelo.Opcoes }, Selecao.Vazia);
        // The first load case becomes active, or none if the model has no cases.
        _editor.CasoAtivo = modelo.Casos.FirstOrDefault()?.Nome;
        _editor.Vista.Modo = ModoDaVista.TresD;
        _editor.Vista.Enquadrar(_editor.Modelo);
        AtualizarBarraDaVista();
    }

    /// Inserir: põe o modelo dentro da estrutura, com a ferramenta de inserção.
    private void InserirModeloMeu(string nome, string caminho)
    {
        ModeloLivre modelo = LerModeloMeu(caminho);
        if (modelo == null) { StatusText.Text = "Esse modelo não abre."; return; }
        // This field is cleared so the insertion tool uses only the model passed here.
        _modeloAInserir = null;                      // o do seletor não acompanha: o botão age sobre este
        _editor.PrepararInsercao(modelo, nome);
        // The model is prepared first, then the tool is chosen, so it starts with something to
        // place.
        EscolherFerramenta(FerramentaLivre.Inserir);
    }

    /// A biblioteca dos modelos guardados: usar, inserir ou apagar cada um.
    private void MontarModelosMeus()
    {
        Titulo("Modelos meus");
        List<(string Nome, string Caminho)> meus = ModelosMeus();
        if (meus.Count == 0)
        {
            Explicacao("Nenhum ainda. Na etapa Modelo, escolha um pedaço da estrutura (uma escada, um pórtico, um suporte) e use "
                + "\"Guardar em modelos meus\" — ou o botão direito no desenho. Ele volta aqui para usar ou inserir de novo.");
            return;
        }
        foreach ((string nome, string caminho) in meus)
        {
            var linha = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            var rotulo = new TextBlock { Text = nome, Width = 200, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            rotulo.SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
            linha.Children.Add(rotulo);
            Botao("Usar", () => UsarModeloMeu(caminho), "Monta a estrutura deste modelo no lugar da de agora", linha);
            // "+ Inserir" appears only when there is a structure to insert into.
            if (!_editor.Modelo.EhVazio)
                Botao("+ Inserir", () => InserirModeloMeu(nome, caminho), "Põe o modelo dentro da estrutura, no ponto que você clicar", linha);
            Botao("Apagar", () =>
            {
                // Deleting asks first outside tests. A failed delete is shown in the status bar
                // and still rebuilds the list.
                if (!RodandoEmTeste && !Dialogos.Confirmar(this, $"Apagar o modelo “{nome}”?", "RaltaVik", "Sim", "Não", true)) return;
                try { File.Delete(caminho); }
                catch (Exception ex) { StatusText.Text = "Não deu para apagar: " + ex.Message; }
                AgendarRemontar();
            }, "Tira o modelo da biblioteca (o arquivo é apagado)", linha);
            Formulario.Children.Add(linha);
        }
    }

    /// <summary>
    /// Test entry points that call the private actions directly.
    /// </summary>
    internal void UsarModeloMeuDeTeste(string caminho) => UsarModeloMeu(caminho);

    internal void InserirModeloMeuDeTeste(string nome, string caminho) => InserirModeloMeu(nome, caminho);

    /// As palavras pelas quais a busca acha cada etapa.
    private static string PalavrasDa(EtapaLivre e) => (e) switch
    {
        EtapaLivre.Inicio => "início começar modelos recentes novo",
        EtapaLivre.Projeto => "obra cliente responsável arquivo salvar abrir normas aço segunda ordem opções planilha csv excel nós barras descrição",
        EtapaLivre.ModelosProntos => "modelos prontos galeria pergolado portão escada caracol rampa arco torre solar cobertura residencial telha cerâmica tesoura inserir modelos meus",
        EtapaLivre.Modelo => "desenhar nó barra apoio rótula engate eixo coordenada mover copiar espelhar girar matriz tabela isolar",
        EtapaLivre.Perfis => "perfil perfis grupo automático fixo tubo cantoneira U Ue",
        EtapaLivre.Cargas => "cargas caso peso sobrecarga vento pano força combinação",
        EtapaLivre.Resultados => "resultado aproveitamento verificação deformada momento normal cortante reações memorial",
        EtapaLivre.LigacoesEFundacao => "ligações nós solda parafuso chapa de topo aba emenda nó de treliça fundação sapata estaca sondagem bloco solo",
        EtapaLivre.Importar => "importar trazer desenho dwg dxf autocad nordavex camada linhas barras",
        EtapaLivre.Assistente => "ia inteligência artificial assistente copiloto claude foto croqui imagem descrever montar pedir",
        EtapaLivre.Revisar => "revisar diagnóstico mecanismo nó solto sobreposta cruzamento sugestões corrigir explicar reprovou",
        EtapaLivre.ListaDeMaterial => "aço kg lista de material custo orçamento",
        EtapaLivre.Fabricacao => "fabricação marcas plano de corte NC1 pranchas bases ligações proposta imagem ifc bim revit tekla",
        _ => "",
    };

    /// O atalho de uma ferramenta em forma de dica: " · V".
    private static string Atalho(FerramentaLivre f)
    {
        // Takes the key paired with the first matching tool and prints it by its enum name.
        // Example: a tool mapped to Key.V gives " · V".
        Key tecla = AtalhosDasFerramentas.FirstOrDefault(a => a.Item1 == f).Item2;
        return " · " + tecla;
    }
}
