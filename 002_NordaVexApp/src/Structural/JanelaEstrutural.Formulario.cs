/*
 * Exports the fabrication output, draws the sheet preview and builds the project and geometry
 * sections of the structural window's form. GravarArquivosDaFabrica writes one NC1 file per piece
 * plus CSV spreadsheets, all taken from FabricacaoAtual(). PranchasDaPrevia turns that same
 * fabrication object into a drawing document and keeps it cached. DesenharPreviaDaFabricacao
 * renders one sheet of it to an image and redraws only when the sheet, the size or the fabrication
 * changes. The small helpers forward to CamposDoFormulario and add ProjetoMudou or AtualizarTitulo
 * after each edit. The Montar methods add controls to Formulario in order, reading values from
 * _projeto.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NordaVex.App.Dialogs;
using NordaVex.App.Output;
using NordaVex.App.Structural.Formularios;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Structural;
using NordaVex.Structural.Building;
using NordaVex.Structural.Fabricacao;

namespace NordaVex.App.Structural
{
    /// <summary>
    /// A janela do cálculo estrutural do galpão.
    /// </summary>
    public partial class JanelaEstrutural : Window
    {
        /// <summary>
        /// Grava na fábrica o que a tela diz neste instante: os arquivos NC1 na pasta NC1 abaixo de
        /// <paramref name="pasta"/> (apagando antes, com confirmação, os da exportação anterior), mais
        /// as planilhas na raiz.
        /// </summary>
        private bool GravarArquivosDaFabrica(string pasta)
        {
            // The permission check comes before any disk access, so a refused export leaves the
            // folder as it was.
            if (!PodeMandarParaAFabrica()) return false;
            var fab = FabricacaoAtual();
            try
            {
                var nc1 = Path.Combine(pasta, "NC1");
                // Creating a folder that already exists does nothing, so running the export again
                // into the same folder does not fail here.
                Directory.CreateDirectory(nc1);
                // The old file names are collected before any deletion, and their count is reused
                // in the confirmation and in the status message.
                var antigos = Directory.GetFiles(nc1, "*.nc1").ToList();
                // The question is skipped under tests. Answering No returns false before anything
                // is deleted, so the old NC1 files stay.
                if (antigos.Count > 0 && !RodandoEmTeste
                    && !Dialogos.Confirmar(this, $"A pasta NC1 já tem {antigos.Count} arquivo(s) de outra exportação. "
                        + "Substituí-los pelos deste cálculo? Os antigos são apagados, para nenhuma peça velha ir para a máquina.", "RaltaVik", "Sim", "Não"))
                    return false;
                // Only files matching *.nc1 in the NC1 folder are removed. The spreadsheets in the
                // root folder are simply overwritten below.
                foreach (var f in antigos) File.Delete(f);
                // The buyer name is the trimmed _obra when it is not blank, else NomeDaObra(). For
                // example, "  Galpão A " becomes "Galpão A", and a field holding only spaces falls
                // back.
                var comprador = _obra.Trim().Length > 0 ? _obra.Trim() : NomeDaObra();
                // Each piece gets its own file, named by Dstv.NomeDoArquivo, with its text written
                // as ASCII.
                foreach (var p in fab.Pecas)
                    File.WriteAllText(Path.Combine(nc1, Dstv.NomeDoArquivo(p)), Dstv.Nc1(p, comprador), System.Text.Encoding.ASCII);
                // The true argument makes each CSV start with a UTF-8 byte-order mark.
                var utf8 = new System.Text.UTF8Encoding(true);
                File.WriteAllText(Path.Combine(pasta, "Peças.csv"), SaidasDeFabricacao.PecasCsv(fab), utf8);
                File.WriteAllText(Path.Combine(pasta, "Plano de corte.csv"), SaidasDeFabricacao.PlanoDeCorteCsv(fab), utf8);
                // Counts the spreadsheets for the status line. The two above are always written
                // and the two below are optional, so plates with no column gives 3.
                var n = 2;
                if (fab.Chapas.Count > 0 || fab.Parafusos.Count > 0)
                { File.WriteAllText(Path.Combine(pasta, "Chapas e parafusos.csv"), SaidasDeFabricacao.ChapasEParafusosCsv(fab), utf8); n++; }
                if (fab.Pilar != null)
                { File.WriteAllText(Path.Combine(pasta, "Armação do pilar.csv"), SaidasDeFabricacao.ArmacaoCsv(fab), utf8); n++; }
                // The note about replaced files is added only when old NC1 files existed.
                StatusText.Text = $"{fab.Pecas.Count} arquivos NC1 e {n} planilhas gravados em {pasta}"
                    + (antigos.Count > 0 ? $" ({antigos.Count} NC1 antigos substituídos)." : ".");
                return true;
            }
            catch (Exception ex) { return Falhou("Não deu para gravar os arquivos da fábrica: " + ex.Message); }
        }

        /// <summary>
        /// Returns the fabrication, its drawing document and the sheet set, or null when there is
        /// no fabrication or drawing throws. Whatever is returned is also stored in
        /// _pranchasDaPrevia.
        /// </summary>
        private (FabricacaoDoGalpao fab, Document doc, JogoDePranchas jogo)? PranchasDaPrevia()
        {
            var fab = FabricacaoAtual();
            if (fab == null) return null;
            // The `is var` pattern always matches. The real test is reference identity: the cache
            // is reused only while FabricacaoAtual() returns the very same object, and any new
            // object rebuilds the drawing.
            if (_pranchasDaPrevia is var cache && cache != null && ReferenceEquals(cache.Value.Item1, fab)) return cache;
            try
            {
                var doc = new Document();
                // Layer "0" is added to the new document before the drawings are generated into
                // it.
                doc.Layers.Add(new Layer { Name = "0" });
                var jogo = DesenhosDeFabricacao.Desenhar(fab, doc, Escritorio.NoCarimbo(new TitleBlockData
                {
                    Obra = _obra.Trim().Length > 0 ? _obra.Trim() : NomeDaObra(),
                    Cliente = _cliente.Trim(), Responsavel = _responsavel.Trim(), Data = DataDoCarimbo()
                }));
                // The entities of the whole sheet set go into model space. Each sheet is later
                // shown by cropping a window of it.
                doc.ModelEntities.AddRange(jogo.Entidades);
                _pranchasDaPrevia = (fab, doc, jogo);
                // Keeps the selected sheet valid for the new set. For example, index 4 with a
                // 3-sheet set goes back to 0.
                if (_folhaNaPrevia >= jogo.Pranchas.Count) _folhaNaPrevia = 0;
                return _pranchasDaPrevia;
            }
            catch (Exception ex) { StatusText.Text = "A prévia das pranchas falhou: " + ex.Message; return null; }
        }

        /// <summary>
        /// Paint handler for the preview: either an empty-state message or the chosen sheet scaled
        /// to the area.
        /// </summary>
        private void DesenharPreviaDaFabricacao(SkiaSharp.SKCanvas canvas, SkiaSharp.SKRect area)
        {
            canvas.Clear(_renderer.Fundo);
            var p = PranchasDaPrevia();
            // With no result, or with a result that has no sheets, the legend is cleared and a
            // hint is centred in the area.
            if (p == null || p.Value.jogo.Pranchas.Count == 0)
            {
                LegendaDaVista.Text = "";
                using var txt = new SkiaSharp.SKPaint { Color = _renderer.Apagado, IsAntialias = true };
                // The font size is 14 DIPs converted to pixels through _pixelsPorDip.
                using var fonte = new SkiaSharp.SKFont { Size = 14f * _pixelsPorDip };
                canvas.DrawText("as pranchas aparecem depois do cálculo (F5)", area.MidX, area.MidY,
                    SkiaSharp.SKTextAlign.Center, fonte, txt);
                return;
            }
            // The index is clamped again here, because _folhaNaPrevia may have changed since the
            // cache was built.
            int folha = Math.Clamp(_folhaNaPrevia, 0, p.Value.jogo.Pranchas.Count - 1);
            var pr = p.Value.jogo.Pranchas[folha];
            // Integer pixel size, at least 1 in each direction, so a collapsed area still gives a
            // valid bitmap.
            int largura = Math.Max(1, (int)area.Width), altura = Math.Max(1, (int)area.Height);
            // Desenhar a folha é o caro: roda uma vez por (folha, tamanho, fabricação), não em cada pintura.
            if (_imagemDaFolha is var img && (img == null || img.Value.folha != folha || img.Value.largura != largura
                || img.Value.altura != altura || !ReferenceEquals(img.Value.fabricacao, p.Value.fab)))
            {
                // The previous image is disposed before it is replaced.
                _imagemDaFolha?.imagem.Dispose();
                // The view window is the sheet's paper rectangle in model units: the corner plus
                // paper size in mm times the scale. For example, 420×297 mm at 1:50 from (0,0)
                // reaches (21000, 14850).
                var janela = BoundingBox.Vazia;
                janela.Incluir(pr.Canto);
                janela.Incluir(new Point2(pr.Canto.X + pr.Papel.LarguraMm * pr.Escala,
                    pr.Canto.Y + pr.Papel.AlturaMm * pr.Escala));
                // The bitmap is disposed by `using` at the end of the block; the SKImage made from
                // it is what is kept.
                using var folhaImagem = DrawingOutput.RenderSheetEncaixado(p.Value.doc, largura, altura, janela);
                _imagemDaFolha = (folha, largura, altura, p.Value.fab, SkiaSharp.SKImage.FromBitmap(folhaImagem));
            }
            // The destination has the same pixel size as the rendered image, so nearest sampling
            // copies it one to one.
            canvas.DrawImage(_imagemDaFolha.Value.imagem,
                new SkiaSharp.SKRect(area.Left, area.Top, area.Left + largura, area.Top + altura),
                new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Nearest));
            // The stale-result note is added when _desatualizado is set.
            LegendaDaVista.Text = $"folha {folha + 1} de {p.Value.jogo.Pranchas.Count} — {pr.Titulo}, {pr.Papel.Nome} 1:{pr.Escala:0}"
                + (_desatualizado ? " — do cálculo de antes da última mudança" : "");
        }

        /// <summary>
        /// Created on first use. The delegate reads Formulario each time it is called, so the
        /// helpers always add to the current panel.
        /// </summary>
        private CamposDoFormulario Campos => _campos ??= new CamposDoFormulario(() => Formulario);

        private void Titulo(string texto) => Campos.Titulo(texto);
        private void Titulo(string texto, Panel onde) => Campos.Titulo(texto, onde);
        private void Subtitulo(string texto) => Campos.Subtitulo(texto);
        private TextBlock Explicacao(string texto) => Campos.Explicacao(texto);
        private TextBlock Explicacao(string texto, Panel onde) => Campos.Explicacao(texto, onde);

        private TextBlock Alerta(string texto, bool grave = true, Panel onde = null) => Campos.Alerta(texto, grave, onde);

        private static string Fmt(double v) => CamposDoFormulario.Fmt(v);
        internal static bool LerNumero(string texto, out double valor) => CamposDoFormulario.LerNumero(texto, out valor);
        /// <summary>
        /// Compares _projeto.Problema() before and after applying the value. The new problem is
        /// returned only when it exists and differs from the one before, so a problem that was
        /// already there is not reported again. When invalidaResultado is false, only the title is
        /// refreshed.
        /// </summary>
        private TextBox Numero(string rotulo, double valor, Action<double> aplicar, string dica = "", Panel onde = null, bool invalidaResultado = true)
            => Campos.Numero(rotulo, valor, n => { var antes = _projeto.Problema(); aplicar(n.Value); var depois = _projeto.Problema(); if (invalidaResultado) ProjetoMudou(); else AtualizarTitulo(); return depois != null && depois != antes ? depois : null; }, dica, onde);
        /// <summary>
        /// When invalidaResultado is false, the choice is applied with no further call.
        /// </summary>
        private ComboBox Escolha<T>(string rotulo, IReadOnlyList<T> opcoes, T atual, Func<T, string> nome, Action<T> aplicar, string dica = "", double largura = 240, Panel onde = null, bool invalidaResultado = true)
            => Campos.Escolha(rotulo, opcoes, atual, nome, t => { aplicar(t); if (invalidaResultado) ProjetoMudou(); }, dica, largura, onde);
        private CheckBox Marcar(string rotulo, bool valor, Action<bool> aplicar, string dica = "", Panel onde = null, bool invalidaResultado = true)
            => Campos.Marcar(rotulo, valor, v => { aplicar(v); if (invalidaResultado) ProjetoMudou(); }, dica, onde);
        /// <summary>
        /// Text fields never invalidate the result; they only refresh the title.
        /// </summary>
        private TextBox Texto(string rotulo, string valor, Action<string> aplicar)
            => Campos.Texto(rotulo, valor, v => { aplicar(v); AtualizarTitulo(); });
        private StackPanel Linha(string rotulo, FrameworkElement campo, string dica = "", Panel onde = null) => Campos.Linha(rotulo, campo, dica, onde);
        private Button Botao(string rotulo, Action acao, string dica = "", Panel onde = null) => Campos.Botao(rotulo, acao, dica, onde);

        // ------------------------------------------------------------------------ formulário

        private void MontarProjeto()
        {
            Titulo("Identificação do projeto");
            Explicacao("Esses dados vão para o cabeçalho do memorial. Nenhum deles entra no cálculo.");
            // These three values are only stored in fields; they do not touch _projeto.
            Texto("Obra", _obra, v => _obra = v);
            Texto("Cliente", _cliente, v => _cliente = v);
            Texto("Responsável técnico", _responsavel, v => _responsavel = v);

            Titulo("Arquivo do cálculo");
            Explicacao("O cálculo inteiro — geometria, tesoura (inclusive a desenhada à mão), perfis, cargas, " +
                "vento e os coeficientes editados — é gravado num arquivo .raltavik. Ele abre de novo exatamente como " +
                "estava, noutra máquina também. O resultado não vai no arquivo: ele é refeito por Calcular, com a versão do programa que abrir.");
            // Shows the saved path, or notes that this calculation has not been saved yet.
            Explicacao(_caminho == null ? "Este cálculo ainda não foi salvo." : "Arquivo: " + _caminho);
            // Passing the WrapPanel as the target puts the four buttons on one line; the panel
            // itself is added to Formulario afterwards.
            var linha = new WrapPanel();
            Botao("Novo", Novo, "Começar um cálculo em branco (Ctrl+N)", linha);
            Botao("Abrir…", Abrir, "Abrir um .raltavik (Ctrl+O)", linha);
            Botao("Salvar", () => Salvar(false), "Ctrl+S", linha);
            Botao("Salvar como…", () => Salvar(true), "Ctrl+Shift+S", linha);
            Formulario.Children.Add(linha);
            // The revisions section follows directly under the file buttons.
            MontarRevisoes();

            Titulo("Normas e validação");
            Explicacao("O memorial diz, logo na seção 2, a edição em vigor de cada norma e de qual edição saiu " +
                "cada fórmula — com o que ainda falta conferir. O manual de validação compara o RaltaVik, caso a " +
                "caso, com soluções exatas, contas à mão pela norma e exemplos publicados.");
            // One line per standard in Normas.Todas, in the form "Codigo:EmVigor —
            // SituacaoPorExtenso".
            var normas = string.Join("\n", Normas.Todas.Select(n => $"{n.Codigo}:{n.EmVigor} — {n.SituacaoPorExtenso}"));
            Explicacao(normas);
            Botao("Manual de validação (PDF)", GerarManualDeValidacao,
                "os casos de referência com a fonte, o esperado, o que o RaltaVik dá e o desvio");
        }

        /// <summary>Pergunta onde gravar o manual de validação em PDF e o grava.</summary>
        private void GerarManualDeValidacao()
        {
            var dlg = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = "Manual de validação do RaltaVik.pdf",
                DefaultExt = ".pdf",
            };
            // ShowDialog returns a nullable bool; cancel or null ends here without writing.
            if (dlg.ShowDialog(this) != true) return;
            GravarManualDeValidacao(dlg.FileName);
        }

        /// <summary>
        /// Separate from the dialog so it can write to a given path without asking.
        /// </summary>
        internal void GravarManualDeValidacao(string caminho)
        {
            try
            {
                // Gravar returns how many cases fell outside the tolerance. A nonzero count only
                // adds a warning; the file still counts as written.
                var reprovados = ManualDeValidacaoPdf.Gravar(caminho);
                StatusText.Text = $"Manual de validação gravado em {caminho}" +
                    (reprovados > 0 ? $" — ATENÇÃO: {reprovados} caso(s) fora da tolerância" : "");
            }
            catch (Exception ex)
            {
                // Under tests the error dialog is skipped, but the status text is always set.
                if (!RodandoEmTeste) Dialogos.Erro(this, "Não deu para gravar o manual: " + ex.Message, "RaltaVik");
                StatusText.Text = "Não deu para gravar o manual: " + ex.Message;
            }
        }

        private void MontarGeometria()
        {
            Titulo("Geometria do galpão");
            Explicacao("São os mesmos parâmetros que o NordaVex usa para desenhar e que a proposta do sistema de " +
                "gestão usa para orçar — o galpão é o mesmo nos três lugares.");
            // For a twin-span building the width is the sum of the spans and is shown only, not
            // edited.
            if (_projeto.Geminado)
                Explicacao("Largura total: " + Fmt(_projeto.LarguraM) + " m — a soma dos vãos do geminado (abaixo).");
            else
                Numero("Largura (vão livre), m", _projeto.LarguraM, MudarLargura, "é o vão que a tesoura vence");
            // The spans are shown separated by "; " and the field is empty for a single span.
            Campos.Texto("Galpão geminado — vãos, m (ex.: 12; 12)", _projeto.Geminado ? string.Join("; ", _projeto.Vaos.Select(Fmt)) : "",
                MudarVaos, null, 220);
            Explicacao("Em branco: um vão só. Dois ou mais números: as tesouras ficam lado a lado e os apoios do meio sentam em pilares " +
                "centrais. A ponte rolante ainda não vale no geminado (o mezanino vale, encostado numa parede de fora); o beiral e o cocho saem.");
            // The gutter section appears only for twin spans.
            if (_projeto.Geminado) MontarCalha();
            Numero("Comprimento, m", _projeto.ComprimentoM, MudarComprimento, "na direção da cumeeira");
            Numero("Pé-direito, m", _projeto.PeDireitoM, MudarPeDireito, "do piso ao apoio da tesoura");
            // The numbers in the hint are read from _projeto once, when the control is created.
            Numero($"Vão entre pórticos, m",
                _projeto.VaoEntrePorticosM, MudarVaoEntrePorticos,
                $"cabem {_projeto.NumeroDeBaias} vãos de {_projeto.EspacamentoRealM:0.##} m " +
                $"({_projeto.NumeroDePorticos} pórticos) — é também a largura de influência de cada pórtico");

            var forma = _projeto.Tesoura.Forma;
            // Only derived forms up to BanzosParalelos in enum order take the number of roof
            // slopes from the field; any custom truss or other form decides it itself, and the
            // hint says so.
            bool derivada = _projeto.TesouraPersonalizada == null && forma <= FormaDaTesoura.BanzosParalelos;
            // Only one or two roof slopes are offered. The hint stays empty when the slope count
            // comes from this field.
            Escolha("Águas", new[] { 1, 2 }, _projeto.Aguas, a => a == 1 ? "Uma água (mono)" : "Duas águas",
                MudarAguas,
                derivada ? "" : "a tesoura " + TrussParameters.Nome(forma).ToLowerInvariant() + " decide as águas sozinha", 160);
            // The slope applies only to a non-custom truss whose form is neither flat nor arch.
            // For those two forms the hint says the shape sets the rise.
            bool inclinacaoVale = _projeto.TesouraPersonalizada == null
                && !(forma == FormaDaTesoura.Plana || forma == FormaDaTesoura.Arco);
            Numero("Inclinação, %", _projeto.InclinacaoPercentual, MudarInclinacao,
                inclinacaoVale ? $"{_projeto.InclinacaoGraus:0.#}° — a NBR 6123 tabela os coeficientes de vento em graus"
                : "não vale para esta tesoura: a forma é que dá a subida");
            Numero("Espaçamento das terças, m", _projeto.EspacamentoDeTercasM, MudarEspacamentoDeTercas,
                "medido NA INCLINAÇÃO, que é onde a telha se apoia; no automático é ele que define os nós da tesoura " +
                "(o número de painéis e a terça a cada N nós ficam na etapa Sistema e tesoura)");
            Explicacao($"Altura total até o ponto mais alto: {_projeto.AlturaTotalM:0.##} m. " +
                "A forma da tesoura e as medidas dela ficam na etapa Sistema e tesoura.");
            MontarPlatibandaEPuxado();
        }

        /// <summary>A platibanda das laterais e o puxado (alpendre) — o que pertence ao galpão, não à tesoura.</summary>
        private void MontarPlatibandaEPuxado()
        {
            Subtitulo("Platibanda");
            var pl = _projeto.Platibanda;
            // The box starts checked when a parapet already exists. Its fields below appear only
            // in that case.
            Marcar("Platibanda nas laterais", pl != null, LigarPlatibanda,
                "o pilar continua acima do apoio da tesoura, em balanço, e segura a parede que esconde a cobertura");
            if (pl != null)
            {
                Numero("Altura acima do pé-direito, m", pl.AlturaM, MudarAlturaDaPlatibanda,
                    $"o pilar fica com {_projeto.AlturaDoPilarM:0.##} m do chão ao alto");
                Numero("Peso do fechamento, kN/m²", pl.PesoKnM2, MudarPesoDaPlatibanda,
                    "referência: telha ou placa leve — digite o do material");
                Numero("Coeficiente de força do vento", pl.CoeficienteDeForca, MudarCoeficienteDaPlatibanda,
                    "REFERÊNCIA a conferir na NBR 6123 (a ordem de um muro isolado); a platibanda das empenas não é modelada");
            }

            Subtitulo("Puxado (alpendre)");
            var pu = _projeto.Puxado;
            Marcar("Puxado encostado num pilar lateral", pu != null, LigarPuxado,
                "uma água a mais, com viga rotulada no pilar do galpão e um pilar de fora engastado na base");
            // With no lean-to, the method stops here and none of the lean-to fields are built.
            if (pu == null) return;
            // Side 0 is the left and 1 the right.
            Escolha("Lado", new[] { 0, 1 }, pu.Lado, l => l == 0 ? "Esquerdo" : "Direito", MudarLadoDoPuxado, "", 160);
            Numero("Largura (quanto sai do galpão), m", pu.LarguraM, MudarLarguraDoPuxado, "");
            // A zero height means the beam rests at the eave height shown in the hint.
            Numero("Apoio no pilar do galpão, m", pu.CotaNoPilarM, MudarCotaDoPuxado,
                $"zero = no pé-direito ({_projeto.PeDireitoM:0.##} m)");
            // The hint gives the outer column height that follows from the current slope, through
            // AlturaDoPilarDeForaM.
            Numero("Inclinação, %", pu.InclinacaoPercentual, MudarInclinacaoDoPuxado,
                $"caindo para fora: o pilar de fora fica com {pu.AlturaDoPilarDeForaM(_projeto):0.##} m");
            Numero("Vento: coeficiente de sucção", pu.CpSuccao, MudarSuccaoDoPuxado,
                $"levanta a água; NBR 6123:2023, tabela 24: {pu.CoeficienteDaNorma:0.##} nesta inclinação (uniforme equivalente)");
            Numero("Vento: coeficiente de pressão", pu.CpPressao, MudarPressaoDoPuxado,
                $"empurra para baixo, num caso de vento próprio; a mesma tabela: {pu.CoeficienteDaNorma:0.##}");
            Explicacao("A cobertura do puxado tem o mesmo peso e a mesma sobrecarga da do galpão. " +
                "A base do pilar de fora não entra no quadro de cargas na fundação nem nas ligações detalhadas.");
        }
    }
}
