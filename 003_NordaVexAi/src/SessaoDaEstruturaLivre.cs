/*
 * Keeps an editable draft of a structural model and answers named tool calls against it.
 * ExecutarAsync routes each call by name to reading, editing, template generation, analysis or
 * diagnosis, and turns any failure except cancellation into an error result that carries the
 * message. Every committed change goes through Trocar, which clears Calculo and counts the edit,
 * so results read later are either for the current draft or reported as missing. Editar applies a
 * batch of JSON operations to a local model and commits only when all of them succeed. Original is
 * set only by Recomecar, and Mudou compares the serialized JSON of the two models.
 */
using System.Text.Json;

namespace NordaVex.Ai;

/// <summary>
/// A "conversa com a estrutura": o que a Zina pode <b>ler</b>, <b>editar</b>,
/// <b>pôr os pés no chão</b> e <b>calcular</b> num rascunho do modelo aberto.
/// O rascunho é uma cópia — a estrutura real só muda quando o usuário aceita
/// (Original fica onde está, o calculado também).
///
/// Editar usa o <c>EditorLivre</c>, e o rascunho fica como estava se uma
/// operação falhar no meio.
/// </summary>
public sealed class SessaoDaEstruturaLivre
{
    /// <summary>O ponto de partida (a estrutura como o usuário a deixou).</summary>
    public NordaVex.Structural.Livre.ModeloLivre Original { get; private set; } =
        new NordaVex.Structural.Livre.ModeloLivre();

    /// <summary>Onde a Zina mexe. Começa igualzinho ao original.</summary>
    public NordaVex.Structural.Livre.ModeloLivre Rascunho { get; private set; } =
        new NordaVex.Structural.Livre.ModeloLivre();

    /// <summary>
    /// Delegates to Recomecar, so a new session starts with no calculation and zero edits.
    /// </summary>
    public SessaoDaEstruturaLivre(NordaVex.Structural.Livre.ModeloLivre atual)
    {
        Recomecar(atual, null);
    }

    /// <summary>O cálculo do rascunho (nulo enquanto não calcula, ou depois de editar).</summary>
    public NordaVex.Structural.Livre.ModeloLivreCalculado? Calculo { get; private set; }

    /// <summary>Número de edições feitas desde o início desta conversa.</summary>
    public int Edicoes { get; private set; }

    /// <summary>O rascunho já não é igual ao original.</summary>
    public bool Mudou => Json(Rascunho) != Json(Original);

    /// <summary>Esquece a conversa e recomeça do modelo dado.</summary>
    public void Recomecar(NordaVex.Structural.Livre.ModeloLivre atual,
        NordaVex.Structural.Livre.ModeloLivreCalculado? calculo = null)
    {
        // Original and Rascunho start as the same reference. That is fine here because this class
        // never changes a model in place; it only assigns a new model to Rascunho through Trocar.
        Original = atual;
        Rascunho = atual;
        // A caller can pass results already known for atual. The default null makes ler_resultados
        // ask for calcular first.
        Calculo = calculo;
        Edicoes = 0;
    }

    /// <summary>
    /// The three text fields are the same empty values for both sides, so any difference Mudou sees
    /// comes only from the model content.
    /// </summary>
    private static string Json(NordaVex.Structural.Livre.ModeloLivre m) =>
        NordaVex.Structural.Livre.ArquivoLivre.ParaJson(
            new NordaVex.Structural.Livre.EstruturaGravada(m, "", "", ""));

