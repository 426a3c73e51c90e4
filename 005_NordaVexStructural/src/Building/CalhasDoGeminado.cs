using NordaVex.Core.Building;
using NordaVex.Core.Hidro;

namespace NordaVex.Structural.Building;

/// <summary>
/// As calhas do cocho, com as contas de uma chuva só e os avisos que explicam os números. É isto
/// que o quadro da calha lista, uma linha por calha, e cada linha diz de quem coleta e se passa.
/// </summary>
public sealed record CalhasDoGeminado(
    double IntensidadeMmH,
    int PeriodoDeRetornoAnos,
    string OrigemDaChuva,
    bool ChuvaEhReferencia,
    IReadOnlyList<CalhaDimensionada> Calhas,
    IReadOnlyList<string> Avisos)
{
    /// <summary>Se todas as calhas passam.</summary>
    public bool Passa => Calhas.All(c => c.Passa);

    /// <summary>A que leva a maior vazão — ela é que manda na boca do cocho.</summary>
    public CalhaDimensionada? Critica => Calhas.OrderByDescending(c => c.VazaoLMin).FirstOrDefault();

    /// <summary>
    /// A boca que o cocho precisa ter, em metros: a maior largura mínima das calhas que não passam —
    /// null se alguma delas não passa com largura nenhuma.
    /// </summary>
    public double? LarguraDoCochoM(DadosDaCalha dados)
    {
        // The search starts from the typed width, so the result is never narrower than what the
        // engineer entered.
        var largura = dados.LarguraM;
        foreach (var c in Calhas)
            if (!c.Passa)
            {
                // A single failing gutter that no width up to 1.5 m can carry makes the whole
                // result null.
                if (c.LarguraMinimaM is not { } m)
                    return null;
                largura = Math.Max(largura, m);
            }
        return largura;
    }

    /// <summary>
    /// Dimensiona o cocho. Com uma água por vão, cada calha recebe o vão inteiro — "o caso mais
    /// crítico", como diz a norma (5.3.1); com duas águas, cada vão despeja meio para cada lado.
    /// </summary>
    public static CalhasDoGeminado Dimensionar(ProjetoDeGalpao p)
    {
        var dados = p.Calha;
        var anos = Pluvial.PeriodoDeRetornoAnos(TipoDeArea.Outra);
        var avisos = new List<string>();

        double intensidade;
        string origem;
        var referencia = false;
        // A typed intensity takes precedence over the station, and the station takes precedence
        // over the 150 mm/h fallback.
        if (dados.IntensidadeMmH > 0)
        {
            intensidade = dados.IntensidadeMmH;
            origem = "valor informado";
        }
        else if (Pluvial.IntensidadeDoPosto(dados.Posto, anos) is { } i)
        {
            intensidade = i;
            origem = $"posto de {dados.Posto}, Tabela 5 da NBR 10844, duração de 5 min, retorno de {anos} anos";
        }
        else
        {
            // A norma (5.1.4) manda 150 mm/h para até 100 m² de projeção, e deixa para quando a área
            // passar disso o "posto próximo de condições análogas" — quem o escolhe é o engenheiro,
            // pela Tabela 5. Sem o posto escolhido nem a intensidade digitada, o programa usa os
            // 150 mm/h e avisa que a chuva é referência.
            intensidade = 150;
            origem = "150 mm/h, que a norma dá só para até 100 m² de projeção (5.1.4)";
            referencia = true;
            avisos.Add(
                "A chuva de projeto é REFERÊNCIA: nenhum posto da Tabela 5 foi escolhido nem foi digitada a "
                + "intensidade. Para esta cobertura (mais de 100 m²) a norma manda usar o posto mais próximo "
                + "de condições parecidas.");
        }

        var n = Pluvial.RugosidadeDoMaterial(dados.Material);
        // Capacity depends only on the section, the material and the slope, so every gutter shares
        // one value.
        var capacidade = Pluvial.CalhaRetangular(dados.LarguraM, dados.AlturaUtilM, n, dados.Declividade);
        // Two outlets halve the length each outlet drains. For example, at 0.5% over 60 m / 2, the
        // bottom drops 0.15 m.
        var comprimentoPorSaida = p.ComprimentoM / dados.Saidas;
        var desnivel = dados.Declividade * comprimentoPorSaida;

        var contribuicoes = new List<(string Nome, List<double> Vaos)>();
        var vaos = p.VaosEfetivos;
        if (p.Aguas == 1)
        {
            for (var i = 0; i < vaos.Count; i++)
                contribuicoes.Add(($"Calha do vão {i + 1}", [vaos[i]]));
        }
        else
        {
            // With two roof slopes, n bays produce n + 1 gutters. The two eave gutters take half
            // of one bay each, and every inner gutter takes half of each neighbouring bay.
            for (var i = 0; i <= vaos.Count; i++)
            {
                var c = new List<double>();
                if (i > 0) c.Add(vaos[i - 1] / 2);
                if (i < vaos.Count) c.Add(vaos[i] / 2);
                var nome = i == 0 ? "Calha do beiral esquerdo"
                    : i == vaos.Count ? "Calha do beiral direito"
                    : vaos.Count == 2 ? "Calha central"
                    : $"Calha central {i}";
                contribuicoes.Add((nome, c));
            }
        }

        // Only the flat truss form, with no custom truss, gets zero rise. Every other case adds
        // the inclined-rain increment.
        var inclinada = p.TesouraPersonalizada is not null
            || p.Tesoura.Forma is not FormaDaTesoura.Plana;
        var subida = inclinada ? p.InclinacaoPercentual / 100.0 : 0.0;

        var calhas = new List<CalhaDimensionada>();
        foreach (var (nome, vaosDaCalha) in contribuicoes)
        {
            var soma = vaosDaCalha.Sum();
            // Each bay adds half the rise, a·i/2, to its width before multiplying by the length
            // per outlet. For example, a 20 m bay at 10% slope with 30 m per outlet gives (20 +
            // 1)·30 = 630 m².
            var areaProjetada = vaosDaCalha.Sum(a => (a + a * subida / 2) * comprimentoPorSaida);
            var vazao = Pluvial.VazaoDeProjeto(intensidade, areaProjetada);
            calhas.Add(new CalhaDimensionada(
                nome,
                soma,
                areaProjetada,
                vazao,
                capacidade,
                LarguraMinima(vazao, dados, n),
                desnivel));
        }

        if (p.Aguas == 1)
            avisos.Add(
                "Com uma água por vão cada calha recebeu o vão inteiro (a hipótese mais pesada) "
                + "— confira de que lado cada água descarrega.");
        if (inclinada && subida > 0)
            avisos.Add("O acréscimo da chuva inclinada, A = (a + h/2)·b, é REFERÊNCIA: a norma só o traz em desenho (Figura 2).");
        // The limit of 0.60 m is the largest useful height accepted as input. Here it is checked
        // after the bottom drop is added.
        if (dados.AlturaUtilM + desnivel > 0.60)
            avisos.Add(
                $"O fundo da calha desce {desnivel * 100:0} cm até a saída: com a lâmina de "
                + $"{dados.AlturaUtilM * 100:0} cm a calha fica com "
                + $"{(dados.AlturaUtilM + desnivel) * 100:0} cm de fundo na saída. Use duas saídas, outra "
                + "declividade ou um cocho mais fundo.");
        avisos.Add(
            "O condutor vertical (diâmetro pelo ábaco da Figura 3) e o coeficiente da Tabela 1 não são calculados.");

        return new CalhasDoGeminado(intensidade, anos, origem, referencia, calhas, avisos);
    }

    /// <summary>A boca mínima, em metros, para a calha dar passagem, com a altura útil e a declividade fixadas pelo engenheiro.</summary>
    private static double? LarguraMinima(double vazaoLMin, DadosDaCalha d, double n)
    {
        // The trial width steps by 5 cm from 10 cm. The tolerance keeps 1.50 m reachable despite
        // accumulated floating-point error, and the rounding removes that drift from the result.
        for (var largura = 0.10; largura <= 1.50 + 1e-9; largura += 0.05)
            if (Pluvial.CalhaRetangular(largura, d.AlturaUtilM, n, d.Declividade) >= vazaoLMin)
                return Math.Round(largura, 2);
        return null;
    }
}
