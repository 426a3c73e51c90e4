namespace NordaVex.App.Editing;

/// <summary>
/// Natureza de um comando — como a tela o trata antes de chegar ao motor.
/// </summary>
public enum NaturezaDoComando
{
    /// <summary>Consulta: não modifica o desenho e não entra no histórico.</summary>
    Leitura,

    /// <summary>Desenha ou modifica o desenho e entra no histórico.</summary>
    Edicao,

    /// <summary>Comando atendido por outro sistema.</summary>
    Erp,
}
