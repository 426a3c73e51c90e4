/*
 * Immutable value pairing a prompt status with optional text, defaulting to empty, and keyword.
 */
namespace NordaVex.App.Editing.Prompts;

public readonly record struct PromptStringResult(
    PromptStatus Status,
    string Text = "",
    string? Keyword = null);
