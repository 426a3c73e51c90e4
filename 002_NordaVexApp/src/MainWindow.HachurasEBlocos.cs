using System.Globalization;
using System.Windows;
using NordaVex.App.Dialogs;
using NordaVex.App.Editing;
using NordaVex.App.Editing.Prompts;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.App;

/// <summary>Janela principal do NordaVex.</summary>
public partial class MainWindow : Window
{
    /// <summary>Descreve as medidas do primeiro objeto de um tipo no resumo.</summary>
    private void DescreverMedidas(Entity e, System.Text.StringBuilder resumo)
    {
        switch (e)
        {
            case LineEntity la: resumo.AppendLine($"\nComprimento da primeira linha: {la.Start.DistanceTo(la.End).ToString("N2", Ptbr)}"); break;
            case CircleEntity ci: resumo.AppendLine($"\nRaio do primeiro círculo: {ci.Radius.ToString("N2", Ptbr)}  (diâmetro {(ci.Radius * 2).ToString("N2", Ptbr)})"); break;
            case ArcEntity ar: resumo.AppendLine($"\nRaio do primeiro arco: {ar.Radius.ToString("N2", Ptbr)}"); break;
            case TextEntity t: resumo.AppendLine($"\nPrimeiro texto: \"{t.Value}\" (altura {t.Height.ToString("N2", Ptbr)})"); break;
        }
    }

    /// <summary>Nome de uma entidade no plural, em linguagem de desenho ("3 linhas").</summary>
    private static string NomeDeTipo(string tipo) => tipo switch
    {
        nameof(LineEntity) => "linhas",
        nameof(CircleEntity) => "círculos",
        nameof(ArcEntity) => "arcos",
        nameof(PolylineEntity) => "polilinhas",
        nameof(TextEntity) => "textos",
        nameof(HatchEntity) => "hachuras",
        nameof(InsertEntity) => "blocos",
        nameof(PointEntity) => "pontos",
        nameof(DimensionEntity) => "cotas",
        _ => tipo
    };

    /// <summary>CONCORDÂNCIA: arredonda com um raio o canto entre dois riscos — dita antes de pegar os dois.</summary>
    private void IniciarConcordancia() => ExecutarComandoInterativo("CONCORDÂNCIA", async ctx =>
    {
        var raio = await PerguntarMedida(ctx, "CONCORDÂNCIA: raio do arredondamento (0 faz canto vivo)", _ultimoRaioFillet);
        // A cancelled prompt (null) or a negative radius ends the command. Zero is accepted and
        // produces a sharp corner, and it is remembered like any other radius.
        if (raio is null or < 0) return null;
        _ultimoRaioFillet = raio.Value;
        return await EntregarAoMotor(ctx, new FilletTool(_session, raio.Value));
    });

    /// <summary>HACHURAR: preenche os contornos selecionados, cheio ou leve.</summary>
    private void Hachurar()
    {
        // Only selected objects accepted by HatchBuilder.PodeSerContorno count as boundaries;
        // everything else in the selection is ignored.
        var contornos = _session.Selection.Where(HatchBuilder.PodeSerContorno).ToList();
        if (contornos.Count == 0)
        {
            InfoText.Text = "HACHURAR: selecione antes os contornos fechados (polilinhas fechadas ou círculos).";
            return;
        }
        var cheio = Dialogos.Confirmar(
            this,
            "Preencher com cor cheia?\n\nCheio — preenchimento sólido.\nLeve — indica a área sem esconder o desenho por baixo.",
            "Hachurar",
            "Cheio",
            "Leve",
            false);

        var hachura = HatchBuilder.Build(contornos, _session.ActiveLayer, cheio);
        // Build may still return null when the boundaries are rejected, so the command stops here
        // without adding anything.
        if (hachura is null)
        {
            InfoText.Text = "HACHURAR: nenhum dos objetos selecionados serve de contorno.";
            return;
        }
        // The hatch colour is always taken from the active layer, whatever the selection's colours
        // are.
        hachura.Color = _session.ActiveLayer.Color; // herda a cor da camada
        if (!cheio && !_ultimoPadraoDeHachura.Equals("SOLID", StringComparison.OrdinalIgnoreCase))
        {
            // No modo leve, usa o último padrão (se não for o cheio) e a última escala de hachura.
            hachura.PatternName = _ultimoPadraoDeHachura;
            hachura.PatternScale = _ultimaEscalaDeHachura;
        }
        // Adding the entity goes through _session.Run with a named command so the hatch can be
        // undone as one step.
        _session.Run(new AddEntitiesCommand([_session.Estampar(hachura)], "Hachurar"));
        InfoText.Text = $"Área preenchida a partir de {contornos.Count} contorno(s).";
        AtualizarTitulo();
    }

