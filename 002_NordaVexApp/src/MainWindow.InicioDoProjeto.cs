using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DebounceTimer = System.Windows.Threading.DispatcherTimer;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Geometry;
using NordaVex.Core.Output;
using NordaVex.Core.Building;
using NordaVex.Structural;
using NordaVex.Core.Hidro;
using AcadReader = ACadSharp.IO.DwgReader;
using AcadReadResult = ACadSharp.IO.NotificationEventArgs;
using AcadWriter = ACadSharp.IO.DwgWriter;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace NordaVex.App;

/// <summary>
/// Janela principal: a página de início e os comandos que lançam pontos e traçam redes das instalações.
/// </summary>
#pragma warning disable WPF0041
public partial class MainWindow : Window
{
    // ── o que se vê na página de início (os cartões e os trilhos) ──

    /// <summary>Um cartão de modelo da página de início; o clique cria o projeto a partir dele.</summary>
    Border NovoCartaoDeModelo(ModeloDeProjeto modelo)
    {
        var cor = CorDaDisciplina(modelo.DisciplinaInicial);
        var conteudo = new StackPanel();
        conteudo.Children.Add(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(11),
            Background = Pincel(cor, 46), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource(modelo.Icone), Stroke = Pincel(cor), StrokeThickness = 1.6,
                Width = 24, Height = 24, Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        });
        conteudo.Children.Add(new TextBlock
        {
            Text = modelo.Nome, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("TextoNormal"),
            Margin = new Thickness(0, 14, 0, 4)
        });
        conteudo.Children.Add(new TextBlock
        {
            Text = modelo.Descricao, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("TextoApagado")
        });
        // The count is shown as singular only for exactly one floor.
        var pavimentos = modelo.Pavimentos.Count == 1 ? "1 pavimento" : $"{modelo.Pavimentos.Count} pavimentos";
        conteudo.Children.Add(new TextBlock
        {
            Text = $"{pavimentos} · 1:{modelo.EscalaDenominador}" + (modelo.DisciplinaInicial is { } d ? " · " + Disciplinas.Nome(d) : ""),
            FontSize = 10.5, Foreground = Pincel(cor),
            Margin = new Thickness(0, 12, 0, 0)
        });

