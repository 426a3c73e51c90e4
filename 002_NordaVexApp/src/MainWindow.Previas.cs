using System.Windows;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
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
