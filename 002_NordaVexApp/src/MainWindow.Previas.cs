using System.Windows;
using NordaVex.Core.Building;
using NordaVex.Core.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using SkiaSharp;

namespace NordaVex.App;

// As prévias que os comandos de modelagem desenham sob o cursor (no mundo), e a locação da parede
// (eixo, face externa, face interna) que o PAREDE gira com L e inverte com o espaço.
public partial class MainWindow : Window
{
    /// <summary>Uma polilinha pelos pontos dados até o cursor, fechando no primeiro.</summary>
    private static void PreviaDoContorno(SKCanvas canvas, SKPaint traco, IReadOnlyList<Point2> contorno, Point2 cursor)
    {
        if (contorno.Count == 0) return;
        using var caminho = new SKPath();
        caminho.MoveTo((float)contorno[0].X, (float)contorno[0].Y);
        foreach (var p in contorno.Skip(1)) caminho.LineTo((float)p.X, (float)p.Y);
        caminho.LineTo((float)cursor.X, (float)cursor.Y);
        if (contorno.Count >= 2) caminho.Close();
        canvas.DrawPath(caminho, traco);
    }

    /// <summary>O retângulo de uma peça linear (parede, viga) com a espessura do tipo, de um ponto a outro.</summary>
    private void PreviaDaParedeCom(SKCanvas canvas, SKPaint traco, Point2 inicio, Point2 fim, ElementType tipo)
    {
        double comprimento = inicio.DistanceTo(fim);
        if (comprimento < 1e-9) return;
        double meia = tipo.EspessuraM * UnidadesPorMetro / 2;
        double nx = -(fim.Y - inicio.Y) / comprimento * meia, ny = (fim.X - inicio.X) / comprimento * meia;
        using var caminho = new SKPath();
        caminho.MoveTo((float)(inicio.X + nx), (float)(inicio.Y + ny));
        caminho.LineTo((float)(fim.X + nx), (float)(fim.Y + ny));
        caminho.LineTo((float)(fim.X - nx), (float)(fim.Y - ny));
        caminho.LineTo((float)(inicio.X - nx), (float)(inicio.Y - ny));
        caminho.Close();
        canvas.DrawPath(caminho, traco);
    }

    /// <summary>A parede que o próximo clique criaria, já posta no eixo pela locação atual.</summary>
    private void PreviaDaParede(SKCanvas canvas, SKPaint traco, Point2 origem, Point2 cursor)
    {
        var proto = ProtoDaParede;
        if (origem.DistanceTo(cursor) < 1e-9) return;
        var (inicio, fim) = WallElement.EixoDaLocacao(origem, cursor, proto.Justificacao, proto.DeslocamentoM,
            proto.Tipo.EspessuraM, MeasurementUnits.MetrosPorUnidade(_ultimaUnidade));
        PreviaDaParedeCom(canvas, traco, inicio, fim, TipoDe(ElementKind.Parede));
    }

    /// <summary>Antes do primeiro ponto: a seção da parede sob o cursor, um quadrado da espessura.</summary>
    private void PreviaDaSecaoDaParede(SKCanvas canvas, SKPaint traco, Point2 cursor)
    {
        float meia = (float)(TipoDe(ElementKind.Parede).EspessuraM * UnidadesPorMetro / 2);
        canvas.DrawRect(new SKRect((float)cursor.X - meia, (float)cursor.Y - meia, (float)cursor.X + meia, (float)cursor.Y + meia), traco);
    }

    private void PreviaDoPilar(SKCanvas canvas, SKPaint traco, Point2 cursor)
        => PreviaDoPilarCom(canvas, traco, cursor, ((ColumnElement)Proto(ElementKind.Pilar, false)).Rotacao, TipoDe(ElementKind.Pilar));

    private void PreviaDoPilarGirado(SKCanvas canvas, SKPaint traco, Point2 centro, Point2 cursor)
        => PreviaDoPilarCom(canvas, traco, centro, Math.Atan2(cursor.Y - centro.Y, cursor.X - centro.X), TipoDe(ElementKind.Pilar));

