using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;

namespace NordaVex.App.Structural.Livre
{
    public partial class JanelaEstruturaLivre
    {
        private void MontarRevisar()
        {
            var modelo = JsonDoModelo(_editor.Modelo);
            Titulo("Diagnóstico");
            Explicacao("Sem IA e sem internet: nó solto, barras sobrepostas, cruzamento sem nó, falta de carga variável ou de vento, e o mecanismo — a estrutura que não para em pé, apontada no nó. O que aparece aqui fica marcado no desenho.");
            // The JSON of the model is the staleness key: a new diagnosis starts only when the
            // model text differs from the one last diagnosed and none is running, so rebuilding
            // the screen does not start repeated runs.
            if (_diagnosticoDe != modelo && !_diagnosticando) _ = Diagnosticar();
            if (_diagnosticando) Explicacao("Conferindo…");
            else if (_diagnostico is { } erros)
            {
                if (erros.Count == 0) Explicacao("Nada a apontar.");
                foreach (var problema in erros)
                    Alerta(problema.Texto, problema.Gravidade == NordaVex.Structural.Livre.GravidadeDoProblema.Erro);
                if (erros.Count > 0)
                    Botao("Tirar as marcas do desenho", () =>
                    {
                        _editor.Marcados = System.Array.Empty<NordaVex.Structural.Livre.ProblemaDaEstrutura>();
                        Desenho.InvalidateVisual();
                    });
            }

            // Sugestões testadas: só quem reprovou pede conta; quem passa vê "nada a sugerir".
            Titulo("Sugestões testadas");
            var calculado = CalculoEmDia;
            if (calculado is not null && calculado.Passa)
                Explicacao("A estrutura passa — nada a sugerir.");
            else
            {
                Explicacao("Mudanças que costumam resolver — cada uma calculada e orçada de verdade; aparecem as que passam, da mais barata para a mais cara. Sem cálculo em dia, o programa calcula antes.");
                if (_testandoSugestoes) Explicacao("Testando…");
                else if (_sugestoesLivres is { } testadas && _sugestoesDe == modelo)
                {
                    // Baseline cost for the signed difference; with no calculation it is 0 and the
                    // difference is not shown. Example: baseline R$ 10 000 and a suggestion at R$
                    // 9 200 shows "(−R$ 800)".
                    var antes = calculado is null ? 0 : OrcamentoDaEstruturaLivre.Calcular(calculado, JanelaEstrutural.CarregarCustos()).Sum(i => i.Total);
                    var passando = testadas.Where(s => s.Passa).ToList();
                    if (passando.Count == 0)
                        Explicacao("Nenhuma das mudanças testadas resolve: a estrutura pede uma mudança de projeto (outra geometria, contraventamento, outro vínculo).");
                    foreach (var sugestao in passando)
                    {
                        var linha = new System.Windows.Controls.WrapPanel();
                        Destino.Children.Add(linha);
                        // The sign is chosen apart and the amount printed as an absolute value so
                        // the typographic minus is used instead of the hyphen from number
                        // formatting.
                        var delta = antes > 0 ? $" ({(sugestao.Custo - antes >= 0 ? "+" : "−")}R$ {Math.Abs(sugestao.Custo - antes):N0})" : "";
                        Explicacao($"{sugestao.Sugestao.Descricao} — R$ {sugestao.Custo:N0}{delta}, {sugestao.MassaKg:N0} kg. {sugestao.Sugestao.Porque}.", linha);
                        Botao("Usar esta", () => UsarSugestao(sugestao), "o modelo e o cálculo dela entram na tela (Ctrl+Z volta)", linha);
                    }
                    foreach (var falhou in testadas.Where(s => !s.Passa))
                        Explicacao($"Não resolve: {falhou.Sugestao.Descricao}{(falhou.Erro is { } porque ? " — " + porque : "")}.");
                }
                Botao(_testandoSugestoes ? "Testando…" : "Testar sugestões", () => _ = TestarSugestoes());
            }

            Titulo("Explicar com a IA");
            if (!TemIa)
            {
                Explicacao("Com uma chave da API, a IA explica em português por que a estrutura reprovou e qual sugestão escolher.");
                return;
            }
            Botao("Explicar por que reprovou e o que fazer", () =>
            {
                var pergunta = "Explique em português simples o resultado desta estrutura: o que reprova, por quê, e o que costuma resolver. Use ler_resultados e diagnosticar. Não mude a estrutura." + TextoDasSugestoes();
                _lista.Selecionar(EtapaLivre.Assistente);
                MostrarEtapa(EtapaLivre.Assistente);
                PerguntarAIa(pergunta);
            }, "a resposta aparece na etapa Assistente");
        }

