/*
 * Converts a free-form structure (nodes, members, groups, load cases and work planes, plus project
 * metadata and options) to and from indented JSON by way of private DTO classes. ParaJson maps the
 * model field by field into an EstruturaDto and turns values equal to their defaults into null, so
 * the serializer leaves them out of the file. DeJson runs the other way: it checks "tipo" and
 * "versao", then rebuilds nodes, members, cases, options, planes and groups, putting defaults in
 * for missing or out-of-range values and dropping entries that point at nonexistent nodes or
 * members. Members and loads refer to nodes and members by list position, so list order is part of
 * the format. TipoDoArquivo lets a caller check the "tipo" field before choosing a reader, and
 * Gravar/Ler wrap the file I/O.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Ancoragem;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre;

/// <summary>
/// Arquivo de uma estrutura livre: nós, barras, grupos, casos de carga e planos de trabalho.
///
/// Este arquivo grava as FORÇAS, não as combinações: cada caso leva o seu tipo e, se houver,
/// os seus fatores ψ0/ψ1/ψ2.
/// </summary>
public static class ArquivoLivre
{
    /// <summary>
    /// Written into every file; DeJson accepts this version and any lower one, and throws
    /// CalculoDeVersaoFuturaException for a higher one.
    /// </summary>
    public const int VersaoAtual = 1;
    /// <summary>
    /// Stored under "tipo"; DeJson compares it ordinally and ignoring case, so "LIVRE" is also
    /// accepted.
    /// </summary>
    public const string Tipo = "livre";

    // indentado — o engenheiro precisa ler e mexer noutra ferramenta
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // o seletor lê este campo antes de ler o resto
    public static string TipoDoArquivo(string json)
    {
        // Only JsonException is caught, so malformed text falls through to the fallback below
        // instead of propagating.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root must be an object whose "tipo" is a JSON string; {"tipo": 5} or an array
            // root both fall through to "galpao".
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("tipo", out var t)
                && t.ValueKind == JsonValueKind.String)
                return t.GetString() ?? "galpao";
        }
        catch (JsonException) { }
        // Shared fallback for malformed text and for objects without a usable "tipo".
        return "galpao"; // arquivos antigos não têm o campo "tipo"
    }

    /// <summary>
    /// Each nullable DTO field set to null here is dropped from the output by WhenWritingNull, and
    /// DeJson restores the same default when the field is absent. Examples: Soldada is written as
    /// null and read back as Soldada, a turn angle with |giro| ≤ 1e-12 is omitted and read back as
    /// 0, and the foundation is omitted only when its type is Nenhuma and it equals a freshly
    /// constructed DadosDaFundacaoLivre. Nodes and members keep model order, so the indices A and B
    /// stay valid in the file.
    /// </summary>
    public static string ParaJson(EstruturaGravada e)
    {
        var m = e.Modelo;

        var dto = new EstruturaDto
        {
            Tipo = Tipo,
            Versao = VersaoAtual,
            Programa = "RaltaVik " + Normas.VersaoDoPrograma,
            Obra = e.Obra,
            Descricao = e.Descricao.Length > 0 ? e.Descricao : null,
            Cliente = e.Cliente,
            Responsavel = e.Responsavel,

            // de onde o modelo veio — o texto e os parâmetros do gerador
            Origem = m.Origem.Length > 0 ? m.Origem : null,
            ParametrosDaOrigem = m.ParametrosDaOrigem.Count > 0
                ? m.ParametrosDaOrigem.ToDictionary(k => k.Key, k => k.Value) : null,

            AcoDosDobrados = m.Opcoes.AcoDosDobrados.Nome,
            SegundaOrdem = m.Opcoes.SegundaOrdem,
            FatorCritico = m.Opcoes.FatorCritico,
            LigacaoDosNos = m.Opcoes.LigacaoDosNos == LigacaoDosNos.Soldada ? null : "parafusada",

            // fundação no padrão não vai para o arquivo, mantendo-o pequeno e legível
            Fundacao = m.Opcoes.Fundacao.Tipo == TipoDeFundacaoLivre.Nenhuma
                       && m.Opcoes.Fundacao == new DadosDaFundacaoLivre()
                ? null : FundacaoDto.De(m.Opcoes.Fundacao),

            Nos = m.Nos.Select(n => new NoDto
            {
                X = n.X, Y = n.Y, Z = n.Z,
                Apoio = n.Apoio.AlgumTravado ? Apoio(n.Apoio) : null,
                Rotulo = n.Rotulo.Length > 0 ? n.Rotulo : null,
                Limite = n.DeslocamentoLimiteMm,
                SemBase = n.SemBase ? true : null,
                Fixacao = n.Fixacao is { } f ? FixacaoDto.De(f) : null
            }).ToList(),

            Barras = m.Barras.Select(b => new BarraDto
            {
                A = b.A, B = b.B,
                Grupo = b.Grupo.Length > 0 ? b.Grupo : null,
                Papel = b.Papel.ToString(),
                Giro = System.Math.Abs(b.GiroGraus) > 1e-12 ? b.GiroGraus : null,
                LiberacoesNoInicio = b.LiberacoesNoInicio != Liberacao.Nenhuma ? b.LiberacoesNoInicio.ToString() : null,
                LiberacoesNoFim = b.LiberacoesNoFim != Liberacao.Nenhuma ? b.LiberacoesNoFim.ToString() : null,
                SoTracao = b.SoTracao ? true : null,
                KForte = b.KForte, KFraco = b.KFraco,
                LForte = b.LForteM, LFraco = b.LFracoM, Lb = b.LbM, Flecha = b.DivisorDaFlecha
            }).ToList(),

            Grupos = m.Grupos.Select(g => new GrupoDto
            {
                Nome = g.Nome,
                Perfil = g.PerfilFixo,
                Tipos = TiposDePerfilExtensoes.Todos
                            .Where(t => (g.Tipos & t) != 0)
                            .Select(t => t.ToString()).ToList(),
                BarraRedonda = g.BarraRedonda ? true : null,
                PecaComprada = g.PecaComprada ? true : null,
                Concreto = g.Concreto is { } c ? new ConcretoDto
                {
                    Fck = c.Fck,
                    B = c.BM, H = c.HM,
                    // a classe de agressividade é do grupo, não do projeto
                    Classe = (int)c.Classe
                } : null
            }).ToList(),

            Planos = m.Planos.Count == 0 ? null
                : m.Planos.Select(p => new PlanoDto
                {
                    Nome = p.Nome,
                    Origem = [p.Origem.X, p.Origem.Y, p.Origem.Z],
                    U = [p.U.X, p.U.Y, p.U.Z],
                    V = [p.V.X, p.V.Y, p.V.Z]
                }).ToList(),

            Casos = m.Casos.Select(c =>
            {
                // ψ factors are stored as a three-element array [ψ0, ψ1, ψ2] only when the case
                // has coefficients. A load whose runtime type CargaDto.De does not map yields null
                // and is left out of the saved case.
                var dto = new CasoDto
                {
                    Nome = c.Nome,
                    Tipo = c.Tipo.ToString(),
                    Psi = c.Coeficientes is { } k ? [k.Psi0, k.Psi1, k.Psi2] : null,
                    Excludente = c.GrupoExcludente.Length > 0 ? c.GrupoExcludente : null,

                    Cargas = c.Cargas
                               .Select(CargaDto.De)
                               .Where(x => x is not null).Select(x => x!).ToList()
                };
                return dto;
            }).ToList()
        };
        // Uses the shared options: indented output with null properties omitted.
        return System.Text.Json.JsonSerializer.Serialize(dto, Opcoes);
    }

    /// <summary>
    /// The steps run in dependency order. Nodes come first because members are validated against
    /// nos.Count, and cases come after members because their loads are checked against both the
    /// node count and the count of kept members. A malformed document makes the serializer throw a
    /// JsonException that this method does not catch.
    /// </summary>
    public static EstruturaGravada DeJson(string json)
    {
        // The JSON literal null deserializes to a null DTO and is reported as an empty file.
        var d = System.Text.Json.JsonSerializer.Deserialize<EstruturaDto>(json, Opcoes)
                ?? throw new InvalidDataException("O arquivo está vazio.");
        // A missing "tipo" stays "" and fails this check, so such a file is treated as a galpão
        // file, matching the fallback in TipoDoArquivo.
        if (!string.Equals(d.Tipo, Tipo, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Este arquivo é de um galpão, não de uma estrutura livre.");
        // A missing "versao" deserializes to 0 and passes.
        if (d.Versao > VersaoAtual)
            throw new CalculoDeVersaoFuturaException(d.Versao);

        // Restraints come from the six-character string (absent means Livre). A displacement limit
        // of zero or less becomes null, which means no limit is stored.
        var nos = (d.Nos ?? []).Select(n => new NoLivre(n.X, n.Y, n.Z)
        {
            Apoio = n.Apoio is { } a ? Apoio(a) : Apoio3D.Livre,
            Rotulo = n.Rotulo ?? "",
            DeslocamentoLimiteMm = n.Limite is { } l && l > 0 ? l : null,
            SemBase = n.SemBase ?? false,
            Fixacao = n.Fixacao?.Para()
        }).ToList();

        var barras = new List<BarraLivre>();

        // barra com nó fora da lista, ou com os dois extremos no mesmo nó, fica de fora
        foreach (var b in d.Barras ?? [])
        {
            // Indices must lie in 0..nos.Count-1 and be distinct; "a" and "b" are non-nullable, so
            // a member missing both reads as 0–0 and is skipped here.
            if (b.A < 0 || b.B < 0 || b.A >= nos.Count || b.B >= nos.Count || b.A == b.B)
                continue;

            // An unrecognised Papel falls back to the default value of PapelLivre, and
            // unrecognised release names fall back to Nenhuma. Effective-length factors and
            // lengths go through Positivo, so 0, negatives, NaN and infinity become null. The
            // deflection divisor keeps 0 and only rejects negatives.
            barras.Add(new BarraLivre(b.A, b.B)
            {
                Grupo = b.Grupo ?? "",
                Papel = Enum.TryParse<PapelLivre>(b.Papel, out var papel) ? papel : default,
                GiroGraus = b.Giro ?? 0,
                LiberacoesNoInicio = Enum.TryParse<Liberacao>(b.LiberacoesNoInicio, out var li) ? li : Liberacao.Nenhuma,
                LiberacoesNoFim = Enum.TryParse<Liberacao>(b.LiberacoesNoFim, out var lf) ? lf : Liberacao.Nenhuma,
                SoTracao = b.SoTracao ?? false,
                KForte = Positivo(b.KForte),
                KFraco = Positivo(b.KFraco),
                LForteM = Positivo(b.LForte),
                LFracoM = Positivo(b.LFraco),
                LbM = Positivo(b.Lb),
                DivisorDaFlecha = b.Flecha is { } fl && fl >= 0 ? fl : null
            });
        }

        // Loads are checked against the counts of the lists built so far, so a member index in a
        // load refers to the position in the list of kept members. ψ factors are restored only
        // when the array has exactly three numbers; two or four give null coefficients.
        var casos = (d.Casos ?? []).Where(c => !string.IsNullOrWhiteSpace(c.Nome)).Select(c =>
        {
            // An unknown or missing load type becomes Permanente. A case without a name was
            // already dropped by the Where above.
            var caso = new CasoLivre(c.Nome, Enum.TryParse<TipoDeCarga>(c.Tipo, out var t) ? t : TipoDeCarga.Permanente)
            {
                Coeficientes = c.Psi is [_, _, _] psi ? new FatoresPsi(psi[0], psi[1], psi[2]) : null,
                GrupoExcludente = c.Excludente ?? ""
            };

            // cargas que apontam para nó ou barra inexistente ficam de fora
            return caso with { Cargas = (c.Cargas ?? [])
                .Select(x => x.Para(nos.Count, barras.Count))
                .Where(x => x is not null).Select(x => x!).ToList() };
        }).ToList();

        // The steel is found by exact name in SteelGrade.Catalogo and otherwise falls back to
        // ProfileCatalog.AcoDosDobrados. A missing FatorCritico means true, and a missing
        // SegundaOrdem reads as false because the DTO field is non-nullable.
        var opcoes = new OpcoesLivres
        {
            AcoDosDobrados = SteelGrade.Catalogo.FirstOrDefault(a => a.Nome == d.AcoDosDobrados)
                ?? ProfileCatalog.AcoDosDobrados,
            SegundaOrdem = d.SegundaOrdem,
            FatorCritico = d.FatorCritico ?? true,
            LigacaoDosNos = d.LigacaoDosNos == "parafusada" ? LigacaoDosNos.Parafusada : LigacaoDosNos.Soldada,
            Fundacao = d.Fundacao?.Para() ?? new DadosDaFundacaoLivre()
        };

        // só entram os planos com os três vetores completos: o modelo não admite plano sem origem
        var planos = (d.Planos ?? []).Where(p => !string.IsNullOrWhiteSpace(p.Nome)
                                              && p.Origem is [_, _, _] && p.U is [_, _, _] && p.V is [_, _, _])
            .Select(p => PlanoDeTrabalho.PorTresPontos(p.Nome, V3(p.Origem!), V3(p.Origem!) + V3(p.U!), V3(p.Origem!) + V3(p.V!)))
            .OfType<PlanoDeTrabalho>().ToList();

        // Each plane was rebuilt by PlanoDeTrabalho.PorTresPontos from origin, origin+U and
        // origin+V, and OfType drops any plane for which that call returned null. Groups without a
        // name are skipped.
        var modelo = new ModeloLivre
        {
            Nos = nos, Barras = barras,
            Grupos = (d.Grupos ?? []).Where(g => !string.IsNullOrWhiteSpace(g.Nome)).Select(g =>
            {
                // Profile types are ORed together; names that do not parse are ignored rather than
                // failing the group.
                var tipos = TiposDePerfil.Nenhum;
                foreach (var t in g.Tipos ?? [])
                    if (Enum.TryParse<TiposDePerfil>(t, out var tp)) tipos |= tp;

                // Concrete grade names not found by ConcreteGrade.Buscar fall back to C30. Section
                // sides are kept only as a pair: b=0.25 with h=0 sets both BM and HM to null. A
                // missing class reads as 2, and a number that is not defined in
                // ClasseDeAgressividade, such as 9, becomes II.
                var grupo = new GrupoLivre(g.Nome)
                {
                    PerfilFixo = string.IsNullOrWhiteSpace(g.Perfil) ? null : g.Perfil,

                    // grupo sem o campo tem Tipos = 0 — recebe os tipos padrão
                    Tipos = tipos == TiposDePerfil.Nenhum
                        ? GrupoLivre.TiposPadrao(PapelLivre.Outro) : tipos,
                    BarraRedonda = g.BarraRedonda ?? false,
                    PecaComprada = g.PecaComprada ?? false,
                    Concreto = g.Concreto is { } c ? new ConcretoDoGrupo
                    {
                        Fck = ConcreteGrade.Buscar(c.Fck ?? "")?.Nome ?? ConcreteGrade.C30.Nome,

                        // a seção do pilar é do grupo, como a classe de agressividade
                        // um arquivo escrito à mão pode dar 0 onde a leitura pede tamanho — o
                        // formulário impede, o arquivo não
                        BM = c.B is > 0 && c.H is > 0 ? c.B : null,
                        HM = c.B is > 0 && c.H is > 0 ? c.H : null,
                        Classe = Enum.IsDefined(typeof(ClasseDeAgressividade), c.Classe ?? 2)
                            ? (ClasseDeAgressividade)(c.Classe ?? 2) : ClasseDeAgressividade.II
                    } : null
                };

                return grupo;
            }).ToList(),
            Casos = casos,
            Opcoes = opcoes,
            Origem = d.Origem ?? "",
            Planos = planos,

            // o que o gerador escreveu
            ParametrosDaOrigem = d.ParametrosDaOrigem ?? new Dictionary<string, double>()
        };

        // Missing metadata strings become empty strings instead of null.
        var e = new EstruturaGravada(modelo, d.Obra ?? "", d.Cliente ?? "", d.Responsavel ?? "")
            { Descricao = d.Descricao ?? "" };
        return e;
    }

    /// <summary>
    /// Replaces any existing file at the path with the full JSON text.
    /// </summary>
    public static void Gravar(string caminho, EstruturaGravada e)
        => File.WriteAllText(caminho, ParaJson(e));

    /// <summary>
    /// I/O errors and the exceptions thrown by DeJson reach the caller unchanged.
    /// </summary>
    public static EstruturaGravada Ler(string caminho)
        => DeJson(File.ReadAllText(caminho));

    /// <summary>
    /// Callers check that the array has three elements before calling.
    /// </summary>
    private static Vetor3 V3(double[] a) => new(a[0], a[1], a[2]);

    // só valores positivos e finitos; o resto vale como ausente
    private static double? Positivo(double? v)
        => v is { } a && a > 0 && double.IsFinite(a) ? a : null;

    /// <summary>
    /// Character order is Ux, Uy, Uz, Rx, Ry, Rz, with '1' for restrained: a node with the three
    /// translations restrained gives "111000". It is only written when some direction is
    /// restrained.
    /// </summary>
    private static string Apoio(Apoio3D a)
        => new(new[] { a.Ux, a.Uy, a.Uz, a.Rx, a.Ry, a.Rz }.Select(x => x ? '1' : '0').ToArray());

    /// <summary>
    /// Any length other than 6 yields Livre, and any character other than '1' counts as free, so
    /// "1x1000" restrains only Ux and Uz.
    /// </summary>
    private static Apoio3D Apoio(string s)
    {
        bool B(int i) => s[i] == '1';
        return s.Length == 6 ? new Apoio3D(B(0), B(1), B(2), B(3), B(4), B(5)) : Apoio3D.Livre;
    }

    /// <summary>
    /// Foundation data in snake_case; every field is optional, and Para substitutes defaults for
    /// what is missing.
    /// </summary>
    private sealed class FundacaoDto
    {
        [JsonPropertyName("tipo")] public string? Tipo { get; set; }
        [JsonPropertyName("tensao_admissivel_kpa")] public double? Tensao { get; set; }
        [JsonPropertyName("profundidade_m")] public double? Profundidade { get; set; }
        [JsonPropertyName("peso_especifico_medio")] public double? Peso { get; set; }
        [JsonPropertyName("tangente_do_atrito")] public double? Atrito { get; set; }
        [JsonPropertyName("tipo_de_estaca")] public string? TipoDeEstaca { get; set; }
        [JsonPropertyName("diametro_da_estaca_m")] public double? Diametro { get; set; }
        [JsonPropertyName("concreto")] public string? Concreto { get; set; }
        [JsonPropertyName("aco")] public string? Aco { get; set; }
        [JsonPropertyName("sondagem")] public List<LeituraDto>? Sondagem { get; set; }

        /// <summary>
        /// Copies every field as it stands, enums by name and grades by Nome; a null sounding list
        /// stays null.
        /// </summary>
        public static FundacaoDto De(DadosDaFundacaoLivre f) => new()
        {
            Tipo = f.Tipo.ToString(),
            Tensao = f.TensaoAdmissivelKPa,
            Profundidade = f.ProfundidadeM,
            Peso = f.PesoEspecificoMedio,
            Atrito = f.TangenteDoAtrito,
            TipoDeEstaca = f.TipoDeEstaca.ToString(),
            Diametro = f.DiametroDaEstacaM,
            Concreto = f.Concreto.Nome,
            Aco = f.Aco.Nome,
            Sondagem = f.Sondagem?.Select(l => new LeituraDto
            {
                Profundidade = l.ProfundidadeM, N = l.N, Solo = l.Solo.ToString()
            }).ToList()
        };

        /// <summary>
        /// Each value is taken from the file only when it passes its check; otherwise the value
        /// comes from a freshly constructed DadosDaFundacaoLivre. Depth accepts 0, while the other
        /// numeric fields must be strictly positive.
        /// </summary>
        public DadosDaFundacaoLivre Para()
        {
            // Example: Tensao null or -50 gives padrao.TensaoAdmissivelKPa; 150 stays 150.
            static double Positivo(double? v, double p) => v is > 0 ? v.Value : p;

            // o que falta ou não serve volta ao padrão
            var padrao = new DadosDaFundacaoLivre();
            // Sounding readings with depth ≤ 0 or negative N are dropped, unknown soil names
            // become Argila, and the rest are sorted by depth. A missing or empty list gives null,
            // but a non-empty list whose readings are all dropped gives an empty list.
            return new DadosDaFundacaoLivre
            {
                Tipo = Enum.TryParse<TipoDeFundacaoLivre>(Tipo, out var t) ? t : TipoDeFundacaoLivre.Nenhuma,
                TensaoAdmissivelKPa = Positivo(Tensao, padrao.TensaoAdmissivelKPa),
                ProfundidadeM = Profundidade is >= 0 ? Profundidade.Value : padrao.ProfundidadeM,
                PesoEspecificoMedio = Positivo(Peso, padrao.PesoEspecificoMedio),
                TangenteDoAtrito = Positivo(Atrito, padrao.TangenteDoAtrito),
                TipoDeEstaca = Enum.TryParse<TipoDeEstaca>(TipoDeEstaca, out var te) ? te : padrao.TipoDeEstaca,
                DiametroDaEstacaM = Positivo(Diametro, padrao.DiametroDaEstacaM),
                Concreto = ConcreteGrade.Buscar(Concreto ?? "") ?? padrao.Concreto,
                Aco = RebarGrade.Buscar(Aco ?? "") ?? padrao.Aco,
                Sondagem = Sondagem is { Count: > 0 }
                    ? Sondagem.Where(l => l.Profundidade > 0 && l.N >= 0)
                              .Select(l => new LeituraSpt(l.Profundidade, l.N,
                                  Enum.TryParse<TipoDeSolo>(l.Solo, out var s) ? s : TipoDeSolo.Argila))
                              .OrderBy(l => l.ProfundidadeM).ToList()
                    : null
            };
        }
    }

    /// <summary>
    /// Depth and N are non-nullable, so a reading missing "profundidade_m" reads as depth 0 and is
    /// dropped by FundacaoDto.Para.
    /// </summary>
    private sealed class LeituraDto
    {
        [JsonPropertyName("profundidade_m")] public double Profundidade { get; set; }
        [JsonPropertyName("n")] public int N { get; set; }
        [JsonPropertyName("solo")] public string? Solo { get; set; }
    }

    /// <summary>
    /// Root of the file. Versao and SegundaOrdem are non-nullable, so they are always written and
    /// read as 0 and false when absent.
    /// </summary>
    private sealed class EstruturaDto
    {
        [JsonPropertyName("tipo")] public string Tipo { get; set; } = "";
        [JsonPropertyName("versao")] public int Versao { get; set; }
        [JsonPropertyName("programa")] public string Programa { get; set; } = "";
        [JsonPropertyName("obra")] public string Obra { get; set; } = "";

        [JsonPropertyName("descricao")] public string? Descricao { get; set; }
        [JsonPropertyName("cliente")] public string? Cliente { get; set; }
        [JsonPropertyName("responsavel")] public string? Responsavel { get; set; }

        // o texto e os parâmetros do gerador
        [JsonPropertyName("origem")] public string? Origem { get; set; }
        [JsonPropertyName("parametros_da_origem")] public Dictionary<string, double>? ParametrosDaOrigem { get; set; }
        [JsonPropertyName("aco_dos_dobrados")] public string? AcoDosDobrados { get; set; }
        [JsonPropertyName("segunda_ordem")] public bool SegundaOrdem { get; set; }
        [JsonPropertyName("fator_critico")] public bool? FatorCritico { get; set; }
        [JsonPropertyName("ligacao_dos_nos")] public string? LigacaoDosNos { get; set; }

        [JsonPropertyName("fundacao")] public FundacaoDto? Fundacao { get; set; }

        [JsonPropertyName("nos")] public List<NoDto>? Nos { get; set; }
        [JsonPropertyName("barras")] public List<BarraDto>? Barras { get; set; }
        [JsonPropertyName("grupos")] public List<GrupoDto>? Grupos { get; set; }
        [JsonPropertyName("casos")] public List<CasoDto>? Casos { get; set; }
        [JsonPropertyName("planos")] public List<PlanoDto>? Planos { get; set; }
    }

    // o plano de trabalho: a origem e dois vetores no plano
    private sealed class PlanoDto
    {
        [JsonPropertyName("nome")] public string? Nome { get; set; }
        /// <summary>
        /// U and V are stored as vectors from the origin, not as points; DeJson adds each one to
        /// the origin to get the second and third points.
        /// </summary>
        [JsonPropertyName("origem")] public double[]? Origem { get; set; }
        [JsonPropertyName("u")] public double[]? U { get; set; }
        [JsonPropertyName("v")] public double[]? V { get; set; }
    }

    private sealed class NoDto
    {
        /// <summary>
        /// Coordinates are non-nullable, so a missing coordinate reads as 0.
        /// </summary>
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }
        [JsonPropertyName("z")] public double Z { get; set; }
        [JsonPropertyName("apoio")] public string? Apoio { get; set; }
        [JsonPropertyName("rotulo")] public string? Rotulo { get; set; }
        [JsonPropertyName("deslocamento_limite_mm")] public double? Limite { get; set; }
        [JsonPropertyName("sem_base")] public bool? SemBase { get; set; }
        [JsonPropertyName("fixacao")] public FixacaoDto? Fixacao { get; set; }
    }

    // a fixação é por nó, não da estrutura; o produto vai inteiro, em JSON
    private sealed class FixacaoDto
    {
        /// <summary>
        /// Non-nullable: a missing value reads as 0, which FixacaoDto.Para replaces with its
        /// default.
        /// </summary>
        [JsonPropertyName("fck_mpa")] public double Fck { get; set; }
        [JsonPropertyName("espessura")] public double Espessura { get; set; }
        [JsonPropertyName("borda_acima")] public double? BordaAcima { get; set; }
        [JsonPropertyName("borda_abaixo")] public double? BordaAbaixo { get; set; }
        [JsonPropertyName("borda_lateral")] public double? BordaLateral { get; set; }
        [JsonPropertyName("nao_fissurado")] public bool? NaoFissurado { get; set; }
        [JsonPropertyName("face")] public string? Face { get; set; }
        /// <summary>
        /// The anchor product is kept as a raw JSON element and is converted to and from its type
        /// only through CatalogoDeAncoragens.
        /// </summary>
        [JsonPropertyName("produto")] public JsonElement? Produto { get; set; }
        [JsonPropertyName("chumbadores_x")] public int? ChumbadoresX { get; set; }
        [JsonPropertyName("chumbadores_y")] public int? ChumbadoresY { get; set; }

        /// <summary>
        /// Values equal to the reader's defaults are left out: a cracked substrate, the ZPositivo
        /// face and 2 anchors per direction are all written as null. Clone gives a JsonElement that
        /// does not depend on the temporary JsonDocument it was parsed from.
        /// </summary>
        public static FixacaoDto De(FixacaoEmConcreto f) => new()
        {
            Fck = f.FckMPa,
            Espessura = f.EspessuraM,
            BordaAcima = f.BordaAcimaM,
            BordaAbaixo = f.BordaAbaixoM,
            BordaLateral = f.BordaLateralM,
            NaoFissurado = f.Fissurado ? null : true,
            Face = f.Face == FaceDoConcreto.ZPositivo ? null : f.Face.ToString(),
            ChumbadoresX = f.ChumbadoresEmX == 2 ? null : f.ChumbadoresEmX,
            ChumbadoresY = f.ChumbadoresEmY == 2 ? null : f.ChumbadoresEmY,
            Produto = f.Produto is { } a
                ? JsonDocument.Parse(CatalogoDeAncoragens.ParaJson(a)).RootElement.Clone() : null
        };

        /// <summary>
        /// Out-of-range values fall back to defaults: Fck ≤ 0 becomes 25, thickness ≤ 0 becomes
        /// 0.15, and an anchor count outside 2..4 becomes 2 (5 gives 2). A missing "nao_fissurado"
        /// means cracked concrete, and edge distances pass through unchecked.
        /// </summary>
        public FixacaoEmConcreto Para()
        {
            ProdutoDeAncoragem? produto = null;
            // Only a JSON object is handed to the catalogue; any other kind, or a missing
            // property, leaves the product null.
            if (Produto is { ValueKind: JsonValueKind.Object } doc)
            {
                // A JsonException from the catalogue parse gives a fixing with no product instead
                // of failing the whole file; other exception types still propagate.
                try { produto = CatalogoDeAncoragens.DeJson(doc.GetRawText()); }
                catch (JsonException) { produto = null; }
            }

            // o que um arquivo editado à mão traz fora da faixa volta ao padrão
            return new FixacaoEmConcreto
            {
                FckMPa = Fck > 0 ? Fck : 25,
                EspessuraM = Espessura > 0 ? Espessura : 0.15,
                BordaAcimaM = BordaAcima,
                BordaAbaixoM = BordaAbaixo,
                BordaLateralM = BordaLateral,
                Fissurado = !(NaoFissurado ?? false),
                Face = Enum.TryParse<FaceDoConcreto>(Face, out var fc) ? fc : FaceDoConcreto.ZPositivo,
                ChumbadoresEmX = ChumbadoresX is >= 2 and <= 4 ? ChumbadoresX.Value : 2,
                ChumbadoresEmY = ChumbadoresY is >= 2 and <= 4 ? ChumbadoresY.Value : 2,
                Produto = produto
            };
        }
    }

    private sealed class BarraDto
    {
        /// <summary>
        /// Non-nullable indices: a missing "a" or "b" reads as node 0.
        /// </summary>
        [JsonPropertyName("a")] public int A { get; set; }
        [JsonPropertyName("b")] public int B { get; set; }
        [JsonPropertyName("grupo")] public string? Grupo { get; set; }
        [JsonPropertyName("papel")] public string? Papel { get; set; }
        [JsonPropertyName("giro")] public double? Giro { get; set; }
        [JsonPropertyName("liberacoes_inicio")] public string? LiberacoesNoInicio { get; set; }
        [JsonPropertyName("liberacoes_fim")] public string? LiberacoesNoFim { get; set; }
        [JsonPropertyName("so_tracao")] public bool? SoTracao { get; set; }
        [JsonPropertyName("k_forte")] public double? KForte { get; set; }
        [JsonPropertyName("k_fraco")] public double? KFraco { get; set; }
        [JsonPropertyName("l_forte")] public double? LForte { get; set; }
        [JsonPropertyName("l_fraco")] public double? LFraco { get; set; }
        [JsonPropertyName("lb")] public double? Lb { get; set; }
        [JsonPropertyName("flecha")] public double? Flecha { get; set; }
    }

    private sealed class GrupoDto
    {
        /// <summary>
        /// Groups whose name is null or blank are skipped by DeJson.
        /// </summary>
        [JsonPropertyName("nome")] public string? Nome { get; set; }

        // null = o perfil é escolhido pelo programa
        [JsonPropertyName("perfil")] public string? Perfil { get; set; }

        // quais tipos de perfil este grupo aceita — grupos antigos não trazem o campo
        [JsonPropertyName("tipos")] public List<string>? Tipos { get; set; }
        [JsonPropertyName("barra_redonda")] public bool? BarraRedonda { get; set; }
        [JsonPropertyName("peca_comprada")] public bool? PecaComprada { get; set; }
        [JsonPropertyName("concreto")] public ConcretoDto? Concreto { get; set; }
    }

    private sealed class ConcretoDto
    {
        /// <summary>
        /// The grade is stored by name and resolved through ConcreteGrade.Buscar when read.
        /// </summary>
        [JsonPropertyName("fck")] public string? Fck { get; set; }
        [JsonPropertyName("b")] public double? B { get; set; }
        [JsonPropertyName("h")] public double? H { get; set; }
        /// <summary>
        /// Numeric value of ClasseDeAgressividade; DeJson accepts only defined values.
        /// </summary>
        [JsonPropertyName("classe")] public int? Classe { get; set; }
    }

    private sealed class CasoDto
    {
        [JsonPropertyName("nome")] public string? Nome { get; set; }
        [JsonPropertyName("tipo")] public string? Tipo { get; set; }
        /// <summary>
        /// Must hold exactly three values to be read back as ψ0, ψ1, ψ2.
        /// </summary>
        [JsonPropertyName("psi")] public List<double>? Psi { get; set; }
        [JsonPropertyName("excludente")] public string? Excludente { get; set; }
        [JsonPropertyName("cargas")] public List<CargaDto>? Cargas { get; set; }
    }

    /// <summary>
    /// A single flat shape for the four load kinds, told apart by "especie" ("no", "barra",
    /// "pontual", "pano"); fields that do not belong to a kind stay null and are left out of the
    /// file.
    /// </summary>
    private sealed class CargaDto
    {
        [JsonPropertyName("especie")] public string? Especie { get; set; }
        [JsonPropertyName("no")] public int? No { get; set; }
        [JsonPropertyName("barra")] public int? Barra { get; set; }

        // os nós de um pano
        [JsonPropertyName("nos")] public List<int>? Nos { get; set; }

        [JsonPropertyName("forca")] public double[]? Forca { get; set; }
        [JsonPropertyName("momento")] public double[]? Momento { get; set; }
        [JsonPropertyName("w_inicio")] public double[]? WInicio { get; set; }
        [JsonPropertyName("w_fim")] public double[]? WFim { get; set; }
        [JsonPropertyName("fracao")] public double? Fracao { get; set; }
        [JsonPropertyName("referencia")] public string? Referencia { get; set; }
        [JsonPropertyName("valor")] public double? Valor { get; set; }
        [JsonPropertyName("direcao")] public string? Direcao { get; set; }
        [JsonPropertyName("vetor")] public double[]? Vetor { get; set; }
        // pressão normal ao pano em vez da gravidade no plano dele
        [JsonPropertyName("por_projecao")] public bool? PorProjecao { get; set; }
        [JsonPropertyName("unidirecional")] public bool? Unidirecional { get; set; }
        // o vão do unidirecional: [x,y,z]
        [JsonPropertyName("direcao_do_vao")] public double[]? DirecaoDoVao { get; set; }

        private static double[] V(Vetor3 v) => [v.X, v.Y, v.Z];
        /// <summary>
        /// Anything other than a three-element array, including null, gives the zero vector, so a
        /// malformed force becomes no force instead of an error.
        /// </summary>
        private static Vetor3 V(double[]? a) => a is { Length: 3 } ? new Vetor3(a[0], a[1], a[2]) : Vetor3.Zero;

        /// <summary>
        /// Chooses the record shape from the runtime type of the load; a load type without an arm
        /// returns null, which the caller filters out.
        /// </summary>
        public static CargaDto? De(CargaLivre c) => c switch
        {
            CargaNoNo n => new CargaDto { Especie = "no", No = n.No, Forca = V(n.Forca), Momento = V(n.Momento) },
            CargaNaBarra b => new CargaDto
            {
                Especie = "barra",
                Barra = b.Barra,
                WInicio = V(b.WInicio), WFim = V(b.WFim),
                Referencia = b.Referencia.ToString()
            },
            CargaPontual p => new CargaDto
            {
                Especie = "pontual",
                Barra = p.Barra, Fracao = p.Fracao, Forca = V(p.P), Referencia = p.Referencia.ToString()
            },
            PanoDeCarga p => new CargaDto
            {
                Especie = "pano",
                Nos = p.Nos.ToList(), Valor = p.ValorKnM2,
                Direcao = p.Direcao.ToString(), Vetor = V(p.Vetor),
                PorProjecao = p.PorProjecao, Unidirecional = p.Unidirecional,
                DirecaoDoVao = V(p.DirecaoDoVao)
            },
            _ => null
        };

        /// <summary>
        /// nos and barras are the counts of nodes and kept members. The method returns null for an
        /// unknown "especie" or an index outside range, and the caller drops those loads. A missing
        /// or unknown reference becomes Local.
        /// </summary>
        public CargaLivre? Para(int nos, int barras)
        {
            // ausente = referência própria da barra
            var referencia = Enum.TryParse<ReferenciaDaCarga3D>(Referencia, out var r)
                ? r : ReferenciaDaCarga3D.Local;

            switch (Especie)
            {
                // The node index must be in 0..nos-1.
                case "no" when No is { } n && n >= 0 && n < nos:
                    return new CargaNoNo(n, V(Forca), V(Momento));

                case "barra" when Barra is { } b && b >= 0 && b < barras:
                    return new CargaNaBarra(b, V(WInicio), V(WFim), referencia);

                case "pontual" when Barra is { } b && b >= 0 && b < barras:
                    // A missing fraction means mid-span, and values are clamped into [0, 1], so
                    // 1.3 becomes 1 and -0.2 becomes 0.
                    return new CargaPontual(b, Math.Clamp(Fracao ?? 0.5, 0, 1), V(Forca), referencia);

                // A panel needs at least three nodes, and each of them must be in range; one bad
                // index drops the whole panel.
                case "pano" when Nos is { Count: >= 3 } ns && ns.All(i => i >= 0 && i < nos):
            // A missing direction means Gravidade. A missing load vector means (0, 0, -1) and a
            // missing span direction means the X axis, while a present array of the wrong length
            // becomes the zero vector through V. A missing value means 0 kN/m².
            PanoDeCarga p = new(ns, Valor ?? 0)
            {
                Direcao = Enum.TryParse<DirecaoDoPano>(Direcao, out var d)
                    ? d : DirecaoDoPano.Gravidade,

                Vetor = Vetor is null ? new Vetor3(0, 0, -1) : V(Vetor),

                // pano sem a opção segue sendo carga vertical
                PorProjecao = PorProjecao ?? false,

                Unidirecional = Unidirecional ?? false,
                DirecaoDoVao = DirecaoDoVao is null ? Vetor3.EixoX : V(DirecaoDoVao)
            };

                    return p;
            }

            // Reached for an unknown "especie" and for any index check that failed.
            return null;
        }
    }
}
