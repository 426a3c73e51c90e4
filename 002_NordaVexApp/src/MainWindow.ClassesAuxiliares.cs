/*
 * Nested helper classes that hold the state used by callbacks and interactive commands in the main
 * window. They cover moving grips on walls, columns, beams and area vertices, measuring text runs,
 * filtering polylines, matching views and levels by name, projecting geographic points into
 * drawing units, and stair-with-landing previews. The two command classes run prompt loops. The
 * first collects an outline's corners and adds one area element. The second keeps placing doors or
 * windows on walls until the user leaves, and each change goes through AlterarModelo. Most classes
 * keep a MainWindow reference and pass their captured fields to its methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NordaVex.App.Editing.Prompts;
using SkiaSharp;
using NordaVex.Core.Building;
using NordaVex.Core.Geo;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each Mover method hands destino and the matching element and handle to the core editor, then
    /// stores the editor's boolean result in deu, so the caller reads deu after the call. Only the
    /// fields for the element kind being moved need to be set.
    /// </summary>
    private sealed class MoverAlca
    {
        public bool deu;
        public NordaVex.Core.Geometry.Point2 destino;
        public NordaVex.Core.Building.WallElement parede;
        public NordaVex.Core.Building.WallHandle alcaDaParede;
        public NordaVex.Core.Building.ColumnElement pilar;
        public NordaVex.Core.Building.ColumnHandle alcaDoPilar;
        public NordaVex.Core.Building.BeamElement viga;
        public NordaVex.Core.Building.BeamHandle alcaDaViga;
        public NordaVex.Core.Building.AreaElement area;
        /// <summary>
        /// Index into the area outline, passed as the vertex argument to AreaEditor.Mover.
        /// </summary>
        public int vertice;
        internal void MoverPilar()
        {
            deu = NordaVex.Core.Building.ColumnEditor.Mover(pilar, alcaDoPilar, destino);
        }

        internal void MoverViga()
        {
            deu = NordaVex.Core.Building.BeamEditor.Mover(viga, alcaDaViga, destino);
        }

        internal void MoverArea()
        {
            deu = NordaVex.Core.Building.AreaEditor.Mover(area, vertice, destino);
        }
    }

    /// <summary>
    /// Adds a length in metres to a wrapped MoverAlca and writes the wall editor's result into that
    /// object's deu, so movimento must be set before Mover runs.
    /// </summary>
    private sealed class MoverParede
    {
        public double metros;
        public MoverAlca movimento;
        internal void Mover()
        {
            movimento.deu = NordaVex.Core.Building.WallEditor.Mover(movimento.parede, movimento.alcaDaParede, movimento.destino, metros);
        }
    }
}

public partial class MainWindow : Window
{
    private sealed class MedirTrechos
    {
        public SKFont fonte;
        public Func<(string Texto, SKColor Cor), float> medirTrecho;
        /// <summary>
        /// Sums the measured width of every run, and an empty list gives 0. If medirTrecho is null
        /// it is set to LarguraDoTrecho on first use and then kept, so a function assigned earlier
        /// takes precedence.
        /// </summary>
        internal float Largura(List<(string Texto, SKColor Cor)> l)
        {
            return l.Sum(medirTrecho ??= LarguraDoTrecho);
        }

        /// <summary>
        /// Only the text is measured with fonte; the run's colour does not affect the width.
        /// </summary>
        internal float LarguraDoTrecho((string Texto, SKColor Cor) p)
        {
            return fonte.MeasureText(p.Texto);
        }
    }

    private sealed class FiltrarPolilinhas
    {
        public bool fechar;
        public Func<PolylineEntity, bool> filtro;
        /// <summary>
        /// True only when the polyline's closed state differs from the requested one and enough
        /// vertices remain. Closing needs 3 vertices and opening needs 2. For example, an open
        /// polyline with 2 vertices cannot be closed, because 2 &gt;= 3 fails.
        /// </summary>
        internal bool PodeMudar(PolylineEntity p)
        {
            if (p.IsClosed != fechar)
            {
                return p.Vertices.Count >= (fechar ? 3 : 2);
            }

            return false;
        }
    }

    private sealed class ProcurarVista
    {
        public string nome;
        /// <summary>
        /// Case-insensitive exact match, so "Planta" matches "PLANTA".
        /// </summary>
        internal bool MesmoNome(NamedView v)
        {
            return v.Name.Equals(nome, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive prefix match, so nome "Pla" matches "Planta 1".
        /// </summary>
        internal bool ComecaComONome(NamedView v)
        {
            return v.Name.StartsWith(nome, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MesmoNomeOutraVez(NamedView v)
        {
            return v.Name.Equals(nome, StringComparison.OrdinalIgnoreCase);
        }
    }
}

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared state for drawing a stair with a landing. pe is the foot, fim1 is the end point
    /// obtained for the first flight, and largura and altura feed the landing preview. lance1,
    /// patamar and lance2 must all be assigned before AcrescentarAoModelo.
    /// </summary>
    private sealed class EscadaComPatamarNaTela
    {
        public MainWindow janela;
        public Point2 pe;
        public FormatoDaEscada formato;
        public PromptPointResult fim1;
        public double largura;
        public double altura;
        public StairElement lance1;
        public AreaElement patamar;
        public StairElement lance2;
        internal void PreviaDoPrimeiroLance(SKCanvas canvas, SKPaint traco, Point2 cursor)
        {
            janela.PreviaDoLance(canvas, traco, ElementKind.Escada, pe, cursor);
        }

        /// <summary>
        /// Reads fim1.Point, so this preview is only meaningful after the first flight's end point
        /// has been obtained.
        /// </summary>
        internal void PreviaComPatamar(SKCanvas canvas, SKPaint traco, Point2 cursor)
        {
            janela.PreviaDaEscadaComPatamar(canvas, traco, formato, pe, fim1.Point, cursor, largura, altura);
        }

        /// <summary>
        /// Copies start, end, height, foot level and riser count from the flight description onto a
        /// stair of the current stair type, then passes it through DoProto with false.
        /// </summary>
        internal StairElement CriarLance(LanceDaEscada l)
        {
            return janela.DoProto<StairElement>(ElementKind.Escada, new StairElement
            {
                Tipo = janela.TipoDe(ElementKind.Escada), Inicio = l.Inicio, Fim = l.Fim, AlturaM = l.AlturaM, CotaDoPeM = l.CotaDoPeM, EspelhosFixos = l.Espelhos
            }, false);
        }

        /// <summary>
        /// Adds the first flight, the landing and then the second flight, in that order.
        /// </summary>
        internal void AcrescentarAoModelo()
        {
            janela.Modelo.Acrescentar(lance1);
            janela.Modelo.Acrescentar(patamar);
            janela.Modelo.Acrescentar(lance2);
        }
    }
}

public partial class MainWindow : Window
{
    private sealed class PavimentoDoElementoNoModelo
    {
        public BuildingElement elemento;
        /// <summary>
        /// Compares the level's name with the element's Pavimento, ignoring case.
        /// </summary>
        internal bool EhOPavimento(Level p)
        {
            return string.Equals(p.Nome, elemento.Pavimento, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ProjecaoEmDesenho
    {
        public GeoProjection projecao;
        public double porMetro;
        /// <summary>
        /// Projects each point to metres, then scales both axes by porMetro. With porMetro 100, a
        /// point at (2.5, -1) m becomes (250, -100). The result is built into a new list.
        /// </summary>
        internal List<Point2> ParaDesenho(IEnumerable<GeoPoint> pontos)
        {
            return pontos.Select(projecao.EmMetros).Select(p => new Point2(p.X * porMetro, p.Y * porMetro)).ToList();
        }

        /// <summary>
        /// Applies the same scaling to a point that is already in metres.
        /// </summary>
        internal Point2 Escalar(Point2 p)
        {
            return new Point2(p.X * porMetro, p.Y * porMetro);
        }
    }

    /// <summary>
    /// Like MoverAlca, but the handle arrives untyped with its element. Each method casts it to the
    /// type its editor expects: ColumnHandle, BeamHandle or an int vertex index. Calling the wrong
    /// method for the stored handle throws InvalidCastException.
    /// </summary>
    private sealed class MoverAlcaSelecionada
    {
        public bool deu;
        public (BuildingElement Elemento, object Alca) alca;
        public Point2 destino;
        public ColumnElement pilar;
        public BeamElement viga;
        public AreaElement area;
        internal void MoverPilar()
        {
            deu = NordaVex.Core.Building.ColumnEditor.Mover(pilar, (ColumnHandle)alca.Alca, destino);
        }

        internal void MoverViga()
        {
            deu = NordaVex.Core.Building.BeamEditor.Mover(viga, (BeamHandle)alca.Alca, destino);
        }

        internal void MoverArea()
        {
            // Unboxing succeeds only if the stored object is a boxed int.
            deu = NordaVex.Core.Building.AreaEditor.Mover(area, (int)alca.Alca, destino);
        }
    }
}

public partial class MainWindow : Window
{
    private sealed class TipoDeLajeDaCamada
    {
        public string camada;
        internal bool EhDaCamada(ElementType t)
        {
            // Only slab types whose layer equals camada by exact, case-sensitive string
            // comparison.
            return t.Especie == ElementKind.Laje && t.Camada == camada;
        }
    }
}

public partial class MainWindow : Window
{
    private sealed class PreviaDaParedeDesenhada
    {
        public Point2 origem;
        public MainWindow janela;
        /// <summary>
        /// Forwards to the window's wall preview, from the fixed origem to the current cursor.
        /// </summary>
        internal void Desenhar(SKCanvas canvas, SKPaint traco, Point2 cursor)
        {
            janela.PreviaDaParede(canvas, traco, origem, cursor);
        }
    }
}

public partial class MainWindow : Window
{
    private sealed class ComandoDeContorno
    {
        public MainWindow janela;
        public string nome;
        public ElementKind especie;

        /// <summary>
        /// Returns "" without prompting if modelling is not allowed. Otherwise it collects corners
        /// until Enter is pressed with at least three corners, or the prompt ends, and then builds
        /// the area. The returned text is the command's status message.
        /// </summary>
        internal async Task<string> ExecutarAsync(CommandContext ctx)
        {
            if (!janela.PodeModelar())
            {
                return "";
            }

            janela.MostrarBarraDoModelo(nome, especie, false);
            List<Point2> contorno = new List<Point2>();
            KeywordCollection palavras = new KeywordCollection(new Keyword("Tipo", "T"), new Keyword("Nível", "N"), new Keyword("Desfazer", "D"));
            while (true)
            {
                // The type is read again on every pass, so a change made through the Tipo keyword
                // shows in the next prompt.
                ElementType tipo = janela.TipoDe(especie);
                // The first prompt names the type and where it will go. Later prompts rubber-band
                // from the last corner. The preview closure captures the same contorno list, so it
                // shows every added corner.
                PointPromptOptions opcoes = new PointPromptOptions(contorno.Count == 0
                    ? $"{nome} ({tipo.Nome}, {janela.OndeVaiFicar(tipo)}): primeiro canto"
                    : nome + ": próximo canto (Enter fecha)")
                {
                    Palavras = palavras,
                    BasePoint = contorno.Count > 0 ? contorno[contorno.Count - 1] : (Point2?)null,
                    Previa = (canvas, traco, cursor) => MainWindow.PreviaDoContorno(canvas, traco, contorno, cursor)
                };
                PromptPointResult canto = await ctx.GetPointAsync(opcoes);
                if (canto.Status == PromptStatus.Keyword)
                {
                    if (canto.Keyword == "Tipo")
                    {
                        janela.EscolherTipo(especie, null);
                        continue;
                    }

                    if (canto.Keyword == "Nível")
                    {
                        // If the level question does not complete, the loop ends, and with fewer
                        // than three corners the command returns the warning below.
                        if (!await janela.PerguntarDesnivel(ctx, especie))
                        {
                            break;
                        }

                        continue;
                    }

                    // The remaining keyword, Desfazer, drops the last corner and does nothing when
                    // the list is empty.
                    if (contorno.Count > 0)
                    {
                        contorno.RemoveAt(contorno.Count - 1);
                    }

                    continue;
                }

                // Enter finishes only with three or more corners. Enter with fewer corners reaches
                // the next check and leaves the loop.
                if (canto.Status == PromptStatus.None && contorno.Count >= 3)
                {
                    break;
                }

                if (canto.Status != PromptStatus.OK)
                {
                    break;
                }

                contorno.Add(canto.Point);
            }

            // Cancelling or finishing early with fewer than three corners adds nothing to the
            // model.
            if (contorno.Count < 3)
            {
                return "Um contorno precisa de pelo menos três cantos.";
            }

            AreaElement area = janela.DoProto<AreaElement>(especie, new AreaElement
            {
                Tipo = janela.TipoDe(especie)
            }, false);
            area.Contorno.AddRange(contorno);
            // The undo label is "Forro" for ceilings and "Laje" for any other kind.
            janela.AlterarModelo(especie == ElementKind.Forro ? "Forro" : "Laje", () =>
            {
                janela.Modelo.Acrescentar(area);
            });
            // The plan area is converted to square metres using the last unit in use before it is
            // formatted for the message.
            double metragem = MeasurementUnits.ParaMetrosQuadrados(area.AreaEmPlanta, janela._ultimaUnidade);
            return $"{((BuildingElement)area).Tipo.Nome}: {MeasurementUnits.Formatar(metragem)} m², {janela.OndeVaiFicar(((BuildingElement)area).Tipo)}.";
        }
    }
}

public partial class MainWindow : Window
{
    private sealed class ComandoDeVao
    {
        public MainWindow janela;
        public bool porta;

        /// <summary>
        /// Places openings on walls one after another until a prompt does not return OK. The result
        /// then reports how many were inserted.
        /// </summary>
        internal async Task<string> ExecutarAsync(CommandContext ctx)
        {
            if (!janela.PodeModelar())
            {
                return "";
            }

            janela.MostrarBarraDoModelo(porta ? "PORTA" : "JANELA", ElementKind.Esquadria, porta);
            ElementType tipo = janela.TipoDeVao(porta);
            // Distance from the wall end. Null means the opening is placed at the click, or
            // centred if that option is on.
            double? folga = null;
            int feitos = 0;
            KeywordCollection palavras = porta
                ? new KeywordCollection(new Keyword("Tipo", "T"), new Keyword("Centralizar", "C"), new Keyword("Distância", "D"), new Keyword("Lado", "L"))
                : new KeywordCollection(new Keyword("Tipo", "T"), new Keyword("Centralizar", "C"), new Keyword("Distância", "D"), new Keyword("Peitoril", "P"), new Keyword("Lado", "L"));
            while (true)
            {
                // Local copies for the preview closure, so each prompt's preview keeps the type
                // and distance that were current when it was shown.
                ElementType oTipo = tipo;
                double? aFolga = folga;
                string detalhe = folga.HasValue ? " [a " + MeasurementUnits.Formatar(folga.GetValueOrDefault()) + " da ponta]" : "";
                if (!porta)
                {
                    // Window prompts also show the current sill height.
                    detalhe += $" [peitoril {janela.UltimoPeitoril:0.00} m]";
                }

                PromptPointResult clique = await ctx.GetPointAsync(new PointPromptOptions($"{(porta ? "PORTA" : "JANELA")} ({tipo.Nome}){detalhe}: clique na parede " + "— espaço gira a posição")
                {
                    Palavras = palavras,
                    Previa = (canvas, traco, cursor) => janela.PreviaDoVao(canvas, traco, cursor, oTipo, porta, aFolga),
                    AoEspaco = GirarPosicao
                });
                if (clique.Status == PromptStatus.Keyword)
                {
                    switch (clique.Keyword)
                    {
                        case "Tipo":
                            janela.EscolherTipo(ElementKind.Esquadria, porta);
                            tipo = janela.TipoDeVao(porta);
                            break;
                        // Centring clears any fixed distance and toggles the flag that applies to
                        // later placements.
                        case "Centralizar":
                            folga = null;
                            janela._centralizarVao = !janela._centralizarVao;
                            janela.Registrar(janela._centralizarVao ? "O vão passa a nascer centralizado na parede clicada." : "O vão volta a nascer onde você clicar.");
                            break;
                        case "Distância":
                            (bool voltou, double? novaFolga) = await janela.PerguntarFolgaDoVao(ctx, folga);
                            if (voltou)
                            {
                                return VaosInseridos(feitos);
                            }

                            folga = novaFolga;
                            if (folga.HasValue)
                            {
                                janela._centralizarVao = false;
                            }

                            break;
                        case "Lado":
                            janela.GirarPosicaoDoVao();
                            janela.Registrar("Posição: " + janela.NomeDaPosicaoDoVao() + " (a barra de espaço faz o mesmo).");
                            break;
                        case "Peitoril":
                            PromptDistanceResult peitoril = await ctx.GetDistanceAsync(new DistancePromptOptions("Altura do peitoril, em metros")
                            {
                                Sugestao = janela.UltimoPeitoril, Padrao = NumeroPt.Texto(janela.UltimoPeitoril)
                            });
                            if (peitoril.Status != PromptStatus.OK)
                            {
                                return VaosInseridos(feitos);
                            }

                            // A negative sill height is clamped to 0.
                            janela.UltimoPeitoril = System.Math.Max(0.0, peitoril.Value);
                            janela.Registrar($"Janelas novas com peitoril de {janela.UltimoPeitoril:0.00} m.");
                            break;
                    }

                    continue;
                }

                if (clique.Status != PromptStatus.OK)
                {
                    return VaosInseridos(feitos);
                }

                // A null placement is reported in two ways: no modelled wall near the click, or a
                // wall too short for the opening. The loop then asks again.
                MainWindow.ColocacaoDeVao c = janela.Colocar(clique.Point, tipo, folga);
                if (c == null)
                {
                    janela.InfoText.Text = janela.ParedeMaisProxima(clique.Point) == null ? ((porta ? "PORTA" : "JANELA") + ": não achei parede modelada aí. Vãos só entram em parede do modelo.") : "A parede é mais curta que o vão.";
                    continue;
                }

                // With centring on and no distance, the opening goes to the middle of the wall: a
                // 4.0 m wall gives posicao 2.0.
                double posicao = (janela._centralizarVao && !folga.HasValue) ? (c.Parede.Comprimento / 2.0) : c.Posicao;
                ElementType escolhido = tipo;
                WallElement alvo = c.Parede;
                OpeningElement vao = janela.DoProto<OpeningElement>(ElementKind.Esquadria, new OpeningElement
                {
                    Tipo = escolhido,
                    Pavimento = ((BuildingElement)alvo).Pavimento,
                    Posicao = posicao
                }, porta);
                if (porta)
                {
                    // A door's sill is always 0, whatever the prototype carried.
                    vao.PeitorilM = 0.0;
                }

                // The opening is added to the wall, and its type is recorded in Modelo.Tipos under
                // its Id, within the same model change.
                janela.AlterarModelo(porta ? "Porta" : "Janela", () =>
                {
                    alvo.Vaos.Add(vao);
                    janela.Modelo.Tipos[escolhido.Id] = escolhido;
                });
                feitos++;
                // Clearances are measured from the opening's edges. With a 4.0 m wall, posicao 2.0
                // and width 0.8, both sides read 1.6.
                janela.InfoText.Text = $"{(porta ? "Porta" : "Janela")} a {MeasurementUnits.Formatar(posicao - c.Largura / 2)} " + $"de uma ponta e {MeasurementUnits.Formatar(c.Parede.Comprimento - posicao - c.Largura / 2)} da outra " + $"(medidas no eixo da parede).";
            }
        }

        /// <summary>
        /// Space-bar handler for the point prompt: rotates the opening's position and shows its
        /// name in InfoText.
        /// </summary>
        internal void GirarPosicao()
        {
            janela.GirarPosicaoDoVao();
            janela.InfoText.Text = "Posição: " + janela.NomeDaPosicaoDoVao() + ".";
        }
    }
}
