namespace NordaVex.App.Editing;

/// <summary>Painel mostrado na faixa lateral.</summary>
public enum PainelDaFaixa
{
    /// <summary>
    /// Nenhum is zero, so a default value of this enum means no side panel is shown.
    /// </summary>
    Nenhum,
    Camadas,
    Propriedades,
}
