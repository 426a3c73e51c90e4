using NordaVex.Core.Building;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Eletrica;

/// <summary>
/// Divide os pontos de luz e tomada ainda sem circuito em circuitos terminais propostos,
/// com seção e disjuntor calculados pela <see cref="Nbr5410"/>.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Tomadas em cozinha, copa, serviço ou lavanderia ficam num circuito próprio (5410
/// 9.5.3.2); as demais ficam em TUG por pavimento.</description></item>
/// <item><description>Iluminação: por pavimento. Tomada sem potência em cômodo molhado recebe
/// 600 VA nas primeiras de cada ambiente e 100 VA nas demais.</description></item>
/// <item><description>Cada tomada específica vira um circuito TUE próprio.</description></item>
/// </list>
/// </remarks>
public static class DivisaoDeCircuitos
{
    private static readonly SymbolKind[] Luzes =
    [
        SymbolKind.LuzTeto, SymbolKind.LuzParede, SymbolKind.Spot, SymbolKind.LuminariaFluorescente,
    ];

    private static readonly SymbolKind[] Tomadas =
    [
        SymbolKind.TomadaBaixa, SymbolKind.TomadaMedia, SymbolKind.TomadaAlta,
    ];

    /// <summary>Teto de corrente usual de obra para um circuito de iluminação, em A (não é da norma).</summary>
    public const double CorrenteMaximaDeIluminacaoA = 10;

    /// <summary>Teto de corrente usual de obra para um circuito de tomadas de uso geral, em A (não é da norma).</summary>
    public const double CorrenteMaximaDeTomadasA = 16;

    /// <summary>
    /// Propõe os circuitos terminais sem mexer no modelo, para que a proposta possa ser
    /// mostrada e confirmada antes de <see cref="Aplicar"/>.
    /// </summary>
    public static ResultadoDaDivisao Propor(BuildingModel modelo, int tensaoV = 127,
        double correnteMaximaDeIluminacaoA = CorrenteMaximaDeIluminacaoA,
        double correnteMaximaDeTomadasA = CorrenteMaximaDeTomadasA)
    {
        var avisos = new List<string>();
        var dispositivos = modelo.Elementos.OfType<DeviceElement>().ToList();
        // Conta os pontos de luz e tomada que já têm circuito e ficam como estão.
        var jaAtribuidos = dispositivos.Count(p => p.CircuitoId != Guid.Empty &&
            (Luzes.Contains(p.Tipo.Simbolo) || Tomadas.Contains(p.Tipo.Simbolo)
                || p.Tipo.Simbolo == SymbolKind.TomadaEspecifica));

        var pontos = dispositivos.Where(p => p.CircuitoId == Guid.Empty).ToList();

        // Tomada sem potência em cômodo molhado recebe a previsão mínima: 600 VA nas três
        // primeiras de cada ambiente (duas, se houver mais de seis no conjunto), 100 VA nas demais.
        var nominal = pontos.ToDictionary(p => p, p => p.PotenciaEfetivaVA);
        var tomadas = pontos.Where(p => Tomadas.Contains(p.Tipo.Simbolo)).ToList();
        var tomadasMolhadas = tomadas.Count(p => Molhado(p.Ambiente));
        foreach (var ambiente in tomadas.Where(p => Molhado(p.Ambiente)).GroupBy(p => p.Ambiente))
        {
            var indice = 0;
            // Ordering by x and then y makes the choice of which sockets get 600 VA repeatable
            // between runs.
            foreach (var ponto in ambiente.OrderBy(p => p.Posicao.X).ThenBy(p => p.Posicao.Y))
            {
                if (ponto.PotenciaVA <= 0)
                {
                    // The limit counts wet sockets across the whole drawing, not just this room:
                    // with seven wet sockets anywhere, every wet room gets only two at 600 VA.
                    // Sockets that already carry a load still advance the index, so they use up
                    // places among the first ones.
                    nominal[ponto] = indice < (tomadasMolhadas > 6 ? 2 : 3) ? 600 : 100;
                }

                indice++;
            }
        }

        var propostos = new List<PropostaDeCircuito>();

        // Iluminação: um conjunto por pavimento, dividido pelo teto de corrente.
        foreach (var pavimento in pontos.Where(p => Luzes.Contains(p.Tipo.Simbolo))
            .GroupBy(p => p.Pavimento))
        {
            var lampadas = pavimento.ToList();
            Encher(lampadas, nominal, CircuitKind.Iluminacao, "Iluminação" + Sufixo(pavimento.Key, pontos), tensaoV, correnteMaximaDeIluminacaoA, propostos);
        }

        // Tomadas de cozinha, copa, serviço e lavanderia ficam em circuito próprio (5410, 9.5.3.2).
        Encher(tomadas.Where(p => Molhado(p.Ambiente)).ToList(), nominal,
            CircuitKind.TUG, "TUG cozinha e serviço", tensaoV, correnteMaximaDeTomadasA, propostos);

        // Demais tomadas: TUG por pavimento.
        foreach (var pavimento in tomadas.Where(p => !Molhado(p.Ambiente))
            .GroupBy(p => p.Pavimento))
        {
            var ts = pavimento.ToList();
            Encher(ts, nominal, CircuitKind.TUG, "TUG" + Sufixo(pavimento.Key, pontos), tensaoV, correnteMaximaDeTomadasA, propostos);
        }

        foreach (var t in pontos.Where(p => p.Tipo.Simbolo == SymbolKind.TomadaEspecifica)
            .OrderBy(p => p.Pavimento).ThenBy(p => p.Ambiente))
        {
            var amb = t.Ambiente.Length > 0 ? t.Ambiente : "sem ambiente";
            // Each specific socket becomes a circuit of its own, whatever its load, and is never
            // split by the current ceiling.
            propostos.Add(Montar("TUE " + amb, CircuitKind.TUE, [new PontoDaDivisao(t, nominal[t])], tensaoV));
        }

        var semAmbiente = tomadas.Count(p => p.Ambiente.Length == 0);
        if (semAmbiente > 0)
        {
            avisos.Add($"{semAmbiente} tomada(s) sem ambiente: entraram no circuito geral, mas se estiverem em cozinha ou serviço " +
                       "a 9.5.3.2 pede circuito exclusivo (use RECONHECER no quadro de cargas).");
        }

        if (propostos.Count == 0)
        {
            avisos.Add("Não há ponto de luz ou tomada sem circuito para dividir.");
        }

        // This message always quotes 10 A and 16 A even when other ceilings were passed in.
        avisos.Add("Tetos usados: iluminação 10 A, tomadas 16 A (usuais de obra, não da norma). Interruptores e demais pontos não entram.");

        return new ResultadoDaDivisao(propostos, avisos, jaAtribuidos, tensaoV);
    }

