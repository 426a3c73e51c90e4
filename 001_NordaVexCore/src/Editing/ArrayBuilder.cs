using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Matrizes de cópia do desenho: retangular (colunas × linhas) e polar (em volta de um centro).
/// Retornam CÓPIAS PRONTAS; chamar sempre dentro de Document.Mutate.
/// </summary>
public static class ArrayBuilder
{
    /// <summary>
    /// Cópias em grade: <paramref name="colunas"/> ao longo de X e <paramref name="linhas"/> ao longo
    /// de Y, espaçadas em X/Y, sem a instância de origem (ela conta como a primeira célula).
    /// </summary>
    public static List<Entity> Retangular(IEnumerable<Entity> originais, int colunas, int linhas,
        double espacamentoX, double espacamentoY)
    {
        var resultado = new List<Entity>();
        // A zero or negative count in either direction yields no copies at all.
        if (colunas < 1 || linhas < 1) return resultado;
        var lista = originais.ToList();

        for (var c = 0; c < colunas; c++)
            for (var l = 0; l < linhas; l++)
            {
                // Cell (0,0) is the originals themselves, so colunas × linhas − 1 copies of each
                // entity are created. A 1×1 grid gives nothing.
                if (c == 0 && l == 0) continue; // origem
                var t = Transform2.Translation(c * espacamentoX, l * espacamentoY);
                foreach (var orig in lista)
                {
                    var copia = orig.CloneEntity();
                    copia.ApplyTransform(t);
                    resultado.Add(copia);
                }
            }
        return resultado;
    }

    /// <summary>
    /// Cópias em volta de <paramref name="centro"/>: <paramref name="quantidade"/> instâncias no total
    /// (origem inclusa), espalhadas por <paramref name="anguloTotal"/> radianos. 2π = círculo cheio
    /// (passo 2π/quantidade); menos que isso usa quantidade−1 intervalos (o último item fica no fim do arco).
    /// <paramref name="girarItens"/> = false só desloca cada cópia sem girar o próprio item.
    /// </summary>
    public static List<Entity> Polar(IEnumerable<Entity> originais, Point2 centro, int quantidade,
        double anguloTotal = 2 * Math.PI, bool girarItens = true)
    {
        var resultado = new List<Entity>();
        // Below 2 the arc formula would divide by quantidade − 1 = 0.
        if (quantidade < 2) return resultado; // 1 instância = só a origem = nada a criar
        var lista = originais.ToList();

        // 2π fecha o círculo (quantidade itens com passo 2π/quantidade); ângulo menor prende os itens nas pontas do arco
        var passo = Math.Abs(Math.Abs(anguloTotal) - 2 * Math.PI) < 1e-9
            ? anguloTotal / quantidade
            : anguloTotal / (quantidade - 1);

        // Starting at i = 1 leaves the originals at angle 0 as the first instance.
        for (var i = 1; i < quantidade; i++)
        {
            var angulo = passo * i;
            var t = Transform2.Rotation(centro, angulo);
            foreach (var orig in lista)
            {
                var copia = orig.CloneEntity();
                if (girarItens)
                {
                    copia.ApplyTransform(t);
                }
                else
                {
                    // desloca pelo vetor que o ÂNCORA do item faria com a rotação — gira a órbita, não o que o item desenha
                    var bb = BoundingBox.Vazia;
                    orig.ExpandBounds(ref bb);
                    // An entity with empty bounds is anchored at the center itself, so its rotated
                    // target is the center and it is not moved.
                    var ancora = bb.TemConteudo ? bb.Centro : centro;
                    var alvo = t.Apply(ancora);
                    copia.Translate(alvo.X - ancora.X, alvo.Y - ancora.Y);
                }
                resultado.Add(copia);
            }
        }
        return resultado;
    }
}
