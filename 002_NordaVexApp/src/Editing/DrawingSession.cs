using System;
using System.Collections.Generic;
using System.Linq;
using NordaVex.Core.Editing;
using NordaVex.Core.Model;
using NordaVex.Core.Spatial;
using NordaVex.Core.Geometry;

namespace NordaVex.App.Editing
{
    /// <summary>
    /// Live state of one open drawing: runs commands through the undo stack, gates them behind
    /// PodeExecutar, and tracks which entities the scene must repaint.
    /// </summary>
    public class DrawingSession
    {
        public DrawingSession(Document documento)
        {
            Document = documento;
            // The spatial index is built before anything else so hit-testing and snapping see
            // every entity from the first command.
            Index.Rebuild(documento);
            // A camada em que se desenha começa na do arquivo aberto, se ele tem uma
            // visível; não tendo, fica na primeira (e, se o desenho não tiver nenhuma,
            // no "0").
            var camada = documento.Layers
                .FirstOrDefault(l => l.IsVisible
                    && string.Equals(l.Name, documento.CamadaAtualDoArquivo,
                        StringComparison.OrdinalIgnoreCase))
                ?? documento.Layers.FirstOrDefault()
                ?? new Layer { Name = "0" };
            ActiveLayer = camada;
        }

        public Document Document { get; }
        public UndoStack Undo { get; } = new UndoStack();
        public SistemaDeCoordenadas Ucs { get; set; } = SistemaDeCoordenadas.Mundo;
        public SpatialIndex Index { get; } = new SpatialIndex();
        public SnapEngine Snap { get; } = new SnapEngine();
        public List<Entity> Selection { get; } = new List<Entity>();
        public Layer ActiveLayer { get; set; }

        public ColorRgb? CorAtual { get; set; }
        public double? EspessuraAtual { get; set; }
        public string TipoDeLinhaAtual { get; set; }

        /// <summary>Aplica à entidade a cor, a espessura e o tipo de linha atuais que estiverem definidos.</summary>
        public T Estampar<T>(T entidade) where T : Entity
        {
            if (CorAtual is ColorRgb cor) entidade.DefinirCor(cor);
            if (EspessuraAtual is double espessura) entidade.LineWeightMm = espessura;
            if (TipoDeLinhaAtual is string tipo) entidade.LineTypeName = tipo;
            return entidade;
        }

        public double ToleranciaDeClique { get; set; } = 1d;

        public event Action SceneChanged;

        /// <summary>
        /// Decide se um comando pode rodar. Quando recusa, o comando não chega à sessão:
        /// o pedido é descartado e se avisa por <see cref="Recusado"/>. Em branco (o comum), tudo passa.
        /// </summary>
        public Func<DrawingCommand, bool> PodeExecutar { get; set; }

        /// <summary>
        /// Avisa lá fora que um pedido foi recusado.
        /// </summary>
        public event Action<DrawingCommand> Recusado;

        private int _liberacoes;

        /// <summary>
        /// Até a liberação devolvida ser descartada, o pedido roda ainda que <see cref="PodeExecutar"/> o
        /// recuse. Como tem que voltar, o jeito é o IDisposable do C#.
        /// </summary>
        public IDisposable LiberarParaOPrograma()
        {
            // Releases nest: any outstanding one (count above zero) bypasses the gate, so two
            // overlapping releases keep the bypass until both are disposed.
            _liberacoes++;
            return new Liberacao(this);
        }

        sealed class Liberacao : IDisposable
        {
            DrawingSession _sessao;
            bool _feito;
            public Liberacao(DrawingSession sessao) => _sessao = sessao;
            public void Dispose()
            {
                // Disposing twice must not decrement again, or the counter could drop below the
                // number of live releases.
                if (_feito) return;
                _feito = true;
                _sessao._liberacoes--;
            }
        }