    /// <summary>O ponto de instalação sob o cursor: o círculo do símbolo e a marca do giro.</summary>
    private void PreviaDoPonto(SKCanvas canvas, SKPaint traco, Point2 cursor, ElementType tipo, double giro)
    {
        float raio = (float)(AlturaDeAnotacao() * 1.2);
        canvas.DrawCircle((float)cursor.X, (float)cursor.Y, raio, traco);
        double angulo = giro * Math.PI / 180;
        canvas.DrawLine((float)cursor.X, (float)cursor.Y, (float)(cursor.X + Math.Cos(angulo) * raio * 1.6),
            (float)(cursor.Y + Math.Sin(angulo) * raio * 1.6), traco);
    }

    /// <summary>O trecho de rede já apontado e o que vai até o cursor.</summary>
    private static void PreviaDaRede(SKCanvas canvas, SKPaint traco, IReadOnlyList<Point2> caminho, Point2 cursor)
    {
        if (caminho.Count == 0) return;
        for (int i = 1; i < caminho.Count; i++)
            canvas.DrawLine((float)caminho[i - 1].X, (float)caminho[i - 1].Y, (float)caminho[i].X, (float)caminho[i].Y, traco);
        canvas.DrawLine((float)caminho[^1].X, (float)caminho[^1].Y, (float)cursor.X, (float)cursor.Y, traco);
    }

    // ── Locação da parede ──────────────────────────────────────────────────

    private string NomeDaLocacaoAtual() => ProtoDaParede.Justificacao switch
    {
        WallLocationLine.FaceExterna => "pela face externa",
        WallLocationLine.FaceInterna => "pela face interna",
        _ => "pelo eixo",
    };

    /// <summary>L: eixo → face externa → face interna → eixo.</summary>
    private void GirarLocacaoDaParede()
    {
        var proto = ProtoDaParede;
        proto.Justificacao = (WallLocationLine)(((int)proto.Justificacao + 1) % 3);
        Registrar("PAREDE desenhada " + NomeDaLocacaoAtual() + ".");
    }

    /// <summary>Espaço: troca uma face pela outra (no eixo não há o que inverter).</summary>
    private void InverterLocacaoDaParede()
    {
        var proto = ProtoDaParede;
        proto.Justificacao = proto.Justificacao switch
        {
            WallLocationLine.FaceExterna => WallLocationLine.FaceInterna,
            WallLocationLine.FaceInterna => WallLocationLine.FaceExterna,
            _ => WallLocationLine.Eixo,
        };
        InfoText.Text = "PAREDE " + NomeDaLocacaoAtual() + ".";
        CanvasView.InvalidateVisual();
    }

    private void DesenharAreaDe(ElementKind especie, string nome)
        => ExecutarComandoInterativo(nome, new ComandoDeContorno { janela = this, nome = nome, especie = especie }.ExecutarAsync);
}

public partial class MainWindow
{
    /// <summary>
    /// "3x2.5 1x1.5": quantidade × seção (mm²) de cada bitola, separadas por espaço; vírgula ou ponto
    /// decimal; × ou x. Null quando algum pedaço não se lê ou não há nenhum.
    /// </summary>
    internal static List<Conductor>? LerCondutores(string texto)
    {
        var fios = new List<Conductor>();
        foreach (var parte in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var lados = parte.ToLowerInvariant().Replace('×', 'x').Split('x');
            if (lados.Length != 2 || !int.TryParse(lados[0], out int quantidade) || quantidade <= 0
                || !double.TryParse(lados[1].Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double secao) || secao <= 0)
                return null;
            fios.Add(new Conductor(secao, quantidade));
        }
        return fios.Count == 0 ? null : fios;
    }
}