        var cartao = new Border
        {
            Child = conteudo, Width = 205, MinHeight = 190, Padding = new Thickness(18, 16, 18, 16),
            Margin = new Thickness(0, 0, 16, 16), CornerRadius = new CornerRadius(14),
            Background = (System.Windows.Media.Brush)FindResource("FundoDaBarra"), BorderBrush = (System.Windows.Media.Brush)FindResource("LinhaDivisoria"),
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Tag = modelo.Id
        };
        cartao.MouseEnter += (_, _) => cartao.BorderBrush = Pincel(cor);
        cartao.MouseLeave += (_, _) => cartao.BorderBrush = (System.Windows.Media.Brush)FindResource("LinhaDivisoria");
        // Button-up rather than down, so the project is created on release of the click.
        cartao.MouseLeftButtonUp += (_, _) => CriarProjetoDoModelo(modelo);
        return cartao;
    }

    /// <summary>Um link pequeno da página de início — sublinha quando o cursor passa.</summary>
    TextBlock NovoLinkDoInicio(string texto, Action aoClicar)
    {
        var link = new TextBlock
        {
            Text = texto, FontSize = 12.5, Foreground = (System.Windows.Media.Brush)FindResource("TextoDestaque"),
            Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 26, 0)
        };
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        link.MouseLeftButtonUp += (_, _) => aoClicar();
        return link;
    }

    /// <summary>
    /// Abre um projeto novo a partir de um modelo: os pavimentos e a escala. Se a aba que está aberta
    /// ainda estiver em branco, ela é fechada depois que a aba nova abre — em vez de deixar uma vazia
    /// para trás.
    /// </summary>
    internal DrawingTab CriarProjetoDoModelo(ModeloDeProjeto modelo)
    {
        // Capture the blank tab before NovaAbaEmBranco replaces _aba; it counts as blank only when
        // never saved, unchanged, empty and without its own floors, so a tab with any user work is
        // never closed.
        var emBranco = _aba is { NuncaSalvo: true, TemAlteracoes: false }
                       && _aba.Modelo.Vazio && !_aba.Modelo.TemPavimentosProprios
            ? _aba
            : null;
        // The counter is pre-incremented, so the first project from a template is numbered 1 and
        // names stay distinct within the session.
        var aba = NovaAbaEmBranco($"{modelo.Nome} {++_projetosNovos}.dwg");
        ModelosDeProjeto.Aplicar(modelo, aba.Modelo, _session.Document);
        AplicarEscalaDoDesenho(modelo.EscalaDenominador);
        AtualizarPainelDeCamadas();
        AgendarReconstrucao();
        // Closed only after the new tab exists, so there is always at least one tab open while
        // switching.
        if (emBranco is not null)
            FecharAba(emBranco);
        EsconderInicioDoProjeto();
        EscolherDisciplina(modelo.DisciplinaInicial, lembrar: false);
        AtualizarNavegador();
        ZoomEstendido();
        Registrar($"Projeto novo: {modelo.Nome} — {string.Join(", ", modelo.Pavimentos.Select(p => p.Nome))}, escala 1:{modelo.EscalaDenominador}. Desenhando no {aba.Modelo.PavimentoAtual.Nome}.");
        return aba;
    }

    // ── gancho para os testes: o que precisa do mouse ou do menu não dá para chamar de fora ──
    internal DrawingTab CriarProjetoDeTeste(string id) => CriarProjetoDoModelo(ModelosDeProjeto.Achar(id));

    internal void MostrarInicioDoProjetoDeTeste() => MostrarInicioDoProjeto();

    /// <summary>
    /// Cards are recognised by the template Id stored in Tag; each WrapPanel's Border children are
    /// read as cards.
    /// </summary>
    internal IReadOnlyList<string> CartoesDoInicioDeTeste() =>
        ConteudoDoInicio.Children.OfType<WrapPanel>().SelectMany(w => w.Children.OfType<Border>()).Select(b => (string)b.Tag!).ToList();

    internal int AbasAbertasDeTeste => _abas.Count;

    // ── os pontos que o desenho pede: luz, interruptor, tomada ───────────────

    void LancarPontoDeLuz() => LancarPonto("PONTO DE LUZ", ElementKind.Ponto, SimbolosDeLuz, comComando: true);

    void LancarInterruptor() => LancarPonto("INTERRUPTOR", ElementKind.Ponto, SimbolosDeComando, comComando: true);

    void LancarTomada() => LancarPonto("TOMADA", ElementKind.Ponto, SimbolosDeTomada);

    void LancarPontoDeAr() => LancarPonto("PONTO DE AR", ElementKind.Ponto, SimbolosDeAr);

    void LancarPontoDeGas() => LancarPonto("PONTO DE GÁS", ElementKind.Ponto, SimbolosDeGas);

    void LancarPontoDeLogica() => LancarPonto("PONTO DE REDE", ElementKind.Ponto, SimbolosDeLogica);
    void LancarPontoDeSeguranca() => LancarPonto("PONTO DE SEGURANÇA", ElementKind.Ponto, SimbolosDeSeguranca);
    void LancarPontoDeAutomacao() => LancarPonto("PONTO DE AUTOMAÇÃO", ElementKind.Ponto, SimbolosDeAutomacao);

    /// <summary>Logica, segurança e automação são como as tomadas: pertencem a um ambiente e nada mais (a norma de cabeamento não pede circuito próprio).</summary>
    static bool SemCircuitoEletrico(SymbolKind[] familia) => familia == SimbolosDeLogica || familia == SimbolosDeSeguranca || familia == SimbolosDeAutomacao;

    /// <summary>
    /// O laço de quem coloca ponto: clica onde vai, espaço gira o símbolo; cada clique lança mais um
    /// ponto. O tipo, o circuito, a altura e o comando podem mudar a qualquer momento, sem sair do comando.
    /// </summary>
    void LancarPonto(string nome, ElementKind especie, SymbolKind[] familia, bool comComando = false)
    {
        ExecutarComandoInterativo(nome, async ctx =>
        {
            if (!PodeModelar()) return "";
            var tipo = TipoDeInstalacao(familia);
            double altura = tipo.AlturaM;
            double giro = 0;
            int feitos = 0;
            var hidro = familia.Contains(SymbolKind.PontoHidraulico); // ponto de água: sem circuito
            // Water points and logic, security and automation points share one rule: no circuit
            // keyword, and the element is stored with Guid.Empty as its circuit.
            var semCircuito = hidro || SemCircuitoEletrico(familia); // a norma de cabeamento não pede circuito: cada ponto pertence a um ambiente
            // a letra de comando (a/b/c…) é opcional: vazio fica sem letra. O diálogo já mostra a letra atual.
            var palavras = semCircuito
                ? new KeywordCollection(new Keyword("Tipo", "T"), new Keyword("Altura", "A"))
                : comComando
                    ? new KeywordCollection(new Keyword("Tipo", "T"), new Keyword("Circuito", "C"), new Keyword("Altura", "A"), new Keyword("comanDo", "D"))
                    : new KeywordCollection(new Keyword("Tipo", "T"), new Keyword("Circuito", "C"), new Keyword("Altura", "A"));

            while (true)
            {
                // fotografados aqui para que a prévia desta pergunta não veja as mudanças seguintes
                var oTipo = tipo;
                var oGiro = giro;
                var opcoes = new PointPromptOptions($"{nome} ({tipo.Nome}){ResumoDoPonto(altura, comComando, semCircuito)}: clique onde vai o ponto — espaço gira o símbolo")
                {
                    Palavras = palavras,
                    Previa = (canvas, traco, cursor) => PreviaDoPonto(canvas, traco, cursor, oTipo, oGiro),
                    AoEspaco = () =>
                    {
                        // Each space press turns the symbol a quarter turn; NormalizeAngle keeps
                        // giro in one turn, so four presses return to 0°.
                        giro = GeometryUtils.NormalizeAngle(giro + Math.PI / 2);
                        InfoText.Text = $"Símbolo a {giro * 180 / Math.PI:0}°.";
                    }
                };
                var ponto = await ctx.GetPointAsync(opcoes);
                if (ponto.Status == PromptStatus.Keyword)
                {
                    switch (ponto.Keyword)
                    {
                        case "Tipo":
                            EscolherTipo(especie);
                            tipo = TipoDeInstalacao(familia);
                            // Choosing a type resets the height to that type's default, discarding
                            // any height typed earlier in this command.
                            altura = tipo.AlturaM;   // o tipo traz sua própria altura
                            continue;
                        case "Circuito":
                            EscolherCircuitoAtual();
                            continue;
                        case "Altura":
                            var m = await Medida(ctx, nome + ": altura de montagem sobre o piso, em metros", altura);
                            if (m is double alturaNova) altura = alturaNova;
                            continue;
                        case "comanDo":
                            var letra = PromptDialog.PerguntarTexto(this, "Comando", "Letra do comando (a, b, c…), vazio para nenhum:", _comandoAtualDoPonto);
                            // A cancelled dialog returns null and keeps the current letter; an
                            // empty answer clears it, since the letter is optional.
                            if (letra is not null) _comandoAtualDoPonto = letra.Trim();
                            continue;
                    }
                    // An unrecognised keyword just asks again instead of ending the command.
                    continue;
                }

                // Any status other than OK or Keyword (cancel, escape) ends the command and
                // reports how many points were placed.
                if (ponto.Status != PromptStatus.OK)
                    return Recado(feitos, "ponto");

                // fotografado dentro do clique: o repita não deixa escolher outro tipo para os pontos
                // que ficam para trás.
                var escolhido = tipo;
                var aAltura = altura;
                var oGiroFinal = giro;
                var onde = ponto.Point;
                var ambiente = AmbienteEm(onde);
                // A water point takes its command text from the catalogue abbreviation of its
                // type; other points use the current letter only when the command offers comanDo,
                // otherwise an empty string.
                var comando = hidro ? AparelhosDoCatalogo.Sigla(tipo)
                              : comComando ? _comandoAtualDoPonto : "";
                AlterarModelo(nome, () => Modelo.Acrescentar(new DeviceElement
                {
                    Tipo = escolhido, Posicao = onde, Rotacao = oGiroFinal, AlturaDeMontagemM = aAltura,
                    CircuitoId = semCircuito ? Guid.Empty : _circuitoAtual, Comando = comando,
                    Ambiente = ambiente
                }));
                feitos++;
            }
        });
    }

    /// <summary>
    /// The third parameter is passed semCircuito by LancarPonto, so any circuit-less family, not
    /// only water, hides the circuit label.
    /// </summary>
    string ResumoDoPonto(double altura, bool comComando, bool hidro = false)
    {
        var partes = new List<string>();
        var circuito = hidro ? null : Modelo?.BuscarCircuito(_circuitoAtual);
        if (circuito is not null) partes.Add(circuito.Etiqueta);
        // Zero or negative heights are left out of the summary.
        if (altura > 0) partes.Add($"h={altura:0.00}");
        if (comComando && _comandoAtualDoPonto.Length > 0) partes.Add("comando " + _comandoAtualDoPonto);
        return partes.Count == 0 ? "" : " [" + string.Join(" · ", partes) + "]";
    }

    /// <summary>O tipo atual da simbologia vale para os pontos que ele comanda; senão, o padrão da família.</summary>
    ElementType TipoDeInstalacao(SymbolKind[] familia)
    {
        // The current point type is used only if its symbol belongs to this family, so a switch
        // chosen earlier never leaks into an outlet command.
        if (_tipoAtual.TryGetValue(ElementKind.Ponto, out var tipo) && familia.Contains(tipo.Simbolo))
            return tipo;
        // Falls back to the first library type of the family other than the distribution board,
        // which is placed only when its type is chosen, then to the catalogue default for device
        // points, so a type is always returned.
        return BibliotecaDeTipos.Todos(Modelo).FirstOrDefault(t => familia.Contains(t.Simbolo) && t.Simbolo != SymbolKind.QuadroDeDistribuicao)
               ?? ElementTypeCatalog.PadraoDe(ElementKind.Ponto);
    }

    void TracarEletroduto() => TracarRede("ELETRODUTO", "FLEX-ELETRICA");

    void TracarRedeDeGas() => TracarRede("REDE DE GÁS", "FLEX-GAS");

    void TracarRedeHidraulica() => TracarRede("REDE HIDRÁULICA", "FLEX-HIDRAULICA");

    void TracarCabeamento() => TracarRede("CABEAMENTO", "FLEX-REDE");

    /// <summary>
    /// O trecho é um caminho: cada clique é um vértice. A hidráulica e a rede lógica (cabeamento)
    /// não pedem circuito nem fio — vale só o tipo. Só o eletroduto leva os fios. Concluir fecha o
    /// trecho e começa outro; sair do comando fecha o que estiver aberto.
    /// </summary>
    void TracarRede(string nome, string camada)
    {
        ExecutarComandoInterativo(nome, async ctx =>
        {
            if (!PodeModelar()) return "";
            var tipo = TipoDeRede(camada);
            var caminho = new List<Point2>();
            int feitos = 0;
            // hidráulica e rede: sem circuito nem fio — só o tipo
            var primeira = camada is "FLEX-HIDRAULICA" or "FLEX-REDE"
                ? new KeywordCollection(new Keyword("Tipo", "T"))
                : new KeywordCollection(new Keyword("Tipo", "T"), new Keyword("Circuito", "C"), new Keyword("Fios", "F"));
            var seguintes = new KeywordCollection(new Keyword("Fios", "F"), new Keyword("Desfazer", "D"), new Keyword("Concluir", "N"));

            while (true)
            {
                // The preview lambda must see a copy of the path, because Desfazer and Concluir
                // change caminho while the prompt still holds the lambda; copying per iteration
                // keeps each prompt's preview on the vertices it was asked with.
                var ate = caminho.ToList();
                var opcoes = new PointPromptOptions(caminho.Count == 0
                    ? $"{nome} ({tipo.Nome}){ResumoDaRede(camada)}: ponto inicial"
                    : $"{nome}: próximo ponto")
                {
                    Palavras = caminho.Count == 0 ? primeira : seguintes,
                    // o último vértice é a base do próximo
                    BasePoint = caminho.Count > 0 ? caminho[^1] : null,
                    Previa = (canvas, traco, cursor) => PreviaDaRede(canvas, traco, ate, cursor)
                };
                var ponto = await ctx.GetPointAsync(opcoes);

                if (ponto.Status == PromptStatus.Keyword)
                {
                    switch (ponto.Keyword)
                    {
                        case "Tipo":
                            EscolherTipo(ElementKind.Rede);
                            tipo = TipoDeRede(camada);
                            continue;
                        case "Circuito":
                            EscolherCircuitoAtual();
                            continue;
                        case "Fios":
                            await PerguntarCondutores(ctx, nome);
                            continue;
                        case "Desfazer":
                            // Undo on an empty path does nothing rather than throwing.
                            if (caminho.Count > 0) caminho.RemoveAt(caminho.Count - 1);
                            continue;
                        case "Concluir":
                            // Concluir with fewer than two vertices creates nothing but still
                            // clears the path, starting a fresh run.
                            if (CriarRede(caminho, tipo, camada)) feitos++;
                            caminho.Clear();
                            continue;
                    }
                    continue;
                }

                // Leaving the command still saves an open path of two or more vertices before
                // reporting the count.
                if (ponto.Status != PromptStatus.OK)
                {
                    if (CriarRede(caminho, tipo, camada)) feitos++;
                    return Recado(feitos, "trecho");
                }
                caminho.Add(ponto.Point);
            }
        });
    }

    /// <summary>Fecha o trecho desenhado: um vértice só é nada, dois ou mais é a rede.</summary>
    bool CriarRede(List<Point2> caminho, ElementType tipo, string camada)
    {
        // A single click is not a run; zero or one vertex returns false and leaves the model
        // untouched.
        if (caminho.Count < 2) return false;
        // Copied so the path and conductors stored in the element do not follow later edits to
        // caminho or _condutoresPadrao, which the caller clears right after.
        var pontos = caminho.ToList();
        // Only the conduit layer carries wires; gas, water and cabling runs get an empty list.
        var fios = camada == "FLEX-ELETRICA" ? _condutoresPadrao.ToList() : new List<Conductor>();
        var circuito = camada is "FLEX-HIDRAULICA" or "FLEX-REDE" ? Guid.Empty : _circuitoAtual;
        var nomeDoTrecho = camada switch
        {
            "FLEX-GAS" => "Rede de gás",
            "FLEX-HIDRAULICA" => "Rede hidráulica",
            "FLEX-REDE" => "Cabeamento de rede",
            _ => "Eletroduto"
        };
        AlterarModelo(nomeDoTrecho, () =>
        {
            var run = Modelo.Acrescentar(new NetworkElement { Tipo = tipo });
            run.Caminho.AddRange(pontos);
            run.Condutores.AddRange(fios);
            // Guid.Empty means no circuit, so nothing is added to the run's circuit list.
            if (circuito != Guid.Empty) run.Circuitos.Add(circuito);
        });
        return true;
    }

    /// <summary>O tipo atual da rede, se servir para esta camada; senão, o primeiro que serve ou o padrão do catálogo.</summary>
    ElementType TipoDeRede(string camada)
    {
        // Matching rule: a network type drawn on this command's layer (water, cabling, gas or the
        // conduit layer).
        bool serveNaCamada(ElementType t) => t.Especie == ElementKind.Rede && t.Camada == camada;
        if (_tipoAtual.TryGetValue(ElementKind.Rede, out var tipo) && serveNaCamada(tipo))
            return tipo;
        return BibliotecaDeTipos.Todos(Modelo).FirstOrDefault(serveNaCamada)
               ?? ElementTypeCatalog.PadraoDe(ElementKind.Rede);
    }

    string ResumoDaRede(string camada)
    {
        var partes = new List<string>();
        var circuito = camada is "FLEX-HIDRAULICA" or "FLEX-REDE" ? null : Modelo?.BuscarCircuito(_circuitoAtual);
        if (circuito is not null) partes.Add(circuito.Etiqueta);
        if (camada == "FLEX-ELETRICA")
        {
            // Sums quantities across gauges, so "3x2.5 1x1.5" shows as 4 wires.
            var total = _condutoresPadrao.Sum(f => f.Quantidade);
            partes.Add(total > 0 ? $"{total} fio(s)" : "sem fio");
        }
        return partes.Count == 0 ? "" : " [" + string.Join(" · ", partes) + "]";
    }

    /// <summary>
    /// Pergunta os fios do próximo eletroduto; a resposta padrão é a lista atual.
    /// </summary>
    async Task PerguntarCondutores(CommandContext ctx, string nome)
    {
        var exemplo = new StringBuilder();
        exemplo.Append("Fios por bitola, separados por espaço. ");
        exemplo.Append("Escreva quantidade×seção — por exemplo: 3x2.5 1x1.5");

        var r = await ctx.GetStringAsync(new StringPromptOptions($"{nome}: {exemplo}")
        {
            Padrao = string.Join(" ", _condutoresPadrao.Select(c => $"{c.Quantidade}x{c.SecaoMm2.ToString(CultureInfo.InvariantCulture)}"))
        });
        if (r.Status != PromptStatus.OK) return;

        var fios = LerCondutores(r.Text);
        // An unreadable answer keeps the previous wire list and only shows the expected format.
        if (fios is null)
        {
            InfoText.Text = "Não entendi as bitolas. Formato: 3x2.5 1x1.5";
            return;
        }

        // The list is replaced in place, so later conduits and the summary both use the new wires.
        _condutoresPadrao.Clear();
        _condutoresPadrao.AddRange(fios);
    }
}
