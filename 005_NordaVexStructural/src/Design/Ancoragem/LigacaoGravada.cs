using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Uma ligação aço × concreto gravada do Ancoragem: os dados da ligação entram com as
/// unidades do programa (metros, kN, kN·m) e os cabeçalhos de identificação
/// vão de carona no mesmo arquivo.
/// </summary>
/// <param name="Ligacao">A ligação. A geometria está em metros e forças em quilonewtons, do jeito de sempre.</param>
/// <param name="Obra">Como a obra é conhecida no escritório — sai no cabeçalho do memorial.</param>
/// <param name="Cliente">O cliente, igualmente.</param>
/// <param name="Responsavel">O projetista da ligação.</param>
/// <param name="Descricao">A descrição — o que esta ligação é dentro da peça de aço.</param>
public sealed record LigacaoGravada(
    LigacaoAcoConcreto Ligacao,
    string Obra, string Cliente, string Responsavel, string Descricao);

/// <summary>
/// Ler e gravar uma ligação aço × concreto em disco.
///
/// O formato é o do par estrutural: milímetros por fora — <c>_mm</c> nos nomes dos campos —,
/// e metros por dentro, no objeto; os esforços vão como estão. O arquivo leva a chave
/// <c>tipo</c>: <c>{"tipo": "ancoragem", "versao": 1, ...}</c>. Um arquivo gravado por uma
/// versão mais nova do programa não é lido.
///
/// Os campos saem em snake_case: <c>chumbador</c>, <c>posicoes</c>, <c>esforcos</c>,
/// <c>gama_f</c> e o resto.
/// </summary>
public static class ArquivoDaAncoragem
{
    public const string Tipo = "ancoragem";

    public const int VersaoAtual = 1;

    // Serializador: mm por fora, identado; o que valer null some.
    static readonly JsonSerializerOptions Formato = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// An infinite edge distance (no edge on that side) has no JSON number, so it is written as
    /// null and, under WhenWritingNull, the field is left out of the file; finite values become
    /// millimetres rounded to 3 decimals, so 0.1234567 m is written as 123.457.
    /// </summary>
    static double? Mm(double m) => double.IsFinite(m) ? Math.Round(m * 1000, 3) : null;

    /// <summary>
    /// Inverse of Mm: a missing or null edge field reads back as positive infinity, meaning no edge
    /// on that side; 250 mm reads as 0.25 m.
    /// </summary>
    static double M(double? mm) => mm / 1000 ?? double.PositiveInfinity;