        // A cola para a IA: as sugestões do programa, já calculadas e orçadas, para ela comparar e recomendar.
        private string TextoDasSugestoes()
        {
            var testadas = _sugestoesLivres;
            return testadas is { Count: > 0 }
                ? "\nAs sugestões testadas pelo programa (já calculadas e orçadas):\n" + string.Join("\n", testadas.Select(s => $"- {s.Sugestao.Descricao}: {(s.Passa ? $"passa, R$ {s.Custo:N0}, {s.MassaKg:N0} kg" : "não resolve")} — {s.Sugestao.Porque}")) + "\nCompare-as e recomende uma, com o porquê."
                : "";
        }

        private async Task Diagnosticar()
        {
            var modelo = _editor.Modelo;
            _diagnosticando = true;
            try
            {
                // Diagnosis runs on a background thread with the model captured before the await;
                // the window keeps responding while it works.
                var encontrados = await Task.Run(() => NordaVex.Structural.Livre.DiagnosticoLivre.Diagnosticar(modelo, true));
                _diagnostico = encontrados;
                _diagnosticoDe = JsonDoModelo(modelo);
                // The model may have been edited while the background run worked; marks are drawn
                // only if the diagnosed instance is still the one in the editor, otherwise the
                // drawing is cleared so marks never point at a model they were not found on.
                _editor.Marcados = ReferenceEquals(modelo, _editor.Modelo) ? encontrados : System.Array.Empty<NordaVex.Structural.Livre.ProblemaDaEstrutura>();
                Desenho.InvalidateVisual();
            }
            finally
            {
                _diagnosticando = false;
                // The screen is rebuilt only if the user is still on the Revisar step, and this
                // runs in finally so "Conferindo…" disappears even when the diagnosis throws.
                if (_etapa == EtapaLivre.Revisar) AgendarRemontar();
            }
        }

        // O trabalho das candidatas vai à thread de fundo (Task.Run), e a janela não pode travar.
        // Quando volta, `_sugestoesDe` marca o modelo que as gerou — uma edição posterior esconde-as.
        private async Task TestarSugestoes()
        {
            // Guards against a second click starting a parallel run while the first is still
            // working.
            if (_testandoSugestoes) return;
            var modelo = _editor.Modelo;
            var calculado = CalculoEmDia;
            // Costs are loaded on the UI thread before going to the background, so the lambda only
            // touches captured values.
            var custos = JanelaEstrutural.CarregarCustos();
            _testandoSugestoes = true;
            if (_etapa == EtapaLivre.Revisar) AgendarRemontar();   // "Testando…" aparece enquanto a thread do cálculo trabalha
            try
            {
                _sugestoesLivres = await Task.Run(() =>
                {
                    if (calculado is null)
                    {
                        // With no up-to-date calculation, one is made here on the background
                        // thread; a failure other than cancellation leaves calculado null and the
                        // suggestions are still tested against it.
                        try { calculado = NordaVex.Structural.Livre.CalculoLivre.Calcular(modelo); }
                        catch (Exception e) when (e is not OperationCanceledException) { calculado = null; }
                    }
                    return SugestoesDaEstruturaLivre.Testar(modelo, calculado, custos);
                });
                // The key is written only after the await succeeds; if Testar throws, _sugestoesDe
                // keeps its old value and the earlier list stays tied to its own model.
                _sugestoesDe = JsonDoModelo(modelo);
            }
            finally
            {
                _testandoSugestoes = false;
                if (_etapa == EtapaLivre.Revisar) AgendarRemontar();
            }
        }

        private void UsarSugestao(SugestaoLivreTestada sugestao)
        {
            // Substitution goes through the editor, so Ctrl+Z restores the previous model as the
            // button tooltip promises.
            _editor.Substituir(sugestao.Sugestao.Modelo);
            if (sugestao.Calculado is { } calculado)
            {
                _calculado = calculado;
                // The calculation's key is the suggestion's model, so the result that came with it
                // counts as up to date and need not be recalculated.
                _calculadoDe = JsonDoModelo(sugestao.Sugestao.Modelo);
                AtualizarCoresDoResultado();
            }
            _lista.Atualizar();
            StatusText.Text = "Sugestão aplicada: " + sugestao.Sugestao.Descricao + " (Ctrl+Z volta).";
            AgendarRemontar();
        }

