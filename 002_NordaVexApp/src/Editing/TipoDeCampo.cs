namespace NordaVex.App;

/// <summary>O tipo do valor de um campo (CAMPO/FIELD) que se refaz sozinho.</summary>
public enum TipoDeCampo { Comprimento, Area, Data, Arquivo }
