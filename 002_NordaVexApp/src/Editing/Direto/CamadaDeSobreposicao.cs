using NordaVex.Core.Geometry;
using SkiaSharp;

namespace NordaVex.App.Editing.Direto;

/// <summary>
/// <b>A camada de coisas por cima da cena</b> — as mensagens e os botões que
/// não são pecas do desenho mas precisam estar na tela.
///
/// <para>Desenha por cima da cena inteira, em tamanho fixo de tela.</para>
///
/// <para>Cada coisa desenhada por aqui é um <see cref="ItemDaSobreposicao"/>: um
/// letreiro ou um botão, num canto fixo da tela ou ao lado de um ponto do mundo. Os
/// botões se desenham como os letreiros, com a diferença de que respondem ao
/// clique.</para>
///
/// <para>O estado e a decisão aqui sao puros: a mesma entrada sempre dá a mesma
/// posição e o mesmo destaque. Quem transforma do mundo para a tela e escolhe a
/// tinta do tema ativo é quem chama.</para>
/// </summary>
public sealed class CamadaDeSobreposicao
{
    /// <summary>
    /// Tamanho da letra dos itens — em DIPs, antes da escala de tela, para acompanhar
    /// o resto da interface em monitor de DPI alto.
    /// Compartilhada por toda a sobreposicao (letreiro e botao).
    /// </summary>
    public const float TamanhoDaLetra = 12f;

    /// <summary>Folga em volta do texto — em DIPs, antes da escala de tela como a letra.</summary>
    public const float Folga = 5f;

    /// <summary>
    /// Muda cada vez que a lista muda de verdade — o canvas olha para saber que precisa
    /// repintar, sem recomparar a lista inteira item a item a cada quadro.
    /// </summary>
    public int Versao { get; private set; }

    /// <summary>
    /// Items are kept in insertion order; Pintar draws front to back in this order, and BotaoEm
    /// walks it backwards so the last one placed wins the click where two overlap.
    /// </summary>
    public IReadOnlyList<ItemDaSobreposicao> Itens => _itens;
    private readonly List<ItemDaSobreposicao> _itens = new();

    /// <summary>
    /// O botao que esta debaixo do cursor no momento (<c>null</c> se nenhum) — e o
    /// que o pintar olha para saber qual se destaca e qual nao.
    /// </summary>
    public ItemDaSobreposicao? SobOCursor { get; private set; }

    /// <summary>Nenhum item — o canvas pula de vez nos quadros em que nao ha nada a mostrar.</summary>
    public bool Vazia => _itens.Count == 0;

    /// <summary>
    /// Adds the item or replaces the one with the same Chave in place, so a replaced item keeps its
    /// drawing and click order instead of moving to the top.
    /// </summary>
    public void Colocar(ItemDaSobreposicao item)
    {
        // Mesma chave de antes: troca o que ja esta no lugar em vez de acumular dois.
        int onde = _itens.FindIndex(x => x.Chave == item.Chave);
        if (onde >= 0)
        {
            // The hover pointer follows the replacement; otherwise it would hold the old instance
            // and no item would match it on the next paint.
            if (SobOCursor == _itens[onde])
                SobOCursor = item;
            _itens[onde] = item;
        }
        else
        {
            _itens.Add(item);
        }
        // Versao goes up on every call, even when the replacement is equal to what was there.
        Versao++;
    }

    /// <summary>
    /// Returns false and leaves Versao alone when no item has that key; only the first match is
    /// removed, since Colocar never lets two share a key.
    /// </summary>
    public bool Tirar(string chave)
    {
        int onde = _itens.FindIndex(x => x.Chave == chave);
        if (onde < 0)
            return false;
        // Se era o que estava sendo apontado, para de apontar aquela coisa — do
        // contrario o canvas seguiria mirando um item que ja nao existe, ate o proximo
        // movimento de mouse passar pelo canto onde ele estava.
        if (SobOCursor == _itens[onde])
            SobOCursor = null;
        _itens.RemoveAt(onde);
        Versao++;
        return true;
    }

    /// <summary>
    /// Some de volta so o que e deste grupo, sem apagar os itens de outro.
    ///
    /// <para>Devolve quantos saíram — <c>0</c> em vez de aviso, porque desmontar uma coisa
    /// que nao estava montada nao é um erro.</para>
    /// </summary>
    public int TirarDoGrupo(string grupo)
    {
        // Groups are compared by value; a null grupo removes every item whose Grupo is null.
        int quantos = _itens.RemoveAll(x => x.Grupo == grupo);
        if (quantos == 0)
            return 0;
        // Se o que estava sendo apontado foi embora, para de aponta-lo — do
        // contrario o canvas seguiria mirando um botao que ja nao existe, ate o proximo
        // movimento de mouse passar pelo canto onde ele estava.
        if (SobOCursor != null && !_itens.Contains(SobOCursor))
            SobOCursor = null;
        // Versao changes only when something really left, so asking to remove an empty group
        // triggers no repaint.
        Versao++;
        return quantos;
    }

