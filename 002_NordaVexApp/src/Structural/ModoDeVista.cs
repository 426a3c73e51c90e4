namespace NordaVex.App.Structural;

/// <summary>O que a vista do modelo treliçado mostra.</summary>
public enum ModoDeVista { Geometria, Aproveitamento, Deformacao, Normal, Momento, Reacoes, Vento }
