using NordaVex.Core.Editing;
using NordaVex.Core.Model;
using NordaVex.Core.Spatial;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Building;

/// <summary>
/// Edição do modelo que
/// <see cref="ProjectHost.EditarModelo(string, Action)"/> registra como
/// <see cref="DrawingCommand"/>: o Ctrl+Z e o Ctrl+Y do NordaVex passam a
/// valer para colunas, paredes e deletes. Dois instantâneos, um de cada
/// lado da alteração, guardam a LISTA de elementos (com as referências
/// dos que não se mexeram, que continuam válidas: os elementos da
/// edificação são imutáveis) e o miolo que não é lista: pavimentos,
/// circuitos, conflitos aceitos, Vento, Solo.
/// Desfazer e refazer devolvem cópias desses instantâneos, nunca os
/// próprios.
/// </summary>
public sealed class ModelEditCommand : DrawingCommand
{
    private readonly BuildingModel _modelo;
    private readonly Instantaneo _antes;
    private readonly Instantaneo _depois;

    // no modo de prova, a fotografia inteira dos dois lados: serve para
    // conferir que guardar só o que mudou reproduz o mesmo modelo, na
    // mesma ordem de elementos
    private readonly System.Collections.Generic.List<string>? _provaAntes;
    private readonly System.Collections.Generic.List<string>? _provaDepois;

    /// <param name="alteracao">a mudança em si; é executada uma vez no
    /// registro do comando</param>
    public ModelEditCommand(BuildingModel modelo, string descricao, Action alteracao)
    {
        _modelo = modelo;
        Description = descricao;
        // The before list is cloned ahead of the change, so these copies stay untouched by
        // whatever the change does to the live elements.
        var lista = modelo.Elementos.Select(e => e.Clonar()).ToList();
        var resto = Instantaneo.DoResto(modelo);
        alteracao();
        // Levels are reconciled before the after snapshot is taken, so that snapshot already holds
        // whatever levels the reconciliation produced.
        modelo.ConciliarPavimentos();
        var restoDepois = Instantaneo.DoResto(modelo);
        // a impressão de cada elemento diz se a alteração o mexeu; para
        // casar o antes com o depois, os identificadores precisam ser
        // únicos dos dois lados
        if (IdentificadoresUnicos(lista) && IdentificadoresUnicos(modelo.Elementos))
        {
            var antes = new Dictionary<Guid, string>(lista.Count);
            foreach (var e in lista)
                antes[e.Id] = Impressao(e);
            // An element counts as untouched only when its id exists on both sides and its type
            // plus store fingerprint are identical; a change of type alone also counts as a
            // change.
            var intocados = new HashSet<Guid>();
            foreach (var e in modelo.Elementos)
                if (antes.TryGetValue(e.Id, out var ia) && ia == Impressao(e))
                    intocados.Add(e.Id); // referência ao original basta: é imutável
            // The before side passes true because the list is already made of clones; the after
            // side passes false, so the live elements are cloned as they are stored.
            resto.GuardarElementos(lista, intocados, true);
            restoDepois.GuardarElementos(modelo.Elementos, intocados, false);
            // The changed set is the union of ids from both sides minus the untouched ones. For
            // example, before A,B and after B,C with B unchanged gives {A, C}.
            ElementosMudados = lista.Select(e => e.Id).Concat(modelo.Elementos.Select(e => e.Id))
                .Where(id => !intocados.Contains(id)).ToHashSet();
        }
        else
        {
            // An empty untouched set makes each side fall back to storing its whole list, unless
            // that side's ids turn out to be unique after all.
            resto.GuardarElementos(lista, new HashSet<Guid>(), true);
            restoDepois.GuardarElementos(modelo.Elementos, new HashSet<Guid>(), false);
            ElementosMudados = null; // sem conta: repinta tudo
        }

        _antes = resto;
        _depois = restoDepois;

        // Full fingerprint lists are kept only in proof mode, where every undo and redo is checked
        // against them and throws on any mismatch.
        if (SpatialIndex.ModoDeProva)
        {
            _provaAntes = lista.Select(Impressao).ToList();
            _provaDepois = modelo.Elementos.Select(Impressao).ToList();
        }
    }

    public override string Description { get; }

    /// <summary>
    /// Identificadores (<see cref="BuildingElement.Id"/>) dos elementos que a
    /// alteração tocou (entraram, saíram ou mudaram): o que
    /// <see cref="ProjectHost.RepintarAposAlteracao"/> repinta no lugar do
    /// modelo todo. <c>null</c> quando os identificadores não eram únicos e
    /// não deu para contar (repinta tudo).
    /// </summary>
    public System.Collections.Generic.IReadOnlySet<Guid>? ElementosMudados { get; }

    /// <summary>
    /// Quantos elementos os dois instantâneos guardaram: só o que de fato
    /// se mexeu.
    /// </summary>
    public int ElementosGuardados => _antes.Guardados + _depois.Guardados;

    public override void Execute(Document doc)
    {
        // Redo restores the after side. Elements that were not stored come back from the current
        // model, which at that moment holds the before state with the same untouched references.
        _depois.Restaurar(_modelo);
        Conferir(_provaDepois, "refazer");
    }

    public override void Undo(Document doc)
    {
        _antes.Restaurar(_modelo);
        Conferir(_provaAntes, "desfazer");
    }

    private static string Impressao(BuildingElement e) =>
        e.GetType().Name + "|" + ModelStore.ImpressaoDoElemento(e);

