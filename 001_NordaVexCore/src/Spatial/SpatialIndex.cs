using System.Runtime.CompilerServices;
using NordaVex.Core.Editing;
using NordaVex.Core.Geometry;
using NordaVex.Core.Model;

namespace NordaVex.Core.Spatial;

/// <summary>
/// Índice espacial que nasce do desenho.
///
/// Este índice parte a área do desenho em quadradinhos e guarda em cada um
/// os objetos que tocam naquele quadradinho. Para saber quem está sob um
/// ponto ou dentro de uma caixa, ele olha só os quadradinhos ali.
///
/// Como se usa
/// ===========
///
/// O índice nasce da <b>lista</b> de objetos do desenho (<see cref="Rebuild"/>).
/// Quem tem o delta do troco nas mãos pode atualizar o índice pelas mudanças
/// só daqueles objetos com <see cref="Atualizar"/>.
/// </summary>
public class SpatialIndex
{
    // Um objeto que cobre mais células que isso não entra em quadradinho
    // nenhum: guardá-lo em milhares de células desperdiçaria tempo e memória.
    // Ele vai para a lista <c>_grandes</c>, que toda busca percorre linear.
    private const int MaximoDeCelulas = 4096;

    private readonly Dictionary<(int I, int PE), List<Entity>> _cells = new();
    private readonly List<(Entity E, BoundingBox Box)> _grandes = [];
    private double _cellSize = 1;
    private int _contagemDaReconstrucao;
    private List<Entity>? _lista;
    private BoundingBox _bounds = BoundingBox.Vazia;

    // A caixa com que cada objeto entrou no índice; é por ela que ele sai.
    private readonly Dictionary<Entity, BoundingBox> _caixas = new(ReferenceEqualityComparer.Instance);
    public SpatialIndex() { }

    /// <summary>
    /// Modo de prova da correção do índice: cada troco <see cref="Atualizar"/> confere
    /// o índice contra o desenho e joga <see cref="InvalidOperationException"/> na
    /// primeira coisa que não bate. Liga com a variável de ambiente
    /// <c>NORDAVEX_PROVA_INCREMENTAL=1</c>.
    /// </summary>
    public static bool ModoDeProva { get; set; } =
      Environment.GetEnvironmentVariable("NORDAVEX_PROVA_INCREMENTAL") == "1";


    public int Count => _caixas.Count;


    /// <summary>Quantas vezes o índice foi reconstruído inteiro (em vez de atualizado aos pedaços).</summary>
    public int Reconstrucoes { get; private set; }


    public void Rebuild(Document doc)
    {
        _cells.Clear();
        _grandes.Clear();
        _caixas.Clear();
        _lista = doc.Entities;
        _contagemDaReconstrucao = doc.Entities.Count;
        Reconstrucoes++;

        _bounds = doc.CalculateBounds();
        // The cell size is also reset here, because EhGrande and CelulasDe keep using it after an
        // empty rebuild.
        if (!_bounds.TemConteudo || doc.Entities.Count == 0)
        {
            // Desenho vazio ou sem geometria: deixamos um índice "nulo" que não acha nada.
            _cellSize = 1;
            return;
        }

        var diagonal = Math.Sqrt(_bounds.Largura * _bounds.Largura + _bounds.Altura * _bounds.Altura);
        // With a zero diagonal the size formula would divide down to nothing, so cells keep size
        // 1.
        if (diagonal < 1e-9)
        {
            // Desenho degenerado (tudo no mesmo ponto): uma célula de tamanho 1 já resolve.
            _cellSize = 1;

            foreach (var e in doc.Entities)
            {
                Insert(e);
            }


            return;
        }

        // O tamanho de célula visa a área do desenho (largura × altura) dividida pelo número de entidades:
        // cada célula sairia com umas quatro entidades na média. Num desenho que vai para um lado só a
        // área seria quase zero; aí ela é segurada num valor mínimo proporcional a diagonal × diagonal,
        // para o tamanho de célula não encolher até zero.
        var area = Math.Max(_bounds.Largura * _bounds.Altura, diagonal * diagonal * 1e-6);
        // Example: a 100 × 50 drawing with 200 objects gives area 5000 over 50 groups of four, so
        // cells are √100 = 10 wide. With fewer than four objects the divisor stays at 1.
        _cellSize = Math.Max(Math.Sqrt(area / Math.Max(doc.Entities.Count / 4.0, 1.0)), 1e-6);

        foreach (var e in doc.Entities)
        {
            Insert(e);
        }
    }

    public void Insert(Entity entidade)
    {
        // Re-inserting an object already indexed first takes it out by its old box, so a moved
        // object never stays in the cells it has left.
        if (_caixas.ContainsKey(entidade)) // Se já estava no índice, sai primeiro com a caixa antiga.
        {
            Remove(entidade);
        }


        var box = BoundingBox.Vazia;
        entidade.ExpandBounds(ref box);
        if (!box.TemConteudo)
        {
            return; // Entidade sem geometria contável.
        }

        if (EhGrande(box))
        {
            _grandes.Add((entidade, box));
        }
        else
        {
            foreach (var cell in CelulasDe(box))
            {
                if (!_cells.TryGetValue(cell, out var list))
                {
                    _cells[cell] = list = [];
                }

                list.Add(entidade);
            }
        }

        // The box is recorded last and only for objects with geometry; an object with an empty box
        // is left out of _caixas and so is neither counted nor removed later.
        _caixas[entidade] = box;
    }

