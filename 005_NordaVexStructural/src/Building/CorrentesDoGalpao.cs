using NordaVex.Structural.Model;

namespace NordaVex.Structural.Building;

/// <summary>
/// Correntes do fechamento do galpão: linhas longitudinais que ligam as terças entre si.
///
/// Cada corrente vira trechos 3D entre terças vizinhas. As correntes ficam distribuídas por igual entre planos de Y
/// consecutivos dos pórticos.
/// </summary>
public static class CorrentesDoGalpao
{
    /// <summary>Bitola das correntes, em mm. 0 quando o projeto não tem linhas de corrente.</summary>
    public static double DiametroMm(GalpaoEspacial.ModeloEspacial m) =>
        m.Plano.Projeto.LinhasDeCorrenteEfetivas > 0 ? m.Plano.DiametroDaCorrenteMm : 0;

    /// <summary>
    /// Trechos 3D das correntes: uma linha por corrente e por trecho entre planos de Y vizinhos, ligando terças
    /// consecutivas.
    /// </summary>
    public static IReadOnlyList<Trecho> Trechos(GalpaoEspacial.ModeloEspacial m)
    {
        int n = m.Plano.Projeto.LinhasDeCorrenteEfetivas;
        if (n <= 0 || m.Plano.DiametroDaCorrenteMm <= 0 || m.BarrasDosPorticos.Count < 2) return [];

        // One Y plane per frame, read from the start of its first bar.
        var alturas = m.BarrasDosPorticos.Select(l => l[0].Inicio.Y).ToArray();
        // Rounding to 4 decimals merges terça bars of all bays at the same X and Z into one
        // position; ordering by X makes list neighbours adjacent terças.
        var pecas = m.Modelo.Barras
            .Where(b => b.Grupo == "Terças")
            .Select(b => (X: Math.Round(b.Inicio.X, 4), Z: Math.Round(b.Inicio.Z, 4)))
            .Distinct()
            .OrderBy(t => t.X)
            .ToList();
        if (pecas.Count < 2) return [];

        // Distância máxima, em m, entre terças vizinhas ligadas por um trecho de corrente.
        double distanciaMaxima = Math.Max(3, 2.5 * m.Plano.Projeto.Tesoura.EspacamentoDosNosM);

        var lista = new List<Trecho>();
        for (int a = 0; a + 1 < alturas.Length; a++)
            for (int k = 1; k <= n; k++)
            {
                // Corrente k divides the span between two frame planes into n + 1 equal parts, so
                // the frames themselves get none; with Y = 0 and 6 and n = 2, y = 2 and 4.
                double y = alturas[a] + (alturas[a + 1] - alturas[a]) * k / (n + 1);
                for (int i = 0; i + 1 < pecas.Count; i++)
                {
                    var A = pecas[i]; var B = pecas[i + 1];
                    // Neighbouring terças farther apart than the limit in the XZ plane get no
                    // trecho; with a 1.5 m node spacing the limit is max(3, 3.75) = 3.75 m.
                    if (Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Z - A.Z) * (B.Z - A.Z)) > distanciaMaxima) continue;
                    lista.Add(new Trecho(new Vetor3(A.X, y, A.Z), new Vetor3(B.X, y, B.Z)));
                }
            }
        return lista;
    }

    /// <summary>Um trecho de corrente, em 3D: de uma terça à seguinte, ambas à mesma altura.</summary>
    public readonly record struct Trecho(Vetor3 A, Vetor3 B);
}