    /// <summary>Grava a ligação num JSON — em milímetros, quilonewtons e MPa.</summary>
    public static string ParaJson(LigacaoGravada g)
    {
        LigacaoAcoConcreto lig = g.Ligacao;
        Chumbador c = lig.Chumbador;
        ProdutoDeAncoragem? produto = c.Produto;

        // Tipo is not set here; it is written from the Dto's default "ancoragem", which is the
        // value DeJson checks.
        Dto dto = new()
        {
            Versao = VersaoAtual,
            Programa = $"RaltaVik {Normas.VersaoDoPrograma}",

            Obra = g.Obra, Cliente = g.Cliente, Responsavel = g.Responsavel, Descricao = g.Descricao,
            Nome = lig.Nome,

            Concreto = new()
            {
                FckMpa = lig.Concreto.FckMPa,
                EspessuraMm = lig.Concreto.Espessura * 1000,
                BordaXNegMm = Mm(lig.Concreto.BordaXNegativa), BordaXPosMm = Mm(lig.Concreto.BordaXPositiva),
                BordaYNegMm = Mm(lig.Concreto.BordaYNegativa), BordaYPosMm = Mm(lig.Concreto.BordaYPositiva),
                Fissurado = lig.Concreto.Fissurado,
                ArmaduraDensa = lig.Concreto.ArmaduraDensa,
                ArmaduraDaBorda = lig.Concreto.ArmaduraDaBorda,
            },

            Chapa = new()
            {
                LarguraMm = lig.Chapa.Largura * 1000, AlturaMm = lig.Chapa.Altura * 1000,
                EspessuraMm = lig.Chapa.Espessura * 1000,
                Aco = lig.Chapa.Aco.Nome,
                PecaLarguraMm = lig.Chapa.PecaLargura * 1000, PecaAlturaMm = lig.Chapa.PecaAltura * 1000,
                GrauteMm = lig.Chapa.Graute * 1000,
                SobrePorcas = lig.Chapa.SobrePorcasSemGraute,
                FormaDaPeca = lig.Chapa.FormaDaPeca,
                PecaMesaMm = lig.Chapa.PecaEspessuraMesa * 1000, PecaAlmaMm = lig.Chapa.PecaEspessuraAlma * 1000,
                PecaGirada90 = lig.Chapa.PecaGirada90,
                PecaXMm = lig.Chapa.PecaX * 1000, PecaYMm = lig.Chapa.PecaY * 1000,
            },

            Chumbador = new()
            {
                Tipo = c.Tipo,
                DiametroMm = c.Diametro * 1000,
                // O produto manda nos materiais; o campo gravado é o que está no objeto.
                Aco = c.Aco?.Nome,
                HefMm = c.Hef * 1000,
                Cabeca = c.Cabeca, MedidaDaCabecaMm = c.MedidaDaCabeca * 1000,
                EspessuraDaCabecaMm = c.EspessuraDaCabeca * 1000,
                Nervurada = c.BarraNervurada,
                Pino = c.PinoSoldado,
                BarraSoldada = c.BarraSoldada,
                // O produto vai inteiro dentro do arquivo da ligação.
                Produto = produto == null ? null
                    : JsonDocument.Parse(CatalogoDeAncoragens.ParaJson(produto)).RootElement.Clone(),
            },

            Posicoes = lig.Posicoes.Select(p => new[] { Math.Round(p.X * 1000, 3), Math.Round(p.Y * 1000, 3) }).ToList(),
            Esforcos = new[]
                { lig.Esforcos.N, lig.Esforcos.Vx, lig.Esforcos.Vy, lig.Esforcos.Mx, lig.Esforcos.My, lig.Esforcos.Mz },
            GamaF = lig.GamaFMedio,
            FracaoPermanente = lig.FracaoPermanente,
            CobrimentoMm = lig.CobrimentoDaPonta * 1000,
            TipoDeCarga = lig.TipoDeCarga,

            // Só existe — e só aparece na ficha — quando a ligação é de inserto.
            Inserto = lig.Inserto is { } inserto ? new()
            {
                Forma = inserto.Forma,
                AbaExpostaMm = inserto.AbaExposta * 1000,
                ExcentricidadeMm = inserto.Excentricidade * 1000,
            } : null,
        };

        // Enums are written by name through JsonStringEnumConverter, so renaming an enum member
        // makes older files unreadable for that field.
        return JsonSerializer.Serialize(dto, Formato);
    }

