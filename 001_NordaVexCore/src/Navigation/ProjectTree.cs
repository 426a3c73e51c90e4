using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Navigation;

/// <summary>
/// Um nó da árvore do projeto: plantas, 3D, cortes e fachadas, pranchas.
/// </summary>
/// <remarks>
/// O nó não carrega referência para o objeto do modelo: leva `Chave` (o nome do
/// pavimento, da vista ou da prancha), e a tela o resolve no momento do clique.
/// </remarks>
public sealed class ProjectNode
{
    public required ProjectNodeKind Especie { get; init; }

    /// <summary>O que a linha mostra.</summary>
    public required string Rotulo { get; init; }

    /// <summary>O trecho do desenho que o item mostra. Null: não mira nada.</summary>
    public BoundingBox? Trecho { get; init; }

    /// <summary>O nó desta linha é o que está em vista agora.</summary>
    public bool Atual { get; init; }

    public override string ToString() => $"{Especie}: {Rotulo}";
    public string Detalhe { get; init; } = "";

    /// <summary>A qual objeto do modelo a linha se liga. Vazio: nenhum.</summary>
    public string Chave { get; init; } = "";
    public List<ProjectNode> Filhos { get; } = [];
}

public static class ProjectTree
{
    /// <summary>Um corte ou fachada que existe como desenho, com o trecho que ocupa.</summary>
    public readonly record struct VistaGerada(string Titulo, BoundingBox Trecho);

    /// <summary>
    /// O que está em vista agora, para o nó correspondente sair atual.
    /// </summary>
    public readonly record struct Foco(bool EmTresDimensoes, string? PranchaAtiva, string? PavimentoAtual);

    /// <summary>
    /// Os grupos da árvore do projeto, montados na hora a partir do modelo,
    /// do documento aberto e das vistas geradas.
    /// </summary>
    public static List<ProjectNode> Montar(
        BuildingModel? modelo, Document? documento,
        IReadOnlyList<VistaGerada> vistasGeradas, Foco foco)
        => [MontarPlantas(modelo, foco), MontarTresDimensoes(modelo, foco),
            MontarVistasGeradas(vistasGeradas), MontarPranchas(documento, foco)];

    /// <summary>
    /// As plantas: uma por pavimento, em ordem de cota.
    /// </summary>
    private static ProjectNode MontarPlantas(BuildingModel? modelo, Foco foco)
    {
        var grupo = new ProjectNode { Especie = ProjectNodeKind.Grupo, Rotulo = "Plantas" };

        // When there is no model or no level, the model-space entry and a hint are shown instead
        // of plans.
        if (modelo is null || modelo.Pavimentos.Count == 0)
        {
            grupo.Filhos.Add(new ProjectNode
            {
                Especie = ProjectNodeKind.EspacoDoModelo,
                Rotulo = "Desenho",
                Detalhe = "o espaço do modelo, em escala real",
                Atual = !foco.EmTresDimensoes && foco.PranchaAtiva is null
            });
            grupo.Filhos.Add(Aviso("Nenhum pavimento",
                "Use PAVIMENTO para criar, ou desenhe uma PAREDE"));
            return grupo;
        }

        // Sorted by elevation; the plan is marked current only outside 3D and sheets, and only
        // when the name matches exactly (ordinal comparison).
        foreach (Level pavimento in modelo.Pavimentos.OrderBy(p => p.CotaM))
        {
            grupo.Filhos.Add(new ProjectNode
            {
                Especie = ProjectNodeKind.Planta,
                Rotulo = pavimento.Nome,
                Detalhe = $"cota {pavimento.CotaM:0.00} m · pé-direito {pavimento.PeDireitoM:0.00} m",
                Chave = pavimento.Nome,
                Atual = !foco.EmTresDimensoes && foco.PranchaAtiva is null
                    && string.Equals(foco.PavimentoAtual, pavimento.Nome, StringComparison.Ordinal)
            });
        }
        return grupo;
    }

    /// <summary>
    /// A vista 3D do modelo, quando há elementos.
    /// </summary>
    private static ProjectNode MontarTresDimensoes(BuildingModel? modelo, Foco foco)
    {
        var grupo = new ProjectNode { Especie = ProjectNodeKind.Grupo, Rotulo = "3D" };
        if (modelo is null || modelo.Elementos.Count == 0)
        {
            grupo.Filhos.Add(Aviso("Sem modelo", "O 3D nasce do modelo: desenhe com PAREDE, PILAR ou LAJE"));
            return grupo;
        }

        grupo.Filhos.Add(new ProjectNode
        {
            Especie = ProjectNodeKind.TresDimensoes,
            Rotulo = "Vista 3D",
            Detalhe = $"{modelo.Elementos.Count} elemento(s)",
            Atual = foco.EmTresDimensoes
        });
        return grupo;
    }

    /// <summary>
    /// Os cortes e as fachadas que já viraram desenho.
    /// </summary>
    private static ProjectNode MontarVistasGeradas(IReadOnlyList<VistaGerada> vistas)
    {
        var grupo = new ProjectNode { Especie = ProjectNodeKind.Grupo, Rotulo = "Cortes e fachadas" };
        if (vistas.Count == 0)
        {
            grupo.Filhos.Add(Aviso("Nenhuma vista gerada", "Use CORTE, ELEVACAO, IMPLANTACAO ou ISOMETRICO"));
            return grupo;
        }
        foreach (VistaGerada vista in vistas)
        {
            grupo.Filhos.Add(new ProjectNode
            {
                Especie = ProjectNodeKind.VistaGerada,
                Rotulo = vista.Titulo,
                Detalhe = "desenhada no modelo",
                Chave = vista.Titulo,
                Trecho = vista.Trecho
            });
        }
        return grupo;
    }

    /// <summary>Cada layout do documento, mais a entrada de criar uma nova.</summary>
    private static ProjectNode MontarPranchas(Document? documento, Foco foco)
    {
        var grupo = new ProjectNode { Especie = ProjectNodeKind.Grupo, Rotulo = "Pranchas" };
        if (documento is null)
        {
            grupo.Filhos.Add(Aviso("Nenhum desenho aberto", "Abra ou crie um desenho"));
            return grupo;
        }
        if (documento.Layouts.Count == 0)
        {
            // The hint is added along with the "new sheet" entry at the end, which is always
            // present when a document is open.
            grupo.Filhos.Add(Aviso("Nenhuma prancha", "Use LAYOUT, ou o item abaixo"));
        }
        foreach (Layout prancha in documento.Layouts)
        {
            grupo.Filhos.Add(new ProjectNode
            {
                Especie = ProjectNodeKind.Prancha,
                Rotulo = prancha.Name,
                Detalhe = $"{prancha.PaperWidthMm:0} × {prancha.PaperHeightMm:0} mm",
                Chave = prancha.Name,
                Atual = string.Equals(foco.PranchaAtiva, prancha.Name, StringComparison.Ordinal)
            });
        }
        grupo.Filhos.Add(new ProjectNode
        {
            Especie = ProjectNodeKind.NovaPrancha,
            Rotulo = "+ Nova prancha…",
            Detalhe = "folha, margem e carimbo"
        });
        return grupo;
    }

    private static ProjectNode Aviso(string rotulo, string comoResolver)
        => new() { Especie = ProjectNodeKind.Aviso, Rotulo = rotulo, Detalhe = comoResolver };
}