public partial class MainWindow
{
    /// <summary>O rastreio, em tela: os pontos fixados (cruz pequena) e a guia tracejada até o cursor, com a cota.</summary>
    private void DesenharRastreio(SKCanvas canvas)
    {
        if (!_ui.RastreioLigado || _rastreio.Vazio) return;
        using var traco = new SKPaint
        {
            Style = SKPaintStyle.Stroke, Color = CorAuxiliar, IsAntialias = true, StrokeWidth = 1f,
            PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0),
        };
        using var marca = new SKPaint { Style = SKPaintStyle.Stroke, Color = CorAuxiliar, IsAntialias = true, StrokeWidth = 1.5f };
        float m = (float)(4 * _pixelsPorDip);
        foreach (var fixo in _rastreio.Fixados)
        {
            var (x, y) = MundoParaTela(fixo);
            canvas.DrawLine((float)x - m, (float)y, (float)x + m, (float)y, marca);
            canvas.DrawLine((float)x, (float)y - m, (float)x, (float)y + m, marca);
        }
        if (_rastreioAtual is not { } atual) return;
        var (x0, y0) = MundoParaTela(atual.Origem);
        var (x1, y1) = MundoParaTela(atual.Ponto);
        canvas.DrawLine((float)x0, (float)y0, (float)x1, (float)y1, traco);
        DesenharCotaDaGuia(canvas, atual);
    }
}

public partial class MainWindow
{
    /// <summary>As pílulas do cabeçalho do projeto: "Todas" e uma por disciplina com aba.</summary>
    private void MontarPilulasDeDisciplina()
    {
        PilulasDeDisciplina.Children.Clear();
        PilulasDeDisciplina.Children.Add(NovaPilula(null, "Todas"));
        foreach (var disciplina in DisciplinasComAba)
            PilulasDeDisciplina.Children.Add(NovaPilula(disciplina, Disciplinas.Nome(disciplina)));
    }
}

