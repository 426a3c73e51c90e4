/*
 * Turns fabrication data into semicolon-separated text sheets: the piece list, the plates and
 * bolts, the cutting plan and the precast column reinforcement. Each method builds one
 * StringBuilder with a header row, one row per item and a totals row. Some sheets add section
 * titles, blank rows or notes, padded with empty cells to the sheet's column count. Lengths held
 * in metres become millimetres (or centimetres for rebar), and every number uses the pt-BR
 * culture, so decimals carry a comma that cannot clash with the ';' separator. The only shared
 * state is that read-only culture.
 */
using System.Globalization;
using System.Text;
using NordaVex.Structural.Building;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Fabricacao;

/// <summary>Apresenta a fabricação como arquivos de texto: as planilhas de conferência (as peças, as
/// chapas e os parafusos, o plano de corte e a armação do pilar).</summary>
public static class SaidasDeFabricacao
{
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Fills the Tipo column; an enum value not listed here falls back to its own name through
    /// ToString.
    /// </summary>
    public static string Nome(TipoDePeca tipo) => tipo switch
    {
        TipoDePeca.Tesoura => "Tesoura",
        TipoDePeca.VigaDeAlmaCheia => "Viga de alma cheia",
        TipoDePeca.PilarMetalico => "Pilar metálico",
        TipoDePeca.Terca => "Terça",
        TipoDePeca.Corrente => "Linha de corrente",
        TipoDePeca.Ligacoes => "Ligações",
        TipoDePeca.Barra => "Barra",
        _ => tipo.ToString(),
    };

    /// <summary>
    /// A ';' inside free text would start a new column and a CR or LF would start a new row, so
    /// they become a comma and spaces to keep the text in one cell.
    /// </summary>
    private static string Celula(string texto) => texto.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ');
    /// <summary>
    /// Math.Round uses banker's rounding, so an exact half-millimetre goes to the even neighbour;
    /// 6.4 m prints as "6400".
    /// </summary>
    private static string Mm(double metros) => Math.Round(metros * 1000).ToString("0", Pt);

