using System.Text.Json;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Fabricacao;

/// <summary>As escolhas da fábrica: encaixe das barras de alma, peça máxima, barras que se
/// compram, serra. Valem para todo cálculo; mudar uma refaz peças, plano de corte e pranchas.</summary>
public sealed record OpcoesDeFabricacao
{
    /// <summary>Até onde a diagonal e o montante vão no banzo.</summary>
    public EncaixeDaAlma Encaixe { get; init; } = EncaixeDaAlma.FaceDoBanzo;
    /// <summary>Folga entre a ponta e a face do banzo (o cordão de solda), m.</summary>
    public double FolgaNoEncaixeM { get; init; } = 0.005;
    /// <summary>A maior peça que o caminhão leva; acima disso a tesoura sai em partes, m.</summary>
    public double ComprimentoMaximoDePecaM { get; init; } = 12;
    /// <summary>Barras que se compram (dobrado, tubo, barra redonda), m.</summary>
    public IReadOnlyList<double> BarrasComerciaisM { get; init; } = [6];
    /// <summary>Barras do perfil laminado (I, H, U, cantoneira), m.</summary>
    public IReadOnlyList<double> BarrasDoLaminadoM { get; init; } = [12];
    /// <summary>Dobrado comprado no comprimento da peça: sai do plano de corte.</summary>
    public bool DobradoSobMedida { get; init; }
    /// <summary>Perda da serra em cada corte, m.</summary>
    public double PerdaNoCorteM { get; init; } = 0.003;
    /// <summary>Maior desvio do esquadro que a serra corta, graus.</summary>
    public double DesvioMaximoDaSerraGraus { get; init; } = 60;
    /// <summary>Menor ângulo entre a barra de alma e o banzo que o encaixe padrão resolve, graus.</summary>
    public double AnguloMinimoGraus { get; init; } = 30;

    /// <summary>As opções com cada valor trazido à faixa que a fábrica aceita.</summary>
    public OpcoesDeFabricacao Corrigida()
    {
        static IReadOnlyList<double> Barras(IReadOnlyList<double>? l, double padrao)
        {
            var r = (l ?? []).Where(x => double.IsFinite(x) && x > 0).Select(x => Math.Clamp(x, 1, 40)).Distinct().OrderBy(x => x).ToList();
            return r.Count > 0 ? r : [padrao];
        }
        static double Faixa(double v, double min, double max, double padrao) => double.IsFinite(v) ? Math.Clamp(v, min, max) : padrao;
        return this with
        {
            FolgaNoEncaixeM = Faixa(FolgaNoEncaixeM, 0, 0.05, 0.005),
            ComprimentoMaximoDePecaM = Faixa(ComprimentoMaximoDePecaM, 2, 40, 12),
            BarrasComerciaisM = Barras(BarrasComerciaisM, 6),
            BarrasDoLaminadoM = Barras(BarrasDoLaminadoM, 12),
            PerdaNoCorteM = Faixa(PerdaNoCorteM, 0, 0.02, 0.003),
            DesvioMaximoDaSerraGraus = Faixa(DesvioMaximoDaSerraGraus, 0, 85, 60),
            AnguloMinimoGraus = Faixa(AnguloMinimoGraus, 5, 85, 30)
        };
    }

    public string ParaJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Lê as opções gravadas; o que faltar fica no padrão e o que sair da faixa é corrigido.</summary>
    public static OpcoesDeFabricacao DeJson(string json) =>
        (JsonSerializer.Deserialize<OpcoesDeFabricacao>(json, Json) ?? new OpcoesDeFabricacao()).Corrigida();

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}

/// <summary>Um ponto em que o banzo se emenda: o nó, as barras de cada lado, o grupo e se a emenda
/// é de transporte (feita na obra) ou só do comprimento da barra.</summary>
public sealed record PontoDeEmenda(No No, Barra Antes, Barra Depois, string Grupo, bool DeTransporte);
