using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building;

/// <summary>
/// Um andar do edifício: nome, cota do pavimento acabado e pé-direito, em
/// metros.
///
/// Os elementos carregam o nome e o identificador do andar em que foram
/// desenhados.
/// </summary>
public sealed class Level
{
    /// <summary>Identidade que os elementos usam para dizer qual é o seu andar.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Nome { get; set; }
    public double CotaM { get; set; }

    /// <summary>
    /// Altura de piso a piso do andar, em metros.
    /// </summary>
    public double PeDireitoM { get; set; } = 2.8;

    /// <summary>Campos de JSON de versões mais novas, mantidos intactos no regravamento.</summary>
    public IReadOnlyDictionary<string, JsonElement>? CamposDesconhecidos { get; set; }

    public override string ToString() => Nome;
}

/// <summary>
/// Modelo interno da planta, gravado em JSON. O que esta versão não conhece
/// é guardado para o regravamento.
/// </summary>
public sealed class BuildingModel
{
    public List<Level> Pavimentos { get; } = new();

    /// <summary>
    /// Elementos do projeto, de todos os pavimentos.
    /// </summary>
    public List<BuildingElement> Elementos { get; } = new();

    /// <summary>Elementos de uma categoria que esta versão não conhece, guardados inteiros.</summary>
    public List<JsonElement> ElementosDesconhecidos { get; } = new();

    /// <summary>
    /// Vistas que esta versão não conhece, guardadas inteiras no mesmo
    /// espírito de <see cref="ElementosDesconhecidos"/>.
    /// </summary>
    public List<JsonElement> VistasDesconhecidas { get; } = new();

    /// <summary>
    /// Circuitos do projeto.
    /// </summary>
    public List<Circuit> Circuitos { get; } = new();

    public HashSet<string> ConflitosAceitos { get; } = new(StringComparer.Ordinal);

    public List<ulong> HandlesGerados { get; } = new();

    public Dictionary<ulong, Guid> DonoDaGeometria { get; } = new();

    /// <summary>Campos de JSON de versões mais novas, mantidos intactos no regravamento.</summary>
    public IReadOnlyDictionary<string, JsonElement>? CamposDesconhecidos { get; set; }

    /// <summary>Se há campos, elementos ou vistas que esta versão não conhece.</summary>
    public bool TemDadosDesconhecidos
        => CamposDesconhecidos is { Count: > 0 }
           || ElementosDesconhecidos.Count > 0
           || VistasDesconhecidas.Count > 0;

    /// <summary>
    /// Dados de vento e de solo da residência; <see langword="null"/> quando
    /// não informados.
    /// </summary>
    public VentoDaResidencia? Vento { get; set; }
    public SoloDaResidencia? Solo { get; set; }

    /// <summary>Número que o próximo circuito inserido recebe.</summary>
    public int ProximoCircuito
        => Circuitos.Count == 0 ? 1 : Circuitos.Max(c => c.Numero) + 1;

    /// <summary>Definição do circuito de um ponto, ou <see langword="null"/> para o ponto sem circuito.</summary>
    public Circuit? BuscarCircuito(Guid id)
        => id == Guid.Empty ? null : Circuitos.FirstOrDefault(c => c.Id == id);

    /// <summary>Pavimento mostrado agora (o térreo, quando ainda não há outro).</summary>
    public Level PavimentoAtual
    {
        get
        {
            // Reading this property adds a default floor when the list is empty, so a getter can
            // change Pavimentos.
            if (Pavimentos.Count == 0)
                Pavimentos.Add(new Level { Nome = "Térreo" });
            // If the remembered id is unset or belongs to a removed floor, the first floor in the
            // list is returned.
            return Pavimentos.FirstOrDefault(p => p.Id == _pavimentoAtual) ?? Pavimentos[0];
        }
        set => _pavimentoAtual = value.Id;
    }
    private Guid _pavimentoAtual;

    public Level? BuscarPavimento(Guid id)
        => id == Guid.Empty ? null : Pavimentos.FirstOrDefault(p => p.Id == id);

