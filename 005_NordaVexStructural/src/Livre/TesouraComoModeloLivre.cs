using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>Traduções entre a tesoura paramétrica da galeria e o modelo livre
/// de barras e nós.</summary>
public static class TesouraComoModeloLivre
{
    const double Tol = 1e-6;

    /// <summary>A convenção da rótula plana: Mz libera o giro no plano.</summary>
    public const Liberacao RotulaNoPlano = Liberacao.Mz;

    /// <summary>
    /// Each 2D point (X, Y) becomes a node in the vertical X-Z plane with Y = 0. A node whose index
    /// is listed in Apoios is fully fixed. A true hinge flag becomes the full Liberacao.Rotula
    /// release.
    /// </summary>
    public static ModeloLivre ParaLivre(TrussGeometry g) => new()
    {
        Nos = g.Nos.Select((p, i) => new NoLivre(p.X, 0, p.Y)
        {
            Apoio = g.Apoios.Contains(i) ? Apoio3D.Fixo : Apoio3D.Livre
        }).ToList(),
        Barras = g.Barras.Select(b => new BarraLivre(b.A, b.B)
        {
            Grupo = b.GrupoEfetivo,
            Papel = PapelDe(b.Especie),
            LiberacoesNoInicio = b.RotulaNoInicio ? Liberacao.Rotula : Liberacao.Nenhuma,
            LiberacoesNoFim = b.RotulaNoFim ? Liberacao.Rotula : Liberacao.Nenhuma
        }).ToList()
    };

    /// <summary>Gera a tesoura da galeria e a desloca para que o menor X e o
    /// menor Z dos apoios (ou, sem apoios, de todos os nós) fiquem em zero;
    /// o modelo sai com um caso de peso próprio e normalizado.</summary>
    public static ModeloLivre DaGaleria(TrussParameters p)
    {
        var g = TrussBuilder.Gerar(p);
        if (g.Nos.Count == 0) return new ModeloLivre();
        // Support indices outside the node list are ignored, so they never move the shift origin.
        var apoios = g.Apoios.Where(i => i >= 0 && i < g.Nos.Count)
                             .Select(i => g.Nos[i]).ToList();
        // Example: supports at X = 1.5 and X = 9.5 give dx = -1.5, which puts the leftmost support
        // at X = 0.
        double dx = apoios.Count > 0 ? -apoios.Min(q => q.X) : -g.Nos.Min(q => q.X);
        double dz = apoios.Count > 0 ? -apoios.Min(q => q.Y) : -g.Nos.Min(q => q.Y);
        var m = ParaLivre(g);
        m = m with
        {
            Nos = [.. m.Nos.Select(n => n with { X = n.X + dx, Z = n.Z + dz })],
            Barras = [.. m.Barras.Select(b => b with
          {   // a rótula plana vira o padrão da convenção: Mz libera o giro plano
              LiberacoesNoInicio = b.LiberacoesNoInicio == Liberacao.Rotula ? RotulaNoPlano : b.LiberacoesNoInicio,
              LiberacoesNoFim = b.LiberacoesNoFim == Liberacao.Rotula ? RotulaNoPlano : b.LiberacoesNoFim
          })]
        };
        // Groups are matched ignoring case. The role of the first bar in each group chooses its
        // default group.
        var grupos = m.Barras.GroupBy(ModeloLivre.GrupoEfetivo, StringComparer.OrdinalIgnoreCase)
            .Select(x => GrupoLivre.PadraoDo(x.First().Papel, x.Key)).ToList();
        // O caso de partida é o de peso próprio.
        return (m with { Grupos = grupos, Casos = [new CasoLivre("Peso próprio", TipoDeCarga.PesoProprio)] }).Normalizado().Item1;
    }

    public static PapelLivre PapelDe(EspecieDeBarra e) => e switch
    {
        EspecieDeBarra.BanzoSuperior or EspecieDeBarra.BanzoInferior => PapelLivre.Banzo,
        EspecieDeBarra.Montante => PapelLivre.Montante,
        EspecieDeBarra.Viga => PapelLivre.Viga,
        _ => PapelLivre.Diagonal
    };

    /// <summary>
    /// Only a chord bar in the group "Banzo inferior" (any case) returns as BanzoInferior. Every
    /// other chord bar returns as BanzoSuperior.
    /// </summary>
    public static EspecieDeBarra EspecieDe(BarraLivre b) => b.Papel switch
    {
        PapelLivre.Banzo => string.Equals(b.Grupo, "Banzo inferior", StringComparison.OrdinalIgnoreCase)
            ? EspecieDeBarra.BanzoInferior : EspecieDeBarra.BanzoSuperior,
        PapelLivre.Montante => EspecieDeBarra.Montante,
        PapelLivre.Viga => EspecieDeBarra.Viga,
        _ => EspecieDeBarra.Diagonal
    };

