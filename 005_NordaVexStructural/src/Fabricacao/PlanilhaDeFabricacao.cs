using System.Globalization;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Fabricacao;

/// <summary>
/// O que comprar, com a <b>perda do corte</b> já somada: é a base das listas de fabricação e de
/// preço. Por perfil de compra, as peças são distribuídas em barras comerciais (Best Fit
/// Decreasing); a sobra de cada barra vira <i>Estoque</i> ou <b>retalho</b>; uma peça maior que
/// qualquer comercial é lançada como <i>Barra especial</i> e avisada.
/// </summary>
public sealed class PlanoDeCorte
{
    /// <summary>Só entra em <i>Estoque</i> a sobra de pelo menos 1 m; o que for menor vira
    /// <b>retalho</b>.</summary>
    public const double SobraDeEstoqueM = 1.0;

    /// <summary>O que comprar.</summary>
    public required IReadOnlyList<PlanoDoPerfil> Perfis { get; init; }

    /// <summary>Avisos (peça maior que a maior barra; etc.), para a planilha ir junto.</summary>
    public List<string> Avisos { get; } = [];

    /// <summary>Total comprado (kg).</summary>
    public double CompradoKg => Perfis.Sum(p => p.CompradoKg);

    /// <summary>Kg nas peças.</summary>
    public double PecasKg => Perfis.Sum(p => p.PecasKg);

    /// <summary>Perda como fração (0–1) do total comprado.</summary>
    public double Perda => CompradoKg > 1e-9 ? 1.0 - PecasKg / CompradoKg : 0;

    /// <summary>O que sobrou de todas as barras, como <b>estoque</b> (kg).</summary>
    public double EstoqueKg => Perfis.Sum(p => p.EstoqueKg);

    /// <summary>O que sobrou como <b>retalho</b> — sobra de barra menor que
    /// <see cref="SobraDeEstoqueM"/> (kg).</summary>
    public double RetalhoKg => Perfis.Sum(p => p.RetalhoKg);

    /// <summary>Fração das sobras de ponta (<see cref="RetalhoKg"/>) sobre o total comprado.</summary>
    public double Retalho => CompradoKg > 1e-9 ? RetalhoKg / CompradoKg : 0;

