using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPoint = System.Windows.Point;
using NordaVex.App;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Palettes;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using Velopack;
using CoreEntity = NordaVex.Core.Model.Entity;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDataObject = System.Windows.DataObject;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfSelectionMode = System.Windows.Controls.SelectionMode;

namespace NordaVex.App;

public partial class MainWindow
{
    // [ANOTAÇÃO] Resumo da seleção: até quatro tipos de objeto, do mais numeroso ao menos,
    // cada um com a sua contagem.
    private static string ResumoDosTipos(IEnumerable<CoreEntity> sel)
        => string.Join(", ", sel
            .GroupBy(e => NomeAmigavel(e.GetType().Name))
            .OrderByDescending(g => g.Count())
            .Take(4)
            .Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}"));

    // [ANOTAÇÃO] Cada parâmetro do objeto selecionado vira um campo comum do Flex
    // (rótulo à esquerda) e só é reescrito na altura do comando de edição — uma linha por valor (CMXSEL.BAS).
    private void PreencherGeometria(IReadOnlyList<CoreEntity> sel)
    {
        // The grid is rebuilt from scratch on every fill; rows and columns are cleared too,
        // because each call appends fresh definitions and rows are numbered from zero.
        PropGeometria.Children.Clear();
        PropGeometria.RowDefinitions.Clear();
        PropGeometria.ColumnDefinitions.Clear();
        // The label column sizes to the widest label but never narrower than 96, so short labels
        // still line up with the fields of other objects.
        PropGeometria.ColumnDefinitions.Add(new ColumnDefinition
        { Width = GridLength.Auto, MinWidth = 96 });
        PropGeometria.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        PropMedidas.Text = "";

        if (sel.Count == 0)
        {
            PropSecaoGeometria.Visibility = Visibility.Collapsed;
            return;
        }
        PropSecaoGeometria.Visibility = Visibility.Visible;
        int linha = 0;
        // With several objects selected nothing is editable; only a summed length is shown, and a
        // zero sum falls back to a hint that measures are edited one object at a time.
        if (sel.Count > 1)
        {
            // Na seleção múltipla só o comprimento somado é mostrado; nada é editável.
            double valor = sel.Sum(ModifyBuilders.Comprimento);
            PropMedidas.Text = valor > 0
                ? $"Comprimento somado: {valor.ToString("N2", Ptbr)}"
                : "Seleção múltipla: as medidas são editadas objeto por objeto.";
            return;
        }
        var unico = sel[0];
        if (unico is LineEntity line)
        {
            CampoDePonto(ref linha, "Início", line.Start,
                p => new ModifyLineCommand(line, p, line.End));
            CampoDePonto(ref linha, "Fim", line.End,
                p => new ModifyLineCommand(line, line.Start, p));
            double comprimento = line.Start.DistanceTo(line.End);
            double angulo = Math.Atan2(line.End.Y - line.Start.Y, line.End.X - line.Start.X);
            // The field shows the current length; typing a new one moves only the end point along
            // the current direction by the difference, so 5 typed over a length of 3 extends the
            // line by 2 and keeps the start.
            CampoDeGeometria(ref linha, "Comprimento", comprimento,
                // Move o fim −para onde ele já aponta−, estendendo a linha mantendo o início.
                g => new ModifyLineCommand(line, line.Start,
                    ModifyLineCommand.Estendido(line.Start, line.End, g - comprimento)));
            // The angle is shown in degrees but stored and passed on in radians; Atan2 gives the
            // range −180 to 180, so 270 typed shows back as −90.
            CampoDeGeometria(ref linha, "Ângulo (°)", angulo * 180.0 / Math.PI,
                g => new ModifyLineCommand(line, line.Start,
                    ModifyLineCommand.ComAngulo(line.Start, line.End, g * Math.PI / 180.0)));
        }
        else if (unico is CircleEntity circle)
        {
            CampoDePonto(ref linha, "Centro", circle.Center,
                c => new ModifyCircleCommand(circle, c, circle.Radius));
            CampoDeGeometria(ref linha, "Raio", circle.Radius,
                r => new ModifyCircleCommand(circle, circle.Center, r));
            // Diameter is a second view of the radius: typing 10 sets the radius to 5, and both
            // fields build the same kind of command.
            CampoDeGeometria(ref linha, "Diâmetro", circle.Radius * 2,
                d => new ModifyCircleCommand(circle, circle.Center, d / 2.0));
        }
        else if (unico is ArcEntity arc)
        {
            CampoDePonto(ref linha, "Centro", arc.Center,
                c => new ModifyArcCommand(arc, c, arc.Radius, arc.StartAngle, arc.EndAngle));
            CampoDeGeometria(ref linha, "Raio", arc.Radius,
                r => new ModifyArcCommand(arc, arc.Center, r, arc.StartAngle, arc.EndAngle));
            PropMedidas.Text = "Comprimento do arco: " +
                               ModifyBuilders.Comprimento(arc).ToString("N2", Ptbr);
        }
        else if (unico is TextEntity text)
        {
            var conteudo = new TextBox { Text = text.Value, Margin = new Thickness(4, 3, 0, 3) };
            // Text content is compared as a whole string, so leaving the box without changing it
            // runs no command and adds no undo step.
            AplicarAoSair(conteudo, () => conteudo.Text == text.Value ? null
                : new ModifyTextCommand(text, conteudo.Text, text.Position, text.Height, text.Rotation));
            RotularCampo(PropGeometria, linha++, "Conteúdo", conteudo);
            CampoDeGeometria(ref linha, "Altura", text.Height,
                h => new ModifyTextCommand(text, text.Value, text.Position, h, text.Rotation));
            CampoDeGeometria(ref linha, "Rotação (°)", text.Rotation * 180.0 / Math.PI,
                g => new ModifyTextCommand(text, text.Value, text.Position, text.Height, g * Math.PI / 180.0));
        }
        else if (unico is PolylineEntity poly)
        {
            var bits = new StringBuilder();
            bits.Append($"{poly.Vertices.Count} vértices · comprimento {ModifyBuilders.Comprimento(poly).ToString("N2", Ptbr)}");
            // Area is given only for closed polylines whose vertices all have a bulge of zero,
            // since the polygon area ignores arc segments.
            if (poly.IsClosed && poly.Vertices.All(v => Math.Abs(v.Bulge) < 1e-12))
            {
                var area = GeometryUtils.PolygonArea(poly.Vertices.Select(v => v.Point).ToList());
                bits.Append($" · área {area.ToString("N2", Ptbr)}");
            }
            PropMedidas.Text = bits.ToString();
        }
        else
        {
            var bits = new StringBuilder();
            DescreverMedidas(unico, bits);
            PropMedidas.Text = bits.ToString().Trim();
            // Objects with nothing to describe hide the whole geometry section instead of showing
            // an empty one.
            if (PropMedidas.Text.Length == 0) PropSecaoGeometria.Visibility = Visibility.Collapsed;
        }
    }

