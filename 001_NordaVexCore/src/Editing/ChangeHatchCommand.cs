/*
 * Swaps a hatch's pattern name, scale, angle and solid flag between two four-field tuple
 * snapshots. Execute and Undo both go through Aplicar, so the four fields and IsModified always
 * move together. The lines the hatch read from its file are also saved, because Execute discards
 * them once the settings really change and Undo has to put them back.
 */
using System.Collections.Generic;
using NordaVex.Core.Model;

namespace NordaVex.Core.Editing;

/// <summary>Altera padrão, escala, ângulo e preenchimento de uma hachura.</summary>
public sealed class ChangeHatchCommand : DrawingCommand
{
    private readonly HatchEntity _hachura;
    private readonly (string Padrao, double Escala, double AnguloGraus, bool Solida) _antes;
    private readonly (string Padrao, double Escala, double AnguloGraus, bool Solida) _depois;
    private readonly List<HatchLine>? _linhasAntes;

    public ChangeHatchCommand(
        HatchEntity hachura, string padrao, double escala, double anguloGraus, bool solida)
    {
        _hachura = hachura;
        _antes = (hachura.PatternName, hachura.PatternScale, hachura.PatternAngle, hachura.IsSolid);
        _depois = (padrao, escala, anguloGraus, solida);
        // This assigns the list reference, so Undo puts back the same list object the hatch held
        // before.
        _linhasAntes = hachura.LinhasDoArquivo;
    }

    public override string Description => "Alterar hachura";

    public override void Execute(Document doc)
    {
        // Tuple inequality compares all four fields pairwise. Changing only the scale from 1 to 2
        // makes them differ and clears the file lines, while reapplying identical values keeps
        // those lines.
        Aplicar(_depois);
        // As linhas lidas do arquivo só continuam valendo enquanto a hachura não muda.
        if (_depois != _antes)
            _hachura.LinhasDoArquivo = null;
    }

    public override void Undo(Document doc)
    {
        Aplicar(_antes);
        _hachura.LinhasDoArquivo = _linhasAntes;
    }

    private void Aplicar((string Padrao, double Escala, double AnguloGraus, bool Solida) valores)
    {
        _hachura.PatternName = valores.Padrao;
        _hachura.PatternScale = valores.Escala;
        _hachura.PatternAngle = valores.AnguloGraus;
        _hachura.IsSolid = valores.Solida;
        _hachura.IsModified = true;
    }

    /// <inheritdoc cref="DrawingCommand.Mudancas"/>
    public override IReadOnlyList<MudancaNoDesenho> Mudancas(bool desfazendo)
        => MudancaNoDesenho.Forma(_hachura);
}