    /// <summary>
    /// Builds one text per call and tags it with the call's Id. An unknown name throws inside the
    /// switch and ends up in the catch as an error result, while OperationCanceledException is
    /// excluded so cancellation still propagates to the caller.
    /// </summary>
    public async Task<ResultadoDeFerramenta> ExecutarAsync(ChamadaDeFerramenta c)
    {
        try
        {
            // Only the matching arm is evaluated, so the analysis is awaited only for "calcular".
            // "ler_resultados" returns a hint instead of text when there is no current
            // calculation.
            var conteudo = c.Nome switch
            {
                "ler_estrutura" => ResumoDaEstrutura.Modelo(Rascunho),
                "editar_estrutura" => Editar(c),
                "modelo_pronto" => ModeloProntoNoRascunho(c),
                "calcular" => await CalcularAsync(),
                "ler_resultados" => Calculo is null
                    ? "O rascunho ainda não foi calculado desde a última mudança — use calcular."
                    : ResumoDaEstrutura.Resultado(Calculo),
                "diagnosticar" => ResumoDaEstrutura.Diagnostico(
                    NordaVex.Structural.Livre.DiagnosticoLivre.Diagnosticar(Rascunho, conferirEstabilidade: true)),
                _ => throw new InvalidOperationException($"Não existe a ferramenta \"{c.Nome}\".")
            };
            return new ResultadoDeFerramenta(c.Id, conteudo, Erro: false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Error results keep the exception message behind a fixed prefix, so the caller sees
            // why the call failed.
            return new ResultadoDeFerramenta(c.Id, "Falhou: " + e.Message, Erro: true);
        }
    }

    private async Task<string> CalcularAsync()
    {
        var rascunho = Rascunho;
        try
        {
            // Runs on the thread pool because the analysis is synchronous; rascunho is captured so the
            // run sees the draft as it was when the call arrived, even if Rascunho is replaced
            // meanwhile.
            var calc = await Task.Run(() => NordaVex.Structural.Livre.CalculoLivre.Calcular(rascunho));
            // If an edit replaced Rascunho while the analysis ran, the result belongs to an older
            // draft. It is still returned as text, but Calculo is left as Trocar set it, so
            // ler_resultados will not describe the wrong model.
            if (ReferenceEquals(rascunho, Rascunho)) // ninguém mexeu enquanto calculava
            {
                Calculo = calc;
            }
            return ResumoDaEstrutura.Resultado(calc);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // An analysis failure is returned as ordinary text, not thrown, so ExecutarAsync
            // reports it with Erro false. The stability-checked diagnosis of the same captured
            // draft is appended to explain the failure.
            return "O cálculo não chegou ao fim: " + e.Message + "\n" +
                   ResumoDaEstrutura.Diagnostico(NordaVex.Structural.Livre.DiagnosticoLivre.Diagnosticar(rascunho, conferirEstabilidade: true));
        }
    }

    /// <summary>A edição válida manda o resultado velho embora.</summary>
    private void Trocar(NordaVex.Structural.Livre.ModeloLivre novo)
    {
        Rascunho = novo;
        Calculo = null;
        Edicoes++;
    }

    /// <summary>
    /// Works in two modes. With acao "listar" it returns the catalog as text and changes nothing.
    /// Otherwise it builds the template named by chave and either replaces the draft with it or
    /// inserts it into the draft.
    /// </summary>
    private string ModeloProntoNoRascunho(ChamadaDeFerramenta c)
    {
        if (c.Texto("acao", "") == "listar")
        {
            var sb = new System.Text.StringBuilder();
            foreach (var m in NordaVex.Structural.Livre.Modelos.CatalogoDeModelos.Todos)
            {
                sb.AppendLine($"## {m.Chave} — {m.Nome}: {m.Descricao}");
                foreach (var p in m.Parametros)
                {
                    // One line per parameter shows its default and range, adds value=label pairs
                    // when the parameter has options, and appends the hint only when it is not
                    // empty.
                    sb.AppendLine($"- {p.Chave}: {p.Rotulo} (padrão {ResumoDaEstrutura.N(p.Padrao)}, de {ResumoDaEstrutura.N(p.Minimo)} a {ResumoDaEstrutura.N(p.Maximo)})"
                        + (p.Opcoes is null ? "" : " opções: " + string.Join(", ", p.Opcoes.Select(o => ResumoDaEstrutura.N(o.Item1) + "=" + o.Item2)))
                        + (p.Dica.Length > 0 ? " — " + p.Dica : ""));
                }
            }
            return sb.ToString();
        }

        var chave = c.Texto("chave", "");
        // An unknown key is refused with a message that points to the list mode.
        var modelo = NordaVex.Structural.Livre.Modelos.CatalogoDeModelos.Buscar(chave)
            ?? throw new InvalidOperationException($"Não há modelo pronto \"{chave}\" — use acao listar.");

        var parametros = new Dictionary<string, double>();
        var desconhecidos = new List<string>();
        // Only parameters the template declares are kept. Undeclared names are collected so the
        // report can name them, and a declared name whose value is not a number is skipped, so
        // Gerar falls back to its own value for it.
        if (c.Argumentos.TryGetProperty("parametros", out var ps) && ps.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in ps.EnumerateObject())
            {
                if (modelo.Parametros.Any(x => x.Chave == p.Name))
                {
                    if (Numero(p.Value) is double v) parametros[p.Name] = v;
                }
                else desconhecidos.Add(p.Name);
            }
        }
        var gerado = modelo.Gerar(parametros);
        // Only the exact text "inserir" inserts; a missing or any other value replaces the whole
        // draft.
        var modo = c.Texto("modo", "substituir");
        if (modo == "inserir")
        {
            // The origin defaults to the zero vector and the rotation to 0 degrees. A refusal from
            // the editor becomes an exception, so Rascunho is not replaced.
            var origem = c.Argumentos.TryGetProperty("origem", out var o) ? Ponto(o) : NordaVex.Structural.Model.Vetor3.Zero;
            var inserida = NordaVex.Structural.Livre.EditorLivre.Inserir(Rascunho, gerado, origem, c.Numero("giro_graus", 0));
            if (inserida.Recusa is { } recusa) throw new InvalidOperationException(recusa);
            Trocar(inserida.Modelo);
        }
        else
        {
            // A full replacement still carries over the draft's node-connection and foundation
            // options, so loading a template does not reset those two settings.
            Trocar(gerado with
            {
                Opcoes = gerado.Opcoes with
                {
                    LigacaoDosNos = Rascunho.Opcoes.LigacaoDosNos,
                    Fundacao = Rascunho.Opcoes.Fundacao
                }
            });
        }
        // Each declared parameter is reported with the value the generated model records in
        // ParametrosDaOrigem, or its declared default when none is recorded. The node and bar
        // counts come from Rascunho, which Trocar has just replaced.
        return $"Pronto no rascunho: {modelo.Nome} com " +
               string.Join(", ", modelo.Parametros.Select(p =>
                   p.Chave + "=" + ResumoDaEstrutura.N(gerado.ParametrosDaOrigem.TryGetValue(p.Chave, out var v) ? v : p.Padrao))) +
               $". {Rascunho.Nos.Count} nós, {Rascunho.Barras.Count} barras." +
               (desconhecidos.Count > 0 ? $" Parâmetros que o modelo não tem (ignorados): {string.Join(", ", desconhecidos)}." : "") +
               " Os valores fora da faixa foram presos nela.";
    }

