using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.App;

public partial class MainWindow : Window
{
    /// <summary>O texto sem acentos, espaços, hífens e sublinhados, em minúsculas.</summary>
    private static string Normalizar(string s)
    {
        var saida = new System.Text.StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, and the marks are
        // dropped below. "Cinza-Claro" becomes "cinzaclaro".
        foreach (char ch in s.Trim().Normalize(System.Text.NormalizationForm.FormD))
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark &&
                ch != ' ' && ch != '-' && ch != '_')
                saida.Append(char.ToLowerInvariant(ch));
        }
        return saida.ToString();
    }

    /// <summary>O quadro de tolerância geométrica, no estilo norma: desenhado, não é uma tabela do Word.</summary>
    /// <remarks>
    /// Uma linha de células: o símbolo da característica, a tolerância e as referências. Cada célula tem o
    /// dobro da altura do texto de altura; a da tolerância alarga com o valor. Tudo na cor da camada.
    /// </remarks>
    internal static List<Entity> MontarQuadroDeTolerancia(Point2 canto, string simbolo, string valor,
        IReadOnlyList<string> referencias, double altura, Layer camada)
    {
        // Each cell is twice the text height. For a text height of 2.5, cells are 5 high and the
        // symbol cell is 5 × 5.
        double h = altura * 2;
        var celulas = new List<(string Texto, double Largura)>
        {
            // O símbolo sempre num quadrado.
            (simbolo, h),
            (valor, System.Math.Max(h, (valor.Length + 1) * altura * 0.7)),
        };
        celulas.AddRange(System.Linq.Enumerable.Select(referencias, r => (r, h)));

        var saida = new List<Entity>();
        double x = canto.X;
        double largura = System.Linq.Enumerable.Sum(celulas, c => c.Largura);
        // The top, bottom and left edges span the whole frame. Each cell then adds only its own
        // right edge in the loop.
        saida.Add(Linha(camada, new Point2(canto.X, canto.Y), new Point2(canto.X + largura, canto.Y)));
        saida.Add(Linha(camada, new Point2(canto.X, canto.Y + h), new Point2(canto.X + largura, canto.Y + h)));
        saida.Add(Linha(camada, new Point2(canto.X, canto.Y), new Point2(canto.X, canto.Y + h)));
        foreach (var (texto, larguraDaCelula) in celulas)
        {
            saida.Add(Linha(camada, new Point2(x + larguraDaCelula, canto.Y),
                new Point2(x + larguraDaCelula, canto.Y + h)));
            // Text is centred with the same 0.7 estimate. Text wider than its cell starts left of
            // the cell's edge.
            double larguraDoTexto = texto.Length * altura * 0.7;
            saida.Add(new TextEntity { Layer = camada, Color = camada.Color, Value = texto, Height = altura,
                Position = new Point2(x + (larguraDaCelula - larguraDoTexto) / 2,
                                       canto.Y + (h - altura) / 2) });
            x += larguraDaCelula;
        }
        return saida;
    }

    private static LineEntity Linha(Layer camada, Point2 a, Point2 b) =>
        new() { Layer = camada, Color = camada.Color, Start = a, End = b };