    public void Remove(Entity entidade)
    {
        // An object never indexed, or already removed, is ignored, so removing twice does nothing.
        if (!_caixas.Remove(entidade, out var box))
        {
            return;
        }

        if (EhGrande(box))
        {
            // Removes every pair for this object, so a big box is cleared even if the list held it
            // more than once.
            _grandes.RemoveAll(par => ReferenceEquals(par.E, entidade));
            return;
        }

        foreach (var cell in CelulasDe(box))
        {
            if (_cells.TryGetValue(cell, out var list))
            {
                int i = list.FindIndex(e => ReferenceEquals(e, entidade));
                if (i >= 0)
                {
                    // Swap-with-last removal: the list's order is not kept, which is fine because
                    // cells are unordered sets.
                    list[i] = list[^1];
                    list.RemoveAt(list.Count - 1);
                    if (list.Count == 0)
                    {
                        _cells.Remove(cell);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Atualiza o índice levando em conta só o que um troco mudou no desenho.
    /// Os objetos que o troco tirou vão para fora do índice (pela caixa antiga),
    /// os que ele pôs e os que foram mudados entram com a caixa nova.
    ///
    /// Devolve <c>false</c> quando não dá para atualizar aos pedaços — não há
    /// mudanças, a lista de objetos não é mais a mesma do índice ou a contagem
    /// desviou demais da última reconstrução — e aí o índice é reconstruído do
    /// zero com a lista atual.
    /// </summary>
    public bool Atualizar(Document doc, IReadOnlyList<MudancaNoDesenho>? mudancas)
    {
        // Any fallback here reindexes from the whole list, so the changes are not applied one by
        // one.
        if (mudancas == null
          || !ReferenceEquals(_lista, doc.Entities)
          || DesviouDemais(doc.Entities.Count))
        {
            Rebuild(doc);
            return false;
        }

        foreach (var m in mudancas)
        {
            // Removals run before changes and additions within each change set, so an object
            // removed and re-added in the same set ends up indexed with its new box.
            foreach (var e in m.Sairam)
            {
                Remove(e);
            }

            foreach (var e in m.Mudaram)
            {
                Insert(e);
            }

            foreach (var e in m.Entraram)
            {
                Insert(e);
            }
        }

        if (ModoDeProva)
        {
            var erro = Conferir(doc);
            if (erro != null)
            {
                throw new InvalidOperationException(
                  "Modo de prova: o índice aos pedaços divergiu do desenho — " + erro);
            }
        }

        return true;
    }

    private bool DesviouDemais(int contagem)
    {
        var referencia = _contagemDaReconstrucao;
        // The tolerance is a quarter of the count at the last rebuild, but never below 64: from
        // 100 objects, up to 64 may come or go; from 1000, up to 250.
        return Math.Abs(contagem - referencia) > Math.Max(referencia * 0.25, 64);
    }

    /// <summary>
    /// Confere o índice contra o desenho e devolve a primeira divergência (ou
    /// <c>null</c> se bate tudo): cada objeto tem caixa, a caixa é a que o objeto
    /// dá <b>agora</b>, as células não guardam referência a mais nem a menos, e a
    /// lista de grandes está em dia. É a conferência do modo de prova
    /// (<see cref="ModoDeProva"/>).
    /// </summary>
    public string? Conferir(Document doc)
    {
        var vistos = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        long referencias = 0;
        foreach (var e in doc.Entities)
        {
            var box = BoundingBox.Vazia;
            e.ExpandBounds(ref box);
            // The set also guards against the same object appearing twice in the document list, so
            // its cells are counted once.
            if (box.TemConteudo && vistos.Add(e))
            {
                if (!_caixas.TryGetValue(e, out var dentro))
                {
                    return Descrever(e) + " está no desenho e não está no índice";
                }

                if (!DaMesmoSitio(dentro, box))
                {
                    return Descrever(e) + " mudou de lugar e o índice guarda a caixa velha";
                }

                if (!EhGrande(box))
                {
                    // Each small object is expected to have exactly one reference per cell its
                    // current box covers; this total must equal what the cells hold.
                    referencias += CelulasDe(box).LongCount();
                }
            }
        }

        foreach (var e in _caixas.Keys)
        {
            if (!vistos.Contains(e))
            {
                return Descrever(e) + " está no índice e saiu do desenho";
            }
        }

        var nasCelulas = _cells.Values.Sum(l => (long)l.Count);
        if (nasCelulas != referencias)
        {
            return $"as células guardam {nasCelulas} referências e deviam guardar {referencias}";
        }

        // The count of big objects comes from the stored boxes, so it checks _grandes against
        // _caixas, not against the drawing.
        var grandesDevem = _caixas.Count(EhGrandeOPar);
        return _grandes.Count != grandesDevem ? "a lista dos objetos grandes não bate" : null;
    }

    private bool EhGrandeOPar(KeyValuePair<Entity, BoundingBox> par) => EhGrande(par.Value);

    /// <summary>
    /// The handle is shown in hex only when it is non-zero.
    /// </summary>
    internal static string Descrever(Entity e) => e.GetType().Name + (e.SourceHandle != 0 ? $" {e.SourceHandle:X}" : "");
    internal static bool DaMesmoSitio(BoundingBox a, BoundingBox b)
        => a.MinX == b.MinX && a.MinY == b.MinY && a.MaxX == b.MaxX && a.MaxY == b.MaxY;

    public IEnumerable<Entity> Query(BoundingBox area)
    {
        if (!area.TemConteudo || (_cells.Count == 0 && _grandes.Count == 0))
        {
            yield break;
        }

        // One object sits in several cells, so this set keeps it from being returned more than
        // once.
        var jaVistas = new HashSet<Entity>();

        // A very large area is scanned over all cells with an exact box test; the cell-by-cell
        // branch below instead returns every object in the cells it visits, whose boxes may lie
        // outside the area.
        if (CelulasDemais(area))
        {
            foreach (var par in _cells)
            {
                foreach (var e in par.Value)
                {
                    if (jaVistas.Add(e) && Toca(e, area))
                    {
                        yield return e;
                    }
                }
            }
        }
        else
        {
            foreach (var cell in CelulasDe(area))
            {
                if (!_cells.TryGetValue(cell, out var entidades))
                {
                    continue;
                }

                foreach (var e in entidades)
                {
                    if (jaVistas.Add(e))
                    {
                        yield return e;
                    }
                }
            }
        }

        foreach (var par in _grandes)
        {
            var e = par.E;
            // Big objects are tested against the box they were indexed with.
            if (Cruzam(par.Box, area) && jaVistas.Add(e))
            {
                yield return e;
            }
        }
    }

    private static bool Toca(Entity e, BoundingBox area)
    {
        var box = BoundingBox.Vazia;
        e.ExpandBounds(ref box);
        return box.TemConteudo && Cruzam(box, area);
    }

    private static bool Cruzam(BoundingBox a, BoundingBox b) =>
      a.MinX <= b.MaxX && a.MaxX >= b.MinX && a.MinY <= b.MaxY && a.MaxY >= b.MinY;

    private bool EhGrande(BoundingBox caixa)
    {
        // Counts are worked out in long so that nx × ny cannot overflow for a very large box.
        long nx = (long)Math.Floor(caixa.MaxX / _cellSize) - (long)Math.Floor(caixa.MinX / _cellSize) + 1;
        long ny = (long)Math.Floor(caixa.MaxY / _cellSize) - (long)Math.Floor(caixa.MinY / _cellSize) + 1;
        return nx * ny > MaximoDeCelulas;
    }

    /// <summary>
    /// A área cobre células em número maior que <see cref="MaximoDeCelulas"/>: vale
    /// percorrer tudo o que o índice guarda uma vez e filtrar pelo cruzamento
    /// com a área, em vez de percorrer célula a célula uma área tão grande.
    /// </summary>
    private bool CelulasDemais(BoundingBox caixa)
    {
        long nx = (long)Math.Floor(caixa.MaxX / _cellSize) - (long)Math.Floor(caixa.MinX / _cellSize) + 1;
        long ny = (long)Math.Floor(caixa.MaxY / _cellSize) - (long)Math.Floor(caixa.MinY / _cellSize) + 1;
        return nx * ny > MaximoDeCelulas;
    }

    /// <summary>Entidades que tocam a área em volta de um ponto (para captura de mira).</summary>
    public IEnumerable<Entity> QueryNear(Point2 ponto, double raio)
    {
        var area = BoundingBox.Vazia;
        // The square has a side of 2 × raio, so some objects it returns may lie farther away than
        // raio at the corners.
        area.Incluir(new Point2(ponto.X - raio, ponto.Y - raio));
        area.Incluir(new Point2(ponto.X + raio, ponto.Y + raio));
        return Query(area);
    }

    private IEnumerable<(int I, int PE)> CelulasDe(BoundingBox caixa)
    {
        // These casts to int assume the box, divided by the cell size, fits the int range; callers
        // check EhGrande or CelulasDemais first so that no huge box is walked cell by cell.
        int minI = (int)Math.Floor(caixa.MinX / _cellSize);
        int maxI = (int)Math.Floor(caixa.MaxX / _cellSize);
        int minJ = (int)Math.Floor(caixa.MinY / _cellSize);
        int maxJ = (int)Math.Floor(caixa.MaxY / _cellSize);
        for (int i = minI; i <= maxI; i++)
            for (int j = minJ; j <= maxJ; j++)
            {
                yield return (i, j);
            }
    }
}