    /// <summary>
    /// Folds the operations over the local m in order, so each one sees the result of the ones
    /// before it. For example, bars added by operation 1 can be numbered in operation 2.
    /// </summary>
    private string Editar(ChamadaDeFerramenta c)
    {
        var m = Rascunho;
        var feitas = new List<string>();
        var n = 0;
        // Lista yields nothing when "operacoes" is missing or not an array, which leaves n at 0
        // and is refused below.
        foreach (var op in c.Lista("operacoes"))
        {
            n++;
            var nome = Texto(op, "op");
            try
            {
                m = Operar(m, op, nome);
                feitas.Add(nome);
            }
            catch (Exception e)
            {
                // Because m is local and Trocar has not run yet, Rascunho is untouched. That is
                // what makes the "Nada foi mudado" promise in the message hold. The 1-based
                // position tells the caller which step broke.
                throw new InvalidOperationException($"a operação {n} (\"{nome}\") falhou: {e.Message} Nada foi mudado.");
            }
        }
        // An empty batch is an error rather than a no-op commit, which would otherwise clear
        // Calculo and count an edit.
        if (n == 0) throw new InvalidOperationException("nenhuma operação veio.");
        Trocar(m);
        // Os avisos de uma montagem pela metade, já prontos para falar.
        var avisos = NordaVex.Structural.Livre.DiagnosticoLivre.Diagnosticar(m, conferirEstabilidade: false);
        // The edit is already committed at this point. Warnings from the diagnosis skip the
        // stability check and are only appended to the text; they never undo the edit.
        return $"Feito no rascunho ({string.Join(", ", feitas)}): {m.Nos.Count} nós, {m.Barras.Count} barras." +
               (avisos.Count > 0 ? "\n" + ResumoDaEstrutura.Diagnostico(avisos) : "");
    }

