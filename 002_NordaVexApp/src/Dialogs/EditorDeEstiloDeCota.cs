using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App.Dialogs;

/// <summary>
/// O editor dos estilos de cota do desenho — marca, tamanhos, número e linhas de chamada, em milímetros
/// de papel, com uma imagem de como fica ao lado.
/// </summary>
public static class EditorDeEstiloDeCota
{
    private static readonly CultureInfo Ptbr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>As marcas, com o desenho de cada uma ao lado do nome.</summary>
    private static readonly (ArrowStyle Estilo, string Nome, string Desenho)[] Marcas =
    {
        (ArrowStyle.Obliquo, "Traço oblíquo", "M 2,20 L 30,20 M 10,26 L 20,14"),
        (ArrowStyle.Fechada, "Seta cheia", "M 2,20 L 30,20 M 15,20 L 25,16 L 25,24 Z"),
        (ArrowStyle.Ponto, "Ponto", "M 2,20 L 30,20 M 15,20 A 3,3 0 1 1 14.9,20 Z"),
        (ArrowStyle.Nenhuma, "Nenhuma", "M 2,20 L 30,20 M 15,13 L 15,27"),
    };

    /// <param name="dono">A janela pai (modal por cima dela), ou null.</param>
    /// <param name="estilos">Os estilos do desenho — e o atual, que é o que abre escolhido.</param>
    /// <param name="unidadesPorMmDePapel">Quantas unidades de desenho cabem em um milímetro de papel.</param>
    /// <param name="sobreAEscala">A nota mostrada abaixo da pré-visualização.</param>
    /// <returns>A resposta, ou null se foi cancelado.</returns>
    public static Resultado? Editar(Window? dono, DimensionStyleTable estilos, double unidadesPorMmDePapel, string sobreAEscala)
    {
        Resultado? resposta = null;
        // The callback writes into resposta only from OK. Any other way of closing leaves it null,
        // which is how Editar reports a cancel.
        var janela = Montar(estilos, unidadesPorMmDePapel, sobreAEscala, r => resposta = r);
        // The owner is set only when it is already loaded. Otherwise the window opens centred on
        // the screen, as it was built.
        if (dono is { IsLoaded: true }) { janela.Owner = dono; janela.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        janela.ShowDialog();
        return resposta;
    }

    /// <summary>O valor em unidades do estilo, convertido para milímetros de papel.</summary>
    internal static double ParaPapel(double valorDoEstilo, DimensionStyle estilo, double unidadesPorMm)
        => valorDoEstilo * estilo.EscalaEfetiva / Math.Max(unidadesPorMm, 1e-12);

    /// <summary>O valor em milímetros de papel, convertido para unidades do estilo — o caminho inverso de <see cref="ParaPapel"/>.</summary>
    internal static double DoPapel(double milimetros, DimensionStyle estilo, double unidadesPorMm)
        => milimetros * unidadesPorMm / estilo.EscalaEfetiva;

    /// <summary>A janela montada, sem dono nem diálogo.</summary>
    internal static Window Montar(DimensionStyleTable estilos, double unidadesPorMm, string sobreAEscala, Action<Resultado?> responder)
    {
        // Cada estilo é editado em uma cópia — o original fica intacto até o OK, e Cancelar não muda nada.
        var copias = estilos.Todos.ToDictionary(e => e.Name, e => e.Copiar(e.Name), StringComparer.OrdinalIgnoreCase);
        var novos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var atual = estilos.Current;
        bool carregando = false;

        var janela = new Window
        {
            Title = "Estilo de cota",
            MinWidth = 780,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        var lista = new ListBox { Width = 190, Height = 330 };
        var duplicar = new Button { Content = "Duplicar", Margin = new Thickness(0, 8, 0, 0), ToolTip = "Cria um estilo novo a partir do escolhido — o caminho de fazer um estilo por escala" };

        var colunaEsq = new StackPanel { Width = 190 };
        colunaEsq.Children.Add(Cabecalho("Estilos do desenho"));
        colunaEsq.Children.Add(lista);
        colunaEsq.Children.Add(duplicar);
        var dica = new TextBlock { Text = "O estilo escolhido na lista é o que as cotas novas usam.", TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 8, 0, 0) };
        dica.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        colunaEsq.Children.Add(dica);

        // Os campos, na medida do papel — cada um com o valor do estilo do desenho, em milímetros.
        var campos = new Dictionary<string, TextBox>();
        var grade = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        int linha = 0;

        // Marca — nas pontas da linha de cota.
        var botoesDeMarca = new List<(ArrowStyle Estilo, RadioButton Botao)>();
        var linhaDasMarcas = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (estilo, nome, desenho) in Marcas)
        {
            var traco = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(desenho),
                Width = 32,
                Height = 40,
                StrokeThickness = estilo == ArrowStyle.Obliquo ? 2.4 : 1.4,
                Stretch = Stretch.None
            };
            traco.SetResourceReference(Shape.StrokeProperty, "TintaIcone");
            if (estilo is ArrowStyle.Fechada or ArrowStyle.Ponto)
                traco.SetResourceReference(Shape.FillProperty, "TintaIcone");
            var conteudo = new StackPanel { Width = 74 };
            conteudo.Children.Add(traco);
            conteudo.Children.Add(new TextBlock { Text = nome, FontSize = 11, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            var botao = new RadioButton { GroupName = "marcaDaCota", Content = conteudo, Margin = new Thickness(0, 0, 6, 0), ToolTip = nome };
            botoesDeMarca.Add((estilo, botao));
            linhaDasMarcas.Children.Add(botao);
        }
        Cabecalhar("Marca nas pontas");
        grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(linhaDasMarcas, linha++);
        Grid.SetColumnSpan(linhaDasMarcas, 3);
        grade.Children.Add(linhaDasMarcas);

        Campo("Tamanho da marca", Numero("seta"), "mm");
        Cabecalhar("Número");
        Campo("Altura do número", Numero("altura"), "mm", "A ABNT pede 2,5 mm no mínimo para cota corrente");
        Campo("Afastamento da linha de cota", Numero("folga"), "mm", "Distância entre o número e a linha de cota");
        Campo("Casas decimais", Numero("casas"), "", "2 para metros (3,25); 0 para centímetros (325)");
        Campo("Multiplicador da medida", Numero("fator"), "×", "1 escreve a medida como está. 100 escreve em centímetros um desenho feito em metros");

        // O sufixo — o que vem junto do número. Texto, não número: "<> cm"; <> é onde o número entra.
        var sufixo = new TextBox { Width = 70 };
        Campo("Texto junto (ex.: <> cm)", sufixo, "", "<> marca onde o número entra");

        Cabecalhar("Linhas de chamada");
        Campo("Recuo do objeto medido", Numero("recuo"), "mm", "O vão entre o objeto e o começo da linha de chamada, para ela não encostar no desenho");
        Campo("Passa da linha de cota", Numero("passa"), "mm", "Quanto a linha de chamada ultrapassa a linha de cota — é o \"traço\" que sai para fora");

        // A pré-visualização — a cota real desenhada com o estilo em edição.
        var previa = new System.Windows.Controls.Image { Width = 330, Height = 170, Stretch = Stretch.None };
        var caixaDaPrevia = new Border
        {
            Child = previa, Padding = new Thickness(4), CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb(26, 31, 46))
        };
        var nota = new TextBlock { Text = sobreAEscala, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Width = 330, Margin = new Thickness(0, 8, 0, 0) };
        nota.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
        var colunaDir = new StackPanel { Margin = new Thickness(20, 0, 0, 0) };
        colunaDir.Children.Add(Cabecalho("Como fica"));
        colunaDir.Children.Add(caixaDaPrevia);
        colunaDir.Children.Add(nota);

        var mostradoPorCaixa = new Dictionary<TextBox, string>();

        foreach (var caixa in campos.Values) caixa.TextChanged += (_, _) => Aplicar();
        sufixo.TextChanged += (_, _) => Aplicar();
        foreach (var (_, botao) in botoesDeMarca) botao.Checked += (_, _) => Aplicar();

        // Preenche a lista com os estilos, em ordem de nome, e escolhe o atual.
        void Montar()
        {
            // Clearing and refilling the list raises SelectionChanged. The flag stops that handler
            // from changing atual or reloading partway through the refill.
            carregando = true;
            lista.Items.Clear();
            foreach (var nomeDoEstilo in copias.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
                lista.Items.Add(nomeDoEstilo);
            // atual always names a key of copias, because it starts as the table's current style
            // and only ever takes names from the list or from a duplicate. First would throw
            // otherwise.
            lista.SelectedItem = copias.Keys.First(k => k.Equals(atual, StringComparison.OrdinalIgnoreCase));
            carregando = false;
        }

        // Os números do estilo, na medida do papel — um campo por valor, com a mesma cultura de sempre.
        TextBox Numero(string chave)
        {
            var caixa = new TextBox { Width = 70, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right };
            campos[chave] = caixa;
            return caixa;
        }

        // Os cabeçalhos de grupo dividem os campos — o que é da linha de cota, o que é do número e o da
        // chamada aparecem como blocos, não caixas seguidas.
        void Cabecalhar(string titulo)
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cab = Cabecalho(titulo);
            // Only the first header has no top gap, so the grid does not start with empty space.
            cab.Margin = new Thickness(0, linha == 0 ? 0 : 12, 0, 6);
            Grid.SetRow(cab, linha++);
            Grid.SetColumnSpan(cab, 3);
            grade.Children.Add(cab);
        }

        void Campo(string rotulo, UIElement controle, string sufixo = "", string? explicacao = null)
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var r = new TextBlock { Text = rotulo, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 3, 10, 3), ToolTip = explicacao };
            Grid.SetRow(r, linha);
            grade.Children.Add(r);
            if (controle is FrameworkElement fe) { fe.Margin = new Thickness(0, 3, 0, 3); fe.ToolTip = explicacao; }
            Grid.SetRow(controle, linha);
            Grid.SetColumn(controle, 1);
            grade.Children.Add(controle);
            var u = new TextBlock { Text = sufixo, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            u.SetResourceReference(TextBlock.ForegroundProperty, "TextoApagado");
            Grid.SetRow(u, linha);
            Grid.SetColumn(u, 2);
            grade.Children.Add(u);
            linha++;
        }

