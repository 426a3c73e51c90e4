using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaVex.Core.Building;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Model;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Livre.Modelos;
using NordaVex.Structural.Sections;
using ModeloLivre = NordaVex.Structural.Livre.ModeloLivre;
using GrupoLivre = NordaVex.Structural.Livre.GrupoLivre;
using PapelLivre = NordaVex.Structural.Livre.PapelLivre;
using BarraLivre = NordaVex.Structural.Livre.BarraLivre;
using CargaLivre = NordaVex.Structural.Livre.CargaLivre;
using CasoLivre = NordaVex.Structural.Livre.CasoLivre;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Cursors = System.Windows.Input.Cursors;
using FontWeights = System.Windows.FontWeights;

namespace NordaVex.App.Structural.Livre
{
/// <summary>Escrever uma estrutura à mão: modelar as barras num campo de desenho, plota-las,
/// diagramar e dimensionar — o mesmo pipeline dos módulos prontos, sem módulo pronto.</summary>
public partial class JanelaEstruturaLivre : Window
{
    private void MontarBarrasEscolhidas(ModeloLivre m, List<int> barras)
    {
        var comprimento = barras.Sum(i => m.Comprimento(i));
        Titulo(barras.Count == 1
            ? $"Barra {barras[0] + 1} — {comprimento:0.###} m"
            : $"{barras.Count} barras escolhidas — {comprimento:0.##} m");
        if (barras.Count == 1)
        {
            var barra = m.Barras[barras[0]];
            Explicacao($"Do nó N{barra.A + 1} ao N{barra.B + 1}.");
        }
        var grupoComum = ComumTexto(barras.Select(i => m.Barras[i].Grupo));
        // A group is looked up only when all chosen bars share one group name; otherwise the
        // profile editor works on the selection, not a group.
        var grupo = grupoComum != null ? m.GrupoDa(m.Barras[barras[0]]) : null;
        var noGrupo = grupoComum == null ? 0 : m.Barras.Count(x => x.Grupo == grupoComum);
        // The computed profile is shown only for a shared group with an up-to-date calculation.
        var calculado = CalculoEmDia is { } cd && grupoComum != null ? cd.Perfis.GetValueOrDefault(grupoComum) : null;
        var rotuloAuto = "Automático" + (calculado != null ? " — calculado: " + calculado.Nome : "");
        MontarMaterialDasBarras(m, barras);
        var todasRedondas = barras.All(i => m.GrupoDa(m.Barras[i]).BarraRedonda);
        if (!todasRedondas)
        {
            Subtitulo("Perfil");
            EscolherPerfil(grupo?.PerfilFixo, grupo?.BarraRedonda ?? false, rotuloAuto, (nome, redonda) => NovoPerfil(m, barras, grupoComum, nome, redonda), grupo == null, "Tipo e peça");
        }
        if (grupoComum != null && !todasRedondas)
            Explicacao(noGrupo == barras.Count
                ? $"Grupo “{grupoComum}”: todas as {noGrupo} barras dele estão escolhidas — o perfil muda para o grupo inteiro."
                : $"Grupo “{grupoComum}” ({noGrupo} barras). Mudar o perfil aqui separa só {(barras.Count == 1 ? "esta barra" : $"estas {barras.Count} barras")} num grupo próprio; " +
                  "para mudar o grupo inteiro, use “Escolher o grupo inteiro”.");
        else
            Explicacao("As barras escolhidas são de grupos diferentes: o perfil escolhido aqui vale para todas elas.");
        // The usage figure is read by bar index, so it is shown only when the calculation has one
        // entry per bar of the current model.
        if (CalculoEmDia is { } cde && barras.Count == 1 && cde.Barras.Count == m.Barras.Count)
            Explicacao($"Aproveitamento desta barra: {cde.Barras[barras[0]].Aproveitamento * 100:0}%.");
        var linha = new WrapPanel();
        Destino.Children.Add(linha);
        // The button to select the whole group appears only when the group has bars outside the
        // selection.
        if (grupoComum != null && noGrupo > barras.Count)
            Botao("Escolher o grupo inteiro", () => _editor.Selecionar(Selecao.DeBarras(Enumerable.Range(0, m.Barras.Count).Where(i => m.Barras[i].Grupo == grupoComum))), onde: linha);
        Recolhivel("Grupo de perfil (juntar com outras barras)", false,
            () => GrupoEditavel("Grupo das barras escolhidas", m, grupoComum, g => AplicarSobBarras(m, barras, L => L with { Grupo = g ?? "" }),
                "o mesmo nome junta as barras num grupo, com o mesmo perfil; um nome novo faz um grupo novo"));
        Subtitulo("Papel e posição do perfil");
        Escolha("Papel", Enum.GetValues<PapelLivre>(), Comum(barras.Select(i => m.Barras[i].Papel)),
            ModeloLivre.NomeDoPapel, v => AplicarSobBarras(m, barras, L => L with { Papel = v }),
            dica: "dá a cor, a flecha que se confere e os perfis que o automático procura", largura: 220);
        Numero("Giro do perfil (graus)", Comum(barras.Select(i => m.Barras[i].GiroGraus)),
            v => AplicarSobBarras(m, barras, L => L with { GiroGraus = v ?? 0 }),
            "0 = a alma na vertical (barra deitada) ou no plano XZ (barra em pé); 90 deita o perfil");
        Subtitulo("Ligação nas pontas");
        var pontas = new WrapPanel();
        Marcar("Rótula no início", Comum(barras.Select(i => (m.Barras[i].LiberacoesNoInicio & Liberacao.Rotula) == Liberacao.Rotula)), v => AplicarSobBarras(m, barras, L => ComRotulaNoInicio(L, v)), onde: pontas);
        Marcar("Rótula no fim", Comum(barras.Select(i => (m.Barras[i].LiberacoesNoFim & Liberacao.Rotula) == Liberacao.Rotula)), v => AplicarSobBarras(m, barras, L => ComRotulaNoFim(L, v)), onde: pontas);
        foreach (var w in pontas.Children.OfType<CheckBox>())
            w.Margin = new Thickness(0, 4, 16, 4);
        Destino.Children.Add(pontas);
        Marcar("Só trabalha à tração (tirante, barra redonda)", Comum(barras.Select(i => m.Barras[i].SoTracao)), v => AplicarSobBarras(m, barras, L => L with { SoTracao = v }));
        Recolhivel("Flambagem e flecha", false, () => MostrarCamposDeFlambagem(m, barras, f => AplicarSobBarras(m, barras, f)));
    }

