namespace NordaVex.App.Atualizacao;

/// <summary>
/// De onde vêm as versões: em produção o Velopack (<see cref="FonteVelopack"/>). O
/// <see cref="Atualizador"/> só fala com esta interface.
/// </summary>
internal interface IFonteDeAtualizacao
{
    /// <summary>Se esta cópia foi instalada pelo instalador (só então ela se atualiza).</summary>
    bool Instalado { get; }
    string VersaoAtual { get; }
    string CanalInstalado { get; }
    /// <summary>A versão já baixada numa vez anterior, esperando o programa fechar.</summary>
    VersaoDisponivel? JaBaixada { get; }
    Task<VersaoDisponivel?> ProcurarAsync(string canal, CancellationToken ct);
    Task BaixarAsync(VersaoDisponivel versao, Action<int> progresso, CancellationToken ct);
    void AplicarAoSair(VersaoDisponivel versao, bool reabrir);
}

/// <summary>Em que pé está a atualização.</summary>
public enum SituacaoDaAtualizacao
{
    /// <summary>Cópia sem instalador: não se atualiza.</summary>
    SemAtualizacao,
    EmDia,
    Procurando,
    Baixando,
    /// <summary>Baixada: entra quando o NordaVex fechar.</summary>
    Pronta,
    Falhou,
}