        // Abrir ou trocar estilo — preenche os campos todos a partir do estilo escolhido.
        void Carregar()
        {
            // The flag keeps the TextChanged and Checked handlers fired by these assignments from
            // running Aplicar while the fields are only half filled from the new style.
            carregando = true;
            var e = copias[atual];
            campos["seta"].Text = En(ParaPapel(e.ArrowSize, e, unidadesPorMm));
            campos["altura"].Text = En(ParaPapel(e.TextHeight, e, unidadesPorMm));
            campos["folga"].Text = En(ParaPapel(e.TextGap, e, unidadesPorMm));
            campos["recuo"].Text = En(ParaPapel(e.ExtensionLineOffset, e, unidadesPorMm));
            campos["passa"].Text = En(ParaPapel(e.ExtensionLineExtension, e, unidadesPorMm));
            campos["casas"].Text = e.DecimalPlaces.ToString(Ptbr);
            campos["fator"].Text = En(e.LinearScaleFactor, 4);
            sufixo.Text = e.PostFix ?? "";
            foreach (var (marca, botao) in botoesDeMarca) botao.IsChecked = marca == e.Arrow;
            // This snapshot of the displayed text is what Aplicar compares against. It has to be
            // taken after every box is filled and before carregando goes back to false.
            mostradoPorCaixa.Clear();
            foreach (var caixaValor in campos.Values) mostradoPorCaixa[caixaValor] = caixaValor.Text;
            carregando = false;
            previa.Source = DesenharPrevia(e, unidadesPorMm);
        }

