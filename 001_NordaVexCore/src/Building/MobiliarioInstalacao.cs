using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Building;

/// <summary>
/// Um ponto de ligação do móvel, em coordenadas do <b>móvel</b> (metros), que
/// <see cref="FurnitureElement.PontoLocal"/> leva para o mundo.
/// </summary>
public readonly record struct PontoDoMovel(string TipoDoPontoId, double XM, double YM);

/// <summary>
/// Os pontos de instalação (hidráulicos, elétricos e de gás) que cada móvel do
/// catálogo traz consigo: ao colocar o móvel, os seus pontos vêm juntos, na
/// posição e na rotação dele.
/// </summary>
public static class MobiliarioInstalacao
{
    /// <summary>
    /// As receitas: o <see cref="ElementType.Id"/> do móvel e, para cada ponto, o
    /// tipo do ponto e a posição dele relativa ao móvel, em metros.
    /// </summary>
    static readonly Dictionary<string, PontoDoMovel[]> Receitas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LOU-VASO"] = [new("HID-BACIA", 0, 0.3)],
        ["LOU-LAV"] = [new("HID-LAV", 0, 0.15)],
        ["LOU-PIA"] = [new("HID-PIA", -0.3, 0.2)],
        ["LOU-TANQUE"] = [new("HID-TANQUE", 0, 0.2)],
        ["LOU-BOX"] = [new("HID-CHUV", 0, 0.35)],
        ["ELD-FOGAO"] = [new("GAS-PT-FOGAO", 0, 0.25)],
        ["ELD-GELADEIRA"] = [new("ELE-TOM-M", 0.25, 0.3)],
        ["ELD-MAQ-LAVAR"] = [new("HID-MAQ", -0.15, 0.25), new("ELE-TOM-M", 0.2, 0.25)],
    };

    /// <summary>Os pontos da receita do <c>tipo</c> (propriedade ElementType.Id), ou vazio se não tem.</summary>
    public static IReadOnlyList<PontoDoMovel> PontosDe(string tipoId) =>
        Receitas.TryGetValue(tipoId, out PontoDoMovel[]? pontos) ? pontos : [];

    /// <summary>
    /// Os pontos do móvel, girados com a rotação dele e somados à posição do móvel.
    /// Tipos de ponto que não estão no catálogo ficam de fora.
    /// </summary>
    public static List<DeviceElement> PontosDoMovel(FurnitureElement movel, double metrosPorUnidade)
    {
        // Always a new list, empty when the furniture type has no recipe or none of its point
        // types are found.
        List<DeviceElement> saida = [];
        foreach (PontoDoMovel ponto in PontosDe(movel.Tipo.Id))
        {
            // Point types are looked up at placement time, so the recipes only hold ids.
            ElementType? tipo = ElementTypeCatalog.Buscar(ponto.TipoDoPontoId);
            if (tipo == null)
            {
                // An id that is not in the catalog is skipped quietly rather than raising an
                // error, so the other points of the same piece are still placed.
                continue;
            }
            // Each point takes the piece's rotation as well as its rotated position, so symbols
            // line up with the fixture they belong to.
            saida.Add(new DeviceElement
            {
                Tipo = tipo,
                Posicao = movel.PontoLocal(ponto.XM, ponto.YM, metrosPorUnidade),
                Rotacao = movel.Rotacao,
            });
        }
        return saida;
    }
}