    /// <summary>MudarOrdem: traz à frente/manda ao fundo os dois lados da mesma operação.</summary>
    private void MudarOrdem(bool paraFrente)
    {
        if (_session.Selection.Count == 0)
        {
            InfoText.Text = paraFrente ? "FRENTE: selecione o que deve ficar por cima." : "TRÁS: selecione o que deve ficar por baixo.";
            return;
        }
        _session.Run(new ChangeDrawOrderCommand(_session.Selection, paraFrente));
        // The count is read after Run, on the same selection passed to the command.
        Registrar(paraFrente ? $"{_session.Selection.Count} objeto(s) trazido(s) para a frente." : $"{_session.Selection.Count} objeto(s) enviado(s) para trás.");
        AtualizarTitulo();
    }

    /// <summary>HACHURAR: escolhe o padrão e a escala, e depois espera os cliques dentro de áreas fechadas.</summary>
    private void HachurarArea() => ExecutarComandoInterativo("HACHURAR", async ctx =>
    {
        var escolha = await PerguntarPadraoDeHachura(ctx);
        // Cancelling the pattern or scale prompt ends the command before the tool is created.
        if (escolha is not { } padrao) return null;
        return await EntregarAoMotor(ctx, new HatchPickTool(_session, padrao.Name, padrao.Escala));
    });

    /// <summary>Pergunta qual padrão e qual escala usar na hachura por cliques.</summary>
    private async Task<(string Name, double Escala)?> PerguntarPadraoDeHachura(CommandContext ctx)
    {
        var padroes = _session.Document.HatchPatterns.Todos
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var pr = await ctx.GetStringAsync(new StringPromptOptions("HACHURAR: padrão")
        {
            Palavras = new KeywordCollection(
                padroes.Select(p => new Keyword(p.Name, "")).ToArray()),
            Padrao = _ultimoPadraoDeHachura
        });
        if (pr.Status == PromptStatus.Cancel) return null;
        // A missing keyword keeps the previous pattern.
        _ultimoPadraoDeHachura = pr.Keyword ?? _ultimoPadraoDeHachura;

        // SOLID skips the scale prompt and uses 1.0; the remembered scale is left unchanged for
        // the next patterned hatch.
        if (_ultimoPadraoDeHachura.Equals("SOLID", StringComparison.OrdinalIgnoreCase))
            return (_ultimoPadraoDeHachura, 1.0);   // o cheio não tem escala

        var escala = await PerguntarMedida(ctx, "Escala do padrão (maior = riscos mais afastados)", _ultimaEscalaDeHachura, true);
        if (escala is not { } e) return null;
        _ultimaEscalaDeHachura = e;
        return (_ultimoPadraoDeHachura, e);
    }

