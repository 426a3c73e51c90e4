using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre
{
/// <summary>Seleção em curso: índices de nós e/ou barras.</summary>
public sealed record Selecao(IReadOnlySet<int> Nos, IReadOnlySet<int> Barras)
{
    /// <summary>
    /// This shared instance is read-only through IReadOnlySet, and Mais and Menos always build new
    /// sets.
    /// </summary>
    public static Selecao Vazia { get; } = new(new HashSet<int>(), new HashSet<int>());
    public bool EhVazia => Nos.Count == 0 && Barras.Count == 0;

    public static Selecao DeBarras(params IEnumerable<int> barras) => new(new HashSet<int>(), barras.ToHashSet());
    public static Selecao DeNos(params IEnumerable<int> nos) => new(nos.ToHashSet(), new HashSet<int>());

    /// <summary>Nós de fato envolvidos (próprios + os das barras selecionadas).</summary>
    public HashSet<int> NosEnvolvidos(ModeloLivre m)
    {
        // Out-of-range indices are dropped silently, so a stale selection still works against a
        // smaller model.
        var s = Nos.Where(i => i >= 0 && i < m.Nos.Count).ToHashSet();
        // Both bar ends are added, so a node shared by several selected bars appears only once.
        foreach (var b in Barras.Where(b => b >= 0 && b < m.Barras.Count)) { s.Add(m.Barras[b].A); s.Add(m.Barras[b].B); }
        return s;
    }

    public Selecao Mais(Selecao outra) => new(Nos.Concat(outra.Nos).ToHashSet(), Barras.Concat(outra.Barras).ToHashSet());
    /// <summary>
    /// Menos removes only the indices listed in the other selection. Nodes reached through selected
    /// bars are not removed by it.
    /// </summary>
    public Selecao Menos(Selecao outra) => new(Nos.Except(outra.Nos).ToHashSet(), Barras.Except(outra.Barras).ToHashSet());
}

/// <summary>Resultado de uma operação de edição: o modelo (novo ou o mesmo, se recusada) e o aviso se recusada.</summary>
public sealed record EdicaoLivre(ModeloLivre Modelo, Selecao Selecao, string? Recusa = null)
{
    public static EdicaoLivre Recusada(ModeloLivre m, Selecao s, string motivo) => new(m, s, motivo);
}

/// <summary>Transformação rígida 3D (afim) — base de cópia/espelho/rotação.</summary>
public readonly record struct Transformacao3(double M00, double M01, double M02,
                                             double M10, double M11, double M12,
                                             double M20, double M21, double M22, Vetor3 T)
{
    public static Transformacao3 Identidade => new(1, 0, 0, 0, 1, 0, 0, 0, 1, Vetor3.Zero);

    public static Transformacao3 Translacao(Vetor3 d) { var t = Identidade; return t with { T = d }; }

    /// <summary>Rotação por <paramref name="anguloRad"/> (regra da mão direita) em torno da reta (<paramref name="ponto"/>, <paramref name="eixo"/>).</summary>
    public static Transformacao3 Rotacao(Vetor3 ponto, Vetor3 eixo, double anguloRad)
    {
        // The axis is normalized because the Rodrigues matrix below is only a rotation for a unit
        // k. A zero-length axis gives whatever Normalizado returns.
        var k = eixo.Normalizado();
        double c = Math.Cos(anguloRad), s = Math.Sin(anguloRad), u = 1 - c;
        var r = new Transformacao3(c + k.X * k.X * u, k.X * k.Y * u - k.Z * s, k.X * k.Z * u + k.Y * s,
                                    k.Y * k.X * u + k.Z * s, c + k.Y * k.Y * u, k.Y * k.Z * u - k.X * s,
                                    k.Z * k.X * u - k.Y * s, k.Z * k.Y * u + k.X * s, c + k.Z * k.Z * u, Vetor3.Zero);
        // Translation chosen so Aplicar(ponto) == ponto: T = p − R·p. Without it the rotation
        // would pivot about the origin instead of the given line.
        return r with { T = ponto - r.Linear(ponto) };   // mantém o ponto fixo
    }

    /// <summary>Espelho pelo plano de normal <paramref name="normal"/> que passa por <paramref name="ponto"/>.</summary>
    public static Transformacao3 Espelho(Vetor3 ponto, Vetor3 normal)
    {
        var n = normal.Normalizado();
        // Householder reflection I − 2·n·nᵀ, which needs a unit normal. Example: n = (0,0,1) gives
        // diag(1,1,−1), so z flips.
        var r = new Transformacao3(1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z,
                                    -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z,
                                    -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z, Vetor3.Zero);
        // As in Rotacao, T keeps the plane point fixed, so every point on the mirror plane maps to
        // itself.
        return r with { T = ponto - r.Linear(ponto) };
    }

    /// <summary>Só a parte linear (sem translação).</summary>
    public Vetor3 Linear(Vetor3 v) => new(M00 * v.X + M01 * v.Y + M02 * v.Z, M10 * v.X + M11 * v.Y + M12 * v.Z, M20 * v.X + M21 * v.Y + M22 * v.Z);

    public Vetor3 Aplicar(Vetor3 p) => Linear(p) + T;

    /// <summary>Inverte a orientação (reflexão: det M &lt; 0) — convenção i→j sai ao contrário.</summary>
    public bool Inverte => M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20) < 0;
}

/// <summary>Filtro para compor uma seleção de barras por critério — grupo, papel, perfil, direção, comprimento, plano.</summary>
public sealed record FiltroDeBarras
{
    public string? Grupo { get; init; }
    public PapelLivre? Papel { get; init; }
    public string? Perfil { get; init; }
    public DirecaoDaBarra Direcao { get; init; }
    public double? ComprimentoMinimoM { get; init; }
    public double? ComprimentoMaximoM { get; init; }
    public Func<Vetor3, bool>? NoPlano { get; init; }
}
}