    /// <summary>
    /// Grava os circuitos propostos no modelo, atribui os pontos e liga os interruptores sem
    /// circuito ao circuito da luz de mesmo comando e ambiente. Devolve quantos circuitos entraram.
    /// </summary>
    public static int Aplicar(BuildingModel modelo, ResultadoDaDivisao resultado)
    {
        // Numbering continues after the highest existing number, so gaps in the existing numbering
        // stay and new circuits never reuse a number.
        var proximo = modelo.Circuitos.Count == 0 ? 1 : modelo.Circuitos.Max(c => c.Numero) + 1;

        foreach (var proposta in resultado.Circuitos)
        {
            // The circuit is recorded at the voltage Propor sized its wire and breaker for.
            var circuito = new Circuit(Guid.NewGuid(), proximo++, proposta.Nome, proposta.Especie,
                proposta.DisjuntorA, proposta.SecaoMm2, resultado.TensaoV);
            modelo.Circuitos.Add(circuito);

            foreach (var entrada in proposta.Pontos)
            {
                // The point is assigned directly to the new circuit, so applying the same result
                // twice would create duplicate circuits for points that are already assigned.
                entrada.Ponto.CircuitoId = circuito.Id;
                // Only a load that differs from the symbol's default is written back, so a point
                // without its own load keeps following its type's default when the planned value
                // matches it.
                if (entrada.Ponto.PotenciaVA <= 0 && Math.Abs(entrada.PotenciaVA - entrada.Ponto.Tipo.PotenciaVA) > 1e-9)
                {
                    entrada.Ponto.PotenciaVA = entrada.PotenciaVA;
                }
            }
        }

        // Interruptor sem circuito passa ao circuito da luz de mesmo comando e ambiente.
        var interruptores = new[]
        {
            SymbolKind.InterruptorSimples, SymbolKind.InterruptorDuplo, SymbolKind.InterruptorTriplo,
            SymbolKind.InterruptorParalelo, SymbolKind.InterruptorIntermediario,
        };
        // This list is built after the new circuits are assigned, so lights placed in this run
        // already count for switches.
        var luzes = modelo.Elementos.OfType<DeviceElement>()
            .Where(p => Luzes.Contains(p.Tipo.Simbolo) && p.CircuitoId != Guid.Empty && p.Comando.Length > 0)
            .ToList();
        foreach (var interruptor in modelo.Elementos.OfType<DeviceElement>()
            .Where(p => interruptores.Contains(p.Tipo.Simbolo) && p.CircuitoId == Guid.Empty && p.Comando.Length > 0))
        {
            // Only the first light with the same command and room is taken; the command must match
            // exactly while the room ignores case under the current culture.
            var atendida = luzes.FirstOrDefault(l => l.Comando == interruptor.Comando
                && string.Equals(l.Ambiente, interruptor.Ambiente, StringComparison.CurrentCultureIgnoreCase));
            if (atendida is not null)
            {
                interruptor.CircuitoId = atendida.CircuitoId;
            }
        }

        return resultado.Circuitos.Count;
    }