    /// <summary>
    /// Pergunta o tamanho da folha, a escala, a unidade, o modelo do carimbo e os campos dele,
    /// e entrega a prancha ao motor — o canto da folha segue o mouse até o clique.
    /// </summary>
    private void InserirPrancha() => ExecutarComandoInterativo("PRANCHA", async ctx =>
    {
        // 1) Tamanho da folha.
        var t = await ctx.GetStringAsync(new StringPromptOptions("PRANCHA: tamanho da folha")
        {
            Palavras = new KeywordCollection(PaperSize.Todos.Select(p => new Keyword(p.Nome, "")).ToArray()),
            Padrao = _ultimoPapel
        });
        if (t.Status == PromptStatus.Cancel) return null;
        var nomeDoPapel = t.Keyword ?? _ultimoPapel;
        var papel = PaperSize.Todos.First(p => p.Nome.Equals(nomeDoPapel, StringComparison.OrdinalIgnoreCase));
        _ultimoPapel = papel.Nome;

        PromptStringResult registro;
        Func<Point2, Layer, SheetResult>? criarPrancha;

        // 2) Escala 1:__ .
        var denominador = await PerguntarMedida(ctx, "Escala 1:__ (só o número, ex.: 50)", _ultimoDenominador, true);
        if (denominador is not { } escala)
            return null;
        _ultimoDenominador = escala;

        // 3) Unidade
        registro = await ctx.GetStringAsync(new StringPromptOptions("Em que unidade este desenho foi feito?")
        {
            Palavras = new KeywordCollection(new[] { new Keyword("Centímetro", "C"), new Keyword("Metro", "M"), new Keyword("Milímetro", "MM") }),
            Padrao = DescreverUnidade(_ultimaUnidade)
        });
        if (registro.Status == PromptStatus.Cancel)
            return null;

        // Anything other than "Metro" or "Milímetro", including a keyword the mapping does not
        // list, falls through to centimetres.
        _ultimaUnidade = (registro.Keyword ?? DescreverUnidade(_ultimaUnidade)) switch
        {
            "Metro" => DrawingUnit.Metro,
            "Milímetro" => DrawingUnit.Milimetro,
            _ => DrawingUnit.Centimetro
        };

        // 4) Modelo do carimbo e seus campos.
        criarPrancha = await EscolherModeloDeCarimbo(ctx, papel, escala);
        if (criarPrancha is null) return null;

        return await EntregarAoMotor(ctx, new SheetTool(_session, new SheetSpec(papel, escala, _ultimaUnidade, criarPrancha)));
    });

    /// <summary>
    /// Pergunta o modelo de carimbo (FLEX ou Prefeitura de Naviraí) e os campos dele, e
    /// devolve a fábrica da prancha.
    /// </summary>
    private async Task<Func<Point2, Layer, SheetResult>?> EscolherModeloDeCarimbo(
        CommandContext ctx, PaperSize papel, double escala)
    {
        var m = await ctx.GetStringAsync(new StringPromptOptions("Modelo do carimbo")
        {
            Palavras = new KeywordCollection(new[] { new Keyword("Flex", "F"), new Keyword("PrefeituraDeNaviraí", "PN") }),
            Padrao = _ultimoModeloDeCarimbo == "VELLAZA" ? "PrefeituraDeNaviraí" : "Flex"
        });
        if (m.Status == PromptStatus.Cancel) return null;
        // A missing keyword counts as Flex. The remembered choice is stored as "VELLAZA"/"FLEX",
        // which differs from the keyword text, so the default above maps it back to a keyword.
        var usarVellaza = (m.Keyword ?? "Flex") == "PrefeituraDeNaviraí";
        _ultimoModeloDeCarimbo = usarVellaza ? "VELLAZA" : "FLEX";

        if (!usarVellaza)
        {
            var obra = await PerguntarCampo(ctx, "Obra", _carimbo.Obra); if (obra is null) return null;
            var cliente = await PerguntarCampo(ctx, "Cliente", _carimbo.Cliente); if (cliente is null) return null;
            var conteudo = await PerguntarCampo(ctx, "Conteúdo desta prancha", _carimbo.Conteudo); if (conteudo is null) return null;
            // An empty or whitespace-only remembered responsible is replaced by the office's
            // responsible with registration.
            var responsavelPadrao = _carimbo.Responsavel.Trim().Length > 0 ? _carimbo.Responsavel : Escritorio.Atual.ResponsavelComRegistro;
            var responsavel = await PerguntarCampo(ctx, "Responsável técnico", responsavelPadrao); if (responsavel is null) return null;
            var prancha = await PerguntarCampo(ctx, "Número da prancha (ex.: 01/05)", _carimbo.Prancha); if (prancha is null) return null;

            // The carimbo fields are saved only after every prompt succeeds, so cancelling partway
            // keeps the previous values. The date is always refreshed to today in dd/MM/yyyy.
            _carimbo = _carimbo with
            {
                Obra = obra,
                Cliente = cliente,
                Conteudo = conteudo,
                Responsavel = responsavel,
                Prancha = prancha,
                Data = DateTime.Now.ToString("dd/MM/yyyy", Ptbr)
            };
            // The data is captured once here, so the factory builds the sheet with these values
            // even if _carimbo changes before the click. _ultimaUnidade, however, is read from the
            // field when the lambda runs.
            var dados = Escritorio.NoCarimbo(_carimbo);
            return (ponto, camada) => SheetBuilder.Build(papel, escala, _ultimaUnidade, ponto, camada, dados);
        }
        else
        {
            // The dialog is edited on a copy passed through Escritorio.NoCarimbo. Cancelling it
            // returns null before any prompt is asked and leaves _carimboVellaza unchanged.
            var editado = CarimboVellazaDialog.Editar(this, Escritorio.NoCarimbo(_carimboVellaza));
            if (editado is null) return null;
            var obra = await PerguntarCampo(ctx, "Obra", editado.Obra); if (obra is null) return null;
            var conteudo = await PerguntarCampo(ctx, "Conteúdo desta prancha", editado.Conteudo); if (conteudo is null) return null;
            var prancha = await PerguntarCampo(ctx, "Número da prancha (ex.: 01/05)", editado.Prancha); if (prancha is null) return null;

            _carimboVellaza = editado with
            {
                Obra = obra,
                Conteudo = conteudo,
                Prancha = prancha,
                EscalaTexto = $"1:{escala:0.##}",
                Data = DateTime.Now.ToString("dd/MM/yyyy", Ptbr)
            };

            var dados = _carimboVellaza;
            return (ponto, camada) => VellazaSheetBuilder.Build(papel, escala, _ultimaUnidade, ponto, camada, dados);
        }
    }

