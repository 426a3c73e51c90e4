/*
 * Immutable value pairing a prompt status with an optional distance, defaulting to zero, and
 * keyword.
 */
namespace NordaVex.App.Editing.Prompts;

public readonly record struct PromptDistanceResult(
    PromptStatus Status,
    double Value = 0,
    string? Keyword = null);
