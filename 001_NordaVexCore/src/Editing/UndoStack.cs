using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>
/// Pilha de desfazer/refazer. <see cref="Do"/> executa um comando e o empilha;
/// <see cref="Undo"/> volta ao estado anterior e o move para a pilha de refazer;
/// <see cref="Redo"/> reaplica. Qualquer comando novo empilhado zera a pilha de
/// refazer — é o que garante que "refazer" nunca reaplica uma edição que o
/// usuário já tinha renegado implicitamente.
///
/// Transações agrupam vários comandos num único passo desfazível: a partir de
/// <see cref="Begin"/>, cada <see cref="Do"/> executa mas só vai parar na pilha
/// quando a transação se fecha, num comando único (<see cref="CompositeCommand"/>
/// quando há mais de um).
/// </summary>
public class UndoStack
{
    private List<DrawingCommand>? _emAndamento;
    private Layout? _espacoDaTransacao;

    public event Action<DrawingCommand>? Changed;

    public bool CanUndo => _feitos.Count > 0;
    public bool CanRedo => _desfeitos.Count > 0;

    /// <summary>
    /// Descrição do próximo passo de desfazer — o comando do topo da pilha de
    /// desfazer —, ou null se não há nada para desfazer.
    /// </summary>
    public string? NextUndoDescription => CanUndo ? _feitos[^1].Comando.Description : null;

    /// <summary>
    /// Descrição do próximo passo de refazer — o comando do topo da pilha de
    /// refazer —, ou null se não há nada para refazer.
    /// </summary>
    public string? NextRedoDescription => CanRedo ? _desfeitos[^1].Comando.Description : null;

    /// <summary>
    /// True enquanto uma <see cref="UndoTransaction"/> está aberta — os
    /// <see cref="Do"/> seguintes se acumulam até o
    /// <see cref="UndoTransaction.Dispose"/> (ou <see cref="UndoTransaction.Abort"/>).
    /// Transações não aninham: abrir outra com uma já aberta devolve um
    /// invólucro inerte, e só a de fora fecha de verdade.
    /// </summary>
    public bool HasOpenTransaction => _emAndamento != null;

    /// <summary>
    /// True enquanto o documento tem alterações não gravadas em disco — todo
    /// comando que entra na pilha ou Undo/Redo seta, e <see cref="MarkSaved"/>
    /// (depois do save bem-sucedido) e <see cref="Clear"/> (depois do reset para
    /// um documento novo/recém-aberto) limpam.
    /// </summary>
    public bool HasUnsavedChanges { get; private set; }

    /// <summary>
    /// Abre uma transação: <see cref="Do"/> daqui em diante executa os comandos
    /// na hora e os acumula num único passo de desfazer. Quem chamar deve
    /// descartar o resultado num bloco <c>using</c> — o <c>Dispose</c> fecha a
    /// transação e empilha. Se já houver uma aberta (não aninha de verdade),
    /// devolve um invólucro inerte que não faz nada ao fechar — o dono da
    /// transação de fora é quem commita/aborta de verdade.
    /// </summary>
    public UndoTransaction Begin(string descricao)
    {
        // The nested wrapper has no effect on Dispose, and its Do calls join the outer
        // transaction.
        if (_emAndamento != null) return new UndoTransaction(this, aninhada: true);

        _emAndamento = [];
        _descricaoDaTransacao = descricao;
        return new UndoTransaction(this);
    }

    /// <summary>
    /// Executa e empilha para o próximo <see cref="Undo"/>. Fora de uma
    /// transação, invalida o "refazer" anterior na hora; dentro dela, isso só
    /// acontece quando a transação é commitada.
    /// </summary>
    public void Do(DrawingCommand comando, Document doc)
    {
        comando.Execute(doc);
        // O espaço ativo é lido depois do Execute; numa transação vale o do
        // último comando executado.
        if (_emAndamento != null)
        {
            _emAndamento.Add(comando);
            // The undo entry records the layout that was active after the last command in the
            // transaction.
            _espacoDaTransacao = doc.ActiveLayout;
        }
        else
        {
            _feitos.Add(new Entrada(comando, doc.ActiveLayout));
            // Any new edit discards the redo history.
            _desfeitos.Clear();
        }
        HasUnsavedChanges = true;
        Changed?.Invoke(comando);
    }

    /// <summary>
    /// Fecha a transação aberta empilhando o que <see cref="Do"/> acumulou — o
    /// próprio comando, se foi um só, ou um <see cref="CompositeCommand"/> com
    /// todos, na ordem em que rodaram. Transação sem nenhum <c>Do</c> dentro
    /// some sem deixar rastro, e não mexe na pilha de refazer — não foi uma
    /// edição de verdade.
    /// </summary>
    internal void Commit()
    {
        if (_emAndamento == null) return;

        var comandos = _emAndamento;
        var espaco = _espacoDaTransacao;
        _emAndamento = null;
        _espacoDaTransacao = null;
        // An empty transaction leaves both stacks untouched.
        if (comandos.Count == 0) return;

        DrawingCommand comando = comandos.Count == 1
            ? comandos[0]
            : new CompositeCommand(comandos, _descricaoDaTransacao);
        _feitos.Add(new Entrada(comando, espaco));
        _desfeitos.Clear();
    }