    /// <summary>Lê uma ligação do JSON, do jeito que o programa grava.</summary>
    public static LigacaoGravada DeJson(string json)
    {
        // Deserialize returns null only for the literal JSON null; an empty string or malformed
        // text throws JsonException instead of this message.
        Dto dto = JsonSerializer.Deserialize<Dto>(json, Formato)
            ?? throw new InvalidDataException("O arquivo está vazio.");

        // Tipo defaults to "ancoragem" in the Dto, so a JSON object with no "tipo" key at all
        // passes this check; only an explicit different value is rejected.
        if (dto.Tipo != Tipo)
            throw new InvalidDataException("O arquivo não é de uma ligação aço × concreto.");
        // Older or equal versions are accepted as they are; a missing "versao" reads as 0 and also
        // passes.
        if (dto.Versao > VersaoAtual)
            throw new InvalidDataException(
                $"O arquivo foi gravado por uma versão mais nova do RaltaVik (versão {dto.Versao}).");

        ChumbadorDto ch = dto.Chumbador;

        // O produto é lido do próprio arquivo. Pino, insertos e barras são autocontidos — o tipo e as
        // dimensões bastam.
        Chumbador c = ch.Produto is { } prodRaw && ch.Tipo is TipoDeChumbador.Mecanico or TipoDeChumbador.Quimico
            ? Chumbador.DoProduto(CatalogoDeAncoragens.DeJson(prodRaw.GetRawText())
                ?? throw new InvalidDataException("O produto gravado no arquivo não pôde ser lido."))
            : ch.Pino ? Chumbador.Pino(ch.DiametroMm / 1000, (ch.HefMm + ch.EspessuraDaCabecaMm) / 1000)
            : ch.BarraSoldada ? Chumbador.BarraDoInserto(ch.DiametroMm / 1000, ch.HefMm / 1000)
            : ch.Tipo == TipoDeChumbador.MoldadoComGancho
                ? Chumbador.ComGancho(ch.DiametroMm / 1000, AcoDoChumbador.DoNome(ch.Aco) ?? AcoDoChumbador.A36,
                                      ch.HefMm / 1000, ch.Nervurada)
                : Chumbador.ComCabeca(ch.DiametroMm / 1000, AcoDoChumbador.DoNome(ch.Aco) ?? AcoDoChumbador.A36,
                                      ch.HefMm / 1000, ch.Cabeca, ch.MedidaDaCabecaMm / 1000,
                                      ch.EspessuraDaCabecaMm / 1000);

        // Arquivos com menos de seis esforços: os que faltam ganham zero.
        double[] esf = dto.Esforcos.Length < 6
            ? [.. dto.Esforcos, .. new double[6 - dto.Esforcos.Length]]
            : dto.Esforcos;

        // The concrete strength is written as FckMPa but read back as Fck = MPa × 1000, so a file
        // holding 25 gives Fck = 25000, the same scale the default connections use (25e3).
        LigacaoAcoConcreto lig = new()
        {
            Nome = dto.Nome,

            Concreto = new ElementoDeConcreto
            {
                Fck = dto.Concreto.FckMpa * 1000, Espessura = dto.Concreto.EspessuraMm / 1000,
                BordaXNegativa = M(dto.Concreto.BordaXNegMm), BordaXPositiva = M(dto.Concreto.BordaXPosMm),
                BordaYNegativa = M(dto.Concreto.BordaYNegMm), BordaYPositiva = M(dto.Concreto.BordaYPosMm),
                Fissurado = dto.Concreto.Fissurado,
                ArmaduraDensa = dto.Concreto.ArmaduraDensa,
                ArmaduraDaBorda = dto.Concreto.ArmaduraDaBorda,
            },

            Chapa = new ChapaDaAncoragem
            {
                Largura = dto.Chapa.LarguraMm / 1000, Altura = dto.Chapa.AlturaMm / 1000,
                Espessura = dto.Chapa.EspessuraMm / 1000,
                Aco = NordaVex.Structural.Materials.SteelGrade.Buscar(dto.Chapa.Aco)
                      ?? NordaVex.Structural.Materials.SteelGrade.A36,
                PecaLargura = dto.Chapa.PecaLarguraMm / 1000, PecaAltura = dto.Chapa.PecaAlturaMm / 1000,
                Graute = dto.Chapa.GrauteMm / 1000,
                SobrePorcasSemGraute = dto.Chapa.SobrePorcas,
                FormaDaPeca = dto.Chapa.FormaDaPeca,
                PecaEspessuraMesa = dto.Chapa.PecaMesaMm / 1000, PecaEspessuraAlma = dto.Chapa.PecaAlmaMm / 1000,
                PecaGirada90 = dto.Chapa.PecaGirada90,
                PecaX = dto.Chapa.PecaXMm / 1000, PecaY = dto.Chapa.PecaYMm / 1000,
            },

            Chumbador = c,

            Posicoes = dto.Posicoes.Where(p => p.Length >= 2)
                .Select(p => new PosicaoDoChumbador(p[0] / 1000, p[1] / 1000)).ToList(),
            Esforcos = new EsforcosNaAncoragem(esf[0], esf[1], esf[2], esf[3], esf[4], esf[5]),
            GamaFMedio = dto.GamaF,
            FracaoPermanente = dto.FracaoPermanente,
            CobrimentoDaPonta = dto.CobrimentoMm / 1000,
            TipoDeCarga = dto.TipoDeCarga,
            // Arquivos de ligação comum voltam sem inserto — o campo é inexistente, não nulo.
            Inserto = dto.Inserto is { } i ? new InsertoEmbutido
            {
                Forma = i.Forma,
                AbaExposta = i.AbaExpostaMm / 1000,
                Excentricidade = i.ExcentricidadeMm / 1000,
            } : null,
        };

        return new LigacaoGravada(lig, dto.Obra, dto.Cliente, dto.Responsavel, dto.Descricao);
    }