        // Aplicar o que foi digitado no estilo em edição e redesenhar a pré-visualização.
        void Aplicar()
        {
            if (carregando) return;
            var e = copias[atual];
            // Só o campo que mudou desde que foi preenchido vai para o estilo — o número mostrado é
            // arredondado, e gravá-lo de volta trocaria o valor exato que o estilo guarda.
            void Gravar(string chave, double minimo, Action<double> gravar)
            {
                var caixa = campos[chave];
                // A box whose text still equals what Carregar put there is skipped, so opening and
                // closing without typing never rewrites a stored value with its rounded display,
                // and the Diferente check on OK then finds nothing changed.
                if (mostradoPorCaixa.TryGetValue(caixa, out var mostrado) && mostrado == caixa.Text) return;
                // Text that does not parse, or falls below the minimum, leaves the style as it was
                // rather than clearing it. Size and height need at least 1e-6 so they stay
                // positive; gap, offset and extension may be zero.
                if (LerNumero(caixa, out var valor) && valor >= minimo) gravar(DoPapel(valor, e, unidadesPorMm));
            }
            Gravar("seta", 1e-6, v => e.ArrowSize = v);
            Gravar("altura", 1e-6, v => e.TextHeight = v);
            Gravar("folga", 0, v => e.TextGap = v);
            Gravar("recuo", 0, v => e.ExtensionLineOffset = v);
            Gravar("passa", 0, v => e.ExtensionLineExtension = v);
            // Decimal places are a count, not a length, so they skip the paper conversion. The
            // typed value is rounded and capped at 8: "2,6" becomes 3 and "12" becomes 8.
            if (mostradoPorCaixa.GetValueOrDefault(campos["casas"]) != campos["casas"].Text
                && LerNumero(campos["casas"], out var casas) && casas >= 0)
                e.DecimalPlaces = (int)Math.Min(8, Math.Round(casas));
            // The multiplier is also stored as typed, without conversion, and must be above zero.
            // It is shown with up to four decimals, so that is the precision it keeps unless the
            // box is edited.
            if (mostradoPorCaixa.GetValueOrDefault(campos["fator"]) != campos["fator"].Text
                && LerNumero(campos["fator"], out var fator) && fator > 0)
                e.LinearScaleFactor = fator;
            // A suffix that is only blanks is stored as null. Diferente also treats null and empty
            // the same, so clearing the suffix does not count as a change when the stored one was
            // empty.
            e.PostFix = string.IsNullOrWhiteSpace(sufixo.Text) ? null : sufixo.Text;
            foreach (var (marca, botao) in botoesDeMarca)
                if (botao.IsChecked == true) e.Arrow = marca;
            previa.Source = DesenharPrevia(e, unidadesPorMm);
        }

