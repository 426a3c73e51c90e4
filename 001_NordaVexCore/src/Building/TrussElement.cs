using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Treliça desenhada de um apoio ao outro. A geometria sai dos parâmetros e
/// dos perfis, ou de uma geometria desenhada à mão.
/// </summary>
public sealed class TrussElement : BuildingElement
{
    /// <summary>Apoio inicial do eixo.</summary>
    public Point2 Inicio { get; set; }
    /// <summary>
    /// The second support of the axis. Vao and Direcao are measured from Inicio to Fim, so swapping
    /// the two reverses the direction.
    /// </summary>
    public Point2 Fim { get; set; }

    /// <summary>
    /// Geometria desenhada à mão, que substitui a gerada pelos parâmetros.
    /// Nula para as treliças geradas por <see cref="TrussParameters"/>.
    /// </summary>
    public TrussGeometry? Personalizada { get; set; }

    /// <summary>Comprimento do eixo, em unidades do desenho.</summary>
    public double Vao => Inicio.DistanceTo(Fim);

    /// <summary>Número de águas (atalho para <see cref="Parametros"/>).</summary>
    public int Aguas
    {
        get => Parametros.Aguas;
        // Parametros is replaced with a modified copy instead of being changed in place, so every
        // shortcut property below writes back through the Parametros setter.
        set => Parametros = Parametros with { Aguas = value };
    }

    /// <summary>
    /// This and the following properties are shortcuts to one field of Parametros, each built the
    /// same way as Aguas.
    /// </summary>
    public double InclinacaoPercentual
    {
        get => Parametros.InclinacaoPercentual;
        set => Parametros = Parametros with { InclinacaoPercentual = value };
    }

    public double AlturaNoApoioM
    {
        get => Parametros.AlturaNoApoioM;
        set => Parametros = Parametros with { AlturaNoApoioM = value };
    }

    public double EspacamentoDosNosM
    {
        get => Parametros.EspacamentoDosNosM;
        set => Parametros = Parametros with { EspacamentoDosNosM = value };
    }

    public FormaDaTesoura Forma
    {
        get => Parametros.Forma;
        set => Parametros = Parametros with { Forma = value };
    }

    public PadraoDeDiagonais Padrao
    {
        get => Parametros.Padrao;
        set => Parametros = Parametros with { Padrao = value };
    }

    /// <summary>Direção unitária ao longo do vão, apoio 1 → apoio 2.</summary>
    public Point2 Direcao
    {
        get
        {
            var comprimento = Vao;
            // A zero-length span has no direction, so it falls back to the X axis instead of
            // dividing by zero.
            return comprimento < 1e-9
                ? new Point2(1, 0)
                : new Point2((Fim.X - Inicio.X) / comprimento, (Fim.Y - Inicio.Y) / comprimento);
        }
    }

    /// <summary>Monta a treliça a partir dos parâmetros e dos perfis.</summary>
    public TrussGeometry Geometria(double metrosPorUnidade)
        => TrussBuilder.Geometria(this, metrosPorUnidade);

    /// <summary>
    /// Perfil do grupo pedido ou <c>null</c>.
    /// </summary>
    public PerfilDoGrupo? PerfilDo(string grupo)
        => Perfis.FirstOrDefault(p => string.Equals(p.Grupo, grupo, StringComparison.OrdinalIgnoreCase));

    public override string Resumo(double metrosPorUnidade)
    {
        // A hand-drawn geometry takes priority in the summary, even when Forma or Padrao say
        // otherwise.
        var forma = Personalizada != null ? "desenhada à mão"
            : Forma == FormaDaTesoura.AlmaCheia
                ? "alma cheia"
                : $"{TrussParameters.Nome(Forma).ToLowerInvariant()} {TrussParameters.Nome(Padrao)}";

        // The span is converted to metres with metrosPorUnidade. The slope is printed as stored,
        // with one optional decimal, so 12.5 prints "12.5%" and 30 prints "30%".
        return $"{Tipo.Nome} — vão {Vao * metrosPorUnidade:0.00} m, {forma}, {Aguas} água(s) a {InclinacaoPercentual:0.#}%";
    }

    /// <summary>
    /// Regras com que a geometria é proposta: altura de 0,2 m no apoio e nós
    /// a cada 2 m.
    /// </summary>
    public TrussParameters Parametros { get; set; } = new() { AlturaNoApoioM = 0.2, EspacamentoDosNosM = 2.0 };

    /// <summary>
    /// Perfis por grupo de peças da treliça.
    /// </summary>
    public IReadOnlyList<PerfilDoGrupo> Perfis { get; set; } = System.Array.Empty<PerfilDoGrupo>();
}