    /// <summary>Um campo de comprimento que aceita o automático (vazio) — a flambagem e a flecha.</summary>
    private void CampoOpcional(string rotulo, double? valor, Panel onde, Action<double?> aplicar)
    {
        // NaN is shown as an empty field, the same as automatic.
        var caixa = new TextBox { Width = 64, Text = valor.HasValue && !double.IsNaN(valor.Value) ? Fmt(valor.Value) : "" };
        var aceito = caixa.Text;
        caixa.LostFocus += (_, _) =>
        {
            // Losing focus without a change does nothing, so tabbing through the form never
            // reapplies a value.
            if (caixa.Text == aceito) return;
            aceito = caixa.Text;
            // An empty field means automatic and is passed on as null.
            if (string.IsNullOrWhiteSpace(caixa.Text)) { aplicar(null); return; }
            if (!LerNumero(caixa.Text, out var v) || v <= 0)
            { MessageBox.Show("Número positivo, em metros (ou vazio para o automático).", "RaltaVik"); return; }
            aplicar(v);
        };
        caixa.KeyDown += (_, k) => { if (k.Key == Key.Enter) Keyboard.ClearFocus(); };
        var pilha = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
        pilha.Children.Add(new TextBlock { Text = rotulo, Foreground = (Brush)FindResource("TextoNormal") });
        pilha.Children.Add(caixa);
        onde.Children.Add(pilha);
    }