    /// <summary>Pergunta um campo do carimbo; vazio aceito, Esc cancela. Devolve null se cancelou.</summary>
    private static async Task<string?> PerguntarCampo(CommandContext ctx, string rotulo, string atual)
    {
        var r = await ctx.GetStringAsync(new StringPromptOptions(rotulo)
        {
            Padrao = string.IsNullOrWhiteSpace(atual) ? null : atual,
            PermiteVazio = string.IsNullOrWhiteSpace(atual)
        });
        return r.Status == PromptStatus.OK ? r.Text : null;
    }

    /// <summary>BLOCO: transforma a seleção em um bloco com o nome informado.</summary>
    private void CriarBloco()
    {
        if (_session.Selection.Count == 0)
        {
            InfoText.Text = "BLOCO: selecione antes o que vai virar bloco.";
            return;
        }

        var nome = PromptDialog.PerguntarTexto(this, "Criar bloco", "Nome do bloco (ex.: PORTA-80, JANELA-120, TOMADA):", "");
        if (string.IsNullOrWhiteSpace(nome)) return;
        // Names are trimmed and upper-cased, so "porta-80" and "PORTA-80 " refer to the same block
        // and are checked for duplicates as one name.
        nome = nome.Trim().ToUpperInvariant();

        // Redefining an existing name asks for confirmation, because every insertion already in
        // the drawing takes on the new content.
        if (_session.Document.Blocks.ContainsKey(nome) &&
            !Dialogos.Confirmar(this, $"Já existe um bloco chamado \"{nome}\".\n\nSubstituir a definição dele? " +
                "Todas as cópias já inseridas no desenho passarão a mostrar o novo conteúdo.",
                "Criar bloco", "Substituir", "Cancelar"))
            return;

        IniciarFerramenta(new CreateBlockTool(_session, nome));
    }