    /// <summary>
    /// Desfaz tudo que <see cref="Do"/> executou na transação aberta (na ordem
    /// inversa) e a fecha junto, sem empilhar — a etapa inteira não apareceu
    /// nunca na história do Undo.
    /// </summary>
    internal void Abort(Document doc)
    {
        if (_emAndamento == null) return;

        var comandos = _emAndamento;
        _emAndamento = null;
        _espacoDaTransacao = null;
        // Undo runs in reverse order so each command sees the state it produced.
        for (int i = comandos.Count - 1; i >= 0; i--)
            comandos[i].Undo(doc);
    }

    /// <summary>
    /// Desfaz o comando do topo da pilha e move-o para a de refazer. Devolve o
    /// comando desfeito, ou <c>null</c> se a pilha estava vazia (ou uma
    /// transação está aberta — nunca desfaz no meio de uma).
    /// </summary>
    public DrawingCommand? Undo(Document doc)
    {
        // Undo and redo are refused while a transaction is open, since its commands are not yet on
        // the stack.
        if (HasOpenTransaction || !CanUndo) return null;
        var (comando, espaco) = _feitos[^1];
        _feitos.RemoveAt(_feitos.Count - 1);
        // The layout is restored before the command is undone, so the undo acts in the space where
        // the edit was made.
        doc.ActiveLayout = espaco;
        comando.Undo(doc);
        _desfeitos.Add(new Entrada(comando, espaco));
        // Undoing back to the saved state still counts as unsaved, because only MarkSaved clears
        // the flag.
        HasUnsavedChanges = true;
        Changed?.Invoke(comando);
        return comando;
    }

    /// <summary>
    /// Reaplica o comando do topo da pilha de refazer e o devolve à de desfazer.
    /// </summary>
    public DrawingCommand? Redo(Document doc)
    {
        if (HasOpenTransaction || !CanRedo) return null;
        var (comando, espaco) = _desfeitos[^1];
        _desfeitos.RemoveAt(_desfeitos.Count - 1);
        // The layout is restored before re-executing, mirroring Undo.
        doc.ActiveLayout = espaco;
        comando.Execute(doc);
        _feitos.Add(new Entrada(comando, espaco));
        HasUnsavedChanges = true;
        Changed?.Invoke(comando);
        return comando;
    }

    /// <summary>Marca o documento atual como gravado em disco (limpa <see cref="HasUnsavedChanges"/>).</summary>
    public void MarkSaved() => HasUnsavedChanges = false;

    /// <summary>
    /// Marca o documento como com alterações não gravadas sem passar pela pilha
    /// do Undo/Redo — para edições que não são um <see cref="DrawingCommand"/>.
    /// Não dispara <see cref="Changed"/> nem mexe na pilha do Undo.
    /// </summary>
    public void MarcarSujo()
    {
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Esvazia as duas pilhas e zera a sujeira — para quando o documento atual é
    /// substituído por um novo/recém-aberto, cujo Undo não tem nada a ver com o
    /// de antes. Uma transação aberta é descartada sem ser executada.
    /// </summary>
    public void Clear()
    {
        _feitos.Clear();
        _desfeitos.Clear();
        _emAndamento = null;
        _espacoDaTransacao = null;
        HasUnsavedChanges = false;
    }

    // Cada entrada guarda o espaço ativo quando o passo foi empilhado;
    // desfazer e refazer reconduzem o documento até aquele espaço.
    private readonly List<Entrada> _feitos = [];
    private readonly List<Entrada> _desfeitos = [];
    private string _descricaoDaTransacao = string.Empty;

    private readonly record struct Entrada(DrawingCommand Comando, Layout? Espaco);
}

/// <summary>
/// Fecha, no <c>Dispose</c>, a transação aberta por
/// <see cref="UndoStack.Begin"/>: empilha o que <see cref="UndoStack.Do"/>
/// acumulou como um comando único só (veja <see cref="UndoStack.Commit"/>).
/// </summary>
public sealed class UndoTransaction : IDisposable
{
    private readonly UndoStack _pilha;
    private readonly bool _aninhada;
    private bool _encerrada;

    internal UndoTransaction(UndoStack pilha, bool aninhada = false)
    {
        _pilha = pilha;
        _aninhada = aninhada;
    }

    /// <summary>
    /// Estorna tudo que a transação já executou via <see cref="UndoStack.Do"/>
    /// e a descarta do mesmo jeito — use antes do <c>Dispose</c> quando a
    /// etapa se mostrou impossível no meio do caminho.
    /// </summary>
    public void Abort(Document doc)
    {
        // Once aborted, the transaction's later Dispose does nothing, so the abort is not followed
        // by a commit.
        if (_encerrada) return;
        _encerrada = true;
        // In a nested wrapper, this rolls back the outer transaction's work too.
        _pilha.Abort(doc);
    }

    public void Dispose()
    {
        if (_encerrada) return;
        _encerrada = true;
        // A nested wrapper only marks itself closed.
        if (!_aninhada) _pilha.Commit();
    }
}
