namespace NordaVex.App.Editing.Prompts;

/// <summary>Resultado de uma chamada Pegar*, depois do loop interactivity interno.</summary>
public enum PromptStatus
{
    /// <summary>
    /// OK is the zero value, so a default PromptStatus reads as success unless it is set.
    /// </summary>
    OK,        // resposta utilizavel esta em Value/keyword/etc.
    Keyword,   // usuario digitou alguma keyword registrada.
    None,      // Enter direto (None option).
    Cancel,    // Esc.
    /// <summary>
    /// With Handled the prompt's own dialog has already used the input, so the caller should ignore
    /// Value and move on.
    /// </summary>
    Handled,   // Pegar* abriu dialogo/feature proprio que engoliu o input —
               // chamador deve descartar o resultado e tentar o proximo prompt
               // (ex.: PickPoint que virou Tabela Dialog ou abriu imagem).
}
