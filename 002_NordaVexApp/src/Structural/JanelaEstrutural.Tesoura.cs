/*
 * Builds the truss step of the structural window: clickable cards for the truss shape and diagonal
 * pattern, the measurements each shape needs, the gutter trough, panels and purlins, the eave and
 * the truss-to-column connection. Every edit replaces the immutable _projeto record through `with`
 * expressions rather than mutating it. Choosing a shape or pattern, or discarding the hand-drawn
 * truss, clears TesouraPersonalizada and _editor, calls ProjetoMudou and redraws the step. Fields
 * that change which controls appear defer that redraw through Adiar. Card previews come from
 * TrussBuilder.Gerar and are rasterized by Miniatura through the shared _renderer.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Building;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using NordaVex.App;

namespace NordaVex.App.Structural;

public partial class JanelaEstrutural : Window
{
    private void MontarTesoura()
    {
        Titulo("Sistema estrutural e tesoura");
        Explicacao("Escolha a forma da peça que vence o vão e o desenho das diagonais. O vão, as águas, a inclinação e o espaçamento das terças vêm da etapa Geometria.");

        // A hand-drawn truss overrides the generated one, so a warning and a discard button come
        // first. The cards below are still drawn, but none is marked as chosen while the drawing
        // exists.
        if (_projeto.TesouraPersonalizada is not null)
        {
            Alerta("Esta tesoura foi desenhada à mão (etapa Editar a tesoura). A forma e o padrão abaixo só voltam a valer se você descartar o desenho.",
                true, null);
            Botao("Descartar o desenho à mão e voltar à tesoura gerada", DescartarTesouraEditada, "", null);
        }

        Subtitulo("Forma");

        // One card per FormaDaTesoura value. Every shape card is enabled, and its preview comes
        // from AmostraDaForma, which always returns some drawing.
        var linha = new System.Windows.Controls.WrapPanel();
        foreach (var forma in Enum.GetValues<FormaDaTesoura>())
        {
            var escolhido = _projeto.Tesoura.Forma == forma && _projeto.TesouraPersonalizada is null;
            linha.Children.Add(Cartao(TrussParameters.Nome(forma), DicaDaForma(forma),
                AmostraDaForma(forma), escolhido, true, () => EscolherForma(forma)));
        }
        Formulario.Children.Add(linha);

        // The shape is read from the stored generated truss even when a hand-drawn one is active,
        // so the sections below follow the last shape picked on the cards.
        var formaAtual = _projeto.Tesoura.Forma;
        if (formaAtual != FormaDaTesoura.AlmaCheia)   // o pórtico de alma cheia não tem diagonais
        {
            Subtitulo("Diagonais");

            var grade = new System.Windows.Controls.WrapPanel();
            foreach (var padrao in Enum.GetValues<PadraoDeDiagonais>())
            {
                // PadraoServe decides from the shape and the effective number of slopes whether
                // this pattern can be built. A pattern that does not fit gets a disabled card with
                // no preview and a tooltip saying why. The words "de uma água" are added only when
                // AguasEfetivas is below 2.
                var serve = TrussParameters.PadraoServe(formaAtual, padrao, _projeto.ParametrosDaTesoura.AguasEfetivas);
                var escolhido = _projeto.Tesoura.Padrao == padrao && _projeto.TesouraPersonalizada is null;
                var dica = serve ? DicaDoPadrao(padrao)
                    : DicaDoPadrao(padrao) + " Não se aplica à forma "
                      + TrussParameters.Nome(formaAtual).ToLowerInvariant()
                      + (_projeto.ParametrosDaTesoura.AguasEfetivas < 2 ? " de uma água." : ".");
                // The preview reuses every current truss parameter and swaps only the pattern, so
                // each card shows this building's span and slope.
                grade.Children.Add(Cartao(
                    TrussParameters.Nome(padrao), dica,
                    serve ? TrussBuilder.Gerar(_projeto.ParametrosDaTesoura with { Padrao = padrao }) : null,
                    escolhido, serve, () => EscolherPadrao(padrao)));
            }
            Formulario.Children.Add(grade);
        }

        Subtitulo("Medidas da tesoura");
        MontarMedidasDaForma(formaAtual);

        if (formaAtual != FormaDaTesoura.AlmaCheia)
        {
            MontarPaineisETercas();
        }

        // Problema returns a message or null. It is shown with the flag set to true, while each
        // geometry warning is shown with the flag set to false.
        var problema = _projeto.ParametrosDaTesoura.Problema();
        if (problema is not null) Alerta(problema, true, null);
        foreach (var aviso in _projeto.GeometriaDaTesoura.Avisos) Alerta(aviso, false, null);

        // The eave setter only replaces BeiralM and does not rebuild the screen, because no other
        // control depends on it.
        if (formaAtual != FormaDaTesoura.Shed)
        {
            // o shed não tem beiral
            Numero("Beiral, m", _projeto.Tesoura.BeiralM,
                v => _projeto = _projeto with { Tesoura = _projeto.Tesoura with { BeiralM = v } },
                "quanto o banzo de cima avança além de cada pilar, medido em planta. Zero é sem beiral. " +
                "O beiral é um balanço: a sucção do vento o levanta, e ele entra no cálculo.", null, true);
        }

        Subtitulo("Ligação da tesoura com o pilar");
        // For a solid-web frame with no hand-drawn truss, the method returns early, so the
        // connection choice is never offered.
        if (formaAtual == FormaDaTesoura.AlmaCheia && _projeto.TesouraPersonalizada is null)
        {
            Explicacao("No pórtico de alma cheia a ligação viga–pilar é sempre rígida: é ela que segura o pórtico contra o vento.");
            // With a precast column, the button switches to a metal column and also sets
            // BaseEngastada to false. It then notifies the change and redraws this step.
            if (_projeto.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto)
            {
                Alerta("O pórtico de alma cheia pede pilar metálico. Com pilar pré-moldado a ligação rígida viga–pilar de concreto precisa de detalhe próprio.",
                    true, null);
                Botao("Usar pilar metálico", () =>
                {
                    _projeto = _projeto with { TipoDePilar = TipoDePilar.Metalico, BaseEngastada = false };
                    ProjetoMudou();
                    MostrarEtapa(EtapaDoCalculo.Tesoura);
                }, "", null);
            }
            return;
        }

        // On a precast column the connection is only described, not chosen. The method returns
        // before the Escolha control, so _projeto.Ligacao is left as it was.
        if (_projeto.TipoDePilar == TipoDePilar.PreMoldadoDeConcreto)
        {
            Explicacao("Sobre pilar pré-moldado a tesoura é apoiada: assenta no topo do pilar e não transmite " +
                       "momento. O pórtico fica em pé pela base engastada no cálice.");
            return;
        }

        // Only two options get distinct labels. Any value other than Rotulada is shown with the
        // rigid-knee text.
        Escolha("Ligação", Enum.GetValues<LigacaoTesouraPilar>(), _projeto.Ligacao,
            l => l == LigacaoTesouraPilar.Rotulada
                ? "Apoiada (rotulada) — a tesoura assenta no pilar"
                : "Engastada — o pilar sobe até o banzo de cima (joelho rígido)",
            l => _projeto = _projeto with { Ligacao = l },
            "engastada, o pórtico ganha rigidez no joelho e a base do pilar pode ser rotulada — " +
            "é o galpão metálico mais comum", 380, null, true);
    }

    /// <summary>As medidas próprias da forma escolhida.</summary>
    private void MontarMedidasDaForma(FormaDaTesoura forma)
    {
        // ft carries this window and a snapshot of the current Tesoura. The Definir… methods
        // passed as setters belong to it, so each shape's fields write through one helper.
        var t = _projeto.Tesoura;
        var ft = new FormularioDaTesoura { janela = this, t = t };

        // Each case adds only the fields that shape uses. The gutter trough is offered for
        // trapezoidal, triangular, parallel-chord and flat trusses, and for an arch only when its
        // lower chord is curved.
        switch (forma)
        {
            case FormaDaTesoura.Trapezoidal:
                ft.NumeroAlturaNoApoio("a altura da tesoura sobre o pilar — o \"calcanhar\". Mais alta, a tesoura fica mais rígida e os banzos mais leves.");
                MontarCocho();
                break;

            case FormaDaTesoura.Triangular:
                // The triangular truss has no bearing-height field. The text instead shows the
                // current slope, formatted with at most one decimal, for example 17.5%.
                Explicacao($"Na triangular os banzos se encontram no apoio: a altura vem só da inclinação " +
                           $"({_projeto.InclinacaoPercentual:0.#}%). Abaixo de uns 15% ela fica baixa demais e pesada.");
                MontarCocho();
                break;

            case FormaDaTesoura.BanzosParalelos:
            case FormaDaTesoura.Plana:
                ft.NumeroAlturaDaTrelica();
                MontarCocho();
                break;

            case FormaDaTesoura.Arco:
                // The hint shows the effective rise computed by Tesoura, which is what a zero
                // entry resolves to.
                Numero("Flecha do arco, m", t.FlechaDoArcoM, ft.DefinirFlechaDoArco,
                    $"quanto o meio sobe acima das pontas. Zero pede um oitavo do vão ({t.FlechaEfetivaM:0.##} m agora)", null, true);
                Marcar("Banzo inferior acompanhando o arco (arco treliçado)", t.BanzoInferiorCurvo,
                    ft.DefinirBanzoInferiorCurvo,
                    "desmarcado, o banzo inferior corre reto de apoio a apoio (tesoura em arco, \"meia-lua\")", null, true);
                // A curved lower chord gets the trough fields. A straight lower chord gets the
                // arch height at the tip instead, through the local Altura helper.
                if (t.BanzoInferiorCurvo) MontarCocho(); else Altura("a altura do arco sobre o banzo reto, na ponta");
                break;

            case FormaDaTesoura.Shed:
                Numero("Dentes", t.DentesDoShed, ft.DefinirDentesDoShed,
                    "quantos dentes cabem no vão", null, true);
                Numero("Inclinação do vidro, graus", t.InclinacaoDoVidroGraus, ft.DefinirInclinacaoDoVidro,
                    "90 é vidro vertical; de 45 a 90", null, true);
                Altura("a altura do pé de cada dente sobre o apoio");
                break;

            case FormaDaTesoura.Lanternim:
                Numero("Largura do lanternim, m", t.LarguraDoLanternimM, ft.DefinirLarguraDoLanternim,
                    $"a abertura, em planta. Zero pede um sexto do vão ({t.LarguraEfetivaDoLanternimM:0.##} m agora)", null, true);
                Numero("Altura do lanternim, m", t.AlturaDoLanternimM, ft.DefinirAlturaDoLanternim,
                    "a altura livre da ventilação", null, true);
                Altura("a altura da tesoura sobre o pilar");
                break;

            case FormaDaTesoura.AlmaCheia:
                Numero("Mísula no pilar, m", t.ComprimentoDaMisulaM, ft.DefinirComprimentoDaMisula,
                    $"o trecho reforçado da viga junto ao pilar, em planta. Zero pede um décimo do vão ({t.MisulaEfetivaM:0.##} m agora)", null, true);
                Numero("Mísula na cumeeira, m", t.ComprimentoDaMisulaDaCumeeiraM, ft.DefinirComprimentoDaMisulaDaCumeeira,
                    "para cada lado. Zero é sem mísula na cumeeira", null, true);
                Explicacao("O perfil da viga (e da mísula, que é a viga com uma chapa por baixo) sai da etapa " +
                           "Perfis por grupo.");
                break;
        }

        // Local helper so the shed, lantern and straight-chord arch cases reuse the bearing-height
        // field with their own hint text.
        void Altura(string dica) => ft.NumeroAlturaNoApoio(dica);
    }

    private void MontarCocho()
    {
        // The width is clamped at zero, so typing -0.3 stores 0. The rebuild is deferred because
        // the height and side fields exist only while the width is positive.
        var t = _projeto.Tesoura;
        Numero("Cocho da calha: largura, m (0 = sem cocho)", t.CochoLarguraM,
            v =>
            {
                _projeto = _projeto with { Tesoura = _projeto.Tesoura with { CochoLarguraM = Math.Max(0, v) } };
                Adiar(() => MostrarEtapa(EtapaDoCalculo.Tesoura));  // cada tecla nova do campo reconstrói a tela
            },
            "a telha começa a esta distância do pilar (em planta); entre o pilar e esse ponto o banzo de cima " +
            "desce e vira o fundo da calha", null, true);
        // Widths at or below 1e-9 count as "no trough", so the remaining trough fields are hidden.
        if (t.CochoLarguraM <= 1e-9) return;

        // The height setter stores the typed value as is and does not rebuild, since no other
        // field depends on it.
        Numero("Cocho da calha: altura, m", t.CochoAlturaM,
            v => _projeto = _projeto with { Tesoura = _projeto.Tesoura with { CochoAlturaM = v } },
            "quanto o fundo da calha fica abaixo do começo da telha", null, true);
        // Changing the side rebuilds the step through Adiar, like the width field does.
        Escolha("Cocho em que ponta", Enum.GetValues<LadoDoCocho>(), t.CochoLados,
            l => l switch { LadoDoCocho.Ambos => "Nas duas pontas", LadoDoCocho.Esquerda => "Só na esquerda", _ => "Só na direita" },
            l => { _projeto = _projeto with { Tesoura = _projeto.Tesoura with { CochoLados = l } }; Adiar(() => MostrarEtapa(EtapaDoCalculo.Tesoura)); },
            "", 220, null, true);
    }

    /// <summary>
    /// Os campos de painéis e terças, o que a etapa calculada apurou sobre eles e a malha que a
    /// tesoura tem agora: os nós do banzo de cima, os montantes, as diagonais e o maior espaçamento
    /// entre duas terças, medido na inclinação.
    /// </summary>
    private void MontarPaineisETercas()
    {
        // Results from the calculation step are used only when they exist and are not flagged as
        // out of date.
        Subtitulo("Painéis e terças");
        var t = _projeto.Tesoura;
        var calculado = _calculado is not null && !_desatualizado;
        Explicacao($"As terças ficam a no máximo {_projeto.EspacamentoDeTercasM:0.00} m uma da outra (o " +
                   $"espaçamento da etapa Geometria). Com os dois campos no automático, o cálculo experimenta " +
                   $"a terça a cada 1, 2 e 3 nós — com os painéis que esse espaçamento pede — e fica com a " +
                   $"tesoura mais leve que passa.");
        // 0 means automatic and 1 means every node. Values 2 to 6 are labelled "every n nodes" by
        // the default branch of the switch.
        var modosDaTesoura = new List<int> { 0, 1, 2, 3, 4, 5, 6 };
        Escolha("Terça a cada quantos nós", modosDaTesoura, t.TercasACadaNos,
            n => n switch { 1 => "Em todo nó", 0 => "Automático (o cálculo escolhe 1, 2 ou 3)", _ => $"A cada {n} nós" },
            n => { _projeto = _projeto with { Tesoura = _projeto.Tesoura with { TercasACadaNos = n } }; Adiar(() => MostrarEtapa(EtapaDoCalculo.Tesoura)); },
            "1 = terça em todo nó do banzo de cima; 2 = nó sim, nó não (um painel a mais entre duas terças). " +
            "A ponta e a cumeeira levam terça sempre. Para uma terça num nó específico, use a etapa Editar a " +
            "tesoura (clique no nó)", 300, null, true);

        Numero("Painéis por água (0 = automático)", t.PaineisPorAgua,
            v =>
            {
                // The typed value is rounded and then clamped to 0..60. For example, 7.6 becomes
                // 8, 75 becomes 60 and -2 becomes 0.
                _projeto = _projeto with { Tesoura = _projeto.Tesoura with { PaineisPorAgua = Math.Clamp((int)Math.Round(v), 0, 60) } };
                Adiar(() => MostrarEtapa(EtapaDoCalculo.Tesoura));
            },
            "no automático, os painéis que o espaçamento das terças pede vezes a terça a cada quantos nós. " +
            "Digitando um número, os nós se distribuem por igual — e, se a terça ficar mais longe que o " +
            "espaçamento, a tela avisa", null, true);

        if (calculado)
        {
            // Each choice reported by the calculation becomes a non-blocking line prefixed
            // "Calculado —". Entries starting with "Encaixe" are skipped, using an ordinal,
            // culture-independent comparison.
            foreach (var escolha in _calculado!.EscolhasDaTesoura.Where(e => !e.StartsWith("Encaixe", StringComparison.Ordinal)))
            {
                Alerta("Calculado — " + escolha, false, null);
            }
        }

        // a malha de banzo de cima, e o espaçamento que ela dá entre uma terça e a seguinte
        var g = calculado && _projeto.TesouraPersonalizada is null
            ? _calculado!.Projeto.GeometriaDaTesoura
            : _projeto.GeometriaDaTesoura;
        // Purlin node indices are turned into nodes and sorted by X, so neighbouring list entries
        // are neighbouring purlins along the span.
        var nos = g.Tercas.Select(i => g.Nos[i]).OrderBy(n => n.X).ToList();
        // Both ends of every top-chord bar are collected, and Distinct counts shared nodes once.
        // For example, a chain of 4 bars gives 5 nodes.
        int nosNoBanzo = g.Barras.Where(b => b.Especie == EspecieDeBarra.BanzoSuperior)
            .SelectMany(b => new[] { b.A, b.B }).Distinct().Count();
        // DistanceTo is a straight line between nodes, which is why the gap is along the slope.
        // With fewer than two purlins the loop never runs and the value stays 0.
        double maiorEntreTercas = 0;
        for (int k = 1; k < nos.Count; k++)
        {
            maiorEntreTercas = Math.Max(maiorEntreTercas, nos[k].DistanceTo(nos[k - 1]));
        }
        Explicacao($"Agora: {nosNoBanzo} nós no banzo de cima, " +
                   $"{g.Barras.Count(b => b.Especie == EspecieDeBarra.Montante)} montantes, " +
                   $"{g.Barras.Count(b => b.Especie == EspecieDeBarra.Diagonal)} diagonais; " +
                   $"{nos.Count} terças, a até {maiorEntreTercas:0.##} m uma da outra (medido na inclinação).");

        // The note appears only when the hand-drawn truss exists and is not empty.
        if (_projeto.TesouraPersonalizada is { EhVazia: false })
        {
            Alerta("A tesoura desenhada à mão manda: estes números valem para a tesoura gerada. " +
                   "Para voltar a ela, descarte a desenhada na etapa Editar a tesoura.", false, null);
        }
    }

    /// <summary>Uma tesoura desse desenho, no vão deste galpão, para mostrar a forma no cartão.</summary>
    private TrussGeometry AmostraDaForma(FormaDaTesoura forma)
    {
        // The preview first tries the current pattern on this shape and falls back to
        // WarrenComMontantes if that pattern does not fit. If the parameters still report a
        // problem, it uses a fixed 15 m span at 20% slope, so every card has a drawing.
        var p = _projeto.ParametrosDaTesoura with { Forma = forma };
        if (!TrussParameters.PadraoServe(forma, p.Padrao, p.AguasEfetivas))
            p = p with { Padrao = PadraoDeDiagonais.WarrenComMontantes };
        if (p.Problema() is not null)
            p = new TrussParameters { Forma = forma, Padrao = PadraoDeDiagonais.WarrenComMontantes, VaoM = 15, InclinacaoPercentual = 20 };
        return TrussBuilder.Gerar(p);
    }

    private void EscolherForma(FormaDaTesoura forma)
    {
        // Pattern fitness is checked with the shape already replaced, because AguasEfetivas is
        // read from the parameters carrying the new shape. A pattern that does not fit becomes
        // Pratt for the lantern shape and WarrenComMontantes for any other shape.
        var t = _projeto.Tesoura with { Forma = forma };
        if (!TrussParameters.PadraoServe(forma, t.Padrao, (_projeto.ParametrosDaTesoura with { Forma = forma }).AguasEfetivas))
            t = t with { Padrao = forma == FormaDaTesoura.Lanternim ? PadraoDeDiagonais.Pratt : PadraoDeDiagonais.WarrenComMontantes };
        // Picking a card discards any hand-drawn truss and the open editor, so the generated truss
        // takes effect again.
        _projeto = _projeto with { Tesoura = t, TesouraPersonalizada = null };
        _editor = null;
        ProjetoMudou();
        MostrarEtapa(EtapaDoCalculo.Tesoura);
    }

    private void EscolherPadrao(PadraoDeDiagonais d)
    {
        // Any pattern passed in is stored. Patterns that do not fit are filtered only by their
        // card being disabled.
        _projeto = _projeto with { Tesoura = _projeto.Tesoura with { Padrao = d }, TesouraPersonalizada = null };
        _editor = null;
        ProjetoMudou();
        MostrarEtapa(EtapaDoCalculo.Tesoura);
    }

    /// <summary>Escolhe uma forma, como o usuário faz pelos cartões (para os testes).</summary>
    internal void EscolherFormaDeTeste(FormaDaTesoura f) => EscolherForma(f);

    /// <summary>Escolhe um desenho de diagonais, como o usuário faz (para os testes).</summary>
    internal void EscolherPadraoDeTeste(PadraoDeDiagonais d) => EscolherPadrao(d);

    /// <summary>
    /// Redraws whichever step is current, since the discard button is not tied to the truss step.
    /// </summary>
    private void DescartarTesouraEditada()
    {
        _projeto = _projeto with { TesouraPersonalizada = null };
        _editor = null;
        ProjetoMudou();
        MostrarEtapa(_etapa);
    }

    /// <summary>Um cartão com a amostra da forma (ou do padrão) e o nome.</summary>
    private System.Windows.Controls.Button Cartao(string nome, string dica, TrussGeometry? amostra,
        bool escolhido, bool habilitado, Action escolher)
    {
        // The stack is a fixed 150 wide. When there is no preview, an empty 62-high Border keeps
        // the names of disabled cards level with the others.
        var pilha = new System.Windows.Controls.StackPanel { Width = 150 };
        if (amostra is not null)
            pilha.Children.Add(new System.Windows.Controls.Image
            {
                Source = Miniatura(amostra, 150, 62),
                Width = 150, Height = 62, Stretch = System.Windows.Media.Stretch.Uniform
            });
        else
            pilha.Children.Add(new System.Windows.Controls.Border { Height = 62 });   // não serve a este vão
        pilha.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = nome,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            FontWeight = escolhido ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal
        });

        // The button's Tag holds the displayed name.
        var botao = new System.Windows.Controls.Button
        {
            Content = pilha,
            Padding = new System.Windows.Thickness(6),
            Margin = new System.Windows.Thickness(0, 0, 8, 8),
            ToolTip = dica,
            IsEnabled = habilitado,
            BorderThickness = new System.Windows.Thickness(escolhido ? 2.5 : 1),
            Tag = nome
        };
        // The chosen card gets a 2.5 border in the "Destaque" resource brush. The other cards keep
        // the default brush with a border of 1.
        if (escolhido) botao.BorderBrush = (System.Windows.Media.Brush)FindResource("Destaque");
        botao.Click += (_, _) => escolher();
        return botao;
    }

    /// <summary>Uma tesoura pequena, em planta, para mostrar a forma ou o padrão.</summary>
    private System.Windows.Media.Imaging.BitmapSource Miniatura(TrussGeometry g, int largura, int altura)
    {
        // The drawing is made at twice the requested size, so a 150×62 card gets a 300×124 bitmap
        // and 16 pixels of padding. The Image then shows it at 150×62 with uniform stretch.
        const int escala = 2;
        using var bmp = new SKBitmap(largura * escala, altura * escala, false);
        using (var c = new SKCanvas(bmp))
        {
            // The canvas sits in its own using block, so it is disposed before the bitmap is
            // converted.
            _renderer.DesenharTesoura(c, new SKRect(0, 0, largura * escala, altura * escala),
                g, 8 * escala, escala);
        }
        return bmp.ToWriteableBitmap();
    }
}
