using System;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Building;

/// <summary>
/// A fundação de um apoio livre — a sapata dimensionada ou as estacas projetadas.
/// Os quantitativos saem daqui.
/// </summary>
public sealed class FundacaoDoApoioLivre
{
    public required string Nome { get; init; }
    public string Base { get; init; } = "";
    public required int Quantidade { get; init; }

    public SapataDimensionada? Sapata { get; init; }
    public FundacaoProjetada? Estacas { get; init; }
    /// <summary>O embutimento do pilar no bloco.</summary>
    public EmbutimentoDoPilar? Embutimento { get; init; }
    /// <summary>O perfil do pilar embutido.</summary>
    public SteelProfile? PerfilEmbutido { get; init; }

    public required ResultadoDaVerificacao Verificacao { get; init; }

    /// <summary>O concreto do bloco, m³.</summary>
    public double VolumeDeConcretoM3 => Sapata?.Volume ?? Estacas?.Bloco.Volume ?? 0;
    /// <summary>O concreto das estacas, m³.</summary>
    public double VolumeDasEstacasM3
        => Estacas is { } f ? f.Estacas * Math.PI * f.Diametro * f.Diametro / 4 * f.Comprimento : 0;
    /// <summary>O comprimento total de estaca, m.</summary>
    public double MetrosDeEstaca => Estacas is { } f ? f.Estacas * f.Comprimento : 0;
    /// <summary>O aço da sapata, kg.</summary>
    public double MassaDeAcoKg => Sapata?.MassaDeAcoKg ?? 0;

    public bool Passa => Verificacao.Passa;
    /// <summary>O resumo do apoio.</summary>
    public string Resumo => Sapata is not null
        ? (Embutimento is not null ? $"pilar embutido {Embutimento.Adotado * 100:0} cm no bloco " : "sapata ") + Sapata.Resumo
        : Estacas is { } f ? $"{f.Estacas} estacas {EstacaPeloSpt.Nome(f.Tipo)} ø{f.Diametro * 100:0} × {f.Comprimento:0} m; " +
              $"bloco {f.Bloco.Comprimento * 100:0} × {f.Bloco.Largura * 100:0} × {f.Bloco.Altura * 100:0} cm" : "";
}
