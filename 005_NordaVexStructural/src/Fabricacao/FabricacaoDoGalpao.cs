using NordaVex.Core.Geometry;
using NordaVex.Structural.Building;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Fabricacao;

/// <summary>Um conjunto como veio do cálculo, com os membros que o compõem.</summary>
public sealed record ConjuntoDeFabricacao
{
    public required string Marca { get; init; }
    public required string Descricao { get; init; }
    public required int Quantidade { get; init; }
    public required IReadOnlyList<MembroDoConjunto> Membros { get; init; }

    /// <summary>Bounding box do conjunto no plano do galpão.</summary>
    public double MinX => Membros.SelectMany(m => m.Nos).Min(p => p.X);
    /// <summary>
    /// Each bound walks every node of every member again; an empty member list, or members without
    /// nodes, makes Min and Max throw InvalidOperationException.
    /// </summary>
    public double MaxX => Membros.SelectMany(m => m.Nos).Max(p => p.X);
    public double MinY => Membros.SelectMany(m => m.Nos).Min(p => p.Y);
    public double MaxY => Membros.SelectMany(m => m.Nos).Max(p => p.Y);
    /// <summary>Largura na direção do eixo X do modelo.</summary>
    public double ComprimentoM => MaxX - MinX;
    /// <summary>Altura do conjunto (do pé ao topo).</summary>
    public double AlturaM => MaxY - MinY;

    /// <summary>
    /// Uses the theoretical length and the profile's mass per metre, so cut allowances are not
    /// counted; 6 m of 30 kg/m gives 180 kg. Each member counts once; Quantidade does not multiply
    /// this.
    /// </summary>
    public double MassaKg => Membros.Sum(m => m.ComprimentoTeoricoM * m.Perfil.MassaPorMetro);
}

/// <summary>
/// Uma peça de fabricação: marca, perfil, comprimentos, ângulos de corte das pontas e quantidade.
/// </summary>
public sealed record PecaDeFabricacao
{
    public required string Marca { get; init; }
    public required string Descricao { get; init; }
    public required TipoDePeca Tipo { get; init; }
    /// <summary>O perfil como se escreve na lista de material.</summary>
    public required string PerfilNome { get; init; }
    /// <summary>
    /// Unlike PerfilNome, this can be left unset and then stays null despite the non-nullable type.
    /// </summary>
    public SteelProfile Perfil { get; init; } = null!;
    public required double MassaPorMetro { get; init; }
    /// <summary>Comprimento teórico da peça (sem desconto de corte).</summary>
    public required double ComprimentoTeoricoM { get; init; }
    /// <summary>Comprimento de corte.</summary>
    public required double ComprimentoDeCorteM { get; init; }
    /// <summary>Ângulo do corte em cada extremidade do perfil, em graus; 90 é o valor assumido.</summary>
    public double AnguloInicioGraus { get; init; } = 90;
    public double AnguloFimGraus { get; init; } = 90;
    public required int Quantidade { get; init; }
    public IReadOnlyList<string> Conjuntos { get; init; } = Array.Empty<string>();
    /// <summary>O aço da marca; vazio quando não informado.</summary>
    public string Aco { get; init; } = "";

    /// <summary>
    /// Mass comes from the theoretical length and the stored MassaPorMetro, not from Perfil or the
    /// cut length: 4.5 m at 12 kg/m gives 54 kg per piece.
    /// </summary>
    public double MassaUnitariaKg => ComprimentoTeoricoM * MassaPorMetro;
    /// <summary>
    /// With Quantidade 3 the 54 kg piece above totals 162 kg.
    /// </summary>
    public double MassaTotalKg => MassaUnitariaKg * Quantidade;
}

/// <summary>O resultado da fabricação de um galpão: conjuntos, peças, chapas e parafusos.</summary>
public sealed class FabricacaoDoGalpao
{
    /// <summary>O galpão calculado de que sai a fabricação.</summary>
    public required GalpaoCalculado Calculo { get; init; }
    /// <summary>As opções usadas na fabricação.</summary>
    public required OpcoesDeFabricacao Opcoes { get; init; }
    /// <summary>As ligações projetadas do galpão.</summary>
    public IReadOnlyList<LigacaoProjetada> Ligacoes { get; init; } = Array.Empty<LigacaoProjetada>();
    /// <summary>As chapas a comprar.</summary>
    public IReadOnlyList<ChapaDeFabricacao> Chapas { get; init; } = Array.Empty<ChapaDeFabricacao>();
    /// <summary>Os parafusos a comprar.</summary>
    public IReadOnlyList<ParafusoDeFabricacao> Parafusos { get; init; } = Array.Empty<ParafusoDeFabricacao>();
    public required IReadOnlyList<ConjuntoDeFabricacao> Conjuntos { get; init; }
    /// <summary>
    /// Marks are expected to be unique; when a mark repeats, Peca returns only the first match.
    /// </summary>
    public required IReadOnlyList<PecaDeFabricacao> Pecas { get; init; }
    /// <summary>Distâncias do início de cada peça em que começa uma emenda de transporte.</summary>
    public required IReadOnlyList<double> EmendasDeTransporte { get; init; }
    /// <summary>O plano de corte das peças.</summary>
    public required PlanoDeCorte PlanoDeCorte { get; init; }
    /// <summary>Avisos da fabricação. Vazio é o desejado.</summary>
    public List<string> Avisos { get; } = new();
    /// <summary>Armação do pilar; nula quando não se aplica.</summary>
    public ArmacaoDoPilar? Pilar { get; init; }

    /// <summary>
    /// Each plate contributes its own total, so plate quantities are assumed to be included there.
    /// </summary>
    public double MassaDasChapasKg => Chapas.Sum(c => c.MassaTotalKg);

    /// <summary>Massa de aço das marcas do galpão.</summary>
    public double MassaDasMarcasKg => Pecas.Sum(p => p.MassaTotalKg);

    /// <summary>A peça pela marca. Nula quando não existe.</summary>
    public PecaDeFabricacao? Peca(string marca) => Pecas.FirstOrDefault(p => p.Marca == marca);
}
