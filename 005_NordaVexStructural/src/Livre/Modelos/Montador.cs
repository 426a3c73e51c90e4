using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.Structural.Livre.Modelos;

/// <summary>
/// O que cada modelo pronto vai emitir: os nós, os pedaços de barra (com o
/// corte onde outra barra encosta) e as cargas por caso. Junta tudo no fim.
/// </summary>
internal sealed class Montador
{
    public List<NoLivre> Nos { get; } = [];
    public List<BarraLivre> Barras { get; } = [];
    public List<GrupoLivre> Grupos { get; } = [];
    public List<CasoLivre> Casos { get; } = [new CasoLivre("Peso próprio", TipoDeCarga.PesoProprio)];

    /// <summary>Índice do nó, criando se o lugar ainda não tem um.</summary>
    public int No(Vetor3 p)
    {
        // Two positions closer than 0.1 mm reuse the same node, so repeated calls for one point
        // share a joint. The search is linear in the node count.
        for (int i = 0; i < Nos.Count; i++)
            if ((Nos[i].Posicao - p).Comprimento < 1e-4) return i;
        Nos.Add(NoLivre.Em(p));
        return Nos.Count - 1;
    }

    /// <summary>Põe o apoio no nó que está (ou ficou) nesse lugar.</summary>
    public void Apoio(Vetor3 p, Apoio3D apoio, bool semBase = false)
    {
        int i = No(p);
        // Records are replaced with `with`, so the node keeps its position and only the support
        // changes. A second call overwrites the first.
        Nos[i] = Nos[i] with { Apoio = apoio, SemBase = semBase };
    }

    public void LimiteDoNo(Vetor3 p, double mm)
    {
        int i = No(p);
        // A zero or negative limit clears it (null).
        Nos[i] = Nos[i] with { DeslocamentoLimiteMm = mm > 0 ? mm : null };
    }

    /// <summary>Uma barra entre dois pontos, copiando o molde.</summary>
    public int Barra(Vetor3 a, Vetor3 b, BarraLivre molde)
    {
        Barras.Add(molde with { A = No(a), B = No(b) });
        return Barras.Count - 1;
    }

    /// <summary>
    /// Uma barra reta de <paramref name="de"/> até <paramref name="ate"/>,
    /// cortada por todos os pontos de <paramref name="pelos"/> que estão sobre
    /// ela, para os nós chegarem alinhados em toda a volta.
    /// </summary>
    public void Linha(Vetor3 de, Vetor3 ate, IEnumerable<Vetor3> pelos, BarraLivre molde)
    {
        Vetor3 d = ate - de;
        // If de == ate then l2 is zero and the t values are not finite, so callers must pass
        // distinct ends.
        double l2 = d.Ponto(d);
        // Each point is projected to a parameter t along the segment (0 at de, 1 at ate). Points
        // beyond the ends are discarded, and points off the line are not filtered out.
        var marcos = pelos.Append(de).Append(ate)
            .Select(p => (t: (p - de).Ponto(d) / l2, p))
            .Where(x => x.t >= -1e-9 && x.t <= 1 + 1e-9)
            .OrderBy(x => x.t)
            .Select(x => x.p)
            .ToList();
        // Consecutive points closer than 0.1 mm are skipped, so duplicate cut points don't create
        // zero-length members.
        for (int j = 0; j + 1 < marcos.Count; j++)
            if ((marcos[j + 1] - marcos[j]).Comprimento > 1e-4)
                Barra(marcos[j], marcos[j + 1], molde);
    }

    public void Grupo(string nome, TiposDePerfil tipos, string perfilFixo = null)
        => Grupos.Add(new GrupoLivre(nome) { Tipos = tipos, PerfilFixo = perfilFixo });

    /// <summary>Uma carga num caso pelo nome: cria o caso se ele ainda não existe.</summary>
    public void Carga(string caso, TipoDeCarga tipo, CargaLivre carga)
    {
        int i = Casos.FindIndex(c => c.Nome == caso);
        if (i < 0) { Casos.Add(new CasoLivre(caso, tipo)); i = Casos.Count - 1; }
        // The case list is replaced with a new array so the CasoLivre record stays immutable.
        Casos[i] = Casos[i] with { Cargas = [.. Casos[i].Cargas, carga] };
    }

    public ModeloLivre Modelo() => new() { Nos = Nos, Barras = Barras, Grupos = Grupos, Casos = Casos };

    /// <summary>Posições de pilar/caibro entre <paramref name="a"/> e <paramref name="b"/> num vão máx. <paramref name="passo"/>.</summary>
    public static IReadOnlyList<double> Dividir(double a, double b, double passo)
    {
        // The number of spans is the smallest count whose span is no larger than passo, with at
        // least one span. For example, 6 / 0.6 gives 10 spans, and the −1e-9 keeps the rounding of
        // 10.0000001 from making it 11.
        int n = Math.Max(1, (int)Math.Ceiling((b - a) / Math.Max(passo, 1e-6) - 1e-9));
        return Enumerable.Range(0, n + 1).Select(k => a + (b - a) * k / n).ToList();
    }
}