    /// <summary>
    /// Otimiza o corte por perfil e comprimento de barra comercial — barra a barra, com a perda de
    /// corte de <paramref name="o"/> entre as peças — devolvendo o plano e o que sobra em estoque.
    /// </summary>
    public static PlanoDeCorte Otimizar(IEnumerable<PecaDeFabricacao> pecas, OpcoesDeFabricacao o)
    {
        var perfis = new List<PlanoDoPerfil>();
        var avisos = new List<string>();

        // Por perfil de compra: é ele que decide as barras comerciais. Perfis compostos contam
        // cada componente à parte.
        foreach (var grupo in pecas.Where(p => p.Quantidade > 0 && p.ComprimentoDeCorteM > 1e-9)
                                   .GroupBy(p => PerfilDeCompra(p), StringComparer.Ordinal)
                                   .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // As peças viram uma lista plana de comprimentos de corte (a perda entra depois).
            var itens = grupo
                .SelectMany(p => Enumerable.Repeat((p.Marca, p.ComprimentoDeCorteM),
                                                   p.Quantidade * Componentes(p)))
                .OrderByDescending(x => x.Item2)   // Best Fit Decreasing: a maior primeiro
                // O desempate determinístico por marca: peças de mesmo comprimento ficam sempre
                // na mesma ordem, e o plano não muda sem a entrada mudar.
                .ThenBy(x => x.Item1, StringComparer.Ordinal)
                .ToList();

            // Barras comerciais do perfil: o catálogo do laminado ou o geral.
            var comerciais = BarrasDe(grupo.First(), o);
            // The list is sorted ascending and never empty, so the last entry is the longest bar.
            var maiorBarra = comerciais[^1];
            // Seção formada a frio dobrada sob medida: cada peça é a sua própria barra, sem o
            // aviso de emenda nem a barra especial.
            bool sobMedida = o.DobradoSobMedida && grupo.First().Perfil is { FormadoAFrio: true };

            var plano = new List<(double barra, List<(string marca, double corte)> cortes, double usado, bool especial)>();
            foreach (var (marca, corte) in itens)
            {
                // Checked before the length test, so a custom-formed piece longer than every
                // catalogue bar raises no warning.
                if (sobMedida)
                {
                    // A barra é do comprimento da peça: sem catálogo e sem emenda.
                    plano.Add((corte, [(marca, corte)], corte, true));
                    continue;
                }

                // O que cada corte leva da barra: a peça mais a perda do corte.
                double carga = corte + o.PerdaNoCorteM;
                // Only the piece is compared, not piece plus kerf: a piece equal to the longest
                // bar still opens a normal bar, where the new bar counts only the piece as used.
                if (corte > maiorBarra + 1e-9)
                {
                    // A peça passa da maior barra comercial: barra especial (os avisos repetidos
                    // saem uma vez só, no fim).
                    avisos.Add($"A peça {marca} ({corte:0.###} m) passa da maior barra comercial " +
                               $"({maiorBarra:0.##} m): ela precisa de barra especial ou de emenda.");
                    // Used length equals the piece, so this bar leaves no remainder and adds
                    // nothing to stock or offcut.
                    plano.Add((corte, [(marca, corte)], corte, true));
                    continue;
                }

                // A bar fits when its remainder is at least -1e-9, so a cut that exactly fills a
                // bar is still accepted despite rounding.
                int melhor = -1;
                double sobra = double.MaxValue;
                for (int i = 0; i < plano.Count; i++)
                {
                    // Special and custom bars hold exactly one piece and are never offered to
                    // another cut.
                    if (plano[i].especial) continue;
                    // Best fit: a barra em que o corte (peça + perda) deixa a menor sobra.
                    double resto = plano[i].barra - plano[i].usado - carga;
                    if (resto >= -1e-9 && resto < sobra) { sobra = resto; melhor = i; }
                }

                // Every new bar opens at the longest catalogue length so later cuts can still fit;
                // the shrink to a shorter stock length happens only after all items are placed.
                if (melhor < 0)
                {
                    // Nenhuma barra aberta comporta este corte: barra nova, na maior comercial (no
                    // fim ela é reduzida à menor comercial que comporta o que foi usado).
                    plano.Add((maiorBarra, [(marca, corte)], corte, false));
                }
                else
                {
                    // Entra: a carga do corte fica contabilizada na barra, que segue não especial.
                    var (barra, cortes, usado, especial) = plano[melhor];
                    // Adds the piece itself; the kerf is counted only in the used length.
                    cortes.Add((marca, corte));
                    // The tuple is a value copy, so it must be written back to the list for the
                    // new used length to stick; the cut list is shared by reference.
                    plano[melhor] = (barra, cortes, usado + carga, especial);
                }
            }

            // An open bar is bought at the shortest catalogue length that covers its used length,
            // which includes the kerf after every cut. Example: catalogue 6 and 12 m, cuts 2.5 m
            // and 2.0 m with 0.005 m kerf use 4.51 m, so a 6 m bar is bought. Special bars keep
            // the piece length.
            var barras = plano.Select(b => new BarraCortada(b.especial ? b.barra
                                          : comerciais.First(c => c >= b.usado - 1e-9), b.cortes,
                                          o.PerdaNoCorteM)
                                      {
                                          Especial = b.especial && !sobMedida,
                                          SobMedida = sobMedida
                                      }).ToList();
            // Kg/m de compra: o do perfil rateado entre os componentes.
            perfis.Add(new PlanoDoPerfil(grupo.Key, MassaPorMetroDeCompra(grupo.First()), barras));
        }

        // Groups are ordered by purchase profile name with ordinal comparison, so the plan order
        // does not depend on culture.
        var cortado = new PlanoDeCorte { Perfis = perfis };
        // The same piece mark can appear many times across the quantity and components, so
        // identical warnings are collapsed here while keeping first-seen order.
        cortado.Avisos.AddRange(avisos.Distinct());
        return cortado;
    }

    /// <summary>
    /// Barras comerciais de um perfil, da menor à maior: o catálogo do laminado quando o perfil é
    /// laminado, senão o geral. Sem nenhuma, 12 m.
    /// </summary>
    internal static List<double> BarrasDe(PecaDeFabricacao p, OpcoesDeFabricacao o)
    {
        // Non-positive lengths are dropped and the rest sorted ascending; the fitting step relies
        // on that order to pick the smallest bar that fits.
        var barras = (EhLaminado(p.Perfil) ? o.BarrasDoLaminadoM : o.BarrasComerciaisM)
                     .Where(x => x > 0).OrderBy(x => x).ToList();
        // An empty or all non-positive catalogue falls back to 12 m, so indexing the last bar
        // never fails.
        if (barras.Count == 0) barras.Add(12.0);
        return barras;
    }

    /// <summary>
    /// O perfil é laminado? Cantoneira e U, e o composto que não é formado a frio.
    /// </summary>
    internal static bool EhLaminado(SteelProfile? perfil)
        => perfil is not null
           && (perfil.Familia is FamiliaDePerfil.Cantoneira or FamiliaDePerfil.PerfilI
               || perfil.Familia == FamiliaDePerfil.Composto && !perfil.FormadoAFrio);