    // [ANOTAÇÃO] Um ponto vira dois campos, X e Y, cada um com seu rótulo.
    private void CampoDePonto(ref int linha, string nome, Point2 ponto, Func<Point2, DrawingCommand> comando)
    {
        // Each field captures the other coordinate as it was when the palette was filled; editing
        // X keeps that Y even if the object moved since.
        CampoDeGeometria(ref linha, nome + " X", ponto.X, x => comando(new Point2(x, ponto.Y)));
        CampoDeGeometria(ref linha, nome + " Y", ponto.Y, y => comando(new Point2(ponto.X, y)));
    }

    private void CampoDeGeometria(ref int linha, string nome, double valor, Func<double, DrawingCommand> comando)
    {
        var caixa = CampoNumero(valor);
        AplicarAoSair(caixa, () =>
        {
            var novo = ValorDigitado(caixa);
            // A blank or unreadable entry, or one within 1e-9 of the shown value, yields no
            // command, so tabbing through fields never adds undo steps.
            return novo == null || Math.Abs(novo.Value - valor) < 1e-9 ? null : comando(novo.Value);
        });
        RotularCampo(PropGeometria, linha++, nome, caixa);
    }

    // [ANOTAÇÃO] Aplica no LostFocus como o Flex aplica no botão "Modificar" da propriedade (PROP.BAS).
    private void AplicarAoSair(TextBox caixa, Func<DrawingCommand> montar)
    {
        caixa.LostFocus += (_, _) =>
        {
            // While the palette is being filled programmatically, focus changes must not apply
            // edits; without a session there is nothing to run the command on.
            if (_preenchendoPropriedades || _session == null) return;
            var comando = montar();
            if (comando == null) return;
            _session.Run(comando);
            AtualizarTitulo();
            Registrar(comando.Description);
            // The palette is refilled at background priority, after the focus change finishes,
            // because refilling now would tear down the box still raising this event.
            Dispatcher.BeginInvoke(new Action(AtualizarPaletaDePropriedades), DispatcherPriority.Background);
        };
    }