    // ---------------------------------------------------------------
    // As operações propriamente ditas

    private static NordaVex.Structural.Livre.ModeloLivre Operar(
        NordaVex.Structural.Livre.ModeloLivre m, JsonElement op, string nome)
    {
        // Builds the bar settings shared by all new bars in this operation. The group is taken as
        // given, the role is parsed ignoring case and defaults to Viga, and both ends are hinged
        // only when "rotulada" is the JSON value true.
        NordaVex.Structural.Livre.BarraLivre Molde()
        {
            var b = new NordaVex.Structural.Livre.BarraLivre(0, 0)
            {
                Grupo = Texto(op, "grupo"),
                Papel = Enum.TryParse<NordaVex.Structural.Livre.PapelLivre>(Texto(op, "papel"), true, out var pp)
                    ? pp : NordaVex.Structural.Livre.PapelLivre.Viga,
                LiberacoesNoInicio = Logico(op, "rotulada") == true ? NordaVex.Structural.Model.Liberacao.Rotula : NordaVex.Structural.Model.Liberacao.Nenhuma,
                LiberacoesNoFim = Logico(op, "rotulada") == true ? NordaVex.Structural.Model.Liberacao.Rotula : NordaVex.Structural.Model.Liberacao.Nenhuma,
            };
            return b;
        }

        // Turns an editor refusal into an exception, which makes Editar abandon the whole batch.
        NordaVex.Structural.Livre.ModeloLivre Edicao(NordaVex.Structural.Livre.EdicaoLivre e) =>
            e.Recusa is { } recusa ? throw new InvalidOperationException(recusa) : e.Modelo;

        switch (nome)
        {
            // Each entry needs "de" and "ate". The bars are added one at a time, each on the model
            // returned by the previous addition.
            case "barras":
                foreach (var b in Lista(op, "barras"))
                {
                    m = Edicao(NordaVex.Structural.Livre.EditorLivre.NovaBarra(
                        m, Ponto(Campo(b, "de")), Ponto(Campo(b, "ate")), Molde()));
                }
                return m;
            case "sequencia":
                return Edicao(NordaVex.Structural.Livre.EditorLivre.Sequencia(
                    m, Lista(op, "pontos").Select(Ponto).ToList(), Molde()));
            case "apoio":
            {
                // The type is resolved before any point is read, so an unknown type fails even
                // when "pontos" is empty. The error message lists the four accepted names.
                var apoio = Texto(op, "tipo") switch
                {
                    "engaste" => NordaVex.Structural.Model.Apoio3D.Engaste,
                    "rotula" => NordaVex.Structural.Model.Apoio3D.Fixo,
                    "so_vertical" => new NordaVex.Structural.Model.Apoio3D(false, false, true, false, false, false),
                    "livre" => NordaVex.Structural.Model.Apoio3D.Livre,
                    var outro => throw new InvalidOperationException($"tipo de apoio \"{outro}\" não existe (engaste, rotula, so_vertical, livre).")
                };
                var semBase = Logico(op, "sem_base") == true;
                foreach (var p in Lista(op, "pontos"))
                {
                    var pt = Ponto(p);
                    // A node within 0.0001 of the point is reused; otherwise a new one is created,
                    // so supports can be placed at points that have no node yet.
                    var no = NordaVex.Structural.Livre.EditorLivre.NoEm(m, pt, 0.0001);
                    if (no < 0) (m, no) = NordaVex.Structural.Livre.EditorLivre.NovoNo(m, pt);
                    m = Edicao(NordaVex.Structural.Livre.EditorLivre.AlterarNos(m, [no],
                        q => q with { Apoio = apoio, SemBase = semBase }));
                }
                return m;
            }
            // Node and bar numbers are 1-based and checked against the counts of m before anything
            // is deleted. ToHashSet drops repeated numbers.
            case "apagar":
                return Edicao(NordaVex.Structural.Livre.EditorLivre.Apagar(m,
                    new NordaVex.Structural.Livre.Selecao(
                        Indices(op, "nos", m.Nos.Count, "nó").ToHashSet(),
                        Indices(op, "barras", m.Barras.Count, "barra").ToHashSet())));
            // Each property changes only when it is given. A present "grupo" replaces the group
            // even when it is not a string, since Texto then gives empty text. An unparsable role
            // leaves Papel as it is. For "rotulada", true hinges both ends, false frees both, and
            // absence keeps both.
            case "barras_props":
            {
                var ix = Indices(op, "barras", m.Barras.Count, "barra");
                var grupo = op.TryGetProperty("grupo", out _) ? Texto(op, "grupo") : null;
                var papel = Enum.TryParse<NordaVex.Structural.Livre.PapelLivre>(Texto(op, "papel"), true, out var pp)
                    ? (NordaVex.Structural.Livre.PapelLivre?)pp : null;
                var rot = Logico(op, "rotulada");
                var tracao = Logico(op, "so_tracao");
                return Edicao(NordaVex.Structural.Livre.EditorLivre.AlterarBarras(m, ix, b => b with
                {
                    Grupo = grupo ?? b.Grupo,
                    Papel = papel ?? b.Papel,
                    LiberacoesNoInicio = rot is null ? b.LiberacoesNoInicio : rot == true ? NordaVex.Structural.Model.Liberacao.Rotula : NordaVex.Structural.Model.Liberacao.Nenhuma,
                    LiberacoesNoFim = rot is null ? b.LiberacoesNoFim : rot == true ? NordaVex.Structural.Model.Liberacao.Rotula : NordaVex.Structural.Model.Liberacao.Nenhuma,
                    SoTracao = tracao ?? b.SoTracao
                }));
            }
            // A missing or non-string profile clears the fixed profile of the group. A named
            // profile must resolve in the catalog under the model's options. Group names match
            // ignoring case. The declared entry is preferred, then one found among the groups in
            // use, then a new group. Every same-named entry is removed and one updated entry is
            // appended. Setting a profile also clears Concreto. This case returns its model
            // directly, without going through Edicao.
            case "perfil":
            {
                // Fixa (ou solta, sem perfil) o perfil de um grupo pelo nome do catálogo.
                var grupo = Texto(op, "grupo");
                if (grupo.Length == 0) throw new InvalidOperationException("falta o grupo.");
                var perfil = op.TryGetProperty("perfil", out var pv) && pv.ValueKind == JsonValueKind.String ? pv.GetString() : null;
                if (perfil is not null && NordaVex.Structural.Livre.CalculoLivre.PerfilPeloNome(perfil, m.Opcoes) is null)
                {
                    throw new InvalidOperationException($"o perfil \"{perfil}\" não está no catálogo (escreva como na lista: \"Tubo 40x40x2\", \"Ue 100x50x17x2\", \"U 127x50x2,25\", \"W 150x13,0\").");
                }
                var grupos = m.Grupos.FirstOrDefault(g => string.Equals(g.Nome, grupo, StringComparison.OrdinalIgnoreCase))
                             ?? m.GruposEmUso().FirstOrDefault(g => string.Equals(g.Nome, grupo, StringComparison.OrdinalIgnoreCase))
                             ?? new NordaVex.Structural.Livre.GrupoLivre(grupo);
                return m with
                {
                    Grupos = m.Grupos.Where(g => !string.Equals(g.Nome, grupo, StringComparison.OrdinalIgnoreCase))
                        .Append(grupos with { PerfilFixo = perfil, Concreto = null })
                        .ToList()
                };
            }
            case "pilar_de_concreto":
            {
                // O grupo vira pilar de concreto armado; sem b_cm e h_cm a seção é automática.
                var grupo = Texto(op, "grupo");
                if (grupo.Length == 0) throw new InvalidOperationException("falta o grupo.");
                // The group must already own at least one bar, compared through GrupoEfetivo and
                // ignoring case.
                var barras = m.Barras.Where(b => string.Equals(NordaVex.Structural.Livre.ModeloLivre.GrupoEfetivo(b), grupo, StringComparison.OrdinalIgnoreCase)).ToList();
                if (barras.Count == 0) throw new InvalidOperationException($"nenhuma barra está no grupo \"{grupo}\".");
                var fck = Texto(op, "fck");
                // An empty grade is allowed and becomes C30 below. A given grade is stored under
                // the catalog's own Nome.
                if (fck.Length > 0 && NordaVex.Structural.Materials.ConcreteGrade.Buscar(fck) is null)
                {
                    throw new InvalidOperationException($"o concreto \"{fck}\" não existe (use C20, C25, C30, C35, C40, C45 ou C50).");
                }
                var b = op.TryGetProperty("b_cm", out _) ? Numero(Campo(op, "b_cm")) : null;
                var h = op.TryGetProperty("h_cm", out _) ? Numero(Campo(op, "h_cm")) : null;
                // A value that is present but not numeric reads as null. That means b_cm 20
                // together with a non-numeric h_cm is refused as "only one given".
                if ((b is null) != (h is null))
                {
                    throw new InvalidOperationException("dê b_cm e h_cm juntos, ou nenhum dos dois (seção automática).");
                }
                // Sizes arrive in centimetres and are stored in metres: b_cm 20 becomes BM 0.2,
                // and a missing size stays null, which means an automatic section.
                if ((b is not null && b < 14) || (h is not null && h < 14))
                {
                    throw new InvalidOperationException("a menor seção de pilar é 14 cm.");
                }
                var ag = op.TryGetProperty("agressividade", out _) ? Numero(Campo(op, "agressividade")) : null;
                // A missing agressividade passes this check and defaults to 2. A value in range is
                // rounded before the cast, so 2.6 becomes class 3.
                if (ag is < 1 or > 4)
                {
                    throw new InvalidOperationException("a agressividade vai de 1 a 4.");
                }
                var conc = new NordaVex.Structural.Livre.ConcretoDoGrupo
                {
                    Fck = fck.Length > 0 ? NordaVex.Structural.Materials.ConcreteGrade.Buscar(fck)!.Nome : "C30",
                    BM = b / 100,
                    HM = h / 100,
                    Classe = (NordaVex.Structural.Design.Concrete.ClasseDeAgressividade)(int)Math.Round(ag ?? 2)
                };
                var alvo = m.Grupos.FirstOrDefault(g => string.Equals(g.Nome, grupo, StringComparison.OrdinalIgnoreCase))
                           ?? m.GruposEmUso().FirstOrDefault(g => string.Equals(g.Nome, grupo, StringComparison.OrdinalIgnoreCase))
                           ?? new NordaVex.Structural.Livre.GrupoLivre(grupo);
                var novo = m with
                {
                    Grupos = m.Grupos.Where(g => !string.Equals(g.Nome, grupo, StringComparison.OrdinalIgnoreCase))
                        .Append(alvo with { Concreto = conc, PerfilFixo = null, BarraRedonda = false, PecaComprada = false })
                        .ToList()
                };
                // Only a problem whose text contains "concreto" (ordinal, case-sensitive) refuses
                // the operation. Other problems of an unfinished draft are let through.
                var problema = novo.Problema();
                // O rascunho continua um esboço (sem perfil, sem seção dimensionada): o
                // erro de concreto precisa virar recusa na hora, nenhuma recusa de
                // montagem (o "Feito:" leva os avisos abaixo).
                if (problema is not null && problema.Contains("concreto", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(problema);
                }
                return novo;
            }
            // Applies an empty load list under the case name and type.
            case "caso":
                return NordaVex.Structural.Livre.EditorLivre.AplicarCargas(m,
                    NomeDoCaso(op), [], TipoDoCaso(op));
            case "carga_nas_barras":
            {
                // The same vector is used at both ends, so the load is uniform over the bar, taken
                // in global axes along its length.
                var q = Ponto(Campo(op, "q"));
                var ix = Indices(op, "barras", m.Barras.Count, "barra");
                return NordaVex.Structural.Livre.EditorLivre.AplicarCargas(m,
                    NomeDoCaso(op), ix.Select(b => (NordaVex.Structural.Livre.CargaLivre)
                        new NordaVex.Structural.Livre.CargaNaBarra(b, q, q,
                            NordaVex.Structural.Model.ReferenciaDaCarga3D.GlobalNoComprimento)), TipoDoCaso(op));
            }
            case "carga_nos_nos":
            {
                // Each listed node receives the same force with a zero moment.
                var f = Ponto(Campo(op, "forca"));
                var ix = Indices(op, "nos", m.Nos.Count, "nó");
                return NordaVex.Structural.Livre.EditorLivre.AplicarCargas(m,
                    NomeDoCaso(op), ix.Select(n => (NordaVex.Structural.Livre.CargaLivre)
                        new NordaVex.Structural.Livre.CargaNoNo(n, f, NordaVex.Structural.Model.Vetor3.Zero)), TipoDoCaso(op));
            }
            case "pano":
            {
                // The contour needs at least three nodes. "valor" may be a number or a string such
                // as "1,5".
                var ix = Indices(op, "nos", m.Nos.Count, "nó");
                if (ix.Count < 3)
                {
                    throw new InvalidOperationException("o pano precisa de pelo menos três nós no contorno.");
                }
                var valor = Numero(Campo(op, "valor"));
                if (valor is null)
                {
                    throw new InvalidOperationException("falta o valor (kN/m²).");
                }
                // Any direction other than "normal" means gravity. Both flags default to false,
                // and the span direction defaults to the X axis.
                var pano = new NordaVex.Structural.Livre.PanoDeCarga(ix, (double)valor)
                {
                    Direcao = Texto(op, "direcao") == "normal"
                        ? NordaVex.Structural.Livre.DirecaoDoPano.Normal
                        : NordaVex.Structural.Livre.DirecaoDoPano.Gravidade,
                    PorProjecao = Logico(op, "por_projecao") ?? false,
                    Unidirecional = Logico(op, "unidirecional") ?? false,
                    DirecaoDoVao = op.TryGetProperty("direcao_do_vao", out var dv) ? Ponto(dv) : NordaVex.Structural.Model.Vetor3.EixoX
                };
                return NordaVex.Structural.Livre.EditorLivre.AplicarCargas(m,
                    NomeDoCaso(op), [pano], TipoDoCaso(op));
            }
            case "dividir":
            {
                var ix = Indice(op, "barra", m.Barras.Count, "barra");
                // "partes" defaults to 2 and is truncated when fractional, so 2.7 becomes 2.
                return Edicao(NordaVex.Structural.Livre.EditorLivre.Dividir(m, ix, (int)(Numero(Campo(op, "partes")) ?? 2)));
            }
            case "mover_no":
            {
                var ix = Indice(op, "no", m.Nos.Count, "nó");
                return Edicao(NordaVex.Structural.Livre.EditorLivre.MoverNoPara(m, ix, Ponto(Campo(op, "para"))));
            }
            // Keeps only the options. Later operations in the same batch start from an empty
            // model, so node and bar numbers begin again at 1.
            case "limpar":
                return new NordaVex.Structural.Livre.ModeloLivre { Opcoes = m.Opcoes };
            default:
                throw new InvalidOperationException($"a operação \"{nome}\" não existe.");
        }
    }

    // ---------------------------------------------------------------
    // Leitura do JSON da operação

    private static JsonElement Campo(JsonElement o, string nome)
    {
        // Throws when the field is missing or the container is not an object. A present null is
        // returned as is, for the caller to handle.
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(nome, out var e))
        {
            throw new InvalidOperationException($"falta \"{nome}\".");
        }
        return e;
    }

