using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Cria uma escala de anotação com o fator de papel dado (1:50 é 0,02).</summary>
public sealed class AddAnnotationScaleCommand : DrawingCommand
{
    private readonly string _nome;
    private readonly double _fatorDePapel;

    public AddAnnotationScaleCommand(string nome, double fatorDePapel)
    {
        _nome = nome;
        _fatorDePapel = fatorDePapel;
    }

    public override string Description => $"Escala de anotação {_nome}";

    public override void Execute(Document doc) => doc.EscalasDeAnotacao[_nome] = (_fatorDePapel, "");

    public override void Undo(Document doc) => doc.EscalasDeAnotacao.Remove(_nome);

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo) => MudancaNoDesenho.Nada;
}

/// <summary>Troca o rótulo que uma escala de anotação mostra; o de antes é lido ao executar.</summary>
public sealed class SetAnnotationScaleLabelCommand : DrawingCommand
{
    private readonly string _nome;
    private readonly string _rotulo;
    private string _anterior = "";

    public SetAnnotationScaleLabelCommand(string nome, string rotulo)
    {
        _nome = nome;
        _rotulo = rotulo;
    }

    public override string Description => $"Rótulo da escala {_nome}";

    public override void Execute(Document doc)
    {
        if (!doc.EscalasDeAnotacao.TryGetValue(_nome, out var escala)) return;
        _anterior = escala.Rotulo;
        doc.EscalasDeAnotacao[_nome] = escala with { Rotulo = _rotulo };
    }

    public override void Undo(Document doc)
    {
        if (doc.EscalasDeAnotacao.TryGetValue(_nome, out var escala))
            doc.EscalasDeAnotacao[_nome] = escala with { Rotulo = _anterior };
    }

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo) => MudancaNoDesenho.Nada;
}
