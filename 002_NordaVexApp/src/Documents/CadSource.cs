using ACadSharp;

namespace NordaVex.App.Documents;

/// <summary>
/// <b>De onde esta aba veio</b> — o documento lido, o caminho do arquivo aberto, o que
/// não coube da leitura e precisa ser avisado ao salvar, e os handles importados.
/// </summary>
public sealed record CadSource(
    CadDocument Document,
    string Caminho,
    IReadOnlyList<string> PerdasAoSalvar,
    IReadOnlySet<ulong> HandlesImportados);
