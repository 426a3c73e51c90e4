using System.Linq;
using System.Collections.Generic;
namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Resultado completo da verificação, para o relatório.
/// </summary>
public sealed class AncoragemVerificada
{
    /// <summary>
    /// Suspensão — <b>nula</b> quando não há.
    /// </summary>
    public SuspensaoDaAncoragem Suspensao
    {
        // This is settable after construction, so a result without hangers keeps it null.
        get; set;
    }
    /// <summary>
    /// Dados de entrada da verificação.
    /// </summary>
    public required LigacaoAcoConcreto Ligacao { get; init; }
    /// <summary>
    /// Distribuição das reações de tração e de cisalhamento.
    /// </summary>
    public required DistribuicaoDasForcas Distribuicao { get; init; }
    /// <summary>
    /// Resultado com todas as verificações e o aproveitamento final.
    /// </summary>
    public required ResultadoDaVerificacao Resultado { get; init; }
    /// <summary>
    /// O PIOR de todos os modos verificados — o maior aproveitamento;
    /// <see langword="null"/> sem modos.
    /// </summary>
    public ModoVerificado Critico
    {
        get
        {
            // MaxBy returns null when Modos is empty, and on a tie it keeps the first mode in list
            // order. The value is recomputed on every read, so it follows later changes to Modos.
            return this.Modos.MaxBy(m => m.V.Aproveitamento)!;
        }
    }
    /// <summary>
    /// Espessura necessária da chapa.
    /// </summary>
    public double EspessuraNecessariaDaChapa { get; set; }
    /// <summary>
    /// Pegada (área apoiada) da peça.
    /// </summary>
    public PegadaDaPeca Pegada { get; set; }
    /// <summary>
    /// Largura adicional.
    /// </summary>
    public double LarguraAdicional { get; set; }
    /// <summary>
    /// Área efetiva da solda; zero quando não há.
    /// </summary>
    public double AreaEfetiva { get; set; }
    /// <summary>
    /// Perna da solda da barra; zero quando não há.
    /// </summary>
    public double PernaDaSoldaDaBarra { get; set; }
    /// <summary>
    /// Todos os modos verificados.
    /// </summary>
    public List<ModoVerificado> Modos { get; } = [];
    /// <summary>
    /// Áreas para o desenho da chapa.
    /// </summary>
    public List<AreaProjetada> Areas { get; } = [];
    /// <summary>
    /// Se a verificação resulta em passa.
    /// </summary>
    public bool Passa => this.Resultado.Passa;
    /// <summary>
    /// Aproveitamento final da verificação.
    /// </summary>
    public double Aproveitamento => this.Resultado.Aproveitamento;
}