#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
    private void Degrade() =>
        ExecutarComandoInterativo("DEGRADE", async ctx =>
        {
            // Only the first selected object is used, and it must be a closed polyline.
            if ((await ctx.Selection()).FirstOrDefault() is not PolylineEntity contorno || !contorno.IsClosed)
                return "DEGRADE: escolha ANTES um contorno fechado (retângulo, circunferência ou polilinha fechada) — esse contorno é usado.";
            string texto1 = await ctx.PerguntarAsync("DEGRADE", "cor inicial", "verde");
            if (!System.Linq.Enumerable.Any(texto1, c => !char.IsWhiteSpace(c)) ||
                !LerCor(texto1, out ColorRgb c1))
                return "DEGRADE: cor inválida (use um nome, #RRGGBB ou r,g,b).";
            string texto2 = await ctx.PerguntarAsync("DEGRADE", "cor final (deixe em branco para transparente)", "preto");
            ColorRgb c2 = System.Linq.Enumerable.Any(texto2, c => !char.IsWhiteSpace(c)) && LerCor(texto2, out ColorRgb lida)
                ? lida : new ColorRgb(255, 255, 255);
            string ang = await ctx.PerguntarAsync("DEGRADE", "ângulo do degradê (em graus)", "0");
            string faixasTexto = await ctx.PerguntarAsync("DEGRADE", "quantas faixas", "1");
            // The angle is read with invariant culture, so the decimal separator is '.'.
            // Unreadable text gives 0 rad.
            double angulo = double.TryParse(ang, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double a) ? NordaVex.Core.MathUtil.DegToRad(a) : 0;
            // The band count is clamped to 2..80. A typed "1" gives 2, "200" gives 80, and
            // unreadable text gives 40.
            int faixas = int.TryParse(faixasTexto, out int fx) ? System.Math.Max(2, System.Math.Min(fx, 80)) : 40;
            var partes = MontarDegrade(contorno.Vertices.ConvertAll(v => v.Point), c1, c2, angulo, faixas,
                CamadaAtual());
            if (partes.Count == 0)
                return "DEGRADE: o contorno não tem área.";
            await ctx.Command(new AddEntitiesCommand(partes, "Degradê"));
            return $"DEGRADE: feito (2 hachuras, {partes.Count} faixas em cada).";
        });
#else
    private void Degrade() => ExecutarComandoInterativo("DEGRADE", ExecutarDegradeAsync);
