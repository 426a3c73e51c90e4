using System;
using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Model;

/// <summary>
/// Uma definição de tipo de linha — "Continuous", "Tracejada", "Oculta", etc.
/// Espelha o que o DXF traz na tabela LTYPE.
/// </summary>
public class LineTypeDef
{
    public required string Name { get; init; }

    /// <summary>
    /// Descrição livre (ex.: "____ ____   Tracejada").
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Padrão de traço/espaço em unidades do desenho. Positivo = traço (pen
    /// down), negativo = espaço (pen up). Vazio = linha contínua.
    /// Ex.: [12, -6] = 12 unidades de traço, 6 de espaço.
    /// </summary>
    public List<double> Pattern { get; } = new();

    /// <summary>
    /// A pattern made only of zeros draws like a solid line, so it counts as continuous.
    /// </summary>
    public bool IsContinuous => Pattern.Count == 0 || Pattern.All(p => Math.Abs(p) < 1e-12);

    /// <summary>Comprimento total do padrão (soma dos valores absolutos).</summary>
    public double PatternLength => Pattern.Sum(Math.Abs);
}
