using System.Collections.Generic;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>Um traço reto de uma entidade do desenho, com a camada de onde veio e as
/// duas pontas.</summary>
public sealed record TracoDeBarra(string Camada, Vetor3 A, Vetor3 B);

/// <summary>O que a importação de um desenho obedece: 1 unidade do desenho são quantos
/// metros, e quanto dois pontos têm de estar um do outro para serem o mesmo.</summary>
public sealed record OpcoesDaImportacao
{
    /// <summary>
    /// Drawing coordinates are multiplied by this value, so 0.01 reads a drawing in centimetres.
    /// </summary>
    public double MetrosPorUnidade { get; init; } = 1.0;   // metros POR unidade do desenho
    /// <summary>
    /// Two points closer than 0.005 m (5 mm) are merged into one; with MetrosPorUnidade 0.001
    /// (drawing in millimetres) that is 5 drawing units.
    /// </summary>
    public double ToleranciaM { get; init; } = 0.005;      // encostado a menos que isto é o mesmo ponto
    public PlanoDoDesenho Plano { get; init; }             // em que plano está o desenho
    /// <summary>
    /// An empty set differs from null here.
    /// </summary>
    public IReadOnlySet<string>? Camadas { get; init; }    // null = todas
    public ApoioDaImportacao Apoio { get; init; } = ApoioDaImportacao.Engaste;
    public bool LevarAOrigem { get; init; } = true;        // ou ficar onde o desenho estava
}

/// <summary>O que a importação fez, para quem abre a importação confiar na planta que
/// vê na tela.</summary>
public sealed record ImportacaoFeita(
    ModeloLivre Modelo,
    int Tracos, int PontasFundidas, int DescartadosCurtos, int EncostadosNaBarra,
    IReadOnlyList<(string Camada, int N, PapelLivre Papel)> PorCamada,
    IReadOnlyList<string> Avisos);
