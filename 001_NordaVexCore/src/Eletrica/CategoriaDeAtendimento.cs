/*
 * Holds one supply category's sizing data as text: Tipo labels the phase count, Faixa prefers the
 * kVA demand limit over the kW load limit, and Descrever joins both with the cable, breaker,
 * conduit, box and grounding fields into five Portuguese sentences.
 */
using System.Collections.Generic;

namespace NordaVex.Core.Eletrica;

public sealed record CategoriaDeAtendimento(
    string Codigo, int Fases, int Fios, double? AteCargaKW, double? AteDemandaKVA,
    string RamalDeConexaoAl, string RamalPvc, string RamalXlpe,
    string Aterramento, string Hastes, string DisjuntorA, string Eletroduto, string Caixa)
{
    /// <summary>
    /// Any count other than 1 or 2, such as 0 or 4, falls to "trifásico".
    /// </summary>
    public string Tipo => Fases switch { 1 => "monofásico", 2 => "bifásico", _ => "trifásico" };

    public string Faixa => AteDemandaKVA is double d ? $"demanda até {d:0.0} kVA" : $"carga instalada até {AteCargaKW:0.0} kW";

    public IReadOnlyList<string> Descrever() =>
    [
        $"Categoria {Codigo} ({Tipo}, {Fios} fios; {Faixa}).",
        $"Disjuntor termomagnético {DisjuntorA} A; eletroduto {Eletroduto}; caixa {Caixa}.",
        $"Ramal de entrada (cobre): PVC 70 °C {RamalPvc} mm² ou XLPE/HEPR/EPR 90 °C {RamalXlpe} mm² (fase/neutro; entre parênteses, o subterrâneo).",
        "Ramal de conexão (alumínio multiplex, da concessionária): " + RamalDeConexaoAl + " mm².",
        $"Aterramento: condutor {Aterramento} mm², {Hastes} (aço cobreado).",
    ];
}