    #region Valores-padrão

    /// <summary>
    /// A ligação que o programa mostra de primeira — uma base de pilar em perfil I.
    /// </summary>
    public static LigacaoAcoConcreto Padrao() => new()
    {
        Nome = "Base de pilar",
        Concreto = new ElementoDeConcreto
        {
            Fck = 25e3, Espessura = 0.60,
        },
        Chapa = new ChapaDaAncoragem
        {
            Largura = 0.35, Altura = 0.35, Espessura = 0.019,
            Aco = NordaVex.Structural.Materials.SteelGrade.A36,
            FormaDaPeca = FormaDaPeca.PerfilI, PecaLargura = 0.205, PecaAltura = 0.205,
            PecaEspessuraMesa = 11.3e-3, PecaEspessuraAlma = 11.3e-3,
            Graute = 0.025,
        },
        Chumbador = Chumbador.ComCabeca(0.01905, AcoDoChumbador.A36, 0.30, CabecaDoChumbador.PorcaEArruela, 0, 0),
        Posicoes = Grade(2, 2, 0.25, 0.25),
        Esforcos = new EsforcosNaAncoragem(15, 4, 0, 0, 8, 0),
    };

    /// <summary>
    /// Um inserto embutido numa laje — quatro pinos soldados na chapa, tração pequena e
    /// cisalhamento em y.
    /// </summary>
    public static LigacaoAcoConcreto InsertoPadrao() => new()
    {
        Nome = "Inserto",
        Concreto = new ElementoDeConcreto
        {
            Fck = 35e3, Espessura = 0.40,
        },
        Chapa = new ChapaDaAncoragem
        {
            Largura = 0.25, Altura = 0.25, Espessura = 0.0125,
            Aco = NordaVex.Structural.Materials.SteelGrade.A36,
            Graute = 0,
        },
        Chumbador = Chumbador.Pino(0.016, 0.150),
        Posicoes = Grade(2, 2, 0.160, 0.160),
        Esforcos = new EsforcosNaAncoragem(5, 0, -30, 0, 0, 0),
        Inserto = new InsertoEmbutido(),
    };

    /// <summary>
    /// A grade de chumbadores: centrada na origem, <c>ny</c> linhas e
    /// <c>nx</c> colunas, passo <c>sx</c> na direção x e <c>sy</c> na direção y.
    /// </summary>
    public static List<PosicaoDoChumbador> Grade(int nx, int ny, double sx, double sy)
    {
        List<PosicaoDoChumbador> posicoes = [];
        // Counts below 1 are raised to 1 in the loop bounds, but the centring offset still uses
        // the raw count, so nx = 0 gives a single column at x = +sx/2 rather than at the origin.
        for (int iy = 0; iy < Math.Max(1, ny); iy++)
            for (int ix = 0; ix < Math.Max(1, nx); ix++)
                posicoes.Add(new PosicaoDoChumbador((ix - (nx - 1) / 2.0) * sx, (iy - (ny - 1) / 2.0) * sy));
        return posicoes;
    }

    #endregion

    #region Formato do arquivo

    // O esquema do par estrutural: nomes em snake_case, unidades no nome do campo, chave "tipo"
    // em todo arquivo, e os cabeçalhos de identificação — obra, cliente, responsável, descrição.

    /// <summary>Arquivo de ligação gravado pelo RaltaVik.</summary>
    private sealed class Dto
    {
        /// <summary>
        /// This default is what ParaJson writes and what a file without the key reads as.
        /// </summary>
        public string Tipo { get; set; } = "ancoragem";
        public int Versao { get; set; }
        public string Programa { get; set; } = null!;

