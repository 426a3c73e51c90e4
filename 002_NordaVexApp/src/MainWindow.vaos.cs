using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NordaVex.App.Dialogs;
using NordaVex.App.Documents;
using NordaVex.App.Editing.Prompts;
using NordaVex.App.Interop;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Quantities;
using SkiaSharp;

namespace NordaVex.App;

public partial class MainWindow
{
    // ============================================================
    // Pavimentos, desn&#237;vel e v&#227;os
    // ============================================================

    /// <summary>Onde vai ficar o elemento, descrito em português para o operador conferir.
    /// Laje e cobertura ficam no teto do pavimento, o forro fica sob a laje, a fundação abaixo do piso
    /// e o resto no piso. O desnível se soma à cota.</summary>
    private string OndeVaiFicar(ElementType tipo)
    {
        // With no model, the text still has a level to describe: a ground level at its default
        // height.
        var pavimento = Modelo?.PavimentoAtual ?? new Level { Nome = "Térreo" };
        var desnivel = DesnivelDe(tipo.Especie);

        // The height is the level's floor height, plus its ceiling height for slab, roof and
        // ceiling, plus the stored offset. For example, with floor at 3.00 m, ceiling height 2.80
        // m and an offset of -0.10, a slab goes to 5.70 m and a floor goes to 2.90 m.
        var (referencia, cota) = tipo.Especie switch
        {
            ElementKind.Laje or ElementKind.Cobertura
                => ("no teto", pavimento.CotaM + pavimento.PeDireitoM + desnivel),
            ElementKind.Forro
                => ("sob a laje", pavimento.CotaM + pavimento.PeDireitoM + desnivel),
            ElementKind.Fundacao
                => ("abaixo do piso", pavimento.CotaM + desnivel),
            _ => ("no piso", pavimento.CotaM + desnivel)
        };

        // Offsets within 1e-9 of zero count as none, so rounding noise does not add a suffix
        // reading "+0.00 m". A ceiling calls its offset "rebaixo"; every other kind calls it
        // "desnível".
        var sufixo = Math.Abs(desnivel) <= 1e-9
            ? ""
            : $", {(tipo.Especie == ElementKind.Forro ? "rebaixo" : "desnível")} {desnivel:+0.00;-0.00} m";
        return $"{referencia} do {pavimento.Nome}, cota {cota:0.00} m{sufixo}";
    }

    /// <summary>
    /// Pede o desnível da espécie (positivo sobe, negativo desce), ou o rebaixo do forro em relação
    /// à laje, sugerindo o valor atual, e o guarda para os próximos elementos dessa espécie.
    /// </summary>
    private async Task<bool> PerguntarDesnivel(
        CommandContext ctx, ElementKind especie = ElementKind.Laje)
    {
        var forro = especie == ElementKind.Forro;
        // Negative values are allowed, because the offset can go up or down. The current offset is
        // offered both as the suggestion and as the default text.
        var r = await ctx.GetDistanceAsync(new DistancePromptOptions(
            forro
                ? "Rebaixo do forro em relação à laje, em metros (negativo desce)"
                : "Desnível em relação ao pavimento, em metros (negativo desce)")
        {
            Sugestao = DesnivelDe(especie),
            Padrao = NumeroPt.Texto(DesnivelDe(especie)),
            SomentePositivo = false
        });
        // A cancelled prompt leaves the stored offset untouched, and false tells the caller to
        // stop.
        if (r.Status != PromptStatus.OK)
            return false;

        // The value is stored per kind, so it applies to every later element of this kind until it
        // is asked again.
        DefinirDesnivelDe(especie, r.Value);
        Registrar(forro
            ? $"Forros novos com rebaixo de {r.Value:0.00} m."
            : $"Lajes e pisos novos com desnível de {r.Value:0.00} m.");
        return true;
    }

    /// <summary>
    /// Onde um vão do tipo cairia na parede mais próxima do clique: no ponto clicado ou a uma folga
    /// fixa da ponta mais próxima, sem sair da parede. Sem parede, ou se o vão não cabe nela, não há vão.
    /// </summary>
    private ColocacaoDeVao? Colocar(Point2 clique, ElementType tipo, double? distanciaFixa)
    {
        if (ParedeMaisProxima(clique) is not { } parede)
            return null;

        // The type width is in metres, but the wall is measured in drawing units. For example,
        // 0.80 m at 0.01 m per unit gives 80 units.
        var larguraUnidade = tipo.LarguraM / MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        // A width of zero or less, or one longer than the wall, gives no placement at all; the
        // opening is never shortened to fit.
        if (larguraUnidade <= 0 || parede.Comprimento < larguraUnidade) return null;

        var direcao = parede.Direcao;
        // This projects the click onto the wall direction, giving a distance along the wall
        // measured from its start.
        var posicao =
            (clique.X - parede.Inicio.X) * direcao.X + (clique.Y - parede.Inicio.Y) * direcao.Y;
        if (distanciaFixa is { } f)
            // A folga conta da ponta da parede mais próxima do clique.
            posicao = posicao <= parede.Comprimento / 2
                ? f + larguraUnidade / 2
                : parede.Comprimento - f - larguraUnidade / 2;
        // The clamp keeps the whole opening on the wall. On a 500-unit wall with an 80-unit
        // opening, the centre stays between 40 and 460, so a clearance larger than the wall allows
        // ends up at an end.
        posicao = Math.Clamp(posicao, larguraUnidade / 2, parede.Comprimento - larguraUnidade / 2);

        // The last two values are the clear lengths from each edge of the opening to the start and
        // to the end of the wall. They are never negative because of the clamp.
        return new ColocacaoDeVao(
            parede, posicao, larguraUnidade,
            posicao - larguraUnidade / 2, parede.Comprimento - (posicao + larguraUnidade / 2));
    }