    /// <summary>Some tudo de uma vez e deixa de apontar qualquer item.</summary>
    public void Limpar()
    {
        // Clearing an already empty layer is a no-op, so Versao does not change and the canvas is
        // not asked to repaint.
        if (_itens.Count == 0 && SobOCursor == null)
            return;
        _itens.Clear();
        SobOCursor = null;
        Versao++;
    }

    /// <summary>
    /// O retangulo do item na tela — calculado a cada quadro porque a vista pode mudar
    /// entre um e o proximo (pan, zoom) e o item precisa voltar a bater na mesma coisa.
    /// </summary>
    /// <remarks>
    /// <b>Compartilhada de proposito</b> entre o pintar e o clicar, para o clique cair
    /// exatamente onde o item foi desenhado.
    /// </remarks>
    public static SKRect Retangulo(ItemDaSobreposicao item,
                                   Func<Point2, (double x, double y)> mundoParaTela,
                                   double pixelsPorDip, SKFont fonte)
    {
        // De onde o retângulo nasce — o ponto do MUNDO ganha sempre que existe:
        //   1. DO MUNDO: o item acompanha a peça ao lado da qual foi posto.
        //   2. DA TELA: as coisas que pousam num canto fixo da janela, em DIPs.
        //   3. NADA: cai na origem da tela.
        double xPonta, yPonta;
        // The world point takes priority over the screen anchor: an item with both follows the
        // drawing during pan and zoom.
        if (item.NoMundo is Point2 m)
            (xPonta, yPonta) = mundoParaTela(m);
        else if (item.NaTela is (double pxPonta, double pyPonta) tela)
            (xPonta, yPonta) = (pxPonta * pixelsPorDip, pyPonta * pixelsPorDip);
        else
            (xPonta, yPonta) = (0, 0);

        // O DESLOCAMENTO da coisa, aplicado por cima de onde ela ancora — em DIPs, e
        // por cima de AMBAS as ancoragens, do mundo e da tela.
        xPonta += item.Deslocamento.X * pixelsPorDip;
        // The offset is in DIPs for both anchors; with an offset of (0, -20) at 1.5 pixels per DIP
        // the box centre moves 30 pixels up.
        yPonta += item.Deslocamento.Y * pixelsPorDip;

        // A LETRA TEM SEMPRE O TAMANHO DA TELA, e a folga tambem e medida em DIPs e
        // multiplicada pelo mesmo fator de tela: a forma sai a mesma em qualquer DPI.
        float folga = (float)(Folga * pixelsPorDip);
        // The width is measured with the font passed in, so the caller must hand in a font already
        // scaled by the same pixelsPorDip, or the box and the text disagree.
        float largura = fonte.MeasureText(item.Texto) + 2 * folga;
        // 1.5× o corpo da letra.
        float altura = fonte.Size * 1.5f;

        // The anchor point is the centre of the box, not its corner; for example a 60×27 px box
        // anchored at (100, 50) spans 70..130 by 36.5..63.5.
        return new SKRect(
            (float)xPonta - largura / 2,
            (float)yPonta - altura / 2,
            (float)xPonta + largura / 2,
            (float)yPonta + altura / 2);
    }

    /// <summary>
    /// <b>A letra da sobreposicao</b> — a mesma para o pintar, o clicar e quem precisar
    /// medir um item sem um <c>SKCanvas</c> na mao.
    /// </summary>
    public static SKFont Fonte(double pixelsPorDip) =>
        // A letra é em DIPs, como a borda e o alvo do clique, multiplicada pelo fator de DPI.
        new(SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default,
            TamanhoDaLetra)
        { Size = (float)(TamanhoDaLetra * pixelsPorDip) };