#endif

    internal static bool LerCor(string texto, out ColorRgb cor)
    {
        // Null is treated as empty, and an empty key never matches a colour.
        string chave = Normalizar(texto ?? "");
        cor = default;
        if (chave.Length == 0)
            return false;
        var nomes = new Dictionary<string, ColorRgb>
        {
            ["vermelho"] = new(255, 0, 0),
            ["azul"] = new(0, 0, 255),
            ["verde"] = new(0, 160, 0),
            ["amarelo"] = new(255, 220, 0),
            ["cinza"] = new(128, 128, 128),
            ["branco"] = new(255, 255, 255),
            ["preto"] = new(0, 0, 0),
            ["laranja"] = new(255, 140, 0),
            ["ciano"] = new(0, 200, 220),
            ["magenta"] = new(220, 0, 200),
            ["marrom"] = new(140, 80, 30),
        };
        if (nomes.TryGetValue(chave, out cor))
            return true;
        // The key is already lowercased. The hex parse accepts lowercase digits, so "#FF8000"
        // reads as 255, 128, 0.
        if (chave.StartsWith('#') && chave.Length == 7 &&
            int.TryParse(chave.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int hex))
        {
            cor = new ColorRgb((byte)((hex >> 16) & 0xFF), (byte)((hex >> 8) & 0xFF), (byte)(hex & 0xFF));
            return true;
        }
        // This splits the raw text, not the normalized key, because normalizing strips the spaces
        // but keeps commas. Each part is trimmed.
        string[] partes = texto.Split(',', System.StringSplitOptions.TrimEntries);
        // Every part is checked to lie in 0..255, so byte.Parse below cannot overflow.
        if (partes.Length == 3 && System.Linq.Enumerable.All(partes,
            p => int.TryParse(p, out int v) && v is >= 0 and <= 255))
        {
            cor = new ColorRgb(byte.Parse(partes[0]), byte.Parse(partes[1]), byte.Parse(partes[2]));
            return true;
        }
        return false;
    }

    /// <summary>Faixas paralelas, com a cor de um extremo se misturando até o outro, dentro do contorno.</summary>
    internal static List<HatchEntity> MontarDegrade(IReadOnlyList<Point2> contorno, ColorRgb c1, ColorRgb c2,
        double anguloRad, int faixas, Layer camada)
    {
        double ux = System.Math.Cos(anguloRad), uy = System.Math.Sin(anguloRad);
        double dxc(Point2 p) => p.X * ux + p.Y * uy;
        // a and b are the smallest and largest projections of the vertices onto the gradient
        // direction (cos, sin). The gradient runs across that span.
        double a = System.Linq.Enumerable.Min(contorno, dxc), b = System.Linq.Enumerable.Max(contorno, dxc);
        var saida = new List<HatchEntity>();
        // A zero-width span means the outline has no extent along the direction. An empty list
        // tells the caller there is no area.
        if (b - a < 1e-9)
            return saida;
        // The projected extent is split into equal bands. For a = 0, b = 10 and 40 bands, each
        // band is 0.25 wide.
        double passo = (b - a) / faixas;
        for (int i = 0; i < faixas; i++)
        {
            double x0 = a + i * passo, x1 = x0 + passo;
            // Two half-plane cuts give one band: the first keeps points with projection >= x0 and
            // the second keeps those <= x1. The result is the part of the outline whose projection
            // lies in [x0, x1].
            var faixa = Cortar(Cortar(System.Linq.Enumerable.ToList(contorno), p => dxc(p) - x0, 1),
                p => x1 - dxc(p), 1);
            // Bands that clip to a sliver or to nothing (fewer than 3 points or no area) are
            // skipped, so the result can hold fewer hatches than faixas.
            if (faixa.Count < 3 || System.Math.Abs(NordaVex.App.Editing.AreaTool.AreaDoPoligono(faixa)) < 1e-12)
                continue;
            // t runs from 0 for the first band to 1 for the last, so the end bands get exactly c1
            // and c2. The faixas == 1 case avoids dividing by zero. With 5 bands, band 2 gets t =
            // 0.5, the midpoint colour.
            double t = faixas == 1 ? 0 : i / (double)(faixas - 1);
            var cor = new ColorRgb((byte)System.Math.Round(c1.R + (c2.R - c1.R) * t),
                (byte)System.Math.Round(c1.G + (c2.G - c1.G) * t), (byte)System.Math.Round(c1.B + (c2.B - c1.B) * t));
            var hachura = new HatchEntity { Layer = camada, IsSolid = true };
            hachura.Loops.Add(faixa);
            hachura.DefinirCor(cor);
            saida.Add(hachura);
        }
        return saida;
    }

    /// <summary>As partes do polígono de um dos lados da reta (sinal &gt;= 0), já fechadas de novo na reta.</summary>
    private static List<Point2> Cortar(System.Collections.Generic.List<Point2> poligono,
        System.Func<Point2, double> distancia, int lado)
    {
        var saida = new System.Collections.Generic.List<Point2>();
        for (int i = 0; i < poligono.Count; i++)
        {
            Point2 p0 = poligono[i], p1 = poligono[(i + 1) % poligono.Count];
            double d0 = distancia(p0), d1 = distancia(p1);
            // Vertices exactly on the line (distance 0) count as inside, so a vertex touching the
            // cut line is kept and not duplicated by an intersection.
            if (d0 >= 0)
                saida.Add(p0);
            if (d0 >= 0 != d1 >= 0)
            {
                // d0 and d1 have opposite signs here, so d0 - d1 is never zero and t falls in [0,
                // 1]. For d0 = 2 and d1 = -1, t = 2/3, which puts the crossing two thirds of the
                // way from p0 to p1.
                double t = d0 / (d0 - d1);
                saida.Add(new Point2(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t));
            }
        }
        return saida;
    }

    /// <summary>Uma reta (ou uma semirreta) de construção pelos dois pontos pedidos.</summary>
    private void LinhaInfinita() => IniciarRetaDeConstrucao(semirreta: false);

    private void SemiRetaDeConstrucao() => IniciarRetaDeConstrucao(semirreta: true);

    private void IniciarRetaDeConstrucao(bool semirreta) =>
        ExecutarComandoInterativo(semirreta ? "SEMIRETA" : "LINHAINFINITA", async ctx =>
        {
            // The active user coordinate system wins. Otherwise the first selected object that
            // yields an aligned system is used.
            SistemaDeCoordenadas? sistema = _sistemaDeCoordenadas ?? (await ctx.Selection())
                .Select(SistemaAlinhadoComObjeto).FirstOrDefault(s => s != null);
            Point2? um = await PerguntarPonto(ctx, "LINHAINFINITA", "primeiro ponto", sistema);
            if (um is not { } p1)
                return Cancelado("LINHAINFINITA");
            Point2? dois = await PerguntarPonto(ctx, "LINHAINFINITA", "segundo ponto", sistema, origem: p1);
            if (dois is not { } p2)
                return Cancelado("LINHAINFINITA");
            // Both points are given in that system and are converted before being stored as the
            // line's ends.
            Point2 a = sistema?.ParaMundo(p1) ?? p1, b = sistema?.ParaMundo(p2) ?? p2;
            await ctx.Command(new AddEntitiesCommand(
                [new XLineEntity { Layer = CamadaAtual(), Color = CamadaAtual().Color, IsRay = semirreta,
                    Origin = a, Direction = XLineEntity.Unitaria(new Point2(b.X - a.X, b.Y - a.Y)) }],
                semirreta ? "Semirreta" : "Linha infinita"));
            return semirreta ? "SEMIRETA: feita." : "LINHAINFINITA: feita.";
        });

    private void SistemaDeCoordenadasDoUsuario() =>
        ExecutarComandoInterativo("SCU", DefinirSistemaDeCoordenadasAsync);

    /// <summary>A reta do objeto já escolhido, com a origem no começo dele (o "monte a partir de um objeto").</summary>
    internal static SistemaDeCoordenadas? SistemaAlinhadoComObjeto(Entity e)
    {
        switch (e)
        {
            // A zero-length line has no direction, so it gives no system and falls through to
            // null.
            case LineEntity { Start: var a } reta when a.DistanceTo(reta.End) > 1e-12:
                return new SistemaDeCoordenadas(a, System.Math.Atan2(reta.End.Y - a.Y,
                    reta.End.X - a.X));
            case ArcEntity arco:
                return new SistemaDeCoordenadas(arco.Center, arco.StartAngle);
            case CircleEntity circunferencia:
                return new SistemaDeCoordenadas(circunferencia.Center, 0);
            case PolylineEntity { Vertices: { Count: >= 2 } v } when v[0].Point.DistanceTo(v[1].Point) > 1e-12:
                return new SistemaDeCoordenadas(v[0].Point, System.Math.Atan2(v[1].Point.Y - v[0].Point.Y,
                    v[1].Point.X - v[0].Point.X));
        }
        return null;
    }

    /// <summary>O desenho dentro da prancha: uma janela (ou várias) com a escala e o ponto de vista próprios.</summary>
    internal static List<(double X0, double Y0, double X1, double Y1)> RetangulosDeJanelas(
        string configuracao, double x0, double y0, double x1, double y1)
    {
        // The midpoints are the split lines for all the multi-window layouts.
        double meioX = (x0 + x1) / 2, meioY = (y0 + y1) / 2;
        // "3" gives a full-height left half and a right half split into two. An unknown
        // configuration gives no rectangles.
        return configuracao switch
        {
            "1" => [(x0, y0, x1, y1)],
            "2V" => [(x0, y0, meioX, y1), (meioX, y0, x1, y1)],
            "2H" => [(x0, y0, x1, meioY), (x0, meioY, x1, y1)],
            "3" => [(x0, y0, meioX, y1), (meioX, y0, x1, meioY), (meioX, meioY, x1, y1)],
            "4" => [(x0, y0, meioX, meioY), (meioX, y0, x1, meioY), (x0, meioY, meioX, y1), (meioX, meioY, x1, y1)],
            _ => [],
        };
    }

    private void Janelas()
    {
        if (_session?.Document.ActiveLayout == null)
        {
            Registrar("JANELAS só existe numa prancha. Escolha uma aba de prancha embaixo (ou crie uma com LAYOUT).");
            return;
        }
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
        ExecutarComandoInterativo("JANELAS", async ctx =>
        {
            string texto = await ctx.PerguntarAsync("JANELAS", "quantas janelas — 1, 2 (abertura/altura) ou 3", "4");
            // The long forms "2VERTICAL" and "2HORIZONTAL" map to the short codes. Anything else
            // becomes "", which is rejected below.
            string configuracao = texto.Trim().ToUpperInvariant() switch
            {
                "1" or "2V" or "2H" or "3" or "4" => texto.Trim().ToUpperInvariant(),
                "2VERTICAL" => "2V", "2HORIZONTAL" => "2H",
                _ => "",
            };
            if (configuracao == "")
                return "JANELAS: diga 1, 2V, 2H, 3 ou 4.";
            double fator = _session.View.ViewportSize.Width / (70 * MetrosPorUnidadeDoDesenho);
            double margem = 5 * Preferencias.DistanciaEntreVistas * MetrosPorUnidadeDoDesenho * fator;
            // Screen corners map to sheet coordinates as (screen - pan) / zoom. The rectangles
            // therefore cover what is visible now, shrunk by the margin.
            double x0 = (-_session.View.Pan.X) / _session.View.Zoom, y0 = (-_session.View.Pan.Y) / _session.View.Zoom;
            double x1 = (_session.View.ViewportSize.Width - _session.View.Pan.X) / _session.View.Zoom;
            double y1 = (_session.View.ViewportSize.Height - _session.View.Pan.Y) / _session.View.Zoom;
            var retangulos = RetangulosDeJanelas(configuracao, x0 + margem, y0 + margem, x1 - margem, y1 - margem);
            var entidades = new System.Collections.Generic.List<Entity>();
            foreach (var (ax0, ay0, ax1, ay1) in retangulos)
                entidades.Add(new PolylineEntity
                {
                    Layer = _session.Document.PlotLayer,
                    Vertices = [new PolylineVertex(ax0, ay0), new PolylineVertex(ax1, ay0),
                        new PolylineVertex(ax1, ay1), new PolylineVertex(ax0, ay1)],
                    IsClosed = true,
                    LineweightMm = Preferencias.LarguraDePlotagem,
                });
            await ctx.Command(new AddEntitiesCommand(entidades,
                retangulos.Count == 1 ? "Janela" : $"Janelas: {retangulos.Count}"));
            return retangulos.Count == 1
                ? "JANELAS: janela feita (pelo zoom de agora; clique nela e dê SPECIAL para desenhar por ela)."
                : $"JANELAS: {retangulos.Count} janelas feitas (a janela atual de cada uma é a primeira).";
        });
#else
        ExecutarComandoInterativo("JANELAS", ExecuteWindowsAsync);
#endif
    }

    /// <summary>A escala anotativa: acompanha o zoom do desenho, dá um texto que acompanha as janelas.</summary>
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
    private void EscalaAnotativa() =>
        ExecutarComandoInterativo("ESCALAANOTATIVA", async ctx =>
        {
            string denomTexto = await ctx.PerguntarAsync("ESCALAANOTATIVA", "escala (ex.: 1:50)", "1:50");
            if (!LerDenominador(denomTexto, out double denominador))
                return Inválido("ESCALAANOTATIVA", "escala", "diga um nº como 1:50 ou 100");
            string nomeBase = await ctx.PerguntarAsync("ESCALAANOTATIVA", "nome", $"Escala 1:{denominador:0.#}");
            // Um nome já usado anda para o lado, como cota e estilo.
            string nomeBaseSemEscala = $"Escala {NordaVex.Core.Model.LayoutViewport.EscalaEmTexto(1 / denominador)}";
            // An existing scale whose name equals the default formatted name is counted as
            // occupying nomeBase. A new scale with the same ratio then moves on to a numbered
            // name.
            HashSet<string> ocupados = new(System.Linq.Enumerable.Select(_session.Document.AnnotationScales, s =>
                string.Equals(s, nomeBaseSemEscala, System.StringComparison.CurrentCultureIgnoreCase) ? nomeBase : s));
            // Candidates are nomeBase, then "nomeBase (2)", "(3)", and so on. The sequence is
            // lazy, so only names up to the first free one are built.
            string nome = System.Linq.Enumerable.First(
                System.Linq.Enumerable.Prepend(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Range(2, int.MaxValue - 2), n => $"{nomeBase} ({n})"), nomeBase),
                candidato => !ocupados.Contains(candidato));
            // The paper factor is the reciprocal of the denominator, so 1:50 gives 0.02.
            double fatorPapel = 1 / denominador;
            await ctx.Command(new CommandGroup(
            [
                new AddAnnotationScaleCommand(nome, fatorPapel),
                new SetAnnotationScaleLabelCommand(
                    nome, $"1:{NordaVex.Core.Model.LayoutViewport.EscalaEmTexto(denominador)}"),
            ], $"Escala {nome}"));
            return $"ESCALAANOTATIVA: '{nome}' criada (para trocar de escala, aumentar o texto e recortar, dê AnoZoom).";
        });