    /// <summary>
    /// Comando PORTA ou JANELA: coloca um vão na parede apontada.
    /// </summary>
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
    private void InserirVao(bool porta)
    {
        ExecutarComandoInterativo(porta ? "PORTA" : "JANELA", async ctx =>
        {
            var tipo = TipoDeVao(porta);
            // A fixed clearance is reset when the command starts, so each command starts centred
            // unless Folga is chosen.
            FolgaFixa = null;
            // Every option changes a setting and then asks again. Only a placed point, a cancel or
            // an error ends the command.
            while (true)
            {
                // The ENTER hint is shown only when some wall on the current level already has an
                // opening.
                var tem = Modelo?.Do(Modelo.PavimentoAtual).OfType<WallElement>()
                    .Any(ParedeTemVao) == true;
                var extra = tem ? " (ENTER centraliza no vão)" : "";

                var r = await ctx.GetPickOrKeywordAsync(new PromptPickOptions(
                    $"Posição do vão na parede [Largura/Virar/Pavimento/Girar/Núcleo(desmarca)/GirarVão(aba)/Folga] <{TipoDeVao(porta).Nome}>{extra}",
                    default!)
                {
                    Keywords = new[] { "Largura", "Virar", "Pavimento", "Girar", "Nucleo", "GirarVao", "Folga" },
                    AllowEnter = true
                });

                // ENTER re-centres on an existing opening and goes back to the same prompt; it
                // does not place anything.
                if (r.Status == Cancelado.ENTER)
                {
                    AdotarVaoCentral();
                    continue;
                }
                // This check comes after the prompt because the drawing can close while the prompt
                // is waiting.
                if (_aba == null) return "INSERIR VÃO: não há desenho aberto.";

                switch (r.Keyword)
                {
                    case "Largura":
                    {
                        var l = await ctx.GetDistanceAsync(new DistancePromptOptions(
                            (porta ? "Largura da porta" : "Largura da janela") + " em metros")
                        { Sugestao = TipoDeVao(porta).LarguraM });
                        if (l.Status != Cancelado.OK) continue;

                        // The type manager runs first, so the new width lands on whichever type
                        // the user left selected there.
                        EscolherTipo(ElementKind.Abertura, portaEmVezDeJanela: porta);
                        // &#201; do tipo que o operador escolheu no gerenciador.
                        tipo = TipoDeVao(porta);
                        tipo.LarguraM = l.Value;
                        // The edited type is written back into the model's type table under its
                        // id, so every opening of that type sees the new width.
                        Modelo!.Tipos[tipo.Id] = tipo;
                        continue;
                    }
                    case "Virar":
                        VaoAbreParaEsquerda = !VaoAbreParaEsquerda;
                        Registrar($"Próximos vãos abrem para a {(VaoAbreParaEsquerda ? "esquerda" : "direita")}.");
                        continue;
                    case "Pavimento":
                        GerenciarPavimentos();
                        continue;
                    case "Girar":
                        GirarPosicaoDoVao();
                        continue;
                    case "GirarVao":
                        GirarVaoDePapel(await EscolherVao(ctx, "O vão de que a posição deve ser a gêmea"));
                        continue;
                    case "Folga":
                    {
                        var f = await PerguntarFolgaDoVao(ctx, FolgaFixa);
                        if (f.cancelado) continue;
                        FolgaFixa = f.folga;
                        Registrar(FolgaFixa == null
                            ? "O vão volta a ser centralizado na parede."
                            : $"O vão fica com {FolgaFixa.Value.Metros():0.00} m de folga da ponta da parede.");
                        continue;
                    }
                    default:
                        break;
                }

                // Any other result that is not a keyword or a pick ends the command without
                // inserting.
                if (r.Status != Cancelado.OK) return null;

                while (true)
                {
                    var clique = await ctx.GetPointAsync(new PromptPointOptions(
                        $"{TipoDeVao(porta).Nome}: clique em onde o vão {(VaoDobradicaNoInicio ? "começa" : "termina")} "
                        + $"[Largura/Folga] — {NomeDaPosicaoDoVao()}")
                    {
                        Cursor = p => _aba.PreviewDeVao(p, TipoDeVao(porta)),
                        Keywords = new[] { "Largura", "Virar", "Pavimento", "Girar", "GirarVao", "Folga" }
                    });

                    switch (clique.Status)
                    {
                        case Applications.PointStatus.Keyword when clique.Keyword == "Largura":
                        {
                            var l = await ctx.GetDistanceAsync(new DistancePromptOptions(
                                $"{TipoDeVao(porta).Nome}: largura em metros",
                                NumeroPadrao: TipoDeVao(porta).LarguraM)
                            { Sugestao = TipoDeVao(porta).LarguraM });
                            // A cancelled width prompt only leaves the switch, and the point is
                            // asked for again.
                            if (l.Status != Cancelado.OK) break;

                            TipoDeVao(porta).LarguraM = l.Value;
                            Registrar($"Tipo {TipoDeVao(porta).Nome}: largura {l.Value:0.00} m.");
                            break;
                        }
                        case Applications.PointStatus.Keyword when clique.Keyword == "Virar":
                            VaoAbreParaEsquerda = !VaoAbreParaEsquerda;
                            Registrar($"Abre para a {(VaoAbreParaEsquerda ? "esquerda" : "direita")}.");
                            break;
                        case Applications.PointStatus.Keyword when clique.Keyword == "Pavimento":
                            GerenciarPavimentos();
                            break;
                        case Applications.PointStatus.Keyword when clique.Keyword == "Girar":
                            GirarPosicaoDoVao();
                            break;
                        case Applications.PointStatus.Keyword when clique.Keyword == "GirarVao":
                            GirarVaoDePapel(await EscolherVao(ctx, "O vão de que a posição deve ser a gêmea"));
                            break;
                        case Applications.PointStatus.Keyword when clique.Keyword == "Folga":
                        {
                            var f = await PerguntarFolgaDoVao(ctx, FolgaFixa);
                            if (!f.cancelado)
                            {
                                FolgaFixa = f.folga;
                                Registrar(FolgaFixa == null
                                    ? "O vão volta a ser centralizado na parede."
                                    : $"O vão fica com {FolgaFixa.Value.Metros():0.00} m de folga da ponta da parede.");
                            }
                            break;
                        }
                        case Applications.PointStatus.OK:
                            return InserirUmVao(clique.Point, tipo, porta);
                        default:
                            return null;
                    }
                }
            }
        });
    }
#else
    private void InserirVao(bool porta) =>
        ExecutarComandoInterativo(porta ? "PORTA" : "JANELA", new ComandoDeVao { janela = this, porta = porta }.ExecutarAsync);
#endif

