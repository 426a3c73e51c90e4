using System.Linq;
using NordaVex.Structural.Design.Ancoragem;

namespace NordaVex.Structural.Livre;

/// <summary>
/// Chapa pontual com chumbadores químicos num BLOCO de concreto existente: o concreto, a
/// espessura, as bordas, o produto e a grade de chumbadores em X×Y.
/// </summary>
public sealed record FixacaoEmConcreto
{
    /// <summary>Concreto EXISTENTE (MPa).</summary>
    public double FckMPa { get; init; } = 25.0;

    /// <summary>Espessura do bloco (m).</summary>
    public double EspessuraM { get; init; } = 0.15;

    /// <summary>Distância à borda de cima (m); nulo = desconhecida.</summary>
    public double? BordaAcimaM { get; init; }

    /// <summary>Distância à borda de baixo (m); nulo = desconhecida.</summary>
    public double? BordaAbaixoM { get; init; }

    /// <summary>Distância à borda lateral (m); nulo = desconhecida.</summary>
    public double? BordaLateralM { get; init; }

    public bool Fissurado { get; init; } = true;

    /// <summary>De que lado está o concreto.</summary>
    public FaceDoConcreto Face { get; init; } = FaceDoConcreto.ZPositivo;

    /// <summary>O escolhido; nulo = o produto de partida do catálogo.</summary>
    public ProdutoDeAncoragem? Produto { get; init; }

    /// <summary>
    /// Anchor count along X; Problema rejects values outside 2 to 4.
    /// </summary>
    public int ChumbadoresEmX { get; init; } = 2;

    public int ChumbadoresEmY { get; init; } = 2;

    public int TotalDeChumbadores => ChumbadoresEmX * ChumbadoresEmY;

    /// <summary>O que impede a conta, em português, nas mãos de quem clica.</summary>
    public string? Problema()
    {
        // The grid is limited to 2 to 4 anchors each way, so TotalDeChumbadores ranges from 4 to
        // 16; the default 2×2 gives 4.
        if (ChumbadoresEmX is < 2 or > 4 || ChumbadoresEmY is < 2 or > 4)
            return "A chapa leva de 2 a 4 chumbadores em cada direção.";
        if (FckMPa is < 15 or > 90)
            return "O fck do concreto existente tem de estar entre 15 e 90 MPa.";
        // There is no upper bound on thickness, only the 6 cm minimum.
        if (EspessuraM < 0.06)
            return "A espessura do concreto existente tem de ser de pelo menos 6 cm.";
        // A null edge means unknown and passes this check; zero is accepted, and only negative
        // values are rejected.
        if (BordaAcimaM is < 0 || BordaAbaixoM is < 0 || BordaLateralM is < 0)
            return "As bordas não podem ser negativas.";
        // Produto is checked only after the plate's own inputs pass, so a grid, fck, thickness or
        // edge problem is reported before any product problem; a null Produto yields null, meaning
        // nothing blocks the calculation.
        return Produto?.Problema();
    }

    /// <summary>O que abre a conta: o escolhido, ou, do catálogo de carbono, o de menor
    /// diâmetro e, entre esses, o de menor ancoragem efetiva.</summary>
    public ProdutoDeAncoragem ProdutoDePartida => Produto
        ?? CatalogoDeAncoragens.HardboltCarbono.OrderBy(p => p.Diametro).ThenBy(p => p.Hef).First();
}