    private void MontarTransformacoes(ModeloLivre m)
    {
        var escolhidos = _editor.Selecao.NosEnvolvidos(m).Select(i => m.Nos[i].Posicao).ToList();
        // The centroid of the nodes involved seeds the mirror value and the rotation pivot; with
        // nothing selected it falls back to the origin so the division never sees zero.
        var centro = escolhidos.Count == 0 ? Vetor3.Zero
            : (1.0 / escolhidos.Count) * escolhidos.Aggregate(Vetor3.Zero, (a, b) => a + b);
        Subtitulo("Mover e copiar por distância");
        var fila = Fila();
        var dx = CampoPequeno("dx (m)", 0, fila);
        var dy = CampoPequeno("dy (m)", 0, fila);
        var dz = CampoPequeno("dz (m)", 0, fila);
        var vezes = CampoPequeno("cópias", 1, fila, 50);
        var linha = new WrapPanel();
        Botao("Mover", () => MoverSelecao(dx, dy, dz), "As barras vizinhas esticam junto", linha);
        Botao("Copiar", () => CopiarSelecao(dx, dy, dz, vezes), "Cada cópia um passo adiante; as cargas vêm junto", linha);
        Destino.Children.Add(linha);
        Subtitulo("Espelhar e girar");
        var eixoDoEspelho = new WrapPanel();
        var eixo = new ComboBox { Width = 140, Margin = new Thickness(0, 14, 10, 6) };
        foreach (var t in new[] { "plano x = …", "plano y = …", "plano z = …" })
            eixo.Items.Add(t);
        eixo.SelectedIndex = 0;
        eixoDoEspelho.Children.Add(eixo);
        var valor = CampoPequeno("valor (m)", centro.X, eixoDoEspelho);
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, written against another API and left out of the build; the #else calls the copy that is built
        // The combo order is x, y, z but Tela.MapearEixo is fed 0, 2, 1, so the mapping from
        // screen axis to model axis decides which centre coordinate fills the value box; keep this
        // index swap in step with the one Espelhar passes through MapearEixo.
        eixo.SelectionChanged += (_, _) => valor.Text = Fmt(Tela.MapearEixo(eixo.SelectedIndex == 0 ? 0 : eixo.SelectedIndex == 1 ? 2 : 1) switch
        {
            0 => centro.X,
            1 => centro.Y,
            _ => centro.Z
        });
#else
        eixo.SelectionChanged += (_, _) => MostrarPlanoPeloCentro(eixo, valor, centro);
#endif
        Destino.Children.Add(eixoDoEspelho);
        var copiar = new CheckBox { Content = "Com cópia (o original fica)", IsChecked = true, Margin = new Thickness(0, 0, 0, 6) };
        Destino.Children.Add(copiar);
#if NORDAVEX_REPEAT_COPIES // an older copy of the mirror, written against another API and left out of the build; the Espelhar button calls EspelharSelecao, the copy that is built
        void Espelhar(int eixoTransformado)
        {
            if (!Leitura.NumeroTal(valor.Text, Leitura.Qualquer, out var v)) { MessageBox.Show("Número do valor do espelho.", "RaltaVik"); return; }
            var real = Tela.MapearEixo(eixoTransformado);
            Transformar(m,
                posicao => posicao.Coordenada(real) != v ? posicao + 2 * (v - posicao.Coordenada(real)) * UnitVector(real) : (Vetor3?)null,
                copiar.IsChecked == true && Acrescentar("Espelho " + NomeDoEixo(real) + " = " + Fmt(v)));
        }
#endif
        var filaDoEspelho = new WrapPanel();
        Botao("Espelhar", () => EspelharSelecao(eixo, valor, copiar), onde: filaDoEspelho);
        Destino.Children.Add(filaDoEspelho);
        var rotacao = new WrapPanel();
        var eixoDoGiro = new ComboBox { Width = 140, Margin = new Thickness(0, 14, 10, 6) };
        foreach (var t in new[] { "em torno de Z", "em torno de X", "em torno de Y" })
            eixoDoGiro.Items.Add(t);
        eixoDoGiro.SelectedIndex = 0;
        rotacao.Children.Add(eixoDoGiro);
        var angulo = CampoPequeno("ângulo (°)", 90, rotacao);
        var cx = CampoPequeno("pelo x", centro.X, rotacao);
        var cy = CampoPequeno("y", centro.Y, rotacao);
        var cz = CampoPequeno("z", centro.Z, rotacao);
        Destino.Children.Add(rotacao);
        var linhaGiro = new WrapPanel();
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, written against another API and left out of the build; the #else calls the copy that is built
        Botao("Girar", () =>
        {
            if (!Leitura.NumeroTal(angulo.Text, Leitura.Qualquer, out var graus)) { MessageBox.Show("Número do ângulo.", "RaltaVik"); return; }
            if (!Leitura.NumeroTal(cx.Text, Leitura.Qualquer, out var px) || !Leitura.NumeroTal(cy.Text, Leitura.Qualquer, out var py) || !Leitura.NumeroTal(cz.Text, Leitura.Qualquer, out var pz))
            { MessageBox.Show("Números do ponto pelo qual se gira.", "RaltaVik"); return; }
            // The combo lists Z, X, Y, so index 0 maps screen axis 2, index 1 maps axis 0 and the
            // rest map axis 1; the rotation formulas below are chosen by the mapped model axis,
            // not by the combo index.
            var eixoGiro = eixoDoGiro.SelectedIndex switch { 0 => Tela.MapearEixo(2), 1 => Tela.MapearEixo(0), _ => Tela.MapearEixo(1) };
            // The factor converts degrees to radians (π/180), so 90° gives cos ≈ 0 and sen = 1.
            var (cos, sen) = (System.Math.Cos(graus * 0.017453292519943295), System.Math.Sin(graus * 0.017453292519943295));
            var pivô = new Vetor3(px, py, pz);
            Transformar(m, posicao =>
            {
                var r = posicao - pivô;
                // Each case is a right-handed rotation about the model axis through the pivot:
                // about Z, (1, 0, 0) at 90° becomes (0, 1, 0); about Y the sign of the sine flips
                // to keep the same handedness.
                var novo = eixoGiro switch
                {
                    0 => new Vetor3(r.X * cos - r.Y * sen, r.X * sen + r.Y * cos, r.Z),
                    1 => new Vetor3(r.X, r.Y * cos - r.Z * sen, r.Y * sen + r.Z * cos),
                    _ => new Vetor3(r.X * cos + r.Z * sen, r.Y, r.Z * cos - r.X * sen)
                };
                return pivô + novo;
            }, copiar.IsChecked == true && Acrescentar("Giro de " + Fmt(graus) + "°"));
        }, "Usa a mesma escolha de cópia do espelhar", linhaGiro);
#else
        Botao("Girar", () => GirarSelecao(eixoDoGiro, cx, cy, cz, angulo, copiar), "Usa a mesma escolha de cópia do espelhar", linhaGiro);
#endif
        Destino.Children.Add(linhaGiro);
        Subtitulo("Matriz (repetir)");
        Explicacao("Repete o escolhido em linhas e colunas — o pórtico do pergolado ao longo da planta.");
        var fila1 = Fila();
        var ax = CampoPequeno("1ª dir. dx", 0, fila1);
        var ay = CampoPequeno("dy", 3, fila1);
        var az = CampoPequeno("dz", 0, fila1);
        var an = CampoPequeno("vezes", 3, fila1, 50);
        var fila2 = Fila();
        var bx = CampoPequeno("2ª dir. dx", 0, fila2);
        var by = CampoPequeno("dy", 0, fila2);
        var bz = CampoPequeno("dz", 0, fila2);
        var bn = CampoPequeno("vezes", 1, fila2, 50);
        var linhaMatriz = new WrapPanel();
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, written against another API and left out of the build; the #else calls the copy that is built
        Botao("Repetir", () =>
        {
            // Both repeat counts must read as integers of at least 1; any field that fails aborts
            // the whole repetition before the model is touched.
            if (!Leitura.NumeroTal(ax.Text, Leitura.Qualquer, out var ux) || !Leitura.NumeroTal(ay.Text, Leitura.Qualquer, out var uy) || !Leitura.NumeroTal(az.Text, Leitura.Qualquer, out var uz)
                || !Leitura.Inteiro(an.Text, out var nx) || nx < 1 || !Leitura.NumeroTal(bx.Text, Leitura.Qualquer, out var vx)
                || !Leitura.NumeroTal(by.Text, Leitura.Qualquer, out var vy) || !Leitura.NumeroTal(bz.Text, Leitura.Qualquer, out var vz)
                || !Leitura.Inteiro(bn.Text, out var ny) || ny < 1)
            { MessageBox.Show("Números da matriz (vezes ≥ 1).", "RaltaVik"); return; }
            // The identity transform leaves positions alone and the repetition is done by Matriz;
            // the label shows nx + 1 by ny + 1 because the original counts as one of the
            // repetitions.
            Transformar(m, posicao => posicao, xs => Matriz(m, xs, new Vetor3(ux, uy, uz), nx, new Vetor3(vx, vy, vz), ny),
                Acrescentar($"Matriz {nx + 1}×{ny + 1}"));
        }, "As vezes contam o original", linhaMatriz);
#else
        Botao("Repetir", () => MatrizDaSelecao(ax, ay, az, an, bx, by, bz, bn), "As vezes contam o original", linhaMatriz);
#endif
        Destino.Children.Add(linhaMatriz);
    }
    private static string Json(ModeloLivre m) => ArquivoLivre.ParaJson(new EstruturaGravada(m, "", "", ""));
    /// <summary>O modelo pronto de onde a estrutura de agora veio (pelo registo da origem), ou nulo.</summary>
    private ModeloPronto? ModeloDeOrigem => CatalogoDeModelos.Buscar(_editor.Modelo.Origem);
    /// <summary>Se a estrutura de agora foi editada à mão depois de gerada: os valores atuais diferentes do
    /// gerado pelos parâmetros.</summary>
    private bool EditadaAMao
    {
        get
        {
            if (ModeloDeOrigem is not { } origem) return false;
            // Gerar is called with the stored parameters so the result is what those parameters
            // alone would build now.
            var gerado = origem.Gerar(_editor.Modelo.ParametrosDaOrigem) with
            {
                Opcoes = _editor.Modelo.Opcoes,
                Planos = _editor.Modelo.Planos
            };
            // Comparing serialized JSON with a fresh generation detects hand edits; Opcoes and
            // Planos are copied in first so that changes to them alone never count as an edit.
            return Json(gerado) != Json(_editor.Modelo);
        }
    }

