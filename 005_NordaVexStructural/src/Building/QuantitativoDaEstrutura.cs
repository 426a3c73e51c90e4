using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NordaVex.Core.Building;

namespace NordaVex.Structural.Building;

/// <summary>
/// Uma linha do quantitativo da estrutura: COMPOSIÇÃO DO ERP, quantidade, unidade — o PREÇO vem do site
/// na hora do orçamento, nunca junto do modelo.
/// </summary>
public sealed record LinhaDoQuantitativo(
    string Grupo,            // "Pilares", "Vigas", "Lajes", "Sapatas", "Baldrames", "Aço"
    string? ComposicaoErp,   // identificador do ERP ("101963", "92411"...) — null ⇒ orçar à parte
    string Descricao,
    string Unidade,          // "m³", "m²", "m", "kg"
    double Quantidade,
    bool Referencia,         // true: o ERP não tem a composição exata — a linha entra como REFERÊNCIA para checagem
    string Nota = "");

/// <summary>
/// Quantitativo da estrutura só de <see cref="ResultadoDaResidencia"/>: concreto, fôrma, escavação e aço.
/// Cada quantidade usa a composição do ERP que dá a MEDIDA CERTA: forma mede em m², corte e dobra mede em kg,
/// concretagem em m³. O que o ERP não tem (fôrma de laje, sapata) entra com aviso.
/// </summary>
public static class QuantitativoDaEstrutura
{
    /// <summary>
    /// Groups are added in the order Pilares, Vigas, Lajes, Sapatas, Baldrames, Aço, and the report
    /// keeps that order. A group with zero concrete adds no lines at all. The default foundation
    /// depth of 1.0 m is used only for the footing excavation.
    /// </summary>
    public static List<LinhaDoQuantitativo> Montar(ResultadoDaResidencia r, BuildingModel modelo, double profundidadeDaFundacaoM = 1.0)
    {
        var l = new List<LinhaDoQuantitativo>();

        // A storey name that matches none in the model falls back to a 2.80 m ceiling height
        // instead of failing.
        double PeDireitoDe(string pav) =>
            modelo.Pavimentos.FirstOrDefault(n => n.Nome == pav)?.PeDireitoM ?? 2.80;

        // PILARES — in loco, pé-direito simples; fôrma em m² (perímetro × pé-direito).
        double pilC = r.Pilares.Sum(p => p.B * p.H * PeDireitoDe(p.Pavimento));
        // The column formwork is the full perimeter times the storey height. For example, 0.20 ×
        // 0.40 at 2.80 gives 2 × 0.60 × 2.80 = 3.36 m².
        double pilF = r.Pilares.Sum(p => 2 * (p.B + p.H) * PeDireitoDe(p.Pavimento));
        if (pilC > 0)
        {
            l.Add(new("Pilares", "PILAR-PD-SMP", "Pilar in loco pé-direito simples", "m³", pilC, false));
            // Making the forms and assembling them are priced separately, so both lines carry the
            // same area pilF.
            l.Add(new("Pilares", "92269",  "Fabricação de fôrma para pilares, madeira serrada 25 mm", "m²", pilF, false));
            l.Add(new("Pilares", "92411", "Montagem e desmontagem de fôrma de pilares, pé-direito simples", "m²", pilF, false));
        }

        // VIGAS — in loco; fôrma pelo perímetro 2h + bw.
        double vigC = r.Vigas.Sum(v => v.Bw * v.H * v.ComprimentoTotalM);
        // Beam formwork counts the two sides plus the bottom, with no top face. For example, bw
        // 0.15, h 0.40 and 5 m long gives (0.80 + 0.15) × 5 = 4.75 m².
        double vigF = r.Vigas.Sum(v => (2 * v.H + v.Bw) * v.ComprimentoTotalM);

        if (vigC > 0) { l.Add(new("Vigas", "VIGA-INLOCO", "Viga de concreto in loco", "m³", vigC, false)); l.Add(new("Vigas", "FORM-VIGAS", "Fôrma para vigas", "m²", vigF, false)); }

        // LAJES — pré-moldada (área em planta) + lançada (planta × H)
        double prMolda = r.Lajes.Where(x => x.Trelicada is not null).Sum(x => x.Lx * x.Ly);
        double lanc = r.Lajes.Where(x => x.Resultado is not null).Sum(x => x.Resultado!.H * x.Lx * x.Ly);
        if (prMolda > 0)
        {
            // The line is marked as a reference as soon as any precast slab is not TR-H12.
            bool soH12    = r.Lajes.Where(x => x.Trelicada is not null).All(x => x.Trelicada!.Tipo.Id == "TR-H12");
            l.Add(new("Lajes", "101963", "Laje pré-moldada cerâmica e vigotas, H = 12 cm", "m²", prMolda,
                !soH12,
                soH12 ? "" : "o ERP só tem a composição da H12: as lajes mais altas ficam com ela como REFERÊNCIA"));
        }

        if (lanc > 0)
        {
            // Concreto em m³ e fôrma em m², cada um na sua linha.
            l.Add(new("Lajes", "103675", "Concretagem de vigas e lajes FCK = 25 MPa, com bomba", "m³", lanc, false));
            // The formwork area is the plan area of the same cast-in-place slabs that make up
            // lanc.
            l.Add(new("Lajes", null, "Fôrma de laje maciça", "m²",
                r.Lajes.Where(x => x.Resultado is not null).Sum(x => x.Lx * x.Ly), false,
                "o ERP não tem composição de fôrma de laje: orce à parte"));
        }

        // SAPATAS — orçadas como bloco de concreto armado usinado (REFERÊNCIA), com fôrma da lateral e escavação.
        double sapC = r.Sapatas.Where(s => s.Sapata is not null).Sum(s => s.Sapata!.Volume);
        if (sapC > 0)
        {
            double sapF = r.Sapatas.Where(s => s.Sapata is not null)
                .Sum(s => 2 * (s.Sapata!.A + s.Sapata.B) * s.Sapata.AlturaDaBorda); // fôrma da lateral (altura da borda)
            // Excavation adds 0.20 m to each dimension of the footing's plan, 0.10 m on each side.
            // For example, A 1.0, B 1.2 and 1.0 m deep gives 1.2 × 1.4 × 1.0 = 1.68 m³.
            double sapE = r.Sapatas.Where(s => s.Sapata is not null)
                .Sum(s => (s.Sapata!.A + 0.2) * (s.Sapata.B + 0.2) * profundidadeDaFundacaoM); // escavação com 10 cm de folga em cada lado
            // Concrete and formwork for footings are always flagged as references, while the
            // excavation line never is.
            l.Add(new("Sapatas", "BLOCO-CONC-USIN", "Bloco de concreto armado usinado", "m³", sapC, true,
                "sapata orçada como bloco de concreto armado: REFERÊNCIA"));
            l.Add(new("Sapatas", "96534", "Fôrma para bloco de fundação", "m²", sapF, true,
                "REFERÊNCIA: fôrma de bloco para a lateral da sapata"));
            l.Add(new("Sapatas", "93358", "Escavação manual de vala/blocos", "m³", sapE, false,
                "volume do bloco com 10 cm de folga em cada lado"));
        }

        // BALDRAMES — concreto em m³, fôrma em m²
        double bal = r.Baldrames.Sum(b => b.Bw * b.H * b.ComprimentoM);
        if (bal > 0) { l.Add(new("Baldrames", "BALDRAME-USIN", "Baldrame de concreto usinado", "m³", bal, false)); l.Add(new("Baldrames", "sin1", "Fabricação, montagem e desmontagem de fôrma para viga baldrame", "m²", r.Baldrames.Sum(b => 2 * b.H * b.ComprimentoM), false)); }

        // AÇO — uma linha por bitola: a treliça das lajes entra em metros, as demais bitolas em kg de corte e dobra.
        if (r.Aco is { } aco)
            foreach (var b in aco.PorBitola())
            {
                // A diameter of zero or less marks the slab truss. It is reported by length in m,
                // not by mass in kg.
                if (b.DiametroMm <= 0)
                    l.Add(new("Aço", null, b.Rotulo + " (treliça das lajes)", "m", b.ComprimentoM, false,
                        "a treliça vai na composição da laje pré-moldada; confira com o fabricante"));
                else
                    l.Add(new("Aço", b.ComposicaoErp, $"Corte e dobra de aço {b.Aco}, {b.Rotulo.Replace("ø", "diâmetro de ")} mm", "kg", b.MassaKg, false,
                        b.ComposicaoErp is null ? "o ERP não tem composição de corte e dobra desta bitola: orce à parte" : ""));
            }

        return l;
    }

    /// <summary>O texto do relatório, agrupado por grupo da estrutura.</summary>
    public static string Texto(IReadOnlyList<LinhaDoQuantitativo> linhas)
    {
        var sb = new StringBuilder();
        sb.AppendLine("QUANTITATIVO DA ESTRUTURA — composições do ERP (o preço vem do site, ao orçar)");
        // GroupBy keeps the order in which each group first appears, so the report follows the
        // order of the list.
        foreach (var g in linhas.GroupBy(x => x.Grupo))
        {
            sb.AppendLine($"  {g.Key}");
            // The quantity is right-aligned in 10 columns with one decimal. A line with no ERP
            // code prints "sem id".
            foreach (var x in g)
                sb.AppendLine($"    {x.Quantidade,10:0.0} {x.Unidade,-3} {(x.ComposicaoErp ?? "sem id"),-16} {x.Descricao}{(x.Referencia ? "  [referência]" : "")}{(x.Nota.Length > 0 ? " — " + x.Nota : "")}");
        }
        return sb.ToString();
    }
}
