using NordaVex.Structural.Model;
using SkiaSharp;
using Vetor = NordaVex.Structural.Model.Vetor3;

namespace NordaVex.App.Structural.Livre;

public sealed partial class EditorLivreNaTela
{
    /// <summary>Uma das ferramentas de estender, ligar nós, treliça ou medir está no meio do gesto.</summary>
    private bool NoMeioDeUmaFerramentaNova =>
        _limite != null || _nosParaLigar.Count > 0 || _banzoDeCima != null || _medirDe != null;

    /// <summary>A leitura de coordenada recusada: o recado vai no <paramref name="erro"/>, e não há ponto.</summary>
    private static Vetor? Recusar(out string? erro, string recado)
    {
        erro = recado;
        return null;
    }

    /// <summary>A seta de uma carga, na cor dela, com o valor escrito junto da ponta.</summary>
    private void Seta(SKCanvas canvas, Vetor ponta, Vetor forca, string rotulo, float comprimento,
        SKPaint traco, SKFont fonte, SKPaint cheio, SKColor cor)
    {
        traco.Color = cor;
        cheio.Color = cor;
        Seta(canvas, traco, ponta, forca, comprimento);
        if (rotulo.Length > 0 && Vista.ProjetarXY(ponta) is { } p)
            canvas.DrawText(rotulo, (float)p.X + 6, (float)p.Y - 6, SKTextAlign.Left, fonte, cheio);
    }

    /// <summary>O que as ferramentas novas já marcaram: a barra limite, os nós na fila, o banzo de cima e a medida.</summary>
    private void DesenharFerramentasNovas(SKCanvas canvas, SKPaint traco, SKPaint cheio, SKFont fonte, CoresDoEditor cores)
    {
        traco.Color = cores.Destaque;
        traco.StrokeWidth = 3f;
        foreach (var (a, b) in new[] { _limite, _banzoDeCima, _medida }.OfType<(Vetor, Vetor)>())
            if (Vista.ProjetarXY(a) is { } pa && Vista.ProjetarXY(b) is { } pb)
                canvas.DrawLine((float)pa.X, (float)pa.Y, (float)pb.X, (float)pb.Y, traco);
        cheio.Color = cores.Destaque;
        for (int i = 0; i < _nosParaLigar.Count; i++)
            if (_nosParaLigar[i] < Modelo.Nos.Count && Vista.ProjetarXY(Modelo.Nos[_nosParaLigar[i]].Posicao) is { } p)
            {
                canvas.DrawCircle((float)p.X, (float)p.Y, 5f, cheio);
                canvas.DrawText((i + 1).ToString(), (float)p.X + 7, (float)p.Y - 7, SKTextAlign.Left, fonte, cheio);
            }
        if (_medirDe is { } m && Vista.ProjetarXY(m) is { } pm) canvas.DrawCircle((float)pm.X, (float)pm.Y, 4f, cheio);
        traco.StrokeWidth = 1f;
    }
}