    /// <summary>Passa o próximo vão para a posição seguinte de abertura e dobradiça, pela mesma
    /// regra que o elemento usa para girar.</summary>
    private void GirarPosicaoDoVao()
    {
        // This throwaway element exists only to apply the element's own rotation rule to the two
        // stored flags. It is never added to the model.
        var vao = new OpeningElement
        {
            Tipo = TipoDeVao(porta: true),
            AbreParaEsquerda = VaoAbreParaEsquerda,
            DobradicaNoInicio = VaoDobradicaNoInicio
        };
        vao.GirarPosicao();
        VaoAbreParaEsquerda = vao.AbreParaEsquerda;
        VaoDobradicaNoInicio = vao.DobradicaNoInicio;
    }

    /// <summary>A posição do próximo vão, em palavras, para o prompt.</summary>
    private string NomeDaPosicaoDoVao() =>
        $"dobradiça {(VaoDobradicaNoInicio ? "no início" : "no fim")} da parede, "
        + $"abre para a {(VaoAbreParaEsquerda ? "esquerda" : "direita")}";

    /// <summary>Pergunta a folga entre a ponta da parede e o vão; nunca fica negativa.</summary>
    private async Task<(bool cancelado, double? folga)> PerguntarFolgaDoVao(
        CommandContext ctx, double? atual)
    {
        var f = await ctx.GetDistanceAsync(new DistancePromptOptions(
            "Folga entre a ponta da parede e a borda do vão")
        { Sugestao = atual ?? 0 });
        // Cancelling returns (true, null). A negative answer becomes 0, so the clearance is never
        // negative. A null clearance means centred.
        return f.Status != PromptStatus.OK
            ? (true, default)
            : (false, Math.Max(0, f.Value));
    }