        // Duplicar — uma cópia do estilo atual, com um nome livre, que passa a ser o atual.
        Button duplicadoBtn = duplicar;
        duplicadoBtn.Click += (_, _) =>
        {
            // The new name is built from the current style's name plus the first free number from
            // 2 upward, with case ignored. Copying "Padrão" gives "Padrão 2", or "Padrão 3" if
            // that name is taken.
            var novoNome = NomeLivre(copias[atual].Name, copias.Keys);
            copias[novoNome] = copias[atual].Copiar(novoNome);
            // Names in novos go back only in Novos and are left out of Editados. They have no
            // entry in the original table to compare against.
            novos.Add(novoNome);
            atual = novoNome;
            Montar();
            Carregar();
        };

        lista.SelectionChanged += (_, _) => { if (!carregando && lista.SelectedItem is string n) { atual = n; Carregar(); } };

        // Três colunas lado a lado: a lista, os campos e a pré-visualização.
        var miolo = new StackPanel { Orientation = Orientation.Horizontal };
        var coluna = new StackPanel { Margin = new Thickness(20, 0, 0, 0), Width = 230 };
        coluna.Children.Add(grade);
        miolo.Children.Add(colunaEsq);
        miolo.Children.Add(coluna);
        miolo.Children.Add(colunaDir);

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 84 };
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, MinWidth = 84, Margin = new Thickness(8, 0, 0, 0) };
        var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        botoes.Children.Add(ok);
        botoes.Children.Add(cancelar);

        var raiz = new DockPanel { Margin = new Thickness(20, 18, 20, 14) };
        DockPanel.SetDock(botoes, Dock.Bottom);
        raiz.Children.Add(botoes);
        raiz.Children.Add(miolo);
        janela.Content = raiz;

        // Aplicar runs first so the last typed value is in the copy even if no TextChanged was
        // processed after it. Only the copies that differ from the stored style come back as
        // edited.
        ok.Click += (_, _) => { Aplicar(); var resultado = new Resultado(atual, copias.Values.Where(c => !novos.Contains(c.Name) && Diferente(c, estilos.Get(c.Name))).ToList(), copias.Values.Where(c => novos.Contains(c.Name)).ToList()); responder(resultado); janela.Close(); };
        cancelar.Click += (_, _) => janela.Close();
        // Escape closes without calling responder, so it acts like Cancelar and the result stays
        // null.
        janela.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { janela.Close(); e.Handled = true; } };

        Montar();
        Carregar();
        return janela;
    }

    /// <summary>O que o editor devolveu — o estilo atual, os editados e os novos. Cancelar não devolve nada.</summary>
    public sealed record Resultado(string Atual, IReadOnlyList<DimensionStyle> Editados, IReadOnlyList<DimensionStyle> Novos);

    /// <summary>Desenha a cota real, com o estilo em edição, em uma imagem.</summary>
    private static ImageSource? DesenharPrevia(DimensionStyle estilo, double unidadesPorMm)
    {
        try
        {
            // Um traço de 70 mm de papel, cotado em três trechos.
            double um = unidadesPorMm;
            var camada = new Layer { Name = "0", Color = ColorRgb.Branco };
            var documento = new Document();
            documento.Layers.Add(camada);
            // Os pontos das cotas parciais, em milímetros de papel.
            var pontos = new[] { 0d, 30, 38, 70 };
            documento.ModelEntities.Add(new LineEntity { Layer = camada, Color = ColorRgb.Branco, Start = new Point2(0, 0), End = new Point2(70 * um, 0) });
            // O objeto medido embaixo — longe o bastante para o recuo aparecer entre ele e a cota.
            documento.ModelEntities.Add(new LineEntity { Layer = camada, Color = ColorRgb.Branco, Start = new Point2(0, -4 * um), End = new Point2(70 * um, -4 * um) });
            // Uma cota para cada trecho — mostra na hora se cabem casas decimais e onde o número cai.
            for (int i = 0; i + 1 < pontos.Length; i++)
            {
                var cota = new DimensionEntity
                {
                    Layer = camada,
                    Color = new ColorRgb(232, 232, 232),
                    First = new Point2(pontos[i] * um, 0),
                    Second = new Point2(pontos[i + 1] * um, 0),
                    LinePosition = new Point2(pontos[i] * um, 10 * um),
                    MeasurementAngle = 0
                };
                cota.AplicarEstilo(estilo);
                documento.ModelEntities.Add(cota);
            }

            var bounds = documento.CalculateBounds();
            // A drawing with no content has no size to scale, so no image is produced.
            if (!bounds.TemConteudo) return null;
            using var picture = DocumentRenderer.Record(documento, false, 0d, false, false);
            using var bitmap = new SkiaSharp.SKBitmap(330, 170, false);
            using (var canvas = new SkiaSharp.SKCanvas(bitmap))
            {
                canvas.Clear(new SkiaSharp.SKColor(26, 31, 46));
                // Fits the drawing into the 330×170 image with a 10% margin. The 1e-9 floor keeps
                // a zero width or height from dividing by zero.
                double escala = 0.9 * Math.Min(330 / Math.Max(bounds.Largura, 1e-9), 170 / Math.Max(bounds.Altura, 1e-9));
                var centro = bounds.Centro;
                canvas.Translate(165, 85);
                // The negative Y scale flips the drawing, whose Y axis points up, into the image,
                // whose Y axis points down. The translations put the drawing's centre at the
                // centre of the image, (165, 85).
                canvas.Scale((float)escala, (float)-escala);
                canvas.Translate((float)-centro.X, (float)-centro.Y);
                canvas.DrawPicture(picture);
            }
            using var dados = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            var imagem = new BitmapImage();
            imagem.BeginInit();
            imagem.StreamSource = new MemoryStream(dados.ToArray());
            // OnLoad reads the whole stream during EndInit, and Freeze makes the image shareable
            // and read-only.
            imagem.CacheOption = BitmapCacheOption.OnLoad;
            imagem.EndInit();
            imagem.Freeze();
            return imagem;
        }
        catch (Exception)
        {
            // A pré-visualização é um adorno do editor — se a cota ou o desenho falham, ela sai em
            // branco, e o usuário ainda escolhe pelos campos. Nunca deve derrubar a janela.
            return null;
        }
    }

    /// <summary>
    /// Um número digitado — em português ("1,25") ou pontuado ("1.25"). Falso se o que está digitado não
    /// é um número, o que não muda nada.
    /// </summary>
    private static bool LerNumero(TextBox caixa, out double valor)
    {
        var texto = caixa.Text.Trim();
        // The Brazilian culture is tried first, so "1,25" is read as 1.25. If that fails, the
        // invariant culture reads "1.25". Because of that order, "1.250" is read in pt-BR as one
        // thousand two hundred fifty.
        return double.TryParse(texto, NumberStyles.Float, Ptbr, out valor)
               || double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
    }

    private static string NomeLivre(string base_, IEnumerable<string> existentes)
    {
        var nomes = new HashSet<string>(existentes, StringComparer.OrdinalIgnoreCase);
        // The loop has no upper bound. It ends at the first number not already among the names,
        // which always exists for a finite set.
        for (int i = 2; ; i++)
        {
            var nome = $"{base_} {i}";
            if (!nomes.Contains(nome)) return nome;
        }
    }

    /// <summary>Se o estilo difere do que estava gravado — o que define se ele volta como alterado.</summary>
    internal static bool Diferente(DimensionStyle a, DimensionStyle b)
        => a.Arrow != b.Arrow
           || Math.Abs(a.TextHeight - b.TextHeight) > 1e-9
           || Math.Abs(a.ArrowSize - b.ArrowSize) > 1e-9
           || Math.Abs(a.TextGap - b.TextGap) > 1e-9
           || Math.Abs(a.ExtensionLineOffset - b.ExtensionLineOffset) > 1e-9
           || Math.Abs(a.ExtensionLineExtension - b.ExtensionLineExtension) > 1e-9
           || a.DecimalPlaces != b.DecimalPlaces
           || Math.Abs(a.LinearScaleFactor - b.LinearScaleFactor) > 1e-12
           || !string.Equals(a.PostFix ?? "", b.PostFix ?? "", StringComparison.Ordinal);

    /// <summary>Número com a cultura do programa — vírgula como separador decimal, nunca um ponto de milhar.</summary>
    internal static string En(double v, int casas = 2) => v.ToString("0." + new string('#', casas), Ptbr);

    private static TextBlock Cabecalho(string texto)
    {
        var cabecalho = new TextBlock
        {
            Text = texto.ToUpperInvariant(),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8)
        };
        cabecalho.SetResourceReference(TextBlock.FontFamilyProperty, "FonteDeTitulo");
        cabecalho.SetResourceReference(TextBlock.ForegroundProperty, "Destaque");
        return cabecalho;
    }
}
