/*
 * Adds interactive commands for annotations (sheet list, ordinate dimension, tolerance frame,
 * field text, annotation scale), curve blending, gradient fill and associative arrays. Each
 * handler asks the user through the CommandContext prompts one after another, returns null when a
 * prompt is cancelled and a status or error message otherwise. Built entities go through
 * _session.Estampar and then into _session.Run inside an AddEntitiesCommand or
 * ReplaceEntitiesCommand. Vinculos holds session-only links between field texts or array copies
 * and their sources, so ATUALIZARCAMPOS and EDITARMATRIZ can find them later. LerInteiro and
 * LerDouble share an ok flag that they only ever clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

/// <summary>Janela principal: um host fino que traduz eventos do WPF em comandos da sessão.</summary>
public partial class MainWindow : Window
{
    /// <summary>LISTADEPRANCHAS: desenha uma tabela com as pranchas (abas de layout) do desenho.</summary>
    private async Task<string?> ExecutarListaDePranchasAsync(CommandContext ctx)
    {
        // The layout count is checked before any prompt, so the user is not asked for a corner
        // when there is nothing to list.
        if (_session.Document.Layouts.Count == 0)
        {
            return "LISTADEPRANCHAS: este desenho não tem pranchas (abas de layout).";
        }

        PromptPointResult canto = await ctx.GetPointAsync(
            new PointPromptOptions("LISTADEPRANCHAS: canto superior esquerdo da tabela"));
        // Any status other than OK, such as a cancel, ends the command with null, meaning no
        // message is shown.
        if (canto.Status != PromptStatus.OK)
        {
            return null;
        }

        // The table is filled from the document's layouts using the last unit and the annotation
        // height. TableBuilder then places it at the picked corner on the active layer, and every
        // entity is stamped before it is added.
        TableSpec tabela = ListaDePranchas(_session.Document, _ultimaUnidade, AlturaDeAnotacao());
        Layer camada = _session.ActiveLayer;
        List<Entity> entidades = TableBuilder.Build(tabela, canto.Point, camada);
        _session.Run(new AddEntitiesCommand(entidades.Select(x => _session.Estampar(x)).ToList(), "Lista de pranchas", false));
        return $"Lista de pranchas: {tabela.Linhas.Count} prancha(s).";
    }

    /// <summary>MESCLAR: une as pontas de duas curvas abertas com uma curva de mistura que sai na
    /// direção de cada uma (tangente contínua nas duas pontas).</summary>
    private async Task<string?> ExecutarMesclarCurvasAssistidoAsync(CommandContext ctx)
    {
        // The picked point is kept together with the entity because it decides which end of the
        // curve gets joined.
        const string mensagem = "MESCLAR: clique na primeira curva, perto da ponta a unir";
        (Entity Entidade, Point2 Ponto)? primeira = await EscolherObjetoComPonto(
            ctx,
            mensagem,
            entidade => entidade is LineEntity or ArcEntity or PolylineEntity);
        if (primeira is null)
        {
            return null;
        }

        (Entity Entidade, Point2 Ponto)? segunda = await EscolherObjetoComPonto(
            ctx,
            "Clique na segunda curva, perto da ponta a unir",
            // A segunda curva não pode ser a primeira.
            entidade => !ReferenceEquals(entidade, primeira.Value.Entidade)
                        && entidade is LineEntity or ArcEntity or PolylineEntity);
        // The second filter also rejects the first entity by reference, so one curve cannot be
        // blended with itself.
        if (segunda is null)
        {
            return null;
        }

        (Point2 Fim, Point2 Direcao)? ponta1 = PontaDaCurva(primeira.Value.Entidade, primeira.Value.Ponto);
        (Point2 Fim, Point2 Direcao)? ponta2 = PontaDaCurva(segunda.Value.Entidade, segunda.Value.Ponto);
        // PontaDaCurva returns null when it cannot take an end and direction from the picked
        // curve, and one failure on either side rejects the whole command.
        if (ponta1 is null || ponta2 is null)
        {
            return "MESCLAR: só linhas, arcos e polilinhas abertas.";
        }

        List<Point2>? pontos = CurvaDeMistura(
            ponta1.Value.Fim, ponta1.Value.Direcao, ponta2.Value.Fim, ponta2.Value.Direcao, 32);
        // A null point list means the two ends coincide, so no blend curve is produced.
        if (pontos is null)
        {
            return "MESCLAR: as duas pontas coincidem — não há o que unir.";
        }

        // The blend is a new polyline that takes its layer and colour from the active layer, not
        // from either source curve.
        var junta = new PolylineEntity
        {
            Layer = _session.ActiveLayer,
            Color = _session.ActiveLayer.Color,
        };
        foreach (Point2 ponto in pontos)
        {
            junta.Vertices.Add(new PolylineVertex(ponto, 0));
        }

        _session.Run(new AddEntitiesCommand(new[] { _session.Estampar(junta) }, "Mesclar", false));
        // The segment count is one less than the point count; for example, 33 points give 32
        // segments.
        return $"Mesclar: curva de {pontos.Count - 1} trechos ligando as duas pontas, com tangente contínua nas duas.";
    }

    /// <summary>COTAORDENADA: cota a coordenada X ou Y de um ponto; a direção da chamada decide qual.</summary>
    private async Task<string?> ExecutarCotaOrdenadaAsync(CommandContext ctx)
    {
        PromptPointResult alvo = await ctx.GetPointAsync(
            new PointPromptOptions("COTAORDENADA: clique no ponto a cotar"));
        if (alvo.Status != PromptStatus.OK)
        {
            return null;
        }

        // BasePoint ties the second prompt to the target point, so the user sees the leader
        // direction relative to it.
        PromptPointResult direcao = await ctx.GetPointAsync(
            new PointPromptOptions("Onde sai a chamada (acima ou abaixo = X; ao lado = Y)"){ BasePoint = alvo.Point });
        if (direcao.Status != PromptStatus.OK)
        {
            return null;
        }

        // MontarCotaDeOrdenada chooses X or Y from the two points and reports the choice through
        // ehX. The message uses the same flag to pick the coordinate, so a target at (10, 20) with
        // ehX true reports 10.
        List<Entity> cota = MontarCotaDeOrdenada(alvo.Point, direcao.Point, AlturaDeAnotacao(), _session.ActiveLayer, out bool ehX);

        _session.Run(new AddEntitiesCommand(cota.Select(x => _session.Estampar(x)).ToList(), "Cota de ordenada", false));
        return "Cota de ordenada " + (ehX ? "X" : "Y") + ": "
            + MeasurementUnits.Formatar(ehX ? alvo.Point.X : alvo.Point.Y) + ".";
    }

    /// <summary>TOLERANCIA: desenha um quadro de tolerância geométrica (GD&amp;T) — símbolo, valor
    /// (com ⌀ para zona cilíndrica) e até três referências.</summary>
    private async Task<string?> ExecutarToleranciaAsync(CommandContext ctx)
    {
        PromptPointResult canto = await ctx.GetPointAsync(new PointPromptOptions("TOLERANCIA: onde fica o canto inferior esquerdo do quadro"));
        if (canto.Status != PromptStatus.OK)
        {
            return null;
        }

        // The list is built from the display names (Item2) and is shown both in the prompt and in
        // the error message.
        string lista = string.Join(", ", SimbolosDeTolerancia.Select(s => s.Item2));
        PromptStringResult simbolo = await ctx.GetStringAsync(new StringPromptOptions("Símbolo (" + lista + ")"));
        if (simbolo.Status != PromptStatus.OK)
        {
            return null;
        }

        (string Chave, string Nome, string? Simbolo) escolhido = SimbolosDeTolerancia.FirstOrDefault(
            s => string.Equals(Normalizar(s.Item2), Normalizar(simbolo.Text), StringComparison.Ordinal)
            || s.Item1 == Normalizar(simbolo.Text).ToUpperInvariant());
        // A reply matches when its normalized form equals a name, or when its uppercased
        // normalized form equals a key. With no match, FirstOrDefault returns the default tuple,
        // whose Simbolo is null, so the null check catches unknown replies.
        if (escolhido.Simbolo is null)
        {
            return $"TOLERANCIA: \"{simbolo.Text.Trim()}\" não é um símbolo conhecido ({lista}).";
        }

        PromptStringResult valor = await ctx.GetStringAsync(new StringPromptOptions("Tolerância (ex.: 0,05; com D na frente = zona cilíndrica ⌀)"));
        // An empty or blank tolerance reply is treated like a cancel and ends silently.
        if (valor.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(valor.Text))
        {
            return null;
        }

        string numerico = valor.Text.Trim();
        // A leading D (either case) or ⌀ marks a cylindrical zone, so "D0,05" and "⌀0,05" are both
        // cylindrical.
        bool cilindrica = numerico.StartsWith("D", StringComparison.OrdinalIgnoreCase) || numerico.StartsWith("⌀", StringComparison.Ordinal);
        if (cilindrica)
        {
            // TrimStart strips any run of these characters and spaces, so "D 0,05" becomes "0,05"
            // before parsing.
            numerico = numerico.TrimStart('D', 'd', '⌀', ' ');
        }

        // Commas become dots and the text is parsed with the invariant culture, so "0,05" and
        // "0.05" both give 0.05. Zero and negative values are rejected.
        if (!double.TryParse(numerico.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double valorTolerancia) || valorTolerancia <= 0)
        {
            return $"TOLERANCIA: \"{valor.Text.Trim()}\" não é um valor de tolerância (um número maior que zero).";
        }

        PromptStringResult referencias = await ctx.GetStringAsync(new StringPromptOptions("Referências (até três, separadas por vírgula; Enter = nenhuma)")
        {
            PermiteVazio = true,
        });
        // Empty replies are allowed here, so only Cancel aborts, and a null Text is read as no
        // references.
        if (referencias.Status == PromptStatus.Cancel)
        {
            return null;
        }

        // Blank pieces are dropped, the rest are trimmed and uppercased, and only the first three
        // are kept; for example, "a, ,b,c,d" gives A, B, C.
        List<string> letras = (referencias.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(3)
            .Select(d => d.ToUpperInvariant())
            .ToList();

        // The format keeps up to three decimals, so 0.12345 prints as 0.123, and the decimal
        // separator comes from Pt.
        string valorFormatado = (cilindrica ? "⌀" : "") + valorTolerancia.ToString("0.###", Pt);

        List<Entity> quadro = MontarQuadroDeTolerancia(canto.Point, escolhido.Simbolo, valorFormatado, letras, AlturaDeAnotacao(), _session.ActiveLayer);
        _session.Run(new AddEntitiesCommand(quadro.Select(x => _session.Estampar(x)).ToList(), "Tolerância", false));
        return $"Tolerância: {escolhido.Nome} {valorFormatado}{(letras.Count > 0 ? " | " + string.Join(" | ", letras) : "")}.";
    }

    /// <summary>DEGRADE: enche uma área fechada com faixas sólidas cuja cor vai de uma cor inicial a uma
    /// cor final, na direção de um ângulo.</summary>
    private async Task<string?> ExecutarDegradeAsync(CommandContext ctx)
    {
        PromptPointResult clique = await ctx.GetPointAsync(new PointPromptOptions("DEGRADE: clique dentro da área fechada"));
        if (clique.Status != PromptStatus.OK)
        {
            return null;
        }

        // Raio da busca do contorno em volta do clique.
        double raio = _session.ToleranciaDeClique * AlturaMaximaDoHistorico;
        // The search window is a square of side 2 × raio centred on the click. Only indexed
        // entities inside it on visible layers are handed to the tracer, which also gets raio.
        var janela = BoundingBox.Vazia;
        janela.Incluir(new Point2(clique.Point.X - raio, clique.Point.Y - raio));
        janela.Incluir(new Point2(clique.Point.X + raio, clique.Point.Y + raio));
        List<Point2>? contorno = BoundaryTracer.Trace(
            clique.Point,
            _session.Index.Query(janela).Where(e => e.Layer.IsVisible).ToList(),
            raio);
        // A null contour means the tracer found no closed area around the click.
        if (contorno is null)
        {
            return "DEGRADE: não achei uma área fechada em volta desse ponto.";
        }

        PromptStringResult respostaInicial = await ctx.GetStringAsync(new StringPromptOptions("Cor inicial (nome, #RRGGBB ou R,G,B)"));
        if (respostaInicial.Status != PromptStatus.OK)
        {
            return null;
        }

        PromptStringResult respostaFinal = await ctx.GetStringAsync(new StringPromptOptions("Cor final (nome, #RRGGBB ou R,G,B)"));
        if (respostaFinal.Status != PromptStatus.OK)
        {
            return null;
        }

        // Both colours are read only after both prompts are answered, and one unreadable colour
        // rejects the command.
        if (!LerCor(respostaInicial.Text, out ColorRgb corInicial) || !LerCor(respostaFinal.Text, out ColorRgb corFinal))
        {
            return "DEGRADE: não entendi a cor. Use um nome (vermelho, azul, verde, amarelo, cinza, branco, preto), #RRGGBB ou R,G,B.";
        }

        PromptStringResult angulo = await ctx.GetStringAsync(new StringPromptOptions("Ângulo do degradê em graus (0 = da esquerda para a direita; Enter = 0)")
        {
            PermiteVazio = true,
        });
        if (angulo.Status == PromptStatus.Cancel)
        {
            return null;
        }

        // An empty reply keeps 0 degrees. Anything else must parse with comma or dot as the
        // decimal separator, and the value is converted to radians below, so 90 becomes π/2.
        double graus = 0;
        if (!string.IsNullOrWhiteSpace(angulo.Text) && !double.TryParse(angulo.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out graus))
        {
            return $"DEGRADE: \"{angulo.Text.Trim()}\" não é um ângulo.";
        }

        List<HatchEntity> faixas = MontarDegrade(contorno, corInicial, corFinal, graus * Math.PI / 180, 24, _session.ActiveLayer);
        // An empty list means MontarDegrade produced no strips for this contour, and nothing is
        // added.
        if (faixas.Count == 0)
        {
            return "DEGRADE: a área é pequena demais para o degradê.";
        }

        _session.Run(new AddEntitiesCommand(faixas.Select(f => _session.Estampar(f)).ToList(), "Degradê"));
        return $"Degradê: {faixas.Count} faixa(s) sólida(s) de {corInicial.R},{corInicial.G},{corInicial.B} a {corFinal.R},{corFinal.G},{corFinal.B}.";
    }

    /// <summary>ESCALAANOTATIVA: troca a escala de anotação do desenho e, se pedido, reescala
    /// os textos já desenhados na mesma proporção.</summary>
    private async Task<string?> ExecutarEscalaNoDocumentoAsync(CommandContext ctx)
    {
        PromptStringResult escala = await ctx.GetStringAsync(new StringPromptOptions(
            $"ESCALAANOTATIVA: nova escala (atual 1:{DenominadorDaEscala:0.##}; ex.: 100 ou 1:100)"));
        if (escala.Status != PromptStatus.OK)
        {
            return null;
        }

        // The scale reply must be read by LerDenominador before anything changes, so a bad reply
        // leaves the drawing scale as it was.
        if (!LerDenominador(escala.Text, out double novo))
        {
            return $"ESCALAANOTATIVA: \"{escala.Text.Trim()}\" não é uma escala (ex.: 100 ou 1:100).";
        }

        PromptStringResult reescalar = await ctx.GetStringAsync(
            new StringPromptOptions("Reescalar também os textos já desenhados? S ou N (padrão N)") { PermiteVazio = true });
        if (reescalar.Status == PromptStatus.Cancel)
        {
            return null;
        }

        // The reply is uppercased, so s, sim, y and yes count as yes; an empty reply or anything
        // else means no.
        string resposta = reescalar.Text.Trim().ToUpperInvariant();
        bool reescalarTextos = resposta is "S" or "SIM" or "Y" or "YES";

        // The old denominator is read before AplicarEscalaDoDesenho changes it, so it can be used
        // for the ratio and the message. A difference under 1e-9 counts as the same scale and
        // changes nothing.
        double antiga = DenominadorDaEscala;
        if (Math.Abs(novo - antiga) < 1e-9)
        {
            return $"A escala de anotação já é 1:{novo:0.##}.";
        }

        AplicarEscalaDoDesenho(novo);

        int reescalados = 0;
        if (reescalarTextos)
        {
            // The factor is new over old: going from 1:50 to 1:100 gives 2, so every text height
            // doubles. Only model-space TextEntity objects are affected, each replaced by a clone
            // with just the height changed.
            double fator = novo / antiga;
            List<TextEntity> textos = _session.Document.ModelEntities.OfType<TextEntity>().ToList();
            var depois = new List<Entity>();
            foreach (TextEntity texto in textos)
            {
                var igual = (TextEntity)texto.CloneEntity();
                igual.Height = texto.Height * fator;
                depois.Add(igual);
            }

            // With no texts no command is run, but the message still reports 0 rescaled.
            if (textos.Count > 0)
            {
                _session.Run(new ReplaceEntitiesCommand(textos.Cast<Entity>().ToList(), depois, "Reescalar textos"));
            }

            reescalados = textos.Count;
        }

        return $"Escala de anotação: 1:{antiga:0.##} → 1:{novo:0.##}"
               + (reescalarTextos ? $"; {reescalados} texto(s) reescalado(s) por {novo / antiga:0.##}×." : ".");
    }

    /// <summary>CAMPO: um texto cujo valor vem do desenho (data, arquivo, área ou comprimento de um
    /// objeto). O vínculo vale só nesta sessão; o DWG guarda apenas o texto calculado.</summary>
    private async Task<string?> ExecutarCampoAsync(CommandContext ctx)
    {
        PromptStringResult tipo = await ctx.GetStringAsync(new StringPromptOptions("CAMPO: o que mostrar (Data, Arquivo, Área, Comprimento)")
        {
            Palavras = new KeywordCollection(new Keyword("Data", "D"), new Keyword("Arquivo", "AR"), new Keyword("Área", "A"), new Keyword("Comprimento", "C")),
        });
        // Any status other than Keyword ends the command: Cancel returns null, and any other reply
        // gets an error message that quotes the text.
        if (tipo.Status != PromptStatus.Keyword)
        {
            return tipo.Status == PromptStatus.Cancel
                ? null
                : $"CAMPO: \"{tipo.Text.Trim()}\" não é um campo (Data, Arquivo, Área ou Comprimento).";
        }

        // The default arm maps every other keyword to Comprimento, which is the only one of the
        // four keywords left.
        TipoDeCampo escolhido = tipo.Keyword switch
        {
            "Data" => TipoDeCampo.Data,
            "Arquivo" => TipoDeCampo.Arquivo,
            "Área" => TipoDeCampo.Area,
            _ => TipoDeCampo.Comprimento,
        };

        Entity? alvo = null;
        // Only area and length need a target object. Both share one filter of five entity types,
        // while the prompt text tells the user which shapes make sense.
        if (escolhido is TipoDeCampo.Area or TipoDeCampo.Comprimento)
        {
            alvo = await EscolherObjeto(
                ctx,
                escolhido == TipoDeCampo.Area
                    ? "Clique num círculo, polilinha fechada (só retas) ou hachura"
                    : "Clique numa linha, arco, círculo ou polilinha (só retas)",
                entidade => entidade is CircleEntity or HatchEntity or PolylineEntity or LineEntity or ArcEntity);
            if (alvo is null)
            {
                return null;
            }
        }

        PromptPointResult onde = await ctx.GetPointAsync(new PointPromptOptions("Onde fica o texto"));
        if (onde.Status != PromptStatus.OK)
        {
            return null;
        }

        Layer camada = _session.ActiveLayer;
        // The stamped instance is both added and stored in the link, so a later recalculation can
        // find the same text object in the drawing.
        TextEntity campo = _session.Estampar(new TextEntity
        {
            Layer = camada,
            Color = camada.Color,
            Value = ValorDoCampo(escolhido, alvo),
            Height = AlturaDeAnotacao(),
            Position = onde.Point,
            StyleName = _session.Document.TextStyles.Current,
        });

        _session.Run(new AddEntitiesCommand(new Entity[] { campo }, "Campo"));
        Vinculos.Campos.Add(new CampoDeTexto { Texto = campo, Tipo = escolhido, Alvo = alvo });
        return $"Campo {tipo.Keyword}: \"{campo.Value}\". ATUALIZARCAMPOS recalcula; o vínculo vale só nesta sessão (o DWG guarda o texto calculado).";
    }

    /// <summary>Lê um inteiro de 1 a 500 de uma resposta do prompt: vazio vira o valor atual; o que não
    /// lê marca a resposta como inválida e devolve o valor atual.</summary>
    private static int LerInteiro(string? texto, int padrao, ref bool ok)
    {
        // A blank reply returns the default without touching ok; for example, "" gives padrao and
        // "12" gives 12.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return padrao;
        }

        if (int.TryParse(texto.Trim(), out int valor) && valor is >= 1 and <= 500)
        {
            return valor;
        }

        // A reply that cannot be read, or that falls outside 1 to 500 such as "600", clears ok and
        // still returns the default. Because ok is never set back to true, callers can run several
        // reads against one flag.
        ok = false;
        return padrao;
    }

    /// <summary>
    /// Same pattern as LerInteiro but with no range check: blank returns the default, and text that
    /// LerNumero cannot read clears ok.
    /// </summary>
    private static double LerDouble(string? texto, double padrao, ref bool ok)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return padrao;
        }

        if (LerNumero(texto, out double valor))
        {
            return valor;
        }

        ok = false;
        return padrao;
    }

    /// <summary>MATRIZASSOCIATIVA: copia a seleção em linhas e colunas e guarda o vínculo para que
    /// EDITARMATRIZ possa refazer a matriz nesta sessão.</summary>
    private async Task<string?> ExecutarMatrizAssociativaAsync(CommandContext ctx)
    {
        PromptSelectionResult escolha = await ctx.GetSelectionAsync(new SelectionPromptOptions("MATRIZASSOCIATIVA: selecione os objetos"));
        // An empty selection is treated like a cancel.
        if (escolha.Status != PromptStatus.OK || escolha.Entities.Count == 0)
        {
            return null;
        }

        // The selection is copied into its own list, which becomes the array's source. The
        // suggested defaults are 2 rows, 3 columns and 1.5 times the largest width and height; for
        // example, a widest object of 10 suggests a column spacing of 15.
        List<Entity> fonte = escolha.Entities.ToList();
        (int Linhas, int Colunas, double DeltaX, double DeltaY)? propor = await PerguntarMatriz(
            ctx,
            2,
            3,
            MaiorLargura(fonte) * 1.5,
            MaiorAltura(fonte) * 1.5);
        if (propor is null)
        {
            return null;
        }

        // A product below 2 means no copy at all, so the command stops before touching the
        // drawing.
        if (propor.Value.Linhas * propor.Value.Colunas < 2)
        {
            return "MATRIZASSOCIATIVA: com 1 × 1 não há o que repetir.";
        }

        List<Entity> copias = CopiasDaMatriz(
            fonte, propor.Value.Linhas, propor.Value.Colunas, propor.Value.DeltaX, propor.Value.DeltaY);
        // Only the copies are added, and the selected originals stay where they are as the source.
        _session.Run(new AddEntitiesCommand(copias, "Matriz associativa"));

        // The link stores the same list instances that were just added, so EDITARMATRIZ can match
        // picked entities against them and replace them.
        Vinculos.Matrizes.Add(new MatrizAssociativa
        {
            Fonte = fonte,
            Copias = copias,
            Linhas = propor.Value.Linhas,
            Colunas = propor.Value.Colunas,
            Dx = propor.Value.DeltaX,
            Dy = propor.Value.DeltaY,
        });
        return $"Matriz {propor.Value.Linhas} × {propor.Value.Colunas}: {copias.Count} cópia(s). EDITARMATRIZ muda quantas e a distância; o vínculo vale só nesta sessão.";
    }

    /// <summary>EDITARMATRIZ: muda quantas linhas e colunas e a distância de uma matriz associativa
    /// e refaz as cópias.</summary>
    private async Task<string?> ExecutarEditarMatrizAsync(CommandContext ctx)
    {
        // PodarVinculos runs first, so both the empty check and the pick filter work on the pruned
        // link list.
        PodarVinculos();
        if (Vinculos.Matrizes.Count == 0)
        {
            return "EDITARMATRIZ: não há matriz associativa neste desenho (crie com MATRIZASSOCIATIVA; o vínculo não sobrevive a fechar e abrir o arquivo).";
        }

        // The pick filter accepts only entities that belong to a stored array, either as source or
        // as copy.
        Entity? alvo = await EscolherObjeto(
            ctx,
            "EDITARMATRIZ: clique num objeto da matriz",
            entidade => Vinculos.Matrizes.Any(x => x.Fonte.Contains(entidade) || x.Copias.Contains(entidade)));
        if (alvo is null)
        {
            return null;
        }

        // This uses the same predicate as the filter, and if an entity appears in more than one
        // array, the first match wins.
        MatrizAssociativa matriz = Vinculos.Matrizes.First(x => x.Fonte.Contains(alvo) || x.Copias.Contains(alvo));
        (int Linhas, int Colunas, double DeltaX, double DeltaY)? propor = await PerguntarMatriz(
            ctx,
            matriz.Linhas,
            matriz.Colunas,
            matriz.Dx,
            matriz.Dy);
        if (propor is null)
        {
            return null;
        }

        if (propor.Value.Linhas * propor.Value.Colunas < 2)
        {
            return "EDITARMATRIZ: com 1 × 1 não há o que repetir.";
        }

        List<Entity> refeitas = CopiasDaMatriz(
            matriz.Fonte, propor.Value.Linhas, propor.Value.Colunas, propor.Value.DeltaX, propor.Value.DeltaY);
        // Only the previous copies are replaced, and the source objects are left untouched.
        _session.Run(new ReplaceEntitiesCommand(matriz.Copias, refeitas, "Editar matriz"));

        // The link is updated after the replacement so the next edit replaces these new copies and
        // starts from these counts and spacings.
        matriz.Copias = refeitas;
        matriz.Linhas = propor.Value.Linhas;
        matriz.Colunas = propor.Value.Colunas;
        matriz.Dx = propor.Value.DeltaX;
        matriz.Dy = propor.Value.DeltaY;
        return $"Matriz refeita: {propor.Value.Linhas} × {propor.Value.Colunas}, {refeitas.Count} cópia(s).";
    }
}