    /// <summary>
    /// Como ficará o vão, antes de ele existir: o contorno do vão na espessura da parede, o arco da
    /// porta e as cotas de apoio até as pontas da parede.
    /// </summary>
    private void PreviaDoVao(
        SKCanvas canvas, SKPaint traco, Point2 cursor, ElementType tipo, bool porta,
        double? distanciaFixa)
    {
        // A parede e a posição saem do mesmo cálculo que a inserção usa.
        if (Colocar(cursor, tipo, distanciaFixa) is not { } onde) return;
        var parede = onde.Parede;

        // Centralizado na parede quando se pediu e não há folga fixa; senão, onde o cálculo o pôs.
        var meio = _centralizarVao && distanciaFixa is null ? parede.Comprimento / 2 : onde.Posicao;
        var t0 = meio - onde.Largura / 2;
        var t1 = meio + onde.Largura / 2;

        // This is half the wall thickness in drawing units, so the outline spans both faces of the
        // wall.
        var meia = parede.Tipo.EspessuraM * UnidadesPorMetro / 2;
        var direcao = parede.Direcao;
        var normal = parede.NormalEsquerda;

        // A side of +1 means the left face along the wall normal, -1 the right face, and 0 would
        // be the axis.
        Point2 Na(double t, int lado) => new(
            parede.Inicio.X + direcao.X * t + normal.X * meia * lado,
            parede.Inicio.Y + direcao.Y * t + normal.Y * meia * lado);

        var contorno = new SKPathBuilder();
        Point2 p = Na(t0, +1);
        contorno.MoveTo((float)p.X, (float)p.Y);
        p = Na(t1, +1);
        contorno.LineTo((float)p.X, (float)p.Y);
        p = Na(t1, -1);
        contorno.LineTo((float)p.X, (float)p.Y);
        p = Na(t0, -1);
        contorno.LineTo((float)p.X, (float)p.Y);
        contorno.Close();
        using (var path = contorno.Detach())
            canvas.DrawPath(path, traco);

        // Na porta, a folha aberta sai da dobradiça perpendicular à parede, com o arco de 90° da abertura.
        if (porta)
        {
            // The door opens towards the left face or the right face; the hinge sits on that face,
            // at the start or at the end of the opening.
            var lado = VaoAbreParaEsquerda ? 1 : -1;
            var dobradica = Na(VaoDobradicaNoInicio ? t0 : t1, lado);
            // The open leaf is as long as the opening and stands perpendicular to the wall.
            var fim = new Point2(
                dobradica.X + normal.X * onde.Largura * lado,
                dobradica.Y + normal.Y * onde.Largura * lado);
            canvas.DrawLine((float)dobradica.X, (float)dobradica.Y, (float)fim.X, (float)fim.Y, traco);

            var caixa = new SKRect(
                (float)(dobradica.X - onde.Largura), (float)(dobradica.Y - onde.Largura),
                (float)(dobradica.X + onde.Largura), (float)(dobradica.Y + onde.Largura));
            // Skia arcs take their start angle in degrees, measured from the centre of the box,
            // which here is the hinge, to the tip of the leaf.
            var angIni = (float)(Math.Atan2(fim.Y - dobradica.Y, fim.X - dobradica.X) * 180 / Math.PI);
            // O sentido do arco segue o lado para que se abre e onde fica a dobradiça.
            var graus = VaoDobradicaNoInicio == VaoAbreParaEsquerda ? 90 : -90;
            var arco = new SKPathBuilder();
            arco.AddArc(caixa, angIni, graus);
            using (var path = arco.Detach())
                canvas.DrawPath(path, traco);
        }

        // A cota de apoio de cada lado: folga entre a borda do vão e a ponta da parede.
        var afastamento = meia * 3;
        // The dimensions cover 0 to t0 and t1 to the wall length. An opening touching an end gives
        // a zero span, which is skipped.
        CotaDeApoio(canvas, traco, parede, 0, t0, afastamento, t0);
        CotaDeApoio(canvas, traco, parede, t1, parede.Comprimento, afastamento, parede.Comprimento - t1);
    }

    /// <summary>Uma cota de apoio: a linha com dois tra&#231;os de ponta e a medida em cima. S&#243; se
    /// ela tiver comprimento &#8212; v&#227;o encostado na ponta da parede n&#227;o tem cota a dar.</summary>
    private void CotaDeApoio(
        SKCanvas canvas, SKPaint traco, WallElement parede,
        double t0, double t1, double afastamento, double medida)
    {
        // A span shorter than 1e-9 draws nothing, not even the end ticks.
        if (t1 - t0 < 1e-9) return;

        var direcao = parede.Direcao;
        var normal = parede.NormalEsquerda;
        Point2 No(double t) => new(
            parede.Inicio.X + direcao.X * t + normal.X * afastamento,
            parede.Inicio.Y + direcao.Y * t + normal.Y * afastamento);

        var p0 = No(t0);
        var p1 = No(t1);
        canvas.DrawLine((float)p0.X, (float)p0.Y, (float)p1.X, (float)p1.Y, traco);
        // Each end tick spans a quarter of the offset on each side of the line, which is half the
        // offset in total.
        foreach (var p in new[] { p0, p1 })
            canvas.DrawLine(
                (float)(p.X - normal.X * afastamento * 0.25), (float)(p.Y - normal.Y * afastamento * 0.25),
                (float)(p.X + normal.X * afastamento * 0.25), (float)(p.Y + normal.Y * afastamento * 0.25),
                traco);

        // The text height is 0.9 of the offset, so the label scales with the wall thickness, and
        // it is turned to the wall's direction.
        TextoNoMundo(canvas, traco.Color, p0.MidPoint(p1), Math.Atan2(direcao.Y, direcao.X),
            afastamento * 0.9, MeasurementUnits.Formatar(medida));
    }