    /// <summary>Planilha das peças: a lista de material detalhada (marca, descrição, tipo, perfil, aço,
    /// comprimento solto e o de corte, cortes nas pontas, massas e conjuntos).</summary>
    public static string PecasCsv(FabricacaoDoGalpao f) => PecasCsv(f.Pecas);
    /// <summary>
    /// Writes 14 columns per row; the angle columns pass through Dstv.DesvioDoEsquadro, so they
    /// show the deviation from square rather than the raw angle.
    /// </summary>
    public static string PecasCsv(IReadOnlyList<PecaDeFabricacao> pecas)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Marca;Descrição;Tipo;Perfil;Aço;Quantidade;Comprimento teórico (mm);Comprimento de corte (mm);"
                    + "Corte no início (° do esquadro);Corte no fim (° do esquadro);Massa por metro (kg/m);Massa unitária (kg);Massa total (kg);Conjuntos");
        foreach (var peca in pecas)
            sb.Append(Celula(peca.Marca)).Append(';').Append(Celula(peca.Descricao)).Append(';').Append(Nome(peca.Tipo)).Append(';')
              .Append(Celula(peca.PerfilNome)).Append(';').Append(Celula(peca.Aco)).Append(';').Append(peca.Quantidade.ToString(Pt)).Append(';')
              .Append(Mm(peca.ComprimentoTeoricoM)).Append(';').Append(Mm(peca.ComprimentoDeCorteM)).Append(';')
              .Append(Dstv.DesvioDoEsquadro(peca.AnguloInicioGraus).ToString("0.#", Pt)).Append(';')
              .Append(Dstv.DesvioDoEsquadro(peca.AnguloFimGraus).ToString("0.#", Pt)).Append(';')
              .Append(peca.MassaPorMetro.ToString("0.###", Pt)).Append(';').Append(peca.MassaUnitariaKg.ToString("0.0", Pt)).Append(';')
              .Append(peca.MassaTotalKg.ToString("0.0", Pt)).Append(';').Append(Celula(string.Join(" ", peca.Conjuntos))).AppendLine();
        // Totals row: four empty cells put the quantity sum in column 6, and seven more separators
        // put the mass sum in column 13 (Massa total). An empty list gives zeros.
        sb.Append("Total;;;;;").Append(pecas.Sum(p => p.Quantidade).ToString(Pt)).Append(";;;;;;;").Append(pecas.Sum(p => p.MassaTotalKg).ToString("0.0", Pt)).AppendLine(";");
        // Thirteen trailing semicolons pad the note to the same 14 columns as the table.
        sb.AppendLine("A massa é a das medidas teóricas (de nó a nó) — a da lista de material, sem as ligações.;;;;;;;;;;;;;");
        return sb.ToString();
    }

    /// <summary>O "o que comprar" de um perfil — "2 × 12 m + 1 × 6,4 m (especial)". Se todas as barras
    /// forem sob medida (perfiladeira), o texto diz quantas peças são.</summary>
    public static string Compra(PlanoDoPerfil p)
    {
        // The Count check keeps an empty plan out of this branch; it then falls through and joins
        // nothing, giving an empty string.
        if (p.Barras.Count > 0 && p.Barras.All(b => b.SobMedida)) return $"{p.Barras.Count} peça(s) sob medida (perfiladeira)";
        // Non-special bars are grouped by exact length, longest first. For example, bars of 12, 12
        // and 6.4 m (special) give "2 × 12 m + 1 × 6,4 m (especial)".
        var grupos = (IEnumerable<string>)p.Barras.Where(b => !b.Especial).GroupBy(b => b.ComprimentoM).OrderByDescending(g => g.Key)
            .Select(g => $"{g.Count()} × {g.Key.ToString("0.##", Pt)} m");
        // Special bars are never grouped: each is listed as "1 ×" with up to three decimals.
        var especiais = p.Barras.Where(b => b.Especial).Select(b => "1 × " + b.ComprimentoM.ToString("0.###", Pt) + " m (especial)");
        return string.Join(" + ", grupos.Concat(especiais));
    }

    /// <summary>Planilha das chapas e dos parafusos de todo o galpão.</summary>
    public static string ChapasEParafusosCsv(FabricacaoDoGalpao f)
    {
        var sb = new StringBuilder();
        sb.AppendLine("CHAPAS DAS LIGAÇÕES;;;;;;;");
        // Both sections of this sheet use 8 columns; the bolt rows below end with ";;" to reach
        // that width.
        sb.AppendLine("Marca;Chapa;Espessura (mm);Largura (mm);Comprimento (mm);Quantidade;Peso unitário (kg);Peso total (kg)");
        foreach (var c in f.Chapas)
            sb.Append(c.Marca).Append(';').Append(c.Nome).Append(';').Append((c.Espessura * 1000).ToString("0.##", Pt)).Append(';')
              .Append((c.Largura * 1000).ToString("0", Pt)).Append(';').Append((c.Altura * 1000).ToString("0", Pt)).Append(';')
              .Append(c.Quantidade.ToString(Pt)).Append(';').Append(c.MassaUnitariaKg.ToString("0.00", Pt)).Append(';')
              .Append(c.MassaTotalKg.ToString("0.0", Pt)).AppendLine();
        // The quantity total goes in column 6 and the mass in column 8. The mass comes from
        // MassaDasChapasKg, not from a sum of the rows above.
        sb.Append("Total;;;;;").Append(f.Chapas.Sum(c => c.Quantidade).ToString(Pt)).Append(";;")
          .Append(f.MassaDasChapasKg.ToString("0.0", Pt)).AppendLine();
        sb.AppendLine(";;;;;;;");
        sb.AppendLine("PARAFUSOS E CHUMBADORES;;;;;;;");
        sb.AppendLine("Descrição;Diâmetro (mm);Comprimento (mm);Quantidade;Peso unitário (kg);Peso total (kg);;");
        foreach (var p in f.Parafusos)
            sb.Append(p.Descricao).Append(';').Append((p.Diametro * 1000).ToString("0.#", Pt)).Append(';').Append((p.Comprimento * 1000).ToString("0", Pt)).Append(';')
              .Append(p.Quantidade.ToString(Pt)).Append(';').Append(p.MassaUnitariaKg.ToString("0.000", Pt)).Append(';')
              .Append(p.MassaTotalKg.ToString("0.0", Pt)).AppendLine(";;");
        return sb.ToString();
    }

    /// <summary>A planilha do corte para a serra — a tradução do plano (<see cref="PlanoDeCorte"/>) em texto:
    /// o que comprar de cada perfil, com o resumo (o que vira peça, o que volta ao estoque e o retalho), e
    /// como cortar cada barra.</summary>
    public static string PlanoDeCorteCsv(FabricacaoDoGalpao f) => PlanoDeCorteCsv(f.PlanoDeCorte, f.Opcoes);
    public static string PlanoDeCorteCsv(PlanoDeCorte plano, OpcoesDeFabricacao opcoes)
    {
        var sb = new StringBuilder();
        sb.AppendLine("O QUE COMPRAR;;;;;;");
        sb.AppendLine("Perfil;Comprar;Comprado (m);Comprado (kg);Vira peça (kg);Volta ao estoque (kg);Retalho (%)");
        // Retalho is a fraction, printed multiplied by 100 as a percentage with one decimal.
        foreach (var p in plano.Perfis)
            sb.Append(Celula(p.Perfil)).Append(';').Append(Celula(Compra(p))).Append(';')
              .Append(p.CompradoM.ToString("0.###", Pt)).Append(';').Append(p.CompradoKg.ToString("0.0", Pt)).Append(';')
              .Append(p.PecasKg.ToString("0.0", Pt)).Append(';')
              .Append(p.EstoqueKg.ToString("0.0", Pt)).Append(';').Append((p.Retalho * 100).ToString("0.0", Pt)).AppendLine();
        // "Total;;;" leaves the Comprar and metre columns empty and puts the bought mass in column
        // 4.
        sb.Append("Total;;;").Append(plano.CompradoKg.ToString("0.0", Pt)).Append(';')
          .Append(plano.PecasKg.ToString("0.0", Pt)).Append(';')
          .Append(plano.EstoqueKg.ToString("0.0", Pt)).Append(';').Append((plano.Retalho * 100).ToString("0.0", Pt)).AppendLine();
        sb.AppendLine(";;;;;;");
        sb.AppendLine("COMO CORTAR CADA BARRA;;;;;;");
        sb.AppendLine("Perfil;Barra;Comprimento da barra (mm);Peças (marca: mm);Usado com os cortes (mm);Sobra (mm);Observação");
        foreach (var perfil in plano.Perfis)
        {
            // Bar numbers restart at 1 for each profile, so a bar is identified by profile and
            // number together.
            int k = 0;
            foreach (var barra in perfil.Barras)
            {
                k++;
                // All pieces cut from one bar share a single cell, each written as "mark: mm" and
                // separated by " · ".
                var pecas = string.Join(" · ", barra.Pecas.Select(x => Celula(x.Identificador) + ": " + Mm(x.ComprimentoM)));
                // SobMedida is tested first, so a bar flagged both custom-made and special is
                // labelled custom-made.
                var obs = barra.SobMedida ? "sob medida (perfiladeira)" : barra.Especial ? "barra especial ou emenda" : "";
                sb.Append(Celula(perfil.Perfil)).Append(';').Append(k.ToString(Pt)).Append(';').Append(Mm(barra.ComprimentoM)).Append(';')
                  .Append(pecas).Append(';').Append(Mm(barra.UsadoM)).Append(';').Append(Mm(barra.SobraM)).Append(';').Append(obs).AppendLine();
            }
        }
        // Only the saw loss comes from the options; the 1 m stock threshold is written into the
        // text as it stands.
        sb.AppendLine($"Perda de serra de {Mm(opcoes.PerdaNoCorteM)} mm por corte, contada só entre duas peças. "
                    + $"Sobra de {1d.ToString("0.#", Pt)} m ou mais volta ao estoque; a menor é retalho.;;;;;;");
        return sb.ToString();
    }

    /// <summary>Planilha da armação do pilar pré-moldado: uma tabela com a armação por posição, outra
    /// com o resumo por bitola de todos os pilares, e o total de aço e de concreto.</summary>
    public static string ArmacaoCsv(FabricacaoDoGalpao f)
    {
        // A building without a precast column gives an empty sheet rather than headers alone.
        if (f.Pilar is not { } a) return "";
        var sb = new StringBuilder();
        sb.AppendLine($"PILAR PRÉ-MOLDADO {Mm(a.B)} × {Mm(a.H)} mm, {a.Comprimento.ToString("0.00", Pt)} m, {Celula(a.Concreto)}, cobrimento {Mm(a.Cobrimento)} mm — {a.Quantidade} pilares;;;;;;;;;");
        sb.AppendLine("Posição;Descrição;Bitola (mm);Quantidade por pilar;Comprimento de corte (cm);Espaçamento (cm);Forma;Massa por pilar (kg);Quantidade total;Massa total (kg)");
        // Bar lengths and spacings arrive in millimetres and print as whole centimetres (/10). A
        // spacing of zero or less leaves that cell empty.
        foreach (var p in a.Posicoes)
            sb.Append(p.Posicao).Append(';').Append(Celula(p.Descricao)).Append(';').Append(p.DiametroMm.ToString("0.#", Pt)).Append(';')
              .Append(p.Quantidade.ToString(Pt)).Append(';').Append((p.ComprimentoMm / 10).ToString("0", Pt)).Append(';')
              .Append(p.EspacamentoMm > 0 ? (p.EspacamentoMm / 10).ToString("0", Pt) : "").Append(';')
              .Append(Celula(p.Forma)).Append(';').Append(p.MassaKg.ToString("0.0", Pt)).Append(';')
              .Append((p.Quantidade * a.Quantidade).ToString(Pt)).Append(';').Append((p.MassaKg * a.Quantidade).ToString("0.0", Pt)).AppendLine();
        sb.AppendLine(";;;;;;;;;");
        sb.AppendLine("RESUMO POR BITOLA (todos os pilares);;;;;;;;;");
        sb.AppendLine("Bitola (mm);Comprimento (m);Massa (kg);;;;;;;");
        // PorBitola holds figures for one column, so length and mass are multiplied by the number
        // of columns to give the all-columns summary.
        foreach (var (d, comp, massa) in a.PorBitola)
            sb.Append(d.ToString("0.#", Pt)).Append(';').Append((comp * a.Quantidade).ToString("0.00", Pt)).Append(';')
              .Append((massa * a.Quantidade).ToString("0.0", Pt)).AppendLine(";;;;;;;");
        sb.Append("Total;;").Append((a.MassaDeAcoKg * a.Quantidade).ToString("0.0", Pt)).AppendLine(";;;;;;;");
        // Concrete volume is scaled by the column count, while the steel rate per m³ is printed as
        // it is, since it does not depend on how many columns there are.
        sb.AppendLine($"Concreto: {(a.VolumeM3 * a.Quantidade).ToString("0.00", Pt)} m³ "
                    + $"({a.TaxaKgPorM3.ToString("0", Pt)} kg de aço por m³);;;;;;;;;");
        return sb.ToString();
    }
}
