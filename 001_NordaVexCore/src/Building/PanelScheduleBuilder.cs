/*
 * Turns a building model into panel-schedule data. Somar collects devices and conduit runs per
 * circuit into CircuitLoad rows. Quadro, and QuadroDimensionado for rows wrapped in sizing
 * results, turn those rows into TableSpec tables that end with a totals row. SemCircuito and
 * SemPotencia list devices that are left out of those sums or add nothing to them. PorAmbiente
 * counts devices per room without regard to circuits. Each query reads a single level through
 * modelo.Do when pavimento is given, or else every element, and the static methods share no state.
 */
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Building;

public static class PanelScheduleBuilder
{
    public const string Aviso =
        "Disjuntor e bitola informados pelo projetista. O NordaVex soma e desenha; não dimensiona (NBR 5410).";

    /// <summary>
    /// This note fits the sized schedule, where QuadroDimensionado marks program-suggested section
    /// and breaker values with a trailing "*".
    /// </summary>
    public const string AvisoDimensionado =
        "Seção, IZ, disjuntor e queda conferidos pela NBR 5410:2004 (cobre, sem fator de demanda); * = sugerido pelo programa. A responsabilidade do projeto é de quem assina.";
    /// <summary>
    /// Circuits come from the whole model even when pavimento is given, so a circuit with no
    /// devices on that level still gets a row with zero points, power and current.
    /// </summary>
    public static List<CircuitLoad> Somar(BuildingModel modelo, DrawingUnit unidade, Level? pavimento = null)
    {
        double metros = MeasurementUnits.MetrosPorUnidade(unidade);
        // The elements are put in a list once, so both OfType passes read the same snapshot.
        List<BuildingElement> elementos = (pavimento is null ? modelo.Elementos : modelo.Do(pavimento)).ToList();

        List<DeviceElement> dispositivos = elementos.OfType<DeviceElement>().ToList();
        List<NetworkElement> trechos = elementos.OfType<NetworkElement>().ToList();

        List<CircuitLoad> linhas = new();
        foreach (Circuit circuito in modelo.Circuitos.OrderBy(x => x.Numero))
        {
            List<DeviceElement> daLinha = dispositivos.Where(p => p.CircuitoId == circuito.Id).ToList();
            double potencia = daLinha.Sum(p => p.PotenciaEfetivaVA);
            // A voltage of zero or less falls back to 127, so 1270 VA with no voltage set gives 10
            // A.
            int tensao = circuito.TensaoV > 0 ? circuito.TensaoV : 127;
            double corrente = tensao > 0 ? potencia / tensao : 0;

            double eletroduto = 0;
            foreach (NetworkElement trecho in trechos)
            {
                // A run carrying n circuits splits its length equally, so a 6 m run shared by
                // three circuits adds 2 m to each. Count is at least 1 here because Contains
                // succeeded.
                if (trecho.Circuitos.Contains(circuito.Id))
                    eletroduto += (trecho.Comprimento * metros) / trecho.Circuitos.Count;
            }

            // Blank room names are dropped and duplicates are merged ignoring case, so the
            // spelling seen first survives.
            string ambientes = string.Join(", ", daLinha
                .Select(p => p.Ambiente)
                .Where(a => a.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(a => a, StringComparer.CurrentCultureIgnoreCase));

            linhas.Add(new CircuitLoad(circuito, daLinha.Count, potencia, corrente, eletroduto, ambientes));
        }
        return linhas;
    }
    /// <summary>
    /// Lists devices that Somar never counts because their circuit id is empty or no longer
    /// resolves in the model. Devices on the four FLEX layers are left out.
    /// </summary>
    public static List<DeviceElement> SemCircuito(BuildingModel modelo, Level? pavimento = null)
    {
        var dispositivos = (pavimento is null ? modelo.Elementos : modelo.Do(pavimento)).OfType<DeviceElement>();
        return dispositivos
            .Where(p => p.Tipo.Camada is not ("FLEX-HIDRAULICA" or "FLEX-GAS" or "FLEX-REDE" or "FLEX-AUTOMACAO"))
            .Where(p => p.CircuitoId == Guid.Empty || modelo.BuscarCircuito(p.CircuitoId) is null)
            .ToList();
    }

    /// <summary>
    /// Only devices that already have a circuit id, that belong to the two symbol kinds checked and
    /// whose effective power is zero or less are reported.
    /// </summary>
    public static List<DeviceElement> SemPotencia(BuildingModel modelo, Level? pavimento = null)
    {
        var dispositivos = (pavimento is null ? modelo.Elementos : modelo.Do(pavimento)).OfType<DeviceElement>();
        return dispositivos
            .Where(p => p.CircuitoId != Guid.Empty && p.PotenciaEfetivaVA <= 0)
            .Where(p => p.Tipo.Simbolo is SymbolKind.TomadaEspecifica or SymbolKind.PontoDeAr)
            .ToList();
    }
    /// <summary>
    /// Builds eleven columns with rows in input order. Breaker and cable show "—" when the circuit
    /// value is zero or less, and numbers are formatted in the current culture.
    /// </summary>
    public static TableSpec Quadro(IReadOnlyList<CircuitLoad> cargas, double alturaDoTexto)
    {
        TableSpec tabela = new()
        {
            AlturaDoTexto = alturaDoTexto,
            AlturaDaLinha = alturaDoTexto * 2.2
        };
        tabela.Cabecalho.AddRange(new[]
        {
            "CIRC.", "DESCRIÇÃO", "TIPO", "PONTOS", "POT. (VA)",
            "V", "CORR. (A)", "DISJ. (A)", "CABO (mm²)", "DUTO (m)", "AMBIENTES"
        });

        foreach (CircuitLoad c in cargas)
        {
            tabela.Linhas.Add(new List<string>
            {
                c.Circuito.Etiqueta,
                c.Circuito.Nome,
                NomeDaEspecie(c.Circuito.Especie),
                c.Pontos.ToString(),
                c.PotenciaVA.ToString("N0"),
                c.Circuito.TensaoV.ToString(),
                c.CorrenteA.ToString("N1"),
                c.Circuito.DisjuntorA > 0 ? c.Circuito.DisjuntorA.ToString() : "—",
                c.Circuito.SecaoMm2 > 0 ? c.Circuito.SecaoMm2.ToString("0.#") : "—",
                c.EletrodutoM.ToString("N1"),
                c.Ambientes
            });
        }

        double totalVA = cargas.Sum(c => c.PotenciaVA);
        int totalPontos = cargas.Sum(c => c.Pontos);
        // The totals row keeps all eleven cells so it lines up with the header. Only points, power
        // and conduit are summed.
        tabela.Linhas.Add(new List<string>
        {
            "", "TOTAL", "", totalPontos.ToString(), totalVA.ToString("N0"), "", "", "", "",
            cargas.Sum(c => c.EletrodutoM).ToString("N1"), ""
        });

        return tabela;
    }
    /// <summary>
    /// A value set on the circuit wins. Otherwise the computed value is shown with "*", and "—"
    /// appears when there is none.
    /// </summary>
    public static TableSpec QuadroDimensionado(IReadOnlyList<Eletrica.DimensionamentoDoCircuito> dims, double alturaDoTexto)
    {
        TableSpec tabela = new() { AlturaDoTexto = alturaDoTexto, AlturaDaLinha = alturaDoTexto * 2.2 };
        tabela.Cabecalho.AddRange(new[]
        {
            "CIRC.", "DESCRIÇÃO", "TIPO", "PONTOS", "POT. (VA)", "V", "IB (A)",
            "CABO (mm²)", "IZ (A)", "DISJ. (A)", "DR 30 mA", "QUEDA (%)", "DUTO (m)", "AMBIENTES"
        });

        foreach (Eletrica.DimensionamentoDoCircuito d in dims)
        {
            CircuitLoad c = d.Carga;
            // With SecaoMm2 0 and SecaoMinimaMm2 2.5 the cell reads "2.5*". With SecaoMm2 4 it
            // reads "4" whatever the minimum is.
            string secao = c.Circuito.SecaoMm2 > 0 ? c.Circuito.SecaoMm2.ToString("0.#") : (d.SecaoMinimaMm2 is double sm ? sm.ToString("0.#") + "*" : "—");
            string disjuntor = c.Circuito.DisjuntorA > 0 ? c.Circuito.DisjuntorA.ToString() : (d.DisjuntorSugeridoA is double ds ? ds.ToString("0") + "*" : "—");
            tabela.Linhas.Add(new List<string>
            {
                c.Circuito.Etiqueta,
                c.Circuito.Nome,
                NomeDaEspecie(c.Circuito.Especie),
                c.Pontos.ToString(),
                c.PotenciaVA.ToString("N0"),
                c.Circuito.TensaoV.ToString(),
                d.CorrenteDeProjetoA.ToString("N1"),
                secao,
                d.CorrenteAdmissivelA?.ToString("N1") ?? "—",
                disjuntor,
                d.ExigeDr ? "SIM" : "—",
                d.QuedaPercentual > 0 ? d.QuedaPercentual.ToString("0.0") : "—",
                c.EletrodutoM.ToString("N1"),
                c.Ambientes
            });
        }
        // There are fourteen cells, matching the header. The empty strings keep DUTO as the
        // thirteenth column.
        tabela.Linhas.Add(new List<string>
        {
            "", "TOTAL", "", dims.Sum(d => d.Carga.Pontos).ToString(),
            dims.Sum(d => d.Carga.PotenciaVA).ToString("N0"), "", "", "", "", "", "", "",
            dims.Sum(d => d.Carga.EletrodutoM).ToString("N1"), ""
        });
        return tabela;
    }
    /// <summary>
    /// GroupBy uses the default case-sensitive comparer while sorting ignores case, so "Sala" and
    /// "sala" become separate adjacent rows.
    /// </summary>
    public static TableSpec PorAmbiente(BuildingModel modelo, double alturaDoTexto, Level? pavimento = null)
    {
        System.Collections.Generic.IEnumerable<BuildingElement> elementos = pavimento is null ? modelo.Elementos : modelo.Do(pavimento);
        TableSpec tabela = new()
        {
            AlturaDoTexto = alturaDoTexto,
            AlturaDaLinha = alturaDoTexto * 2.2
        };
        tabela.Cabecalho.AddRange(new[] { "AMBIENTE", "LUZ", "TOMADAS", "TUE / AR", "PONTOS", "POT. (VA)" });

        IEnumerable<DeviceElement> dispositivos = elementos.OfType<DeviceElement>()
            .Where(p => p.Tipo.Camada is not ("FLEX-HIDRAULICA" or "FLEX-GAS" or "FLEX-REDE" or "FLEX-AUTOMACAO"));

        foreach (var grupo in dispositivos
                     .GroupBy(p => p.Ambiente.Length > 0 ? p.Ambiente : "Sem ambiente")
                     .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // Symbols outside these three sets count only toward PONTOS, so LUZ, TOMADAS and TUE /
            // AR need not add up to it.
            int luz = grupo.Count(p => p.Tipo.Simbolo is SymbolKind.LuminariaFluorescente or SymbolKind.Spot
                or SymbolKind.LuzParede or SymbolKind.LuzTeto);
            int tug = grupo.Count(p => p.Tipo.Simbolo is SymbolKind.TomadaBaixa or SymbolKind.TomadaMedia or SymbolKind.TomadaAlta);
            int tue = grupo.Count(p => p.Tipo.Simbolo is SymbolKind.TomadaEspecifica or SymbolKind.PontoDeAr);

            tabela.Linhas.Add(new List<string>
            {
                grupo.Key,
                luz.ToString(),
                tug.ToString(),
                tue.ToString(),
                grupo.Count().ToString(),
                grupo.Sum(p => p.PotenciaEfetivaVA).ToString("N0")
            });
        }
        return tabela;
    }
    /// <summary>
    /// Any kind not listed here yields an empty TIPO cell.
    /// </summary>
    private static string NomeDaEspecie(CircuitKind especie) => especie switch
    {
        CircuitKind.Iluminacao => "Iluminação",
        CircuitKind.TUG => "TUG",
        CircuitKind.TUE => "TUE",
        CircuitKind.ArCondicionado => "Ar-cond.",
        CircuitKind.Reserva => "Reserva",
        _ => ""
    };


}