    /// <summary>Pergunta qual bloco colocar e como (escala/giro); os campos vêm em seguida.</summary>
    private void InserirBloco()
    {
        var nomes = _session.Document.Blocks.Keys
            .Where(n => !n.StartsWith('*'))   // blocos anônimos ficam fora da lista
            .OrderBy(n => n).ToList();
        if (nomes.Count == 0)
        {
            InfoText.Text = "INSERIR: este desenho ainda não tem blocos. Use BLOCO para criar um.";
            return;
        }

        var escolhido = PromptDialog.PerguntarEscolha(this, "Inserir bloco", $"Blocos deste desenho ({nomes.Count}):", nomes, nomes[0]);
        if (escolhido is null) return;

        // The minimum of 0.000000001 keeps the scale strictly positive.
        var escala = PromptDialog.PerguntarNumero(this, "Inserir bloco", "Escala (1 = tamanho original):", 1.0, 0.000000001);
        if (escala is null) return;
        var giro = PromptDialog.PerguntarNumero(this, "Inserir bloco", "Giro em graus (0 = sem girar):", 0.0);
        if (giro is null) return;

        var bloco = _session.Document.Blocks[escolhido];

        // Cada campo do bloco é perguntado, começando pelo padrão da definição.
        var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var atr in bloco.Entities.OfType<AttributeDefinitionEntity>())
        {
            var rotulo = string.IsNullOrWhiteSpace(atr.Prompt) ? atr.Tag : $"{atr.Prompt} ({atr.Tag})";
            var texto = PromptDialog.PerguntarTexto(this, $"Bloco {escolhido}", $"{rotulo}:", atr.DefaultValue);
            // Cancelling any single field abandons the whole insertion; no tool is started.
            if (texto is null) return;
            // Field values are keyed by tag without regard to case, so a repeated tag keeps only
            // the last answer.
            campos[atr.Tag] = texto;
        }

