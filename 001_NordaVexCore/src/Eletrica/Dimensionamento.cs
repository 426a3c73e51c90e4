using NordaVex.Core.Building;

namespace NordaVex.Core.Eletrica;

/// <summary>O jeito de instalar o circuito, do qual saem os fatores de norma: método
/// de referência, isolação dos cabos, temperatura ambiente e circuitos agrupados.</summary>
public sealed record InstalacaoDoCircuito(
    MetodoDeReferencia Metodo = MetodoDeReferencia.B1,
    Isolacao Isolacao = Isolacao.Pvc70,
    double TemperaturaAmbienteC = 30,
    int CircuitosAgrupados = 1);

/// <summary>Resultado do dimensionamento de um circuito da planilha: corrente de
/// projeto pela potência (ou corrente), seção mínima pela NBR 5410, disjuntor
/// sugerido e a queda de tensão — e os avisos com o item da norma.</summary>
public sealed record DimensionamentoDoCircuito(
    CircuitLoad Carga,
    double CorrenteDeProjetoA,
    double? SecaoMinimaMm2,
    double SecaoAdotadaMm2,
    double? CorrenteAdmissivelA,
    double? DisjuntorSugeridoA,
    double QuedaPercentual,
    IReadOnlyList<string> Avisos)
{
    /// <summary>Sem avisos: corrente, seção, disjuntor e queda batem com a norma.</summary>
    public bool Conforme => Avisos.Count == 0;

    /// <summary>Algum ambiente do circuito pede DR.</summary>
    public bool ExigeDr
        => Nbr5410.ExigeDr(Carga.Ambientes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}

/// <summary>Dimensiona cada circuito da planilha pela NBR 5410: a corrente de
/// projeto sai da potência e da tensão ou da corrente informada (circuito
/// já conhecido); a seção mínima pela capacidade de condução e pela queda de
/// tensão (6.2.7.2); e o disjuntor sai da coordenação
/// corrente↔disjuntor↔condutor (5.3.4.1). Os desvios voltam como aviso.</summary>
public static class DimensionadorDeCircuitos
{
    /// <summary>Dimensiona um circuito e confere corrente, seção mínima, disjuntor
    /// sugerido e queda de tensão, cada desvio virando aviso com o item da norma.</summary>
    public static DimensionamentoDoCircuito Dimensionar(CircuitLoad carga, InstalacaoDoCircuito instalacao)
    {
        var circuito = carga.Circuito;
        var avisos = new List<string>();
        // A circuit with no positive voltage is treated as 127 V, which also keeps the power
        // division below from dividing by zero.
        int tensao = circuito.TensaoV > 0 ? circuito.TensaoV : 127;
        // Corrente de projeto: a informada (circuito já conhecido) ou a
        // que sai da potência e da tensão, pelo fator de potência unitário.
        double ip = carga.CorrenteA > 0 ? carga.CorrenteA : carga.PotenciaVA > 0 ? carga.PotenciaVA / tensao : 0;
        bool lampada = circuito.Especie == Building.CircuitKind.Iluminacao;

        double? fatorTemperatura = Nbr5410.FatorDeTemperatura(instalacao.TemperaturaAmbienteC, instalacao.Isolacao);
        // Fewer than one grouped circuit is raised to one before the lookup, but the warning below
        // still prints the value as given.
        double? fatorAgrupamento = Nbr5410.FatorDeAgrupamento(Math.Max(1, instalacao.CircuitosAgrupados), false);
        if (fatorTemperatura is null)
            avisos.Add($"Temperatura ambiente de {instalacao.TemperaturaAmbienteC:0} °C fora da Tabela 40 (use 10 a 60 °C, de 5 em 5).");
        if (fatorAgrupamento is null)
            avisos.Add($"{instalacao.CircuitosAgrupados} circuitos agrupados: a Tabela 42 completa decide; o programa só trata até 11.");

        // Without both correction factors or with no positive current, sizing stops early: minimum
        // section, ampacity and breaker come back null, drop is 0, and the circuit's own section
        // is reported as adopted.
        if (fatorTemperatura is null || fatorAgrupamento is null || ip <= 0)
        {
            // Spare circuits with no load return without a warning, so an unused spare stays
            // conforming.
            if (ip <= 0 && circuito.Especie != Building.CircuitKind.Reserva)
                avisos.Add("Circuito sem carga: nada a dimensionar.");
            return new DimensionamentoDoCircuito(
                carga, ip, null, circuito.SecaoMm2, null, null, 0, avisos);
        }

        // Seção mínima: a maior entre a mínima pela corrente admissível e a
        // mínima pela queda de tensão no circuito terminal; sem eletroduto
        // traçado, a mínima de norma entra no lugar da queda.
        double? secaoPelaCorrente = Nbr5410.SecaoPelaCorrente(
            ip, instalacao.Metodo, 2, instalacao.Isolacao,
            fatorTemperatura.Value, fatorAgrupamento.Value, lampada);
        double eletrodutoM = carga.EletrodutoM;
        // With no conduit length, the regulatory minimum section stands in for the voltage-drop
        // section, so the minimum still takes the larger of current and that floor.
        double? secaoPelaQueda = eletrodutoM > 0
            ? Nbr5410.SecaoPelaQueda(ip, eletrodutoM, tensao, false, 4.0,
                Nbr5410.SecaoMinimaMm2(lampada))
            : Nbr5410.SecaoMinimaMm2(lampada);
        if (eletrodutoM <= 0)
            avisos.Add("Sem eletroduto traçado: a queda de tensão não foi conferida.");
        // If either criterion finds no table section, the minimum is null rather than taking the
        // one that exists.
        double? secaoMinimaMm2 = secaoPelaCorrente is not null && secaoPelaQueda is not null
            ? Math.Max(secaoPelaCorrente.Value, secaoPelaQueda.Value)
            : null;
        if (secaoMinimaMm2 is null)
            avisos.Add("Nenhuma seção da tabela transcrita atende (corrente ou queda): revise o circuito ou a norma aberta.");

        // A section already set on the circuit wins over the computed one; only when none is set
        // does the minimum get adopted, and 0 when that is also null.
        double secaoAdotada = circuito.SecaoMm2 > 0 ? circuito.SecaoMm2 : secaoMinimaMm2 ?? 0;
        double? correnteAdmissivel = secaoAdotada > 0
            ? Nbr5410.CorrenteAdmissivel(secaoAdotada, instalacao.Metodo, 2, instalacao.Isolacao,
                fatorTemperatura.Value, fatorAgrupamento.Value)
            : null;

        // Drop is only computed with both a section and a conduit length; otherwise it stays 0 and
        // cannot trigger the 4% warning.
        double queda = secaoAdotada > 0 && eletrodutoM > 0
            ? Nbr5410.QuedaDeTensaoPercentual(ip, eletrodutoM, secaoAdotada, tensao, false)
            : 0;

        // Only an informed section is compared with the minimum; an adopted computed minimum
        // cannot fall below itself.
        if (circuito.SecaoMm2 > 0 && secaoMinimaMm2 is not null && circuito.SecaoMm2 < secaoMinimaMm2.Value)
            avisos.Add($"Seção {circuito.SecaoMm2:0.#} mm² abaixo da mínima de {secaoMinimaMm2.Value:0.#} mm² (corrente, mínima de norma ou queda de tensão).");
        if (correnteAdmissivel is not null && ip > correnteAdmissivel.Value)
            avisos.Add($"Corrente de projeto {ip:0.0} A acima da admissível {correnteAdmissivel.Value:0.0} A da seção.");
        if (queda > 4.0)
            avisos.Add($"Queda de tensão {queda:0.0}% acima de 4% no circuito terminal (6.2.7.2).");

        // O disjuntor é o comercial que coordena com o
        // condutor adotado (5.3.4.1) — IB ≤ In ≤ IZ.
        double? disjuntorSugerido = correnteAdmissivel is not null
            ? Nbr5410.DisjuntorPara(ip, correnteAdmissivel.Value)
            : null;
        // A null suggestion with a known ampacity means no commercial rating fits between design
        // current and ampacity.
        if (correnteAdmissivel is not null && disjuntorSugerido is null)
            avisos.Add("Nenhum disjuntor comercial coordena com este condutor (In entre IB e IZ): aumente a seção.");
        // An informed breaker is checked against the adopted conductor independently of the
        // suggested one.
        if (circuito.DisjuntorA > 0 && correnteAdmissivel is not null
            && !Nbr5410.Coordena(ip, circuito.DisjuntorA, correnteAdmissivel.Value))
            avisos.Add($"Disjuntor de {circuito.DisjuntorA} A não coordena: precisa de IB {ip:0.0} A ≤ In ≤ IZ {correnteAdmissivel.Value:0.0} A (5.3.4.1).");
        return new DimensionamentoDoCircuito(
            carga, ip, secaoMinimaMm2, secaoAdotada, correnteAdmissivel, disjuntorSugerido, queda, avisos);
    }

    /// <summary>Dimensiona todos os circuitos, na ordem da planilha.</summary>
    public static List<DimensionamentoDoCircuito> Dimensionar(
        IEnumerable<CircuitLoad> cargas, InstalacaoDoCircuito instalacao)
        => cargas.Select(c => Dimensionar(c, instalacao)).ToList();

    /// <summary>Dimensiona ligado ao modelo: o agrupamento vem da geometria — o
    /// maior número de circuitos num mesmo elemento de rede que leva o circuito —,
    /// sem ficar abaixo do informado na instalação básica.</summary>
    public static List<DimensionamentoDoCircuito> DoModelo(
        BuildingModel modelo, IEnumerable<CircuitLoad> cargas, InstalacaoDoCircuito basica)
    {
        // Network elements are listed once and reused for every load.
        var elementos = modelo.Elementos.OfType<NetworkElement>().ToList();
        var resultado = new List<DimensionamentoDoCircuito>();
        foreach (var carga in cargas)
        {
            // For each load, grouping is the largest circuit count among network elements carrying
            // this circuit; a circuit on no element counts as 1, e.g. elements holding 3 and 5
            // circuits give 5.
            int maior = elementos
                .Where(r => r.Circuitos.Contains(carga.Circuito.Id))
                .Select(r => r.Circuitos.Count)
                .DefaultIfEmpty(1)
                .Max();
            // The model's grouping never lowers the basic setting: basic 4 with geometry 2 still
            // sizes with 4. Each load gets its own copy of the installation, so the shared basic
            // record is left unchanged.
            resultado.Add(Dimensionar(carga, basica with
            {
                CircuitosAgrupados = Math.Max(basica.CircuitosAgrupados, maior),
            }));
        }
        return resultado;
    }
}