#else
    private void EscalaAnotativa() => ExecutarComandoInterativo("ESCALAANOTATIVA", ExecutarEscalaNoDocumentoAsync);
#endif

    /// <summary>"1:50", "50" e "1/50" aceitam; a base nunca é 0 nem negativa.</summary>
    internal static bool LerDenominador(string texto, out double denominador)
    {
        // Commas become dots and only the text after the first ':' or '/' is parsed. "1:50" reads
        // as 50 and "1,5" as 1.5.
        string bruto = (texto ?? "").Trim().Replace(',', '.');
        int sep = bruto.IndexOfAny([':', '/']);
        if (sep >= 0)
            bruto = bruto.Substring(sep + 1);
        // Zero, negative values, infinity and NaN are all rejected, because NaN > 0 is false.
        return double.TryParse(bruto, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out denominador)
               && denominador > 0 && double.IsFinite(denominador);
    }

    /// <summary>Os vínculos da sessão atual (criados na primeira consulta).</summary>
    private VinculosDaSessao Vinculos
    {
        get
        {
            // Link sets are kept per session and created on first access, so switching documents
            // never mixes their fields.
            if (!_vinculos.TryGetValue(_session, out VinculosDaSessao? valor))
                _vinculos[_session] = valor = new VinculosDaSessao();
            return valor;
        }
    }

    /// <summary>Tira os campos de um objeto que saiu (apagado, trocado por EDIT), as cópias das matrizes associativas e os membros dos grupos.</summary>
    private void PodarVinculos()
    {
        HashSet<Entity> vivos = new(_session.Document.ModelEntities);
        VinculosDaSessao v = Vinculos;
        // A field is dropped when its text is gone, or when its target is gone. Fields without a
        // target (date, file name) stay as long as their text exists.
        v.Campos.RemoveAll(c => !vivos.Contains(c.Texto) || c.Alvo is not null && !vivos.Contains(c.Alvo));
        foreach (var matriz in v.Matrizes)
            matriz.Copias = matriz.Copias.Where(vivos.Contains).ToList();
        v.Matrizes.RemoveAll(m => !m.Fonte.Any(vivos.Contains));
        foreach (var grupo in v.Grupos)
            grupo.Membros.RemoveAll(e => !vivos.Contains(e));
        // A group left with fewer than two members no longer groups anything and is removed.
        v.Grupos.RemoveAll(g => g.Membros.Count < 2);
    }

    /// <summary>O valor de um campo agora (recalculado, entra na cópia atualizada do desenho).</summary>
    internal string ValorDoCampo(TipoDeCampo tipo, Entity? alvo)
    {
        double fator = MetrosPorUnidadeDoDesenho;
        switch (tipo)
        {
            case TipoDeCampo.Data:
                DateTime agora = DateTime.Now;
                return agora.ToString("dd/MM/yyyy", Pt);
            case TipoDeCampo.Arquivo:
                return !string.IsNullOrEmpty(_session?.Document.FilePath)
                    ? Path.GetFileName(_session.Document.FilePath)!
                    : "(sem nome)";
            case TipoDeCampo.Area:
                // Area is in drawing units squared, so the factor is applied twice. An area of
                // 10000 units² at 0.01 m per unit shows as "1,00 m²".
                return AreaDoObjeto(alvo) is { } area
                    ? (area * fator * fator).ToString("N2", Pt) + " m²"
                    : "?";
            default:
                return ComprimentoDoObjeto(alvo) is { } comprimento
                    ? (comprimento * fator).ToString("N2", Pt) + " m"
                    : "?";
        }
    }

    /// <summary>A área de uma circunferência, de uma polilinha reta fechada ou de uma hachura (em un² de trabalho).</summary>
    internal static double? AreaDoObjeto(Entity e)
    {
        switch (e)
        {
            case NordaVex.Core.Model.CircleEntity circunferencia:
                return System.Math.PI * circunferencia.Radius * circunferencia.Radius;
            // Only closed polylines with straight segments (bulge near zero) qualify, because the
            // polygon formula ignores arcs.
            case PolylineEntity { IsClosed: true } linha when linha.Vertices.All(v => System.Math.Abs(v.Bulge) < 1e-12):
                return System.Math.Abs(NordaVex.App.Editing.AreaTool.AreaDoPoligono(
                    linha.Vertices.Select(v => v.Point).ToList()));
            case HatchEntity { Loops.Count: > 0 } pintura:
                // O primeiro contorno é o de fora; os outros, os buracos (descontados).
                return System.Math.Abs(NordaVex.App.Editing.AreaTool.AreaDoPoligono(pintura.Loops[0])) -
                    pintura.Loops.Skip(1).Sum(l => System.Math.Abs(NordaVex.App.Editing.AreaTool.AreaDoPoligono(l)));
            default:
                return null;
        }
    }

    /// <summary>O comprimento de um objeto: linha, polilinha, arco ou circunferência (em unidades de trabalho).</summary>
    internal static double? ComprimentoDoObjeto(Entity e)
    {
        switch (e)
        {
            case LineEntity reta:
                return reta.Start.DistanceTo(reta.End);
            case NordaVex.Core.Model.CircleEntity circunferencia:
                return 2 * System.Math.PI * circunferencia.Radius;
            case ArcEntity arco:
                return ComprimentoDoArco(arco);
            case PolylineEntity linha when linha.Vertices.All(v => System.Math.Abs(v.Bulge) < 1e-12):
                // Segment lengths are summed, and closed polylines add the edge from the last
                // vertex back to the first.
                return System.Linq.Enumerable.Sum(Enumerable.Range(0, linha.Vertices.Count - 1), i =>
                        linha.Vertices[i].Point.DistanceTo(linha.Vertices[i + 1].Point)) +
                    (linha.IsClosed && linha.Vertices.Count > 1
                        ? linha.Vertices[^1].Point.DistanceTo(linha.Vertices[0].Point)
                        : 0);
            default:
                return null; // outros objetos, ou polilinha com curvas
        }
    }

    /// <summary>Um campo de texto ligado a um objeto (ou ao instante, se Alvo é null): a atualização é a CÓPIA viva, na mão de parte alguma.</summary>
