using NordaVex.Core.Model;

namespace NordaVex.Core.Building;

/// <summary>Uma linha do quadro de esquadrias: marca, tipo, medidas, quantidade e os ambientes onde aparece.</summary>
public sealed record LinhaDeEsquadria(string Marca, string Tipo, bool Porta, double LarguraM, double AlturaM, double PeitorilM, int Quantidade, IReadOnlyList<string> Ambientes);

/// <summary>Qual modelo entra em qual prancha: a prancha é recortada pela disciplina do que ela fala.</summary>
public static class PranchaPorDisciplina
{
    /// <summary>O que aparece em uma prancha de disciplina: o que é da própria disciplina e, se a prancha não é de
    /// construção, também a Base.</summary>
    public static bool Aparece(Disciplina doElemento, Disciplina daPrancha)
        => doElemento == daPrancha || (Disciplinas.EhConstrucao(doElemento) && !Disciplinas.EhConstrucao(daPrancha));

    /// <summary>As camadas a congelar na prancha de disciplina: as em que nada aparece. Uma camada de mais de uma
    /// coisa fica se alguma aparece; entidade sem dono conhecido sempre aparece.</summary>
    public static HashSet<string> CamadasParaCongelar(Document documento, BuildingModel modelo, Disciplina daPrancha)
    {
        // Layer names are grouped case-insensitively, so "Parede" and "PAREDE" share one verdict.
        var aparecem = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (Entity e in documento.ModelEntities)
        {
            // An entity whose owner is missing or not found in the model is counted as appearing.
            // Such a layer is never frozen.
            bool aparece = e.OwnerElement is { } d && modelo.Buscar(d) is { } dono
                ? Aparece(Disciplinas.DoTipo(dono.Tipo), daPrancha)
                : true;
            string camada = e.Layer.Name;
            // The verdict is OR-accumulated: once any entity on a layer appears, the layer stays
            // visible.
            aparecem[camada] = aparecem.GetValueOrDefault(camada) || aparece;
        }

        // Only layers where every entity was hidden are returned. Layers with no entities in the
        // model space are never listed.
        return aparecem.Where(par => !par.Value).Select(par => par.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Se a vista do plano aparece na prancha: só na de arquitetura.</summary>
    public static bool VistaEntra(Disciplina daPrancha) => daPrancha == Disciplina.Arquitetura;
}
