namespace NordaVex.Core.Hidro;

/// <summary>Um ponto do ramal de água fria: o que ele precisa e o que a tubulação entrega.</summary>
public sealed record RamalDeAguaFria(string Ambiente, double VazaoLs, int DnExterno, double VelocidadeMs);