        public void Run(DrawingCommand comando)
        {
            // The gate is consulted only with no release outstanding; a refused command never
            // reaches the undo stack, so nothing changes and no SceneChanged fires.
            if (_liberacoes == 0)
            {
                var pode = PodeExecutar;
                if (pode != null && !pode(comando)) { Recusado?.Invoke(comando); return; }
            }
            // The command is applied and recorded before its changes are read, so Mudancas
            // reflects the state it produced.
            Undo.Do(comando, Document);
            AcompanharMudancas(comando.Mudancas(false));
            SceneChanged?.Invoke();
        }

        // Mantém o índice, o mapa dos donos e a marcação da cena na medida do que se mudou.
        // O acompanhamento cobre também o desfazer e o refazer.
        void AcompanharMudancas(IReadOnlyList<MudancaNoDesenho> mudancas)
        {
            // The scene is marked before the index update so a failed index update still leaves
            // the repaint set correct.
            AnotarParaACena(mudancas);
            // A false result or a null change list means the changes can't be applied piecemeal,
            // so the owner map is dropped and rebuilt on next lookup.
            if (!Index.Atualizar(Document, mudancas) || mudancas == null) { InvalidarDonos(); return; }
            AtualizarDonos(mudancas);
        }

        // O indice mapeia o DONO (o bloco) ate as entidades que o traduzem,
        // para o bloco nao as ter que achar no mundo todo. Nasce sob encomenda
        // e morre quando troca a lista de entidades do desenho — desfazer,
        // restaurar, importar. Algo que remova entidade SEM trocar a
        // lista manda invalidar: InvalidarDonos().
        Dictionary<Guid, List<Entity>> _porDono;
        List<Entity> _listaDoIndiceDeDonos;

        public IReadOnlyList<Entity> EntidadesDoDono(Guid dono)
        {
            var fonte = Document.Entities;
            // Rebuilt lazily, and also when Document.Entities is a different list object, since
            // undo, restore or import swap the list wholesale.
            if (_porDono == null || !ReferenceEquals(_listaDoIndiceDeDonos, fonte))
            {
                var porDono = new Dictionary<Guid, List<Entity>>();
                foreach (var e in fonte)
                    if (e.OwnerElement is Guid g)
                    {
                        if (!porDono.TryGetValue(g, out var bloco)) porDono[g] = bloco = new List<Entity>();
                        bloco.Add(e);
                    }
                _porDono = porDono;
                _listaDoIndiceDeDonos = fonte;
            }
            // A copy is returned so callers can't alter the cached list the incremental update
            // edits.
            return _porDono.TryGetValue(dono, out var doDono) ? doDono.ToArray() : System.Array.Empty<Entity>();
        }

        public void InvalidarDonos() => _porDono = null;

        // Quem diz o dono é OwnerElement das entidades; então a cada Run só se
        // revêem as que entraram ou saíram. Na dúvida (lista que mudou) invalida.
        void AtualizarDonos(IReadOnlyList<MudancaNoDesenho> mudancas)
        {
            if (_porDono == null) return;
            // Incremental patching is only valid against the same list the map was built from;
            // otherwise invalidate.
            if (!ReferenceEquals(_listaDoIndiceDeDonos, Document.Entities)) { InvalidarDonos(); return; }
            foreach (var mudanca in mudancas)
            {
                // Removals run before additions so an entity that left and re-entered in the same
                // change ends up present.
                foreach (var e in mudanca.Sairam)
                    if (e.OwnerElement is Guid d && _porDono.TryGetValue(d, out var doDono))
                    {
                        int i = doDono.FindIndex(x => ReferenceEquals(x, e));
                        if (i >= 0) doDono.RemoveAt(i);
                        // Empty owners are removed so the owner count stays comparable with
                        // ConferirDonos.
                        if (doDono.Count == 0) _porDono.Remove(d);
                    }
                foreach (var e in mudanca.Entraram)
                    if (e.OwnerElement is Guid d)
                    {
                        if (!_porDono.TryGetValue(d, out var doDono)) _porDono[d] = doDono = new List<Entity>();
                        // Reference check keeps an entity from being listed twice under one owner.
                        if (!doDono.Any(x => ReferenceEquals(x, e))) doDono.Add(e);
                    }
            }
            // In proof mode the patched map is checked against a full recount and any mismatch
            // throws.
            if (SpatialIndex.ModoDeProva)
            {
                var divergencia = ConferirDonos();
                if (divergencia != null) throw new InvalidOperationException("Modo de prova: o mapa dos donos aos pedaços divergiu do desenho — " + divergencia);
            }
        }