public partial class MainWindow
{
    /// <summary>
    /// TERRENO: cada clique é um ponto cotado (a cota, em metros, é perguntada); Plataforma leva à
    /// plataforma e ao movimento de terra; Remover tira o terreno do modelo.
    /// </summary>
    private async Task<string?> ComandoTerreno(CommandContext ctx)
    {
        if (!PodeModelar()) return "";
        var palavras = new KeywordCollection(new Keyword("Plataforma", "P"), new Keyword("Remover", "R"));
        double cota = TerrenoDoModelo?.Pontos.LastOrDefault().CotaM ?? 0;
        int feitos = 0;
        while (true)
        {
            var p = await ctx.GetPointAsync(new PointPromptOptions("TERRENO: clique num ponto cotado") { Palavras = palavras });
            if (p.Status == PromptStatus.Keyword)
            {
                if (p.Keyword == "Remover")
                {
                    if (TerrenoDoModelo is null) return "Não há terreno no modelo.";
                    AlterarModelo("Remover terreno", RemoverTerreno);
                    return "Terreno removido do modelo.";
                }
                if (!await DefinirPlataformaDoTerreno(ctx, cota)) return null;
                continue;
            }
            if (p.Status != PromptStatus.OK) return MensagemDePontosCotados(feitos);
            var r = await ctx.GetDistanceAsync(new DistancePromptOptions("Cota do ponto, em metros")
            {
                Sugestao = cota, Padrao = NumeroPt.Texto(cota), SomentePositivo = false,
            });
            if (r.Status != PromptStatus.OK) return MensagemDePontosCotados(feitos);
            cota = r.Value;
            var ponto = new NordaVex.Core.Building.PontoCotado(p.Point, cota);
            AlterarModelo("Ponto cotado", () =>
            {
                var terreno = TerrenoDoModelo ?? Modelo!.Acrescentar(new TerrainElement { Tipo = TipoDe(ElementKind.Terreno) });
                terreno.Pontos.Add(ponto);
            });
            feitos++;
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// VISTAS: Guardar o enquadramento da tela com um nome, Restaurar um guardado, Apagar um,
    /// ou Listar os que há. Elas vão no DWG como as vistas com nome.
    /// </summary>
    private async Task<string?> VistasComNomeAsync(CommandContext ctx)
    {
        var documento = _session.Document;
        var r = await ctx.GetStringAsync(new StringPromptOptions("VISTAS")
        {
            Palavras = new KeywordCollection(new Keyword("Guardar", "G"), new Keyword("Restaurar", "R"), new Keyword("Apagar", "A"), new Keyword("Listar", "L")),
            Padrao = "Restaurar",
            PermiteVazio = true,
        });
        if (r.Status == PromptStatus.Cancel) return null;
        string acao = r.Keyword ?? "Restaurar";
        if (acao == "Listar")
            return documento.NamedViews.Count == 0 ? "Não há vistas com nome." : "Vistas: " + string.Join(", ", documento.NamedViews.Select(v => v.Name)) + ".";
        var n = await ctx.GetStringAsync(new StringPromptOptions($"VISTAS ({acao}): nome"));
        if (n.Status != PromptStatus.OK || n.Text.Trim().Length == 0) return null;
        var procura = new ProcurarVista { nome = n.Text.Trim() };
        var achada = documento.NamedViews.FirstOrDefault(procura.MesmoNome) ?? documento.NamedViews.FirstOrDefault(procura.ComecaComONome);
        switch (acao)
        {
            case "Guardar":
                if (VistaNaTela() is not { } tela) return null;
                documento.NamedViews.RemoveAll(procura.MesmoNomeOutraVez);
                documento.NamedViewsRemovidas.Remove(procura.nome);
                documento.NamedViews.Add(new NamedView
                {
                    Name = procura.nome, CenterX = tela.Centro.X, CenterY = tela.Centro.Y,
                    Width = tela.Largura, Height = tela.Altura, AlteradaAqui = true,
                });
                return $"Vista \"{procura.nome}\" guardada.";
            case "Apagar":
                if (achada is null) return $"Não há vista \"{procura.nome}\".";
                documento.NamedViews.Remove(achada);
                documento.NamedViewsRemovidas.Add(achada.Name);
                return $"Vista \"{achada.Name}\" apagada.";
            default:
                if (achada is null) return $"Não há vista \"{procura.nome}\".";
                var caixa = BoundingBox.Vazia;
                caixa.Incluir(new Point2(achada.CenterX - achada.Width / 2, achada.CenterY - achada.Height / 2));
                caixa.Incluir(new Point2(achada.CenterX + achada.Width / 2, achada.CenterY + achada.Height / 2));
                _viewport.ZoomExtents(caixa, CanvasView.ActualWidth * _pixelsPorDip, CanvasView.ActualHeight * _pixelsPorDip);
                CanvasView.InvalidateVisual();
                return $"Vista \"{achada.Name}\".";
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// SCU: o sistema de coordenadas do usuário pela origem e a direção do X, alinhado com um
    /// objeto (Objeto) ou de volta ao do mundo (Mundo).
    /// </summary>
    private async Task<string?> DefinirSistemaDeCoordenadasAsync(CommandContext ctx)
    {
        var origem = await ctx.GetPointAsync(new PointPromptOptions("SCU: origem")
        {
            Palavras = new KeywordCollection(new Keyword("Mundo", "M"), new Keyword("Objeto", "O")),
        });
        if (origem.Status == PromptStatus.Keyword && origem.Keyword == "Mundo")
        {
            _sistemaDeCoordenadas = null;
            _session.Ucs = SistemaDeCoordenadas.Mundo;
            CanvasView.InvalidateVisual();
            return "SCU: de volta ao sistema do mundo.";
        }
        if (origem.Status == PromptStatus.Keyword)
        {
            if (await EscolherObjeto(ctx, "SCU: clique no objeto", e => SistemaAlinhadoComObjeto(e) is not null) is not { } objeto) return null;
            _sistemaDeCoordenadas = SistemaAlinhadoComObjeto(objeto);
        }
        else
        {
            if (origem.Status != PromptStatus.OK) return null;
            var eixo = await ctx.GetPointAsync(new PointPromptOptions("SCU: um ponto no sentido do X") { BasePoint = origem.Point });
            if (eixo.Status != PromptStatus.OK) return null;
            _sistemaDeCoordenadas = new SistemaDeCoordenadas(origem.Point,
                Math.Atan2(eixo.Point.Y - origem.Point.Y, eixo.Point.X - origem.Point.X));
        }
        _session.Ucs = _sistemaDeCoordenadas!.Value;
        CanvasView.InvalidateVisual();
        return $"SCU: origem em {Fmt(_session.Ucs.Origem)}, X a {_session.Ucs.AnguloRad * 180 / Math.PI:0.##}°.";
    }
}
