using System.Collections.Generic;

namespace NordaVex.Core.Eletrica;

/// <summary>Dados de entrada da instalação, de onde saem as exigências em cascata.</summary>
/// <param name="Sistema">Monofásico, bifásico ou trifásico (ver <see cref="Fases"/>).</param>
/// <param name="TensaoFaseNeutroV">Uo (127 ou 220 V); a tensão entre fases correspondente é
/// <see cref="TensaoEntreFasesV"/>.</param>
public sealed record DadosDaEntrada(
    SistemaDeFornecimento Sistema = SistemaDeFornecimento.Bifasico,
    int TensaoFaseNeutroV = 127,
    EsquemaDeAterramento Esquema = EsquemaDeAterramento.TnS,
    bool LinhaAerea = true,
    bool MaisDe25DiasDeTrovoada = true,
    bool ExposicaoDireta = false)
{
    /// <summary>
    /// Any Uo other than 127 maps to 380 V between phases; only 127→220 and 220→380 are meaningful.
    /// </summary>
    public int TensaoEntreFasesV => TensaoFaseNeutroV == 127 ? 220 : 380;

    /// <summary>
    /// Any value that is neither single- nor two-phase is treated as three-phase.
    /// </summary>
    public int Fases => Sistema switch { SistemaDeFornecimento.Monofasico => 1, SistemaDeFornecimento.Bifasico => 2, _ => 3 };
}

/// <summary>DPS da entrada (NBR 5410) — valores mínimos.</summary>
public sealed record DpsDaInstalacao(
    bool Exigido,
    string Motivo,
    double UpMaximoKv,
    double UcMinimaV,
    double InMinimaKa,
    double InNeutroPeKa,
    double? IimpMinimaKa)
{
    /// <summary>
    /// Iimp is shown only when a value exists; the format "0.#" prints 12.5 as "12,5" or "12.5"
    /// depending on the current culture.
    /// </summary>
    public string Resumo =>
        $"DPS: Up ≤ {UpMaximoKv:0.0} kV, Uc ≥ {UcMinimaV:0} V, In ≥ {InMinimaKa:0} kA (8/20 µs)" +
        (IimpMinimaKa is { } i ? $", Iimp ≥ {i:0.#} kA" : "");
}

public static class EntradaDeEnergia
{
    /// <summary>DPS de entrada: exigido (5.4.2.1.1) se a instalação tem linha aérea em região com
    /// <b>mais de 25 dias de trovoadas por ano</b> (AQ2), ou se há exposição a descargas diretas
    /// (AQ3). Up de 1,5 kV com Uo de 127 V e 2,5 kV nos demais casos; Uc ≥ 1,1·Uo; In ≥ 5 kA; entre
    /// neutro e PE, 10 kA (20 kA em trifásico); Iimp ≥ 12,5 kA só com exposição direta.</summary>
    public static DpsDaInstalacao Dps(DadosDaEntrada e)
    {
        // This holds only the AQ2 case (overhead line and more than 25 storm days). Direct
        // exposure is checked separately in the switch and in the returned flag.
        var exigido = e.LinhaAerea && e.MaisDe25DiasDeTrovoada;
        var motivo = (exigido, e.ExposicaoDireta) switch
        {
            (true, true) => "exigido: linha aérea em região com mais de 25 dias de trovoadas por ano (AQ2) e exposição a descargas diretas (AQ3) — 5.4.2.1.1-a e -b",
            (true, false) => "exigido: linha aérea em região com mais de 25 dias de trovoadas por ano (AQ2) — 5.4.2.1.1-a",
            (false, true) => "exigido: exposição a descargas diretas (AQ3) — 5.4.2.1.1-b",
            _ => "não exigido pelos casos de 5.4.2.1.1; pode ser adotado por critério do projetista, e a nota do item só admite dispensar quando a omissão não puder pôr pessoas em risco",
        };
        // The device is required under AQ2 or AQ3. The remaining values are always filled in, even
        // when it is not required, so the summary can still describe a voluntary installation.
        return new(
            exigido || e.ExposicaoDireta,
            motivo,
            UpMaximoKv: e.TensaoFaseNeutroV == 127 ? 1.5 : 2.5,
            UcMinimaV: 1.1 * e.TensaoFaseNeutroV,
            InMinimaKa: 5,
            InNeutroPeKa: e.Sistema == SistemaDeFornecimento.Trifasico ? 20 : 10,
            IimpMinimaKa: e.ExposicaoDireta ? 12.5 : null);
    }

    /// <summary>Memorial-resumo das exigências derivadas dos dados de entrada.</summary>
    public static IReadOnlyList<string> Descrever(DadosDaEntrada e)
    {
        // Every summary line derives from Dps, so the text always matches the computed minimums.
        var dps = Dps(e);
        var linhas = new List<string>
        {
            "DPS " + dps.Motivo + ".",
            dps.Resumo + $"; entre neutro e PE, In ≥ {dps.InNeutroPeKa:0} kA.",
            "Instalado no ponto de entrada ou no quadro de distribuição principal, o mais perto possível dele (6.3.5.2.1-a), ligado ao BEP ou à barra PE (6.3.5.2.2).",
            "Capacidade de interrupção de corrente subsequente do DPS neutro–PE de no mínimo 100 A em esquema TN ou TT; suportabilidade à corrente de curto-circuito presumida no ponto (6.3.5.2.4-e).",
            "Proteção contra sobrecorrentes a montante do DPS, para o caso de falha dele (6.3.5.2.5).",
            "Uc é o MÍNIMO da Tabela 49 (1,1·Uo): os valores adequados podem ser bem superiores (nota 4). A Tabela 49 sai ilegível do PDF; conferir no texto impresso.",
        };
        // This caveat is added only when an Iimp value is present in the summary.
        if (e.ExposicaoDireta)
            linhas.Add("Iimp ≥ 12,5 kA por modo só vale se o valor não puder ser determinado pela IEC 61312-1 (6.3.5.2.4-d).");
        linhas.Add("Linhas de sinal externas (telefonia, dados, TV) também levam proteção contra surtos na entrada (5.4.2.2.1).");
        return linhas;
    }
}