#if NORDAVEX_REPEAT_COPIES // an older copy of this code, left out of the build: the working copy is called instead
    private void Campo() =>
        ExecutarComandoInterativo("CAMPO", async ctx =>
        {
            string texto1 = await ctx.PerguntarAsync("CAMPO", "tipo —COMPRIMENTO, AREA, DATA ou ARQUIVO", "COMPRIMENTO");
            TipoDeCampo tipo;
            switch (texto1.Trim().ToUpperInvariant())
            {
                case "COMPRIMENTO" or "LENGTH": tipo = TipoDeCampo.Comprimento; break;
                case "AREA": tipo = TipoDeCampo.Area; break;
                case "DATA" or "DATE": tipo = TipoDeCampo.Data; break;
                case "ARQUIVO" or "FILE": tipo = TipoDeCampo.Arquivo; break;
                default: return $"{texto1.Trim().ToUpperInvariant()}: isso é o tipo do campo — COMPRIMENTO, AREA, DATA ou ARQUIVO.";
            }
            Entity? alvo = null;
            if (tipo is TipoDeCampo.Comprimento or TipoDeCampo.Area)
            {
                // The first selected object that can be measured becomes the target. If none can
                // be measured, the user is asked to pick one from the model that can.
                if ((await ctx.Selection()).Select(e => tipo == TipoDeCampo.Area ? AreaDoObjeto(e) : (double?)ComprimentoDoObjeto(e))
                    .FirstOrDefault(t => t.HasValue) is not { } selecionado)
                {
                    ObjectIdPick escolhido = await ctx.ObterObjeto(
                        $"{(tipo == TipoDeCampo.Area ? "AREA" : "COMPRIMENTO")}: escolha o objeto",
                    e => _session.Document.ModelEntities.Contains(e) &&
                         (tipo == TipoDeCampo.Area ? AreaDoObjeto(e) : ComprimentoDoObjeto(e)) is not null);
                    if (!escolhido.Cancelled) alvo = escolhido.Entity;
                }
                else alvo = selecionado is { } _ ? ctx.Selection().Result.First(e => (tipo == TipoDeCampo.Area ? AreaDoObjeto(e) : ComprimentoDoObjeto(e)) != null) : null;
                if (alvo is null)
                    return "CAMPO: esse tipo precisa de um objeto (círculo/polilinha fechada para a área, ou uma linha/arco/polilinha para o comprimento).";
            }
            Point2? ponto = await PerguntarPonto(ctx, "CAMPO", "onde o texto vai ficar", _sistemaDeCoordenadas);
            if (ponto is not { } p)
                return Cancelado("CAMPO");
            string texto2 = await ctx.PerguntarAsync("CAMPO", "altura (m)", "1");
            // A missing, unreadable or non-positive height falls back to 1.
            double altura = double.TryParse(texto2, System.Globalization.CultureInfo.InvariantCulture, out double a) && a > 0
                ? a : 1;
            var campo = new TextEntity { Layer = CamadaAtual() };
            campo.DefinirCor(_corAtiva);
            campo.Position = p; campo.Height = altura; campo.Value = ValorDoCampo(tipo, alvo);
            await ctx.Command(new AddEntitiesCommand([campo], $"Campo (texto) — {tipo}"));
            // The link is recorded only after the text was added, and it points at that exact text
            // object.
            Vinculos.Campos.Add(new CampoDeTexto {Tipo = tipo, Texto = campo, Alvo = alvo});
            return $"CAMPO: {campo.Value} (cole num texto com {{, }} para o valor; ATUALIZARCAMPOS o mantém certo" +
                " mesmo apagando a origem; o vínculo não sobrevive a fechar e abrir o arquivo).";
        });
