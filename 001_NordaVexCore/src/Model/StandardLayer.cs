namespace NordaVex.Core.Model;

/// <summary>Um item da referência de camadas padrão — visual (cor + espessura) e pistas de
/// reconhecimento, sem unidade de medição.</summary>
public sealed record StandardLayer(string Nome, ColorRgb Cor, double EspessuraMm, string[] Pistas);