    /// <summary>Texto em coordenadas do mundo, no &#226;ngulo do que est&#225; ao lado dele — a
    /// cota tem que se ler na dire&#231;&#227;o da parede, que em paredes diagonais n&#227;o
    /// &#233; horizontal nem vertical.</summary>
    private static void TextoNoMundo(
        SKCanvas canvas, SKColor cor, Point2 onde, double angulo, double altura, string texto)
    {
        // The font size is 1.35 times the requested height; the initial size of 12 is overridden
        // here.
        using var fonte = new SKFont(SKTypeface.Default, 12) { Size = (float)(altura * 1.35) };
        using var paint = new SKPaint { Color = cor, IsAntialias = true };

        // Normaliza para a faixa de -90° a 90°, para o texto nunca ficar de cabeça para baixo.
        var angulo90 = Math.Atan2(Math.Sin(angulo), Math.Cos(angulo));
        if (angulo90 > Math.PI / 2 || angulo90 < -Math.PI / 2)
            angulo90 = Math.Atan2(Math.Sin(angulo90 + Math.PI), Math.Cos(angulo90 + Math.PI));

        var largura = fonte.MeasureText(texto);
        canvas.Save();
        canvas.Translate((float)onde.X, (float)onde.Y);
        canvas.RotateDegrees((float)(angulo90 * 180 / Math.PI));
        // This flips Y back so glyphs drawn into the world coordinates are not mirrored.
        canvas.Scale(1, -1);
        // The text is centred on the point by its measured width and raised 0.3 of the height off
        // the line.
        canvas.DrawText(texto, -largura / 2, (float)(-altura * 0.3), SKTextAlign.Left, fonte, paint);
        canvas.Restore();
    }

    /// <summary>
    /// O tipo de porta ou janela a colocar: o corrente, se for da espécie pedida; senão o primeiro
    /// do desenho; senão o padrão de fábrica. Porta e janela se separam pela altura: acima de 1,90 m
    /// é porta.
    /// </summary>
    private ElementType TipoDeVao(bool porta)
    {
        // Exactly 1.90 m counts as a window, because only heights strictly above it are doors.
        if (_tipoAtual.TryGetValue(ElementKind.Esquadria, out var usado) && (usado.AlturaM > 1.9) == porta)
            return usado;

        return BibliotecaDeTipos.Todos(Modelo)
                   .FirstOrDefault(t => t.Especie == ElementKind.Esquadria && (t.AlturaM > 1.9) == porta)
               ?? ElementTypeCatalog.Padrao.First(t => t.Especie == ElementKind.Esquadria && (t.AlturaM > 1.9) == porta);
    }

    /// <summary>A parede mais pr&#243;xima do ponto, se ele estiver dentro dela ou perto o bastante.</summary>
    private WallElement? ParedeMaisProxima(Point2 ponto)
    {
        WallElement? melhor = null;
        var melhorDistancia = double.MaxValue;

        foreach (var p in Modelo.Do(Modelo.PavimentoAtual).OfType<WallElement>())
        {
            var d = GeometryUtils.DistanceToSegment(ponto, p.Inicio, p.Fim);
            if (d < melhorDistancia)
            {
                melhorDistancia = d;
                melhor = p;
            }
        }

        // To be picked, the point must lie within the wall's thickness or within three click
        // tolerances, whichever is larger. With no walls, the distance stays at MaxValue and
        // nothing is picked.
        var espessuraU = melhor is null
            ? 0
            : melhor.Tipo.EspessuraM / MeasurementUnits.MetrosPorUnidade(_ultimaUnidade);
        // Dentro da parede vale; fora dela, so conta se estiver a poucos cliques.
        return melhorDistancia <= Math.Max(espessuraU, _session.ToleranciaDeClique * 3) ? melhor : null;
    }

    // ============================================================
    // Pavimentos
    // ============================================================