    private void MontarModelosProntos()
    {
        Titulo("Modelos prontos");
        Explicacao("Escolha um modelo: ele monta a estrutura inteira — barras, grupos, apoios e as " +
                        "cargas típicas — e a estrutura continua sendo uma estrutura livre: dá para editar " +
                        "tudo na etapa Modelo. Os valores que não são de norma conferida (a carga na ponta " +
                        "do portão, a do guarda-corpo, a sobrecarga da escada, a flecha da ponta) vêm marcados " +
                        "como referência, para você confirmar.");
        var galeria = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var mp in CatalogoDeModelos.Todos)
        {
            var celula = new StackPanel { Width = 168 };
            celula.Children.Add(new Image { Source = Miniatura(mp), Width = 160, Height = 110, Stretch = Stretch.Uniform });
            var nome = new TextBlock { Text = mp.Nome, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) };
            nome.SetResourceReference(TextBlock.ForegroundProperty, "TextoNormal");
            celula.Children.Add(nome);
            var desc = new TextBlock { Text = mp.Descricao, FontSize = 10.5, TextWrapping = TextWrapping.Wrap };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            celula.Children.Add(desc);
            var botao = new Button
            {
                Content = celula,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(4),
                ToolTip = "Monta a estrutura de um " + mp.Nome.ToLowerInvariant(),
                BorderThickness = new Thickness(ModeloDeOrigem == mp ? 2 : 1)
            };
            if (ModeloDeOrigem == mp) botao.SetResourceReference(Control.BorderBrushProperty, "Destaque");
            botao.Click += (_, _) => UsarModelo(mp);
            // Inserir a seção do modelo dentro da estrutura de agora (a escada entre um mezanino e a rua; o
            // guarda-corpo numa varanda que o telhado não alcança): os parâmetros ficam na janela de inserção.
            var comBotao = new StackPanel { Margin = new Thickness(0, 0, 8, 8) };
            // The outer panel now carries the spacing, so the button's own margin is cleared.
            botao.Margin = new Thickness(0);
            comBotao.Children.Add(botao);
            // Inserting needs an existing structure to place into, so the button is left out when
            // the model is empty.
            if (!_editor.Modelo.EhVazio)
            {
                var insercao = new Button
                {
                    Content = "+ Inserir na estrutura",
                    Margin = new Thickness(0, 3, 0, 0),
                    Padding = new Thickness(4, 2, 4, 2),
                    ToolTip = "Põe este modelo dentro da estrutura de agora, no ponto que você clicar (a escada no mezanino)"
                };
                insercao.Click += (_, _) => InserirModelo(mp);
                comBotao.Children.Add(insercao);
            }
            galeria.Children.Add(comBotao);
        }
        Formulario.Children.Add(galeria);
        MontarTesouraDaGaleria();
        MontarModelosMeus();
        // Os parâmetros do gerador em que a estrutura de agora veio: mudar um gera de novo.
        var origem = ModeloDeOrigem;
        if (origem == null)
        {
            Explicacao(_editor.Modelo.EhVazio ? "A estrutura está vazia." : "A estrutura de agora foi desenhada à mão (não veio de um modelo).");
            return;
        }
        Titulo("Parâmetros do " + origem.Nome.ToLowerInvariant());
        if (EditadaAMao)
        {
            Alerta("A estrutura foi editada à mão depois de gerada: mudar um parâmetro gera de novo e DESCARTA as edições.");
            var refazer = new WrapPanel();
            Botao("Voltar ao gerado", () => Regerar(origem, _editor.Modelo.ParametrosDaOrigem, true), "Descarta as edições à mão e volta à estrutura que os parâmetros dão", refazer);
            Formulario.Children.Add(refazer);
        }
        else
        {
            Explicacao("Mude um parâmetro e a estrutura se refaz na hora (Ctrl+Z desfaz).");
        }
        var valores = _editor.Modelo.ParametrosDaOrigem;
        foreach (var p in origem.Parametros)
        {
            var atual = valores.TryGetValue(p.Chave, out var v) ? v : p.Padrao;
            if (p.Opcoes is { Count: > 0 } op)
                Escolha(p.Rotulo, op.Select(o => o.Item1).ToList(), atual, v => op.FirstOrDefault(o => Math.Abs(o.Item1 - v) < 1e-9).Item2 ?? Fmt(v),
                    v => Regerar(origem, new Dictionary<string, double>(valores) { [p.Chave] = v }, true), p.Dica, largura: 260);
            else
                Numero(p.Rotulo, atual, v => Regerar(origem, new Dictionary<string, double>(valores) { [p.Chave] = v ?? p.Padrao }, true), p.Dica, padrao: p.Padrao);
        }
    }

    private void UsarModelo(ModeloPronto mp)
    {
        // The confirmation is skipped for an empty structure and while running under tests.
        if (!_editor.Modelo.EhVazio && !RodandoEmTeste && !NordaVex.App.Dialogs.Dialogos.Confirmar(this,
                "Montar um " + mp.Nome.ToLowerInvariant() + " no lugar da estrutura de agora? (Ctrl+Z desfaz)"))
            return;
        Regerar(mp, mp.Padroes, false);
        _editor.Vista.Modo = ModoDaVista.TresD;
        _editor.Vista.Enquadrar(_editor.Modelo);
        AtualizarBarraDaVista();
        StatusText.Text = mp.Nome + " montado. Ajuste os parâmetros aqui, ou edite à mão na etapa Modelo.";
    }

    private void Regerar(ModeloPronto mp, IReadOnlyDictionary<string, double> valores, bool perguntar)
    {
        // Declining the confirmation still schedules a rebuild so the form shows the old parameter
        // values again instead of the one just typed.
        if (perguntar && EditadaAMao && !RodandoEmTeste && !NordaVex.App.Dialogs.Dialogos.Confirmar(this,
                "A estrutura foi editada à mão. Gerar de novo descarta essas edições. Continuar?", "RaltaVik", "Sim", "Não", true))
        {
            AgendarRemontar();
            return;
        }
        // Opcoes survive the regeneration; everything else, including the selection, is replaced.
        var novo = mp.Gerar(valores) with { Opcoes = _editor.Modelo.Opcoes };
        _editor.Substituir(novo, Selecao.Vazia);
        // The active load case is kept when the new model still has a case of that name, otherwise
        // it moves to the first case, or null when there are none.
        if (_editor.CasoAtivo == null || novo.Casos.All(c => c.Nome != _editor.CasoAtivo))
            _editor.CasoAtivo = novo.Casos.FirstOrDefault()?.Nome;
        AgendarRemontar();
    }

    /// <summary>A estrutura do modelo numa miniatura (a mesma renderização do editor, vista em 3D), guardada
    /// em cache por chave: é só imagem, não é uma estrutura a mexer.</summary>
    private ImageSource Miniatura(ModeloPronto mp)
    {
        // Thumbnails are cached by model key, so each one is rendered only once per window.
        if (_miniaturas.TryGetValue(mp.Chave, out var cache)) return cache;
        var previa = new EditorLivreNaTela(mp.Gerar(null)) { MostrarCargas = false, MostrarPerfis = false };
        previa.Vista.Preparar(320, 220);
        previa.Vista.Modo = ModoDaVista.TresD;
        previa.Vista.Enquadrar(previa.Modelo);
        // The bitmap size matches the size given to Preparar so the framed view fills the
        // thumbnail.
        using var bitmap = new SkiaSharp.SKBitmap(320, 220, false);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
            previa.Desenhar(canvas, 320, 220, new CoresDoEditor(_cores.Fundo, _cores.Tinta, _cores.Apagado, _cores.Destaque));
        using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        var imagem = new System.Windows.Media.Imaging.BitmapImage();
        imagem.BeginInit();
        // OnLoad reads the stream fully during EndInit, and Freeze makes the image read-only and
        // usable across threads.
        imagem.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        imagem.StreamSource = new MemoryStream(png.ToArray());
        imagem.EndInit();
        imagem.Freeze();
        _miniaturas[mp.Chave] = imagem;
        return imagem;
    }

    /// <summary>Abre a inserção de um modelo pronto: monta a prévia e põe a ferramenta em colocar — o clique
    /// coloca a seção (na escada: no mezanino que ela liga à rua).</summary>
    private void InserirModelo(ModeloPronto mp)
    {
        _modeloAInserir = mp;
        // The defaults are copied so editing the insertion parameters never changes the model's
        // own defaults.
        _parametrosAInserir = new Dictionary<string, double>(mp.Padroes);
        _editor.PrepararInsercao(mp.Gerar(_parametrosAInserir), mp.Nome.ToLowerInvariant());
        EscolherFerramenta(FerramentaLivre.Inserir);
    }

    private void InserirTesoura()
    {
        var g = TesouraComoModeloLivre.DaGaleria(_tesouraAInserir!);
        // A truss that yields no bars for these dimensions is reported and insertion is not
        // started.
        if (g.Barras.Count == 0) { StatusText.Text = "Essa tesoura não se monta com estas medidas."; return; }
        // Clearing the pending model marks this insertion as a truss, not a catalogue model.
        _modeloAInserir = null;
        _editor.PrepararInsercao(g, $"tesoura {TrussParameters.Nome(_tesouraAInserir!.Forma).ToLowerInvariant()} de {Fmt(_tesouraAInserir.VaoM)} m");
        EscolherFerramenta(FerramentaLivre.Inserir);
    }
}
}