    /// <summary>
    /// A missing field and a non-string field both give empty text, so callers treat them as not
    /// given.
    /// </summary>
    private static string Texto(JsonElement o, string nome) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(nome, out var e)
        && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

    /// <summary>
    /// Only real JSON booleans count; the string "true" gives null, the same as a missing field.
    /// </summary>
    private static bool? Logico(JsonElement o, string nome) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(nome, out var e)
        && e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : null;

    /// <summary>Número que tanto pode vir como 5 quanto como "5" ou "5,5".</summary>
    private static double? Numero(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.GetDouble(),
        JsonValueKind.String => double.TryParse(v.GetString()?.Replace(',', '.'),
            System.Globalization.NumberStyles.Float, Inv, out var d) ? d : null,
        _ => null
    };

    /// <summary>
    /// Gives an empty list when the field is missing or is not an array, so loops over it simply do
    /// nothing.
    /// </summary>
    private static IReadOnlyList<JsonElement> Lista(JsonElement o, string nome) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(nome, out var e)
        && e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().ToList() : [];

    /// <summary>Ponto como <c>[x, y]</c> ou <c>[x, y, z]</c>, em metros (y é para cima).</summary>
    private static NordaVex.Structural.Model.Vetor3 Ponto(JsonElement e)
    {
        // Accepts two or three numbers, and a missing z becomes 0: [3, 2.5] gives (3, 2.5, 0).
        // Strings like "3,5" are read through Numero.
        var n = e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().Select(Numero).ToList() : [];
        if (n.Count is < 2 or > 3 || n.Any(x => x is null))
        {
            throw new InvalidOperationException("um ponto tem de ser [x, y, z] em metros.");
        }
        return new NordaVex.Structural.Model.Vetor3((double)n[0]!, (double)n[1]!, n.Count == 3 ? (double)n[2]! : 0);
    }

