namespace NordaVex.Core.Hidro;

/// <summary>Tubulação de esgoto de um trecho da rede, já dimensionada.</summary>
/// <param name="Pavimento">Pavimento do trecho.</param>
/// <param name="DnTracado">Diâmetro da tubulação que ficou traçada (mm).</param>
/// <param name="ComprimentoM">Comprimento do trecho (m).</param>
/// <param name="Uhc">Unidades de Hunter de contribuição do trecho.</param>
/// <param name="DnExigido">Diâmetro exigido pelo dimensionamento (mm), ou <c>null</c> quando o cálculo não
/// fecha.</param>
/// <param name="Coletor">Verdadeiro quando é coletor predial.</param>
/// <param name="Declividade">Declividade adotada (m/m).</param>
/// <param name="DesnivelM">Desnível do trecho (m).</param>
public sealed record TuboDoEsgoto(
    string Pavimento,
    int DnTracado,
    double ComprimentoM,
    double Uhc,
    int? DnExigido,
    bool Coletor,
    double Declividade,
    double DesnivelM)
{
    /// <summary>Verdadeiro quando o traçado atende o diâmetro exigido pelo dimensionamento. Quando o cálculo não fecha
    /// (<see cref="DnExigido"/> nulo), o tubo não atende.</summary>
    public bool Atende => DnExigido is not null && DnTracado >= DnExigido;
}

/// <summary>Dispositivo de inspeção, já classificado e com o diâmetro exigido levantado.</summary>
/// <param name="Tipo">Tipo do dispositivo.</param>
/// <param name="Nome">Designação dada pelo projetista.</param>
/// <param name="Pavimentos">Pavimentos a que o dispositivo atende.</param>
/// <param name="Uhc">Soma de Unidades de Hunter de Contribuição.</param>
/// <param name="Aparelhos">Quantidade de aparelhos encaminhados.</param>
/// <param name="ProfundidadeMaximaM">Profundidade máxima prevista (m).</param>
/// <param name="DnExigido">Diâmetro exigido (mm), ou <c>null</c> quando não há valor fixo.</param>
/// <param name="Observacao">Exigência complementar resolvida.</param>
public sealed record DispositivoDoEsgoto(
    DispositivoHidro Tipo,
    string Nome,
    string Pavimentos,
    double Uhc,
    int Aparelhos,
    double ProfundidadeMaximaM,
    int? DnExigido,
    string Observacao);

/// <summary>Verificação de distância entre dispositivos de inspeção.</summary>
/// <param name="De">Nome da caixa de partida.</param>
/// <param name="Ate">Nome da caixa de chegada.</param>
/// <param name="Metros">Distância medida entre as duas (m).</param>
/// <param name="Limite">Distância máxima admissível entre elas (m).</param>
/// <param name="Atende">Verdadeiro quando a distância medida não excede o limite.</param>
public sealed record DistanciaDeInspecao(string De, string Ate, double Metros, double Limite, bool Atende);

/// <summary>Resultado do levantamento da rede de esgoto de um edifício.</summary>
/// <param name="Aparelhos">Aparelhos da rede, já ligados aos seus destinos.</param>
/// <param name="Tubos">Trechos da rede com o dimensionamento aplicado em cada um.</param>
/// <param name="Dispositivos">Dispositivos de inspeção, com o diâmetro exigido.</param>
/// <param name="Distancias">Verificações de distância entre dispositivos.</param>
/// <param name="ProfundidadeInicialM">Profundidade do ponto inicial da rede (m).</param>
/// <param name="Avisos">Observações a revisar, separadas do que reprova de fato.</param>
public sealed record LevantamentoDoEsgoto(
    IReadOnlyList<AparelhoLigado> Aparelhos,
    IReadOnlyList<TuboDoEsgoto> Tubos,
    IReadOnlyList<DispositivoDoEsgoto> Dispositivos,
    IReadOnlyList<DistanciaDeInspecao> Distancias,
    double ProfundidadeInicialM,
    IReadOnlyList<string> Avisos)
{
    /// <summary>Total de reprovações: trechos que não atendem, distâncias fora do limite e aparelhos sem
    /// destino.</summary>
    public int Reprovacoes =>
        Tubos.Count(t => !t.Atende) + Distancias.Count(d => !d.Atende) + Aparelhos.Count(a => a.Destino is null);
}
