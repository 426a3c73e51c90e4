using ACadSharp;

namespace NordaVex.Io;

/// <summary>
/// Resultado da leitura de um DWG/DXF: o documento do programa, o documento da biblioteca de onde
/// ele veio (a gravação escreve de volta nele), os handles das entidades convertidas e o que ficou
/// para trás.
/// </summary>
public class ImportResult
{
    public required NordaVex.Core.Model.Document Document { get; init; }
    public CadDocument? Source { get; init; }
    public HashSet<ulong> ImportedHandles { get; } = new();
    public List<string> PranchasNaoLidas { get; } = new();
    public List<string> ReferenciasNaoEncontradas { get; } = new();
    /// <summary>Entidades não convertidas, pelo nome completo do tipo da biblioteca.</summary>
    public Dictionary<string, int> IgnoredByType { get; } = new();
    public int IgnoredCount => IgnoredByType.Values.Sum();

    /// <summary>
    /// Tipos que a gravação não consegue escrever de volta. As entidades não convertidas continuam
    /// no documento de origem e a biblioteca grava de novo as que leu (as desconhecidas pelos
    /// códigos de grupo lidos), então nenhum tipo se perde ao salvar.
    /// </summary>
    public IReadOnlyList<string> TypesLostOnSave { get; } = [];
}