#else
    private void Campo() => ExecutarComandoInterativo("CAMPO", ExecutarCampoAsync);
#endif

    /// <summary>Recalcula os campos vinculados: os selecionados, ou todos se nada foi selecionado.</summary>
    private void AtualizarCampos()
    {
        // Links are pruned first, so deleted texts or targets are never recomputed or replaced.
        PodarVinculos();
        HashSet<Entity> selecionados = new(_session.Selection);
        // An empty selection means every field in the session.
        var afetados = Vinculos.Campos.Where(c => selecionados.Count == 0 || selecionados.Contains(c.Texto)).ToList();
        if (afetados.Count == 0)
        {
            Registrar("ATUALIZARCAMPOS: não há campos neste desenho (crie um com CAMPO; o vínculo não sobrevive a fechar e abrir o arquivo).");
            return;
        }
        // A versão nova é uma cópia do texto com o valor de agora (a troca vai no histórico).
        var velhos = new List<Entity>();
        var novos = new List<Entity>();
        var trocados = new List<(CampoDeTexto Campo, TextEntity Novo)>();
        foreach (var campo in afetados)
        {
            string valor = ValorDoCampo(campo.Tipo, campo.Alvo);
            // Fields whose value has not changed are skipped, so an update with nothing new adds
            // nothing to the history.
            if (valor == campo.Texto.Value)
                continue;
            var novo = (TextEntity)campo.Texto.CloneEntity();
            novo.Value = valor;
            velhos.Add(campo.Texto);
            novos.Add(novo);
            trocados.Add((campo, novo));
        }
        if (velhos.Count == 0)
        {
            Registrar($"ATUALIZARCAMPOS: {afetados.Count} campo(s), todos já estão certos.");
            return;
        }
        // All changed texts are replaced in one command, so a single undo restores them together.
        _session.Run(new ReplaceEntitiesCommand(velhos, novos, "Atualizar campos"));
        // Links are moved to the new copies after the replace. The next update then compares
        // against the text that is actually in the drawing.
        foreach (var (campo, novo) in trocados)
            campo.Texto = novo;
        Registrar($"ATUALIZARCAMPOS: {trocados.Count} de {afetados.Count} campo(s) atualizado(s).");
    }
}