    /// <summary>
    /// Troca o pavimento em edição, cria um novo ou edita o atual.
    /// O menu traz um item para cada pavimento que já existe: subir um andar é escolher o nome na lista.
    /// </summary>
    private void GerenciarPavimentos()
    {
        if (_aba == null) return;
        var modelo = _aba.Modelo;
        var atual = modelo.PavimentoAtual;

        var opcoes = modelo.Pavimentos
            .Select(p => $"{p.Nome}  (cota {p.CotaM:0.00} m, pé-direito {p.PeDireitoM:0.00} m)")
            .ToList();
        const string criar = "Criar um pavimento novo…";
        const string editar = "Editar o pavimento atual (nome, cota, pé-direito)…";
        opcoes.Add(criar);
        opcoes.Add(editar);

        // The options list starts with the levels in model order, so indexes into it match indexes
        // into Pavimentos. The current level is preselected.
        var escolha = PromptDialog.PerguntarEscolha(
            this, "Pavimentos", "Pavimento em que desenhar:", opcoes.ToArray(),
            opcoes[modelo.Pavimentos.IndexOf(atual)]);
        if (escolha == null) return;

        if (escolha == editar)
        {
            var nome = PromptDialog.PerguntarTexto(this, "Editar pavimento",
                "Nome do pavimento:", atual.Nome);
            if (string.IsNullOrWhiteSpace(nome)) return;
            var medidas = PromptDialog.PerguntarNumeros(this, "Editar pavimento",
                ("Cota do piso (m):", atual.CotaM, double.MinValue),
                ("Pé-direito (m):", atual.PeDireitoM, 1e-9));
            if (medidas == null) return;

            Registrar(EditarPavimentoAtual(nome, medidas[0], medidas[1]));
            return;
        }

        if (escolha == criar)
        {
            var nome = PromptDialog.PerguntarTexto(this, "Pavimento novo",
                "Nome do pavimento:", $"Pavimento {modelo.Pavimentos.Count + 1}");
            if (string.IsNullOrWhiteSpace(nome)) return;
            var medidas = PromptDialog.PerguntarNumeros(this, "Pavimento novo",
                ("Cota do piso (m):", atual.CotaM + atual.PeDireitoM + 0.30, double.MinValue),
                ("Pé-direito (m):", 2.8, 1e-9));
            if (medidas == null) return;

            var novoNome = nome.Trim();
            AlterarModelo("Pavimento " + novoNome,
                () => modelo.PavimentoAtual = modelo.GarantirPavimento(novoNome, medidas[0], medidas[1]));
        }
        else
        {
            // A level name was chosen, and its position in the options is its position in
            // Pavimentos.
            var escolhido = modelo.Pavimentos[opcoes.IndexOf(escolha)];
            // Choosing the level already current records no undo step.
            if (!ReferenceEquals(escolhido, modelo.PavimentoAtual))
                AlterarModelo("Pavimento " + escolhido.Nome,
                    () => modelo.PavimentoAtual = escolhido);
        }

        Registrar("Desenhando no pavimento " + modelo.PavimentoAtual.Nome + ".");
    }

    /// <summary>Edita o pavimento atual: nome, cota do piso e pé-direito.</summary>
    internal string EditarPavimentoAtual(string nome, double cotaM, double peDireitoM)
    {
        if (_aba == null) return "PAVIMENTO: não há desenho aberto.";
        var modelo = _aba.Modelo;
        var pavimento = modelo.PavimentoAtual;

        var novoNome = (nome ?? "").Trim();
        if (novoNome.Length == 0 || peDireitoM <= 0)
            return "PAVIMENTO: o nome não pode ficar vazio e o pé-direito tem de ser maior que zero.";
        // The new name may match only the level being edited; any other level with that name stops
        // the edit before anything changes.
        var existente = modelo.BuscarPavimento(novoNome);
        if (existente != null && existente.Id != pavimento.Id)
            return $"PAVIMENTO: já existe um pavimento chamado {existente.Nome}. Nada foi mudado.";

        var mudaNome = !string.Equals(pavimento.Nome, novoNome, StringComparison.Ordinal);
        // Heights are compared with a 1e-9 tolerance, so re-entering the same numbers counts as no
        // change.
        var mudaTudo = Math.Abs(pavimento.CotaM - cotaM) > 1e-9 || Math.Abs(pavimento.PeDireitoM - peDireitoM) > 1e-9;
        if (!mudaNome && !mudaTudo)
            return $"Pavimento {pavimento.Nome}: nada a mudar.";

        // The level is found again by id inside the change, so the edit applies to the model's own
        // instance when the change runs.
        var id = pavimento.Id;
        AlterarModelo("Editar pavimento " + novoNome, () =>
        {
            var lv = modelo.BuscarPavimento(id)!;
            if (mudaNome) modelo.RenomearPavimento(lv, novoNome);
            lv.CotaM = cotaM;
            lv.PeDireitoM = peDireitoM;
            // A cota é o que manda na ordem: uma cota nova pode pôr o pavimento em outro lugar da pilha.
            modelo.Pavimentos.Sort((a, b) => a.CotaM.CompareTo(b.CotaM));
        });
        // This is read after the change and the sort, so the message shows the values that were
        // stored.
        var mudado = modelo.PavimentoAtual;
        return $"Pavimento {mudado.Nome}: cota {mudado.CotaM:0.00} m, pé-direito {mudado.PeDireitoM:0.00} m.";
    }