    private static bool IdentificadoresUnicos(IReadOnlyCollection<BuildingElement> elementos)
    {
        var ids = new HashSet<Guid>();
        foreach (var e in elementos)
            if (e.Id == Guid.Empty || !ids.Add(e.Id))
                return false;
        return true;
    }

    private void Conferir(List<string>? esperado, string quando)
    {
        if (esperado is null)
            return;
        var atual = _modelo.Elementos.Select(Impressao).ToList();
        // The comparison is ordered, so a restore with the right elements in a different order
        // also fails the proof.
        if (!atual.SequenceEqual(esperado))
            throw new InvalidOperationException(
                $"Modo de prova: o {quando} de \"{Description}\" guardando só o que mudou não devolveu o mesmo modelo " +
                $"({atual.Count} elementos; esperados {esperado.Count}).");
    }

    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo) =>
        MudancaNoDesenho.Nada;

    /// <summary>
    /// Um lado da alteração: os elementos guardados, e os pedaços do modelo
    /// que não são lista: pavimentos e o corrente, circuitos, conflitos
    /// aceitos, Vento e Solo.
    /// </summary>
    private sealed class Instantaneo
    {
        private VentoDaResidencia _vento = default!;
        private SoloDaResidencia _solo = default!;
        private Guid _pavimentoAtual;
        private List<Circuit> _circuitos = new();
        private List<string> _conflitosAceitos = new();
        private List<Level> _pavimentos = new();

        private Guid[] _ordem = Array.Empty<Guid>();
        private Dictionary<Guid, BuildingElement> _guardados = new();
        /// <summary>
        /// When this is set, the whole list was kept because ids were not unique, and _ordem and
        /// _guardados are ignored.
        /// </summary>
        private List<BuildingElement>? _todos;

        /// <summary>Elementos guardados, contados; para a conta da edição.</summary>
        public int Guardados => _todos?.Count ?? _guardados.Count;

        public void GuardarElementos(IReadOnlyList<BuildingElement> elementos,
                                     HashSet<Guid> intocados, bool jaSaoCopias)
        {
            // With no untouched ids, a side whose own ids are unique still stores by id: every
            // element is stored, and the order is kept in _ordem.
            if (intocados.Count == 0 && !ModelEditCommand.IdentificadoresUnicos(elementos))
            {
                // identificadores repetidos ou vazios: a lista inteira.
                // jaSaoCopias diz se basta referenciar ou se tem que clonar
                _todos = elementos.Select(e => jaSaoCopias ? e : e.Clonar()).ToList();
                return;
            }
            _ordem = elementos.Select(e => e.Id).ToArray();
            _guardados = new();
            foreach (var e in elementos)
                if (!intocados.Contains(e.Id))
                    _guardados[e.Id] = jaSaoCopias ? e : e.Clonar();
        }

        public static Instantaneo DoResto(BuildingModel modelo) => new()
        {
            _circuitos = modelo.Circuitos.ToList(),
            _conflitosAceitos = modelo.ConflitosAceitos.ToList(),
            _vento = modelo.Vento, _solo = modelo.Solo,
            _pavimentos = modelo.Pavimentos.Select(Copiar).ToList(),
            _pavimentoAtual = modelo.Pavimentos.Count == 0
                ? Guid.Empty : modelo.PavimentoAtual.Id,
        };

        /// <summary>
        /// Levels are copied field by field on both capture and restore, so later edits to a live
        /// level never reach the snapshot. CamposDesconhecidos is shared by reference.
        /// </summary>
        private static Level Copiar(Level p) => new()
        {
            Id = p.Id, Nome = p.Nome, CotaM = p.CotaM, PeDireitoM = p.PeDireitoM,
            CamposDesconhecidos = p.CamposDesconhecidos,
        };

        public void Restaurar(BuildingModel modelo)
        {
            if (_todos is not null)
            {
                modelo.Elementos.Clear();
                modelo.Elementos.AddRange(_todos.Select(e => e.Clonar()));
            }
            else
            {
                // TryAdd keeps the first element for a repeated id instead of throwing.
                var atuais = new Dictionary<Guid, BuildingElement>();
                foreach (var e in modelo.Elementos)
                    atuais.TryAdd(e.Id, e);
                var restaurada = new List<BuildingElement>(_ordem.Length);
                // a lista guardada dita a ordem: os guardados voltam
                // clonados; os não guardados voltam do modelo do momento
                foreach (var id in _ordem)
                {
                    if (_guardados.TryGetValue(id, out var guardado))
                        restaurada.Add(guardado.Clonar());
                    else if (atuais.TryGetValue(id, out var atual))
                        restaurada.Add(atual);
                }

                modelo.Elementos.Clear();
                modelo.Elementos.AddRange(restaurada);
            }
            modelo.Circuitos.Clear();
            modelo.Circuitos.AddRange(_circuitos);
            modelo.ConflitosAceitos.Clear();
            foreach (var c in _conflitosAceitos)
                modelo.ConflitosAceitos.Add(c);
            modelo.Vento = _vento;
            modelo.Solo = _solo;
            modelo.Pavimentos.Clear();
            modelo.Pavimentos.AddRange(_pavimentos.Select(Copiar));
            // If the saved current level is not found, for example Guid.Empty from a model with no
            // levels, the current level is left as it is.
            if (modelo.BuscarPavimento(_pavimentoAtual) is { } p)
                modelo.PavimentoAtual = p;
        }
    }
}