    internal TextBox? CampoDaGeometriaDeTeste(string rotulo)
    {
        foreach (UIElement visual in PropGeometria.Children)
        {
            // A field is found through its label's row, so this relies on each row holding exactly
            // one label and at most one box.
            if (visual is not TextBlock text || text.Text != rotulo) continue;
            int linha = Grid.GetRow(text);
            return PropGeometria.Children.OfType<TextBox>()
                .FirstOrDefault(c => Grid.GetRow(c) == linha);
        }
        return null;
    }

    internal bool AplicarCampoDaGeometriaDeTeste(string rotulo, string texto)
    {
        var caixa = CampoDaGeometriaDeTeste(rotulo);
        if (caixa == null) return false;
        caixa.Text = texto;
        // Raising LostFocus directly runs the same apply path as a real focus change, without
        // needing keyboard focus.
        caixa.RaiseEvent(new WpfRoutedEventArgs(UIElement.LostFocusEvent, caixa));
        return true;
    }

    internal IReadOnlyList<LayerVm> CamadasDeTeste => _layers;

    internal void AtualizarPainelDeCamadasDeTeste() => AtualizarPainelDeCamadas();

    internal void AtualizarPaletaDePropriedadesDeTeste() => AtualizarPaletaDePropriedades();

    /// <summary>O cadastro-padrão dessa espécie, do tipo do dia — chave para as esperas futuras.</summary>
    private NordaVex.Core.Building.BuildingElement Proto(ElementKind especie, bool porta = false)
    {
        // Preferência do usuário antes do genérico do código: o Flex abre a
        // caixa de tipos de peça com o que o usuário pré-selecionou nela.
        var tipo = especie == ElementKind.Esquadria ? TipoDeVao(porta) : TipoDe(especie);
        // One prototype is kept per kind and created on first use; its type is rewritten on every
        // call, so other fields set on it survive type changes.
        if (!_proto.TryGetValue(especie, out var e))
            _proto[especie] = e = CriarProto(especie, tipo);
        e.Tipo = tipo;
        return e;
    }

    /// <summary>
    /// O cadastro-padrão da espécie copiado para a nova peça, que recebe assim os valores
    /// de cadastro com o tipo do dia.
    /// </summary>
    private T DoProto<T>(ElementKind especie, T novo, bool porta = false) where T : NordaVex.Core.Building.BuildingElement
    {
        // The prototype's instance values are copied onto the new element, which is returned for
        // chaining; the prototype itself is not handed out.
        CamposDoElemento.CopiarInstancia(Proto(especie, porta), novo);
        return novo;
    }

    // [ANOTAÇÃO] O prototype é reescrito em cada uso com o tipo do dia: o usuário pode mudar
    // o tipo no instantâneo sem perder o cadastro, e a nova esquadria sugere o tipo do prototype
    // de porta/janela (BIBS.BAS).
    private static NordaVex.Core.Building.BuildingElement CriarProto(ElementKind especie, ElementType tipo) => especie switch
    {
        ElementKind.Parede => new WallElement { Tipo = tipo },
        ElementKind.Pilar => new ColumnElement { Tipo = tipo },
        ElementKind.Viga => new BeamElement { Tipo = tipo },
        ElementKind.Esquadria => new OpeningElement { Tipo = tipo, PeitorilM = 1.10 },
        ElementKind.Escada or ElementKind.Rampa => new StairElement { Tipo = tipo },
        ElementKind.Tesoura => new TrussElement { Tipo = tipo },
        ElementKind.Terca => new PurlinElement { Tipo = tipo },
        ElementKind.Estaca => new PileElement { Tipo = tipo },
        ElementKind.Ponto => new DeviceElement { Tipo = tipo },
        ElementKind.Mobiliario => new FurnitureElement { Tipo = tipo },
        ElementKind.Rede => new NetworkElement { Tipo = tipo },
        _ => new AreaElement { Tipo = tipo }
    };