    private static string Sufixo(string pavimento, List<DeviceElement> todos)
    {
        // The floor name is added only when the unassigned points span more than one floor and the
        // floor has a name.
        return todos.Select(p => p.Pavimento).Distinct().Count() > 1 && pavimento.Length > 0
            ? " — " + pavimento
            : "";
    }

    private static bool Molhado(string ambiente)
    {
        return PrevisaoEletrica.Classificar(ambiente) == AmbienteDeHabitacao.CozinhaCopaServicoLavanderia;
    }

    /// <summary>
    /// Percorre os pontos por proximidade (começando pelo de menor x + y, depois o mais perto
    /// do último) e fecha um terminal sempre que o próximo ponto passaria do teto de corrente.
    /// </summary>
    private static void Encher(List<DeviceElement> pontos, Dictionary<DeviceElement, double> potencia, CircuitKind especie,
        string nome, int tensaoV, double correnteMaxima, List<PropostaDeCircuito> saida)
    {
        if (pontos.Count == 0)
        {
            return;
        }

        var restantes = new List<DeviceElement>(pontos);

        var corrente = new List<PontoDaDivisao>();
        var terminais = new List<List<PontoDaDivisao>>();
        // A starting point with the lowest x + y makes the walk repeatable for the same drawing.
        var ponto = restantes.OrderBy(p => p.Posicao.X + p.Posicao.Y).First();
        while (true)
        {
            restantes.Remove(ponto);
            var potenciaDoPonto = potencia[ponto];

            // The first point of a terminal always enters even when its own load alone passes the
            // ceiling, so a single oversized point becomes a one-point circuit instead of looping
            // forever. Example: 127 V, 16 A ceiling allows about 2032 VA; with 1800 VA already in
            // the terminal, a 600 VA socket gives 2400/127 ≈ 18.9 A, so the terminal closes and
            // the socket opens the next one.
            if (corrente.Count > 0 && (corrente.Sum(p => p.PotenciaVA) + potenciaDoPonto) / tensaoV > correnteMaxima)
            {
                terminais.Add(corrente);
                corrente = [];
                // continua do mesmo ponto num terminal novo
            }

            corrente.Add(new PontoDaDivisao(ponto, potenciaDoPonto));
            if (restantes.Count == 0)
            {
                break;
            }

            var daqui = ponto.Posicao;
            // Each step picks the nearest remaining point to the last one taken, which is
            // quadratic in the number of points but keeps each terminal spatially compact.
            ponto = restantes.OrderBy(p => p.Posicao.DistanceTo(daqui)).First();
        }

        terminais.Add(corrente);

        for (var i = 0; i < terminais.Count; i++)
        {
            // A single terminal keeps the plain name; several get 1, 2, … in the order the walk
            // closed them.
            var nomeDoTerminal = terminais.Count == 1 ? nome : $"{nome} {i + 1}";
            saida.Add(Montar(nomeDoTerminal, especie, terminais[i], tensaoV));
        }
    }

    private static PropostaDeCircuito Montar(string nome, CircuitKind especie, IReadOnlyList<PontoDaDivisao> pontos, int tensaoV)
    {
        var potenciaVA = pontos.Sum(p => p.PotenciaVA);
        // Seção pela corrente de projeto (B1, 2 condutores carregados, PVC 70 °C) ou a mínima
        // da espécie; o disjuntor sai da corrente admissível dessa seção.
        bool iluminacao = especie == CircuitKind.Iluminacao;
        var correnteDeProjeto = potenciaVA / tensaoV;
        // Sizing uses factors of 1 for grouping and temperature; when no table section fits the
        // current, the kind's minimum section is used instead.
        var secao = Nbr5410.SecaoPelaCorrente(correnteDeProjeto, MetodoDeReferencia.B1, 2, Isolacao.Pvc70, 1, 1, iluminacao)
            ?? Nbr5410.SecaoMinimaMm2(iluminacao);
        var admissivel = Nbr5410.CorrenteAdmissivel(secao, MetodoDeReferencia.B1, 2, Isolacao.Pvc70, 1, 1);
        // When the section has no admissible current, or no commercial breaker fits, the smallest
        // commercial breaker is used.
        var disjuntor = admissivel is null
            ? Nbr5410.DisjuntoresComerciais[0]
            : Nbr5410.DisjuntorPara(correnteDeProjeto, admissivel.Value) ?? Nbr5410.DisjuntoresComerciais[0];
        return new PropostaDeCircuito(nome, especie, pontos, correnteDeProjeto, secao, (int)disjuntor);
    }
}