    /// <summary>
    /// <b>O botão que cobre um ponto da tela</b> — o de cima, se dois se cruzarem — ou
    /// <c>null</c>.
    ///
    /// <para>Só os botões: um letreiro nunca responde, nem se estiver por cima de um botão.
    /// A medida é o retângulo inteiro, com a <see cref="Folga"/>.</para>
    /// </summary>
    public ItemDaSobreposicao BotaoEm(double xPx, double yPx,
                                      Func<Point2, (double x, double y)> mundoParaTela,
                                      double pixelsPorDip)
    {
        if (_itens.Count == 0)
            return null;
        using SKFont fonte = Fonte(pixelsPorDip);
        // Walks from the last item to the first because the last one added is painted on top and
        // must take the click.
        for (int i = _itens.Count - 1; i >= 0; i--)
        {
            var item = _itens[i];
            // Labels are skipped, so a label drawn over a button does not block the button
            // underneath.
            if (item.Especie != EspecieDoItem.Botao)
                continue;
            if (Retangulo(item, mundoParaTela, pixelsPorDip, fonte).Contains((float)xPx, (float)yPx))
                return item;
        }
        return null;
    }

    /// <summary>Anota o item que agora esta debaixo do cursor — o canvas le para pintar o destaque.</summary>
    public bool Pairar(ItemDaSobreposicao sob)
    {
        // The reference comparison avoids repaints while the pointer stays over the same item, or
        // over nothing.
        if (SobOCursor == sob)
            return false;
        SobOCursor = sob;
        return true;              // precisa repintar, que e o que devolve para a chamada avisar o canvas
    }

    /// <summary>
    /// Dispara o botão que o ponto cobre, se houver um. A medida do acerto sao os mesmos
    /// quadrados que <c>Pintar</c> desenha, para o clique cair onde o destaque esta a vista.
    /// </summary>
    public bool Clicar(double xPx, double yPx,
                       Func<Point2, (double x, double y)> mundoParaTela,
                       double pixelsPorDip)
    {
        var item = BotaoEm(xPx, yPx, mundoParaTela, pixelsPorDip);
        if (item == null)
            return false;
        // A button with no AoClicar still counts as hit and returns true, so the click is consumed
        // and does not reach the drawing.
        item.AoClicar?.Invoke();
        return true;
    }

    /// <summary>Desenha a camada inteira por cima — chamado por ultimo no canvas, depois da cena e do preview.</summary>
    public void Pintar(SKCanvas canvas,
                       Func<Point2, (double x, double y)> mundoParaTela,
                       double pixelsPorDip,
                       SKColor corDaBorda,
                       SKColor corDoDestaque)
    {
        if (_itens.Count == 0)
            return;

        using var fonte = Fonte(pixelsPorDip);
        // Alpha 200 of 255 lets the drawing show faintly behind the labels.
        using var fundo = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(0, 0, 0, 200), IsAntialias = true };
        // O botao tem um fundo proprio, para se distinguir de quem so avisa sem precisar
        // de uma cor de tema a mais.
        using var fundoDoBotao = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(30, 30, 30, 230), IsAntialias = true };
        using var borda = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
        using var texto = new SKPaint { IsAntialias = true };
        // 3 e 5 DIPs — acompanham a letra para a caixa nao ficar quadrada demais num monitor
        // de DPI alto nem mole demais num de DPI normal.
        float arredondamento = (float)(3 * pixelsPorDip);
        float folga = (float)(Folga * pixelsPorDip);

        foreach (var item in _itens)
        {
            var r = Retangulo(item, mundoParaTela, pixelsPorDip, fonte);
            bool destacado = item == SobOCursor;
            bool eBotao = item.Especie == EspecieDoItem.Botao;

            // The fill is drawn before the border so the stroke stays visible on top of it.
            canvas.DrawRoundRect(r, arredondamento, arredondamento, eBotao ? fundoDoBotao : fundo);

            // A borda do item em destaque ou debaixo do cursor usa a cor de destaque do tema.
            borda.Color = item.Destaque || destacado ? corDoDestaque : corDaBorda;
            // The hover border is 2 DIPs against 1 normally; the stroke is centred on the edge, so
            // it spills about 1 DIP outside the hit rectangle.
            borda.StrokeWidth = (float)((destacado ? 2 : 1) * pixelsPorDip);
            canvas.DrawRoundRect(r, arredondamento, arredondamento, borda);

            // Letreiro em branco; o botao num cinza claro, a nao ser quando esta debaixo do cursor.
            texto.Color = eBotao && !destacado ? new SKColor(225, 225, 225) : SKColors.White;
            // Baseline central: o centro vertical da caixa cai aproximadamente no meio entre o
            // topo das maiúsculas e a baseline.
            float y = r.MidY + fonte.Size * 0.35f;
            // The text starts at the left padding, which matches the padding added to the width in
            // Retangulo, so the text sits centred in its box.
            canvas.DrawText(item.Texto, r.Left + folga, y, SKTextAlign.Left, fonte, texto);
        }
    }
}
