/*
 * Bundles a unit's demand result: installed load, parcels, kW and kVA demand, chosen category,
 * warnings and table.
 */
using System.Collections.Generic;

namespace NordaVex.Core.Eletrica;

public sealed record DemandaDaUnidade(
    double CargaInstaladaKW, IReadOnlyList<ParcelaDaDemanda> Parcelas, double DemandaKW, double DemandaKVA,
    CategoriaDeAtendimento Categoria, IReadOnlyList<string> Avisos, string Tabela);