    /// <summary>Volta o modelo livre à tesoura: a espécie vem da barra anterior
    /// que contém a nova ou, sem ela, do papel e do grupo ("Banzo inferior" é
    /// o de base). As terças são os nós nas posições das terças anteriores e
    /// os nós novos sobre barra de envoltória.</summary>
    public static TrussGeometry DeLivre(ModeloLivre m, TrussGeometry anterior)
    {
        var nos = m.Nos.Select(n => new Point2(n.X, n.Z)).ToList();
        var barras = new List<TrussBar>(m.Barras.Count);
        foreach (var b in m.Barras)
        {
            // Bar indices must be valid positions in m.Nos.
            var a = nos[b.A]; var c = nos[b.B];
            var antiga = Contem(anterior, a, c);
            var especie = antiga?.Especie ?? EspecieDe(b);
            // Without a matching earlier bar, only BanzoSuperior and Viga bars become envelope bars.
            bool envelope = antiga?.Envoltoria ?? especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.Viga;
            // O grupo igual ao padrão da espécie volta vazio.
            string grupo = b.Grupo.Length == 0 || string.Equals(b.Grupo, GruposDaTesoura.DaEspecie(especie), StringComparison.OrdinalIgnoreCase)
                ? "" : b.Grupo;
            barras.Add(new TrussBar(b.A, b.B, especie)
            {
                Grupo = grupo,
                RotulaNoInicio = (b.LiberacoesNoInicio & Liberacao.Rotula) != 0,
                RotulaNoFim = (b.LiberacoesNoFim & Liberacao.Rotula) != 0,
                Envoltoria = envelope
            });
        }
        // A node counts as a support when any of its degrees of freedom is locked.
        var apoios = Enumerable.Range(0, m.Nos.Count).Where(i => m.Nos[i].Apoio.AlgumTravado).ToList();
        // Nó na posição de uma terça anterior continua terça; nó novo (longe de
        // todos os anteriores) sobre barra de envoltória vira terça.
        var antigas = anterior.Tercas.Select(i => anterior.Nos[i]).ToList();
        var terças = new List<int>();
        for (int i = 0; i < nos.Count; i++)
        {
            var p = nos[i];
            // The 1e-4 tolerance matches the one used by NoSegmento.
            if (antigas.Any(q => q.DistanceTo(p) < 1e-4)) { terças.Add(i); continue; }
            // An earlier node that was not a purlin stays a non-purlin, even if it lies on an
            // envelope bar.
            if (anterior.Nos.Any(q => q.DistanceTo(p) < 1e-4)) continue;
            if (anterior.Barras.Any(x => x.Envoltoria
                    && x.Especie is EspecieDeBarra.BanzoSuperior or EspecieDeBarra.Viga
                    && NoSegmento(p, anterior.Nos[x.A], anterior.Nos[x.B]))) terças.Add(i);
        }
        // Every other field of the earlier truss is kept unchanged.
        return anterior with { Nos = nos, Barras = barras, Apoios = apoios, Tercas = terças };
    }

    /// <summary>
    /// Returns the first earlier bar whose segment contains both points. Returns null when no bar
    /// does.
    /// </summary>
    static TrussBar? Contem(TrussGeometry g, Point2 a, Point2 c)
    {
        foreach (var b in g.Barras)
            if (NoSegmento(a, g.Nos[b.A], g.Nos[b.B]) && NoSegmento(c, g.Nos[b.A], g.Nos[b.B]))
                return b;
        return null;
    }

    static bool NoSegmento(Point2 p, Point2 a, Point2 b)
    {
        double dx = b.X - a.X, dz = b.Y - a.Y, len2 = dx * dx + dz * dz;
        // A zero-length segment only matches a point that lies on its start.
        if (len2 < 1e-18) return p.DistanceTo(a) < 1e-4;
        // t is the projection of p along a-b as a fraction of its length. The point must fall
        // within the ends, within Tol, and lie less than 1e-4 from the line. Example: a = (0,0), b
        // = (2,0) and p = (1, 0.00005) give t = 0.5 and a distance of 5e-5, so p is on the
        // segment.
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dz) / len2;
        return t >= -Tol && t <= 1 + Tol && p.DistanceTo(new Point2(a.X + t * dx, a.Y + t * dz)) < 1e-4;
    }
}
