namespace NordaVex.App.Atualizacao;

/// <summary>
/// As notas das versões que vêm dentro do programa, para contar ao dono o que mudou depois de
/// uma atualização.
/// </summary>
internal static class Novidades
{
    /// <summary>A nota de uma versão.</summary>
    internal sealed record Nota(Version Versao, string Texto);

    /// <summary>As notas que esta compilação traz (esta não traz nenhuma).</summary>
    public static readonly IReadOnlyList<Nota> Embutidas = [];

    /// <summary>A versão só até a patch: os builds diários mudam o último número.</summary>
    public static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>As notas depois da versão vista e até a atual, da mais antiga para a mais nova.</summary>
    public static IReadOnlyList<Nota> Entre(IEnumerable<Nota> notas, Version vista, Version atual)
        => notas.Where(n => Normal(n.Versao) > Normal(vista) && Normal(n.Versao) <= Normal(atual))
            .OrderBy(n => n.Versao).ToList();

    /// <summary>Um texto só, versão por versão.</summary>
    public static string Juntar(IEnumerable<Nota> notas)
        => string.Join("\n\n", notas.Select(n => $"Versão {Normal(n.Versao)}\n{n.Texto.Trim()}"));
}
