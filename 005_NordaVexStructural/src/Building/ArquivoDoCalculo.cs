/*
 * Converts a saved calculation for a building (CalculoGravado with its ProjetoDeGalpao) to and
 * from indented JSON text, and reads and writes it as a file. ParaJson copies the project's inputs
 * into the private DTO classes, turning enums into their names, materials and profiles into
 * catalog names, and absent optional parts into null so they are left out. DeJson runs the other
 * way: it refuses free-structure files and newer format versions, then rebuilds each value,
 * looking names up in the catalogs and replacing missing, out-of-range or unknown values with
 * defaults, mostly those of a freshly built object. Each nested DTO pairs a static De, object to
 * DTO, with a Para that reads it back under the same kind of checks.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using NordaVex.Core.Building;
using NordaVex.Core.Hidro;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Reporting;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// O arquivo do cálculo é a fonte da verdade do cálculo. Por isso o arquivo guarda o essencial para
/// refazer o cálculo INTEIRO — cada entrada, e o nome de cada aço, de cada norma e de cada tabela que
/// entrou na conta.
/// </summary>
public static class ArquivoDoCalculo
{
    /// <summary>Int, não string: um arquivo de versão nova, ABERTO por um programa antigo, tem que FALHAR — a
    /// nota do arquivo novo usa fórmulas que o antigo não tem. Inteiro,
    /// <see cref="CalculoDeVersaoFuturaException"/> reconhece o problema e a tela diz de quem é a culpa.</summary>
    public const int VersaoAtual = 1;

    /// <summary>
    /// Gravar and Ler use the path exactly as given; neither adds nor checks this extension.
    /// </summary>
    public const string Extensao = ".raltavik";

    /// <summary>
    /// Used only when writing: output is indented, and properties holding null are left out, which
    /// is how unset or optional values such as Vaos, Ponte or Portao vanish from the file. DeJson
    /// reads with the serializer's default options instead.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>O cálculo INTEIRO como o arquivo do projeto.</summary>
    public static string ParaJson(CalculoGravado c)
    {
        // p holds the building inputs; c itself contributes only the title fields and the revision
        // list.
        var p = c.Projeto;
        // Enums are written by name with ToString so DeJson can parse them back by name, materials
        // and profiles by their catalog Nome. Normas.Todas goes through ToDictionary keyed by
        // Codigo, so two standards sharing a code would throw ArgumentException here. Vaos is
        // written only for a geminado building, S3 only when above 1e-9, and Portao with
        // RazaoDoPortao only when a gate face is set, so these keys are simply absent otherwise.
        var dto = new CalculoDto
        {
            Versao = VersaoAtual,
            Programa = "RaltaVik " + Normas.VersaoDoPrograma,
            Normas = Normas.Todas.ToDictionary(n => n.Codigo, n => "em vigor " + n.EmVigor + "; no cálculo " + n.SituacaoPorExtenso),
            Obra = c.Obra,
            Cliente = c.Cliente,
            Responsavel = c.Responsavel,
            Largura = p.LarguraM,
            Vaos = p.Geminado ? p.Vaos.ToList() : null,
            Comprimento = p.ComprimentoM,
            PeDireito = p.PeDireitoM,
            VaoEntrePorticos = p.VaoEntrePorticosM,
            Aguas = p.Aguas,
            Inclinacao = p.InclinacaoPercentual,
            EspacamentoDeTercas = p.EspacamentoDeTercasM,
            AlturaNoApoio = p.AlturaNoApoioM,
            Tesoura = TrussJson.DeParametros(p.Tesoura, p.TesouraPersonalizada),
            Ligacao = p.Ligacao.ToString(),
            PesoDaCobertura = p.PesoDaCoberturaKnM2,
            Sobrecarga = p.SobrecargaKnM2,
            PaineisSolares = p.PaineisSolaresKnM2,
            Forro = p.ForroKnM2,
            CargaPendurada = p.CargaPenduradaKn,
            PosicaoDaCargaPendurada = p.PosicaoDaCargaPenduradaM,
            Vento = new VentoDto
            {
                V0 = p.Vento.V0,
                Topografia = p.Vento.Topografia.ToString(),
                Categoria = p.Vento.Categoria.ToString(),
                Classe = p.Vento.Classe.ToString(),
                Grupo = p.Vento.Grupo.ToString(),
                S3 = p.Vento.S3Informado > 1e-9 ? p.Vento.S3Informado : null,
                Permeabilidade = p.Vento.Permeabilidade.ToString(),
                Portao = p.Vento.Portao == FaceDoPortao.Nenhuma ? null : p.Vento.Portao.ToString(),
                Cidade = p.Vento.CidadeDoV0?.Nome,
                RazaoDoPortao = p.Vento.Portao == FaceDoPortao.Nenhuma ? null : p.Vento.RazaoDoPortao
            },
            CpeEditados = p.CpeEditados.ToDictionary(kv => kv.Key, kv => kv.Value),
            AcoDosPerfis = p.AcoDosPerfis.Nome,
            PerfisFixos = p.PerfisFixos.ToDictionary(kv => kv.Key, kv => kv.Value.Nome),
            TiposPorGrupo = p.TiposPorGrupo.ToDictionary(kv => kv.Key, kv => (int)kv.Value),
            PerfisPermitidos = p.PerfisPermitidos.Count == 0
                ? null
                : p.PerfisPermitidos.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
            EncaixeNoBanzo = p.EncaixeNoBanzo,
            UsarListaDaFabrica = p.UsarListaDaFabrica,
            PecasDaTesoura = p.PecasDaTesoura,
            UniaoDasPecas = p.UniaoDasPecas.ToString(),
            PerfilDaTerca = p.PerfilDaTerca?.Nome,
            TercaContinua = p.TercaContinua,
            TercaSobreOBanzo = p.TercaSobreOBanzo,
            BanzoComAlmaHorizontal = p.BanzoComAlmaHorizontal,
            TopoDoPilarTravadoEmZ = p.TopoDoPilarTravadoEmZ,
            LinhasDeCorrente = p.LinhasDeCorrente,
            MaosFrancesas = p.MaosFrancesasACadaTercas,
            TipoDePilar = p.TipoDePilar.ToString(),
            PilarB = p.PilarBM,
            PilarH = p.PilarHM,
            Concreto = p.ConcretoDoPilar.Nome,
            ConcretoNoIcamento = p.ConcretoNaIdadeDeIcamento.Nome,
            AcoDaArmadura = p.AcoDaArmadura.Nome,
            Umidade = p.UmidadeRelativaPercentual,
            IdadeNoCarregamento = p.IdadeNoCarregamentoDias,
            Fluencia = p.CoeficienteDeFluencia,
            ContraventamentoNasParedes = p.ContraventamentoNasParedes,
            InterfaceDoCalice = p.InterfaceDoCalice.ToString(),
            TipoDeEstaca = p.TipoDeEstaca.ToString(),
            FechamentoEmPlacas = p.FechamentoEmPlacas,
            AlturaDaPlaca = p.AlturaDaPlacaM,
            EspessuraDaPlaca = p.EspessuraDaPlacaM,
            Sondagem = p.Sondagem is { } sp ? [.. sp.Select(l => new LeituraDto { Profundidade = l.ProfundidadeM, N = l.N, Solo = l.Solo.ToString() })] : null,
            BaseEngastada = p.BaseEngastada,
            TravamentoDoPilar = p.TravamentoDoPilarM,
            ComEstacas = p.ComEstacas,
            DiametroDaEstaca = p.DiametroDaEstacaM,
            ProfundidadeDaEstaca = p.ProfundidadeDaEstacaM,
            CargaAdmissivelDaEstaca = p.CargaAdmissivelDaEstacaKn,
            DivisorDoDeslocamento = p.DivisorDoDeslocamentoHorizontal,
            DivisorDaFlechaDaTerca = p.DivisorDaFlechaDaTerca,
            AcrescimoDeLigacoes = p.AcrescimoDeLigacoesPercentual,
            LigacaoDosNos = p.LigacaoDosNos.ToString(),
            ClasseDoParafuso = p.ClasseDoParafuso,
            DiametroDoParafuso = p.DiametroDoParafusoMm,
            Eletrodo = p.Eletrodo,
            Ponte = p.Ponte is { } ponte ? PonteDto.De(ponte) : null,
            Mezanino = p.Mezanino is { } mezanino ? MezaninoDto.De(mezanino) : null,
            Platibanda = p.Platibanda is { } platibanda ? PlatibandaDto.De(platibanda) : null,
            Puxado = p.Puxado is { } puxado ? PuxadoDto.De(puxado) : null,
            Durabilidade = DurabilidadeDto.De(p.Durabilidade),
            Incendio = p.Incendio is { } incendio ? IncendioDto.De(incendio) : null,
            Calha = CalhaDto.De(p.Calha),
            Revisoes = c.Revisoes.Count == 0 ? null : c.Revisoes.Select(r => new RevisaoDto
            {
                Letra = r.Letra, Data = r.Data.ToString("yyyy-MM-dd"), Descricao = r.Descricao, Mudancas = r.Mudancas.ToList(), Projeto = r.Projeto.Length > 0 ? r.Projeto : null
            }).ToList()
        };
        // The returned text is what Gravar stores; DeJson reverses it, replacing on reading any
        // value it rejects with a default.
        return JsonSerializer.Serialize(dto, Opcoes);
    }

    /// <summary>
    /// Throws InvalidDataException for a free-structure file, JsonException for malformed text or a
    /// literal null, and CalculoDeVersaoFuturaException for a newer version; apart from those,
    /// values it cannot use are replaced rather than reported.
    /// </summary>
    public static CalculoGravado DeJson(string json)
    {
        // Checked first, so a free-structure file is refused with its own message instead of going
        // on to be read as a building.
        if (Livre.ArquivoLivre.TipoDoArquivo(json) == "livre")
            throw new InvalidDataException("Este arquivo é de uma estrutura livre, não de um galpão.");
        // Deserialize runs with default options, so keys must match the JsonPropertyName spellings
        // exactly and unknown keys are ignored; the text null yields null, which is turned into a
        // JsonException here.
        var dto = JsonSerializer.Deserialize<CalculoDto>(json) ?? throw new JsonException("O arquivo está vazio.");
        // A file without versao reads as 0 and passes; only a number above VersaoAtual, e.g. 2
        // against 1, stops the read.
        if (dto.Versao > VersaoAtual) throw new CalculoDeVersaoFuturaException(dto.Versao);
        // This fresh project supplies most fallbacks below. Positivo keeps only values above zero,
        // so a missing or 0 largura becomes p.LarguraM, and Enumerado swaps unknown names for p's
        // value. Other checks keep ranges: aguas must be 1 or 2 (missing, read as 0, gives 2),
        // vaos needs two or more spans all above zero ([12] or [12, 0] gives an empty list),
        // pecas_da_tesoura is clamped to 0..8 (12 gives 8), and loads below zero become 0.
        var p = new ProjetoDeGalpao();

        // Aço (o dos perfis, que forma ao aço do cálculo guardado), perfil
        // e tipo nos nomes; o que não existe volta ao padrão.
        var aco = SteelGrade.Buscar(dto.AcoDosPerfis ?? "") ?? p.AcoDosPerfis;
        // Resolves a profile name: blank or whitespace gives null without a lookup; otherwise the
        // ProfileCatalog.Buscar result is used, and the callers treat null as not found.
        SteelProfile? Perfil(string? nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return null;
            var perfil = ProfileCatalog.Buscar(nome);
            // Only cold-formed profiles are rebound with ComAco(aco) to the steel named in
            // aco_dos_perfis, which is why aco is resolved before any profile; other profiles keep
            // the steel the catalog gives them.
            return perfil is { FormadoAFrio: true } ? perfil.ComAco(aco) : perfil;
        }
        // Keys compare case-insensitively, so entries that differ only in case collapse into one,
        // one replacing the other. Names that do not resolve are skipped, leaving that group
        // without a fixed profile.
        var fixos = new Dictionary<string, SteelProfile>(StringComparer.OrdinalIgnoreCase);
        foreach (var (tp, nome) in dto.PerfisFixos ?? new())
        {
            var perfil = Perfil(nome);
            if (perfil is not null) fixos[tp] = perfil;
        }
        var tipos = new Dictionary<string, TiposDePerfil>(StringComparer.OrdinalIgnoreCase);
        // The integers are cast straight back to TiposDePerfil, mirroring the int cast in
        // ParaJson.
        foreach (var (grupo, i) in dto.TiposPorGrupo ?? new()) tipos[grupo] = (TiposDePerfil)i;
        var permitidos = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (grupo, nomes) in dto.PerfisPermitidos ?? new())
        {
            // Only catalog names survive: [A, X] with X unknown keeps [A], and a group whose names
            // all fail is dropped rather than stored empty.
            var validos = nomes.Where(n => ProfileCatalog.Buscar(n) is not null).ToList();
            if (validos.Count > 0) permitidos[grupo] = validos;
        }

        // A missing tesoura block becomes an empty TesouraJson so TrussJson.Parametros still gets
        // an object. Further down, a present vento block is applied over p.Vento with a
        // with-expression, so its keys override defaults one by one, while a missing block keeps
        // p.Vento whole. There S3 is kept only in (0, 1.5], e.g. 2.0 gives 0, the same 0 that
        // ParaJson leaves out; a missing or unknown gate face reads as Nenhuma; RazaoDoPortao must
        // lie in [1, 50]; an unknown city becomes null; and grupo goes through the Nbr6123 lookup
        // before being parsed as a name.
        var g = dto.Tesoura ?? new TesouraJson();

        // Valor que faltou no arquivo é o padrão, não zero: zerar a largura do
        // galpão jogaria o engenheiro numa tela que não calcula mais nada.
        return new CalculoGravado(new ProjetoDeGalpao
        {
            LarguraM = Positivo(dto.Largura, p.LarguraM),
            Vaos = dto.Vaos is { Count: > 1 } vaos && vaos.All(v => v > 0) ? vaos : [],
            ComprimentoM = Positivo(dto.Comprimento, p.ComprimentoM),
            PeDireitoM = Positivo(dto.PeDireito, p.PeDireitoM),
            VaoEntrePorticosM = Positivo(dto.VaoEntrePorticos, p.VaoEntrePorticosM),
            Aguas = dto.Aguas is 1 or 2 ? dto.Aguas : 2,
            InclinacaoPercentual = dto.Inclinacao,
            EspacamentoDeTercasM = Positivo(dto.EspacamentoDeTercas, p.EspacamentoDeTercasM),
            AlturaNoApoioM = Math.Max(0, dto.AlturaNoApoio),
            Tesoura = TrussJson.Parametros(g, 15), TesouraPersonalizada = TrussJson.Geometria(g.Personalizada),
            Ligacao = Enumerado(dto.Ligacao, p.Ligacao),
            PesoDaCoberturaKnM2 = Math.Max(0, dto.PesoDaCobertura),
            SobrecargaKnM2 = Math.Max(0, dto.Sobrecarga),
            PaineisSolaresKnM2 = Math.Max(0, dto.PaineisSolares),
            ForroKnM2 = Math.Max(0, dto.Forro),
            CargaPenduradaKn = Math.Max(0, dto.CargaPendurada),
            PosicaoDaCargaPenduradaM = dto.PosicaoDaCargaPendurada,
            Vento = dto.Vento is { } v ? p.Vento with
            {
                V0 = Positivo(v.V0, p.Vento.V0),
                Topografia = Enumerado(v.Topografia, p.Vento.Topografia),
                Categoria = Enumerado(v.Categoria, p.Vento.Categoria),
                Classe = Enumerado(v.Classe, p.Vento.Classe),
                Grupo = Nbr6123.GrupoDe1988(v.Grupo) ?? Enumerado(v.Grupo, p.Vento.Grupo),
                S3Informado = v.S3 is > 0 and <= 1.5 ? (double)v.S3 : 0,
                Permeabilidade = Enumerado(v.Permeabilidade, p.Vento.Permeabilidade),
                Portao = Enumerado(v.Portao, FaceDoPortao.Nenhuma),
                Cidade = IsopletasDasCidades.Buscar(v.Cidade)?.Nome,
                RazaoDoPortao = v.RazaoDoPortao is >= 1 and <= 50 ? (double)v.RazaoDoPortao : p.Vento.RazaoDoPortao
            } : p.Vento,
            CpeEditados = dto.CpeEditados ?? [],
            AcoDosPerfis = aco, PerfisFixos = fixos,
            TiposPorGrupo = tipos, PerfisPermitidos = permitidos,
            EncaixeNoBanzo = dto.EncaixeNoBanzo,

            // Tesoura e pilar — mesmo de-para: nome sem cadastro cai no padrão.
            UsarListaDaFabrica = dto.UsarListaDaFabrica ?? (dto.PerfisPermitidos is { Count: > 0 } || tipos.Count == 0),
            PecasDaTesoura = Math.Clamp(dto.PecasDaTesoura, 0, 8),
            UniaoDasPecas = Enumerado(dto.UniaoDasPecas, UniaoDasPecas.Parafusada),
            PerfilDaTerca = Perfil(dto.PerfilDaTerca),
            TercaContinua = dto.TercaContinua,
            TercaSobreOBanzo = dto.TercaSobreOBanzo,
            BanzoComAlmaHorizontal = dto.BanzoComAlmaHorizontal,
            TopoDoPilarTravadoEmZ = dto.TopoDoPilarTravadoEmZ,
            LinhasDeCorrente = dto.LinhasDeCorrente,
            MaosFrancesasACadaTercas = Math.Max(0, dto.MaosFrancesas),
            TipoDePilar = Enumerado(dto.TipoDePilar, p.TipoDePilar),
            PilarBM = Positivo(dto.PilarB, p.PilarBM),
            PilarHM = Positivo(dto.PilarH, p.PilarHM),
            ConcretoDoPilar = ConcreteGrade.Buscar(dto.Concreto ?? "") ?? p.ConcretoDoPilar,
            ConcretoNaIdadeDeIcamento = ConcreteGrade.Buscar(dto.ConcretoNoIcamento ?? "") ?? p.ConcretoNaIdadeDeIcamento,
            AcoDaArmadura = RebarGrade.Buscar(dto.AcoDaArmadura ?? "") ?? p.AcoDaArmadura,
            UmidadeRelativaPercentual = dto.Umidade is > 0 and <= 100 ? (double)dto.Umidade : p.UmidadeRelativaPercentual,
            IdadeNoCarregamentoDias = dto.IdadeNoCarregamento is > 0 ? (double)dto.IdadeNoCarregamento : p.IdadeNoCarregamentoDias,
            CoeficienteDeFluencia = dto.Fluencia is > 0 ? (double?)dto.Fluencia : null,
            ContraventamentoNasParedes = dto.ContraventamentoNasParedes,
            InterfaceDoCalice = Enumerado(dto.InterfaceDoCalice, p.InterfaceDoCalice),
            TipoDeEstaca = Enumerado(dto.TipoDeEstaca, p.TipoDeEstaca),
            FechamentoEmPlacas = dto.FechamentoEmPlacas,
            AlturaDaPlacaM = dto.AlturaDaPlaca is > 0.3 ? (double)dto.AlturaDaPlaca : p.AlturaDaPlacaM,
            EspessuraDaPlacaM = Math.Max(0, dto.EspessuraDaPlaca ?? 0),
            Sondagem = dto.Sondagem is { Count: > 0 } sondagem
                ? [.. sondagem.Where(l => l.Profundidade > 0 && l.N >= 0).Select(l => new LeituraSpt(l.Profundidade, l.N, Enumerado(l.Solo, TipoDeSolo.Argila))).OrderBy(l => l.ProfundidadeM)]
                : null,
            BaseEngastada = dto.BaseEngastada,
            TravamentoDoPilarM = Math.Max(0, dto.TravamentoDoPilar),
            ComEstacas = dto.ComEstacas,
            DiametroDaEstacaM = Positivo(dto.DiametroDaEstaca, p.DiametroDaEstacaM),
            ProfundidadeDaEstacaM = Positivo(dto.ProfundidadeDaEstaca, p.ProfundidadeDaEstacaM),
            CargaAdmissivelDaEstacaKn = Math.Max(0, dto.CargaAdmissivelDaEstaca),
            DivisorDoDeslocamentoHorizontal = Positivo(dto.DivisorDoDeslocamento, p.DivisorDoDeslocamentoHorizontal),
            DivisorDaFlechaDaTerca = Positivo(dto.DivisorDaFlechaDaTerca, p.DivisorDaFlechaDaTerca),
            AcrescimoDeLigacoesPercentual = Math.Max(0, dto.AcrescimoDeLigacoes),
            LigacaoDosNos = Enumerado(dto.LigacaoDosNos, p.LigacaoDosNos),
            ClasseDoParafuso = string.IsNullOrWhiteSpace(dto.ClasseDoParafuso) ? p.ClasseDoParafuso : dto.ClasseDoParafuso,
            DiametroDoParafusoMm = Math.Max(0, dto.DiametroDoParafuso), Eletrodo = string.IsNullOrWhiteSpace(dto.Eletrodo) ? p.Eletrodo : dto.Eletrodo,
            Ponte = dto.Ponte?.Para(),
            Mezanino = dto.Mezanino?.Para(),
            Platibanda = dto.Platibanda?.Para(),
            Puxado = dto.Puxado?.Para(),
            Durabilidade = dto.Durabilidade?.Para() ?? p.Durabilidade,
            Incendio = dto.Incendio?.Para(),
            Calha = dto.Calha?.Para() ?? p.Calha
        }, dto.Obra ?? "", dto.Cliente ?? "", dto.Responsavel ?? "")
        {
            // Revisions with a blank letter are dropped and letters are trimmed; a date not in the
            // exact yyyy-MM-dd form becomes DateTime.MinValue rather than failing the read.
            // Missing descriptions, change lists and project texts become empty, the counterpart
            // of ParaJson writing an empty project text as null; Obra, Cliente and Responsavel
            // fall back to empty strings in the same way.
            Revisoes = (dto.Revisoes ?? []).Where(r => !string.IsNullOrWhiteSpace(r.Letra)).Select(r => new RevisaoDoCalculo(
                r.Letra!.Trim(), DateTime.TryParseExact(r.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue,
                r.Descricao ?? "", r.Mudancas ?? [], r.Projeto ?? "")).ToList()
        };
    }

    /// <summary>
    /// File.WriteAllText replaces any existing file at the path; I/O errors reach the caller.
    /// </summary>
    public static void Gravar(CalculoGravado c, string caminho) => File.WriteAllText(caminho, ParaJson(c));
    /// <summary>
    /// Adds only the file read to DeJson, so both file errors and DeJson's exceptions reach the
    /// caller.
    /// </summary>
    public static CalculoGravado Ler(string caminho) => DeJson(File.ReadAllText(caminho));

    /// <summary>
    /// Positivo(15, 20) gives 15; Positivo(0, 20) and Positivo(-3, 20) give 20, so a key missing
    /// from the file, read as 0, falls back too.
    /// </summary>
    private static double Positivo(double valor, double padrao) => valor > 0 ? valor : padrao;
    /// <summary>
    /// Parsing ignores case, so cabine matches Cabine, and it also accepts numeric text, which is
    /// why IsDefined is checked as well: 99 parses but is undefined and yields padrao, as do null
    /// and unknown names.
    /// </summary>
    private static T Enumerado<T>(string? texto, T padrao) where T : struct, Enum =>
        Enum.TryParse(texto, ignoreCase: true, out T v) && Enum.IsDefined(v) ? v : padrao;

    /// <summary>
    /// Mirrors the file layout with snake_case keys. Properties given initial values, such as true
    /// or -1, keep them when the key is absent, so a file lacking the key reads as that value
    /// rather than as false or 0.
    /// </summary>
    private sealed class CalculoDto
    {
        [JsonPropertyName("versao")] public int Versao { get; set; }
        [JsonPropertyName("programa")] public string? Programa { get; set; }
        /// <summary>
        /// Filled from Normas.Todas on writing, keyed by standard code.
        /// </summary>
        [JsonPropertyName("normas")] public Dictionary<string, string>? Normas { get; set; }
        [JsonPropertyName("obra")] public string? Obra { get; set; }
        [JsonPropertyName("cliente")] public string? Cliente { get; set; }
        [JsonPropertyName("responsavel")] public string? Responsavel { get; set; }
        [JsonPropertyName("revisoes")] public List<RevisaoDto>? Revisoes { get; set; }
        [JsonPropertyName("largura")] public double Largura { get; set; }
        [JsonPropertyName("vaos")] public List<double>? Vaos { get; set; }
        [JsonPropertyName("comprimento")] public double Comprimento { get; set; }
        [JsonPropertyName("pe_direito")] public double PeDireito { get; set; }
        [JsonPropertyName("vao_entre_porticos")] public double VaoEntrePorticos { get; set; }
        [JsonPropertyName("aguas")] public int Aguas { get; set; }
        [JsonPropertyName("inclinacao")] public double Inclinacao { get; set; }
        [JsonPropertyName("espacamento_de_tercas")] public double EspacamentoDeTercas { get; set; }
        [JsonPropertyName("altura_no_apoio")] public double AlturaNoApoio { get; set; }
        [JsonPropertyName("tesoura")] public TesouraJson? Tesoura { get; set; }
        [JsonPropertyName("ligacao")] public string? Ligacao { get; set; }
        [JsonPropertyName("peso_da_cobertura")] public double PesoDaCobertura { get; set; }
        [JsonPropertyName("sobrecarga")] public double Sobrecarga { get; set; }
        [JsonPropertyName("paineis_solares")] public double PaineisSolares { get; set; }
        [JsonPropertyName("forro")] public double Forro { get; set; }
        [JsonPropertyName("carga_pendurada")] public double CargaPendurada { get; set; }
        [JsonPropertyName("posicao_da_carga_pendurada")] public double PosicaoDaCargaPendurada { get; set; }
        [JsonPropertyName("vento")] public VentoDto? Vento { get; set; }
        [JsonPropertyName("cpe_editados")] public Dictionary<string, double>? CpeEditados { get; set; }
        [JsonPropertyName("aco_dos_perfis")] public string? AcoDosPerfis { get; set; }
        [JsonPropertyName("perfis_fixos")] public Dictionary<string, string>? PerfisFixos { get; set; }
        /// <summary>
        /// Enum values stored as integers, unlike the name strings used for the other enums in the
        /// file.
        /// </summary>
        [JsonPropertyName("tipos_por_grupo")] public Dictionary<string, int>? TiposPorGrupo { get; set; }
        /// <summary>
        /// Whether this key is present in the file also decides usar_lista_da_fabrica when that key
        /// is missing.
        /// </summary>
        [JsonPropertyName("perfis_permitidos")] public Dictionary<string, List<string>>? PerfisPermitidos { get; set; }
        [JsonPropertyName("encaixe_no_banzo")] public bool EncaixeNoBanzo { get; set; } = true;

        // Tesoura e pilar.
        [JsonPropertyName("pecas_da_tesoura")] public int PecasDaTesoura { get; set; }
        /// <summary>
        /// Missing or unknown text reads as Parafusada, a fixed fallback rather than the fresh
        /// project's value.
        /// </summary>
        [JsonPropertyName("uniao_das_pecas")] public string? UniaoDasPecas { get; set; }
        /// <summary>
        /// Nullable so a missing key can be told apart from false: when absent, DeJson turns the
        /// list on if the file has any perfis_permitidos group, counted before unknown names are
        /// filtered out, or no tipos_por_grupo entry; no permitted lists plus one tipos entry gives
        /// false.
        /// </summary>
        [JsonPropertyName("usar_lista_da_fabrica")] public bool? UsarListaDaFabrica { get; set; }
        [JsonPropertyName("perfil_da_terca")] public string? PerfilDaTerca { get; set; }
        [JsonPropertyName("terca_continua")] public bool TercaContinua { get; set; } = true;
        [JsonPropertyName("terca_sobre_banzo")] public bool TercaSobreOBanzo { get; set; } = true;
        [JsonPropertyName("banzo_alma_horizontal")] public bool BanzoComAlmaHorizontal { get; set; } = true;
        [JsonPropertyName("topo_pilar_travado_z")] public bool TopoDoPilarTravadoEmZ { get; set; }
        /// <summary>
        /// -1 when absent, and DeJson passes it on unchanged.
        /// </summary>
        [JsonPropertyName("linhas_de_corrente")] public int LinhasDeCorrente { get; set; } = -1;
        /// <summary>
        /// 2 when absent; DeJson turns negatives into 0.
        /// </summary>
        [JsonPropertyName("maos_francesas")] public int MaosFrancesas { get; set; } = 2;
        [JsonPropertyName("tipo_de_pilar")] public string? TipoDePilar { get; set; }
        [JsonPropertyName("pilar_b")] public double PilarB { get; set; }
        [JsonPropertyName("pilar_h")] public double PilarH { get; set; }
        [JsonPropertyName("concreto")] public string? Concreto { get; set; }
        [JsonPropertyName("concreto_no_icamento")] public string? ConcretoNoIcamento { get; set; }
        [JsonPropertyName("aco_da_armadura")] public string? AcoDaArmadura { get; set; }
        /// <summary>
        /// Nullable so a missing value is distinguishable: umidade outside (0, 100] and a
        /// non-positive age take the project defaults, while a non-positive creep coefficient
        /// becomes null.
        /// </summary>
        [JsonPropertyName("umidade_relativa")] public double? Umidade { get; set; }
        [JsonPropertyName("idade_no_carregamento_dias")] public double? IdadeNoCarregamento { get; set; }
        [JsonPropertyName("coeficiente_de_fluencia")] public double? Fluencia { get; set; }
        [JsonPropertyName("contraventamento_nas_paredes")] public bool ContraventamentoNasParedes { get; set; } = true;
        [JsonPropertyName("interface_do_calice")] public string? InterfaceDoCalice { get; set; }
        [JsonPropertyName("tipo_de_estaca")] public string? TipoDeEstaca { get; set; }
        [JsonPropertyName("fechamento_em_placas")] public bool FechamentoEmPlacas { get; set; }
        /// <summary>
        /// A missing height, or one of 0.3 or less such as 0.25, takes the default; a missing
        /// thickness reads as 0.
        /// </summary>
        [JsonPropertyName("altura_da_placa_m")] public double? AlturaDaPlaca { get; set; }
        [JsonPropertyName("espessura_da_placa_m")] public double? EspessuraDaPlaca { get; set; }
        [JsonPropertyName("sondagem")] public List<LeituraDto>? Sondagem { get; set; }
        [JsonPropertyName("base_engastada")] public bool BaseEngastada { get; set; } = true;
        [JsonPropertyName("travamento_do_pilar")] public double TravamentoDoPilar { get; set; }
        [JsonPropertyName("com_estacas")] public bool ComEstacas { get; set; } = true;
        [JsonPropertyName("diametro_da_estaca")] public double DiametroDaEstaca { get; set; }
        [JsonPropertyName("profundidade_da_estaca")] public double ProfundidadeDaEstaca { get; set; }
        [JsonPropertyName("carga_admissivel_da_estaca")] public double CargaAdmissivelDaEstaca { get; set; }
        [JsonPropertyName("divisor_do_deslocamento")] public double DivisorDoDeslocamento { get; set; }
        [JsonPropertyName("divisor_da_flecha_da_terca")] public double DivisorDaFlechaDaTerca { get; set; }
        /// <summary>
        /// 10 when absent; negatives become 0 on reading.
        /// </summary>
        [JsonPropertyName("acrescimo_de_ligacoes")] public double AcrescimoDeLigacoes { get; set; } = 10;
        [JsonPropertyName("ligacao_dos_nos")] public string? LigacaoDosNos { get; set; }
        /// <summary>
        /// A blank or missing bolt class or electrode falls back to the project default.
        /// </summary>
        [JsonPropertyName("classe_do_parafuso")] public string? ClasseDoParafuso { get; set; }
        [JsonPropertyName("diametro_do_parafuso")] public double DiametroDoParafuso { get; set; }
        [JsonPropertyName("eletrodo")] public string? Eletrodo { get; set; }
        /// <summary>
        /// Optional parts: an absent block means the part is not in the building and DeJson sets it
        /// to null, while missing durabilidade and calha take the project defaults instead.
        /// </summary>
        [JsonPropertyName("ponte_rolante")] public PonteDto? Ponte { get; set; }
        [JsonPropertyName("mezanino")] public MezaninoDto? Mezanino { get; set; }
        [JsonPropertyName("platibanda")] public PlatibandaDto? Platibanda { get; set; }
        [JsonPropertyName("puxado")] public PuxadoDto? Puxado { get; set; }
        [JsonPropertyName("durabilidade")] public DurabilidadeDto? Durabilidade { get; set; }
        [JsonPropertyName("incendio")] public IncendioDto? Incendio { get; set; }
        [JsonPropertyName("calha")] public CalhaDto? Calha { get; set; }
    }

    private sealed class RevisaoDto
    {
        [JsonPropertyName("letra")] public string? Letra { get; set; }
        [JsonPropertyName("data")] public string? Data { get; set; }
        [JsonPropertyName("descricao")] public string? Descricao { get; set; }
        [JsonPropertyName("mudancas")] public List<string>? Mudancas { get; set; }
        [JsonPropertyName("projeto")] public string? Projeto { get; set; }
    }

    /// <summary>
    /// Enum fields are stored by name; V0 must be above zero on reading or the default speed is
    /// kept.
    /// </summary>
    private sealed class VentoDto
    {
        [JsonPropertyName("v0")] public double V0 { get; set; }
        [JsonPropertyName("topografia")] public string? Topografia { get; set; }
        [JsonPropertyName("categoria")] public string? Categoria { get; set; }
        [JsonPropertyName("classe")] public string? Classe { get; set; }
        [JsonPropertyName("grupo")] public string? Grupo { get; set; }
        /// <summary>
        /// Nullable: absent means no informed S3, which reads back as 0.
        /// </summary>
        [JsonPropertyName("s3")] public double? S3 { get; set; }
        [JsonPropertyName("permeabilidade")] public string? Permeabilidade { get; set; }
        [JsonPropertyName("portao")] public string? Portao { get; set; }
        [JsonPropertyName("cidade")] public string? Cidade { get; set; }
        [JsonPropertyName("razao_do_portao")] public double? RazaoDoPortao { get; set; }
    }

    private sealed class MezaninoDto
    {
        [JsonPropertyName("lado")] public string? Lado { get; set; }
        [JsonPropertyName("profundidade_m")] public double Profundidade { get; set; }
        [JsonPropertyName("cota_do_piso_m")] public double Cota { get; set; }
        [JsonPropertyName("sobrecarga_kn_m2")] public double Sobrecarga { get; set; }
        [JsonPropertyName("uso")] public string? Uso { get; set; }
        [JsonPropertyName("revestimento_kn_m2")] public double Revestimento { get; set; }
        [JsonPropertyName("capa_m")] public double Capa { get; set; }
        [JsonPropertyName("laje")] public string? Laje { get; set; }
        [JsonPropertyName("viga_protendida")] public bool VigaProtendida { get; set; }
        [JsonPropertyName("classe_de_agressividade")] public int Classe { get; set; }
        [JsonPropertyName("concreto")] public string? Concreto { get; set; }
        [JsonPropertyName("frequencia_critica_hz")] public double? FrequenciaCritica { get; set; }
        [JsonPropertyName("consolo_metalico")] public bool? ConsoloMetalico { get; set; }

        /// <summary>
        /// ConsoloMetalico false is written as null, so the key appears only when it is true.
        /// </summary>
        public static MezaninoDto De(DadosDoMezanino d) => new()
        {
            Lado = d.Lado.ToString(),
            Profundidade = d.ProfundidadeM,
            Cota = d.CotaDoPisoM,
            Sobrecarga = d.SobrecargaKnM2,
            Uso = d.Uso.ToString(),
            Revestimento = d.RevestimentoKnM2,
            Capa = d.CapaM,
            Laje = d.Laje.ToString(),
            VigaProtendida = d.VigaProtendida,
            Classe = (int)d.Classe,
            Concreto = d.Concreto.Nome,
            FrequenciaCritica = d.FrequenciaCriticaHz,
            ConsoloMetalico = d.ConsoloMetalico ? true : null
        };

        /// <summary>
        /// Profundidade and Cota must exceed 1, so 0.8 or a missing 0 takes the default; Classe
        /// outside 1..4 and unknown names take the fresh object's values, a non-positive
        /// FrequenciaCritica becomes null, and a missing ConsoloMetalico reads as false.
        /// </summary>
        public DadosDoMezanino Para()
        {
            var p = new DadosDoMezanino();
            return new DadosDoMezanino
            {
                Lado = Enumerado(Lado, p.Lado),
                ProfundidadeM = Profundidade > 1 ? Profundidade : p.ProfundidadeM,
                CotaDoPisoM = Cota > 1 ? Cota : p.CotaDoPisoM,
                SobrecargaKnM2 = Math.Max(0, Sobrecarga),
                Uso = Enumerado(Uso, p.Uso),
                RevestimentoKnM2 = Math.Max(0, Revestimento),
                CapaM = Math.Max(0, Capa),
                Laje = Enumerado(Laje, p.Laje),
                VigaProtendida = VigaProtendida,
                Classe = Classe is >= 1 and <= 4 ? (ClasseDeAgressividade)Classe : p.Classe,
                Concreto = ConcreteGrade.Buscar(Concreto ?? "") ?? p.Concreto,
                FrequenciaCriticaHz = FrequenciaCritica is > 0 ? (double?)FrequenciaCritica : null,
                ConsoloMetalico = ConsoloMetalico == true
            };
        }
    }

    private sealed class PonteDto
    {
        [JsonPropertyName("capacidade_kn")] public double Capacidade { get; set; }
        [JsonPropertyName("peso_da_ponte_kn")] public double PesoDaPonte { get; set; }
        [JsonPropertyName("peso_do_trole_kn")] public double PesoDoTrole { get; set; }
        [JsonPropertyName("afastamento_do_trilho_m")] public double Afastamento { get; set; }
        [JsonPropertyName("aproximacao_do_gancho_m")] public double Aproximacao { get; set; }
        [JsonPropertyName("distancia_entre_rodas_m")] public double DistanciaEntreRodas { get; set; }
        [JsonPropertyName("rodas_por_cabeceira")] public int Rodas { get; set; }
        [JsonPropertyName("cota_do_apoio_m")] public double CotaDoApoio { get; set; }
        [JsonPropertyName("comando")] public string? Comando { get; set; }
        [JsonPropertyName("transversal_por_lado")] public double? Transversal { get; set; }
        [JsonPropertyName("fracao_longitudinal")] public double Longitudinal { get; set; }
        [JsonPropertyName("ciclos")] public double Ciclos { get; set; }
        [JsonPropertyName("detalhe_de_fadiga")] public string? Detalhe { get; set; }
        [JsonPropertyName("peso_do_trilho_kn_m")] public double PesoDoTrilho { get; set; }
        [JsonPropertyName("material_da_viga")] public string? Material { get; set; }
        [JsonPropertyName("consolo_metalico")] public bool? ConsoloMetalico { get; set; }
        [JsonPropertyName("monoviga")] public bool? Monoviga { get; set; }

        /// <summary>
        /// ConsoloMetalico and Monoviga are written only when true, and a null FracaoTransversal is
        /// left out.
        /// </summary>
        public static PonteDto De(DadosDaPonte d) => new()
        {
            Capacidade = d.CapacidadeKn,
            PesoDaPonte = d.PesoDaPonteKn,
            PesoDoTrole = d.PesoDoTroleKn,
            Afastamento = d.AfastamentoDoTrilhoM,
            Aproximacao = d.AproximacaoDoGanchoM,
            DistanciaEntreRodas = d.DistanciaEntreRodasM,
            Rodas = d.RodasPorCabeceira,
            CotaDoApoio = d.CotaDoApoioM,
            Comando = d.Comando.ToString(),
            Transversal = d.FracaoTransversal,
            Longitudinal = d.FracaoLongitudinal,
            Ciclos = d.CiclosDeFadiga,
            Detalhe = d.Detalhe.ToString(),
            PesoDoTrilho = d.PesoDoTrilhoKnM,
            Material = d.MaterialDaViga.ToString(),
            ConsoloMetalico = d.ConsoloMetalico ? true : null,
            Monoviga = d.Monoviga ? true : null
        };

        /// <summary>
        /// Capacity, support level, longitudinal fraction and fatigue cycles must be above zero or
        /// take the defaults; weights and distances below zero become 0; Rodas outside 1..4 takes
        /// the default; a non-positive Transversal becomes null.
        /// </summary>
        public DadosDaPonte Para()
        {
            // The text CabineOuControleRemoto is read as ComandoDaPonte.Cabine; any other text
            // goes through Enumerado.
            var p = new DadosDaPonte();
            return new DadosDaPonte
            {
                CapacidadeKn = Positivo(Capacidade, p.CapacidadeKn),
                PesoDaPonteKn = Math.Max(0, PesoDaPonte),
                PesoDoTroleKn = Math.Max(0, PesoDoTrole),
                AfastamentoDoTrilhoM = Math.Max(0, Afastamento),
                AproximacaoDoGanchoM = Math.Max(0, Aproximacao),
                DistanciaEntreRodasM = Math.Max(0, DistanciaEntreRodas),
                RodasPorCabeceira = Rodas is >= 1 and <= 4 ? Rodas : p.RodasPorCabeceira,
                CotaDoApoioM = Positivo(CotaDoApoio, p.CotaDoApoioM),
                Comando = Comando == "CabineOuControleRemoto" ? ComandoDaPonte.Cabine : Enumerado(Comando, p.Comando),
                FracaoTransversal = Transversal is > 0 ? (double?)Transversal : null,
                FracaoLongitudinal = Positivo(Longitudinal, p.FracaoLongitudinal),
                CiclosDeFadiga = Positivo(Ciclos, p.CiclosDeFadiga),
                Detalhe = Enumerado(Detalhe, p.Detalhe),
                PesoDoTrilhoKnM = Math.Max(0, PesoDoTrilho),
                MaterialDaViga = Enumerado(Material, p.MaterialDaViga),
                ConsoloMetalico = ConsoloMetalico == true,
                Monoviga = Monoviga == true
            };
        }
    }

    private sealed class PlatibandaDto
    {
        [JsonPropertyName("altura_m")] public double Altura { get; set; }
        [JsonPropertyName("peso_kn_m2")] public double Peso { get; set; }
        [JsonPropertyName("coeficiente_de_forca")] public double Cf { get; set; }

        public static PlatibandaDto De(DadosDaPlatibanda d) => new()
        {
            Altura = d.AlturaM,
            Peso = d.PesoKnM2,
            Cf = d.CoeficienteDeForca
        };

        /// <summary>
        /// Height and force coefficient must be above zero or take the defaults of a fresh
        /// DadosDaPlatibanda; a negative weight becomes 0.
        /// </summary>
        public DadosDaPlatibanda Para()
        {
            var p = new DadosDaPlatibanda();
            return new DadosDaPlatibanda
            {
                AlturaM = Altura > 0 ? Altura : p.AlturaM,
                PesoKnM2 = Math.Max(0, Peso),
                CoeficienteDeForca = Cf > 0 ? Cf : p.CoeficienteDeForca
            };
        }
    }

    private sealed class PuxadoDto
    {
        /// <summary>
        /// Side as an integer; only 0 or 1 is kept on reading, anything else takes the default.
        /// </summary>
        [JsonPropertyName("lado")] public int Lado { get; set; }
        [JsonPropertyName("largura_m")] public double Largura { get; set; }
        [JsonPropertyName("cota_no_pilar_m")] public double Cota { get; set; }
        [JsonPropertyName("inclinacao_percentual")] public double Inclinacao { get; set; }
        [JsonPropertyName("cp_succao")] public double CpSuccao { get; set; }
        [JsonPropertyName("cp_pressao")] public double CpPressao { get; set; }

        public static PuxadoDto De(DadosDoPuxado d) => new()
        {
            Lado = d.Lado,
            Largura = d.LarguraM,
            Cota = d.CotaNoPilarM,
            Inclinacao = d.InclinacaoPercentual,
            CpSuccao = d.CpSuccao,
            CpPressao = d.CpPressao
        };

        /// <summary>
        /// Math.Max raises negative pressure coefficients to 0, e.g. CpSuccao -0.8 reads as 0, so
        /// only zero or positive values come out; a negative Cota also becomes 0, and a
        /// non-positive Inclinacao or Largura takes the default.
        /// </summary>
        public DadosDoPuxado Para()
        {
            var p = new DadosDoPuxado();
            return new DadosDoPuxado
            {
                Lado = Lado is 0 or 1 ? Lado : p.Lado,
                LarguraM = Largura > 0 ? Largura : p.LarguraM,
                CotaNoPilarM = Math.Max(0, Cota),
                InclinacaoPercentual = Inclinacao > 0 ? Inclinacao : p.InclinacaoPercentual,
                CpSuccao = Math.Max(0, CpSuccao),
                CpPressao = Math.Max(0, CpPressao)
            };
        }
    }

    private sealed class DurabilidadeDto
    {
        [JsonPropertyName("classe_de_agressividade")] public int Classe { get; set; }
        [JsonPropertyName("controle_do_cobrimento")] public string? Controle { get; set; }
        [JsonPropertyName("agua_cimento_ate_0_45")] public bool AguaCimento { get; set; }

        public static DurabilidadeDto De(DadosDeDurabilidade d) => new()
        {
            Classe = (int)d.Classe,
            Controle = d.Controle.ToString(),
            AguaCimento = d.AguaCimentoAte045
        };

        /// <summary>
        /// The fallback built here has class II, Fabrica control and true, but only its class and
        /// control are used: AguaCimento is taken as read, so a missing key gives false.
        /// </summary>
        public DadosDeDurabilidade Para()
        {
            var p = new DadosDeDurabilidade(ClasseDeAgressividade.II, ControleDoCobrimento.Fabrica, true);
            return new DadosDeDurabilidade(Classe is >= 1 and <= 4 ? (ClasseDeAgressividade)Classe : p.Classe,
                Enumerado(Controle, p.Controle), AguaCimento);
        }
    }

    private sealed class IncendioDto
    {
        [JsonPropertyName("divisao")] public string? Divisao { get; set; }
        [JsonPropertyName("carga_de_incendio_mj_m2")] public double? Carga { get; set; }
        [JsonPropertyName("chuveiros")] public bool Chuveiros { get; set; }
        [JsonPropertyName("fachadas_de_acesso")] public bool Fachadas { get; set; }
        [JsonPropertyName("lateralmente_aberto")] public bool Aberto { get; set; }
        /// <summary>
        /// true when the key is absent.
        /// </summary>
        [JsonPropertyName("cobertura_isenta")] public bool CoberturaIsenta { get; set; } = true;
        [JsonPropertyName("trrf_informado_min")] public int? Trrf { get; set; }
        [JsonPropertyName("protecao")] public string? Protecao { get; set; }
        [JsonPropertyName("espessura_da_protecao_mm")] public double? Espessura { get; set; }

        public static IncendioDto De(DadosDeIncendio d) => new()
        {
            Divisao = d.Divisao.ToString(),
            Carga = d.CargaDeIncendioMJm2,
            Chuveiros = d.Chuveiros,
            Fachadas = d.FachadasDeAcesso,
            Aberto = d.LateralmenteAberto,
            CoberturaIsenta = d.CoberturaIsenta,
            Trrf = d.TrrfDigitadoMin,
            Protecao = d.Protecao.ToString(),
            Espessura = d.EspessuraDaProtecaoMm
        };

        /// <summary>
        /// Carga and Espessura must be above zero or become null; Trrf keeps 0 and up while
        /// negatives become null; unknown Divisao and Protecao names take the defaults; the three
        /// booleans and CoberturaIsenta pass through as read.
        /// </summary>
        public DadosDeIncendio Para()
        {
            var p = new DadosDeIncendio();
            return new DadosDeIncendio(
                Enumerado(Divisao, p.Divisao),
                Carga is > 0 ? (double?)Carga : null,
                Chuveiros,
                Fachadas,
                Aberto,
                CoberturaIsenta,
                Trrf is >= 0 ? (int?)Trrf : null,
                Enumerado(Protecao, p.Protecao),
                Espessura is > 0 ? (double?)Espessura : null);
        }
    }

    private sealed class CalhaDto
    {
        [JsonPropertyName("posto")] public string? Posto { get; set; }
        [JsonPropertyName("intensidade_mm_h")] public double Intensidade { get; set; }
        [JsonPropertyName("largura_m")] public double Largura { get; set; }
        [JsonPropertyName("altura_util_m")] public double Altura { get; set; }
        [JsonPropertyName("declividade")] public double Declividade { get; set; }
        [JsonPropertyName("saidas")] public int Saidas { get; set; }
        [JsonPropertyName("material")] public string? Material { get; set; }

        /// <summary>
        /// An empty Posto is written as null and so left out; Para reads it back as an empty
        /// string.
        /// </summary>
        public static CalhaDto De(DadosDaCalha d) => new()
        {
            Posto = d.Posto.Length > 0 ? d.Posto : null,
            Intensidade = d.IntensidadeMmH,
            Largura = d.LarguraM,
            Altura = d.AlturaUtilM,
            Declividade = d.Declividade,
            Saidas = d.Saidas,
            Material = d.Material.ToString()
        };

        /// <summary>
        /// Fallbacks come from the values built here rather than from a parameterless constructor.
        /// Intensidade passes through as read, while width, useful height, slope and outlet count
        /// must be above zero to be kept.
        /// </summary>
        public DadosDaCalha Para()
        {
            var p = new DadosDaCalha("", 0, 0.4, 0.15, 0.005, 2, MaterialDeCalha.PlasticoFibrocimentoAcoMetaisNaoFerrosos);
            return new DadosDaCalha(Posto ?? "", Intensidade,
                Largura > 0 ? Largura : p.LarguraM, Altura > 0 ? Altura : p.AlturaUtilM,
                Declividade > 0 ? Declividade : p.Declividade, Saidas > 0 ? Saidas : p.Saidas,
                Enumerado(Material, p.Material));
        }
    }

    /// <summary>
    /// On reading, readings with depth at or below zero or a negative N are dropped, unknown soil
    /// names become Argila, and the rest are sorted by depth; a list whose readings are all dropped
    /// gives an empty list, while a missing or empty list gives null.
    /// </summary>
    private sealed class LeituraDto
    {
        [JsonPropertyName("profundidade_m")] public double Profundidade { get; set; }
        [JsonPropertyName("n")] public int N { get; set; }
        [JsonPropertyName("solo")] public string? Solo { get; set; }
    }
}
