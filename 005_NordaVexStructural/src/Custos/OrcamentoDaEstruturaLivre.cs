/*
 * Turns a calculated free-structure model and a price table into a list of cost items. Bars not
 * flagged ForaDoAco are grouped into steel categories and priced by mass. Connection plates, bolts
 * and anchor bolts come from the connection takeoff. Fabrication, painting and transport follow
 * from the accumulated mass and the painted length. The foundation sizing supplies the embedded
 * profiles, concrete volumes and pile lengths, and items whose quantity is effectively zero are
 * left out.
 */
using NordaVex.Core;
using NordaVex.Structural.Building;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Custos;

/// <summary>
/// O custo direto da estrutura livre: o aço, as ligações, a fabricação, a pintura, o
/// transporte e as fundações. É uma estimativa, não um orçamento: deve ser ajustada
/// conforme o cálculo e o detalhamento completos.
/// </summary>
public static class OrcamentoDaEstruturaLivre
{
    /// <summary>As duas famílias da estrutura, separadas para o total não misturar as fundações no aço.</summary>
    public const string Estrutura = "Estrutura";
    /// <summary>
    /// Foundation concrete and pile drilling go under this group, while embedded profiles stay
    /// under Estrutura because they are steel.
    /// </summary>
    public const string Fundacao = "Fundação";

