using NordaVex.Structural.Analysis;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>Problema encontrado na verificação da estrutura: gravidade, texto e os nós e barras envolvidos.</summary>
public sealed record ProblemaDaEstrutura(GravidadeDoProblema Gravidade, string Texto, IReadOnlyList<int> Nos, IReadOnlyList<int> Barras);
