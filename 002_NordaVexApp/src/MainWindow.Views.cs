using System.Windows;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow
{
    public MainWindow() : this(true)
    {
    }

    // ---------------- corte ----------------

    /// <summary>
    /// O corte do AutoCAD: pedem-se duas extremidades da linha de corte, depois de que lado se
    /// olha e, por fim, onde pôr a vista.
    /// </summary>
    private void GerarCorte()
    {
        ExecutarComandoInterativo("CORTE", async ctx =>
        {
            if (!ModeloDisponivel())
            {
                // An empty result ends the command without any message when no model is available.
                return "";
            }

            var opcoes = new KeywordCollection(new Keyword("Profundidade", "P"));
            Point2? primeiro = null;

            // This loop runs until both ends are picked. Choosing the depth keyword re-asks the
            // same point without losing a first point that was already picked.
            while (true)
            {
                var ponto = await ctx.GetPointAsync(new PointPromptOptions(
                    primeiro is null ? "CORTE: primeiro ponto da linha de corte" : "CORTE: segundo ponto da linha de corte")
                {
                    Palavras = opcoes,
                    BasePoint = primeiro,
                    Previa = (canvas, traco, cursor) =>
                    {
                        if (primeiro is { } a)
                        {
                            canvas.DrawLine((float)a.X, (float)a.Y, (float)cursor.X, (float)cursor.Y, traco);
                        }
                    },
                });

                if (ponto.Status == PromptStatus.Keyword)
                {
                    await PerguntarProfundidade(ctx);
                    continue;
                }

                if (ponto.Status != PromptStatus.OK)
                {
                    return null;
                }

                // The first valid click only stores the start of the line. The second click falls
                // through to the rest of the command.
                if (primeiro is null)
                {
                    primeiro = ponto.Point;
                    continue;
                }

                var de = primeiro.Value;
                var ate = ponto.Point;
                var olho = await ctx.GetPointAsync(new PointPromptOptions("Clique do lado para onde o corte olha")
                {
                    Previa = (canvas, traco, cursor) => PreviaDoOlhar(canvas, traco, de, ate, cursor),
                });

                if (olho.Status != PromptStatus.OK)
                {
                    return null;
                }

                var letra = LetraDoCorte(_cortesFeitos);
                var receita = new ViewRecipe
                {
                    Especie = ViewKind.Corte,
                    Titulo = $"CORTE {letra}",
                    De = de,
                    Ate = ate,
                    LadoQueSeVe = olho.Point,
                    ProfundidadeM = _profundidadeDoCorte,
                    Letra = letra,
                };
                var vista = SectionBuilder.Refazer(Modelo, receita, OpcoesDeVista);
                // An empty view is rejected before placement, and the cut counter is not advanced,
                // so the letter is not used up.
                if (vista.Vazia)
                {
                    return "O corte não pegou nada do modelo. Confira o lado para onde ele olha.";
                }

                var onde = await PerguntarOndeColocar(ctx, vista);
                if (onde is null)
                {
                    return null;
                }

                // The counter only advances once the view has actually been placed. If placement
                // is cancelled, the letter is kept for the next cut.
                _cortesFeitos++;
                return ColocarVista(vista, receita, onde.Value);
            }
        });
    }

    private async Task PerguntarProfundidade(CommandContext ctx)
    {
        var resultado = await ctx.GetDistanceAsync(new DistancePromptOptions("Até quantos metros além do plano enxergar (0 = tudo)")
        {
            SomentePositivo = false,
            Sugestao = _profundidadeDoCorte,
            Padrao = NumeroPt.Texto(_profundidadeDoCorte),
        });
        if (resultado.Status == PromptStatus.OK)
        {
            // A negative answer is clamped to 0, which the prompt describes as seeing everything
            // beyond the plane.
            _profundidadeDoCorte = Math.Max(0, resultado.Value);
        }
    }

    /// <summary>
    /// A letra do corte, dobrada: AA, BB, …, ZZ e volta para AA.
    /// </summary>
    private static string LetraDoCorte(int quantos) => new((char)('A' + quantos % 26), 2);

    /// <summary>
    /// A marca do corte no desenho: o traço da linha por onde ele passa e, em cada ponta, um
    /// triângulo com a letra.
    /// </summary>
    private List<Entity> MarcaDeCorte(Point2 de, Point2 ate, Point2 lado, string letra)
    {
        var pecas = new List<Entity>();
        var camada = LayerStandard.GarantirCamadaPorNome(_session.Document, "FLEX-EIXO");

        var comprimento = de.DistanceTo(ate);
        // A zero-length line has no direction to divide by, so no mark is drawn at all, not even
        // the cut line.
        if (comprimento < 1e-9)
        {
            return pecas;
        }

        var ux = (ate.X - de.X) / comprimento;
        var uy = (ate.Y - de.Y) / comprimento;
        // A normal da linha, virada para o lado de onde se olha.
        var nx = -uy;
        var ny = ux;
        // The sign of the dot product with the normal tells which side the clicked point is on.
        // When it is negative, the normal is flipped so it points toward the viewer.
        if ((lado.X - de.X) * nx + (lado.Y - de.Y) * ny < 0)
        {
            nx = -nx;
            ny = -ny;
        }

        pecas.Add(new LineEntity
        {
            Layer = camada,
            Color = camada.Color,
            Start = de,
            End = ate,
            // O eixo da normativa: traço e ponto.
            LineTypeName = "TracoPonto",
            LineWeightMm = 0.5,
        });

        // Arm length is 6% of the cut line, but never below 0.3 m converted to drawing units, so
        // short cuts still get readable marks. Example: a 2 m line gives 0.12, so the 0.3 m floor
        // wins.
        var braco = Math.Max(comprimento * 0.06, 0.3 / UnidadeSegura.MetrosPorUnidadeSegura(_ultimaUnidade));
        var altura = braco * 1.2;

        foreach (var (ponta, sentido) in new[] { (de, 1), (ate, -1) })
        {
            // sentido is 1 at the start and -1 at the end, so both triangles step inward along the
            // line by one arm length.
            var base_ = new Point2(ponta.X + ux * braco * sentido, ponta.Y + uy * braco * sentido);
            // The triangle's base runs from the line out 0.35 arm toward the viewing side. Together
            // with the tip at the line's end, it makes a marker on the side the section looks at.
            var seta = new Point2(base_.X + nx * braco * 0.35, base_.Y + ny * braco * 0.35);
            var ponta_ = base_;

            pecas.Add(new PolylineEntity
            {
                Layer = camada,
                Color = camada.Color,
                IsClosed = true,
                LineWeightMm = 0.5,
                Vertices =
                {
                    new PolylineVertex(ponta, 0),
                    new PolylineVertex(seta, 0),
                    new PolylineVertex(ponta_, 0),
                },
            });

            pecas.Add(new TextEntity
            {
                Layer = camada,
                Color = camada.Color,
                // Só a letra, uma vez: a do corte vem dobrada.
                Value = letra.Substring(0, 1),
                Height = altura,
                Position = new Point2(ponta.X - ux * altura * 1.6 * sentido * -1 - altura * 0.3, ponta.Y - uy * altura * 1.6 * sentido * -1 + altura * 0.3),
            });
        }

        return pecas;
    }

    private void PreviaDoOlhar(SKCanvas canvas, SKPaint traco, Point2 de, Point2 ate, Point2 cursor)
    {
        canvas.DrawLine((float)de.X, (float)de.Y, (float)ate.X, (float)ate.Y, traco);

        var comprimento = de.DistanceTo(ate);
        if (comprimento < 1e-9)
        {
            return;
        }

        var ux = (ate.X - de.X) / comprimento;
        var uy = (ate.Y - de.Y) / comprimento;
        var nx = -uy;
        var ny = ux;
        // This is the same side test as the cut mark, done against the live cursor, so the preview
        // flips as the cursor crosses the line.
        if ((cursor.X - de.X) * nx + (cursor.Y - de.Y) * ny < 0)
        {
            nx = -nx;
            ny = -ny;
        }

        // O braço de cada extremidade, para fora da linha, do lado do olho.
        var braco = comprimento * 0.12;
        foreach (var ponta in new[] { de, ate })
        {
            canvas.DrawLine((float)ponta.X, (float)ponta.Y, (float)(ponta.X + nx * braco), (float)(ponta.Y + ny * braco), traco);
        }
    }

    // ---------------- isométrico ----------------

    private void GerarIsometrico()
    {
        ExecutarComandoInterativo("ISOMETRICO", async ctx =>
        {
            if (!ModeloDisponivel())
            {
                return "";
            }

            var receita = new ViewRecipe { Especie = ViewKind.Isometrica, Titulo = "PERSPECTIVA" };
            var vista = SectionBuilder.Refazer(Modelo, receita, OpcoesDeVista);
            if (vista.Vazia)
            {
                return "O modelo não tem volume para projetar.";
            }

            var onde = await PerguntarOndeColocar(ctx, vista);
            if (onde is null)
            {
                return null;
            }

            return ColocarVista(vista, receita, onde.Value);
        });
    }

    // ---------------- implantação ----------------

    private void GerarImplantacao()
    {
        ExecutarComandoInterativo("IMPLANTACAO", ComandoImplantacao);
    }

    /// <summary>O quadro de áreas e recuos da implantação, na tela, onde dá para conferir antes de entregar.</summary>
    private void MostrarQuadroDaImplantacao(SitePlanResult r)
    {
        var texto = new System.Text.StringBuilder();
        texto.AppendLine("QUADRO DE ÁREAS");
        texto.AppendLine();
        texto.AppendLine($"Área do lote .............. {MeasurementUnits.Formatar(r.AreaDoLoteM2)} m²");
        texto.AppendLine($"Área construída total ..... {MeasurementUnits.Formatar(r.AreaConstruidaM2)} m²");
        texto.AppendLine($"Projeção da edificação .... {MeasurementUnits.Formatar(r.AreaProjetadaM2)} m²");
        texto.AppendLine($"Taxa de ocupação .......... {r.TaxaDeOcupacao * 100:0.0}%");
        texto.AppendLine($"Coef. de aproveitamento ... {r.CoeficienteDeAproveitamento:0.00}");

        if (r.Recuos.Count > 0)
        {
            texto.AppendLine();
            texto.AppendLine("RECUOS (da divisa até a construção)");
            texto.AppendLine();
            foreach (var x in r.Recuos.OrderBy(x => x.Lado))
            {
                texto.AppendLine($"{x.Lado,-12} {MeasurementUnits.Formatar(x.MetrosAteAConstrucao)} m");
            }
        }

        if (r.Aviso.Length > 0)
        {
            texto.AppendLine();
            texto.AppendLine(r.Aviso);
        }

        texto.AppendLine();
        texto.AppendLine("Os índices são conferência de projeto, não peça de aprovação: quem define o máximo de cada um é a lei de uso e ocupação do solo do município.");

        Dialogos.Relatorio(this, "Implantação", texto.ToString(), TomDoAviso.Informacao, false, "Continuar", "Cancelar");
    }

    // ---------------- onde pôr ----------------

    /// <summary>
    /// Pergunta o canto inferior esquerdo, mostrando a vista no lugar antes de o usuário escolher —
    /// que é a única forma de não cair em cima do que já está desenhado.
    /// </summary>
    private async Task<Point2?> PerguntarOndeColocar(CommandContext ctx, ModelView vista)
    {
        var caixa = vista.Caixa;
        var metrosPorUnidade = UnidadeSegura.MetrosPorUnidadeSegura(_ultimaUnidade);

        var resultado = await ctx.GetPointAsync(new PointPromptOptions($"Onde colocar a {vista.Titulo.ToLowerInvariant()} (canto inferior esquerdo)")
        {
            Previa = (canvas, traco, cursor) =>
            {
                foreach (var s in vista.Visiveis)
                {
                    // Model coordinates are shifted by the view box's minimum corner and divided
                    // by metres per unit, so the box's lower-left corner follows the cursor.
                    canvas.DrawLine(
                        (float)(cursor.X + (s.A.X - caixa.MinX) / metrosPorUnidade),
                        (float)(cursor.Y + (s.A.Y - caixa.MinY) / metrosPorUnidade),
                        (float)(cursor.X + (s.B.X - caixa.MinX) / metrosPorUnidade),
                        (float)(cursor.Y + (s.B.Y - caixa.MinY) / metrosPorUnidade),
                        traco);
                }

                foreach (var peca in vista.Cortes)
                {
                    for (var i = 0; i < peca.Contorno.Count; i++)
                    {
                        var p = peca.Contorno[i];
                        // The modulo closes each cut outline by joining its last vertex back to
                        // the first.
                        var q = peca.Contorno[(i + 1) % peca.Contorno.Count];
                        canvas.DrawLine(
                            (float)(cursor.X + (p.X - caixa.MinX) / metrosPorUnidade),
                            (float)(cursor.Y + (p.Y - caixa.MinY) / metrosPorUnidade),
                            (float)(cursor.X + (q.X - caixa.MinX) / metrosPorUnidade),
                            (float)(cursor.Y + (q.Y - caixa.MinY) / metrosPorUnidade),
                            traco);
                    }
                }
            },
        });

        return resultado.Status == PromptStatus.OK ? resultado.Point : null;
    }

    /// <summary>
    /// O desenho vira duas coisas de uma vez: a geometria é entidade comum, e a vista — receita,
    /// geometria e trecho — entra na galeria dentro da mesma transação.
    /// </summary>
    private string ColocarVista(ModelView vista, ViewRecipe receita, Point2 onde)
    {
        receita.Onde = onde;

        // Um desfazer tira o desenho da vista e a tira da galeria junto.
        using var transacao = _session.BeginTransaction(vista.Titulo);

        var pecas = DesenharVista(vista, receita);
        _session.Run(new AddEntitiesCommand(pecas, vista.Titulo, false));

        var colocada = new VistaColocada { Receita = receita };
        colocada.Geometria.AddRange(pecas);
        colocada.Trecho = TrechoDe(pecas);

        var galeria = _aba.VistasGeradas;
        _session.Run(new UndoableStateCommand(
            vista.Titulo,
            () =>
            {
                // The guard keeps a redo from adding the same placed view to the gallery twice.
                if (!galeria.Contains(colocada))
                {
                    galeria.Add(colocada);
                }
            },
            () => galeria.Remove(colocada)));

        AtualizarNavegador();
        AtualizarPainelDeCamadas();

        var mensagem = $"{vista.Titulo}: {pecas.Count} objeto(s).";
        if (vista.EmArame)
        {
            mensagem += " O modelo passou do teto de faces, então a vista saiu em arame — sem esconder o que está atrás.";
        }

        return mensagem;
    }

    private List<Entity> DesenharVista(ModelView vista, ViewRecipe receita)
    {
        var pecas = ViewDrafter.Desenhar(vista, _session.Document, receita.Onde, OpcoesDeVista);

        // A marca do corte vai junto com a vista.
        if (receita.Especie == ViewKind.Corte)
        {
            pecas.AddRange(MarcaDeCorte(receita.De, receita.Ate, receita.LadoQueSeVe, receita.Letra));
        }

        return pecas;
    }

    // ---------------- a galeria vive com o desenho ----------------

    /// <summary>O trecho que um grupo de entidades cobre.</summary>
    private static BoundingBox TrechoDe(IEnumerable<Entity> entidades)
    {
        var caixa = BoundingBox.Vazia;
        foreach (var peca in entidades)
        {
            peca.ExpandBounds(ref caixa);
        }

        return caixa;
    }

    /// <summary>
    /// Refaz cada vista da galeria na situação atual do modelo e completa as faixas, numa
    /// transação só.
    /// <para/>
    /// Quando uma vista não sai nada, <b>o desenho anterior continua lá</b>.
    /// </summary>
    /// <returns>Quantas vistas e faixas sairam diferentes.</returns>
    private int RegerarVistas()
    {
        // This does nothing in paper space or with no open tab.
        if (_aba == null || _session == null || _session.Document.NoEspacoPapel)
        {
            return 0;
        }

        if (_aba.VistasGeradas.Count == 0 || _aba.Modelo.Vazio)
        {
            return 0;
        }

        var mudaram = 0;
        using var transacao = _session.BeginTransaction("Vistas do modelo");
        // Everything below runs inside one transaction, so a single undo reverts every regenerated
        // view and strip.
        using var liberado = _session.LiberarParaOPrograma();

        // The loop walks a copy of the list, because the commands run inside it can change the
        // gallery.
        foreach (var colocada in _aba.VistasGeradas.ToList())
        {
            if (colocada.Receita.Especie == ViewKind.Planta)
            {
                // A planta da faixa é refeita pelo seu próprio caminho.
                if (RegerarPlantaDaFaixa(colocada))
                {
                    mudaram++;
                }
                continue;
            }

            var vista = SectionBuilder.Refazer(_aba.Modelo, colocada.Receita, OpcoesDeVista);
            // When the rebuilt view is empty, the old geometry stays in place and nothing is
            // counted.
            if (vista.Vazia)
            {
                continue;
            }

            TrocarGeometriaDaVista(colocada, DesenharVista(vista, colocada.Receita));
            mudaram++;
        }

        mudaram += CompletarAFaixa();

        if (mudaram > 0)
        {
            AtualizarNavegador();
            AtualizarPainelDeCamadas();
        }

        return mudaram;
    }

    /// <summary>
    /// Troca a geometria de uma vista registrando a troca no desfazer, com o trecho junto.
    /// </summary>
    /// <summary>Refaz a planta de um pavimento na faixa, no lugar que a receita guarda; falso se o pavimento sumiu.</summary>
    private bool RegerarPlantaDaFaixa(VistaColocada colocada)
    {
        if (Modelo.Pavimentos.FirstOrDefault(p => p.Id == colocada.Receita.PavimentoId) is not { } pavimento) return false;
        var geometria = PlantasDosPavimentos.Gerar(Modelo, pavimento, _session.Document, OpcoesDaPlanta, colocada.Receita);
        if (geometria.Count == 0) return false;
        TrocarGeometriaDaVista(colocada, geometria);
        return true;
    }

    /// <summary>Põe na faixa, à direita da última, a planta de cada pavimento novo; devolve quantas entraram.</summary>
    private int CompletarAFaixa()
    {
        var plantas = PlantasNaFaixa();
        // Without a strip there is nothing to complete: PLANTAS builds it.
        if (plantas.Count == 0) return 0;
        var receitas = plantas.Select(v => v.Receita).ToList();
        int feitas = 0;
        foreach (var pavimento in Modelo.Pavimentos.Where(p => receitas.All(r => r.PavimentoId != p.Id)))
        {
            var receita = PlantasDosPavimentos.ProximaReceita(receitas, pavimento, MeasurementUnits.MetrosPorUnidade(_ultimaUnidade));
            if (!PorNaFaixa(pavimento, receita)) continue;
            receitas.Add(receita);
            feitas++;
        }
        return feitas;
    }

    private void TrocarGeometriaDaVista(VistaColocada colocada, List<Entity> novas)
    {
        // The old list is copied before the replace, so undo can still put back exactly these
        // entities after Geometria changes.
        var velhas = colocada.Geometria.ToList();
        _session.Run(new ReplaceEntitiesCommand(velhas, novas, colocada.Titulo));

        // O desfazer devolve a geometria e o trecho antigos.
        var trechoAnterior = colocada.Trecho;
        var trechoNovo = TrechoDe(novas);
        // Geometry and extent are swapped together in both directions, which keeps Trecho matching
        // the entities after undo and redo.
        _session.Run(new UndoableStateCommand(colocada.Titulo,
            () => { colocada.Geometria.Clear(); colocada.Geometria.AddRange(novas); colocada.Trecho = trechoNovo; },
            () => { colocada.Geometria.Clear(); colocada.Geometria.AddRange(velhas); colocada.Trecho = trechoAnterior; }));
    }

    /// <summary>As vistas que já saíram de um projeto, para um teste conferir o que foi gerado.</summary>
    internal IReadOnlyList<VistaColocada> VistasGeradasDeTeste() => _aba?.VistasGeradas ?? new List<VistaColocada>();

    /// <summary>Roda o redesenho pelo mesmo caminho do desfazer, para um teste.</summary>
    internal int RegerarVistasDeTeste() => RegerarVistas();

    /// <summary>
    /// Verifica se existe modelo antes de oferecer uma vista dele, dizendo o que falta quando não há.
    /// </summary>
    private bool ModeloDisponivel()
    {
        // When modelling is unavailable or there is no model, this returns false without showing
        // the empty-model warning.
        if (!PodeModelar() || Modelo is null)
        {
            return false;
        }

        if (Modelo.Vazio)
        {
            Dialogos.Avisar(this,
                "Este desenho não tem modelo, e corte, elevação e implantação saem do modelo.\n\nDesenhe com PAREDE, PILAR, LAJE e as esquadrias — a planta continua sendo um DWG comum, e as vistas passam a sair sozinhas.",
                "Vistas do modelo");
            return false;
        }

        return true;
    }

    // ---------------- prancha -----------------------------------------------

    private void MontarPranchaDoProjeto()
    {
        ExecutarComandoInterativo("PRANCHADOPROJETO", ExecutePranchaDoProjetoAsync);
    }

    /// <summary>
    /// As janelas de vista da prancha, em grade sobre a área imprimível, cada uma enquadrando o seu
    /// trecho e com o título embaixo.
    /// </summary>
    private static List<Entity> Janelas(Layout prancha, List<(string Titulo, BoundingBox Trecho)> trechos, Layer camada, IReadOnlySet<string>? congeladas = null)
    {
        var janelas = new List<Entity>();
        var area = prancha.AreaImprimivel;
        // O rodapé fica livre para o carimbo.
        var alturaUtil = area.Altura - 45;
        // The grid is nearly square. Example: 5 views give 3 columns and 2 rows.
        var colunas = (int)Math.Ceiling(Math.Sqrt(trechos.Count));
        var linhas = (int)Math.Ceiling((double)trechos.Count / colunas);
        var largura = area.Largura / colunas;
        var altura = alturaUtil / linhas;
        // The margin is 6% of the smaller cell side and is applied on every edge of the viewport.
        var margem = Math.Min(largura, altura) * 0.06;

        for (var i = 0; i < trechos.Count; i++)
        {
            var coluna = i % colunas;
            var linha = i / colunas;

            var janela = new ViewportEntity
            {
                Layer = camada,
                Color = camada.Color,
                Width = largura - margem * 2,
                Height = altura - margem * 2,
                Center = new Point2(area.MinX + largura * (coluna + 0.5), area.MaxY - altura * (linha + 0.5)),
            };
            janela.Enquadrar(trechos[i].Trecho);
            if (congeladas != null)
            {
                janela.CamadasCongeladas.UnionWith(congeladas);
            }

            janelas.Add(janela);
            janelas.Add(new TextEntity
            {
                Layer = camada,
                Color = camada.Color,
                Value = trechos[i].Titulo,
                Height = 4,
                Position = new Point2(janela.MinX, janela.MinY - 6),
            });
        }

        return janelas;
    }

    /// <summary>
    /// O trecho do desenho sem as vistas geradas, quando elas ficam à direita ou acima do resto.
    /// </summary>
    private BoundingBox TirarAsVistas(BoundingBox tudo)
    {
        if (_aba == null || _aba.VistasGeradas.Count == 0)
        {
            return tudo;
        }

        var inicioX = _aba.VistasGeradas.Min(v => v.Trecho.MinX);
        var inicioY = _aba.VistasGeradas.Min(v => v.Trecho.MinY);
        var sobra = tudo;
        // The views' extent is cut off only when they start more than 20% into the drawing's
        // width, or failing that its height. Otherwise the full extent is kept.
        if (inicioX > tudo.MinX + tudo.Largura * 0.2)
        {
            sobra.MaxX = inicioX;
        }
        else if (inicioY > tudo.MinY + tudo.Altura * 0.2)
        {
            sobra.MaxY = inicioY;
        }

        return sobra;
    }

    /// <summary>O primeiro "Projeto N" que ainda não é nome de layout do desenho.</summary>
    private string NomeLivreDePrancha()
    {
        var numero = 1;
        while (true)
        {
            var nome = $"Projeto {numero}";
            // The name comparison ignores case, so an existing "projeto 1" also makes the number
            // advance.
            if (!_session.Document.Layouts.Any(l => string.Equals(l.Name, nome, StringComparison.OrdinalIgnoreCase)))
            {
                return nome;
            }

            numero++;
        }
    }

    // ---------------- a aba ativa ----------------

    private Viewport _viewport => _aba?.Viewport ?? _vistaVazia;

    /// <summary>The view used while no drawing is open.</summary>
    private readonly Viewport _vistaVazia = new();

    private DrawingSession _session => _aba?.Session;

    private CadSource _source => _aba?.Source;

    private SKPicture _picture => _aba?.Picture;

    private CommandContext _contexto => _aba?.Contexto;

    private DrawingUnit _ultimaUnidade
    {
        get => _aba?.Unidade ?? _unidadePadrao;
        set
        {
            // The value is always stored as the default, so tabs opened later inherit the last
            // unit chosen.
            _unidadePadrao = value;
            if (_aba != null)
            {
                _aba.Unidade = value;
            }
        }
    }
}
