/*
 * Holds the settings for an IFC export (an optional Disciplinas set, drawing unit, project, author
 * and organization labels, a version string and a quantities flag) and a result record that pairs
 * the output text with counts of products, pavimentos, instances and items without geometry.
 */
using System.Collections.Generic;
using NordaVex.Core.Building;
using NordaVex.Core.Output;

namespace NordaVex.Core.Ifc;

public sealed class IfcOptions
{
    public IReadOnlySet<NordaVex.Core.Building.Disciplina>? Disciplinas { get; init; }

    public DrawingUnit Unidade { get; init; } = DrawingUnit.Centimetro;

    public string Projeto { get; init; } = "Projeto";

    public string Autor { get; init; } = "";
    public string Organizacao { get; init; } = "";

    public string Versao { get; init; } = "0.8";

    public bool ComQuantidades { get; init; } = true;
}

public sealed record IfcResultado(
    string Texto,
    int Produtos,
    int Pavimentos,
    int Instancias,
    int SemGeometria);