        // Cabeçalhos de identificação (Documento)
        public string Obra { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string Responsavel { get; set; } = "";
        public string Descricao { get; set; } = "";

        public string Nome { get; set; } = "";

        public ConcretoDto Concreto { get; set; } = new();
        public ChapaDto Chapa { get; set; } = new();
        public ChumbadorDto Chumbador { get; set; } = new();
        /// <summary>
        /// Each position is an [x, y] pair in millimetres; entries with fewer than two numbers are
        /// dropped when reading, and extra numbers are ignored.
        /// </summary>
        public List<double[]> Posicoes { get; set; } = [];
        /// <summary>
        /// Defaults to six zeros when the key is absent; a shorter array is padded with zeros after
        /// reading, and entries beyond six are ignored.
        /// </summary>
        public double[] Esforcos { get; set; } = new double[6];
        /// <summary>
        /// These defaults apply only when a key is missing from the file; a file written by
        /// ParaJson always carries them.
        /// </summary>
        public double GamaF { get; set; } = 1.4;
        public double FracaoPermanente { get; set; }
        public double CobrimentoMm { get; set; } = 30;
        public TipoDeCargaNaFicha TipoDeCarga { get; set; }
        /// <summary>Só aparece quando a ligação é de inserto — os arquivos de uma ligação comum
        /// voltam sem o campo e lêem sem inserto, como antes.</summary>
        public InsertoDto? Inserto { get; set; }
    }

    /// <summary>Os dados do inserto — a forma, a aba exposta, a excentricidade.</summary>
    private sealed class InsertoDto
    {
        public FormaDoInserto Forma { get; set; }
        public double AbaExpostaMm { get; set; } = 100;
        public double ExcentricidadeMm { get; set; }
    }

    private sealed class ConcretoDto
    {
        public double FckMpa { get; set; } = 25;
        public double EspessuraMm { get; set; } = 500;
        /// <summary>
        /// Nullable so that an infinite edge distance can be represented as an absent field.
        /// </summary>
        public double? BordaXNegMm { get; set; }
        public double? BordaXPosMm { get; set; }
        public double? BordaYNegMm { get; set; }
        public double? BordaYPosMm { get; set; }
        /// <summary>
        /// A file without this key is read as cracked concrete.
        /// </summary>
        public bool Fissurado { get; set; } = true;
        public bool ArmaduraDensa { get; set; }
        public ArmaduraDaBorda ArmaduraDaBorda { get; set; }
    }

    private sealed class ChapaDto
    {
        public double LarguraMm { get; set; } = 300;
        public double AlturaMm { get; set; } = 300;
        public double EspessuraMm { get; set; } = 12.5;
        /// <summary>
        /// Read back through SteelGrade.Buscar, which falls back to A36 when the name is not found.
        /// </summary>
        public string Aco { get; set; } = NordaVex.Structural.Materials.SteelGrade.A36.Nome;
        public double PecaLarguraMm { get; set; }
        public double PecaAlturaMm { get; set; }
        public double GrauteMm { get; set; } = 25;
        public bool SobrePorcas { get; set; }
        public FormaDaPeca FormaDaPeca { get; set; }
        public double PecaMesaMm { get; set; }
        public double PecaAlmaMm { get; set; }
        public bool PecaGirada90 { get; set; }
        public double PecaXMm { get; set; }
        public double PecaYMm { get; set; }
    }

    private sealed class ChumbadorDto
    {
        public TipoDeChumbador Tipo { get; set; }
        public double DiametroMm { get; set; }
        /// <summary>
        /// Null is allowed and omitted on write; on read an unknown or missing name falls back to
        /// A36 for hooked and headed anchors.
        /// </summary>
        public string? Aco { get; set; }
        public double HefMm { get; set; }
        public CabecaDoChumbador Cabeca { get; set; }
        public double MedidaDaCabecaMm { get; set; }
        public double EspessuraDaCabecaMm { get; set; }
        public bool Nervurada { get; set; }
        /// <summary>Pino soldado na chapa, sem furo.</summary>
        public bool Pino { get; set; }
        /// <summary>Barra de armadura do inserto soldada na chapa.</summary>
        public bool BarraSoldada { get; set; }
        /// <summary>
        /// Kept as raw JSON so the catalogue's own format travels inside this file without being
        /// mapped here.
        /// </summary>
        public JsonElement? Produto { get; set; }
    }

    #endregion
}