    /// <summary>
    /// Metros por unidade de medida do desenho que está na tela ([MetrosPorUnidade] do
    /// Flex PLANTA.BAS) — a área de um ambiente é exatamente a do polígono, nunca estimada.
    /// </summary>
    private double MetrosPorUnidadeDoDesenho
        => MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);

    /// <summary>
    /// The cast holds because the Opening kind always creates an OpeningElement.
    /// </summary>
    private OpeningElement ProtoDoVao(bool porta) => (OpeningElement)Proto(ElementKind.Esquadria, porta);

    private WallElement ProtoDaParede => (WallElement)Proto(ElementKind.Parede);

    /// <summary>
    /// Slab has no case of its own in the switch, so it falls to the default branch and gets an
    /// AreaElement, which makes this cast hold.
    /// </summary>
    private AreaElement ProtoDaLaje => (AreaElement)Proto(ElementKind.Laje);
    /// <summary>
    /// Os ambientes com nome que entram nos dois quadros de ARQUITETURA do pavimento —
    /// esquadrias e acabamentos (PLANTA.BAS).
    /// </summary>
    private List<Room> AmbientesParaQuadro() => _ambientes.Where(a => a.Nome.Length > 0).ToList();

    private void DesenharQuadroDeEsquadrias()
        => ExecutarComandoInterativo("ESQUADRIAS", async ctx =>
        {
            if (!PodeModelar()) return "";
            var pavimento = Modelo.PavimentoAtual.Nome;
            var quadro = QuadrosDeArquitetura.Esquadrias(Modelo, pavimento, AmbientesParaQuadro(),
                MetrosPorUnidadeDoDesenho);

            // Conferência em tela antes da planta — o dono revê a rotulagem e os
            // números antes de imprimir. [TESTE]: sem modal, o quadro segue ao ponto.
            if (quadro.Linhas.Count == 0)
                return "ESQUADRIAS: " + quadro.Avisos.FirstOrDefault();
            // In scripted runs no modal dialog can be answered, so the summary goes to the log and
            // the flow continues straight to the point prompt.
            if (RodandoLinhas)
            {
                // [TESTE]: não abre a caixa e segue o fluxo do quadro.
                Registrar($"Esquadrias de {pavimento}: {quadro.Linhas.Sum(l => l.Quantidade)} vão(s) em " +
                          $"{quadro.Linhas.Count} marca(s).");
            }
            else
            {
                // The report builder takes both schedules; an empty finish schedule makes it
                // report the openings alone.
                var conferencia = new QuadroDeAcabamentos(Array.Empty<LinhaDeAcabamento>(), Array.Empty<string>());
                Dialogos.Relatorio(this, "Quadro de esquadrias",
                    QuadrosDeArquitetura.Relatorio(quadro, conferencia),
                    TomDoAviso.Informacao, false, "Continuar", "Cancelar");
            }

            var ptTabela = await ctx.GetPointAsync(new PointPromptOptions(
                "ESQUADRIAS: canto superior esquerdo do quadro (M = só marcar a planta)")
            {
                Palavras = new KeywordCollection(new Keyword("Marcar", "M"))
            });
            // The Marcar keyword is accepted like a point, but then only the plan marks are drawn
            // and no table is placed.
            if (ptTabela.Status != PromptStatus.OK && ptTabela.Status != PromptStatus.Keyword) return "";

            var altura = AlturaDeAnotacao();
            var layer = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-TEXTO");
            // Marcas centradas na posição de cada esquadria.
            var texto = new List<CoreEntity>();
            foreach (var marca in quadro.Marcas)
            {
                // Marks are centred on each opening using an estimated character width of 0.7 ×
                // height; with height 0.2 a three-letter mark shifts left by 0.21 and down by 0.1.
                texto.Add(new TextEntity
                {
                    Layer = layer, Color = layer.Color, Value = marca.Marca, Height = altura,
                    Position = new Point2(marca.Posicao.X - altura * 0.7 * marca.Marca.Length / 2.0,
                        marca.Posicao.Y - altura / 2.0),
                    StyleName = _session.Document.TextStyles.Current
                });
            }

            string resultado = $"{quadro.Marcas.Count} marca(s) na planta";
            if (ptTabela.Status == PromptStatus.OK)
            {
                texto.AddRange(TableBuilder.Build(QuadrosDeArquitetura.TabelaDeEsquadrias(quadro, altura),
                    ptTabela.Point, layer));
                resultado += " e o quadro de esquadrias";
            }
            // Marks and table go in one command so a single undo removes them all; overlapping
            // entities are kept on purpose, since marks sit on top of the drawing.
            _session.Run(new AddEntitiesCommand(texto, "Quadro de esquadrias"));
            return resultado + ".";
        });

    private void DesenharQuadroDeAcabamentos()
        => ExecutarComandoInterativo("ACABAMENTOS", async ctx =>
        {
            if (!PodeModelar()) return "";
            var pavimento = Modelo.PavimentoAtual.Nome;
            var quadro = QuadrosDeArquitetura.Acabamentos(Modelo, pavimento, AmbientesParaQuadro(),
                MetrosPorUnidadeDoDesenho);

            if (quadro.Linhas.Count == 0)
                return "ACABAMENTOS: " + quadro.Avisos.FirstOrDefault();
            if (RodandoLinhas)
            {
                Registrar($"Acabamentos de {pavimento}: {quadro.Linhas.Count} ambiente(s), " +
                          $"{quadro.Linhas.Sum(l => l.AreaDeParedeM2):0.0} m² de parede.");
            }
            else
            {
                // The mirror of the openings case: an empty openings schedule makes the report
                // show finishes alone.
                var conferencia = new QuadroDeEsquadrias(Array.Empty<LinhaDeEsquadria>(),
                    Array.Empty<MarcaNaPlanta>(), Array.Empty<string>());
                Dialogos.Relatorio(this, "Quadro de acabamentos",
                    QuadrosDeArquitetura.Relatorio(conferencia, quadro),
                    TomDoAviso.Informacao, false, "Continuar", "Cancelar");
            }

            var pt = await ctx.GetPointAsync(new PointPromptOptions(
                "ACABAMENTOS: canto superior esquerdo do quadro"));
            if (pt.Status != PromptStatus.OK) return "";

            var layer = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-TEXTO");
            var entidades = TableBuilder.Build(QuadrosDeArquitetura.TabelaDeAcabamentos(quadro, AlturaDeAnotacao()),
                pt.Point, layer);
            _session.Run(new AddEntitiesCommand(entidades, "Quadro de acabamentos"));
            return "Quadro de acabamentos desenhado.";
        });

    /// <summary>O quadro de esquadrias do pavimento, sem desenhar nada — para a conferência em teste.</summary>
    internal QuadroDeEsquadrias QuadroDeEsquadriasDeTeste()
        => QuadrosDeArquitetura.Esquadrias(Modelo, Modelo.PavimentoAtual.Nome, AmbientesParaQuadro(),
            MetrosPorUnidadeDoDesenho);

    /// <summary>O mesmo, para os acabamentos.</summary>
    internal QuadroDeAcabamentos QuadroDeAcabamentosDeTeste()
        => QuadrosDeArquitetura.Acabamentos(Modelo, Modelo.PavimentoAtual.Nome, AmbientesParaQuadro(),
            MetrosPorUnidadeDoDesenho);

    /// <summary>Os ambientes do pavimento aceitos como entrada dos quadros.</summary>
    private IReadOnlyList<Room> _ambientes => AmbientesDoPavimento();

    // [ANOTAÇÃO]: a área de piso vinha só do lake na hora de imprimir — e o dono
    // reclamou que o modelo é que tinha que mostrar "Ambiente M3 ≈ 20 m²".
    // Marcar o cômodo grava a área, o nome e o tipo no modelo (e o texto do LAYOUT).
    private void DetectarAmbientes()
        => ExecutarComandoInterativo("AMBIENTES", async ctx =>
        {
            var opcoes = new KeywordCollection(
                new Keyword("Todos", ""), new Keyword("Adotar", "A"), new Keyword("Limpar", "L"));
            int escritos = 0;
            while (true)
            {
                var pt = await ctx.GetPointAsync(new PointPromptOptions(
                    "AMBIENTES: clique dentro de um cômodo") { Palavras = opcoes });
                if (pt.Status == PromptStatus.Keyword)
                {
                    if (pt.Keyword == "Todos")
                    {
                        // Scanning all rooms ends the command at once, with any earlier adopted or
                        // single picks counted in the total.
                        escritos += VarrerAmbientes(true);
                        return escritos > 0 ? $"{escritos} ambiente(s) marcado(s)." : "Nenhum cômodo fechado foi encontrado.";
                    }
                    // Modelo feito antes da marcação: o rótulo do lake virava o ambiente.
                    if (pt.Keyword == "Adotar")
                    {
                        var adotados = AdotarAmbientesAntigos();
                        Registrar(adotados > 0
                            ? $"{adotados} rótulo(s) de ambiente antigo(s) virou(aram) ambiente do modelo."
                            : "Não achei rótulos antigos (nome com a área logo abaixo) para adotar.");
                        escritos += adotados;
                        // Adopting and clearing loop back to the prompt; clearing does not lower
                        // the count of rooms already written.
                        continue;
                    }
                    // O reverso: limpa os ambientes do pavimento e o modelo volta limpo.
                    var apagados = ApagarAmbientesDoPavimento();
                    Registrar(apagados > 0
                        ? $"{apagados} ambiente(s) do pavimento apagado(s); os rótulos saíram da planta."
                        : "Não há ambientes neste pavimento.");
                    continue;
                }
                // Any other status, such as cancel, ends the loop and reports how many rooms were
                // written so far.
                if (pt.Status != PromptStatus.OK)
                    return escritos > 0 ? $"{escritos} ambiente(s) marcado(s)." : "Nenhum ambiente marcado.";

                // Only picks that actually produce a room add to the count.
                if (MarcarAmbiente(pt.Point, null)) escritos++;
            }
        });
}