        private void MontarCargas()
        {
            var m = _editor.Modelo;
            Titulo("Casos de carga");
            Explicacao($"O tipo decide os coeficientes da NBR 8681 (γ e ψ). Os ventos entram um de cada vez; casos com o mesmo grupo excludente também (as posições de um portão, os sentidos de uma carga móvel). O peso próprio das barras entra sozinho no caso do tipo peso próprio.");
            foreach (var caso in m.Casos)
            {
                // The name is captured once per row; the handlers below use this value even after
                // the case has been renamed.
                var nome = caso.Nome;
                var linha = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
                var rb = new System.Windows.Controls.RadioButton { GroupName = "casoAtivo", IsChecked = _editor.CasoAtivo == nome, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "o caso que aparece no desenho e recebe as cargas aplicadas abaixo", Margin = new System.Windows.Thickness(0, 0, 6, 0) };
                rb.Checked += (_, _) => { _editor.CasoAtivo = nome; Desenho.InvalidateVisual(); AgendarRemontar(); };
                linha.Children.Add(rb);

                var tNome = new System.Windows.Controls.TextBox { Text = nome, Width = 150, Margin = new System.Windows.Thickness(0, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                tNome.LostFocus += (_, _) =>
                {
                    // A rename is accepted only if alphanumeric and not already used by another
                    // case; otherwise the rebuild puts the old name back in the box.
                    if (EhAlfanumerico(tNome.Text) && !m.Casos.Any(c => c.Nome == tNome.Text.Trim() && c != caso))
                    {
                        var novoNome = tNome.Text.Trim();
                        MudarCaso(nome, c => c with { Nome = novoNome });
                        // The active case is tracked by name, so it has to follow the rename or
                        // the active selection would be lost.
                        if (_editor.CasoAtivo == nome) _editor.CasoAtivo = novoNome;
                    }
                    AgendarRemontar();          // repõe o nome (corrigido ou não)
                };
                linha.Children.Add(tNome);

                var tipo = new System.Windows.Controls.ComboBox { Width = 190, Margin = new System.Windows.Thickness(0, 0, 6, 0) };
                foreach (var (t, texto) in TiposDeCaso)
                    tipo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = texto, Tag = t });
                tipo.SelectedItem = tipo.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => (TipoDeCarga)i.Tag == caso.Tipo);
                tipo.SelectionChanged += (_, _) =>
                {
                    if (tipo.SelectedItem is System.Windows.Controls.ComboBoxItem item) MudarCaso(nome, c => c with { Tipo = (TipoDeCarga)item.Tag });
                    AgendarRemontar();
                };
                linha.Children.Add(tipo);

                var excl = new System.Windows.Controls.TextBox { Text = caso.GrupoExcludente, Width = 90, ToolTip = "grupo excludente (vazio = combina com todos)", Margin = new System.Windows.Thickness(0, 0, 6, 0) };
                excl.LostFocus += (_, _) =>
                {
                    // Empty or invalid text turns into "", meaning the case combines with all
                    // others.
                    var grupo = string.IsNullOrWhiteSpace(excl.Text) || !EhAlfanumerico(excl.Text) ? "" : excl.Text.Trim();
                    MudarCaso(nome, c => c with { GrupoExcludente = grupo });
                    AgendarRemontar();
                };
                linha.Children.Add(excl);

                var apagar = new System.Windows.Controls.Button { Content = "✕", Padding = new System.Windows.Thickness(6, 0, 6, 0), ToolTip = "apagar o caso e as cargas dele" };
                apagar.Click += (_, _) =>
                {
                    MudarModelo(x => x with { Casos = x.Casos.Where(c => c.Nome != nome).ToList() });
                    // Clears the active case if it was the removed one, so loads cannot be sent to
                    // a case that no longer exists.
                    if (_editor.CasoAtivo == nome) _editor.CasoAtivo = null;
                    AgendarRemontar();
                };
                linha.Children.Add(apagar);
                Formulario.Children.Add(linha);
                if (caso.Cargas.Count > 0)
                {
                    var resumo = string.Join(", ", caso.Cargas.GroupBy(DescricaoCurta).Select(g => $"{g.Count()} {g.Key}"));
                    Explicacao($"      {caso.Cargas.Count} carga(s): {resumo}");
                }
            }
            var novo = new System.Windows.Controls.WrapPanel();
            Botao("Novo caso", () =>
            {
                string[] p = ["P", "Q", "R"];
                // Candidate names run P4, Q4, R4, P5, Q5, R5… (the counter starts at the number of
                // prefixes plus one) and the first not already taken is used, so a new case never
                // repeats an existing name.
                var nome = Enumerable.Range(p.Length + 1, int.MaxValue - p.Length).SelectMany(n => p.Select(c => c + n)).First(c => m.Casos.All(k => k.Nome != c));
                MudarModelo(x => x with { Casos = [.. x.Casos, new CasoLivre(nome, TipoDeCarga.Permanente)] });
                _editor.CasoAtivo = nome;                // cargas aplicadas vão para o caso novo
                AgendarRemontar();
            }, "", novo);
            Formulario.Children.Add(novo);