    public Level? BuscarPavimento(string nome)
        => Pavimentos.FirstOrDefault(p => string.Equals(p.Nome, nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pavimento de um elemento: pelo nome, quando ele está na lista; senão
    /// pelo identificador; <c>null</c> se nenhum dos dois está na lista.
    /// </summary>
    public Level? PavimentoDe(BuildingElement elemento)
        => BuscarPavimento(elemento.Pavimento) ?? BuscarPavimento(elemento.PavimentoId);

    /// <summary>
    /// Muda o nome do andar e atualiza nome e identificador de todos os
    /// elementos e vãos dele.
    /// </summary>
    /// <returns><c>false</c> com o nome vazio, com o andar fora da lista ou com o nome já ocupado por outro.</returns>
    public bool RenomearPavimento(Level pavimento, string novoNome)
    {
        novoNome = (novoNome ?? "").Trim();
        // A floor that is not in the list is refused, because its elements could not be
        // reconciled.
        if (novoNome.Length == 0 || !Pavimentos.Contains(pavimento))
            return false;
        // Names are compared case-insensitively, so "térreo" clashes with "Térreo". The floor
        // itself is excluded, which lets a floor change only the case of its own name.
        if (Pavimentos.Any(p => p != pavimento &&
                string.Equals(p.Nome, novoNome, StringComparison.OrdinalIgnoreCase)))
            return false;

        // The old name has to be captured before it is overwritten, so that elements linked only
        // by name can still be matched.
        var antigo = pavimento.Nome;
        pavimento.Nome = novoNome;
        // An element is matched by id or by its old name. Both fields are rewritten together, so
        // name-only elements gain the id. Wall openings are included.
        foreach (var elemento in TodosComVaos())
            if (elemento.PavimentoId == pavimento.Id
                || (elemento.Pavimento.Length > 0
                    && string.Equals(elemento.Pavimento, antigo, StringComparison.OrdinalIgnoreCase)))
            {
                elemento.Pavimento = novoNome;
                elemento.PavimentoId = pavimento.Id;
            }
        return true;
    }

    /// <summary>
    /// Muda o andar de um elemento, gravando nome e identificador juntos.
    /// </summary>
    public void MoverParaPavimento(BuildingElement elemento, Level pavimento)
    {
        elemento.Pavimento = pavimento.Nome;
        elemento.PavimentoId = pavimento.Id;
    }

    /// <summary>
    /// Reconcilia nome e identificador do andar de cada elemento e vão: o que
    /// tem um nome da lista recebe o identificador desse andar; o que só
    /// resolve pelo identificador recebe o nome do andar.
    /// </summary>
    public void ConciliarPavimentos()
    {
        if (Pavimentos.Count == 0)
            return;
        foreach (var elemento in TodosComVaos())
        {
            // The name wins over the id. An empty name skips the name lookup, so such elements are
            // resolved by id only.
            var porNome = elemento.Pavimento.Length == 0 ? null : BuscarPavimento(elemento.Pavimento);
            if (porNome != null)
                elemento.PavimentoId = porNome.Id;
            else if (BuscarPavimento(elemento.PavimentoId) is { } porId)
                elemento.Pavimento = porId.Nome;
        }
    }

    /// <summary>Projeto sem elementos e sem circuitos.</summary>
    public bool Vazio
        => Elementos.Count == 0 && Circuitos.Count == 0;

    /// <summary>Pelo menos dois andares, ou um só com nome, cota ou pé-direito diferentes do padrão.</summary>
    public bool TemPavimentosProprios
        => Pavimentos.Count > 1
           || Pavimentos.Any(p => !string.Equals(p.Nome, "Térreo", StringComparison.OrdinalIgnoreCase)
                                  || Math.Abs(p.CotaM) > 1e-9
                                  || Math.Abs(p.PeDireitoM - 2.8) > 1e-9);

    /// <summary>Elementos de um pavimento, qualquer que seja a vista em exibição.</summary>
    public IEnumerable<BuildingElement> Do(Level pavimento)
        => Elementos.Where(e => string.Equals(e.Pavimento, pavimento.Nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>Inclui no pavimento atual o elemento recém-desenhado.</summary>
    public T Acrescentar<T>(T elemento) where T : BuildingElement
    {
        // An element with no floor goes to the current floor. One that names a listed floor gets
        // that floor's id. A name that is not in the list is left as it is.
        if (elemento.Pavimento.Length == 0)
            MoverParaPavimento(elemento, PavimentoAtual);
        else if (BuscarPavimento(elemento.Pavimento) is { } mencionado)
            elemento.PavimentoId = mencionado.Id;
        // The element's type is registered, replacing any existing entry with the same id
        // (ignoring case). Opening types are registered too.
        Tipos[elemento.Tipo.Id] = elemento.Tipo;
        Elementos.Add(elemento);
        if (elemento is WallElement parede)
            foreach (var vao in parede.Vaos)
                Tipos[vao.Tipo.Id] = vao.Tipo;
        return elemento;
    }

    /// <summary>Remove pelo identificador, procurando também dentro dos vãos das paredes.</summary>
    public bool Remover(System.Guid id)
    {
        // Top-level elements are searched first. A wall opening is removed only when no element
        // has the id.
        var elemento = Elementos.FirstOrDefault(e => e.Id == id);
        if (elemento != null)
        {
            Elementos.Remove(elemento);
            return true;
        }
        foreach (var parede in Elementos.OfType<WallElement>())
        {
            var indice = parede.Vaos.FindIndex(v => v.Id == id);
            if (indice >= 0)
            {
                parede.Vaos.RemoveAt(indice);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Elemento pelo identificador, inclusive os vãos que moram dentro da
    /// parede. <c>null</c> para <see cref="System.Guid.Empty"/> e para
    /// identificador desconhecido.
    ///
    /// <para>Usa o índice quando a entrada ainda aponta para o elemento certo;
    /// senão refaz o índice e procura de novo.</para>
    /// </summary>
    public BuildingElement? Buscar(System.Guid id)
    {
        if (id == System.Guid.Empty)
            return null;
        // The cached slot is trusted only if it still points at an element with this id. List
        // edits shift positions without invalidating the cache.
        if (_indicePorId is not null
            && _indicePorId.TryGetValue(id, out var casa)
            && casa.Indice < Elementos.Count
            && Elementos[casa.Indice] is { } citado
            && (casa.VaoIndice < 0
                ? citado.Id == id
                : citado is WallElement cheia
                  && casa.VaoIndice < cheia.Vaos.Count
                  && cheia.Vaos[casa.VaoIndice].Id == id))
            return casa.VaoIndice < 0 ? citado : ((WallElement)citado).Vaos[casa.VaoIndice];

        // On a cache miss the whole index is rebuilt, so looking up an unknown id costs a full
        // scan every time.
        RefazerIndicePorId();
        // The rebuilt index was taken from the current list, so its positions are valid here.
        if (_indicePorId!.TryGetValue(id, out casa))
        {
            var dono = Elementos[casa.Indice];
            return casa.VaoIndice < 0 ? dono : ((WallElement)dono).Vaos[casa.VaoIndice];
        }
        return null;
    }

    /// <summary>Índice id → (elemento, vão) para <see cref="Buscar"/>.</summary>
    private System.Collections.Generic.Dictionary<
        System.Guid, (int Indice, int VaoIndice)>? _indicePorId;

    /// <summary>
    /// Refaz o índice. Cada identificador fica com a primeira ocorrência,
    /// primeiro entre os elementos e depois entre os vãos das paredes.
    /// </summary>
    private void RefazerIndicePorId()
    {
        // Elements are added before any opening, so when ids are duplicated an element wins over
        // an opening, and an earlier entry wins over a later one.
        var novo = new System.Collections.Generic.Dictionary<System.Guid, (int, int)>(Elementos.Count);
        for (var i = 0; i < Elementos.Count; i++)
            novo.TryAdd(Elementos[i].Id, (i, -1));
        for (var i = 0; i < Elementos.Count; i++)
            if (Elementos[i] is WallElement parede)
                for (var v = 0; v < parede.Vaos.Count; v++)
                    novo.TryAdd(parede.Vaos[v].Id, (i, v));
        _indicePorId = novo;
    }

    /// <summary>Enumera os elementos com os vãos de cada parede.</summary>
    public System.Collections.Generic.IEnumerable<BuildingElement> TodosComVaos()
    {
        foreach (var e in Elementos)
        {
            yield return e;
            if (e is WallElement parede)
                foreach (var vao in parede.Vaos)
                    yield return vao;
        }
    }

    /// <summary>
    /// Devolve o andar pelo nome, criando-o na cota e no pé-direito
    /// informados se ainda não existir. O identificador pedido é usado quando
    /// está livre.
    /// </summary>
    public Level GarantirPavimento(string nome, double cotaM = 0, double peDireitoM = 2.8, System.Guid? id = null)
    {
        var ja = Pavimentos.FirstOrDefault(p => string.Equals(p.Nome, nome, StringComparison.OrdinalIgnoreCase));
        if (ja != null)
            return ja;
        // The requested id is used only if it is non-empty and not already taken by another floor.
        // Otherwise a new one is generated.
        var identificador = id is { } desejado && desejado != System.Guid.Empty && Pavimentos.All(p => p.Id != desejado)
            ? desejado : System.Guid.NewGuid();
        var andar = new Level { Id = identificador, Nome = nome, CotaM = cotaM, PeDireitoM = peDireitoM };
        Pavimentos.Add(andar);
        // The list is kept ordered by elevation, so positions in Pavimentos can shift after every
        // insertion.
        Pavimentos.Sort((a, b) => a.CotaM.CompareTo(b.CotaM));
        return andar;
    }

    /// <summary>Tipos de construção indexados pelo identificador.</summary>
    public Dictionary<string, ElementType> Tipos { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Circuito da residência: os pontos que pertencem a ele carregam o
/// identificador <see cref="Id"/>.
/// </summary>
public sealed record Circuit(
    System.Guid Id,
    int Numero,
    string Nome,
    CircuitKind Especie,
    int DisjuntorA,
    double SecaoMm2,
    int TensaoV = 127)
{
    /// <summary>Etiqueta que segue o ponto (C1, C2...).</summary>
    public string Etiqueta => $"C{Numero}";

    public override string ToString()
        => $"{Etiqueta} — {Nome} ({DisjuntorA} A, {SecaoMm2:0.#} mm², {TensaoV} V)";
}