    /// <summary>Números de 1 a <paramref name="total"/> → índices de 0 a o que for.</summary>
    private static List<int> Indices(JsonElement o, string nome, int total, string oque)
    {
        // Converts 1-based numbers to 0-based indices. With 4 bars, [1, 4] gives [0, 3], and 5 is
        // refused. A non-numeric entry becomes 0 and is refused. A fraction such as 2.9 is
        // truncated to 2, and repeated numbers are kept.
        var r = new List<int>();
        foreach (var v in Lista(o, nome))
        {
            var i = (int)(Numero(v) ?? 0);
            if (i < 1 || i > total) throw new InvalidOperationException($"não existe {oque} {i} (há {total}).");
            r.Add(i - 1);
        }
        return r;
    }

    private static int Indice(JsonElement o, string nome, int total, string oque)
    {
        // A missing field throws inside Campo, and a non-numeric one becomes 0 and fails the range
        // check.
        var i = (int)(Numero(Campo(o, nome)) ?? 0);
        if (i < 1 || i > total) throw new InvalidOperationException($"não existe {oque} {i} (há {total}).");
        return i - 1;
    }

    private static string NomeDoCaso(JsonElement op)
    {
        // "caso" takes precedence, and "nome" is used only when "caso" is empty or missing.
        var nome = Texto(op, "caso");
        if (nome.Length == 0) nome = Texto(op, "nome");
        return nome.Length > 0 ? nome
            : throw new InvalidOperationException("falta o nome do caso de carga.");
    }

    /// <summary>
    /// A missing or unrecognized type becomes Permanente rather than an error.
    /// </summary>
    private static NordaVex.Structural.Model.TipoDeCarga TipoDoCaso(JsonElement op) =>
        Texto(op, "tipo") switch
        {
            "peso_proprio" => NordaVex.Structural.Model.TipoDeCarga.PesoProprio,
            "sobrecarga" => NordaVex.Structural.Model.TipoDeCarga.Sobrecarga,
            "vento0" => NordaVex.Structural.Model.TipoDeCarga.Vento0,
            "vento90" => NordaVex.Structural.Model.TipoDeCarga.Vento90,
            "especial" => NordaVex.Structural.Model.TipoDeCarga.VariavelEspecial,
            _ => NordaVex.Structural.Model.TipoDeCarga.Permanente
        };

    /// <summary>
    /// Numero parses with this culture, so a decimal point reads the same whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