    // ============================================================
    // Tipos corrente
    // ============================================================

    /// <summary>
    /// Troca o tipo corrente de uma espécie pelo gerenciador de tipos.
    /// </summary>
    private void EscolherTipo(ElementKind especie, bool? portaEmVezDeJanela = null)
    {
        var atual = portaEmVezDeJanela is { } porta ? TipoDeVao(porta) : TipoDe(especie);
        if (GerenciadorDeTipos.Abrir(this, especie, atual, Modelo, portaEmVezDeJanela) is not { } escolhido)
            return;

        AdotarTipo(especie, escolhido);
    }

    /// <summary>Torna o tipo dado o tipo corrente da espécie e atualiza a paleta e o que se desenha.</summary>
    private void AdotarTipo(ElementKind especie, ElementType escolhido)
    {
        // The choice is kept per kind. It is also put in the model's type table so elements that
        // reference it by id can find it.
        _tipoAtual[especie] = escolhido;
        if (Modelo != null)
            Modelo.Tipos[escolhido.Id] = escolhido;

        // The palette is marked stale and rebuilt now only if it is visible; otherwise it is
        // rebuilt when next shown.
        _componentesMontados = false;
        if (PaletaComponentes.Visibility == Visibility.Visible)
            MontarPaletaDeComponentes();

        AtualizarSuperficiesDoModelo();

        Registrar("Tipo corrente: " + escolhido.Nome
            + (escolhido.Camadas.Count > 0
                ? " (" + string.Join(" + ", escolhido.Camadas.Select(c => c.ComposicaoId)) + ")."
                : " — sem composição, então ele sai do orçamento sem preço."));
    }

    /// <summary>Pergunta a espécie e abre o gerenciador de tipos dela.</summary>
    private void EscolherTipoDeElemento()
    {
        string[] opcoes =
        {
            "Parede", "Pilar", "Viga", "Laje", "Porta", "Janela", "Piso", "Cobertura", "Forro",
            "Escada", "Rampa", "Fundação", "Tesoura", "Terça", "Estaca", "Mobiliário e louças",
            "Ponto de instalação", "Rede (eletroduto/gás)"
        };
        var escolha = PromptDialog.PerguntarEscolha(
            this, "Tipos de elemento", "De que elemento você quer ver, criar ou editar os tipos?", opcoes, opcoes[0]);

        // A cancelled or unknown choice matches no case and does nothing.
        switch (escolha)
        {
            case "Parede": EscolherTipo(ElementKind.Parede); break;
            case "Pilar": EscolherTipo(ElementKind.Pilar); break;
            case "Viga": EscolherTipo(ElementKind.Viga); break;
            case "Laje": EscolherTipo(ElementKind.Laje); break;
            case "Porta": EscolherTipo(ElementKind.Esquadria, portaEmVezDeJanela: true); break;
            case "Janela": EscolherTipo(ElementKind.Esquadria, portaEmVezDeJanela: false); break;
            case "Piso": EscolherTipo(ElementKind.Piso); break;
            case "Cobertura": EscolherTipo(ElementKind.Cobertura); break;
            case "Forro": EscolherTipo(ElementKind.Forro); break;
            case "Escada": EscolherTipo(ElementKind.Escada); break;
            case "Rampa": EscolherTipo(ElementKind.Rampa); break;
            case "Fundação": EscolherTipo(ElementKind.Fundacao); break;
            case "Tesoura": EscolherTipo(ElementKind.Tesoura); break;
            case "Terça": EscolherTipo(ElementKind.Terca); break;
            case "Estaca": EscolherTipo(ElementKind.Estaca); break;
            case "Mobiliário e louças": EscolherTipo(ElementKind.Mobiliario); break;
            case "Ponto de instalação": EscolherTipo(ElementKind.Ponto); break;
            case "Rede (eletroduto/gás)": EscolherTipo(ElementKind.Rede); break;
        }
    }

