namespace NordaVex.App.Editing.Direto;

/// <summary>
/// Espécie de um item da barra de estado.
/// </summary>
public enum EspecieDoItem
{
    /// <summary>Etiqueta de leitura.</summary>
    Etiqueta,

    /// <summary>Botão com legenda.</summary>
    Botao,
}
