namespace NordaVex.Structural.Building;

/// <summary>
/// As opções do modelo espacial do galpão: o contraventamento dos vãos e das paredes, o efeito de
/// segunda ordem, a telha como diafragma, os pilares de empena e o fechamento das paredes.
/// </summary>
public sealed record OpcoesDoGalpaoEspacial
{
    /// <summary>Os índices (0 na esquerda) dos VÃOS contraventados com X de barra redonda, ou nulo.</summary>
    public IReadOnlyList<int>? VaosContraventados { get; init; }

    /// <summary>O contraventamento das paredes, ou nulo quando não informado.</summary>
    public bool? ContraventamentoDasParedes { get; init; }

    /// <summary>A bitola (mm) em que a barra redonda do contraventamento começa a ser dimensionada.</summary>
    public double BitolaInicialMm { get; init; } = 12.5;

    /// <summary>Os efeitos globais de segunda ordem (P-Δ).</summary>
    public bool SegundaOrdem { get; init; } = true;

    /// <summary>Os painéis do telhado como diafragma na modelagem do vento.</summary>
    public bool TelhaComoDiafragma { get; init; } = true;

    /// <summary>A rigidez da superfície da telha (kN/m por m), conforme o sistema.</summary>
    public double RigidezDaTelhaKnPorM { get; init; } = 2000;

    /// <summary>Os pilares de empena entre o pé-direito e a cumeeira.</summary>
    public bool PilaresDeEmpena { get; init; } = true;

    /// <summary>O espaçamento máximo entre pilares de empena, em m.</summary>
    public double EspacamentoMaximoDaEmpenaM { get; init; } = 6;

    /// <summary>
    /// O espaçamento entre longarinas da parede, em m — o travamento da parede quando não há
    /// <see cref="FechamentoEmPlacas"/>.
    /// </summary>
    public double EspacamentoDasLongarinasM { get; init; } = 1.8;

    /// <summary>
    /// O fechamento em placas entre pilares, que trava a parede na altura da placa
    /// (<see cref="AlturaDaPlacaM"/>) em vez do espaçamento das longarinas.
    /// </summary>
    public bool FechamentoEmPlacas { get; init; }

    /// <summary>A altura da placa de cada pano, em m.</summary>
    public double AlturaDaPlacaM { get; init; } = 2.5;

    /// <summary>O travamento da parede: a altura da placa com fechamento em placas,
    /// senão o espaçamento das longarinas.</summary>
    public double TravamentoNaParedeM => FechamentoEmPlacas ? AlturaDaPlacaM : EspacamentoDasLongarinasM;
}