        IniciarFerramenta(new InsertBlockTool(_session, bloco, escala.Value, giro.Value, campos));
    }

    /// <summary>Corrige os campos das cópias selecionadas.</summary>
    private void EditarCampos()
    {
        // Only insertions whose block has fields are kept; other selected objects are ignored.
        var copias = _session.Selection.OfType<InsertEntity>().Where(i => i.AttributeDefinitions.Any()).ToList();
        if (copias.Count == 0)
        {
            InfoText.Text = "CAMPOS: selecione um bloco que tenha campos preenchíveis.";
            return;
        }

        // Os valores da primeira cópia servem de ponto de partida; o mesmo conjunto vai para todas.
        var original = copias[0];
        var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var atr in original.AttributeDefinitions)
        {
            var rotulo = string.IsNullOrWhiteSpace(atr.Prompt) ? atr.Tag : $"{atr.Prompt} ({atr.Tag})";
            // Each field starts from the first copy's value, and the same answers are then written
            // to all selected copies, overwriting their own values.
            var texto = PromptDialog.PerguntarTexto(this, $"Campos de {original.Block.Name}", $"{rotulo}:", original.ValorDe(atr));
            if (texto is null) return;
            valores[atr.Tag] = texto;
        }

        _session.Run(new ChangeAttributesCommand(copias, valores));
        InfoText.Text = copias.Count == 1 ? "Campos atualizados." : $"Campos atualizados em {copias.Count} cópias.";
        AtualizarTitulo();
    }

    private void IniciarCota(bool alinhada)
    {
        ExecutarComandoInterativo(alinhada ? "COTA ALINHADA" : "COTA", async ctx =>
        {
            var altura = await PerguntarAlturaDeCota(ctx);
            if (altura is not { } h) return null;
            return await EntregarAoMotor(ctx, new DimensionTool(_session, alinhada, h));
        });
    }

    /// <summary>A cota pede só os dois pontos — a altura segue a escala.</summary>
    private Task<double?> PerguntarAlturaDeCota(CommandContext ctx) =>
        Task.FromResult<double?>(_ultimaAlturaCota);

    /// <summary>ESCALA: troca o denominador e recalcula as alturas — textos e cotas seguem.</summary>
    private void EscolherEscalaDoDesenho() => ExecutarComandoInterativo("ESCALA", DefinirEscalaCommand);

    /// <summary>UNIDADES: troca a unidade em que o desenho mede e recalcula as alturas.</summary>
    private void EscolherUnidadeDoDesenho() => ExecutarComandoInterativo("UNIDADES", async ctx =>
    {
        if (_aba is null) return "Não há desenho aberto.";

        var palavras = new KeywordCollection(new[] { new Keyword("Milimetro", "MM"), new Keyword("Centimetro", "CM"), new Keyword("Metro", "M") });
        var r = await ctx.GetStringAsync(new StringPromptOptions($"UNIDADE deste desenho (hoje {MeasurementUnits.Sigla(_ultimaUnidade)})")
        {
            Palavras = palavras,
            Padrao = MeasurementUnits.Sigla(_ultimaUnidade).ToUpperInvariant(),
            PermiteVazio = true
        });
        if (r.Status == PromptStatus.Cancel) return null;

        // With PermiteVazio the user may type free text or press Enter; a typed value is trimmed,
        // and an empty answer falls back to the current unit's abbreviation, which then resolves
        // to the unit already in use.
        var resposta = r.Status == PromptStatus.Keyword ? r.Keyword : r.Text.Trim();
        if (resposta.Length == 0) resposta = MeasurementUnits.Sigla(_ultimaUnidade);

        // Typed text is compared in upper case, so both the accented and unaccented spellings and
        // the abbreviations are accepted; anything else yields null and leaves the unit unchanged.
        DrawingUnit? nova = resposta.ToUpperInvariant() switch
        {
            "MM" or "MILIMETRO" or "MILÍMETRO" => DrawingUnit.Milimetro,
            "CM" or "CENTIMETRO" or "CENTÍMETRO" => DrawingUnit.Centimetro,
            "M" or "METRO" => DrawingUnit.Metro,
            _ => null
        };
        if (nova is null) return "Unidade inválida. Escreva MM, CM ou M.";
        // Choosing the unit already in use returns early, so no recalculation or regeneration
        // happens.
        if (nova.Value == _ultimaUnidade) return $"O desenho continua em {MeasurementUnits.Sigla(_ultimaUnidade)}.";

        _ultimaUnidade = nova.Value;
        // The unit change is applied through the current scale denominator so that text and
        // dimension heights are recalculated in the new unit. Without this call they would keep
        // sizes computed for the old unit.
        AplicarEscalaDoDesenho(DenominadorDaEscala);
        return $"Este desenho passou a medir em {MeasurementUnits.Sigla(_ultimaUnidade)}. " +
               "O quantitativo, o modelo e as anotações seguem esta unidade; ela é gravada junto do desenho.";
    });

    /// <summary>O denominador da escala atual ("1:50" dá 50); sem escala válida, 50.</summary>
    private double DenominadorDaEscala =>
        _ultimaEscala.StartsWith("1:", StringComparison.Ordinal)
        && double.TryParse(_ultimaEscala.AsSpan(2), NumberStyles.Float, CultureInfo.InvariantCulture, out var denominador)
        && denominador > 0
            ? denominador
            : 50;

    /// <summary>Troca a escala do desenho e recalcula as alturas de textos e cotas.</summary>
    private void AplicarEscalaDoDesenho(double denominador)
    {
        // The stored text uses format "0", so a fractional denominator is rounded (e.g. 62.5
        // becomes "1:62" or "1:63"), and DenominadorDaEscala later reads back that rounded value,
        // not the one passed in.
        _ultimaEscala = $"1:{denominador:0}";
        // 2.5 is the text height wanted on paper; PlotScale converts it into drawing units for the
        // current unit and denominator, so every later text and dimension is created at that
        // converted size.
        var altura = PlotScale.AlturaNoDesenho(2.5, _ultimaUnidade, denominador);
        // Dimension and text heights are kept equal; IniciarCota picks up the new value through
        // PerguntarAlturaDeCota on the next dimension.
        _ultimaAlturaCota = altura;
        _ultimaAlturaTexto = altura;

        if (_session != null)
        {
            var novo = _session.Document.DimensionStyles.Atual;
            // ScaleFactor is the ratio of the wanted height to the style's own text height, e.g. a
            // wanted height of 12.5 with a TextHeight of 2.5 gives 5. A TextHeight of zero or near
            // zero is skipped so the division can never be by zero.
            if (novo.TextHeight > 1e-9) novo.ScaleFactor = altura / novo.TextHeight;
        }
        RegerarPlanta(true);
    }
}
