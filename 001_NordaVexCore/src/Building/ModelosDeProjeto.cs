using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Building;

/// <summary>
/// Pavimento de uma receita da folha em branco: nome, cota e pé-direito.
/// Nada de cor nem de camada aqui: as camadas são do
/// <see cref="LayerStandard"/> e entram se a receita pedir
/// (<see cref="ModeloDeProjeto.ComCamadasDoPadrao"/>).
/// </summary>
public sealed record PavimentoDoModelo(string Nome, double CotaM, double PeDireitoM);

/// <summary>
/// Receita de folha nova: a edificação já começa com os pavimentos da cara da obra, com a
/// disciplina e a escala iniciais, e, se a receita pedir, com as camadas do
/// <see cref="LayerStandard.Padrao"/>.
/// </summary>
public sealed record ModeloDeProjeto(
    string Id, string Nome, string Descricao,
    IReadOnlyList<PavimentoDoModelo> Pavimentos,
    Disciplina? DisciplinaInicial, int EscalaDenominador,
    bool ComCamadasDoPadrao, string Icone);

public static class ModelosDeProjeto
{
    /// <summary>
    /// This is the floor-to-floor slab added between storeys. In the two-storey recipe it places
    /// the upper level at 2.8 + 0.30 = 3.10 m.
    /// </summary>
    public const double EspessuraDoEntrepisoM = 0.30;

    /// <summary>
    /// Recipes are looked up by Id. The blank recipe must stay last, because Achar falls back to
    /// Catalogo[^1].
    /// </summary>
    public static IReadOnlyList<ModeloDeProjeto> Catalogo { get; } = new List<ModeloDeProjeto>
    {
            new ModeloDeProjeto("casa-terrea", "Casa térrea",
                "Um pavimento, com as camadas do padrão do NordaVex. Começa na Arquitetura, em 1:50.",
                new[] { new PavimentoDoModelo("Térreo", 0.0, 2.8) },
                Disciplina.Arquitetura, 50, true, "IcParede"),
            new ModeloDeProjeto("sobrado", "Sobrado",
                "Térreo e pavimento superior já criados, com o entrepiso de 30 cm entre eles.",
                new[] { new PavimentoDoModelo("Térreo", 0.0, 2.8),
                        new PavimentoDoModelo("Superior",
                            2.8 + EspessuraDoEntrepisoM, 2.8) },
                Disciplina.Arquitetura, 50, true, "IcPavimentos"),
            new ModeloDeProjeto("galpao", "Galpão",
                "Um pavimento de 6 m de pé-direito, em 1:100, para começar pela Estrutura.",
                new[] { new PavimentoDoModelo("Térreo", 0.0, 6.0) },
                Disciplina.Estrutura, 100, true, "IcGalpao"),
            new ModeloDeProjeto("em-branco", "Em branco",
                "Folha em branco, sem camadas nem disciplina escolhidas: você monta como quiser.",
                new[] { new PavimentoDoModelo("Térreo", 0.0, 2.8) },
                null, 50, false, "IcNovo"),
        };

    /// <summary>
    /// A receita do id, ou a última do catálogo (a folha em branco), se o id não é
    /// de nenhuma.
    /// </summary>
    public static ModeloDeProjeto Achar(string id) =>
        Catalogo.FirstOrDefault(m => m.Id == id) ?? Catalogo[^1];

    /// <summary>
    /// Aplica a receita: os pavimentos, o primeiro como corrente, e, se a receita pedir, as
    /// camadas do <see cref="LayerStandard.Padrao"/>. Só aplica se a edificação ainda está
    /// vazia (documento novo). Retorna se aplicou.
    /// </summary>
    public static bool Aplicar(ModeloDeProjeto modelo, BuildingModel edificacao, Document documento)
    {
        // Only an empty building is changed; on any other building nothing, including layers, is
        // touched and the result is false.
        if (!edificacao.Vazio)
            return false;
        // Existing levels are cleared first, so the recipe's levels replace the ones an empty
        // model may already have.
        edificacao.Pavimentos.Clear();
        foreach (var p in modelo.Pavimentos)
            edificacao.GarantirPavimento(p.Nome, p.CotaM, p.PeDireitoM);
        // Index 0 is valid only when the recipe has at least one level, which every catalogue
        // entry does, provided GarantirPavimento adds each one.
        edificacao.PavimentoAtual = edificacao.Pavimentos[0];
        if (modelo.ComCamadasDoPadrao)
            foreach (var c in LayerStandard.Padrao)
                LayerStandard.GarantirCamada(documento, c);
        return true;
    }
}
