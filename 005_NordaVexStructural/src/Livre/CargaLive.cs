using System.Collections.Generic;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>Carga distribuída trapezoidal numa barra: WInicio no início e WFim no fim.</summary>
public sealed record CargaNaBarra(int Barra, Vetor3 WInicio, Vetor3 WFim,
    ReferenciaDaCarga3D Referencia = ReferenciaDaCarga3D.GlobalNoComprimento) : CargaLivre;

/// <summary>Carga concentrada em fração da barra (0..1).</summary>
public sealed record CargaPontual(int Barra, double Fracao, Vetor3 P,
    ReferenciaDaCarga3D Referencia = ReferenciaDaCarga3D.GlobalNoComprimento) : CargaLivre;

/// <summary>Carga em pano definido pelos nós. ValorKnM2 em kN/m².</summary>
public sealed record PanoDeCarga(IReadOnlyList<int> Nos, double ValorKnM2) : CargaLivre
{
    /// <summary>
    /// Defaults to the first value of DirecaoDoPano when not set.
    /// </summary>
    public DirecaoDoPano Direcao { get; init; }
    /// <summary>direção da carga</summary>
    public Vetor3 Vetor { get; init; } = new(0, 0, -1);
    /// <summary>
    /// False by default; only the init setter changes it.
    /// </summary>
    public bool PorProjecao { get; init; }
    /// <summary>pano que distribui a carga numa direção só</summary>
    public bool Unidirecional { get; init; }
    /// <summary>direção do vão do pano unidirecional</summary>
    public Vetor3 DirecaoDoVao { get; init; } = Vetor3.EixoX;
}

/// <summary>Um caso de carga livre.</summary>
public sealed record CasoLivre(string Nome, TipoDeCarga Tipo)
{
    /// <summary>Coeficientes ψ da combinação de serviço (NBR 8681).</summary>
    public FatoresPsi? Coeficientes { get; init; }

    /// <summary>Grupo excludente: os casos do mesmo grupo não atuam juntos. Vazio = combina
    /// sem restrição.</summary>
    public string GrupoExcludente { get; init; } = "";

    /// <summary>
    /// Defaults to an empty list, so a case built without loads has no entries rather than null.
    /// </summary>
    public IReadOnlyList<CargaLivre> Cargas { get; init; } = [];

    /// <summary>True = caso de peso próprio da estrutura</summary>
    public bool IncluiPesoProprio => Tipo == TipoDeCarga.PesoProprio;
}