    /// <summary>
    /// Items come out in a fixed order: steel by category, connections, fabrication, painting,
    /// transport, embedded profiles, and then foundations.
    /// </summary>
    public static IReadOnlyList<ItemDeCusto> Calcular(ModeloLivreCalculado c, TabelaDeCustos t)
    {
        var itens = new List<ItemDeCusto>();
        var m = c.Modelo;

        // --- o aço, pela categoria, cada uma pelo seu preço
        var porCategoria = c.Barras
            .Where(b => !b.ForaDoAco)
            .GroupBy(b => b.Perfil.Familia == FamiliaDePerfil.BarraRedonda
                ? CategoriaDoAco.BarraRedonda
                : CalculoDoGalpao.CategoriaDe(b.Perfil));

        // This running mass drives fabrication and transport, and it holds only bar steel plus
        // connection plates; bolts and embedded profiles are never added to it.
        double massa = 0;
        foreach (var g in porCategoria)
        {
            // Mass per metre times member length, so for example 12 kg/m over two 6 m bars gives
            // 144 kg.
            double kg = g.Sum(b => b.Perfil.MassaPorMetro * m.Comprimento(b.Barra));
            massa += kg;
            // Any category not listed here, laminated included, falls to the laminated-steel
            // price.
            var (rotulo, preco) = g.Key switch
            {
                CategoriaDoAco.Dobrado            => ("Aço dobrado", t.AcoDobrado),
                CategoriaDoAco.DobradoEnrijecido  => ("Aço dobrado enrijecido", t.AcoDobradoEnrijecido),
                CategoriaDoAco.Soldado            => ("Aço soldado (chapa)", t.AcoSoldado),
                CategoriaDoAco.Tubular            => ("Aço tubular", t.AcoTubular),
                CategoriaDoAco.BarraRedonda       => ("Barra redonda", t.BarraRedonda),
                _                                 => ("Aço laminado", t.AcoLaminado),
            };
            // Each profile name appears once in the description, however many bars share it.
            var perfis = string.Join(", ", g.Select(b => b.Perfil.Nome).Distinct());
            itens.Add(new ItemDeCusto(Estrutura, $"{rotulo} — {perfis}", kg, preco));
        }

        // --- as ligações: as chapas pelo preço do aço soldado; os parafusos e os chumbadores pelos seus
        var ligacoes = LigacoesDoGalpao.TodasDaEstruturaLivre(c, null);
        double chapas = ligacoes.MassaDeChapasKg;
        double parafusos = ligacoes.MassaDeParafusosKg;
        int chumbadores = ligacoes.Chumbadores;
        // The 1e-9 guards skip quantities that are effectively zero, so a model without
        // connections adds no empty lines.
        if (chapas > 1e-9)
        {
            itens.Add(new ItemDeCusto(Estrutura, "Chapas das ligações", chapas, t.AcoSoldado));
            massa += chapas;
        }
        if (parafusos > 1e-9)
        {
            itens.Add(new ItemDeCusto(Estrutura, "Parafusos das ligações", parafusos, t.Parafusos));
        }
        if (chumbadores > 0)
        {
            // Anchor bolts are priced per piece, not by mass.
            itens.Add(new ItemDeCusto(Estrutura, "Chumbadores", chumbadores, t.Chumbador));
        }

        // --- a fabricação, a pintura e o transporte
        if (massa > 1e-9)
        {
            // The with expression makes a copy of the fabrication price that is marked as
            // reference and has its source prefixed, so the table's own entry stays unchanged.
            itens.Add(new ItemDeCusto(Estrutura, "Fabricação (corte, solda, montagem na fábrica)", massa,
                t.FabricacaoDeTesoura with
                {
                    DeReferencia = true,
                    Fonte        = "referência: " + t.FabricacaoDeTesoura.Fonte,
                }));
        }
        // Painting is priced on length times PinturaPorMetro for each bar, not on mass.
        double pintura = c.Barras.Where(b => !b.ForaDoAco)
            .Sum(b => m.Comprimento(b.Barra) * CalculoDoGalpao.PinturaPorMetro(b.Perfil));
        if (pintura > 1e-9)
        {
            itens.Add(new ItemDeCusto(Estrutura, "Pintura (primer + acabamento)", pintura, t.Pintura));
        }
        if (massa > 1e-9)
        {
            itens.Add(new ItemDeCusto(Estrutura, "Transporte", massa, t.Transporte));
        }

        // --- as fundações
        var fundacoes = FundacaoDaEstruturaLivre.Dimensionar(c);
        // Each volume is multiplied by the foundation's quantity, and footings are told apart from
        // pile caps by whether Sapata or Estacas is set.
        double porSapata = fundacoes.Where(f => f.Sapata is { }).Sum(f => f.VolumeDeConcretoM3 * f.Quantidade);
        double porBloco = fundacoes.Where(f => f.Estacas is { }).Sum(f => f.VolumeDeConcretoM3 * f.Quantidade);
        double cabeca   = fundacoes.Sum(f => f.VolumeDasEstacasM3 * f.Quantidade);
        double metros   = fundacoes.Sum(f => f.MetrosDeEstaca * f.Quantidade);

        // o perfil enterrado — o aço que o concreto abraça, da categoria do aço e pelo seu preço
        foreach (var g in fundacoes
                     .Where(f => f.Embutimento is { } && f.PerfilEmbutido is { })
                     .GroupBy(f => CalculoDoGalpao.CategoriaDe(f.PerfilEmbutido!))) {
            // Adopted embedment length times mass per metre times quantity, so for example 0.8 m ×
            // 30 kg/m × 4 gives 96 kg.
            double massaEmbutida = g.Sum(f => f.Embutimento!.Adotado * f.PerfilEmbutido!.MassaPorMetro * f.Quantidade);
            // This switch has no round-bar case, so every category not listed is priced as
            // laminated.
            var precoEmbutido = g.Key switch {
                CategoriaDoAco.Tubular           => t.AcoTubular,
                CategoriaDoAco.Soldado           => t.AcoSoldado,
                CategoriaDoAco.Dobrado           => t.AcoDobrado,
                CategoriaDoAco.DobradoEnrijecido => t.AcoDobradoEnrijecido,
                _                                => t.AcoLaminado,
            };
            var perfis = string.Join(", ", g.Select(f => f.PerfilEmbutido!.Nome).Distinct());
            itens.Add(new ItemDeCusto(Estrutura, $"Perfil enterrado no bloco — {perfis}", massaEmbutida, precoEmbutido));
        }

        if (porSapata > 1e-9)
            itens.Add(new ItemDeCusto(Fundacao, "Sapatas em concreto armado (com a armadura)", porSapata, t.ConcretoDoCalice,
                                       ComposicaoErp: "BLOCO-CONC-USIN"));
        if (porBloco > 1e-9)
            itens.Add(new ItemDeCusto(Fundacao, "Blocos sobre estacas em concreto armado", porBloco, t.ConcretoDoCalice,
                                       ComposicaoErp: "BLOCO-CONC-USIN"));
        // Drilling is added only together with pile concrete, and it uses the total metres of pile
        // across all foundations.
        if (cabeca > 1e-9)
        {
            itens.Add(new ItemDeCusto(Fundacao, "Concreto das estacas", cabeca, t.ConcretoDaEstaca,
                                       ComposicaoErp: "pit1"));
            itens.Add(new ItemDeCusto(Fundacao, "Perfuração das estacas", metros, t.PerfuracaoDeEstaca,
                                       ComposicaoErp: "C5833222"));
        }

        return itens;
    }
}