        /// <summary>Confere o mapa dos donos aos pedaços do desenho; devolve o que divergiu, ou null se bateu (ou se o mapa nem nasceu).</summary>
        internal string ConferirDonos()
        {
            if (_porDono == null) return null;
            var fonte = new Dictionary<Guid, HashSet<Entity>>();
            foreach (var e in Document.Entities)
                if (e.OwnerElement is Guid d)
                {
                    if (!fonte.TryGetValue(d, out var doDono)) fonte[d] = doDono = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
                    doDono.Add(e);
                }
            if (fonte.Count != _porDono.Count) return $"{_porDono.Count} donos no mapa, {fonte.Count} no desenho";
            foreach (var (dono, doDesenho) in fonte)
                if (!_porDono.TryGetValue(dono, out var doMapa) || doMapa.Count != doDesenho.Count || !doMapa.All(doDesenho.Contains))
                    return $"as entidades do elemento {dono} não batem";
            return null;
        }

        public UndoTransaction BeginTransaction(string descricao) => Undo.Begin(descricao);

        public void Undoit()
        {
            var c = Undo.Undo(Document);
            if (c == null) return;
            // Selection is pruned before tracking so it never holds entities the restored state no
            // longer has.
            LimparSelecaoOrfa();
            AcompanharMudancas(c.Mudancas(desfazendo: true));
            SceneChanged?.Invoke();
        }

        public void Redoit()
        {
            var c = Undo.Redo(Document);
            if (c == null) return;
            LimparSelecaoOrfa();
            AcompanharMudancas(c.Mudancas(desfazendo: false));
            SceneChanged?.Invoke();
        }

        /// <summary>O desenho mudou por fora de qualquer pedaço seu (a estrutura entre eles, p. ex.) e a cena tem que repassar de uma vez.</summary>
        public void NotifySceneChanged()
        {
            MarcarCenaInteira();
            SceneChanged?.Invoke();
        }

        // ---- desenho no fundo: o que mudou na frente e ainda não foi parar no papel de trás ----
        bool _cenaInteira = true;
        HashSet<Entity> _mudaramParaACena = new HashSet<Entity>(ReferenceEqualityComparer.Instance);

        void AnotarParaACena(IReadOnlyList<MudancaNoDesenho> mudancas)
        {
            // Null changes mean the extent is unknown, so the whole scene is repainted.
            if (mudancas == null) { _cenaInteira = true; return; }
            foreach (var mudanca in mudancas)
                foreach (var e in mudanca.Mudaram) _mudaramParaACena.Add(e);
        }

        /// <summary>O papel de trás inteiro precisa de uma redesenhada.</summary>
        public void MarcarCenaInteira() => _cenaInteira = true;

        /// <summary>
        /// O que mudou desde a chamada anterior para o desenho no fundo: null se a cena inteira
        /// tem que ser redesenhada, senão os pedaços que mudaram (vazio: nada). Zera a marcação.
        /// </summary>
        public IReadOnlyCollection<Entity> ConsumirMudancasDaCena()
        {
            var inteira = _cenaInteira;
            // Returning the old set and allocating a new one hands the caller a set that later
            // edits won't touch.
            var foram = inteira ? null : _mudaramParaACena;
            _cenaInteira = false;
            _mudaramParaACena = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            return foram;
        }

        void LimparSelecaoOrfa()
        {
            // Tira da seleção as entidades que o desenho já não tem depois de desfazer/refazer.
            // Seleção vazia não paga nem o índice de presença.
            if (Selection.Count == 0) return;
            var presentes = new HashSet<Entity>(Document.Entities, ReferenceEqualityComparer.Instance);
            Selection.RemoveAll(e => !presentes.Contains(e));
        }
    }
}
