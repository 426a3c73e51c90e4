/*
 * Keeps a building model in a JSON file beside a drawing: same folder and base name, ending in
 * ".flexmodel.json". Saving maps the model into private DTO classes and serialises them with the
 * shared Formato options. Those DTOs carry recognised views and then unknown ones, storeys, types,
 * reconciled elements, handle owners, wind, soil and circuits. Loading rebuilds the model and
 * parks elements and views of unrecognised kind in lists that the next save writes back.
 * Undeclared fields ride along in JsonExtensionData dictionaries. LerVistas and LerUnidade reparse
 * the same file on their own, independently of Ler.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

/// <summary>
/// <c>.flexmodel.json</c>: o modelo de construção que acompanha um desenho.
///
/// A leitura não diferencia maiúsculas de minúsculas nos nomes dos campos; os
/// campos que esta versão não conhece são guardados e voltam no próximo salvar.
/// A lista de handles gerados e o dono de cada um também moram aqui.
/// </summary>
public static partial class ModelStore
{
    /// <summary>
    /// Appended to the drawing name after its extension is removed, so "obra/casa.dwg" pairs with
    /// "obra/casa.flexmodel.json".
    /// </summary>
    public const string Extensao = ".flexmodel.json";
    /// <summary>
    /// Written into every saved file. DeJson throws when a file holds a larger number, and
    /// GravarInterno refuses to overwrite such a file. ArquivoDto defaults to this value, so a file
    /// with no "versao" reads as current.
    /// </summary>
    public const int VersaoAtual = 1;

    public sealed partial class ModeloDeVersaoFuturaException : Exception
    {
        public int Versao { get; }
        public int Suportada { get; }

        /// <summary>
        /// The message carries both numbers; Ler appends its own sentence to it when building the
        /// warning.
        /// </summary>
        public ModeloDeVersaoFuturaException(int versao, int suportada)
            : base($"O modelo foi gravado por um NordaVex mais novo (formato {versao}; esta versão lê até o {suportada}).")
        {
            Versao = versao;
            Suportada = suportada;
        }
    }

    /// <summary>
    /// Path.GetDirectoryName can return null (for example for a root path); the empty fallback
    /// keeps Path.Combine from failing. A bare "casa.dwg" yields "casa.flexmodel.json" relative to
    /// the working directory.
    /// </summary>
    public static string CaminhoDe(string caminhoDoDesenho) =>
        Path.Combine(Path.GetDirectoryName(caminhoDoDesenho) ?? "",
                     Path.GetFileNameWithoutExtension(caminhoDoDesenho) + Extensao);

    /// <summary>
    /// Builds the whole file text without touching the disk. The element list comes from
    /// Conciliado, which calls ConciliarPavimentos on the model passed in, so this call also
    /// changes the model. Stored unknown views and elements are turned back into DTOs first, so
    /// they pass through the same options and sit beside the recognised entries.
    /// </summary>
    public static string ParaJson(BuildingModel modelo,
                                  NordaVex.Core.Output.DrawingUnit? unidade = null,
                                  IReadOnlyList<VistaGravada>? vistas = null)
    {
        // A unidade só é gravada quando informada.
        var dto = new ArquivoDto
        {
            Versao   = VersaoAtual,
            Unidade  = unidade == null ? null : MeasurementUnits.Sigla(unidade.Value),
            // As vistas reconhecidas primeiro; depois as desconhecidas, preservadas
            // do arquivo lido.
            Vistas = (vistas ?? Array.Empty<VistaGravada>()).Select(v => new VistaDto
            {
                Titulo = v.Receita.Titulo,
                Especie = v.Receita.Especie.ToString(),
                Onde = Par(v.Receita.Onde), De = Par(v.Receita.De),
                Ate = Par(v.Receita.Ate), Lado = Par(v.Receita.LadoQueSeVe),
                // [x, y, z]; vista lida sem ela cai em (0, 1, 0).
                Direcao = new double[] { v.Receita.Direcao.X, v.Receita.Direcao.Y, v.Receita.Direcao.Z },
                Profundidade = v.Receita.ProfundidadeM,
                Letra = v.Receita.Letra,
                // Só a vista de planta grava o pavimento.
                PavimentoId = v.Receita.Especie == ViewKind.Planta ? v.Receita.PavimentoId : (Guid?)null,
                Geometria = v.Geometria.ToList(),
                Extras = Copia(v.Receita.CamposDesconhecidos),
            })
            .Concat(modelo.VistasDesconhecidas.Select(j => JsonSerializer.Deserialize<VistaDto>(j, Formato)!)).ToList(),
            Pavimentos = modelo.Pavimentos.Select(p => new PavimentoDto
            {
                Id = p.Id, Nome = p.Nome, Cota = p.CotaM, PeDireito = p.PeDireitoM,
                Extras = Copia(p.CamposDesconhecidos),
            }).ToList(),
            Tipos = modelo.Tipos.Values.Select(ParaDto).ToList(),
            // Concilia os pavimentos antes de gravar os elementos.
            Elementos       = Conciliado(modelo).Elementos.Select(ParaDto)
                     .Concat(modelo.ElementosDesconhecidos.Select(j => JsonSerializer.Deserialize<ElementoDto>(j, Formato)!)).ToList(),
            Geometria = modelo.HandlesGerados.ToList(),
            Donos     = modelo.DonoDaGeometria.ToDictionary(par => par.Key.ToString(), par => par.Value),
            ConflitosAceitos = modelo.ConflitosAceitos.OrderBy(c => c, StringComparer.Ordinal).ToList(),
            VentoDaResidencia = modelo.Vento is { } v ? new VentoDto
            {
                V0 = v.V0, Categoria = v.Categoria, Vizinhanca = v.ComVizinhanca, Cidade = v.Cidade,
            } : null,
            SoloDaResidencia = modelo.Solo is { } s ? new SoloDto
            {
                Tensao = s.TensaoAdmissivelKpa, Profundidade = s.ProfundidadeM,
                ComRigidez = s.ComRigidezDoSolo, Ks = s.CoeficienteDeReacaoKnM3,
            } : null,
            Circuitos = modelo.Circuitos.Select(c => new CircuitoDto {
                Id = c.Id, Numero = c.Numero, Nome = c.Nome, Especie = c.Especie.ToString(),
                Disjuntor = c.DisjuntorA, Secao = c.SecaoMm2, Tensao = c.TensaoV,
            }).ToList(),
            Extras    = Copia(modelo.CamposDesconhecidos),
        };

        // Formato drops null members. Missing unit, wind, soil, storey id and empty extras (Copia
        // returns null for an empty dictionary) therefore leave no key in the file.
        return JsonSerializer.Serialize(dto, Formato);
    }

    /// <summary>
    /// Convenience overload that discards the error text; callers only learn success or failure.
    /// </summary>
    public static bool Gravar(BuildingModel modelo, string caminhoDoDesenho,
                              NordaVex.Core.Output.DrawingUnit? unidade = null) =>
        Gravar(modelo, caminhoDoDesenho, unidade, out _);

    /// <summary>
    /// Grava levando as VISTAS (<see cref="IReadOnlyList{VistaGravada}"/> — cada
    /// uma com a receita e os handles da malha que <see cref="LerVistas"/> devolve).
    /// </summary>
    public static bool Gravar(BuildingModel modelo, string caminhoDoDesenho,
                              NordaVex.Core.Output.DrawingUnit? unidade,
                              IReadOnlyList<VistaGravada> vistas, out string? erro) =>
        GravarInterno(modelo, caminhoDoDesenho, unidade, vistas, out erro);

    /// <summary>
    /// With vistas null, ParaJson writes only the model's unknown views. Recognised views already
    /// in the file are not carried over by this overload.
    /// </summary>
    public static bool Gravar(BuildingModel modelo, string caminhoDoDesenho,
                              NordaVex.Core.Output.DrawingUnit? unidade, out string? erro) =>
        GravarInterno(modelo, caminhoDoDesenho, unidade, vistas: null, out erro);

    /// <summary>
    /// The steps run in order: refuse a newer file, delete the file for an empty model, otherwise
    /// write. The version test must come first so that even an empty model cannot delete a file
    /// from a newer format.
    /// </summary>
    private static bool GravarInterno(BuildingModel modelo, string caminhoDoDesenho,
                              NordaVex.Core.Output.DrawingUnit? unidade,
                              IReadOnlyList<VistaGravada>? vistas, out string? erro)
    {
        erro = null;
        // The target is derived from the drawing path, so every save and read for one drawing
        // meets the same file.
        string caminho = CaminhoDe(caminhoDoDesenho);
        try
        {
            // Um arquivo de versão mais nova não é sobrescrito por esta: o informe
            // vai a quem chamou e o modelo fica preservado no disco.
            if (VersaoNoDisco(caminho) is { } versao && versao > VersaoAtual)
            {
                // Returned to the caller instead of thrown; the file on disk is left untouched.
                erro = $"O modelo ao lado deste desenho foi gravado por uma versão mais " +
                       $"nova do NordaVex (formato {versao}; esta lê até o {VersaoAtual}). " +
                       "Ele foi preservado como estava, em vez de ser sobrescrito.";
                return false;
            }

            // An empty model with no own storeys and no preserved unknown data leaves no file
            // behind, and a stale one is removed. The vistas argument plays no part in this test,
            // so views passed in are not written in this case.
            if (modelo.Vazio && !modelo.TemPavimentosProprios && !modelo.TemDadosDesconhecidos)
            {
                if (File.Exists(caminho)) File.Delete(caminho);
                return true;
            }

            // WriteAllText replaces the whole file in one call; nothing of the previous content is
            // merged except what the model itself carried over.
            File.WriteAllText(caminho, ParaJson(modelo, unidade, vistas));
            return true;
        }
        catch (Exception)
        {
            // Every exception from the version check, the deletion, ParaJson or the write ends
            // here. The exception's own text is replaced by this fixed message.
            erro = "O modelo (.flexmodel.json) não pôde ser gravado ao lado do desenho. Confira a permissão da pasta.";
            return false;
        }
    }

    /// <summary>
    /// Parses the whole file only to read "versao". It returns null both when the file is absent
    /// and when it cannot be parsed, so an unreadable file does not block a save and will be
    /// overwritten.
    /// </summary>
    private static int? VersaoNoDisco(string caminho)
    {
        try
        {
            return File.Exists(caminho)
                ? JsonSerializer.Deserialize<ArquivoDto>(File.ReadAllText(caminho), Formato)?.Versao
                : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Modelo a partir do texto JSON. Arquivo de versão mais nova lança
    /// <see cref="ModeloDeVersaoFuturaException"/>.</summary>
    public static BuildingModel DeJson(string json)
    {
        // The version is checked before any field is used. Storeys are registered before elements,
        // types before elements, and storey reconciliation runs only after all elements are in.
        var modelo = new BuildingModel();
        var dto = JsonSerializer.Deserialize<ArquivoDto>(json, Formato);
        // The JSON literal null deserialises to a null DTO and gives an empty model rather than an
        // error.
        if (dto is null) return modelo;
        // Nothing from a newer file is applied; the caller gets the exception, and Ler turns it
        // into a warning.
        if (dto.Versao > VersaoAtual)
            throw new ModeloDeVersaoFuturaException(dto.Versao, VersaoAtual);

        // The root-level extension data is kept as read so ParaJson can copy it back out on save.
        modelo.CamposDesconhecidos = dto.Extras;
        // The stored id (possibly absent) goes to GarantirPavimento together with name, level and
        // ceiling height, and each storey keeps its own unknown fields.
        foreach (var p in dto.Pavimentos)
            modelo.GarantirPavimento(p.Nome, p.Cota, p.PeDireito, p.Id).CamposDesconhecidos = p.Extras;
        // Only views with a non-blank title and an unparsable kind are kept in the model.
        // Recognised kinds are left for LerVistas, and views with a blank title are dropped on
        // both paths. Each kept view is re-encoded with Formato so ParaJson can decode it back
        // into a VistaDto.
        foreach (var visaoDesconhecida in dto.Vistas)
            if (!string.IsNullOrWhiteSpace(visaoDesconhecida.Titulo) &&
                !Enum.TryParse<ViewKind>(visaoDesconhecida.Especie, out _))
                modelo.VistasDesconhecidas.Add(JsonSerializer.SerializeToElement(visaoDesconhecida, Formato));
        // Type ids match case-insensitively here. When two types share an id, ignoring case, the
        // later one wins in this local table.
        var tipos = new Dictionary<string, ElementType>(StringComparer.OrdinalIgnoreCase);
        foreach (TipoDto td in dto.Tipos)
        {
            ElementType t = DeDto(td);
            tipos[t.Id] = t;
            modelo.Tipos[t.Id] = t;
        }
        foreach (var conflitoAceito in dto.ConflitosAceitos) modelo.ConflitosAceitos.Add(conflitoAceito);
        // Element type resolution order: types saved in this file, then the built-in catalogue,
        // then the default wall type. An element whose "tipo" is found in neither source therefore
        // loads as a wall type.
        ElementType DoCatalogo(string id) =>
            tipos.GetValueOrDefault(id) ?? ElementTypeCatalog.Buscar(id) ?? ElementTypeCatalog.PadraoDe(ElementKind.Parede);

        // Wind data counts only with a positive V0. Category is clamped to 1..5, so a stored 7
        // becomes 5 and 0 becomes 1. A missing category arrives as 4 from the VentoDto default.
        VentoDto? vd = dto.VentoDaResidencia;
        if (vd is not null && vd.V0 > 0)
            modelo.Vento = new VentoDaResidencia(vd.V0, Math.Clamp(vd.Categoria, 1, 5),
                                                 vd.Vizinhanca, vd.Cidade);
        // Soil data counts only with a positive allowable stress. A depth of zero or less becomes
        // 1, and a missing, zero or negative Ks becomes null; the "is > 0" pattern also fails on
        // null.
        SoloDto? sd = dto.SoloDaResidencia;
        if (sd is not null && sd.Tensao > 0)
            modelo.Solo = new SoloDaResidencia(
                sd.Tensao, sd.Profundidade > 0 ? sd.Profundidade : 1, sd.ComRigidez, sd.Ks is > 0 ? sd.Ks : null);
        // A circuit saved without an id (Guid.Empty) gets a fresh Guid on each load. An unknown
        // kind text falls back to Iluminacao.
        foreach (CircuitoDto c in dto.Circuitos)
            modelo.Circuitos.Add(new Circuit(
                c.Id == Guid.Empty ? Guid.NewGuid() : c.Id, c.Numero, c.Nome,
                Enum.TryParse<CircuitKind>(c.Especie, out CircuitKind ce) ? ce : CircuitKind.Iluminacao,
                c.Disjuntor, c.Secao, c.Tensao));
        // Each element DTO either becomes a model element or, when DeDto returns null for an
        // unknown "especie", is stored as raw JSON in ElementosDesconhecidos for the next save.
        foreach (ElementoDto ed in dto.Elementos)
        {
            BuildingElement? e = DeDto(ed, DoCatalogo);
            if (e is not null)
            {
                // O que o leitor não entendeu (campos/filhos de uma versão a mais)
                // vai junto para o próximo salvar.
                e.CamposDesconhecidos = ed.Extras;
                // A missing storey id becomes Guid.Empty, which ParaDto writes back as an absent
                // "pavimento_id".
                e.PavimentoId = ed.PavimentoId ?? Guid.Empty;
                modelo.Elementos.Add(e);
            }
            else
                modelo.ElementosDesconhecidos.Add(JsonSerializer.SerializeToElement(ed, Formato));
        }
        // Runs once every element is present, so it sees the full element list; ParaJson repeats
        // it before each save.
        modelo.ConciliarPavimentos();
        modelo.HandlesGerados.AddRange(dto.Geometria);
        // JSON object keys are strings, so handles are stored as decimal text. A key that does not
        // parse as ulong is skipped, and later duplicates overwrite earlier owners.
        foreach ((string h, Guid id) in dto.Donos)
            if (ulong.TryParse(h, out ulong handle)) modelo.DonoDaGeometria[handle] = id;

        return modelo;
    }

    /// <summary>
    /// Same as the two-argument overload with the warning discarded.
    /// </summary>
    public static BuildingModel Ler(string caminhoDoDesenho) => Ler(caminhoDoDesenho, out _);

    /// <summary>
    /// Lê o modelo do desenho. Se o JSON não abre (JSON inválido, forma
    /// incompatível ou versão mais nova), preserva o arquivo no lugar, abre o desenho
    /// sem modelo e entrega <paramref name="aviso"/> a quem chamou.
    /// </summary>
    public static BuildingModel Ler(string caminhoDoDesenho, out string? aviso)
    {
        aviso = null;
        string caminho = CaminhoDe(caminhoDoDesenho);
        try
        {
            // A missing file is not an error: control falls through to an empty model with no
            // warning.
            if (File.Exists(caminho)) return DeJson(File.ReadAllText(caminho));
        }
        catch (ModeloDeVersaoFuturaException novo)
        {
            // The newer-version message is kept whole and extended, and the file is neither
            // rewritten nor moved.
            aviso = novo.Message + " O desenho abriu como CAD 2D e o arquivo do modelo ficou intacto — " +
                    "atualize o NordaVex para editá-lo.";
        }
        catch (Exception)
        {
            // A warning is set only if the file still exists, so a failure on a file that has
            // since vanished opens silently.
            if (File.Exists(caminho))
                aviso = "O modelo que acompanha este desenho não pôde ser lido (arquivo danificado). " +
                        "O desenho abriu como CAD 2D.";
        }
        // Every failure and the missing-file case return a fresh empty model, never a partially
        // filled one.
        return new BuildingModel();
    }

    // ------------------------------------------------------------------ vistas

    // As vistas da casa, cada uma com a receita inteira (onde, de, até, lado,
    // direção, profundidade) e os handles da sua malha.
    /// <summary>Receita + handles da malha.</summary>
    public readonly record struct VistaGravada(ViewRecipe Receita, IReadOnlyList<ulong> Geometria);

    /// <summary>
    /// Public shape of one view entry. It is shared by the recognised views written from
    /// VistaGravada and by the unknown views held as raw JSON.
    /// </summary>
    public sealed class VistaDto
    {
        [JsonPropertyName("titulo")]       public string Titulo { get; set; } = "";
        [JsonPropertyName("especie")]      public string Especie { get; set; } = "";
        [JsonPropertyName("onde")]         public double[]? Onde { get; set; }
        [JsonPropertyName("de")]           public double[]? De { get; set; }
        [JsonPropertyName("ate")]          public double[]? Ate { get; set; }
        [JsonPropertyName("lado")]         public double[]? Lado { get; set; }
        /// <summary>
        /// Three numbers [x, y, z]. LerVistas substitutes (0, 1, 0) when fewer than three are
        /// present.
        /// </summary>
        [JsonPropertyName("direcao")]      public double[]? Direcao { get; set; }
        [JsonPropertyName("profundidade")] public double Profundidade { get; set; }
        [JsonPropertyName("letra")]        public string Letra { get; set; } = "";
        /// <summary>
        /// Omitted from the file when null; ParaJson sets it only for plan views, and LerVistas
        /// turns its absence into Guid.Empty.
        /// </summary>
        [JsonPropertyName("pavimento")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? PavimentoId { get; set; }
        [JsonPropertyName("geometria")]    public List<ulong> Geometria { get; set; } = new();
        /// <summary>
        /// Collects any view keys not declared above, so a newer file's view fields survive a load
        /// and save through ViewRecipe.CamposDesconhecidos.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extras { get; set; }
    }

    /// <summary>
    /// Lê as vistas gravadas com a receita e os handles da malha. Lista vazia sai
    /// quando o desenho nunca teve vista ou o arquivo não pôde ser lido; vista
    /// sem título ou de espécie desconhecida é ignorada.
    /// </summary>
    public static List<VistaGravada> LerVistas(string caminhoDoDesenho)
    {
        // Reads the file on its own, independently of Ler. On any exception the list is cleared,
        // so the caller gets either every recognised view or none.
        var resultado = new List<VistaGravada>();
        try
        {
            string caminho = CaminhoDe(caminhoDoDesenho);
            if (!File.Exists(caminho)) return resultado;
            ArquivoDto? dto = JsonSerializer.Deserialize<ArquivoDto>(File.ReadAllText(caminho), Formato);
            foreach (VistaDto v in dto?.Vistas ?? new())
            {
                // This filter is the reverse of the one in DeJson: here a view is kept when its
                // kind parses. A blank title or unknown kind is skipped.
                if (string.IsNullOrWhiteSpace(v.Titulo) || !Enum.TryParse<ViewKind>(v.Especie, out ViewKind especie)) continue;
                // Missing or short point arrays become the origin through Ponto. A missing storey
                // id becomes Guid.Empty, and the mesh handles are taken from the file as they are.
                resultado.Add(new VistaGravada(new ViewRecipe
                {
                    Especie = especie, Titulo = v.Titulo,
                    Onde = Ponto(v.Onde), De = Ponto(v.De), Ate = Ponto(v.Ate), LadoQueSeVe = Ponto(v.Lado),
                    Direcao = v.Direcao is { Length: >= 3 } ? new Point3(v.Direcao[0], v.Direcao[1], v.Direcao[2])
                                                             : new Point3(0, 1, 0),
                    ProfundidadeM = v.Profundidade, Letra = v.Letra, PavimentoId = v.PavimentoId ?? Guid.Empty,
                    CamposDesconhecidos = v.Extras,
                }, v.Geometria));
            }
        }
        catch (Exception) { resultado.Clear(); }
        return resultado;
    }

    /// <summary>
    /// Reads only the "unidade" key of the file. The switch is an exact, case-sensitive match, so
    /// "MM", an unknown text, a missing key, a missing file or a parse failure all give null.
    /// </summary>
    public static DrawingUnit? LerUnidade(string caminhoDoDesenho)
    {
        try
        {
            string caminho = CaminhoDe(caminhoDoDesenho);
            if (!File.Exists(caminho)) return null;
            return JsonSerializer.Deserialize<ArquivoDto>(File.ReadAllText(caminho), Formato)?.Unidade switch
            {
                "mm" => DrawingUnit.Milimetro,
                "cm" => DrawingUnit.Centimetro,
                "m"  => DrawingUnit.Metro,
                _    => (DrawingUnit?)null,
            };
        }
        catch (Exception) { return null; }
    }

    // ---------------------------------------------------------- tipos avulsos

    public static string TiposParaJson(IEnumerable<ElementType> tipos) =>
        JsonSerializer.Serialize(tipos.Select(ParaDto).ToList(), Formato);

    /// <summary>
    /// Reads a bare JSON array of types, as written by TiposParaJson. Any parse error yields an
    /// empty list, never a partial one.
    /// </summary>
    public static List<ElementType> TiposDeJson(string json)
    {
        try
        {
            var dtos = JsonSerializer.Deserialize<List<TipoDto>>(json, Formato);
            return dtos is null ? new List<ElementType>() : dtos.Select(DeDto).ToList();
        }
        catch (Exception) { return new List<ElementType>(); }
    }

    // --------------------------------------------------------------- os tipos

    private static TipoDto ParaDto(ElementType t) => new()
    {
        Extras = Copia(t.CamposDesconhecidos),
        Id = t.Id, Nome = t.Nome, Especie = t.Especie.ToString(),
        Espessura = t.EspessuraM, Largura = t.LarguraM, Altura = t.AlturaM,
        Camadas = t.Camadas.Select(c => new CamadaDto {
            Composicao = c.ComposicaoId, Descricao = c.Descricao, Unidade = c.Unidade,
            Regra = c.Regra.ToString(), Coef = c.Coef,
        }).ToList(),
        Camada = t.CamadaPropria ?? "", Simbolo = t.Simbolo.ToString(), PotenciaVA = t.PotenciaVA,
        FolgaDeApoio = t.FolgaDeApoioM, PerfilId = t.PerfilId ?? "", MassaLinearKgM = t.MassaLinearKgM,
    };

    /// <summary>
    /// Reverse of ParaDto(ElementType). Unparsable kind, symbol and layer rule fall back to Parede,
    /// Nenhum and Contagem. Empty "camada" and "perfil" strings become null, matching the "" that
    /// ParaDto writes for null.
    /// </summary>
    private static ElementType DeDto(TipoDto t) => new()
    {
        CamposDesconhecidos = t.Extras,
        Id = t.Id, Nome = t.Nome,
        Especie = Enum.TryParse(t.Especie, out ElementKind k) ? k : ElementKind.Parede,
        EspessuraM = t.Espessura, LarguraM = t.Largura, AlturaM = t.Altura,
        CamadaPropria = t.Camada.Length > 0 ? t.Camada : null,
        Simbolo = Enum.TryParse(t.Simbolo, out SymbolKind sk) ? sk : SymbolKind.Nenhum,
        PotenciaVA = t.PotenciaVA, FolgaDeApoioM = t.FolgaDeApoio,
        PerfilId = t.PerfilId.Length > 0 ? t.PerfilId : null, MassaLinearKgM = t.MassaLinearKgM,
        Camadas = t.Camadas.Select(c => new MeasureLayer(c.Composicao, c.Descricao, c.Unidade,
            Enum.TryParse(c.Regra, out MeasureRule r) ? r : MeasureRule.Contagem, c.Coef)).ToList(),
    };

    // -------------------------------------------------------------- elementos

    /// <summary>Concilia os pavimentos do modelo e o devolve.</summary>
    private static BuildingModel Conciliado(BuildingModel modelo)
    {
        // The model is changed in place, not copied; the same instance is returned so the call can
        // sit inside an object initializer.
        modelo.ConciliarPavimentos();
        return modelo;
    }

    // ------------------------------------- retrato de UM elemento (inspetor)

    /// <summary>O elemento no formato GRAVADO, em uma linha — os MESMOS nomes
    /// do <c>.flexmodel.json</c>, para o inspetor de parâmetros mostrar.</summary>
    internal static string ImpressaoDoElemento(BuildingElement e) =>
        JsonSerializer.Serialize(ParaDto(e), FormatoCompacto);

    /// <summary>
    /// Also feeds the single-line inspector printout, so keys shown there match the file. Common
    /// fields are filled first, then one case adds the kind-specific ones. An element matching no
    /// case keeps "especie" empty and on reload lands in ElementosDesconhecidos.
    /// </summary>
    private static ElementoDto ParaDto(BuildingElement e)
    {
        // Guid.Empty is written as null so that an unassigned storey leaves no "pavimento_id" key.
        var dto = new ElementoDto { Id = e.Id, Tipo = e.Tipo.Id, Pavimento = e.Pavimento,
                                    PavimentoId = e.PavimentoId == Guid.Empty ? null : e.PavimentoId,
                                    Altura = e.AlturaM, Observacao = e.Observacao,
                                    Extras = Copia(e.CamposDesconhecidos) };
        switch (e)
        {
            case WallElement w:
                dto.Especie = "parede";
                dto.A = Par(w.Inicio); dto.B = Par(w.Fim);
                dto.Justificacao = w.Justificacao.ToString(); dto.Deslocamento = w.DeslocamentoM;
                // Zero offsets and the default top mode are written as null and thus omitted. On
                // read the "?? 0" and the failed TryParse of a null restore the same values, so a
                // default wall round-trips with fewer keys.
                dto.DeslocamentoDaBase = w.DeslocamentoDaBaseM != 0 ? w.DeslocamentoDaBaseM : null;
                dto.TopoDaParede = w.Topo != TopoDaParede.Altura ? w.Topo.ToString() : null;
                dto.DeslocamentoDoTopo = w.DeslocamentoDoTopoM != 0 ? w.DeslocamentoDoTopoM : null;
                dto.Vaos = w.Vaos.Select(v => new VaoDto {
                    Id = v.Id, Tipo = v.Tipo.Id, Posicao = v.Posicao, Largura = v.LarguraM, Altura = v.AlturaM,
                    Peitoril = v.PeitorilM, AbreEsquerda = v.AbreParaEsquerda, DobradicaNoInicio = v.DobradicaNoInicio,
                    Observacao = v.Observacao, Extras = Copia(v.CamposDesconhecidos) }).ToList();
                break;
            case ColumnElement c:
                dto.Especie = "pilar"; dto.A = Par(c.Centro); dto.Rotacao = c.Rotacao;
                break;
            case StairElement s:
                dto.Especie = "escada"; dto.A = Par(s.Inicio); dto.B = Par(s.Fim);
                dto.LarguraDaEscada = s.LarguraM; dto.CotaDoPeDaEscada = s.CotaDoPeM;
                dto.EspelhosDaEscada = s.EspelhosFixos;
                break;
            case BeamElement b:
                dto.Especie = "viga"; dto.A = Par(b.Inicio); dto.B = Par(b.Fim);
                break;
            case TrussElement tr:
                dto.Especie = "tesoura"; dto.A = Par(tr.Inicio); dto.B = Par(tr.Fim);
                dto.Aguas = tr.Aguas; dto.Inclinacao = tr.InclinacaoPercentual;
                // The loose truss fields are written alongside the full "tesoura" block. On read
                // the block takes precedence, and the loose fields are used only when it is
                // absent.
                dto.AlturaNoApoio = tr.AlturaNoApoioM; dto.EspacamentoDosNos = tr.EspacamentoDosNosM;
                // A geometria da tesoura vai inteira: parâmetros, personalização e perfis.
                dto.Tesoura = TrussJson.DeParametros(tr.Parametros, tr.Personalizada, tr.Perfis);
                break;
            case PurlinElement p:
                dto.Especie = "terca"; dto.A = Par(p.Inicio); dto.B = Par(p.Fim); dto.Cota = p.CotaM;
                break;
            case PileElement pl:
                dto.Especie = "estaca"; dto.A = Par(pl.Centro);
                break;
            case RoomElement r:
                dto.Especie = "ambiente"; dto.NomeDoAmbiente = r.Nome; dto.NumeroDoAmbiente = r.Numero;
                dto.UsoDoAmbiente = r.Uso; dto.A = Par(r.Semente);
                dto.Contorno = r.Contorno.Select(Par).ToList(); dto.ContornoFixo = r.ContornoFixo;
                            dto.AmbienteAberto = r.Aberto;
                break;
            case TerrainElement t:
                dto.Especie = "terreno";
                // Each surveyed point becomes an [x, y, level] triple. The platform outline reuses
                // the shared "contorno" key.
                dto.PontosCotados = t.Pontos.Select(p => new[] { p.Posicao.X, p.Posicao.Y, p.CotaM }).ToList();
                dto.Contorno = t.Plataforma.Select(Par).ToList();
                dto.Equidistancia = t.EquidistanciaM; dto.NivelDaPlataforma = t.NivelDaPlataformaM;
                break;
            case FurnitureElement f:
                dto.Especie = "mobiliario"; dto.A = Par(f.Posicao); dto.Rotacao = f.Rotacao;
                break;
            case DeviceElement d:
                dto.Especie = "ponto"; dto.A = Par(d.Posicao); dto.Rotacao = d.Rotacao;
                dto.AlturaDeMontagem = d.AlturaDeMontagemM; dto.Circuito = d.CircuitoId;
                dto.Comando = d.Comando; dto.Ambiente = d.Ambiente; dto.PotenciaVA = d.PotenciaVA;
                dto.Pessoas = d.Pessoas; dto.PotenciaGasKcalH = d.PotenciaGasKcalH;
                dto.EquipamentosExtraW = d.EquipamentosExtraW; dto.SolDaTarde = d.SolDaTarde;
                break;
            case NetworkElement n:
                // A network's path is stored under the "contorno" key, the same key rooms, terrain
                // and areas use for outlines.
                dto.Especie = "rede"; dto.Contorno = n.Caminho.Select(Par).ToList();
                dto.Circuitos = n.Circuitos.ToList();
                dto.Condutores = n.Condutores.Select(c => new CondutorDto {
                    Secao = c.SecaoMm2, Quantidade = c.Quantidade, Funcao = c.Funcao }).ToList();
                break;
            case AreaElement ar:
                dto.Especie = "area";
                dto.Contorno = ar.Contorno.Select(Par).ToList();
                // Each hole is its own list of [x, y] pairs, giving a list of lists in the file.
                dto.Furos = ar.Furos.Select(f => f.Select(Par).ToList()).ToList();
                dto.Inclinacao = ar.InclinacaoPercentual;
                dto.InclinacoesPorAresta = ar.InclinacoesPorAresta.ToList();
                dto.Desnivel = ar.DesnivelM;
                break;
        }
        return dto;
    }

    /// <summary>
    /// Returns null for any "especie" not listed, which the caller treats as an unknown element to
    /// preserve. Types are resolved through the supplied function, so DeJson's fallback order
    /// applies to every element and opening.
    /// </summary>
    private static BuildingElement? DeDto(ElementoDto d, Func<string, ElementType> tipo)
    {
        switch (d.Especie)
        {
            case "parede":
                var w = new WallElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Inicio = Ponto(d.A), Fim = Ponto(d.B),
                    Justificacao = Enum.TryParse(d.Justificacao, out WallLocationLine j) ? j : WallLocationLine.Eixo,
                    DeslocamentoM = d.Deslocamento, DeslocamentoDaBaseM = d.DeslocamentoDaBase ?? 0,
                    Topo = Enum.TryParse(d.TopoDaParede, out TopoDaParede tp) ? tp : TopoDaParede.Altura,
                    DeslocamentoDoTopoM = d.DeslocamentoDoTopo ?? 0 };
                // Openings take the wall's storey name, because VaoDto has no storey field of its
                // own.
                foreach (var v in d.Vaos) w.Vaos.Add(new OpeningElement { Id = v.Id, Tipo = tipo(v.Tipo), Pavimento = d.Pavimento,
                    Posicao = v.Posicao, LarguraM = v.Largura, AlturaM = v.Altura,
                    PeitorilM = v.Peitoril, AbreParaEsquerda = v.AbreEsquerda, DobradicaNoInicio = v.DobradicaNoInicio, Observacao = v.Observacao,
                    CamposDesconhecidos = v.Extras });
                return w;
            case "pilar":
                return new ColumnElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Centro = Ponto(d.A), Rotacao = d.Rotacao };
            case "escada":
                return new StairElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Inicio = Ponto(d.A), Fim = Ponto(d.B), LarguraM = d.LarguraDaEscada,
                    CotaDoPeM = d.CotaDoPeDaEscada, EspelhosFixos = d.EspelhosDaEscada };
            case "viga":
                return new BeamElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Inicio = Ponto(d.A), Fim = Ponto(d.B) };
            case "tesoura":
                var tesoura = new TrussElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Inicio = Ponto(d.A), Fim = Ponto(d.B) };
                // With a "tesoura" block, parameters, custom geometry and profiles come from it,
                // and the loose aguas/inclinacao fields are not read on this branch.
                if (d.Tesoura is { } tj)
                {
                    // A geometria vem inteira do JSON.
                    tesoura.Parametros = TrussJson.Parametros(tj, 15);
                    tesoura.Personalizada = TrussJson.Geometria(tj.Personalizada);
                    tesoura.Perfis = TrussJson.Perfis(tj);
                }
                else
                {
                    // Sem a geometria, valem os campos soltos (ou os padrões).
                    tesoura.Aguas = d.Aguas > 0 ? d.Aguas : 2;
                    // Each loose field falls back when zero or negative: a file with aguas 0 and
                    // inclinacao 0 yields 2 waters, 10 percent slope, 0.2 m support height and 2 m
                    // node spacing.
                    tesoura.InclinacaoPercentual = d.Inclinacao > 0 ? d.Inclinacao : 10;
                    tesoura.AlturaNoApoioM = d.AlturaNoApoio > 0 ? d.AlturaNoApoio : 0.2;
                    tesoura.EspacamentoDosNosM = d.EspacamentoDosNos > 0 ? d.EspacamentoDosNos : 2;
                }
                return tesoura;
            case "terca":
                return new PurlinElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Inicio = Ponto(d.A), Fim = Ponto(d.B), CotaM = d.Cota };
            case "estaca":
                return new PileElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Centro = Ponto(d.A) };
            case "terreno":
                // A non-positive contour interval becomes 0.5. Surveyed points with fewer than
                // three numbers are skipped, while short outline entries become the origin.
                var terreno = new TerrainElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    EquidistanciaM = d.Equidistancia > 0 ? d.Equidistancia : 0.5,
                    NivelDaPlataformaM = d.NivelDaPlataforma };
                foreach (double[] p in d.PontosCotados.Where(p => p is { Length: >= 3 }))
                    terreno.Pontos.Add(new PontoCotado(new Point2(p[0], p[1]), p[2]));
                terreno.Plataforma.AddRange(d.Contorno.Select(Ponto));
                return terreno;
            case "ambiente":
                var no = new RoomElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Nome = d.NomeDoAmbiente, Numero = d.NumeroDoAmbiente, Uso = d.UsoDoAmbiente, Semente = Ponto(d.A),
                    ContornoFixo = d.ContornoFixo, Aberto = d.AmbienteAberto };
                no.Contorno.AddRange(d.Contorno.Select(Ponto));
                return no;
            case "mobiliario":
                return new FurnitureElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Posicao = Ponto(d.A), Rotacao = d.Rotacao };
            case "ponto":
                return new DeviceElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                    Posicao = Ponto(d.A), Rotacao = d.Rotacao, AlturaDeMontagemM = d.AlturaDeMontagem,
                    CircuitoId = d.Circuito, Comando = d.Comando, Ambiente = d.Ambiente, PotenciaVA = d.PotenciaVA,
                    Pessoas = d.Pessoas, PotenciaGasKcalH = d.PotenciaGasKcalH,
                    EquipamentosExtraW = d.EquipamentosExtraW, SolDaTarde = d.SolDaTarde };
            case "rede":
                var rede = new NetworkElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao };
                // The path comes from "contorno", the key ParaDto uses for networks.
                rede.Caminho.AddRange(d.Contorno.Select(Ponto));
                rede.Circuitos.AddRange(d.Circuitos);
                rede.Condutores.AddRange(d.Condutores.Select(c => new Conductor(c.Secao, c.Quantidade, c.Funcao)));
                return rede;
            case "area":
                var ar = new AreaElement { Id = d.Id, Tipo = tipo(d.Tipo), Pavimento = d.Pavimento, AlturaM = d.Altura, Observacao = d.Observacao,
                                            InclinacaoPercentual = d.Inclinacao, DesnivelM = d.Desnivel };
                ar.InclinacoesPorAresta.AddRange(d.InclinacoesPorAresta);
                ar.Contorno.AddRange(d.Contorno.Select(Ponto));
                foreach (List<double[]> furo in d.Furos) ar.Furos.Add(furo.Select(Ponto).ToList());
                return ar;
            // Unknown kinds fall here, including the empty kind ParaDto leaves for unmatched
            // element classes.
            default: return null;
        }
    }

    // ----------------------------------------------------------------- soporte

    private static Dictionary<string, JsonElement>? Copia(IReadOnlyDictionary<string, JsonElement>? campos) =>
        campos is null || campos.Count == 0 ? null : new Dictionary<string, JsonElement>(campos);
    /// <summary>
    /// Drops any third coordinate; points are stored as [x, y] pairs.
    /// </summary>
    private static double[] Par(Point2 p) => new[] { p.X, p.Y };
    /// <summary>
    /// A null array or one with fewer than two numbers maps to the origin instead of failing, so a
    /// damaged point does not stop the load.
    /// </summary>
    private static Point2 Ponto(double[] p) => p is { Length: >= 2 } ? new Point2(p[0], p[1]) : Point2.Origin;

    /// <summary>
    /// Root of the file. Every list defaults to empty, so missing sections read as empty instead of
    /// null.
    /// </summary>
    private sealed class ArquivoDto
    {
        /// <summary>
        /// Defaults to the current version, so a file without "versao" passes the version checks.
        /// </summary>
        [JsonPropertyName("versao")]          public int Versao { get; set; } = VersaoAtual;
        [JsonPropertyName("unidade")]         public string? Unidade { get; set; }
        [JsonPropertyName("vento_residencia")] public VentoDto? VentoDaResidencia { get; set; }
        [JsonPropertyName("solo_residencia")]  public SoloDto? SoloDaResidencia { get; set; }
        [JsonPropertyName("vistas")]          public List<VistaDto> Vistas { get; set; } = new();
        [JsonPropertyName("pavimentos")]      public List<PavimentoDto> Pavimentos { get; set; } = new();
        [JsonPropertyName("tipos")]           public List<TipoDto> Tipos { get; set; } = new();
        [JsonPropertyName("elementos")]       public List<ElementoDto> Elementos { get; set; } = new();
        [JsonPropertyName("geometria")]       public List<ulong> Geometria { get; set; } = new();
        /// <summary>
        /// JSON object keys must be strings, hence the string-keyed dictionary that DeJson parses
        /// back into ulong handles.
        /// </summary>
        [JsonPropertyName("donos")]           public Dictionary<string, Guid> Donos { get; set; } = new();
        [JsonPropertyName("circuitos")]        public List<CircuitoDto> Circuitos { get; set; } = new();
        [JsonPropertyName("conflitos_aceitos")] public List<string> ConflitosAceitos { get; set; } = new();

        /// <summary>
        /// Root keys not declared here are captured and written back by ParaJson through Copia.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extras { get; set; }
    }

    private sealed class SoloDto
    {
        [JsonPropertyName("tensao_kpa")]      public double Tensao { get; set; }
        /// <summary>
        /// Default depth 1.0 m, the same value DeJson substitutes for a non-positive depth.
        /// </summary>
        [JsonPropertyName("profundidade")]    public double Profundidade { get; set; } = 1.0;
        [JsonPropertyName("com_rigidez")]     public bool ComRigidez { get; set; }
        [JsonPropertyName("ks")]              public double? Ks { get; set; }
    }

    private sealed class VentoDto
    {
        [JsonPropertyName("v0")]         public double V0 { get; set; }
        /// <summary>
        /// Missing category reads as 4 before DeJson clamps it into 1..5.
        /// </summary>
        [JsonPropertyName("categoria")]  public int Categoria { get; set; } = 4;
        [JsonPropertyName("vizinhanca")] public bool Vizinhanca { get; set; }
        [JsonPropertyName("cidade")]     public string? Cidade { get; set; }
    }

    private sealed class PavimentoDto
    {
        [JsonPropertyName("id")]         public Guid? Id { get; set; }
        [JsonPropertyName("nome")]       public string Nome { get; set; } = "";
        [JsonPropertyName("cota")]       public double Cota { get; set; }
        /// <summary>
        /// A storey without "pe_direito" reads with a 2.8 m ceiling height.
        /// </summary>
        [JsonPropertyName("pe_direito")] public double PeDireito { get; set; } = 2.8;
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extras { get; set; }
    }

    private sealed class CamadaDto
    {
        [JsonPropertyName("composicao")] public string Composicao { get; set; } = "";
        [JsonPropertyName("descricao")]  public string Descricao { get; set; } = "";
        /// <summary>
        /// Layer defaults: unit "un", rule "Contagem" and coefficient 1 when the keys are absent.
        /// </summary>
        [JsonPropertyName("unidade")]    public string Unidade { get; set; } = "un";
        [JsonPropertyName("regra")]      public string Regra { get; set; } = "Contagem";
        [JsonPropertyName("coef")]       public double Coef { get; set; } = 1;
    }

    private sealed class TipoDto
    {
        [JsonPropertyName("id")]          public string Id { get; set; } = "";
        [JsonPropertyName("nome")]        public string Nome { get; set; } = "";
        [JsonPropertyName("especie")]     public string Especie { get; set; } = "Parede";
        [JsonPropertyName("espessura")]   public double Espessura { get; set; }
        [JsonPropertyName("largura")]     public double Largura { get; set; }
        [JsonPropertyName("altura")]      public double Altura { get; set; }
        [JsonPropertyName("camadas")]     public List<CamadaDto> Camadas { get; set; } = new();
        [JsonPropertyName("camada")]      public string Camada { get; set; } = "";
        [JsonPropertyName("simbolo")]     public string Simbolo { get; set; } = SymbolKind.Nenhum.ToString();
        [JsonPropertyName("potencia_va")] public double PotenciaVA { get; set; }
        /// <summary>
        /// Missing support clearance reads as 0.4.
        /// </summary>
        [JsonPropertyName("folga_de_apoio")] public double FolgaDeApoio { get; set; } = 0.4;
        [JsonPropertyName("perfil")]      public string PerfilId { get; set; } = "";
        [JsonPropertyName("massa_linear_kgm")] public double MassaLinearKgM { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extras { get; set; }
    }

    private sealed class VaoDto
    {
        [JsonPropertyName("id")]            public Guid Id { get; set; }
        [JsonPropertyName("tipo")]          public string Tipo { get; set; } = "";
        [JsonPropertyName("posicao")]       public double Posicao { get; set; }
        [JsonPropertyName("largura")]       public double Largura { get; set; }
        [JsonPropertyName("altura")]        public double Altura { get; set; }
        [JsonPropertyName("peitoril")]      public double Peitoril { get; set; }
        /// <summary>
        /// Both opening flags default to true when the keys are absent.
        /// </summary>
        [JsonPropertyName("abre_esquerda")] public bool AbreEsquerda { get; set; } = true;
        [JsonPropertyName("dobradica_inicio")] public bool DobradicaNoInicio { get; set; } = true;
        [JsonPropertyName("observacao")]    public string Observacao { get; set; } = "";
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extras { get; set; }
    }

    private sealed class ElementoDto
    {
        [JsonPropertyName("id")]          public Guid Id { get; set; }
        [JsonPropertyName("especie")]     public string Especie { get; set; } = "";
        [JsonPropertyName("tipo")]        public string Tipo { get; set; } = "";
        [JsonPropertyName("pavimento")]   public string Pavimento { get; set; } = "";
        [JsonPropertyName("pavimento_id")] public Guid? PavimentoId { get; set; }
        [JsonPropertyName("altura")]      public double Altura { get; set; }
        [JsonPropertyName("observacao")]  public string Observacao { get; set; } = "";
        [JsonPropertyName("a")]            public double[]? A { get; set; }
        [JsonPropertyName("b")]            public double[]? B { get; set; }
        /// <summary>
        /// A wall without "justificacao" reads with the Eixo location line.
        /// </summary>
        [JsonPropertyName("justificacao")] public string Justificacao { get; set; } = nameof(WallLocationLine.Eixo);
        [JsonPropertyName("deslocamento")] public double Deslocamento { get; set; }
        [JsonPropertyName("base_deslocamento_m")] public double? DeslocamentoDaBase { get; set; }
        [JsonPropertyName("topo_da_parede")]        public string? TopoDaParede { get; set; }
        [JsonPropertyName("topo_deslocamento_m")]   public double? DeslocamentoDoTopo { get; set; }
        [JsonPropertyName("altura_montagem")] public double AlturaDeMontagem { get; set; }
        [JsonPropertyName("circuito")]    public Guid Circuito { get; set; }
        [JsonPropertyName("comando")]     public string Comando { get; set; } = "";
        [JsonPropertyName("ambiente")]    public string Ambiente { get; set; } = "";
        [JsonPropertyName("potencia_va")]          public double PotenciaVA { get; set; }
        [JsonPropertyName("pessoas")]               public int Pessoas { get; set; }
        [JsonPropertyName("potencia_gas_kcal_h")]   public double PotenciaGasKcalH { get; set; }
        [JsonPropertyName("equipamentos_extra_w")]  public double EquipamentosExtraW { get; set; }
        [JsonPropertyName("sol_da_tarde")]          public bool SolDaTarde { get; set; }
        [JsonPropertyName("rotacao")]     public double Rotacao { get; set; }
        [JsonPropertyName("inclinacao")]  public double Inclinacao { get; set; }
        [JsonPropertyName("inclinacoes")] public List<double> InclinacoesPorAresta { get; set; } = new();
        [JsonPropertyName("desnivel")]    public double Desnivel { get; set; }
        [JsonPropertyName("aguas")]       public int Aguas { get; set; }
        [JsonPropertyName("altura_no_apoio")]   public double AlturaNoApoio { get; set; }
        [JsonPropertyName("espacamento_dos_nos")] public double EspacamentoDosNos { get; set; }
        [JsonPropertyName("tesoura")]             public TesouraJson? Tesoura { get; set; }
        [JsonPropertyName("cota")]        public double Cota { get; set; }
        [JsonPropertyName("largura_escada")]    public double LarguraDaEscada { get; set; }
        [JsonPropertyName("cota_pe_escada")]    public double CotaDoPeDaEscada { get; set; }
        [JsonPropertyName("espelhos_escada")]   public int EspelhosDaEscada { get; set; }
        [JsonPropertyName("pontos_cotados")]     public List<double[]> PontosCotados { get; set; } = new();
        [JsonPropertyName("equidistancia")]      public double Equidistancia { get; set; }
        [JsonPropertyName("nivel_plataforma")]   public double NivelDaPlataforma { get; set; }
        [JsonPropertyName("contorno")]    public List<double[]> Contorno { get; set; } = new();
        [JsonPropertyName("ambiente_nome")]    public string NomeDoAmbiente { get; set; } = "";
        [JsonPropertyName("ambiente_numero")]  public string NumeroDoAmbiente { get; set; } = "";
        [JsonPropertyName("ambiente_uso")]     public string UsoDoAmbiente { get; set; } = "";
        [JsonPropertyName("contorno_fixo")]    public bool ContornoFixo { get; set; }
        [JsonPropertyName("ambiente_aberto")]  public bool AmbienteAberto { get; set; }
        [JsonPropertyName("furos")]  public List<List<double[]>> Furos { get; set; } = new();
        [JsonPropertyName("vaos")]        public List<VaoDto> Vaos { get; set; } = new();
        [JsonPropertyName("circuitos")]   public List<Guid> Circuitos { get; set; } = new();
        [JsonPropertyName("condutores")]  public List<CondutorDto> Condutores { get; set; } = new();
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extras { get; set; }
    }

    private sealed class CondutorDto
    {
        [JsonPropertyName("secao_mm2")] public double Secao { get; set; }
        /// <summary>
        /// A conductor entry without "qtd" counts as one conductor.
        /// </summary>
        [JsonPropertyName("qtd")]       public int Quantidade { get; set; } = 1;
        [JsonPropertyName("funcao")]    public string Funcao { get; set; } = "";
    }

    private sealed class CircuitoDto
    {
        [JsonPropertyName("id")]        public Guid Id { get; set; }
        [JsonPropertyName("numero")]    public int Numero { get; set; }
        [JsonPropertyName("nome")]      public string Nome { get; set; } = "";
        [JsonPropertyName("especie")]   public string Especie { get; set; } = CircuitKind.Iluminacao.ToString();
        [JsonPropertyName("disjuntor_a")] public int Disjuntor { get; set; }
        [JsonPropertyName("secao_mm2")] public double Secao { get; set; }
        /// <summary>
        /// A circuit without "tensao_v" reads as 127.
        /// </summary>
        [JsonPropertyName("tensao_v")]  public int Tensao { get; set; } = 127;
    }

    /// <summary>
    /// Options used for every file read and write. Key matching on read ignores case, output is
    /// indented, and null members are omitted. The inspector printout uses a separate one-line set.
    /// </summary>
    private static readonly JsonSerializerOptions Formato = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Impressão em UMA linha, para o inspetor.
    private static readonly JsonSerializerOptions FormatoCompacto = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