    /// <summary>Nome do perfil de COMPRA: o composto compra pelo componente (a cantoneira ou a
    /// seção dobrada); os demais, por <c>Peca.PerfilNome</c>.</summary>
    internal static string PerfilDeCompra(PecaDeFabricacao p)
    {
        // A member without a profile or without a composite part buys under its own name.
        var comp = p.Perfil?.Composto;
        if (comp == null) return p.PerfilNome;
        // Angle dimensions are in metres and shown in millimetres, so A1 = 0.05 and T = 0.005 give
        // "L 50x5".
        if (comp.Cantoneira != null) return $"L {MmPt(comp.Cantoneira.A1)}x{MmPt(comp.Cantoneira.T)}";
        if (comp.Frio != null) return ComponenteDobrado(p);
        return p.PerfilNome;
    }

    /// <summary>Nome do componente dobrado de COMPRA: <c>Ue</c> com enrijecedor, <c>U</c> sem
    /// ele; sem seção dobrada, o nome do perfil.</summary>
    private static string ComponenteDobrado(PecaDeFabricacao p)
    {
        var f = p.Perfil?.Composto?.Frio;
        if (f == null) return p.PerfilNome;
        // A lip depth above zero names the section Ue with four dimensions; otherwise it is U with
        // three.
        return f.D > 1e-9
            ? $"Ue {MmPt(f.Bw)}x{MmPt(f.Bf)}x{MmPt(f.D)}x{MmPt(f.T)}"
            : $"U {MmPt(f.Bw)}x{MmPt(f.Bf)}x{MmPt(f.T)}";
    }

    /// <summary>
    /// pt-BR formatting uses a decimal comma, so 6.35 mm is written "6,35" in the profile name, and
    /// that name also serves as the grouping key.
    /// </summary>
    private static string MmPt(double metros) =>
        (metros * 1e3).ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>Barras de COMPRA por peça: 2 a cada composta (cada elemento comprado à parte).</summary>
    internal static int Componentes(PecaDeFabricacao p)
        => p.Perfil?.Composto is not null ? 2 : 1;

    /// <summary>Kg/m de COMPRA de um componente: o do perfil rateado pelo número de
    /// componentes.</summary>
    private static double MassaPorMetroDeCompra(PecaDeFabricacao p)
        => p.MassaPorMetro / Componentes(p);
}

/// <summary>
/// O plano de corte de <b>um perfil</b>: as barras compradas e os cortes de cada uma.
/// </summary>
/// <param name="Perfil">Perfil da compra.</param>
/// <param name="MassaPorMetro">Kg/m das barras deste plano.</param>
/// <param name="Barras">As barras cortadas e para onde cada uma foi.</param>
public sealed record PlanoDoPerfil(string Perfil, double MassaPorMetro, IReadOnlyList<BarraCortada> Barras)
{
    /// <summary>Metros comprados.</summary>
    public double CompradoM => Barras.Sum(b => b.ComprimentoM);
    /// <summary>Metros nas peças.</summary>
    public double PecasM => Barras.Sum(b => b.Pecas.Sum(c => c.Item2));
    /// <summary>Kg comprados.</summary>
    public double CompradoKg => CompradoM * MassaPorMetro;
    /// <summary>Kg nas peças.</summary>
    public double PecasKg => PecasM * MassaPorMetro;

    /// <summary>Fração do comprado que não vai para as peças (0 a 1).</summary>
    public double Perda => CompradoM > 1e-9 ? 1.0 - PecasM / CompradoM : 0;

    /// <summary>Estoque (m): soma das sobras de barra de pelo menos
    /// <see cref="PlanoDeCorte.SobraDeEstoqueM"/>.</summary>
    public double EstoqueM => Barras
        .Where(b => b.SobraM >= PlanoDeCorte.SobraDeEstoqueM - 1e-9)
        .Sum(b => b.SobraM);
    /// <summary>Estoque em kg.</summary>
    public double EstoqueKg => EstoqueM * MassaPorMetro;

    /// <summary>
    /// Retalho (kg): o comprado que não foi para as peças nem para o estoque.
    /// </summary>
    public double RetalhoKg => Math.Max(0, CompradoKg - PecasKg - EstoqueKg);

    /// <summary>Fração do total comprado que vira retalho (0–1).</summary>
    public double Retalho => CompradoKg > 1e-9 ? RetalhoKg / CompradoKg : 0;

    /// <summary>Barras compradas agrupadas por comprimento: (barra comercial, quantidade).</summary>
    public IReadOnlyList<(double ComprimentoM, int Quantidade)> Compra =>
        Barras.GroupBy(b => b.ComprimentoM).OrderBy(g => g.Key)
              .Select(g => (g.Key, g.Count())).ToList();
}