    /// <summary>
    /// Calcula e mostra o quantitativo do <b>modelo</b> usado neste desenho.
    /// </summary>
    private void MostrarQuantitativoDoModelo()
    {
        // With no open drawing or no model, nothing is shown.
        if (_aba == null || Modelo == null) return;

        if (Modelo.Vazio)
        {
            Dialogos.Avisar(this,
                "Este desenho não tem modelo.\n\n" +
                "Desenhe com PAREDE, PILAR, VIGA, LAJE, PORTA e JANELA e o " +
                "quantitativo sai daqui já com a composição de cada item.\n\n" +
                "Para levantar um desenho comum — inclusive os que vêm de fora — use o QUANTITATIVO (QT), que mede por camada.",
                "Quantitativo do modelo");
            return;
        }

        var itens = ModelTakeoff.Levantar(Modelo, _ultimaUnidade);
        // Prices come from the compositions folder; an empty library still lists quantities,
        // without a total.
        var biblioteca = ErpBridge.CarregarBiblioteca(_config.PastaDeComposicoes);

        var relatorio = new System.Text.StringBuilder();
        relatorio.AppendLine($"QUANTITATIVO DO MODELO — desenho em {MeasurementUnits.Sigla(_ultimaUnidade)}");
        relatorio.AppendLine(new string('=', 92));
        relatorio.AppendLine();
        var elementos = Modelo.Elementos.Count;
        var vaos = Modelo.Elementos.OfType<WallElement>().Sum(p => p.Vaos.Count);
        relatorio.AppendLine($"{Modelo.Pavimentos.Count} pavimento(s), {elementos} elemento(s), {vaos} vão(s).");
        relatorio.AppendLine();
        relatorio.AppendLine($"{"GRUPO",-24} {"COMPOSIÇÃO",-16} {"ITEM",-26} {"UN",-4} {"QTD",10}  {"CUSTO",12}");
        relatorio.AppendLine(new string('-', 92));

        // O custo de cada item é o da sua composição. Um item sem composição sai com um traço no custo.
        var linhas = biblioteca.Precificar(itens);

        double total = 0;
        string? grupoAnterior = null;
        var algumPorReferencia = false;

        foreach (var (item, composicao, custo) in linhas)
        {
            // The group name is printed only on the first line of a run of equal groups, so the
            // list must already be grouped.
            var grupo = item.Grupo == grupoAnterior ? "" : Encurtar(item.Grupo, 24);
            grupoAnterior = item.Grupo;

            total += custo;

            // O que se puxou da tabela de referência do NordaVex vai assinado como tal, para ninguém
            // tomar um preço de mercado do NordaVex por preço que conferiu.
            var marcaDeReferencia = composicao?.PrecoDeReferencia == true ? " (ref.)" : "";
            // One reference-priced line is enough to add the warning below the table.
            if (marcaDeReferencia.Length > 0) algumPorReferencia = true;

            relatorio.AppendLine(
                $"{grupo,-24} {Encurtar(item.ComposicaoId, 16),-16} {Encurtar(item.Descricao, 26),-26} {item.Sigla,-4} {MeasurementUnits.Formatar(item.Quantidade),10}  {(composicao == null ? "—" : MeasurementUnits.Formatar(custo) + marcaDeReferencia),12}");
        }

        relatorio.AppendLine(new string('-', 92));

        if (algumPorReferencia)
        {
            relatorio.AppendLine();
            relatorio.AppendLine("As linhas marcadas com (ref.) usam PREÇOS DE REFERÊNCIA de mercado escritos pelo NordaVex, que ninguém conferiu. Ponha os seus preços na planilha de preços (comando ESCRITORIO).");
        }

        if (biblioteca.Count == 0)
        {
            relatorio.AppendLine();
            relatorio.AppendLine(Licenca.Licenciamento.Atual.Interno
                ? "Sem a biblioteca de composições, as quantidades saem sem preço. Aponte a pasta com o comando SISTEMA (☰ → Arquivo → Sistema de gestão)."
                : "Sem preços, as quantidades saem sem custo. Para orçar com os seus preços: comando ESCRITORIO (☰ → Arquivo → Dados do escritório), \"Exportar planilha\", preencha a coluna de preço no Excel e \"Importar planilha\".");
        }
        else
        {
            relatorio.AppendLine($"{"TOTAL",-72} {MeasurementUnits.Formatar(total),12}");
            relatorio.AppendLine();
            relatorio.AppendLine("O custo é o direto das composições, sem BDI, encargos nem desconto.");
        }

        relatorio.AppendLine();
        relatorio.AppendLine("A unidade do desenho é a escolhida na impressão ("
            + MeasurementUnits.Sigla(_ultimaUnidade) + "). Se estiver errada, todo este quadro está.");

        // Com "Salvar / desenhar…" o quantitativo segue para as saídas oferecidas.
        if (!Dialogos.Relatorio(this, "Quantitativo do modelo", relatorio.ToString(),
                TomDoAviso.Informacao, true,
                "Salvar / desenhar…", "Fechar"))
            return;

        OferecerSaidasDoQuantitativo(itens);
    }

    /// <summary>
    /// The divisor has a floor of 1e-12, so a units-per-metre factor of zero cannot cause a
    /// division by zero.
    /// </summary>
    private double UnidadesPorMetro =>
        1 / Math.Max(MeasurementUnits.MetrosPorUnidade(_ultimaUnidade), 1e-12);
}