            var ativoNome = _editor.CasoAtivo;
            Titulo(ativoNome is null ? "Aplicar cargas" : "Aplicar no caso “" + ativoNome + "”");
            // The active name may refer to a case already deleted or renamed; loads are only
            // offered when it names an existing case.
            if (ativoNome is null || m.Casos.All(c => c.Nome != ativoNome))
            {
                Explicacao("Escolha (ou crie) um caso acima.");
                return;
            }
            var selecao = _editor.Selecao;
            // Selection indices may outlast a smaller model; indices past the end are dropped
            // before they are used for indexing.
            var barras = selecao.Barras.Where(i => i < m.Barras.Count).ToList();
            var nos = selecao.Nos.Where(i => i < m.Nos.Count).ToList();
            Explicacao(selecao.EhVazia
                ? "Escolha no desenho os nós ou as barras que recebem a carga (ferramenta Escolher; a janela pega vários)."
                : $"Escolhido: {nos.Count} nó(s) e {barras.Count} barra(s). Forças em kN, para baixo é z negativo.");

            Subtitulo("Distribuída nas barras escolhidas (kN/m)");
            var linhaB = Fila();
            var wx = CampoPequeno("wx", 0, linhaB, 70); var wy = CampoPequeno("wy", 0, linhaB, 70); var wz = CampoPequeno("wz", -1, linhaB, 70);
            var refe = new System.Windows.Controls.ComboBox { Width = 200, Margin = new System.Windows.Thickness(0, 14, 0, 6) };
            foreach (var (r, t) in new (ReferenciaDaCarga3D, string)[] { (ReferenciaDaCarga3D.GlobalNoComprimento, "global, por metro de barra"), (ReferenciaDaCarga3D.GlobalProjetada, "global, por metro de projeção"), (ReferenciaDaCarga3D.Local, "local da barra (x', y', z')") })
                refe.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = t, Tag = r });
            refe.SelectedIndex = 0;
            linhaB.Children.Add(refe);
            var bPanel = new System.Windows.Controls.WrapPanel();
            Botao("Aplicar nas barras", () =>
            {
                if (barras.Count == 0)
                    Explicacao("Escolha ao menos uma barra.", bPanel);
                else if (TryValores(false, bPanel, Pt, wx, wy, wz) is { } v)
                {
                    // The reference is cast from SelectedIndex, so the combo items must stay
                    // in the same order as the ReferenciaDaCarga3D values.
                    var w = new Vetor3(v[0], v[1], v[2]);
                    MudarModelo(x => EditorLivre.AplicarCargas(x, ativoNome,
                        barras.Select(numero => new CargaNaBarra(numero, w, w, (ReferenciaDaCarga3D)refe.SelectedIndex)).ToList()));
                }
            }, "", bPanel);
            Formulario.Children.Add(bPanel);

            Subtitulo("Força nos nós escolhidos (kN)");
            var linhaN = Fila();
            var fx = CampoPequeno("Fx", 0, linhaN, 70); var fy = CampoPequeno("Fy", 0, linhaN, 70); var fz = CampoPequeno("Fz", -1, linhaN, 70);
            var nPanel = new System.Windows.Controls.WrapPanel();
            Botao("Aplicar nos nós", () =>
            {
                if (nos.Count == 0)
                    Explicacao("Escolha ao menos um nó.", nPanel);
                else if (TryValores(false, nPanel, Pt, fx, fy, fz) is { } v)
                {
                    MudarModelo(x => EditorLivre.AplicarCargas(x, ativoNome,
                        nos.Select(numero => new CargaNoNo(numero, new Vetor3(v[0], v[1], v[2]), Vetor3.Zero)).ToList()));
                }
            }, "", nPanel);
            Formulario.Children.Add(nPanel);

            Subtitulo("Pano de carga pelos nós escolhidos (kN/m²)");
            Explicacao("Escolha só os nós dos cantos do contorno (três ou mais, num plano). A carga vai para as barras que estão no pano: unidirecional, até as duas mais próximas na direção do vão (a telha entre caibros); bidirecional, para a mais próxima (a laje apoiada em volta).");
            var linhaP = Fila();
            var q = CampoPequeno("kN/m²", 0.25, linhaP, 70);
            var direcao = new System.Windows.Controls.ComboBox { Width = 170, Margin = new System.Windows.Thickness(0, 14, 10, 6) };
            foreach (var item in new[] { "gravidade (para baixo)", "normal ao pano", "para cima (+z, sucção)", "em +x", "em +y" }) direcao.Items.Add(item);
            direcao.SelectedIndex = 0;
            linhaP.Children.Add(direcao);
            var vao = new System.Windows.Controls.ComboBox { Width = 160, Margin = new System.Windows.Thickness(0, 14, 0, 6) };
            foreach (var item in new[] { "bidirecional", "unidirecional, vão em X", "unidirecional, vão em Y", "unidirecional, vão em Z" }) vao.Items.Add(item);
            vao.SelectedIndex = 1;
            linhaP.Children.Add(vao);
            var projecao = new System.Windows.Controls.CheckBox { Content = "Por m² de projeção horizontal (sobrecarga de cobertura)", Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            Formulario.Children.Add(projecao);
            var pPanel = new System.Windows.Controls.WrapPanel();
            Botao("Criar o pano", () =>
            {
                if (nos.Count < 3)
                {
                    Explicacao("Escolha três ou mais nós do contorno (Ctrl+clique no desenho).", pPanel);
                    return;
                }
                if (TryValores(false, pPanel, Pt, q) is not { } v)
                    return;
                // Maps the combo position to the span axis; index 0 and any unexpected value fall
                // back to bidirectional.
                var eixoDoVao = vao.SelectedIndex switch { 1 => Vetor3.EixoX, 2 => Vetor3.EixoY, 3 => Vetor3.EixoZ, _ => (Vetor3?)null };
                // The nodes must be in order around the outline, not in the order they were
                // picked, before the area is stored.
                var contorno = OrdenarContorno(m, nos);
                // The direction items are gravity, normal, and three fixed vectors (+z, +x, +y).
                var pano = new PanoDeCarga(contorno, v[0])
                {
                    Direcao = direcao.SelectedIndex switch { 0 => DirecaoDoPano.Gravidade, 1 => DirecaoDoPano.Normal, _ => DirecaoDoPano.Vetor },
                    Vetor = direcao.SelectedIndex switch { 3 => Vetor3.EixoX, 4 => Vetor3.EixoY, _ => Vetor3.EixoZ },
                    PorProjecao = projecao.IsChecked == true,
                    Unidirecional = eixoDoVao is not null,
                    DirecaoDoVao = eixoDoVao ?? Vetor3.EixoX,
                };
                MudarModelo(x => EditorLivre.AplicarCargas(x, ativoNome, [pano]));
            }, "", pPanel);
            Formulario.Children.Add(pPanel);

            MontarVento(ativoNome, barras, nos);

            Subtitulo("Tirar cargas");
            var limpar = new System.Windows.Controls.WrapPanel();
            Botao("Tirar as cargas dos escolhidos (neste caso)", () =>
            {
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, written against another API and left out of the build; the #else calls the copy that is built
                var apagar = new HashSet<CargaLivre>();
                foreach (var numero in nos) apagar.UnionWith(ModeloLivre.CargasSobreNo(m.Nos[numero], m.Carregamentos[ativoNome]));
                foreach (var numero in barras) apagar.UnionWith(ModeloLivre.CargasSobreBarra(m.Barras[numero], m.Carregamentos[ativoNome]));
                // Collected into a set first so a load found through both a node and a bar is
                // removed once, and removal happens in one pass.
                m.Caso(ativoNome).Cargas.RemoveAll(apagar.Contains);
                _editor.Notifica();
#else
                MudarModelo(x => EditorLivre.TirarCargas(x, ativoNome, selecao));
#endif
            }, "", limpar);
            Formulario.Children.Add(limpar);
        }

        private static string DescricaoCurta(CargaLivre c) => c switch
        {
            CargaNoNo => "em nó", CargaNaBarra => "distribuída", CargaPontual => "pontual",
            PanoDeCarga => "pano", _ => "outra",
        };

        // Ordena os nós pelo ângulo em torno do centroide, no plano dos nós: os cantos em volta, na ordem em que
        // se anda pelo pano. Sem um plano claro (nós alinhados ou coincidentes), a ordem fica a da escolha.
        internal static System.Collections.Generic.List<int> OrdenarContorno(ModeloLivre m, IReadOnlyList<int> nos)
        {
            var posicoes = nos.Select(i => m.Nos[i].Posicao).ToList();
            // Centroid as the mean of the positions; nos must not be empty, or the division is by
            // zero.
            var centro = 1.0 / posicoes.Count * posicoes.Aggregate(Vetor3.Zero, (a, b) => a + b);
            var normal = Vetor3.Zero;
            // The largest cross product among pairs around the centroid gives the most reliable
            // plane normal, avoiding a nearly collinear pair.
            for (var i = 0; i < posicoes.Count; i++)
                for (var j = i + 1; j < posicoes.Count; j++)
                {
                    var cruzado = (posicoes[i] - centro).Vetorial(posicoes[j] - centro);
                    if (cruzado.Comprimento > normal.Comprimento) normal = cruzado;
                }
            // Aligned or coincident nodes yield no normal, so the picked order is returned.
            if (normal.Comprimento < 1e-12) return [.. nos];
            normal = normal.Normalizado();
            // The first node sets the angle origin; when it sits on the centroid the global X axis
            // is used instead.
            var eixoX = (posicoes[0] - centro).Comprimento > 1e-12 ? (posicoes[0] - centro).Normalizado() : Vetor3.EixoX;
            // Removes the normal component so the angle axis lies in the plane; X is assumed not
            // parallel to the normal here.
            eixoX = (eixoX - eixoX.Ponto(normal) * normal).Normalizado();
            var eixoY = normal.Vetorial(eixoX);
            // Atan2 in the local (eixoX, eixoY) frame orders the nodes by angle from −π to π
            // around the centroid.
            return [.. nos.OrderBy(i => { var d = m.Nos[i].Posicao - centro; return Math.Atan2(d.Ponto(eixoY), d.Ponto(eixoX)); })];
        }

        private static string NomeDaClasse(ClasseDeAgressividade c) => c switch
        {
            ClasseDeAgressividade.I => "I — fraca (rural, submersa)",
            ClasseDeAgressividade.II => "II — moderada (urbana)",
            ClasseDeAgressividade.III => "III — forte (marinha, industrial)",
            _ => "IV — muito forte (respingos de maré, industrial agressiva)",
        };

        private void MontarMaterialDasBarras(ModeloLivre m, List<int> barras)
        {
            // Three states: true when all are concrete, false when all are steel, null when mixed,
            // which leaves the choice blank.
            var doConcreto = barras.All(i => m.GrupoDa(m.Barras[i]).DeConcreto) ? true : barras.All(i => !m.GrupoDa(m.Barras[i]).DeConcreto) ? false : (bool?)null;
            var verticais = barras.All(i => PilarDeConcretoLivre.EhVertical(m, m.Barras[i]));
            Subtitulo("Material");
            Escolha("Material", Materiais, doConcreto is null ? null : doConcreto.Value ? MaterialConcreto : MaterialAco, x => x, material => EscolherMaterial(barras, material == MaterialConcreto),
                verticais ? "concreto armado: a barra vira pilar de concreto, dimensionado e armado pela NBR 6118" : "só barra vertical pode ser de concreto; as escolhidas incluem barra que não é vertical", 240);
            if (doConcreto == true)
            {
                // Concrete fields appear only when all chosen bars share the same effective group;
                // the first bar's group stands for all.
                var grupo = ComumTexto(barras.Select(i => ModeloLivre.GrupoEfetivo(m.Barras[i])));
                if (grupo is not null)
                    CamposDoConcreto(m.GrupoDa(m.Barras[barras[0]]), grupo);
            }
        }
    }
}
