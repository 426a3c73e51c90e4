using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Trecho de fornecimento de um ou mais circuitos: um percurso na planta,
/// os circuitos que passam por ele e os condutores lançados.
/// </summary>
public sealed class NetworkElement : BuildingElement
{
    /// <summary>
    /// Vértices do percurso, em ordem.
    /// </summary>
    public List<Point2> Caminho { get; private set; } = new();

    /// <summary>
    /// Circuitos que percorrem este trecho.
    /// </summary>
    public List<System.Guid> Circuitos { get; private set; } = new();

    /// <summary>
    /// Condutores lançados no percurso.
    /// </summary>
    public List<Conductor> Condutores { get; private set; } = new();

    /// <summary>Comprimento do caminho em unidades do desenho.</summary>
    public double Comprimento
    {
        get
        {
            var soma = 0.0;
            // The path length is the sum of its consecutive segments. With fewer than two vertices
            // it is 0.
            for (var i = 1; i < Caminho.Count; i++)
                soma += Caminho[i - 1].DistanceTo(Caminho[i]);
            return soma;
        }
    }

    public override string Resumo(double metrosPorUnidade)
    {
        // This counts individual conductors across all gauges. For example, 2×2.5 mm² plus 1×4 mm²
        // gives 3.
        var condutores = Condutores.Sum(c => c.Quantidade);
        var resumoCondutores = condutores > 0 ? $", {condutores} condutor(es)" : "";
        return $"{Tipo.Nome} — {Comprimento * metrosPorUnidade:0.00} m{resumoCondutores}";
    }

    /// <summary>Cópia com o caminho e a fiação em listas próprias.</summary>
    public override BuildingElement Clonar()
    {
        // The base clone would share these lists with the original. Each one gets a fresh list so
        // that editing the copy's path or wiring leaves the source untouched. Conductor is an
        // immutable record, so copying the list is enough.
        var copia = (NetworkElement)base.Clonar();
        copia.Caminho = new List<Point2>(Caminho);
        copia.Circuitos = new List<System.Guid>(Circuitos);
        copia.Condutores = new List<Conductor>(Condutores);
        return copia;
    }
}

/// <summary>
/// Condutores de uma mesma bitola lançados num trecho.
/// </summary>
/// <param name="SecaoMm2">Seção de cada condutor.</param>
/// <param name="Quantidade">Quantos condutores dessa bitola seguem juntos.</param>
/// <param name="Funcao">Função dos condutores (fase, neutro, retorno...).</param>
public sealed record Conductor(double SecaoMm2, int Quantidade, string Funcao = "");
