using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using NordaVex.Ai;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App
{
    /// <summary>A tela é só motor + casca: o toolkit desenha, o comando normalmente pergunta.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only these two tools get a detailed label. Every other tool shows just its name.
        /// </summary>
        private static string DescreverChamada(ChamadaDeFerramenta c) => c.Nome switch
        {
            "executar_comandos" => "executar_comandos · " + c.Texto("descricao", "(sem descrição)"),
            "desenhar_planta" => "desenhar_planta · " + c.Lista("comodos").Count + " cômodo(s)",
            _ => c.Nome,
        };
        //Cada fala vira um cartão da conversa; a rolagem desce para o fim a cada mensagem nova.
        private void Falar(string autor, string texto, bool daPessoa, bool mono = false) {
            _falasDaIa.Add(new FalaVm {
                Autor = autor,
                Texto = texto,
                Fundo = (Brush)FindResource(daPessoa ? "FundoDeEntrada" : "FundoDoPainel"),
                Fonte = mono ? TryFindResource("FonteMono") as FontFamily : null
            });
            // ScrollToEnd runs on every message, so the newest card is always in view.
            IaRolagem.ScrollToEnd();
        }
        //Porta para os testes: roda a ferramenta direto, sem passar pela conversa com a IA.
        internal Task<ResultadoDeFerramenta> ExecutarFerramentaDeTeste(ChamadaDeFerramenta chamada)
            => ExecutarFerramentaDaIa(chamada);

        internal static string ComandosParaIaDeTeste() => ListaDeComandosParaIa();

        private async Task<ResultadoDeFerramenta> ExecutarFerramentaDaIa(ChamadaDeFerramenta chamada)
        {
            switch (chamada.Nome)
            {
                case "ler_desenho":
                    return new ResultadoDeFerramenta(chamada.Id, ResumoParaIa());
                case "quantitativo":
                    return new ResultadoDeFerramenta(chamada.Id, QuantitativoParaIa());
                case "desenhar_planta":
                    return DesenharPlantaParaIa(chamada);
                case "executar_comandos":
                    return await ExecutarComandosParaIa(chamada);
                default:
                    // Unknown tool names come back as an error result instead of throwing, so the
                    // conversation can continue.
                    return new ResultadoDeFerramenta(chamada.Id, $"Esta ferramenta não existe.", Erro: true);
            }
        }
        internal string ResumoParaIa()
            => _session == null
                ? "Nenhum desenho aberto."
                : ResumoDoDesenho.Montar(
                    _session.Document,
                    _aba?.Modelo,
                    _ultimaUnidade,
                    _source?.Caminho,
                    _session.ActiveLayer,
                    EhProjeto ? DisciplinaAtiva : null);

        //O roteiro da IA sai do registro de comandos, em ordem alfabética (para o cache do prefixo
        //não mudar de um arranque para o outro), e leva junto o manual embutido.
        private static string ListaDeComandosParaIa()
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Apelidos aceitos (do CommandRegistry, sempre em dia)");
            sb.AppendLine();
            // Ordinal ordering gives the same sequence on any machine culture, so the prompt
            // prefix stays byte-identical between runs.
            foreach (var c in CommandRegistry.Listar().OrderBy(c => c.Apelidos, StringComparer.Ordinal))
                sb.Append("- ").AppendLine(c.Apelidos);

            sb.AppendLine();
            sb.AppendLine("## Manual dos comandos (a ordem das perguntas de cada um)");
            sb.AppendLine();
            sb.AppendLine(ManualEmbutido());
            return sb.ToString();
        }
        private static string ManualEmbutido()
        {
            // The text is cached in a static field, and the fallback message is cached too. A
            // missing resource is therefore looked up only once per run.
            if (_manual != null) return _manual;
            try
            {
                var asm = typeof(MainWindow).Assembly;
                using var stream = asm.GetManifestResourceStream("NordaVex.IA.md");
                // A null stream means the resource is not in the assembly. It falls through to the
                // fallback text instead of throwing.
                if (stream != null) using (var leitor = new StreamReader(stream))
                    return _manual = leitor.ReadToEnd();
            }
            catch { /* sem manual o copiloto segue; não derruba o arranque */ }
            return _manual = "(o manual dos comandos não foi embutido nesta compilação)";
        }
        private string QuantitativoParaIa()
        {
            if (_aba == null || _aba.Modelo.Vazio)
                return "Este desenho não tem modelo de edificação, então não há o que levantar.";
            var itens = ModelTakeoff.Levantar(_aba.Modelo, _ultimaUnidade);
            if (itens.Count == 0) return "O modelo não produziu nenhuma linha de orçamento.";
            var sb = new StringBuilder();
            var cultura = System.Globalization.CultureInfo.InvariantCulture;
            foreach (var i in itens)
                sb.AppendLine($"{i.ComposicaoId}\t{i.Descricao}\t{i.Quantidade.ToString("0.##", cultura)} {i.Unidade}");
            return sb.ToString();
        }

        //Pedido → PlanComposer, e o relato fica no texto da ferramenta para a IA contar à
        //pessoa o que montou (a licença vale como num comando de verdade).
        private ResultadoDeFerramenta DesenharPlantaParaIa(ChamadaDeFerramenta chamada)
        {
            if (_aba == null || _session == null)
                return new ResultadoDeFerramenta(chamada.Id, "Nenhum desenho aberto.", Erro: true);
            // While in paper space the plan is refused instead of being drawn there.
            if (_session.Document.NoEspacoPapel)
                return new ResultadoDeFerramenta(chamada.Id,
                    "O modelo mora no espaço do modelo — peça à pessoa para voltar com MODELO.", Erro: true);

            var pedido = new PlanBrief
            {
                LarguraM = chamada.Numero("largura_m", 10),
                ProfundidadeM = chamada.Numero("profundidade_m", 8),
                PeDireitoM = chamada.Numero("pe_direito_m", 2.8),
                Unidade = _ultimaUnidade,
                ParedeExterna = ParedePor(chamada.Numero("parede_externa_cm", 14)),
                ParedeInterna = ParedePor(chamada.Numero("parede_interna_cm", 9)),
            };
            foreach (var c in chamada.Lista("comodos"))
            {
                var nome = c.TryGetProperty("nome", out var n) ? n.GetString() ?? "" : "";
                // Only a JSON number is accepted for area_m2. A string like "12" or a missing key
                // gives 0, and the room is dropped by the check below.
                var area = c.TryGetProperty("area_m2", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? a.GetDouble() : 0;
                var papel = c.TryGetProperty("papel", out var p) ? p.GetString() ?? "" : "";
                // Rooms without a name or with area ≤ 0 are skipped silently. Names are
                // upper-cased with the invariant culture, and any papel outside the three named
                // below becomes Social.
                if (nome.Length > 0 && area > 0)
                    pedido.Comodos.Add(new ComodoPedido(nome.ToUpperInvariant(), area, papel switch
                    {
                        "intimo" => RoomRole.Intimo,
                        "molhado" => RoomRole.Molhado,
                        "circulacao" => RoomRole.Circulacao,
                        _ => RoomRole.Social,
                    }));
            }
            // This also covers a list where every room was skipped above, not only an empty list.
            if (pedido.Comodos.Count == 0)
                return new ResultadoDeFerramenta(chamada.Id, "Nenhum cômodo veio com nome e área — nada a desenhar.", Erro: true);

            PlanComposer.PlanResult? saida = null;
            // The transaction wraps only the AlterarModelo call that follows, so the whole plan
            // the composer builds enters the document as one step named "Planta do copiloto".
            using (_session.BeginTransaction("Planta do copiloto"))
            AlterarModelo("Planta do copiloto", () => saida = PlanComposer.Montar(pedido, _aba.Modelo));
            // saida stays null only when AlterarModelo never ran the callback. The error text
            // therefore asks the license for the wall command's refusal, with a generic line if it
            // gives none.
            if (saida == null)
                return new ResultadoDeFerramenta(chamada.Id,
                    PlanosDosComandos.Recusa(DireitosAtuais, AppCommand.Parede) ?? "A licença não deixou desenhar a planta.",
                    Erro: true);

            var relato = new System.Text.StringBuilder();
            relato.AppendLine($"Pronto: {saida.Paredes} parede(s), {saida.Portas} porta(s) e {saida.Janelas} janela(s) " +
                              $"numa pegada de {pedido.LarguraM:0.##} × {pedido.ProfundidadeM:0.##} m.");
            relato.AppendLine();
            foreach (var c in saida.Comodos)
                relato.AppendLine($"- {c.Nome}: {c.Largura:0.00} × {c.Profundidade:0.00} m = {c.AreaM2:0.0} m²");
            if (saida.Aviso.Length > 0) { relato.AppendLine(); relato.AppendLine(saida.Aviso); }
            return new ResultadoDeFerramenta(chamada.Id, relato.ToString());
        }

        /// <summary>
        /// Anything from 12 cm up uses the 14 cm type, anything below uses the 9 cm type. For
        /// example, 14 or 12 gives PAR-ALV-14, while 11.9 or 9 gives PAR-ALV-9.
        /// </summary>
        private static ElementType ParedePor(double centimetros)
            => ElementTypeCatalog.Buscar(centimetros >= 12 ? "PAR-ALV-14" : "PAR-ALV-9");

        //Roteiro → conferência (ScriptValidator) → RodarLinhas. Nenhuma linha entra sem passar pela
        //conferência; o resultado (inclusive recusas) volta para a IA tentar de novo.
        private async Task<ResultadoDeFerramenta> ExecutarComandosParaIa(ChamadaDeFerramenta chamada)
        {
            if (_session == null) return new ResultadoDeFerramenta(chamada.Id, "Nenhum desenho aberto.", Erro: true);
            // Items that are not strings become empty lines instead of being dropped, so the count
            // and positions the validator reports match the list the AI sent.
            var linhas = chamada.Lista("linhas").Select(l => l.ValueKind == System.Text.Json.JsonValueKind.String ? l.GetString() ?? "" : "").ToArray();
            if (linhas.Length == 0) return new ResultadoDeFerramenta(chamada.Id, "A lista de linhas veio vazia.", Erro: true);

            // Conferir sees every line before RodarLinhas runs any of them. If one line has a
            // problem, nothing is executed.
            var problemas = ScriptValidator.Conferir(linhas);
            if (problemas.Count > 0)
                return new ResultadoDeFerramenta(chamada.Id,
                    "O roteiro não passou na conferência e NÃO foi executado. Corrija e mande de novo:\n\n" +
                    ScriptValidator.Relatorio(problemas, linhas.Length), Erro: true);

            var descricao = chamada.Texto("descricao", "Copiloto");
            Registrar($"Copiloto: {descricao} ({linhas.Length} linha(s)).");
            // Counting model-space entities before and after gives the AI a concrete before/after
            // figure, for example "from 12 to 19 objects".
            var antes = _session.Document.ModelEntities.Count;
            var executadas = await RodarLinhas(linhas);
            var depois = _session.Document.ModelEntities.Count;
            // The warning is read before EncerrarFerramenta clears _comandoRodando. Reversing
            // these two lines would lose the warning.
            var sobrou = _comandoRodando ? " ATENÇÃO: sobrou um comando aberto — faltou uma resposta no fim do roteiro." : "";
            // A command left waiting for an answer is closed here so the next script or user input
            // does not land inside it.
            if (_comandoRodando) EncerrarFerramenta();
            return new ResultadoDeFerramenta(chamada.Id,
                $"{executadas} linha(s) executadas. O desenho foi de {antes} para {depois} " +
                $"objeto(s) no espaço do modelo.{sobrou}");
        }

        // ---------------------------------------------------------------- Cubo de Vistas

        /// <summary>
        /// Onde o cubo mora agora: no canto de cima à direita, em pixels físicos. Recalculado a cada
        /// uso porque a janela pode ser redimensionada e o cubo acompanha o canto de verdade.
        /// </summary>
        private (double CentroX, double CentroY, double Raio) LayoutDoCubo()
            => (CanvasView.ActualWidth * _pixelsPorDip - 82 * _pixelsPorDip, 86 * _pixelsPorDip, 30 * _pixelsPorDip);

        /// <summary>
        /// Portas para os testes enxergarem o cubo: a câmera, o layout (em pixels físicos) e a
        /// escala de DIP para pixel.
        /// </summary>
        internal Camera3? CameraDeTeste => _aba?.Camera;
        internal (double Raio, double Centro, double Margem) LayoutDoCuboDeTeste => LayoutDoCubo();
        internal double PixelsPorDipDeTeste => _pixelsPorDip;
        internal bool Mouse3DDownDeTeste(Point posDip)
            => Mouse3DDown(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
               { RoutedEvent = Mouse.MouseDownEvent }, posDip);
        internal bool CuboDeVistasCliqueDeTeste(Point posDip) => CuboDeVistasClique(posDip);

        //O mesmo tratamento de um clique: cubo primeiro, navegação depois. Isso é o que faz a aba
        //Vista 3D não disparar uma vista no mundo embaixo do cubo.
        internal bool CuboDeVistasClique(Point posDip)
        {
            if (_aba == null) return false;
            var (cubo, centro, margem) = LayoutDoCubo();
            // Mouse positions arrive in DIP and are scaled to physical pixels to match
            // LayoutDoCubo.
            var clique = CuboDeVistas.Clicar(_aba.Camera, cubo, centro, margem, posDip.X * _pixelsPorDip, posDip.Y * _pixelsPorDip);
            if (!CuboDeVistas.Aplicar(_aba.Camera, clique)) return false;
            // Clearing the hover target also means the next mouse move counts as a change and
            // repaints.
            _cuboSobOCursor = new CliqueNoCubo(AcaoDoCubo.Nenhuma);   // a vista mudou: o destaque antigo já não vale
            CanvasView.InvalidateVisual();
            return true;
        }

        //Passar o cursor NÃO navega; o destaque do que está sob o cursor só muda quando o alvo
        //muda — redesenhar em toda mexida da mira seria render em cada quadro.
        private void CuboDeVistasSobOCursor(Point posDip)
        {
            if (_aba == null) return;
            var (cubo, centro, margem) = LayoutDoCubo();
            var clique = CuboDeVistas.Clicar(_aba.Camera, cubo, centro, margem, posDip.X * _pixelsPorDip, posDip.Y * _pixelsPorDip);
            // If the target under the cursor is unchanged, there is no cursor change and no
            // repaint.
            if (clique == _cuboSobOCursor) return;
            _cuboSobOCursor = clique;
            // A null cursor returns the canvas to its inherited cursor.
            CanvasView.Cursor = clique.Acao != AcaoDoCubo.Nenhuma ? Cursors.Hand : null;
            CanvasView.InvalidateVisual();
        }

        //O cubo pinta direto no canvas da cena, em pixels de tela: aro e letras de trás, faces
        //visíveis, letras da frente e os botões.
        private void DesenharCuboDeVistas(SKCanvas canvas)
        {
            if (_aba == null) return;
            var (cubo, centro, margem) = LayoutDoCubo();
            var camera = _aba.Camera;
            var dpi = (float)_pixelsPorDip;
            var escuro = !_ui.FundoClaro;
            var tinta = escuro ? new SKColor(200, 206, 222) : new SKColor(51, 56, 72);
            var preenchimento = escuro ? new SKColor(42, 47, 62, 0xE6) : new SKColor(244, 245, 249, 0xE6);
            var laranja = new SKColor(255, 106, 31, 0xF0);

            // Font sizes are multiplied by the DPI scale because the cube is drawn in physical
            // pixels.
            using var fonte = new SKFont(SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default, 12) { Size = 9.5f * dpi };
            using var fonteGrande = new SKFont(SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default, 12) { Size = 12 * dpi };
            using var linha = new SKPaint { Style = SKPaintStyle.Stroke, Color = tinta, StrokeWidth = 1.2f * dpi, IsAntialias = true };
            using var pincel = new SKPaint { Style = SKPaintStyle.Fill, Color = preenchimento, IsAntialias = true };
            using var letra = new SKPaint { Color = tinta, IsAntialias = true };

            void Letra(LetraDaBussola l)
            {
                //O N da bússola sai em vermelho; as outras letras entram na tinta do aro.
                letra.Color = l.Norte ? new SKColor(229, 57, 53) : tinta;
                canvas.DrawText(l.Rotulo, (float)l.X, (float)l.Y + 4.5f * dpi, SKTextAlign.Center, fonteGrande, letra);
            }

            //0) O aro da bússola; as letras de trás pintam ANTES do cubo inteiro, as da frente depois.
            using (var traco = new SKPaint { Style = SKPaintStyle.Stroke, Color = tinta.WithAlpha(0x90),
                StrokeWidth = 1f * dpi, IsAntialias = true })
            {
                var aro = new SKPathBuilder();
                var anel = CuboDeVistas.Anel(camera, cubo, centro, margem);
                for (int i = 0; i < anel.Count; i++)
                {
                    if (i == 0) aro.MoveTo((float)anel[i].x, (float)anel[i].y);
                    else aro.LineTo((float)anel[i].x, (float)anel[i].y);
                }
                aro.Close();
                using (var aroPath = aro.Detach()) canvas.DrawPath(aroPath, traco);
            }
            var letrasBussola = CuboDeVistas.Letras(camera, cubo, centro, margem);
            // Letters with positive depth are treated as behind the cube and are painted before
            // the faces so the faces cover them.
            foreach (var l in letrasBussola.Where(l => l.Profundidade > 0))
                Letra(l);

            // 1) As faces da frente, MAIS longe do olho primeiro.
            foreach (var f in CuboDeVistas.Faces(camera, cubo, centro, margem).Where(f => f.Visivel).OrderBy(f => f.Peso))
            {
                var contorno = new SKPathBuilder();
                for (int i = 0; i < f.Pontos.Count; i++)
                {
                    if (i == 0) contorno.MoveTo((float)f.Pontos[i].X, (float)f.Pontos[i].Y);
                    else contorno.LineTo((float)f.Pontos[i].X, (float)f.Pontos[i].Y);
                }
                contorno.Close();
                using var desenho = contorno.Detach();

                bool sobCursor = _cuboSobOCursor.Acao == AcaoDoCubo.Vista && _cuboSobOCursor.Vista == f.Vista;
                pincel.Color = sobCursor ? laranja : preenchimento;
                canvas.DrawPath(desenho, pincel);
                canvas.DrawPath(desenho, linha);

                // Only faces with Peso above 0.35 get a label. More oblique faces stay unlabeled.
                if (f.Peso > 0.35)
                {
                    letra.Color = sobCursor ? SKColors.White : tinta;
                    float x = (float)f.Pontos.Average(p => p.X), y = (float)f.Pontos.Average(p => p.Y);
                    canvas.DrawText(f.Rotulo, x, y + 3.5f * dpi, SKTextAlign.Center, fonte, letra);
                }
            }

            // As letras da frente da bússola, por cima do cubo.
            foreach (var l in letrasBussola.Where(l => l.Profundidade <= 0))
                Letra(l);

            // 2) Os botões: arco girar para a esquerda, casa, arco girar para a direita.
            foreach (var (acao, rotulo) in new[] { (AcaoDoCubo.GirarEsquerda, "◄"), (AcaoDoCubo.Casa, "⌂"), (AcaoDoCubo.GirarDireita, "►") })
            {
                var (x, y, raio) = CuboDeVistas.Botao(acao, cubo, centro, margem);
                bool sobCursor = _cuboSobOCursor.Acao == acao;
                pincel.Color = sobCursor ? laranja : preenchimento;
                canvas.DrawCircle((float)x, (float)y, (float)raio, pincel);
                canvas.DrawCircle((float)x, (float)y, (float)raio, linha);
                letra.Color = sobCursor ? SKColors.White : tinta;
                canvas.DrawText(rotulo, (float)x, (float)y + 4 * dpi, SKTextAlign.Center, fonte, letra);
            }
        }

        private void OnPaintSurface(object? sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            canvas.Clear(_ui.FundoClaro ? SKColors.White : FundoEscuro);

            // The 3D view returns early and skips every 2D overlay below, including the cached
            // background.
            if (Vista3DAtiva)
            {
                DesenharCena3D(canvas);
                return;
            }

            DesenharFundo(e.Surface, e.Info, canvas);
            // Without a recorded drawing there is nothing to select, preview or snap to, so only
            // the background is shown.
            if (_picture == null) return;

            // 1) O mundo: COM a matriz da câmera — é a única parte que anda no pan/zoom.
            canvas.SetMatrix(_viewport.Matrix);
            DesenharDestaqueDoCursor(canvas);
            DesenharSelecao(canvas);
            DesenharFantasmaDoArraste(canvas);
            DesenharFantasmaDaAlcaDoModelo(canvas);
            DesenharFantasmaDaAlcaDeElemento(canvas);
            DesenharPreviaDaFerramenta(canvas);

            // 2) A TELA: SEM matriz. A mira, as alças, os guias de rastreio e as dicas — tudo
            //    medido e desenhado em tela.
            canvas.ResetMatrix();
            DesenharMira(canvas);
            DesenharAlcas(canvas);
            DesenharAlcasDoModelo(canvas);
            DesenharAlcasDeElementos(canvas);
            DesenharRastreio(canvas);
            DesenharEngate(canvas);
            DesenharJanelaDeSelecao(canvas);
            DesenharMedicao(canvas);
            DesenharEntradaDinamica(canvas);
            DesenharDicaDoComando(canvas);
            DesenharSobreposicao(canvas);
        }

        /// <summary>
        /// O fundo (grade e desenho gravado) é pintado uma vez e guardado na aba como imagem;
        /// enquanto a chave (desenho, câmera, tamanho, tema, grade e escala) não muda, só é
        /// carimbado de volta.
        /// </summary>
        private void DesenharFundo(SKSurface superficie, SKImageInfo tela, SKCanvas canvas)
        {
            if (_aba == null) { DesenharGrade(canvas); return; }

            // The key also holds the DIP size and the scale, because the same physical size can
            // come from a different DPI. Any change in one field forces a full repaint.
            var chave = (_picture, _viewport.Matrix, tela.Width, tela.Height,
                _ui.FundoClaro, _ui.MostrarGrade, CanvasView.ActualWidth, CanvasView.ActualHeight, _pixelsPorDip);
            var cache = _aba.FundoPara(chave);
            // The cached image covers the whole surface, so it is stamped at the origin without
            // any matrix.
            if (cache != null) { canvas.DrawImage(cache, 0, 0); return; }

            DesenharGrade(canvas);
            if (_picture != null)
            {
                // The recorded drawing needs the camera matrix. It is reset right after so the
                // snapshot region and later screen-space steps start from identity.
                canvas.SetMatrix(_viewport.Matrix);
                canvas.DrawPicture(_picture);
                canvas.ResetMatrix();
            }
            // Flush comes before Snapshot so the pending grid and picture draws are in the stored
            // image.
            canvas.Flush();
            _aba.GuardarFundo(superficie.Snapshot(), chave);
            // This increments only on a cache miss, so it counts real background repaints.
            _aba.PinturasDoFundo++;
        }

        /// <summary>
        /// O que o comando em andamento espera agora, como DADO: a pergunta curta e as opções
        /// que ela aceita.
        /// </summary>
        private (string Tarefa, IReadOnlyList<Keyword> Palavras)? DicaDoComando()
        {
            // A hint is shown only while a command is running and waiting for input.
            if (_contexto == null || !_comandoRodando || !_contexto.Aguardando) return null;
            // Trailing spaces and colons are removed, so "Ponto inicial: " becomes "Ponto
            // inicial". A question that is only punctuation yields no hint.
            var tarefa = _contexto.PerguntaCurta.TrimEnd(' ', ':');
            return tarefa.Length == 0 ? null : (tarefa, _contexto.OpcoesAtuais.Todas);
        }
    }
}
